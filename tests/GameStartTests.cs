/*
 * Tests how GameStart launches the client and decides whether to retry, using a client installed
 * under a temporary root. Run builds a GameStart with a fixed credential and an optional PIN
 * token, queues two early log lines, starts it and waits for the process exposed as Python to
 * exit. The log tests then read the launch log in order: header, early lines, account, PIN,
 * display and packet trace. WithLog skips the start entirely: it writes a launch log by hand, so
 * ShouldRetry and FailureText judge only that text and the Attempt count.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LannoVia;
using Xunit;

namespace Tests
{
    // Starting the game: the stand-in client beside a temporary install root.
    public class GameStartTests : TestBase
    {
        private GameStart Run(string token)
        {
            // A null token stands for "no PIN was checked", and the second early line says so.
            // That lets the test match the third log line against the token it passed.
            GameStart start = new GameStart(new Credential { Account = "somchai", Password = "dragon99" }) { PinToken = token };
            start.EarlyLog.Add("PIN verify: ok");
            start.EarlyLog.Add(token == null ? "PIN: none" : "PIN: checked");
            start.Start();
            // The test fails after 20 seconds instead of hanging. ExitCode and the finished log
            // are only read after the process has exited.
            Assert.True(start.Python.WaitForExit(20000));
            return start;
        }

        [Fact]
        public void ClientGetsItsSwitchesAndTheLogIsBegun()
        {
            InstallClient();
            Directory.CreateDirectory(Paths.Diagnostics);
            // An existing log with known text shows that a new start keeps the previous run as
            // previous_game_launch.log before it writes its own log.
            File.WriteAllText(Paths.LaunchLog, "old run");
            // This empty request file turns on the packet trace for one start. The start deletes
            // it, which the later "Packet trace: 0" run relies on.
            File.WriteAllText(Path.Combine(Paths.Diagnostics, "enable_packet_trace.request"), "");
            Display.Apply(1280, 720);
            GameStart start = Run("token-1");
            Assert.Equal(0, start.Python.ExitCode);
            Assert.Equal("old run", File.ReadAllText(Path.Combine(Paths.Diagnostics, "previous_game_launch.log")));
            string[] log = File.ReadAllLines(Paths.LaunchLog);
            // The header comes first, then the EarlyLog entries in the order they were added.
            Assert.Contains("Starting NineDragons launcher", log[0]);
            Assert.EndsWith("PIN verify: ok", log[1]);
            Assert.EndsWith("PIN: checked", log[2]);
            string text = string.Join("\n", log);
            // The log gives the password's length, 8 for "dragon99".
            Assert.Contains("Account: somchai, password: 8 characters", text);
            Assert.Contains("PIN token: given", text);
            Assert.Contains("Display: window 1280 x 720", text);
            Assert.Contains("Packet trace: 1", text);
            Assert.False(File.Exists(Path.Combine(Paths.Diagnostics, "enable_packet_trace.request")));
            Assert.False(start.ShouldRetry(0));

            // The request was one-shot.
            Run(null);
            Assert.Contains("Packet trace: 0", File.ReadAllText(Paths.LaunchLog));
        }

        [Fact]
        public void FailedStartWithoutAPinServiceShowsTheClientsErrorAndReturnsToReady()
        {
            // No server answers at ND_SERVER, and the client lacks its game program.
            InstallClient();
            // With the game program deleted, the client fails. The window must come back to the
            // "ready" phase within the limit of 30 given to Pump.
            File.Delete(Path.Combine(Paths.Root, "FinalClient", "NineDragons.exe"));
            Play("somchai", "dragon99");
            Pump(() => (string)Get(window, "phase") == "ready", 30);
            // The hint starts with the prefix in the current language, then the client's own error
            // text.
            Assert.StartsWith(Lang.L("เปิดเกมไม่สำเร็จ: ", "Could not start the game: ") + "the game program is missing",
                ((Label)Get(window, "hintLabel")).Text);
            Assert.True(((Control)Get(window, "startButton")).Enabled);
            string log = File.ReadAllText(Paths.LaunchLog);
            Assert.Contains("PIN: none", log);
            Assert.Contains("PIN token: none", log);
        }

        private GameStart WithLog(int attempt, string log)
        {
            // The log is written but nothing is started. Attempt sets which start this is meant to
            // be, so the retry limit can be tested without running the client.
            Directory.CreateDirectory(Paths.Diagnostics);
            File.WriteAllText(Paths.LaunchLog, log);
            return new GameStart(new Credential { Account = "somchai", Password = "dragon99" }) { Attempt = attempt };
        }

        [Fact]
        public void TransientCodesAreRetriedUpToThreeStarts()
        {
            // The last RuntimeError carries the code. Attempts 1 and 2 retry and attempt 3 does
            // not, so there are at most three starts. 3221225785 is the same value as 0xc0000139
            // written in decimal, and it is accepted too.
            string log = "RuntimeError: first\nRuntimeError: the client failed with 0xc0000139\n";
            Assert.True(WithLog(1, log).ShouldRetry(5));
            Assert.True(WithLog(2, log.Replace("0xc0000139", "3221225785")).ShouldRetry(5));
            Assert.False(WithLog(3, log).ShouldRetry(5));
            // Only the last RuntimeError counts.
            Assert.False(WithLog(1, log + "RuntimeError: file missing\n").ShouldRetry(5));
            // FailureText returns the last RuntimeError's message with its trailing spaces
            // trimmed. An empty log falls back to a text that holds the exit code, "(code 5)" in
            // English.
            Assert.Equal("file missing", WithLog(1, log + "RuntimeError: file missing  \n").FailureText(5));
            Assert.Contains(Lang.L("(รหัส 5)", "(code 5)"), WithLog(1, "").FailureText(5));
        }

        [Fact]
        public void EarlyCleanExitWithoutLoginIsRetriedOnce()
        {
            // A clean exit after 12.5 s with no "Login success." is retried. ShouldRetry raises
            // Attempt from 1 to 3, so one more start takes it to 4, which is past the limit.
            GameStart start = WithLog(1, "[INFO] Game exited after 12.5s (code=0 / 0x0)\n");
            Assert.True(start.ShouldRetry(0));
            Assert.Equal(3, start.Attempt);
            start.Attempt++;
            Assert.False(start.ShouldRetry(0));
            // A login line, or a run that lasted 50 s, is not treated as an early exit.
            Assert.False(WithLog(1, "Login success.\n[INFO] Game exited after 12.5s (code=0 / 0x0)\n").ShouldRetry(0));
            Assert.False(WithLog(1, "[INFO] Game exited after 50s (code=0 / 0x0)\n").ShouldRetry(0));
        }
    }
}
