/*
 * Integration tests for page content and alerts: images downloaded and cached, canvases drawn and
 * animated, alerts saved, listed, opened and deleted, pages forwarded and pictures sent, plus the
 * image manager and the alert database used on their own. Member signs in with the demo service
 * and a second contact, and Start opens the service and waits for given text. Picture makes small
 * single-colour image bytes. Alerts and AlertFiles count alerts in memory and on disk, so each
 * test can check both, and Pixel reads the canvas's current bitmap.
 */
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Viewer.Tests
{
	public class PageTests
	{
		const string Demo = "demo,Demo,@1,@2,default.wav,1,0,0,0\n";
		const string Bob = "bob,Bob,@1,@2,default.wav,2,0,0,1\n";
		/// <summary>
		/// A rooted folder used as My Documents by the image save and pick tests.
		/// </summary>
		const string MyDocs = "/My Documents";

		/// <summary>Alice signed in, with the demo service (its home page home) and Bob as contacts.</summary>
		static App Member(string home, string rules)
		{
			// The home argument becomes the body of the #home page rule, and any other rules
			// follow it.
			App app = new App("alice,alice\n" + App.AddContact + Demo + Bob, "demo",
				"met:sectreq:#home\tpat:#home,,r," + home + "  \n" + rules);
			app.SignIn(MainMode.Menu);
			return app;
		}

		static void Start(App app, string shown)
		{
			App.Open(app.Form, 1);
			app.Wait(() => app.Shown.Contains(shown), shown);
		}

		static byte[] Picture(Color c, ImageFormat format)
		{
			using (Bitmap b = new Bitmap(8, 8))
			{
				using (Graphics g = Graphics.FromImage(b))
					g.Clear(c);
				// The bitmap is written into memory, and the bytes come back through ToArray.
				MemoryStream m = new MemoryStream();
				b.Save(m, format);
				return m.ToArray();
			}
		}

		static AlertDB Alerts(object form) { return (Ui.Get(form, "my_db") as Database).Alerts; }

		static int AlertFiles()
		{
			string d = Path.Combine(App.Folder, "alert");
			// Returns 0 when the alert folder does not exist.
			return Directory.Exists(d) ? Directory.GetFiles(d, "*.alt").Length : 0;
		}

		static Color Pixel(App app, float x, float y)
		{
			// Reads the canvas's private bitmap; the float coordinates are truncated to whole
			// pixels.
			Bitmap b = Ui.Get(app.Get("the_canvas"), "curr_img") as Bitmap;
			return b.GetPixel((int)x, (int)y);
		}

		[Fact]
		public void PageImageIsDownloadedCachedShownAndSavedToMyDocuments()
		{
			using (App app = Member("<title>Img</title>A picture:<br><img src=\"dot.png\"><resp t=none/>", ""))
			{
				byte[] png = Picture(Color.Green, ImageFormat.Png);
				// The image is put on the server before the page opens, so the page's img tag can
				// fetch it.
				File.WriteAllBytes(Path.Combine(App.Data, "files", "dot.png"), png);
				Start(app, "A picture");
				string cached = Path.Combine(App.Folder, "image", "dot.png");
				// last_img_file is set once the image has been fetched.
				app.Wait(() => app.Get("last_img_file") != null, "image fetched");
				Assert.Equal(png, File.ReadAllBytes(cached));
				Assert.Contains("file://" + cached, app.Shown);

				// As on a fresh machine, where the stand-in makes My Documents when asked for it.
				if (Directory.Exists(MyDocs) && Directory.GetFileSystemEntries(MyDocs).Length == 0)
					Directory.Delete(MyDocs);
				// A leftover file from an earlier run would hide a failed save.
				string saved = Path.Combine(MyDocs, "pagetests12.jpg");
				File.Delete(saved);
				DialogResult unnamed = DialogResult.OK;
				// OK with no name leaves DialogResult at None and the dialog open; the name is
				// then typed and OK pressed again.
				Ui.OnDialog<SaveImgForm>(f =>
				{
					(Ui.Get(f, "okBtn") as Button).PerformClick();
					unnamed = f.DialogResult;
					(Ui.Get(f, "textBox") as TextBox).Text = "pagetests12";
					(Ui.Get(f, "okBtn") as Button).PerformClick();
				});
				app.Call("nav_prv", "go:saveimg");
				Assert.Equal(DialogResult.None, unnamed);
				// The saved file holds the downloaded bytes unchanged, though it is named .jpg.
				try { Assert.Equal(png, File.ReadAllBytes(saved)); }
				finally { File.Delete(saved); }
			}
		}

		[Fact]
		public void CanvasIsDrawnSetviewRedrawsAndAnimStepsAFrame()
		{
			// On home, the canvas draws a red rectangle and a blue line; the zoom rule sets the
			// view to 0,0,60,60; the anim and loop pages hold two-frame canvases, the loop one
			// running in a loop.
			using (App app = Member("<title>Cv</title>Over canvas<canvas id=c1>c red; r 10,10,50,30; c #0000ff; m 0,0; l 100,100;</canvas><resp t=none/>",
				"met:zoom\tact:xc1.setview(0,0,60,60)\n" +
				"met:sectreq:tall\tpat:tall,,r,Tall<br>page<br>of<br>lines<resp t=none/>  \n" +
				"met:sectreq:anim\tpat:anim,,r,<title>An</title>Anim<br>page<canvas id=a1 anim=1>c yellow;<sect id=f1 wait=300>r 0,0,40,40;</sect><sect id=f2>r 40,0,40,40;</sect></canvas><resp t=none/>  \n" +
				"met:sectreq:loop\tpat:loop,,r,Loop<canvas id=a2 anim=1,loop>c yellow;<sect id=g1>r 0,0,40,40;</sect><sect id=g2>r 40,0,40,40;</sect></canvas><resp t=none/>  \n"))
			{
				Start(app, "Over canvas");
				app.Wait(() => app.Get("the_canvas") != null, "canvas shown");
				Assert.True((app.Get("canvasCtl") as Control).Visible);
				// The canvas control reaches the bottom of the form's client area.
				Assert.Equal(app.Form.ClientSize.Height, (app.Get("canvasCtl") as Control).Bottom);
				Assert.Equal(Color.Red.ToArgb(), Pixel(app, 40, 15).ToArgb());
				Color line = Pixel(app, 70, 70);
				Assert.True(line.B > 200 && line.R < 60, line.ToString());
				Bitmap img = Ui.Get(app.Get("the_canvas"), "curr_img") as Bitmap;
				// Turns 60-unit view coordinates into bitmap pixels: with a 240-pixel-wide image
				// xs is 4, so view x 55 is pixel 220.
				float xs = img.Width / 60f, ys = img.Height / 60f;
				Assert.Equal(Color.Black.ToArgb(), Pixel(app, 55 * xs, 35 * ys).ToArgb());

				app.Call("nav_prv", "act:zoom");
				// The point is black at first and red only after setview redraws at the new scale.
				app.Wait(() => Pixel(app, 55 * xs, 35 * ys).ToArgb() == Color.Red.ToArgb(), "setview redraw");

				// shown again from the cache after a taller page, laid out as the first time
				Control cv = app.Get("canvasCtl") as Control;
				// The home canvas bounds are kept, then compared after a taller page and a return
				// to home.
				Rectangle first = cv.Bounds;
				app.Call("nav_prv", "new:tall");
				app.Wait(() => app.Shown.Contains("Tall"), "tall page");
				app.Call("nav_prv", "new:" + Page.HomeID);
				Assert.Equal(first, cv.Bounds);

				app.Call("nav_prv", "new:anim");
				// The pattern match waits until the canvas is the section with id a1.
				app.Wait(() => app.Get("the_canvas") is Section s && s.ID == "a1", "anim canvas");
				Assert.Equal(Color.Yellow.ToArgb(), Pixel(app, 10, 10).ToArgb());
				// Once the second frame shows at 50,10, the first frame's square at 10,10 is black
				// again.
				app.Wait(() => Pixel(app, 50, 10).ToArgb() == Color.Yellow.ToArgb(), "second frame");
				Assert.Equal(Color.Black.ToArgb(), Pixel(app, 10, 10).ToArgb());

				// Back lays the stopped anim out on the shorter home page before home's canvas is shown
				app.Wait(() => !(Ui.Get(cv, "anim_timer") as Timer).Enabled, "anim stopped");
				// The send menu acts as Back here.
				app.Call("sendMenu_Click", null, null);
				Assert.Equal(first, cv.Bounds);
				// Back from a running anim: its timer draws no more frames
				app.Call("nav_prv", "new:loop");
				app.Wait(() => app.Get("the_canvas") is Section s && s.ID == "a2", "loop canvas");
				// After Back from a looping anim, 500 ms of pumping leaves home's red pixel
				// untouched, so no frame was drawn over it.
				app.Call("sendMenu_Click", null, null);
				Ui.Pump(500);
				Assert.Equal(Color.Red.ToArgb(), Pixel(app, 55 * xs, 35 * ys).ToArgb());
			}
		}

		[Fact]
		public void AlertIsSavedListedAndOpenedRestartingItsChatAndResetDropsCachedSections()
		{
			// The reset rule sends an alert holding reset=p2, the alert rule one holding
			// startparam=again, and start:again answers a restarted chat.
			using (App app = Member("<title>Home</title>Home page<resp t=none/>",
				"met:sectreq:p2\tpat:p2,,r,<title>P2</title>Page two<resp t=none/>  \n" +
				"met:reset\talt:,<meta reset=p2>\nmet:reset\tmsg:,reset done\n" +
				"met:alert\talt:,<meta startparam=again>Alert from demo<resp t=text/>  \nmet:alert\tmsg:,alert sent\n" +
				"start:again\tmsg:,Restarted again\n"))
			{
				Database db = app.Get("my_db") as Database;
				// Waits for the service to be online before the chat opens.
				app.Wait(() => db["demo"].online, "demo online");
				Start(app, "Home page");
				app.Call("nav_prv", "new:p2");
				app.Wait(() => app.Shown.Contains("Page two"), "p2");
				Assert.True(db["demo"].cache.ContainsKey("p2"));
				app.Call("nav_prv", "act:reset");
				app.Wait(() => app.Shown.Contains("reset done"), "reset");
				// The reset alert removed p2 from the service cache.
				Assert.False(db["demo"].cache.ContainsKey("p2"));

				app.Call("nav_prv", "act:alert");
				app.Wait(() => app.Shown.Contains("alert sent"), "alert");
				ListView alerts = app.Get("incomingView") as ListView;
				Assert.Single(alerts.Items);
				Assert.Equal("Alert from demo", alerts.Items[0].Text.Trim());
				string[] files = Directory.GetFiles(Path.Combine(App.Folder, "alert"), "*.alt");
				Assert.Single(files);
				// The alert file starts with the sender id and holds the alert text.
				Assert.StartsWith("demo", File.ReadAllText(files[0]));
				Assert.Contains("Alert from demo", File.ReadAllText(files[0]));

				app.Call("exitChatMenu_Click", null, null);
				app.Call("incomingMenu_Click", null, null);
				Assert.Equal(MainMode.Incoming, app.Mode);
				alerts.Items[0].Selected = true;
				(app.Get("openMenu") as MenuItem).PerformClick();
				Assert.Equal(MainMode.Chat, app.Mode);
				Assert.Contains("Alert from demo", app.Shown);
				app.Wait(() => app.Shown.Contains("Restarted again"), "chat restarted with startparam");
			}
		}

		[Fact]
		public void ChatOutsideItsChatBecomesAnAlertAndAlertsAreDeletedOneAndAll()
		{
			using (App app = Member("x", ""))
			{
				// The second member has the signed-in member as a contact, so messages can be sent
				// to her.
				MainForm bob = App.Second("bob,bob\n" + App.AddContact + "alice,Alice,@1,@2,default.wav,1,0,0,1\n");
				try
				{
					Network net = Ui.Get(bob, "net") as Network;
					// A message arriving outside its chat becomes an alert and switches the app to
					// the alerts screen.
					net.SendMessage("alice", "Hi from bob");
					app.Wait(() => app.Mode == MainMode.Incoming, "alerts screen");
					net.SendMessage("alice", "Second one");
					ListView alerts = app.Get("incomingView") as ListView;
					app.Wait(() => alerts.Items.Count == 2, "second alert");
					Assert.Equal("Hi from bob", alerts.Items[0].Text);
					Assert.Equal(2, AlertFiles());

					alerts.Items[0].Selected = true;
					// Deleting the selected alert removes the list item, its file and the database
					// entry together.
					app.Call("delMsgMenu_Click", null, null);
					Assert.Equal("Second one", alerts.Items[0].Text);
					Assert.Single(alerts.Items);
					Assert.Equal(1, AlertFiles());
					Assert.Equal("Second one", (Alerts(app.Form)[0] as Alert).Title);

					net.SendMessage("alice", "Third one");
					app.Wait(() => alerts.Items.Count == 2, "third alert");
					string asked = null;
					// Yes confirms the prompt, and every alert then goes from the list, the
					// database and the disk.
					Ui.OnMessageBox(DialogResult.Yes, t => asked = t);
					app.Call("deleteAllMenu_Click", null, null);
					Assert.Equal("Are you sure you want to Delete ALL alerts?", asked);
					Assert.Empty(alerts.Items);
					Assert.Empty(Alerts(app.Form));
					Assert.Equal(0, AlertFiles());
				}
				finally { bob.Close(); }
			}
		}

		[Fact]
		public void SavePageStoresTheShownPageAsAnAlert()
		{
			using (App app = Member("<meta startparam=sp><title>Saved page</title>Keep this text<resp t=none/>", ""))
			{
				Start(app, "Keep this text");
				// The menu saves the page as an alert, and the go:savepage link saves it again, so
				// two alerts are listed.
				app.Call("saveMenu_Click", null, null);
				Assert.Equal("Page successfully saved to Alert database.", (app.Get("msgLabel") as Label).Text);
				app.Call("nav_prv", "go:savepage");
				ListView alerts = app.Get("incomingView") as ListView;
				Assert.Equal(2, alerts.Items.Count);
				Assert.Equal("Saved page", alerts.Items[1].Text);
				Assert.Equal(2, AlertFiles());
				Alert a = Alerts(app.Form)[1] as Alert;
				Assert.Equal("demo", a.From.id);
				// The saved alert holds the sender and exactly the HTML shown.
				Assert.Equal(app.Shown, a.Msg);
			}
		}

		[Fact]
		public void ForwardedPageReachesTheOfflineMemberWithTheTypedTitle()
		{
			using (App app = Member("<title>Demo page</title>Forward me<resp t=none/>", ""))
			{
				Start(app, "Forward me");
				string offered = null, warned = null;
				// The dialog offers the page title, which is replaced; the one listed member is
				// picked, and the offline warning is answered Yes.
				Ui.OnDialog<SelUserForm>(sf =>
				{
					TextBox title = Ui.Get(sf, "titleTxt") as TextBox;
					offered = title.Text;
					title.Text = "Look at this";
					ListView users = Ui.Get(sf, "listView") as ListView;
					Assert.Single(users.Items);
					users.Items[0].Selected = true;
					Ui.OnMessageBox(DialogResult.Yes, t => warned = t);
					Ui.Call(sf, "okMenu_Click", null, null);
				});
				app.Call("fwdMenu_Click", null, null);
				Assert.Equal("Demo page", offered);
				Assert.StartsWith("This user is not signed in.", warned);
				// The server keeps the alert for the offline member until that member signs in.
				app.Wait(() => (Ui.Get(App.Server, "stored") as IDictionary).Contains("bob"), "alert stored for bob");

				// Signing in delivers the stored alert with the typed title, the page text and no
				// original title.
				MainForm bob = App.Second("bob,bob\n" + App.AddContact + "alice,Alice,@1,@2,default.wav,1,0,0,1\n");
				try
				{
					Ui.Wait(() => Alerts(bob).Count == 1, "bob's alert");
					Alert a = Alerts(bob)[0] as Alert;
					Assert.Equal("alice", a.From.id);
					Assert.Equal("Look at this", a.Title);
					Assert.Contains("Forward me", a.Msg);
					Assert.DoesNotContain("Demo page", a.Msg);
				}
				finally { bob.Close(); }
			}
		}

		[Fact]
		public void SendPictureUploadsTheChosenJpegAndSendsItsImgTag()
		{
			// The rule replies "picture received" when the service gets the img tag for the sent
			// file.
			using (App app = Member("<title>Talk</title>Real chat<resp t=real/>",
				"msg:,<img src=\"pagetests17.jpg\">\tmsg:,picture received\n"))
			{
				Start(app, "Real chat");
				byte[] jpg = Picture(Color.Blue, ImageFormat.Jpeg);
				// an unreadable picture is scanned first, from the folder above the one chosen
				string sub = Path.Combine(MyDocs, "pagetests");
				Directory.CreateDirectory(sub);
				string pic = Path.Combine(sub, "pagetests17.jpg");
				string bad = Path.Combine(MyDocs, "pagetests16.jpg");
				File.WriteAllBytes(pic, jpg);
				File.WriteAllText(bad, "not a picture");
				try
				{
					Ui.OnDialog<SelectImgForm>(f =>
					{
						ListView lv = Ui.Get(f, "listView") as ListView;
						ListViewItem item = null;
						// Waits until the file has an item with a non-zero image index, that is, a
						// thumbnail.
						Ui.Wait(() => (item = lv.FindItemWithText("pagetests17")) != null && item.ImageIndex > 0, "picture's thumbnail");
						// The thumbnail's centre pixel is blue, like the picture.
						Assert.True(((Bitmap)lv.LargeImageList.Images[item.ImageIndex]).GetPixel(24, 24).B > 200);
						item.Selected = true;
						Ui.Call(f, "okMenu_Click", null, null);
					});
					app.Call("attachPictMenu_Click", null, null);
					// The upload reaches the server's files unchanged, and the chat shows an
					// escaped image marker.
					Assert.Equal(jpg, File.ReadAllBytes(Path.Combine(App.Data, "files", "pagetests17.jpg")));
					Assert.Contains("&lt;Image: pagetests17.jpg&gt;", app.Shown);
					app.Wait(() => app.Shown.Contains("picture received"), "service got the img tag");
				}
				finally { File.Delete(bad); Directory.Delete(sub, true); }
			}
		}

		[Fact]
		public void ImageMgrDownloadsOnceServesTheCurrentCacheAndCompletesMissingObjectsEmpty()
		{
			using (App app = Member("x", ""))
			{
				// A manager on the app's network, caching in the image folder.
				ImageMgr m = new ImageMgr(app.Get("net") as Network, "image");
				// Starts a fetch and waits for the callback that reports it completed.
				System.Func<string, WorkItem> fetch = id =>
				{
					WorkItem done = null;
					m.StartFetch(id, w => { if (w.completed) done = w; });
					Ui.Wait(() => done != null, id);
					return done;
				};
				string cached = m.GetCacheObjPath("r.png");

				// A missing object completes with null bytes and no cache file.
				Assert.Null(fetch("none.png").bytes);
				Assert.False(File.Exists(m.GetCacheObjPath("none.png")));

				byte[] png = Picture(Color.Red, ImageFormat.Png);
				File.WriteAllBytes(Path.Combine(App.Data, "files", "r.png"), png);
				Assert.Equal(png, fetch("r.png").bytes);
				Assert.Equal(png, File.ReadAllBytes(cached));

				byte[] local = { 1, 2, 3 };
				// A changed cache file is served in place of a new download.
				File.WriteAllBytes(cached, local);
				Assert.Equal(local, fetch("r.png").bytes);

				// With true, the fetch is answered from the cache at once, with no fetch left
				// active.
				WorkItem quick = m.QueueFetch("r.png", true, w => { });
				Assert.True(quick.completed);
				Assert.Equal(local, quick.bytes);
				Assert.Equal(0, m.ActiveFetches);
				// The '%' is dropped from the cache file name.
				Assert.Equal(Path.Combine(m.CacheDir, "a20b.png"), m.GetCacheObjPath("a%20b.png"));
			}
		}

		[Fact]
		public void AlertDbLoadsFilledAlertsOfKnownSendersAndDeleteRemovesTheFile()
		{
			// Starts from an empty alert folder and a directory that lists the demo service.
			string dir = Path.Combine(App.Folder, "alert");
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(App.Folder, "dir.txt"), "alice,alice\n" + App.AddContact + Demo);
			// Only 1.alt loads: 2.alt is empty, 3.alt names an unknown sender, and 4.txt has the
			// wrong extension.
			File.WriteAllText(Path.Combine(dir, "1.alt"), "demo\nHello\nthere");
			File.WriteAllText(Path.Combine(dir, "2.alt"), "");
			File.WriteAllText(Path.Combine(dir, "3.alt"), "ghost\nfrom nobody");
			File.WriteAllText(Path.Combine(dir, "4.txt"), "demo\nnot an alert");

			Database db = new Database();
			db.Load();
			Assert.Single(db.Alerts);
			Alert a = db.Alerts[0] as Alert;
			// From is the same contact object the database holds.
			Assert.Same(db["demo"], a.From);
			// The message is everything after the first line, inner newline included.
			Assert.Equal("Hello\nthere", a.Msg);

			db.Alerts.DeleteAt(0);
			Assert.Empty(db.Alerts);
			Assert.False(File.Exists(Path.Combine(dir, "1.alt")));
			// 3.alt was never loaded, so deleting alert 0 leaves it on disk.
			Assert.True(File.Exists(Path.Combine(dir, "3.alt")));

			// With no alert folder, Load yields no alerts.
			Directory.Delete(dir, true);
			db = new Database();
			db.Load();
			Assert.Empty(db.Alerts);
		}
	}
}
