/*
 * Appends printed text to a text box, normalising line endings to CRLF and bringing the box's tab
 * page forward.
 */
using System.Windows.Forms;
using bp2builder.InterOp;

namespace bp2ide {

	public class TextBoxPrinter : Bp2Printer {

		private TextBox _textBox;

		public TextBoxPrinter(TextBox textBox) : base() {
			_textBox = textBox;

			if (_textBox != null) {
				this._textBox.Clear();
			}
		}

		public override void DoPrint(string txt) {
			if (_textBox.IsDisposed)
				return;
			// On overflow, drops twice the new text's length from the front. With MaxLength 100,
			// 95 characters present and 10 new, it trims to 75 before appending.
			if (_textBox.Text.Length + txt.Length > _textBox.MaxLength) {
				_textBox.Text = _textBox.Text.Substring(System.Math.Min(2*txt.Length, _textBox.Text.Length));
			}
			_textBox.AppendText(txt.Replace("\r\n", "\n").Replace("\n", "\r\n"));
			_textBox.ScrollToCaret();
			if (_textBox.Parent.Parent is TabControl tabControl) {
				tabControl.SelectedTab = _textBox.Parent as TabPage;
			}
			Application.DoEvents();
		}
	}
}
