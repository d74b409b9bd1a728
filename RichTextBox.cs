using System;
using System.Collections;
using System.Text;
using System.Drawing;
using Size=System.Drawing.Size;
using Rectangle=System.Drawing.Rectangle;
using Point=System.Drawing.Point;
using Color=System.Drawing.Color;
using RectangleF=System.Drawing.RectangleF;
using PointF=System.Drawing.PointF;
using SizeF=System.Drawing.SizeF;
using Bitmap=System.Drawing.Bitmap;
using Pen=System.Drawing.Pen;
using Font=System.Drawing.Font;
using Brush=System.Drawing.Brush;
using SolidBrush=System.Drawing.SolidBrush;
using Graphics=System.Drawing.Graphics;
using System.Windows.Forms;
using System.ComponentModel;
using OpenNETCF.Windows.Forms;

namespace Viewer {
	/// <summary>
	/// RichTextBox provides an area to edit text in one-or-more styles.  Styles
	/// available include bold|italic|underline; color; and three point sizes.
	/// </summary>
	public class RichTextBox: Control {
		
		/// <summary>
		/// Raised with the style the next typed character will get, so a toolbar can mirror it.
		/// </summary>
		public event NextInfoChangedEvent NextInfoChanged = null;

		/// <summary>
		/// Created as class so we can pass it by reference to saavy
		/// environments (not C# though, sigh).
		/// </summary>
		internal class LineInfo {
			internal int line_idx = 0;
			internal int next_brk;
			/// <summary>
			/// Text starts 2 pixels in from the top-left, inside the focus border.
			/// </summary>
			internal int x = 2;
			internal int y = 2;
			internal ArrayList break_indexes = null;

			internal LineInfo(ArrayList indexes) {
				break_indexes = indexes;
			}
			/// <summary>
			/// Past the last break, next_brk becomes int.MaxValue, so no further wrap happens.
			/// </summary>
			internal void LoadNext() {
				if (break_indexes.Count > line_idx) {
					next_brk = (int)break_indexes[line_idx++];
				} else {
					next_brk = int.MaxValue;
				}
			}
		}

		/// <summary>
		/// CharInfo represents the style settings (colors, font) for a single
		/// character in the RichTextBox's displayed text.  A special instance
		/// of this class is used to track the formatting that will be applied
		/// to the next character in the edit buffer.
		/// </summary>
		internal class CharInfo {
			internal bool Bold;
			internal bool Italic;
			internal bool Underline;
			internal int  size;
			internal int  color_argb;
			
			// efficiency: this is cached value of Graphics.MeasureString for
			// the character
			internal int  width;

			internal CharInfo(bool b, bool i, bool u, int sz, int argb) {
				Bold = b;
				Italic = i;
				Underline = u;
				size = sz;
				color_argb = argb;
			}
			
			/// <summary>
			/// Compares style only and ignores the cached width. Any argument that is not a
			/// CharInfo, null included, throws.
			/// </summary>
			public override bool Equals(object obj) {
				if (!(obj is CharInfo)) {
					throw new ArgumentException();
				}
				CharInfo oci = obj as CharInfo;
				return Bold == oci.Bold 
					&& Italic == oci.Italic
					&& Underline == oci.Underline
					&& size == oci.size
					&& color_argb == oci.color_argb;
			}

			internal Font ToFont() {
				FontStyle fs = 0;
				if (Bold) {
					fs |= FontStyle.Bold;
				}
				if (Italic) {
					fs |= FontStyle.Italic;
				}
				if (Underline) {
					fs |= FontStyle.Underline;
				}
				float em_size;
				// The sign of size picks the point size: 0 gives 10, positive gives 12, negative
				// gives 8.
				if (size == 0) {
					em_size = 10;
				} else if (size > 0) {
					em_size = 12;
				} else {
					em_size = 8;
				}
				return new Font(FontFamily.GenericSansSerif, em_size, fs);
			}
		}

		private IContainer components = null;
		private System.Windows.Forms.Timer flasher = null;   // timer to flash caret
		private bool caret = false;                   // whether caret is visible
		private SolidBrush black_br = new SolidBrush(Color.Black);
		private int cx;							  // current position of caret
		private int cy;
		private int prev_pos = 0;					  // previous position of caret
		private SolidBrush backg_br;				  // background color brush
		private ArrayList   char_info = null;         // styles of each
							      // character
		private StringBuilder chars = null;    	      // the characters
		private ArrayList break_indexes = new ArrayList();
							      // indexes at which we
							      // break lines
		private CharInfo     next_info = null;        // formatting of next
							      // input character
		private CharInfo     def_info = new CharInfo(false, false, false,
								     0, 0);
		private TextBox      text_box = null;         // the input source
		private int max_font_height;
		/// <summary>
		/// Counts text edits whose caret movement the flasher has not yet absorbed.
		/// </summary>
		private int changes = 0;

		public RichTextBox() {
			InitializeComponent();
			this.chars = new StringBuilder();
			this.char_info = new ArrayList();
			this.next_info = new CharInfo(false, false, false, 0, 0);
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose (disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion

		private void text_box_GotFocus(object sender, EventArgs e)
		{
			// This brush erases the caret, so it takes the current background color each time
			// focus arrives.
			backg_br = new SolidBrush(BackColor);
			flasher = new System.Windows.Forms.Timer();
			flasher.Interval = 350;
			flasher.Tick += new EventHandler(flasher_Tick);
			flasher.Enabled = true;
			// Starting hidden means the first tick draws the caret.
			caret = false;
			Invalidate();
		}

		private void text_box_LostFocus(object sender, EventArgs e)
		{
			if (flasher != null) {
				flasher.Enabled = false;
				flasher.Dispose();
				backg_br.Dispose();
				flasher = null;
			}
			// Repaints to drop the focus border and any caret left on screen.
			Invalidate();
		}

		public int SelectionStart {
			get {
				return text_box.SelectionStart;
			}
			set {
				// Requires Initialize, which creates text_box.
				text_box.SelectionStart = value;
			}
		}

		public void Show() {
			using (Graphics g = CreateGraphics()) {
				CharInfo ci = new CharInfo(false, false, false, 1, 0);
				// Line pitch is measured with the largest size (size 1, 12 point), so mixed sizes
				// on one line never overlap the next line.
				SizeF sz = g.MeasureString("1", ci.ToFont());
				max_font_height = (int)sz.Height;
			}
			BringToFront();
			Visible = true;
			Enabled = true;
			text_box.Visible = true;
			text_box.Enabled = true;
			// Pushes the current next-character style to listeners, so the toolbar matches on
			// every show.
			OnNextInfoChanged(next_info);
			changes = 0;
		}
		public bool IsEnabled {
			get {
				return text_box.Enabled;
			}
		}

		public void Hide() {
			text_box.Visible = false;
			text_box.Enabled = false;
			Visible = false;
			Enabled = false;
		}
	
		public void Focus() {
			// Keystrokes go to text_box, which sits behind this control once Show brings it to the
			// front. This control only draws the mirrored buffer.
			text_box.Focus();
		}

		protected override void OnPaintBackground(PaintEventArgs e)	{
			Rectangle rc = ClientRectangle;
			using (SolidBrush br = new SolidBrush(BackColor))
				e.Graphics.FillRectangle(br, rc);
		}

		private void RedrawMode() {
		}

		protected override void OnPaint(PaintEventArgs pe) {
			bool is_focus = text_box.Focused;
			CharInfo prev = def_info;
			Pen black_pen;
			if (is_focus) {
				Rectangle rect = new Rectangle(0, 0, Width-1, Height-1);
				black_pen = new Pen(Color.Black);
				pe.Graphics.DrawRectangle(black_pen, rect);
				black_pen.Dispose();
			}
			Font f = prev.ToFont();
			SolidBrush sb = new SolidBrush(Color.FromArgb(255, Color.FromArgb(prev.color_argb)));
			LineInfo li = new LineInfo(break_indexes);
			li.LoadNext();
			for (int i=0; i<chars.Length; i++) {
				// A break index marks the character that begins the next line.
				if (i >= li.next_brk) {
					li.x = 2;
					li.y += max_font_height;
					li.LoadNext();
				}
				CharInfo ci = char_info[i] as CharInfo;
				// Font and brush are rebuilt only when the style changes between characters.
				if (!ci.Equals(prev)) {
					f.Dispose();
					sb.Dispose();
					f = ci.ToFont();
					sb = new SolidBrush(Color.FromArgb(255, Color.FromArgb(ci.color_argb)));
					prev = ci;
				}
				string st = chars[i].ToString();
				pe.Graphics.DrawString(st, f, sb, li.x, li.y);
				// Advances by the width cached when the character was typed, so painting and line
				// breaking agree.
				li.x += ci.width;
			}
			f.Dispose();
			sb.Dispose();
		}

		private void CalcCaretPos() {
			LineInfo li = new LineInfo(break_indexes);
			li.LoadNext();
			// This must walk the text the same way OnPaint does, so the caret lands where the
			// characters were drawn.
			for (int i=0; i<chars.Length && i < text_box.SelectionStart; i++) {
				if (i >= li.next_brk) {
					li.x = 2;
					li.y += max_font_height;
					li.LoadNext();
				}
				CharInfo ci = char_info[i] as CharInfo;
				li.x += ci.width;
			}
			cx = li.x;
			cy = li.y;
		}

		private void flasher_Tick(object sender, EventArgs e) {
			if (text_box.SelectionStart != prev_pos) {
				// Typing moves the caret too; each pending edit absorbs one such move, so the
				// style being typed is kept.
				if (changes > 0) {
					changes--;
				} else if (text_box.SelectionStart < Length) {
					CharInfo ci = char_info[text_box.SelectionStart] as CharInfo;
					if (!ci.Equals(next_info)) {
						// A copy, so the style setters do not restyle the character itself.
						OnNextInfoChanged(new CharInfo(ci.Bold, ci.Italic,
									       ci.Underline, ci.size,
									       ci.color_argb));
					}
				}
				prev_pos = text_box.SelectionStart;
			}
			caret = !caret;
			using (Graphics g = CreateGraphics()) {
				// Position is recomputed only when drawing, so the erasing tick clears the same
				// spot the caret was drawn at.
				if (caret) {
					CalcCaretPos();
				}
				// The caret is a fixed 2 by 18 pixel bar, toggled every 350 ms.
				g.FillRectangle(caret ? black_br : backg_br, cx, cy, 2, 18);
			}
		}

		private void OnNextInfoChanged(CharInfo info) {
			next_info = info;
			if (NextInfoChanged != null) {
				NextInfoChanged(info.Bold, info.Italic, info.Underline,
						info.size, info.color_argb);
			}
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			Focus();
		}

		private void text_box_TextChanged(object sender, EventArgs e)
		{
			// text_box is the real input. Its change is mirrored here as one contiguous insertion
			// ending at the caret, or one deletion starting at it.
			int dc = text_box.Text.Length - chars.Length;
			if (dc > 0) {
				// inserted
				int n = text_box.SelectionStart - dc;
				chars.Insert(n, text_box.Text.Substring(n, dc));
				Graphics g = CreateGraphics();
				while (n < text_box.SelectionStart) {
					// Each character gets its own copy, because the style setters change next_info
					// in place and would otherwise restyle text already typed.
					CharInfo ci = new CharInfo(next_info.Bold,
								   next_info.Italic,
								   next_info.Underline,
								   next_info.size,
								   next_info.color_argb);
					Font cf = ci.ToFont();
					SizeF sz = g.MeasureString(text_box.Text[n].ToString(), 
								   cf);
					cf.Dispose();
					ci.width = (int)sz.Width;
					char_info.Insert(n, ci);
					n++;
				}
				g.Dispose();
			} else if (dc < 0) {
				// removed
				chars.Remove(text_box.SelectionStart, -dc);				
				char_info.RemoveRange(text_box.SelectionStart, -dc);
			} else if (chars.ToString() != text_box.Text) {
				// A selection replaced by as many characters: from the first changed character to
				// the caret the text is mirrored again as typed.
				int n = 0;
				while (chars[n] == text_box.Text[n]) {
					n++;
				}
				chars.Remove(n, text_box.SelectionStart - n);
				char_info.RemoveRange(n, text_box.SelectionStart - n);
				text_box_TextChanged(sender, e);
				return;
			} else {
				// Equal text leaves the buffers untouched and counts no edit.
				return;
			}
			changes++;
			CalcLineBreaks();
			Invalidate();
		}

		private void CalcLineBreaks() 
		{
			// Greedy wrap: once the running width reaches the control width, the line breaks at
			// the last space seen and scanning resumes after it. With 10-pixel characters, width
			// 50 and "ab cdef", x reaches 50 at 'd' and the break goes at index 2.
			break_indexes.Clear();
			int last_brk = 0;
			int x = 0;
			int n = 0;
			while (n < Length) {
				x += (char_info[n] as CharInfo).width;
				char c = chars[n];
				if (c == ' ') {
					last_brk = n;
				} else if (x >= Width && last_brk > 0) {
					break_indexes.Add(last_brk);
					x = 0;
					n = last_brk;
					last_brk = 0;
				}
				n++;
			}
		}
		
		/// <summary>
		/// Length returns the current graphemic length of the text buffer; a
		/// grapheme is one unit of printable text without reference to the size
		/// of the encoding used.  On all platforms we support, it is currently
		/// equal to the value returned by Unicode.String.Length.
		/// </summary>
		public int Length {
			get {
				return chars.Length;
			}
			set {
				chars.Length = value;
				if (value > char_info.Count) {
					throw new ArgumentOutOfRangeException();
				}
				text_box.Text = text_box.Text.Substring(0, value);
				Invalidate();
			}
		}

		/// <summary>
		/// Bold controls whether the next character that is input will
		/// be displayed in a bold font.
		/// </summary>
		public bool Bold {
			get {
				return next_info.Bold;
			}
			set {
				next_info.Bold = value;
				RedrawMode();
			}
		}
		
		/// <summary>
		/// Italic controls whether the next character that is input will
		/// be displayed in italic.
		/// </summary>
		public bool Italic {
			get {
				return next_info.Italic;
			}
			set {
				next_info.Italic = value;
				RedrawMode();
			}
		}
		
		/// <summary>
		/// Underline controls whether the next character that is input will
		/// be underlined
		/// </summary>
		public bool Underline {
			get {
				return next_info.Underline;
			}
			set {
				next_info.Underline = value;
				RedrawMode();
			}
		}

		public RichFontSize FontSize {
			get {
				return (RichFontSize)next_info.size;
			}
			set {
				// The sign of the stored value picks the point size in ToFont.
				next_info.size = (int)value;
			}
		}

		public Color FontColor {
			get {
				return Color.FromArgb(next_info.color_argb);
			}
			set {
				next_info.color_argb = value.ToArgb();
			}
		}

		/// <summary>
		/// Clear empties the edit buffer; the formatting attributes for the
		/// next character are left as they are.
		/// </summary>
		public void Clear() {
			Length = 0;
		}

		/// <summary>
		/// Html variable accesses as text processing renderings of this editor
		/// 'set' is permitted to be equal to the empty string (which is handled
		/// identically to the clear method above.)
		/// </summary>
		public string Html {
			get {
				return BuildHtml();
			}
			set {
				if (value.Length != 0) {
					throw new ArgumentException("Html can only be 'set' to empty");
				}
				Length = 0;
			}
		}

		/// <summary>
		/// BuildHtml constructs the actual html encoding the buffer
		/// contents for transmission
		/// </summary>
		private string BuildHtml() {
			// Runs of equal style share one set of tags. A run that differs from def_info is
			// closed before the next run opens, and again at the end.
			StringBuilder sb = new StringBuilder(chars.Length);
			CharInfo ci_ctx = def_info;
			for (int i=0; i<chars.Length; i++) {
				CharInfo ci_i = char_info[i] as CharInfo;
				if (!ci_i.Equals(ci_ctx)) {
					if (!ci_ctx.Equals(def_info)) {
						CloseAttr(sb, ci_ctx, def_info);
					}
					OpenAttr(sb, ci_i, def_info);
					ci_ctx = ci_i;
				}
				// Typed markup characters are sent as text.
				if (chars[i] == '<') sb.Append("&lt;");
				else if (chars[i] == '>') sb.Append("&gt;");
				else if (chars[i] == '&') sb.Append("&amp;");
				else sb.Append(chars[i]);
			}
			if (!ci_ctx.Equals(def_info)) {
				CloseAttr(sb, ci_ctx, def_info);
			}
			return sb.ToString();
		}

		/// <summary>
		/// OpenAttr constructs the opening form of every mark needed
		/// to make the most recent character properly displayed; this is
		/// where we do size/color, and bold/italic/underline (in that
		/// 'nested order').
		/// </summary>
		private void OpenAttr(StringBuilder b, CharInfo new_info, 
				      CharInfo prev_info) {
			if (new_info.color_argb != prev_info.color_argb 
			    || new_info.size != prev_info.size) {
				// Only the attributes that changed are written.
				b.Append("<font ");
				if (new_info.size != prev_info.size) {
					b.Append("size=");
					// Size is a signed offset: 1 is written as size=+1, -1 as size=-1.
					if (new_info.size > 0) {
						b.Append('+');
					}
					b.Append(new_info.size);
					b.Append(' ');
				}
				if (new_info.color_argb != prev_info.color_argb) {
					b.Append("color=#");
					// Alpha is dropped and the rest is written as six uppercase hex digits,
					// zero-padded: 0xFF0000FF gives 0000FF.
					int rgb_val = new_info.color_argb & 0xFFFFFF;
					string cs = rgb_val.ToString("X");
					while (cs.Length < 6) {
						cs = "0" + cs;
					}
					b.Append(cs);
				}
				b.Append(">");
			}
			// Opening order is font, b, i, u; CloseAttr writes them in reverse so the tags nest.
			if (new_info.Bold != prev_info.Bold) {
				b.Append("<b>");
			}
			if (new_info.Italic != prev_info.Italic) {
				b.Append("<i>");
			}
			if (new_info.Underline != prev_info.Underline) {
				b.Append("<u>");
			}
		}

		/// <summary>
		/// CloseAttr constructs the closing form of every mark needed
		/// to make the most recent character properly displayed; this is
		/// where we do size/color, and bold/italic/underline (in that
		/// 'nested order').
		/// </summary>
		private void CloseAttr(StringBuilder b, CharInfo curr_info, 
				       CharInfo prev_info) {
			// Reverse of the opening order in OpenAttr.
			if (curr_info.Underline != prev_info.Underline) {
				b.Append("</u>");
			}
			if (curr_info.Italic != prev_info.Italic) {
				b.Append("</i>");
			}
			if (curr_info.Bold != prev_info.Bold) {
				b.Append("</b>");
			}
			if (curr_info.color_argb != prev_info.color_argb
			    || curr_info.size != prev_info.size)
			{
				b.Append("</font>");
			}
		}

		/// <summary>
		/// Text variable accesses the bare text content of the edit buffer
		/// </summary>
		public override string Text {
			get {
				return chars.ToString();
			}
			set {
				// Buffers are emptied first, so the TextChanged raised when text_box takes the value
				// sees the whole value as an insertion.
				chars.Length = 0;
				chars.Capacity = value.Length;
				char_info.Clear();
				char_info.Capacity = value.Length;
				next_info = new CharInfo(false, false, false, 0, 0);
				// text_box is emptied and the value typed in, so the caret ends after it as the
				// mirroring in text_box_TextChanged expects.
				text_box.Text = "";
				text_box.SelectedText = value;
			}
		}
		
		/// <summary>
		/// Initialize must be called before the control is used; this is to
		/// defer expensive creation of the subordinate controls till we need
		/// them.
		/// </summary>
		public void Initialize() {
			text_box = new TextBox();
			// position
			text_box.Location = this.Location;
			text_box.Size = Size;
			text_box.Enabled = false;
			text_box.Visible = false;
			
			// events
			text_box.GotFocus += new EventHandler(text_box_GotFocus);
			text_box.LostFocus += new EventHandler(text_box_LostFocus);
			text_box.TextChanged += new EventHandler(text_box_TextChanged);
			
			// insert into view hierarchy
			this.Parent.Controls.Add(text_box);

			// any pending text gets to the edit view before it goes active
			if (chars.Length > 0) {
				// The caret goes to the end so typing continues after the pending text.
				text_box.Text = chars.ToString();
				SelectionStart = Length;
			}
		}
	}
}
