/*
 * A picker dialog for jpg and jpeg files under one of two root folders, with thumbnails filled in
 * while the user waits. Choosing a folder clears the list, makes a fresh cyan placeholder bitmap
 * and queues a recursive scan on the thread pool. The scan appends paths to names under a lock and
 * has UpdateList add list items showing the placeholder. It then builds thumbnails into images and
 * has RedrawList attach them. The placeholder's identity marks the current scan: picking another
 * folder or closing the form replaces it, and the old scan stops at its next check.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using OpenNETCF;
using System.IO.Compression;


namespace Viewer
{
	public class SelectImgForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Indexed by folderCombo.SelectedIndex, so the order must match the combo's items.
		/// </summary>
		private string[] folders = {
			"/My Documents",
			"/Storage Card/My Documents"
		};
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox folderCombo;
		private System.Windows.Forms.ListView listView;
		private System.Windows.Forms.MenuItem okMenu;
		private System.Windows.Forms.MenuItem cancelMenu;
		private System.Windows.Forms.MainMenu mainMenu1;
		/// <summary>
		/// Full path of the chosen file, set just before the dialog closes with OK.
		/// </summary>
		public string SelectedPath;
		/// <summary>
		/// Full paths in list-item order, written by the scan thread and read on the UI thread,
		/// both under a lock on this list.
		/// </summary>
		private ArrayList names;
		/// <summary>
		/// Thumbnails in the same order as names, so images[i] shows as ImageList index i+1, after
		/// the placeholder at 0.
		/// </summary>
		private ArrayList images;
		private Bitmap blank_img;

		public SelectImgForm()
		{
			InitializeComponent();
			Device.CheckScale(this, Device.DEF_SP_WIDTH, Device.DEF_SP_HEIGHT);
			// The scan's Invoke needs the handle, which the device makes at construction.
			CreateHandle();
			folderCombo.SelectedIndex = 0;
			listView.ItemActivate += new EventHandler(listView_ItemActivate);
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
			this.folderCombo = new System.Windows.Forms.ComboBox();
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
			this.label1.Size = new System.Drawing.Size(51, 22);
			this.label1.Text = "Folder:";
			// 
			// folderCombo
			// 
			this.folderCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.folderCombo.Items.Add("My Documents");
			this.folderCombo.Items.Add("Card/My Documents");
			this.folderCombo.Location = new System.Drawing.Point(57, 0);
			this.folderCombo.Size = new System.Drawing.Size(119, 24);
			this.folderCombo.SelectedIndexChanged += new System.EventHandler(this.folderCombo_SelectedIndexChanged);
			// 
			// listView
			// 
			this.listView.Activation = System.Windows.Forms.ItemActivation.OneClick;
			this.listView.Font = new System.Drawing.Font("Nina", 9F, System.Drawing.FontStyle.Regular);
			this.listView.Location = new System.Drawing.Point(0, 25);
			this.listView.Size = new System.Drawing.Size(176, 155);
			// 
			// SelectImgForm
			// 
			this.ClientSize = new System.Drawing.Size(176, 180);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.folderCombo);
			this.Controls.Add(this.listView);
			this.Menu = this.mainMenu1;
			this.Text = "Select Image";
			this.Load += new System.EventHandler(this.SelectImgForm_Load);

		}

		#endregion
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // With no placeholder left to match, a running scan returns at its next check.
            blank_img = null;
            base.OnClosing(e);
        }
		private void SelectImgForm_Load(object sender, System.EventArgs e)
		{
			folderCombo.Focus();
		}

		private void cancelMenu_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private int CurrSel
		{
			get
			{
				// -1 when no item is selected.
				return(listView.SelectedIndices.Count == 0) ? -1 : listView.SelectedIndices[0];
			}
		}

		private void listView_ItemActivate(object sender, EventArgs e)
		{
			Select(CurrSel);
		}

		private void Select(int idx)
		{
			SelectedPath = names[idx] as string;
			DialogResult = DialogResult.OK;
			Close();
		}

		private void okMenu_Click(object sender, System.EventArgs e) 
		{
			// OK does nothing until an item is selected.
			if (CurrSel >= 0)
			{
				Select(CurrSel);
			}
		}

		private void folderCombo_SelectedIndexChanged(object sender, System.EventArgs e) 
		{
			listView.Items.Clear();
			ImageList imgList = new ImageList();
			imgList.ImageSize = new System.Drawing.Size(48, 48);

			blank_img = new Bitmap(48, 48);
			using(Graphics g = Graphics.FromImage(blank_img))
			{
				g.Clear(System.Drawing.Color.Cyan);
			}
			// The placeholder is image 0, which every new item shows until its thumbnail arrives.
			imgList.Images.Add(blank_img);

			listView.LargeImageList = imgList;
			string root = folders[folderCombo.SelectedIndex];
			// The scan runs off the UI thread, and results come back through Invoke.
			// The scan stops once blank_img is no longer the placeholder it was started with.
			ThreadPool.QueueUserWorkItem(RebuildItemsThread, new object[] { root, blank_img });
		}

		private void UpdateList(object sender, EventArgs e)
		{
			lock(names)
			{
				// Starts at the current item count so only newly found names get items, e.g. 3
				// items and 5 names add items 3 and 4.
				for (int idx = listView.Items.Count ;  idx < names.Count ;  idx++)
				{
					ListViewItem item = new ListViewItem();
					item.Text = Path.GetFileNameWithoutExtension(names[idx] as string);
					item.ImageIndex = 0;
					listView.Items.Add(item);
				}
            }
        }
        void ScanDir(string folder, Bitmap scan_img)
        {
            ScanFor("*.jpg", folder, scan_img);
            ScanFor("*.jpeg", folder, scan_img);
            // Subfolders are scanned depth-first after the current folder's own files.
            string[] subFolders = Directory.GetDirectories(folder);
            if (subFolders != null)
                foreach (string subFolder in subFolders)
                    ScanDir(subFolder, scan_img);
        }

        void ScanFor(string pattern, string folder, Bitmap scan_img)
		{
            if (blank_img != scan_img)
                return;
            string[] files = Directory.GetFiles(folder, pattern);
            if (files != null)
            {
                int lastidx;
                lock (names)
                {
                    // Checked again under the lock so a stale scan cannot append to the list.
                    if (blank_img != scan_img)
                        return;
                    lastidx = names.Count;
                    names.Capacity += files.Length;
                    foreach (string file in files)
                    {
                        names.Add(file);
                    }
                }
                // Items appear with the placeholder before any thumbnail is built.
                Invoke(new EventHandler(UpdateList));

                Rectangle r = new Rectangle(0, 0, 48, 48);
                Rectangle src;
                foreach (string file in files)
                {
                    try
                    {
                        Bitmap img = new Bitmap(48, 48);
                        Bitmap bmp = new Bitmap(file);
                        using (Graphics g = Graphics.FromImage(img))
                        {
                            // Crops the top-left square whose side is the shorter dimension, e.g.
                            // 640x480 uses a 480x480 source scaled to 48x48.
                            if (bmp.Width > bmp.Height)
                                src = new Rectangle(0, 0, bmp.Height, bmp.Height);
                            else
                                src = new Rectangle(0, 0, bmp.Width, bmp.Width);
                            g.DrawImage(bmp, r, src, GraphicsUnit.Pixel);
                        }
                        bmp.Dispose();
                        if (blank_img != scan_img)
                            return;
                        images.Add(img);
                    }
                    catch (ArgumentException)
                    {
                        // An unreadable file keeps the placeholder, so later thumbnails stay in step.
                        if (blank_img != scan_img)
                            return;
                        images.Add(scan_img);
                    }

                    lastidx++;
                    // Checked again after every file, so closing the form or picking another folder
                    // stops the work promptly.
                    if (blank_img != scan_img)
                        return;
                    Invoke(new EventHandler(RedrawList));
                }
            }
		}

		void RebuildItemsThread(Object param)
		{
			object[] scan = param as object[];
			string folder = scan[0] as string;
			// Each scan starts with empty lists.
			names = new ArrayList();
			images = new ArrayList();
			// A missing root folder ends the scan quietly, leaving the list empty.
			try
			{
                ScanDir(folder, scan[1] as Bitmap);
			}
			catch(DirectoryNotFoundException)
			{
			}
		}

		private void RedrawList(object sender, EventArgs e)
		{
			// computing is done now just assign new images to the list
			ImageList imgList = listView.LargeImageList;
			// Starts at Count-1 because image 0 is the placeholder, e.g. 3 images and 4 thumbnails
			// add images[2] and images[3] as indices 3 and 4.
			for (int idx = imgList.Images.Count-1 ;  idx < images.Count ;  idx++)
			{
				imgList.Images.Add(images[idx] as Bitmap);
				listView.Items[idx].ImageIndex = idx+1;
			}
		}

	}
}
