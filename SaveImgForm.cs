/*
 * Asks the user for a name for a saved image and hands it back through the public filename field.
 * OK with an empty box does nothing, and the dialog stays open. A non-empty name is stored and the
 * dialog closes with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OpenNETCF;
using System.IO.Compression;


namespace Viewer
{
	/// <summary>
	/// Asks for a file name of up to 40 characters.
	/// </summary>
	public class SaveImgForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox textBox;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button okBtn;
		private System.Windows.Forms.Button cancelBtn;
		private System.Windows.Forms.MainMenu mainMenu1;
		/// <summary>
		/// Read this only after an OK result, because Cancel leaves it unassigned.
		/// </summary>
		public string filename;

		public SaveImgForm()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.label2 = new System.Windows.Forms.Label();
			this.textBox = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.okBtn = new System.Windows.Forms.Button();
			this.cancelBtn = new System.Windows.Forms.Button();
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Bold);
			this.label2.ForeColor = System.Drawing.SystemColors.Highlight;
			this.label2.Location = new System.Drawing.Point(23, 110);
			this.label2.Size = new System.Drawing.Size(176, 65);
			this.label2.Text = "The image will be saved to your \'My Documents\' folder.";
			// 
			// textBox
			// 
			this.textBox.Location = new System.Drawing.Point(35, 68);
			this.textBox.MaxLength = 40;
			this.textBox.Size = new System.Drawing.Size(152, 21);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(23, 43);
			this.label1.Size = new System.Drawing.Size(176, 22);
			this.label1.Text = "Enter a name for the file:";
			// 
			// okBtn
			// 
			this.okBtn.Location = new System.Drawing.Point(23, 170);
			this.okBtn.Size = new System.Drawing.Size(72, 22);
			this.okBtn.Text = "OK";
			this.okBtn.Click += new System.EventHandler(this.okBtn_Click);
			// 
			// cancelBtn
			// 
			this.cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelBtn.Location = new System.Drawing.Point(139, 170);
			this.cancelBtn.Size = new System.Drawing.Size(72, 22);
			this.cancelBtn.Text = "Cancel";
			this.cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
			// 
			// SaveImgForm
			// 
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.cancelBtn);
			this.Controls.Add(this.okBtn);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.textBox);
			this.Controls.Add(this.label1);
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Text = "Save Image";
			this.Load += new System.EventHandler(this.SaveImgForm_Load);

		}

		#endregion

		private void okBtn_Click(object sender, System.EventArgs e)
		{
			// filename is assigned here only for non-empty text.
			if (textBox.Text.Length > 0)
			{
				filename = textBox.Text;
				DialogResult = DialogResult.OK;
				Close();
			}
		}

		private void cancelBtn_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private void SaveImgForm_Load(object sender, System.EventArgs e)
		{
			// Focus moves to the box on Load, so the user can type at once.
			textBox.Focus();
		}
	}
}
