/*
 * The IDE's main window. It holds one project, its sources in EditorTabPages, the panes Output,
 * Errors and Debug, and one Bp2VM whose printers write into those panes. Build and Run go through
 * the project and the VM; while a run waits at a breakpoint or after Break, the window keeps
 * handling events until Continue or Stop.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using bp2builder;
using bp2builder.InterOp;

namespace bp2ide
{
	/// <summary>
	/// Also the IMsgFormatter for its own menu hints, so hints and messages resolve through the
	/// same resource lookup.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form, IMsgFormatter
	{
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.MainMenu mainMenu;
		internal System.Windows.Forms.MenuItem fileMenu;
		internal System.Windows.Forms.MenuItem newProjectItem;
		internal System.Windows.Forms.MenuItem openProjectItem;
		internal System.Windows.Forms.MenuItem addSourceItem;
		private System.Windows.Forms.MenuItem fileSeparator1;
		internal System.Windows.Forms.MenuItem saveItem;
		internal System.Windows.Forms.MenuItem saveAllItem;
		private System.Windows.Forms.MenuItem fileSeparator2;
		internal System.Windows.Forms.MenuItem exitItem;
		internal System.Windows.Forms.MenuItem projectMenu;
		internal System.Windows.Forms.MenuItem settingsItem;
		internal System.Windows.Forms.MenuItem addModuleItem;
		private System.Windows.Forms.MenuItem projectSeparator;
		internal System.Windows.Forms.MenuItem buildItem;
		internal System.Windows.Forms.MenuItem runItem;
		internal System.Windows.Forms.MenuItem debugMenu;
		internal System.Windows.Forms.MenuItem continueItem;
		internal System.Windows.Forms.MenuItem breakItem;
		internal System.Windows.Forms.MenuItem stopItem;
		internal System.Windows.Forms.MenuItem helpMenu;
		internal System.Windows.Forms.MenuItem aboutItem;
		internal System.Windows.Forms.TabControl editorTabs;
		private System.Windows.Forms.Splitter splitter;
		private System.Windows.Forms.TabControl outputTabs;
		private System.Windows.Forms.TabPage outputPage;
		private System.Windows.Forms.TabPage errorsPage;
		private System.Windows.Forms.TabPage debugPage;
		internal System.Windows.Forms.TextBox outputBox;
		internal System.Windows.Forms.TextBox errorsBox;
		internal System.Windows.Forms.TextBox debugBox;
		internal System.Windows.Forms.StatusBar statusBar;

		private Bp2VM _vm;
		private Bp2Printer _errorPrinter;
		private Bp2Project _project;
		private MenuItemMessageProvider _hints;
		/// <summary>
		/// True from just before Execute until it returns. It disables the project items, enables
		/// Break and Stop, and changes what OnKeyDown and OnClosing do.
		/// </summary>
		private bool _running;
		/// <summary>
		/// True only inside vm_DebugWait; ContinueRun clears it to end the wait loop.
		/// </summary>
		private bool _debugWaiting;
		/// <summary>
		/// Set by BreakRun, read and cleared by vm_BreakRequest.
		/// </summary>
		private bool _breakRequested;
		/// <summary>
		/// Set by StopRun; it ends vm_DebugWait with false and stays set until the next RunProject.
		/// </summary>
		private bool _stopRequested;
		/// <summary>
		/// Set when the window is closed during a run; RunProject closes the window once Execute
		/// returns.
		/// </summary>
		private bool _closeRequested;
		/// <summary>
		/// Last location reported by vm_LineChanged, shown by vm_DebugWait while stopped.
		/// </summary>
		private string _debugFile = "";
		private int _debugLine;

		public MainForm()
		{
			InitializeComponent();
			Icon = Properties.Resources.AppIcon;
			// Console output goes to the Output box, so the result lines RunProject writes appear
			// beside the program's own prints.
			Console.SetOut(new TextBoxWriter(outputBox));
			_errorPrinter = new TextBoxPrinter(errorsBox);
			// Program prints go to Output, errors to Errors through the same printer the project
			// and its sources get, and debug printing to Debug.
			_vm = new Bp2VM(new TextBoxPrinter(outputBox));
			_vm.ErrorPrinter = _errorPrinter;
			_vm.DebugPrinter = new TextBoxPrinter(debugBox);
			// The callbacks are registered once for the VM's whole life.
			_vm.SetLineChangedFunc(new Bp2VM.LineChangedDelegate(vm_LineChanged));
			_vm.SetDbgWaitFunc(new Bp2VM.DbgWaitDelegate(vm_DebugWait));
			_vm.SetBreakRequestFunc(new Bp2VM.BreakRequestDelegate(vm_BreakRequest));
			_hints = new MenuItemMessageProvider();
			_hints.Destination = statusBar;
			_hints.MsgFormatter = this;
			_hints.AddItem(fileMenu, "FileMenuHint");
			_hints.AddItem(newProjectItem, "NewProjectHint");
			_hints.AddItem(openProjectItem, "OpenProjectHint");
			_hints.AddItem(addSourceItem, "AddSourceHint");
			_hints.AddItem(saveItem, "SaveHint");
			_hints.AddItem(saveAllItem, "SaveAllHint");
			_hints.AddItem(exitItem, "ExitHint");
			_hints.AddItem(projectMenu, "ProjectMenuHint");
			_hints.AddItem(settingsItem, "SettingsHint");
			_hints.AddItem(addModuleItem, "AddModuleHint");
			_hints.AddItem(buildItem, "BuildHint");
			_hints.AddItem(runItem, "RunHint");
			_hints.AddItem(debugMenu, "DebugMenuHint");
			_hints.AddItem(continueItem, "ContinueHint");
			_hints.AddItem(breakItem, "BreakHint");
			_hints.AddItem(stopItem, "StopHint");
			_hints.AddItem(helpMenu, "HelpMenuHint");
			_hints.AddItem(aboutItem, "AboutHint");
			updateMenus();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.mainMenu = new System.Windows.Forms.MainMenu(this.components);
			this.fileMenu = new System.Windows.Forms.MenuItem();
			this.newProjectItem = new System.Windows.Forms.MenuItem();
			this.openProjectItem = new System.Windows.Forms.MenuItem();
			this.addSourceItem = new System.Windows.Forms.MenuItem();
			this.fileSeparator1 = new System.Windows.Forms.MenuItem();
			this.saveItem = new System.Windows.Forms.MenuItem();
			this.saveAllItem = new System.Windows.Forms.MenuItem();
			this.fileSeparator2 = new System.Windows.Forms.MenuItem();
			this.exitItem = new System.Windows.Forms.MenuItem();
			this.projectMenu = new System.Windows.Forms.MenuItem();
			this.settingsItem = new System.Windows.Forms.MenuItem();
			this.addModuleItem = new System.Windows.Forms.MenuItem();
			this.projectSeparator = new System.Windows.Forms.MenuItem();
			this.buildItem = new System.Windows.Forms.MenuItem();
			this.runItem = new System.Windows.Forms.MenuItem();
			this.debugMenu = new System.Windows.Forms.MenuItem();
			this.continueItem = new System.Windows.Forms.MenuItem();
			this.breakItem = new System.Windows.Forms.MenuItem();
			this.stopItem = new System.Windows.Forms.MenuItem();
			this.helpMenu = new System.Windows.Forms.MenuItem();
			this.aboutItem = new System.Windows.Forms.MenuItem();
			this.editorTabs = new System.Windows.Forms.TabControl();
			this.splitter = new System.Windows.Forms.Splitter();
			this.outputTabs = new System.Windows.Forms.TabControl();
			this.outputPage = new System.Windows.Forms.TabPage();
			this.outputBox = new System.Windows.Forms.TextBox();
			this.errorsPage = new System.Windows.Forms.TabPage();
			this.errorsBox = new System.Windows.Forms.TextBox();
			this.debugPage = new System.Windows.Forms.TabPage();
			this.debugBox = new System.Windows.Forms.TextBox();
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.outputTabs.SuspendLayout();
			this.outputPage.SuspendLayout();
			this.errorsPage.SuspendLayout();
			this.debugPage.SuspendLayout();
			this.SuspendLayout();
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.fileMenu,
				this.projectMenu,
				this.debugMenu,
				this.helpMenu});
			// 
			// fileMenu
			// 
			this.fileMenu.Index = 0;
			this.fileMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.newProjectItem,
				this.openProjectItem,
				this.addSourceItem,
				this.fileSeparator1,
				this.saveItem,
				this.saveAllItem,
				this.fileSeparator2,
				this.exitItem});
			this.fileMenu.Text = "&File";
			// 
			// newProjectItem
			// 
			this.newProjectItem.Index = 0;
			this.newProjectItem.Shortcut = System.Windows.Forms.Shortcut.CtrlN;
			this.newProjectItem.Text = "&New Project...";
			this.newProjectItem.Click += new System.EventHandler(this.newProjectItem_Click);
			// 
			// openProjectItem
			// 
			this.openProjectItem.Index = 1;
			this.openProjectItem.Shortcut = System.Windows.Forms.Shortcut.CtrlO;
			this.openProjectItem.Text = "&Open Project...";
			this.openProjectItem.Click += new System.EventHandler(this.openProjectItem_Click);
			// 
			// addSourceItem
			// 
			this.addSourceItem.Index = 2;
			this.addSourceItem.Text = "&Add Source...";
			this.addSourceItem.Click += new System.EventHandler(this.addSourceItem_Click);
			// 
			// fileSeparator1
			// 
			this.fileSeparator1.Index = 3;
			this.fileSeparator1.Text = "-";
			// 
			// saveItem
			// 
			this.saveItem.Index = 4;
			this.saveItem.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
			this.saveItem.Text = "&Save";
			this.saveItem.Click += new System.EventHandler(this.saveItem_Click);
			// 
			// saveAllItem
			// 
			this.saveAllItem.Index = 5;
			this.saveAllItem.Shortcut = System.Windows.Forms.Shortcut.CtrlShiftS;
			this.saveAllItem.Text = "Save A&ll";
			this.saveAllItem.Click += new System.EventHandler(this.saveAllItem_Click);
			// 
			// fileSeparator2
			// 
			this.fileSeparator2.Index = 6;
			this.fileSeparator2.Text = "-";
			// 
			// exitItem
			// 
			this.exitItem.Index = 7;
			this.exitItem.Shortcut = System.Windows.Forms.Shortcut.AltF4;
			this.exitItem.Text = "E&xit";
			this.exitItem.Click += new System.EventHandler(this.exitItem_Click);
			// 
			// projectMenu
			// 
			this.projectMenu.Index = 1;
			this.projectMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.settingsItem,
				this.addModuleItem,
				this.projectSeparator,
				this.buildItem,
				this.runItem});
			this.projectMenu.Text = "&Project";
			// 
			// settingsItem
			// 
			this.settingsItem.Index = 0;
			this.settingsItem.Text = "S&ettings...";
			this.settingsItem.Click += new System.EventHandler(this.settingsItem_Click);
			// 
			// addModuleItem
			// 
			this.addModuleItem.Index = 1;
			this.addModuleItem.Text = "Add &Module...";
			this.addModuleItem.Click += new System.EventHandler(this.addModuleItem_Click);
			// 
			// projectSeparator
			// 
			this.projectSeparator.Index = 2;
			this.projectSeparator.Text = "-";
			// 
			// buildItem
			// 
			this.buildItem.Index = 3;
			this.buildItem.Shortcut = System.Windows.Forms.Shortcut.F7;
			this.buildItem.Text = "&Build";
			this.buildItem.Click += new System.EventHandler(this.buildItem_Click);
			// 
			// runItem
			// 
			this.runItem.Index = 4;
			this.runItem.Shortcut = System.Windows.Forms.Shortcut.F5;
			this.runItem.Text = "&Run";
			this.runItem.Click += new System.EventHandler(this.runItem_Click);
			// 
			// debugMenu
			// 
			this.debugMenu.Index = 2;
			this.debugMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.continueItem,
				this.breakItem,
				this.stopItem});
			this.debugMenu.Text = "&Debug";
			// 
			// continueItem
			// 
			this.continueItem.Index = 0;
			this.continueItem.Shortcut = System.Windows.Forms.Shortcut.F8;
			this.continueItem.Text = "&Continue";
			this.continueItem.Click += new System.EventHandler(this.continueItem_Click);
			// 
			// breakItem
			// 
			this.breakItem.Index = 1;
			this.breakItem.Shortcut = System.Windows.Forms.Shortcut.CtrlF8;
			this.breakItem.Text = "&Break";
			this.breakItem.Click += new System.EventHandler(this.breakItem_Click);
			// 
			// stopItem
			// 
			this.stopItem.Index = 2;
			this.stopItem.Shortcut = System.Windows.Forms.Shortcut.ShiftF5;
			this.stopItem.Text = "&Stop";
			this.stopItem.Click += new System.EventHandler(this.stopItem_Click);
			// 
			// helpMenu
			// 
			this.helpMenu.Index = 3;
			this.helpMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.aboutItem});
			this.helpMenu.Text = "&Help";
			// 
			// aboutItem
			// 
			this.aboutItem.Index = 0;
			this.aboutItem.Text = "&About...";
			this.aboutItem.Click += new System.EventHandler(this.aboutItem_Click);
			// 
			// editorTabs
			// 
			this.editorTabs.Dock = System.Windows.Forms.DockStyle.Fill;
			this.editorTabs.Name = "editorTabs";
			this.editorTabs.TabIndex = 0;
			// 
			// splitter
			// 
			this.splitter.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.splitter.Name = "splitter";
			this.splitter.TabStop = false;
			// 
			// outputTabs
			// 
			this.outputTabs.Controls.Add(this.outputPage);
			this.outputTabs.Controls.Add(this.errorsPage);
			this.outputTabs.Controls.Add(this.debugPage);
			this.outputTabs.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.outputTabs.Height = 180;
			this.outputTabs.Name = "outputTabs";
			this.outputTabs.TabIndex = 1;
			// 
			// outputPage
			// 
			this.outputPage.Controls.Add(this.outputBox);
			this.outputPage.Name = "outputPage";
			this.outputPage.Text = "Output";
			// 
			// outputBox
			// 
			this.outputBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.outputBox.Multiline = true;
			this.outputBox.Name = "outputBox";
			this.outputBox.ReadOnly = true;
			this.outputBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			// 
			// errorsPage
			// 
			this.errorsPage.Controls.Add(this.errorsBox);
			this.errorsPage.Name = "errorsPage";
			this.errorsPage.Text = "Errors";
			// 
			// errorsBox
			// 
			this.errorsBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.errorsBox.Multiline = true;
			this.errorsBox.Name = "errorsBox";
			this.errorsBox.ReadOnly = true;
			this.errorsBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			// 
			// debugPage
			// 
			this.debugPage.Controls.Add(this.debugBox);
			this.debugPage.Name = "debugPage";
			this.debugPage.Text = "Debug";
			// 
			// debugBox
			// 
			this.debugBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.debugBox.Multiline = true;
			this.debugBox.Name = "debugBox";
			this.debugBox.ReadOnly = true;
			this.debugBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			// 
			// statusBar
			// 
			this.statusBar.Name = "statusBar";
			this.statusBar.TabIndex = 2;
			// 
			// MainForm
			// 
			this.ClientSize = new System.Drawing.Size(800, 600);
			this.KeyPreview = true;
			this.Controls.Add(this.editorTabs);
			this.Controls.Add(this.splitter);
			this.Controls.Add(this.outputTabs);
			this.Controls.Add(this.statusBar);
			this.Menu = this.mainMenu;
			this.Name = "MainForm";
			this.Text = "bp2ide";
			this.outputTabs.ResumeLayout(false);
			this.outputPage.ResumeLayout(false);
			this.errorsPage.ResumeLayout(false);
			this.debugPage.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region IMsgFormatter
		/// <summary>
		/// fmtString names a text of Properties/Resources.resx; a name it lacks is used as it is.
		/// </summary>
		public string MsgFormat(string fmtString, params object[] args)
		{
			// "RunResult" with 3 is formatted by the resource text of that name; a key not in the
			// resources, such as "Done {0}", is itself used as the format.
			string format = Properties.Resources.ResourceManager.GetString(fmtString);
			return string.Format(format == null ? fmtString : format, args);
		}
		#endregion IMsgFormatter

		#region project work
		internal Bp2Project Project
		{
			get { return _project; }
		}

		public bool NewProject(string fileName)
		{
			// Closing the tabs may ask to save each one; a Cancel there returns false and keeps
			// the current project.
			if (!closeSources())
				return false;
			_project = createProject(fileName);
			// Only the bare file name without extension is kept: "demo.bpj" gives "demo".
			_project.Name = Path.GetFileNameWithoutExtension(fileName);
			projectChanged();
			return true;
		}

		public bool OpenProject(string fileName)
		{
			Bp2Project project = createProject(fileName);
			// Loading comes before closing the tabs, so a file that fails to load leaves the open
			// project and its tabs untouched.
			if (!project.Load() || !closeSources())
				return false;
			_project = project;
			// The error printer is set before Load so load errors reach the Errors box. A tab
			// opens for each source whatever Load returns.
			foreach (Bp2SourceDoc doc in _project.Sources)
			{
				doc.ErrorPrinter = _errorPrinter;
				doc.Load();
				openSource(doc);
			}
			projectChanged();
			return true;
		}

		public Bp2SourceDoc AddSource(string fileName)
		{
			Bp2SourceDoc doc = new Bp2SourceDoc();
			doc.ErrorPrinter = _errorPrinter;
			doc.Location = fileName;
			doc.OwnerProject = _project;
			// Only a successful load of an existing file clears Changed; a new name gives an empty
			// source.
			if (File.Exists(fileName) && doc.Load())
				doc.Changed = false;
			_project.Sources.Add(doc);
			// Marks the project so SaveAll writes the longer source list.
			_project.Changed = true;
			openSource(doc);
			return doc;
		}

		public void AddModule(string fileName)
		{
			// Modules only join the project's list; no tab opens for them.
			Bp2SourceDoc module = new Bp2SourceDoc();
			module.Location = fileName;
			module.DocType = Bp2Doc.DocTypes.Module;
			_project.Modules.Add(module);
			_project.Changed = true;
		}

		public bool SaveSource(EditorTabPage page)
		{
			// page is null when no tab is selected, since saveItem_Click passes an as-cast. A
			// failed Save leaves the tab marked modified.
			if (page == null || !page.SourceDoc.Save())
				return false;
			page.Modified = false;
			return true;
		}

		public bool SaveAll()
		{
			// The project file is written only when it has changed.
			bool ok = !_project.Changed || _project.Save();
			foreach (EditorTabPage page in editorTabs.TabPages)
				if (page.SourceDoc.Changed)
					ok = SaveSource(page) && ok;
			return ok;
		}

		/// <summary>
		/// Fills the dialog from the project, shows it, and copies its values back on OK.
		/// </summary>
		public bool EditSettings(ProjectSettingsDialog dialog)
		{
			dialog.ProjectName = _project.Name;
			dialog.OutputDir = _project.OutDir;
			dialog.OutputModule = _project.DestFile;
			dialog.CreateModule = _project.BuildModule;
			dialog.CreateDebugInfo = _project.CreateDebugInfo;
			dialog.IncludeDirs = _project.IncDirs;
			dialog.LibDirs = _project.LibDirs;
			dialog.PathDirs = _project.PathDirs;
			dialog.Defines = _project.Defines;
			dialog.ShowCode = _project.ShowCode;
			dialog.ShowTrace = _project.ShowTrace;
			// Cancel leaves the project as it was; OK marks it changed even when nothing was
			// edited.
			if (dialog.ShowDialog(this) != DialogResult.OK)
				return false;
			_project.Name = dialog.ProjectName;
			_project.OutDir = dialog.OutputDir;
			_project.DestFile = dialog.OutputModule;
			_project.BuildModule = dialog.CreateModule;
			_project.CreateDebugInfo = dialog.CreateDebugInfo;
			_project.IncDirs = dialog.IncludeDirs;
			_project.LibDirs = dialog.LibDirs;
			_project.PathDirs = dialog.PathDirs;
			_project.Defines = dialog.Defines;
			_project.ShowCode = dialog.ShowCode;
			_project.ShowTrace = dialog.ShowTrace;
			_project.Changed = true;
			projectChanged();
			return true;
		}

		public bool BuildProject()
		{
			_project.VM = _vm;
			// The library's INCLUDE, LIB and PATH are set from the project's lists before every
			// build.
			Bp2VM.setEnv("INCLUDE", _project.IncDirs);
			Bp2VM.setEnv("LIB", _project.LibDirs);
			Bp2VM.setEnv("PATH", _project.PathDirs);
			// ShowCode and ShowTrace reach the VM only here, so a settings change affects runs
			// after the next build.
			_vm.ShowDecode = _project.ShowCode;
			_vm.Trace = _project.ShowTrace;
			bool ok = _project.Build();
			// Build saves the changed sources itself, so the titles follow their documents again.
			foreach (EditorTabPage page in editorTabs.TabPages)
				page.Modified = page.SourceDoc.Changed;
			return ok;
		}

		/// <summary>
		/// Runs main, building first while the project needs it; the program reads its input from
		/// the Output box, after its own prompt.
		/// </summary>
		public bool RunProject()
		{
			if (_project.NeedsBuild && !BuildProject())
				return false;
			// Each run reads from a fresh TextBoxInput on the Output box.
			_vm.SetCurrentInput(new TextBoxInput(outputBox));
			// Flags left from an earlier run are cleared so they don't end this one at once.
			_stopRequested = false;
			_breakRequested = false;
			_running = true;
			updateMenus();
			// Execute runs on the UI thread and returns when the program ends; events are pumped
			// meanwhile from vm_DebugWait.
			bool ok = _vm.Execute();
			_running = false;
			updateMenus();
			if (ok)
				Console.WriteLine(MsgFormat("RunResult", _vm.IntResult));
			else
				Console.WriteLine(MsgFormat("RunEnded"));
			// A close asked for during the run is carried out now, and with _running false
			// OnClosing lets it through.
			if (_closeRequested)
				Close();
			return ok;
		}

		public void ContinueRun()
		{
			// Ends the loop in vm_DebugWait, which then returns true.
			_debugWaiting = false;
		}

		public void BreakRun()
		{
			// Takes effect when the VM next calls vm_BreakRequest.
			_breakRequested = true;
		}

		public void StopRun()
		{
			_stopRequested = true;
			// The flag ends a pending debug wait, and Cancel asks the native VM to stop a running
			// program.
			_vm.Cancel();
		}
		#endregion project work

		#region private parts
		/// <summary>
		/// A project at fileName that reports to the Errors box, with empty lists, as Load needs.
		/// </summary>
		private Bp2Project createProject(string fileName)
		{
			Bp2Project project = new Bp2Project();
			project.ErrorPrinter = _errorPrinter;
			project.Location = fileName;
			project.Sources = new ArrayList();
			project.Modules = new ArrayList();
			return project;
		}

		private void projectChanged()
		{
			Text = "bp2ide - " + _project.Name;
			updateMenus();
		}

		private void updateMenus()
		{
			// With a project open and no run, idle is true, so file and project items are on while
			// Break and Stop are off. During a run it is the reverse, and Continue is on only
			// while waiting in vm_DebugWait.
			bool idle = _project != null && !_running;
			addSourceItem.Enabled = saveItem.Enabled = saveAllItem.Enabled = idle;
			settingsItem.Enabled = addModuleItem.Enabled = buildItem.Enabled = runItem.Enabled = idle;
			breakItem.Enabled = stopItem.Enabled = _running;
			continueItem.Enabled = _debugWaiting;
		}

		private void openSource(Bp2SourceDoc doc)
		{
			EditorTabPage page = new EditorTabPage();
			page.SourceDoc = doc;
			// Closing from the page itself goes through closeRequest, so the save question still
			// appears.
			page.CloseRequestFunc = new EditorTabPage.CloseRequestDelegate(closeRequest);
			editorTabs.TabPages.Add(page);
			editorTabs.SelectedTab = page;
		}

		/// <summary>
		/// Closes a source's tab after offering to save a modified source; false when cancelled.
		/// </summary>
		private bool closeSource(EditorTabPage page)
		{
			if (page.SourceDoc.Changed)
			{
				DialogResult answer = MessageBox.Show(this, MsgFormat("SaveChangesQuestion", page.SourceDoc.FileName), Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
				// Yes with a failed save also keeps the tab; No closes without saving.
				if (answer == DialogResult.Cancel || (answer == DialogResult.Yes && !SaveSource(page)))
					return false;
			}
			page.SourceDoc = null;
			editorTabs.TabPages.Remove(page);
			page.Dispose();
			return true;
		}

		private void closeRequest(EditorTabPage page)
		{
			closeSource(page);
		}

		private bool closeSources()
		{
			// Always index 0, since each close removes that tab; the first Cancel stops and leaves
			// the rest open.
			while (editorTabs.TabPages.Count > 0)
				if (!closeSource((EditorTabPage)editorTabs.TabPages[0]))
					return false;
			return true;
		}

		private EditorTabPage findSource(string fileName)
		{
			foreach (EditorTabPage page in editorTabs.TabPages)
				if (page.SourceDoc.Location.ToLower() == fileName.ToLower())
					return page;
			return null;
		}

		private bool vm_LineChanged(IntPtr pVM, IntPtr pcszFName, int lineNumber)
		{
			// The VM supplies the name as an ANSI C string; file and line are kept for
			// vm_DebugWait's status text.
			_debugFile = Marshal.PtrToStringAnsi(pcszFName);
			_debugLine = lineNumber;
			EditorTabPage page = findSource(_debugFile);
			// True only when the file is open in a tab and that source has a breakpoint on this
			// line.
			return page != null && page.SourceDoc.Breakpoints.Contains(lineNumber);
		}

		private bool vm_BreakRequest(IntPtr pVM)
		{
			bool requested = _breakRequested;
			// Cleared on read, so one Break click yields exactly one true.
			_breakRequested = false;
			return requested;
		}

		private bool vm_DebugWait(IntPtr pVM)
		{
			EditorTabPage page = findSource(_debugFile);
			if (page != null)
				editorTabs.SelectedTab = page;
			statusBar.Text = MsgFormat("StoppedAt", _debugFile, _debugLine);
			_debugWaiting = true;
			updateMenus();
			// Waits on the UI thread, checking every 20 ms and pumping events so that Continue,
			// Stop and closing the window still work.
			while (_debugWaiting && !_stopRequested)
			{
				Thread.Sleep(20);
				Application.DoEvents();
			}
			_debugWaiting = false;
			updateMenus();
			statusBar.Text = "";
			// false when Stop ended the wait, true after Continue.
			return !_stopRequested;
		}

		/// <summary>
		/// A run pumps events with Application.DoEvents, which under Mono gives no key to the
		/// menu, so the Debug menu's shortcuts are taken here while a run goes on.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			foreach (MenuItem item in debugMenu.MenuItems)
				if (_running && item.Enabled && (Keys)item.Shortcut == e.KeyData)
				{
					item.PerformClick();
					e.Handled = true;
				}
			base.OnKeyDown(e);
		}

		/// <summary>
		/// Under Mono, a window closed inside the Application.DoEvents of a run loses the message
		/// that ends the program, so during a run the window is hidden, the run stopped, and the
		/// window closed once the run has ended.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			if (_running)
			{
				// Cancelling keeps the window, the flag makes RunProject close it later, and Hide
				// removes it from view meanwhile.
				e.Cancel = _closeRequested = true;
				Hide();
				StopRun();
			}
			base.OnClosing(e);
		}
		#endregion private parts

		#region menu handlers
		private void newProjectItem_Click(object sender, EventArgs e)
		{
			using (SaveFileDialog dialog = new SaveFileDialog())
			{
				// A cancelled file dialog or a cancelled close of the old tabs leaves everything
				// as it was.
				if (dialog.ShowDialog(this) != DialogResult.OK || !NewProject(dialog.FileName))
					return;
			}
			// The new project's settings are shown, and the project is saved whether the dialog
			// ended with OK or Cancel.
			EditSettings(new ProjectSettingsDialog());
			_project.Save();
		}

		private void openProjectItem_Click(object sender, EventArgs e)
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				if (dialog.ShowDialog(this) == DialogResult.OK)
					OpenProject(dialog.FileName);
			}
		}

		private void addSourceItem_Click(object sender, EventArgs e)
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				// A name that does not exist yet makes a new source.
				dialog.CheckFileExists = false;
				if (dialog.ShowDialog(this) == DialogResult.OK)
					AddSource(dialog.FileName);
			}
		}

		private void saveItem_Click(object sender, EventArgs e)
		{
			SaveSource(editorTabs.SelectedTab as EditorTabPage);
		}

		private void saveAllItem_Click(object sender, EventArgs e)
		{
			SaveAll();
		}

		private void exitItem_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void settingsItem_Click(object sender, EventArgs e)
		{
			EditSettings(new ProjectSettingsDialog());
		}

		private void addModuleItem_Click(object sender, EventArgs e)
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				if (dialog.ShowDialog(this) == DialogResult.OK)
					AddModule(dialog.FileName);
			}
		}

		private void buildItem_Click(object sender, EventArgs e)
		{
			BuildProject();
		}

		private void runItem_Click(object sender, EventArgs e)
		{
			RunProject();
		}

		private void continueItem_Click(object sender, EventArgs e)
		{
			ContinueRun();
		}

		private void breakItem_Click(object sender, EventArgs e)
		{
			BreakRun();
		}

		private void stopItem_Click(object sender, EventArgs e)
		{
			StopRun();
		}

		private void aboutItem_Click(object sender, EventArgs e)
		{
			using (AboutBox about = new AboutBox())
			{
				about.ShowDialog(this);
			}
		}
		#endregion menu handlers
	}
}
