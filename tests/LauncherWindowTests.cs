/*
 * Tests the main window as Program builds it, always with SnapshotOnly set so that no check or
 * game start runs. Open replaces the shared window and form fields that the reflection helpers
 * Get, Set and Call act on. Tests put the window in a state by setting its private phase field,
 * then call private handlers and check the hint label, control visibility and the files written
 * under Temp.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LannoVia;
using Xunit;

namespace Tests
{
    // The launcher's window, built as Program builds it (under Xvfb in CI).
    public class LauncherWindowTests : TestBase
    {
        /// <summary>
        /// With show set, the form is shown and DoEvents runs, so that visibility and layout are
        /// real before the assertions.
        /// </summary>
        private void Open(bool show = false)
        {
            window = new MainWindow { SnapshotOnly = true };
            form = window.Build();
            if (show) { form.Show(); Application.DoEvents(); }
        }

        private string Hint() { return ((Label)Get(window, "hintLabel")).Text; }

        [Fact]
        public void WindowOpensWithTitleBarAndCloseButton()
        {
            Open(true);
            // The form has no system border. The title and the close button come from the custom
            // TitleBar, and clicking close must hide the form.
            TitleBar bar = form.Controls.OfType<TitleBar>().Single();
            Assert.Equal("LannoVia", bar.Title);
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            GlyphButton close = bar.Controls.OfType<GlyphButton>().Single(b => b.IsClose);
            Call(close, "OnClick", EventArgs.Empty);
            Assert.False(form.Visible);
        }

        [Fact]
        public void LanguageLinkSavesTheOtherLanguageAndRelaunches()
        {
            bool before = Lang.En;
            try
            {
                Open();
                // The switch only acts in the "ready" phase. The "checking" test below shows that
                // a busy window ignores it.
                Set(window, "phase", "ready");
                Call(window, "SwitchLanguage");
                Assert.True(MainWindow.Relaunch);
                Assert.Equal(!before, Lang.En);
                string file = Path.Combine(Temp, "user", "LannoViaClient", "language.txt");
                // The file holds the new language: "th" after switching from English, "en"
                // otherwise.
                Assert.Equal(before ? "th" : "en", File.ReadAllText(file));
                // The shop reads the same file; the launcher's own start reads it back.
                Assert.Equal(!before, (bool)typeof(Lang).GetMethod("Load", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null));
            }
            finally { Lang.En = before; MainWindow.Relaunch = false; }
        }

        [Fact]
        public void LanguageSwitchWaitsWhileBusy()
        {
            Open();
            Set(window, "phase", "checking");
            bool before = Lang.En;
            Call(window, "SwitchLanguage");
            Assert.Equal(before, Lang.En);
            Assert.False(MainWindow.Relaunch);
        }

        [Fact]
        public void StartGameShowsTheIdAndPasswordRules()
        {
            Open();
            Set(window, "phase", "ready");
            TextBox account = (TextBox)Get(window, "accountBox"), password = (TextBox)Get(window, "passwordBox");
            // "ab" is 2 characters, under the 4-character minimum, so the ID rule is shown. Next,
            // the space in the password brings up the password rule. In both cases the phase stays
            // "ready", so nothing starts.
            account.Text = "ab";
            password.Text = "dragon99";
            Call(window, "StartGame");
            Assert.Equal(Lang.L("ไอดีต้องยาว 4-24 ตัว ใช้ได้เฉพาะ a-z, 0-9 และ _", "The ID must be 4-24 characters: a-z, 0-9 and _ only"), Hint());
            account.Text = "Somchai";
            password.Text = "has space";
            Call(window, "StartGame");
            Assert.Equal(Lang.L("รหัสผ่านต้องยาว 6-32 ตัว (อังกฤษ ตัวเลข สัญลักษณ์) ไม่มีช่องว่าง", "The password must be 6-32 characters (letters, digits, symbols), no spaces"), Hint());
            Assert.Equal("ready", Get(window, "phase"));
        }

        [Fact]
        public void RememberedAccountIsShownReadOnlyAndChangeAccountForgetsIt()
        {
            // Saving before Open makes the new window show the name as a read-only label, hide the
            // account box and fill in the password.
            CredentialStore.Save("somchai", "dragon99");
            Open(true);
            Label saved = (Label)Get(window, "savedAccountLabel");
            Assert.True(saved.Visible);
            Assert.Equal("somchai", saved.Text);
            Assert.False(((TextBox)Get(window, "accountBox")).Visible);
            Assert.Equal("dragon99", ((TextBox)Get(window, "passwordBox")).Text);

            Set(window, "phase", "ready");
            // The link is clicked in the "ready" phase. It must clear the store and bring back the
            // editable account box.
            Call((LinkLabel)Get(window, "switchAccountLink"), "OnLinkClicked", new LinkLabelLinkClickedEventArgs(null));
            Assert.Null(CredentialStore.Load());
            Assert.True(((TextBox)Get(window, "accountBox")).Visible);
        }

        [Fact]
        public void ScreenListFollowsWindowModeAndTheSavedChoiceComesBack()
        {
            Open();
            DarkComboBox screen = (DarkComboBox)Get(window, "screenBox");
            Assert.Equal(Display.WindowSizes(), screen.Items.Cast<string>().ToList());
            ((DarkCheckBox)Get(window, "windowModeBox")).Checked = false;
            Size full = Display.PhysicalScreen();
            Assert.Equal(new[] { Display.Label(full.Width, full.Height) }, screen.Items.Cast<string>());
            Assert.False(screen.Enabled);

            // What LaunchGame saves, the next start shows again.
            Display.SetFullScreen(true);
            // These calls save settings the way LaunchGame does. A freshly built window must read
            // them back: full screen unchecked, and 800 x 600 selected once window mode is turned
            // on again.
            Display.Apply(800, 600);
            form.Dispose();
            Open();
            Assert.False(((DarkCheckBox)Get(window, "windowModeBox")).Checked);
            ((DarkCheckBox)Get(window, "windowModeBox")).Checked = true;
            Assert.Equal("800 x 600", ((DarkComboBox)Get(window, "screenBox")).SelectedItem);
        }

        [Fact]
        public void SignUpOpensTheWebsiteOrShowsItsAddress()
        {
            Open();
            string path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                // No browser to be found: the hint names the address instead.
                Environment.SetEnvironmentVariable("PATH", Temp);
                Call(window, "OpenSignUp");
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Assert.Contains(Paths.SignUpUrl, Hint());
            // The sign-up address is built from the ND_SERVER environment variable.
            Assert.StartsWith("http://" + Environment.GetEnvironmentVariable("ND_SERVER") + "/", Paths.SignUpUrl);
        }

        [Fact]
        public void GameAlreadyRunningIsNotStartedAgain()
        {
            Open();
            Set(window, "phase", "ready");
            ((TextBox)Get(window, "accountBox")).Text = "somchai";
            ((TextBox)Get(window, "passwordBox")).Text = "dragon99";
            // While the process from FakeGame runs, StartGame must refuse and leave the phase at
            // "ready". The finally block ends the process even if StartGame throws.
            using (var game = FakeGame())
            {
                try { Call(window, "StartGame"); }
                finally { game.Kill(); }
            }
            Assert.Equal(Lang.L("เกมเปิดอยู่แล้ว", "The game is already running"), Hint());
            Assert.Equal("ready", Get(window, "phase"));
        }
    }
}
