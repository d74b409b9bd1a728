/*
 * Parses a small HTML-like markup into a tree of HtmlNode objects and writes it back out.
 * ParseInner scans markup, turning text runs into leaf nodes and recognised tags into element,
 * ImgNode, Section or Canvas children, while Section.Parse and FindSectEnd handle nested section
 * and canvas blocks. A Hashtable cache keyed by section ID is shared across parses, so references
 * and append or prepend updates resolve to one Section instance. SaveTo serialises the tree under
 * an HtmlFilter, and SelectNodes and PatchTags search a node's raw markup and rewrite tags in
 * place by recorded position. CalcSize and Resize compute child sizes and positions, which Render
 * then uses to draw.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Text;

namespace Viewer
{
	public partial class HtmlNode
	{
		/// <summary>
		/// Where a start tag found by SelectNodes or SelectSingleNode begins in the parent's html,
		/// and its length without the closing '&gt;' (and without a '/' before it). PatchTags
		/// replaces exactly that span, so "&lt;a b=1&gt;" at index 10 gives parse_idx 10 and
		/// parse_length 6.
		/// </summary>
		private int parse_idx = 0, parse_length = 0;

		public string Name;
		public HtmlNodeCollection ChildNodes;
		public string ID;
		public NodeLayout Layout;

		/// <summary>
		/// Raw markup or text; when non-null, InnerHtml returns it as is and SaveTo writes it in
		/// place of any children.
		/// </summary>
		protected string html = null;
		public HtmlAttributeList Attributes = null;
		/// <summary>
		/// Offset from the parent's origin, assigned by the parent's Resize and added to the origin
		/// in Render.
		/// </summary>
		protected Point Pos = new Point (0, 0);

		public HtmlNode ()
		{
		}

		/// <summary>
		/// A text node, or raw markup that SelectNodes and SelectSingleNode search in.
		/// </summary>
		public HtmlNode (string h)
		{
			html = h;
		}

		public bool HasChildNodes {
			get {
				return ChildNodes != null && ChildNodes.Count > 0;
			}
		}

		/// <summary>
		/// Returns the raw html if set, otherwise the children serialised with the Normal filter.
		/// </summary>
		public string InnerHtml {
			get {
				if (html != null)
					return html;

				StringBuilder buf = new StringBuilder ();
				if (HasChildNodes)
					foreach (HtmlNode n in ChildNodes)
						n.SaveTo (buf, HtmlFilter.Normal);

				return buf.ToString ();
			}
		}

		public void AppendChild (HtmlNode child)
		{
			if (ChildNodes == null)
				ChildNodes = new HtmlNodeCollection ();

			ChildNodes.Add (child);
		}

		/// <summary>
		/// Walks p once: text between tags becomes text nodes, recognised tags become children, and
		/// any other '&lt;' is kept as literal text. ChildNodes must already exist, so callers
		/// allocate it first (TryParse does, and the Section constructor does).
		/// </summary>
		public void ParseInner (string p, Hashtable cache)
		{
			if (ChildNodes == null)
				throw new ArgumentException ();

			int pos = 0;
			StringBuilder buf = new StringBuilder ();
			while (pos < p.Length) {
				int nstart = p.IndexOf ('<', pos);
				if (nstart < 0) {
					buf.Append (p.Substring (pos, p.Length - pos));
					break;
				} else if (nstart > pos) {
					buf.Append (p.Substring (pos, nstart - pos));
					AppendChild (new HtmlNode (buf.ToString ()));
					buf.Length = 0;
				}

				// The fixed-length probes below read up to nine characters after '<', so a '<' in
				// the last nine characters stays literal; for example, with length 12 and '<' at
				// 3, 3+9 is not below 12.
				if (nstart + 9 < p.Length) {
					// hack to avoid <li needing to flow through FindSectEnd
					if (TryParse (p, nstart, ref pos, "li", cache)
						|| TryParse (p, nstart, ref pos, "head", cache)
						|| TryParse (p, nstart, ref pos, "tail", cache)
						|| TryParse (p, nstart, ref pos, "title", cache))
						continue;

					string tag = p.Substring (nstart, 6);
					switch (tag) {
					// meta takes attributes only and has no children; pos ends just past its '>'.
					case "<meta ": {
						pos = p.IndexOf ('>', nstart);
						HtmlNode nm = new HtmlNode ();
						nm.ParseAttrs (p.Substring (nstart, pos - nstart));
						nm.Name = "meta";
						AppendChild (nm);
						pos++;
						continue;
					}
					// A self-closing resp ends at "/>". Otherwise the markup up to "</resp>" is
					// kept unparsed in html and the 7-character closer is skipped, or the rest of
					// p is taken if there is no closer.
					case "<resp ": {
						pos = p.IndexOf ('>', nstart);
						int split;
						if (p [pos - 1] == '/')
							split = pos - 1;
						else
							split = pos;
						HtmlNode nr = new HtmlNode ();
						nr.ParseAttrs (p.Substring (nstart, split - nstart));
						nr.Name = "resp";
						nr.ChildNodes = new HtmlNodeCollection ();
						if (split == pos) {
							pos = p.IndexOf ("</resp>", split);
							if (pos < 0)
								pos = p.Length;
							nr.html = p.Substring (split + 1, pos - (split + 1));
							if (pos < p.Length)
								pos += 7;
						} else {
							pos++;
						}
						AppendChild (nr);
						continue;
					}}

					tag = p.Substring (nstart, 4);
					// Only the exact four characters "<br>" match; br carries no attributes and
					// acts as a line break in layout.
					if (tag == "<br>") {
						HtmlNode nr = new HtmlNode ();
						nr.Name = "br";
						AppendChild (nr);
						pos = nstart + 4;
						continue;
					}

					tag = p.Substring (nstart, 5);
					// An img is kept only if it has a src, which is also saved in OrigSrc; either
					// way pos moves past its '>'.
					if (tag == "<img ") {
						pos = p.IndexOf ('>', nstart);
						ImgNode ni = new ImgNode ();
						ni.ParseAttrs (p.Substring (nstart, pos - nstart));
						ni.Name = "img";
						HtmlAttribute orig_src = ni.Attributes["src"];
						if (orig_src != null) {
							ni.OrigSrc = orig_src.Value;
							AppendChild (ni);
						}
						pos++;
						continue;
					}

					tag = p.Substring (nstart, 9);
					switch (tag) {
					// A section reference: its content, if any, is skipped. A reference without a
					// ref attribute is dropped. The first reference to an ID stores a placeholder
					// marked NeedsDownloading; later references reuse that cached object, so one
					// Section can sit at several places in the tree.
					case "<sect ref": {
						pos = p.IndexOf ('>', nstart);
						int split;
						if (p[pos - 1] == '/') {
							split = pos - 1;
							pos++;
						} else {
							split = pos;
							pos = p.IndexOf ("</sect>", pos);
							if (pos < 0)
								pos = p.Length;
							else
								pos += 7;
						}
						Section ns = new Section (null);
						ns.ParseAttrs (p.Substring (nstart, split - nstart));
						HtmlAttribute refid = ns.Attributes["ref"];
						if (refid == null)
							continue;
						ns.ID = refid.Value;

						Section cached = cache[ns.ID] as Section;
						if (cached == null) {
							ns.NeedsDownloading = true;
							cache.Add (ns.ID, ns);
						} else {
							ns = cached;
						}
						AppendChild (ns);
						continue;
					}
					// A full section or canvas definition: FindSectEnd finds its matching closer,
					// and Section.Parse builds it and updates the cache.
					case "<sect id=":
					case "<canvas i": {
						pos = FindSectEnd (p, nstart);
						Section ns = Section.Parse (p.Substring (nstart, pos - nstart), cache);
						AppendChild (ns);
						continue;
					}}
				}
				// No tag matched, so '<' becomes text and scanning resumes after it.
				pos = nstart;
				buf.Append ('<');
				pos++;
			}

			if (buf.Length > 0)
				AppendChild (new HtmlNode (buf.ToString ()));
		}

		/// <summary>
		/// Matches "&lt;tag" followed by '&gt;' or ' ', parses attributes if any, then recursively
		/// parses the content up to the first "&lt;/tag&gt;" after the start tag. It advances idx
		/// past the closer by 3 plus the tag length; for example, "&lt;/li&gt;" is 5. On no match
		/// it returns false and leaves idx unchanged.
		/// </summary>
		private bool TryParse (string p, int start, ref int idx, string tag, Hashtable cache)
		{
			string s = p.Substring (start + 1, tag.Length);
			char end_marker = p [start + 1 + tag.Length];
			if (s == tag && (end_marker == '>' || end_marker == ' ')) {
				HtmlNode n = new HtmlNode ();
				n.Name = tag;
				idx = p.IndexOf ('>', start);
				// Anything between "<tag" and '>' means attributes: "<li>" gives 3, which is not
				// above 3, so the list is empty; "<li a=1>" gives 7.
				if (idx - start > tag.Length + 1)
					n.ParseAttrs (p.Substring (start, idx - start));
				else
					n.Attributes = new HtmlAttributeList ();
				start = idx + 1;
				idx = p.IndexOf ("</" + tag + ">", start);
				if (idx < 0)
					idx = p.Length;

				n.ChildNodes = new HtmlNodeCollection ();
				n.ParseInner (p.Substring (start, idx - start), cache);
				if (idx < p.Length)
					idx += 3 + tag.Length;
				AppendChild (n);
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Writes one of three shapes. Raw html with a Name is wrapped in tags with attributes, and
		/// raw html without a Name is written as plain text. Otherwise it writes an element with
		/// its children, or a self-closed "/&gt;" element, except that meta and img end with a
		/// plain '&gt;'. The Forward filter drops title elements.
		/// </summary>
		public virtual void SaveTo (StringBuilder b, HtmlFilter filt)
		{
			if (html != null) {
				if (Name != null) {
					b.Append ('<');
					b.Append (Name);
					if (Attributes != null) {
						foreach (HtmlAttribute attr in Attributes.cont.Values) {
							b.Append (' ');
							b.Append (attr.Name);
							b.Append ("=\"");
							b.Append (attr.Value);
							b.Append ('"');
						}
					}
					b.Append ('>');
					b.Append (html);
					b.Append ("</");
					b.Append (Name);
					b.Append ('>');
				} else {
					b.Append (html);
				}
				return;
			}

			if (Name != null) {
				if (filt == HtmlFilter.Forward && Name == "title")
					return;

				b.Append ('<');
				b.Append (Name);
				if (Attributes != null) {
					foreach (HtmlAttribute attr in Attributes.cont.Values) {
						b.Append (' ');
						b.Append (attr.Name);
						b.Append ("=\"");
						b.Append (attr.Value);
						b.Append ('"');
					}
				}
				if (HasChildNodes) {
					b.Append ('>');
					foreach (HtmlNode n in ChildNodes)
						n.SaveTo (b, filt);
					b.Append ("</");
					b.Append (Name);
					b.Append ('>');
				} else {
					if (!(Name == "meta") && !(Name == "img"))
						b.Append ('/');
					b.Append ('>');
				}
			}
		}

		public string OuterHtml {
			get {
				StringBuilder buf = new StringBuilder (html != null ? html.Length : 0);
				SaveTo (buf, HtmlFilter.Normal);
				return buf.ToString ();
			}
		}

		/// <summary>
		/// Returns the index just past the '&gt;' of the closer that balances the opener at start,
		/// or p.Length if none balances. For "&lt;sect id=a&gt;&lt;sect
		/// id=b&gt;&lt;/sect&gt;&lt;/sect&gt;" the count goes 1, 2, 1, 0, and the result is the
		/// string's length. Moving pos four characters past each match stops the same tag from
		/// being found again.
		/// </summary>
		internal int FindSectEnd (string p, int start)
		{
			int sects = 0;
			int pos = start;

			while (pos < p.Length) {
				int nest = p.IndexOf ("<sect ", pos);
				int end = p.IndexOf ("</sect>", pos);
				int cstart = p.IndexOf ("<canvas ", pos);
				int cend = p.IndexOf ("</canvas>", pos);

				// Openers and closers are counted for sect and canvas alike, so a nested canvas
				// balances a sect. The nearest opener of either kind is compared with the nearest
				// closer of either kind.
				if (nest >= 0 || cstart >= 0) {
					if (nest < 0)
						nest = Int32.MaxValue;
					if (cstart < 0)
						cstart = Int32.MaxValue;
					if (cstart < nest)
						nest = cstart;
				}
				// With no closer of either kind left, nothing can balance, so the loop stops and
				// p.Length is returned.
				if (end >= 0 || cend >= 0) {
					if (end < 0)
						end = Int32.MaxValue;
					if (cend < 0)
						cend = Int32.MaxValue;
					if (cend < end)
						end = cend;
				} else
					break;

				// No opener of either kind remains, so the nearest closer wins the comparison
				// below.
				if (nest < 0)
					nest = Int32.MaxValue;
				if (end < 0)
					end = Int32.MaxValue;

				if (nest < end) {
					sects++;
					pos = nest + 4;
				} else {
					sects--;
					if (sects == 0)
						return p.IndexOf ('>', end) + 1;
					else
						pos = end + 4;
				}
			}

			return p.Length;
		}


		/// <summary>
		/// The first two characters of xpath are dropped, so "//img" searches for "img". In tree
		/// mode only direct children match, with recursion into Sections only, and the first hit is
		/// returned. In raw mode a detached node is built from the first "&lt;tag " in html, and
		/// for non-empty tags its inner markup runs up to the first "&lt;/tag&gt;".
		/// </summary>
		public HtmlNode SelectSingleNode (string xpath)
		{
			string tag = xpath.Remove (0, 2);
			if (html == null || HasChildNodes) {
				foreach (HtmlNode n in ChildNodes) {
					if (n.Name != null && n.Name == tag)
						return n;

					if (n is Section) {
						HtmlNode sub = n.SelectSingleNode (xpath);
						if (sub != null)
							return sub;
					}
				}

				return null;
			}

			int pidx = html.IndexOf ("<" + tag + " ");
			if (pidx < 0)
				return null;

			HtmlNode resp = new HtmlNode ();
			resp.Name = tag;
			resp.parse_idx = pidx;
			// These names, or a tag ending in "/>", are treated as having no content or closing
			// tag.
			bool isSelfClosing = tag == "img" || tag == "br" || tag == "p" || tag == "option" || tag == "meta";
			try {
				int aidx = html.IndexOf (">", pidx);
				if (html[aidx - 1] == '/') {
					isSelfClosing = true;
					aidx--;
				}
				resp.parse_length = aidx - pidx;
				resp.ParseAttrs (html.Substring (pidx, resp.parse_length));
				if (!isSelfClosing) {
					int cont = html.IndexOf ("</" + tag + ">", aidx);
					resp.html = html.Substring (aidx + 1, cont - (aidx + 1));
					resp.ChildNodes = new HtmlNodeCollection ();
				}
			} catch (ArgumentOutOfRangeException) {
				return null;
			}

			return resp;
		}

		/// <summary>
		/// h is a start tag without its '&gt;'. The name is skipped up to the first space, then
		/// name=value pairs are read: quoted values run to the next quote, unquoted ones to the
		/// next space. For example, `&lt;a href="x y" n=1` gives href "x y" and n "1". Any index
		/// exception ends parsing and keeps the pairs read so far.
		/// </summary>
		internal void ParseAttrs (string h)
		{
			Attributes = new HtmlAttributeList ();
			int pos = h.IndexOf (' ');
			try {
				while (pos < h.Length) {
					while (pos < h.Length && h[pos] == ' ')
						pos++;
					int eq = h.IndexOf ('=', pos);
					HtmlAttribute attr = new HtmlAttribute ();
					attr.Name = h.Substring (pos, eq - pos);
					pos = eq + 1;
					if (h[pos] == '"') {
						// quoted - keep going till other quote
						pos++;
						eq = h.IndexOf ('"', pos);
						attr.Value = h.Substring (pos, eq - pos);
						pos = eq + 1;
					} else {
						// unquoted - use space as delim
						eq = h.IndexOf (' ', pos);
						if (eq < 0)
							eq = h.Length;
						attr.Value = h.Substring (pos, eq - pos);
						pos = eq;
					}
					Attributes[attr.Name] = attr;
				}
			} catch(IndexOutOfRangeException) {
			} catch(ArgumentOutOfRangeException) {
			}
		}
		/// <summary>
		/// In tree mode it collects matches at every depth in document order, each node before its
		/// descendants. In raw mode it returns detached nodes for every "&lt;name" followed by
		/// '&gt;' or ' ', recording positions for PatchTags.
		/// </summary>
		public HtmlNodeCollection SelectNodes (string xpath)
		{
			// Searching by tag type sucks - ideally we'd be doing this
			// with xpath queries (ie "SelectNodes ("//response") - but
			// I don't want to have a custom implementation and we could well
			// have to switch between 2 implementations if we use plain
			// System.Xml on windows and OpenNETCF call this stuff
			string p = xpath.Remove (0, 2);
			int start = 0;
			HtmlNodeCollection nc = new HtmlNodeCollection ();

			if (html == null || HasChildNodes) {
				foreach (HtmlNode n in ChildNodes) {
					if (n.Name != null && n.Name == p)
						nc.Add (n);

					if (n is Section || n.HasChildNodes) {
						HtmlNodeCollection sub = n.SelectNodes (xpath);
						nc.AddRange (sub);
					}
				}

				return nc;
			}

			while (start < html.Length) {
				int pidx = html.IndexOf ("<" + p, start);
				if (pidx < 0)
					break;
				char next = html [pidx + p.Length + 1];
				// A bare tag: parse_length covers "<name" and leaves the '>' in place.
				if (next == '>') {
					// st - can't have attrs
					HtmlNode nn = new HtmlNode ();
					nn.Attributes = new HtmlAttributeList ();
					nn.parse_idx = pidx;
					nn.parse_length = p.Length + 1;
					nn.Name = p;
					nc.Add (nn);

					start = pidx + p.Length + 1;
				} else if (next == ' ') {
					// w/ attrs
					int aidx = html.IndexOf (">", pidx);
					// A start tag with no '>' ends the scan.
					if (aidx < 0) {
						start = html.Length;
						break;
					}
					HtmlNode nn = new HtmlNode ();
					nn.Name = p;
					nn.parse_idx = pidx;
					// Leaving out the '/' lets PatchTags keep the original "/>".
					if (html [aidx - 1] == '/')
						nn.parse_length = aidx - pidx - 1;
					else
						nn.parse_length = aidx - pidx;
					nn.ParseAttrs (html.Substring (pidx, nn.parse_length));
					nc.Add (nn);
					start = aidx + 1;
				} else {
					// something else starting w/ tag
					start = pidx + p.Length;
				}
			}
			return nc;
		}

		/// <summary>
		/// Rebuilds html by copying the text between recorded tag spans and rewriting each span
		/// from the node's current attributes, with values in double quotes. The nodes must come
		/// from searching this node's unchanged html, and they are sorted in place by position. For
		/// example, "&lt;a x=1&gt;t" with x set to 2 gives "&lt;a x=\"2\"&gt;t".
		/// </summary>
		public string PatchTags (HtmlNodeCollection tags)
		{
			StringBuilder b = new StringBuilder (html.Length);
			int pos = 0;
			tags.Sort (new PosComparer ());
			foreach (HtmlNode n in tags) {
				b.Append (html.Substring (pos, n.parse_idx - pos));

				b.Append ("<" + n.Name);
				foreach (HtmlAttribute attr in n.Attributes.cont.Values) {
					b.Append (' ');
					b.Append (attr.Name);
					b.Append ("=\"");
					b.Append (attr.Value);
					b.Append ('"');
				}
				pos = n.parse_idx + n.parse_length;
			}
			b.Append (html.Substring (pos));

			return b.ToString ();
		}

		public string PatchTag (HtmlNode tag)
		{
			HtmlNodeCollection tn = new HtmlNodeCollection ();
			tn.Add (tag);
			return PatchTags (tn);
		}

		/// <summary>
		/// Orders by parse_idx; these are string indexes, so the subtraction cannot overflow.
		/// </summary>
		private class PosComparer : IComparer {
			int IComparer.Compare (object a, object b) {
				return (a as HtmlNode).parse_idx - (b as HtmlNode).parse_idx;
			}
		}

		/// <summary>
		/// Lays children in rows that break only at br: width is the widest row sum, and height is
		/// a row's top plus its tallest item. Items 30x10 and 40x12, then br, then 20x15 give
		/// 70x27. A text leaf is its measured size with 2 added to the width.
		/// </summary>
		public virtual Size CalcSize (int parent_width, int parent_height, Graphics g, Font f)
		{
			if (HasChildNodes) {
				Size size = new Size (0, 0);

				int cw = 0, last = 0;
				foreach (HtmlNode n in ChildNodes) {
					if (n.Name == "br") {
						last = size.Height;
						cw = 0;
					} else {
						Size cs = n.CalcSize (parent_width, parent_height, g, f);
						if (last + cs.Height > size.Height)
							size.Height = last + cs.Height;
						cw += cs.Width;
						if (cw > size.Width)
							size.Width = cw;
					}
				}
				return size;
			} else if (html == null)
				return new Size (0, 0);
			else {
				SizeF sz = g.MeasureString (html, f);
				return new Size ((int) sz.Width + 2, (int) sz.Height);
			}
		}

		/// <summary>
		/// Sets Pos for direct children only, starting new rows at br and, for Flow layout, when a
		/// child would pass w. last holds the tallest item in the current row, which becomes the
		/// step down to the next row.
		/// </summary>
		public virtual void Resize (int w, int h, Graphics g, Font f)
		{
			Point pos = new Point (0, 0);
			if (HasChildNodes) {
				int last = 0;
				foreach (HtmlNode n in ChildNodes) {
					if (n.Name == "br") {
						pos.Y += last;
						last = 0;
						pos.X = 0;
					} else {
						Size cs = n.CalcSize (w, h, g, f);
						if (Layout == NodeLayout.Flow && cs.Width + pos.X > w) {
							pos.Y += last;
							last = 0;
							pos.X = 0;
						}
						n.Pos = pos;
						pos.X += cs.Width;
						if (cs.Height > last)
							last = cs.Height;
					}
				}
			}
		}

		/// <summary>
		/// Origins add up down the tree; a text leaf is drawn on one line with CR and LF turned
		/// into spaces.
		/// </summary>
		public virtual void Render (Graphics g, Point origin, Color text_color, Font font)
		{
			origin.X += Pos.X;
			origin.Y += Pos.Y;
			if (HasChildNodes) {
				foreach (HtmlNode n in ChildNodes)
					n.Render (g, origin, text_color, font);
			} else if (html != null) {
				string text = html.Replace ('\n', ' ');
				text = text.Replace ('\r', ' ');
				text = Deentitize (text);

				using (SolidBrush b = new SolidBrush (text_color))
					g.DrawString (text, font, b, origin.X, origin.Y);
			}
		}

		/// <summary>
		/// Decodes amp, quot, lt and gt; any other name between '&amp;' and the next ';' is
		/// dropped, and an '&amp;' with no later ';' is kept. For example, "a&amp;amp;b&amp;x;c"
		/// becomes "a&amp;bc".
		/// </summary>
		private string Deentitize (string s)
		{
			StringBuilder buf = new StringBuilder (s.Length);

			for (int i = 0; i < s.Length; i++) {
				char c = s [i];
				if (c == '&') {
					int idx = s.IndexOf (';', i);
					if (idx < 0) {
						buf.Append (c);
					} else {
						i++;
						string e = s.Substring (i, idx - i);
						switch (e) {
						case "amp":
							buf.Append ('&');
							break;
						case "quot":
							buf.Append ('"');
							break;
						case "lt":
							buf.Append ('<');
							break;
						case "gt":
							buf.Append ('>');
							break;
						}
						i = idx;
					}
				} else {
					buf.Append (c);
				}
			}

			return buf.ToString ();
		}


		/// <summary>
		/// Checks the ID of each direct child, recursing into Sections only.
		/// </summary>
		public bool ContainsSect (string id)
		{
			if (HasChildNodes) {
				foreach (HtmlNode n in ChildNodes) {
					if (n.ID != null && n.ID == id)
						return true;

					if (n is Section && n.ContainsSect (id))
						return true;
				}
			}
			return false;
		}

		public void Remove (HtmlNode child)
		{
			if (HasChildNodes) {
				ChildNodes.Remove (child);
			}
		}
	}

	/// <summary>
	/// Writes the src saved at parse time when forwarding and the current src otherwise; the tag
	/// always ends with a plain '&gt;'.
	/// </summary>
	public class ImgNode : HtmlNode
	{
		// we may want to patch the img src attr to point at the fs
		// hang on to the original
		public string OrigSrc = null;

		public override void SaveTo (StringBuilder b, HtmlFilter filt)
		{
			string src;
			if (filt == HtmlFilter.Forward) {
				src = OrigSrc;
			} else {
				src = Attributes ["src"].Value;
			}
			b.Append ('<');
			b.Append (Name);
			foreach (HtmlAttribute attr in Attributes.cont.Values) {
				b.Append (' ');
				b.Append (attr.Name);
				b.Append ("=\"");
				b.Append (attr.Name == "src" ? src : attr.Value);
				b.Append ('"');
			}
			b.Append ('>');
		}

		private static Bitmap bmp = null;

		public override void Render (Graphics g, Point origin, Color text_color, Font font)
		{
			HtmlAttribute src = Attributes ["src"];

			if (src.Value.StartsWith ("file://")) {
				// hack to deal w/ a single global image, which is what we have in the temp cache so far
				if (bmp == null) {
					string path = src.Value.Substring (7);
					if (File.Exists (path)) {
						try {
							bmp = new Bitmap (path);
						} catch (ArgumentException) {
							// alpha check fails
						}
					}
				}

				if (bmp != null)
					g.DrawImage (bmp, origin.X + Pos.X, origin.Y + Pos.Y);
			}
		}
	}

	/// <summary>
	/// Holds settings with defaults: echo on, secure off, scroll_to "end", min_val 1.
	/// </summary>
	public class RespType
	{
		public string type;
		public string def;
		public bool   echo;
		public bool secure;
		public HtmlNodeCollection options;
		public string scroll_to;
		public string list_id;
		public bool send_link_clicks = false;
		public float min_val = 1f;

		public RespType ()
		{
			echo = true;
			secure = false;
			scroll_to = "end";
		}
	}

	/// <summary>
	/// Its constructor allocates ChildNodes so that ParseInner can fill it, and SaveTo writes only
	/// the children, without sect tags.
	/// </summary>
	public class Section : HtmlNode
	{
		private bool needs_downloading = false;

		public string SortBy = null;

		public Section (string id)
		{
			Name = "sect";
			ID = id;
			ChildNodes = new HtmlNodeCollection ();
		}

		public bool NeedsDownloading {
			get { return needs_downloading; }
			set { needs_downloading = value; }
		}

		public override void SaveTo (StringBuilder b, HtmlFilter filt)
		{
			if (HasChildNodes) {
				foreach (HtmlNode n in ChildNodes)
					n.SaveTo (b, filt);
			}
		}

		/// <summary>
		/// Replaces every nested Section whose ID matches old.ID at any depth, without descending
		/// into the ones it replaces.
		/// </summary>
		public void SwitchSections (Section old, Section new_sect)
		{
			for (int i = 0; i < ChildNodes.Count; i++) {
				HtmlNode n = ChildNodes[i] as HtmlNode;
				if (n is Section) {
					if (n.ID == old.ID) {
						ChildNodes[i] = new_sect;
					} else {
						(n as Section).SwitchSections (old, new_sect);
					}
				}
			}
		}


		private enum SectMode
		{
			Replace,
			Append,
			Prepend,
		};

		/// <summary>
		/// html runs from "&lt;sect id=" or "&lt;canvas i" to the end of the matching closer. An id
		/// is required, otherwise a FormatException is thrown. The content lies between the first
		/// '&gt;' and the last '&lt;'; for "&lt;sect id=a&gt;hi&lt;/sect&gt;" that is "hi".
		/// </summary>
		internal static Section Parse (string html, Hashtable cache)
		{
			Section result;

			if (html.StartsWith ("<canvas"))
				result = new Canvas (null);
			else
				result = new Section (null);

			int aidx = html.IndexOf ('>');
			int split;
			if (html[aidx - 1] == '/')
				split = aidx - 1;
			else
				split = aidx;

			result.ParseAttrs (html.Substring (0, split));

			HtmlAttribute attr = result.Attributes["id"];
			if (attr == null)
				throw new FormatException ();
			result.ID = attr.Value;

			if (result is Canvas) {
				HtmlAttribute view = result.Attributes["view"];

				// ParseViewAttr runs before the children are parsed and while curr_img is still
				// null, so its Rebuild has no effect; a view that parses is removed from the
				// attributes so it is not written back.
				if (view != null && (result as Canvas).ParseViewAttr (view.Value))
					result.Attributes.Remove (view);
			}

			attr = result.Attributes["sortby"];
			if (attr != null)
				result.SortBy = attr.Value;

			// Replace, the default for any other action value, overwrites the cache entry; nodes
			// that already hold the older object are left unchanged here. Append and prepend merge
			// the children into a cached Section and return that instance instead.
			SectMode mode = SectMode.Replace;
			attr = result.Attributes["action"];
			if (attr != null) {
				if (attr.Value == "append")
					mode = SectMode.Append;
				else if (attr.Value == "prepend")
					mode = SectMode.Prepend;
			}

			// Equal means the start tag was not self-closing, so there is content to parse.
			if (aidx == split) {
				aidx++;
				split = html.Length;
				while (split > aidx) {
					split--;
					if (html[split] == '<')
						break;
				}

				string sub = html.Substring (aidx, split - aidx);
				result.ParseInner (sub, cache);
			}

			if (mode == SectMode.Replace) {
				cache[result.ID] = result;
			} else {
				Section storage = cache[result.ID] as Section;
				if (storage == null)
					cache[result.ID] = result;
				else {
					if (mode == SectMode.Append)
						storage.ChildNodes.AddRange (result.ChildNodes);
					else
						storage.ChildNodes.InsertRange (0, result.ChildNodes);
					result = storage;
				}
			}

			return result;
		}
	}


	public partial class Canvas : Section
	{
		/// <summary>
		/// The bitmap Render draws, created in CalcSize if missing, replaced on Resize and redrawn
		/// by Rebuild.
		/// </summary>
		private Bitmap curr_img = null;
		private RectangleF view;
		// need to handle alpha
		private Color BackColor = Color.Black;

		public Canvas (string id) : base (id) {}

		/// <summary>
		/// w and h are either a percentage of the parent size (w="50%" with parent width 240 gives
		/// 120) or plain pixels, and the parent size is used when the attribute is missing. A value
		/// that fails to parse leaves 0. A first bitmap is created only if the size, clipped to the
		/// parent, is positive.
		/// </summary>
		public override Size CalcSize (int parent_width, int parent_height, Graphics g, Font f)
		{
			HtmlAttribute width = Attributes["w"];
			HtmlAttribute height = Attributes["h"];
			
			Size size = new Size ();
			if (width == null)
				size.Width = parent_width;
			else {
				try {
					if (width.Value.EndsWith ("%")) {
						float pw = float.Parse (width.Value.Replace ('%', ' '));
						size.Width = (int) (parent_width * (pw / 100f));
					} else {
						size.Width = int.Parse (width.Value);
					}
				} catch (FormatException) {
				} catch (OverflowException) {
				}
			}

			if (height == null)
				size.Height = parent_height;
			else {
				try {
					if (height.Value.EndsWith ("%")) {
						float ph = float.Parse (height.Value.Replace ('%', ' '));
						size.Height = (int) (parent_height * (ph / 100f));
					} else {
						size.Height = int.Parse (height.Value);
					}
				} catch (FormatException) {
				} catch (OverflowException) {
				}
			}

			if (curr_img == null) {
				int bw = Math.Min (size.Width, parent_width);
				int bh = Math.Min (size.Height, parent_height);
				if (bw > 0 && bh > 0) {
					curr_img = new Bitmap (bw, bh);
					using (Graphics g2 = Graphics.FromImage (curr_img)) {
						g2.Clear (BackColor);
					}
				}
			}

			return size;
		}

		/// <summary>
		/// Replaces the bitmap with a cleared w by h one; its contents come back only when Rebuild
		/// runs.
		/// </summary>
		public override void Resize (int w, int h, Graphics g, Font f)
		{
			if (curr_img != null)
				curr_img.Dispose ();
			curr_img = new Bitmap (w, h);
			using (Graphics g2 = Graphics.FromImage (curr_img)) {
				g2.Clear (BackColor);
			}
		}

		public override void Render (Graphics g, Point origin, Color text_color, Font font)
		{
			if (curr_img != null)
				g.DrawImage (curr_img, origin.X + Pos.X, origin.Y + Pos.Y);
		}

		/// <summary>
		/// Writes output only for the Forward filter: the id, the current bitmap size unquoted,
		/// then the children.
		/// </summary>
		public override void SaveTo (StringBuilder b, HtmlFilter filt)
		{
			if (filt == HtmlFilter.Forward) {
				b.Append ("<canvas id=");
				b.Append (ID);
				if (curr_img != null) {
					b.Append (" w=");
					b.Append (curr_img.Width);
					b.Append (" h=");
					b.Append (curr_img.Height);
				}
				b.Append ('>');
				if (HasChildNodes) {
					foreach (HtmlNode n in ChildNodes) {
						n.SaveTo (b, filt);
					}
				}
				b.Append ("</canvas>");
			}
			// canvas updates are only sent when forwarding; the server
			// doesn't do anything with them otherwise.
		}

		/// <summary>
		/// Does nothing without a bitmap; otherwise it erases the bitmap and runs contents through
		/// CanvasRenderer using the current view.
		/// </summary>
		public void Rebuild (string contents)
		{
			if (curr_img == null)
				return;
			using (CanvasRenderer cr = new CanvasRenderer (curr_img, BackColor, view)) {
				cr.Erase ();
				cr.Exec (contents);
			}
		}

		public void Rebuild ()
		{
			Rebuild (InnerHtml);
		}

		/// <summary>
		/// Setting the view redraws immediately from InnerHtml.
		/// </summary>
		public RectangleF CurrView {
			get { return view; }
			set {
				view = value;
				Rebuild ();
			}
		}

		/// <summary>
		/// Expects "x,y,w,h" as floats, such as "0,0,10,5"; extra parts are ignored. Fewer than
		/// four parts or a bad number returns false and leaves the view unchanged.
		/// </summary>
		public bool ParseViewAttr (string v)
		{
			string[] p = v.Split (',');
			try {
				CurrView = new RectangleF (float.Parse(p[0]), float.Parse(p[1]), float.Parse(p[2]), float.Parse(p[3]));
				return true;
			} catch (IndexOutOfRangeException) {
			} catch (FormatException) {
			}
			return false;
		}
	}


	/// <summary>
	/// When PreviewAction is set, writes a previews meta tag before the children ("popup" if it is
	/// empty); otherwise it saves like a Section.
	/// </summary>
	public class Page : Section
	{
		public const string HomeID = "#home";
		// need this at the page level primarily for accept()
		public RespType CurrResp = null;
		public string PreviewAction = null;
		public string OnExpire = null;
		public bool static_imgs = false;
		// These are used for page->server state, and don't need to be synced to our copy
		public int LastListSelection = -1;
		public Page (string id) : base (id) {}

		public override void SaveTo (StringBuilder b, HtmlFilter filt)
		{
			// send client previews meta tag back to server
			if (PreviewAction != null) {
				b.Append ("<meta previews=");
				b.Append (PreviewAction.Length > 0 ? PreviewAction : "popup");
				b.Append (">");
			}
			base.SaveTo (b, filt);
		}
	}
}
