using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LannoVia
{
    /// <summary>
    /// The borderless launcher window. TitleBar stands in for the caption, and a thin gold line
    /// frames the whole window.
    /// </summary>
    internal class LauncherForm : Form
    {
        public LauncherForm()
        {
            // With no border the window has no caption or frame of its own, so TitleBar does the
            // dragging and OnPaint draws the frame.
            FormBorderStyle = FormBorderStyle.None;
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The pen draws the right and bottom edges on the pixel after the given width and
            // height, so Width - 1 and Height - 1 keep them on the last visible column and row.
            using (Pen frame = new Pen(Color.FromArgb(92, 70, 32)))
                e.Graphics.DrawRectangle(frame, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>
    /// Emblem, title and caption on a dark gradient. Pressing anywhere on the bar outside its
    /// child controls drags the window.
    /// </summary>
    internal class TitleBar : Control
    {
        public string Title = "";
        public string Caption = "";
        public Font TitleFont;
        public Font CaptionFont;
        public Image Emblem;

        public TitleBar()
        {
            // OnPaint fills the whole bar, so background erasing is skipped, and ResizeRedraw
            // repaints everything because the gradient and the centred text depend on the size.
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
                true);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Presses on child controls go to those controls, so only bare parts of the bar reach
            // this point. Before the bar sits on a form, FindForm gives null and the press does
            // nothing.
            base.OnMouseDown(e);
            Form form = FindForm();
            if (e.Button == MouseButtons.Left && form != null) Native.DragWindow(form);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gr = e.Graphics;
            gr.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // The brush rectangle is one pixel taller than the bar so the bottom row is not
            // painted with the top colour, which a gradient brush can wrap to at its exact edge.
            // At 90 degrees the gradient runs from top to bottom.
            using (LinearGradientBrush back = new LinearGradientBrush(new Rectangle(0, 0, Width, Height + 1),
                Color.FromArgb(34, 28, 22), Color.FromArgb(16, 18, 22), 90f))
                gr.FillRectangle(back, ClientRectangle);
            using (Pen rule = new Pen(Color.FromArgb(92, 70, 32)))
                gr.DrawLine(rule, 0, Height - 1, Width, Height - 1);

            // The title starts after the emblem, or at the left margin without one.
            float x = 10;
            if (Emblem != null)
            {
                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The 28-pixel emblem is centred vertically: a 40-pixel bar puts it at y 6. The
                // title then starts at 44, which is 8 + 28 + 8.
                gr.DrawImage(Emblem, new Rectangle(8, (Height - 28) / 2, 28, 28));
                x = 44;
            }
            Font title = TitleFont ?? Font;
            Font caption = CaptionFont ?? Font;
            SizeF titleSize = gr.MeasureString(Title, title);
            using (SolidBrush gold = new SolidBrush(Color.FromArgb(232, 186, 92)))
                gr.DrawString(Title, title, gold, x, (Height - titleSize.Height) / 2);
            SizeF captionSize = gr.MeasureString(Caption, caption);
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(150, 166, 182)))
                gr.DrawString(Caption, caption, dim, x + titleSize.Width + 8, (Height - captionSize.Height) / 2 + 1);
        }
    }

    /// <summary>
    /// A flat caption button: a minimise bar, or a cross when IsClose. The close button turns red
    /// on hover.
    /// </summary>
    internal class GlyphButton : Control
    {
        public bool IsClose;

        private bool hover;

        public GlyphButton()
        {
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
                true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gr = e.Graphics;
            if (hover)
                using (SolidBrush back = new SolidBrush(IsClose ? Color.FromArgb(176, 30, 18) : Color.FromArgb(48, 58, 70)))
                    gr.FillRectangle(back, ClientRectangle);
            gr.SmoothingMode = SmoothingMode.AntiAlias;
            float cx = Width / 2f, cy = Height / 2f;
            using (Pen glyph = new Pen(hover ? Color.White : Color.FromArgb(190, 200, 210), 1.6f))
            {
                if (IsClose)
                {
                    gr.DrawLine(glyph, cx - 5, cy - 5, cx + 5, cy + 5);
                    gr.DrawLine(glyph, cx + 5, cy - 5, cx - 5, cy + 5);
                }
                else gr.DrawLine(glyph, cx - 6, cy + 4, cx + 6, cy + 4);
            }
        }
    }

    /// <summary>
    /// The dark panel with a thin border that holds the status and notes areas.
    /// </summary>
    internal class FramePanel : Panel
    {
        public FramePanel()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(19, 26, 35);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen border = new Pen(Color.FromArgb(46, 62, 80)))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
    }
}
