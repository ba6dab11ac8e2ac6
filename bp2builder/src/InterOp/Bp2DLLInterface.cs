/*
 * Bridges managed code and callback objects in the native bpplib library. Each constructor wraps
 * private callbacks in delegates, passes them to a native create function and keeps the returned
 * handle, exposed as NativeInput or NativePrinter. Native calls through those handles reach the
 * abstract DoGetChar, DoGetString or DoPrint. The delegates are held in fields for the object's
 * lifetime so the function pointers given to native code stay valid, and finalizers release the
 * native handles.
 */
using System;
using System.Runtime.InteropServices;

//////////////////////////////////////////////
////
//// Bp2Input
////
namespace bp2builder.InterOp
{
	public abstract class Bp2Input
	{
		protected	Bp2Input()
		{
			_strbuf			= IntPtr.Zero;
			_charDelegate	= new InputCharDelegate(CBGetChar);
			_stringDelegate	= new InputStringDelegate(CBGetString);
			// The delegates created above reach native code as function pointers, so they must
			// stay referenced in fields.
			_nativeInput	= Bp2Input.BppCreateCallbackInput(_charDelegate, _stringDelegate);
		}
		~Bp2Input()
		{
			if (IntPtr.Zero != _strbuf)
				Marshal.FreeHGlobal(_strbuf);
			// Frees the last string buffer handed out, then releases the native handle.
			Bp2Input.BppReleaseInput(_nativeInput);
		}
		#region public props
		public IntPtr NativeInput
		{
			get
			{
				return _nativeInput;
			}
		}
		#endregion public props

		#region public delegates

		public delegate IntPtr InputStringDelegate();
		public delegate int InputCharDelegate();
		#endregion public delegates

		#region Abstract parts
		public abstract string DoGetString();
		public abstract char DoGetChar();
		#endregion

		#region DllImports
		[DllImport(dllname, EntryPoint = "Bpp_CreateCallbackInput")]
		private static extern IntPtr BppCreateCallbackInput(InputCharDelegate cc, InputStringDelegate cs);
		[DllImport(dllname, EntryPoint = "Bpp_ReleaseInput")]
		private static extern bool BppReleaseInput(IntPtr pInput);
		#endregion DllImports

		#region private parts
		private const string	dllname			= "bpplib.dll";
		private	IntPtr			_strbuf;
		private IntPtr			_nativeInput;
		private InputCharDelegate _charDelegate;
		private InputStringDelegate _stringDelegate;
		
		private IntPtr CBGetString()
		{
			string s = DoGetString();
			if (s == null)		s = "";
			// Each call frees the buffer returned by the previous call, so a returned pointer
			// stays valid only until the next call or finalization. A null string becomes "".
			if (IntPtr.Zero != _strbuf)
				Marshal.FreeHGlobal(_strbuf);
			// StringToHGlobalAnsi copies the string into unmanaged memory using the system ANSI
			// code page.
			_strbuf = Marshal.StringToHGlobalAnsi(s);
			return _strbuf;
		}
		private int CBGetChar()
		{
			return DoGetChar();
		}
		#endregion private parts
	}
}
//////////////////////////////////////////////
////
//// Bp2Printer
////
namespace bp2builder.InterOp
{
	public abstract class Bp2Printer
	{
		#region public delegates
		public delegate void PrintDelegate(IntPtr pcszValue);
		#endregion public delegates
		#region abstract parts
		public abstract void DoPrint(string txt);

		#endregion abstract parts
		#region DllImports
		[DllImport(dllname, EntryPoint = "Bpp_CreateCallbackPrinter")]
		private static extern IntPtr BppCreateCallbackPrinter(PrintDelegate cb);
		[DllImport(dllname, EntryPoint = "Bpp_ReleasePrinter")]
		private static extern bool BppReleasePrinter(IntPtr pPrinter);

		#endregion DllImports
		#region public constructor
		public	Bp2Printer()
		{
			_cbDelegate		= new PrintDelegate(CBPrint);
			_nativePrinter	= BppCreateCallbackPrinter(_cbDelegate);
		}
		~Bp2Printer()
		{
			BppReleasePrinter(_nativePrinter);
		}
		#endregion public constructor
		#region public properties
		public IntPtr NativePrinter
		{
			get
			{
				return _nativePrinter;
			}
		}
		#endregion public properties

		#region private parts
		private		const string	dllname		= "bpplib.dll";
		protected	IntPtr			_nativePrinter;
		private	 PrintDelegate	_cbDelegate;

		private void CBPrint(IntPtr pcszValue)
		{
			if (pcszValue == IntPtr.Zero)		return;
			string			val	= "";
			// Reads the NUL-terminated buffer byte by byte and casts each byte straight to a char,
			// with no code page decoding. Each '\n' becomes "\r\n", so bytes "a\nb" arrive as
			// "a\r\nb". A null pointer prints nothing.
			byte			b	= Marshal.ReadByte(pcszValue);
			long			p   = (long)pcszValue;
			while (b != 0)
			{
				char c = (char)b;
				if (c == '\n')
					val += "\r\n";
				else
					val += c;
				p++;
				b = Marshal.ReadByte((IntPtr)p);
			}
			DoPrint(val);
		}
		#endregion private parts
	}
}
