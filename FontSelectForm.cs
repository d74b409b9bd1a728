/*
 * Shows a modal dialog for choosing bold, italic, underline, size and colour for rich text. The
 * constructor loads the current style into the checkboxes and the two drop-down lists by fixed
 * item index. okMenu_Click maps the indexes back into the public fields and closes with OK, while
 * Cancel closes without writing them. Callers should read the fields only after an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OpenNETCF;
using System.IO.Compression;


namespace Viewer
{
	/// <summary>
	/// Edits text style. After OK, callers read the results from the public fields.
	/// </summary>
	public class FontSelectForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MenuItem okMenu;
		private System.Windows.Forms.MenuItem cancelMenu;
		private System.Windows.Forms.CheckBox boldCheck;
		private System.Windows.Forms.CheckBox italicCheck;
		private System.Windows.Forms.CheckBox underlineCheck;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox colorCombo;
		private System.Windows.Forms.ComboBox sizeCombo;
		private System.Windows.Forms.MainMenu mainMenu1;
		/// <summary>
		/// The result fields are written only by okMenu_Click, so until OK is chosen they hold
		/// their type defaults (false, the default enum value, Color.Empty).
		/// </summary>
		public bool bold;
		public bool italic;
		public bool underline;
		public RichFontSize size;
		private System.Windows.Forms.Label label3;
		public Color color;

		public FontSelectForm(bool _bold, bool _italic, bool _underline, RichFontSize _size, Color _color)
		{
			// InitializeComponent must run first: it creates the controls and fills the combo
			// items that the index assignments below depend on.
			InitializeComponent();

			boldCheck.Checked = _bold;
			italicCheck.Checked = _italic;
			underlineCheck.Checked = _underline;
			// Must stay the inverse of the mapping in okMenu_Click: Small is 0, Normal is 1,
			// Large is 2.
			if (_size == RichFontSize.Small)
				sizeCombo.SelectedIndex = 0;
			else if (_size == RichFontSize.Large)
				sizeCombo.SelectedIndex = 2;
			else
				sizeCombo.SelectedIndex = 1;
			// Colours are compared by ARGB value. Any colour other than red, green or blue shows
			// as Black.
			int argb = _color.ToArgb();
			// Matching is by value, so for example Color.FromArgb(255, 0, 0) has the same ARGB as
			// Color.Red and selects index 1 even though it is not the named colour.
			if (argb == Color.Blue.ToArgb())
				colorCombo.SelectedIndex = 3;
			else if (argb == Color.Red.ToArgb())
				colorCombo.SelectedIndex = 1;
			else if (argb == Color.Green.ToArgb())
				colorCombo.SelectedIndex = 2;
			else
				colorCombo.SelectedIndex = 0;
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.okMenu = new System.Windows.Forms.MenuItem();
			this.cancelMenu = new System.Windows.Forms.MenuItem();
			this.boldCheck = new System.Windows.Forms.CheckBox();
			this.italicCheck = new System.Windows.Forms.CheckBox();
			this.underlineCheck = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.colorCombo = new System.Windows.Forms.ComboBox();
			this.sizeCombo = new System.Windows.Forms.ComboBox();
			this.label3 = new System.Windows.Forms.Label();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.okMenu);
			this.mainMenu1.MenuItems.Add(this.cancelMenu);
			// 
			// okMenu
			// 
			this.okMenu.Text = "OK";
			this.okMenu.Click += new System.EventHandler(this.okMenu_Click);
			// 
			// cancelMenu
			// 
			this.cancelMenu.Text = "Cancel";
			this.cancelMenu.Click += new System.EventHandler(this.cancelMenu_Click);
			// 
			// boldCheck
			// 
			this.boldCheck.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
			this.boldCheck.Location = new System.Drawing.Point(95, 20);
			this.boldCheck.Size = new System.Drawing.Size(105, 22);
			this.boldCheck.Text = "Bold";
			// 
			// italicCheck
			// 
			this.italicCheck.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Italic);
			this.italicCheck.Location = new System.Drawing.Point(95, 48);
			this.italicCheck.Size = new System.Drawing.Size(105, 22);
			this.italicCheck.Text = "Italic";
			// 
			// underlineCheck
			// 
			this.underlineCheck.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Underline);
			this.underlineCheck.Location = new System.Drawing.Point(95, 76);
			this.underlineCheck.Size = new System.Drawing.Size(105, 22);
			this.underlineCheck.Text = "Underline";
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
			this.label1.Location = new System.Drawing.Point(13, 109);
			this.label1.Size = new System.Drawing.Size(76, 22);
			this.label1.Text = "Font Color:";
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
			this.label2.Location = new System.Drawing.Point(13, 136);
			this.label2.Size = new System.Drawing.Size(76, 22);
			this.label2.Text = "Font Size:";
			// 
			// colorCombo
			// 
			this.colorCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.colorCombo.Items.Add("Black");
			this.colorCombo.Items.Add("Red");
			this.colorCombo.Items.Add("Green");
			this.colorCombo.Items.Add("Blue");
			this.colorCombo.Location = new System.Drawing.Point(95, 109);
			this.colorCombo.Size = new System.Drawing.Size(91, 22);
			// 
			// sizeCombo
			// 
			this.sizeCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.sizeCombo.Items.Add("Small");
			this.sizeCombo.Items.Add("Normal");
			this.sizeCombo.Items.Add("Large");
			this.sizeCombo.Location = new System.Drawing.Point(95, 136);
			this.sizeCombo.Size = new System.Drawing.Size(91, 22);
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
			this.label3.Location = new System.Drawing.Point(3, 23);
			this.label3.Size = new System.Drawing.Size(86, 22);
			this.label3.Text = "Font Styles:";
			// 
			// FontSelectForm
			// 
			this.ClientSize = new System.Drawing.Size(240, 266);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.boldCheck);
			this.Controls.Add(this.italicCheck);
			this.Controls.Add(this.underlineCheck);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.colorCombo);
			this.Controls.Add(this.sizeCombo);
			this.Menu = this.mainMenu1;
			this.Text = "Select Font";
			this.Load += new System.EventHandler(this.FontSelectForm_Load);

		}
		#endregion

		private void okMenu_Click(object sender, System.EventArgs e) 
		{
			bold = boldCheck.Checked;
			italic = italicCheck.Checked;
			underline = underlineCheck.Checked;
			int idx;
			// The constructor always selects an item and DropDownList style blocks typed text, so
			// idx is 0, 1 or 2 here; any other value would fall through to Large.
			idx = sizeCombo.SelectedIndex;
			// These indexes follow the sizeCombo item order and must stay in step with the
			// constructor.
			if (idx == 0)
				size = RichFontSize.Small;
			else if (idx == 1)
				size = RichFontSize.Normal;
			else
				size = RichFontSize.Large;
			// The final else catches index 3, so Blue is the fallback for any index above 2.
			idx = colorCombo.SelectedIndex;
			// These indexes follow the colorCombo item order: Black, Red, Green, Blue.
			if (idx == 0)
				color = Color.Black;
			else if (idx == 1)
				color = Color.Red;
			else if (idx == 2)
				color = Color.Green;
			else
                color = Color.Blue;
			// Setting DialogResult before Close makes the caller's ShowDialog return OK.
			DialogResult = DialogResult.OK;
			Close();
		}

		private void cancelMenu_Click(object sender, System.EventArgs e) 
		{
			// The public fields keep whatever they held before, so a caller must not read them
			// after Cancel.
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private void FontSelectForm_Load(object sender, System.EventArgs e)
		{
		
		}
	}
}
