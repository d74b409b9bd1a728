/*
 * Runs the Viewer through whole chat scenarios: each test builds an App from member and contact
 * lines, signs in, opens a chat and checks app.Shown or control state. Checks poll with Wait, See
 * and Msg, because answers arrive later. Services are played by rule strings whose lines read
 * trigger, tab, reply; {rest} in a reply is the message after its trigger, and every matching rule
 * answers, in order. Key waits for the wait icon to go first, and tests call Idle before sending
 * clicks, so input does not overlap an earlier request.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Viewer.Tests
{
	public class ChatTests
	{
		const string Alice = "alice,alice\n" + App.AddContact;

		/// <summary>Alice signed in, in a chat with the service svc played by rules.</summary>
		static App Open(string rules, params string[] more)
		{
			// Services come as name and rules pairs: svc and its rules first, then any pairs in
			// more, so Open(r, "add", x) passes { "svc", r, "add", x }.
			string[] s = new string[more.Length + 2];
			s[0] = "svc";
			s[1] = rules;
			more.CopyTo(s, 2);
			App app = new App(Alice + App.Svc, s);
			app.SignIn(MainMode.Menu);
			App.Open(app.Form, 1);
			return app;
		}

		static void Idle(App app) { app.Wait(() => !(app.Get("wait_icon") as WaitIcon).Showing, "wait icon gone"); }
		static void Key(App app, char c) { Idle(app); app.Call("chatCtl_KeyPress", null, new KeyPressEventArgs(c)); }
		static void See(App app, string text) { app.Wait(() => app.Shown.Contains(text), text); }
		/// <summary>
		/// Caption of sendMenu; the tests expect Back on a sub-page and Exit on the home page.
		/// </summary>
		static string Soft(App app) { return (app.Get("sendMenu") as MenuItem).Text; }
		static void Type(App app, string text) { (app.Get("textBox") as TextBox).Text = text; }
		/// <summary>Types into a rich text box's edit field, one character at a time at the caret.</summary>
		static void Write(RichTextBox r, string text)
		{
			// Setting SelectedText replaces the selection or inserts at the caret, so the text
			// grows one character at a time as if typed rather than being assigned at once.
			TextBox tb = Ui.Get(r, "text_box") as TextBox;
			foreach (char c in text)
				tb.SelectedText = c.ToString();
		}
		/// <summary>A Return key message handed to the program's message filter; true when the filter takes it.</summary>
		static bool Return(App app, int msg)
		{
			// 0x100 and 0x101 are the key-down and key-up messages (WM_KEYDOWN, WM_KEYUP); HWnd is
			// left zero.
			Microsoft.WindowsCE.Forms.Message m = new Microsoft.WindowsCE.Forms.Message();
			m.Msg = msg;
			m.WParam = (IntPtr)(int)Keys.Return;
			return (app.Get("chatCtl") as MyBrowser).PreFilterMessage(ref m);
		}
		/// <summary>
		/// Waits until msgLabel reads exactly text, not merely contains it.
		/// </summary>
		static void Msg(App app, string text) { app.Wait(() => (app.Get("msgLabel") as Label).Text == text, text); }

		[Fact]
		public void ContactIconFollowsAnotherMemberSigningInAndOut()
		{
			using (App app = new App(Alice + "bob,Bob,@1,@2,default.wav,1,0,0,1\n"))
			{
				app.SignIn(MainMode.Menu);
				ListViewItem bob = (app.Get("mainView") as ListView).Items[1];
				Ui.Pump(300);
				// Bob's row shows icon 2 while no one is signed in as bob.
				Assert.Equal(2, bob.ImageIndex);
				MainForm second = App.Second("bob,bob\n" + App.AddContact);
				try
				{
					// Icon 1 once the second instance is signed in as bob, and icon 2 again after
					// it signs out.
					app.Wait(() => bob.ImageIndex == 1, "bob online");
					Ui.Call(second, "signOutMenu_Click", null, null);
					app.Wait(() => bob.ImageIndex == 2, "bob offline");
				}
				finally { second.Close(); }
			}
		}

		/// <summary>
		/// The home page holds section s1 (ONE), a placeholder for s3 and four choice keys whose
		/// send values trigger the msg:,app/pre/sw/hi rules. For example, key 3 sends sw, whose
		/// patch brings s4 (FOUR) in place of s1, so ONE leaves the page.
		/// </summary>
		const string HomeRules =
			"met:sectreq:#home\tpat:#home,,r,<title>Home</title>HOMEBODY <sect id=s1>ONE</sect> <sect ref=s3/> <resp t=choice><option key=1 send=app><option key=2 send=pre><option key=3 send=sw><option key=4 send=hi></resp>  \n" +
			"met:sectreq:s3\tpat:s3,,r,THREE  \n" +
			"met:sectreq:s4\tpat:s4,,r,FOUR  \n" +
			"met:sectreq:p2\tpat:p2,,r,<title>P2</title>PAGE TWO<resp t=none/>  \n" +
			"met:ping\tmsg:,PONG \u00e9t\u00e9  \n" +
			"met:back\tmsg:,WENT BACK  \n" +
			"msg:,app\tpat:,,a,APPENDED  \n" +
			"msg:,pre\tpat:,,p,PREPENDED  \n" +
			"msg:,sw\tpat:s4,s1,s,x  \n" +
			"msg:,hi\tmsg:,HELLO  \n";

		[Fact]
		public void ChatShowsHomePageAppliesPatchesAndFollowsLinks()
		{
			using (App app = Open(HomeRules))
			{
				See(app, "HOMEBODY");
				// THREE appears only through the <sect ref=s3/> placeholder, so seeing it proves
				// s3 was requested and filled in.
				See(app, "THREE");
				Assert.Equal("Svc", app.Form.Text);
				// The wait icon must sit flush with the form's right edge.
				Assert.Equal(app.Form.ClientSize.Width, (app.Get("wait_icon") as WaitIcon).Right);
				Key(app, '1');
				See(app, "APPENDED");
				Key(app, '2');
				See(app, "PREPENDED");
				Assert.True(app.Shown.IndexOf("PREPENDED") < app.Shown.IndexOf("HOMEBODY"));
				Assert.True(app.Shown.IndexOf("APPENDED", app.Shown.IndexOf("PREPENDED") + 1) > app.Shown.IndexOf("HOMEBODY"));
				Key(app, '3');
				See(app, "FOUR");
				Assert.DoesNotContain("ONE", app.Shown);
				Key(app, '4');
				See(app, "HELLO");

				app.Call("nav_prv", "pat:s4,s3");
				Assert.DoesNotContain("FOUR", app.Shown);
				// After patching s4 with s3, FOUR is gone. Splitting on THREE must give three
				// pieces, that is, exactly two copies of THREE.
				Assert.Equal(2, app.Shown.Split(new string[] { "THREE" }, StringSplitOptions.None).Length - 1);
				Idle(app);
				// Triggers met:ping; the accented reply checks that non-ASCII text comes through
				// unchanged.
				app.Call("nav_prv", "act:ping");
				See(app, "PONG \u00e9t\u00e9");

				app.Call("nav_prv", "new:p2");
				See(app, "PAGE TWO");
				// On page two sendMenu reads Back; clicking it triggers met:back, so WENT BACK
				// shows along with the home page.
				Assert.Equal("Back", Soft(app));
				app.Call("sendMenu_Click", null, null);
				See(app, "WENT BACK");
				Assert.Contains("HOMEBODY", app.Shown);
				app.Call("nav_prv", "new:p2");
				Assert.Contains("PAGE TWO", app.Shown);
				// go:back from a link also returns home; there sendMenu reads Exit and takes the
				// app back to the menu.
				app.Call("nav_prv", "go:back");
				See(app, "HOMEBODY");
				Assert.Equal("Exit", Soft(app));
				app.Call("sendMenu_Click", null, null);
				Assert.Equal(MainMode.Menu, app.Mode);
			}
		}

		[Fact]
		public void MalformedMessagesAndPatchesLeaveThePageAlone()
		{
			using (App app = Open(HomeRules))
			{
				See(app, "THREE");
				string page = app.Shown;
				// Each string is cut short, has an unknown prefix or lacks a field; the patches
				// that follow name an unknown kind q or sections that do not exist. None of them
				// may change app.Shown.
				foreach (string m in new string[] { "pa", "xyz:1", "pat:s1", "pat:s1,x", "act:q", "act:xs1.expire(z);nodot" })
					app.Call("AnalyzeMessage", m);
				app.Call("ProcessPatch", "s1", "", 'q', "Q");
				app.Call("ProcessPatch", "", "nosuch", 'a', "Q");
				app.Call("ProcessPatch", "s1", "nosuch", 's', "Q");
				Assert.Equal(page, app.Shown);
			}
		}

		[Fact]
		public void AnswersAreSentByResponseType()
		{
			// Each page offers one response type, and every msg: answer comes back as got
			// [answer], so the tests can read what was sent. The selreq rule's {rest} is the typed
			// prefix: typing a yields apple, avocado and berry.
			string rules =
				"met:sectreq:#home\tpat:#home,,r,Name?<resp t=text def=bob/>  \n" +
				"met:sectreq:pw\tpat:pw,,r,Pass?<resp t=pass echo=off/>  \n" +
				"met:sectreq:num\tpat:num,,r,Age?<resp t=num/>  \n" +
				"met:sectreq:ch\tpat:ch,,r,Colour?<resp t=choice><option key=a send=red><option key=b send=blue></resp>  \n" +
				"met:sectreq:yn\tpat:yn,,r,Go on?<resp t=yesno><option key=yes send=Y><option key=no send=N></resp>  \n" +
				"met:sectreq:an\tpat:an,,r,Pick <a href=\"one\">One</a> <a href=\"two\">Two</a><resp t=anchors/>  \n" +
				"met:sectreq:sel\tpat:sel,,r,Fruit?<resp t=textselect list=fruits/>  \n" +
				"met:selreq:fruits,\tpat:,fruits,a,<li>{rest}pple</li><li>{rest}vocado</li><li>berry</li>  \n" +
				"msg:,\tmsg:,got [{rest}]  \n";
			using (App app = Open(rules))
			{
				See(app, "Name?");
				// Return held on the contact opens the cached page; neither its repeat nor its release answers.
				app.Call("exitChatMenu_Click", null, null);
				// Once the chat is left, the filter no longer takes a Return key down.
				Assert.False(Return(app, 0x100));
				App.Open(app.Form, 1);
				Assert.True(Return(app, 0x100));
				Assert.True(Return(app, 0x101));
				Ui.Pump(300);
				Assert.DoesNotContain("got [", app.Shown);
				// A yes/no sub-page, answered, left, and opened again from the cache.
				for (int i = 0; i < 2; i++)
				{
					app.Call("nav_prv", "new:yn");
					See(app, "Go on?");
					Assert.Same(app.Get("yesNoMenu"), app.Form.Menu);
					Idle(app);
					app.Call("yesMenu_Click", null, null);
					See(app, "got [Y]");
					Assert.Same(app.Get("chatMenu"), app.Form.Menu);
					// After an answer, the sub-page's sendMenu carries the backStr caption, and
					// clicking it leaves the sub-page.
					Assert.Equal((app.Get("backStr") as MenuItem).Text, (app.Get("sendMenu") as MenuItem).Text);
					app.Call("sendMenu_Click", null, null);
				}
				// Back on the home page, the text box holds def=bob. Return down then up sends it,
				// and the answer is echoed on the page as &nbsp;bob.
				Assert.Equal("bob", (app.Get("textBox") as TextBox).Text);
				Idle(app);
				Return(app, 0x100);
				Return(app, 0x101);
				See(app, "got [bob]");
				Assert.Contains("&nbsp;bob", app.Shown);

				app.Call("nav_prv", "new:pw");
				See(app, "Pass?");
				Type(app, "secret");
				app.Call("DoSend");
				See(app, "got [secret]");
				// With echo=off the answer is sent but not echoed on the page.
				Assert.DoesNotContain("&nbsp;secret", app.Shown);

				app.Call("nav_prv", "new:num");
				See(app, "Age?");
				Type(app, "abc");
				app.Call("DoSend");
				// A num response refuses abc with a message; 42 then goes through.
				Msg(app, "Not a valid number!");
				Type(app, "42");
				app.Call("DoSend");
				See(app, "got [42]");

				app.Call("nav_prv", "new:ch");
				See(app, "Colour?");
				// Option key b sends its send value, blue.
				Key(app, 'b');
				See(app, "got [blue]");
				app.Call("nav_prv", "new:num");
				// A text-type page opened after the choice page must show the text box again.
				Assert.True((app.Get("textBox") as TextBox).Visible);

				app.Call("nav_prv", "new:an");
				See(app, "Pick");
				Idle(app);
				// With an anchors response, following the link href two sends two.
				app.Call("nav_prv", "two");
				See(app, "got [two]");

				app.Call("nav_prv", "new:sel");
				See(app, "Fruit?");
				ListView list = app.Get("selectList") as ListView;
				Type(app, "a");
				// Of apple, avocado and berry from the request for a, only the two starting with a
				// are listed.
				app.Wait(() => list.Items.Count == 2, "list for a");
				Assert.Equal("apple", list.Items[0].Text);
				Type(app, "av");
				// There is no wait here. For av the rule would answer avpple and avvocado, so
				// narrowing to avocado must come from the list already held.
				Assert.Equal("avocado", list.Items.Count == 1 ? list.Items[0].Text : null);
				app.Call("DoSend");
				// DoSend refuses while no row is selected; selecting avocado lets it go.
				Msg(app, "You must select an item from the list");
				list.Items[0].Selected = true;
				app.Call("DoSend");
				See(app, "got [avocado]");
			}
		}

		[Fact]
		public void SecureAnswerIsEncryptedWithTheServicesPublicKey()
		{
			using (App app = Open("met:sectreq:#home\tpat:#home,,r,PIN?<resp t=text sec=t/>  \nmsg:s,\tmsg:,SEC[{rest}]  \n"))
			{
				See(app, "PIN?");
				// 32 characters, that is 64 bytes in UTF-16 (Encoding.Unicode), the encoding the
				// decryption below reads back.
				string pin = "12345678901234567890123456789012";
				Type(app, pin);
				app.Call("DoSend");
				// No key file exists yet, so DoSend stops with this message.
				Msg(app, "Unable to obtain public key!");

				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024);
				// Stores only the public half of a 1024-bit key, as svc^pub.key under the files
				// folder of App.Data, then sends again.
				File.WriteAllText(Path.Combine(App.Data, "files", "svc^pub.key"), rsa.ToXmlString(false));
				app.Call("DoSend");
				See(app, "SEC[");
				string s = app.Shown;
				s = s.Substring(s.IndexOf("SEC[") + 4);
				byte[] enc = Convert.FromBase64String(s.Substring(0, s.IndexOf(']')));
				// A 1024-bit key gives 128-byte blocks, so 256 bytes are two blocks. Each block is
				// decrypted with PKCS#1 v1.5 padding (false), and the joined pieces must give back
				// the PIN.
				Assert.Equal(256, enc.Length);
				MemoryStream plain = new MemoryStream();
				for (int i = 0; i < enc.Length; i += 128)
				{
					byte[] block = new byte[128];
					Array.Copy(enc, i, block, 0, 128);
					byte[] b = rsa.Decrypt(block, false);
					plain.Write(b, 0, b.Length);
				}
				Assert.Equal(pin, Encoding.Unicode.GetString(plain.ToArray()));
				// The key's modulus must also be kept in keys.xml in App.Folder.
				Assert.Contains(Convert.ToBase64String(rsa.ExportParameters(false).Modulus), File.ReadAllText(Path.Combine(App.Folder, "keys.xml")));
			}
		}

		[Fact]
		public void RealTimeChatBetweenMembersAndBusyAnswer()
		{
			using (App app = new App(Alice + "bob,Bob,@1,@2,default.wav,1,0,0,1\n"))
			{
				app.SignIn(MainMode.Menu);
				MainForm bob = App.Second("bob,bob\n" + App.AddContact + "alice,Alice,@1,@2,default.wav,1,0,0,1\n");
				try
				{
					RichTextBox mine = app.Get("richTextBox") as RichTextBox;
					RichTextBox his = Ui.Get(bob, "richTextBox") as RichTextBox;
					Func<string> bobShown = () => (Ui.Get(bob, "chatCtl") as MyBrowser).CurrPageHtml ?? "";

					Ui.Call(bob, "MainForm_KeyPress", null, new KeyPressEventArgs('1'));
					// '1' on bob's main menu makes him busy. Alice opening him then sees the busy
					// notice and gets no real-time input, bob stays on his menu, and sendMenu
					// returns alice to hers.
					Assert.True(bob.Busy);
					App.Open(app.Form, 1);
					See(app, "busy at present");
					Ui.Pump(300);
					Assert.False(mine.IsEnabled);
					Assert.Equal(MainMode.Menu, bob.Mode);
					app.Call("sendMenu_Click", null, null);
					Assert.Equal(MainMode.Menu, app.Mode);

					Ui.Call(bob, "MainForm_KeyPress", null, new KeyPressEventArgs('1'));
					App.Open(app.Form, 1);
					// After a second '1' on bob's form, both chats get enabled real-time input.
					app.Wait(() => mine.IsEnabled, "real-time input at alice");
					App.Open(bob, 1);
					app.Wait(() => his.IsEnabled, "real-time input at bob");

					Write(mine, "hi bob");
					app.Call("DoSend");
					app.Wait(() => bobShown().Contains("hi bob"), "bob sees alice's line");
					Write(mine, "second line");
					app.Call("DoSend");
					app.Wait(() => bobShown().Contains("second line"), "bob sees alice's second line");
					// Each sent line ends with <br/>, so two sends give the lines one after the
					// other; alice's side must not show a doubled break either.
					Assert.Contains("hi bob<br/>second line<br/>", bobShown());
					Assert.Contains("hi bob", app.Shown);
					Write(his, "hi alice");
					Ui.Call(bob, "DoSend");
					See(app, "hi alice");
					Assert.DoesNotContain("<br/><br/>", app.Shown);
				}
				finally { bob.Close(); }
			}
		}

		/// <summary>
		/// Both met:sectreq:#home rules answer a home request, in order: first a patch W bringing
		/// menu section M and list L, then the #home page whose richlist shows L. For example,
		/// Gamma's check with chk=f makes the service receive met:set:a3=t, so {rest} is a3=t and
		/// the reply reads SET a3=t.
		/// </summary>
		const string ListRules =
			"met:sectreq:#home\tpat:W,,r,<sect id=M><li do=delete>Delete</li><li do=set:read>Mark</li><li do=new:>Open</li><li send=del:>Send del</li></sect><sect id=L menu=M onsel=sub detail=1><head>HEAD line</head><tail>TAIL line</tail><li id=a1>Alpha</li><li id=a2 onsel=newpage>Beta</li><li id=a3 onsel=check chk=f>Gamma</li><li id=a4 onsel=send:hey>Delta</li></sect>  \n" +
			"met:sectreq:#home\tpat:#home,,r,<title>List</title>My list<resp t=richlist def=L/>  \n" +
			"met:sectreq:a1\tpat:a1,,r,<li id=s1>Sub one</li><li id=s2>Sub two</li>  \n" +
			"met:sectreq:a2\tpat:a2,,r,Beta page<resp t=none/>  \n" +
			"met:set:\tmsg:,SET {rest}  \n" +
			"msg:,hey\tpat:,L,a,<li id=a5>Epsilon</li>  \n" +
			"msg:,del:\tmsg:,DEL {rest}  \n";

		static HtmlNodeCollection Rows(RichList l) { return Ui.Get(l, "list") as HtmlNodeCollection; }

		static void Enter(App app, RichList l, int i, Keys k)
		{
			Idle(app);
			// An i of -1 keeps the current selection, as used after a sub-list opens.
			if (i >= 0)
				l.Selection = i;
			// Dialog keys are taken before the list sees them, unless the list claims them.
			Message m = Message.Create(l.Handle, 0x100, (IntPtr)(int)k, IntPtr.Zero);
			if (!l.PreProcessMessage(ref m))
				Ui.Call(l, "OnKeyDown", new KeyEventArgs(k));
		}

		[Fact]
		public void RichListShowsItemsWithHeadAndTailAndRoutesSelections()
		{
			using (App app = Open(ListRules))
			{
				RichList l = app.Get("richList") as RichList;
				app.Wait(() => l.Items.ID == "L" && l.Visible, "rich list");
				Assert.Equal(4, Rows(l).Count);
				Assert.Equal("HEAD line", (Ui.Get(l, "head") as HtmlNode).InnerHtml);
				Assert.Equal("TAIL line", (Ui.Get(l, "tail") as HtmlNode).InnerHtml);

				Enter(app, l, 0, Keys.Enter);
				// Alpha, through L's onsel=sub, loads a1's two rows; Left returns to L.
				app.Wait(() => l.Items.ID == "a1" && Rows(l).Count == 2, "sub list");
				Assert.Equal("Sub one", (Rows(l)[0] as HtmlNode).InnerHtml);
				Enter(app, l, -1, Keys.Left);
				app.Wait(() => l.Items.ID == "L", "back to the list");

				Enter(app, l, 2, Keys.Enter);
				See(app, "SET a3=t");
				Enter(app, l, 3, Keys.Enter);
				// Delta's send:hey triggers msg:,hey, which appends a5 to L, giving five rows.
				app.Wait(() => Rows(l).Count == 5, "item appended by send:");
				Enter(app, l, 1, Keys.Enter);
				// Beta's onsel=newpage opens its own page and hides the list.
				See(app, "Beta page");
				Assert.False(l.Visible);
			}
		}

		[Fact]
		public void RichListContextMenuItemsActOnTheSelectedItem()
		{
			using (App app = Open(ListRules))
			{
				RichList l = app.Get("richList") as RichList;
				app.Wait(() => l.CustomContextMenu != null && Rows(l).Count == 4, "list with its menu");
				Menu.MenuItemCollection menu = l.CustomContextMenu.MenuItems;
				Assert.Equal("Delete", menu[0].Text);
				// a tap on the second row with nothing selected, while rows have a detail line
				int row = (int)Ui.Get(l, "font_height");
				l.Selection = -1;
				Ui.Call(l, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, (int)Ui.Get(l, "HeadingHeight") + row * 3 / 2, 0));
				// Clears the mouse capture the control took on mouse down.
				l.Capture = false;
				Assert.Equal(1, l.Selection);

				l.Selection = 0;
				// Mark (do=set:read) on row 0 sets its class to read; Send del on row 3 sends del:
				// with a4, which is answered DEL a4.
				menu[1].PerformClick();
				Assert.Equal("read", (Rows(l)[0] as HtmlNode).Attributes["class"].Value);
				l.Selection = 3;
				menu[3].PerformClick();
				See(app, "DEL a4");
				Idle(app);
				l.Selection = 0;
				// Delete removes a1, leaving three rows with a2 first; Open (do=new:) on a2 then
				// shows Beta page.
				menu[0].PerformClick();
				Assert.Equal(3, Rows(l).Count);
				Assert.Equal("a2", (Rows(l)[0] as HtmlNode).Attributes["id"].Value);
				l.Selection = 0;
				menu[2].PerformClick();
				See(app, "Beta page");
			}
		}

		[Fact]
		public void ServerActionsCreditsClearNewPageAndMethods()
		{
			// Key 1's rule answers with an act for 3 credits, and once it is approved
			// met:approved: echoes APPROVED 3. Key 7 fires three msg:,x rules in order: a patch
			// creating e1, an act calling e1.expire(1) and c1.setview(0,0,60,60), then AFTER X.
			// Key 2 must reach the extra service add as start:buy:3,svc, whose rule echoes BUY
			// 3,svc.
			string rules =
				"met:sectreq:#home\tpat:#home,,r,ACTS <canvas id=c1>c red; r 1,1,5,5;</canvas> <resp t=choice><option key=1 send=a1><option key=2 send=a2><option key=3 send=c><option key=4 send=n><option key=7 send=x></resp>  \n" +
				"msg:,a1\tact:a10:3,Buy the tune for 3 credits\n" +
				"msg:,a2\tact:a1:3,Buy the tune for 3 credits\n" +
				"met:approved:\tmsg:,APPROVED {rest}  \n" +
				"msg:,c\tact:c\n" +
				"msg:,c\tmsg:,CLEARED<resp t=choice><option key=2 send=a2></resp>  \n" +
				"msg:,n\tact:n\n" +
				"msg:,n\tmsg:,NEW PAGE  \n" +
				"msg:,x\tpat:e1,,r,temp  \n" +
				"msg:,x\tact:xe1.expire(1);c1.setview(0,0,60,60)\n" +
				"msg:,x\tmsg:,AFTER X  \n";
			using (App app = Open(rules, "add", "start:buy:\tmsg:,BUY {rest}  \n"))
			{
				See(app, "ACTS");
				Ui.OnDialog<ConfirmCreditsForm>(f => Ui.Call(f, "yesMenu_Click", null, null));
				Key(app, '1');
				See(app, "APPROVED 3");

				Key(app, '7');
				See(app, "AFTER X");
				System.Collections.Hashtable cache = (app.Get("curr_chat_with") as LANDELOR).cache;
				// setview set c1's view width to 60, and expire(1) must mark e1 as needing
				// download again.
				Assert.Equal(60f, (cache["c1"] as Canvas).CurrView.Width);
				app.Wait(() => (cache["e1"] as Section).NeedsDownloading, "e1 expired");

				Key(app, '4');
				See(app, "NEW PAGE");
				// act:n starts a new page, so ACTS is gone; sendMenu goes back to it.
				Assert.DoesNotContain("ACTS", app.Shown);
				app.Call("sendMenu_Click", null, null);
				See(app, "ACTS");

				Key(app, '3');
				See(app, "CLEARED");
				// act:c clears the page before CLEARED is shown, so ACTS is gone.
				Assert.DoesNotContain("ACTS", app.Shown);

				Key(app, '2');
				See(app, "BUY 3,svc");
				Assert.Equal("Add a LANDELOR", app.Form.Text);
			}
		}
	}
}
