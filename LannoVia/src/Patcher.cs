using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LannoVia
{
    /// <summary>
    /// What the patch thread has done so far. The window polls it, so the counters are fields that
    /// are read with Interlocked.Read.
    /// </summary>
    internal class CheckProgress
    {
        public string Phase = "";
        // checking, downloading, verifying, then up-to-date, installed, game-running, offline or failed
        public string State = "";
        public string RemoteVersion = "";
        public string Detail = "";
        public string FileName = "";
        public int FileIndex, FileCount;
        public bool VerifyOk;
        public string VerifyMessage = "";
        public long CheckTotal, CheckDone, FileTotal, FileDone, TotalBytes, TotalDone;
    }

    /// <summary>
    /// The patch check: the server's manifest lists every file of the latest patch with its size
    /// and SHA-256, and files that are missing or differ are downloaded again.
    /// </summary>
    internal static class Patcher
    {
        private class PatchFile
        {
            public string Path;
            public long Size;
            public string Sha256;
        }

        private static string BaseUrl { get { return "http://" + Paths.Server + "/patch/"; } }
        private static string LocalManifest { get { return Path.Combine(Paths.PatchDir, "manifest.json"); } }

        public static void Run(CheckProgress progress, bool force)
        {
            // While the game runs, nothing is checked or downloaded, and the state says why.
            if (Process.GetProcessesByName("NineDragons").Length > 0) { progress.State = "game-running"; return; }
            List<string> temps = new List<string>();
            try
            {
                string manifest;
                // No answer at all is offline; an error answer is a failure.
                try { manifest = Encoding.UTF8.GetString(Download("manifest.json")); }
                catch (WebException ex) when (ex.Response == null) { progress.State = "offline"; return; }
                // The limit is raised because the serializer's default maximum JSON length would
                // reject a large manifest.
                Dictionary<string, object> root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(manifest);
                progress.RemoteVersion = Convert.ToString(root["version"]);
                List<PatchFile> files = Files(root);
                Directory.CreateDirectory(Paths.PatchDir);
                // Patch notes are optional. A web error here is ignored. They are fetched before
                // the version check, so they refresh even when no patch is needed.
                try { File.WriteAllBytes(Paths.PatchNotes, Download("patch_notes.json")); }
                catch (WebException) {}
                // force skips the version comparison, so every listed file is checked.
                if (!force && progress.RemoteVersion == Paths.LocalVersion()) { progress.State = "up-to-date"; return; }

                // Files present with the listed size are hashed; the others are fetched anyway.
                progress.State = "checking";
                // A file with the wrong size cannot match its hash, so it goes straight to the
                // download list without being read.
                List<PatchFile> present = files.Where(f => File.Exists(Local(f)) && new FileInfo(Local(f)).Length == f.Size).ToList();
                progress.CheckTotal = present.Sum(f => f.Size);
                List<PatchFile> needed = files.Except(present).ToList();
                foreach (PatchFile f in present)
                {
                    progress.FileName = f.Path;
                    // Hash adds each block it reads to CheckDone, so CheckDone against CheckTotal
                    // tracks the check as it runs.
                    if (Hash(Local(f), ref progress.CheckDone) != f.Sha256) needed.Add(f);
                }

                if (needed.Count > 0)
                {
                    progress.FileCount = needed.Count;
                    progress.TotalBytes = needed.Sum(f => f.Size);
                    progress.State = "downloading";
                    for (int i = 0; i < needed.Count; i++)
                    {
                        PatchFile f = needed[i];
                        progress.FileIndex = i + 1;
                        progress.FileName = f.Path;
                        // The per-file counters restart for each file, while TotalDone keeps
                        // growing across all of them.
                        Interlocked.Exchange(ref progress.FileDone, 0);
                        Interlocked.Exchange(ref progress.FileTotal, f.Size);
                        // Each download goes to a side file, and the installed file is left as it
                        // is until the move step.
                        string temp = Local(f) + ".download";
                        temps.Add(temp);
                        Directory.CreateDirectory(Path.GetDirectoryName(temp));
                        // Each path segment is escaped on its own so '/' stays a separator:
                        // "data/a b.pak" is requested as "files/data/a%20b.pak".
                        Fetch("files/" + string.Join("/", f.Path.Split('/').Select(Uri.EscapeDataString)), temp, progress);
                    }
                    // A download replaces the old file only once its hash is right.
                    progress.State = "verifying";
                    // Every download is checked before any is moved, so one bad hash throws and no
                    // installed file has changed.
                    for (int i = 0; i < needed.Count; i++)
                    {
                        PatchFile f = needed[i];
                        progress.FileIndex = i + 1;
                        progress.FileName = f.Path;
                        long ignored = 0;
                        if (Hash(temps[i], ref ignored) != f.Sha256)
                            throw new InvalidDataException(Lang.L("ไฟล์ที่ดาวน์โหลดเสียหาย: ", "A downloaded file is damaged: ") + f.Path);
                    }
                    // temps[i] belongs to needed[i] because both lists were filled in the same
                    // order. The old file is deleted first because File.Move does not overwrite.
                    for (int i = 0; i < needed.Count; i++)
                    {
                        if (File.Exists(Local(needed[i]))) File.Delete(Local(needed[i]));
                        File.Move(temps[i], Local(needed[i]));
                    }
                }
                // The manifest and version are written only after every file is in place. A
                // failure earlier keeps the old version, so the next run checks again.
                File.WriteAllText(LocalManifest, manifest);
                File.WriteAllText(Path.Combine(Paths.PatchDir, "version.txt"), progress.RemoteVersion);
                progress.State = needed.Count > 0 ? "installed" : "up-to-date";
            }
            catch (Exception ex)
            {
                progress.Detail = ex.Message;
                progress.State = "failed";
            }
            finally
            {
                // This runs on every outcome. After a successful move the side files no longer
                // exist, so nothing is deleted.
                foreach (string temp in temps)
                    try { if (File.Exists(temp)) File.Delete(temp); } catch {}
            }
        }

        /// <summary>
        /// Every file of the installed manifest must be present and whole. With no installed
        /// manifest there is nothing to check.
        /// </summary>
        public static void Verify(CheckProgress progress)
        {
            try
            {
                if (File.Exists(LocalManifest))
                {
                    Dictionary<string, object> root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(File.ReadAllText(LocalManifest, Encoding.UTF8));
                    foreach (PatchFile f in Files(root))
                    {
                        progress.FileName = f.Path;
                        long ignored = 0;
                        // The check stops at the first missing or damaged file and reports only
                        // that one.
                        if (!File.Exists(Local(f))) { progress.VerifyMessage = Lang.L("ไม่พบไฟล์ ", "Missing file ") + f.Path; return; }
                        if (Hash(Local(f), ref ignored) != f.Sha256) { progress.VerifyMessage = Lang.L("ไฟล์เสียหาย ", "Damaged file ") + f.Path; return; }
                    }
                }
                // This is also reached when there is no installed manifest.
                progress.VerifyOk = true;
            }
            catch (Exception ex)
            {
                progress.VerifyMessage = ex.Message;
            }
        }

        private static List<PatchFile> Files(Dictionary<string, object> root)
        {
            // Hashes are lowercased to match the lowercase hex that Hash returns.
            return ((ArrayList)root["files"]).Cast<Dictionary<string, object>>().Select(f => new PatchFile
            {
                Path = Convert.ToString(f["path"]),
                Size = Convert.ToInt64(f["size"]),
                Sha256 = Convert.ToString(f["sha256"]).ToLowerInvariant(),
            }).ToList();
        }

        // Manifest paths are relative to the install root, with '/' between folders.
        private static string Local(PatchFile f)
        {
            return Path.Combine(Paths.Root, f.Path.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// done is a live counter that the window may read mid-file, so it grows block by block
        /// with Interlocked.Add.
        /// </summary>
        private static string Hash(string file, ref long done)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = File.OpenRead(file))
            {
                byte[] buffer = new byte[65536];
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.TransformBlock(buffer, 0, n, null, 0);
                    Interlocked.Add(ref done, n);
                }
                // The empty final block closes the hash after all blocks have gone through
                // TransformBlock.
                sha.TransformFinalBlock(buffer, 0, 0);
                return string.Concat(sha.Hash.Select(b => b.ToString("x2")));
            }
        }

        private static HttpWebResponse Get(string path)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            // With a null proxy, no proxy is looked up or used. Timeout covers getting the
            // response, and ReadWriteTimeout covers each read of its stream.
            req.Proxy = null;
            req.Timeout = 15000;
            req.ReadWriteTimeout = 30000;
            return (HttpWebResponse)req.GetResponse();
        }

        private static byte[] Download(string path)
        {
            using (HttpWebResponse resp = Get(path))
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        private static void Fetch(string path, string target, CheckProgress progress)
        {
            using (HttpWebResponse resp = Get(path))
            using (Stream s = resp.GetResponseStream())
            using (FileStream output = File.Create(target))
            {
                byte[] buffer = new byte[65536];
                int n;
                while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, n);
                    // Both counters grow by each block written, so the per-file bar and the total
                    // bar move together.
                    Interlocked.Add(ref progress.FileDone, n);
                    Interlocked.Add(ref progress.TotalDone, n);
                }
            }
        }
    }
}
