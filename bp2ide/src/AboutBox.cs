/*
 * Shows a fixed-size about dialog whose text and layout come from the form's resources. The close
 * button returns DialogResult.OK and is also the accept button, so Enter closes it. Clicking the
 * link label starts a process with the label's own text.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace bp2ide {
	public class AboutBox : System.Windows.Forms.Form {
		private System.Windows.Forms.Button closeButton;
		private System.Windows.Forms.TextBox textBox1;
      private System.Windows.Forms.LinkLabel linkLabel1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public AboutBox() {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutBox));
         this.closeButton = new System.Windows.Forms.Button();
         this.textBox1 = new System.Windows.Forms.TextBox();
         this.linkLabel1 = new System.Windows.Forms.LinkLabel();
         this.SuspendLayout();
         // 
         // closeButton
         // 
         this.closeButton.DialogResult = System.Windows.Forms.DialogResult.OK;
         resources.ApplyResources(this.closeButton, "closeButton");
         this.closeButton.Name = "closeButton";
         // 
         // textBox1
         // 
         this.textBox1.BackColor = System.Drawing.SystemColors.Control;
         this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
         resources.ApplyResources(this.textBox1, "textBox1");
         this.textBox1.Name = "textBox1";
         this.textBox1.ReadOnly = true;
         this.textBox1.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
         // 
         // linkLabel1
         // 
         this.linkLabel1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
         resources.ApplyResources(this.linkLabel1, "linkLabel1");
         this.linkLabel1.Name = "linkLabel1";
         this.linkLabel1.TabStop = true;
         this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
         // 
         // AboutBox
         // 
         this.AcceptButton = this.closeButton;
         resources.ApplyResources(this, "$this");
         this.ControlBox = false;
         this.Controls.Add(this.linkLabel1);
         this.Controls.Add(this.textBox1);
         this.Controls.Add(this.closeButton);
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
         this.Name = "AboutBox";
         this.ShowInTaskbar = false;
         this.ResumeLayout(false);
         this.PerformLayout();

      }	
		#endregion

		private void textBox1_TextChanged(object sender, System.EventArgs e) {
		}

      private void linkLabel1_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e) {
        // The label text is opened with the desktop's opener: xdg-open where the IDE runs on Unix
        // (Mono cannot shell-open a URL there), the shell elsewhere.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
          System.Diagnostics.Process.Start("xdg-open", linkLabel1.Text);
        else
          System.Diagnostics.Process.Start(linkLabel1.Text);
      }

   }

}
