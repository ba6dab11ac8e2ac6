/*
 * Stand-in for the ScintillaNet 2 editor control (see Scintilla.cs): the parts of the control that
 * bp2ide's EditorTabPage reaches, and the arguments of its events. The settings that only the real
 * control acts on are kept as plain values.
 */
using System;
using System.Drawing;

namespace ScintillaNet
{
	#region plain settings
	public class AutoCompleteSettings
	{
		public string FillUpCharacters { get; set; }
		public bool IsCaseSensitive { get; set; }
		public string ListString { get; set; }
		public int MaxHeight { get; set; }
		public bool SingleLineAccept { get; set; }
	}

	public class CaretSettings
	{
		public Color CurrentLineBackgroundColor { get; set; }
		public bool HighlightCurrentLine { get; set; }
	}

	public class ConfigurationSettings
	{
		public string CustomLocation { get; set; }
		public string Language { get; set; }
	}

	public class IndentationSettings
	{
		public int IndentWidth { get; set; }
		public SmartIndent SmartIndentType { get; set; }
		public int TabWidth { get; set; }
		public bool UseTabs { get; set; }
	}

	public class LexingSettings
	{
		public Lexer Lexer { get; set; }
		public string LexerName { get; set; }
		public string LineCommentPrefix { get; set; }
		public string StreamCommentPrefix { get; set; }
		public string StreamCommentSufix { get; set; }
	}
	#endregion plain settings

	#region margins
	public class Margin
	{
		private Scintilla _owner;
		private int _width;

		internal Margin(Scintilla owner, int number)
		{
			_owner = owner;
			Number = number;
			AutoToggleMarkerNumber = -1;
		}

		public int Number { get; private set; }
		public bool IsClickable { get; set; }
		public int AutoToggleMarkerNumber { get; set; }

		public int Width
		{
			get { return _width; }
			set
			{
				_width = value;
				_owner.UpdateMargins();
			}
		}
	}

	public class MarginCollection
	{
		internal MarginCollection(Scintilla owner)
		{
			Margin0 = new Margin(owner, 0);
			Margin1 = new Margin(owner, 1);
			Margin2 = new Margin(owner, 2);
		}

		public Margin Margin0 { get; private set; }
		public Margin Margin1 { get; private set; }
		public Margin Margin2 { get; private set; }

		/// <summary>
		/// The margin that lies x pixels from the left, or null right of the last one.
		/// </summary>
		internal Margin At(int x)
		{
			foreach (Margin margin in new Margin[] { Margin0, Margin1, Margin2 })
			{
				if (x < margin.Width)
					return margin;
				x -= margin.Width;
			}
			return null;
		}
	}
	#endregion margins

	#region commands
	public class UndoRedoCommands
	{
		private Scintilla _owner;

		internal UndoRedoCommands(Scintilla owner)
		{
			_owner = owner;
		}

		public bool CanUndo
		{
			get { return _owner.UndoTexts.Count > 0; }
		}

		public bool CanRedo
		{
			get { return _owner.RedoTexts.Count > 0; }
		}

		/// <summary>
		/// In this stub undo swaps whole-text snapshots that the owner pushes on each TextChanged,
		/// so one step takes back one change of the text box. The real control instead leaves undo
		/// to Scintilla's own action history.
		/// </summary>
		public void Undo()
		{
			if (!CanUndo)
				return;
			_owner.RedoTexts.Push(_owner.Text);
			_owner.RestoreText(_owner.UndoTexts.Pop());
		}

		public void Redo()
		{
			if (!CanRedo)
				return;
			_owner.UndoTexts.Push(_owner.Text);
			_owner.RestoreText(_owner.RedoTexts.Pop());
		}
	}

	public class ClipboardCommands
	{
		private Scintilla _owner;

		internal ClipboardCommands(Scintilla owner)
		{
			_owner = owner;
		}

		public bool CanPaste
		{
			get { return !_owner.IsReadOnly && System.Windows.Forms.Clipboard.ContainsText(); }
		}

		public void Cut()
		{
			_owner.TextBox.Cut();
		}

		public void Copy()
		{
			_owner.TextBox.Copy();
		}

		public void Paste()
		{
			_owner.TextBox.Paste();
		}
	}

	public class SelectionCommands
	{
		private Scintilla _owner;

		internal SelectionCommands(Scintilla owner)
		{
			_owner = owner;
		}

		public int Length
		{
			get { return _owner.TextBox.SelectionLength; }
		}

		public void SelectAll()
		{
			_owner.TextBox.SelectAll();
		}
	}
	#endregion commands

	#region lines
	public class LineCollection
	{
		private Scintilla _owner;

		internal LineCollection(Scintilla owner)
		{
			_owner = owner;
		}

		public Line this[int index]
		{
			get { return new Line(_owner, index); }
		}
	}

	public class Line
	{
		private Scintilla _owner;

		internal Line(Scintilla owner, int number)
		{
			_owner = owner;
			Number = number;
		}

		/// <summary>
		/// The line's index, 0 for the first line.
		/// </summary>
		public int Number { get; private set; }

		public void AddMarker(int markerNumber)
		{
			_owner.SetMarker(Number, markerNumber, true);
		}

		public void DeleteMarker(int markerNumber)
		{
			_owner.SetMarker(Number, markerNumber, false);
		}
	}
	#endregion lines

	#region event arguments
	public class MarginClickEventArgs : EventArgs
	{
		public MarginClickEventArgs(Margin margin, Line line, int toggleMarkerNumber)
		{
			Margin = margin;
			Line = line;
			ToggleMarkerNumber = toggleMarkerNumber;
		}

		public Margin Margin { get; private set; }
		public Line Line { get; private set; }
		public int ToggleMarkerNumber { get; private set; }
	}

	public class MarkerChangedEventArgs : EventArgs
	{
		public MarkerChangedEventArgs(Line line)
		{
			Line = line;
		}

		public Line Line { get; private set; }
	}
	#endregion event arguments
}
