/*
 * Tests the item shop program against the local test server, in English. Some tests start
 * DorsaZa.exe as its own process and read the result log it writes next to its assembly. Others
 * call ShopClient directly for open, buy, icon and reply parsing. The rest build a ShopForm
 * in-process, fill its data and state by reflection, and drive its tabs, search, scrolling and
 * buying through private members. Failures come back as ApiException, whose Code, Status and Data
 * the tests check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using DorsaZa;
using Xunit;

namespace Tests
{
    // The item shop's client and window against the stand-in server, in English (ND_LANGUAGE).
    public class ShopTests : TestBase
    {
        /// <summary>
        /// Holds the three parameters the shop requires: user, server number and character.
        /// </summary>
        private const string Query = "userid=somchai&servernum=1&charactername=Somchai";

        public ShopTests()
        {
            // Set in the constructor so it applies to every test before any shop code runs. It is
            // process-wide, which is why the tests do not run in parallel.
            Environment.SetEnvironmentVariable("ND_LANGUAGE", "en");
        }

        private ShopClient Client(string query = Query)
        {
            // The client is given the /itemshop/ base, while ServerDownOrWithoutTheShopApi points
            // one at the server root instead.
            return new ShopClient("http://" + Environment.GetEnvironmentVariable("ND_SERVER") + "/itemshop/", query);
        }

        /// <summary>
        /// The shop writes this log in a diagnostics folder beside its own assembly, not in the
        /// test's temporary folders.
        /// </summary>
        private static readonly string ShopLog = Path.Combine(Path.GetDirectoryName(typeof(ShopClient).Assembly.Location), "diagnostics", "itemshop_launcher_result.log");

        // Starts DorsaZa.exe as the game client starts it, with a fresh log.
        private static Process StartShop(string args)
        {
            // The old log is deleted so that every line read afterwards comes from this run.
            if (File.Exists(ShopLog)) File.Delete(ShopLog);
            // The assembly is started through the repo's stubs/win32/run helper. Its path is
            // quoted, and args are passed through unchanged.
            return Process.Start(new ProcessStartInfo(Path.Combine(Repo, "stubs", "win32", "run"), "\"" + typeof(ShopClient).Assembly.Location + "\" " + args) { UseShellExecute = false });
        }

        /// <summary>
        /// A refused start must exit within 60 seconds with code 2. The log it left is returned for
        /// the message checks.
        /// </summary>
        private static string Refused(string args)
        {
            using (Process p = StartShop(args))
            {
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(2, p.ExitCode);
            }
            return File.ReadAllText(ShopLog);
        }

        [Fact]
        public void StartWithoutAGoodLinkIsRefused()
        {
            string log = Refused("");
            Assert.Contains("REFUSED pid=", log);
            Assert.Contains("no shop url on the command line", log);
            // A link with user and server but no character name is also refused.
            Assert.Contains("the url has no user or character", Refused("http://nd-item-shop/itemshop/?userid=somchai&servernum=1"));
        }

        [Fact]
        public void GoodLinkFromTheGameOpensTheShopWindow()
        {
            Start(Serve());
            // The link carries an extra parameter, an encoded server number and a Thai character
            // name, which together test how the query is cleaned up.
            using (Process p = StartShop("\"http://nd-item-shop/itemshop/?userid=somchai&extra=1&servernum=%31&charactername=มังกรแดง\""))
            {
                // The window logs OPEN, or OPEN-FAILED, once the server has answered.
                try { Pump(() => File.Exists(ShopLog) && File.ReadAllText(ShopLog).Contains(" OPEN"), 60); }
                finally { if (!p.HasExited) p.Kill(); }
            }
            string[] log = File.ReadAllLines(ShopLog);
            // Builds the expected form of the name: each UTF-8 byte as % and two uppercase hex
            // digits.
            string thai = string.Concat(Encoding.UTF8.GetBytes("มังกรแดง").Select(b => "%" + b.ToString("X2")));
            // The logged query drops the extra parameter, keeps %31 as it came, and
            // percent-encodes the name.
            Assert.EndsWith(" query=userid=somchai&servernum=%31&charactername=" + thai, log.Single(l => l.Contains(" WINDOW ")));
            // The counts match what GoodLinkOpensTheShop reads: 8 packages in 4 categories and no
            // pending orders.
            Assert.Contains(" OPEN packages=8 categories=4 pending=0", log.Last());
        }

        [Fact]
        public void GoodLinkOpensTheShop()
        {
            Start(Serve());
            ShopData d = Client().Open();
            Assert.Equal("Somchai", d.Character);
            Assert.Equal(new[] { "Premium Packages", "Potions & Buffs", "Fashion", "Vault Keys" }, d.Cats.Select(c => c.Label));
            // The category counts add up to the 8 items.
            Assert.Equal(new[] { 2, 3, 2, 1 }, d.Cats.Select(c => c.Count));
            Assert.Equal(8, d.Items.Count);
            Item potion = d.Items.Single(i => i.Id == 201);
            Assert.Equal(20, potion.Price);
            Assert.Equal(50, potion.Qty);
            Assert.Equal(30, d.Items.Single(i => i.Id == 101).Days);
            Assert.Equal(0, d.Pending);
            Assert.Equal(5, d.Limit);
            Assert.NotEqual("", d.Csrf);
            byte[] icon = Client().Icon(potion.Icon);
            // The icon's first bytes are the PNG signature, so image bytes came back rather than
            // an error page.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, icon.Take(4));
        }

        [Fact]
        public void BuyingFillsTheItemBoxUpToItsLimit()
        {
            Start(Serve());
            ShopClient client = Client();
            ShopData d = client.Open();
            Dictionary<string, object> r = client.Buy(d.Csrf, 301);
            // ReadState copies the buy reply's state into d, so Pending and Orders reflect the new
            // order.
            ShopClient.ReadState(r, d);
            Assert.Equal(1, d.Pending);
            Assert.Equal(Convert.ToInt32(r["order"]), d.Orders[0].Id);
            Assert.Equal(900, d.Orders[0].Price);
            Assert.True(d.Orders[0].Waiting);
            // Four more buys bring the item box to its limit of 5.
            for (int i = 0; i < 4; i++) client.Buy(d.Csrf, 201);
            // The sixth buy fails with code full, and the exception's Data carries the server's
            // state, which still updates d.
            ApiException full = Assert.Throws<ApiException>(() => client.Buy(d.Csrf, 201));
            Assert.Equal("full", full.Code);
            ShopClient.ReadState((Dictionary<string, object>)full.Data["state"], d);
            Assert.Equal(5, d.Pending);
            Assert.Equal(5, d.Orders.Count);
            // An unknown package id gives its own error code.
            Assert.Equal("package", Assert.Throws<ApiException>(() => client.Buy(d.Csrf, 999)).Code);
        }

        [Fact]
        public void ServerDownOrWithoutTheShopApi()
        {
            // No server is running yet, so both calls fail with the network code instead of an
            // unhandled exception.
            Assert.Equal("network", Assert.Throws<ApiException>(() => Client().Open()).Code);
            Assert.Equal("network", Assert.Throws<ApiException>(() => Client().Buy("csrf", 201)).Code);
            Start(Serve());
            // A server without the shop under its root answers 404, which maps to noapi.
            ApiException none = Assert.Throws<ApiException>(() => new ShopClient("http://" + Environment.GetEnvironmentVariable("ND_SERVER") + "/", Query).Open());
            Assert.Equal("noapi", none.Code);
            Assert.Equal(404, none.Status);
        }

        [Fact]
        public void RepliesThatAreNotOkBecomeErrorCodes()
        {
            // Parse is private and static. Reflection wraps what it throws in
            // TargetInvocationException, which code unwraps to read the ApiException's Code.
            MethodInfo parse = typeof(ShopClient).GetMethod("Parse", BindingFlags.Static | BindingFlags.NonPublic);
            Func<string, string> code = json =>
            {
                try { parse.Invoke(null, new object[] { json }); return "ok"; }
                catch (TargetInvocationException ex) { return ((ApiException)ex.InnerException).Code; }
            };
            Assert.Equal("ok", code("{\"ok\": true}"));
            Assert.Equal("answer", code("<html>"));
            Assert.Equal("answer", code("[1]"));
            // ok must be the JSON true, not the string "true". A false reply with no error string
            // is also treated as a bad answer.
            Assert.Equal("answer", code("{\"ok\": \"true\"}"));
            Assert.Equal("answer", code("{\"ok\": false, \"error\": null}"));
            Assert.Equal("csrf", code("{\"ok\": false, \"error\": \"csrf\"}"));
        }

        private ShopForm Window(ShopClient client)
        {
            // The form gets a zero window handle, a 1280x720 area and a scale of 1. Data and state
            // are then set directly and Rebuild is called, so it starts as a loaded shop.
            ShopForm shop = new ShopForm(client, IntPtr.Zero, "http://nd-item-shop/itemshop/?" + Query, new Rectangle(0, 0, 1280, 720), 1f);
            Set(shop, "data", client.Open());
            Set(shop, "state", "ready");
            Call(shop, "Rebuild");
            return shop;
        }

        /// <summary>
        /// The view list holds the items the current tab and search let through.
        /// </summary>
        private static int Shown(ShopForm shop) { return ((List<Item>)Get(shop, "view")).Count; }

        [Fact]
        public void TabsSearchAndScrollingFilterAndMoveTheList()
        {
            Start(Serve());
            using (ShopForm shop = Window(Client()))
            {
                Assert.Equal(8, Shown(shop));
                Set(shop, "tab", "potion");
                Call(shop, "Rebuild");
                Assert.Equal(3, Shown(shop));
                ((TextBox)Get(shop, "search")).Text = "  ยาฟื้น";
                Assert.Equal(2, Shown(shop));
                ((TextBox)Get(shop, "search")).Text = "";
                Set(shop, "tab", "");
                Call(shop, "Rebuild");

                // A 400-pixel height makes the 8 items taller than the window, so there is room to
                // scroll.
                shop.Height = 400;
                // Keys.Next is Page Down and Keys.Prior is Page Up.
                Call(shop, "OnKeyDown", new KeyEventArgs(Keys.Next));
                int paged = (int)Get(shop, "scroll");
                Assert.True(paged > 0);
                // A far larger step is clamped to MaxScroll.
                Call(shop, "ScrollBy", 100000);
                Assert.Equal((int)Call(shop, "MaxScroll"), (int)Get(shop, "scroll"));
                Call(shop, "OnKeyDown", new KeyEventArgs(Keys.Prior));
                Assert.True((int)Get(shop, "scroll") < (int)Call(shop, "MaxScroll"));
            }
        }

        [Fact]
        public void StaleCsrfIsRenewedOnceAndThePurchaseGoesThrough()
        {
            Start(Serve());
            using (ShopForm shop = Window(Client()))
            {
                // Reading Handle creates the form's window handle before the purchase starts.
                IntPtr handle = shop.Handle;
                ShopData data = (ShopData)Get(shop, "data");
                // DoBuy first fails with the stale token, gets a new one, and retries once, so a
                // single pump ends with one order.
                data.Csrf = "stale";
                Set(shop, "confirm", data.Items.Single(i => i.Id == 101));
                Call(shop, "DoBuy");
                Pump(() => !(bool)Get(shop, "buying"));
                Assert.NotEqual("stale", data.Csrf);
                Assert.Equal(1, data.Pending);
                Assert.Equal("Order #" + data.Orders[0].Id + " done. Collect it from the item box", Get(shop, "toast"));
                // Closing the window stops its timer.
                shop.Close();
                Assert.False(((System.Windows.Forms.Timer)Get(shop, "timer")).Enabled);
            }
        }
    }
}
