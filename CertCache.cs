/*
 * Keeps certificate XML definitions keyed by id, each with a modification time, and stores them in
 * an XML file. LoadFrom expects every child of the root to be a cert element with id and date
 * attributes and keeps its inner XML. SaveTo writes the same shape back under a doc root. A
 * missing file leaves the table unchanged.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace Viewer
{
	/// <summary>
	/// Summary description for CertCache.
	/// </summary>
	public class CertCache : Hashtable
	{
		public CertCache()
		{
		}

		public void LoadFrom(string filename)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				// With no resolver, loading does not fetch external resources that the file refers
				// to.
				doc.XmlResolver = null;
				using (FileStream fs = File.OpenRead(filename))
					doc.Load(fs);
				foreach (XmlNode c in doc.DocumentElement)
				{
					if (c.Name != "cert")
						throw new FormatException("CertCache corrupted");
					PublicKeyCert k = new PublicKeyCert();
					XmlAttribute id = c.Attributes["id"];
					XmlAttribute date = c.Attributes["date"];
					// The date is read with DateTime.Parse, and SaveTo writes it with ToString;
					// both use the current culture.
					k.ModDate = DateTime.Parse(date.Value);
					k.XmlDef = c.InnerXml;
					// Loaded entries merge into the table, and a repeated id replaces the earlier
					// entry.
					this[id.Value] = k;
				}
			}
			catch (FileNotFoundException)
			{
				; // it's a corner case, and it would be a waste to look for trouble on this.
			}
		}

		public void SaveTo(string filename)
		{
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement("doc"));
			foreach (DictionaryEntry e in this)
			{
				XmlElement element = doc.CreateElement("cert");
				element.SetAttribute("id", e.Key as string);
				PublicKeyCert cert = e.Value as PublicKeyCert;
				element.SetAttribute("date", cert.ModDate.ToString());
				element.InnerXml = cert.XmlDef;
				doc.DocumentElement.AppendChild(element);
			}
			doc.Save(filename);
		}

		public new PublicKeyCert this[string id]
		{
			get
			{
				return base[id] as PublicKeyCert;
			}
			set
			{
				base[id] = value;
			}
		}
	}

	public class PublicKeyCert
	{
		public DateTime ModDate;
		public string XmlDef;

		public PublicKeyCert()
		{
			// A zero file time is the lowest value FromFileTime gives, so any real modification
			// date compares later.
			this.ModDate = DateTime.FromFileTime(0);
		}
	}

}
