/*
 * Lets the user edit three values on a shared Prefs object: the busy chat reply, a download-size
 * warning threshold and a reconnect interval. On Load, the stored values fill the controls, with
 * each number rounded up to a combo index. OK checks the reply, writes all three back into the
 * same object and closes with DialogResult.OK. Cancel closes without writing anything.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OpenNETCF;
using System.IO.Compression;
using System.Text;


namespace Viewer
{
	public class PrefsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ComboBox warnSizeCombo;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox busyTxt;
		private System.Windows.Forms.Button okBtn;
		private System.Windows.Forms.Button cancelBtn;
		private System.Windows.Forms.MainMenu mainMenu1;
		private Prefs prefs;
		/// <summary>
		/// These line up with the first four warnSizeCombo items, so index i stores sizes[i]; "20K"
		/// at index 2 stores 20.
		/// </summary>
		private int[] sizes = {5, 10, 20, 40};
		private System.Windows.Forms.ComboBox reconCombo;
		private System.Windows.Forms.Label label5;
		/// <summary>
		/// These line up with the first four reconCombo items, in seconds, so "1 min" at index 1
		/// stores 60.
		/// </summary>
		private int[] secs = { 15, 60, 180, 300 };

		/// <summary>
		/// The form changes this object in place, so the caller sees the new values after OK.
		/// </summary>
		public PrefsForm(Prefs p)
		{
			prefs = p;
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
			this.warnSizeCombo = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.busyTxt = new System.Windows.Forms.TextBox();
			this.okBtn = new System.Windows.Forms.Button();
			this.cancelBtn = new System.Windows.Forms.Button();
			this.reconCombo = new System.Windows.Forms.ComboBox();
			this.label5 = new System.Windows.Forms.Label();
			// 
			// warnSizeCombo
			// 
			this.warnSizeCombo.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.warnSizeCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.warnSizeCombo.Items.Add("5K");
			this.warnSizeCombo.Items.Add("10K");
			this.warnSizeCombo.Items.Add("20K");
			this.warnSizeCombo.Items.Add("40K");
			this.warnSizeCombo.Items.Add("don't warn");
			this.warnSizeCombo.Location = new System.Drawing.Point(69, 91);
			this.warnSizeCombo.Size = new System.Drawing.Size(168, 24);
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Bold);
			this.label2.Location = new System.Drawing.Point(14, 55);
			this.label2.Size = new System.Drawing.Size(176, 33);
			this.label2.Text = "Warn me before download\'g files larger than:";
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Bold);
			this.label1.Location = new System.Drawing.Point(14, 8);
			this.label1.Size = new System.Drawing.Size(158, 18);
			this.label1.Text = "My \'busy\' chat response:";
			// 
			// busyTxt
			// 
			this.busyTxt.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.busyTxt.Location = new System.Drawing.Point(14, 29);
			this.busyTxt.MaxLength = 220;
			this.busyTxt.Size = new System.Drawing.Size(223, 23);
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
			// reconCombo
			// 
			this.reconCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.reconCombo.Items.Add("15 secs");
			this.reconCombo.Items.Add("1 min");
			this.reconCombo.Items.Add("3 mins");
			this.reconCombo.Items.Add("5 mins");
			this.reconCombo.Items.Add("Don\'t");
			this.reconCombo.Location = new System.Drawing.Point(130, 126);
			this.reconCombo.Size = new System.Drawing.Size(107, 22);
			// 
			// label5
			// 
			this.label5.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Bold);
			this.label5.Location = new System.Drawing.Point(14, 128);
			this.label5.Size = new System.Drawing.Size(110, 18);
			this.label5.Text = "Reconnect Intvl:";
			// 
			// PrefsForm
			// 
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.reconCombo);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.cancelBtn);
			this.Controls.Add(this.okBtn);
			this.Controls.Add(this.warnSizeCombo);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.busyTxt);
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Text = "PrefsForm";
			this.Load += new System.EventHandler(this.PrefsForm_Load);

		}

		#endregion

		private void okBtn_Click(object sender, System.EventArgs e)
		{
			// The length is checked before escaping, so at least three typed characters are
			// required.
			if (busyTxt.Text.Length < 3)
			{
				MessageBox.Show("Busy Message is too short", "Error", MessageBoxButtons.OK,
					MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
				return;
			}
			// Escapes <, > and & as entities, so "a<b" is stored as "a&lt;b".
			StringBuilder sb = new StringBuilder(busyTxt.Text.Length);
			foreach(char ch in busyTxt.Text)
				if (ch == '<') sb.Append("&lt;");
				else if (ch == '>') sb.Append("&gt;");
				else if (ch == '&') sb.Append("&amp;");
				else sb.Append(ch);
			prefs.BusyMsg = sb.ToString();

			// Index 4, the last item, maps to int.MaxValue.
			if (warnSizeCombo.SelectedIndex < 4)
				prefs.WarnFileSize = sizes[warnSizeCombo.SelectedIndex];
			else
				prefs.WarnFileSize = int.MaxValue;

			// Picking "Don't", the last item, stores int.MaxValue, the same way as the size combo.
			if (reconCombo.SelectedIndex < 4)
				prefs.ReconnInterval = secs[reconCombo.SelectedIndex];
			else
				prefs.ReconnInterval = int.MaxValue;

			// Setting DialogResult before Close lets the caller of ShowDialog tell OK from Cancel.
			DialogResult = DialogResult.OK;
			Close();
		}

		private void PrefsForm_Load(object sender, System.EventArgs e)
		{
			// The stored reply is escaped; the box shows what was typed.
			busyTxt.Text = prefs.BusyMsg.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");
			int idx = 0;
			foreach(int val in sizes)
			{
				// Picks the first entry not below the stored value, rounding up. A stored 15
				// selects 20K, and int.MaxValue passes all four entries to reach index 4.
				if (prefs.WarnFileSize <= val)
					break;
				idx++;
			}
			warnSizeCombo.SelectedIndex = idx;
			idx = 0;
			foreach(int val in secs)
			{
				// A stored 100 passes 15 and 60 and stops at 180, which selects "3 mins".
				if (prefs.ReconnInterval <= val)
					break;
				idx++;
			}
			reconCombo.SelectedIndex = idx;
		}

		private void cancelBtn_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}
	}
}
