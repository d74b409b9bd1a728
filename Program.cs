/*
 * Runs the main window of a handheld chat viewer as one form that switches between sign-in,
 * contact list, alerts and chat screens through the Mode property. A Network object calls back on
 * sign events, errors, chat starts, acks and incoming messages; the handlers store state in fields
 * and use Invoke to continue on the UI thread. Incoming chat text is split by AnalyzeMessage into
 * patches of HTML sections kept in the current contact's cache, and ProcessPatch merges them into
 * the browser page, requesting missing sections, fetching images, applying the expected response
 * type and laying out the rich list and canvas.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using OpenNETCF.Windows.Forms;

namespace Viewer
{

public class MainForm : System.Windows.Forms.Form
{
	/// <summary>
	/// Folder constant passed to SHGetSpecialFolderPath by DoImgSave.
	/// </summary>
	private const int myDocumentsFolder = 5;

	/// <summary>
	/// Native shell call used by DoImgSave to find the documents folder; the path is written into
	/// the StringBuilder passed in.
	/// </summary>
	[DllImport("coredll.dll",EntryPoint="SHGetSpecialFolderPath")]
	static extern bool SHGetSpecialFolderPath(
		int hwndOwner,
		StringBuilder lpszPath,
		int nFolder,
		bool fCreate);

	private System.Windows.Forms.MenuItem incomingMenu;
	private System.Windows.Forms.MenuItem menuItem1;
	private System.Windows.Forms.MenuItem startMenu;
	private System.Windows.Forms.MenuItem settingsMenu;
	private System.Windows.Forms.MenuItem removeMenu;
	private System.Windows.Forms.MenuItem menuItem4;
	private System.Windows.Forms.MenuItem signOutMenu;
	private System.Windows.Forms.ListView mainView;
	private System.Windows.Forms.ImageList largeIconList;
	private System.Windows.Forms.MainMenu mainMenu;
	private System.Windows.Forms.ListView signView;
	private System.Windows.Forms.ColumnHeader cmdHeader;
	private System.Windows.Forms.PictureBox logoBox;
	private System.Windows.Forms.PictureBox adBox;
	private System.Windows.Forms.MainMenu signMenu;
	private System.Windows.Forms.MenuItem signInMenu;
	private System.Windows.Forms.MenuItem helpMenu;
	private System.Windows.Forms.MainMenu chatMenu;
	private System.Windows.Forms.MenuItem sendMenu;
	private System.Windows.Forms.MenuItem menuItem3;
	private System.Windows.Forms.MenuItem attachPictMenu;
	private System.Windows.Forms.MenuItem exitChatMenu;
	private System.Windows.Forms.ListView incomingView;
	private System.Windows.Forms.ColumnHeader titleHeader;
	private System.Windows.Forms.ImageList smallIconList;
	private System.Windows.Forms.MainMenu inMenu;
	private System.Windows.Forms.MenuItem mainViewMenu;
	private System.Windows.Forms.MenuItem menuItem5;
	private System.Windows.Forms.MenuItem openMenu;
	private System.Windows.Forms.MenuItem delMsgMenu;
	private MyBrowser chatCtl;
	private System.Windows.Forms.Label msgLabel;
	private System.Windows.Forms.TextBox textBox;
	private System.Windows.Forms.PictureBox progressBox;
	private System.Windows.Forms.MenuItem moveUpMenu;
	private System.Windows.Forms.MenuItem moveDownMenu;
	private System.Windows.Forms.MenuItem menuItem2;
	private System.Windows.Forms.Label statusLbl;
	private System.Windows.Forms.MainMenu yesNoMenu;
	private System.Windows.Forms.MenuItem yesMenu;
	private System.Windows.Forms.MenuItem noMenu;
	/// <summary>
	/// Never shown as a real menu: its items serve as a string table. Their Text supplies captions
	/// and messages, and sendMenu.Text is compared with backStr.Text and exitStr.Text to decide
	/// what the left key does.
	/// </summary>
	private System.Windows.Forms.MainMenu invisMenu;
	private System.Windows.Forms.MenuItem backStr;
	private System.Windows.Forms.MenuItem exitStr;
	private System.Windows.Forms.MenuItem sendStr;
	private System.Windows.Forms.MenuItem removeStr;
	private System.Windows.Forms.MenuItem confirmStr;
	private System.Windows.Forms.MenuItem connectingStr;
	private System.Windows.Forms.MenuItem signingInStr;
	private System.Windows.Forms.MenuItem authFailedStr;
	private System.Windows.Forms.MenuItem connErrStr;
	private System.Windows.Forms.MenuItem netFatalStr;
	private System.Windows.Forms.MenuItem busyStr;
	private System.Windows.Forms.MenuItem muteStr;
	private System.Windows.Forms.MenuItem fwdMenu;
	private System.Windows.Forms.MenuItem saveMenu;
	private System.Windows.Forms.MenuItem menuItem9;
	private System.Windows.Forms.MenuItem menuItem10;
	private RichTextBox richTextBox;
	private RichList richList;
	private System.Windows.Forms.MenuItem deleteAllMenu;
	private System.Windows.Forms.MainMenu reconMenu;
	private System.Windows.Forms.MenuItem reconQuitMenu;
	private System.Windows.Forms.MenuItem fontMenu;
	private ReconPanel reconPanel;
	private CanvasCtl canvasCtl;
	private System.Windows.Forms.PictureBox secureBox;
	private SelectList selectList;
	/// <summary>
	/// Runs timed expiry callbacks for sections and list items; ExpireSectEvent checks
	/// InvokeRequired and re-posts itself when called off the UI thread.
	/// </summary>
	private ExpireQueue expire_queue;
	private WaitIcon wait_icon;
	private System.Windows.Forms.ColumnHeader columnHeader1;
	private System.Windows.Forms.Timer net_counter_timer;
	private System.Windows.Forms.Timer msg_timer;

	private Network net=null;
	private ImageMgr imgmgr=null;
	/// <summary>
	/// Icon downloads go through this instance, while ProcessPatch and ImgFetchComplete consult
	/// only imgmgr.ActiveFetches.
	/// </summary>
	private ImageMgr iconmgr=null;
	private ImageMgr soundmgr=null;
	private Prefs prefs=new Prefs();
	private MainMode mode=MainMode.Sign;
	private bool busy=false;
	private bool mute_sound=false;
	/// <summary>
	/// Running traffic total for the session; UpdateStatus adds the network counters and resets
	/// them on each call, and signInMenu_Click sets it back to zero.
	/// </summary>
	private int total_bytes=0;
	/// <summary>
	/// Mode to return to when a chat ends, used by exitChatMenu_Click and by the exit command in an
	/// anonymous session.
	/// </summary>
	private MainMode prev_mode=MainMode.Menu;
	private Database my_db=new Database();
	/// <summary>
	/// Menu saved while the reconnect panel is up and restored when the network reports None again.
	/// </summary>
	private System.Windows.Forms.MainMenu prev_menu=null;
	/// <summary>
	/// Options that chat keypresses act on. When it holds the same instance as real_options, the
	/// chat is in free rich-text mode, which changes how DoSend, ProcessPatch and
	/// attachPictMenu_Click behave.
	/// </summary>
	private HtmlNodeCollection key_options=null;
	/// <summary>
	/// Canvas currently shown in canvasCtl, or null; Mode and LoadNewPage clear it so the next
	/// CheckTheCanvas lays the canvas out again.
	/// </summary>
	private Canvas the_canvas=null;

	public MainForm()
	{
		//
		// Required for Windows Form Designer support
		//
		InitializeComponent();

		// The aspect ratio is taken before Device.CheckScale runs and is used afterward to
		// recompute the ad height from its width. Example: 176x28 gives about 6.29, so a width of
		// 240 gives a height of 38.
		float ad_ratio=(float)adBox.Width/adBox.Height;
		Device.CheckScale(this,Device.DEF_SP_WIDTH,Device.DEF_SP_HEIGHT);
		this.Resize+=new EventHandler(this.MainForm_Resize);
		adBox.Height=(int)(adBox.Width/ad_ratio);

		// The same key handler goes on the form and each list view, so the number shortcuts work
		// whichever of them has focus.
		this.KeyPress+=new KeyPressEventHandler(MainForm_KeyPress);
		mainView.KeyPress+=new KeyPressEventHandler(MainForm_KeyPress);
		incomingView.KeyPress+=new KeyPressEventHandler(MainForm_KeyPress);
		signView.KeyPress+=new KeyPressEventHandler(MainForm_KeyPress);

		richTextBox.Initialize();
		richTextBox.NextInfoChanged+=new NextInfoChangedEvent(richTextBox_NextInfoChanged);

		textBox.TextChanged+=new EventHandler(textBox_TextChanged);
		selectList.ItemActivate+=new EventHandler(this.selectList_ItemActivate);
		selectList.Activation=System.Windows.Forms.ItemActivation.OneClick;

		// The browser is built here rather than in InitializeComponent and is given the text box,
		// rich text box, secure icon and select list that it shows for text input.
		chatCtl=new MyBrowser(textBox,richTextBox,secureBox,selectList);
		chatCtl.Location=new Point(0,0);
		chatCtl.Size=mainView.Size;
		chatCtl.Visible=false;
		chatCtl.Navigating+=new OpenNETCF.Windows.Forms.WebBrowserNavigatingEventHandler(chatCtl_Navigating);
		chatCtl.KeyPress+=new KeyPressEventHandler(chatCtl_KeyPress);
		chatCtl.LinkNavEvent+=new LinkNavigatedHandler(chatCtl_LinkNavEvent);
		chatCtl.PageChanged+=new PageChangedHandler(chatCtl_PageChanged);

		richList.Back+=new ListBackEvent(richList_Back);
		richList.ItemSelect+=new ListItemSelEvent(richList_ItemSelect);
		
		this.Controls.Add(chatCtl);

		wait_icon=new WaitIcon();
		wait_icon.Enabled=false;
		wait_icon.Visible=false;
		this.Controls.Add(wait_icon);

		// Leaves room for the status label under both list views.
		mainView.Height-=statusLbl.Height;
		incomingView.Height-=statusLbl.Height;

		// The network layer reports through these callbacks; the UI-touching ones marshal to the
		// UI thread with Invoke before using controls.
		net=new Network();
		net.SignErrNotify=new NetErrorCback(this.SignError);
		net.NetErrNotify=new NetErrorCback(this.NetworkError);
		net.IncomingNotify=new NetIncomingCback(IncomingMsg);
		net.NetSignNotify=new NetSignCback(SignHappened);
		net.NetChatNotify=new NetChatCback(ChatNotify);
		net.NetAckNotify=new NetAckCback(AckNotify);

		imgmgr=new ImageMgr(net,"image");
		iconmgr=new ImageMgr(net,"image");
		soundmgr=new ImageMgr(net,"sound");

		expire_queue=new ExpireQueue();

		// Bitmap that RenderProgress draws the download bar into.
		progressBox.Image=new Bitmap(progressBox.Width,progressBox.Height);
	}

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem();
			System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem();
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.incomingMenu = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.startMenu = new System.Windows.Forms.MenuItem();
			this.settingsMenu = new System.Windows.Forms.MenuItem();
			this.removeMenu = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.moveUpMenu = new System.Windows.Forms.MenuItem();
			this.moveDownMenu = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.signOutMenu = new System.Windows.Forms.MenuItem();
			this.mainView = new System.Windows.Forms.ListView();
			this.largeIconList = new System.Windows.Forms.ImageList();
			this.signView = new System.Windows.Forms.ListView();
			this.cmdHeader = new System.Windows.Forms.ColumnHeader();
			this.logoBox = new System.Windows.Forms.PictureBox();
			this.adBox = new System.Windows.Forms.PictureBox();
			this.signMenu = new System.Windows.Forms.MainMenu();
			this.signInMenu = new System.Windows.Forms.MenuItem();
			this.helpMenu = new System.Windows.Forms.MenuItem();
			this.chatMenu = new System.Windows.Forms.MainMenu();
			this.sendMenu = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.attachPictMenu = new System.Windows.Forms.MenuItem();
			this.menuItem10 = new System.Windows.Forms.MenuItem();
			this.fontMenu = new System.Windows.Forms.MenuItem();
			this.menuItem9 = new System.Windows.Forms.MenuItem();
			this.fwdMenu = new System.Windows.Forms.MenuItem();
			this.saveMenu = new System.Windows.Forms.MenuItem();
			this.exitChatMenu = new System.Windows.Forms.MenuItem();
			this.incomingView = new System.Windows.Forms.ListView();
			this.titleHeader = new System.Windows.Forms.ColumnHeader();
			this.smallIconList = new System.Windows.Forms.ImageList();
			this.inMenu = new System.Windows.Forms.MainMenu();
			this.mainViewMenu = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.openMenu = new System.Windows.Forms.MenuItem();
			this.delMsgMenu = new System.Windows.Forms.MenuItem();
			this.deleteAllMenu = new System.Windows.Forms.MenuItem();
			this.msgLabel = new System.Windows.Forms.Label();
			this.textBox = new System.Windows.Forms.TextBox();
			this.progressBox = new System.Windows.Forms.PictureBox();
			this.statusLbl = new System.Windows.Forms.Label();
			this.yesNoMenu = new System.Windows.Forms.MainMenu();
			this.yesMenu = new System.Windows.Forms.MenuItem();
			this.noMenu = new System.Windows.Forms.MenuItem();
			this.invisMenu = new System.Windows.Forms.MainMenu();
			this.backStr = new System.Windows.Forms.MenuItem();
			this.exitStr = new System.Windows.Forms.MenuItem();
			this.sendStr = new System.Windows.Forms.MenuItem();
			this.removeStr = new System.Windows.Forms.MenuItem();
			this.confirmStr = new System.Windows.Forms.MenuItem();
			this.connectingStr = new System.Windows.Forms.MenuItem();
			this.signingInStr = new System.Windows.Forms.MenuItem();
			this.authFailedStr = new System.Windows.Forms.MenuItem();
			this.connErrStr = new System.Windows.Forms.MenuItem();
			this.netFatalStr = new System.Windows.Forms.MenuItem();
			this.busyStr = new System.Windows.Forms.MenuItem();
			this.muteStr = new System.Windows.Forms.MenuItem();
			this.richTextBox = new RichTextBox();
			this.richList = new RichList();
			this.reconMenu = new System.Windows.Forms.MainMenu();
			this.reconQuitMenu = new System.Windows.Forms.MenuItem();
			this.reconPanel = new ReconPanel();
			this.canvasCtl = new CanvasCtl();
			this.secureBox = new System.Windows.Forms.PictureBox();
			this.selectList = new SelectList();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.Add(this.incomingMenu);
			this.mainMenu.MenuItems.Add(this.menuItem1);
			// 
			// incomingMenu
			// 
			this.incomingMenu.Text = "Alerts >";
			this.incomingMenu.Click += new System.EventHandler(this.incomingMenu_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.MenuItems.Add(this.startMenu);
			this.menuItem1.MenuItems.Add(this.settingsMenu);
			this.menuItem1.MenuItems.Add(this.removeMenu);
			this.menuItem1.MenuItems.Add(this.menuItem4);
			this.menuItem1.MenuItems.Add(this.moveUpMenu);
			this.menuItem1.MenuItems.Add(this.moveDownMenu);
			this.menuItem1.MenuItems.Add(this.menuItem2);
			this.menuItem1.MenuItems.Add(this.signOutMenu);
			this.menuItem1.Text = "Menu";
			// 
			// startMenu
			// 
			this.startMenu.Text = "Start LANDELOR...     ENTER";
			this.startMenu.Click += new System.EventHandler(this.startMenu_Click);
			// 
			// settingsMenu
			// 
			this.settingsMenu.Text = "LANDELOR Settings...";
			this.settingsMenu.Click += new System.EventHandler(this.settingsMenu_Click);
			// 
			// removeMenu
			// 
			this.removeMenu.Text = "Remove LANDELOR...";
			this.removeMenu.Click += new System.EventHandler(this.removeMenu_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Text = "-";
			// 
			// moveUpMenu
			// 
			this.moveUpMenu.Text = "Move LANDELOR Up";
			this.moveUpMenu.Click += new System.EventHandler(this.moveUpMenu_Click);
			// 
			// moveDownMenu
			// 
			this.moveDownMenu.Text = "Move LANDELOR Down";
			this.moveDownMenu.Click += new System.EventHandler(this.moveDownMenu_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "-";
			// 
			// signOutMenu
			// 
			this.signOutMenu.Text = "Sign Out";
			this.signOutMenu.Click += new System.EventHandler(this.signOutMenu_Click);
			// 
			// mainView
			// 
			this.mainView.Activation = System.Windows.Forms.ItemActivation.OneClick;
			this.mainView.Enabled = false;
			this.mainView.Font = new System.Drawing.Font("Nina", 8F, System.Drawing.FontStyle.Regular);
			this.mainView.ForeColor = System.Drawing.Color.SaddleBrown;
			this.mainView.LargeImageList = this.largeIconList;
			this.mainView.Location = new System.Drawing.Point(0, 0);
			this.mainView.Size = new System.Drawing.Size(176, 180);
			this.mainView.Visible = false;
			// 
			// largeIconList
			// 
			this.largeIconList.ImageSize = new System.Drawing.Size(32, 32);
			this.largeIconList.Images.Clear();
			this.largeIconList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource"))));
			this.largeIconList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource1"))));
			this.largeIconList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource2"))));
			// 
			// signView
			// 
			this.signView.Activation = System.Windows.Forms.ItemActivation.OneClick;
			this.signView.BackColor = System.Drawing.Color.LightGray;
			this.signView.Columns.Add(this.cmdHeader);
			this.signView.Font = new System.Drawing.Font("Nina", 13F, System.Drawing.FontStyle.Bold);
			this.signView.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.signView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			listViewItem1.Text = "1. Sign In";
			listViewItem2.Text = "2. Preferences";
			this.signView.Items.Add(listViewItem1);
			this.signView.Items.Add(listViewItem2);
			this.signView.Location = new System.Drawing.Point(0, 46);
			this.signView.Size = new System.Drawing.Size(176, 90);
			this.signView.View = System.Windows.Forms.View.Details;
			// 
			// cmdHeader
			// 
			this.cmdHeader.Text = "ColumnHeader";
			this.cmdHeader.Width = 140;
			// 
			// logoBox
			// 
			this.logoBox.Image = ((System.Drawing.Image)(resources.GetObject("logoBox.Image")));
			this.logoBox.Location = new System.Drawing.Point(0, 0);
			this.logoBox.Size = new System.Drawing.Size(176, 46);
			this.logoBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			// 
			// adBox
			// 
			this.adBox.Image = ((System.Drawing.Image)(resources.GetObject("adBox.Image")));
			this.adBox.Location = new System.Drawing.Point(0, 136);
			this.adBox.Size = new System.Drawing.Size(176, 28);
			this.adBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			// 
			// signMenu
			// 
			this.signMenu.MenuItems.Add(this.signInMenu);
			this.signMenu.MenuItems.Add(this.helpMenu);
			// 
			// signInMenu
			// 
			this.signInMenu.Text = "Sign In";
			this.signInMenu.Click += new System.EventHandler(this.signInMenu_Click);
			// 
			// helpMenu
			// 
			this.helpMenu.Text = "Help";
			this.helpMenu.Click += new System.EventHandler(this.helpMenu_Click);
			// 
			// chatMenu
			// 
			this.chatMenu.MenuItems.Add(this.sendMenu);
			this.chatMenu.MenuItems.Add(this.menuItem3);
			// 
			// sendMenu
			// 
			this.sendMenu.Text = "Send";
			this.sendMenu.Click += new System.EventHandler(this.sendMenu_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.MenuItems.Add(this.attachPictMenu);
			this.menuItem3.MenuItems.Add(this.menuItem10);
			this.menuItem3.MenuItems.Add(this.fontMenu);
			this.menuItem3.MenuItems.Add(this.menuItem9);
			this.menuItem3.MenuItems.Add(this.fwdMenu);
			this.menuItem3.MenuItems.Add(this.saveMenu);
			this.menuItem3.MenuItems.Add(this.exitChatMenu);
			this.menuItem3.Text = "Menu";
			// 
			// attachPictMenu
			// 
			this.attachPictMenu.Text = "Send Picture...";
			this.attachPictMenu.Click += new System.EventHandler(this.attachPictMenu_Click);
			// 
			// menuItem10
			// 
			this.menuItem10.Text = "-";
			// 
			// fontMenu
			// 
			this.fontMenu.Text = "Font...";
			this.fontMenu.Click += new System.EventHandler(this.fontMenu_Click);
			// 
			// menuItem9
			// 
			this.menuItem9.Text = "-";
			// 
			// fwdMenu
			// 
			this.fwdMenu.Text = "Forward Page To...";
			this.fwdMenu.Click += new System.EventHandler(this.fwdMenu_Click);
			// 
			// saveMenu
			// 
			this.saveMenu.Text = "Save Page";
			this.saveMenu.Click += new System.EventHandler(this.saveMenu_Click);
			// 
			// exitChatMenu
			// 
			this.exitChatMenu.Text = "Quit/Exit";
			this.exitChatMenu.Click += new System.EventHandler(this.exitChatMenu_Click);
			// 
			// incomingView
			// 
			this.incomingView.Activation = System.Windows.Forms.ItemActivation.OneClick;
			this.incomingView.Columns.Add(this.titleHeader);
			this.incomingView.Enabled = false;
			this.incomingView.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.incomingView.ForeColor = System.Drawing.Color.SaddleBrown;
			this.incomingView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.incomingView.Location = new System.Drawing.Point(0, 0);
			this.incomingView.Size = new System.Drawing.Size(176, 180);
			this.incomingView.SmallImageList = this.largeIconList;
			this.incomingView.View = System.Windows.Forms.View.SmallIcon;
			this.incomingView.Visible = false;
			// 
			// titleHeader
			// 
			this.titleHeader.Text = "Title";
			this.titleHeader.Width = 140;
			// 
			// smallIconList
			// 
			this.smallIconList.Images.Clear();
			this.smallIconList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource3"))));
			this.smallIconList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource4"))));
			this.smallIconList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource5"))));
			// 
			// inMenu
			// 
			this.inMenu.MenuItems.Add(this.mainViewMenu);
			this.inMenu.MenuItems.Add(this.menuItem5);
			// 
			// mainViewMenu
			// 
			this.mainViewMenu.Text = "< My LANDELOR\'s";
			this.mainViewMenu.Click += new System.EventHandler(this.mainViewMenu_Click);
			// 
			// menuItem5
			// 
			this.menuItem5.MenuItems.Add(this.openMenu);
			this.menuItem5.MenuItems.Add(this.delMsgMenu);
			this.menuItem5.MenuItems.Add(this.deleteAllMenu);
			this.menuItem5.Text = "Menu";
			// 
			// openMenu
			// 
			this.openMenu.Text = "Open Message...";
			this.openMenu.Click += new System.EventHandler(this.incomingView_ItemActivate);
			// 
			// delMsgMenu
			// 
			this.delMsgMenu.Text = "Delete Message...";
			this.delMsgMenu.Click += new System.EventHandler(this.delMsgMenu_Click);
			// 
			// deleteAllMenu
			// 
			this.deleteAllMenu.Text = "Delete All...";
			this.deleteAllMenu.Click += new System.EventHandler(this.deleteAllMenu_Click);
			// 
			// msgLabel
			// 
			this.msgLabel.BackColor = System.Drawing.SystemColors.ControlText;
			this.msgLabel.Font = new System.Drawing.Font("Nina", 8F, System.Drawing.FontStyle.Bold);
			this.msgLabel.ForeColor = System.Drawing.Color.White;
			this.msgLabel.Location = new System.Drawing.Point(0, 142);
			this.msgLabel.Size = new System.Drawing.Size(176, 38);
			this.msgLabel.Visible = false;
			// 
			// textBox
			// 
			this.textBox.BackColor = System.Drawing.SystemColors.Control;
			this.textBox.Enabled = false;
			this.textBox.Location = new System.Drawing.Point(0, 128);
			this.textBox.Size = new System.Drawing.Size(176, 24);
			this.textBox.Visible = false;
			// 
			// progressBox
			// 
			this.progressBox.Enabled = false;
			this.progressBox.Location = new System.Drawing.Point(0, 152);
			this.progressBox.Size = new System.Drawing.Size(176, 28);
			this.progressBox.Visible = false;
			// 
			// statusLbl
			// 
			this.statusLbl.BackColor = System.Drawing.SystemColors.InactiveBorder;
			this.statusLbl.Enabled = false;
			this.statusLbl.Font = new System.Drawing.Font("Nina", 8F, System.Drawing.FontStyle.Bold);
			this.statusLbl.Location = new System.Drawing.Point(0, 164);
			this.statusLbl.Size = new System.Drawing.Size(176, 16);
			this.statusLbl.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.statusLbl.Visible = false;
			// 
			// yesNoMenu
			// 
			this.yesNoMenu.MenuItems.Add(this.yesMenu);
			this.yesNoMenu.MenuItems.Add(this.noMenu);
			// 
			// yesMenu
			// 
			this.yesMenu.Text = "Yes";
			this.yesMenu.Click += new System.EventHandler(this.yesMenu_Click);
			// 
			// noMenu
			// 
			this.noMenu.Text = "No";
			this.noMenu.Click += new System.EventHandler(this.noMenu_Click);
			// 
			// invisMenu
			// 
			this.invisMenu.MenuItems.Add(this.backStr);
			this.invisMenu.MenuItems.Add(this.exitStr);
			// 
			// backStr
			// 
			this.backStr.Text = "Back";
			// 
			// exitStr
			// 
			this.exitStr.MenuItems.Add(this.sendStr);
			this.exitStr.MenuItems.Add(this.removeStr);
			this.exitStr.MenuItems.Add(this.confirmStr);
			this.exitStr.MenuItems.Add(this.connectingStr);
			this.exitStr.MenuItems.Add(this.signingInStr);
			this.exitStr.MenuItems.Add(this.authFailedStr);
			this.exitStr.MenuItems.Add(this.connErrStr);
			this.exitStr.MenuItems.Add(this.netFatalStr);
			this.exitStr.MenuItems.Add(this.busyStr);
			this.exitStr.MenuItems.Add(this.muteStr);
			this.exitStr.Text = "Exit";
			// 
			// sendStr
			// 
			this.sendStr.Text = "Send";
			// 
			// removeStr
			// 
			this.removeStr.Text = "Are you sure you want to remove ";
			// 
			// confirmStr
			// 
			this.confirmStr.Text = "Confirm";
			// 
			// connectingStr
			// 
			this.connectingStr.Text = "Connecting... please wait";
			// 
			// signingInStr
			// 
			this.signingInStr.Text = "Signing In... please wait";
			// 
			// authFailedStr
			// 
			this.authFailedStr.Text = "Authorization Failed!";
			// 
			// connErrStr
			// 
			this.connErrStr.Text = "Connection Error!";
			// 
			// netFatalStr
			// 
			this.netFatalStr.Text = "Network Fatal!";
			// 
			// busyStr
			// 
			this.busyStr.Text = "Busy";
			// 
			// muteStr
			// 
			this.muteStr.Text = "Mute sound";
			// 
			// richTextBox
			// 
			this.richTextBox.BackColor = System.Drawing.SystemColors.Control;
			this.richTextBox.Enabled = false;
			this.richTextBox.Location = new System.Drawing.Point(0, 134);
			this.richTextBox.Size = new System.Drawing.Size(176, 46);
			this.richTextBox.Visible = false;
			// 
			// richList
			// 
			this.richList.Enabled = false;
			this.richList.Location = new System.Drawing.Point(0, 0);
			this.richList.Size = new System.Drawing.Size(176, 180);
			this.richList.Visible = false;
			// 
			// reconMenu
			// 
			this.reconMenu.MenuItems.Add(this.reconQuitMenu);
			// 
			// reconQuitMenu
			// 
			this.reconQuitMenu.Text = "Quit";
			this.reconQuitMenu.Click += new System.EventHandler(this.reconQuitMenu_Click);
			// 
			// reconPanel
			// 
			this.reconPanel.BackColor = System.Drawing.SystemColors.Info;
			this.reconPanel.Enabled = false;
			this.reconPanel.ForeColor = System.Drawing.Color.Red;
			this.reconPanel.Location = new System.Drawing.Point(0, 0);
			this.reconPanel.Size = new System.Drawing.Size(176, 180);
			this.reconPanel.Text = "Your network connection has been lost. Trying to reconnect...";
			this.reconPanel.Visible = false;
			// 
			// canvasCtl
			// 
			this.canvasCtl.BackColor = System.Drawing.Color.White;
			this.canvasCtl.Enabled = false;
			this.canvasCtl.Location = new System.Drawing.Point(0, 97);
			this.canvasCtl.Size = new System.Drawing.Size(176, 83);
			this.canvasCtl.Visible = false;
			// 
			// secureBox
			// 
			this.secureBox.Enabled = false;
			this.secureBox.Image = ((System.Drawing.Image)(resources.GetObject("secureBox.Image")));
			this.secureBox.Location = new System.Drawing.Point(148, 76);
			this.secureBox.Size = new System.Drawing.Size(25, 24);
			this.secureBox.Visible = false;
			// 
			// selectList
			// 
			this.selectList.BackColor = System.Drawing.SystemColors.Control;
			this.selectList.Enabled = false;
			this.selectList.Location = new System.Drawing.Point(0, 76);
			this.selectList.Size = new System.Drawing.Size(176, 104);
			this.selectList.View = System.Windows.Forms.View.Details;
			this.selectList.Visible = false;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "";
			this.columnHeader1.Width = 160;
			// 
			// MainForm
			// 
			this.ClientSize = new System.Drawing.Size(176, 180);
			this.Controls.Add(this.richList);
			this.Controls.Add(this.richTextBox);
			this.Controls.Add(this.statusLbl);
			this.Controls.Add(this.progressBox);
			this.Controls.Add(this.textBox);
			this.Controls.Add(this.msgLabel);
			this.Controls.Add(this.incomingView);
			this.Controls.Add(this.adBox);
			this.Controls.Add(this.logoBox);
			this.Controls.Add(this.signView);
			this.Controls.Add(this.mainView);
			this.Controls.Add(this.reconPanel);
			this.Controls.Add(this.canvasCtl);
			this.Controls.Add(this.secureBox);
			this.Controls.Add(this.selectList);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.signMenu;
			this.Text = "LANDELOR Viewer";
			this.Load += new System.EventHandler(this.MainForm_Load);

	}
	#endregion

	/// <summary>
	/// The main entry point for the application.
	/// </summary>
	static void Main() 
	{
		ApplicationEx.Run(new MainForm());
	}

	private void MainForm_Load(object sender, EventArgs e)
	{
		// Turning Busy on and off runs UpdateStatus once, because the setter acts only on a
		// change.
		Busy=true;
		Busy=false;

		try
		{
			// Uses a cached ad image when one exists; a missing or unreadable file leaves the
			// designer image in place.
			string adPath=imgmgr.GetCacheObjPath("fun.gif");

			adBox.Image=new Bitmap(adPath);
		}
		catch(FileNotFoundException)
		{}
		catch(ArgumentException)
		{}

		chatCtl.Initialize();
		net.SetDeviceCaps(chatCtl.Width-6,chatCtl.Height);
		net.TouchScr=true;

		signView.ItemActivate+=new EventHandler(this.signView_ItemActivate);
		mainView.ItemActivate+=new EventHandler(this.mainView_ItemActivate);
		incomingView.ItemActivate+=new EventHandler(this.incomingView_ItemActivate);

		// The database must be loaded before its icons can be added. Each icon index is the image
		// count at the moment it is added, so the first contact icon gets index 3 after the three
		// designer images.
		my_db.Load();
		prefs.Load();

		foreach(LANDELOR landelor in my_db.Values)
		{
			if(landelor.icon!=null)
			{
				landelor.icon_idx=largeIconList.Images.Count;
				largeIconList.Images.Add(landelor.icon);
			}

			if(landelor.icon_offline!=null)
			{
				landelor.icon_idx_offline=largeIconList.Images.Count;
				largeIconList.Images.Add(landelor.icon_offline);
			}
		}

		// Its interval is set per message by ShowMsg.
		msg_timer=new Timer();
		msg_timer.Tick+=new EventHandler(msg_timer_Tick);

		net_counter_timer=new Timer();
		// Refreshes the status line every second once signInMenu_Click enables it.
		net_counter_timer.Interval=1000;
		net_counter_timer.Tick+=new EventHandler(net_counter_timer_Tick);

		statusLbl.Text=Assembly.GetExecutingAssembly().GetName().Version.ToString();
		statusLbl.Visible=true;
		statusLbl.Enabled=true;

		signView.Focus();

		// Builds the fixed option list used for free rich-text chat; key_options is compared with
		// this instance by reference to detect that mode.
		HtmlDocument doc=new HtmlDocument();
		doc.LoadHtml("<option key=$ cmd=attach>");
		real_options=doc.DocumentNode.SelectNodes("//option");
	}

	protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
	{
		// The expiry queue is shut down and the session signed out before the base class closes
		// the form.
		expire_queue.Shutdown();
		net.SignOut();
		base.OnClosing(e);
	}

	#region Mode

	public MainMode Mode
	{
		get
		{
			return mode;
		}
		set
		{
			// Every screen's controls are hidden and disabled first, so each branch below only
			// shows its own set; msgLabel, progressBox, reconPanel and selectList are not touched
			// here.
			mode=value;

			logoBox.Visible=false;

			signView.Visible=false;
			signView.Enabled=false;
			mainView.Visible=false;
			mainView.Enabled=false;

			chatCtl.Visible=false;
			chatCtl.Enabled=false;

			incomingView.Visible=false;
			incomingView.Enabled=false;

			textBox.Visible=false;
			textBox.Enabled=false;
			secureBox.Visible=false;
			secureBox.Enabled=false;
			richTextBox.Hide();
			adBox.Visible=false;

			statusLbl.Visible=false;
			statusLbl.Enabled=false;

			richList.Visible=false;
			richList.Enabled=false;
			
			canvasCtl.Hide();
			canvasCtl.Enabled=false;
			// Forgetting the canvas makes the next CheckTheCanvas treat any canvas on the page as
			// new.
			the_canvas=null;

			wait_icon.Reset();

			if(mode==MainMode.Sign)
			{
				this.Text="LANDELOR Viewer";
				this.Menu=signMenu;

				logoBox.Visible=true;
				signView.Visible=true;
				signView.Enabled=true;
				adBox.Visible=true;
				statusLbl.Text=Assembly.GetExecutingAssembly().GetName().Version.ToString();
				statusLbl.Visible=true;
				statusLbl.Enabled=true;

				signView.Focus();

				// Callers switching to Chat must set curr_chat_with before assigning Mode, because
				// the Chat branch reads its disp for the title.
				curr_chat_with=null;
			}
			else if(mode==MainMode.Chat)
			{
				this.Text=curr_chat_with.disp;
				this.Menu=chatMenu;

				// A new chat starts with the left key labelled Exit until a page sets a response
				// type.
				sendMenu.Text=exitStr.Text;

				key_options=null;

				chatCtl.DisableTextInput();
				chatCtl.Clear();
				chatCtl.Enabled=true;
				chatCtl.Show();
				chatCtl.Focus();
			}
			else if(mode==MainMode.Menu)
			{
				this.Text="My LANDELOR's";
				this.Menu=mainMenu;

				mainView.Visible=true;
				mainView.Enabled=true;
				statusLbl.Visible=true;
				statusLbl.Enabled=true;

				mainView.Focus();

				curr_chat_with=null;
			}
			else if(mode==MainMode.Incoming)
			{
				this.Text="LANDELOR Alerts";
				this.Menu=inMenu;

				incomingView.Visible=true;
				incomingView.Enabled=true;
				statusLbl.Visible=true;
				statusLbl.Enabled=true;

				incomingView.Focus();
			}
		}
	}

	public bool Busy
	{
		get
		{
			return busy;
		}
		set
		{
			// Only a real change refreshes the status line.
			if(busy!=value)
			{
				busy=value;
				UpdateStatus();
			}
		}
	}

	public bool MuteSound
	{
		get
		{
			return mute_sound;
		}
		set
		{
			if(mute_sound!=value)
			{
				mute_sound=value;
				UpdateStatus();
			}
		}
	}

	private void UpdateStatus()
	{
		// Builds a line such as "1.[X] Busy  2.[ ] Mute sound (4)", where the number is total
		// traffic in whole kilobytes.
		StringBuilder sb=new StringBuilder(32);

		if(busy)
		{
			sb.Append("1.[X] ");
		}
		else
		{
			sb.Append("1.[ ] ");
		}

		sb.Append(busyStr.Text);
		sb.Append("  ");

		if(mute_sound)
		{
			sb.Append("2.[X] ");
		}
		else
		{
			sb.Append("2.[ ] ");
		}

		sb.Append(muteStr.Text);

		int recv=net.BytesRecv;
		int sent=net.BytesSent;

		// Negative counters are skipped. Because the counters are reset on each call, total_bytes
		// gathers the differences: 3000 received plus 2000 sent adds 5000, and 5000/1024 shows 4.
		if(recv>=0 && sent>=0)
		{
			total_bytes+=recv+sent;
		}

		net.ResetStats();

		sb.Append(String.Format(" ({0})",total_bytes/1024));

		statusLbl.Text=sb.ToString();
	}

	private void net_counter_timer_Tick(object sender, EventArgs e)
	{
		UpdateStatus();
	}

	#endregion

	private void MainForm_Resize(object sender, EventArgs e)
	{
		// signView takes whatever height the logo, ad and status label leave.
		signView.Height=this.ClientSize.Height-
			(logoBox.Height+adBox.Height+statusLbl.Height);

		adBox.Top=this.ClientSize.Height-(adBox.Height+statusLbl.Height);

		// While the rich list is visible the browser keeps its shortened height and only InitSize
		// gets the full client height; otherwise the browser fills the form.
		if(richList.Visible)
		{
			chatCtl.Width=this.ClientSize.Width;
			chatCtl.InitSize(this.ClientSize.Height);
		}
		else
		{
			chatCtl.Width=this.ClientSize.Width;
			chatCtl.Height=this.ClientSize.Height;
			chatCtl.InitSize(chatCtl.Height);
		}

		richList.Width=this.ClientSize.Width;
		richList.Height=this.ClientSize.Height-richList.Top;

		mainView.Width=this.ClientSize.Width;
        mainView.Height=this.ClientSize.Height-statusLbl.Height;

		incomingView.Width=mainView.Width;
		incomingView.Height=mainView.Height;

		// The status label sits directly under the list views.
		statusLbl.Top=mainView.Height;
		statusLbl.Width=mainView.Width;

		progressBox.Top=this.ClientSize.Height-progressBox.Height;
		progressBox.Width=mainView.Width;

		msgLabel.Top=this.ClientSize.Height-msgLabel.Height;
		msgLabel.Width=mainView.Width;
	}

	private void signView_ItemActivate(object sender, EventArgs e)
	{
		// Ignored while a sign-in is in progress, because signInMenu stays disabled until
		// SignEvent runs.
		if(!signInMenu.Enabled)
		{
			return;
		}

		// Item 0 is "Sign In" and item 1 is "Preferences".
		if(signView.SelectedIndices[0]==0)
		{
			signInMenu_Click(signInMenu,null);
		}
		else if(signView.SelectedIndices[0]==1)
		{
			DoPrefs();
		}
	}

	private void DoPrefs()
	{
		PrefsForm pf=new PrefsForm(prefs);

		// Preferences are saved to storage only when the dialog ends with OK.
		if(pf.ShowDialog()==DialogResult.OK)
		{
			prefs.Save();
		}
		pf.Dispose();
	}

	private void ShowMsg(string msg)
	{
		// The message label takes the ad's place; BringToFront keeps it above the other controls.
		msgLabel.BringToFront();
		msgLabel.Text=msg;
		adBox.Visible=false;
		msgLabel.Visible=true;
	}

	private void ShowMsg(string msg, int milliseconds)
	{
		ShowMsg(msg);
		// msg_timer_Tick later hides only the label, while HideMsg also shows the ad again.
		msg_timer.Interval=milliseconds;
		msg_timer.Enabled=true;
	}

	private void msg_timer_Tick(object sender, EventArgs e)
	{
		msg_timer.Enabled=false;
		msgLabel.Visible=false;
	}

	private void HideMsg()
	{
		msgLabel.Visible=false;
		adBox.Visible=true;
	}

	/// <summary>
	/// Set on the network thread just before Invoke, which waits until the UI-thread handler
	/// (SignEvent or NetworkErrorEvent) has read it.
	/// </summary>
	NetError last_err;
	private void SignError(NetError err)
	{
		last_err=err;
		Invoke(new EventHandler(this.SignEvent));
	}

	private void NetworkError(NetError err)
	{
		// A send failure ends the session before the error is shown.
		if(err==NetError.SendError)
		{
			net.SignOut();
		}

		last_err=err;
		Invoke(new EventHandler(this.NetworkErrorEvent));
	}

	/// <summary>
	/// Carries the contact from SignHappened to SignHappenedEvent across Invoke.
	/// </summary>
	LANDELOR other_landelor;
	private void SignHappened(string other_id, bool signed_in)
	{
		other_landelor=my_db[other_id];
		// Sign events for ids not in the database are ignored.
		if(other_landelor==null)
		{
			return;
		}

		other_landelor.online=signed_in;

		Invoke(new EventHandler(this.SignHappenedEvent));
	}

	private void ChatNotify(string caller_id, bool starting)
	{
		if(starting)
		{
			// Only the part before the first colon is the caller id, so "abc:123" replies to
			// "abc".
			int idx=caller_id.IndexOf(':');

			if(idx>=0)
			{
				caller_id=caller_id.Substring(0,idx);
			}

			// When not busy, the reply opens a free rich-text exchange. When busy, the caller gets
			// the busy message in red followed by an exit command.
			if(!Busy)
			{
				net.SendMessage(caller_id,"<resp t=\"real\"/>");
			}
			else
			{
				net.SendMessage(caller_id,
					"<font size=+1 color=red>"+prefs.BusyMsg+"</font>");
				net.SendMessageRaw(caller_id,"cmd:t=exit");
			}
		}
	}

	private void AckNotify(string about_id, bool was_ok)
	{
		// Only failed acknowledgements reach the UI.
		if(!was_ok)
		{
			Invoke(new EventHandler(this.NackEvent));
		}
	}

	private void NackEvent(object sender, EventArgs e)
	{
		if(this.Mode==MainMode.Chat)
		{
			ShowMsg("This LANDELOR has gone offline/error",1500);
			wait_icon.Hide();

			sendMenu.Text=exitStr.Text;
		}
	}

	private void SignHappenedEvent(object sender, EventArgs e)
	{
		// disp_pos is the contact's row in mainView, which RebuildMainView keeps in step.
		int pos=other_landelor.disp_pos;

		mainView.Items[pos].ImageIndex=other_landelor.online?
			other_landelor.icon_idx:other_landelor.icon_idx_offline;
	}

	private bool prev_chat_enabled=false;
	private void NetworkErrorEvent(object sender, EventArgs e)
	{
		// Reconnecting overlays the reconnect panel and swaps in its menu, remembering the old
		// menu and the browser's enabled state; a later None restores both. Any other error
		// returns to the sign-in screen with the fatal message.
		if(last_err==NetError.Reconnecting)
		{
			prev_menu=this.Menu;
			this.Menu=reconMenu;

			reconPanel.BringToFront();
			reconPanel.Visible=true;
			reconPanel.Enabled=true;

			prev_chat_enabled=chatCtl.Enabled;
			chatCtl.Enabled=false;
		}
		else if(last_err==NetError.None)
		{
			this.Menu=prev_menu;
			chatCtl.Enabled=prev_chat_enabled;

			reconPanel.Visible=false;
			reconPanel.Enabled=false;
		}
		else
		{
			Mode=MainMode.Sign;
			ShowMsg(netFatalStr.Text);
		}
	}

	private void RebuildMainView()
	{
		ListViewItem []items;
		// Locked because IconFetchCommon adds images to largeIconList under the same lock.
		lock(largeIconList)
		{
			items=new ListViewItem[my_db.Count];
		
			foreach(LANDELOR landelor in my_db.Values)
			{
				ListViewItem item=new ListViewItem(landelor.disp);
				item.ImageIndex=landelor.online?landelor.icon_idx:landelor.icon_idx_offline;

				// Each contact goes into the slot of its disp_pos, so positions are expected to
				// run from 0 to Count-1 without repeats.
				items[landelor.disp_pos]=item;
			}

			try
			{
				mainView.Items.Clear();

				foreach(ListViewItem item in items)
				{
					mainView.Items.Add(item);
				}
			}
			catch(ArgumentException)
			{
				// Fallback: renumber every disp_pos in the order the database enumerates its
				// contacts, so the positions are consecutive again.
				mainView.Items.Clear();

				foreach(LANDELOR landelor in my_db.Values)
				{
					ListViewItem item=new ListViewItem(landelor.disp);
					item.ImageIndex=landelor.online?landelor.icon_idx:landelor.icon_idx_offline;

					landelor.disp_pos=mainView.Items.Count;
					mainView.Items.Add(item);
				}
			}
		}
	}

	private void RebuildAlerts()
	{
		incomingView.Items.Clear();

		foreach(Alert a in my_db.Alerts)
		{
			ListViewItem item=new ListViewItem(a.Title);
			// Alerts show their sender's online icon.
			item.ImageIndex=a.From.icon_idx;
			incomingView.Items.Add(item);
		}
	}

	private void SignEvent(object sender, EventArgs e)
	{
		// Re-enabled whatever the outcome, so the user can try again.
		signInMenu.Enabled=true;

		if(last_err==NetError.None)
		{
			HideMsg();

			RebuildMainView();
			RebuildAlerts();

			Busy=false;

			// An anonymous session goes straight into a chat with a built-in Lobby contact;
			// prev_mode Sign makes leaving that chat return to the sign-in screen.
			if(net.IsAnnon)
			{
				curr_chat_with=new LANDELOR("Lobby","Lobby");
				prev_mode=MainMode.Sign;
				Mode=MainMode.Chat;
			}
			else
			{
				Mode=MainMode.Menu;

				// Fetches a newer ad image in the background; FunComplete swaps it in.
				imgmgr.StartFetch("fun.gif",new WorkItemComplete(FunComplete));
			}
		}
		else if(last_err==NetError.AuthFailed)
		{
			ShowMsg(authFailedStr.Text);
		}
		else
		{
			ShowMsg(net.LastExMsg);
		}
	}

	private void signInMenu_Click(object sender, EventArgs e)
	{
		// Stays disabled until SignEvent, which blocks repeat sign-ins from the menu, the list and
		// the "1" key.
		signInMenu.Enabled=false;

		net.ResetStats();
		net.WebServiceCalls=0;
		net_counter_timer.Enabled=true;
		total_bytes=0;

		net.ReconnInterval=prefs.ReconnInterval;

		// No saved user id means an anonymous sign-in.
		if(my_db.UserID==null)
		{
			ShowMsg(connectingStr.Text);

			net.AnnonSignIn();
		}
		else
		{
			ShowMsg(signingInStr.Text);

			net.SignIn(my_db.UserID,my_db.Password,null,null);
		}

		// All contacts start offline; SignHappened marks them online as notices arrive.
		foreach(LANDELOR landelor in my_db.Values)
		{
			landelor.online=false;
		}
	}

	private int CurrSel
	{
		get
		{
			// Returns -1 when nothing is selected.
			if(mainView.SelectedIndices.Count<1)
			{
				return -1;
			}

			return mainView.SelectedIndices[0];
		}
	}

	private void startMenu_Click(object sender, EventArgs e)
	{
		mainView_ItemActivate(mainView,null);
	}

	private void mainView_ItemActivate(object sender, EventArgs e)
	{
		if(CurrSel<0)
		{
			return;
		}

		// curr_chat_with is set before Mode changes because the Chat branch of the setter reads
		// its name; prev_mode keeps the list so exiting returns there.
		curr_chat_with=my_db[CurrSel];

		prev_mode=Mode;
		Mode=MainMode.Chat;
		net.StartChat(curr_chat_with.id);
		LoadNewPage(Page.HomeID);
	}

	private void LoadNewPage(string id)
	{
		// Three cases: a cached Page is shown at once; the home page with nothing cached starts
		// empty and is requested; any other id gets a placeholder Page cached and flagged for
		// download before the request, so later patches fill it. A cached section that is not a
		// Page is not shown, and the server is told of the new page in every case.
		Section page=curr_chat_with.cache[id] as Section;
		if(page!=null)
		{
			if(page is Page)
			{
				chatCtl.NewPage(page as Page);
				chatCtl.Flush();
				if(chatCtl.TextInputEnabled)
				{
					chatCtl.JumpToEnd();
				}

				// NewPage's page_changed laid a canvas out by the previous page; lay it out again on this one
				canvasCtl.Hide();
				the_canvas=null;
				CheckTheCanvas();
				CheckForDownloads(page);
			}
		}
		else if(id==Page.HomeID)
		{
			// The home placeholder is not cached here; CreateReplaceSection adopts the current
			// page under HomeID when its content arrives.
			page=new Page(null);
			chatCtl.NewPage(page as Page);
			net.SendActionMsg(curr_chat_with.id,"sectreq:"+id);
			wait_icon.Show();
		}
		else
		{
			page=new Page(id);
			curr_chat_with.cache.Add(id,page);
			page.NeedsDownloading=true;
			chatCtl.NewPage(page as Page);
			net.SendActionMsg(curr_chat_with.id,"sectreq:"+id);
			wait_icon.Show();
		}

		net.SendActionMsg(curr_chat_with.id,"new:"+id);
	}

	private void incomingView_ItemActivate(object sender, EventArgs e)
	{
		if(incomingView.SelectedIndices.Count<1)
		{
			return;
		}

		// Rows are listed in the same order as my_db.Alerts, so the row index selects the alert.
		int time_asc_pos=incomingView.SelectedIndices[0];

		Alert alert=my_db.Alerts[time_asc_pos] as Alert;
		curr_chat_with=alert.From;

		if(curr_chat_with==null)
		{
			throw new ArgumentException("ImageIndex NOT found!");
		}

		prev_mode=Mode;
		Mode=MainMode.Chat;

		// The saved alert HTML is appended to the fresh chat page as if it had just arrived.
		ProcessPatch("","",'a',alert.Msg);

		string startparam=null;

		HtmlNodeCollection meta_nodes=
			chatCtl.CurrPage.SelectNodes("//meta");
		// If several meta tags carry startparam, the last one wins.
		foreach(HtmlNode meta_tag in meta_nodes)
		{
			HtmlAttribute att=meta_tag.Attributes["startparam"];
			if(att!=null)
			{
				startparam=att.Value;
			}
		}

		// A live session starts only if the alert expects a reply and the sender is online, using
		// the start parameters when the alert has them.
		if(chatCtl.CurrPage.CurrResp!=null &&
			chatCtl.CurrPage.CurrResp.type!="none" &&
			curr_chat_with.online)
		{
			if(startparam!=null)
			{
				net.StartChatParams(curr_chat_with.id,startparam);
			}
			else
			{
				net.StartChat(curr_chat_with.id);
			}
		}
	}

	Queue incoming=new Queue();
	private void IncomingMsg(string from, string msg)
	{
		// Queued under a lock on the network thread and drained on the UI thread, so one
		// IncomingMsgEvent may handle several messages.
		lock(incoming)
		{
			incoming.Enqueue(new LandelorMessage(from,msg));
		}

		Invoke(new EventHandler(this.IncomingMsgEvent));
	}

	private void IncomingMsgEvent(object sender, EventArgs e)
	{
		lock(incoming)
		{
			BringToFront();

			while(incoming.Count>0)
			{
				LandelorMessage packet=incoming.Dequeue() as LandelorMessage;

				// Alerts from senders not in the database are dropped.
				if(packet.IsAlert)
				{
					LANDELOR landelor=my_db[packet.from];
					if(landelor!=null)
					{
						// The alert body follows the first comma. A body starting "<meta reset="
						// lists cache ids to drop instead of being stored; for example
						// "alt:x,<meta reset=a,b>" removes a and b from the contact's cache.
						if(packet.msg.Substring(packet.msg.IndexOf(',')+1).StartsWith("<meta reset="))
						{
							ResetCacheItems(landelor,packet.msg);
						}
						else
						{
							CreateAlertFile(landelor,packet.msg,!MuteSound);
							if(this.Mode==MainMode.Menu)
							{
								this.Mode=MainMode.Incoming;
							}
						}
					}
				}
				else
				{
					// Messages for the open chat, or any message in an anonymous session, are
					// parsed into the page; action messages leave the wait icon as it is.
					if(this.Mode==MainMode.Chat &&
						(packet.from==curr_chat_with.id || net.IsAnnon))
					{
						AnalyzeMessage(packet.msg);

						if(packet.IsAction)
						{
							continue;
						}

						wait_icon.Hide();
					}
					else if(packet.IsChat)
					{
						LANDELOR landelor=my_db[packet.from];
						if(landelor!=null)
						{
							CreateAlertFile(landelor,packet.msg,!MuteSound);
							if(this.Mode==MainMode.Menu)
							{
								this.Mode=MainMode.Incoming;
							}
						}
					}
					else if(packet.IsCommand && my_db[packet.from]!=null)
					{
						ProcessSysCmd(packet.msg.Substring(4));
					}
				}
			}
		}
	}

	private void ResetCacheItems(LANDELOR landelor, string msg)
	{
		int begin_idx=msg.IndexOf('=')+1;
		// Without a closing '>' the id list runs to the end of the message.
		int finish_idx=msg.IndexOf('>');
		if(finish_idx<0)
		{
			finish_idx=msg.Length;
		}

		string remove_list=msg.Substring(begin_idx,finish_idx-begin_idx);
		string []items=remove_list.Split(',');
		if(items!=null)
		{
			foreach(string i in items)
			{
				landelor.cache.Remove(i);
			}
		}
	}

	private void CreateAlertFile(LANDELOR landelor, string msg, bool play_sound)
	{
		// Text up to the first comma is a header and is dropped, and messages with no comma are
		// ignored. Example: "alt:,<p>hi" stores "<p>hi".
		int first_comma=msg.IndexOf(',');
		if(first_comma<0)
		{
			return;
		}

		Alert alert=my_db.Alerts.CreateNew();
		alert.From=landelor;

		alert.Msg=msg.Substring(first_comma+1);

		// The alert is saved before being added, and the new row is appended to incomingView to
		// match the new Alerts entry.
		alert.Save();

		my_db.Alerts.Add(alert);

		ListViewItem item=new ListViewItem(alert.Title);
		item.ImageIndex=landelor.icon_idx;

		if(landelor.incoming_sound!=null)
		{
			if(play_sound)
			{
				landelor.incoming_sound.Play();
			}
		}

		incomingView.Items.Add(item);
	}

	HtmlNodeCollection real_options;
	private LANDELOR curr_chat_with;
	private void chatCtl_PageChanged()
	{
		// A page with a response brings back its input mode and its last rich list selection; a
		// selection now out of range falls back to none.
		if(chatCtl.CurrPage.CurrResp!=null)
		{
			SetRespType(chatCtl.CurrPage.CurrResp);

			if(chatCtl.CurrPage.LastListSelection>=0)
			{
				try
				{
					richList.Selection=chatCtl.CurrPage.LastListSelection;
				}
				catch(ArgumentOutOfRangeException)
				{
					richList.Selection=-1;
				}
			}
		}
		else
		{
			// A page without a response clears the key options and the rich list, and the left key
			// becomes Back or Exit.
			key_options=null;

			chatCtl.RestoreHeight();

			richList.Visible=false;
			richList.Enabled=false;

			sendMenu.Text=
				chatCtl.CanGoBack?backStr.Text:exitStr.Text;
		}

		CheckTheCanvas();
	}

	private static Hashtable k_ResponseTypes;
	private void SetRespType(RespType resp)
	{
		// Map from response type name to a switch index, built on first use and shared by all
		// instances.
		if(k_ResponseTypes==null)
		{
			k_ResponseTypes=new Hashtable(22,0.5f);
			k_ResponseTypes.Add("text",0);
			k_ResponseTypes.Add("pass",1);
			k_ResponseTypes.Add("num",2);
			k_ResponseTypes.Add("textselect",3);
			k_ResponseTypes.Add("richtext",4);
			k_ResponseTypes.Add("real",5);
			k_ResponseTypes.Add("choice",6);
			k_ResponseTypes.Add("yesno",7);
			k_ResponseTypes.Add("anchors",8);
			k_ResponseTypes.Add("richlist",9);
			k_ResponseTypes.Add("none",10);
		}

		// Any type other than richlist gives the browser back its full height.
		if(resp.type!="richlist")
		{
			chatCtl.RestoreHeight();

			richList.Visible=false;
			richList.Enabled=false;
		}

		object type_idx=null;
		if(resp.type!=null)
		{
			type_idx=k_ResponseTypes[resp.type];
		}

		// Unknown or missing types map to -1 and reach default, so only the left key label
		// changes.
		switch(type_idx==null?-1:(int)type_idx)
		{
		case 0:
		case 1:
		case 2:
		case 3:
			// textselect needs a list id; without one nothing is enabled. With one, the select
			// list loads the cached section, or an empty section is cached so later patches can
			// fill it.
			if(resp.type=="textselect")
			{
				if(resp.list_id==null)
				{
					break;
				}

				chatCtl.EnableTextInput(BrowserTextPos.FixedSelect,
					resp.secure);

				selectList.Enabled=true;
				selectList.ClearList();
				{
					Section s=curr_chat_with.cache[resp.list_id]
						as Section;
					if(s!=null)
					{
						selectList.ListImport(s);
					}
					else
					{
						curr_chat_with.cache.Add(resp.list_id,
							new Section(resp.list_id));
					}
				}
			}
			else
			{
				chatCtl.EnableTextInput(BrowserTextPos.Default,
					resp.secure);
			}
			textBox.Text=resp.def;
			textBox.SelectionStart=textBox.Text.Length;
			textBox.SelectionLength=0;
			// With a minimum of 0 the list is shown straight away instead of waiting for typed
			// characters.
			if(resp.type=="textselect" && resp.min_val==0)
			{
				textBox_TextChanged(textBox,null);
			}

			key_options=null;
			break;
		case 4:
			chatCtl.EnableTextInput(BrowserTextPos.Bottom,
				resp.secure);

			key_options=null;
			break;
		case 5:
			chatCtl.EnableTextInput(BrowserTextPos.Bottom,
				resp.secure);

			// Setting key_options to real_options marks free rich-text chat for DoSend and
			// ProcessPatch.
			key_options=real_options;

			chatCtl.JumpToEnd();

			Busy=false;

			break;
		case 6:
			key_options=resp.options;
			break;
		case 7:
			key_options=resp.options;

			// yesno swaps the menu for Yes/No, and its left-key label is not reset at the end of
			// this method.
			this.Menu=yesNoMenu;
			break;
		case 8:
			// anchors makes plain link clicks be sent to the contact (see nav_prv).
			resp.send_link_clicks=true;
			key_options=resp.options;
			break;
		case 9:
			{
				// richlist: def names the list section. A cached one is shown and its menu section
				// used or requested; a missing one is requested and an empty placeholder shown
				// meanwhile. An empty def does nothing.
				string def=resp.def;
				if(def.Length==0)
				{
					break;
				}

				Section s=curr_chat_with.cache[def] as Section;
				if(s!=null)
				{
					richList.Items=s;
					ResizeCtls();

					if(richList.MenuID!=null)
					{
						Section ms=curr_chat_with.cache[richList.MenuID]
							as Section;
						if(ms==null)
						{
							net.SendActionMsg(curr_chat_with.id,
								"sectreq:"+richList.MenuID);
						}
						else
						{
							InitCtxtMenu(ms);
						}
					}
					else
					{
						InitCtxtMenu(null);
					}
				}
				else
				{
					net.SendActionMsg(curr_chat_with.id,"sectreq:"+def);
					wait_icon.Show();
					richList.Items=new Section(def);
					ResizeCtls();
				}

				richList.BringToFront();
				richList.Enabled=true;
				richList.Visible=true;
				richList.Focus();
			}
			break;
		case 10:
			key_options=null;
			break;
		default:
			break;
		}

		if(resp.type!="yesno")
		{
			sendMenu.Text=
				chatCtl.CanGoBack?backStr.Text:exitStr.Text;
		}
	}

	private void ResizeCtls()
	{
		// Flush first so LayoutHeight reflects the current content; the browser shrinks to that
		// height and the rich list fills the rest.
		chatCtl.Flush();

		chatCtl.Height=chatCtl.LayoutHeight;

		richList.Top=chatCtl.LayoutHeight;
		richList.Height=this.ClientSize.Height-richList.Top;
	}

	private void AnalyzeMessage(string msg)
	{
		// Every message starts with a four-character header. Short or malformed fields make
		// Substring throw ArgumentOutOfRangeException, which is caught so the rest of that message
		// is ignored.
		try
		{
			string header=msg.Substring(0,4);

			switch(header)
			{
			// Format "pat:SECT,CONTAINER,MODE,HTML". Example: "pat:s1,page,a,<b>x</b>" gives
			// sect_id s1, container page, mode 'a' and html "<b>x</b>"; commas inside the HTML
			// stay in it.
			case "pat:":
				{
					int last_comma=msg.IndexOf(',');

					string sect_id=msg.Substring(4,last_comma-4);

					int pos=last_comma+1;

					last_comma=msg.IndexOf(',',pos);

					string container_id=msg.Substring(pos,last_comma-pos);

					pos=last_comma+1;

					last_comma=msg.IndexOf(',',pos);

					char mode=msg[pos];

					pos=last_comma+1;

					ProcessPatch(sect_id,container_id,mode,msg.Substring(pos));
				}
				break;
			// Text after the first comma is appended to the current page.
			case "msg:":
				{
					int comma=msg.IndexOf(',');
					comma++;
					ProcessPatch("","",'a',msg.Substring(comma));
				}
				break;
			case "act:":
				{
					// One letter follows "act:": a credits, b back without telling the server, c
					// clear page, n new page with an optional id, s play a sound, x run section
					// methods, w show or hide the wait icon.
					switch(msg[4])
					{
					case 'a':
						AskCredits(msg.Substring(5));
						break;
					case 'b':
						GoBack(false);
						break;
					case 'c':
						chatCtl.ClearPage();
						break;
					case 'n':
						if(msg.Length>5)
						{
							LoadNewPage(msg.Substring(5));
						}
						else
						{
							chatCtl.NewPage();
						}
						break;
					case 's':
						{
                            // Skipped when muted or when this contact's sounds are blocked. An
                            // already cached sound completes at once and is played here; otherwise
                            // PlaySoundComplete runs when the fetch ends.
                            if(!MuteSound && !curr_chat_with.deny_sounds)
							{
								string id=msg.Substring(5);
								WorkItem snd=soundmgr.QueueFetch(
									id,true,new WorkItemComplete(
									PlaySoundComplete));
								if(snd.completed)
								{
									PlaySoundComplete(snd);
								}
								soundmgr.StartQueued();
								snd.data=null;
							}
						}
						break;
					case 'x':
						ExecuteMethods(msg.Substring(5));
						break;
					case 'w':
						if(msg.Substring(5)=="show")
						{
							wait_icon.Show();
						}
						else if(msg.Substring(5)=="hide")
						{
							wait_icon.Hide();
						}
						break;
					default:
						break;
					}
				}
				break;
			case "cmd:":
				ProcessSysCmd(msg.Substring(4));
				break;
			default:
				break;
			}
		}
		catch(ArgumentOutOfRangeException)
		{}
	}

	private void AskCredits(string param)
	{
		// Parameter format "BALANCE:COST,TEXT". Example: "50:20,Buy level" gives balance 50, cost
		// 20 and text "Buy level".
		int comma=param.IndexOf(',');

		string cost_text=param.Substring(comma+1);

		string cost_pair=param.Substring(0,comma);

		int balance=int.Parse(cost_pair.Substring(0,cost_pair.IndexOf(':')));
		int cost=int.Parse(cost_pair.Substring(cost_pair.IndexOf(':')+1));

		// Too few credits: switch to the contact with id "add" and start it with a buy request
		// naming the cost and the original contact.
		if(cost>balance)
		{
			string other_id=curr_chat_with.id;
			curr_chat_with=my_db["add"];
			this.Mode=MainMode.Chat;

			net.StartChatParams(curr_chat_with.id,
				"buy:"+cost.ToString()+","+other_id);

			wait_icon.Show();
		}
		else
		{
			// Otherwise the user confirms in a dialog with the contact's cached icon, and the
			// answer goes back as approved:COST or declined.
			string icon_path=
				imgmgr.GetCacheObjPath(curr_chat_with.id+"^icon.gif");

			ConfirmCreditsForm confirm=
				new ConfirmCreditsForm(curr_chat_with.id,cost,icon_path,
					cost_text);

			DialogResult dr=confirm.ShowDialog();
			confirm.Dispose();

			if(dr==DialogResult.Yes)
			{
				net.SendActionMsg(curr_chat_with.id,
					"approved:"+cost.ToString());
			}
			else
			{
				net.SendActionMsg(curr_chat_with.id,"declined");
			}
		}
	}

	private void ExecuteMethods(string expr)
	{
		// The expression holds calls of the form SECT.func(param) separated by ';'. Example:
		// "list1.expire(30); c1.setview(x)" runs expire on list1 with "30" and setview on c1 with
		// "x". Sections not in the cache are skipped and parse errors skip just that call.
		string []methods=expr.Split(';');

		foreach(string call_expr in methods)
		{
			string t_expr=call_expr.Trim();
			if(t_expr.Length==0)
			{
				continue;
			}

			try
			{
				int first_dot=t_expr.IndexOf('.');

				string sect_id=t_expr.Substring(0,first_dot);
				Section s=curr_chat_with.cache[sect_id] as Section;
				if(s==null)
				{
					continue;
				}

				first_dot++;

				int left_par=t_expr.IndexOf('(',first_dot);
				string func=t_expr.Substring(first_dot,left_par-first_dot);

				left_par++;

				int right_par=t_expr.IndexOf(')',left_par);
				string param=t_expr.Substring(left_par,right_par-left_par);

				switch(func)
				{
				case "focus":
					if(richList.Items.ID==sect_id)
					{
						richList.Focus();
					}
					break;
				case "setview":
					if(s is Canvas)
					{
						(s as Canvas).ParseViewAttr(param);

						if(s==the_canvas)
						{
							canvasCtl.Invalidate();
						}
					}
					break;
				case "expire":
					{
						// The contact is stored on the entry because ExpireSectEvent compares it
						// with whichever contact is open when it fires.
						ExpireEntry e=expire_queue.Add(s,
							int.Parse(param),new ExpireAction(ExpireSectEvent));
						e.data=curr_chat_with;
					}
					break;
				default:
					continue;
				}
			}
			catch(FormatException)
			{}
			catch(ArgumentOutOfRangeException)
			{}
			catch(NullReferenceException)
			{}
		}
	}

	private void ExpireSectEvent(ExpireEntry e)
	{
		// Expiry callbacks may come from another thread; this re-posts itself to the UI thread and
		// returns.
		if(InvokeRequired)
		{
			BeginInvoke(new ExpireAction(ExpireSectEvent),new object[]{e});
			return;
		}

		LANDELOR landelor=e.data as LANDELOR;
		Hashtable cache=landelor.cache;

		// An expired section is only flagged for download, and is requested again at once only
		// when it belongs to the open contact and is on the current page with onexpire "reload".
		// Any other expired node is removed from that contact's cache by id.
		if(e.node is Section)
		{
			(e.node as Section).NeedsDownloading=true;

			if(landelor!=curr_chat_with || chatCtl.CurrPage.OnExpire==null)
			{
				return;
			}

			if((e.node==chatCtl.CurrPage ||
				chatCtl.CurrPage.ContainsSect(e.node.ID)) &&
				chatCtl.CurrPage.OnExpire=="reload")
			{
				CheckForDownloads(e.node);
			}
		}
		else
		{
			cache.Remove(e.node.ID);
		}
	}

	private Section CreateReplaceSection(string sect_id, string html)
	{
		// Returns the cached section for sect_id, emptied and re-parsed from html, or a new one
		// added to the cache. The home id adopts the current page object, so the placeholder made
		// by LoadNewPage becomes cached under HomeID.
		Section s=curr_chat_with.cache[sect_id] as Section;
		if(s==null)
		{
			if(sect_id==Page.HomeID)
			{
				s=chatCtl.CurrPage;
				s.ID=Page.HomeID;
			}
			else
			{
				s=new Section(sect_id);
			}

			curr_chat_with.cache.Add(sect_id,s);
		}
		else
		{
			s.ChildNodes.Clear();
		}

		s.ParseInner(html,curr_chat_with.cache);

		// Content is now present, so CheckForDownloads will not request it.
		s.NeedsDownloading=false;

		// A canvas rebuilds its drawing from the new children.
		if(s is Canvas)
		{
			(s as Canvas).Rebuild();
		}

		return s;
	}

	/// <summary>
	/// Applies one patch to the current contact's content. Mode 'r' replaces section sect_id; 'a'
	/// and 'p' append or prepend to container_id, or to the current page when it is empty; 's'
	/// swaps container_id for sect_id in the page; other modes do nothing. Afterward it reads meta
	/// and resp tags, starts image fetches and refreshes only the view that shows the change.
	/// </summary>
	private void ProcessPatch(string sect_id, string container_id,
		char mode, string html)
	{
		HtmlNode sect=null;

		int expire_time=0;
		Section expire_list=null;

		if(mode=='r')
		{
			sect=CreateReplaceSection(sect_id,html);

			// A "#popup" container, or a section named "pre" made for a link preview, is shown as
			// a timed message instead of being merged.
			if(container_id=="#popup" || sect.Name=="pre")
			{
				PopupPreview(sect);
				return;
			}
		}
		else if(mode=='a' || mode=='p')
		{
			Section container;
			if(container_id.Length>0)
			{
				container=curr_chat_with.cache[container_id] as Section;
				if(container==null)
				{
					return;
				}

				// The container's own meta expire value applies to list items added to it; a
				// non-numeric value is ignored.
				HtmlNode meta=container.SelectSingleNode("//meta");
				if(meta!=null)
				{
					HtmlAttribute attr=meta.Attributes["expire"];
					if(attr!=null)
					{
						try
						{
							expire_time=int.Parse(attr.Value);
							expire_list=container;
						}
						catch(FormatException)
						{}
					}
				}
			}
			else if(chatCtl.CurrPage==null)
			{
				// No page yet: start one so the content has somewhere to go.
				container=new Page(null);
				chatCtl.NewPage(container as Page);
			}
			else
			{
				container=chatCtl.CurrPage;
			}

			// Named sections are cached and inserted as one node; unnamed content is parsed into a
			// temporary section whose children are added to the container.
			if(sect_id.Length>0)
			{
				sect=CreateReplaceSection(sect_id,html);

				if(mode=='a')
				{
					container.AppendChild(sect);
				}
				else
				{
					container.ChildNodes.Insert(0,sect);
				}
			}
			else
			{
				sect=new Section(null);
				sect.ParseInner(html,curr_chat_with.cache);

				if(mode=='a')
				{
					container.ChildNodes.AddRange(sect.ChildNodes);
				}
				else
				{
					container.ChildNodes.InsertRange(0,sect.ChildNodes);
				}

				HtmlNode resp_node=container.SelectSingleNode("//resp");
				if(resp_node!=null)
				{
					container.Remove(resp_node);
				}
			}

			if(container is Canvas)
			{
				(container as Canvas).Rebuild();
			}
		}
		else if(mode=='s')
		{
			if(chatCtl.CurrPage==null)
			{
				return;
			}

			// Swapping needs a page and the container in the cache. A target section not yet
			// cached is added as a placeholder flagged for download, which CheckForDownloads below
			// requests.
			Section c_sect=curr_chat_with.cache[container_id] as Section;
			if(c_sect==null)
			{
				return;
			}

			Section new_sect=curr_chat_with.cache[sect_id] as Section;
			if(new_sect==null)
			{
				new_sect=new Section(sect_id);
				new_sect.NeedsDownloading=true;

				curr_chat_with.cache.Add(sect_id,new_sect);
			}

			chatCtl.CurrPage.SwitchSections(c_sect,new_sect);

			sect=new_sect;
		}
		else
		{
			return;
		}

		// Meta attributes tune the current page: previews sets the link preview action,
		// imageload=static turns on static image loading, onexpire sets what expiry does, and
		// expire gives list items a lifetime.
		if(html.Length>0)
		{
			HtmlNode meta_tag=sect.SelectSingleNode("//meta");
			if(meta_tag!=null)
			{
				HtmlAttribute attr=meta_tag.Attributes["previews"];
				if(attr!=null)
				{
					chatCtl.CurrPage.PreviewAction=attr.Value;
				}

				attr=meta_tag.Attributes["imageload"];
				if(attr!=null && attr.Value=="static")
				{
					chatCtl.CurrPage.static_imgs=true;
				}

				attr=meta_tag.Attributes["onexpire"];
				if(attr!=null)
				{
					chatCtl.CurrPage.OnExpire=attr.Value;
				}

				attr=meta_tag.Attributes["expire"];
				if(attr!=null)
				{
					try
					{
						expire_time=int.Parse(attr.Value);
						expire_list=sect as Section;
					}
					catch(FormatException)
					{}
				}
			}

			if(expire_time>0)
			{
				// Each li gets its own expiry entry pointing at the section that holds it, so
				// DeleteRichListItem can remove it later.
				HtmlNodeCollection li_nodes=sect.SelectNodes("//li");
				foreach(HtmlNode li in li_nodes)
				{
					ExpireEntry e=expire_queue.Add(li,expire_time,
						new ExpireAction(DeleteRichListItem));
					e.data=expire_list;
				}
			}

			// A resp tag describes the reply the page now expects; it is copied into a RespType,
			// set on the page and applied, then removed from the section.
			HtmlNode resp_tag=sect.SelectSingleNode("//resp");

			if(resp_tag!=null)
			{
				HtmlAttribute attr_t=resp_tag.Attributes["t"];
				HtmlAttribute attr_def=resp_tag.Attributes["def"];
				HtmlAttribute attr_echo=resp_tag.Attributes["echo"];
				HtmlAttribute attr_sec=resp_tag.Attributes["sec"];
				HtmlAttribute attr_scr=resp_tag.Attributes["scr"];
				HtmlAttribute attr_min=resp_tag.Attributes["min"];
				HtmlAttribute attr_list=resp_tag.Attributes["list"];

				if(attr_t!=null)
				{
					RespType resp=new RespType();
					resp.type=attr_t.Value;
					resp.def=attr_def==null?"":attr_def.Value;

					if(attr_t.Value=="choice" ||
						attr_t.Value=="yesno" ||
						attr_t.Value=="anchors")
					{
						resp.options=resp_tag.SelectNodes("//option");
					}
					else
					{
						resp.options=null;
					}

					if(attr_echo!=null)
					{
						// Without the attribute echo keeps the RespType value; with it, only "off"
						// turns echo off.
						resp.echo=attr_echo.Value=="off"?false:true;
					}

					if(attr_sec!=null)
					{
						resp.secure=(attr_sec.Value=="t");
					}

					if(attr_scr!=null)
					{
						resp.scroll_to=attr_scr.Value;
					}
					else if(resp.type=="anchors")
					{
						// anchors with no scr attribute scroll to the top.
						resp.scroll_to="top";
					}

					if(attr_list!=null)
					{
						resp.list_id=attr_list.Value;
					}

					if(attr_min!=null)
					{
						try
						{
							resp.min_val=float.Parse(attr_min.Value);
						}
						catch(FormatException)
						{}
					}

					chatCtl.CurrPage.CurrResp=resp;
					SetRespType(resp);
				}

				sect.Remove(resp_tag);
			}
			else if(key_options==real_options)
			{
				chatCtl.EnsureLineBreak();
			}
		}

		CheckForDownloads(sect);

		HtmlNodeCollection img_tags=sect.SelectNodes("//img");

		// Images are skipped for contacts with deny_images. Each remote src is rewritten to its
		// local cache path before the fetch starts; sources already starting with "file:" are left
		// alone.
		if(img_tags!=null && img_tags.Count>0 && !curr_chat_with.deny_images)
		{
			bool load_mode=chatCtl.CurrPage.static_imgs;

			foreach(HtmlNode img_tag in img_tags)
			{
			 	HtmlAttribute src_attr=img_tag.Attributes["src"];
			 	if(src_attr==null)
			 	{
			 		continue;
			 	}

				string imgsrc=src_attr.Value;
				if(imgsrc.StartsWith("file:"))
				{
					continue;
				}

				string localpath=imgmgr.GetCacheObjPath(imgsrc);

				src_attr.Value="file://"+localpath;

				WorkItem img=imgmgr.QueueFetch(imgsrc,load_mode,
					new WorkItemComplete(ImgFetchComplete));
				img.data=localpath;

				// Only unfinished fetches bring up the progress bar.
				if(!img.completed)
				{
					RenderProgress(img);
					progressBox.Visible=true;
					progressBox.BringToFront();
				}
			}

			imgmgr.StartQueued();
		}

		// From here each test refreshes just one view and returns: the rich list's own section,
		// its menu section, a change inside the list, a list item, the canvas, then the select
		// list.
		if(sect_id.Length>0 && sect_id==richList.Items.ID)
		{
			richList.Items=sect as Section;
			ResizeCtls();

			richList.Focus();

			if(richList.MenuID!=null)
			{
				Section s=curr_chat_with.cache[richList.MenuID]
					as Section;
				if(s==null)
				{
					net.SendActionMsg(curr_chat_with.id,
						"sectreq:"+richList.MenuID);
				}
				else
				{
					InitCtxtMenu(s);
				}
			}
			else
			{
				InitCtxtMenu(null);
			}

			return;
		}

		if(richList.MenuID!=null && sect_id==richList.MenuID)
		{
			InitCtxtMenu(sect as Section);
			return;
		}

		if(container_id.Length>0 && container_id==richList.Items.ID)
		{
			richList.Rebuild();
			return;
		}

		if(richList.TestSect(container_id,sect_id))
		{
			return;
		}

		if(the_canvas!=null &&
			(sect_id==the_canvas.ID || container_id==the_canvas.ID))
		{
			canvasCtl.Invalidate();
			return;
		}

		RespType curr_resp=chatCtl.CurrPage.CurrResp;
		if(curr_resp!=null && curr_resp.list_id!=null && container_id.Length>0 &&
			container_id==curr_resp.list_id)
		{
			selectList.ListImport(sect as Section);
			selectList.ShowList(textBox.Text);
			return;
		}

		// Sections not on the current page, or patches aimed at a container of another page, need
		// no redraw.
		if(!(sect is Page) && sect_id.Length>0 &&
			!chatCtl.CurrPage.ContainsSect(sect_id))
		{
			return;
		}

		if(container_id.Length>0 && mode!='s' &&
			(!chatCtl.CurrPage.ContainsSect(container_id) ||
			(chatCtl.CurrPage.ID!=null &&
			chatCtl.CurrPage.ID!=container_id)))
		{
			return;
		}

		// While images are still downloading the redraw waits; RefreshBrowserEvent does it when
		// the last fetch ends.
		if(imgmgr.ActiveFetches>0)
		{
			return;
		}

		if(richList.Visible)
		{
			ResizeCtls();
		}
		else
		{
			chatCtl.Flush();
		}

		// Scroll to the input when typing is enabled, otherwise to the response's anchor unless it
		// asks for the top.
		if(chatCtl.TextInputEnabled)
		{
			chatCtl.JumpToEnd();
		}
		else if(chatCtl.CurrPage.CurrResp!=null &&
			chatCtl.CurrPage.CurrResp.scroll_to!="top")
		{
			chatCtl.JumpToAnchor(chatCtl.CurrPage.CurrResp.scroll_to);
		}

		CheckTheCanvas();
	}

	private void DeleteRichListItem(ExpireEntry e)
	{
		// Called by the expiry queue. If the item's list is on screen it is removed through
		// richList and the repaint goes through Invoke; otherwise the node is just removed from
		// its section.
		Section containing=e.data as Section;
		if(containing.ID==richList.Items.ID)
		{
			richList.Delete(e.node);

			Invoke(new EventHandler(this.RefreshRichList));
		}
		else
		{
			containing.Remove(e.node);
		}
	}

	private void RefreshRichList(object sender, EventArgs e)
	{
		richList.Invalidate();
	}

	private void CheckForDownloads(HtmlNode node)
	{
		// Walks the tree depth first and requests every section flagged NeedsDownloading; the
		// children of a flagged section are not visited.
		if(node is Section)
		{
			Section sect=node as Section;
			if(sect.NeedsDownloading)
			{
				net.SendActionMsg(curr_chat_with.id,"sectreq:"+sect.ID);
				wait_icon.Show();
				return;
			}
		}

		if(node.HasChildNodes)
		{
			foreach(HtmlNode child in node.ChildNodes)
			{
				CheckForDownloads(child);
			}
		}
	}

	private void CheckTheCanvas()
	{
		Page page=chatCtl.CurrPage;
		if(page==null)
		{
			return;
		}

		Canvas page_canvas=null;
		// Only top-level nodes are checked, and the last Canvas found is the one shown.
		foreach(HtmlNode nd in page.ChildNodes)
		{
			if(nd is Canvas)
			{
				page_canvas=nd as Canvas;
			}
		}

		// Same canvas as before: it is only pushed down when the browser content has grown past
		// its top.
		if(page_canvas==the_canvas)
		{
			if(page_canvas!=null && chatCtl.LayoutHeight>canvasCtl.Top)
			{
				chatCtl.Height=chatCtl.LayoutHeight;

				canvasCtl.Top=chatCtl.Height;
				canvasCtl.Height=this.ClientSize.Height-canvasCtl.Top;
			}
		}
		else
		{
			if(page_canvas!=null)
			{
				// A new canvas is shown only once the browser has laid out more than 6 pixels of
				// content; otherwise a later call shows it.
				if(chatCtl.LayoutHeight>6)
				{
					chatCtl.Height=chatCtl.LayoutHeight;
					canvasCtl.Top=chatCtl.Height;
					canvasCtl.Height=this.ClientSize.Height-canvasCtl.Top;
					canvasCtl.BringToFront();
					canvasCtl.Show((the_canvas=page_canvas));
					return;
				}
			}
			else
			{
				// No canvas on the page: the browser gets its full height back.
				chatCtl.RestoreHeight();
				canvasCtl.Hide();

				the_canvas=null;
			}
		}
	}

	private void ProcessSysCmd(string msg)
	{
		// The command text uses attribute syntax, so wrapping it in a meta tag lets the HTML
		// parser split it. Example: "t=add id=x1 disp=Shop icons=a.gif,b.gif" gives type add, id
		// x1, name Shop and two icon names.
		HtmlDocument doc=new HtmlDocument();
		doc.LoadHtml("<meta "+msg+">");
		HtmlNode meta_node=doc.DocumentNode.SelectSingleNode("//meta");

		HtmlAttribute t_attr=meta_node.Attributes["t"];

		if(t_attr.Value=="add")
		{
			string id=meta_node.Attributes["id"].Value;
			string disp=meta_node.Attributes["disp"].Value;
			string icons=meta_node.Attributes["icons"].Value;
			string sound=null;

			HtmlAttribute sound_attr=meta_node.Attributes["sound"];
			if(sound_attr!=null)
			{
				sound=sound_attr.Value;
			}

			// add appends the contact at the end of the list with the default sound and saves it,
			// then fetches its icons and sound in the background; the fetch callbacks store them
			// and save again. An ArgumentException abandons the rest of the command.
			lock(my_db)
			{
				LANDELOR new_one=new LANDELOR(id,disp);
				new_one.disp_pos=my_db.Count;

				try
				{
					new_one.incoming_sound=new Sound("default.wav");
				}
				catch(Exception)
				{}

				HtmlAttribute is_user_attr=meta_node.Attributes["is"];
				if(is_user_attr!=null)
				{
					new_one.is_user=(is_user_attr.Value=="user");
				}

				try
				{
					my_db.Add(new_one);
					my_db.Save();

					string []icon_paths=icons.Split(',');

					// A single icon name is used only as the online icon; a second one becomes the
					// offline icon.
					if(icon_paths.Length==1)
					{
						iconmgr.StartFetch(icon_paths[0],
							new WorkItemComplete(IconOnlineFetchComplete),new_one);
					}
					else
					{
						iconmgr.StartFetch(icon_paths[0],
							new WorkItemComplete(IconOnlineFetchComplete),new_one);

						iconmgr.StartFetch(icon_paths[1],
							new WorkItemComplete(IconOfflineFetchComplete),new_one);
					}

					if(sound!=null)
					{
						soundmgr.StartFetch(sound,
							new WorkItemComplete(SoundFetchComplete),new_one);
					}
				}
				catch(ArgumentException)
				{}
			}
		}
		else if(t_attr.Value=="signup")
		{
			// signup stores the new credentials on both the network layer and the database and
			// moves to the contact list.
			string user_id=meta_node.Attributes["id"].Value;
			string pass=meta_node.Attributes["pass"].Value;

			net.UserId=user_id;
			net.Password=pass;

			my_db.UserID=user_id;
			my_db.Password=pass;
			my_db.Save();

			Mode=MainMode.Menu;
		}
		else if(t_attr.Value=="exit")
		{
			// exit in an anonymous session signs out and returns to the previous mode; otherwise
			// only the chat is left and the left key becomes Exit.
			if(net.IsAnnon)
			{
				net.SignOut();
				Mode=prev_mode;
			}
			else
			{
				if(curr_chat_with!=null)
				{
					net.ExitChat(curr_chat_with.id);

					sendMenu.Text=exitStr.Text;
				}
			}
		}
	}

	private void chatCtl_Navigating(object sender,
		OpenNETCF.Windows.Forms.WebBrowserNavigatingEventArgs e)
	{
		nav_prv(e.Url);
	}

	/// <summary>
	/// Links carry a prefix: go: local actions, opt: simulated option key, dial: phone call, web:
	/// external browser, act: action to the contact, pat: local section replace, new: page load.
	/// Other links go to the contact only when the response asks for link clicks. opt:, act: and
	/// plain links are ignored while the wait icon shows.
	/// </summary>
	private void nav_prv(string url)
	{
		if(url.StartsWith("go:"))
		{
			if(url=="go:back")
			{
				GoBack();
			}
			else if(url=="go:saveimg" && last_img_file!=null)
			{
				DoImgSave();
			}
			else if(url=="go:savepage")
			{
				DoSavePage();
			}
		}
		else if(url.StartsWith("opt:") && !wait_icon.Showing)
		{
			// "opt:1" feeds '1' to the key handler, as if that key had been pressed.
			char key=url[4];
			chatCtl_KeyPress(chatCtl,new KeyPressEventArgs(key));
		}
		else if(url.StartsWith("dial:"))
		{
			OpenNETCF.Phone.Phone.MakeCall(url.Substring(5));
		}
		else if(url.StartsWith("web:"))
		{
			OpenNETCF.Diagnostics.Process.Start("iexplore.exe",
				url.Substring(4));
		}
		else if(url.StartsWith("act:") && !wait_icon.Showing)
		{
			net.SendActionMsg(curr_chat_with.id,url.Substring(4));
			wait_icon.Show();
		}
		else if(url.StartsWith("pat:"))
		{
			// "pat:S,C" replaces section S with a reference to section C.
			string []parts = url.Substring(4).Split(',');
			if(parts.Length==2)
			{
				string sect_id=parts[0];
				string loc_container=parts[1];

				ProcessPatch(sect_id,"",'r',"<sect ref=\""+loc_container+"\"/>");
			}
		}
		else if(url.StartsWith("new:"))
		{
			LoadNewPage(url.Substring(4));
		}
		else if(chatCtl.CurrPage.CurrResp!=null &&
			chatCtl.CurrPage.CurrResp.send_link_clicks &&
			!wait_icon.Showing)
		{
			net.SendMessage(curr_chat_with.id,url);
			wait_icon.Show();
		}
	}

	CtxtMenu ctxt_menu=null;
	private void InitCtxtMenu(Section menu_sect)
	{
		if(menu_sect!=null)
		{
			CtxtMenu menu=new CtxtMenu(menu_sect);
			menu.Select+=
				new CtxtMenuSelect(this.ctxt_menu_Select);
			richList.CustomContextMenu=menu;
		}
		else
		{
			richList.CustomContextMenu=null;
		}
	}

	private void ctxt_menu_Select(HtmlNode item)
	{
		// ctxt_menu blocks chat keys while it is set; clearing it lets them through again.
		ctxt_menu=null;

		if(item==null)
		{
			return;
		}

		string item_sect_id;
		// With no selected node or no id attribute, item_sect_id stays null and the id-based
		// actions below are skipped.
		try
		{
			item_sect_id=richList.SelectedNode.Attributes["id"].Value;
		}
		catch(NullReferenceException)
		{
			item_sect_id=null;
		}

		// do values: "delete" (or "confirm.delete", which asks first) removes the selected item
		// from the list and cache; "set:X" sets its class to X; "new:ID" loads a page, adding the
		// item id when ID is empty or ends with ':'. Example: "new:detail:" with item 7 loads
		// "detail:7".
		HtmlAttribute do_attr=item.Attributes["do"];
		if(do_attr!=null)
		{
			if(richList.SelectedNode!=null)
			{
				if(do_attr.Value.EndsWith("delete"))
				{
					if(do_attr.Value.StartsWith("confirm."))
					{
						if(MessageBox.Show("Are you sure you want to delete "+
							"this item?","Confirm",
							MessageBoxButtons.YesNo,MessageBoxIcon.Question,
							MessageBoxDefaultButton.Button1)==DialogResult.No)
						{
							return;
						}
					}

					richList.Delete(richList.SelectedNode);
					richList.Invalidate();
					curr_chat_with.cache.Remove(item_sect_id);
				}
				else if(do_attr.Value.StartsWith("set:"))
				{
					HtmlAttribute att=new HtmlAttribute();
					att.Name="class";
					att.Value=do_attr.Value.Substring(4);
					richList.SelectedNode.Attributes[att.Name]=att;
					richList.Invalidate();
				}
			}

			if(do_attr.Value.StartsWith("new:"))
			{
				string id=do_attr.Value.Substring(4);
				if(id.Length==0 || id.EndsWith(":"))
				{
					if(item_sect_id!=null)
					{
						LoadNewPage(id+item_sect_id);
					}
				}
				else
				{
					LoadNewPage(id);
				}
			}
		}

		HtmlAttribute snd_attr=item.Attributes["send"];
		if(snd_attr!=null)
		{
			// A send value ending in ':' gets the selected item id appended.
			if(snd_attr.Value.EndsWith(":"))
			{
				if(item_sect_id!=null)
				{
					net.SendMessage(curr_chat_with.id,snd_attr.Value+
						item_sect_id);
					wait_icon.Show();
				}
			}
			else
			{
				net.SendMessage(curr_chat_with.id,snd_attr.Value);
				wait_icon.Show();
			}
		}
	}

	private void richList_ItemSelect(HtmlNode node, char sub_key)
	{
		// An item with no class is marked "read" on its first selection.
		if(node.Attributes["class"]==null)
		{
			HtmlAttribute att=new HtmlAttribute();
			att.Name="class";
			att.Value="read";
			node.Attributes.Add(att);
		}

		HtmlAttribute id_attr=node.Attributes["id"];
		if(id_attr==null)
		{
			return;
		}

		// Stored on the page so chatCtl_PageChanged can restore the selection when coming back.
		chatCtl.CurrPage.LastListSelection=richList.Selection;

		string onsel;
		HtmlAttribute onsel_attr=node.Attributes["onsel"];
		if(onsel_attr==null)
		{
			onsel=richList.DefOnSel;
		}
		else
		{
			onsel=onsel_attr.Value;
		}

		// The comma form "A,B" picks A for Enter and B for any other sub key; for example
		// "sub,newpage" opens a sublist on Enter.
		if(onsel!=null && onsel.IndexOf(',')>0)
		{
			string []orientation_split=onsel.Split(',');
			onsel=orientation_split[(sub_key=='\n')?0:1];
		}

		// sub, or no action at all, opens a temporary page whose response is a rich list of the
		// item's id; the server is told only when sub was given explicitly.
		if(onsel==null || onsel=="sub")
		{
			Page temp_page=new Page(null);
			temp_page.CurrResp=new RespType();
			temp_page.CurrResp.type="richlist";
			temp_page.CurrResp.def=id_attr.Value;
			temp_page.static_imgs=true;
			chatCtl.NewPage(temp_page);
			if(onsel!=null)
			{
				net.SendActionMsg(curr_chat_with.id,"sel:"+id_attr.Value);
			}
		}
		else if(onsel=="newpage")
		{
			LoadNewPage(id_attr.Value);
		}
		else if(onsel=="check")
		{
			// check toggles chk between "t" and "f" and reports set:ID=VALUE.
			HtmlAttribute chk_attr=node.Attributes["chk"];
			if(chk_attr==null)
			{
				return;
			}

			if(chk_attr.Value.ToLower()=="t")
			{
				chk_attr.Value="f";
			}
			else
			{
				chk_attr.Value="t";
			}

			net.SendActionMsg(curr_chat_with.id,"set:"+
				id_attr.Value+"="+chk_attr.Value);

			richList.Invalidate();
		}
		else if(onsel.StartsWith("send:"))
		{
			net.SendMessage(curr_chat_with.id,onsel.Substring(5));
			wait_icon.Show();
		}
	}

	private void richList_Back()
	{
		chatCtl.GoBack();
	}

	private void DoSavePage()
	{
		string html=chatCtl.CurrPageHtml;
		// A saved page without startparam gets its resp type set to none and its def removed, so
		// opening the alert later does not start a live session; missing meta or resp tags leave
		// the HTML as is.
		try
		{
			HtmlDocument doc=new HtmlDocument();
			doc.LoadHtml(html);

			HtmlNode meta_node=doc.DocumentNode.SelectSingleNode("//meta");
			HtmlAttribute startparam_attr=meta_node.Attributes["startparam"];
			if(startparam_attr==null)
			{
				HtmlNode resp_node=
					doc.DocumentNode.SelectSingleNode("//resp");

				HtmlAttribute t_attr=resp_node.Attributes["t"];
				if(t_attr.Value!="none")
				{
					t_attr.Value="none";

					HtmlAttribute attr=resp_node.Attributes["def"];
					if(attr!=null)
					{
						resp_node.Attributes.Remove(attr);
					}

					html=doc.DocumentNode.PatchTag(resp_node);
				}
			}
		}
		catch(NullReferenceException)
		{}

		// The "alt:," prefix supplies the comma that CreateAlertFile strips, and no sound is
		// played.
		CreateAlertFile(curr_chat_with,"alt:,"+html,false);
		ShowMsg("Page successfully saved to Alert database.",1000);
	}

	private void DoImgSave()
	{
		SaveImgForm sif=new SaveImgForm();

		if(sif.ShowDialog()==DialogResult.OK)
		{
			StringBuilder myDocsBuf=new StringBuilder(255);

			// Copies the last downloaded image into the documents folder as NAME.jpg, replacing
			// any file of that name.
			SHGetSpecialFolderPath(0,myDocsBuf,myDocumentsFolder,false);

			string dest_path=Path.Combine(myDocsBuf.ToString(),sif.filename+".jpg");
			File.Copy(last_img_file,dest_path,true);
		}
		sif.Dispose();
	}

	private void textBox_TextChanged(object sender, EventArgs e)
	{
		if(selectList.Visible)
		{
			RespType resp=chatCtl.CurrPage.CurrResp;
			// Once the text reaches min characters the list is filtered. At exactly min, if no
			// entry starts with the text, more entries are requested: with min 2, typing "Ab"
			// sends selreq:LIST,ab.
			int min_len=(int)resp.min_val;
			if(textBox.Text.Length>=min_len && resp.list_id!=null)
			{
				selectList.ShowList(textBox.Text);
				if(textBox.Text.Length==min_len && 
					!selectList.ContainsLeadText(textBox.Text))
				{
					net.SendActionMsg(curr_chat_with.id,
						"selreq:"+resp.list_id+","+textBox.Text.ToLower());
				}
			}
		}
	}

	private void selectList_ItemActivate(object sender, EventArgs e)
	{
		DoSend();
	}

	private void chatCtl_LinkNavEvent(string url)
	{
		// Link previews: a section not yet cached is requested and cached as a "pre" placeholder,
		// so ProcessPatch pops it up when content arrives; a cached one with content pops up at
		// once.
		if(chatCtl.CurrPage==null ||
			chatCtl.CurrPage.PreviewAction==null)
		{
			return;
		}

		Section pre=curr_chat_with.cache[url] as Section;
		if(pre==null)
		{
			net.SendActionMsg(curr_chat_with.id,"sectreq:"+url);

			pre=new Section(url);
			pre.Name="pre";
			curr_chat_with.cache[url]=pre;
		}
		else
		{
			if(pre.HasChildNodes)
			{
				PopupPreview(pre);
			}
		}
	}

	private void chatCtl_KeyPress(object sender, KeyPressEventArgs e)
	{
		// Keys are ignored with no page, while waiting for a reply, or while a context menu is
		// open.
		if(chatCtl.CurrPage==null || wait_icon.Showing || 
			ctxt_menu!=null)
		{
			return;
		}

		if(e.KeyChar=='\n')
		{
			DoSend();
		}
		else if(e.KeyChar==MyBrowser.DownAscChar &&
			richList.Visible && !richList.Focused)
		{
			richList.Focus();
		}
		else if(key_options!=null)
		{
			ProcessOption(e.KeyChar.ToString(),chatCtl.CurrPage.CurrResp);
		}
	}

	private bool ProcessOption(string key, RespType resp)
	{
		if(resp==null || resp.options==null)
		{
			return false;
		}

		// Finds the option whose key matches: its send value is echoed if asked and then sent, and
		// its go value runs a local action, with http: and map: targets skipped. Returns true on
		// the first match.
		foreach(HtmlNode nd in resp.options)
		{
			if(nd.Attributes["key"].Value==key)
			{
				HtmlAttribute att=nd.Attributes["send"];
				if(att!=null)
				{
					if(resp.echo)
					{
						chatCtl.Hide();
						ProcessPatch("","",'a',"<table bgcolor=#E0E0E0 "+
							"width=100%> <tr><td> &nbsp;"+att.Value+"</table>");
						chatCtl.JumpToEnd();
						chatCtl.Show();
					}

					net.SendMessage(curr_chat_with.id,att.Value);
					wait_icon.Show();
				}

				att=nd.Attributes["go"];
				if(att!=null)
				{
					string go=att.Value;
					if(!go.StartsWith("http:") && !go.StartsWith("map:"))
					{
						if(go.StartsWith("new:"))
						{
							LoadNewPage(go.Substring(4));
						}
						else if(go.StartsWith("pat:"))
						{
							string []parts = go.Substring(4).Split(',');
							if(parts.Length==2)
							{
								string sect_id=parts[0];
								string loc_container=parts[1];

								ProcessPatch(sect_id,"",'r',
									"<sect ref=\""+loc_container+"\"/>");
							}
						}
						else if(go.StartsWith("dial:"))
						{
							OpenNETCF.Phone.Phone.MakeCall(go.Substring(5));
						}
						else if(go=="back")
						{
							GoBack();
						}
						else if(go=="saveimg" && last_img_file!=null)
						{
							DoImgSave();
						}
						else if(go=="savepage")
						{
							DoSavePage();
						}
					}
				}

				return true;
			}
		}

		return false;
	}

	private void GoBack(bool send_back)
	{
		// Only when the browser really went back: scroll, tell the server unless the server asked
		// for it (act:b passes false), and request sections that need downloading.
		if(chatCtl.GoBack())
		{
			if(chatCtl.TextInputEnabled)
			{
				chatCtl.JumpToEnd();
			}
			else
			{
				RespType resp=chatCtl.CurrPage.CurrResp;
				if(resp!=null && resp.scroll_to!="top")
				{
					chatCtl.JumpToAnchor(resp.scroll_to);
				}
			}

			if(send_back)
			{
				net.SendActionMsg(curr_chat_with.id,"back");
			}

			CheckForDownloads(chatCtl.CurrPage);
		}
	}

	private void GoBack()
	{
		GoBack(true);
	}

	private void RenderProgress(WorkItem item)
	{
		// Draws a label and a bar into progressBox's bitmap; a negative totalwork means the size
		// is not yet known and shows "Connecting...". Example: 30 of 120 units on a 100-pixel bar
		// fills 25 pixels.
		using(Graphics gra=Graphics.FromImage(progressBox.Image))
		{
			gra.Clear(Color.Black);
			Font f=new Font(FontFamily.GenericSansSerif,9,FontStyle.Regular);

			gra.DrawString("Image: ",f,Brushes.White,1,6);

			int img_offset=(int)gra.MeasureString("Image: ",f).Width;
			Rectangle border=new Rectangle(img_offset+3,2,0,
				progressBox.Height-4);
			border.Width=progressBox.Width-border.Left-5;
			
			gra.FillRectangle(Brushes.LightGray,border);
			
			if(item.totalwork<0)
			{
				gra.DrawString("Connecting...",f,
					Brushes.Red,border.Left+2,6);
			}
			else
			{
				border.Width=(item.workdone*border.Width)/item.totalwork;
				gra.FillRectangle(Brushes.Red,border);
			}
			f.Dispose();
		}

		// The repaint goes through Invoke so this can be called from fetch callbacks as well as
		// from the UI thread.
		Invoke(new EventHandler(this.UpdateProgressEvent));
	}

	private void UpdateProgressEvent(object sender, EventArgs e)
	{
		progressBox.Invalidate();
	}

	private void PopupPreview(HtmlNode sect)
	{
		ShowMsg(sect.OuterHtml,2000);
	}

	private void PlaySoundComplete(WorkItem item)
	{
		if(item.completed && item.bytes!=null)
		{
			new Sound(item.obj_id,item.bytes).Play();
		}
	}

	private void FunComplete(WorkItem item)
	{
		if(item.completed && item.bytes!=null)
		{
			using(MemoryStream ms=new MemoryStream(item.bytes))
			{
				// The bitmap is built here and handed to the UI thread as the sender argument.
				Invoke(new EventHandler(this.FunCompleteEvent),
					new object[]{new Bitmap(ms),EventArgs.Empty});
			}
		}
	}

	private void FunCompleteEvent(object sender, EventArgs e)
	{
		adBox.Image=sender as Bitmap;
	}

	string last_img_file=null;
	private void ImgFetchComplete(WorkItem item)
	{
		string img_file=item.data as string;

		// Partial progress only redraws the bar. last_img_file keeps the latest successful image
		// for saving. When the last fetch ends the browser is refreshed if that fetch failed or
		// the progress bar is showing.
		if(!item.completed)
		{
			RenderProgress(item);
			return;
		}

		if(item.bytes==null)
		{
			last_img_file=null;
		}
		else
		{
			last_img_file=img_file;
		}

		if(imgmgr.ActiveFetches==0)
		{
			if(last_img_file==null)
			{
				Invoke(new EventHandler(this.RefreshBrowserEvent));
			}
			else if(progressBox.Visible)
			{
				Invoke(new EventHandler(this.RefreshBrowserEvent));
			}
		}
	}

	private void RefreshBrowserEvent(object sender, EventArgs e)
	{
		progressBox.Visible=false;
		progressBox.SendToBack();

		richList.Invalidate();

		if(richList.Visible)
		{
			ResizeCtls();
		}
		else
		{
			chatCtl.Flush();
		}

		if(chatCtl.TextInputEnabled)
		{
			chatCtl.JumpToEnd();
		}
		else
		{
			RespType resp=chatCtl.CurrPage.CurrResp;
			if(resp!=null && resp.scroll_to!="top")
			{
				chatCtl.JumpToAnchor(resp.scroll_to);
			}
		}

		CheckTheCanvas();
	}

	private void IconOnlineFetchComplete(WorkItem item)
	{
		LANDELOR landelor=item.data as LANDELOR;

		// The online state is read from the network when the icon arrives, and the database is
		// saved with the icon name.
		landelor.online=net.IsLandelorOnline(landelor.id);

		IconFetchCommon(item,ref landelor.icon_idx);

		landelor.icon_name=item.obj_id;

		my_db.Save();
	}

	private void IconOfflineFetchComplete(WorkItem item)
	{
		LANDELOR landelor=item.data as LANDELOR;
		IconFetchCommon(item,ref landelor.icon_idx_offline);
		landelor.icon_name_offline=item.obj_id;

		my_db.Save();
	}

	private void IconFetchCommon(WorkItem item, ref int icon_idx)
	{
		if(item.completed && item.bytes!=null)
		{
			Bitmap icon=LANDELOR.SaveIcon(item.obj_id,item.bytes);

			// The index is taken and the image added under one lock, so the index matches the
			// image even alongside RebuildMainView.
			lock(largeIconList)
			{
				icon_idx=largeIconList.Images.Count;
				largeIconList.Images.Add(icon);
			}

			// The contact list is rebuilt on the UI thread to show the new icon.
			Invoke(new EventHandler(this.IconCompleteEvent));
		}
	}

	private void SoundFetchComplete(WorkItem item)
	{
		if(item.completed && item.bytes!=null)
		{
			LANDELOR landelor=item.data as LANDELOR;

			landelor.incoming_sound=new Sound(item.obj_id,item.bytes);
			landelor.incoming_sound.Save();

			my_db.Save();
		}
	}

	private void IconCompleteEvent(object sender, EventArgs e)
	{
		RebuildMainView();
	}

	private void richTextBox_NextInfoChanged(bool bold, bool italics,
		bool underline, int size, int color_argb)
	{}

	private void exitChatMenu_Click(object sender, EventArgs e)
	{
		// Pending image downloads are cancelled before the chat is left.
		imgmgr.CancelAll();

		net.ExitChat(curr_chat_with.id);
		UpdateStatus();
		Mode=prev_mode;
	}

	private void signOutMenu_Click(object sender, EventArgs e)
	{
		net.SignOut();
		Mode=MainMode.Sign;
		net_counter_timer.Enabled=false;
	}

	private void mainViewMenu_Click(object sender, System.EventArgs e)
	{
		Mode=MainMode.Menu;
	}

	private void incomingMenu_Click(object sender, System.EventArgs e)
	{
		Mode=MainMode.Incoming;
	}

	private void DoSend()
	{
		try
		{
			// TestTextFormat may throw FormatException; its message is shown briefly and nothing
			// is sent.
			chatCtl.TestTextFormat();

			// Free rich-text chat keeps input open after sending; other responses turn input off
			// until the next response sets it up.
			if(key_options!=real_options)
			{
				chatCtl.DisableTextInput();
			}

			string msg;
			bool secure=false;

			if(chatCtl.CurrPage!=null && chatCtl.CurrPage.CurrResp!=null)
			{
				RespType resp=chatCtl.CurrPage.CurrResp;

				// The text comes from the highlighted select list entry for textselect, the rich
				// text HTML for real or richtext, and the plain text box otherwise.
				if(resp.type=="textselect")
				{
					msg=selectList.Items[selectList.CurrSel].Text;
				}
				else if(key_options==real_options || resp.type=="richtext")
				{
					msg=richTextBox.Html;
				}
				else
				{
					msg=textBox.Text;
				}

				secure=resp.secure;

				if(resp.echo)
				{
					chatCtl.Hide();
					ProcessPatch("","",'a',"<table bgcolor=#E0E0E0 width=100%> "+
						"<tr><td> &nbsp;"+msg+"</table>");
					chatCtl.JumpToEnd();
					chatCtl.Show();
				}
			}
			else
			{
				msg=textBox.Text;
			}

			// In free rich-text chat the HTML is sent with a trailing real response tag and the
			// wait icon is not shown.
			if(key_options==real_options)
			{
				net.SendMessage(curr_chat_with.id,richTextBox.Html+
					"<resp t=\"real\"/>");
			}
			else
			{
				if(secure)
				{
					net.SecureSendMessage(curr_chat_with.id,msg);
				}
				else
				{
					net.SendMessage(curr_chat_with.id,msg);
				}

				wait_icon.Show();
			}

			textBox.Text="";
			richTextBox.Clear();
		}
		catch(FormatException fe)
		{
			ShowMsg(fe.Message,1000);
		}
	}

	private void sendMenu_Click(object sender, System.EventArgs e)
	{
		// The left key's caption decides its action: Exit, Back or Send.
		if(sendMenu.Text==exitStr.Text)
		{
			exitChatMenu_Click(exitChatMenu,null);
		}
		else if(sendMenu.Text==backStr.Text)
		{
			GoBack();
		}
		else if(textBox.Enabled)
		{
			DoSend();
		}
	}

	private void MainForm_KeyPress(object sender, KeyPressEventArgs e)
	{
		// Number shortcuts: on the sign-in screen 1 signs in and 2 opens preferences; in the list
		// or alerts 1 toggles Busy and 2 toggles mute; in the list 0 clears the selected contact's
		// cache.
		if(this.Mode==MainMode.Sign)
		{
			if(signInMenu.Enabled)
			{
				if(e.KeyChar=='1')
				{
					signInMenu_Click(signInMenu,null);
				}
				else if(e.KeyChar=='2')
				{
					DoPrefs();
				}
			}
		}

		if(this.Mode==MainMode.Incoming || this.Mode==MainMode.Menu)
		{
			if(e.KeyChar=='1')
			{
				this.Busy=!this.Busy;
			}
			else if(e.KeyChar=='2')
			{
				this.MuteSound=!this.MuteSound;
			}
		}

		if(this.Mode==MainMode.Menu && e.KeyChar=='0')
		{
			int pos=CurrSel;

			if(pos>=0)
			{
				LANDELOR landelor=my_db[pos];
				landelor.cache.Clear();
				ShowMsg("LANDELOR's cache has been cleared.",1500);
			}
		}
	}

	private void removeMenu_Click(object sender, System.EventArgs e)
	{
		if(CurrSel<0)
		{
			return;
		}

		LANDELOR landelor=my_db[CurrSel];
		// The contact with id "add" cannot be removed; purchases and removal requests go through
		// it.
		if(landelor.id=="add")
		{
			MessageBox.Show("That LANDELOR is protected.","Sorry",
				MessageBoxButtons.OK,MessageBoxIcon.Asterisk,
				MessageBoxDefaultButton.Button1);
			return;
		}

		if(MessageBox.Show(removeStr.Text+landelor.disp+"?",confirmStr.Text,
			MessageBoxButtons.OKCancel,MessageBoxIcon.Question,
			MessageBoxDefaultButton.Button1)==DialogResult.OK)
		{
			// The server is told through the "add" contact before the local record is removed and
			// saved.
			net.SendActionMsg("add","remove:"+landelor.id);
			my_db.Remove(landelor);
			my_db.Save();

			RebuildMainView();
		}
	}

	private void settingsMenu_Click(object sender, System.EventArgs e)
	{
		int pos=CurrSel;
		if(pos<0)
		{
			return;
		}

		LANDELOR landelor=my_db[pos];
		LandelorSettingsForm ss=new LandelorSettingsForm(landelor);
		// The dialog has already changed the contact object, so only the saved database and the
		// row's name need updating.
		if(ss.ShowDialog()==DialogResult.OK)
		{
			my_db.Save();

			mainView.Items[pos].Text=landelor.disp;
		}
		ss.Dispose();
	}

	private void delMsgMenu_Click(object sender, System.EventArgs e)
	{
		if(incomingView.SelectedIndices.Count<1)
		{
			return;
		}

		int time_asc_pos=incomingView.SelectedIndices[0];

		// The row and the alert are removed at the same index, keeping the two in step.
		incomingView.Items.RemoveAt(time_asc_pos);
		my_db.Alerts.DeleteAt(time_asc_pos);
	}

	private void moveUpMenu_Click(object sender, EventArgs e)
	{
		DoMove(-1);
	}

	private void moveDownMenu_Click(object sender, EventArgs e)
	{
		DoMove(1);
	}

	private void DoMove(int direction)
	{
		if(mainView.SelectedIndices.Count<1)
		{
			return;
		}

		int pos1=mainView.SelectedIndices[0];
		int pos2=pos1+direction;

		// Moving past either end of the list does nothing.
		if(pos2<0 || pos2>=mainView.Items.Count)
		{
			return;
		}

		LANDELOR landelor1=my_db[pos1];
		LANDELOR landelor2=my_db[pos2];

		// Swap the two display positions and rebuild; moving row 2 up swaps positions 2 and 1.
		landelor1.disp_pos=pos2;
		landelor2.disp_pos=pos1;

		my_db.Save();

		RebuildMainView();
	}

	private void yesMenu_Click(object sender, EventArgs e)
	{
		// Runs the option keyed "yes", then restores the chat menu that yesno replaced.
		ProcessOption("yes",chatCtl.CurrPage.CurrResp);

		key_options=null;
		this.Menu=chatMenu;
		sendMenu.Text=chatCtl.CanGoBack?backStr.Text:exitStr.Text;
	}

	private void noMenu_Click(object sender, EventArgs e)
	{
		ProcessOption("no",chatCtl.CurrPage.CurrResp);

		key_options=null;
		this.Menu=chatMenu;
		sendMenu.Text=chatCtl.CanGoBack?backStr.Text:exitStr.Text;
	}

	private void fwdMenu_Click(object sender, EventArgs e)
	{
		SelUserForm sf;
		HtmlNode title_node=
			chatCtl.CurrPage.SelectSingleNode("//title");

		// The page title, if any, is offered as the message title.
		if(title_node!=null)
		{
			sf=new SelUserForm(my_db,largeIconList,title_node.InnerHtml);
		}
		else
		{
			sf=new SelUserForm(my_db,largeIconList);
		}

		DialogResult dr=sf.ShowDialog();
		sf.Dispose();
		if(dr==DialogResult.OK)
		{
			// Offline recipients get a warning, since their alerts wait until they sign in.
			if(!sf.selection.online)
			{
				if(MessageBox.Show("This user is not signed in. "+
					"Any alerts sent will appear when they next sign in. "+
					"Do you still wish to continue?","Confirm",
					MessageBoxButtons.YesNo,MessageBoxIcon.Question,
					MessageBoxDefaultButton.Button1)==DialogResult.No)
				{
					return;
				}
			}

			// The forwarded alert is the chosen title followed by the page HTML filtered for
			// forwarding.
			StringBuilder sb=new StringBuilder(120);

			sb.Append("<title>");
			sb.Append(sf.msg_title);
			sb.Append("</title>");

			chatCtl.CurrPage.SaveTo(sb,HtmlFilter.Forward);
			net.SendAlertMsg(sf.selection.id,sb.ToString(),true);
		}
	}

	private void deleteAllMenu_Click(object sender, EventArgs e)
	{
		if(MessageBox.Show("Are you sure you want to Delete ALL alerts?",
			"Confirm",MessageBoxButtons.YesNo,MessageBoxIcon.Question,
			MessageBoxDefaultButton.Button1)==DialogResult.Yes)
		{
			incomingView.Items.Clear();

			// Each alert deletes its stored data before the list is emptied.
			foreach(Alert a in my_db.Alerts)
			{
				a.Delete();
			}

			my_db.Alerts.Clear();
		}
	}

	private void reconQuitMenu_Click(object sender, EventArgs e)
	{
		net.SignOut();

		reconPanel.Visible=false;
		reconPanel.Enabled=false;

		Mode=MainMode.Sign;

		net_counter_timer.Enabled=false;
	}

	private void saveMenu_Click(object sender, EventArgs e)
	{
		DoSavePage();
	}

	private void fontMenu_Click(object sender, EventArgs e)
	{
		// The dialog opens with the rich text box's current style and writes it back only on OK.
		FontSelectForm fsf=new FontSelectForm(richTextBox.Bold,richTextBox.Italic,
			richTextBox.Underline,richTextBox.FontSize,richTextBox.FontColor);

		if(fsf.ShowDialog()==DialogResult.OK)
		{
			richTextBox.Bold=fsf.bold;
			richTextBox.Italic=fsf.italic;
			richTextBox.Underline=fsf.underline;
			richTextBox.FontSize=fsf.size;
			richTextBox.FontColor=fsf.color;
		}
		fsf.Dispose();
	}

	private void attachPictMenu_Click(object sender, EventArgs e)
	{
		// Pictures can be sent only in free rich-text chat. The browser is disabled while the
		// dialog and upload run, and a null upload path means failure; on success an img tag with
		// the remote path is sent and a grey echo row is added.
		if(key_options!=real_options)
		{
			return;
		}

		chatCtl.Enabled=false;

		SelectImgForm sif=new SelectImgForm();

		if(sif.ShowDialog()==DialogResult.OK)
		{
			string remote_path=net.UploadFile(sif.SelectedPath);
			if(remote_path==null)
			{
				ShowMsg("Error uploading Image!",2000);
			}
			else
			{
				net.SendMessage(curr_chat_with.id,
					"<img src=\""+remote_path+"\"> ");

				chatCtl.Hide();
				ProcessPatch("","",'a',"<table bgcolor=#E0E0E0 width=100%> "+
					"<tr><td> &nbsp;&lt;Image: "+remote_path+"&gt;</table>");
				chatCtl.JumpToEnd();
				chatCtl.Show();
			}
		}
		sif.Dispose();

		chatCtl.Enabled=true;
	}

	private void helpMenu_Click(object sender, EventArgs e)
	{}

	/// <summary>
	/// Queued incoming message holding the sender id and raw text; the Is properties test its
	/// four-character prefix.
	/// </summary>
	internal class LandelorMessage
	{
		internal string from;

		internal string msg;

		internal LandelorMessage(string from, string msg)
		{
			this.from=from;
			this.msg=msg;
		}

		internal bool IsAlert
		{
			get
			{
				return msg.StartsWith("alt:");
			}
		}

		internal bool IsChat
		{
			get
			{
				return msg.StartsWith("msg:");
			}
		}

		internal bool IsAction
		{
			get
			{
				return msg.StartsWith("act:");
			}
		}

		internal bool IsCommand
		{
			get
			{
				return msg.StartsWith("cmd:");
			}
		}
	}
}

}
