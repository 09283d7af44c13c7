/*
 * Dark-themed WinForms controls that paint themselves. They are a progress strip with a real-value
 * fill and a looping indeterminate glow, a checkbox, a combo box that draws over the native
 * control after it paints, and a button with an optional second line of text. Each control keeps
 * its hover, press or animation state in fields that mouse overrides or property setters change
 * before calling Invalidate, and OnPaint reads those fields to pick colours. The controls share no
 * state, and rounded shapes come from Native.RoundedRect.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LannoVia
{
    // Install progress as a flat container with a warm gold fill, instead of the
    // system common-controls bar the native ProgressBar borrows its look from.
    // Set Indeterminate for the getting-ready phase so a queue of files counting
    // up to a total does not stutter.
    public class ProgressStrip : Control
    {
        public Color FillTop = Color.FromArgb(255, 226, 136);
        public Color FillBottom = Color.FromArgb(196, 124, 30);

        /// <summary>
        /// Fraction complete in 0..1, set only through Value.
        /// </summary>
        double progress;
        bool indeterminate;
        /// <summary>
        /// Position of the indeterminate block along its loop, in 0..1.
        /// </summary>
        float phase;
        // Driven only while Indeterminate: the flow is a UI-thread animation, so
        // costing nothing once the bar settles on real numbers.
        readonly Timer animation = new Timer();

        public ProgressStrip()
        {
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
                true);

            // Each 30 ms tick advances phase by 0.018, so one pass takes about 56 ticks, roughly
            // 1.7 seconds. Subtracting 1 instead of resetting keeps the overshoot, so the motion
            // stays even across the wrap.
            animation.Interval = 30;
            animation.Tick += delegate
            {
                phase += 0.018f;
                if (phase > 1f) phase -= 1f;
                Invalidate();
            };
        }

        public double Value
        {
            get { return progress; }
            set
            {
                // Out-of-range input is clamped, so 1.2 becomes 1. Changes of 0.0005 or less are
                // neither stored nor repainted. Because the stored value stays put, a run of small
                // steps still adds up until it passes that threshold.
                double clamped = Math.Max(0, Math.Min(1, value));
                if (Math.Abs(clamped - progress) > 0.0005)
                {
                    progress = clamped;
                    Invalidate();
                }
            }
        }

        public bool Indeterminate
        {
            get { return indeterminate; }
            set
            {
                // Setting the same value again does nothing. Otherwise the timer runs exactly
                // while the flag is set.
                if (indeterminate == value) return;
                indeterminate = value;
                animation.Enabled = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gr = e.Graphics;
            // One pixel smaller than the client area, because DrawRectangle covers width+1 by
            // height+1 pixels; this keeps the border inside the control.
            Rectangle full = new Rectangle(0, 0, Width - 1, Height - 1);
            using (SolidBrush track = new SolidBrush(Color.FromArgb(10, 14, 19)))
                gr.FillRectangle(track, full);

            // The fill area is inset 2 pixels on every side, leaving a dark gap inside the border.
            // A control 4 pixels or less across paints only the track and border.
            Rectangle inner = new Rectangle(2, 2, Width - 4, Height - 4);
            if (inner.Width > 0 && inner.Height > 0)
            {
                if (indeterminate)
                {
                    // One bright block set gliding along the track on a loop. Inside
                    // its sides the fill fades to nothing, so the chunk reads as a
                    // traveller instead of a full-width bar chasing its own tail.
                    int block = Math.Max(24, inner.Width / 4);
                    // The block travels from fully off the left edge at phase 0 to fully off the
                    // right edge at phase 1. Example: an inner width of 200 gives a 50-pixel
                    // block, and at phase 0.5 left = 2 + 125 - 50 = 77.
                    int left = inner.X + (int)((inner.Width + block) * phase) - block;
                    Rectangle travel = new Rectangle(left, inner.Y, block, inner.Height);
                    Rectangle visible = Rectangle.Intersect(travel, inner);
                    if (visible.Width > 0)
                    {
                        // The gradient is laid out on the whole block rather than its clipped
                        // part, so the fade stays attached to the block as it slides under the
                        // edges.
                        using (LinearGradientBrush glow = new LinearGradientBrush(
                            travel, FillTop, FillTop, 0f))
                        {
                            ColorBlend blend = new ColorBlend();
                            blend.Colors = new[]
                            {
                                Color.FromArgb(0, FillBottom),
                                FillTop,
                                Color.FromArgb(0, FillBottom),
                            };
                            blend.Positions = new[] { 0f, 0.5f, 1f };
                            glow.InterpolationColors = blend;
                            gr.FillRectangle(glow, visible);
                        }
                    }
                }
                else if (progress > 0)
                {
                    // Rounding lets tiny progress still show: 0.004 on a 200-pixel track rounds to
                    // 1 pixel, while 0.002 rounds to 0 and draws nothing.
                    int width = (int)Math.Round(inner.Width * progress);
                    if (width > 0)
                    {
                        Rectangle bar = new Rectangle(inner.X, inner.Y, width, inner.Height);
                        // The vertical gradient is laid over the full inner height, so the bar's
                        // shading does not depend on how wide it has grown.
                        using (LinearGradientBrush fill = new LinearGradientBrush(
                            new Rectangle(inner.X, inner.Y, inner.Width, inner.Height + 1),
                            FillTop, FillBottom, 90f))
                        {
                            gr.FillRectangle(fill, bar);
                        }
                        using (SolidBrush gloss = new SolidBrush(Color.FromArgb(56, 255, 255, 255)))
                        {
                            // Translucent white over the top half minus one pixel, at least 1
                            // pixel tall, as a gloss highlight.
                            gr.FillRectangle(gloss, bar.X, bar.Y, bar.Width,
                                Math.Max(1, bar.Height / 2 - 1));
                        }
                    }
                }
            }

            using (Pen border = new Pen(Color.FromArgb(56, 76, 96)))
                gr.DrawRectangle(border, full);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer belongs to this control, so it is disposed along with it, which also stops
            // any animation ticks.
            if (disposing) animation.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Checkbox painted as a 14-pixel square with a gold tick and a label. Hover brightens the
    /// border, and a grey palette is used when disabled.
    /// </summary>
    public class DarkCheckBox : CheckBox
    {
        public Color BoxColor = Color.FromArgb(12, 17, 23);
        public Color BoxBorder = Color.FromArgb(96, 116, 136);
        public Color CheckColor = Color.FromArgb(242, 196, 96);
        public Color DisabledColor = Color.FromArgb(112, 124, 138);

        /// <summary>
        /// Set by mouse enter and leave to switch the box border to CheckColor.
        /// </summary>
        bool hover;

        public DarkCheckBox()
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

        protected override void OnEnabledChanged(EventArgs e)
        {
            // The hand cursor shows only while the box can be clicked.
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            base.OnEnabledChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gr = e.Graphics;
            // Painting the parent's background first is what lets the transparent BackColor show
            // whatever lies behind the control.
            ButtonRenderer.DrawParentBackground(gr, ClientRectangle, this);
            gr.SmoothingMode = SmoothingMode.AntiAlias;

            int boxX = 1;
            // The box is vertically centred; in a control 20 pixels high it sits at y 3.
            int boxY = (Height - 14) / 2;
            Rectangle box = new Rectangle(boxX, boxY, 14, 14);

            using (SolidBrush fill = new SolidBrush(BoxColor))
                gr.FillRectangle(fill, box);

            // Disabled wins over hover, so a disabled box never lights up.
            Color border = !Enabled ? Color.FromArgb(70, 82, 96) : (hover ? CheckColor : BoxBorder);
            using (Pen pen = new Pen(border))
                gr.DrawRectangle(pen, box);

            if (Checked)
            {
                using (Pen tick = new Pen(Enabled ? CheckColor : DisabledColor, 2f))
                {
                    // Three points relative to the box corner form the tick's short and long
                    // strokes.
                    gr.DrawLines(tick, new[]
                    {
                        new PointF(boxX + 3f, boxY + 7f),
                        new PointF(boxX + 6f, boxY + 10.5f),
                        new PointF(boxX + 11.5f, boxY + 3.5f),
                    });
                }
            }

            // The label starts after the 14-pixel box plus a 7-pixel gap. NoPrefix makes an
            // ampersand show as written, and EndEllipsis trims text that does not fit.
            Rectangle textArea = new Rectangle(14 + 7, 0,
                Math.Max(0, Width - 14 - 7), Height);
            TextRenderer.DrawText(gr, Text, Font, textArea,
                Enabled ? ForeColor : DisabledColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix |
                TextFormatFlags.EndEllipsis);
        }
    }

    // ComboBoxStyle.DropDownList on ComboBox still falls back to the light
    // system-theme rendering, which looks out of place against a dark UI.
    // This one owner-draws its items and repaints its own border and dropdown
    // button with a gold chevron after the native control has painted.
    public class DarkComboBox : ComboBox
    {
        public Color BorderColor = Color.FromArgb(96, 116, 136);
        public Color ArrowColor = Color.FromArgb(232, 186, 92);
        public Color HighlightColor = Color.FromArgb(92, 64, 24);

        public DarkComboBox()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            FlatStyle = FlatStyle.Flat;
            DrawMode = DrawMode.OwnerDrawFixed;
            // Fixed-height owner draw, so OnDrawItem is called for each row at a constant 18
            // pixels.
            ItemHeight = 18;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // The highlight applies only to rows in the open list. The ComboBoxEdit state marks
            // the closed box's own text area, which keeps the plain background even when its item
            // is selected.
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected &&
                            (e.State & DrawItemState.ComboBoxEdit) != DrawItemState.ComboBoxEdit;
            using (SolidBrush back = new SolidBrush(selected ? HighlightColor : BackColor))
                e.Graphics.FillRectangle(back, e.Bounds);
            // Index is -1 when there is no item to draw, which leaves only the background.
            if (e.Index >= 0)
            {
                TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font,
                    e.Bounds, ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // WM_PAINT, after the native control has been drawn: cover the stock
            // dropdown button, then restate the outline in the app border colour.
            if (m.Msg != 0x000F) return;
            // Draws straight onto the window after the native paint, so these shapes sit on top of
            // whatever the system drew.
            using (Graphics gr = Graphics.FromHwnd(Handle))
            {
                gr.SmoothingMode = SmoothingMode.AntiAlias;
                int btnWidth = 20;
                // A 20-pixel strip on the right covers the stock button, and a line at its left
                // edge divides it from the text area.
                Rectangle btn = new Rectangle(Width - btnWidth, 0, btnWidth, Height);
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(28, 38, 50)))
                    gr.FillRectangle(fill, btn);
                using (Pen border = new Pen(BorderColor))
                {
                    gr.DrawLine(border, btn.X, 0, btn.X, Height);
                    gr.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
                }
                // A downward triangle 9 pixels wide and 5 tall, centred in the button strip and
                // greyed when disabled.
                float cx = btn.X + btnWidth / 2f;
                float cy = Height / 2f;
                using (SolidBrush chev = new SolidBrush(Enabled ? ArrowColor : Color.FromArgb(112, 124, 138)))
                {
                    gr.FillPolygon(chev, new[]
                    {
                        new PointF(cx - 4.5f, cy - 2f),
                        new PointF(cx + 4.5f, cy - 2f),
                        new PointF(cx, cy + 3f),
                    });
                }
            }
        }
    }

    // Paints its own border, gradient fill, inner gloss and an optional second
    // line of text, with distinct looks for hover, press, secondary and disabled.
    public class StartButton : Control
    {
        public Font SubFont;
        public string SubText = "";
        public bool Secondary;

        /// <summary>
        /// Hover and press flags that OnPaint reads to choose colours.
        /// </summary>
        bool hover;
        bool down;

        public StartButton()
        {
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
                true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            // Clearing hover and press on any enable change keeps a re-enabled button from showing
            // a stale highlight.
            hover = false;
            down = false;
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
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
            // Leaving the control also drops the pressed look, so a pointer dragged off after
            // mouse down no longer shows the button as pushed.
            down = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            down = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            down = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gr = e.Graphics;
            gr.SmoothingMode = SmoothingMode.AntiAlias;
            gr.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            // The half-pixel offset puts the 1-pixel antialiased border on pixel centres. The
            // 2-pixel shrink keeps its right and bottom edges inside the control.
            RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 2f, Height - 2f);
            Color fillTop, fillBottom, borderColor, textColor;

            // Colour precedence is disabled first, then Secondary with its own hover and press
            // shades, then pressed, hovered and idle for the primary look. Pressed states put the
            // darker colour on top, inverting the gradient so the face looks pushed in.
            if (!Enabled)
            {
                fillTop = Color.FromArgb(66, 70, 77);
                fillBottom = Color.FromArgb(40, 43, 48);
                borderColor = Color.FromArgb(88, 92, 98);
                textColor = Color.FromArgb(146, 152, 158);
            }
            else if (Secondary)
            {
                fillTop = down ? Color.FromArgb(30, 26, 18)
                        : hover ? Color.FromArgb(70, 56, 28) : Color.FromArgb(48, 40, 24);
                fillBottom = down ? Color.FromArgb(52, 42, 22)
                           : hover ? Color.FromArgb(44, 34, 16) : Color.FromArgb(26, 22, 14);
                borderColor = hover || down ? Color.FromArgb(255, 214, 128)
                            : Color.FromArgb(196, 152, 72);
                textColor = hover || down ? Color.FromArgb(255, 226, 150)
                          : Color.FromArgb(236, 194, 104);
            }
            else if (down)
            {
                fillTop = Color.FromArgb(146, 22, 14);
                fillBottom = Color.FromArgb(198, 46, 28);
                borderColor = Color.FromArgb(255, 150, 112);
                textColor = Color.FromArgb(255, 236, 228);
            }
            else if (hover)
            {
                fillTop = Color.FromArgb(246, 78, 46);
                fillBottom = Color.FromArgb(176, 30, 18);
                borderColor = Color.FromArgb(255, 196, 156);
                textColor = Color.White;
            }
            else
            {
                fillTop = Color.FromArgb(224, 54, 32);
                fillBottom = Color.FromArgb(148, 22, 14);
                borderColor = Color.FromArgb(242, 132, 98);
                textColor = Color.White;
            }

            using (GraphicsPath path = Native.RoundedRect(rect, 4f))
            {
                using (LinearGradientBrush fill = new LinearGradientBrush(rect, fillTop, fillBottom, 90f))
                    gr.FillPath(fill, path);

                // The gloss covers the top 42% of the face, fading from translucent white to
                // clear, and is fainter when disabled.
                RectangleF gloss = new RectangleF(rect.X + 2, rect.Y + 2, rect.Width - 4, rect.Height * 0.42f);
                using (GraphicsPath gp = Native.RoundedRect(gloss, 3f))
                using (LinearGradientBrush grad = new LinearGradientBrush(gloss,
                    Color.FromArgb(Enabled ? 70 : 24, 255, 255, 255),
                    Color.FromArgb(0, 255, 255, 255), 90f))
                {
                    gr.FillPath(grad, gp);
                }

                using (Pen pen = new Pen(borderColor))
                    gr.DrawPath(pen, path);
            }

            SizeF main = gr.MeasureString(Text, Font);
            // The second line appears only when SubFont is set and SubText is non-empty. Otherwise
            // sub stays SizeF.Empty and the main text centres alone.
            SizeF sub = SubFont != null && SubText.Length > 0
                ? gr.MeasureString(SubText, SubFont)
                : SizeF.Empty;
            // The main text and 90% of the second line's height are centred together, and the
            // second line starts at 88% of the main height. Example: Height 50, main 20 and sub 14
            // give mainY = (50 - 20 - 12.6) / 2 = 8.7, with the second line at 8.7 + 17.6 = 26.3.
            float mainY = (Height - main.Height - sub.Height * 0.9f) / 2f;
            // A dark copy one pixel down and right gives the label a drop shadow, lighter when
            // disabled.
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(Enabled ? 150 : 60, 40, 0, 0)))
                gr.DrawString(Text, Font, shadow, (Width - main.Width) / 2f + 1, mainY + 1);
            using (SolidBrush text = new SolidBrush(textColor))
                gr.DrawString(Text, Font, text, (Width - main.Width) / 2f, mainY);
            if (sub.Width > 0)
            {
                // The second line uses the main text colour at reduced alpha.
                using (SolidBrush text = new SolidBrush(Color.FromArgb(Enabled ? 236 : 130, textColor)))
                    gr.DrawString(SubText, SubFont, text, (Width - sub.Width) / 2f, mainY + main.Height * 0.88f);
            }
        }
    }
}
