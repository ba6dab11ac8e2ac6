/*
 * Loads, saves and builds a B++ project file. Load reads the whole file, and parsePrjText fills
 * the settings and the source and module lists, turning stored paths into absolute ones based on
 * the project's directory (LocPath). Save rebuilds the text with buildPrjText, writing those paths
 * back relative to the same directory. Build drives the attached Bp2VM in a fixed order: reset,
 * save dirty documents, read modules, compile sources, then optionally write a module file.
 * Setting the VM or a search-path property raises a needs-build flag, and only a fully successful
 * Build clears it.
 */
using System;
using System.IO;
using bp2builder.InterOp;

namespace bp2builder
{
	public class Bp2Project : Bp2Doc
	{
		public	Bp2Project()
		{
			DocType = DocTypes.Project;
		}
		#region public props
		/// <summary>
		/// Must be assigned before Load, because parsePrjText fails on a null list. Items are used
		/// as Bp2Doc instances.
		/// </summary>
		public System.Collections.IList Sources
		{
			get
			{
				return _sources;
			}
			set
			{
				_sources = value;
				Changed = true;
			}
		}
		public System.Collections.IList Modules
		{
			get
			{
				return _modules;
			}
			set
			{
				_modules = value;
				Changed = true;
			}
		}
		private string	_name = "";
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
				Changed = true;
			}
		}
		private string	_outDir = "";
		public string OutDir
		{
			get
			{
				return _outDir;
			}
			set
			{
				// Normalizes separators and drops one trailing slash, so "out\\" is stored as
				// "out". A null value throws.
				_outDir = value.Replace('\\', '/');
				if (_outDir.EndsWith("/"))
					_outDir = _outDir.Substring(0, _outDir.Length - 1);
				Changed = true;
			}
		}
		private string	_destFile = "";
		public string DestFile
		{
			get
			{
				return _destFile;
			}
			set
			{
				_destFile = value.Replace('\\', '/');
				Changed = true;
			}
		}
		private bool		_buildModule = false;
		public bool BuildModule
		{
			get
			{
				return _buildModule;
			}
			set
			{
				if (value != _buildModule)
				{
					_buildModule = value;
					Changed = true;
				}
			}
		}
		private bool		_createDebugInfo = false;
		public bool CreateDebugInfo
		{
			get
			{
				return _createDebugInfo;
			}
			set
			{
				if (value != _createDebugInfo)
				{
					_createDebugInfo = value;
					Changed = true;
				}
			}
		}
		#endregion public props
		#region private methods
		private string collectDocListItems(System.Collections.IList lst)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			if (lst != null)
			{
				// Items that are not Bp2Doc are skipped. Each document adds one line holding its
				// path relative to the project directory.
				System.Collections.IEnumerator enums = lst.GetEnumerator();
				while (enums.MoveNext())
				{
					Bp2Doc s = enums.Current as Bp2Doc;
					if (s != null)
						sb.AppendFormat("{0}\r\n", MakeRelativePath(s.Location));
				}
			}
			return sb.ToString();
		}
		private string MakeRelativePath(string filePath)
		{
			// Returns the path unchanged when it is empty or when the project has no location.
			if (filePath.Length == 0)		return filePath;
			if (LocPath.Length == 0)		return filePath;
			try
			{
				// Both strings must parse as absolute URIs. With LocPath "C:/prj/" and file
				// "C:/prj/src/a.bpp" the result is "src/a.bpp"; the trailing slash on LocPath
				// makes the base the directory itself. UnescapeDataString turns escapes such as
				// "%20" back into characters, and any parse failure falls back to the original
				// path.
				Uri absPath = new Uri(filePath.Replace('\\', '/'));
				Uri relPath = new Uri(LocPath);
				return Uri.UnescapeDataString(relPath.MakeRelativeUri(absPath).ToString());
			}
			catch (Exception)
			{

			}
			return filePath;
		}
		private void buildPrjText()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// Writes the layout that parsePrjText reads: a header line, key=value settings, raw
			// define lines, then one path per line for sources and for modules. Stored defines
			// already end in a line break, so this adds an empty line, which the parser skips.
			sb.Append("B++ Project\r\n");
			sb.Append("[Settings]\r\n");
			sb.AppendFormat("Name={0}\r\n", _name);
			sb.AppendFormat("OutDir={0}\r\n", MakeRelativePath(_outDir));
			sb.AppendFormat("DestFile={0}\r\n", MakeRelativePath(_destFile));
			sb.AppendFormat("IncludeDirs={0}\r\n", _incDirs);
			sb.AppendFormat("LibDirs={0}\r\n", _libDirs);
			sb.AppendFormat("AddPath={0}\r\n", _pathDirs);
			sb.AppendFormat("BuildModule={0}\r\n", _buildModule);
			sb.AppendFormat("CreateDebugInfo={0}\r\n", _createDebugInfo);
			sb.AppendFormat("ShowCode={0}\r\n", _showCode);
			sb.AppendFormat("ShowTrace={0}\r\n", _showTrace);
			sb.Append("[Defines]\r\n");
			sb.AppendFormat("{0}\r\n", _defines);
			sb.Append("[Sources]\r\n");
			sb.Append(collectDocListItems(_sources));
			sb.Append("[Modules]\r\n");
			sb.Append(collectDocListItems(_modules));
			_prjText = sb.ToString();
		}
		private string MakeAbsPath(string fpath)
		{
			if (fpath.Length == 0)		return fpath;
			try
			{
				// Path.Combine returns fpath itself when it is rooted, so absolute entries are
				// kept. With LocPath "C:/prj/" and "..\\lib\\m.bpm", GetFullPath yields
				// "C:\\lib\\m.bpm" on Windows. If the combined path is still relative, the Uri
				// constructor throws and the input is returned unchanged.
				Uri relpath = new Uri(Path.Combine(LocPath, fpath.Replace('\\', '/')));
				return Path.GetFullPath( relpath.OriginalString );
			}
			catch (System.Exception )
			{
			}
			return fpath;
		}
		private bool parsePrjText()
		{
			// Both lists must exist and either header is accepted. Otherwise it returns false with
			// every field untouched.
			if (_sources == null || _modules == null)
				return false;
			if (_prjText == null || !_prjText.StartsWith("BOB+2 Project\r\n") && !_prjText.StartsWith("B++ Project\r\n"))
				return false;
			// Only these fields are reset. The include, library and path directories and the
			// boolean flags keep their previous values when their keys are missing from the file.
			_sources.Clear();
			_modules.Clear();
			_name = "";
			_outDir = "";
			_destFile = "";
			_defines = "";
			System.IO.StringReader sr = new System.IO.StringReader(_prjText);
			// Skips the header line checked above.
			sr.ReadLine();
			bool	inSettingsSect	= false;
			bool	inSourcesSect	= false;
			bool	inModulesSect	= false;
			bool	inDefinesSect	= false;
			string	line = sr.ReadLine();
			while (line != null)
			{
				line = line.Trim();
				// Each line is trimmed, and blank lines and lines starting with ';' are ignored in
				// every section.
				if (line != "" && ! line.StartsWith(";"))
				{
					// Section headers are matched by prefix, so any text after "]" on a header
					// line is ignored.
					if (line.StartsWith("[Defines]"))
					{
						inSettingsSect	= false;
						inSourcesSect	= false;
						inModulesSect	= false;
						inDefinesSect	= true;
					}
					else if (line.StartsWith("[Settings]"))
					{
						inSettingsSect	= true;
						inSourcesSect	= false;
						inModulesSect	= false;
						inDefinesSect	= false;
					}
					else if (line.StartsWith("[Sources]"))
					{
						inSettingsSect	= false;
						inSourcesSect	= true;
						inModulesSect	= false;
						inDefinesSect	= false;
					}
					else if (line.StartsWith("[Modules]"))
					{
						inSettingsSect	= false;
						inSourcesSect	= false;
						inModulesSect	= true;
						inDefinesSect	= false;
					}
					else if (inDefinesSect)
						_defines += line + "\r\n";
					else if (inSettingsSect)
					{
						// Each value is everything after the first '=', so "Name=a=b" yields
						// "a=b". OutDir is made absolute here, while DestFile is kept as written,
						// and unknown keys are ignored. bool.Parse throws on anything other than
						// true or false, and Load reports that exception.
						if (line.StartsWith("Name=" ))
							_name = line.Substring(line.IndexOf('=') + 1);
						else if (line.StartsWith("OutDir="))
							_outDir = MakeAbsPath(line.Substring(line.IndexOf('=') + 1));
						else if (line.StartsWith("DestFile="))
							_destFile = line.Substring(line.IndexOf('=') + 1);
						else if (line.StartsWith("IncludeDirs="))
							_incDirs = line.Substring(line.IndexOf('=') + 1);
						else if (line.StartsWith("LibDirs="))
							_libDirs = line.Substring(line.IndexOf('=') + 1);
						else if (line.StartsWith("AddPath="))
							_pathDirs = line.Substring(line.IndexOf('=') + 1);
						else if (line.StartsWith("BuildModule="))
							_buildModule = bool.Parse(line.Substring(line.IndexOf('=') + 1));
						else if (line.StartsWith("CreateDebugInfo="))
							_createDebugInfo = bool.Parse(line.Substring(line.IndexOf('=') + 1));
						else if (line.StartsWith("ShowCode="))
							_showCode	= bool.Parse(line.Substring(line.IndexOf('=') + 1));
						else if (line.StartsWith("ShowTrace="))
							_showTrace	= bool.Parse(line.Substring(line.IndexOf('=') + 1));
					}
					else if (inSourcesSect)
					{
						Bp2SourceDoc doc = new Bp2SourceDoc();
						doc.Location = MakeAbsPath(line);
						doc.OwnerProject = this;
						// Setting Location marked the new document changed, so the flag is cleared
						// to keep a freshly loaded project from looking dirty.
						doc.Changed = false;
						_sources.Add(doc);
					}
					else if (inModulesSect)
					{
						// Modules are also Bp2SourceDoc objects, tagged with the Module type. They
						// get no owner project.
						Bp2Doc doc = new Bp2SourceDoc();
						doc.Location = MakeAbsPath(line);
						doc.DocType = DocTypes.Module;
						_modules.Add(doc);
					}
				}
				line = sr.ReadLine();
			}
			return true;
		}
		#endregion private methods
		#region Bp2Doc Implementation
		public override bool Load()
		{
			try
			{
				using (System.IO.StreamReader file = System.IO.File.OpenText(Location))
				{
					_prjText = file.ReadToEnd();
				}
				// Read errors and parse failures, including exceptions such as a bad boolean, all
				// go through ReportError. Changed is cleared only on success.
				if (!parsePrjText())
				{
					ReportError("Error parsing " + Location);
					return false;
				}
			}
			catch (System.Exception e)
			{
				ReportError(e.Message);
				return false;
			}
			Changed = false;
			return true;
		}
		public string LocPath
		{
			get
			{
				string l = Location.Replace('\\', '/');
				int ls = l.LastIndexOf('/');
				// "C:/prj/x.bpr" gives "C:/prj/", keeping the trailing slash. With no slash, or
				// only a leading one, the whole location is returned.
				if (ls <= 0)		return l;
				return l.Substring(0, ls + 1);
			}
		}
		public override bool Save()
		{
			try
			{
				using (System.IO.StreamWriter file = new System.IO.StreamWriter(Location))
				{
					buildPrjText();
					file.Write(_prjText);
				}
			}
			catch (System.Exception e)
			{
				ReportError(e.Message);
				return false;
			}
			// Changed is cleared only after a successful write.
			Changed = false;
			return true;
		}
		#endregion Bp2Doc Implementation
		#region Build
		public bool Build()
		{
			// A VM must be assigned through VM before building.
			if (_vm == null)
			{
				ReportError("Bp2Project.Build : Virtual machine not available.\n");
				return false;
			}
			Bp2Printer bp2cout = _vm.DefaultPrinter;
			_vm.Reinit();
			// The VM is given file paths for modules and sources, so dirty project and source
			// documents are written to disk first. Otherwise unsaved editor text would not be what
			// gets compiled.
			if (Changed)
			{
				if (! Save())
				{
					ReportError("Bp2Project.Build : Error while saving project file " + Location + ".\n");
					return false;
				}
			}
			if (_sources != null)
			{
				foreach (object o in _sources)
				{
					Bp2Doc doc = o as Bp2Doc;
					if (doc.Changed)
						if (! doc.Save())
						{
							ReportError("Bp2Project.Build : Error while saving source file " + doc.Location + ".\n");
							return false;
						}
				}
			}
			// Every module is read before any source is compiled. The first failure in any stage
			// returns false at once, and the earlier stages are not undone.
			if (_modules != null)
			{
				foreach (object o in _modules)
				{
					Bp2Doc mod = o as Bp2Doc;
					if (bp2cout != null)
						bp2cout.DoPrint("Read module " + mod.Location + ".\n");
					if (! _vm.ReadModule(mod.Location))
					{
						ReportError("Bp2Project.Build : Error while loading module " + mod.Location + ".\n");
						return false;
					}
				}
			}
			if (_sources != null)
			{
				_vm.GenerateDebugInfo = CreateDebugInfo;
				foreach (object o in _sources)
				{
					Bp2Doc doc = o as Bp2Doc;
					if (bp2cout != null)
						bp2cout.DoPrint("Compile " + doc.Location + ".\n");
					// The define text is passed again before each file is compiled.
					_vm.PredefinedSymbols = Defines;
					if (! _vm.CompileFile(doc.Location))
					{
						ReportError("Bp2Project.Build : Error while compiling source file " + doc.Location + ".\n");
						return false;
					}
				}
			}
			// Runs only when BuildModule is set and DestFile is non-empty. The process-wide
			// current directory is switched to OutDir, which is created if missing, or else to the
			// project directory, so a relative DestFile is written there. The finally block
			// restores the previous directory even on failure.
			if (BuildModule && DestFile.Length > 0)
			{
				string	prevdir = System.IO.Directory.GetCurrentDirectory();
				try
				{
					string wrdir = OutDir;
					if (wrdir.Length > 0)
						{
						if (! System.IO.Directory.Exists(OutDir))
							System.IO.Directory.CreateDirectory(OutDir);

						}
					else
						wrdir = FileDir;
					System.IO.Directory.SetCurrentDirectory(wrdir);
					if (! _vm.WriteModule(DestFile))
					{
						ReportError("Bp2Project.Build : Exception while writing module " + DestFile + ".\n");
						return false;
					}
				}
				catch (System.Exception e)
				{
					ReportError("Bp2Project.Build : Exception while writing module " + DestFile + ".\n");
					ReportError(e.Message + ".\n");
					return false;
				}
				finally
				{
					System.IO.Directory.SetCurrentDirectory(prevdir);
				}
			}
			if (bp2cout != null)
				bp2cout.DoPrint("Build done.\n");
			// The flag is cleared only after every stage succeeded.
			_needsBuild = false;
			return true;
		}
		public bool NeedsBuild
		{
			get
			{
				// True when a rebuild was requested, the project is dirty, or any source or module
				// document reports a change.
				if (_needsBuild || Changed)
					return true;
				if (_sources != null)
					foreach (object o in _sources)
					{
						if ((o as Bp2Doc).Changed)
							return true;
					}
				if (_modules != null)
					foreach (object o in _modules)
					{
						if ((o as Bp2Doc).Changed)
							return true;
					}
				return false;
			}
			set
			{
				_needsBuild = value;
			}
		}
		#endregion Build
		#region other cool stuff
		private Bp2VM _vm	= null;
		public Bp2VM VM
		{
			get
			{
				return _vm;
			}
			set
			{
				_vm	= value;
				// This setter, like IncDirs, PathDirs and LibDirs, requests a rebuild without
				// setting Changed, so Build does not resave the project for these changes alone.
				_needsBuild = true;
			}
		}
		private string	_incDirs	= "";
		public string IncDirs
		{
			get
			{
				return _incDirs;
			}
			set	
			{ 
				_incDirs = value;
				_needsBuild = true;
			}
		}
		private string	_pathDirs	= "";
		private string	_libDirs	= "";
		private string	_prjText	= "";
		private bool		_showCode	= false;
		private bool		_showTrace	= false;
		private bool		_needsBuild	= true;
		private System.Collections.IList	_sources;	private System.Collections.IList	_modules;

		public string PathDirs
		{
			get {	return _pathDirs;	}
			set
			{	
				_pathDirs = value;
				_needsBuild = true;
			}
		}
		public string LibDirs
		{
			get {	return _libDirs;	}
			set
			{	
				_libDirs = value;
				_needsBuild = true;
			}
		}
		public bool ShowCode
		{
			get {	return _showCode;	}
			// The ShowCode, ShowTrace and Defines setters raise neither flag, even though their
			// values are written to the project file.
			set {	_showCode = value; }
		}
		public bool ShowTrace
		{
			get {	return _showTrace;	}
			set {	_showTrace = value;	}
		}
		public string Defines
		{
			get {	return _defines;	}
			set {	_defines = value;	}
		}
		string	_defines	= "";

		#endregion other cool stuff
	}
}
