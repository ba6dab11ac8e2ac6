/*
 * Source document whose text lives in an attached editor control when there is one, and otherwise
 * in a cached string. The cache holds the text last loaded, assigned or saved. Changed compares
 * the cache with the current text, so edits made in the editor count as changes without any event
 * wiring. Files are read and written as Windows-1252, and each document keeps a list of breakpoint
 * line numbers that can be toggled.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Collections;


namespace bp2builder
{
	public class Bp2SourceDoc : bp2builder.Bp2Doc
	{
		public Bp2SourceDoc()
		{
			DocType = DocTypes.Source;
			_breakpoints = new System.Collections.ArrayList();
		}
		#region public props
		public virtual System.Windows.Forms.Control Editor
		{
			get
			{
				return _editor;
			}
			set
			{
				// A newly attached editor is filled from the cache, or cleared when nothing was
				// loaded.
				_editor = value;
				if (_editor != null)
				{
					if (_text != null)
					{
						_editor.Text = _text;
					}
					else
						_editor.Text = "";
				}
			}
		}
		public override bool Changed
		{
			get
			{
				// Before any load or Text assignment only the base flag counts. With no editor,
				// Text returns the cache itself, so again only the base flag can make this true.
				if (_text == null)
					return base.Changed;
				return base.Changed || _text != Text;
			}
			set
			{
				base.Changed = value;
			}
		}
		public virtual string Text
		{
			get
			{
				if (_editor != null)
					return _editor.Text;
				if (_text == null)
					return "";
				return _text;
			}
			set
			{
				// Updates the cache as well as the editor, so right afterwards Changed sees no
				// text difference.
				_text = value == null ? "" : value;
				if (_editor != null)
					_editor.Text = _text;
			}
		}
		#endregion public props
		#region Bp2Doc Implementation
		public override bool Load()
		{
			try
			{
				// The final argument lets a byte order mark override Windows-1252. Load does not
				// clear the base changed flag.
				using (System.IO.StreamReader file = new StreamReader(Location, System.Text.Encoding.GetEncoding("windows-1252"), true))
				{
					Text = file.ReadToEnd();
				}
				Loaded = true;
			}
			catch (System.Exception e)
			{
				ReportError(e.Message);
				return false;
			}
			return true;
		}
		public override bool Save()
		{
			try
			{
				using (System.IO.StreamWriter file = new StreamWriter(Location, false, System.Text.Encoding.GetEncoding("windows-1252")))
				{
					file.Write(Text);
				}
				// Re-syncs the cache with the editor so Changed stops reporting the edits that
				// were just saved.
				if (_editor != null)
					_text = _editor.Text;
			}
			catch (System.Exception e)
			{
				ReportError(e.Message);
				return false;
			}
			Changed = false;
			return true;
		}
		#endregion Bp2Doc Implementation
		#region Other stuff
		private Bp2Project _ownerProject	= null;
		public Bp2Project OwnerProject
		{
			get { return _ownerProject; }
			set { _ownerProject = value; }
		}
		#endregion Other stuff

		#region private parts
		private bool		_loaded;
		public bool Loaded
		{
			get
			{
				return _loaded;
			}
			set
			{
				_loaded = value;
			}
		}
		private Control			_editor = null;
		private string			_text	= null;
		#endregion

		#region document extension
		ArrayList	_breakpoints	= null;	// of Int32's, line number
		public bool ToggleBreakpoint(int line)
		{
			// ArrayList compares boxed ints by value. Returns true when a breakpoint was added and
			// false when one was removed.
			int i = _breakpoints.IndexOf(line);
			if (i < 0)
			{
				_breakpoints.Add(line);
				return true;
			}
			_breakpoints.RemoveAt(i);
			return false;
		}
		private bool HasBreakpoint(int line)
		{
			return _breakpoints.Contains(line);
		}
		public ArrayList Breakpoints
		{
			get
			{
				return _breakpoints;
			}
		}
		#endregion document extension
	}
}
