using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The programs keep their settings in process-wide places (environment, static paths), so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test gets its own user folder, install root and, where it asks, its own game server
    /// stand-in on 127.0.0.1.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        public static readonly string Repo = FindRepo();
        protected readonly string Temp = Path.Combine(Path.GetTempPath(), "lannovia-tests", Guid.NewGuid().ToString("N"));
        private GameServer.Server server;
        internal LannoVia.MainWindow window;
        internal Form form;

        protected TestBase()
        {
            Directory.CreateDirectory(Temp);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "user"));
            Environment.SetEnvironmentVariable("ND_SERVER", "127.0.0.1:" + FreePort());
            LannoVia.Paths.Root = Path.Combine(Temp, "install");
            Directory.CreateDirectory(LannoVia.Paths.Root);
        }

        public void Dispose()
        {
            if (form != null) form.Dispose();
            if (server != null) server.Stop();
        }

        private static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        protected static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        protected static void CopyDir(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>
        /// A copy of the stand-in's data that the test may change, served at ND_SERVER.
        /// </summary>
        protected string Serve()
        {
            string data = Path.Combine(Temp, "server");
            CopyDir(Path.Combine(Repo, "stubs", "GameServer", "data"), data);
            return data;
        }

        protected void Start(string data)
        {
            server = new GameServer.Server(data);
            server.Start("http://" + Environment.GetEnvironmentVariable("ND_SERVER") + "/");
        }

        /// <summary>
        /// The stand-in game client beside the launcher, as the README puts it there.
        /// </summary>
        protected void InstallClient()
        {
            CopyDir(Path.Combine(Repo, "stubs", "FinalClient"), Path.Combine(LannoVia.Paths.Root, "FinalClient"));
            Process.Start("chmod", "+x \"" + Path.Combine(LannoVia.Paths.Root, "FinalClient", "runtime", "python", "python.exe") + "\"").WaitForExit();
        }

        /// <summary>
        /// A process named like the game client, for as long as the test holds it.
        /// </summary>
        protected Process FakeGame()
        {
            string exe = Path.Combine(Temp, "NineDragons");
            File.Copy("/bin/sleep", exe);
            return Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
        }

        protected static object Get(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        protected static void Set(object o, string name, object value)
        {
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(o, value);
        }

        protected static object Call(object o, string name, params object[] args)
        {
            MethodInfo m = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == name && x.GetParameters().Length == args.Length);
            return m.Invoke(o, args);
        }

        /// <summary>
        /// The launcher's window without its own check, ready, with PLAY pressed for this account.
        /// </summary>
        protected void Play(string account, string password)
        {
            window = new LannoVia.MainWindow { SnapshotOnly = true };
            form = window.Build();
            form.Show();
            Set(window, "phase", "ready");
            ((TextBox)Get(window, "accountBox")).Text = account;
            ((TextBox)Get(window, "passwordBox")).Text = password;
            Call(window, "StartGame");
        }

        /// <summary>
        /// Runs the window's message loop until the condition holds.
        /// </summary>
        protected static void Pump(Func<bool> until, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!until())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
