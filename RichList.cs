using System;
using System.Drawing;
using Size=System.Drawing.Size;
using Rectangle=System.Drawing.Rectangle;
using Point=System.Drawing.Point;
using Color=System.Drawing.Color;
using RectangleF=System.Drawing.RectangleF;
using PointF=System.Drawing.PointF;
using SizeF=System.Drawing.SizeF;
using Font=System.Drawing.Font;
using Brush=System.Drawing.Brush;
using Pen=System.Drawing.Pen;
using SolidBrush=System.Drawing.SolidBrush;
using Graphics=System.Drawing.Graphics;
using Bitmap=System.Drawing.Bitmap;
using GraphicsUnit=System.Drawing.GraphicsUnit;
using System.Windows.Forms;
using System.ComponentModel;
using OpenNETCF.Windows.Forms;

namespace Viewer {
	/// <summary>
	/// RichList extends the standard ListBox to render list items with
	/// rich text contents.
	/// </summary>
	public class RichList: Control {

		/// <summary>
		/// Rows are painted at a fixed font_height pitch below an optional header row. The selected
		/// row grows by detail_lines rows while focused, and every row after the selection is
		/// pushed down by that many rows.
		/// </summary>
		private Container components = null;
		private ListBackEvent back_handler = null;
		private ListItemSelEvent item_sel_handler = null;
		private System.Drawing.Bitmap check_icon = null;
		private System.Drawing.Bitmap uncheck_icon = null;
		private Section        elem_container = null;
		private string         menu_id = null;
		private string         def_onsel = null;
		private int            items_expire;
		private int            detail_lines;
		private HtmlNode       head = null;
		private HtmlNode       tail = null;
		private HtmlNodeCollection list = null;
		private int            scroll_offset;
		private int            curr_sel;
		private int            last_vis_item;
		private Font           read   = null;
		private Font           unread = null;
		private int            font_height;
		private System.Drawing.Rectangle check_box;
		private System.Drawing.Rectangle icon_rect;
		private System.Windows.Forms.Timer hold_timer = null;
		public  ContextMenu    CustomContextMenu = null;
		protected int tapX;
		protected int tapY;
		private int scroll_bar_width = 0;

		public RichList() {
			InitializeComponent();
			read = new Font(Font.Name, Font.Size, FontStyle.Regular);
			unread = new Font(Font.Name, Font.Size, FontStyle.Bold);
			font_height = unread.Height;
			System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
			using (System.IO.Stream st = a.GetManifestResourceStream("Viewer.check.gif")) {
				check_icon = new Bitmap(st);
			}
			using (System.IO.Stream st = a.GetManifestResourceStream("Viewer.uncheck.gif")) {
				uncheck_icon = new Bitmap(st);
			}
			// An icon taller than a row is scaled from icon_rect into the row-high check_box.
			icon_rect = new Rectangle(0, 0, check_icon.Width, check_icon.Height);
			check_box = new Rectangle(0, 0, font_height, font_height);
			list = new HtmlNodeCollection();
			elem_container = new Section(null);
			curr_sel = -1;
		}

		public event ListBackEvent Back {
			add    { back_handler += value; }
			remove { back_handler -= value; }
		}
		public event ListItemSelEvent ItemSelect {
			add    { item_sel_handler += value; }
			remove { item_sel_handler -= value; }
		}

		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// InitializeComponent populates the component hierarchy, registering
		/// event handlers for all components.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
		}

		/// <summary>
		/// Items property defines the section to contain the items that are
		/// rendered in this RichList.
		/// </summary>
		public Section Items {
			get { return elem_container; }
			set {
				elem_container = value;
				head = value.SelectSingleNode("//head");
				tail = value.SelectSingleNode("//tail");
				menu_id = null;
				def_onsel = null;
				items_expire = 0;
				detail_lines = 0;
				if (value.Attributes != null) {
					HtmlAttribute a = value.Attributes["menu"];
					if (a != null) {
						menu_id = a.Value;
					}
					a = value.Attributes["onsel"];
					if (a != null) {
						def_onsel = a.Value;
					}
					try {
						a = value.Attributes["expire"];
						if (a != null) {
							items_expire = int.Parse(a.Value);
						}
						a = value.Attributes["detail"];
						if (a != null) {
							detail_lines = int.Parse(a.Value);
						}
					} catch (FormatException) {
					}
				}
				scroll_offset = 0;
				curr_sel = -1;
				Rebuild();
			}
		}

		/// <summary>
		/// GetItemById does a lineaer search among the <li> items for the
		/// one with the given id attribute value.  Returns -1 if no such
		/// item is found.
		/// </summary>
		public int GetItemById(string id) {
			// The returned index is a position in list, the same numbering Selection and
			// RenderItem use; the first matching item wins.
			int idx = 0;
			foreach (HtmlNode n in list) {
				HtmlAttribute a = n.Attributes["id"];
				if (a != null && a.Value == id) {
					return idx;
				}
				idx++;
			}
			return -1;
		}

		/// <summary>
		/// Delete removes the indicated HtmlNode form the list's contents.
		/// It does not effect the data model till a call to Rebuild() is
		/// made (this operates on the local view only.)
		/// </summary>
		public void Delete(HtmlNode n) {
			// Only li elements are rows; anything else is rejected before either collection is
			// touched.
			if (n.Name != "li") {
				throw new ArgumentException();
			}
			this.Items.ChildNodes.Remove(n);
			list.Remove(n);
			// Keeps the selection inside the shortened list; removing the only item leaves -1.
			if (curr_sel >= list.Count) {
				curr_sel--;
			}
			Invalidate();
		}

		/// <summary>
		/// Rebuild regenerates the list after a change to the underlying
		/// data model that affects layout.
		/// </summary>
		public void Rebuild() 
		{
			// The id is saved because re-selecting the nodes can shift indexes. No selection, or
			// no id attribute, lands in the catch and skips re-selection.
			string curr_sel_id;
			try {
				curr_sel_id = this.SelectedNode.Attributes["id"].Value;
			} catch(System.NullReferenceException) {
				curr_sel_id = null;
			}
			
			list = elem_container.SelectNodes("//li");
			using (Graphics g = CreateGraphics()) {
				if (head != null) {
					// Header and footer are sized with the same fonts OnPaint renders them in.
					head.Resize(Width, font_height, g, unread);
				}
				if (tail != null) {
					tail.Resize(Width, font_height, g, read);
				}
				foreach (HtmlNode n in list) {
					n.Layout = NodeLayout.FlowNoWrap;
					n.Resize(Width, font_height, g, ItemFont(n));
				}
			}
			Invalidate();
			if (curr_sel_id != null) {
				// An id that no longer exists yields -1, which clears the selection.
				this.Selection = GetItemById(curr_sel_id);
			}
		}

		/// <summary>
		/// MenuID property returns the id of the menu element to show when
		/// there is a selection here.
		/// </summary>
		public string MenuID {
			get { return menu_id; }
		}

		/// <summary>
		/// ItemExpiry returns the frequency, in minutes, by which time items
		/// in this list should be removed if they are not updated by the
		/// server.  Zero value indicates no expiration.
		/// </summary>
		public int ItemExpiry {
			get { return items_expire; }
		}

		/// <summary>
		/// DefOnSel property returns a fallback action to take when a selection
		/// is final.
		/// </summary>
		public string DefOnSel {
			get { return def_onsel; }
		}

		public int Selection {
			get {
				return curr_sel;
			}
			set {
				// Negative values are allowed and clear the selection; only the upper bound
				// throws.
				if (value >= list.Count) {
					throw new ArgumentOutOfRangeException();
				}
				// A row outside the visible range needs scrolling and a full repaint.
				if (value >= 0 && (value < scroll_offset 
				    || value > last_vis_item)) 
				{
					ScrollIntoView(curr_sel = value);
					return;
				}
				// With detail lines the rows below the selection move, so the whole control is
				// repainted instead of just two rows.
				if (detail_lines > 0) {
					curr_sel = value;
					Invalidate();
					return;
				}
				Graphics g = CreateGraphics();
				try {
					// The old row is repainted first to erase its highlight, then the new row is
					// drawn highlighted.
					int cs = curr_sel;
					curr_sel = value;
					if (cs >= 0) {
						RenderItem(g, cs);
					}
					if (curr_sel >= 0) {
						RenderItem(g, curr_sel);
					}
				} finally {
					if (g != null) {
						g.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// SelectedNode property returns the HtmlNode element corresponding to
		/// the current selection.
		/// </summary>
		public HtmlNode SelectedNode {
			get {
				if (curr_sel < 0) {
					return null;
				}
				return list[curr_sel] as HtmlNode;
			}
		}

		private int HeadingHeight {
			get {
				if (head == null) {
					return 0;
				}
				// The extra pixel is the separator line drawn at y = font_height.
				return font_height + 1;
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)	{
			tapX = e.X;
			tapY = e.Y;
			this.Capture = true;
			int ypos = HeadingHeight;
			if (e.Y >= ypos && font_height > 0) {
				// Example: font_height 16, heading 17, a tap at y 60 and scroll_offset 3 give 43 /
				// 16 + 3 = 5.
				int n = (e.Y-ypos) / font_height + scroll_offset;
				// Taps from curr_sel to curr_sel + detail_lines hit the selected row or its detail
				// area and leave the selection alone. Rows below it are shifted back by
				// detail_lines (no row is shifted while nothing is selected), and a tap past the
				// last visible row clears the selection.
				if (n < curr_sel) {
					Selection = n;
				} else if (curr_sel < 0 || n > curr_sel + detail_lines) {
					if (curr_sel >= 0)
						n -= detail_lines;
					if (n <= last_vis_item && list.Count > 0) {
						Selection = n;
					} else {
						Selection = -1;
					}
				}
					
			} else {
				Selection = -1;
			}
			if (CustomContextMenu != null) {
				// A press held for 500 ms with capture still on opens the context menu instead of
				// selecting.
				if (hold_timer != null)
					hold_timer.Dispose();
				hold_timer = new System.Windows.Forms.Timer();
				hold_timer.Tick += new System.EventHandler(this.hold_timer_Tick);
				hold_timer.Interval = 500;
				hold_timer.Enabled = true;
			}
			base.OnMouseDown(e);
		}

		private void hold_timer_Tick(object sender, System.EventArgs e) {
			hold_timer.Enabled = false;
			if (!Capture) {
				hold_timer = null;
				return;
			}
			this.CustomContextMenu.Show(this, new Point(tapX, tapY));
		}

		protected override void OnMouseUp(MouseEventArgs e)	{
			this.Capture = false;
			if (hold_timer != null) {
				// A disabled timer means the hold already fired and showed the menu, so the
				// release must not also select the item.
				if (!hold_timer.Enabled) {
					return;
				}
				hold_timer.Enabled = false;
			}
			if (Selection >= 0) {
				if (item_sel_handler != null) {
					HtmlNode n = list[Selection] as HtmlNode;
					// A tap release reports the item the same way as the Enter key, with '\n'.
					item_sel_handler(n, '\n');
				}
			}
			base.OnMouseUp(e);
		}

		protected override bool IsInputKey(Keys keyData)
		{
			// The keys OnKeyDown handles belong to the list, not to dialog navigation.
			switch (keyData) {
			case Keys.Up:
			case Keys.Down:
			case Keys.Left:
			case Keys.Right:
			case Keys.Enter:
				return true;
			}
			return base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e) 
		{
			switch (e.KeyCode) {
			case Keys.Up:
				if (Selection > 0) {
					Selection--;
					e.Handled = true;
				}
				break;
			case Keys.Down:
				if (Selection < list.Count - 1) {
					Selection++;
					e.Handled = true;
				}
				break;
			case Keys.Left:
				if (back_handler != null) {
					back_handler();
				}
				e.Handled = true;
				break;
			case Keys.Enter:
			case Keys.Right:
				if (Selection >= 0 && list != null) {
					HtmlNode n = list[Selection] as HtmlNode;
					if (item_sel_handler != null) {
						// Enter reports '\n' and Right reports '\t', so handlers can tell the two
						// apart.
						item_sel_handler(n, e.KeyCode == Keys.Enter ? '\n' : '\t');
					}
					e.Handled = true;
				}
				break;
			}
			base.OnKeyDown(e);
		}
		
		protected override void OnLostFocus(EventArgs e) {
			// always invalidate the current selection when we lose focus;
			// in general, we should always repaint more than is absolutely
			// needed as repainting the whole window is not that expensive
			Invalidate();
			base.OnLostFocus (e);
		}
		protected override void OnGotFocus(EventArgs e) {
			// always invalidate the current selection when we gain focus;
			Invalidate();
			base.OnGotFocus (e);
		}

		public void ScrollIntoView(int idx) 
		{
			if (idx < scroll_offset) {
				scroll_offset = idx;
			} else if (idx > last_vis_item) {
				// Shifts the window by the overshoot: last_vis_item 9, idx 12 and scroll_offset 3
				// give 6, so idx becomes the last visible row.
				scroll_offset -= last_vis_item - idx;
			} else {
				return;
			}
			Invalidate();
		}

		private Font ItemFont(HtmlNode li) {
			bool is_read = false;
			HtmlAttribute klass = li.Attributes["class"];
			if (klass != null) {
				// Only a class of exactly "read" uses the read font; no class, or any other value,
				// counts as unread.
				is_read = klass.Value == "read";
			}
			if (!is_read) {
				return unread;
			}
			return read;
		}

		private void RenderItem(Graphics g, int idx) {
			HtmlNode li = list[idx] as HtmlNode;
			// Rows after the selection sit detail_lines rows lower, then everything moves below
			// the heading.
			Point pt = new Point(2, (idx - scroll_offset)*font_height);
			if (curr_sel >= 0 && idx > curr_sel) {
				pt.Y += detail_lines*font_height;
			}
			pt.Y += HeadingHeight;
			// The highlight and the extra height show only while the control has focus.
			bool is_current = idx == Selection && Focused;
			Rectangle rc = new Rectangle(0, pt.Y, Width - scroll_bar_width, 
						     font_height);
			if (is_current) {
				rc.Height += detail_lines * font_height;
			}
			// Clipping keeps the item's markup out of neighbouring rows and the scroll bar.
			g.SetClip(rc);
			SolidBrush sb = new SolidBrush(is_current ? Color.Blue : BackColor);
			g.FillRectangle(sb, rc);
			sb.Dispose();			
			Color fg = is_current ? Color.White : Color.Black;
			HtmlAttribute chk = li.Attributes["chk"];
			if (chk != null) {
				Bitmap icon = (chk.Value == "t" ? check_icon : uncheck_icon);
				// An icon taller than the row is scaled into check_box; otherwise it is drawn at
				// its own size.
				if (font_height < icon.Height) {
					check_box.X = pt.X;
					check_box.Y = pt.Y;
					g.DrawImage(icon, check_box, icon_rect, GraphicsUnit.Pixel);
				} else {
					g.DrawImage(icon, pt.X, pt.Y);
				}
				// Text starts after the width the icon was drawn at.
				pt.X += font_height < icon.Height ? check_box.Width : icon.Width;
			}
			li.Render(g, pt, fg, ItemFont(li));
			g.ResetClip();
		}

		protected override void OnPaintBackground(PaintEventArgs e)	{
			// this is a very draw-intensive application; in the device, 
			// everything will be redrawn when it is painted anyway
		}
		/// <summary>
		/// OnPaintBackground paints nothing, so every pixel must be covered here: header, rows,
		/// scroll bar strip, blank space below the last row, and footer.
		/// </summary>
		protected override void OnPaint(PaintEventArgs pe) {
			int ypos = 0;
			if (head != null) {
				pe.Graphics.FillRectangle(Brushes.LightGray, 0, 0, Width, font_height);
				Point pt = new Point(2, 0);
				head.Render(pe.Graphics, pt, Color.DarkBlue, unread);
				pe.Graphics.DrawLine(Pens.DarkBlue, 0, font_height, 
					Width, font_height);
				ypos = HeadingHeight;
			}
			int avail_height = Height;
			if (tail != null) {
				avail_height -= font_height + 1;
			}
			int total_height = ypos;
			int idx = scroll_offset;
			while (idx < list.Count) {
				RenderItem(pe.Graphics, idx);
				// last_vis_item ends as the last row drawn, including one cut off at the bottom.
				// Selection and ScrollIntoView use it to decide visibility.
				last_vis_item = idx;
				total_height += font_height;
				if (idx == curr_sel) {
					total_height += detail_lines * font_height;
				}
				idx++;
				if (total_height >= avail_height) {
					break;
				}
			}
			SolidBrush backg = new SolidBrush(BackColor);
			pe.Graphics.FillRectangle(backg, Width - scroll_bar_width, 
						  ypos, scroll_bar_width, 
						  avail_height - ypos);
			if (total_height < avail_height) {
				pe.Graphics.FillRectangle(backg,
							  0, total_height, 
							  Width - scroll_bar_width,
							  avail_height - total_height);
			}
			backg.Dispose();
			if (list.Count > 0) {
				int ar = avail_height - ypos;
				int range = (list.Count + detail_lines) * font_height;
				// Thumb height is the visible share of the full height. For example, ar 200, 20
				// items, 2 detail lines and font_height 16 give 200 / 352 * 200 = 113. Float math
				// keeps the ratio from truncating to zero.
				int sb_height = (int)(((float)ar) / range * ar);
				int sb_y = (int)(((float)scroll_offset) / list.Count * ar);
				// Clamp so the thumb never runs past the bottom of the track.
				if (sb_y + sb_height > ar) {
					sb_height = ar - sb_y;
				}
				pe.Graphics.FillRectangle(Brushes.DarkBlue, 
							  Width - scroll_bar_width, 
							  ypos + sb_y,
							  scroll_bar_width, sb_height);
				pe.Graphics.DrawRectangle(Pens.Black, 
							  Width - scroll_bar_width, ypos, 
							  scroll_bar_width - 1, ar - 1);
			}
			if (tail != null) {
				total_height = Height - font_height - 1;
				pe.Graphics.DrawLine(Pens.DarkBlue,
					0, total_height, Width, total_height);
				pe.Graphics.FillRectangle(Brushes.LightBlue, 0, total_height+1,
							  Width, font_height);
				Point pt = new Point(2, total_height + 1);
				tail.Render(pe.Graphics, pt, Color.DarkBlue,
					    read);
			}
		}

		/// <summary>
		/// TestSect determines if the section indicated by the first parameter
		/// contains the section indicated by the second parameter, either as
		/// container or section element.  It determines repaint necessity.
		/// </summary>
		public bool TestSect(string container_id, string sect_id) {
			if (list != null) {
				// An empty sect_id falls back to container_id.
				string cand = sect_id.Length > 0 ? sect_id : container_id;
				for (int i = 0; i < list.Count; i++) {
					HtmlNode n = list[i] as HtmlNode;
					if (n.ContainsSect(cand)) {
						using (Graphics g = CreateGraphics()) {
							// Only the first matching row is repainted before returning.
							RenderItem(g, i);
						}
						return true;
					}
				}
			}
			return false;
		}
	}
}
