/*
 * Adapts a text box as a TextWriter by appending every written character or string; Encoding
 * reports Unicode.
 */
using System.IO;
using System.Windows.Forms;
using System.Text;

namespace bp2ide {

	public class TextBoxWriter : TextWriter {
		private TextBox _tb;

		public TextBoxWriter(TextBox tb) {
			_tb = tb;
		}

		public override void Write(char c) {
			_tb.AppendText(c.ToString());
		}

		public override void Write(string s) {
			_tb.AppendText(s);
		}

		public override Encoding Encoding {
			get { return Encoding.Unicode; }
		}
	}

}
