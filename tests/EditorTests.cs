/*
 * Drives an EditorTabPage through its editor control. Each test builds a source document and opens
 * it in a tab on a shown form. It then edits the text, clicks the margin strip or works the
 * context menu, and checks the page title, the document and the markers. Private.Call and
 * Private.Get reach non-public members, so events are raised without real input.
 */
using System;
using System.Windows.Forms;
using bp2builder;
using bp2ide;
using ScintillaNet;
using Xunit;

namespace bp2.Tests
{
	public class EditorTests
	{
		/// <summary>
		/// The form is shown so the tab control, the page and its editor get their handles and a
		/// layout before any text or click reaches them.
		/// </summary>
		private static EditorTabPage Open(Form form, Bp2SourceDoc doc)
		{
			TabControl tabs = new TabControl();
			tabs.Dock = DockStyle.Fill;
			EditorTabPage page = new EditorTabPage();
			page.SourceDoc = doc;
			tabs.TabPages.Add(page);
			form.Controls.Add(tabs);
			form.Show();
			return page;
		}

		private static Bp2SourceDoc Doc(string text)
		{
			Bp2SourceDoc doc = new Bp2SourceDoc();
			doc.Location = "/src/main.bpp";
			doc.Text = text;
			// Changed is set back to false after Text, so each test starts from an unmodified
			// document whatever setting Text did to it.
			doc.Changed = false;
			return doc;
		}

		private static void ClickMargin(Scintilla editor, int x, int line)
		{
			int height = editor.TextBox.Font.Height;
			int y = 1 + line * height + height / 2;
			Private.Call(editor.Controls[1], typeof(Control), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
		}

		[Fact]
		public void TheTitleIsTheFileNameAndGetsAStarOnceEdited()
		{
			using (Form form = new Form())
			{
				Bp2SourceDoc doc = Doc("main() {\r\n}\r\n");
				EditorTabPage page = Open(form, doc);
				Scintilla editor = (Scintilla)page.Editor;
				Assert.Equal("main.bpp", page.Text);
				Assert.Equal("main() {\r\n}\r\n", editor.Text);
				Assert.False(page.Modified);
				editor.TextBox.AppendText("x");
				Assert.Equal("main.bpp*", page.Text);
				Assert.True(doc.Changed);
				Assert.Equal("main() {\r\n}\r\nx", doc.Text);
			}
		}

		[Fact]
		public void AMarginClickTogglesTheBreakpointAndTheMarkerOfItsLine()
		{
			using (Form form = new Form())
			{
				Bp2SourceDoc doc = Doc("a\r\nb\r\nc\r\nd\r\n");
				// ToggleBreakpoint counts lines from 1, so breakpoint 4 shows as marker 1 on line
				// index 3.
				doc.ToggleBreakpoint(4);
				EditorTabPage page = Open(form, doc);
				Scintilla editor = (Scintilla)page.Editor;
				Assert.True(editor.HasMarker(3, 1));
				ClickMargin(editor, 40, 1);
				Assert.Equal(new object[] { 4, 2 }, doc.Breakpoints.ToArray());
				Assert.True(editor.HasMarker(1, 1));
				ClickMargin(editor, 40, 3);
				Assert.Equal(new object[] { 2 }, doc.Breakpoints.ToArray());
				Assert.False(editor.HasMarker(3, 1));
				ClickMargin(editor, 40, 0);
				Assert.True(editor.HasMarker(0, 1));
				ClickMargin(editor, 5, 2);
				Assert.False(editor.HasMarker(2, 1));
				Assert.Equal(new object[] { 2, 1 }, doc.Breakpoints.ToArray());
			}
		}

		[Fact]
		public void TheContextMenuFollowsTheEditorsState()
		{
			using (Form form = new Form())
			{
				EditorTabPage page = Open(form, Doc("one"));
				Scintilla editor = (Scintilla)page.Editor;
				ContextMenu menu = (ContextMenu)Private.Get(page, "editorMenu");
				// Each read runs the Popup handler first, so Enabled is read as it stands after a
				// popup in the editor's current state.
				Func<int, bool> enabled = index =>
				{
					Private.Call(page, typeof(EditorTabPage), "editorMenu_Popup", menu, EventArgs.Empty);
					return menu.MenuItems[index].Enabled;
				};
				// The menu items are 0 Redo, 1 Undo, 3 Cut, 4 Copy, 5 Paste, 7 Select All and 9
				// Close; 2, 6 and 8 are separators.
				Assert.False(enabled(0) || enabled(1) || enabled(3) || enabled(4));
				editor.TextBox.AppendText(" two");
				Assert.True(enabled(1));
				menu.MenuItems[1].PerformClick();
				Assert.Equal("one", editor.Text);
				Assert.True(enabled(0));
				Assert.False(enabled(1));
				menu.MenuItems[0].PerformClick();
				Assert.Equal("one two", editor.Text);
				menu.MenuItems[7].PerformClick();
				Assert.True(enabled(3) && enabled(4));
				// Read-only turns Cut off but leaves Copy on while the whole text is selected.
				editor.IsReadOnly = true;
				Assert.False(enabled(3));
				Assert.True(enabled(4));

				EditorTabPage closed = null;
				page.CloseRequestFunc = p => closed = p;
				menu.MenuItems[9].PerformClick();
				Assert.Same(page, closed);
			}
		}
	}
}
