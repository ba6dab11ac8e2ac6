/*
 * Wraps one native VM from bpplib.dll in a managed object. The constructor creates the VM from the
 * default printer's native pointer, and the finalizer releases it. Before each compile, the
 * debug-info flag and the predefined symbols are pushed into the VM. The file or text is then
 * compiled with the info and decode flags and the error and debug printers. Execute runs one
 * function of the compiled program, and IntResult reads the VM's integer result. The debug
 * callbacks are handed to the library and also kept in fields, and getEnv and setEnv are static,
 * working without any VM.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace bp2builder.InterOp
{
	public class Bp2VM
	{
		#region bpplib.dll import

		const string dllname = "bpplib.dll";					// this name doesn't include path, so bpplib.dll need to be at the folder which is referenced by PATH environment variable, or the executable file location

		#region version

		[DllImport(dllname, EntryPoint = "Bpp_GetVersion")]
		public static extern int GetBppVersion();

		#endregion

		#region VM creation/control

		/// <summary>
		/// Returns the handle that every instance call below passes as pVM; pPrinter is IntPtr.Zero
		/// when the constructor got no printer.
		/// </summary>
		[DllImport(dllname, EntryPoint = "Bpp_CreateVM")]
		static extern IntPtr CreateVM(IntPtr pPrinter);
		
		[DllImport(dllname, EntryPoint = "Bpp_ReleaseVM")]
		static extern bool ReleaseVM(IntPtr pVM);

		#endregion

		#region predefined symbol

		[DllImport(dllname, EntryPoint = "Bpp_ClearPredefinedSymbols")]
		static extern void BppClearPredefinedSymbols(IntPtr pVM);

		/// <summary>
		/// CharSet.Unicode marshals both strings as UTF-16 for the W entry point;
		/// _applyPredefinedSymbols passes a null value for a symbol written without '='.
		/// </summary>
		[DllImport(dllname, EntryPoint = "Bpp_AddPredefinedSymbolW", CharSet = CharSet.Unicode)]
		static extern bool BppAddPredefinedSymbol(IntPtr pVM, string pcszSymbolName, string pcszSymbolValue);

		#endregion

		#region VM

		[DllImport(dllname, EntryPoint = "Bpp_CompileFileW", CharSet = CharSet.Unicode)]
		static extern bool BppCompileFile(IntPtr pVM, string pcszFileName, bool bShowInfo, bool bDecode, IntPtr pErrPrinter, IntPtr pDbgPrinter);

		[DllImport(dllname, EntryPoint = "Bpp_CompileTextW", CharSet = CharSet.Unicode)]
		static extern bool BppCompileText(IntPtr pVM, string pcszSrc, bool bShowInfo, bool bDecode, IntPtr pErrPrinter, IntPtr pDbgPrinter);

		/// <summary>
		/// The count travels apart from the array, so Execute derives it from args and sends 0
		/// alongside a null array.
		/// </summary>
		[DllImport(dllname, EntryPoint = "Bpp_ExecuteW", CharSet = CharSet.Unicode)]
		static extern bool BppExecute(IntPtr pVM, string pcszFuncName, int iArgc, [In, Out] string[] ppcszArgv, bool bTrace, IntPtr pErrPrinter, IntPtr pDbgPrinter);

		[DllImport(dllname, EntryPoint = "Bpp_WriteModuleW", CharSet = CharSet.Unicode)]
		static extern bool BppWriteModule(IntPtr pVM, string pcszFileName);

		[DllImport(dllname, EntryPoint = "Bpp_ReadModuleW", CharSet = CharSet.Unicode)]
		static extern bool BppReadModule(IntPtr pVM, string pcszFileName);

		[DllImport(dllname, EntryPoint = "Bpp_GetIntResult")]
		static extern int BppGetIntResult(IntPtr pVM);

		[DllImport(dllname, EntryPoint = "Bpp_Reinit")]
		static extern void BppReinit(IntPtr pVM);

		#endregion

		#region debug funcs

		/// <summary>
		/// The library calls these through function pointers made from the delegates, which is why
		/// each Set...Func method also stores its delegate in a field.
		/// </summary>
		public delegate bool DbgWaitDelegate(IntPtr pVM);
		public delegate bool BreakRequestDelegate(IntPtr pVM);
		public delegate bool LineChangedDelegate(IntPtr pVM, IntPtr pcszFName, int lineNumber);

		[DllImport(dllname, EntryPoint = "Bpp_SetDbgWaitProc")]
		static extern IntPtr BppSetDbgWaitProc(IntPtr pVM, DbgWaitDelegate dbgWaitProc);

		[DllImport(dllname, EntryPoint = "Bpp_SetBreakRequestProc")]
		static extern IntPtr BppSetBreakRequestProc(IntPtr pVM, BreakRequestDelegate dbgWaitProc);

		[DllImport(dllname, EntryPoint = "Bpp_SetLineChangedProc")]
		static extern IntPtr BppSetLineChangedProc(IntPtr pVM, LineChangedDelegate lineChangedProc);

		#endregion

		[DllImport(dllname, EntryPoint = "Bpp_SetCurrentInput")]
		static extern IntPtr BppSetCurrentInput(IntPtr pVM, IntPtr pInput);

		#region debugging extension

		[DllImport(dllname, EntryPoint = "Bpp_SetGenerateLineInfo")]
		static extern void BppSetGenerateLineInfo(IntPtr pVM, bool bGenInfo);

		[DllImport(dllname, EntryPoint = "Bpp_SetGenerateLocalVarInfo")]
		static extern void BppSetGenerateLocalVarInfo(IntPtr pVM, bool bGenInfo);

		#endregion

		#region UnicodeStringTable

		[DllImport(dllname, EntryPoint = "Bpp_GetEnvW", CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.LPWStr)]
		static extern string BppGetEnv(string pcszName);

		[DllImport(dllname, EntryPoint = "Bpp_SetEnvW", CharSet = CharSet.Unicode)]
		static extern void BppSetEnv(string pcszName, string pcszValue);
		#endregion

		[DllImport(dllname, EntryPoint = "Bpp_Cancel")]
		static extern void BppCancel(IntPtr pVM);

		#endregion

		/// <summary>
		/// A null printer creates the VM with IntPtr.Zero as its printer, and DefaultPrinter then
		/// returns null.
		/// </summary>
		public Bp2VM(Bp2Printer printer)
		{
			IntPtr pprinter = IntPtr.Zero;
			_defaultPrinter = printer;
			if (printer != null)
				pprinter = printer.NativePrinter;
			_vm = CreateVM(pprinter);
		}

		/// <summary>
		/// The native VM is released here, when the garbage collector finalizes the wrapper; no
		/// other member frees it.
		/// </summary>
		~Bp2VM()
		{
			ReleaseVM(_vm);
		}

		/// <summary>
		/// The error and debug printers are resolved to native pointers on each call, IntPtr.Zero
		/// when unset. GenerateDebugInfo switches line and local-variable info together, and the
		/// symbol list is rebuilt. Settings changed since the last compile therefore apply to this
		/// one.
		/// </summary>
		public bool CompileFile(string fileName)
		{
			IntPtr pdbgprinter = IntPtr.Zero;
			IntPtr perrprinter = IntPtr.Zero;

			if (_debugPrinter != null)
				pdbgprinter = _debugPrinter.NativePrinter;
			if (_errorPrinter != null)
				perrprinter = _errorPrinter.NativePrinter;

			BppSetGenerateLineInfo(_vm, _genDebugInfo);
			BppSetGenerateLocalVarInfo(_vm, _genDebugInfo);

			this._applyPredefinedSymbols();

			return BppCompileFile(_vm, fileName, _showInfo, _showDecode, perrprinter, pdbgprinter);
		}

		/// <summary>
		/// Same preparation as CompileFile, but src is the program text itself.
		/// </summary>
		public bool CompileText(string src)
		{
			IntPtr pdbgprinter = IntPtr.Zero;
			IntPtr perrprinter = IntPtr.Zero;

			if (_debugPrinter != null)
				pdbgprinter = _debugPrinter.NativePrinter;
			if (_errorPrinter != null)
				perrprinter = _errorPrinter.NativePrinter;

			BppSetGenerateLineInfo(_vm, _genDebugInfo);
			BppSetGenerateLocalVarInfo(_vm, _genDebugInfo);

			this._applyPredefinedSymbols();

			return BppCompileText(_vm, src, _showInfo, _showDecode, perrprinter, pdbgprinter);
		}

		/// <summary>
		/// A null or empty funcName runs "main". Exceptions thrown by the call are written to
		/// ErrorPrinter, if one is set, and end in false, the same result as a failed run.
		/// </summary>
		public bool Execute(string funcName, string[] args)
		{
			if (funcName == null || funcName == "")
				funcName = "main";

			int argc = 0; // default value
			if (args != null)
				argc = args.Length;

			IntPtr pdbgprinter = IntPtr.Zero;
			IntPtr perrprinter = IntPtr.Zero;

			if (_debugPrinter != null)
				pdbgprinter = _debugPrinter.NativePrinter;
			if (_errorPrinter != null)
				perrprinter = _errorPrinter.NativePrinter;


			try
			{
				return BppExecute(_vm, funcName, argc, args, _trace, perrprinter, pdbgprinter);
			}
			catch (AccessViolationException ex)
			{
				ErrorPrinter?.DoPrint(ex.Message);
			}
			catch (Exception ex)
			{
				ErrorPrinter?.DoPrint(ex.Message);
			}

			return false;
		}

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
			this.Execute();		// void ret type
		}

		public bool WriteModule(string fileName)
		{
			return BppWriteModule(_vm, fileName);
		}

		public bool ReadModule(string fileName)
		{
			return BppReadModule(_vm, fileName);
		}

		/// <summary>
		/// Read after Execute; MainForm prints it only for a run that succeeded.
		/// </summary>
		public int IntResult
		{
			get
			{
				return BppGetIntResult(_vm);
			}
		}

		public void Reinit()
		{
			BppReinit(_vm);
		}

		public Bp2Printer DefaultPrinter
		{
			get
			{
				return _defaultPrinter;
			}
		}

		public Bp2Printer DebugPrinter
		{
			get
			{
				return _debugPrinter;
			}

			set
			{
				_debugPrinter = value;
			}
		}

		public Bp2Printer ErrorPrinter
		{
			get
			{
				return _errorPrinter;
			}

			set
			{
				_errorPrinter = value;
			}
		}

		public bool ShowInfo
		{
			get
			{
				return _showInfo;
			}

			set
			{
				_showInfo = value;
			}
		}

		public bool GenerateDebugInfo
		{
			get
			{
				return _genDebugInfo;
			}

			set
			{
				_genDebugInfo = value;
			}
		}

		public bool ShowDecode
		{
			get
			{
				return _showDecode;
			}

			set
			{
				_showDecode = value;
			}
		}

		public bool Trace
		{
			get
			{
				return _trace;
			}

			set
			{
				_trace = value;
			}
		}

		/// <summary>
		/// Lines of NAME or NAME=VALUE; setting it only stores the text, which each compile parses
		/// again.
		/// </summary>
		public string PredefinedSymbols
		{
			get
			{
				return _predefinedSymbols;
			}

			set
			{
				_predefinedSymbols = value;
			}
		}

		/// <summary>
		/// Storing the managed input keeps it reachable while the VM holds its NativeInput pointer;
		/// null passes IntPtr.Zero.
		/// </summary>
		public void SetCurrentInput(Bp2Input inp)
		{
			IntPtr pInp = IntPtr.Zero;
			_currentInput = inp;

			if (inp != null)
				pInp = _currentInput.NativeInput;

			BppSetCurrentInput(_vm, pInp);
		}

		/// <summary>
		/// The field keeps the delegate alive, because the garbage collector does not see the
		/// function pointer held on the native side.
		/// </summary>
		public void SetDbgWaitFunc(DbgWaitDelegate waitFunc)
		{
			_dbgWaitFunc = waitFunc;
			BppSetDbgWaitProc(_vm, _dbgWaitFunc);
		}

		public void SetBreakRequestFunc(BreakRequestDelegate breakRequestFunc)
		{
			_breakRequestFunc = breakRequestFunc;
			BppSetBreakRequestProc(_vm, _breakRequestFunc);
		}

		public void SetLineChangedFunc(LineChangedDelegate lineChangedFunc)
		{
			_lineChangedFunc = lineChangedFunc;
			BppSetLineChangedProc(_vm, _lineChangedFunc);
		}

		public void Cancel()
		{
			BppCancel(this._vm);
		}

		/// <summary>
		/// Pass-throughs to the library's environment calls; MainForm sets INCLUDE, LIB and PATH
		/// this way before each build.
		/// </summary>
		public static string getEnv(string name)
		{
			return BppGetEnv(name);
		}

		public static void setEnv(string name, string val)
		{
			BppSetEnv(name, val);
		}

		private void _applyPredefinedSymbols()
		{
			// Splitting on both '\r' and '\n' with empty entries dropped treats CRLF, LF and blank
			// lines alike: "A=1\r\n\r\nB" gives ["A=1", "B"].
			string[] symlist = _predefinedSymbols.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			int count = symlist.Length;

			// Clearing first drops symbols deleted from the text since the last compile.
			BppClearPredefinedSymbols(_vm);

			for (int i = 0; i < count; i++)
			{
				string s = symlist[i].Trim();
				string val = null;
				// Only an '=' after position 0 splits the line. " X = 5 " gives name "X" and value
				// "5", and "B" keeps a null value. "=5" is passed whole as the name "=5", while a
				// line of only spaces trims to empty and is skipped.
				int sep = s.IndexOf('=');
				if (sep > 0)
				{
					val = s.Substring(sep + 1).Trim();
					s = s.Substring(0, sep).Trim();
				}

				if (s.Length != 0)
				{
					BppAddPredefinedSymbol(_vm, s, val);
				}
			}
		}

		private Bp2Printer _defaultPrinter;
		private Bp2Printer _errorPrinter;
		private Bp2Printer _debugPrinter;
		private Bp2Input _currentInput;
		/// <summary>
		/// Handle from CreateVM, passed to every instance call until the finalizer releases it.
		/// </summary>
		private IntPtr _vm;
		private bool _showInfo;
		private bool _genDebugInfo;
		private bool _showDecode;
		private bool _trace;

		private string _predefinedSymbols = "";

		private DbgWaitDelegate _dbgWaitFunc;
		private BreakRequestDelegate _breakRequestFunc;
		private LineChangedDelegate _lineChangedFunc;

    }
}
