/*
 * Shows a busy indicator: a picture box that cycles four frames from embedded resources every 300
 * ms while it is visible. Show moves it to the parent's top-right corner, brings it to the front
 * and starts the timer. Show and Hide calls are counted, so the icon stays up until every Show has
 * a matching Hide. Reset clears the count and hides it at once.
 */
using System;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace Viewer
{
    public class WaitIcon : PictureBox
    {
        private Bitmap[] wait_icons; // The 4 frames of the animation
        private Timer wait_anim; // times the animation frames
        private int wait_frame; // current frame
        private int show_depth; // allow Shows and Hides to match

        public WaitIcon()
        {
            show_depth = 0;
            wait_anim = new Timer();
            wait_anim.Interval = 300;
            wait_anim.Enabled = false;
            wait_anim.Tick += new EventHandler(wait_anim_Tick);
            wait_frame = 0;
            wait_icons = new Bitmap[4];

            Assembly a = Assembly.GetExecutingAssembly();
            using (Stream wait_stream = a.GetManifestResourceStream("Viewer.wait.gif"))
            {
                // Frames 0 and 2 share the base image, so the cycle runs base, wait1, base, wait2.
                this.Image = wait_icons[0] = wait_icons[2] = new Bitmap(wait_stream);
                wait_stream.Close();
            }
            using (Stream wait_stream = a.GetManifestResourceStream("Viewer.wait1.gif"))
            {
                wait_icons[1] = new Bitmap(wait_stream);
                wait_stream.Close();
            }
            using (Stream wait_stream = a.GetManifestResourceStream("Viewer.wait2.gif"))
            {
                wait_icons[3] = new Bitmap(wait_stream);
                wait_stream.Close();
            }
            // The control is sized to the first frame.
            Width = Image.Width;
            Height = Image.Height;
        }
        private void wait_anim_Tick(object sender, EventArgs e)
        {
            // The modulo wraps frame 3 back to 0, so one full cycle takes 1.2 s.
            wait_frame = (wait_frame + 1) % 4;
            Image = wait_icons[wait_frame];
        }
        public void Show()
        {
            Top = 0;
            // Needs a non-null Parent; its left edge is set to the parent's client width minus the
            // icon width.
            Left = Parent.ClientSize.Width - Width;
            BringToFront();
            base.Show();
            show_depth++;
            wait_anim.Enabled = true;
        }
        public bool Showing { get { return Visible; } }
        public void Hide()
        {
            show_depth--;
            // After two Shows, the first Hide drops the count to 1 and the icon stays visible; the
            // second Hide drops it to 0 and hides it.
            if (show_depth <= 0)
            {
                wait_anim.Enabled = false;
                base.Hide();
            }
        }
        public void Reset()
        {
            // The count goes to zero whatever Shows are still outstanding, so later Hides push it
            // negative.
            show_depth = 0;
            wait_anim.Enabled = false;
            base.Hide();
        }
    }
}
