using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using LannoVia;
using Xunit;

namespace Tests
{
    // The patch check against the stand-in server, into a temporary install root.
    public class PatchTests : TestBase
    {
        private static readonly string ServerIni = Path.Combine("FinalClient", "system", "server.ini");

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
            Assert.Equal(p.TotalBytes, Interlocked.Read(ref p.TotalDone));
            Assert.True(p.VerifyOk);
            Assert.Equal("1.0.1", Paths.LocalVersion());
            Assert.StartsWith("[Server]", File.ReadAllText(Path.Combine(Paths.Root, ServerIni)));
            Assert.True(File.Exists(Paths.PatchNotes));
        }

        [Fact]
        public void SameVersionAgainIsUpToDate()
        {
            Start(Serve());
            Check();
            CheckProgress p = Check();
            Assert.Equal("up-to-date", p.State);
            Assert.Equal(0, p.FileCount);
            Assert.True(p.VerifyOk);
        }

        [Fact]
        public void NoServerUsesTheInstalledFilesAndStillVerifiesThem()
        {
            string data = Serve();
            Start(data);
            Check();
            Dispose();
            CheckProgress p = Check();
            Assert.Equal("offline", p.State);
            Assert.True(p.VerifyOk);
            File.AppendAllText(Path.Combine(Paths.Root, ServerIni), "x");
            Assert.False(Check().VerifyOk);
        }

        [Fact]
        public void RunningGameSkipsTheUpdate()
        {
            Start(Serve());
            using (var game = FakeGame())
            {
                try { Assert.Equal("game-running", Check().State); }
                finally { game.Kill(); }
            }
            Assert.Equal("", Paths.LocalVersion());
        }

        [Fact]
        public void DamagedOrDeletedFileFailsTheCheckAndRepairFetchesIt()
        {
            Start(Serve());
            Check();
            File.WriteAllText(Path.Combine(Paths.Root, ServerIni), "[Server]\nName=changed by hand\n");
            CheckProgress p = Check();
            Assert.Equal("up-to-date", p.State);
            Assert.False(p.VerifyOk);
            Assert.Equal("Damaged file FinalClient/system/server.ini", p.VerifyMessage.Replace("ไฟล์เสียหาย", "Damaged file"));

            p = Check(true);
            Assert.Equal("installed", p.State);
            Assert.Equal(1, p.FileCount);
            Assert.True(p.VerifyOk);

            File.Delete(Path.Combine(Paths.Root, "FinalClient", "Data", "Script", "npc_names.txt"));
            p = Check();
            Assert.Contains("FinalClient/Data/Script/npc_names.txt", p.VerifyMessage);
            Assert.True(Check(true).VerifyOk);
        }

        [Fact]
        public void NewerPatchOnTheServerReplacesTheChangedFiles()
        {
            string data = Serve();
            Start(data);
            Check();
            File.WriteAllText(Path.Combine(data, "patch", "version.txt"), "1.0.2");
            File.WriteAllText(Path.Combine(data, "patch", "files", ServerIni), "[Server]\nPatch=1.0.2\n");
            CheckProgress p = Check();
            Assert.Equal("installed", p.State);
            Assert.Equal(1, p.FileCount);
            Assert.Equal("1.0.2", Paths.LocalVersion());
            Assert.Equal("[Server]\nPatch=1.0.2\n", File.ReadAllText(Path.Combine(Paths.Root, ServerIni)));
        }

        [Fact]
        public void DownloadWithTheWrongHashIsNotInstalled()
        {
            // A server whose manifest does not match the file it sends.
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://" + Environment.GetEnvironmentVariable("ND_SERVER") + "/");
            listener.Start();
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        string path = ctx.Request.Url.AbsolutePath;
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
                Assert.Contains("FinalClient/a.txt", p.Detail);
                Assert.False(File.Exists(Path.Combine(Paths.Root, "FinalClient", "a.txt")));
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
            MainWindow window = new MainWindow { SnapshotOnly = true };
            using (System.Windows.Forms.Form form = window.Build())
            {
                window.UpdatePatchNotes();
                window.UpdateVersionLabels("1.0.1");
                PatchNote[] notes = (PatchNote[])Get(Get(window, "notesView"), "notes");
                Assert.Equal(new[] { Lang.L("แพตช์ ", "Patch ") + "1.0.1", Lang.L("แพตช์ ", "Patch ") + "1.0.0" }, notes.Select(n => n.Version));
                Assert.True(notes[0].Installed);
                Assert.False(notes[1].Installed);
                Assert.Equal(3, notes[0].Items.Length);
                Assert.Contains("2026", notes[0].When.Replace("2569", "2026"));
                Assert.Contains("1.0.1", ((System.Windows.Forms.Label)Get(window, "versionLabel")).Text);
            }
        }
    }
}
