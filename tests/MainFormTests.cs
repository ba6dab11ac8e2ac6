/*
 * Drives the IDE's main window through its public methods and menu items against temporary project
 * files, checking tabs, output, error and debug panes, the status bar and written files. Open
 * writes sources s0.bpp, s1.bpp and so on plus p.bpj, shows the window and opens the project. Runs
 * that wait for input or stop at a line handle window events while RunProject has not returned, so
 * a test first starts an Every timer. The timer types into the output pane or clicks menu items
 * once the window reaches the state it waits for.
 */
using System;
using System.IO;
using System.Windows.Forms;
using bp2builder;
using bp2ide;
using ScintillaNet;
using Xunit;

namespace bp2.Tests
{
	public class MainFormTests
	{
		/// <summary>
		/// Prompts, reads one line with gets, greets and returns 5.
		/// </summary>
		private const string Main = "main() {\n\tprint(\"Name? \");\n\tprint(\"Hello \", gets(), \"\\n\");\n\treturn 5;\n}\n";

		/// <summary>
		/// A shown main window with the project p.bpj of the given settings and sources opened.
		/// </summary>
		private static MainForm Open(TempDir dir, string settings, params string[] sources)
		{
			// File names only, so the project lists its sources relative to its own folder.
			string list = "";
			for (int i = 0; i < sources.Length; i++)
				list += Path.GetFileName(dir.Write("s" + i + ".bpp", sources[i])) + "\n";
			MainForm form = new MainForm();
			form.Show();
			// Each settings line must end with "\n"; the settings sit between Name and [Sources].
			Assert.True(form.OpenProject(dir.Write("p.bpj", "B++ Project\n[Settings]\nName=demo\n" + settings + "[Sources]\n" + list + "[Modules]\n")));
			return form;
		}

		/// <summary>
		/// Calls act every 50 ms while the window handles events, until it returns true.
		/// </summary>
		private static Timer Every(Func<bool> act)
		{
			// Windows Forms timer: it ticks on the UI thread, so it only fires while events are
			// being handled.
			Timer timer = new Timer();
			timer.Interval = 50;
			// Stays enabled while act returns false and stops after the first true.
			timer.Tick += (s, e) => timer.Enabled = !act();
			timer.Start();
			return timer;
		}

		/// <summary>
		/// Drops the last erase characters, appends text, then raises Enter through the protected
		/// OnKeyPress. It returns true so it can end an Every loop inside "&amp;&amp;".
		/// </summary>
		private static bool Type(TextBox box, string text, int erase = 0)
		{
			box.Text = box.Text.Substring(0, box.Text.Length - erase) + text;
			Private.Call(box, typeof(Control), "OnKeyPress", new KeyPressEventArgs('\r'));
			return true;
		}

		[Fact]
		public void OpeningAProjectOpensATabPerSource()
		{
			using (TempDir dir = new TempDir())
			using (MainForm form = Open(dir, "", Main, "other() {\n}\n"))
			{
				Assert.Equal("bp2ide - demo", form.Text);
				// One tab per source, titled with the file name.
				Assert.Equal(2, form.editorTabs.TabPages.Count);
				Assert.Equal("s1.bpp", form.editorTabs.TabPages[1].Text);
				// The editor fills the tab's height.
				Assert.Equal(form.editorTabs.TabPages[1].ClientSize.Height, ((Scintilla)((EditorTabPage)form.editorTabs.TabPages[1]).Editor).TextBox.Height);
				// The editor shows the file as written, with "\r\n".
				Assert.Equal(Main.Replace("\n", "\r\n"), ((EditorTabPage)form.editorTabs.TabPages[0]).Editor.Text);
				Assert.True(form.buildItem.Enabled);
				// A failed open keeps the current project and its two tabs.
				Assert.False(form.OpenProject(dir.Write("bad.bpj", "no project")));
				Assert.Contains("Error parsing", form.errorsBox.Text);
				Assert.Equal(2, form.editorTabs.TabPages.Count);
			}
		}

		[Fact]
		public void BuildPrintsItsMessagesInOutputAndWritesTheModule()
		{
			using (TempDir dir = new TempDir())
			using (MainForm form = Open(dir, "OutDir=out\nDestFile=p.mod\nBuildModule=True\nShowCode=True\nLibDirs=/lib\n", Main))
			{
				Assert.True(form.BuildProject());
				// The build messages reach the output pane with "\r\n" line ends.
				Assert.Contains("Compile " + dir.Path + "/s0.bpp.\r\nBuild done.", form.outputBox.Text);
				// ShowCode puts the decoded lines in the debug pane.
				Assert.Contains("main    4  return 5;", form.debugBox.Text);
				Assert.True(File.Exists(dir.Path + "/out/p.mod"));
				Assert.False(form.Project.NeedsBuild);
				// The LibDirs setting is exported as the LIB environment variable.
				Assert.Equal("/lib", bp2builder.InterOp.Bp2VM.getEnv("LIB"));
			}
		}

		[Fact]
		public void AFailingBuildShowsItsErrorInErrors()
		{
			using (TempDir dir = new TempDir())
			using (MainForm form = Open(dir, "", "main() {\n"))
			{
				// Running builds first, so a compile error makes RunProject return false.
				Assert.False(form.RunProject());
				Assert.Contains(dir.Path + "/s0.bpp(1): error: '{' without '}'", form.errorsBox.Text);
				Assert.Contains("Error while compiling source file", form.errorsBox.Text);
			}
		}

		[Fact]
		public void RunPrintsTheOutputReadsTheInputPaneAndShowsTheResult()
		{
			using (TempDir dir = new TempDir())
			using (MainForm form = Open(dir, "ShowTrace=True\n", Main))
			{
				EditorTabPage page = (EditorTabPage)form.editorTabs.TabPages[0];
				page.Editor.Text = Main.Replace("Hello ", "Hi ");
				// The output pane is writable only while input is awaited; then "Ada" and Enter
				// are typed.
				using (Every(() => !form.outputBox.ReadOnly && Type(form.outputBox, "Ada")))
					Assert.True(form.RunProject());
				Assert.Contains("Name? Ada", form.outputBox.Text);
				// The run's result follows the program's output.
				Assert.Contains("Hi Ada\r\nmain returned 5.", form.outputBox.Text);
				Assert.Contains(dir.Path + "/s0.bpp(3): print(\"Hi \"", form.debugBox.Text);
				// Running saved the edit, so the tab title carries no change mark.
				Assert.Equal("s0.bpp", page.Text);
				Assert.Contains("Hi ", File.ReadAllText(dir.Path + "/s0.bpp"));

				// Backspaces into the prompt leave an empty answer.
				using (Every(() => !form.outputBox.ReadOnly && Type(form.outputBox, "", 3)))
					Assert.True(form.RunProject());
				Assert.Contains("\nNamHi \r\nmain returned 5.", form.outputBox.Text);
				// Output that overflows the pane and is longer than half of it replaces what the pane holds.
				string line = new string('x', form.outputBox.MaxLength = form.outputBox.Text.Length);
				form.Project.VM.DefaultPrinter.DoPrint(line);
				Assert.Equal(line, form.outputBox.Text);
			}
		}

		/// <summary>
		/// File > Exit while a run waits for input ends the run, then the program: under Mono the
		/// window must outlast the run for Application.Run to return.
		/// </summary>
		[Fact]
		public void ExitDuringARunEndsTheRunAndTheProgram()
		{
			// The window runs in Application.Run on its own STA thread, so the test can wait for
			// that loop to end.
			using (TempDir dir = new TempDir())
			{
				string file = dir.Write("p.bpj", "B++ Project\n[Settings]\nName=demo\n[Sources]\ns.bpp\n[Modules]\n");
				dir.Write("s.bpp", Main);
				bool cancelled = false;
				System.Threading.Thread ui = new System.Threading.Thread(() =>
				{
					MainForm form = new MainForm();
					// Opening and running are put off until Application.Run is handling events.
					Timer start = new Timer();
					start.Tick += (s, e) =>
					{
						start.Stop();
						// Exit is clicked once input is awaited; cancelled holds only if opening
						// worked and the run returned false.
						using (Every(() => !form.outputBox.ReadOnly && form.exitItem.PerformClickReturn()))
							cancelled = form.OpenProject(file) && !form.RunProject();
					};
					start.Start();
					Application.Run(form);
				});
				// A background thread cannot keep the test process alive if the window never
				// closes.
				ui.IsBackground = true;
				ui.SetApartmentState(System.Threading.ApartmentState.STA);
				ui.Start();
				// Join returns true only if Application.Run returned within 20 seconds.
				Assert.True(ui.Join(20000));
				Assert.True(cancelled);
			}
		}

		[Fact]
		public void ABreakpointStopsTheRunUntilContinueAndBreakStopsItAtTheNextLine()
		{
			using (TempDir dir = new TempDir())
			using (MainForm form = Open(dir, "CreateDebugInfo=True\n", "other() {\n}\n", "main() {\n\tprint(\"one \");\n\tprint(\"two \");\n\tprint(\"three \");\n}\n"))
			{
				((EditorTabPage)form.editorTabs.TabPages[1]).SourceDoc.ToggleBreakpoint(3);
				// Tab 0 is selected, so seeing tab 1 at the stop shows the window switched to the
				// stopped source.
				form.editorTabs.SelectedIndex = 0;
				string seen = "";
				// When Continue is enabled, records the status bar, the selected tab and the last
				// output line; the "!= null" makes it always true.
				Func<bool> stopped = () => form.continueItem.Enabled && (seen += form.statusBar.Text + "|" + form.editorTabs.SelectedIndex + "|" + form.outputBox.Text.Substring(form.outputBox.Text.LastIndexOf('\n') + 1) + "|") != null;
				using (Every(() => stopped() && form.continueItem.PerformClickReturn()))
					Assert.True(form.RunProject());
				// A single stop at s1.bpp(3) after "one "; Continue then runs to the end.
				Assert.Equal("Stopped at " + dir.Path + "/s1.bpp(3)|1|one |", seen);
				Assert.EndsWith("one two three main returned 0.\n", form.outputBox.Text);

				seen = "";
				using (Every(() => stopped() && (seen.Contains("(4)") ? form.stopItem.PerformClickReturn() : !(form.breakItem.PerformClickReturn() && form.continueItem.PerformClickReturn()))))
					Assert.False(form.RunProject());
				Assert.EndsWith("(4)|1|one two |", seen);
				// The stopped run has no result, and Stop is disabled afterwards.
				Assert.EndsWith("\none two The run ended without a result.\n", form.outputBox.Text);
				Assert.False(form.stopItem.Enabled);
			}
		}

		[Fact]
		public void TheSettingsDialogsValuesReachTheProject()
		{
			using (TempDir dir = new TempDir())
			using (MainForm form = Open(dir, "Defines=\n"))
			using (ProjectSettingsDialog dialog = new ProjectSettingsDialog())
			{
				string shown = null;
				// Runs once the dialog is shown: it fills every field and closes with OK.
				dialog.Shown += (s, e) =>
				{
					shown = dialog.ProjectName;
					dialog.ProjectName = "renamed";
					dialog.OutputDir = dir.Path + "/bin";
					dialog.OutputModule = "r.mod";
					dialog.CreateModule = dialog.CreateDebugInfo = dialog.ShowCode = dialog.ShowTrace = true;
					dialog.IncludeDirs = "inc";
					dialog.LibDirs = "lib";
					dialog.PathDirs = "path";
					dialog.Defines = "A=1\r\nB";
					dialog.DialogResult = DialogResult.OK;
				};
				Assert.True(form.EditSettings(dialog));
				Bp2Project p = form.Project;
				// The dialog opened with the project's current name.
				Assert.Equal("demo", shown);
				Assert.Equal("renamed|" + dir.Path + "/bin|r.mod|inc|lib|path|A=1\r\nB", string.Join("|", p.Name, p.OutDir, p.DestFile, p.IncDirs, p.LibDirs, p.PathDirs, p.Defines));
				Assert.True(p.BuildModule && p.CreateDebugInfo && p.ShowCode && p.ShowTrace && p.Changed);
				Assert.Equal("bp2ide - renamed", form.Text);
			}
		}

		[Fact]
		public void NewProjectAddSourceAddModuleAndSaveAll()
		{
			using (TempDir dir = new TempDir())
			using (MainForm form = new MainForm())
			{
				form.Show();
				// Build is disabled while no project is open.
				Assert.False(form.buildItem.Enabled);
				Assert.True(form.NewProject(dir.Path + "/n.bpj"));
				// A file that does not exist still gets a document and a tab; an existing one is
				// loaded.
				Bp2SourceDoc doc = form.AddSource(dir.Path + "/new.bpp");
				form.AddSource(dir.Write("old.bpp", "old() {\n}\n"));
				// Modules get no tab, so two tabs remain.
				form.AddModule(dir.Path + "/lib.mod");
				Assert.Equal(2, form.editorTabs.TabPages.Count);
				Assert.Equal("old() {\r\n}\r\n", ((EditorTabPage)form.editorTabs.TabPages[1]).Editor.Text);
				doc.Editor.Text = "main() {\n}\n";
				Assert.True(form.SaveAll());
				// The editor's text is saved as it is, without "\r".
				Assert.Equal("main() {\n}\n", File.ReadAllText(dir.Path + "/new.bpp"));
				Assert.Contains("Name=n\r\n", File.ReadAllText(dir.Path + "/n.bpj"));
				// Sources and modules are saved relative, in the order added.
				Assert.Contains("[Sources]\r\nnew.bpp\r\nold.bpp\r\n[Modules]\r\nlib.mod\r\n", File.ReadAllText(dir.Path + "/n.bpj"));
				Assert.False(doc.Changed);

				doc.Editor.Text = "changed";
				form.editorTabs.SelectedIndex = 0;
				// Save acts on the selected tab's document.
				form.saveItem.PerformClick();
				Assert.Equal("changed", File.ReadAllText(dir.Path + "/new.bpp"));
				Assert.Equal("new.bpp", form.editorTabs.TabPages[0].Text);
			}
		}

		[Fact]
		public void AMenuItemsHintReachesTheStatusBar()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				// Compares one pixel of the window icon with the resource icon.
				Assert.Equal(bp2ide.Properties.Resources.AppIcon.ToBitmap().GetPixel(8, 8), form.Icon.ToBitmap().GetPixel(8, 8));
				// Selecting a menu item or menu shows its hint in the status bar.
				form.buildItem.PerformSelect();
				Assert.Equal("Compiles the sources and writes the module", form.statusBar.Text);
				form.fileMenu.PerformSelect();
				Assert.Equal("Projects and source files", form.statusBar.Text);
			}
		}
	}

	internal static class MenuItemClick
	{
		/// <summary>
		/// Returns true so a click can take part in the "&amp;&amp;" conditions given to Every.
		/// </summary>
		public static bool PerformClickReturn(this MenuItem item)
		{
			item.PerformClick();
			return true;
		}
	}
}
