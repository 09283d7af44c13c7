/*
 * Shows a shop window that the code draws entirely by hand. It loads the shop data with
 * client.Open on a pool thread and lists the packages, filtered by a category tab and the search
 * text, as cards in one or two columns with a scroll bar of its own. Buying goes through a
 * confirmation overlay, then client.Buy on a pool thread; every background result comes back to
 * the UI thread through BeginInvoke. HitTest turns a point into a string key such as "buy:3", and
 * hover, clicks and painting all read that key. Every layout rectangle is recomputed from S() on
 * each call, so painting and hit testing always agree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DorsaZa
{
    // The Red Lantern Shop window. It is owned by the game window and closes
    // together with it.
    internal class ShopForm : Form, IMessageFilter
    {
        /// <summary>
        /// Each label passes a Thai and an English text to Lang.L. Being static readonly, each is
        /// computed once per process, when the class is first used.
        /// </summary>
        private static readonly string T_TITLE = Lang.L("ร้านโคมแดง", "Red Lantern Shop");
        private static readonly string T_ALL = Lang.L("ทั้งหมด", "All");
        private static readonly string T_SEARCH = Lang.L("ค้นหาชื่อไอเทม", "Search item name");
        private static readonly string T_BUY = Lang.L("ซื้อ", "Buy");
        private static readonly string T_POINTS = Lang.L("แต้ม", "points");
        private static readonly string T_QTY = Lang.L("จำนวน", "Qty");
        private static readonly string T_DAYS = Lang.L("วัน", "days");
        private static readonly string T_LOADING = Lang.L("กำลังเปิดร้าน...", "Opening the shop...");
        private static readonly string T_RETRY = Lang.L("ลองใหม่", "Retry");
        private static readonly string T_CLOSE = Lang.L("ปิด", "Close");
        private static readonly string T_CONFIRM = Lang.L("ยืนยันการซื้อ", "Confirm purchase");
        private static readonly string T_CONFIRM_BUY = Lang.L("ซื้อเลย", "Buy now");
        private static readonly string T_CANCEL = Lang.L("ยกเลิก", "Cancel");
        private static readonly string T_BUYING = Lang.L("กำลังสั่งซื้อ...", "Buying...");
        private static readonly string T_PENDING = Lang.L("ของรอรับในกล่องเก็บไอเทม", "Waiting in the item box");
        private static readonly string T_HINT = Lang.L("รับของได้ที่ปุ่มกล่องข้างโคมแดง",
                                                       "Collect them with the box button beside the red lantern");
        private static readonly string T_HISTORY = Lang.L("ประวัติการสั่งซื้อ", "Order history");
        private static readonly string T_NO_ORDERS = Lang.L("ยังไม่มีรายการสั่งซื้อ", "No orders yet");
        private static readonly string T_WAIT = Lang.L("รอรับในกล่อง", "In the box");
        private static readonly string T_DONE = Lang.L("รับเข้าเกมแล้ว", "Collected");
        /// <summary>
        /// {0} is filled in DoBuy with the "order" value from the buy reply.
        /// </summary>
        private static readonly string T_BOUGHT = Lang.L(
            "สั่งซื้อสำเร็จ คำสั่งซื้อ #{0}  ไปรับของได้ที่กล่องเก็บไอเทม",
            "Order #{0} done. Collect it from the item box");
        private static readonly string T_EMPTY = Lang.L("ไม่พบไอเทมที่ค้นหา", "No item found");
        private static readonly string T_PACKAGE = Lang.L("แพ็กเกจ", "packages");

        /// <summary>
        /// The palette is shared by all painting methods; C_BAD also colours the pending count in
        /// the footer once it reaches the limit.
        /// </summary>
        private static readonly Color C_BG = Color.FromArgb(16, 15, 13);
        private static readonly Color C_PANEL = Color.FromArgb(24, 22, 18);
        private static readonly Color C_CARD = Color.FromArgb(29, 27, 22);
        private static readonly Color C_CARD_HOT = Color.FromArgb(38, 34, 26);
        private static readonly Color C_LINE = Color.FromArgb(58, 50, 35);
        private static readonly Color C_GOLD = Color.FromArgb(214, 168, 75);
        private static readonly Color C_GOLD2 = Color.FromArgb(243, 214, 135);
        private static readonly Color C_TEXT = Color.FromArgb(233, 225, 205);
        private static readonly Color C_MUTED = Color.FromArgb(163, 159, 144);
        private static readonly Color C_RED = Color.FromArgb(126, 45, 40);
        private static readonly Color C_RED2 = Color.FromArgb(163, 58, 47);
        private static readonly Color C_OK = Color.FromArgb(150, 205, 120);
        private static readonly Color C_BAD = Color.FromArgb(235, 120, 100);

        private readonly ShopClient client;
        /// <summary>
        /// IntPtr.Zero means there is no game window. Then the form is TopMost, CreateHandle skips
        /// Native.SetOwner, and Tick never closes the form.
        /// </summary>
        private readonly IntPtr game;
        private readonly string webUrl;
        private readonly float scale;                   // DPI scale factor.

        /// <summary>
        /// Stays null until the first successful open; Rebuild yields an empty view while it is
        /// null. PaintShop and the tab loop in HitTest only run in the "ready" state, which is set
        /// together with data.
        /// </summary>
        private ShopData data;
        /// <summary>
        /// HitTest and OnPaint both branch on this value; only "ready" shows the list, so clicks on
        /// cards or tabs cannot happen while loading.
        /// </summary>
        private string state = "loading";               // loading / ready / error
        private string errorCode = "";
        /// <summary>
        /// Holds a category Key that Rebuild compares with Item.Cat; tab 0 maps to "".
        /// </summary>
        private string tab = "";                        // "" = all categories.
        /// <summary>
        /// The filtered packages in data order. The numbers in the hit keys "card:n" and "buy:n"
        /// are indexes into this list, not into data.Items.
        /// </summary>
        private List<Item> view = new List<Item>();
        /// <summary>
        /// Pixel offset of the list content, kept between 0 and MaxScroll() by Rebuild, ScrollBy
        /// and the thumb drag.
        /// </summary>
        private int scroll;
        private Point mouse = new Point(-1, -1);
        /// <summary>
        /// The HitTest key under the mouse when it was last tested; painting compares it with each
        /// element's key to draw hover states.
        /// </summary>
        private string hot = "";
        private Item confirm;                           // Package awaiting confirmation.
        /// <summary>
        /// True while a Buy call is in flight. It hides the OK and Cancel buttons and makes Escape
        /// and Return do nothing, so one package cannot be bought twice from the same dialog.
        /// </summary>
        private bool buying;
        private bool history;
        /// <summary>
        /// While the text is non-empty it replaces the pending line in the footer; Tick clears it
        /// once toastUntil has passed.
        /// </summary>
        private string toast = "";
        private Color toastColor;
        private DateTime toastUntil;
        /// <summary>
        /// Thumb drag state: the mouse Y and the scroll value at the press, so each move is
        /// measured from the start and does not accumulate rounding.
        /// </summary>
        private bool dragThumb;
        private int dragStartY;
        private int dragStartScroll;
        private readonly TextBox search = new TextBox();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Downloaded icons, keyed by Item.Icon; each one is disposed with the form.
        /// </summary>
        private readonly Dictionary<string, Image> icons = new Dictionary<string, Image>();
        /// <summary>
        /// Icon keys already requested. A key is added when its download is queued and never
        /// removed, so a failed download is not tried again.
        /// </summary>
        private readonly HashSet<string> asked = new HashSet<string>();
        /// <summary>
        /// Number of icon downloads in flight, at most 6; changed only on the UI thread.
        /// </summary>
        private int iconJobs;
        private Font fTitle, fName, fText, fSmall, fPrice, fButton, fTab;

        /// <summary>
        /// Math.Round rounds halves to even: at scale = 1.25, S(10) = 12 and S(46) = 58.
        /// </summary>
        private int S(int v)
        {
            return (int)Math.Round(v * scale);
        }

        /// <summary>
        /// Maps an error code, taken from ApiException.Code or set to "network", to a message. An
        /// unrecognised code such as "x" becomes "Shop error, please try again (x)".
        /// </summary>
        private static string ErrorText(string code)
        {
            switch (code)
            {
                case "identity":
                    return Lang.L("เปิดร้านไม่ได้: ตัวละครต้องออนไลน์อยู่ในเกม",
                                  "Cannot open the shop: the character must be online in the game");
                case "offline":
                    return Lang.L("ตัวละครไม่ได้ออนไลน์อยู่ในเกม",
                                  "The character is not online in the game");
                // DoBuy first retries once on these two codes, so they reach the user only if the
                // retry fails too.
                case "session":
                case "csrf":
                    return Lang.L("หมดเวลาการใช้งาน กรุณาปิดแล้วเปิดร้านใหม่",
                                  "The session expired: close and open the shop again");
                case "full":
                    return Lang.L("กล่องเก็บไอเทมเต็มแล้ว กรุณารับของในเกมก่อน",
                                  "The item box is full: collect your items in the game first");
                case "package":
                    return Lang.L("ไม่พบแพ็กเกจนี้ในร้าน", "This package is not in the shop");
                case "network":
                    return Lang.L("เชื่อมต่อร้านค้าไม่ได้ กรุณาลองใหม่", "Cannot reach the shop, please try again");
                default:
                    return Lang.L("ร้านค้าขัดข้อง กรุณาลองใหม่ (", "Shop error, please try again (") + code + ")";
            }
        }

        /// <summary>
        /// area is the screen rectangle the window is centred in, and scale the DPI factor used by
        /// S() and the fonts. No network call is made until OnShown.
        /// </summary>
        public ShopForm(ShopClient client, IntPtr game, string webUrl, Rectangle area, float scale)
        {
            this.client = client;
            this.game = game;
            this.webUrl = webUrl;
            this.scale = scale;

            Text = "ND Red Lantern Shop";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            // With KeyPreview on, OnKeyDown sees Escape, Return and Page Up or Down even while the
            // search box has the focus.
            KeyPreview = true;
            BackColor = C_BG;
            // The whole window is drawn in OnPaint, double-buffered, and it is repainted in full
            // on resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);

            // The window is sized from S(760) to S(1000) wide and S(500) to S(680) high, with a
            // margin inside the game area. It is then shrunk to the area itself, but never below
            // 400 by 300. Example: at scale = 1 in a 1280x720 area, it is 1000x660, centred.
            int w = Math.Min(S(1000), Math.Max(S(760), area.Width - 40));
            int h = Math.Min(S(680), Math.Max(S(500), area.Height - 60));
            // Example at scale = 1 in a 600x400 area: the first step gives 760x500, and this step
            // cuts it to 600x400.
            w = Math.Min(w, Math.Max(400, area.Width));
            h = Math.Min(h, Math.Max(300, area.Height));
            Bounds = new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
            // No game window to attach to: fall back to an always-on-top window.
            if (game == IntPtr.Zero) TopMost = true;

            // Sizes are pixels multiplied by scale, so text follows the same DPI scale as the
            // layout.
            fTitle = new Font("Tahoma", 17f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            fName = new Font("Tahoma", 13.5f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            fText = new Font("Tahoma", 12f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
            fSmall = new Font("Tahoma", 11f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
            fPrice = new Font("Tahoma", 14f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            fButton = new Font("Tahoma", 12.5f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            fTab = new Font("Tahoma", 12.5f * scale, FontStyle.Regular, GraphicsUnit.Pixel);

            // The search box is the only real child control; everything else is painted. It stays
            // hidden until the shop is ready and PlaceSearch has positioned it.
            search.BorderStyle = BorderStyle.None;
            search.BackColor = Color.FromArgb(12, 11, 10);
            search.ForeColor = C_TEXT;
            search.Font = fText;
            search.Visible = false;
            // Any edit sends the list back to the top and filters it again.
            search.TextChanged += (s, e) => { scroll = 0; Rebuild(); };
            Controls.Add(search);

            // Every 500 ms Tick checks the game window, copies its topmost flag and expires the
            // toast, so a toast can stay up to half a second past its time.
            timer.Interval = 500;
            timer.Tick += (s, e) => Tick();
            timer.Start();

            // The wheel scrolls the list wherever the focus is in the window.
            Application.AddMessageFilter(this);
            // Leaving the window tests the point (-1, -1), which hits nothing, so the hover
            // highlight and the hand cursor are cleared.
            MouseMove += (s, e) => OnMove(e.Location);
            MouseLeave += (s, e) => OnMove(new Point(-1, -1));
        }

        /// <summary>
        /// Native.SetOwner receives the new handle and the game window as soon as the handle
        /// exists, before the window is first shown; the topmost flag is then copied at once.
        /// </summary>
        protected override void CreateHandle()
        {
            base.CreateHandle();
            if (game != IntPtr.Zero)
            {
                Native.SetOwner(Handle, game);
                FollowTopmost();
            }
        }

        // Follow the game window's always-on-top flag.
        private void FollowTopmost()
        {
            // Returns when the game window no longer exists; Tick closes the form in that case.
            if (game == IntPtr.Zero || !Native.IsWindow(game)) return;
            int exStyle = Native.GetWindowLongW(game, -20);  // GWL_EXSTYLE
            bool top = (exStyle & 0x8) != 0;            // WS_EX_TOPMOST
            if (TopMost != top) TopMost = top;
        }

        /// <summary>
        /// Loading starts only once the window is visible, so the loading text is already on screen
        /// while the request runs.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
            OpenShop();
        }

        /// <summary>
        /// Removes the application-wide filter added in the constructor, then hands the foreground
        /// back to the game if it still exists.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Application.RemoveMessageFilter(this);
            base.OnFormClosed(e);
            if (game != IntPtr.Zero && Native.IsWindow(game)) Native.SetForegroundWindow(game);
        }

        /// <summary>
        /// The timer, the fonts and the downloaded icons belong to this window and go with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // disposing is false when called from a finalizer; the managed timer, fonts and images
            // are released only on an explicit Dispose.
            base.Dispose(disposing);
            if (!disposing) return;
            timer.Dispose();
            foreach (Font f in new[] { fTitle, fName, fText, fSmall, fPrice, fButton, fTab }) f.Dispose();
            foreach (Image img in icons.Values) img.Dispose();
        }

        // Close when the game goes away.
        private void Tick()
        {
            // Closes the shop once a game window that was given no longer exists.
            if (game != IntPtr.Zero && !Native.IsWindow(game)) { Close(); return; }
            FollowTopmost();
            if (toast != "" && DateTime.Now > toastUntil) { toast = ""; Invalidate(); }
        }

        /// <summary>
        /// Used at show time and by the Retry button. client.Open runs on a pool thread: an
        /// ApiException keeps its Code, and any other exception becomes "network". The outcome is
        /// applied on the UI thread.
        /// </summary>
        private void OpenShop()
        {
            state = "loading";
            search.Visible = false;
            Invalidate();
            ThreadPool.QueueUserWorkItem(delegate
            {
                ShopData d = null;
                string err = null;
                try { d = client.Open(); }
                catch (ApiException ex) { err = ex.Code; }
                catch (Exception) { err = "network"; }
                try
                {
                    // BeginInvoke throws once the window handle is gone, for example when the form
                    // was closed while the request ran; the outer catch then drops the result.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // For "noapi" the web shop URL is opened through the shell. A failure
                        // there is ignored and the form closes either way.
                        if (err == "noapi")
                        {
                            // No shop service: send the player to the web shop instead.
                            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(webUrl) { UseShellExecute = true }); }
                            catch { }
                            Close();
                            return;
                        }
                        if (err != null)
                        {
                            state = "error";
                            errorCode = err;
                            Invalidate();
                            Program.Log("OPEN-FAILED reason=" + err);
                            return;
                        }
                        // On success the tab and scroll are reset and the list is built. The
                        // search box is positioned before it is shown and focused, so it appears
                        // inside the painted frame.
                        data = d;
                        state = "ready";
                        tab = "";
                        scroll = 0;
                        Rebuild();
                        PlaceSearch();
                        search.Visible = true;
                        search.Focus();
                        Invalidate();
                        Program.Log("OPEN packages=" + d.Items.Count + " categories=" + d.Cats.Count + " pending=" + d.Pending);
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Keeps the items that match both the tab and the query, in data order. The query is
        /// trimmed, lowercased with the invariant culture and searched with an ordinal IndexOf in
        /// it.Search, so the result depends on how that field is cased. An empty query matches
        /// everything.
        /// </summary>
        private void Rebuild()
        {
            view = new List<Item>();
            if (data == null) return;
            string q = search.Text.Trim().ToLowerInvariant();
            foreach (Item it in data.Items)
            {
                if (tab != "" && it.Cat != tab) continue;
                if (q != "" && it.Search.IndexOf(q, StringComparison.Ordinal) < 0) continue;
                view.Add(it);
            }
            // The clamp is needed because filtering can shrink the content. Example at scale = 1:
            // scrolled to 500, a filter that leaves two cards in one row gives ContentH = 112, so
            // MaxScroll is 0 and scroll becomes 0.
            scroll = Math.Max(0, Math.Min(scroll, MaxScroll()));
            Invalidate();
        }

        /// <summary>
        /// Called from painting for each icon not yet cached. A request beyond the limit of 6
        /// returns without marking the key, so a later paint asks again. Each finished job repaints
        /// the list, which queues the next missing icons.
        /// </summary>
        private void NeedIcon(string key)
        {
            if (asked.Contains(key) || iconJobs >= 6) return;
            asked.Add(key);
            iconJobs++;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Image img = null;
                // The MemoryStream is left open, as GDI+ requires for an image read from a stream.
                // A failed download or decode leaves img null, and the icon box stays empty.
                try { img = Image.FromStream(new MemoryStream(client.Icon(key))); }
                catch { }
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        iconJobs--;
                        if (img != null) icons[key] = img;
                        Invalidate(ListRect());
                    });
                }
                catch { }
            });
        }

        // ---- Layout ----

        private int HeaderH { get { return S(46); } }
        private int FooterH { get { return S(40); } }
        private int LeftW { get { return S(190); } }
        private int SearchH { get { return S(40); } }
        private int CardH { get { return S(92); } }
        private int Gap { get { return S(8); } }
        private int Pad { get { return S(10); } }
        private int BarW { get { return S(10); } }

        private Rectangle CloseRect() { return new Rectangle(Width - S(40), S(8), S(30), S(30)); }

        /// <summary>
        /// The list viewport sits right of the 1 px category divider, below the header and the
        /// search band, and above the footer. At scale = 1 in a 1000x660 window it is (191, 86,
        /// 808, 534).
        /// </summary>
        private Rectangle ListRect()
        {
            return new Rectangle(LeftW + 1, HeaderH + SearchH, Width - LeftW - 2,
                                 Height - HeaderH - SearchH - FooterH);
        }

        /// <summary>
        /// The search frame is at most S(360) wide; the package count is painted to its right.
        /// </summary>
        private Rectangle SearchRect()
        {
            return new Rectangle(LeftW + Pad, HeaderH + S(7), Math.Min(S(360), Width - LeftW - 2 * Pad), S(26));
        }

        private Rectangle HistoryRect()
        {
            return new Rectangle(Width - S(170), Height - FooterH + S(7), S(158), S(26));
        }

        // Tab i: 0 = all, otherwise data.Cats[i-1].
        private Rectangle TabRect(int i) { return new Rectangle(S(8), HeaderH + S(10) + i * S(34), LeftW - S(16), S(30)); }

        /// <summary>
        /// Two columns from a list width of S(640) upward. The 808 px list above gets two.
        /// </summary>
        private int Columns { get { return ListRect().Width < S(640) ? 1 : 2; } }

        /// <summary>
        /// Example at scale = 1 and width 1000: the list is 808 wide, so there are two columns of (808
        /// - 20 - 10 - 8) / 2 = 385.
        /// </summary>
        private int CardW { get { return (ListRect().Width - 2 * Pad - BarW - (Columns - 1) * Gap) / Columns; } }

        /// <summary>
        /// Ceiling division: 5 packages in 2 columns give 3 rows.
        /// </summary>
        private int Rows { get { return (view.Count + Columns - 1) / Columns; } }

        /// <summary>
        /// Rows times card plus gap, a pad above and below, minus the gap after the last row. Three
        /// rows at scale = 1 give 300 + 20 - 8 = 312.
        /// </summary>
        private int ContentH { get { return Rows * (CardH + Gap) + 2 * Pad - Gap; } }

        private int MaxScroll() { return Math.Max(0, ContentH - ListRect().Height); }

        /// <summary>
        /// Gives the card's position in window coordinates with the scroll applied, so it may lie
        /// outside the viewport. Painting clips to the list, and HitTest only accepts points inside
        /// the list.
        /// </summary>
        private Rectangle CardRect(int index)
        {
            Rectangle lv = ListRect();
            int row = index / Columns, col = index % Columns;
            return new Rectangle(lv.X + Pad + col * (CardW + Gap), lv.Y + Pad + row * (CardH + Gap) - scroll,
                                 CardW, CardH);
        }

        /// <summary>
        /// The Buy button is anchored 10 px in from the card's bottom-right corner.
        /// </summary>
        private Rectangle BuyRect(Rectangle card) { return new Rectangle(card.Right - S(84), card.Bottom - S(36), S(74), S(26)); }

        /// <summary>
        /// Empty when nothing scrolls. The track is the list height minus 4 px at each end. The
        /// thumb gets the viewport's share of the content, at least S(30) high. Example: a 534 px
        /// list and 1012 px of content give a track of 526 and a thumb of 277; at scroll 239 of 478
        /// it sits 4 + 249 * 239 / 478 = 128 px below the list top. The long casts keep the
        /// products from overflowing.
        /// </summary>
        private Rectangle ThumbRect()
        {
            Rectangle lv = ListRect();
            int max = MaxScroll();
            if (max <= 0) return Rectangle.Empty;
            int track = lv.Height - S(8);
            int th = Math.Max(S(30), (int)((long)track * lv.Height / ContentH));
            int y = lv.Y + S(4) + (int)((long)(track - th) * scroll / max);
            return new Rectangle(lv.Right - BarW, y, BarW - S(3), th);
        }

        /// <summary>
        /// Centred in the whole window, at most S(460) wide and never closer than S(20) to either
        /// side.
        /// </summary>
        private Rectangle DialogRect()
        {
            int w = Math.Min(S(460), Width - S(40));
            int h = S(230);
            return new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
        }

        /// <summary>
        /// OK and Cancel lie either side of the dialog's centre, 20 px apart at scale 1.
        /// </summary>
        private Rectangle DialogOk() { Rectangle d = DialogRect(); return new Rectangle(d.X + d.Width / 2 - S(130), d.Bottom - S(52), S(120), S(32)); }
        private Rectangle DialogCancel() { Rectangle d = DialogRect(); return new Rectangle(d.X + d.Width / 2 + S(10), d.Bottom - S(52), S(120), S(32)); }

        private Rectangle HistoryPanel()
        {
            int w = Math.Min(S(640), Width - S(40));
            int h = Math.Min(S(380), Height - S(80));
            return new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
        }

        /// <summary>
        /// Retry and Close sit just below the window centre, under the error text painted in
        /// OnPaint.
        /// </summary>
        private Rectangle ErrorRetry() { return new Rectangle(Width / 2 - S(130), Height / 2 + S(24), S(120), S(32)); }
        private Rectangle ErrorClose() { return new Rectangle(Width / 2 + S(10), Height / 2 + S(24), S(120), S(32)); }

        /// <summary>
        /// The text box uses its preferred height, centred vertically in the painted frame with an
        /// 8 px inset on each side.
        /// </summary>
        private void PlaceSearch()
        {
            Rectangle r = SearchRect();
            search.Bounds = new Rectangle(r.X + S(8), r.Y + (r.Height - search.PreferredHeight) / 2,
                                          r.Width - S(16), search.PreferredHeight);
            // This is the Win32 cue-banner message: T_SEARCH shows as grey placeholder text while
            // the box is empty. A wParam of 1 keeps it showing while the box has the focus, which
            // it gets right after this call.
            Native.SendMessageW(search.Handle, 0x1501, (IntPtr)1, T_SEARCH);
        }

        // ---- Hit testing ----

        private string HitTest(Point p)
        {
            if (CloseRect().Contains(p)) return "close";

            if (state == "error")
            {
                if (ErrorRetry().Contains(p)) return "retry";
                if (ErrorClose().Contains(p)) return "close2";
                return "";
            }
            // While loading, only the close button responds.
            if (state != "ready") return "";

            if (confirm != null)
            {
                if (!buying && DialogOk().Contains(p)) return "ok";
                if (!buying && DialogCancel().Contains(p)) return "cancel";
                return "modal"; // Block the rest while no decision is made.
            }
            if (history)
            {
                // A click anywhere outside the history panel closes it; inside, it does nothing.
                if (!HistoryPanel().Contains(p)) return "history-off";
                return "modal";
            }

            if (HistoryRect().Contains(p)) return "history";

            for (int i = 0; i <= data.Cats.Count; i++)
            {
                if (TabRect(i).Contains(p)) return "tab:" + i;
            }

            Rectangle lv = ListRect();
            if (lv.Contains(p))
            {
                // Track and grabber precisely.
                Rectangle thumb = ThumbRect();
                // The bar zone is the right-hand BarW + 2 px of the list, and it exists only when
                // the list can scroll.
                if (!thumb.IsEmpty && p.X >= lv.Right - BarW - S(2))
                    return thumb.Contains(p) ? "thumb" : "track";
                // Example at scale = 1 with scroll 0: a point 160 px below the list top gives (160
                // - 10) / 100 = row 1. Points in the top pad or in gaps map to a row whose card
                // does not contain them, so they return "".
                int row = (p.Y - lv.Y - Pad + scroll) / (CardH + Gap);
                for (int col = 0; col < Columns; col++)
                {
                    int index = row * Columns + col;
                    if (index < 0 || index >= view.Count) continue;
                    Rectangle r = CardRect(index);
                    // Inside a card, the Buy button takes precedence over the card itself.
                    if (r.Contains(p)) return (BuyRect(r).Contains(p) ? "buy:" : "card:") + index;
                }
            }
            return "";
        }

        /// <summary>
        /// While the thumb is dragged, mouse travel is scaled by MaxScroll over the free track.
        /// Example: with 249 px of free track and a MaxScroll of 478, moving 10 px scrolls 10 * 478
        /// / 249 = 19 px.
        /// </summary>
        private void OnMove(Point p)
        {
            mouse = p;
            if (dragThumb)
            {
                Rectangle lv = ListRect();
                int track = lv.Height - S(8) - ThumbRect().Height;
                if (track > 0)
                {
                    scroll = Math.Max(0, Math.Min(MaxScroll(), dragStartScroll + (int)((long)(p.Y - dragStartY) * MaxScroll() / track)));
                    Invalidate(lv);
                }
                return;
            }
            // The cursor and a full repaint are updated only when the key under the mouse changes.
            string h = HitTest(p);
            if (h != hot)
            {
                hot = h;
                Cursor = h == "close" || h == "close2" || h == "retry" || h == "ok" || h == "cancel" ||
                         h == "history" || h == "thumb" || h.StartsWith("tab:") || h.StartsWith("buy:")
                    ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button acts, on the key under the pointer at the moment of the press.
            if (e.Button != MouseButtons.Left) return;
            string h = HitTest(e.Location);
            if (h == "close" || h == "close2") { Close(); return; }
            if (h == "retry") { OpenShop(); return; }
            if (h == "ok") { DoBuy(); return; }
            if (h == "cancel") { confirm = null; Invalidate(); return; }
            if (h == "history") { history = true; Invalidate(); return; }
            if (h == "history-off") { history = false; Invalidate(); return; }
            // Capture keeps mouse moves coming while the pointer leaves the window during a drag;
            // OnMouseUp releases it.
            if (h == "thumb") { dragThumb = true; dragStartY = e.Y; dragStartScroll = scroll; Capture = true; return; }
            if (h == "track")
            {
                // A click on the track pages by one viewport height toward the click, either above
                // or below the thumb.
                ScrollBy(e.Y < ThumbRect().Y ? -ListRect().Height : ListRect().Height);
                return;
            }
            if (h.StartsWith("tab:"))
            {
                // Tab 0 is All and clears the filter; tab i selects data.Cats[i - 1].
                int i = int.Parse(h.Substring(4));
                tab = i == 0 ? "" : data.Cats[i - 1].Key;
                scroll = 0;
                Rebuild();
                return;
            }
            if (h.StartsWith("buy:"))
            {
                // Opens the confirmation for this view entry. Nothing is sent until OK or Return
                // calls DoBuy.
                confirm = view[int.Parse(h.Substring(4))];
                buying = false;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (dragThumb) { dragThumb = false; Capture = false; }
        }

        /// <summary>
        /// Clamps to the scroll range and repaints only the list. hot is tested again because the
        /// content moved under a pointer that did not move.
        /// </summary>
        private void ScrollBy(int dy)
        {
            int target = Math.Max(0, Math.Min(MaxScroll(), scroll + dy));
            if (target != scroll)
            {
                scroll = target;
                Invalidate(ListRect());
                hot = HitTest(mouse);
            }
        }

        public bool PreFilterMessage(ref Message m)
        {
            // Handles the wheel message only while the list is shown with no overlay. Returning
            // true consumes it, so the focused search box does not handle it as well.
            if (m.Msg == 0x020A && state == "ready" && confirm == null && !history)
            {
                // The wheel delta is the signed high word of wParam, 120 per notch. One notch
                // moves one card row: at scale = 1, a delta of -120 scrolls down by 92 + 8 = 100 px.
                int delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);
                // A partial delta from a fine-grained wheel, such as -60, moves half a row: 50 px
                // at scale 1.
                ScrollBy(-delta * (CardH + Gap) / 120);
                return true;
            }
            return false;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape works in layers: it cancels the confirmation unless a purchase is running,
            // otherwise it closes the history, otherwise it closes the shop.
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                if (confirm != null) { if (!buying) { confirm = null; Invalidate(); } }
                else if (history) { history = false; Invalidate(); }
                else Close();
                return;
            }
            if (e.KeyCode == Keys.Return && confirm != null && !buying) { e.Handled = true; e.SuppressKeyPress = true; DoBuy(); return; }
            if (state == "ready" && confirm == null && !history)
            {
                // Page Down and Page Up move one viewport minus one card height, so a card stays
                // in view across the jump. For a 534 px list that is 442 px.
                if (e.KeyCode == Keys.Next) { ScrollBy(ListRect().Height - CardH); e.Handled = true; }
                else if (e.KeyCode == Keys.Prior) { ScrollBy(-(ListRect().Height - CardH)); e.Handled = true; }
            }
            base.OnKeyDown(e);
        }

        // The header band, except the close button, acts as the caption so the
        // window can be dragged by it.
        protected override void WndProc(ref Message m)
        {
            // After default handling, a hit in the client area (result 1) is reported as caption
            // (2) when it falls in the header outside the close button, so the borderless window
            // can be dragged. lParam holds screen coordinates as signed 16-bit halves, which can
            // be negative on multi-monitor setups.
            base.WndProc(ref m);
            if (m.Msg == 0x0084 && m.Result == (IntPtr)1)
            {
                long lp = m.LParam.ToInt64();
                Point p = PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                if (p.Y < HeaderH && !CloseRect().Contains(p)) m.Result = (IntPtr)2;
            }
        }

        // ---- Buying ----

        private void DoBuy()
        {
            // The item and the token are captured before the pool thread starts, so the request
            // uses the package that was confirmed.
            if (confirm == null || buying) return;
            buying = true;
            Invalidate();
            Item it = confirm;
            string csrf = data.Csrf;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Dictionary<string, object> r = null;
                string err = null;
                Dictionary<string, object> fullState = null;
                string newCsrf = null;
                try
                {
                    // A "session" or "csrf" failure gets one retry with the token from a fresh
                    // client.Open. Any other ApiException, and any error from the retry, goes to
                    // the outer handlers.
                    try { r = client.Buy(csrf, it.Id); }
                    catch (ApiException ex)
                    {
                        if (ex.Code != "session" && ex.Code != "csrf") throw;
                        // One retry with a fresh session handshake.
                        newCsrf = client.Open().Csrf;
                        r = client.Buy(newCsrf, it.Id);
                    }
                }
                catch (ApiException ex) { err = ex.Code; fullState = ex.Data["state"] as Dictionary<string, object>; }
                catch (Exception) { err = "network"; }
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // The dialog is cleared whatever the outcome, and the result is shown as a
                        // toast in the footer.
                        buying = false;
                        confirm = null;
                        // A new token is kept even if the retried Buy failed, because the Open
                        // that issued it succeeded.
                        if (newCsrf != null) data.Csrf = newCsrf;
                        if (err != null)
                        {
                            // When the failed reply carried a "state" dictionary,
                            // ShopClient.ReadState applies it to data before the toast is shown.
                            if (fullState != null) ShopClient.ReadState(fullState, data);
                            Toast(ErrorText(err), C_BAD, 8);
                            Program.Log("BUY-FAILED package=" + it.Id + " reason=" + err);
                        }
                        else
                        {
                            ShopClient.ReadState(r, data);
                            object order;
                            r.TryGetValue("order", out order);
                            // If the reply has no "order", the null argument is formatted as an
                            // empty string, so the message reads "Order # done."
                            Toast(string.Format(T_BOUGHT, order), C_OK, 10);
                            Program.Log("BUY package=" + it.Id + " price=" + it.Price + " order=" + order +
                                        " pending=" + data.Pending);
                        }
                        Invalidate();
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Only records the toast; callers repaint themselves, and Tick removes it after the given
        /// seconds.
        /// </summary>
        private void Toast(string text, Color color, int seconds)
        {
            toast = text;
            toastColor = color;
            toastUntil = DateTime.Now.AddSeconds(seconds);
        }

        // ---- Painting ----

        private static void Fill(Graphics g, Color c, Rectangle r) { using (SolidBrush b = new SolidBrush(c)) g.FillRectangle(b, r); }
        /// <summary>
        /// DrawRectangle draws one pixel wider and taller than its size, so 1 is subtracted to keep
        /// the outline inside r.
        /// </summary>
        private static void Box(Graphics g, Color c, Rectangle r) { using (Pen p = new Pen(c)) g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1); }

        /// <summary>
        /// NoPrefix shows "&amp;" literally; PreserveGraphicsClipping keeps text inside the clip
        /// set for the list.
        /// </summary>
        private static void Txt(Graphics g, string s, Font f, Color c, Rectangle r, TextFormatFlags flags)
        {
            TextRenderer.DrawText(g, s, f, r, c, flags | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding |
                                                 TextFormatFlags.PreserveGraphicsClipping);
        }

        /// <summary>
        /// A vertical gradient: red with gold text for the primary button, dark brown for the
        /// secondary one, each lighter while hot.
        /// </summary>
        private void Button(Graphics g, Rectangle r, string text, bool isHot, bool primary)
        {
            Color top1 = primary ? (isHot ? Color.FromArgb(190, 70, 56) : C_RED2) : (isHot ? Color.FromArgb(58, 52, 40) : Color.FromArgb(40, 36, 28));
            Color top2 = primary ? (isHot ? C_RED2 : C_RED) : (isHot ? Color.FromArgb(44, 40, 30) : Color.FromArgb(28, 25, 20));
            using (LinearGradientBrush b = new LinearGradientBrush(r, top1, top2, 90f)) g.FillRectangle(b, r);
            Box(g, primary ? C_GOLD : C_LINE, r);
            Txt(g, text, fButton, primary ? C_GOLD2 : C_TEXT, r,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Painted back to front: background, header, the body for the current state, and the gold
        /// frame last so nothing covers it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle all = new Rectangle(0, 0, Width, Height);
            Fill(g, C_BG, all);

            // Header.
            Rectangle head = new Rectangle(0, 0, Width, HeaderH);
            using (LinearGradientBrush hb = new LinearGradientBrush(head, Color.FromArgb(52, 22, 18), Color.FromArgb(22, 18, 14), 90f))
                g.FillRectangle(hb, head);
            DrawLantern(g, new Rectangle(S(12), S(7), S(24), S(32)));
            Txt(g, T_TITLE, fTitle, C_GOLD2, new Rectangle(S(46), 0, S(300), HeaderH),
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // The character name is right-aligned between the title and the close button, with an
            // ellipsis if it is too long.
            if (data != null)
                Txt(g, data.Character, fText, C_MUTED,
                    new Rectangle(S(350), 0, Width - S(350) - S(52), HeaderH),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            Rectangle cl = CloseRect();
            if (hot == "close") Fill(g, C_RED, cl);
            Box(g, C_LINE, cl);
            using (Pen x = new Pen(hot == "close" ? C_GOLD2 : C_MUTED, 1.6f * scale))
            {
                int m = S(9);
                g.DrawLine(x, cl.X + m, cl.Y + m, cl.Right - m, cl.Bottom - m);
                g.DrawLine(x, cl.Right - m, cl.Y + m, cl.X + m, cl.Bottom - m);
            }
            using (Pen line = new Pen(C_LINE)) g.DrawLine(line, 0, HeaderH, Width, HeaderH);

            if (state == "loading")
            {
                Txt(g, T_LOADING, fName, C_MUTED, new Rectangle(0, HeaderH, Width, Height - HeaderH),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            else if (state == "error")
            {
                Txt(g, ErrorText(errorCode), fName, C_TEXT,
                    new Rectangle(S(30), Height / 2 - S(50), Width - S(60), S(60)),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                Button(g, ErrorRetry(), T_RETRY, hot == "retry", true);
                Button(g, ErrorClose(), T_CLOSE, hot == "close2", false);
            }
            else PaintShop(g);

            Box(g, Color.FromArgb(107, 83, 38), all);
            Box(g, Color.FromArgb(40, 33, 20), new Rectangle(1, 1, Width - 2, Height - 2));
        }

        /// <summary>
        /// An elliptic body over the middle two-thirds of the height, two half arcs forming the
        /// ribs, and gold caps at the top and bottom.
        /// </summary>
        private void DrawLantern(Graphics g, Rectangle r)
        {
            Rectangle body = new Rectangle(r.X, r.Y + r.Height / 6, r.Width, r.Height * 2 / 3);
            using (LinearGradientBrush b = new LinearGradientBrush(body, Color.FromArgb(225, 70, 50), Color.FromArgb(120, 25, 20), 0f))
                g.FillEllipse(b, body);
            using (Pen p = new Pen(Color.FromArgb(250, 190, 90), Math.Max(1f, scale)))
            {
                g.DrawEllipse(p, body);
                g.DrawArc(p, body.X + body.Width / 4, body.Y, body.Width / 2, body.Height, 90, 180);
                g.DrawArc(p, body.X + body.Width / 4, body.Y, body.Width / 2, body.Height, 270, 180);
            }
            Fill(g, C_GOLD, new Rectangle(r.X + r.Width / 4, r.Y + r.Height / 12, r.Width / 2, Math.Max(2, r.Height / 10)));
            Fill(g, C_GOLD, new Rectangle(r.X + r.Width / 4, body.Bottom - 1, r.Width / 2, Math.Max(2, r.Height / 10)));
        }

        /// <summary>
        /// Runs only in the "ready" state, where data is set. The overlays are painted last so they
        /// cover the list and the footer.
        /// </summary>
        private void PaintShop(Graphics g)
        {
            // Left column of categories.
            Rectangle col = new Rectangle(0, HeaderH + 1, LeftW, Height - HeaderH - FooterH - 1);
            Fill(g, C_PANEL, col);
            using (Pen p = new Pen(C_LINE)) g.DrawLine(p, LeftW, HeaderH, LeftW, Height - FooterH);

            for (int i = 0; i <= data.Cats.Count; i++)
            {
                Rectangle t = TabRect(i);
                // Tabs that do not fit in the column are not painted.
                if (t.Bottom > col.Bottom) break;
                string key = i == 0 ? "" : data.Cats[i - 1].Key;
                string label = i == 0 ? T_ALL : data.Cats[i - 1].Label;
                // All shows the total package count; the other tabs show the Count given with each
                // category.
                int count = i == 0 ? data.Items.Count : data.Cats[i - 1].Count;
                bool selected = key == tab;
                bool h = hot == "tab:" + i;
                if (selected)
                {
                    using (LinearGradientBrush b = new LinearGradientBrush(t, Color.FromArgb(110, 40, 34), Color.FromArgb(60, 26, 22), 0f))
                        g.FillRectangle(b, t);
                    Fill(g, C_GOLD, new Rectangle(t.X, t.Y, S(3), t.Height));
                }
                else if (h) Fill(g, Color.FromArgb(36, 32, 25), t);
                Txt(g, label, fTab, selected ? C_GOLD2 : (h ? C_TEXT : C_MUTED),
                    new Rectangle(t.X + S(12), t.Y, t.Width - S(52), t.Height),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                Txt(g, count.ToString("N0"), fSmall, selected ? C_GOLD : C_MUTED,
                    new Rectangle(t.Right - S(44), t.Y, S(38), t.Height),
                    TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }

            // Search box and count.
            Rectangle box = SearchRect();
            Fill(g, Color.FromArgb(12, 11, 10), box);
            Box(g, C_LINE, box);
            // The count reflects the current filter, not the whole shop.
            Txt(g, view.Count.ToString("N0") + " " + T_PACKAGE, fSmall, C_MUTED,
                new Rectangle(box.Right + S(10), box.Y, Width - box.Right - S(24), box.Height),
                TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            // Package list, clipped to the viewport.
            Rectangle lv = ListRect();
            // The clip is saved and restored so the footer and the overlays can paint outside the
            // list.
            Region save = g.Clip;
            g.SetClip(lv);
            if (view.Count == 0)
                Txt(g, T_EMPTY, fName, C_MUTED, lv, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // Starts from the first row that may be visible. Example at scale = 1 with scroll 250:
            // (250 - 10) / 100 = row 2, index 4 with two columns. The loop stops at the first card
            // that starts below the viewport.
            int first = Math.Max(0, (scroll - Pad) / (CardH + Gap)) * Columns;
            for (int i = first; i < view.Count; i++)
            {
                Rectangle c = CardRect(i);
                if (c.Y > lv.Bottom) break;
                if (c.Bottom < lv.Y) continue;
                PaintCard(g, view[i], c, hot == "card:" + i || hot == "buy:" + i, hot == "buy:" + i);
            }
            // Scroll bar.
            Rectangle thumb = ThumbRect();
            if (!thumb.IsEmpty)
            {
                Fill(g, Color.FromArgb(22, 20, 16), new Rectangle(lv.Right - BarW, lv.Y, BarW, lv.Height));
                Fill(g, hot == "thumb" || dragThumb ? C_GOLD : Color.FromArgb(120, 96, 48), thumb);
            }
            g.Clip = save;

            // Footer.
            Rectangle foot = new Rectangle(0, Height - FooterH, Width, FooterH);
            Fill(g, C_PANEL, foot);
            using (Pen p = new Pen(C_LINE)) g.DrawLine(p, 0, foot.Y, Width, foot.Y);
            Rectangle statusArea = new Rectangle(S(14), foot.Y, Width - S(200), FooterH);
            // A toast replaces the pending line and the collection hint until it expires.
            if (toast != "")
                Txt(g, toast, fText, toastColor, statusArea,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            else
            {
                // The pending count turns to C_BAD once it reaches the limit.
                string pend = T_PENDING + ": " + data.Pending + " / " + data.Limit;
                Txt(g, pend, fText, data.Pending >= data.Limit ? C_BAD : C_TEXT, statusArea,
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // The pending text is measured so the hint can start right after it.
                int w = TextRenderer.MeasureText(g, pend, fText, statusArea.Size,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                Txt(g, T_HINT, fSmall, C_MUTED,
                    new Rectangle(statusArea.X + w + S(16), foot.Y, statusArea.Width - w - S(16), FooterH),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
            Button(g, HistoryRect(), T_HISTORY, hot == "history", false);

            // The confirmation is painted after the history panel, so it lies on top.
            if (history) PaintHistory(g);
            if (confirm != null) PaintConfirm(g);
        }

        /// <summary>
        /// Draws the cached icon inset by 2 px. Otherwise it asks for the download, so icons load
        /// only for cards that are actually painted.
        /// </summary>
        private void PaintIcon(Graphics g, Item it, Rectangle r)
        {
            Fill(g, Color.FromArgb(14, 13, 11), r);
            Image img;
            if (icons.TryGetValue(it.Icon, out img))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, new Rectangle(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4));
            }
            else NeedIcon(it.Icon);
            Box(g, Color.FromArgb(96, 76, 38), r);
        }

        private void PaintCard(Graphics g, Item it, Rectangle c, bool isHot, bool buyHot)
        {
            Fill(g, isHot ? C_CARD_HOT : C_CARD, c);
            Box(g, isHot ? Color.FromArgb(120, 96, 48) : C_LINE, c);

            // A 56 px icon sits at the left; the text column runs from tx to S(96) short of the
            // right edge, leaving room for the price and the Buy button.
            int icon = S(56);
            PaintIcon(g, it, new Rectangle(c.X + S(10), c.Y + (c.Height - icon) / 2, icon, icon));

            int tx = c.X + S(10) + icon + S(10);
            int tw = c.Right - S(96);
            // Two lines when the name does not fit on one.
            bool twoLines = TextRenderer.MeasureText(g, it.Name, fName, new Size(4000, S(20)),
                                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width > tw - tx;
            if (twoLines)
            {
                Txt(g, it.Name, fName, C_GOLD2, new Rectangle(tx, c.Y + S(7), tw - tx, S(38)),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                Txt(g, it.Desc, fSmall, C_MUTED, new Rectangle(tx, c.Y + S(47), tw - tx, S(16)),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            }
            else
            {
                Txt(g, it.Name, fName, C_GOLD2, new Rectangle(tx, c.Y + S(8), tw - tx, S(20)),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                Txt(g, it.Desc, fSmall, C_MUTED, new Rectangle(tx, c.Y + S(30), tw - tx, S(32)),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            }
            // A Days value of zero or less shows no duration.
            string qty = T_QTY + " " + it.Qty + (it.Days > 0 ? "   " + it.Days + " " + T_DAYS : "");
            Txt(g, qty, fSmall, Color.FromArgb(150, 140, 110), new Rectangle(tx, c.Bottom - S(24), tw - tx, S(18)),
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);

            Txt(g, it.Price.ToString("N0"), fPrice, C_GOLD, new Rectangle(c.Right - S(96), c.Y + S(10), S(86), S(20)),
                TextFormatFlags.Right | TextFormatFlags.SingleLine);
            Txt(g, T_POINTS, fSmall, C_MUTED, new Rectangle(c.Right - S(96), c.Y + S(30), S(86), S(16)),
                TextFormatFlags.Right | TextFormatFlags.SingleLine);
            Button(g, BuyRect(c), T_BUY, buyHot, true);
        }

        /// <summary>
        /// Translucent black over everything below the header, so the header stays readable behind
        /// an overlay.
        /// </summary>
        private void Dim(Graphics g)
        {
            using (SolidBrush b = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
                g.FillRectangle(b, new Rectangle(1, HeaderH + 1, Width - 2, Height - HeaderH - 2));
        }

        private void PaintConfirm(Graphics g)
        {
            Dim(g);
            Rectangle d = DialogRect();
            Fill(g, C_PANEL, d);
            Box(g, C_GOLD, d);
            Txt(g, T_CONFIRM, fName, C_GOLD2, new Rectangle(d.X, d.Y + S(12), d.Width, S(24)),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);

            int icon = S(56);
            PaintIcon(g, confirm, new Rectangle(d.X + S(24), d.Y + S(52), icon, icon));
            int tx = d.X + S(24) + icon + S(14);
            Txt(g, confirm.Name, fName, C_TEXT, new Rectangle(tx, d.Y + S(50), d.Right - tx - S(20), S(40)),
                TextFormatFlags.EndEllipsis | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            Txt(g, T_QTY + " " + confirm.Qty + (confirm.Days > 0 ? "   " + confirm.Days + " " + T_DAYS : ""), fSmall, C_MUTED,
                new Rectangle(tx, d.Y + S(92), d.Right - tx - S(20), S(18)), TextFormatFlags.SingleLine);
            Txt(g, confirm.Price.ToString("N0") + " " + T_POINTS, fPrice, C_GOLD,
                new Rectangle(tx, d.Y + S(112), d.Right - tx - S(20), S(22)), TextFormatFlags.SingleLine);

            // While buying, the buttons give way to the "Buying..." text, matching HitTest, which
            // ignores OK and Cancel then.
            if (buying)
                Txt(g, T_BUYING, fText, C_MUTED, new Rectangle(d.X, d.Bottom - S(52), d.Width, S(32)),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            else
            {
                Button(g, DialogOk(), T_CONFIRM_BUY, hot == "ok", true);
                Button(g, DialogCancel(), T_CANCEL, hot == "cancel", false);
            }
        }

        /// <summary>
        /// Rows are S(34) apart with no scrolling; orders that do not fit are left out. At scale =
        /// 1 in a 380 px panel, 9 rows fit: 48 + 34 * 9 = 354 is still within 372, and a tenth row
        /// would not be.
        /// </summary>
        private void PaintHistory(Graphics g)
        {
            Dim(g);
            Rectangle d = HistoryPanel();
            Fill(g, C_PANEL, d);
            Box(g, C_GOLD, d);
            Txt(g, T_HISTORY, fName, C_GOLD2, new Rectangle(d.X, d.Y + S(12), d.Width, S(24)),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);

            int y = d.Y + S(48);
            int rowH = S(34);
            if (data.Orders.Count == 0)
                Txt(g, T_NO_ORDERS, fText, C_MUTED, new Rectangle(d.X, y, d.Width, S(60)),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            foreach (Order o in data.Orders)
            {
                if (y + rowH > d.Bottom - S(8)) break;
                Rectangle row = new Rectangle(d.X + S(14), y, d.Width - S(28), rowH - S(4));
                Fill(g, C_CARD, row);
                Txt(g, "#" + o.Id, fSmall, C_MUTED, new Rectangle(row.X + S(8), row.Y, S(70), row.Height),
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // The name takes the room between the order number and the S(290) reserved on the
                // right for the price, date and status.
                Txt(g, o.Name, fText, C_TEXT, new Rectangle(row.X + S(82), row.Y, row.Width - S(82) - S(290), row.Height),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                Txt(g, o.Price.ToString("N0"), fText, C_GOLD, new Rectangle(row.Right - S(286), row.Y, S(66), row.Height),
                    TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                Txt(g, o.Date, fSmall, C_MUTED, new Rectangle(row.Right - S(210), row.Y, S(116), row.Height),
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                Txt(g, o.Waiting ? T_WAIT : T_DONE, fSmall, o.Waiting ? C_GOLD2 : C_OK,
                    new Rectangle(row.Right - S(96), row.Y, S(88), row.Height),
                    TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                y += rowH;
            }
        }
    }
}
