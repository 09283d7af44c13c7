// STAND-IN for the game's web server (website, patch service, PIN service, item shop), which is
// not part of this repository. A small HttpListener program serving the services that the
// launcher and the item shop call, from the files in its data folder; PINs, sessions and orders
// are kept in memory for as long as it runs.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace GameServer
{
    public class Server
    {
        private class Account
        {
            public string Password, Pin = "";
            public int Fails;
            public DateTime LockedUntil;
        }

        private class Session
        {
            public string Box, Csrf;
        }

        private const int PinTries = 5;
        private static readonly TimeSpan PinLock = TimeSpan.FromMinutes(10);
        private readonly string data;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly HttpListener listener = new HttpListener();
        private readonly object gate = new object();
        private readonly bool pinCheck;
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, object> shop;
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        // Orders by item box (user and character), newest first.
        private readonly Dictionary<string, List<Dictionary<string, object>>> orders = new Dictionary<string, List<Dictionary<string, object>>>();
        private int lastOrder = 1000;

        public Server(string dataDir)
        {
            data = dataDir;
            Dictionary<string, object> file = Read("accounts.json");
            pinCheck = (bool)file["pin_check"];
            foreach (Dictionary<string, object> a in (object[])file["accounts"])
                accounts[(string)a["userid"]] = new Account { Password = (string)a["password"], Pin = (string)a["pin"] };
            shop = Read("shop.json");
        }

        public static void Main(string[] args)
        {
            string port = "8080", dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = args[i + 1];
                else if (args[i] == "--data") dir = args[i + 1];
            }
            new Server(dir).Start("http://127.0.0.1:" + port + "/");
            Console.WriteLine("Game server stand-in on http://127.0.0.1:" + port + "/ (ND_SERVER=127.0.0.1:" + port + ")");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(delegate()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(delegate { Handle(ctx); });
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Close(); }

        private Dictionary<string, object> Read(string name)
        {
            return (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(Path.Combine(data, name), Encoding.UTF8));
        }

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            try
            {
                NameValueCollection form = ctx.Request.HttpMethod == "POST"
                    ? HttpUtility.ParseQueryString(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd())
                    : new NameValueCollection();
                if (path == "/") SendFile(ctx, Path.Combine(data, "site", "index.html"), "text/html; charset=utf-8");
                else if (path == "/itemshop/") SendFile(ctx, Path.Combine(data, "site", "itemshop.html"), "text/html; charset=utf-8");
                else if (path == "/patch/manifest.json") Send(ctx, 200, Manifest());
                else if (path == "/patch/patch_notes.json") SendFile(ctx, Path.Combine(data, "patch", "patch_notes.json"), "application/json");
                else if (path.StartsWith("/patch/files/") && !path.Contains(".."))
                    SendFile(ctx, Path.Combine(data, "patch", "files", Uri.UnescapeDataString(path.Substring(13))), "application/octet-stream");
                else if (path == "/api/pin" && ctx.Request.HttpMethod == "POST") lock (gate) Send(ctx, 200, Pin(form));
                else if (path == "/itemshop/api/open") lock (gate) Send(ctx, 200, Open(ctx.Request.QueryString, ctx.Response));
                else if (path == "/itemshop/api/buy" && ctx.Request.HttpMethod == "POST")
                {
                    Cookie cookie = ctx.Request.Cookies["ND_SHOP_SESSION"];
                    lock (gate) Send(ctx, 200, Buy(form, cookie == null ? "" : cookie.Value));
                }
                else if (path.StartsWith("/itemshop/icons/") && path.EndsWith(".png")) Send(ctx, 200, Icon(path.Substring(16, path.Length - 20)), "image/png");
                else Send(ctx, 404, new Dictionary<string, object> { { "ok", false }, { "error", "not_found" } });
            }
            catch (Exception ex)
            {
                try { Send(ctx, 500, new Dictionary<string, object> { { "ok", false }, { "error", "server" }, { "detail", ex.Message } }); } catch {}
            }
        }

        private void Send(HttpListenerContext ctx, int status, object reply)
        {
            Send(ctx, status, Encoding.UTF8.GetBytes(json.Serialize(reply)), "application/json; charset=utf-8");
        }

        private static void Send(HttpListenerContext ctx, int status, byte[] body, string type)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        private void SendFile(HttpListenerContext ctx, string file, string type)
        {
            if (File.Exists(file)) Send(ctx, 200, File.ReadAllBytes(file), type);
            else Send(ctx, 404, new Dictionary<string, object> { { "ok", false }, { "error", "not_found" } });
        }

        private static string Random()
        {
            byte[] b = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        // ---- patches: the manifest is computed from the files served ----
        private Dictionary<string, object> Manifest()
        {
            string root = Path.Combine(data, "patch", "files");
            List<object> files = new List<object>();
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                using (SHA256 sha = SHA256.Create())
                using (FileStream s = File.OpenRead(file))
                    files.Add(new Dictionary<string, object> {
                        { "path", file.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/') },
                        { "size", s.Length },
                        { "sha256", string.Concat(sha.ComputeHash(s).Select(x => x.ToString("x2"))) },
                    });
            return new Dictionary<string, object> { { "version", File.ReadAllText(Path.Combine(data, "patch", "version.txt")).Trim() }, { "files", files } };
        }

        // ---- PIN ----
        private static bool Weak(string pin)
        {
            if (pin.Length != 6 || !pin.All(char.IsDigit)) return true;
            bool same = true, up = true, down = true;
            for (int i = 1; i < 6; i++)
            {
                same &= pin[i] == pin[i - 1];
                up &= pin[i] == pin[i - 1] + 1;
                down &= pin[i] == pin[i - 1] - 1;
            }
            return same || up || down;
        }

        private Dictionary<string, object> Pin(NameValueCollection form)
        {
            if (!pinCheck) return new Dictionary<string, object> { { "code", "off" } };
            Account a;
            if (!accounts.TryGetValue(form["userid"] ?? "", out a) || a.Password != form["password"])
                return new Dictionary<string, object> { { "code", "password" } };
            int wait = Math.Max(0, (int)Math.Ceiling((a.LockedUntil - DateTime.UtcNow).TotalSeconds));
            string action = form["action"], pin = form["pin"] ?? "", newPin = form["new_pin"] ?? "";
            string code;
            if (action == "status") code = "ok";
            else if (action == "set") code = a.Pin.Length > 0 ? "has_pin" : Weak(pin) ? "bad_pin" : "ok";
            else if (action == "verify" || action == "change")
            {
                if (a.Pin.Length == 0) code = "no_pin";
                else if (wait > 0) code = "locked";
                else if (pin != a.Pin)
                {
                    a.Fails++;
                    code = "pin";
                    if (a.Fails >= PinTries) { a.Fails = 0; a.LockedUntil = DateTime.UtcNow + PinLock; wait = (int)PinLock.TotalSeconds; code = "locked"; }
                }
                else if (action == "change" && Weak(newPin)) code = "bad_pin";
                else code = "ok";
            }
            else code = "action";

            Dictionary<string, object> reply = new Dictionary<string, object> { { "code", code }, { "wait", wait }, { "left", PinTries - a.Fails } };
            if (code == "ok" && action != "status")
            {
                // A PIN accepted, set or changed opens the game: a fresh token for the client.
                a.Fails = 0;
                if (action == "set") a.Pin = pin;
                if (action == "change") a.Pin = newPin;
                reply["token"] = Random();
            }
            reply["has_pin"] = a.Pin.Length > 0;
            return reply;
        }

        // ---- item shop ----
        private Dictionary<string, object> State(string box, Dictionary<string, object> reply)
        {
            List<Dictionary<string, object>> list;
            if (!orders.TryGetValue(box, out list)) orders[box] = list = new List<Dictionary<string, object>>();
            // "done": 0 while an order waits in the item box, 1 once the game has handed it out.
            reply["pending"] = list.Count(o => (int)o["done"] == 0);
            reply["limit"] = shop["limit"];
            reply["orders"] = list;
            return reply;
        }

        private Dictionary<string, object> Open(NameValueCollection query, HttpListenerResponse response)
        {
            Dictionary<string, object> who = ((object[])shop["characters"]).Cast<Dictionary<string, object>>().FirstOrDefault(c =>
                (string)c["userid"] == query["userid"] && (string)c["name"] == query["charactername"] &&
                (query["servernum"] == null || Convert.ToString(c["servernum"]) == query["servernum"]));
            if (who == null) return new Dictionary<string, object> { { "ok", false }, { "error", "identity" } };
            if (!(bool)who["online"]) return new Dictionary<string, object> { { "ok", false }, { "error", "offline" } };

            string id = Random();
            Session session = new Session { Box = query["userid"] + "/" + query["charactername"], Csrf = Random() };
            sessions[id] = session;
            response.SetCookie(new Cookie("ND_SHOP_SESSION", id, "/itemshop/"));
            object[] items = (object[])shop["items"];
            List<object> cats = ((object[])shop["cats"]).Cast<Dictionary<string, object>>().Select(c => (object)new Dictionary<string, object> {
                { "key", c["key"] }, { "label", c["label"] },
                { "count", items.Cast<Dictionary<string, object>>().Count(i => (string)i["cat"] == (string)c["key"]) },
            }).ToList();
            return State(session.Box, new Dictionary<string, object> {
                { "ok", true }, { "csrf", session.Csrf }, { "user", query["userid"] }, { "character", query["charactername"] },
                { "cats", cats }, { "items", items },
            });
        }

        private Dictionary<string, object> Buy(NameValueCollection form, string sessionId)
        {
            Session session;
            if (!sessions.TryGetValue(sessionId, out session)) return new Dictionary<string, object> { { "ok", false }, { "error", "session" } };
            if (form["csrf"] != session.Csrf) return new Dictionary<string, object> { { "ok", false }, { "error", "csrf" } };
            Dictionary<string, object> item = ((object[])shop["items"]).Cast<Dictionary<string, object>>()
                .FirstOrDefault(i => Convert.ToString(i["id"]) == form["package_id"]);
            if (item == null) return new Dictionary<string, object> { { "ok", false }, { "error", "package" } };
            Dictionary<string, object> reply = State(session.Box, new Dictionary<string, object> { { "ok", false }, { "error", "full" } });
            if ((int)reply["pending"] >= (int)reply["limit"]) return reply;

            orders[session.Box].Insert(0, new Dictionary<string, object> {
                { "id", ++lastOrder }, { "price", item["price"] }, { "name", item["name"] },
                { "date", DateTime.Now.ToString("yyyy-MM-dd HH:mm") }, { "done", 0 },
            });
            return State(session.Box, new Dictionary<string, object> { { "ok", true }, { "order", lastOrder } });
        }

        // A plain placeholder icon: one colour from the key, with a lighter frame.
        private static byte[] Icon(string key)
        {
            int hash = key.Aggregate(17, (h, c) => h * 31 + c) & 0xFFFFFF;
            Color colour = Color.FromArgb(96 + (hash & 0x7F), 64 + (hash >> 8 & 0x7F), 32 + (hash >> 16 & 0x7F));
            using (Bitmap bmp = new Bitmap(48, 48))
            using (MemoryStream m = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(colour);
                    using (Pen frame = new Pen(Color.FromArgb(232, 186, 92), 3)) g.DrawRectangle(frame, 2, 2, 43, 43);
                }
                bmp.Save(m, ImageFormat.Png);
                return m.ToArray();
            }
        }
    }
}
