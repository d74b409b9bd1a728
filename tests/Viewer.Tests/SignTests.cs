using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Viewer.Tests
{
	public class SignTests
	{
		[Fact]
		public void PreferencesAreSavedAndReadBackAtTheNextStart()
		{
			using (App app = new App(null))
			{
				string refused = null;
				Ui.OnDialog<PrefsForm>(pf =>
				{
					Ui.OnMessageBox(DialogResult.OK, text => refused = text);
					(Ui.Get(pf, "busyTxt") as TextBox).Text = "ab";
					(Ui.Get(pf, "okBtn") as Button).PerformClick();
				});
				app.Call("DoPrefs");
				Assert.Equal("Busy Message is too short", refused);
				Assert.False(File.Exists(Path.Combine(App.Folder, "prefs.txt")) && File.ReadAllText(Path.Combine(App.Folder, "prefs.txt")).StartsWith("ab"));
				Ui.OnDialog<PrefsForm>(pf =>
				{
					(Ui.Get(pf, "busyTxt") as TextBox).Text = "Back <soon>";
					(Ui.Get(pf, "okBtn") as Button).PerformClick();
				});
				app.Call("DoPrefs");

				MainForm second = App.NewForm();
				Prefs p = Ui.Get(second, "prefs") as Prefs;
				second.Close();
				Assert.Equal("Back &lt;soon&gt;", p.BusyMsg);
			}
		}

		[Fact]
		public void MemberSignsInToTheContactsScreen()
		{
			using (App app = new App("alice,alice\n" + App.AddContact))
			{
				app.SignIn(MainMode.Menu);
				Assert.Equal("My LANDELOR's", app.Form.Text);
				ListView contacts = app.Get("mainView") as ListView;
				Assert.Equal("Add a LANDELOR", contacts.Items[0].Text);
			}
		}

		[Fact]
		public void WrongPasswordShowsAuthorizationFailed()
		{
			using (App app = new App("alice,wrong\n" + App.AddContact))
			{
				app.Call("signInMenu_Click", null, null);
				Label msg = app.Get("msgLabel") as Label;
				app.Wait(() => (app.Get("signInMenu") as MenuItem).Enabled, "sign-in answered");
				Assert.Equal("Authorization Failed!", msg.Text);
				Assert.True(msg.Visible);
				Assert.Equal(MainMode.Sign, app.Mode);
			}
		}

		[Fact]
		public void AnonymousSignInOpensTheLobbyAndSignupStoresTheMember()
		{
			using (App app = new App(null, "lobby", "signin\tmsg:,<title>Sign up</title>Name: <resp t=text/>  \nmsg:,\tcmd:t=signup id={rest} pass=pw{rest}\n"))
			{
				app.SignIn(MainMode.Chat);
				app.Wait(() => app.Shown.Contains("Name:"), "lobby page");
				(app.Get("textBox") as TextBox).Text = "carol";
				app.Call("DoSend");
				app.Wait(() => app.Form.Mode == MainMode.Menu, "contacts after signup");
				Assert.StartsWith("carol,pwcarol", File.ReadAllText(Path.Combine(App.Folder, "dir.txt")));
			}
		}
	}
}
