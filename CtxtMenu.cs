/*
 * Builds a context menu with one item per li node of a section, a "-" separator for
 * type="separator" or the node's inner HTML otherwise, and raises Select with the clicked item's
 * node.
 */
using System;
using System.Windows.Forms;
using OpenNETCF;
using System.IO.Compression;


namespace Viewer
{
	public class CtxtMenu : System.Windows.Forms.ContextMenu
	{
		public event CtxtMenuSelect Select;

		private HtmlNodeCollection items;

		public CtxtMenu(Section sect)
		{
			items = sect.SelectNodes("//li");
			foreach (HtmlNode node in items)
			{
				MenuItem mi = new MenuItem();
				HtmlAttribute typ = node.Attributes["type"];
				if (typ != null && typ.Value == "separator")
				{
					mi.Text = "-";
				}
				else
				{
					mi.Text = node.InnerHtml;
				}
				mi.Click += new System.EventHandler(this.mi_Click);
				MenuItems.Add(mi);
			}
		}

		private void mi_Click(object sender, System.EventArgs e) 
		{
			// The menu position equals the node's position because the constructor adds exactly
			// one item per node, in order.
			int idx = MenuItems.IndexOf(sender as MenuItem);
			if(Select != null)
				Select(items[idx] as HtmlNode);
		}
	}
}
