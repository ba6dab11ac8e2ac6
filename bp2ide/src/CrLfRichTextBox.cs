/*
 * Returns the rich text box's text with every "\n" turned into "\r\n", so "a\nb" reads as
 * "a\r\nb".
 */
using System;
using System.Windows.Forms;

namespace bp2ide
{
	public class CrLfRichTextBox : RichTextBox
	{
		public CrLfRichTextBox()
		{
		}

      public override string Text
      {
	   get {
            return base.Text.Replace("\n","\r\n");
         }
      }
   }
}
