/*
 * Hosts one Scintilla editor in a tab page and links it to an optional Bp2SourceDoc. While a
 * document is attached, the tab title is its name plus "*" when modified. Clicks in margin 1 ask
 * the document to toggle a breakpoint on that line, and switchBreakMarker adds or removes the
 * marker for a 1-based line. A right click opens a context menu whose undo, redo, cut, copy and
 * paste items are enabled from the Can properties each time it pops up. Close forwards to
 * CloseRequestFunc. Assign SourceDoc after construction to attach a document; assigning null
 * empties the editor.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ScintillaNet;
using bp2builder;

namespace bp2ide
{
	public class EditorTabPage : System.Windows.Forms.TabPage
	{
		public delegate void CloseRequestDelegate(EditorTabPage page);
		private ScintillaNet.Scintilla editor;
		private System.Windows.Forms.MenuItem undoItem;
		private System.Windows.Forms.MenuItem redoItem;
		private System.Windows.Forms.ContextMenu editorMenu;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem cutItem;
		private System.Windows.Forms.MenuItem pasteItem;
		private System.Windows.Forms.MenuItem copyItem;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem selectAllItem;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem closeItem;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Called with this page when Close is chosen from the context menu; while it is null, the
		/// item does nothing.
		/// </summary>
		private CloseRequestDelegate _closeRequestFunc;
		public CloseRequestDelegate CloseRequestFunc {
			set { _closeRequestFunc = value; }
			get { return  _closeRequestFunc; }
		}
		/// <summary>
		/// Document currently shown, or null. While it is set, its Editor points at this page's
		/// editor and its Changed flag drives the tab title.
		/// </summary>
		private Bp2SourceDoc _sourceDoc; 
      

		public EditorTabPage()
		{
			InitializeComponent();
			editor.Modified = false;
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EditorTabPage));
         this.editorMenu = new System.Windows.Forms.ContextMenu();
         this.redoItem = new System.Windows.Forms.MenuItem();
         this.undoItem = new System.Windows.Forms.MenuItem();
         this.menuItem1 = new System.Windows.Forms.MenuItem();
         this.cutItem = new System.Windows.Forms.MenuItem();
         this.copyItem = new System.Windows.Forms.MenuItem();
         this.pasteItem = new System.Windows.Forms.MenuItem();
         this.menuItem2 = new System.Windows.Forms.MenuItem();
         this.selectAllItem = new System.Windows.Forms.MenuItem();
         this.menuItem3 = new System.Windows.Forms.MenuItem();
         this.closeItem = new System.Windows.Forms.MenuItem();
         this.editor = new ScintillaNet.Scintilla();
         ((System.ComponentModel.ISupportInitialize)(this.editor)).BeginInit();
         this.SuspendLayout();
         // 
         // editorMenu
         // 
         this.editorMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.redoItem,
            this.undoItem,
            this.menuItem1,
            this.cutItem,
            this.copyItem,
            this.pasteItem,
            this.menuItem2,
            this.selectAllItem,
            this.menuItem3,
            this.closeItem});
         this.editorMenu.Popup += new System.EventHandler(this.editorMenu_Popup);
         // 
         // redoItem
         // 
         this.redoItem.Index = 0;
         resources.ApplyResources(this.redoItem, "redoItem");
         this.redoItem.Click += new System.EventHandler(this.redoItem_Click);
         // 
         // undoItem
         // 
         this.undoItem.Index = 1;
         resources.ApplyResources(this.undoItem, "undoItem");
         this.undoItem.Click += new System.EventHandler(this.undoItem_Click);
         // 
         // menuItem1
         // 
         this.menuItem1.Index = 2;
         resources.ApplyResources(this.menuItem1, "menuItem1");
         // 
         // cutItem
         // 
         this.cutItem.Index = 3;
         resources.ApplyResources(this.cutItem, "cutItem");
         this.cutItem.Click += new System.EventHandler(this.cutItem_Click);
         // 
         // copyItem
         // 
         this.copyItem.Index = 4;
         resources.ApplyResources(this.copyItem, "copyItem");
         this.copyItem.Click += new System.EventHandler(this.copyItem_Click);
         // 
         // pasteItem
         // 
         this.pasteItem.Index = 5;
         resources.ApplyResources(this.pasteItem, "pasteItem");
         this.pasteItem.Click += new System.EventHandler(this.pasteItem_Click);
         // 
         // menuItem2
         // 
         this.menuItem2.Index = 6;
         resources.ApplyResources(this.menuItem2, "menuItem2");
         // 
         // selectAllItem
         // 
         this.selectAllItem.Index = 7;
         resources.ApplyResources(this.selectAllItem, "selectAllItem");
         this.selectAllItem.Click += new System.EventHandler(this.selectAllItem_Click);
         // 
         // menuItem3
         // 
         this.menuItem3.Index = 8;
         resources.ApplyResources(this.menuItem3, "menuItem3");
         // 
         // closeItem
         // 
         this.closeItem.Index = 9;
         resources.ApplyResources(this.closeItem, "closeItem");
         this.closeItem.Click += new System.EventHandler(this.closeItem_Click);
         // 
         // editor
         // 
         this.editor.AutoComplete.FillUpCharacters = "2";
         this.editor.AutoComplete.IsCaseSensitive = false;
         this.editor.AutoComplete.ListString = "break class continue";
         this.editor.AutoComplete.MaxHeight = 8;
         this.editor.AutoComplete.SingleLineAccept = true;
         this.editor.Caret.CurrentLineBackgroundColor = System.Drawing.Color.LightGoldenrodYellow;
         this.editor.Caret.HighlightCurrentLine = true;
         this.editor.ConfigurationManager.CustomLocation = ".";
         this.editor.ConfigurationManager.Language = "cpp";
         resources.ApplyResources(this.editor, "editor");
         this.editor.Indentation.IndentWidth = 3;
         this.editor.Indentation.SmartIndentType = ScintillaNet.SmartIndent.CPP;
         this.editor.Indentation.TabWidth = 3;
         this.editor.Indentation.UseTabs = false;
         this.editor.IsBraceMatching = true;
         this.editor.Lexing.Lexer = ScintillaNet.Lexer.Cpp;
         this.editor.Lexing.LexerName = "cpp";
         this.editor.Lexing.LineCommentPrefix = "";
         this.editor.Lexing.StreamCommentPrefix = "";
         this.editor.Lexing.StreamCommentSufix = "";
         this.editor.Margins.Margin0.Width = 35;
         this.editor.Margins.Margin1.AutoToggleMarkerNumber = 1;
         this.editor.Margins.Margin1.IsClickable = true;
         this.editor.Margins.Margin1.Width = 12;
         this.editor.Margins.Margin2.Width = 16;
         this.editor.Name = "editor";
         this.editor.TabStop = false;
         this.editor.TextChanged += new System.EventHandler(this.editor_TextChanged);
         this.editor.MarginClick += new System.EventHandler<ScintillaNet.MarginClickEventArgs>(this.editor_MarginClick);
         this.editor.MouseDown += new System.Windows.Forms.MouseEventHandler(this.editor_MouseDown);
         this.editor.MarkerChanged += new System.EventHandler<ScintillaNet.MarkerChangedEventArgs>(this.editor_MarkerChanged);
         this.editor.ModifiedChanged += new System.EventHandler(this.editor_ModifiedChanged);
         // 
         // EditorTabPage
         // 
         this.Controls.Add(this.editor);
         resources.ApplyResources(this, "$this");
         ((System.ComponentModel.ISupportInitialize)(this.editor)).EndInit();
         this.ResumeLayout(false);

      }
		#endregion

		private void undoItem_Click(object sender, System.EventArgs e)
		{
			editor.UndoRedo.Undo();
		}

		private void redoItem_Click(object sender, System.EventArgs e)
		{
			editor.UndoRedo.Redo();		
		}

		private void editor_MouseDown(object sender,
			System.Windows.Forms.MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right) 
         {
				// The menu is not attached to the editor, so it appears only through this
				// right-button handler; Show raises Popup, which refreshes the enabled items
				// first.
				editorMenu.Show(this, new Point(e.X,e.Y));
         }
		}

		private void cutItem_Click(object sender, System.EventArgs e)
		{
			editor.Clipboard.Cut();
		}

		private void copyItem_Click(object sender, System.EventArgs e)
		{
			editor.Clipboard.Copy();
		}

		private void pasteItem_Click(object sender, System.EventArgs e)
		{
			editor.Clipboard.Paste();
		}

		private void selectAllItem_Click(object sender, System.EventArgs e)
		{
			editor.Selection.SelectAll();
		}

		private void closeItem_Click(object sender, System.EventArgs e)
		{
         if (_closeRequestFunc != null)
            _closeRequestFunc(this);
		}
      public bool CanRedo
      {
         get
         {
            return editor.UndoRedo.CanRedo;
         }
      }
      public bool CanUndo
      {
         get
         {
            return editor.UndoRedo.CanUndo;
         }
      }
      public bool CanCopy
      {
         get
         {
            // A bare caret has a selection length of 0, so there is nothing to copy.
            return editor.Selection.Length > 0;
         }
      }
      public bool CanCut
      {
         get
         {
            // Cut also removes text, so it stays disabled on a read-only editor even when text is
            // selected.
            return CanCopy && !editor.IsReadOnly;
         }
      }
      public bool CanPaste
      {
         get
         {
            return editor.Clipboard.CanPaste;
         }
      }
      /// <summary>
      /// Setting this also copies the flag into the document's Changed and rebuilds the title: a
      /// document whose ToString() is "main" gets the title "main*" for true and "main" for false.
      /// </summary>
      public bool Modified
      {
         get
         {
            return editor.Modified;
         }
         set
         {
            editor.Modified = value;
            if (_sourceDoc != null)
            {
               _sourceDoc.Changed = value;
               Text = _sourceDoc.ToString()+(value? "*":"");
            }
         }
      }

		/// <summary>
		/// Runs on every popup, because the undo history, the selection and the clipboard all
		/// change between shows; Select All and Close are never disabled.
		/// </summary>
		private void editorMenu_Popup(object sender, System.EventArgs e)
		{
         redoItem.Enabled = CanRedo;
         undoItem.Enabled = CanUndo;
         copyItem.Enabled = CanCopy;
         cutItem.Enabled = CanCut;
         pasteItem.Enabled = CanPaste;
		}

      public Control Editor {
         get
         {
            return editor;
         }
      }	

      /// <summary>
      /// Only rebuilds the title from the editor's flag; the document's Changed flag is left as it
      /// is.
      /// </summary>
      private void editor_ModifiedChanged(object sender, System.EventArgs e)
      {
         if (_sourceDoc != null)
         {
            Text = _sourceDoc.ToString()+(editor.Modified? "*":"");
         }
      }

      /// <summary>
      /// On each text change the editor's flag is overwritten from the document's Changed flag, not
      /// the other way round, so the title follows the document. Without a document, any non-empty
      /// text counts as modified and the title is just "*"; empty text gives an empty title.
      /// </summary>
      private void editor_TextChanged(object sender, System.EventArgs e)
      {
         if (_sourceDoc != null)
         {
            editor.Modified = _sourceDoc.Changed;
            Text = _sourceDoc.ToString()+(editor.Modified? "*":"");
         } else
         {
            editor.Modified = editor.Text.Length > 0;
            Text = editor.Modified? "*":"";
         }
      }
      public Bp2SourceDoc SourceDoc
      {
         get
         {
            return _sourceDoc;
         }
         set
         {
            // The old document is unlinked first, so it no longer refers to this editor.
            if (_sourceDoc != null)
            {
               _sourceDoc.Editor = null;
               _sourceDoc = null;
            }
            _sourceDoc = value;
            if (_sourceDoc != null)
            {
               _sourceDoc.Editor = editor;
               // Modified is cleared after the document is linked, so a newly attached document
               // starts unmarked and its title is the bare FileName.
               editor.Modified = false;
               Text = _sourceDoc.FileName;
               // The list holds int line numbers, 1-based; each one gets its margin marker drawn.
               ArrayList list = _sourceDoc.Breakpoints;
               for (int i=0, n=list.Count; i<n; i++)
                  switchBreakMarker((int)list[i],true);
            } else
            {
               // Clearing the text runs editor_TextChanged, which sets Modified from the empty
               // text; the flag is then cleared explicitly as well.
               editor.Text = "";
               editor.Modified = false;
               Text = "";
            }
         }
      }

		private void editor_MarginClick(object sender, ScintillaNet.MarginClickEventArgs e)
		{
			if (e.Margin.Number == 1)
            if (e.ToggleMarkerNumber == 1 && _sourceDoc != null) 
               _sourceDoc.ToggleBreakpoint(e.Line.Number + 1);
		}
      /// <summary>
      /// lineNr is 1-based, like the document's breakpoints: lineNr 5 adds or deletes marker 1 on
      /// editor line index 4. lineNr must lie between 1 and the editor's line count.
      /// </summary>
      public void switchBreakMarker(int lineNr, bool onOff)
      {
         if (onOff)
             editor.Lines[lineNr-1].AddMarker(1);
         else
             editor.Lines[lineNr-1].DeleteMarker(1);
      }

		private void editor_MarkerChanged(object sender, ScintillaNet.MarkerChangedEventArgs e)
		{
		}
   }
}
