/*
 * Declares a fixed-size window, 550 by 100, holding one progress bar; the constructor lays it out,
 * and nothing here sets the bar's value.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Core
{
	public class ProgressForm : Form
	{
		public ProgressForm()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			//
			// progressBar1
			//
			this.progressBar1.Location = new System.Drawing.Point(24, 20);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(487, 23);
			this.progressBar1.TabIndex = 0;
			//
			// ProgressForm
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(534, 61);
			this.Controls.Add(this.progressBar1);
			this.MaximumSize = new System.Drawing.Size(550, 100);
			this.MinimumSize = new System.Drawing.Size(550, 100);
			this.Name = "ProgressForm";
			this.Text = "ProgressForm";
			this.ResumeLayout(false);
		}

		private System.Windows.Forms.ProgressBar progressBar1;
		private System.ComponentModel.IContainer components = null;
	}
}
