/*
 * Reads console-style input from a text box by pumping the message loop until keys arrive. Each
 * method moves the caret to the end, records that start position, and makes the box writable while
 * listening to KeyPress. It then restores the read-only state.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using bp2builder.InterOp;

namespace bp2ide {
	public class TextBoxInput : Bp2Input {

		private char _lastChar;
		private int _startPos;
		private TextBoxBase _textBox;

		public TextBoxInput(TextBoxBase textBox) : base() {
			_textBox = textBox;
		}

		private void OnChar(Object sender, KeyPressEventArgs e) {
			_lastChar = e.KeyChar;
		}

		public override string DoGetString() {
			var cb = new KeyPressEventHandler(OnChar);
			_lastChar = '\0';
			this._textBox.ScrollToCaret();
			this._textBox.Focus();
			this._textBox.SelectionStart = this._textBox.Text.Length;
			_startPos = this._textBox.SelectionStart;
			this._textBox.KeyPress += cb;
			bool ro = _textBox.ReadOnly;
			_textBox.ReadOnly = false;
			// Polls every 50 ms until Enter or until the box or its form goes away. For example,
			// with start 6 and text "Name? Bob\r\n", the lines below strip "\r" and the one
			// trailing "\n", returning "Bob".
			while (_lastChar != '\r' && !_textBox.IsDisposed && _textBox.FindForm().Visible) {
				Thread.Sleep(50);
				Application.DoEvents();
			}
			this._textBox.KeyPress -= cb;
			_textBox.ReadOnly = ro;
			// Math.Min keeps Substring in range if the text shrank below the start position,
			// giving an empty string.
			string txt = (this._textBox.Text.Substring(Math.Min(_startPos, this._textBox.Text.Length))).Replace("\r", "");
			if (txt.EndsWith("\n")) {
				return txt.Substring(0, txt.Length - 1);
			}
			return txt;
		}

		public override char DoGetChar() {
			var cb = new KeyPressEventHandler(OnChar);
			_lastChar = '\0';
			this._textBox.ScrollToCaret();
			this._textBox.Focus();
			this._textBox.SelectionStart = this._textBox.Text.Length;
			_startPos = this._textBox.SelectionStart;
			this._textBox.KeyPress += cb;
			bool ro = _textBox.ReadOnly;
			_textBox.ReadOnly = false;
			// Stops on the first key, so '\0' comes back only when the box is disposed or its form
			// hidden.
			while (_lastChar == '\0' && !_textBox.IsDisposed && _textBox.FindForm().Visible) {
				Thread.Sleep(50);
				Application.DoEvents();
			}
			this._textBox.KeyPress -= cb;
			_textBox.ReadOnly = ro;
			return _lastChar;
		}

	}

}
