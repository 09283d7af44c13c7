/*
 * Tests the account and PIN flow: PinApi directly, and the launcher's PIN pad as a user would
 * drive it. Play opens a window that is already ready and presses PLAY, WaitFor pumps messages
 * until the pad is idle at a given stage, and Type clicks the pad's keys where the current layout
 * draws them. The tests follow the stages set1, set2, verify and the change_ steps through right,
 * wrong, weak and mismatched entries, and check the messages, the lock and the launch log.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LannoVia;
using Xunit;

namespace Tests
{
    // The account check and PIN, through PinApi and the launcher's PIN pad, against the stand-in.
    public class PinTests : TestBase
    {
        [Fact]
        public void NoAnswerIsNotReached()
        {
            // No server is started in this test, so the call cannot connect and must report an
            // error instead of throwing.
            PinResult r = PinApi.Call("status", "somchai", "dragon99", null, null);
            Assert.False(r.Reached);
            Assert.NotEqual("", r.Error);
        }

        [Fact]
        public void WeakPinsAreRunsAndRepeats()
        {
            // Weak means six equal digits or six consecutive digits going up or down. 890123 wraps
            // past 9, and 013579 steps by two, so neither is a run.
            foreach (string pin in new[] { "000000", "999999", "123456", "456789", "987654", "543210" }) Assert.True(PinApi.Weak(pin), pin);
            foreach (string pin in new[] { "582914", "123457", "112233", "890123", "013579" }) Assert.False(PinApi.Weak(pin), pin);
        }

        // ---- the pad in the launcher's window ----

        private PinPad Pad { get { return (PinPad)Get(window, "pinPad"); } }

        private void WaitFor(string stage)
        {
            // Busy is checked too, so a key typed while the server is still answering is never
            // lost.
            Pump(() => Pad.Visible && !Pad.Busy && (string)Get(window, "pinStage") == stage);
        }

        // Clicks the pad's keys where they are drawn now.
        private void Type(string digits)
        {
            MethodInfo keyRect = typeof(PinPad).GetMethod("KeyRect", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (char d in digits)
            {
                // The order field gives the digit at each key position. The digit's index is its
                // position, so clicks follow the layout as it is now.
                int index = Array.IndexOf((int[])Get(Pad, "order"), d - '0');
                // Position 9 in order is drawn at key slot 10, so slot 9 is never used for a
                // digit.
                Rectangle key = (Rectangle)keyRect.Invoke(Pad, new object[] { index == 9 ? 10 : index });
                // The click lands 5 pixels inside the key's top-left corner, within its rectangle.
                Call(Pad, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, key.X + 5, key.Y + 5, 0));
            }
        }

        [Fact]
        public void PadSetsAPinAndTheGameStartsWithTheToken()
        {
            Start(Serve());
            // The client is copied in and its python.exe made executable, because a correct PIN
            // ends in starting the game.
            InstallClient();
            Play("somchai", "dragon99");
            WaitFor("set1");
            // 123456 is a run, so the pad stays on set1 with the weak-PIN message.
            Type("123456");
            Assert.Equal(Lang.L("PIN ง่ายเกินไป ห้ามเลขเรียงหรือเลขซ้ำ", "PIN too easy: no runs or repeats"), Pad.Message);
            Type("582913");
            WaitFor("set2");
            // The repeat differs from 582913, so the pad goes back to set1 to start again.
            Type("582914");
            WaitFor("set1");
            Type("582913");
            Type("582913");
            // Waits up to 30 seconds for the game to start, which hides the form, or for a return
            // to ready.
            Pump(() => !form.Visible || (string)Get(window, "phase") == "ready", 30);
            string log = File.ReadAllText(Paths.LaunchLog);
            Assert.Contains("PIN set: ok", log);
            Assert.Contains("PIN token: given", log);
            Assert.False(form.Visible);
        }

        [Fact]
        public void PadShowsTriesLeftAndTheLock()
        {
            Start(Serve());
            // This account already has a PIN, so PLAY leads to verify, which also offers the
            // change link.
            Play("malee_01", "lantern#7");
            WaitFor("verify");
            Assert.True(Pad.ShowChangeLink);
            Type("000001");
            WaitFor("verify");
            // One wrong entry leaves 4 tries, so the account allows 5 in all.
            Assert.Equal(Lang.L("PIN ไม่ถูกต้อง เหลืออีก 4 ครั้ง", "Wrong PIN, tries left: 4"), Pad.Message);
            // Four more wrong entries use up the tries, and the pad locks with a 10-minute
            // message.
            for (int i = 0; i < 4; i++) { Type("000001"); WaitFor("verify"); }
            Assert.True(Pad.Locked);
            Assert.Contains(Lang.L("10 นาที", "10 min"), Pad.Message);
        }

        [Fact]
        public void PadChangesThePinThroughItsThreeSteps()
        {
            Start(Serve());
            Play("malee_01", "lantern#7");
            WaitFor("verify");
            ((Action)Pad.GetType().GetField("ChangeClicked", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Pad))();
            WaitFor("change_old");
            // 000001 is not this account's PIN, but the pad moves on. The wrong old PIN is only
            // reported after the confirm step.
            Type("000001");
            WaitFor("change_new");
            // The weak 111111 keeps the pad on change_new.
            Type("111111");
            WaitFor("change_new");
            Type("740215");
            WaitFor("change_confirm");
            // A confirm that differs goes back to change_new, not to the start.
            Type("740216");
            WaitFor("change_new");
            Type("740215");
            WaitFor("change_confirm");
            Type("740215");
            // The current PIN was wrong: back to the first step with the tries left.
            WaitFor("change_old");
            Assert.Contains("4", Pad.Message);
        }

        [Fact]
        public void WrongPasswordLeavesThePadAndForgetsTheRememberedOne()
        {
            Start(Serve());
            // The remembered password is one the server rejects for this account.
            CredentialStore.Save("somchai", "old-pass1");
            window = new MainWindow { SnapshotOnly = true };
            form = window.Build();
            form.Show();
            Set(window, "phase", "ready");
            Call(window, "StartGame");
            // The rejected login ends back at ready without showing the pad.
            Pump(() => (string)Get(window, "phase") == "ready");
            Assert.Equal(Lang.L("ไอดีหรือรหัสผ่านไม่ถูกต้อง", "Wrong ID or password"), ((Label)Get(window, "hintLabel")).Text);
            // A rejected password also clears the remembered credentials.
            Assert.Null(CredentialStore.Load());
        }

        [Fact]
        public void EscapeLeavesThePadAndReturnsToReady()
        {
            Start(Serve());
            Play("malee_01", "lantern#7");
            WaitFor("verify");
            // Escape goes to the form, not to the pad, and leaves the flow at once without waiting
            // for messages.
            Call(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Assert.False(Pad.Visible);
            Assert.Equal("ready", Get(window, "phase"));
            Assert.True(((Control)Get(window, "startButton")).Enabled);
        }
    }
}
