/*
 * Stand-in for the ScintillaNet 2 editor control, which wraps the Windows-native SciLexer.dll: NuGet
 * does not serve it and it could not run under Mono. This is a plain Windows Forms text editor with
 * only the members bp2ide's EditorTabPage uses: a TextBox for the text (typing, undo and redo, cut,
 * copy and paste, select all, read-only, Modified) and a strip at the left that shows the margins
 * with their widths, the line numbers in margin 0 and the markers beside their lines. Colouring,
 * auto-completion, brace matching and configuration files are not rebuilt: those settings are kept
 * as plain values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ScintillaNet
{
	public enum SmartIndent
	{
		None,
		CPP,
		Simple
	}

	public enum Lexer
	{
		Null,
		Cpp
	}

	public class Scintilla : Control, ISupportInitialize
	{
		private TextBox _textBox;
		private Panel _marginStrip;
		private Timer _scrollWatch;
		private int _shownOffset = -1;
		private bool _modified;
		private bool _restoring;
		private string _lastText = "";
		private Stack<string> _undoTexts = new Stack<string>();
		private Stack<string> _redoTexts = new Stack<string>();
		private Dictionary<int, List<int>> _markers = new Dictionary<int, List<int>>();

		public event EventHandler ModifiedChanged;
		public event EventHandler<MarginClickEventArgs> MarginClick;
		public event EventHandler<MarkerChangedEventArgs> MarkerChanged;

		public Scintilla()
		{
			AutoComplete = new AutoCompleteSettings();
			Caret = new CaretSettings();
			ConfigurationManager = new ConfigurationSettings();
			Indentation = new IndentationSettings();
			Lexing = new LexingSettings();
			Margins = new MarginCollection(this);
			UndoRedo = new UndoRedoCommands(this);
			Clipboard = new ClipboardCommands(this);
			Selection = new SelectionCommands(this);
			Lines = new LineCollection(this);
			_textBox = new TextBox();
			_textBox.Multiline = true;
			_textBox.AcceptsReturn = true;
			_textBox.AcceptsTab = true;
			_textBox.WordWrap = false;
			_textBox.ScrollBars = ScrollBars.Both;
			_textBox.Font = new Font(FontFamily.GenericMonospace, 10);
			_textBox.Dock = DockStyle.Fill;
			_textBox.TextChanged += new EventHandler(textBox_TextChanged);
			_textBox.MouseDown += new MouseEventHandler(textBox_MouseDown);
			_marginStrip = new Panel();
			_marginStrip.Dock = DockStyle.Left;
			_marginStrip.BackColor = SystemColors.Control;
			_marginStrip.Paint += new PaintEventHandler(marginStrip_Paint);
			_marginStrip.MouseDown += new MouseEventHandler(marginStrip_MouseDown);
			Controls.Add(_textBox);
			Controls.Add(_marginStrip);
			UpdateMargins();
			// A TextBox tells nobody that it scrolled, so the strip follows its first visible line.
			_scrollWatch = new Timer();
			_scrollWatch.Interval = 100;
			_scrollWatch.Tick += new EventHandler(scrollWatch_Tick);
			_scrollWatch.Start();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_scrollWatch.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Mono lays out only the visible children, so the text box of an editor sized while hidden is
		/// laid out when the editor is shown.
		/// </summary>
		protected override void OnVisibleChanged(EventArgs e)
		{
			PerformLayout();
			base.OnVisibleChanged(e);
		}

		#region public parts
		public AutoCompleteSettings AutoComplete { get; private set; }
		public CaretSettings Caret { get; private set; }
		public ConfigurationSettings ConfigurationManager { get; private set; }
		public IndentationSettings Indentation { get; private set; }
		public bool IsBraceMatching { get; set; }
		public LexingSettings Lexing { get; private set; }
		public MarginCollection Margins { get; private set; }
		public UndoRedoCommands UndoRedo { get; private set; }
		public ClipboardCommands Clipboard { get; private set; }
		public SelectionCommands Selection { get; private set; }
		public LineCollection Lines { get; private set; }

		/// <summary>
		/// Setting the text loads a new document: the undo history starts again from it.
		/// </summary>
		public override string Text
		{
			get { return _textBox.Text; }
			set
			{
				_undoTexts.Clear();
				_redoTexts.Clear();
				RestoreText(value == null ? "" : value);
			}
		}

		public bool Modified
		{
			get { return _modified; }
			set
			{
				if (_modified == value)
					return;
				_modified = value;
				if (ModifiedChanged != null)
					ModifiedChanged(this, EventArgs.Empty);
			}
		}

		public bool IsReadOnly
		{
			get { return _textBox.ReadOnly; }
			set { _textBox.ReadOnly = value; }
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
			UpdateMargins();
		}
		#endregion public parts

		#region internal parts
		internal TextBox TextBox
		{
			get { return _textBox; }
		}

		internal Stack<string> UndoTexts
		{
			get { return _undoTexts; }
		}

		internal Stack<string> RedoTexts
		{
			get { return _redoTexts; }
		}

		internal void RestoreText(string text)
		{
			_restoring = true;
			_textBox.Text = text;
			_restoring = false;
			_lastText = text;
		}

		internal void UpdateMargins()
		{
			_marginStrip.Width = Margins.Margin0.Width + Margins.Margin1.Width + Margins.Margin2.Width;
			_marginStrip.Invalidate();
		}

		internal int LineCount
		{
			get { return _textBox.Text.Split('\n').Length; }
		}

		internal bool SetMarker(int line, int number, bool onOff)
		{
			List<int> numbers;
			if (!_markers.TryGetValue(line, out numbers))
				_markers[line] = numbers = new List<int>();
			if (numbers.Contains(number) == onOff)
				return false;
			if (onOff)
				numbers.Add(number);
			else
				numbers.Remove(number);
			_marginStrip.Invalidate();
			if (MarkerChanged != null)
				MarkerChanged(this, new MarkerChangedEventArgs(Lines[line]));
			return true;
		}

		internal bool HasMarker(int line, int number)
		{
			List<int> numbers;
			return _markers.TryGetValue(line, out numbers) && numbers.Contains(number);
		}
		#endregion internal parts

		#region private parts
		/// <summary>
		/// How far the text is scrolled down, in pixels. Mono's TextBox adds that offset to
		/// GetPositionFromCharIndex where Windows takes it off, so it is the distance of the first
		/// character from its place in an unscrolled box, at y 1.
		/// </summary>
		private int ScrollOffset
		{
			get { return _textBox.TextLength == 0 ? 0 : Math.Abs(_textBox.GetPositionFromCharIndex(0).Y - 1); }
		}

		private void textBox_TextChanged(object sender, EventArgs e)
		{
			if (!_restoring)
			{
				_undoTexts.Push(_lastText);
				_redoTexts.Clear();
				_lastText = _textBox.Text;
			}
			Modified = true;
			_marginStrip.Invalidate();
			OnTextChanged(e);
		}

		private void textBox_MouseDown(object sender, MouseEventArgs e)
		{
			OnMouseDown(new MouseEventArgs(e.Button, e.Clicks, e.X + _textBox.Left, e.Y + _textBox.Top, e.Delta));
		}

		private void scrollWatch_Tick(object sender, EventArgs e)
		{
			if (!IsHandleCreated || !Visible)
				return;
			if (ScrollOffset != _shownOffset)
				_marginStrip.Invalidate();
		}

		private void marginStrip_Paint(object sender, PaintEventArgs e)
		{
			int offset = _shownOffset = ScrollOffset;
			int height = _textBox.Font.Height;
			int markerLeft = Margins.Margin0.Width;
			for (int line = offset / height, count = LineCount; line < count; line++)
			{
				int y = 1 + line * height - offset;
				if (y > _marginStrip.Height)
					break;
				if (Margins.Margin0.Width > 0)
					TextRenderer.DrawText(e.Graphics, (line + 1).ToString(), _textBox.Font, new Rectangle(0, y, Margins.Margin0.Width - 2, height), SystemColors.GrayText, TextFormatFlags.Right);
				List<int> numbers;
				if (_markers.TryGetValue(line, out numbers) && numbers.Count > 0)
				{
					int size = Math.Min(Margins.Margin1.Width, height) - 2;
					e.Graphics.FillEllipse(Brushes.DarkRed, markerLeft + 1, y + (height - size) / 2, size, size);
				}
			}
		}

		private void marginStrip_MouseDown(object sender, MouseEventArgs e)
		{
			Margin margin = Margins.At(e.X);
			if (margin == null || !margin.IsClickable)
				return;
			int line = (e.Y - 1 + ScrollOffset) / _textBox.Font.Height;
			if (line >= LineCount)
				return;
			if (margin.AutoToggleMarkerNumber >= 0)
				SetMarker(line, margin.AutoToggleMarkerNumber, !HasMarker(line, margin.AutoToggleMarkerNumber));
			if (MarginClick != null)
				MarginClick(this, new MarginClickEventArgs(margin, Lines[line], margin.AutoToggleMarkerNumber));
		}
		#endregion private parts
	}
}
