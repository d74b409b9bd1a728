using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Viewer
{
	/// <summary>
	/// Summary description for CanvasCtl.
	/// </summary>
	public class CanvasCtl : System.Windows.Forms.Control
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public CanvasCtl()
		{
			InitializeComponent();
			// Keeps the canvas laid out to the control size. A running animation rebuilds its
			// current frame, which also restarts that frame's wait.
			base.Resize += new EventHandler(this.CanvasCtl_Resize);
		}

		Viewer.Canvas canvas = null;
		System.Windows.Forms.Timer anim_timer = null;
		int anim_frame, num_frames;
		bool loop = false;
		int next_interval;
		HtmlNode init_cmds = null;
		HtmlNodeCollection frames = null;

		public void Show(Viewer.Canvas node)
		{
			// Stops the animation of the canvas shown before, and repaints all of the control.
			Hide();
			canvas = node;

			using (Graphics g = CreateGraphics())
				node.Resize(Width, Height, g, Font);

			if (null != node.Attributes["anim"])
			{
				// The anim value is comma-separated. Only a second field of exactly "loop" makes
				// the animation restart at the first frame.
				string[] pars = node.Attributes["anim"].Value.Split(',');
				if (pars.Length > 1 && pars[1] == "loop")
					loop = true;
				else
					loop = false;

				if (0 < node.ChildNodes.Count)
				{
					HtmlNode n = node.ChildNodes[0] as HtmlNode;
					// A leading child that is not a Section holds commands prepended to every
					// frame.
					init_cmds = n is Viewer.Section ? null : n;
				}

				frames = node.SelectNodes("//sect");
				num_frames = frames.Count;
				if (0 == num_frames)
					throw new ArgumentException("No sect frames!");
				anim_timer = new System.Windows.Forms.Timer();
				anim_timer.Tick += new EventHandler(this.anim_timer_Tick);
				// Frame waits count down in 100 ms ticks. A wait of 250 advances on the third
				// tick, about 300 ms later.
				anim_timer.Interval = 100;
				SetFrame(anim_frame = 0);
				anim_timer.Enabled = true;
			}
			else
			{
				num_frames = 0;
				node.Rebuild();
			}

			base.Show();
		}

		private void CanvasCtl_Resize(object sender, System.EventArgs e)
		{
			if (canvas != null)
			{
				using (Graphics g = CreateGraphics())
					canvas.Resize(Width, Height, g, Font);
				if (0 < num_frames)
					SetFrame(anim_frame);
				else
					canvas.Rebuild();
			}
		}

		void SetFrame(int idx)
		{
			HtmlNode f = frames[idx] as HtmlNode;

			if (null == init_cmds)
				canvas.Rebuild(f.InnerHtml);
			else
				canvas.Rebuild(init_cmds.InnerHtml + f.InnerHtml);

			if (null != f.Attributes["wait"])
				next_interval = Int32.Parse(f.Attributes["wait"].Value);
			else
				next_interval = 100;
		}

		private void anim_timer_Tick(object sender, EventArgs e)
		{
			next_interval -= anim_timer.Interval;
			if (next_interval > 0)
				return;

			// Without loop the timer stops and the last frame stays shown.
			if (++anim_frame == num_frames)
			{
				if (loop)
					anim_frame = 0;
				else
				{
					anim_timer.Enabled = false;
					--anim_frame;
					return; // if we return without doing a complete tick, we don't repaint
				}
			}
			SetFrame(anim_frame);
			Invalidate();
		}

		/// <summary>
		/// Declared with new, so only calls through a CanvasCtl reference stop the timer and drop
		/// the frames.
		/// </summary>
		public new void Hide()
		{
			if (null != anim_timer)
			{
				anim_timer.Enabled = false;
				anim_timer = null;
			}
			canvas = null;
			frames = null;
			init_cmds = null;
			base.Hide();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

		/// <summary>
		/// Left empty so the background is not erased and painting is left entirely to OnPaint.
		/// </summary>
		protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
		{
		}

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs pe)
		{
			// Show must have set the canvas before the first paint.
			canvas.Render(pe.Graphics, new Point(0, 0), ForeColor, Font);
		}
	}

	/// <summary>
	/// Draws a canvas's commands on its bitmap. Each command ends with ';': "c COLOR" sets pen
	/// and brush (a name or #RRGGBB), "m X,Y" moves to a point, "l X,Y" draws a line to it,
	/// "r X,Y,W,H" fills a rectangle, "t X,Y,TEXT" draws text. Coordinates are in view units.
	/// </summary>
	public class CanvasRenderer : IDisposable
	{
		public CanvasRenderer(Bitmap img, Color bk_color, RectangleF view)
		{
			this.img = img;
			this.bk_color = bk_color;
			g = Graphics.FromImage(img);
			if (view.Width > 0 && view.Height > 0)
			{
				view_port = view;
				xs = img.Width / view.Width;
				ys = img.Height / view.Height;
			}
			else
			{
				view_port = RectangleF.Empty;
				xs = ys = 1;
			}
			pen = new Pen(Color.White);
			br = new SolidBrush(Color.White);
			font = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Regular);
		}

		public void Exec(string contents)
		{
			foreach (string cmd in contents.Split(';'))
			{
				string c = cmd.Trim();
				if (c.Length < 2)
					continue;
				// The text command's last field may itself hold commas.
				string[] a = c.Substring(1).Trim().Split(new char[] { ',' }, c[0] == 't' ? 3 : 4);
				try
				{
					switch (c[0])
					{
					case 'c':
						pen.Color = br.Color = ColorTranslator.FromHtml(a[0]);
						break;
					case 'm':
						last = new Point((int)ParseX(a[0]), (int)ParseY(a[1]));
						break;
					case 'l':
						Point to = new Point((int)ParseX(a[0]), (int)ParseY(a[1]));
						g.DrawLine(pen, last, to);
						last = to;
						break;
					case 'r':
						float x = ParseX(a[0]), y = ParseY(a[1]);
						g.FillRectangle(br, x, y, float.Parse(a[2]) * xs, float.Parse(a[3]) * ys);
						break;
					case 't':
						g.DrawString(a[2], font, br, ParseX(a[0]), ParseY(a[1]));
						break;
					}
				}
				catch (FormatException) { }
				catch (IndexOutOfRangeException) { }
				catch (ArgumentException) { }
			}
		}

		public void Dispose()
		{
			g.Dispose();
		}

		float xs, ys;

		Graphics g;
		Bitmap img;
		SolidBrush br;
		Pen pen;
		Point last;
		Color bk_color;
		Font font;

		public void Erase()
		{
			g.Clear(bk_color);
		}

		RectangleF view_port;

		float ParseX(string s)
		{
			// Maps viewport units to pixels. With view_port.X 10 and xs 2, "15" becomes 10.
			return (float.Parse(s) - view_port.X) * xs;
		}

		float ParseY(string s)
		{
			return (float.Parse(s) - view_port.Y) * ys;
		}
	}

}
