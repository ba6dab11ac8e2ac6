/*
 * Returns the rich text box's text with every "\n" turned into "\r\n", so "a\nb" reads as
 * "a\r\nb".
 */
using System;
using System.Windows.Forms;

namespace bp2ide
{
	public class CrCfRichTextBox : RichTextBox
	{
		public CrCfRichTextBox()
		{
		}

      public override string Text
      {
	   get {
            string x = base.Text;
            return x.Replace("\n","\r\n");
         }
      }
   }
}
