/*
 * A control that draws its Text near the top and, while enabled, a growing row of '>' characters
 * starting at its centre, advanced by a 300 ms timer. Enabling or disabling the control starts or
 * stops the timer, and each tick redraws only the animation strip instead of the whole control.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Viewer
{
  public class ReconPanel : Control
  {
    private IContainer components;
    private Timer anim;
    private int frame = 0;

    public ReconPanel()
    {
      InitializeComponent();
      EnabledChanged += new EventHandler(ReconPanel_EnabledChanged);
      anim = new Timer();
      anim.Interval = 300;
      anim.Tick += new EventHandler(anim_Tick);
    }

    void ReconPanel_EnabledChanged(object sender, EventArgs e)
    {
      anim.Enabled = Enabled;
    }

    void anim_Tick(object sender, EventArgs e)
    {
      // frame cycles 0, 1, 2, 3, 0, so the drawn text has zero to three characters and Substring
      // never goes past the four-character source.
      frame = (frame + 1) % 4;
      using (Graphics g = CreateGraphics())
      {
        RenderAnim(g);
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
        components.Dispose();
      if (disposing)
        anim.Dispose();
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
    }

    protected override void OnPaint(PaintEventArgs pe)
    {
      using (SolidBrush fg_br = new SolidBrush(ForeColor))
      {
        RectangleF rect = new RectangleF(4, 14, Width - 8, 90);
        pe.Graphics.DrawString(Text, Font, fg_br, rect);
      }
      RenderAnim(pe.Graphics);
    }

    private void RenderAnim(Graphics g)
    {
      int left = Width / 2, top = Height / 2;
      SolidBrush bg_br = new SolidBrush(BackColor);
      SolidBrush fg_br = new SolidBrush(ForeColor);
      // Clearing a 20-pixel strip from the centre to the right edge erases the previous, longer
      // frame before the shorter one is drawn, e.g. going from three characters back to none.
      g.FillRectangle(bg_br, left, top, Width - left, 20);
      string tx = ">>>>".Substring(0, frame);
      g.DrawString(tx, Font, fg_br, left, top);
      bg_br.Dispose();
      fg_br.Dispose();
    }
  }
}
