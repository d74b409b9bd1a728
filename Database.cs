/*
 * Keeps the directory of LANDELOR entries, keyed by lowercased id, together with a user id, a
 * password and the saved alerts, all in the executable's folder. Load reads dir.txt: a first line
 * "user,password", then one comma line per entry. Each entry line holds id, display text, online
 * icon, offline icon, sound, display position and three 0/1 flags. Save writes the same nine-field
 * layout. When an entry arrives with no position, Add gives it the next one, and Remove closes the
 * gap it leaves. Alerts are .alt files in an alert subfolder, each holding the sender id on its
 * first line and then the message.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Drawing;

namespace Viewer
{
	/// <summary>
	/// Summary description for Database.
	/// </summary>
	public class Database : Hashtable
	{
		public string UserID = null;
		public string Password = null;
		public Sound default_sound = null;
		public AlertDB Alerts = new AlertDB();

		public Database()
		{
		}

		public void Load()
		{
			string my_folder = Database.GetMyFolder();
			string dir_file = Path.Combine(my_folder, "dir.txt");
			// If default.wav is missing, default_sound stays null; it is the fallback used when an
			// entry's named sound file is missing.
			try
			{ default_sound = new Sound("default.wav"); }
			catch (FileNotFoundException) { }
			if (File.Exists(dir_file))
			{
				using (FileStream fs = File.OpenRead(dir_file))
				{
					StreamReader r = new StreamReader(fs);
					string line = r.ReadLine();
					// The first line must hold at least two comma fields, or reading the password
					// throws.
					string[] fields = line.Split(',');
					this.UserID = fields[0];
					this.Password = fields[1];
					while (null != (line = r.ReadLine()))
					{
						fields = line.Split(',');
						// The two-argument constructor leaves disp_pos at -1 and the offline icon
						// at "@2"; LoadIcons below turns the icon names into indexes or bitmaps.
						LANDELOR s = new LANDELOR(fields[0], fields[1]);
						s.icon_name = fields[2] == "null" ? null : fields[2];
						s.icon_name_offline = fields[3] == "null" ? null : fields[3];
						// Fields after the fourth are optional. For example, "bob,Bob,null,@2"
						// loads with no sound and position -1, so Add places it last.
						if (4 < fields.Length)
						{
							try
							{ s.incoming_sound = fields[4] == "null" ? null : new Sound(fields[4]); }
							catch (FileNotFoundException)
							{ s.incoming_sound = default_sound; }
							if (5 < fields.Length)
							{
								s.disp_pos = Int32.Parse(fields[5]);
								if (6 < fields.Length)
								{
									s.deny_images = fields[6] != "0";
									// With seven fields, deny_sounds stays false; is_user is read
									// only when all nine fields are present.
									s.deny_sounds = 7 < fields.Length && fields[7] != "0";
								}
								if (8 < fields.Length)
									s.is_user = fields[8] != "0";
							}
						}
						s.LoadIcons();
						// Hashtable.Add throws on a duplicate id, and because ids are lowercased,
						// "Bob" and "bob" collide.
						this.Add(s);
					}
					fs.Close();
				}
			}
			else // create an initial default
			{
				// With no dir.txt, the table starts with a single "add" entry whose icon names are
				// "@0" and "@2", and UserID and Password stay null.
				LANDELOR o = new LANDELOR("add", "Add a LANDELOR", 0);
				try
				{ o.incoming_sound = new Sound("default.wav"); }
				catch (FileNotFoundException) { }
				Add(o);
			}
			// Alerts load after the entries because each alert's sender id is looked up in this
			// table.
			Alerts.Load(this);
		}

		public void Save()
		{
			string my_folder = Database.GetMyFolder();
			string dir_filename = Path.Combine(my_folder, "dir.txt");

			// Save calls on the same Database run one at a time.
			lock(this)
			{
				using (FileStream fs = File.Create(dir_filename))
				{
					using (StreamWriter sw = new StreamWriter(fs))
					{
						// A null UserID or Password is written as empty text; the field order must
						// match what Load reads.
						sw.Write(UserID);
						sw.Write(",");
						sw.Write(Password);
						sw.WriteLine();
						foreach (LANDELOR o in Values)
						{
							sw.Write(o.id);
							sw.Write(",");
							sw.Write(o.disp);
							sw.Write(",");
							sw.Write(null == o.icon_name ? "null" : o.icon_name);
							sw.Write(",");
							sw.Write(null == o.icon_name_offline ? "null" : o.icon_name_offline);
							sw.Write(",");
							sw.Write(null != o.incoming_sound ? o.incoming_sound.Name : "null");
							sw.Write(",");
							sw.Write(o.disp_pos.ToString());
							sw.Write(",");
							sw.Write(o.deny_images ? "1" : "0");
							sw.Write(",");
							sw.Write(o.deny_sounds ? "1" : "0");
							sw.Write(",");
							sw.Write(o.is_user ? "1" : "0");
							sw.WriteLine();
						}
						sw.Flush();
					}
					fs.Close();
				}
			}
		}

		/// <summary>
		/// Lookup uses the id exactly as given, and stored ids are lowercase, so "Bob" returns null
		/// where "bob" would match.
		/// </summary>
		public new LANDELOR this[string id]
		{
			get
			{
				return base[id] as LANDELOR;
			}
		}

		/// <summary>
		/// Scans for the entry at display position i and throws if no entry holds it.
		/// </summary>
		public LANDELOR this[int i]
		{
			get
			{
				foreach (LANDELOR o in Values)
					if (o.disp_pos == i)
						return o;
				throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Removing the entry at position 2 out of 0..4 moves the entries at 3 and 4 to 2 and 3.
		/// </summary>
		public new void Remove(LANDELOR s)
		{
			int del = s.disp_pos;
			base.Remove(s.id);
			foreach (LANDELOR o in Values)
				if (o.disp_pos > del)
					o.disp_pos--;
		}

		/// <summary>
		/// A negative position becomes Count, so with three entries the new one gets position 3.
		/// </summary>
		public new void Add(LANDELOR s)
		{
			if (s.disp_pos < 0)
				s.disp_pos = this.Count;
			base.Add(s.id, s);
		}

		#region free functions

		public static string GetMyFolder()
		{
			// The calling assembly's code base is a URI, so it is turned into a local path before
			// its directory is taken.
			string my_folder = Assembly.GetCallingAssembly().GetName().CodeBase;
			my_folder = new Uri(my_folder).LocalPath;
			return Path.GetDirectoryName(my_folder);
		}

		#endregion

		/// <summary>
		/// Returns the first entry whose online icon index matches, or null. Hashtable order is
		/// unspecified, so which entry wins among duplicates is too.
		/// </summary>
		public LANDELOR FindByIconIdx(int idx)
		{
			foreach (LANDELOR s in Values)
				if (s.icon_idx == idx)
					return s;
			return null;
		}
	}

	public class LANDELOR
	{
		public string id;
		public string disp;
		public string icon_name = null;
		public string icon_name_offline = null;
		public int icon_idx;
		public int icon_idx_offline;
		public int disp_pos;
		public bool online = false;
		public Sound incoming_sound = null;
		public Bitmap icon = null;
		public Bitmap icon_offline = null;
		public bool deny_images = false;
		public bool deny_sounds = false;
		public bool is_user = false;
		public Hashtable cache = new Hashtable();

		public LANDELOR(string id, string disp, int idx)
		{
			this.id = id.ToLower();
			this.disp = disp;
			this.icon_idx = idx;
			this.icon_idx_offline = 2;
			this.disp_pos = -1;
			this.icon_name = '@' + idx.ToString();
			this.icon_name_offline = '@' + icon_idx_offline.ToString();
		}

		public LANDELOR(string id, string disp)
		{
			this.id = id.ToLower();
			this.disp = disp;
			this.icon_idx = 1;
			this.icon_idx_offline = 2;
			this.icon_name_offline = "@2";
			this.disp_pos = -1;
		}

		public static Bitmap SaveIcon(string obj_id, byte[] bytes)
		{
			// Names carrying a directory part, and "." or "..", are rejected, so the file lands
			// directly in the executable's folder.
			if (null == obj_id || 0 == obj_id.Length || Path.GetFileName(obj_id) != obj_id
				|| obj_id == "." || obj_id == "..")
				throw new ArgumentException("Invalid icon name", "obj_id");
			string my_folder = Database.GetMyFolder();
			using (FileStream fs = File.Create(Path.Combine(my_folder, obj_id)))
			{
				fs.Write(bytes, 0, bytes.Length);
				fs.Close();
			}
			// The bytes are decoded only after the file is written, so bytes that are not an image
			// are still saved before this throws.
			return new Bitmap(new MemoryStream(bytes));
		}

		internal void LoadIcons()
		{
			string my_folder = Database.GetMyFolder();
			if (null != this.icon_name)
			{
				// "@3" sets the index to 3; any other name is a file in the executable's folder,
				// and a missing file leaves the bitmap null.
				if (this.icon_name[0] == '@')
					this.icon_idx = Int32.Parse(this.icon_name.Substring(1));
				else
				{
					try
					{
						using (FileStream fs = File.OpenRead(Path.Combine(my_folder, this.icon_name)))
						{
							this.icon = new Bitmap(fs);
							fs.Close();
						}
					}
					catch (FileNotFoundException) { }
				}
			}
			if (null != this.icon_name_offline)
			{
				if (this.icon_name_offline[0] == '@')
					this.icon_idx_offline = Int32.Parse(this.icon_name_offline.Substring(1));
				else
				{
					try
					{
						using (FileStream fs = File.OpenRead(Path.Combine(my_folder, this.icon_name_offline)))
						{
							this.icon_offline = new Bitmap(fs);
							fs.Close();
						}
					}
					catch (FileNotFoundException) { }
				}
			}

		}
	}

	/// <summary>
	/// Summary description for Alert.
	/// </summary>
	public class Alert
	{
		string file_name;
		public string FileName
		{
			get{return file_name;}
		}

		public Alert(string fname)
		{
			file_name = fname;
			this.Msg = null;
			this.From = null;
		}

		public Alert(string fname, LANDELOR f, string msg)
		{
			file_name = fname;
			this.From = f;
			this.Msg = msg;
		}

		public string Title
		{
			get
			{
				// With a title element, its text is returned as is, with no length cap. Otherwise
				// tags are stripped and line breaks become spaces. Only &quot; &lt; &gt; are
				// decoded, other entities are dropped, and the result is capped at 80 characters.
				// "a&amp;b<br>c" gives "abc".
				int by = this.Msg.IndexOf("<title>");
				System.Text.StringBuilder s = new System.Text.StringBuilder(80);

				if (by < 0)
				{
					by = 0;
					while (s.Length < 80 && by < this.Msg.Length)
					{
						// Each pass copies text up to the next '<', then skips the tag.
						int m = this.Msg.IndexOf('<', by);
						if (m < 0)
							m = this.Msg.Length;
						while (s.Length < 80 && by < m)
						{
							if (this.Msg[by] == '\r' || this.Msg[by] == '\n')
								s.Append(' ');
							else if (this.Msg[by] == '&')
							{
								// An '&' with no later ';' is copied literally; otherwise the name
								// between them is looked up and by jumps to the ';'.
								int ey = this.Msg.IndexOf(';', by);
								if (ey < 0)
									s.Append(this.Msg[by]);
								else
								{
									++by;
									string escape = this.Msg.Substring(by, ey - by);
									if (escape == "quot")
										s.Append('"');
									else if (escape == "lt")
										s.Append('<');
									else if (escape == "gt")
										s.Append('>');
									by = ey;
								}
							}
							else
								s.Append(this.Msg[by]);
							++by;
						}
						// A '<' with no closing '>' runs to the end and ends the scan.
						while (by < this.Msg.Length && this.Msg[by] != '>')
							++by;
						if (by < this.Msg.Length)
							++by;
					}
				}
				else
				{
					by += 7;
					int ey = this.Msg.IndexOf("</title>", by);
					if (ey < 0)
						ey = this.Msg.Length;
					s.Append(this.Msg.Substring(by, ey - by));
				}
				return s.ToString();
			}
		}

		public void Save()
		{
			// make sure the alert directory exists
			string my_folder = Database.GetMyFolder();
			string path = Path.Combine(my_folder, "alert");
			try { Directory.CreateDirectory(path); }
			catch (IOException) { }

			// The layout is the sender id on one line and the message after it, which is what
			// AlertDB.Load reads back.
			FileStream fs = File.Create(this.FileName);
			using (StreamWriter sw = new StreamWriter(fs))
			{
				sw.Write(this.From.id);
				sw.WriteLine();
				sw.Write(this.Msg);
				sw.Flush();
			}
			fs.Close();
		}

		/// <summary>
		/// Get rid of a message.
		/// </summary>
		public void Delete()
		{
			File.Delete(file_name);
		}

		public string Msg;
		public LANDELOR From;
	}

	public class AlertDB : ArrayList
	{
		Random random = new Random();

		public void Add(Alert a)
		{
			base.Add(a);
		}

		/// <summary>
		/// The alert leaves the list before its file is deleted, so a failed delete still removes
		/// it from the list.
		/// </summary>
		public void DeleteAt(int idx)
		{
			Alert a = this[idx] as Alert;
			RemoveAt(idx);
			a.Delete();
		}

		public Alert CreateNew()
		{
			string my_folder = Database.GetMyFolder();
			string path = Path.Combine(my_folder, "alert");
			try { Directory.CreateDirectory(path); }
			catch (IOException) { }
			string file_name;
			// Random names such as "12345.alt" are tried until one is unused, and the empty file
			// then claims the name.
			do
			{
				int i = random.Next();
				file_name = Path.Combine(path, i.ToString() + ".alt");
			}
			while (File.Exists(file_name));
			using (FileStream fs = File.Create(file_name))
				fs.Close();
			return new Alert(file_name);
		}

		internal void Load(Database database)
		{
			try
			{
				string my_folder = Database.GetMyFolder();
				string path = Path.Combine(my_folder, "alert");
				// A missing alert folder throws DirectoryNotFoundException, which is caught below
				// and leaves the list empty.
				string[] alerts = Directory.GetFiles(path, "*.alt");
				if (null != alerts && alerts.Length > 0)
				{
					foreach (string f in alerts)
					{
						FileStream fs = File.OpenRead(f);
						using (StreamReader sr = new StreamReader(fs))
						{
							string s = sr.ReadLine();
							if (null == s || s.Length == 0)
								continue; // allow quick clears
							// Files with an empty first line, or whose sender id is not in the
							// database, are skipped.
							LANDELOR from = database[s];
							if (null != from)
							{
								string msg = sr.ReadToEnd();
								this.Add(new Alert(f, from, msg));
							}
						}
						fs.Close();
					}
				}
			}
			catch (DirectoryNotFoundException) { }
		}
	}
}
