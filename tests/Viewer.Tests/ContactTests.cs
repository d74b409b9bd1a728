/*
 * Integration tests that start a full App from a contact directory, an optional service and a rule
 * script, sign in, and drive the main form through its private handlers. Chat signs in and opens
 * list item 1, the first entry after the add entry at item 0. Select, Item and Contacts read the
 * list view and the dir.txt on disk, so each check can compare what is shown with what is saved.
 * The tests cover the font dialog, the add command, moving, renaming and removing contacts, the
 * hot keys, reconnecting, signing out, the exit command, link previews, and dial and web links.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Viewer.Tests
{
	public class ContactTests
	{

		static App Chat(string rules)
		{
			// The directory text starts with the member's own line, then the add entry and the
			// service; the rule script is passed as the last argument.
			App app = new App("alice,alice\n" + App.AddContact + App.Svc, "svc", rules);
			app.SignIn(MainMode.Menu);
			// Item 0 is the add entry, so 1 opens the first real contact.
			App.Open(app.Form, 1);
			return app;
		}

		static void Select(App app, int item)
		{
			// Selects only the item at the given index; -1 clears every selection.
			foreach (ListViewItem i in (app.Get("mainView") as ListView).Items)
				i.Selected = i.Index == item;
		}

		static string[] Contacts()
		{
			string[] l = File.ReadAllLines(Path.Combine(App.Folder, "dir.txt"));
			// Removes every line equal to the first line, the member's own, and not just its first
			// occurrence.
			l = Array.FindAll(l, x => x != l[0]);
			// An ordinal sort lets the checks ignore the order lines have in the file.
			Array.Sort(l, StringComparer.Ordinal);
			return l;
		}

		static string Item(App app, int i)
		{
			return (app.Get("mainView") as ListView).Items[i].Text;
		}

		[Fact]
		public void FontChosenStylesTheTextTyped()
		{
			using (App app = Chat("met:sectreq:#home\tpat:#home,,r,<title>Rich</title>Write<br><resp t=richtext/>  \n"))
			{
				app.Wait(() => app.Shown.Contains("Write"), "rich text page");
				// The dialog picks bold, Large and Red, then presses OK; fontMenu_Click opens it.
				Ui.OnDialog<FontSelectForm>(f =>
				{
					(Ui.Get(f, "boldCheck") as CheckBox).Checked = true;
					(Ui.Get(f, "sizeCombo") as ComboBox).SelectedItem = "Large";
					(Ui.Get(f, "colorCombo") as ComboBox).SelectedItem = "Red";
					Ui.Call(f, "okMenu_Click", null, null);
				});
				app.Call("fontMenu_Click", null, null);
				RichTextBox rtb = app.Get("richTextBox") as RichTextBox;
				(Ui.Get(rtb, "text_box") as TextBox).SelectedText = "Hi";
				// Large is written as size=+1, the colour as #FF0000, and bold sits inside the
				// font element.
				Assert.Equal("<font size=+1 color=#FF0000><b>Hi</b></font>", rtb.Html);
			}
		}

		[Fact]
		public void AddCommandAddsTheContactWithItsIconsAndSound()
		{
			// These files are made in App.Folder by the add command: both icons and the sound
			// under its sound folder.
			string[] made = { "on.png", "off.png", Path.Combine("sound", "ding.wav") };
			using (App app = new App("alice,alice\n" + App.AddContact, "add",
				"met:sectreq:#home\tpat:#home,,r,<title>Add</title>Id: <resp t=text/>  \n" +
				"msg:,\tcmd:t=add id={rest} disp={rest} icons=on.png,off.png sound=ding.wav\n"))
			{
				try
				{
					using (Bitmap b = new Bitmap(16, 16))
					{
						// The sources are placed in App.Data's files folder, the same place the
						// image tests serve pictures from.
						b.Save(Path.Combine(App.Data, "files", "on.png"), ImageFormat.Png);
						b.Save(Path.Combine(App.Data, "files", "off.png"), ImageFormat.Png);
					}
					File.Copy(Path.Combine(App.Folder, "sound", "default.wav"), Path.Combine(App.Data, "files", "ding.wav"));
					app.SignIn(MainMode.Menu);
					// a member who is not a contact sends a command: it is not run
					MainForm bob = App.Second("bob,bob\n");
					Ui.Call(Ui.Get(bob, "net"), "SendMessageRaw", "alice", "cmd:t=signup id=bob pass=bob");
					bob.Close();
					App.Open(app.Form, 0);
					app.Wait(() => app.Shown.Contains("Id:"), "add page");
					(app.Get("textBox") as TextBox).Text = "news";
					// Sends the typed id; the resulting line
					// "news,news,on.png,off.png,ding.wav,1,0,0,0" shows the same text used for
					// both id and display name.
					app.Call("DoSend");
					app.Wait(() => Array.TrueForAll(made, f => File.Exists(Path.Combine(App.Folder, f)))
						&& Array.IndexOf(Contacts(), "news,news,on.png,off.png,ding.wav,1,0,0,0") >= 0, "icons, sound and dir.txt");
					app.Wait(() => (app.Get("mainView") as ListView).Items.Count == 2, "contact listed");
					Assert.Equal("news", Item(app, 1));
					// Adding a contact keeps the member's own line first in the file.
					Assert.StartsWith("alice,alice\n", File.ReadAllText(Path.Combine(App.Folder, "dir.txt")));
				}
				finally
				{
					// The finally removes the copied files, so a later run starts without them.
					foreach (string f in made)
						File.Delete(Path.Combine(App.Folder, f));
				}
			}
		}

		[Fact]
		public void ContactsMoveAreRenamedAndRemovedButAddIsProtected()
		{
			// The three contacts carry order values 1, 2 and 3 in their sixth field.
			using (App app = new App("alice,alice\n" + App.AddContact + "a,A,@1,@2,default.wav,1,0,0,0\nb,B,@1,@2,default.wav,2,0,0,0\nc,C,@1,@2,default.wav,3,0,0,0\n"))
			{
				app.SignIn(MainMode.Menu);
				Select(app, 1);
				// Item 1 is A; moving it down swaps it with B, on screen and in the order values
				// (A becomes 2 and B becomes 1).
				app.Call("moveDownMenu_Click", null, null);
				Assert.Equal(new[] { "Add a LANDELOR", "B", "A", "C" }, new[] { Item(app, 0), Item(app, 1), Item(app, 2), Item(app, 3) });
				Assert.Contains("a,A,@1,@2,default.wav,2,0,0,0", Contacts());
				Assert.Contains("b,B,@1,@2,default.wav,1,0,0,0", Contacts());
				Select(app, 3);
				// The last item cannot move further down and stays in place.
				app.Call("moveDownMenu_Click", null, null);
				Assert.Equal("C", Item(app, 3));

				string refused = null;
				Select(app, 2);
				// The first name is refused because dir.txt lines are comma-separated; the second
				// is accepted, and the dialog closes with it.
				Ui.OnDialog<LandelorSettingsForm>(f =>
				{
					Ui.OnMessageBox(DialogResult.OK, text => refused = text);
					(Ui.Get(f, "nameTxt") as TextBox).Text = "A,x";
					(Ui.Get(f, "okBtn") as Button).PerformClick();
					(Ui.Get(f, "nameTxt") as TextBox).Text = "Alpha";
					(Ui.Get(f, "okBtn") as Button).PerformClick();
				});
				app.Call("settingsMenu_Click", null, null);
				Assert.Equal("The name may not contain a comma", refused);
				Assert.Equal("Alpha", Item(app, 2));
				Assert.Contains("a,Alpha,@1,@2,default.wav,2,0,0,0", Contacts());

				string said = null;
				// With no selection these calls are made with no dialog or message box set up to
				// answer them.
				Select(app, -1);
				app.Call("removeMenu_Click", null, null);
				app.Call("settingsMenu_Click", null, null);
				Select(app, 0);
				Ui.OnMessageBox(DialogResult.OK, text => said = text);
				// Item 0 is the add entry, which cannot be removed.
				app.Call("removeMenu_Click", null, null);
				Assert.Equal("That LANDELOR is protected.", said);
				Select(app, 1);
				Ui.OnMessageBox(DialogResult.OK, text => said = text);
				app.Call("removeMenu_Click", null, null);
				// The confirmation names the contact being removed.
				Assert.EndsWith("B?", said);
				// Removal renumbers the order values, so Alpha drops to 1 and C to 2, while the
				// add entry keeps 0.
				Assert.Equal(new[] { "a,Alpha,@1,@2,default.wav,1,0,0,0", "add,Add a LANDELOR,@0,@2,default.wav,0,0,0,0", "c,C,@1,@2,default.wav,2,0,0,0" },
					Contacts());
				Assert.Equal(new[] { "Add a LANDELOR", "Alpha", "C" }, new[] { Item(app, 0), Item(app, 1), Item(app, 2) });
			}
		}

		[Fact]
		public void KeysClearTheCacheAndToggleBusyAndMute()
		{
			using (App app = new App("alice,alice\n" + App.AddContact + App.Svc))
			{
				app.SignIn(MainMode.Menu);
				Database db = app.Get("my_db") as Database;
				// A cached page gives the clear key something to remove.
				db["svc"].cache["#home"] = new Page(null);
				Select(app, 1);
				// Key '0' clears the cache of the selected contact.
				app.Call("MainForm_KeyPress", null, new KeyPressEventArgs('0'));
				Assert.Equal(0, db["svc"].cache.Count);
				Assert.Equal("LANDELOR's cache has been cleared.", (app.Get("msgLabel") as Label).Text);

				Label status = app.Get("statusLbl") as Label;
				// Keys '1' and '2' each toggle a flag shown as [X] in the status text, which ends
				// with a number in brackets.
				app.Call("MainForm_KeyPress", null, new KeyPressEventArgs('1'));
				app.Call("MainForm_KeyPress", null, new KeyPressEventArgs('2'));
				Assert.Matches(@"^1\.\[X\] .*2\.\[X\] .* \(\d+\)$", status.Text);
				// Pressing '1' again clears the first flag and leaves the second set.
				app.Call("MainForm_KeyPress", null, new KeyPressEventArgs('1'));
				Assert.Matches(@"^1\.\[ \] .*2\.\[X\] ", status.Text);
			}
		}

		[Fact]
		public void LostConnectionShowsTheReconnectPanelUntilTheServerIsBack()
		{
			// Records whether the shared server is down, so the finally can restart it even after
			// a failed assert.
			bool stopped = false;
			try
			{
				using (App app = new App("alice,alice\n" + App.AddContact + App.Svc, "svc", "met:sectreq:#home\tpat:#home,,r,Home<resp t=none/>  \n"))
				{
					(app.Get("prefs") as Prefs).ReconnInterval = 1;
					app.SignIn(MainMode.Menu);
					App.Open(app.Form, 1);
					app.Wait(() => app.Shown.Contains("Home"), "home page");
					Control panel = app.Get("reconPanel") as Control;
					// Reconnecting means the panel is visible and the reconnect menu is installed
					// on the form.
					Func<bool> reconnecting = () => panel.Visible && app.Form.Menu == app.Get("reconMenu");

					App.Server.Stop();
					stopped = true;
					app.Wait(reconnecting, "reconnect panel");
					// Chat stays disabled while reconnecting and is enabled again once the server
					// is back.
					Assert.False((app.Get("chatCtl") as Control).Enabled);
					App.Server.Start();
					stopped = false;
					app.Wait(() => !panel.Visible && app.Form.Menu == app.Get("chatMenu"), "restored");
					Assert.True((app.Get("chatCtl") as Control).Enabled);

					App.Server.Stop();
					stopped = true;
					app.Wait(reconnecting, "reconnect panel again");
					// Quitting from the reconnect menu returns to sign-in mode and hides the
					// panel.
					app.Call("reconQuitMenu_Click", null, null);
					Assert.Equal(MainMode.Sign, app.Mode);
					Assert.False(panel.Visible);
				}
			}
			finally
			{
				if (stopped)
					App.Server.Start();
			}
		}

		[Fact]
		public void SignOutLeavesTheServer()
		{
			using (App app = new App("alice,alice\n" + App.AddContact))
			{
				app.SignIn(MainMode.Menu);
				// Asks the server directly whether the member is online.
				Func<bool> online = () => (bool)Ui.Call(App.Server, "Online", "alice");
				app.Wait(online, "alice online");
				app.Call("signOutMenu_Click", null, null);
				Assert.Equal(MainMode.Sign, app.Mode);
				// Sign-out returns at once, but leaving the server is awaited.
				app.Wait(() => !online(), "alice gone");
			}
		}

		[Fact]
		public void ExitCommandFromAServiceLeadsBackToTheContacts()
		{
			// Page two links to act:bye, and the bye rule answers with an exit command.
			using (App app = Chat("met:sectreq:#home\tpat:#home,,r,Home<resp t=none/>  \n" +
				"met:sectreq:p2\tpat:p2,,r,Page two <a href=\"act:bye\">Bye</a><resp t=none/>  \nmet:bye\tcmd:t=exit\n"))
			{
				app.Wait(() => app.Shown.Contains("Home"), "home page");
				// On page two the send menu shows something other than the exit text.
				app.Call("nav_prv", "new:p2");
				MenuItem send = app.Get("sendMenu") as MenuItem;
				string exit = (app.Get("exitStr") as MenuItem).Text;
				app.Wait(() => app.Shown.Contains("Page two") && send.Text != exit, "page two with Back");
				app.Call("nav_prv", "act:bye");
				// After act:bye the send menu offers the exit text, and clicking it returns to the
				// contacts.
				app.Wait(() => send.Text == exit, "Exit offered");
				app.Call("sendMenu_Click", null, null);
				Assert.Equal(MainMode.Menu, app.Mode);
			}
		}

		[Fact]
		public void LinkPreviewIsRequestedAndPopsUp()
		{
			// The meta tag asks for previews shown as a popup; p1 answers with the preview text.
			using (App app = Chat("met:sectreq:#home\tpat:#home,,r,<meta previews=popup>Pick <a href=\"p1\">First</a><resp t=none/>  \n" +
				"met:sectreq:p1\tpat:p1,,r,Preview of the FIRST link  \n"))
			{
				app.Wait(() => app.Shown.Contains("First"), "page with previews");
				Label msg = app.Get("msgLabel") as Label;
				// A link event requests the preview, which appears in msgLabel.
				app.Call("chatCtl_LinkNavEvent", "p1");
				app.Wait(() => msg.Visible && msg.Text.Contains("FIRST"), "preview");
				msg.Visible = false;
				// The second request shows the preview at once, without waiting for the service.
				app.Call("chatCtl_LinkNavEvent", "p1");
				Assert.True(msg.Visible);
			}
		}

		[Fact]
		public void DialAndWebLinksReachThePhoneAndTheBrowser()
		{
			// The choice page has one option, key 9, which goes to a dial link.
			using (App app = Chat("met:sectreq:#home\tpat:#home,,r,Call us<resp t=choice><option key=9 go=dial:5557777></resp>  \n"))
			{
				app.Wait(() => app.Shown.Contains("Call us") && !(app.Get("wait_icon") as WaitIcon).Showing, "choice page");
				// Dial and web links print what they would launch, so Console.Out is captured here
				// and restored in the finally.
				TextWriter was = Console.Out;
				StringWriter seen = new StringWriter();
				Console.SetOut(seen);
				try
				{
					app.Press(Keys.D9);
					app.Call("nav_prv", "dial:5551234");
					app.Call("nav_prv", "web:http://127.0.0.1/x");
				}
				finally
				{
					Console.SetOut(was);
				}
				// Carriage returns are stripped so the text matches whatever line ending Console
				// writes.
				Assert.Equal("dial 5557777\ndial 5551234\niexplore.exe http://127.0.0.1/x\n", seen.ToString().Replace("\r", ""));
			}
		}
	}
}
