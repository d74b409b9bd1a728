// Stands in for the device's OpenNETCF.Windows.Forms.WebBrowser (and its Navigating event types):
// a plain control that lays out and draws the collected HTML as text, links and file images.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace OpenNETCF.Windows.Forms
{
	public class WebBrowserNavigatingEventArgs : EventArgs
	{
		public WebBrowserNavigatingEventArgs(string url) { Url = url; }

		public string Url { get; private set; }
	}

	public delegate void WebBrowserNavigatingEventHandler(object sender, WebBrowserNavigatingEventArgs e);

	public class WebBrowser : Control
	{
		class Item
		{
			public string Text, Anchor;
			public Image Img;
			public bool Bold, Space, Break, Hard;
			public int Link = -1;
			public Rectangle Box;
		}

		static Regex attr_re = new Regex(@"([\w-]+)\s*=\s*(""[^""]*""|'[^']*'|[^\s""'>]+)");
		static Graphics measure = Graphics.FromImage(new Bitmap(1, 1));
		StringBuilder src = new StringBuilder(), style = new StringBuilder();
		List<Item> items = new List<Item>();
		List<string> links = new List<string>();
		Font bold_font;
		int laid_width = -1, layout_height, scroll, sel = -1;

		public event WebBrowserNavigatingEventHandler Navigating;

		public WebBrowser()
		{
			SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
			BackColor = Color.White;
		}

		public void AddText(string s) { src.Append(s); }

		/// <summary>
		/// The style text is only gathered: nothing in layout or painting reads it, and Clear
		/// empties it. The device control, by contrast, applies the styles to the page.
		/// </summary>
		public void AddStyle(string s) { style.Append(s); }

		public void EndOfSource()
		{
			Parse(src.ToString());
			src.Length = 0;
		}

		public void Clear()
		{
			Parse("");
			src.Length = 0;
			style.Length = 0;
		}

		public int LayoutHeight { get { DoLayout(); return layout_height; } }

		public void JumpToAnchor(string name)
		{
			DoLayout();
			foreach (Item it in items)
				if (it.Anchor == name)
					ShowBox(it.Box);
		}

		protected virtual void OnNavigating(WebBrowserNavigatingEventArgs e)
		{
			if (Navigating != null)
				Navigating(this, e);
		}

		protected virtual void OnImage(WebBrowserNavigatingEventArgs e) { }

		// Follows the highlighted link (Return, also when posted through Win32Window.PostMessage).
		internal void FollowSelected()
		{
			if (sel >= 0)
				OnNavigating(new WebBrowserNavigatingEventArgs(links[sel]));
		}

		void Parse(string html)
		{
			foreach (Item it in items)
				if (it.Img != null)
					it.Img.Dispose();
			items = new List<Item>();
			links = new List<string>();
			int bold = 0, link = -1, pos = 0;
			bool space = false, skip = false;
			while (pos < html.Length) {
				int lt = html.IndexOf('<', pos);
				if (lt < 0)
					lt = html.Length;
				string[] words = html.Substring(pos, lt - pos).Split(new char[] { ' ', '\t', '\r', '\n' });
				for (int i = 0; i < words.Length && !skip; i++) {
					if (i > 0)
						space = true;
					if (words[i].Length == 0)
						continue;
					Item w = new Item();
					w.Text = WebUtility.HtmlDecode(words[i]);
					w.Bold = bold > 0;
					w.Space = space;
					w.Link = link;
					items.Add(w);
					space = false;
				}
				int gt = html.IndexOf('>', lt);
				if (gt < 0)
					break;
				pos = gt + 1;
				string tag = html.Substring(lt + 1, gt - lt - 1).Trim().TrimEnd('/');
				bool close = tag.StartsWith("/");
				string name = Regex.Match(tag, @"^/?\s*(\w+)").Groups[1].Value.ToLowerInvariant();
				Item n = new Item();
				switch (name) {
				case "br":
					n.Break = n.Hard = true;
					items.Add(n);
					break;
				case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
					bold = Math.Max(0, bold + (close ? -1 : 1));
					goto case "p";
				case "p": case "div": case "li": case "tr": case "table":
					n.Break = true;
					items.Add(n);
					break;
				case "b": case "strong":
					bold = Math.Max(0, bold + (close ? -1 : 1));
					break;
				case "td": case "th":
					space = true;
					break;
				case "style": case "script": case "title":
					skip = !close;
					break;
				case "a":
					link = -1;
					if (close)
						break;
					n.Anchor = Attr(tag, "name");
					if (n.Anchor != null)
						items.Add(n);
					string href = Attr(tag, "href");
					if (href != null) {
						links.Add(href);
						link = links.Count - 1;
					}
					break;
				case "img":
					string s = Attr(tag, "src");
					if (s != null && s.StartsWith("file://") && File.Exists(s.Substring(7))) {
						try {
							n.Img = Image.FromStream(new MemoryStream(File.ReadAllBytes(s.Substring(7))));
						}
						catch (Exception) {
							break;
						}
						n.Space = space;
						n.Link = link;
						items.Add(n);
						space = false;
					}
					break;
				}
			}
			sel = -1;
			scroll = 0;
			laid_width = -1;
			Invalidate();
		}

		static string Attr(string tag, string name)
		{
			foreach (Match m in attr_re.Matches(tag))
				if (m.Groups[1].Value.ToLowerInvariant() == name)
					return WebUtility.HtmlDecode(m.Groups[2].Value.Trim('"', '\''));
			return null;
		}

		Font ItemFont(Item it) { return it.Bold ? bold_font : Font; }

		void DoLayout()
		{
			int width = Math.Max(ClientSize.Width, 1);
			if (laid_width == width)
				return;
			laid_width = width;
			if (bold_font != null)
				bold_font.Dispose();
			bold_font = new Font(Font, FontStyle.Bold);
			int fh = Font.Height, space_w = fh / 4;
			int x = 0, y = 0, lh = 0, first = 0;
			for (int i = 0; i <= items.Count; i++) {
				Item it = i < items.Count ? items[i] : null;
				int w = 0, h = fh;
				if (it != null && it.Img != null) {
					w = Math.Min(it.Img.Width, width);
					h = it.Img.Height * w / Math.Max(it.Img.Width, 1);
				}
				else if (it != null && it.Text != null)
					w = (int)Math.Ceiling(measure.MeasureString(it.Text, ItemFont(it), PointF.Empty, StringFormat.GenericTypographic).Width);
				int sp = it != null && it.Space && x > 0 ? space_w : 0;
				bool hard = it != null && it.Hard;
				if (it == null || it.Break || (x > 0 && x + sp + w > width)) {
					if (x > 0 || lh > 0 || hard) {
						for (int j = first; j < i; j++)
							if (items[j].Anchor == null)
								items[j].Box.Y = y + lh - items[j].Box.Height;
						y += Math.Max(lh, hard ? fh : 0);
					}
					x = lh = sp = 0;
					first = i;
					if (it == null || it.Break)
						continue;
				}
				if (it.Anchor != null) {
					it.Box = new Rectangle(x, y, 0, fh);
					continue;
				}
				it.Box = new Rectangle(x + sp, y, w, h);
				x += sp + w;
				lh = Math.Max(lh, h);
			}
			layout_height = y;
			ShowBox(Rectangle.Empty);
		}

		void ShowBox(Rectangle r)
		{
			if (r.Height > 0 && r.Top < scroll)
				scroll = r.Top;
			else if (r.Bottom > scroll + ClientSize.Height)
				scroll = r.Bottom - ClientSize.Height;
			scroll = Math.Max(0, Math.Min(scroll, layout_height - ClientSize.Height));
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			DoLayout();
			Graphics g = e.Graphics;
			foreach (Item it in items) {
				Rectangle r = it.Box;
				r.Offset(0, -scroll);
				if ((it.Text == null && it.Img == null) || !r.IntersectsWith(e.ClipRectangle))
					continue;
				if (it.Link >= 0 && it.Link == sel)
					g.FillRectangle(SystemBrushes.Highlight, r);
				if (it.Img != null)
					g.DrawImage(it.Img, r);
				else {
					Color c = it.Link < 0 ? ForeColor : it.Link == sel ? SystemColors.HighlightText : Color.Blue;
					using (Brush b = new SolidBrush(c))
						g.DrawString(it.Text, ItemFont(it), b, r.Location, StringFormat.GenericTypographic);
					if (it.Link >= 0)
						using (Pen p = new Pen(c))
							g.DrawLine(p, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
				}
			}
			base.OnPaint(e);
		}

		protected override void OnResize(EventArgs e)
		{
			laid_width = -1;
			base.OnResize(e);
		}

		protected override void OnFontChanged(EventArgs e)
		{
			laid_width = -1;
			base.OnFontChanged(e);
		}

		protected override bool IsInputKey(Keys k)
		{
			return k == Keys.Up || k == Keys.Down || k == Keys.Return || base.IsInputKey(k);
		}

		// Like the device's page viewer, raises no KeyPress of its own: MyBrowser makes them from key releases.
		protected override bool ProcessKeyEventArgs(ref Message m)
		{
			const int WM_CHAR = 0x0102;
			return m.Msg == WM_CHAR || base.ProcessKeyEventArgs(ref m);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) {
				int d = e.KeyCode == Keys.Down ? 1 : -1;
				if (sel + d >= 0 && sel + d < links.Count) {
					sel += d;
					foreach (Item it in items)
						if (it.Link == sel) {
							ShowBox(it.Box);
							break;
						}
				}
				else
					ShowBox(new Rectangle(0, scroll + d * Font.Height, 0, ClientSize.Height));
			}
			else if (e.KeyCode == Keys.Return)
				FollowSelected();
			base.OnKeyDown(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			Focus();
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			foreach (Item it in items) {
				Rectangle r = it.Box;
				r.Offset(0, -scroll);
				if (it.Link >= 0 && r.Contains(e.Location)) {
					sel = it.Link;
					Invalidate();
					OnNavigating(new WebBrowserNavigatingEventArgs(links[sel]));
					break;
				}
			}
			base.OnMouseUp(e);
		}
	}
}
