/*
 * A small HTML object model: a document holding a root node built from source text, attributes
 * looked up by name, and a plain list for nodes.
 */
using System.Collections;

namespace Viewer
{
	public class HtmlDocument
	{
		public HtmlNode DocumentNode;

		public HtmlDocument()
		{
		}

		public void LoadHtml(string h)
		{
			DocumentNode = new HtmlNode(h);
		}
	}

	public class HtmlAttribute
	{
		public string Name;
		public string Value;
	}

	public class HtmlAttributeList
	{
		internal Hashtable cont = new Hashtable();

		public HtmlAttributeList()
		{
		}

		public void Add(HtmlAttribute a)
		{
			// Add throws on a duplicate name, while the indexer's setter replaces the entry; a
			// missing name reads as null.
			cont.Add(a.Name, a);
		}

		public HtmlAttribute this[string name]
		{
			get
			{
				return cont[name] as HtmlAttribute;
			}
			set
			{
				cont[name] = value;
			}
		}

		public void Remove(HtmlAttribute def)
		{
			cont.Remove(def.Name);
		}
	}

	public class HtmlNodeCollection : ArrayList
	{
		public HtmlNodeCollection()
		{
		}
	}
}
