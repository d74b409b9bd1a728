using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Viewer.Tests
{
	/// <summary>
	/// The program's forms live on the test thread, which pumps their messages while it waits, so
	/// the network threads' Invoke calls run as in the program. A modal dialog is driven from a
	/// timer that ticks inside its message loop.
	/// </summary>
	public static class Ui
	{
		public static void Wait(Func<bool> cond, string what)
		{
			DateTime end = DateTime.Now.AddSeconds(15);
			while (!cond())
			{
				if (DateTime.Now > end)
					throw new TimeoutException(what);
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		/// <summary>Pumps messages for a while, for things that must not happen.</summary>
		public static void Pump(int ms)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			while (DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		/// <summary>Runs drive on the next visible form that found picks, from inside its modal loop.</summary>
		static void When(Func<Form, bool> found, Action<Form> drive)
		{
			System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
			t.Interval = 50;
			t.Tick += (s, e) =>
			{
				foreach (Form f in Application.OpenForms)
				{
					if (f.Visible && found(f))
					{
						t.Enabled = false;
						drive(f);
						return;
					}
				}
			};
			t.Enabled = true;
		}

		/// <summary>Drives the next dialog of type T that the program shows.</summary>
		public static void OnDialog<T>(Action<T> drive) where T : Form
		{
			When(f => f is T, f => drive((T)f));
		}

		/// <summary>Answers the next MessageBox with r; seen receives its text.</summary>
		public static void OnMessageBox(DialogResult r, Action<string> seen)
		{
			When(f => f.GetType().Name == "MessageBoxForm", f =>
			{
				FieldInfo fi = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				seen(fi == null ? f.Text : fi.GetValue(f) as string);
				f.DialogResult = r;
			});
		}

		public static object Get(object o, string name)
		{
			Type t = o.GetType();
			for (; t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
				if (f != null) return f.GetValue(o);
				PropertyInfo p = t.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
				if (p != null) return p.GetValue(o, null);
			}
			throw new MissingMemberException(o.GetType().Name, name);
		}

		public static object Call(object o, string name, params object[] args)
		{
			foreach (MethodInfo m in o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
				if (m.Name == name && m.GetParameters().Length == args.Length)
					return m.Invoke(o, args);
			throw new MissingMethodException(o.GetType().Name, name);
		}
	}

	/// <summary>
	/// The test host's own config file is the one Mono reads, so the program's appSettings
	/// (the web service URL from this project's App.config) are handed in here.
	/// </summary>
	class TestConfig : System.Configuration.Internal.IInternalConfigSystem
	{
		readonly System.Configuration.Internal.IInternalConfigSystem host;
		readonly System.Collections.Specialized.NameValueCollection settings = new System.Collections.Specialized.NameValueCollection();

		TestConfig(System.Configuration.Internal.IInternalConfigSystem h)
		{
			host = h;
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			doc.Load(typeof(TestConfig).Assembly.Location + ".config");
			foreach (System.Xml.XmlElement e in doc.SelectNodes("/configuration/appSettings/add"))
				settings[e.GetAttribute("key")] = e.GetAttribute("value");
		}

		public static void Install()
		{
			// The web service proxy's first use puts in a config system of its own.
			new Viewer.Server.Server();
			foreach (FieldInfo f in typeof(System.Configuration.ConfigurationManager).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
			{
				if (f.FieldType == typeof(System.Configuration.Internal.IInternalConfigSystem) && !(f.GetValue(null) is TestConfig))
					f.SetValue(null, new TestConfig(f.GetValue(null) as System.Configuration.Internal.IInternalConfigSystem));
			}
		}

		public object GetSection(string name) { return name == "appSettings" ? settings : host.GetSection(name); }
		public void RefreshConfig(string name) { host.RefreshConfig(name); }
		public bool SupportsUserConfig { get { return host.SupportsUserConfig; } }
	}

	/// <summary>
	/// A fresh program folder state, the server stand-in with the test's own data, and a
	/// MainForm shown on the UI thread. Dispose closes the form and stops the server.
	/// </summary>
	public class App : IDisposable
	{
		public static readonly string Folder = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
		public static readonly string Data = Path.Combine(Folder, "server-data");
		/// <summary>The built-in "add" contact's line in dir.txt.</summary>
		public const string AddContact = "add,Add a LANDELOR,@0,@2,default.wav,0,0,0,0\n";
		/// <summary>The service svc as the second contact's line in dir.txt.</summary>
		public const string Svc = "svc,Svc,@1,@2,default.wav,1,0,0,0\n";
		/// <summary>One stand-in for the whole run; it reads its data folder at each request.</summary>
		public static StandInServer Server;
		public MainForm Form;

		/// <param name="dir">dir.txt's text, or null for a first start.</param>
		/// <param name="services">pairs of service id and rules text.</param>
		public App(string dir, params string[] services)
		{
			TestConfig.Install();
			foreach (string f in new string[] { "dir.txt", "prefs.txt", "keys.xml" })
				File.Delete(Path.Combine(Folder, f));
			foreach (string d in new string[] { "alert", "image" })
			{
				if (Directory.Exists(Path.Combine(Folder, d)))
					Directory.Delete(Path.Combine(Folder, d), true);
			}
			Directory.CreateDirectory(Path.Combine(Folder, "image"));
			if (dir != null)
				File.WriteAllText(Path.Combine(Folder, "dir.txt"), dir);

			if (Directory.Exists(Data))
				Directory.Delete(Data, true);
			Directory.CreateDirectory(Path.Combine(Data, "services"));
			Directory.CreateDirectory(Path.Combine(Data, "files"));
			File.WriteAllText(Path.Combine(Data, "members.txt"), "alice,alice\nbob,bob\n");
			for (int i = 0; i + 1 < services.Length; i += 2)
				File.WriteAllText(Path.Combine(Data, "services", services[i] + ".txt"), services[i + 1]);
			if (Server == null)
			{
				// The web service's port from App.config, and the chat server on the next one.
				int port = new Uri(System.Configuration.ConfigurationManager.AppSettings["Viewer.Server.Server"]).Port;
				Server = new StandInServer(Data, port, port + 1);
				Server.Start();
			}
			Form = NewForm();
		}

		public static MainForm NewForm()
		{
			MainForm f = new MainForm();
			f.Show();
			return f;
		}

		/// <summary>A second program signed in as the member whose dir.txt is dir.</summary>
		public static MainForm Second(string dir)
		{
			File.WriteAllText(Path.Combine(Folder, "dir.txt"), dir);
			MainForm f = NewForm();
			Ui.Call(f, "signInMenu_Click", null, null);
			// Signed in: in Menu, or already in Incoming when a stored alert came with the sign-in.
			Ui.Wait(() => f.Mode == MainMode.Menu || f.Mode == MainMode.Incoming, "second sign in");
			return f;
		}

		/// <summary>Starts the chat with contact i of f's list, as Enter or a tap on it does.</summary>
		public static void Open(MainForm f, int i)
		{
			foreach (ListViewItem item in (Ui.Get(f, "mainView") as ListView).Items)
				item.Selected = item.Index == i;
			Ui.Call(f, "mainView_ItemActivate", null, null);
		}

		/// <summary>A digit key typed on the page as the message loop hands it on: down, char and up, each
		/// to the program's message filter first and, when it lets it pass, to the page viewer.</summary>
		public void Press(Keys digit)
		{
			MyBrowser b = Get("chatCtl") as MyBrowser;
			foreach (int msg in new int[] { 0x100, 0x102, 0x101 })
			{
				Microsoft.WindowsCE.Forms.Message m = new Microsoft.WindowsCE.Forms.Message();
				m.HWnd = b.Handle;
				m.Msg = msg;
				m.WParam = (IntPtr)(msg == 0x102 ? '0' + (digit - Keys.D0) : (int)digit);
				if (!b.PreFilterMessage(ref m))
					Ui.Call(b, "WndProc", Message.Create(b.Handle, msg, m.WParam, IntPtr.Zero));
			}
		}

		public object Get(string name) { return Ui.Get(Form, name); }
		public object Call(string name, params object[] args) { return Ui.Call(Form, name, args); }
		public void Wait(Func<bool> cond, string what) { Ui.Wait(cond, what); }
		public MainMode Mode { get { return Form.Mode; } }

		/// <summary>Signs in from the sign screen's menu and waits for the screen it leads to.</summary>
		public void SignIn(MainMode expected)
		{
			Call("signInMenu_Click", null, null);
			Wait(() => Form.Mode == expected, "sign in");
		}

		public string Shown
		{
			get { return (Ui.Get(Form, "chatCtl") as MyBrowser).CurrPageHtml ?? ""; }
		}

		public void Dispose()
		{
			Form.Close();
		}
	}
}
