/*
 * Shows a yes/no dialog asking the user to approve a credit deduction, with the request shown as
 * HTML in an embedded browser. The constructor stores the request values and adds a browser
 * filling the client area. On Load, an HTML template is filled with encoded values and written to
 * the browser. Yes or No sets DialogResult and closes the form.
 */
using System;
using System.Windows.Forms;
using OpenNETCF.Windows.Forms;

namespace Viewer
{
	public class ConfirmCreditsForm : Form
	{
		private MenuItem yesMenu;
		private MenuItem noMenu;
		private MainMenu mainMenu1;
		private MainMenu invisMenu;
		/// <summary>
		/// Never shown to the user; its Text only holds the HTML template with the %NM%, %CR%, %DE%
		/// and %IMG% placeholders.
		/// </summary>
		private MenuItem bodyMenu;
		private OpenNETCF.Windows.Forms.WebBrowser browser;
		private string _id;
		private string _img_src;
		private string _desc;
		private int _credits;

		public ConfirmCreditsForm(string id, int credits, string img_src, string desc)
		{
			_img_src = img_src;
			_id = id;
			_credits = credits;
			_desc = desc;

			InitializeComponent();

			browser = new OpenNETCF.Windows.Forms.WebBrowser();
			Controls.Add(browser);
			browser.Location = new System.Drawing.Point(0, 0);
			browser.Size = ClientRectangle.Size;
			browser.Visible = true;
			browser.Enabled = true;
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}


		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.yesMenu = new System.Windows.Forms.MenuItem();
			this.noMenu = new System.Windows.Forms.MenuItem();
			this.invisMenu = new System.Windows.Forms.MainMenu();
			this.bodyMenu = new System.Windows.Forms.MenuItem();

			// mainMenu1
			this.mainMenu1.MenuItems.Add(this.yesMenu);
			this.mainMenu1.MenuItems.Add(this.noMenu);
      
			// yesMenu
			this.yesMenu.Text = "Yes";
			this.yesMenu.Click += new System.EventHandler(this.yesMenu_Click);
      
			// noMenu
			this.noMenu.Text = "No";
			this.noMenu.Click += new System.EventHandler(this.noMenu_Click);

			// invisMenu
			this.invisMenu.MenuItems.Add(this.bodyMenu);
      
			// bodyMenu
			this.bodyMenu.Text = "<h4><img src=%IMG%> %NM% is asking to deduct credits.</h4><span class=b>Credits Needed: %CR%</span><p><span class=d>%DE%</span></p><p>Do you agree to this?</p>";

			this.ClientSize = new System.Drawing.Size(176, 180);
			Menu = this.mainMenu1;
			this.Text = "Confirm Credits";
			this.Load += new System.EventHandler(ConfirmCreditsForm_Load);
		}
		#endregion

		void ConfirmCreditsForm_Load(object sender, System.EventArgs e)
		{
			browser.AddStyle("body{background-color:lightblue;} span.b{font-size:large;font-weight:bold;} span.d{color:darkblue;}");

			string s = bodyMenu.Text;
			s = s.Replace("%NM%", HtmlEncode(_id));
			s = s.Replace("%CR%", _credits.ToString());
			s = s.Replace("%DE%", HtmlEncode(_desc));
			s = s.Replace("%IMG%", "\"file://"+HtmlEncode(_img_src)+'"');

			browser.AddText(s);
			browser.EndOfSource();
		}

		private static string HtmlEncode(string text)
		{
			if (text == null)
				return string.Empty;
			// Encoding % stops a value, such as a description containing %IMG%, from being matched
			// by a later placeholder replacement.
			return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;").Replace("%", "&#37;");
		}

		private void yesMenu_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Yes;
			Close();
		}

		private void noMenu_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.No;
			Close();
		}
	} //form
} //ns
