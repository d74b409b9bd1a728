/*
 * Shows a modal dialog for one LANDELOR contact passed to the constructor. The Load handler copies
 * the contact's display name, blocking flags and alert sound into the controls, and fills the
 * sound list with "(none)" followed by Sound.FindAll. okBtn_Click checks the name and only then
 * writes the values back onto that same object, so the caller sees the edits in place and is left
 * to save them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace Viewer
{
	/// <summary>
	/// Edits one contact's display name, image and sound blocking, and alert sound. The contact
	/// is changed only on OK.
	/// </summary>
	public class LandelorSettingsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox nameTxt;
		private System.Windows.Forms.CheckBox imagesCheck;
		private System.Windows.Forms.CheckBox soundsCheck;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox soundCombo;
		private System.Windows.Forms.Button okBtn;
		private System.Windows.Forms.Button cancelBtn;
		private System.Windows.Forms.MainMenu mainMenu1;
		/// <summary>
		/// Held by reference from the caller; okBtn_Click changes this object directly rather than
		/// returning new values.
		/// </summary>
		private LANDELOR landelor;

		public LandelorSettingsForm(LANDELOR l)
		{
			landelor = l;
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
			this.label1 = new System.Windows.Forms.Label();
			this.nameTxt = new System.Windows.Forms.TextBox();
			this.imagesCheck = new System.Windows.Forms.CheckBox();
			this.soundsCheck = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.soundCombo = new System.Windows.Forms.ComboBox();
			this.okBtn = new System.Windows.Forms.Button();
			this.cancelBtn = new System.Windows.Forms.Button();
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Bold);
			this.label1.Location = new System.Drawing.Point(14, 8);
			this.label1.Size = new System.Drawing.Size(158, 18);
			this.label1.Text = "Name:";
			// 
			// nameTxt
			// 
			this.nameTxt.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.nameTxt.Location = new System.Drawing.Point(14, 29);
			this.nameTxt.MaxLength = 60;
			this.nameTxt.Size = new System.Drawing.Size(223, 23);
			// 
			// imagesCheck
			// 
			this.imagesCheck.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Bold);
			this.imagesCheck.Location = new System.Drawing.Point(14, 60);
			this.imagesCheck.Size = new System.Drawing.Size(176, 22);
			this.imagesCheck.Text = "Block images";
			// 
			// soundsCheck
			// 
			this.soundsCheck.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Bold);
			this.soundsCheck.Location = new System.Drawing.Point(14, 86);
			this.soundsCheck.Size = new System.Drawing.Size(176, 22);
			this.soundsCheck.Text = "Block sounds";
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Bold);
			this.label2.Location = new System.Drawing.Point(14, 126);
			this.label2.Size = new System.Drawing.Size(110, 18);
			this.label2.Text = "Alert sound:";
			// 
			// soundCombo
			// 
			this.soundCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.soundCombo.Location = new System.Drawing.Point(130, 124);
			this.soundCombo.Size = new System.Drawing.Size(107, 22);
			// 
			// okBtn
			// 
			this.okBtn.Location = new System.Drawing.Point(14, 155);
			this.okBtn.Size = new System.Drawing.Size(72, 22);
			this.okBtn.Text = "OK";
			this.okBtn.Click += new System.EventHandler(this.okBtn_Click);
			// 
			// cancelBtn
			// 
			this.cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelBtn.Location = new System.Drawing.Point(132, 155);
			this.cancelBtn.Size = new System.Drawing.Size(72, 22);
			this.cancelBtn.Text = "Cancel";
			this.cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
			// 
			// LandelorSettingsForm
			// 
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.soundCombo);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.soundsCheck);
			this.Controls.Add(this.imagesCheck);
			this.Controls.Add(this.cancelBtn);
			this.Controls.Add(this.okBtn);
			this.Controls.Add(this.nameTxt);
			this.Controls.Add(this.label1);
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Text = "LANDELOR Settings";
			this.Load += new System.EventHandler(this.LandelorSettingsForm_Load);

		}

		#endregion

		private void LandelorSettingsForm_Load(object sender, System.EventArgs e)
		{
			nameTxt.Text = landelor.disp;
			imagesCheck.Checked = landelor.deny_images;
			soundsCheck.Checked = landelor.deny_sounds;
			// Item 0 is no sound; the rest are the files of the sound folder.
			soundCombo.Items.Add("(none)");
			foreach(string name in Sound.FindAll())
				soundCombo.Items.Add(name);
			if (landelor.incoming_sound == null)
				soundCombo.SelectedIndex = 0;
			else
				soundCombo.SelectedIndex = Math.Max(0, soundCombo.Items.IndexOf(landelor.incoming_sound.Name));
		}

		private void okBtn_Click(object sender, System.EventArgs e)
		{
			// An empty name leaves the dialog open with no message and changes nothing.
			if (nameTxt.Text.Length == 0)
				return;
			// dir.txt is comma separated, one contact a line.
			if (nameTxt.Text.IndexOfAny(new char[] {',', '\r', '\n'}) >= 0)
			{
				MessageBox.Show("The name may not contain a comma", "Error", MessageBoxButtons.OK,
					MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
				return;
			}
			landelor.disp = nameTxt.Text;
			landelor.deny_images = imagesCheck.Checked;
			landelor.deny_sounds = soundsCheck.Checked;
			string sound = soundCombo.SelectedItem as string;
			// Index 0 is "(none)" and clears the sound. A new Sound is built only when the chosen
			// name differs from the current one, so an unchanged choice keeps the existing object.
			if (soundCombo.SelectedIndex <= 0)
				landelor.incoming_sound = null;
			else if (landelor.incoming_sound == null || landelor.incoming_sound.Name != sound)
				landelor.incoming_sound = new Sound(sound);

			DialogResult = DialogResult.OK;
			Close();
		}

		private void cancelBtn_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}
	}
}
