/*
 * Scrollable owner-drawn list of patch notes with its own thin scrollbar. SetNotes swaps the data
 * and returns to the top. OnPaint lays out every version and then records the total laid-out
 * height in contentHeight, which MaxOffset, Thumb and ScrollTo all read, so the scroll range only
 * reflects new notes after a paint. Wheel input arrives through an application message filter that
 * is registered while the handle exists. The mouse overrides drag the thumb or page the view when
 * the track is clicked.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LannoVia
{
    /// <summary>
    /// One release entry as the view reads it. The string fields start empty rather than null, so a
    /// freshly created note can be painted through When.Length and the Items loop as it stands.
    /// </summary>
    public class PatchNote
    {
        public string Version = "";
        public string When = "";
        public string[] Items = new string[0];
        public bool Installed;
    }

    // Patch notes as one continuous scroll: each version heading runs straight
    // into its body with no panels in between, but the change list stays
    // indented under its own heading so the entries still read as grouped.
    // Headings can carry a date line beneath them.
    public class NotesView : Control, IMessageFilter
    {
        public Font HeadFont;
        public Font DateFont;
        public Font ItemFont;
        public Font BadgeFont;
        public string EmptyText = "";

        // Small green label placed right after a version heading when that release
        // is the one currently installed, so the list doubles as a changelog for
        // whatever is on disk. Empty text shows nothing.
        public string BadgeText = "";

        public Color HeadColor = Color.FromArgb(232, 186, 92);
        public Color DateColor = Color.FromArgb(150, 166, 182);
        public Color ItemColor = Color.FromArgb(226, 232, 238);
        public Color RuleColor = Color.FromArgb(46, 62, 80);
        public Color BadgeColor = Color.FromArgb(126, 222, 150);

        /// <summary>
        /// Left margin of bullets and rules, also used as the horizontal inset when deriving text
        /// width. Bullet is the extra indent of item text past its bullet, and Bar is the scrollbar
        /// thumb width.
        /// </summary>
        const int Pad = 14;
        const int Bullet = 17;
        const int Bar = 5;

        /// <summary>
        /// Never null, because SetNotes substitutes an empty array.
        /// </summary>
        PatchNote[] notes = new PatchNote[0];
        /// <summary>
        /// Pixels scrolled from the top, kept within 0..MaxOffset by ScrollTo and by the clamp at
        /// the end of OnPaint.
        /// </summary>
        int offset;
        /// <summary>
        /// Total height of the laid-out notes including the top margin, measured at the last paint;
        /// zero when the list is empty.
        /// </summary>
        int contentHeight;
        /// <summary>
        /// Thumb drag state. The pointer Y and the offset are captured on mouse down, so each move
        /// is computed from that start instead of accumulating rounding.
        /// </summary>
        bool dragging;
        int dragStartY;
        int dragStartOffset;

        public NotesView()
        {
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
                true);
            BackColor = Color.FromArgb(19, 26, 35);
        }

        /// <summary>
        /// Null clears the list. The scroll resets to the top; contentHeight stays stale until the
        /// repaint requested here recomputes it.
        /// </summary>
        public void SetNotes(PatchNote[] value)
        {
            notes = value ?? new PatchNote[0];
            offset = 0;
            Invalidate();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Paired with the removal in OnHandleDestroyed, so the filter is registered only while
            // the control has a window.
            Application.AddMessageFilter(this);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            Application.RemoveMessageFilter(this);
            base.OnHandleDestroyed(e);
        }

        // The wheel goes to a filter and not an OnMouseWheel override: WinForms
        // delivers wheel messages to the focused control rather than to the one
        // under the cursor. Checking the pointer position against this control's
        // bounds does not depend on which control has focus.
        public bool PreFilterMessage(ref Message m)
        {
            const int wmMouseWheel = 0x020A;
            // Anything other than a wheel message, or a hidden or handle-less view, passes through
            // untouched.
            if (m.Msg != wmMouseWheel || !Visible || !IsHandleCreated) return false;
            long where = m.LParam.ToInt64();
            // The wheel message's lParam holds the pointer in screen coordinates, X in the low
            // word and Y in the high word. The short casts keep negative coordinates on monitors
            // left of or above the primary one.
            Point screen = new Point((short)(where & 0xFFFF), (short)((where >> 16) & 0xFFFF));
            Rectangle bounds = RectangleToScreen(ClientRectangle);
            // Returning false lets the wheel reach whichever control would normally get it.
            if (!bounds.Contains(screen)) return false;
            int delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);
            // The high word of wParam is the signed wheel delta, 120 per notch, and each notch
            // moves 64 pixels: +120 scrolls up 64, -240 scrolls down 128. Returning true consumes
            // the message, so the focused control does not scroll as well.
            ScrollTo(offset - delta * 64 / 120);
            return true;
        }

        /// <summary>
        /// Example: 900 pixels of content in a 300-pixel view gives 600; content that fits gives 0.
        /// </summary>
        int MaxOffset { get { return Math.Max(0, contentHeight - Height); } }

        void ScrollTo(int value)
        {
            // Clamps to the valid range and skips the repaint when nothing changes, for example
            // when wheeling up while already at the top.
            int next = Math.Max(0, Math.Min(MaxOffset, value));
            if (next == offset) return;
            offset = next;
            Invalidate();
        }

        Rectangle Thumb()
        {
            // No thumb when everything fits or the control has no height; callers treat the empty
            // rectangle as no scrollbar.
            if (contentHeight <= Height || Height <= 0) return Rectangle.Empty;
            // Thumb length is the visible share of the content, with a 28-pixel floor. Example:
            // Height 300 and content 900 give 100; an offset of 300 of MaxOffset 600 then puts the
            // top at 200*300/600 = 100. The long cast keeps the product from overflowing int.
            int thumbHeight = Math.Max(28, Height * Height / contentHeight);
            int top = (int)((long)(Height - thumbHeight) * offset / Math.Max(1, MaxOffset));
            return new Rectangle(Width - 4 - Bar, top, Bar, thumbHeight);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Rectangle thumb = Thumb();
            // Clicks count only within 17 pixels of the right edge, a wider zone than the 5-pixel
            // thumb.
            if (thumb.IsEmpty || e.Button != MouseButtons.Left || e.X < Width - Bar - 12) return;
            if (e.Y >= thumb.Top && e.Y < thumb.Bottom)
            {
                dragging = true;
                dragStartY = e.Y;
                dragStartOffset = offset;
                // Capture keeps move and up events arriving while the pointer leaves the control
                // mid-drag.
                Capture = true;
            }
            else
            {
                // A click on the track above or below the thumb pages by nine tenths of the
                // visible height, for example 270 pixels in a 300-pixel view.
                ScrollTo(offset + (e.Y < thumb.Top ? -1 : 1) * Height * 9 / 10);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging) return;
            // Pointer travel is mapped onto the track the thumb can move along. With a 100-pixel
            // thumb in a 300-pixel view the track is 200, so dragging 50 pixels with MaxOffset 600
            // scrolls 50*600/200 = 150.
            int trackHeight = Math.Max(1, Height - Thumb().Height);
            ScrollTo(dragStartOffset + (int)((long)(e.Y - dragStartY) * MaxOffset / trackHeight));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
            // Ends any drag; the grip returns to its idle colour on the next repaint.
            Capture = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gr = e.Graphics;
            gr.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (SolidBrush surface = new SolidBrush(BackColor))
                gr.FillRectangle(surface, ClientRectangle);

            // Each font falls back to the control's Font when unset.
            Font head = HeadFont ?? Font;
            Font date = DateFont ?? Font;
            Font list = ItemFont ?? Font;
            Font badge = BadgeFont ?? Font;
            // Text width between the margins and clear of the scrollbar, never under 40. Width 300
            // gives 263, and item text then wraps at 263 - 17 = 246.
            int width = Math.Max(40, Width - Pad * 2 - Bar - 4);

            if (notes.Length == 0)
            {
                // Zeroing contentHeight hides the thumb and makes MaxOffset 0.
                contentHeight = 0;
                using (SolidBrush text = new SolidBrush(DateColor))
                    gr.DrawString(EmptyText, list, text,
                        new RectangleF(Pad, 12, width, Math.Max(1, Height - 12)));
                return;
            }

            // Layout runs in content coordinates shifted up by the scroll offset, so lines above
            // the view draw at negative y and are clipped.
            float y = 12 - offset;
            using (SolidBrush accent = new SolidBrush(HeadColor))
            using (SolidBrush when = new SolidBrush(DateColor))
            using (SolidBrush body = new SolidBrush(ItemColor))
            using (SolidBrush tag = new SolidBrush(BadgeColor))
            using (Pen rule = new Pen(RuleColor))
            {
                for (int index = 0; index < notes.Length; index++)
                {
                    PatchNote note = notes[index];

                    // A rule on its own line marks where one version stops and the
                    // next begins, more quietly than a full divider painted in accent.
                    if (index > 0)
                    {
                        gr.DrawLine(rule, Pad, y, Pad + width, y);
                        y += 12f;
                    }

                    // The heading's height advances y, and its width places the badge.
                    SizeF caption = gr.MeasureString(note.Version, head);
                    gr.DrawString(note.Version, head, accent, 12, y);
                    if (note.Installed && BadgeText.Length > 0)
                    {
                        // A small rounded tag sits where the eye finishes reading the
                        // caption, not off to the right edge where it scans past.
                        SizeF seal = gr.MeasureString(BadgeText, badge);
                        RectangleF chip = new RectangleF(Pad + caption.Width + 2,
                            y + (caption.Height - seal.Height) / 2,
                            seal.Width + 4, seal.Height);
                        gr.SmoothingMode = SmoothingMode.AntiAlias;
                        using (GraphicsPath capsule = Native.RoundedRect(chip, 3))
                        using (Pen outline = new Pen(Color.FromArgb(150, BadgeColor)))
                            gr.DrawPath(outline, capsule);
                        gr.SmoothingMode = SmoothingMode.None;
                        gr.DrawString(BadgeText, badge, tag, chip.X + 2, chip.Y);
                    }
                    y += caption.Height;

                    if (note.When.Length > 0)
                    {
                        SizeF stamp = gr.MeasureString(note.When, date);
                        gr.DrawString(note.When, date, when, 12, y);
                        y += stamp.Height + 6f;
                    }

                    // Changes, indented and bulleted beneath the heading.
                    foreach (string item in note.Items)
                    {
                        if (string.IsNullOrEmpty(item)) continue;
                        // Item text is measured at its wrapped width, so a multi-line entry
                        // advances y by its full height.
                        SizeF measured = gr.MeasureString(item, list, width - Bullet);
                        gr.DrawString("•", list, accent, Pad, y);
                        gr.DrawString(item, list, body, new RectangleF(Pad + Bullet - 2, y, width - Bullet, measured.Height + 2));
                        y += measured.Height + 6f;
                    }

                    y += 12f;
                }
            }

            // Adding the offset back turns the final y into the total content height, independent
            // of the scroll position.
            contentHeight = (int)Math.Ceiling(y + offset);
            // When the range shrinks, for example after a resize widens lines or makes the view
            // taller, the old offset can exceed it. It is clamped, and this paint is abandoned so
            // the next one lays out from the corrected offset.
            if (offset > MaxOffset)
            {
                offset = MaxOffset;
                Invalidate();
                return;
            }

            Rectangle thumb = Thumb();
            if (!thumb.IsEmpty)
            {
                gr.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush track = new SolidBrush(Color.FromArgb(30, 40, 52)))
                    gr.FillRectangle(track, thumb.X, 0, thumb.Width, Height);
                using (GraphicsPath path = Native.RoundedRect(new RectangleF(thumb.X, thumb.Y, thumb.Width, thumb.Height), 2))
                using (SolidBrush grip = new SolidBrush(dragging ? HeadColor : Color.FromArgb(150, 122, 70)))
                    gr.FillPath(grip, path);
            }
        }
    }
}
