/*
 * Reads the interface language and English shop text, wraps a few Win32 calls for finding the
 * parent process's largest visible window and setting window ownership, defines the catalogue
 * model, and talks to the item-shop HTTP API. A ShopClient keeps one cookie container across
 * calls, so Open must run before Buy: Open returns a ShopData whose Csrf value is then passed to
 * Buy. Replies go through Call, then Parse, then ReadState or Open's own loops. In English mode
 * those loops pass names, descriptions and category labels through Lang on the way in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace DorsaZa
{
    /// <summary>
    /// The language is decided once per process: En is computed when the type initializes, so later
    /// changes to the variable or file have no effect.
    /// </summary>
    static class Lang
    {
        public static readonly bool En = Load();

        /// <summary>
        /// A non-blank environment variable wins; otherwise a language file under local application
        /// data is read, and any read error is swallowed. Example: " English\n" trims and
        /// lowercases to "english", giving true; "en-US" gives false.
        /// </summary>
        static bool Load()
        {
            string raw = Environment.GetEnvironmentVariable("ND_LANGUAGE") ?? "";
            if (raw.Trim().Length == 0)
            {
                try
                {
                    string file = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "LannoViaClient",
                        "language.txt");
                    if (File.Exists(file)) raw = File.ReadAllText(file);
                }
                catch {}
            }
            raw = raw.Trim().ToLowerInvariant();
            return raw == "en" || raw == "eng" || raw == "english";
        }

        /// <summary>
        /// Returns the second argument in English mode and the first otherwise.
        /// </summary>
        public static string L(string th, string en) { return En ? en : th; }

        /// <summary>
        /// Lazily loaded map from source text to English text. A missing file becomes an empty map,
        /// so it is not looked for again. If parsing or the cast fails, the field stays null and
        /// the load is retried on the next call.
        /// </summary>
        static Dictionary<string, object> shopText;

        /// <summary>
        /// Returns s unchanged when not in English mode, when s is empty, when there is no
        /// non-empty string translation, or on any error.
        /// </summary>
        public static string Text(string s)
        {
            if (!En || string.IsNullOrEmpty(s)) return s;
            try
            {
                if (shopText == null)
                {
                    string p = Path.Combine(
                        Path.GetDirectoryName(Application.ExecutablePath),
                        "Data",
                        "Script",
                        "ShopText.en.json");
                    shopText = File.Exists(p)
                        ? (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                            .DeserializeObject(File.ReadAllText(p, Encoding.UTF8))
                        : new Dictionary<string, object>();
                }
                object v;
                if (shopText.TryGetValue(s, out v) && v is string && ((string)v).Length > 0)
                    return (string)v;
            }
            catch {}
            return s;
        }

        /// <summary>
        /// Mutates the item in place; Open builds Search after this, so searching follows the
        /// translated name.
        /// </summary>
        public static void Apply(Item it)
        {
            it.Name = Text(it.Name);
            it.Desc = Text(it.Desc);
        }

        /// <summary>
        /// In English mode, known keys map to fixed labels and the server label is ignored; a null
        /// or unknown key gives "Other". Otherwise the server label is used as is.
        /// </summary>
        public static string Cat(string key, string label)
        {
            if (!En) return label;
            switch (key ?? "")
            {
                case "fashion": return "Special Fashion";
                case "premium": return "Premium Packages";
                case "costume": return "Fashion";
                case "weapon": return "Weapons";
                case "potion": return "Potions & Buffs";
                case "elixir": return "Stat Elixirs";
                case "upgrade": return "Refine & Sockets";
                case "badge": return "Badges & Materials";
                case "accessory": return "Accessories & Charms";
                case "book": return "Martial Manuals";
                case "key": return "Vault Keys";
                default: return "Other";
            }
        }
    }

    // ---- native windows ----------------------------------------------
    static class Native
    {
        /// <summary>
        /// Layout of the basic-information block filled by NtQueryInformationProcess with class 0.
        /// Pointer-sized fields keep it correct in both 32- and 64-bit processes, and the last
        /// field holds the parent process id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PBI
        {
            public IntPtr ExitStatus, PebBaseAddress, AffinityMask, BasePriority, UniqueProcessId;
            public IntPtr parent;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int L, T, R, B; }
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }
        public delegate bool EnumProc(IntPtr h, IntPtr l);

        [DllImport("kernel32.dll")] public static extern IntPtr GetCommandLineA();
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc cb, IntPtr l);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] public static extern bool ClientToScreen(IntPtr h, ref POINT p);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowW(string cls, string title);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessageW(IntPtr h, int msg, IntPtr w, string l);
        [DllImport("user32.dll")] public static extern int GetWindowLongW(IntPtr h, int i);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        public static extern int SetWindowLong32(IntPtr h, int i, int v);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        public static extern IntPtr SetWindowLong64(IntPtr h, int i, IntPtr v);

        /// <summary>
        /// Index -8 is GWL_HWNDPARENT, which sets the owner of a top-level window.
        /// SetWindowLongPtrW is only exported on 64-bit, so IntPtr.Size picks the entry point.
        /// </summary>
        public static void SetOwner(IntPtr h, IntPtr owner)
        {
            if (IntPtr.Size == 8) SetWindowLong64(h, -8, owner);
            else SetWindowLong32(h, -8, owner.ToInt32());
        }

        [DllImport("ntdll.dll")]
        public static extern int NtQueryInformationProcess(IntPtr p, int cls, ref PBI info, int len, out int ret);

        /// <summary>
        /// Returns 0 when the call reports a non-zero status or throws, so callers must treat 0 as
        /// unknown.
        /// </summary>
        public static int ParentProcessId()
        {
            try
            {
                PBI info = new PBI();
                int ret;
                if (NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref info,
                    Marshal.SizeOf(typeof(PBI)), out ret) == 0)
                    return info.parent.ToInt32();
            }
            catch {}
            return 0;
        }

        /// <summary>
        /// Walks every top-level window and keeps the visible one owned by pid with the largest
        /// client area; returns IntPtr.Zero if none match. An 800x600 window (480000) beats a
        /// smaller one, and ties keep the first found because the comparison is strict.
        /// </summary>
        public static IntPtr MainWindowOf(int pid)
        {
            IntPtr best = IntPtr.Zero;
            long bestArea = 0;
            EnumWindows(delegate (IntPtr h, IntPtr l)
            {
                uint p;
                GetWindowThreadProcessId(h, out p);
                RECT r;
                if ((int)p == pid && IsWindowVisible(h) && GetClientRect(h, out r))
                {
                    // The long cast keeps large width times height products from overflowing int.
                    long area = (long)(r.R - r.L) * (r.B - r.T);
                    if (area > bestArea) { bestArea = area; best = h; }
                }
                return true;
            }, IntPtr.Zero);
            return best;
        }
    }

    // ---- catalogue model ----------------------------------------------
    class Item
    {
        /// <summary>
        /// After Open, Qty is at least 1 and Search holds the lowercased name used for matching.
        /// </summary>
        public int Id, Price, Qty, Days;
        public string Name, Desc, Icon, Cat, Search;
    }

    class Cat
    {
        public string Key, Label;
        public int Count;
    }

    class Order
    {
        public int Id, Price;
        public string Name, Date;
        public bool Waiting;
    }

    class ShopData
    {
        public string Csrf, User, Character;
        public int Pending;
        /// <summary>
        /// Default used until a reply carries a positive limit.
        /// </summary>
        public int Limit = 40;
        public List<Cat> Cats = new List<Cat>();
        public List<Item> Items = new List<Item>();
        public List<Order> Orders = new List<Order>();
    }

    /// <summary>
    /// Code is "network", "noapi", "answer", "full" or the server's own error string. Status is 404
    /// for noapi, 200 for full, and 0 otherwise.
    /// </summary>
    class ApiException : Exception
    {
        public string Code;
        public int Status;
        public ApiException(string code, int status) : base(code) { Code = code; Status = status; }
    }

    // ---- HTTP ----------------------------------------------------------
    class ShopClient
    {
        public readonly string BaseUrl;
        public readonly string OpenQuery;
        /// <summary>
        /// Shared by every Call, so the session cookies set by Open are sent with Buy; Icon does
        /// not use them.
        /// </summary>
        readonly CookieContainer cookies = new CookieContainer();

        public ShopClient(string baseUrl, string openQuery)
        {
            BaseUrl = baseUrl;
            OpenQuery = openQuery;
        }

        /// <summary>
        /// Sends a POST when postBody is non-null and a GET otherwise. Error statuses other than
        /// 404 still return their body, because the response inside the WebException is read, so
        /// server error JSON reaches Parse.
        /// </summary>
        string Call(string path, string postBody)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            req.CookieContainer = cookies;
            // A null proxy skips the system proxy lookup.
            req.Proxy = null;
            req.Timeout = 15000;
            req.ReadWriteTimeout = 20000;
            req.UserAgent = "ND-ItemShopWindow/1";
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            if (postBody != null)
            {
                // ASCII is enough because callers escape every value in the form body.
                byte[] body = Encoding.ASCII.GetBytes(postBody);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = body.Length;
                // A connection that fails while the body is sent is a network failure too.
                try { using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length); }
                catch (WebException) { throw new ApiException("network", 0); }
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex)
            {
                resp = ex.Response as HttpWebResponse;
                if (resp == null) throw new ApiException("network", 0);
            }
            int status;
            string text;
            using (resp)
            {
                status = (int)resp.StatusCode;
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    text = r.ReadToEnd();
            }
            // A 404 means this server has no item-shop API.
            if (status == 404) throw new ApiException("noapi", 404);
            return text;
        }

        /// <summary>
        /// Succeeds only when "ok" is the boolean true. Example: {"ok":false,"error":"funds"}
        /// throws Code "funds"; {"ok":"true"} is a string, not a bool, and throws "answer"; a JSON
        /// array root also gives "answer".
        /// </summary>
        static Dictionary<string, object> Parse(string json)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            Dictionary<string, object> d;
            try { d = ser.DeserializeObject(json) as Dictionary<string, object>; }
            catch { throw new ApiException("answer", 0); }
            if (d == null) throw new ApiException("answer", 0);
            object ok;
            if (!d.TryGetValue("ok", out ok) || !(ok is bool) || !(bool)ok)
            {
                object code;
                string c = d.TryGetValue("error", out code) && code != null ? code.ToString() : "answer";
                if (c == "full")
                {
                    // The reply carries the fresh state for the caller.
                    ApiException apiFull = new ApiException("full", 200);
                    apiFull.Data["state"] = d;
                    throw apiFull;
                }
                throw new ApiException(c, 0);
            }
            return d;
        }

        /// <summary>
        /// A missing or null key gives an empty string.
        /// </summary>
        static string S(Dictionary<string, object> d, string k)
        {
            object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }
        /// <summary>
        /// Parses the text form, so 12 and "12" both give 12, while 12.5, text or a missing key
        /// give 0.
        /// </summary>
        static int I(Dictionary<string, object> d, string k)
        {
            object v; int r;
            return d.TryGetValue(k, out v) && v != null && int.TryParse(v.ToString(), out r) ? r : 0;
        }

        /// <summary>
        /// Pending is overwritten (0 if absent) and Orders is replaced wholesale. Being public and
        /// static, it can refresh an existing ShopData from any reply with these keys, such as the
        /// state attached to a "full" exception.
        /// </summary>
        public static void ReadState(Dictionary<string, object> d, ShopData data)
        {
            data.Pending = I(d, "pending");
            int lm = I(d, "limit"); if (lm > 0) data.Limit = lm;
            List<Order> orders = new List<Order>();
            object o;
            if (d.TryGetValue("orders", out o) && o is object[])
                foreach (object v in (object[])o)
                {
                    Dictionary<string, object> od = v as Dictionary<string, object>;
                    if (od == null) continue;
                    Order or = new Order();
                    or.Id = I(od, "id");
                    or.Price = I(od, "price");
                    or.Name = Lang.Text(S(od, "name"));
                    or.Date = S(od, "date");
                    // "done" is 1 once the order has been collected, and 0 while it waits in the box.
                    or.Waiting = I(od, "done") == 0;
                    orders.Add(or);
                }
            data.Orders = orders;
        }

        /// <summary>
        /// One GET request; OpenQuery is appended as given, so it must already be URL-encoded.
        /// Categories and items keep server order, and entries that are not JSON objects are
        /// skipped.
        /// </summary>
        public ShopData Open()
        {
            Dictionary<string, object> d = Parse(Call("api/open?" + OpenQuery, null));
            ShopData data = new ShopData();
            data.Csrf = S(d, "csrf");
            data.User = S(d, "user");
            data.Character = S(d, "character");
            ReadState(d, data);

            object o;
            if (d.TryGetValue("cats", out o) && o is object[])
                foreach (object v in (object[])o)
                {
                    Dictionary<string, object> cd = v as Dictionary<string, object>;
                    if (cd == null) continue;
                    Cat c = new Cat();
                    c.Key = S(cd, "key");
                    c.Label = Lang.Cat(c.Key, S(cd, "label"));
                    c.Count = I(cd, "count");
                    data.Cats.Add(c);
                }
            if (d.TryGetValue("items", out o) && o is object[])
                foreach (object v in (object[])o)
                {
                    Dictionary<string, object> id = v as Dictionary<string, object>;
                    if (id == null) continue;
                    Item it = new Item();
                    it.Id = I(id, "id");
                    it.Price = I(id, "price");
                    // A missing or zero quantity becomes 1.
                    it.Qty = Math.Max(1, I(id, "qty"));
                    it.Days = I(id, "days");
                    it.Name = S(id, "name");
                    it.Desc = S(id, "desc");
                    it.Icon = S(id, "icon");
                    it.Cat = S(id, "cat");
                    Lang.Apply(it);
                    it.Search = it.Name.ToLowerInvariant();
                    data.Items.Add(it);
                }
            return data;
        }

        /// <summary>
        /// Needs the csrf from Open and the cookies that Open left in the container. Returns the
        /// whole parsed reply on success; a "full" error carries the fresh state in the exception's
        /// Data.
        /// </summary>
        public Dictionary<string, object> Buy(string csrf, int packageId)
        {
            return Parse(Call("api/buy", "csrf=" + Uri.EscapeDataString(csrf) + "&package_id=" + packageId));
        }

        /// <summary>
        /// The key is placed into the path as given. Any WebException, including a 404, reaches the
        /// caller unchanged rather than as an ApiException.
        /// </summary>
        public byte[] Icon(string key)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + "icons/" + key + ".png");
            req.Proxy = null;
            req.Timeout = 15000;
            // The default cache level lets repeated icon requests be served from the system HTTP
            // cache.
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Default);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }
    }
}
