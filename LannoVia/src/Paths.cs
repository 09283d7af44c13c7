using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace LannoVia
{
    /// <summary>
    /// Where the launcher finds the game: FinalClient lies beside the launcher, so the install
    /// root is the launcher's own folder.
    /// </summary>
    internal static class Paths
    {
        public static readonly string LauncherDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        public static string Root = LauncherDir;

        /// <summary>
        /// The game's server, host or host:port, from ND_SERVER. The game client inherits the
        /// variable with the rest of the launcher's environment.
        /// </summary>
        public static string Server
        {
            get
            {
                string server = Environment.GetEnvironmentVariable("ND_SERVER");
                return string.IsNullOrEmpty(server) ? "localhost" : server;
            }
        }

        public static string Diagnostics { get { return Path.Combine(Root, "FinalClient", "diagnostics"); } }
        public static string LaunchLog { get { return Path.Combine(Diagnostics, "last_game_launch.log"); } }
        // Present means full screen.
        public static string FullScreenFlag { get { return Path.Combine(Root, "FinalClient", "fullscreen.flag"); } }
        // The patcher's own files: the installed version, its manifest and the server's notes.
        public static string PatchDir { get { return Path.Combine(Root, "FinalClient", "patch"); } }
        public static string PatchNotes { get { return Path.Combine(PatchDir, "patch_notes.json"); } }
        public static string SignUpUrl { get { return "http://" + Server + "/"; } }

        /// <summary>
        /// The installed patch version, or "" when none is installed or it cannot be read.
        /// </summary>
        public static string LocalVersion()
        {
            try
            {
                string file = Path.Combine(PatchDir, "version.txt");
                return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Keeps the server's address out of log files, as the item shop's log does.
        /// </summary>
        public static string Hide(string text)
        {
            return (text ?? "").Replace(Server, "<server>");
        }
    }

    /// <summary>
    /// The 2012 client cannot open paths with characters outside ASCII.
    /// </summary>
    internal static class ShortPath
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetShortPathNameW(string longPath, StringBuilder shortPath, uint size);

        public static bool Needed(string path)
        {
            return path.Any(c => c > 127);
        }

        /// <summary>
        /// The same folder under its 8.3 short name. Throws when the volume keeps no short names,
        /// since the client cannot start from the long one.
        /// </summary>
        public static string Ensure(string path)
        {
            StringBuilder buffer = new StringBuilder(1024);
            uint length = GetShortPathNameW(path, buffer, (uint)buffer.Capacity);
            string shortPath = length > 0 && length < buffer.Capacity ? buffer.ToString() : "";
            if (shortPath.Length == 0 || Needed(shortPath))
                throw new IOException(Lang.L("โฟลเดอร์เกมมีอักษรที่ไม่ใช่ภาษาอังกฤษและไม่มีชื่อสั้น ย้ายเกมไปไว้ในโฟลเดอร์ชื่อภาษาอังกฤษ: ", "The game folder has non-English characters and no short name; move the game to a folder with an English name: ") + path);
            return shortPath;
        }
    }
}
