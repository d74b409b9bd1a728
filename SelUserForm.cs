/*
 * Lets the user pick one entry flagged is_user, shown with its online or offline icon, and edit an
 * alert title. OK copies the pick and the title into selection and msg_title and closes with
 * DialogResult.OK; Cancel closes with DialogResult.Cancel and leaves both fields null.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;


namespace Viewer
{
	/// <summary>
	/// Picks the member a page is forwarded to and the alert's title. After OK, callers read the
	/// results from the public fields.
	/// </summary>
	public class SelUserForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox titleTxt;
		private System.Windows.Forms.ListView listView;
		private System.Windows.Forms.MenuItem okMenu;
		private System.Windows.Forms.MenuItem cancelMenu;
		private System.Windows.Forms.MainMenu mainMenu1;
		/// <summary>
		/// Kept in step with listView.Items, so row i and users[i] are the same entry; this lets
		/// okMenu_Click map a selected index straight back to its entry.
		/// </summary>
		private ArrayList users = new ArrayList();
		public LANDELOR selection;
		public string msg_title;

		public SelUserForm(Database db, ImageList icons, string title)
		{
			InitializeComponent();
			Device.CheckScale(this, Device.DEF_SP_WIDTH, Device.DEF_SP_HEIGHT);
			titleTxt.Text = title;
			listView.LargeImageList = icons;
			// Only people are listed, in display order.
			for (int pos = 0; pos < db.Count; pos++)
			{
				LANDELOR l = db[pos];
				if (!l.is_user)
					continue;
				ListViewItem item = new ListViewItem(l.disp);
				item.ImageIndex = l.online ? l.icon_idx : l.icon_idx_offline;
				listView.Items.Add(item);
				users.Add(l);
			}
		}

		public SelUserForm(Database db, ImageList icons) : this(db, icons, "")
		{
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.okMenu = new System.Windows.Forms.MenuItem();
			this.cancelMenu = new System.Windows.Forms.MenuItem();
			this.label1 = new System.Windows.Forms.Label();
			this.titleTxt = new System.Windows.Forms.TextBox();
			this.listView = new System.Windows.Forms.ListView();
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
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(0, 0);
			this.label1.Size = new System.Drawing.Size(40, 22);
			this.label1.Text = "Title:";
			// 
			// titleTxt
			// 
			this.titleTxt.Location = new System.Drawing.Point(42, 0);
			this.titleTxt.MaxLength = 80;
			this.titleTxt.Size = new System.Drawing.Size(134, 22);
			// 
			// listView
			// 
			this.listView.Activation = System.Windows.Forms.ItemActivation.OneClick;
			this.listView.Font = new System.Drawing.Font("Nina", 9F, System.Drawing.FontStyle.Regular);
			this.listView.Location = new System.Drawing.Point(0, 25);
			this.listView.Size = new System.Drawing.Size(176, 155);
			// 
			// SelUserForm
			// 
			this.ClientSize = new System.Drawing.Size(176, 180);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.titleTxt);
			this.Controls.Add(this.listView);
			this.Menu = this.mainMenu1;
			this.Text = "Forward To";

		}

		#endregion

		private void okMenu_Click(object sender, System.EventArgs e)
		{
			// Nothing happens, and the dialog stays open, until a row is selected and the title is
			// non-empty.
			if (listView.SelectedIndices.Count == 0 || titleTxt.Text.Length == 0)
				return;
			selection = users[listView.SelectedIndices[0]] as LANDELOR;
			msg_title = titleTxt.Text;
			DialogResult = DialogResult.OK;
			Close();
		}

		private void cancelMenu_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}
	}
}
