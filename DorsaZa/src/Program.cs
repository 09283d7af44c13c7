/*
 * Reads the process's raw ANSI command line, finds a shop URL after one of two prefixes, and keeps
 * only its userid, servernum and charactername parameters, re-escaping their values. If userid or
 * charactername is missing, it logs a refusal and returns 2. A named mutex allows one shop window
 * per session. A later instance brings the existing window forward and returns 0. The owning
 * instance sizes itself against a game window and runs ShopForm with a ShopClient built from the
 * same query. Exceptions escaping Run are logged, the shop URL is opened through the shell if it
 * was already built, and 3 is returned.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DorsaZa
{
    static class Program
    {
        /// <summary>
        /// Each output character is the byte of m XOR-ed with a cycling byte of k and with
        /// (j*7+13)&amp;0xFF, so the host is as long as m.
        /// </summary>
        static string Addr()
        {
            byte[] m = new byte[] { 5, 102, 127, 100, 122, 108, 62, 84, 35, 20, 1, 29, 106, 30, 8 };
            byte[] k = new byte[] { 57, 68, 84, 104, 97, 105 };
            char[] c = new char[m.Length];
            for (int j = 0; j < m.Length; j++)
                c[j] = (char)(m[j] ^ k[j % k.Length] ^ ((j * 7 + 13) & 0xFF));
            return new string(c);
        }
        /// <summary>
        /// A set ND_SERVER environment variable replaces the computed host.
        /// </summary>
        static readonly string HOST = Environment.GetEnvironmentVariable("ND_SERVER") ?? Addr();
        static readonly string BASE = "http://" + HOST + "/itemshop/";
        const string MARK = "http://nd-item-shop/itemshop/?";
        static readonly string PREFIX = BASE + "?";
        /// <summary>
        /// Assigned only after the query passes validation, so Main opens no fallback for earlier
        /// failures.
        /// </summary>
        static string fallbackUrl;

        /// <summary>
        /// Copies up to the terminating zero, capped at 4096 bytes, so a longer command line is cut
        /// short.
        /// </summary>
        static byte[] RawCommandLine()
        {
            IntPtr p = Native.GetCommandLineA();
            int n = 0;
            while (n < 4096 && Marshal.ReadByte(p, n) != 0) n++;
            byte[] b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return b;
        }

        /// <summary>
        /// Naive scan returning the first index at or after from where all of needle matches, or
        /// -1.
        /// </summary>
        static int Find(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i + needle.Length <= hay.Length; i++)
            {
                int k = 0;
                while (k < needle.Length && hay[i + k] == needle[k]) k++;
                if (k == needle.Length) return i;
            }
            return -1;
        }

        static bool Hex(byte c) { return (c >= 48 && c <= 57) || (c >= 65 && c <= 70) || (c >= 97 && c <= 102); }

        // Everything but unreserved characters and '@' is percent-escaped, so a '+' is never read as a space.
        static string Encode(byte[] b, int start, int end)
        {
            StringBuilder o = new StringBuilder();
            for (int i = start; i < end; i++)
            {
                byte c = b[i];
                bool plain = (c >= 65 && c <= 90) || (c >= 97 && c <= 122) || (c >= 48 && c <= 57)
                    || c == 45 || c == 95 || c == 46 || c == 126 || c == 64;
                if (plain) o.Append((char)c);
                else if (c == 37 && i + 2 < end && Hex(b[i + 1]) && Hex(b[i + 2]))
                {
                    // An existing escape such as %2B is copied unchanged rather than escaping its
                    // '%' again, and i += 2 skips its two hex digits.
                    o.Append('%').Append((char)b[i + 1]).Append((char)b[i + 2]);
                    i += 2;
                }
                else o.Append('%').Append(c.ToString("X2"));
            }
            return o.ToString();
        }

        /// <summary>
        /// Failures are swallowed so that logging can never stop the launcher. The host is masked
        /// as &lt;server&gt; in every line.
        /// </summary>
        public static void Log(string line)
        {
            try
            {
                string d = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "diagnostics");
                Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "itemshop_launcher_result.log"),
                    DateTime.Now.ToString("s") + " " + (line ?? "").Replace(HOST, "<server>") + "\r\n", Encoding.ASCII);
            }
            catch { }
        }

        [STAThread]
        static int Main()
        {
            try { return Run(); }
            catch (Exception ex) { Log("FAILED " + ex.GetType().Name + ": " + ex.Message);
                try { if (fallbackUrl != null) Process.Start(new ProcessStartInfo(fallbackUrl) { UseShellExecute = true }); }
                catch { } return 3; }
        }

        static int Run()
        {
            byte[] raw = RawCommandLine();
            int plen = MARK.Length;
            // MARK is tried first, then the prefix built from the real host. plen records which
            // one matched so that parsing starts just past its '?'.
            int i = Find(raw, Encoding.ASCII.GetBytes(MARK), 0);
            if (i < 0) { plen = PREFIX.Length; i = Find(raw, Encoding.ASCII.GetBytes(PREFIX), 0); }
            if (i < 0)
            {
                Log("REFUSED pid=" + Process.GetCurrentProcess().Id + " no shop url on the command line");
                return 2;
            }

            // Trailing spaces, quotes and line breaks are trimmed so the closing quote of a quoted
            // argument doesn't end up in the last value.
            int end = raw.Length;
            while (end > i && (raw[end - 1] == ' ' || raw[end - 1] == '"' || raw[end - 1] == '\r' || raw[end - 1] == '\n')) end--;
            StringBuilder sb = new StringBuilder();
            int pos = i + plen;
            // Splits on '&'. Pairs without '=' or with an empty key are skipped, and a repeated
            // allowed key is appended again. Example: "userid=a b&x=1&charactername=Li" becomes
            // "userid=a%20b&charactername=Li".
            while (pos < end)
            {
                int amp = Array.IndexOf(raw, (byte)'&', pos, end - pos); if (amp < 0) amp = end;
                int eq = Array.IndexOf(raw, (byte)'=', pos, amp - pos);
                if (eq > pos)
                {
                    string key = Encoding.ASCII.GetString(raw, pos, eq - pos);
                    if (key == "userid" || key == "servernum" || key == "charactername")
                    {
                        if (sb.Length > 0) sb.Append('&');
                        sb.Append(key).Append('=').Append(Encode(raw, eq + 1, amp));
                    }
                }
                pos = amp + 1;
            }
            string query = sb.ToString();
            // Well-formed or nothing is left to do with it.
            if (query.IndexOf("userid=", StringComparison.Ordinal) < 0 ||
                query.IndexOf("charactername=", StringComparison.Ordinal) < 0)
            {
                Log("REFUSED pid=" + Process.GetCurrentProcess().Id + " the url has no user or character");
                return 2;
            }
            fallbackUrl = PREFIX + query;

            bool owns;
            using (new Mutex(true, "Local\\ND_RedLanternShopWindow", out owns))
            {
                // Returns 0 even when no window with that title is found.
                if (!owns) { IntPtr existing = Native.FindWindowW(null, "ND Red Lantern Shop"); if (existing != IntPtr.Zero) Native.SetForegroundWindow(existing); return 0; }

                try { Native.SetProcessDPIAware(); } catch { }
                // UI-thread exceptions are logged by the handler below instead of ending the
                // process.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => Log("ERROR " + e.Exception.GetType().Name + ": " + e.Exception.Message);
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                ServicePointManager.Expect100Continue = false;

                // Our parent first, then any running game client.
                IntPtr gameWindow = IntPtr.Zero;
                // A window owned by the parent process wins; otherwise the first NineDragons
                // process that has a main window is used.
                int parent = Native.ParentProcessId();
                if (parent != 0) gameWindow = Native.MainWindowOf(parent);
                if (gameWindow == IntPtr.Zero)
                    foreach (Process p in Process.GetProcessesByName("NineDragons"))
                    {
                        gameWindow = Native.MainWindowOf(p.Id);
                        if (gameWindow != IntPtr.Zero) break;
                    }
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                Native.RECT r;
                Native.POINT o = new Native.POINT();
                // The game's client area in screen coordinates is used only if the window isn't
                // minimized and is larger than 300x200. Otherwise the primary screen's working
                // area is used.
                if (gameWindow != IntPtr.Zero && !Native.IsIconic(gameWindow) &&
                    Native.GetClientRect(gameWindow, out r) && Native.ClientToScreen(gameWindow, ref o) &&
                    (r.R - r.L) > 300 && (r.B - r.T) > 200)
                    area = new Rectangle(o.X, o.Y, r.R - r.L, r.B - r.T);

                // Example: a height of 1200 gives 1.1, 1400 or more gives 1.25, and anything under
                // 1150 gives 1.
                float scale = area.Height >= 1400 ? 1.25f : area.Height >= 1150 ? 1.1f : 1f;

                Log("WINDOW pid=" + Process.GetCurrentProcess().Id + " game=" + (gameWindow != IntPtr.Zero) + " area=" +
                    area.Width + "x" + area.Height + " query=" + query);
                ShopClient client = new ShopClient(BASE, query);
                // The form receives the same full URL that Main would open as the fallback.
                ShopForm shop = new ShopForm(client, gameWindow, PREFIX + query, area, scale);
                Application.Run(shop);
            }
            return 0;
        }
    }
}
