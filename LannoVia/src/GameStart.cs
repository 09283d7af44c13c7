/*
 * Launches the game client by running a bundled Python script with a fixed set of environment
 * switches, then watches for the game's window and reads the shared launch log to judge how a
 * start ended. Start must run first on each try: it raises Attempt, writes or appends the launch
 * log, and fills in Python and Started. GameWindow picks out a client process that was not running
 * when this object was built. ShouldRetry and FailureText read the same log, which both this class
 * and the Python side write to, so retry decisions depend on lines the script prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace LannoVia {
    // Launching the game: spawn the Python client with its environment switches,
    // find its window, and decide whether a failing start is worth one more try.
    internal class GameStart {
        
        /// <summary>
        /// The Python process from the latest Start call; it stays null until Start has run.
        /// </summary>
        public Process Python;
        /// <summary>
        /// Counts Start calls, and ShouldRetry also reads and resets it, so it serves both as an
        /// attempt number and as the retry budget.
        /// </summary>
        public int Attempt;
        public DateTime Started;
        /// <summary>
        /// Ids of client processes already running before any launch, so GameWindow never returns a
        /// game this object did not start.
        /// </summary>
        public HashSet<int> KnownGames;
        public string PinToken;
        private Credential credential;
        public List<string> EarlyLog = new List<string>();
        /// <summary>
        /// Name and value pairs copied into the child's environment on every Start; they replace
        /// any value the launcher process inherited.
        /// </summary>
        private static readonly string[,] Switches = new string[,]{
            {"ND_USERMODE_NET","1"},{"ND_PROXY_FORCE_PASSPORT","1"},{"ND_PROXY_INJECT_ZONE_CHAR_INFO","0"},
            {"ND_PROXY_LOCAL_ZONE_RELAY","1"},{"ND_PROXY_LOGOUT_DRAIN_SECONDS","3"},
            {"ND_PROXY_TRANSLATE_ZONE_CHAR_INFO_SCHEMA","1"},{"ND_PROXY_TRANSLATE_ZONE_SET_POWER_SCHEMA","1"},
            {"ND_PROXY_AUTO_ZONE_CHAR_SELECT","0"},{"ND_PROXY_DROP_ZONE_FIN_AFTER_CHAR_LIST","0"},
            {"ND_PROXY_TRANSLATE_ZONE_CRYPTO_FLAG","1"},{"ND_PROXY_ZONE_FORCE_CRYPTO_ALL","1"},
            {"ND_PROXY_ZONE_FORCE_CRYPTO_FLAG","0"},{"ND_PROXY_ZONE_TIMECHECK_COMPAT","1"},
            {"ND_PROXY_ZONE_TIMECHECK_INTERVAL","45"},{"ND_PROXY_ZONE_POSITION_KEEPALIVE","1"},
            {"ND_PROXY_ZONE_POSITION_INTERVAL","300"},{"ND_PROXY_AUTO_NEARBY_PICKUP","0"},
            {"ND_PROXY_DEAD_MONSTER_CLEANUP","1"},{"ND_PROXY_DEAD_MONSTER_CLEANUP_SECONDS","3.5"},
            {"ND_PROXY_AUTO_LEVEL_UP","1"},{"ND_RUNTIME_LEVEL_TABLE_SYNC","1"},
            {"ND_AUTO_LOGIN_CLICK","1"}
        };
        public GameStart(Credential credential) {
            this.credential = credential;
            this.KnownGames = new HashSet<int>(Process.GetProcessesByName("NineDragons").Select(p => p.Id));
        }
        /// <summary>
        /// Errors are swallowed so logging can never stop a launch, and every line passes through
        /// Paths.Hide before it is written.
        /// </summary>
        internal static void Log(string text) { try { Directory.CreateDirectory(Paths.Diagnostics); File.AppendAllText(Paths.LaunchLog, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + Paths.Hide(text) + Environment.NewLine, new UTF8Encoding(false)); } catch {} }
        public void Start() {
            this.Attempt++;
            Directory.CreateDirectory(Paths.Diagnostics);
            // Only the first attempt saves the previous log, starts a fresh one and writes out
            // EarlyLog; retries append to the same log, so one file covers the whole launch.
            if (this.Attempt == 1) {
                try { if (File.Exists(Paths.LaunchLog)) File.Copy(Paths.LaunchLog, Path.Combine(Paths.Diagnostics, "previous_game_launch.log"), true); } catch {}
                File.WriteAllText(Paths.LaunchLog, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] Starting NineDragons launcher (normal user, " + Path.GetFileName(Application.ExecutablePath) + ")" + Environment.NewLine, new UTF8Encoding(false));
                foreach (string line in this.EarlyLog) Log(line);
            }
            string install = Paths.Root;
            if (ShortPath.Needed(install)) { install = ShortPath.Ensure(install); Log("The install path cannot be used by the 2012 client as it is: running through " + install); }
            string dir = Path.Combine(install, "FinalClient");
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(dir, "runtime", "python", "python.exe"), "-u \"" + Path.Combine(dir, "Play_Game_FinalClient.py") + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = dir };
            for (int i = 0; i < Switches.GetLength(0); i++) info.EnvironmentVariables[Switches[i, 0]] = Switches[i, 1];
            // The environment starts as a copy of the launcher's own, so an inherited value is
            // kept and "0" is used only when the variable is missing or empty.
            if (string.IsNullOrEmpty(info.EnvironmentVariables["ND_FORCE_DESKTOP_WINDOW_SIZE"])) info.EnvironmentVariables["ND_FORCE_DESKTOP_WINDOW_SIZE"] = "0";
            info.EnvironmentVariables["ND_LAUNCH_LOG"] = Paths.LaunchLog;
            info.EnvironmentVariables["ND_LANGUAGE"] = Lang.En ? "en" : "th";
            info.EnvironmentVariables["ND_PROXY_LOGIN_USER"] = this.credential.Account;
            info.EnvironmentVariables["ND_PROXY_LOGIN_PASS_B64"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(this.credential.Password));
            info.EnvironmentVariables["ND_PIN_URL"] = PinApi.Url;
            if (!string.IsNullOrEmpty(this.PinToken)) info.EnvironmentVariables["ND_PIN_TOKEN"] = this.PinToken;
            string packetMarker = Path.Combine(Paths.Diagnostics, "enable_packet_trace.request");
            bool packetTrace = File.Exists(packetMarker);
            // The marker file works once: deleting it means only this launch gets the trace. If
            // the delete fails, tracing stays on for later launches too.
            if (packetTrace) { try { File.Delete(packetMarker); } catch {} }
            info.EnvironmentVariables["ND_PROXY_PACKET_LOG"] = packetTrace ? "1" : "0";
            info.EnvironmentVariables["ND_PROXY_ZONE_LOG"] = packetTrace ? "1" : "0";
            string startupMarker = Path.Combine(Paths.Diagnostics, "enable_startup_trace.request");
            if (File.Exists(startupMarker)) {
                try { File.Delete(startupMarker); } catch {}
                foreach (string name in new string[]{"ND_RUNTIME_DIAGNOSTIC_HOOKS","ND_XKERNEL_FATAL_LOGGER","ND_PACKAGE_OPEN_FAIL_LOGGER","ND_REOPEN_PACKAGE_LOGGER","ND_INITGAME_PROGRESS_LOGGER","ND_MAINLOOP_EXIT_LOGGER"}) info.EnvironmentVariables[name] = "1";
            }
            this.Python = Process.Start(info);
            this.Started = DateTime.UtcNow;
        }
        public Process GameWindow() {
            foreach (Process p in Process.GetProcessesByName("NineDragons")) {
                // A process may exit between the listing and these reads, and the exception is
                // skipped; the first new process that already has a main window is returned.
                try { if (!this.KnownGames.Contains(p.Id) && p.MainWindowHandle != IntPtr.Zero) return p; } catch {}
            }
            return null;
        }
        /// <summary>
        /// Sharing read, write and delete lets this read the log while the Python side still holds
        /// it open. Any failure returns "", and no retry pattern matches that.
        /// </summary>
        private string LogText() { try { using (FileStream f = new FileStream(Paths.LaunchLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (StreamReader r = new StreamReader(f, Encoding.UTF8)) return r.ReadToEnd(); } catch { return ""; } }

        /// <summary>
        /// With Attempt raised by Start, a non-zero exit retries only on attempts 1 and 2, so there
        /// are at most three starts. A clean exit retries only once: for example, on attempt 1 a
        /// log line "Game exited after 12.5s" with no "Login success." sets Attempt to 3, and the
        /// next Start raises it to 4, which blocks both retry paths.
        /// </summary>
        public bool ShouldRetry(int exitCode) {
            string log = this.LogText();
            if (exitCode != 0) {
                // Only the last RuntimeError line counts, because earlier attempts' lines stay in
                // the same log.
                Match error = Regex.Matches(log, @"RuntimeError:\s*(.+)").Cast<Match>().LastOrDefault();
                string detail = error == null ? "" : error.Groups[1].Value;
                if (Regex.IsMatch(detail, @"(?:0xc0000139|3221225785)|exited before its window appeared.*\(PID=[0-9]+, code=0 / 0x0\)|crashed during startup after [0-9.]+s \(code=0 / 0x0\)") && this.Attempt < 3) {
                    Log("Retrying transient legacy startup failure (attempt " + (this.Attempt + 1) + " of 3)");
                    return true;
                }
                return false;
            }
            Match m = Regex.Matches(log, @"\[INFO\] Game exited after ([0-9.]+)s \(code=0 / 0x0\)").Cast<Match>().LastOrDefault();
            if (m != null && !log.Contains("Login success.") && double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) <= 45 && this.Attempt < 4) { Log("Retrying once after first-run XKernel early exit"); this.Attempt = 3; return true; }
            return false;
        }
        /// <summary>
        /// The last RuntimeError text is shown as it stands. Only when the log has none does the
        /// user get a localized message with the exit code.
        /// </summary>
        public string FailureText(int exitCode) { Match m = Regex.Matches(this.LogText(), @"RuntimeError:\s*(.+)").Cast<Match>().LastOrDefault(); return m != null ? m.Groups[1].Value.Trim() : Lang.L("เกมหยุดระหว่างเปิด (รหัส ", "The game stopped while starting (code ") + exitCode + Lang.L(") ดู FinalClient\\diagnostics\\last_game_launch.log", "), see FinalClient\\diagnostics\\last_game_launch.log"); }
        
    }
}
