/*
 * Gives managed code one native VM from bpplibu.dll. CreateVM in the constructor yields _vm, which
 * every instance call passes and the finalizer hands to ReleaseVM. A compile sets line and
 * local-variable info from GenerateDebugInfo and reloads the symbols from PredefinedSymbols. It
 * then compiles with ShowInfo, ShowDecode and the error and debug printers. Execute runs a
 * function with Trace, after which IntResult reads the VM's integer result, and the debug
 * callbacks go to the library and stay in fields.
 */
using System;
using System.Runtime.InteropServices;

namespace bp2builder.InterOp
{
	public class Bp2VM
	{
		// dll name
		private const string dllname = "bpplibu.dll";

		// Printer to be used for all prints from bp2
		private Bp2Printer _defaultPrinter = null;

		/// <summary>
		/// Read at each compile or run and turned into native pointers then, so a printer set later
		/// applies from the next call on.
		/// </summary>
		private Bp2Printer _errorPrinter = null;
		private Bp2Printer _debugPrinter = null;

		// current input object
		private Bp2Input _currentInput = null;

		[DllImport(dllname, EntryPoint = "Bpp_GetVersion")]
		public static extern int GetBppVersion();

		// opaque contructor: returns pointer to C++ structure
		[DllImport(dllname, EntryPoint = "Bpp_CreateVM")]
		static extern IntPtr CreateVM(IntPtr pPrinter);

		// opaque destructor: takes the pointer to c++ structure
		[DllImport(dllname, EntryPoint = "Bpp_ReleaseVM")]
		static extern bool ReleaseVM(IntPtr pVM);

		[DllImport(dllname, EntryPoint = "Bpp_ClearPredefinedSymbols")]
		private static extern void BppClearPredefinedSymbols(IntPtr pVM);
		[DllImport(dllname, EntryPoint = "Bpp_AddPredefinedSymbolW", CharSet=CharSet.Unicode)]
		private static extern bool BppAddPredefinedSymbol(IntPtr pVM, string pcszSymbolName, string pcszSymbolValue);

		[DllImport(dllname, EntryPoint = "Bpp_CompileFileW", CharSet = CharSet.Unicode)]
		private static extern bool BppCompileFile(IntPtr pVM, string pcszFileName, bool bShowInfo, bool bDecode, IntPtr pErrPrinter, IntPtr pDbgPrinter);

		[DllImport(dllname, EntryPoint = "Bpp_CompileTextW", CharSet = CharSet.Unicode)]
		private static extern bool BppCompileText(IntPtr pVM, string pcszSrc, bool bShowInfo, bool bDecode, IntPtr pErrPrinter, IntPtr pDbgPrinter);

		[DllImport(dllname, EntryPoint = "Bpp_ExecuteW", CharSet=CharSet.Unicode)]
		private static extern bool BppExecute(IntPtr pVM, string pcszFuncName, int iArgc, [In, Out]string[] ppcszArgv, bool bTrace, IntPtr pErrPrinter, IntPtr pDbgPrinter);

		[DllImport(dllname, EntryPoint = "Bpp_WriteModuleW", CharSet = CharSet.Unicode)]
		private static extern bool BppWriteModule(IntPtr pVM, string pcszFileName);

		[DllImport(dllname, EntryPoint = "Bpp_ReadModuleW", CharSet = CharSet.Unicode)]
		private static extern bool BppReadModule(IntPtr pVM, string pcszFileName);

		[DllImport(dllname, EntryPoint = "Bpp_GetIntResult")]
		private static extern int BppGetIntResult(IntPtr pVM);

		[DllImport(dllname, EntryPoint = "Bpp_Reinit")]
		private static extern void BppReinit(IntPtr pVM);

		[DllImport(dllname, EntryPoint = "Bpp_SetDbgWaitProc")]
		private static extern IntPtr BppSetDbgWaitProc(IntPtr pVM, DbgWaitDelegate dbgWaitProc);

		[DllImport(dllname, EntryPoint = "Bpp_SetBreakRequestProc")]
		private static extern IntPtr BppSetBreakRequestProc(IntPtr pVM, BreakRequestDelegate dbgWaitProc);

		[DllImport(dllname, EntryPoint = "Bpp_SetLineChangedProc")]
		private static extern IntPtr BppSetLineChangedProc(IntPtr pVM, LineChangedDelegate lineChangedProc);

		[DllImport(dllname, EntryPoint="Bpp_SetCurrentInput")]
		private static extern IntPtr BppSetCurrentInput(IntPtr pVM, IntPtr pInput);

		[DllImport(dllname, EntryPoint = "Bpp_SetGenerateLineInfo")]
		private static extern void BppSetGenerateLineInfo(IntPtr pVM, bool bGenInfo);
		[DllImport(dllname, EntryPoint = "Bpp_SetGenerateLocalVarInfo")]
		private static extern void BppSetGenerateLocalVarInfo(IntPtr pVM, bool bGenInfo);

		[DllImport(dllname, EntryPoint = "Bpp_GetEnvW", CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.LPWStr)]
		private static extern string BppGetEnv(string pcszName);

		[DllImport(dllname, EntryPoint = "Bpp_SetEnvW", CharSet = CharSet.Unicode)]
		private static extern void BppSetEnv(string pcszName, string pcszValue);

		[DllImport(dllname, EntryPoint = "Bpp_Cancel")]
		private static extern void BppCancel(IntPtr pVM);

		/// <summary>
		/// Called before every compile, so the VM always compiles with the symbol list as
		/// PredefinedSymbols reads at that moment.
		/// </summary>
		private void _applyPredefinedSymbols()
		{
			// Both '\r' and '\n' split, with empty pieces removed, so "X\r\nY=2\n\n" yields ["X",
			// "Y=2"].
			string[] alines = _predefinedSymbols.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			int linesCount = alines.Length;

			BppClearPredefinedSymbols(_vm);

			for (int i=0; i<linesCount; ++i)
			{
				string symName = alines[i].Trim();
				string symValue = null;

				// The split needs an '=' past the first character. "Y = 2" becomes name "Y" and
				// value "2", and "X" has a null value. "=2" is not split and is added with "=2" as
				// its name.
				int posEqul = symName.IndexOf('=');
				if (posEqul > 0)
				{
					symValue = symName.Substring(posEqul + 1).Trim();
					symName = symName.Substring(0, posEqul).Trim();
				}

				// A line holding only whitespace becomes empty after Trim and adds nothing.
				if (symName.Length > 0)
				{
					BppAddPredefinedSymbol(_vm, symName, symValue);
				}
			}
		}

		private string _predefinedSymbols = "";

		/// <summary>
		/// The VM prints through this printer's native pointer, or IntPtr.Zero when printer is
		/// null.
		/// </summary>
		public Bp2VM(Bp2Printer printer)
		{
			IntPtr p = IntPtr.Zero;
			_defaultPrinter = printer;
			if (printer != null)
				p = printer.NativePrinter;
			_vm = CreateVM(p);
		}

		/// <summary>
		/// Only place the native VM is released, run when the garbage collector finalizes the
		/// object.
		/// </summary>
		~Bp2VM()
		{
			ReleaseVM(_vm);
		}

		/// <summary>
		/// p1 holds the debug printer and p2 the error printer, and the call passes them as (p2,
		/// p1) to match the native order of error, then debug. Debug info and symbols are set again
		/// right before compiling.
		/// </summary>
		public bool CompileFile(string fileName)
		{
			IntPtr p1 = IntPtr.Zero;
			IntPtr p2 = IntPtr.Zero;

			if (_debugPrinter != null)
				p1 = _debugPrinter.NativePrinter;

			if (_errorPrinter != null)
				p2 = _errorPrinter.NativePrinter;

			BppSetGenerateLineInfo(_vm, _genDebugInfo);
			BppSetGenerateLocalVarInfo(_vm, _genDebugInfo);

			_applyPredefinedSymbols();

			return BppCompileFile(_vm, fileName, _showInfo, _showDecode, p2, p1);
		}

		/// <summary>
		/// Identical to CompileFile except that src is compiled as source text.
		/// </summary>
		public bool CompileText(string src)
		{
			IntPtr p1 = IntPtr.Zero;
			IntPtr p2 = IntPtr.Zero;

			if (_debugPrinter != null)
				p1 = _debugPrinter.NativePrinter;

			if (_errorPrinter != null)
				p2 = _errorPrinter.NativePrinter;

			BppSetGenerateLineInfo(_vm, _genDebugInfo);
			BppSetGenerateLocalVarInfo(_vm, _genDebugInfo);

			_applyPredefinedSymbols();

			return BppCompileText(_vm, src, _showInfo, _showDecode, p2, p1);
		}

		/// <summary>
		/// Empty or null funcName falls back to "main", and null args to argc 0. Any exception from
		/// the native call is printed to ErrorPrinter when present and returns false.
		/// </summary>
		public bool Execute(string funcName, string[] args)
		{
			if (funcName == null || funcName == "")
				funcName = "main";

			int argc = 0;
			if (args != null)
				argc = args.Length;

			IntPtr p1 = IntPtr.Zero;
			IntPtr p2 = IntPtr.Zero;

			if (_debugPrinter != null)
				p1 = _debugPrinter.NativePrinter;

			if (_errorPrinter != null)
				p2 = _errorPrinter.NativePrinter;


			try
			{
				return BppExecute(_vm, funcName, argc, args, _trace,
					p2, p1);
			}
			catch (System.AccessViolationException e)
			{
				ErrorPrinter?.DoPrint(e.Message);
			}
			catch (System.Exception e)
			{
				ErrorPrinter?.DoPrint(e.Message);
			}

			return false;
		}
		/// <summary>
		/// These overloads pass null for what they lack, which becomes "main" and no arguments.
		/// </summary>
		public bool Execute(string funcName)
		{
			return Execute(funcName, null);
		}

		public bool Execute(string[] args)
		{
			return Execute(null, args);
		}

		public bool Execute()
		{
			return Execute(null, null);
		}
		public void voidExec()
		{
			Execute();
		}

		public bool WriteModule(string fileName)
		{
			return BppWriteModule(_vm, fileName);
		}

		public bool ReadModule(string fileName)
		{
			return BppReadModule(_vm, fileName);
		}

		public void Reinit()
		{
			BppReinit(_vm);
		}

		/// <summary>
		/// Only meaningful after a successful Execute.
		/// </summary>
		public int IntResult { get { return BppGetIntResult(_vm); } }

		public Bp2Printer DefaultPrinter { get { return _defaultPrinter; } }
		public Bp2Printer DebugPrinter { get { return _debugPrinter; } set { _debugPrinter = value; } }
		public Bp2Printer ErrorPrinter { get { return _errorPrinter; } set { _errorPrinter = value; } }

		public bool ShowInfo { get { return _showInfo; } set { _showInfo = value; } }

		public bool GenerateDebugInfo { get { return _genDebugInfo; } set { _genDebugInfo = value; } }

		public bool ShowDecode { get { return _showDecode; } set { _showDecode = value; } }

		public bool Trace { get { return _trace; } set { _trace = value; } }

		/// <summary>
		/// Newline-separated NAME or NAME=VALUE lines, parsed at each compile, not when assigned.
		/// </summary>
		public string PredefinedSymbols { get { return _predefinedSymbols; } set { _predefinedSymbols = value; } }

		/// <summary>
		/// The reference in _currentInput keeps the input object reachable while the VM uses its
		/// native pointer; null gives the VM IntPtr.Zero.
		/// </summary>
		public void SetCurrentInput(Bp2Input inp)
		{
			IntPtr p = IntPtr.Zero;
			_currentInput = inp;
			if (inp != null)
				p = _currentInput.NativeInput;
			BppSetCurrentInput(_vm, p);
		}

		/// <summary>
		/// Signatures of the library's debug callbacks; each setter below stores the delegate
		/// before handing it over.
		/// </summary>
		public delegate bool DbgWaitDelegate(IntPtr pVM);

		/// <summary>
		/// The stored field keeps the delegate from being collected while native code may still
		/// call it.
		/// </summary>
		public void SetDbgWaitFunc(DbgWaitDelegate waitFunc)
		{
			_dbgWaitFunc = waitFunc;
			BppSetDbgWaitProc(_vm, _dbgWaitFunc);
		}

		public delegate bool BreakRequestDelegate(IntPtr pVM);

		public void SetBreakRequestFunc(BreakRequestDelegate breakRequestFunc)
		{
			_breakRequestFunc = breakRequestFunc;
			BppSetBreakRequestProc(_vm, _breakRequestFunc);
		}

		public delegate bool LineChangedDelegate(IntPtr pVM, IntPtr pcszFName, int lineNumber);
		public void SetLineChangedFunc(LineChangedDelegate lineChangedFunc)
		{
			_lineChangedFunc = lineChangedFunc;
			BppSetLineChangedProc(_vm, _lineChangedFunc);
		}


		public void Cancel()
		{
			BppCancel(_vm);
		}

		/// <summary>
		/// Static: these reach the library without any VM.
		/// </summary>
		public static string getEnv(string name)
		{
			return BppGetEnv(name);
		}
		public static void setEnv(string name, string val)
		{
			BppSetEnv(name, val);
		}

		/// <summary>
		/// Copied into each compile or run call, so changes take effect from the next call.
		/// </summary>
		bool _showInfo;
		bool _genDebugInfo;
		bool _showDecode;
		bool _trace;

		/// <summary>
		/// These fields are the only managed references to the callbacks the library may invoke.
		/// </summary>
		DbgWaitDelegate _dbgWaitFunc;     // dbgWait delegate
		BreakRequestDelegate _breakRequestFunc; // breakRequest delegate
		LineChangedDelegate _lineChangedFunc;

		IntPtr _vm; // pointer to C++ peer structure
	}
}
