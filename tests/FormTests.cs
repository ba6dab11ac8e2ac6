/*
 * Opens the about box, the project settings dialog and an editor page and checks their texts,
 * resources and layout. It also checks that the about box's link reaches xdg-open and how the
 * settings dialog treats an empty project name. AssertLaidOut walks the control tree recursively,
 * and Private.Call invokes protected members so no real input is needed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using bp2ide;
using Xunit;

namespace bp2.Tests
{
	public class FormTests
	{
		/// <summary>
		/// Every control has a size and, but for the pages of a tab control, lies apart from its
		/// siblings; labels, buttons, check boxes and pages have a text.
		/// </summary>
		private static void AssertLaidOut(Control parent)
		{
			// Each pair of siblings is checked in both orders. Tab pages are exempt from the
			// overlap check because a TabControl places all its pages over the same area.
			foreach (Control a in parent.Controls)
			{
				Assert.True(a.Width > 0 && a.Height > 0, a.Name);
				if (a is Label || a is ButtonBase || a is TabPage)
					Assert.NotEqual("", a.Text);
				if (!(parent is TabControl))
					foreach (Control b in parent.Controls)
						Assert.True(a == b || !a.Bounds.IntersectsWith(b.Bounds), a.Name + " / " + b.Name);
				AssertLaidOut(a);
			}
		}

		[Fact]
		public void TheFormsOpenWithTheirResources()
		{
			using (AboutBox about = new AboutBox())
			using (ProjectSettingsDialog settings = new ProjectSettingsDialog())
			using (EditorTabPage page = new EditorTabPage())
			{
				about.Show();
				Assert.Equal("About bp2ide", about.Text);
				Assert.StartsWith("bp2ide\r\n", about.Controls.Find("textBox1", true)[0].Text);
				Assert.Contains("example.org", about.Controls.Find("linkLabel1", true)[0].Text);
				AssertLaidOut(about);
				settings.Show();
				Assert.Equal("Project Settings", settings.Text);
				Assert.True(((TextBox)settings.Controls.Find("defineList", true)[0]).Multiline);
				AssertLaidOut(settings);
				ContextMenu menu = (ContextMenu)Private.Get(page, "editorMenu");
				// Items 0 to 9 are joined by spaces, and each separator reads as a dash.
				Assert.Equal("Redo Undo - Cut Copy Paste - Select All - Close", string.Join(" ", new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }.Select(i => menu.MenuItems[i].Text)));
				Assert.Equal(DockStyle.Fill, page.Editor.Dock);
			}
		}

		[Fact]
		public void TheAboutBoxsLinkIsOpenedWithXdgOpen()
		{
			string path = Environment.GetEnvironmentVariable("PATH");
			// Xdg-open is replaced by a script in a temporary directory put first on PATH, and the
			// script records the argument it is given.
			using (TempDir dir = new TempDir())
			using (AboutBox about = new AboutBox())
			{
				string seen = dir.Path + "/seen";
				// The script writes to seen.part and then renames it, so the file appears whole
				// and the poll below never reads a partly written line.
				File.WriteAllText(dir.Path + "/xdg-open", "#!/bin/sh\necho \"$1\" > " + seen + ".part && mv " + seen + ".part " + seen + "\n");
				Process.Start("chmod", "+x " + dir.Path + "/xdg-open").WaitForExit();
				Environment.SetEnvironmentVariable("PATH", dir.Path + ":" + path);
				try
				{
					about.Show();
					LinkLabel link = (LinkLabel)about.Controls.Find("linkLabel1", true)[0];
					Private.Call(link, typeof(LinkLabel), "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
					// Waits up to 200 times 50 ms, ten seconds in all, because the script runs in
					// a process of its own.
					for (int i = 0; i < 200 && !File.Exists(seen); i++)
						Thread.Sleep(50);
					Assert.Equal(link.Text + "\n", File.ReadAllText(seen));
				}
				finally
				{
					// PATH is restored even when an assertion fails, so later tests find the usual
					// xdg-open again.
					Environment.SetEnvironmentVariable("PATH", path);
				}
			}
		}

		[Fact]
		public void TheSettingsDialogRefusesAnEmptyProjectName()
		{
			using (ProjectSettingsDialog settings = new ProjectSettingsDialog())
			{
				settings.Show();
				Control ok = settings.Controls.Find("btnOk", true)[0];
				settings.ProjectName = "";
				// The OK button's state is read after ValidateChildren, which runs the validation
				// of the dialog's controls, the name box included.
				settings.ValidateChildren();
				Assert.False(ok.Enabled);
				settings.ProjectName = "demo";
				settings.ValidateChildren();
				Assert.True(ok.Enabled);

				// A click on Cancel while the emptied name has the focus closes the dialog.
				settings.ProjectName = "";
				settings.Controls.Find("projectName", true)[0].Focus();
				Control cancel = settings.Controls.Find("btnCancel", true)[0];
				// The click reaches the button through WndProc as a left-button down (0x201) and
				// up (0x202), the messages a real mouse click sends. wParam is button & 1, which
				// is 1 for down and 0 for up, and lParam packs x 5 in its low word and y 5 in its
				// high word.
				foreach (int button in new[] { 0x201, 0x202 })
					Private.Call(cancel, typeof(Control), "WndProc", Message.Create(cancel.Handle, button, (IntPtr)(button & 1), (IntPtr)0x50005));
				Assert.Equal(DialogResult.Cancel, settings.DialogResult);
			}
		}
	}
}
