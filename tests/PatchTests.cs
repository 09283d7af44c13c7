/*
 * Runs the launcher's patch check and file verification against a local test server, with a
 * temporary install root for each test. Check calls Patcher.Run and then Patcher.Verify on one
 * shared CheckProgress, which carries the state, counts and verify result that the tests assert
 * on. Some tests drive the check this way with no window. Others open MainWindow and read its
 * private fields and labels by reflection, pumping its message loop until the check settles. One
 * test replaces the server with its own HttpListener on the same address.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LannoVia;
using Xunit;

namespace Tests
{
    // The patch check against the stand-in server, into a temporary install root.
    public class PatchTests : TestBase
    {
        /// <summary>
        /// Relative to Paths.Root; the install, damage and repair tests all use this file.
        /// </summary>
        private static readonly string ServerIni = Path.Combine("FinalClient", "system", "server.ini");

        /// <summary>
        /// Verify runs after Run even when Run did not install anything, so the offline and
        /// game-running paths still set VerifyOk. With force true, Run is asked to fetch files
        /// again; the missing-file test uses this as its repair.
        /// </summary>
        private static CheckProgress Check(bool force = false)
        {
            CheckProgress p = new CheckProgress();
            Patcher.Run(p, force);
            Patcher.Verify(p);
            return p;
        }

        [Fact]
        public void NewerPatchIsDownloadedAndInstalled()
        {
            Start(Serve());
            CheckProgress p = Check();
            Assert.Equal("installed", p.State);
            Assert.Equal("1.0.1", p.RemoteVersion);
            Assert.Equal(2, p.FileCount);
            // TotalDone is read through Interlocked.Read, which gives one atomic read of a 64-bit
            // field. Equality with TotalBytes shows that every byte was counted.
            Assert.Equal(p.TotalBytes, Interlocked.Read(ref p.TotalDone));
            Assert.True(p.VerifyOk);
            Assert.Equal("1.0.1", Paths.LocalVersion());
            Assert.StartsWith("[Server]", File.ReadAllText(Path.Combine(Paths.Root, ServerIni)));
            Assert.True(File.Exists(Paths.PatchNotes));
        }

        [Fact]
        public void NoServerUsesTheInstalledFilesAndStillVerifiesThem()
        {
            // The server is stopped below, but the copied data stays on disk.
            string data = Serve();
            Start(data);
            Check();
            // TestBase.Dispose stops the server, so the second check finds no answer and falls
            // back to the files the first check installed.
            Dispose();
            CheckProgress p = Check();
            Assert.Equal("offline", p.State);
            Assert.True(p.VerifyOk);
            // One extra byte is enough to fail verification, which shows the offline path still
            // compares file contents.
            File.AppendAllText(Path.Combine(Paths.Root, ServerIni), "x");
            Assert.False(Check().VerifyOk);
        }

        [Fact]
        public void RunningGameSkipsTheUpdate()
        {
            Start(Serve());
            // FakeGame runs a copy of /bin/sleep named NineDragons for 60 seconds, so the check
            // sees a game process.
            using (var game = FakeGame())
            {
                // The finally kills the process even when the assert fails, so it cannot outlive
                // the test.
                try { Assert.Equal("game-running", Check().State); }
                finally { game.Kill(); }
            }
            // An empty local version means the update was skipped and nothing was installed.
            Assert.Equal("", Paths.LocalVersion());
        }

        private string LabelText(string label) { return ((Label)Get(window, label)).Text; }

        private void WaitForCheck()
        {
            // Blocked counts as done too, so this returns both after a clean check and after a
            // failed verify. The limit is 60 seconds.
            Pump(() => (string)Get(window, "phase") == "ready" || (string)Get(window, "phase") == "blocked", 60);
        }

        // A new launcher window, as Program opens it: its check starts once it is shown.
        private void OpenLauncher()
        {
            // TestBase.Dispose disposes only the current form, so any earlier one is disposed here
            // before it is replaced.
            if (form != null) form.Dispose();
            window = new MainWindow();
            form = window.Build();
            form.Show();
            WaitForCheck();
        }

        [Fact]
        public void LauncherInstallsThePatchThenBlocksADamagedFileUntilRepaired()
        {
            Start(Serve());
            OpenLauncher();
            Assert.Equal("ready", Get(window, "phase"));
            Assert.Equal(Lang.L("ติดตั้งแพตช์ ", "Patch ") + "1.0.1" + Lang.L(" เรียบร้อยแล้ว", " installed"), LabelText("fileLabel"));

            string ini = Path.Combine(Paths.Root, ServerIni);
            string whole = File.ReadAllText(ini);
            // This keeps the section header but changes the content, so only the hash check can
            // catch it.
            File.WriteAllText(ini, "[Server]\nName=changed by hand\n");
            OpenLauncher();
            Assert.Equal("blocked", Get(window, "phase"));
            Assert.False(((Control)Get(window, "startButton")).Enabled);
            // The damaged file is named by its path relative to the root, with forward slashes.
            Assert.Equal(Lang.L("ไฟล์เสียหาย ", "Damaged file ") + "FinalClient/system/server.ini", LabelText("totalLabel"));

            // Calling the protected OnLinkClicked with a null link raises the same event a user's
            // click on the repair link would.
            Call(Get(window, "repairLink"), "OnLinkClicked", new LinkLabelLinkClickedEventArgs(null));
            WaitForCheck();
            Assert.Equal("ready", Get(window, "phase"));
            Assert.True(((Control)Get(window, "startButton")).Enabled);
            // Repair must restore the exact bytes that were installed, not just any file that
            // passes.
            Assert.Equal(whole, File.ReadAllText(ini));
        }

        [Fact]
        public void DeletedFileIsNamedAsMissingAndRepairFetchesIt()
        {
            Start(Serve());
            Check();
            File.Delete(Path.Combine(Paths.Root, "FinalClient", "Data", "Script", "npc_names.txt"));
            Assert.Equal(Lang.L("ไม่พบไฟล์ ", "Missing file ") + "FinalClient/Data/Script/npc_names.txt", Check().VerifyMessage);
            // The forced run fetches the deleted file again, and its Verify then passes.
            Assert.True(Check(true).VerifyOk);
        }

        [Fact]
        public void DownloadWithTheWrongHashIsNotInstalled()
        {
            // A server whose manifest does not match the file it sends.
            HttpListener listener = new HttpListener();
            // Start is never called, so this listener takes the ND_SERVER address that Patcher
            // reads.
            listener.Prefixes.Add("http://" + Environment.GetEnvironmentVariable("ND_SERVER") + "/");
            listener.Start();
            // GetContext blocks until listener.Close in the finally makes it throw, and the empty
            // catch then ends this background thread.
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        string path = ctx.Request.Url.AbsolutePath;
                        // Three answers chosen by path: the manifest lists one 5-byte file with a
                        // fixed hash, a.txt sends the 5 bytes "hello", and any other path gets an
                        // empty patch list.
                        byte[] body = Encoding.UTF8.GetBytes(path.EndsWith("manifest.json")
                            ? "{\"version\":\"2.0\",\"files\":[{\"path\":\"FinalClient/a.txt\",\"size\":5,\"sha256\":\"" + new string('0', 64) + "\"}]}"
                            : path.EndsWith("a.txt") ? "hello" : "{\"patches\":[]}");
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                }
                catch {}
            }) { IsBackground = true }.Start();
            try
            {
                CheckProgress p = new CheckProgress();
                Patcher.Run(p, false);
                Assert.Equal("failed", p.State);
                // The failure detail names the file whose download was rejected.
                Assert.Contains("FinalClient/a.txt", p.Detail);
                Assert.False(File.Exists(Path.Combine(Paths.Root, "FinalClient", "a.txt")));
                // No .download file is left behind, and no version is written.
                Assert.Empty(Directory.GetFiles(Path.Combine(Paths.Root, "FinalClient"), "*.download"));
                Assert.Equal("", Paths.LocalVersion());
            }
            finally { listener.Close(); }
        }

        [Fact]
        public void NotesPanelListsTheServersNotesWithTheInstalledBadge()
        {
            Start(Serve());
            Check();
            // Like Play in TestBase, this is a window without its own check. Only the notes and
            // version labels are driven by hand.
            MainWindow window = new MainWindow { SnapshotOnly = true };
            using (Form form = window.Build())
            {
                window.UpdatePatchNotes();
                window.UpdateVersionLabels("1.0.1");
                PatchNote[] notes = (PatchNote[])Get(Get(window, "notesView"), "notes");
                // The notes are listed newest first, so notes[0] is the installed 1.0.1.
                Assert.Equal(new[] { Lang.L("แพตช์ ", "Patch ") + "1.0.1", Lang.L("แพตช์ ", "Patch ") + "1.0.0" }, notes.Select(n => n.Version));
                Assert.True(notes[0].Installed);
                Assert.False(notes[1].Installed);
                Assert.Equal(3, notes[0].Items.Length);
                // Replace lets the date pass whichever of the two year numbers it is written with.
                Assert.Contains("2026", notes[0].When.Replace("2569", "2026"));
                Assert.Contains("1.0.1", ((Label)Get(window, "versionLabel")).Text);
            }
        }
    }
}
