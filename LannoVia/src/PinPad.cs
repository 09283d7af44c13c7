using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace LannoVia
{
    /// <summary>
    /// A mouse-only 6-digit PIN pad laid over the banner. The digit keys change places on every
    /// Reset(true), so the positions of a click reveal nothing. The sixth digit raises Completed.
    /// </summary>
    internal class PinPad : Control
    {
        public Image Backdrop;
        public Font TitleFont, TextFont, SmallFont, KeyFont;
        public string Title = "";
        public string Subtitle = "";
        public string Message = "";
        public Color MessageColor = Color.FromArgb(150, 166, 182);
        // Locked disables the digits; Cancel and the change link still work.
        public bool Locked;
        public bool ShowChangeLink;

        public event Action<string> Completed;
        public event Action CancelClicked;
        public event Action ChangeClicked;

        /// <summary>
        /// The grid is 3 * 76 + 2 * 8 = 244 wide. Its four rows run from y 112 to 112 + 4 * 48 =
        /// 304.
        /// </summary>
        private const int KeyW = 76, KeyH = 40, KeyGap = 8, KeysTop = 112;
        /// <summary>
        /// One Random serves every pad. Shuffling sorts the digits by a random key per digit.
        /// </summary>
        private static readonly Random random = new Random();
        // order[i] is the digit shown on the i-th digit key.
        private int[] order = Enumerable.Range(0, 10).ToArray();
        private string typed = "";
        private string hot = "";
        private bool busy;

        public PinPad()
        {
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
                true);
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Clicks are ignored while a request is out.
        /// </summary>
        public bool Busy
        {
            get { return busy; }
            // Setting Busy repaints because busy greys out every key.
            set { busy = value; Invalidate(); }
        }

        /// <summary>
        /// Clears the digits typed; shuffle also gives the digit keys new places.
        /// </summary>
        public void Reset(bool shuffle)
        {
            typed = "";
            // Reset(false) clears the digits but keeps every key where it was.
            if (shuffle) order = order.OrderBy(d => random.Next()).ToArray();
            Invalidate();
        }

        // Twelve keys in four rows of three: nine digits, then Cancel, the tenth digit and Delete.
        private Rectangle KeyRect(int slot)
        {
            // This centres the grid. A pad 300 wide gives a left edge of (300 - 244) / 2 = 28.
            int left = (Width - (3 * KeyW + 2 * KeyGap)) / 2;
            // Slot 4 is column 1, row 1, at left + 84 and y 160.
            return new Rectangle(left + slot % 3 * (KeyW + KeyGap), KeysTop + slot / 3 * (KeyH + KeyGap), KeyW, KeyH);
        }

        private Rectangle ChangeRect() { return new Rectangle(Width / 2 - 80, Height - 28, 160, 20); }

        private string KeyName(int slot)
        {
            if (slot == 9) return "cancel";
            if (slot == 11) return "delete";
            // Slot 10 shows order[9], and slots 0 to 8 show order[0] to order[8], so each digit
            // appears on exactly one key.
            return "digit:" + order[slot == 10 ? 9 : slot];
        }

        private string HitTest(Point p)
        {
            for (int slot = 0; slot < 12; slot++)
                if (KeyRect(slot).Contains(p)) return KeyName(slot);
            // Keys are tested first. The change link counts only while it is shown.
            if (ShowChangeLink && ChangeRect().Contains(p)) return "change";
            return "";
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            string h = HitTest(e.Location);
            // Repaint only when the key under the mouse changes, not on every move.
            if (h == hot) return;
            hot = h;
            // Locked digit keys keep the default cursor, because clicks on them do nothing.
            Cursor = h.Length > 0 && !(Locked && h.StartsWith("digit:")) ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hot = "";
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Busy blocks every click, Cancel and the change link included. Locked blocks only the
            // digits.
            if (e.Button != MouseButtons.Left || busy) return;
            string h = HitTest(e.Location);
            if (h == "cancel") { if (CancelClicked != null) CancelClicked(); }
            else if (h == "change") { if (ChangeClicked != null) ChangeClicked(); }
            else if (h == "delete") { if (typed.Length > 0) typed = typed.Substring(0, typed.Length - 1); }
            else if (h.StartsWith("digit:") && !Locked && typed.Length < 6)
            {
                // Substring(6) drops the "digit:" prefix and keeps the digit.
                typed += h.Substring(6);
                // Completed fires once, on the sixth digit. Further digits are ignored until
                // Delete or Reset shortens what is typed.
                if (typed.Length == 6 && Completed != null) Completed(typed);
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gr = e.Graphics;
            gr.SmoothingMode = SmoothingMode.AntiAlias;
            gr.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            if (Backdrop != null) gr.DrawImage(Backdrop, ClientRectangle);
            // Over a backdrop the fill is a dark layer with alpha 200. Without one it is opaque.
            using (SolidBrush dim = new SolidBrush(Backdrop != null ? Color.FromArgb(200, 8, 10, 14) : Color.FromArgb(14, 18, 24)))
                gr.FillRectangle(dim, ClientRectangle);
            using (Pen frame = new Pen(Color.FromArgb(92, 70, 32)))
                gr.DrawRectangle(frame, 0, 0, Width - 1, Height - 1);

            Color gold = Color.FromArgb(232, 186, 92);
            Color text = Color.FromArgb(226, 232, 238);
            Color faint = Color.FromArgb(112, 124, 138);
            Centre(gr, Title, TitleFont ?? Font, gold, 18);
            Centre(gr, Subtitle, TextFont ?? Font, Color.FromArgb(150, 166, 182), 52);

            // Six dots, filled for each digit typed.
            for (int i = 0; i < 6; i++)
            {
                // Dots are 26 apart. A pad 300 wide puts them at 78 to 208, so the row spans 78 to
                // 222 around the centre at 150.
                RectangleF dot = new RectangleF(Width / 2f - 3 * 26 + i * 26 + 6, 82, 14, 14);
                using (SolidBrush fill = new SolidBrush(i < typed.Length ? gold : Color.FromArgb(28, 36, 46)))
                    gr.FillEllipse(fill, dot);
                using (Pen ring = new Pen(Color.FromArgb(150, 122, 70)))
                    gr.DrawEllipse(ring, dot);
            }

            for (int slot = 0; slot < 12; slot++)
            {
                string name = KeyName(slot);
                bool digit = name.StartsWith("digit:");
                // While busy, every key is drawn disabled, matching the click handler that ignores
                // them all.
                bool enabled = !busy && !(Locked && digit);
                Rectangle key = KeyRect(slot);
                using (GraphicsPath path = Native.RoundedRect(key, 4f))
                {
                    using (SolidBrush fill = new SolidBrush(enabled && hot == name ? Color.FromArgb(70, 56, 28) : Color.FromArgb(30, 38, 48)))
                        gr.FillPath(fill, path);
                    using (Pen border = new Pen(enabled ? Color.FromArgb(150, 122, 70) : Color.FromArgb(56, 76, 96)))
                        gr.DrawPath(border, path);
                }
                string label = digit ? name.Substring(6) : name == "cancel" ? Lang.L("ยกเลิก", "Cancel") : Lang.L("ลบ", "Delete");
                Font font = digit ? KeyFont ?? Font : SmallFont ?? Font;
                TextRenderer.DrawText(gr, label, font, key, enabled ? text : faint,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }

            // The message sits 2 pixels under the fourth key row, at y 306.
            Centre(gr, busy ? Lang.L("กำลังตรวจสอบ...", "Checking...") : Message, SmallFont ?? Font, busy ? faint : MessageColor, KeysTop + 4 * (KeyH + KeyGap) + 2);
            if (ShowChangeLink)
            {
                // The underlined font is made for each paint and disposed right after.
                using (Font link = new Font(SmallFont ?? Font, hot == "change" ? FontStyle.Underline : FontStyle.Regular))
                    TextRenderer.DrawText(gr, Lang.L("เปลี่ยน PIN", "Change PIN"), link, ChangeRect(), gold,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }

        private void Centre(Graphics gr, string s, Font font, Color color, int y)
        {
            // The line keeps 8-pixel margins on each side and ends in an ellipsis when it is too
            // long.
            TextRenderer.DrawText(gr, s ?? "", font, new Rectangle(8, y, Width - 16, font.Height + 6), color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
