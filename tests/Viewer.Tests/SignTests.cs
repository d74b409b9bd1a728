/*
 * Drives the main form through App: preferences are checked and saved, then read by a newly
 * created form; a member signs in by key; a wrong password is refused; and an anonymous sign-in
 * passes a lobby page to a signup that writes dir.txt. Each test creates App in a using block so
 * it is disposed at the end. Waits poll a condition through app.Wait, and the label names what was
 * awaited.
 */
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
				// Filled inside the handlers and asserted only after the dialog has closed.
				string refused = null, reopened = null;
				// Starts as OK, so reading None later proves the first click left the modal form
				// open instead of closing it.
				DialogResult after_refusal = DialogResult.OK;
				Ui.OnDialog<PrefsForm>(pf =>
				{
					// The refusal message box is answered with OK, and its text is recorded.
					Ui.OnMessageBox(DialogResult.OK, text => refused = text);
					(Ui.Get(pf, "busyTxt") as TextBox).Text = "ab";
					(Ui.Get(pf, "reconCombo") as ComboBox).SelectedIndex = 2;
					(Ui.Get(pf, "okBtn") as Button).PerformClick();
					after_refusal = pf.DialogResult;
					(Ui.Get(pf, "busyTxt") as TextBox).Text = "Back <soon>";
					(Ui.Get(pf, "okBtn") as Button).PerformClick();
				});
				app.Call("DoPrefs");
				Assert.Equal("Busy Message is too short", refused);
				Assert.Equal(DialogResult.None, after_refusal);

				// The new form must load what the first dialog saved.
				MainForm second = App.NewForm();
				Prefs p = Ui.Get(second, "prefs") as Prefs;
				Ui.OnDialog<PrefsForm>(pf =>
				{
					reopened = (Ui.Get(pf, "busyTxt") as TextBox).Text;
					(Ui.Get(pf, "okBtn") as Button).PerformClick();
				});
				Ui.Call(second, "DoPrefs");
				second.Close();
				Assert.Equal("Back <soon>", reopened);
				Assert.Equal(180, p.ReconnInterval);
				// The saved message holds < and > as entities, while the text box shows them
				// plain.
				Assert.Equal("Back &lt;soon&gt;", p.BusyMsg);
			}
		}

		[Fact]
		public void MemberSignsInToTheContactsScreen()
		{
			using (App app = new App("alice,alice\n" + App.AddContact))
			{
				// Pressing key '1' on signView signs in; the Menu mode marks success.
				Ui.Call(app.Get("signView"), "OnKeyPress", new KeyPressEventArgs('1'));
				app.Wait(() => app.Mode == MainMode.Menu, "sign in by key 1");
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
				// The sign-in menu turns enabled again once the reply is in, so the label is read
				// only after that.
				app.Wait(() => (app.Get("signInMenu") as MenuItem).Enabled, "sign-in answered");
				Assert.Equal("Authorization Failed!", msg.Text);
				Assert.True(msg.Visible);
				// A refused sign-in leaves the form in Sign mode.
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
				// The sent name "carol" fills both {rest} slots of the signup command, giving the
				// id carol and the password pwcarol.
				Assert.StartsWith("carol,pwcarol", File.ReadAllText(Path.Combine(App.Folder, "dir.txt")));
			}
		}
	}
}
