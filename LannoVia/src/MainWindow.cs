/*
 * Builds and runs the launcher window, which has a custom title bar, a banner, a panel for patch
 * progress and the account, and a patch-notes column. Control follows the string field phase.
 * Shown starts a patch check on a background thread that fills a shared CheckProgress, and a 100
 * ms timer polls it until the check ends in ready or blocked. From ready, StartGame checks the ID
 * and password, then asks the PIN service on a pool thread and steps the PIN pad through its
 * stages, with each answer handled back on the UI thread. A token or a no-PIN answer leads to
 * LaunchGame, and a 500 ms timer then watches the game process until it exits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LannoVia
{
    /// <summary>
    /// The whole launcher window. One window: patch the files, take the account, start.
    /// </summary>
    internal class MainWindow
    {
        /// <summary>
        /// Used both as the form's Text and as the title drawn by the title bar.
        /// </summary>
        private const string WindowTitle = "LannoVia";

        private LauncherForm form;
        /// <summary>
        /// Runs on the UI thread, so its handler can update controls while the worker thread writes
        /// only to the CheckProgress.
        /// </summary>
        private System.Windows.Forms.Timer checkTimer = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// Started by LaunchGame once a start succeeds, and stopped when the game process has
        /// finally exited or launch is cleared.
        /// </summary>
        private System.Windows.Forms.Timer launchTimer = new System.Windows.Forms.Timer { Interval = 500 };
        private ToolTip toolTip = new ToolTip();
        /// <summary>
        /// Fallback family. Build replaces it with the first preferred family that is installed,
        /// and F builds every UI font from it.
        /// </summary>
        private string uiFamily = "Tahoma";

        // controls
        private Label statusLabel, filePercent, fileLabel, totalPercent, totalLabel, versionLabel, hintLabel, footerRight;
        private ProgressStrip fileBar, totalBar;
        private TextBox accountBox, passwordBox;
        private DarkComboBox screenBox;
        private DarkCheckBox windowModeBox, rememberBox;
        private LinkLabel repairLink;
        private StartButton startButton, signUpButton;
        private NotesView notesView;

        // state
        private string phase = "starting"; // starting, checking, ready, blocked, pin, launching
        /// <summary>
        /// The progress object shared with the current check thread. StartCheck replaces it for
        /// each run, and the timer reads only the latest one.
        /// </summary>
        private CheckProgress check;
        private Thread checkThread;
        /// <summary>
        /// Set by LaunchGame and cleared to null after a final failure, which makes UpdateLaunch
        /// stop its timer on the next tick.
        /// </summary>
        private GameStart launch;
        /// <summary>
        /// The last size chosen in window mode, kept while the full-screen list replaces it so it
        /// can be selected again when window mode returns.
        /// </summary>
        private string windowedDisplay;
        /// <summary>
        /// The keyboard layout that was active before UseEnglishInput switched away from it, or
        /// null when nothing needs restoring.
        /// </summary>
        private InputLanguage inputToRestore;
        /// <summary>
        /// Download speed state: the time and byte count of the last sample, a smoothed rate in
        /// bytes per second, and whether a first sample exists.
        /// </summary>
        private DateTime speedTime;
        private long speedBytes;
        private double speedRate;
        private bool speedSet;

        // PIN pad
        private PinPad pinPad;
        private Label savedAccountLabel, passwordLabel;
        private LinkLabel switchAccountLink;
        /// <summary>
        /// True while the remembered account is shown read-only. PinProblem uses it to forget a
        /// remembered password that the server refuses.
        /// </summary>
        private bool usingSaved;
        /// <summary>
        /// Account and password fixed by StartGame. Every PIN request and the game start use this
        /// copy rather than the text boxes.
        /// </summary>
        private Credential pinCredential;
        /// <summary>
        /// One of verify, set1, set2, change_old, change_new or change_confirm. OnPinCompleted
        /// branches on it.
        /// </summary>
        private string pinStage = "";
        /// <summary>
        /// pinFirst holds the first entry of a new PIN until it is confirmed; pinOld holds the
        /// current PIN during a change.
        /// </summary>
        private string pinFirst = "";
        private string pinOld = "";
        /// <summary>
        /// One line per PIN request, copied into the game start's early log.
        /// </summary>
        private readonly List<string> pinLog = new List<string>();

        // Screenshot mode: no background work, no game launch.
        public bool SnapshotOnly;

        // Set when the player switches language: the launcher relaunches itself.
        public static bool Relaunch;

        /// <summary>
        /// Palette for normal, dimmed and faint text, for OK, warning and error states, for gold
        /// accents, and for the dark background of input fields.
        /// </summary>
        private static readonly Color ColorText = Color.FromArgb(226, 232, 238);
        private static readonly Color ColorDim = Color.FromArgb(150, 166, 182);
        private static readonly Color ColorFaint = Color.FromArgb(112, 124, 138);
        private static readonly Color ColorOk = Color.FromArgb(126, 222, 150);
        private static readonly Color ColorWarn = Color.FromArgb(242, 202, 96);
        private static readonly Color ColorError = Color.FromArgb(255, 116, 96);
        private static readonly Color ColorGold = Color.FromArgb(232, 186, 92);
        private static readonly Color ColorField = Color.FromArgb(12, 17, 23);

        /// <summary>
        /// Returns a new Font in the chosen UI family on every call.
        /// </summary>
        private Font F(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font(uiFamily, size, style);
        }

        /// <summary>
        /// Makes a transparent label that trims overflowing text with an ellipsis. A null font
        /// leaves the label to inherit its parent's font.
        /// </summary>
        private Label NewLabel(int x, int y, int w, int h, string text, Font font, Color color)
        {
            Label label = new Label { Bounds = new Rectangle(x, y, w, h), Text = text, BackColor = Color.Transparent, ForeColor = color, AutoEllipsis = true };
            if (font != null) label.Font = font;
            return label;
        }

        /// <summary>
        /// Returns null when the file is missing. The bytes are read first and the decoded image is
        /// copied into a new Bitmap. An image from Image.FromStream needs its stream kept open, and
        /// the copy lets both the stream and the file go.
        /// </summary>
        private static Image ReadImage(string path)
        {
            if (!File.Exists(path)) return null;
            byte[] data = File.ReadAllBytes(path);
            using (MemoryStream mem = new MemoryStream(data))
            using (Image img = Image.FromStream(mem))
            {
                return new Bitmap(img);
            }
        }

        /// <summary>
        /// Returns null when the file is missing. The file is read whole, so the icon is decoded
        /// from a memory stream and not from an open file.
        /// </summary>
        private static Icon ReadIcon(string path)
        {
            if (!File.Exists(path)) return null;
            byte[] data = File.ReadAllBytes(path);
            using (MemoryStream mem = new MemoryStream(data))
            {
                return new Icon(mem);
            }
        }

        /// <summary>
        /// Creates every control at fixed pixel positions, wires all events and timers, loads the
        /// remembered account and returns the form. Background work starts only from the Shown
        /// handler, so nothing runs while the form is built.
        /// </summary>
        public Form Build()
        {
            // Takes the first of the three families that is installed. For example, if only Tahoma
            // is present the loop settles on it. If none is present, uiFamily keeps its Tahoma
            // default.
            List<string> families = new InstalledFontCollection().Families.Select(f => f.Name).ToList();
            foreach (string family in new[] { "Leelawadee UI", "Leelawadee", "Tahoma" })
            {
                if (families.Contains(family)) { uiFamily = family; break; }
            }

            // A local icon.ico wins; otherwise the icon associated with the launcher executable is
            // used.
            Icon formIcon = ReadIcon(Path.Combine(Paths.LauncherDir, "icon.ico"))
                            ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Image banner = ReadImage(Path.Combine(Paths.LauncherDir, "banner.png"));

            // AutoScaleMode.None keeps the layout in raw pixels, and all child bounds below assume
            // this 1228 by 600 client area.
            form = new LauncherForm
            {
                Text = WindowTitle,
                AutoScaleMode = AutoScaleMode.None,
                ClientSize = new Size(1228, 600),
                StartPosition = FormStartPosition.CenterScreen,
                BackColor = Color.FromArgb(14, 16, 20),
                ForeColor = ColorText,
                Font = F(9.5f),
            };
            if (formIcon != null) form.Icon = formIcon;

            // Title bar: emblem from the icon + Georgia italic title.
            TitleBar titleBar = new TitleBar
            {
                Bounds = new Rectangle(1, 1, 1226, 40),
                Title = WindowTitle,
                Caption = Lang.L("เก้ามังกร · เซิร์ฟเวอร์ไทย", "Nine Dragons · Thai server"),
                TitleFont = new Font("Georgia", 13f, FontStyle.Bold | FontStyle.Italic),
                CaptionFont = F(9f),
            };
            // The emblem is a 32 by 32 bitmap made from the form icon, so it is set only when an
            // icon was found.
            if (formIcon != null) titleBar.Emblem = new Icon(formIcon, 32, 32).ToBitmap();
            GlyphButton minButton = new GlyphButton { Bounds = new Rectangle(1150, 8, 32, 24) };
            GlyphButton closeButton = new GlyphButton { IsClose = true, Bounds = new Rectangle(1186, 8, 32, 24) };

            // Language switch: the gold text shows the OTHER language, and clicking it
            // switches the whole launcher (and the in-game text). Nothing is downloaded.
            LinkLabel languageLink = new LinkLabel
            {
                Bounds = new Rectangle(1036, 11, 106, 20),
                Text = Lang.En ? "ภาษาไทย" : "English",
                Font = F(9.5f, FontStyle.Bold),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleRight,
                LinkColor = ColorGold,
                ActiveLinkColor = Color.FromArgb(255, 220, 140),
                LinkBehavior = LinkBehavior.HoverUnderline,
            };
            languageLink.LinkClicked += delegate { SwitchLanguage(); };
            toolTip.SetToolTip(languageLink, Lang.L("Switch the launcher and the game to English", "เปลี่ยนตัวเปิดเกมและในเกมเป็นภาษาไทย"));

            // The language link and the window buttons are children of the title bar, so their
            // bounds are relative to it.
            titleBar.Controls.AddRange(new Control[] { languageLink, minButton, closeButton });

            // Banner: the server image.
            Panel bannerPanel = new Panel
            {
                Bounds = new Rectangle(9, 47, 802, 352),
                BackColor = Color.FromArgb(92, 70, 32),
            };
            // The picture sits one pixel inside its panel, so the panel's background shows as a
            // one-pixel frame.
            PictureBox bannerBox = new PictureBox
            {
                Bounds = new Rectangle(1, 1, 800, 350),
                BackColor = Color.FromArgb(24, 18, 30),
                SizeMode = PictureBoxSizeMode.StretchImage,
            };
            if (banner != null) bannerBox.Image = banner;
            bannerPanel.Controls.Add(bannerBox);

            // Status panel (checks) and account panel (credentials + start).
            FramePanel statusPanel = new FramePanel { Bounds = new Rectangle(9, 406, 802, 154) };

            // The left half of the status panel holds a status line, a per-file bar, a total bar
            // and their text lines, all rewritten by UpdateCheck and CompleteCheck.
            statusLabel = NewLabel(16, 10, 360, 22, Lang.L("กำลังเตรียมตรวจสอบแพตช์...", "Preparing the patch check..."), F(10.5f, FontStyle.Bold), ColorText);

            fileBar = new ProgressStrip { Bounds = new Rectangle(16, 38, 306, 15) };
            filePercent = NewLabel(328, 35, 52, 20, "0 %", F(9.5f, FontStyle.Bold), ColorText);
            fileLabel = NewLabel(16, 56, 364, 18, "", F(8.5f), ColorDim);

            // The total bar gets its own fill colours to set it apart from the per-file bar.
            totalBar = new ProgressStrip
            {
                Bounds = new Rectangle(16, 80, 306, 15),
                FillTop = Color.FromArgb(255, 170, 112),
                FillBottom = Color.FromArgb(178, 52, 26),
            };
            totalPercent = NewLabel(328, 77, 52, 20, "0 %", F(9.5f, FontStyle.Bold), ColorText);
            totalLabel = NewLabel(16, 98, 364, 18, "", F(8.5f), ColorDim);

            versionLabel = NewLabel(16, 126, 364, 18, "", F(8.5f), ColorFaint);

            // right-hand form
            Label accountLabel = NewLabel(398, 14, 72, 20, Lang.L("ไอดีเกม", "Game ID"), null, ColorDim);
            // A MaxLength of 24 matches the upper bound of the ID rule in StartGame, and the
            // password box's 32 matches its rule the same way.
            accountBox = new TextBox { Bounds = new Rectangle(470, 11, 142, 24), MaxLength = 24 };
            passwordLabel = NewLabel(398, 44, 72, 20, Lang.L("รหัสผ่าน", "Password"), null, ColorDim);
            passwordBox = new TextBox { Bounds = new Rectangle(470, 41, 142, 24), MaxLength = 32, UseSystemPasswordChar = true };
            foreach (TextBox tb in new[] { accountBox, passwordBox })
            {
                tb.BackColor = ColorField;
                tb.ForeColor = ColorText;
                tb.BorderStyle = BorderStyle.FixedSingle;
                tb.Font = F(10f);
            }

            // Remembered account: the id is shown read-only and only the password box is
            // asked for. The two replace each other in the same slot.
            savedAccountLabel = NewLabel(470, 13, 142, 22, "", F(10.5f, FontStyle.Bold), ColorText);
            savedAccountLabel.Visible = false;
            switchAccountLink = new LinkLabel
            {
                Bounds = new Rectangle(470, 44, 142, 20),
                Text = Lang.L("เปลี่ยนบัญชี", "Change account"),
                Font = F(9f),
                BackColor = Color.Transparent,
                Visible = false,
                LinkColor = ColorGold,
                ActiveLinkColor = Color.FromArgb(255, 220, 140),
                DisabledLinkColor = ColorFaint,
                LinkBehavior = LinkBehavior.HoverUnderline,
            };
            Label displayLabel = NewLabel(398, 74, 72, 20, Lang.L("ขนาดจอ", "Screen"), null, ColorDim);
            screenBox = new DarkComboBox { Bounds = new Rectangle(470, 71, 142, 24), BackColor = ColorField, ForeColor = ColorText };
            // Window mode starts ticked unless the full-screen flag file exists.
            windowModeBox = new DarkCheckBox { Bounds = new Rectangle(398, 101, 112, 22), Text = Lang.L("โหมดหน้าต่าง", "Window mode"), Checked = !File.Exists(Paths.FullScreenFlag) };
            rememberBox = new DarkCheckBox { Bounds = new Rectangle(514, 101, 100, 22), Text = Lang.L("จำบัญชีนี้", "Remember"), Checked = true };
            foreach (DarkCheckBox cb in new[] { windowModeBox, rememberBox })
            {
                cb.ForeColor = ColorText;
                cb.Font = F(9f);
            }
            repairLink = new LinkLabel
            {
                Bounds = new Rectangle(398, 128, 216, 18),
                Text = Lang.L("ตรวจและซ่อมไฟล์แพตช์อีกครั้ง", "Check and repair patch files"),
                Font = F(8.5f),
                BackColor = Color.Transparent,
                LinkColor = ColorGold,
                ActiveLinkColor = Color.FromArgb(255, 220, 140),
                DisabledLinkColor = ColorFaint,
                LinkBehavior = LinkBehavior.HoverUnderline,
            };

            // Stays disabled until CompleteCheck finds the game files verified.
            startButton = new StartButton
            {
                Bounds = new Rectangle(628, 10, 160, 66),
                Text = Lang.L("เริ่มเกม", "PLAY"),
                SubText = "GAME START",
                Font = F(18f, FontStyle.Bold),
                SubFont = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Enabled = false,
            };
            signUpButton = new StartButton
            {
                Bounds = new Rectangle(628, 82, 160, 30),
                Text = Lang.L("สมัครไอดีใหม่", "Sign up"),
                Font = F(10.5f, FontStyle.Bold),
                Secondary = true,
            };
            // The hint wraps instead of being trimmed, because it carries longer texts such as
            // error messages.
            hintLabel = NewLabel(624, 114, 168, 38, "", F(8.5f), ColorDim);
            hintLabel.TextAlign = ContentAlignment.TopCenter;
            hintLabel.AutoEllipsis = false;

            toolTip.SetToolTip(windowModeBox, Lang.L("ติ๊กไว้: เล่นในหน้าต่าง  เอาติ๊กออก: เล่นเต็มจอ", "Ticked: play in a window   Unticked: play full screen"));
            toolTip.SetToolTip(repairLink, Lang.L("ตรวจทุกไฟล์ในแพตช์ล่าสุดแล้วดาวน์โหลดไฟล์ที่เสียใหม่", "Check every file of the latest patch and download damaged ones again"));

            statusPanel.Controls.AddRange(new Control[] {
                statusLabel, fileBar, filePercent, fileLabel, totalBar, totalPercent, totalLabel, versionLabel,
                accountLabel, accountBox, passwordLabel, passwordBox, savedAccountLabel, switchAccountLink, displayLabel, screenBox,
                windowModeBox, rememberBox, repairLink, startButton, signUpButton, hintLabel
            });
            toolTip.SetToolTip(switchAccountLink, Lang.L("ลืมบัญชีที่จำไว้ แล้วกรอกไอดีและรหัสผ่านใหม่", "Forget the remembered account and enter an ID and password again"));
            toolTip.SetToolTip(signUpButton, Lang.L("เปิดหน้าสมัครสมาชิกบนเว็บไซต์ของเซิร์ฟเวอร์ (ฟรี)", "Open the sign-up page on the server's website (free)"));

            // A PIN pad over the banner, shown only while a PIN is asked for.
            pinPad = new PinPad
            {
                Bounds = bannerPanel.Bounds,
                Visible = false,
                Backdrop = banner,
                Font = F(9.5f),
                TitleFont = F(15f, FontStyle.Bold),
                TextFont = F(9.5f),
                SmallFont = F(9.5f),
                KeyFont = new Font("Segoe UI", 15f, FontStyle.Bold),
            };
            // A finished entry goes to OnPinCompleted. The change link acts only in the verify
            // stage, where it moves to change_old.
            pinPad.Completed += OnPinCompleted;
            pinPad.CancelClicked += CancelPin;
            pinPad.ChangeClicked += delegate { if (pinStage == "verify") ShowPin("change_old", "", ColorDim, false); };

            // Right column: the server's patch notes, newest first.
            FramePanel notePanel = new FramePanel { Bounds = new Rectangle(819, 47, 400, 513) };
            Label noteHeading = NewLabel(14, 9, 372, 28, Lang.L("ประกาศแพตช์", "Patch notes"), F(13f, FontStyle.Bold), ColorGold);
            Label noteCaption = NewLabel(14, 38, 372, 22, Lang.L("สิ่งที่แก้ไขในแต่ละแพตช์ ล่าสุดอยู่บนสุด", "What each patch changed, newest first"), F(10f), ColorFaint);
            notesView = new NotesView
            {
                Bounds = new Rectangle(1, 66, 398, 446),
                HeadFont = F(13f, FontStyle.Bold),
                DateFont = F(10.5f),
                ItemFont = F(11.5f),
                BadgeFont = F(9f, FontStyle.Bold),
                BadgeText = Lang.L("ในเครื่องนี้", "Installed"),
                EmptyText = Lang.L("ยังไม่มีประกาศแพตช์", "No patch notes yet"),
            };
            notePanel.Controls.AddRange(new Control[] { noteHeading, noteCaption, notesView });

            Label footerLeft = NewLabel(12, 568, 520, 20, Lang.L("LannoVia  ·  เซิร์ฟเวอร์ไทย", "LannoVia  ·  Thai server"), F(8.5f), ColorFaint);

            footerRight = NewLabel(948, 568, 268, 20, "", F(8.5f), ColorFaint);
            footerRight.TextAlign = ContentAlignment.TopRight;

            // The PIN pad is added first, which puts it at the top of the z-order, over the banner
            // whose bounds it shares.
            form.Controls.AddRange(new Control[] {
                pinPad, titleBar, bannerPanel, statusPanel, notePanel, footerLeft, footerRight
            });

            // ---- initial state ----
            windowedDisplay = Display.SavedSize();
            // windowedDisplay must be loaded before this call so that window mode can select the
            // saved size.
            UpdateScreenBox();

            // A remembered account fills both boxes and switches to the read-only view. The
            // password stays in the hidden box, and that is what StartGame reads.
            Credential saved = CredentialStore.Load();
            if (saved != null)
            {
                accountBox.Text = saved.Account;
                passwordBox.Text = saved.Password;
                ShowSavedAccount(true);
            }

            switchAccountLink.LinkClicked += delegate
            {
                // Refused while a PIN request or a launch is running; the account can be switched
                // only while checking, ready or blocked.
                if (phase != "ready" && phase != "blocked" && phase != "checking") return;
                // Forget the account and let the player type a different one.
                CredentialStore.Forget();
                accountBox.Text = "";
                passwordBox.Text = "";
                ShowSavedAccount(false);
                accountBox.Focus();
                SetHint(Lang.L("กรอกไอดีและรหัสผ่านของบัญชีที่จะเล่น", "Enter the ID and password of the account to play"));
            };

            // ---- timers ----
            checkTimer.Tick += delegate
            {
                // Any error while reading progress stops polling for good. The phase stays
                // checking, so start and repair stay disabled.
                try { UpdateCheck(); }
                catch (Exception ex)
                {
                    checkTimer.Stop();
                    SetStatus(Lang.L("ตรวจสอบแพตช์ผิดพลาด", "Patch check failed"), ColorError);
                    SetHint(ex.Message, ColorError);
                }
            };

            launchTimer.Tick += delegate
            {
                // Any error while watching the game ends polling and returns the window to ready
                // with the message.
                try { UpdateLaunch(); }
                catch (Exception ex)
                {
                    launchTimer.Stop();
                    ResetAfterLaunchProblem(Lang.L("เปิดเกมไม่สำเร็จ: ", "Could not start the game: ") + ex.Message);
                }
            };

            // ---- events ----
            windowModeBox.CheckedChanged += delegate { UpdateScreenBox(); };
            startButton.Click += delegate { StartGame(); };
            signUpButton.Click += delegate { OpenSignUp(); };
            repairLink.LinkClicked += delegate
            {
                // A forced recheck is offered only after a check has finished, not while one runs
                // or during the PIN and launch steps.
                if (phase == "ready" || phase == "blocked") StartCheck(true);
            };
            minButton.Click += delegate { form.WindowState = FormWindowState.Minimized; };
            closeButton.Click += delegate { form.Close(); };

            // Drag the window from the banner.
            bannerBox.MouseDown += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) Native.DragWindow(form);
            };

            // The account id and password are typed in English.
            foreach (TextBox tb in new[] { accountBox, passwordBox })
            {
                // Entering either box switches to an English layout. StartGame or closing the
                // window puts the earlier layout back.
                tb.Enter += delegate { UseEnglishInput(); };
            }
            accountBox.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter in the ID box moves on to the password instead of starting.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; passwordBox.Focus(); }
            };
            passwordBox.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return) return;
                e.SuppressKeyPress = true;
                // Enter in the password box starts only from ready; any other phase shows a wait
                // hint.
                if (phase != "ready") { SetHint(Lang.L("รอตรวจสอบไฟล์ให้เสร็จก่อน", "Please wait until the file check is done"), ColorWarn); return; }
                StartGame();
            };
            // KeyPreview lets the form see keys before the focused control. Enter starts only when
            // neither text box has focus, since both handle Enter themselves, and when the screen
            // list is closed. Escape cancels the pad unless a request is running.
            form.KeyPreview = true;
            form.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return && phase == "ready" && !accountBox.Focused && !passwordBox.Focused && !screenBox.DroppedDown)
                {
                    e.SuppressKeyPress = true;
                    StartGame();
                }
                else if (e.KeyCode == Keys.Escape && phase == "pin" && pinPad.Visible && !pinPad.Busy)
                {
                    e.SuppressKeyPress = true;
                    CancelPin();
                }
            };

            form.Shown += delegate
            {
                // In screenshot mode the window stays idle: no version read, no notes and no
                // check.
                if (SnapshotOnly) return;
                form.Activate();
                // An empty remote version shows only the installed one until the check reports the
                // server's version.
                UpdateVersionLabels("");
                UpdatePatchNotes();
                StartCheck(false);
            };

            form.FormClosing += delegate
            {
                // Stops the check timer and puts back a keyboard layout changed for typing.
                checkTimer.Stop();
                RestoreInputLanguage();
            };

            return form;
        }

        /// <summary>
        /// Opens the sign-up page through the shell so the default browser handles it. If that
        /// throws, the address is written into the hint so the player can enter it by hand.
        /// </summary>
        private void OpenSignUp()
        {
            try
            {
                Process.Start(new ProcessStartInfo(Paths.SignUpUrl) { UseShellExecute = true });
                SetHint(Lang.L("เปิดเว็บแล้ว กด \"สมัครสมาชิก\" บนเว็บ สมัครเสร็จกลับมากรอกไอดีที่นี่", "The website is open: press \"สมัครสมาชิก\" (sign up) there, then come back and enter your ID here"), ColorGold);
            }
            catch (Exception ex)
            {
                SetHint(Lang.L("เปิดเบราว์เซอร์ไม่ได้ ให้เข้า ", "Could not open a browser. Please go to ") + Paths.SignUpUrl + Lang.L(" เอง (", " yourself (") + ex.Message + ")", ColorWarn);
            }
        }

        /// <summary>
        /// A null colour means the normal text colour; SetHint does the same with the dim colour.
        /// </summary>
        private void SetStatus(string text, Color? color = null)
        {
            statusLabel.Text = text;
            statusLabel.ForeColor = color ?? ColorText;
        }

        private void SetHint(string text, Color? color = null)
        {
            hintLabel.Text = text;
            hintLabel.ForeColor = color ?? ColorDim;
        }

        // Switches the whole launcher between Thai and English and relaunches it in the
        // new language. Nothing is downloaded.
        private void SwitchLanguage()
        {
            // Not while the launcher is busy (checking, PIN, launching).
            if (phase != "ready" && phase != "blocked" || pinPad.Visible)
            {
                // Reached when the phase is neither ready nor blocked, or when the pad is showing,
                // because && binds tighter than || in the test above.
                SetHint(Lang.L("รอตรวจสอบไฟล์ให้เสร็จก่อน", "Please wait until the file check is done"), ColorWarn);
                return;
            }
            Lang.En = !Lang.En;
            Lang.Save();
            Relaunch = true;
            form.Close();
        }

        /// <summary>
        /// Leaves busy mode and shows the fraction as a whole percent, clamped to 0..1 and rounded
        /// down: 0.376 shows 37 %, 1.2 shows 100 % and -0.1 shows 0 %. The bar itself gets the raw
        /// fraction.
        /// </summary>
        private static void SetBar(ProgressStrip bar, Label percent, double fraction)
        {
            bar.Indeterminate = false;
            bar.Value = fraction;
            int shown = (int)Math.Floor(Math.Max(0, Math.Min(1, fraction)) * 100.0);
            percent.Text = shown.ToString() + " %";
        }

        /// <summary>
        /// Switches the bar to its busy animation and blanks the percent, for steps with no known
        /// total.
        /// </summary>
        private static void SetBarBusy(ProgressStrip bar, Label percent)
        {
            bar.Indeterminate = true;
            percent.Text = "";
        }

        /// <summary>
        /// Converts bytes to mebibytes with one decimal and the current culture's separators, so
        /// 1572864 gives 1.5 and 0 gives 0.0.
        /// </summary>
        private static string Mb(double bytes)
        {
            return (bytes / 1048576.0).ToString("N1");
        }

        /// <summary>
        /// Reads the installed version on each call and shows a dash when it is empty. The server
        /// version is added only when given, so the call from Shown passes an empty string and
        /// CompleteCheck passes the checked version.
        /// </summary>
        internal void UpdateVersionLabels(string remote)
        {
            string local = Paths.LocalVersion();
            if (local.Length == 0) local = "-";
            versionLabel.Text = Lang.L("เวอร์ชันในเครื่อง ", "Installed version ") + local + (remote.Length > 0 ? Lang.L("   ·   เซิร์ฟเวอร์ ", "   ·   server ") + remote : "");
            footerRight.Text = Lang.L("แพตช์ ", "Patch ") + local;
        }

        // "2026-05-22 15:22" -> a friendlier "22 พ.ค. 2569 · 15:22 น."
        // It is parsed exactly as it is written, not with the user's own format setting.
        private static string PatchTime(string text)
        {
            DateTime when;
            // Text that is not exactly in the yyyy-MM-dd HH:mm layout comes back unchanged,
            // including the empty text of a note with no time. In English, 2024-01-05 09:30
            // becomes 5 Jan 2024 · 09:30. In Thai the month comes from the table below and 543 is
            // added to the year, so 2024 shows as 2567.
            if (!DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out when)) return text;
            if (Lang.En) return when.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + "  ·  " + when.ToString("HH:mm");
            string[] months = { "ม.ค.", "ก.พ.", "มี.ค.", "เม.ย.", "พ.ค.", "มิ.ย.", "ก.ค.", "ส.ค.", "ก.ย.", "ต.ค.", "พ.ย.", "ธ.ค." };
            return when.Day + " " + months[when.Month - 1] + " " + (when.Year + 543) + "  ·  " + when.ToString("HH:mm") + " น.";
        }

        /// <summary>
        /// Rebuilds the notes list from the local notes file. Entries of the patches array are read
        /// in order, at most 60 of them, and an entry with no version is skipped.
        /// JavaScriptSerializer returns JSON arrays as ArrayList and objects as dictionaries, hence
        /// the casts below.
        /// </summary>
        internal void UpdatePatchNotes()
        {
            var notes = new List<PatchNote>();
            try
            {
                if (File.Exists(Paths.PatchNotes))
                {
                    // Raising MaxJsonLength lifts the serializer's default size cap, so a long
                    // notes file still deserializes.
                    var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    var root = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Paths.PatchNotes, Encoding.UTF8));
                    string installed = Paths.LocalVersion();
                    foreach (Dictionary<string, object> entry in ((ArrayList)root["patches"]).Cast<object>().Take(60))
                    {
                        object version;
                        if (!entry.TryGetValue("version", out version) || version == null) continue;
                        object time;
                        // Time and items may be absent. TryGetValue then leaves them null,
                        // Convert.ToString turns a null time into an empty string, and null items
                        // become an empty list.
                        entry.TryGetValue("time", out time);
                        object itemsObj;
                        entry.TryGetValue("items", out itemsObj);
                        // Installed marks the note whose version text equals the installed
                        // version, compared as strings.
                        notes.Add(new PatchNote
                        {
                            Version = Lang.L("แพตช์ ", "Patch ") + version,
                            When = PatchTime(Convert.ToString(time)),
                            Items = itemsObj == null ? new string[0]
                                : ((ArrayList)itemsObj).Cast<object>().Where(x => x != null).Select(Convert.ToString).ToArray(),
                            Installed = Convert.ToString(version) == installed,
                        });
                    }
                }
            }
            catch
            {
                // a missing or unexpected file means no notes, handled below
            }
            // Also runs after a failure, so entries read before it are still shown; an empty list
            // shows the empty text.
            notesView.SetNotes(notes.ToArray());
        }

        /// <summary>
        /// The repair link follows phase and not the argument, so callers set phase first. For
        /// example, StartCheck sets checking before this call, which disables the link.
        /// </summary>
        private void SetStartAvailability(bool ready)
        {
            startButton.Enabled = ready;
            repairLink.Enabled = (phase == "ready" || phase == "blocked");
        }

        // ---------------------------------------------------------------- check

        private void StartCheck(bool force)
        {
            // Each run gets a fresh progress object, and the thread captures it as current. A
            // later StartCheck that replaces check therefore cannot redirect this thread's writes.
            // The thread patches, then sets Phase to verify for the hash check, then to done.
            check = new CheckProgress();
            CheckProgress current = check;
            checkThread = new Thread(delegate()
            {
                Patcher.Run(current, force);
                current.Phase = "verify";
                Patcher.Verify(current);
                current.Phase = "done";
            });
            // A background thread, so an unfinished check does not keep the process alive after
            // the window closes.
            checkThread.IsBackground = true;

            // speedSet is cleared so the speed estimate starts again from this check's first
            // download sample.
            phase = "checking";
            speedSet = false;
            SetStartAvailability(false);
            SetStatus(force ? Lang.L("กำลังตรวจไฟล์แพตช์ทั้งหมดอีกครั้ง...", "Checking all patch files again...") : Lang.L("กำลังเชื่อมต่อเซิร์ฟเวอร์แพตช์...", "Connecting to the patch server..."));
            SetHint(Lang.L("รอตรวจสอบไฟล์ให้เสร็จก่อน", "Please wait until the file check is done"));
            SetBarBusy(fileBar, filePercent);
            SetBar(totalBar, totalPercent, 0);
            fileLabel.Text = "";
            totalLabel.Text = "";

            checkThread.Start();
            checkTimer.Start();
        }

        /// <summary>
        /// Runs on each 100 ms tick. Phase done finishes the check, verify shows a busy hashing
        /// display, and otherwise the worker's State picks the text and bars. The worker's counters
        /// are 64-bit, so they are read with Interlocked.Read to avoid torn values in a 32-bit
        /// process.
        /// </summary>
        private void UpdateCheck()
        {
            CheckProgress c = check;
            if (c == null) return;

            if (c.Phase == "done")
            {
                CompleteCheck();
                return;
            }
            if (c.Phase == "verify")
            {
                SetStatus(Lang.L("กำลังตรวจสอบไฟล์เกม...", "Checking game files..."));
                SetBarBusy(fileBar, filePercent);
                SetBar(totalBar, totalPercent, 1);
                fileLabel.Text = Lang.L("ตรวจความถูกต้องของไฟล์หลัก (SHA-256)", "Verifying the main files (SHA-256)");
                totalLabel.Text = "";
                return;
            }

            string remote = c.RemoteVersion;
            switch (c.State)
            {
                case "checking":
                    SetStatus(Lang.L("กำลังตรวจสอบไฟล์สำหรับแพตช์ ", "Checking files for patch ") + remote + "...");
                    SetBarBusy(fileBar, filePercent);
                    // Progress here is bytes checked over bytes to check. With no total yet, only
                    // the busy file bar is shown.
                    if (c.CheckTotal > 0) SetBar(totalBar, totalPercent, (double)Interlocked.Read(ref c.CheckDone) / c.CheckTotal);
                    fileLabel.Text = Path.GetFileName(c.FileName);
                    totalLabel.Text = Lang.L("ตรวจสอบ ", "Checking ") + Mb(Interlocked.Read(ref c.CheckDone)) + " / " + Mb(c.CheckTotal) + " MB";
                    break;

                case "downloading":
                case "verifying":
                    if (c.State == "verifying")
                        SetStatus(Lang.L("กำลังตรวจไฟล์ที่ดาวน์โหลด (", "Checking downloaded files (") + c.FileIndex + "/" + c.FileCount + ")...");
                    else
                        SetStatus(Lang.L("กำลังดาวน์โหลดแพตช์ ", "Downloading patch ") + remote + " (" + c.FileIndex + "/" + c.FileCount + ")");

                    long fileTotal = Interlocked.Read(ref c.FileTotal);
                    long fileDone = Interlocked.Read(ref c.FileDone);
                    long totalBytes = Interlocked.Read(ref c.TotalBytes);
                    long totalDone = Interlocked.Read(ref c.TotalDone);
                    // A file with a total of 0 shows as complete instead of dividing by zero.
                    SetBar(fileBar, filePercent, fileTotal > 0 ? (double)fileDone / fileTotal : 1);
                    if (totalBytes > 0) SetBar(totalBar, totalPercent, (double)totalDone / totalBytes);
                    fileLabel.Text = Path.GetFileName(c.FileName) + "   " + Mb(fileDone) + " / " + Mb(fileTotal) + " MB";

                    // speed calculation
                    DateTime now = DateTime.UtcNow;
                    // The first sample only records time and bytes. Once at least a second has
                    // passed, the rate since the last sample is blended 60/40 with the previous
                    // rate. For example, 3 MB in 1.5 s gives 2 MB/s, and with a previous 1 MB/s
                    // the new rate is 0.6×2 + 0.4×1 = 1.6 MB/s.
                    if (!speedSet)
                    {
                        speedSet = true;
                        speedTime = now; speedBytes = totalDone; speedRate = 0;
                    }
                    else if ((now - speedTime).TotalSeconds >= 1.0)
                    {
                        double instant = (totalDone - speedBytes) / (now - speedTime).TotalSeconds;
                        speedRate = 0.6 * instant + 0.4 * speedRate;
                        speedTime = now; speedBytes = totalDone;
                    }
                    string text = Lang.L("รวม ", "Total ") + Mb(totalDone) + " / " + Mb(totalBytes) + " MB";
                    // No speed is shown until the rate is positive, so the first second shows
                    // totals only.
                    if (speedRate > 0) text += "   ·   " + Mb(speedRate) + " MB/s";
                    totalLabel.Text = text;
                    break;

                default:
                    // Until the worker reports a known state, the connecting text stays.
                    SetStatus(Lang.L("กำลังเชื่อมต่อเซิร์ฟเวอร์แพตช์...", "Connecting to the patch server..."));
                    return;
            }
        }

        /// <summary>
        /// Runs once per check, on the tick that sees done. It stops polling, refreshes versions
        /// and notes, lets the worker's State pick the message, and lets VerifyOk alone choose
        /// between ready and blocked. An offline or failed update can still end in ready when the
        /// installed files verify.
        /// </summary>
        private void CompleteCheck()
        {
            CheckProgress c = check;
            checkTimer.Stop();
            UpdateVersionLabels(c.RemoteVersion);
            UpdatePatchNotes();

            string message;
            Color color;
            switch (c.State)
            {
                case "up-to-date":
                    message = Lang.L("ไคลเอนต์เป็นเวอร์ชันล่าสุดแล้ว (แพตช์ ", "The client is up to date (patch ") + c.RemoteVersion + ")";
                    color = ColorDim;
                    break;
                case "installed":
                    message = Lang.L("ติดตั้งแพตช์ ", "Patch ") + c.RemoteVersion + Lang.L(" เรียบร้อยแล้ว", " installed");
                    color = ColorOk;
                    break;
                case "game-running":
                    message = Lang.L("เกมเปิดอยู่ จึงข้ามการอัปเดตแพตช์", "The game is running, so the patch update was skipped");
                    color = ColorWarn;
                    break;
                case "offline":
                    message = Lang.L("เชื่อมต่อเซิร์ฟเวอร์แพตช์ไม่ได้ ใช้ไฟล์ที่มีอยู่", "Cannot reach the patch server; using the installed files");
                    color = ColorWarn;
                    break;
                case "failed":
                    message = Lang.L("อัปเดตไม่สำเร็จ ใช้ไฟล์ที่มีอยู่: ", "Update failed; using the installed files: ") + c.Detail;
                    color = ColorWarn;
                    break;
                default:
                    message = Lang.L("ตรวจสอบแพตช์แล้ว", "Patch checked");
                    color = ColorDim;
                    break;
            }
            fileLabel.Text = message;
            fileLabel.ForeColor = color;
            SetBar(fileBar, filePercent, 1);
            SetBar(totalBar, totalPercent, 1);

            if (c.VerifyOk)
            {
                phase = "ready";
                SetStatus(Lang.L("พร้อมเข้าเกม", "Ready to play"), ColorOk);
                totalLabel.Text = Lang.L("ตรวจสอบไฟล์เกม: ผ่าน", "Game file check: passed");
                totalLabel.ForeColor = ColorOk;
                SetHint(Lang.L("กด Enter หรือคลิก \"เริ่มเกม\"", "Press Enter or click \"PLAY\""));
                SetStartAvailability(true);
                // Focus goes to the first empty field, or to start when both are filled, so that
                // Enter works straight away.
                if (accountBox.Text.Length == 0) accountBox.Focus();
                else if (passwordBox.Text.Length == 0) passwordBox.Focus();
                else startButton.Focus();
            }
            else
            {
                phase = "blocked";
                SetStatus(Lang.L("ตรวจสอบไฟล์เกมไม่ผ่าน", "Game file check failed"), ColorError);
                // An empty verify message falls back to a general text about missing or damaged
                // files.
                totalLabel.Text = c.VerifyMessage.Length > 0 ? c.VerifyMessage : Lang.L("ไฟล์เกมไม่ครบหรือเสียหาย", "Game files are missing or damaged");
                totalLabel.ForeColor = ColorError;
                // The label is ellipsis-trimmed, so put the full reason in a tooltip.
                toolTip.SetToolTip(totalLabel, c.VerifyMessage);
                SetHint(Lang.L("ลอง \"ตรวจและซ่อมไฟล์แพตช์อีกครั้ง\" หรือแตกไฟล์เกมชุดเต็มใหม่", "Try \"Check and repair patch files\" or extract the full game again"), ColorError);
                SetStartAvailability(false);
            }
        }

        /// <summary>
        /// Refills the screen list on every mode change. When the box has just been unticked, the
        /// list still holds window sizes and is enabled, so the selected size is saved into
        /// windowedDisplay before the list is cleared. Window mode selects the saved size again, or
        /// else the last entry. Full screen lists only the main screen's resolution and disables
        /// the list.
        /// </summary>
        private void UpdateScreenBox()
        {
            if (!windowModeBox.Checked && screenBox.Enabled && screenBox.SelectedItem != null)
                windowedDisplay = (string)screenBox.SelectedItem;

            screenBox.Items.Clear();
            if (windowModeBox.Checked)
            {
                foreach (string mode in Display.WindowSizes())
                    screenBox.Items.Add(mode);
                object match = windowedDisplay == null ? null
                    : screenBox.Items.Cast<object>().FirstOrDefault(i => Display.SameSize((string)i, windowedDisplay));
                if (match != null) screenBox.SelectedItem = match;
                else if (screenBox.Items.Count > 0) screenBox.SelectedIndex = screenBox.Items.Count - 1;
                screenBox.Enabled = true;
                toolTip.SetToolTip(screenBox, Lang.L("เกมจะเปิดเป็นหน้าต่างขนาดนี้ (พิกเซลจริงของจอ)", "The game opens in a window of this size (real screen pixels)"));
            }
            else
            {
                Size screen = Display.PhysicalScreen();
                screenBox.Items.Add(Display.Label(screen.Width, screen.Height));
                screenBox.SelectedIndex = 0;
                screenBox.Enabled = false;
                toolTip.SetToolTip(screenBox, Lang.L("โหมดเต็มจอใช้ความละเอียดจริงของจอหลัก (จอ 4K = 3840 x 2160 คมชัดเต็มจอ)", "Full screen uses the main screen's real resolution (a 4K screen = 3840 x 2160, sharp)"));
            }
        }

        /// <summary>Switch to an English keyboard while typing the account, and remember
        /// the current one so it can be put back as soon as account typing ends.</summary>
        private void UseEnglishInput()
        {
            // Does nothing when the layout is already English or no English layout is installed.
            // Only the first non-English layout is kept, so moving between the two boxes never
            // overwrites it.
            try
            {
                InputLanguage current = InputLanguage.CurrentInputLanguage;
                if (current.Culture.TwoLetterISOLanguageName == "en") return;
                InputLanguage english = InputLanguage.InstalledInputLanguages.Cast<InputLanguage>()
                    .FirstOrDefault(l => l.Culture.TwoLetterISOLanguageName == "en");
                if (english != null)
                {
                    if (inputToRestore == null) inputToRestore = current;
                    InputLanguage.CurrentInputLanguage = english;
                }
            }
            catch
            {
                // input language switching is optional
            }
        }

        private void RestoreInputLanguage()
        {
            // Puts back the layout saved by UseEnglishInput, ignoring errors. It then clears the
            // saved layout so the next box entry records a fresh one.
            try
            {
                if (inputToRestore != null) InputLanguage.CurrentInputLanguage = inputToRestore;
            }
            catch
            {
                // nothing to restore
            }
            inputToRestore = null;
        }

        // ---------------------------------------------------------------- launch

        private void StartGame()
        {
            // Validates the input, refuses a second game, then asks the PIN service for the
            // account's status. The launch itself follows from AfterStatus.
            if (phase != "ready") return;

            // The ID is trimmed and lowercased before the rules, so " Player_01 " is checked as
            // player_01.
            string account = accountBox.Text.Trim().ToLowerInvariant();
            string password = passwordBox.Text;

            // An ID is 4 to 24 of a-z, 0-9 and underscore. A password is printable ASCII from ! to
            // ~, which leaves out spaces and non-ASCII letters; its length of 6 to 32 is checked
            // separately.
            Regex idRule = new Regex("^[a-z0-9_]{4,24}$");
            Regex passwordRule = new Regex("^[\\x21-\\x7e]+$");
            if (!idRule.IsMatch(account))
            {
                SetHint(Lang.L("ไอดีต้องยาว 4-24 ตัว ใช้ได้เฉพาะ a-z, 0-9 และ _", "The ID must be 4-24 characters: a-z, 0-9 and _ only"), ColorError);
                accountBox.SelectAll();
                accountBox.Focus();
                return;
            }
            if (password.Length < 6 || password.Length > 32 || !passwordRule.IsMatch(password))
            {
                SetHint(Lang.L("รหัสผ่านต้องยาว 6-32 ตัว (อังกฤษ ตัวเลข สัญลักษณ์) ไม่มีช่องว่าง", "The password must be 6-32 characters (letters, digits, symbols), no spaces"), ColorError);
                passwordBox.SelectAll();
                passwordBox.Focus();
                return;
            }

            // Brings forward a game process that is already running instead of starting a second
            // one; the first process found ends the method.
            foreach (Process proc in Process.GetProcessesByName("NineDragons"))
            {
                try
                {
                    Native.ShowWindow(proc.MainWindowHandle, 9); // SW_RESTORE
                    Native.SetForegroundWindow(proc.MainWindowHandle);
                }
                catch
                {
                    // already closed
                }
                SetHint(Lang.L("เกมเปิดอยู่แล้ว", "The game is already running"), ColorWarn);
                return;
            }

            // Typing in the boxes is over, so the earlier keyboard layout is put back now.
            RestoreInputLanguage();

            // Ask the server first whether this account needs a PIN.
            phase = "pin";
            SetStartAvailability(false);
            foreach (Control c in new Control[] { accountBox, passwordBox, switchAccountLink, screenBox, windowModeBox, rememberBox })
                c.Enabled = false;
            SetStatus(Lang.L("กำลังตรวจสอบบัญชี...", "Checking the account..."), ColorGold);
            SetHint("");
            SetBarBusy(fileBar, filePercent);

            // The credential is fixed here, so every request in this PIN sequence uses the same
            // account and password.
            pinCredential = new Credential { Account = account, Password = password };
            pinLog.Clear();
            RunPin("status", null, null, delegate(PinResult r) { AfterStatus(r); });
        }

        /// <summary>Show the account read-only and ask only for the password.</summary>
        private void ShowSavedAccount(bool on)
        {
            // The ID box, password label and password box swap places with the saved label and the
            // change link, while the password itself stays in the hidden box.
            usingSaved = on;
            accountBox.Visible = passwordLabel.Visible = passwordBox.Visible = !on;
            savedAccountLabel.Visible = switchAccountLink.Visible = on;
            if (on) savedAccountLabel.Text = accountBox.Text;
        }

        /// <summary>Checked before the game opens: remember the account or forget it.</summary>
        private void SaveCredential()
        {
            // An unticked Remember forgets any stored account. A save failure only shows a warning
            // in the total line and does not stop the start.
            if (!rememberBox.Checked)
            {
                CredentialStore.Forget();
                return;
            }
            try { CredentialStore.Save(pinCredential.Account, pinCredential.Password); }
            catch (Exception ex)
            {
                totalLabel.Text = Lang.L("จำบัญชีไม่ได้ ครั้งหน้าต้องกรอกใหม่: ", "Could not remember the account, enter it again next time: ") + ex.Message;
                totalLabel.ForeColor = ColorWarn;
            }
        }

        /// <summary>Run a PIN request off the UI thread; done gets the result back on it.</summary>
        private void RunPin(string action, string pin, string newPin, Action<PinResult> done)
        {
            // The credential is read on the UI thread before queuing, and the pad is marked busy
            // so Escape cannot cancel mid-request. BeginInvoke brings the result back to the UI
            // thread, where busy is cleared, a line is added to pinLog and done runs.
            Credential cred = pinCredential;
            pinPad.Busy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                PinResult r = PinApi.Call(action, cred.Account, cred.Password, pin, newPin);
                try
                {
                    form.BeginInvoke((Action)delegate
                    {
                        pinPad.Busy = false;
                        pinLog.Add("PIN " + action + ": " + r.Code + (r.Reached ? "" : " (no answer: " + r.Error + ")"));
                        done(r);
                    });
                }
                catch
                {
                    // the window was closed
                }
            });
        }

        /// <summary>
        /// Turns seconds into whole minutes, rounded up and at least one: 61 gives 2, 60 gives 1
        /// and 0 gives 1.
        /// </summary>
        private static string Minutes(int seconds)
        {
            return Math.Max(1, (seconds + 59) / 60) + Lang.L(" นาที", " min");
        }

        /// <summary>
        /// Handles the status answer. No answer, or off, starts without a PIN. ok saves the
        /// credential and opens the pad: verify when the account has a PIN, locked while Wait is
        /// positive, or set1 when it has none. Other codes go to PinProblem, and only the password
        /// code clears the password.
        /// </summary>
        private void AfterStatus(PinResult r)
        {
            // No PIN check or no answer: start without a PIN.
            if (!r.Reached || r.Code == "off")
            {
                LaunchGame(null);
                return;
            }
            switch (r.Code)
            {
                case "ok":
                    SaveCredential();
                    if (r.HasPin)
                    {
                        if (r.Wait > 0) ShowPin("verify", Lang.L("ใส่ PIN ผิดหลายครั้ง ล็อกไว้อีก ", "Too many wrong PINs, locked for another ") + Minutes(r.Wait) + Lang.L(" (ลืม PIN แจ้ง GM)", " (forgot your PIN? contact a GM)"), ColorError, true);
                        else ShowPin("verify", "", ColorDim, false);
                    }
                    else ShowPin("set1", Lang.L("ห้ามเลขเรียง เช่น 123456 และห้ามเลขซ้ำ เช่น 111111", "No runs like 123456 and no repeats like 111111"), ColorDim, false);
                    break;
                case "password": PinProblem(Lang.L("ไอดีหรือรหัสผ่านไม่ถูกต้อง", "Wrong ID or password"), true); break;
                case "locked": PinProblem(Lang.L("ใส่รหัสผ่านผิดหลายครั้ง รอ ", "Too many wrong passwords, wait ") + Minutes(r.Wait) + Lang.L(" แล้วลองใหม่", " and try again"), false); break;
                case "busy": PinProblem(Lang.L("ลองบ่อยเกินไป รอสักครู่แล้วลองใหม่", "Too many tries, wait a moment and try again"), false); break;
                default: PinProblem(Lang.L("ระบบยืนยัน PIN ขัดข้อง (", "The PIN service failed (") + r.Code + Lang.L(") ลองใหม่อีกครั้ง", "), please try again"), false); break;
            }
        }

        /// <summary>
        /// Every stage passes through here. It sets the stage, titles and message, clears the pad,
        /// and shows it on top with focus. The change link appears only in verify. The status line
        /// is chosen by prefix: set for setting, change for changing, anything else for entering.
        /// </summary>
        private void ShowPin(string stage, string message, Color color, bool locked)
        {
            pinStage = stage;
            string who = Lang.L("บัญชี ", "Account ") + pinCredential.Account;
            pinPad.ShowChangeLink = stage == "verify";
            switch (stage)
            {
                case "verify":
                    pinPad.Title = Lang.L("กรอกรหัส PIN เพื่อเข้าเกม", "Enter your PIN to play");
                    pinPad.Subtitle = who + Lang.L("  ·  กดตัวเลขด้วยเมาส์", "  ·  click the digits with the mouse");
                    break;
                case "set1":
                    pinPad.Title = Lang.L("ตั้งรหัส PIN 6 หลัก", "Set a 6-digit PIN");
                    pinPad.Subtitle = who + Lang.L("  ·  ใช้ทุกครั้งก่อนเข้าเกม", "  ·  asked before every game start");
                    break;
                case "set2":
                    pinPad.Title = Lang.L("กรอก PIN เดิมอีกครั้งเพื่อยืนยัน", "Enter the same PIN again to confirm");
                    pinPad.Subtitle = who;
                    break;
                case "change_old":
                    pinPad.Title = Lang.L("เปลี่ยน PIN: กรอก PIN ปัจจุบัน", "Change PIN: enter your current PIN");
                    pinPad.Subtitle = who;
                    break;
                case "change_new":
                    pinPad.Title = Lang.L("เปลี่ยน PIN: กรอก PIN ใหม่ 6 หลัก", "Change PIN: enter a new 6-digit PIN");
                    pinPad.Subtitle = who + Lang.L("  ·  ห้ามเลขเรียงหรือเลขซ้ำ", "  ·  no runs or repeats");
                    break;
                case "change_confirm":
                    pinPad.Title = Lang.L("เปลี่ยน PIN: กรอก PIN ใหม่อีกครั้ง", "Change PIN: enter the new PIN again");
                    pinPad.Subtitle = who;
                    break;
            }
            pinPad.Message = message;
            pinPad.MessageColor = color;
            pinPad.Locked = locked;
            pinPad.Reset(true);
            pinPad.Visible = true;
            pinPad.BringToFront();
            pinPad.Focus();

            SetBar(fileBar, filePercent, 1);
            SetStatus(stage.StartsWith("set") ? Lang.L("ตั้งรหัส PIN สำหรับบัญชีนี้", "Set a PIN for this account") : stage.StartsWith("change") ? Lang.L("เปลี่ยนรหัส PIN", "Change PIN") : Lang.L("ยืนยันรหัส PIN", "Enter PIN"), ColorGold);
            SetHint(Lang.L("กดตัวเลขบนแป้นด้วยเมาส์ (ตำแหน่งเปลี่ยนทุกครั้ง)  ·  Esc = ยกเลิก", "Click the digits on the pad  ·  Esc = cancel"));
        }

        /// <summary>
        /// Also clears the held first and old PINs, so a later sequence starts clean.
        /// </summary>
        private void HidePin()
        {
            pinPad.Visible = false;
            pinPad.Reset(false);
            pinFirst = pinOld = "";
        }

        /// <summary>Back to READY without starting, so the player can change something.</summary>
        private void CancelPin()
        {
            // Unlike the disable list in StartGame, screenBox is enabled again only in window
            // mode, matching UpdateScreenBox.
            HidePin();
            phase = "ready";
            foreach (Control c in new Control[] { accountBox, passwordBox, switchAccountLink, windowModeBox, rememberBox })
                c.Enabled = true;
            screenBox.Enabled = windowModeBox.Checked;
            SetBar(fileBar, filePercent, 1);
            SetStatus(Lang.L("พร้อมเข้าเกม", "Ready to play"), ColorOk);
            SetHint(Lang.L("กด Enter หรือคลิก \"เริ่มเกม\"", "Press Enter or click \"PLAY\""));
            SetStartAvailability(true);
            startButton.Focus();
        }

        /// <summary>Server refused: hide the pad and let the player try again.</summary>
        private void PinProblem(string message, bool badPassword)
        {
            // ResetAfterLaunchProblem returns the window to ready and shows the message. The rest
            // applies only to a refused password.
            HidePin();
            ResetAfterLaunchProblem(message);
            if (!badPassword) return;
            // A remembered password has been refused: forget it and ask for a new one.
            if (usingSaved) { CredentialStore.Forget(); ShowSavedAccount(false); }
            passwordBox.Text = "";
            passwordBox.Focus();
        }

        /// <summary>
        /// Advances the PIN steps after each finished entry. set1 rejects weak PINs locally and
        /// keeps the entry, and set2 must match it before the set request. change_old keeps the
        /// current PIN, change_new checks strength, and change_confirm must match before old and
        /// new are sent. verify sends at once.
        /// </summary>
        private void OnPinCompleted(string pin)
        {
            switch (pinStage)
            {
                case "set1":
                    if (PinApi.Weak(pin)) { ShowPin("set1", Lang.L("PIN ง่ายเกินไป ห้ามเลขเรียงหรือเลขซ้ำ", "PIN too easy: no runs or repeats"), ColorError, false); break; }
                    pinFirst = pin;
                    ShowPin("set2", "", ColorDim, false);
                    break;
                case "set2":
                    // A mismatch clears pinFirst and starts setting over from set1.
                    if (pin != pinFirst) { pinFirst = ""; ShowPin("set1", Lang.L("PIN สองครั้งไม่ตรงกัน ตั้งใหม่อีกครั้ง", "The two PINs differ, set it again"), ColorError, false); break; }
                    RunPin("set", pin, null, delegate(PinResult r) { AfterPin("set", r); });
                    break;
                case "verify":
                    RunPin("verify", pin, null, delegate(PinResult r) { AfterPin("verify", r); });
                    break;
                case "change_old":
                    pinOld = pin;
                    ShowPin("change_new", "", ColorDim, false);
                    break;
                case "change_new":
                    if (PinApi.Weak(pin)) { ShowPin("change_new", Lang.L("PIN ง่ายเกินไป ห้ามเลขเรียงหรือเลขซ้ำ", "PIN too easy: no runs or repeats"), ColorError, false); break; }
                    pinFirst = pin;
                    ShowPin("change_confirm", "", ColorDim, false);
                    break;
                case "change_confirm":
                    // A mismatch repeats only change_new. pinOld is kept, so the current PIN need
                    // not be entered again.
                    if (pin != pinFirst) { ShowPin("change_new", Lang.L("PIN ใหม่สองครั้งไม่ตรงกัน กรอกใหม่อีกครั้ง", "The two new PINs differ, enter them again"), ColorError, false); break; }
                    RunPin("change", pinOld, pin, delegate(PinResult r) { AfterPin("change", r); });
                    break;
            }
        }

        /// <summary>
        /// back is the stage to return to after a soft failure: set returns to set1, change to
        /// change_old and verify to verify.
        /// </summary>
        private void AfterPin(string action, PinResult r)
        {
            string back = action == "set" ? "set1" : (action == "change" ? "change_old" : "verify");
            // A token means the server accepted the PIN: start the game with it.
            if (r.Ok && !string.IsNullOrEmpty(r.Token))
            {
                HidePin();
                LaunchGame(r.Token);
                return;
            }
            // With no answer, the held entries are cleared because the sequence restarts from
            // back.
            if (!r.Reached) { pinOld = pinFirst = ""; ShowPin(back, Lang.L("เชื่อมต่อระบบ PIN ไม่ได้ ลองใหม่อีกครั้ง", "Cannot reach the PIN service, please try again"), ColorError, false); return; }

            switch (r.Code)
            {
                case "off":
                    HidePin();
                    LaunchGame(null);
                    break;
                case "pin":
                    // A wrong current PIN during a change returns to change_old, and any other
                    // wrong PIN returns to verify. A negative count of tries left shows as 0.
                    if (back == "change_old") ShowPin("change_old", Lang.L("PIN ไม่ถูกต้อง เหลืออีก ", "Wrong PIN, tries left: ") + Math.Max(0, r.Left) + Lang.L(" ครั้ง", ""), ColorError, false);
                    else ShowPin("verify", Lang.L("PIN ไม่ถูกต้อง เหลืออีก ", "Wrong PIN, tries left: ") + Math.Max(0, r.Left) + Lang.L(" ครั้ง", ""), ColorError, false);
                    break;
                case "locked":
                    // locked always lands on verify with the pad locked, whatever the action was.
                    ShowPin("verify", Lang.L("ใส่ PIN ผิด 5 ครั้ง ล็อกไว้ ", "5 wrong PINs, locked for ") + Minutes(r.Wait) + Lang.L(" (ลืม PIN แจ้ง GM)", " (forgot your PIN? contact a GM)"), ColorError, true);
                    break;
                // no_pin and has_pin move to the stage the account's actual state needs.
                case "no_pin":
                    ShowPin("set1", Lang.L("บัญชีนี้ยังไม่มี PIN ตั้งได้เลย", "This account has no PIN yet: set one now"), ColorWarn, false);
                    break;
                case "has_pin":
                    ShowPin("verify", Lang.L("บัญชีนี้มี PIN อยู่แล้ว กรอก PIN เพื่อเข้าเกม", "This account already has a PIN: enter it to play"), ColorWarn, false);
                    break;
                case "bad_pin":
                    // A strength rejection from the server goes back to entering a new PIN for the
                    // action in progress.
                    ShowPin(action == "change" ? "change_new" : "set1", Lang.L("PIN ง่ายเกินไป ห้ามเลขเรียงหรือเลขซ้ำ", "PIN too easy: no runs or repeats"), ColorError, false);
                    break;
                case "password":
                    PinProblem(Lang.L("รหัสผ่านไม่ถูกต้อง", "Wrong password"), true);
                    break;
                case "busy":
                    ShowPin(back, Lang.L("ลองบ่อยเกินไป รอสักครู่แล้วลองใหม่", "Too many tries, wait a moment and try again"), ColorError, false);
                    break;
                default:
                    ShowPin(back, Lang.L("ระบบยืนยัน PIN ขัดข้อง (", "The PIN service failed (") + r.Code + Lang.L(") ลองใหม่อีกครั้ง", "), please try again"), ColorError, false);
                    break;
            }
        }

        /// <summary>
        /// Locks the form, writes the display settings, saves or forgets the credential, and starts
        /// the game. Failures to write display settings only show warnings and the start goes on; a
        /// failure to start returns to ready.
        /// </summary>
        private void LaunchGame(string pinToken)
        {
            phase = "launching";
            SetStartAvailability(false);
            foreach (Control c in new Control[] { accountBox, passwordBox, switchAccountLink, screenBox, windowModeBox, rememberBox })
                c.Enabled = false;
            SetStatus(Lang.L("กำลังเปิดเกม...", "Starting the game..."), ColorGold);
            SetHint("");
            SetBarBusy(fileBar, filePercent);
            // Refresh paints the launching state at once, because the steps below run on the UI
            // thread before it returns to the message loop.
            form.Refresh();

            try { Display.SetFullScreen(!windowModeBox.Checked); }
            catch (Exception ex)
            {
                totalLabel.Text = Lang.L("บันทึกโหมดเต็มจอไม่ได้: ", "Could not save full screen mode: ") + ex.Message;
                totalLabel.ForeColor = ColorWarn;
            }

            int displayWidth, displayHeight;
            // The size is applied only when the selected text parses; in full screen that text is
            // the main screen's resolution.
            if (screenBox.SelectedItem != null && Display.TryParse((string)screenBox.SelectedItem, out displayWidth, out displayHeight))
            {
                try { Display.Apply(displayWidth, displayHeight); }
                catch (Exception ex)
                {
                    totalLabel.Text = Lang.L("บันทึกขนาดจอไม่ได้ จะใช้ขนาดเดิม: ", "Could not save the screen size, the old size is used: ") + ex.Message;
                    totalLabel.ForeColor = ColorWarn;
                }
            }

            SaveCredential();
            try
            {
                // The launch log starts with the lines gathered in pinLog, then one line saying
                // whether a PIN token was used.
                launch = new GameStart(pinCredential) { PinToken = pinToken };
                launch.EarlyLog.AddRange(pinLog);
                launch.EarlyLog.Add(pinToken == null ? "PIN: none (the server has no PIN check, or it did not answer)" : "PIN: checked");
                launch.Start();
            }
            catch (Exception ex)
            {
                launch = null;
                ResetAfterLaunchProblem(Lang.L("เปิดเกมไม่สำเร็จ: ", "Could not start the game: ") + ex.Message);
                return;
            }
            // Polling starts only after Start returned without throwing.
            launchTimer.Start();
        }

        /// <summary>
        /// The common way back to ready after a refused step or a failed start. It hides the pad if
        /// open, enables the inputs, enables the screen list only in window mode, shows the message
        /// as a red hint, and shows the window again.
        /// </summary>
        private void ResetAfterLaunchProblem(string message)
        {
            phase = "ready";
            if (pinPad.Visible) HidePin();
            foreach (Control c in new Control[] { accountBox, passwordBox, switchAccountLink, windowModeBox, rememberBox })
                c.Enabled = true;
            screenBox.Enabled = windowModeBox.Checked;
            SetBar(fileBar, filePercent, 1);
            SetStatus(Lang.L("พร้อมเข้าเกม", "Ready to play"), ColorOk);
            SetHint(message, ColorError);
            SetStartAvailability(true);
            // The window may have been hidden once the game window appeared, so it is shown and
            // restored for the message, and the next start hides it again.
            gameShown = false;
            form.Show();
            form.WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// This is true once the game window has been seen and the launcher hidden. A retry or a
        /// failed start clears it and shows the launcher again.
        /// </summary>
        private bool gameShown;

        /// <summary>
        /// On each tick, hides the launcher the first time a game window is found. Once the process
        /// has exited, it retries, closes the launcher or reports a failure. Otherwise it shows a
        /// loading hint after 15 seconds without a window.
        /// </summary>
        private void UpdateLaunch()
        {
            if (launch == null)
            {
                launchTimer.Stop();
                return;
            }

            if (!gameShown && launch.GameWindow() != null)
            {
                gameShown = true;
                SetStatus(Lang.L("เปิดเกมแล้ว ขอให้สนุกกับการเล่น", "The game is open. Have fun!"), ColorOk);
                form.Hide();
            }

            if (launch.Python.HasExited)
            {
                int exitCode = launch.Python.ExitCode;
                // No game window yet and an exit worth retrying: launch it again.
                if (launch.GameWindow() == null && launch.ShouldRetry(exitCode))
                {
                    // A retry after the launcher was hidden shows it again, so the retry status
                    // can be seen.
                    if (gameShown)
                    {
                        gameShown = false;
                        form.Show();
                        form.WindowState = FormWindowState.Normal;
                    }
                    SetStatus(Lang.L("กำลังลองเปิดเกมอีกครั้ง...", "Trying to start the game again..."), ColorGold);
                    // The tick waits 1.5 s on the UI thread before starting again, and no timer
                    // ticks are handled during the wait.
                    Thread.Sleep(1500);
                    launch.Start();
                }
                else
                {
                    launchTimer.Stop();
                    // Exit code 0 closes the launcher. Any other code is turned into a reason,
                    // logged with the attempt count, and shown.
                    if (exitCode == 0)
                    {
                        form.Close();
                    }
                    else
                    {
                        string reason = launch.FailureText(exitCode);
                        GameStart.Log("Start failed after " + launch.Attempt + " run(s): " + reason);
                        launch = null;
                        ResetAfterLaunchProblem(Lang.L("เปิดเกมไม่สำเร็จ: ", "Could not start the game: ") + reason);
                    }
                }
                return;
            }

            double elapsed = (DateTime.UtcNow - launch.Started).TotalSeconds;
            // The loading hint appears only while no game window has been seen, counted from
            // launch.Started.
            if (!gameShown && elapsed > 15) SetHint(Lang.L("เกมกำลังโหลด อาจใช้เวลาสักครู่", "The game is loading, this can take a moment"));
        }
    }
}
