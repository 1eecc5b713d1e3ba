/*
 * Drives LauncherForm's home, news, tray and autostart behaviour against a local server.py process
 * that the Portal fixture starts for the whole class and feeds from a temporary content folder.
 * Tests rewrite that folder through Put and Realm, call the form's private refresh methods by
 * reflection through Ui, then spin the message loop with Pump until the rendered labels or cards
 * change. Each test body runs on an STA thread through Ui.Sta and opens a fresh form with its own
 * state directory, so the portal content is the only state the tests share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NorsaTra.Tests
{
    /// <summary>
    /// Home, news and window jobs through LauncherForm against a private stand-in portal
    /// (stubs/server.py on a free port of localhost) whose content folder each test edits.
    /// </summary>
    public class PortalTests : IClassFixture<PortalTests.Portal>
    {
        /// <summary>
        /// xUnit builds one Portal for the class. Its constructor seeds changelog and news JSON
        /// plus one PNG, starts python3 server.py on fresh ports, and returns once the HTTPS port
        /// accepts a TCP connection or after about 10 s (100 tries × 100 ms).
        /// </summary>
        public sealed class Portal : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so Content already exists when
            /// the constructor's Put calls write into it.
            /// </summary>
            public readonly string Content = Ui.NewStateDir(), Url;
            readonly Process server;

            public Portal()
            {
                int port = FreePort();
                Url = "https://localhost:" + port;
                // The changelog dates put b.json (06-04) after a.json (06-02). The language test
                // expects "New dungeon" first, which is the newest-first order.
                Put("changelog/en/a.json", "{\"date\":\"2025-06-02\",\"kind\":\"fix\",\"title\":\"Quest fixes\",\"body\":\"<p>Fixed.</p><p>More.</p>\"}");
                Put("changelog/en/b.json", "{\"date\":\"2025-06-04\",\"kind\":\"feature\",\"title\":\"New dungeon\",\"body\":\"<p>Open.</p>\"}");
                Put("news/en/launch.json", "{\"date\":\"2025-06-01\",\"title\":\"Realm opens\",\"pinned\":true,\"image\":\"launch.png\",\"body\":\"<p>Open.</p><p>Come.</p>\"}");
                Put("news/uk/launch.json", "{\"date\":\"2025-06-01\",\"title\":\"Світ відкрито\",\"pinned\":true,\"image\":\"launch.png\",\"body\":\"<p>Відкрито.</p><p>Приходьте.</p>\"}");
                Put("news/en/event.json", "{\"date\":\"2025-06-10\",\"title\":\"Summer event\",\"body\":\"<p>Fires.</p>\"}");
                Directory.CreateDirectory(Path.Combine(Content, "portal", "images"));
                // The 64×36 size is what the language test checks on the last image added to the
                // form's BgPool.
                using (var png = new Bitmap(64, 36)) png.Save(Path.Combine(Content, "portal", "images", "launch.png"), ImageFormat.Png);
                // The server gets two more free ports for HTTP and the realm, which no test
                // connects to. The process handle is kept so Dispose can kill it.
                server = Process.Start(new ProcessStartInfo("python3", string.Format(
                    "\"{0}\" --content \"{1}\" --https-port {2} --http-port {3} --realm-port {4}",
                    Path.Combine(Ui.Stubs, "server.py"), Content, port, FreePort(), FreePort())) { UseShellExecute = false });
                for (int i = 0; i < 100; i++)
                {
                    // A bare TCP connect only shows that the socket is listening. No HTTPS request
                    // is made here.
                    try { new TcpClient("127.0.0.1", port).Close(); return; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
            }

            public void Put(string rel, string json)
            {
                string p = Path.Combine(Content, "portal", rel);
                // Creating the parent folders lets rel name nested paths such as
                // news/uk/launch.json.
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                // This overwrites any earlier file, so a test can change realm.json between two
                // polls.
                File.WriteAllText(p, json);
            }

            public void Realm(string state, string extra = "")
            {
                // 93780 s is 1 day (86400) + 2 h (7200) + 3 min (180). The extra 20 s keeps the
                // whole-minute uptime at 1 day 2 h 3 min for about 40 s after the write, which the
                // tile assertion relies on.
                string since = DateTime.UtcNow.AddSeconds(-(93780 + 20)).ToString("yyyy-MM-ddTHH:mm:ssZ");
                // extra is spliced in before the closing brace, so it must start with a comma. The
                // counts 1200 + 345 give the 1545 total that the status test expects.
                Put("realm.json", "{\"state\":\"" + state + "\",\"up_since\":\"" + since + "\",\"online_alliance\":1200,\"online_horde\":345" + extra + "}");
            }

            /// <summary>
            /// Kill is wrapped so a server that has already exited does not make Dispose throw.
            /// </summary>
            public void Dispose() { try { server.Kill(); } catch { } }
        }

        readonly Portal portal;
        public PortalTests(Portal portal) { this.portal = portal; }

        static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port. After Stop nothing holds it, so the
            // number is only free at the time it is read. The stopped-portal test uses this to get
            // an address where nothing listens.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static void Pump(Func<bool> done)
        {
            // This waits at most about 20 s (1000 × 20 ms) and returns without failing on timeout,
            // so the assertion after it reports the failure.
            for (int i = 0; i < 1000 && !done(); i++) { Application.DoEvents(); Thread.Sleep(20); }
        }

        /// <summary>A window as Program.Main builds it, with its handle, pointed at url.</summary>
        static LauncherForm Open(string url, string state = "{\"forever_setup_seen\":true}")
        {
            // Every form gets its own state directory and state.json, so settings written by one
            // test never reach another.
            string dir = Ui.NewStateDir();
            File.WriteAllText(Path.Combine(dir, "state.json"), state);
            var form = new LauncherForm(dir);
            // Reading Handle creates the native window without showing the form.
            IntPtr unused = form.Handle;
            // This rewrites portal_url in the form's private Config with a trailing slash. A null
            // url keeps whatever the form loaded, which the tray and autostart tests use because
            // they need no portal.
            if (url != null) Ui.Get<Dictionary<string, object>>(form, "Config")["portal_url"] = url + "/";
            return form;
        }

        /// <summary>
        /// Assertions build expected strings from entries of the form's T dictionary instead of
        /// literals.
        /// </summary>
        static Dictionary<string, string> T(LauncherForm f) { return Ui.Get<Dictionary<string, string>>(f, "T"); }
        static string Text(object o, string name) { return Ui.Get<Control>(o, name).Text; }
        /// <summary>
        /// Tile texts come back in RealmStatValues order, and the tests expect four of them.
        /// </summary>
        static string[] Tiles(LauncherForm f) { return Ui.Get<Label[]>(f, "RealmStatValues").Select(l => l.Text).ToArray(); }

        /// <summary>Runs the 30-second poll's refresh once and waits for its rendering.</summary>
        static void PollStats(LauncherForm form)
        {
            // Waiting for RealmStatsPending to reach 0 stops an in-flight refresh from landing
            // after the "?" marker and ending the wait early with stale data.
            Pump(() => Ui.Get<int>(form, "RealmStatsPending") == 0);
            // "?" is a marker that any rendered status replaces, so the next Pump ends only after
            // this refresh has drawn.
            Ui.Get<Label>(form, "LblRealmRow").Text = "?";
            Ui.Call(form, "RefreshRealmStats");
            Pump(() => Text(form, "LblRealmRow") != "?");
        }

        static List<Control> Cards(LauncherForm form, string feed)
        {
            // Cards are the children of the feed host's Surface, in the order of its Controls
            // collection.
            return Ui.Get<FeedHost>(form, feed).Surface.Controls.Cast<Control>().ToList();
        }

        [Fact]
        public void RealmStatusAndTilesFollowThePortal()
        {
            Ui.Sta(() =>
            {
                using (var form = Open(portal.Url))
                {
                    var t = T(form);
                    portal.Realm("online");
                    PollStats(form);
                    // 1545.ToString("N0") uses the current culture's group separator, so the
                    // expected text follows whatever culture the test runs under.
                    Assert.Equal("●  " + t["status_online_short"], Text(form, "LblRealmRow"));
                    Assert.Equal(string.Format(t["home_online"], 1545.ToString("N0")), Text(form, "LblOnline"));
                    // The tiles show alliance (1200 with N0), horde ("345"), uptime 1 day 2 h 3
                    // min from Realm's up_since, then "1".
                    Assert.Equal(new[] { 1200.ToString("N0"), "345", string.Format(t["stat_days"], 1, 2, 3), "1" }, Tiles(form));

                    portal.Realm("maintenance", ",\"at_kyiv\":\"06:00\",\"reason\":\"Patch day\"");
                    PollStats(form);
                    Assert.Equal("●  " + t["status_maintenance_short"], Text(form, "LblRealmRow"));
                    Assert.Equal("06:00 · Kyiv\nPatch day", Text(form, "LblOnline"));
                    // In maintenance the first three tiles become dashes while the fourth still
                    // reads "1".
                    Assert.Equal(new[] { "—", "—", "—", "1" }, Tiles(form));

                    portal.Realm("offline", ",\"preparing\":true");
                    PollStats(form);
                    Assert.Equal("●  " + t["status_preparing_short"], Text(form, "LblRealmRow"));
                    Assert.Equal(t["online_unknown"], Text(form, "LblOnline"));
                }
            });
        }

        [Fact]
        public void LanguageSwitchReloadsFeedsReaderAndNewsImages()
        {
            Ui.Sta(() =>
            {
                using (var form = Open(portal.Url))
                {
                    // The pool count is taken before the switch, so growth afterwards shows that a
                    // news image was loaded for the new language.
                    var pool = Ui.Get<List<Image>>(form, "BgPool");
                    int before = pool.Count;
                    // This clicks the second entry of the language menu. The assertions below
                    // expect the uk content.
                    Ui.Get<ContextMenuStrip>(form, "LangMenu").Items[1].PerformClick();
                    // The wait needs both two news cards and a larger image pool, since the feeds
                    // and the image can finish in either order.
                    Pump(() => Cards(form, "FeedEvents").Count == 2 && pool.Count > before);
                    Assert.Equal(new[] { "New dungeon", "Quest fixes" }, Cards(form, "FeedUpdates").Select(c => Text(c, "LblTitle")));
                    var news = Cards(form, "FeedEvents");
                    Assert.Equal(new[] { "Світ відкрито", "Summer event" }, news.Select(c => Text(c, "LblTitle")));
                    Assert.Equal("PINNED   ·   2025-06-01", Text(news[0], "LblMeta"));
                    Assert.Equal(new Size(64, 36), pool.Last().Size);

                    // Clicking Read opens the shared Reader control with the card's title and full
                    // body text.
                    Ui.Click(Ui.Get<Button>(news[0], "BtnRead"));
                    var reader = Ui.Get<Control>(form, "Reader");
                    Assert.Equal("Світ відкрито", Text(reader, "LblTitle"));
                    Assert.Contains("Приходьте.", Text(reader, "LblBody"));
                    Assert.Equal(T(form)["btn_close"], Text(reader, "BtnClose"));

                    // A refresh disposes the cards it replaces.
                    Ui.Call(form, "RefreshPortalFeeds");
                    // The wait ends once the first old card is no longer a child of the feed
                    // surface, so the dispose check runs after the swap.
                    Pump(() => !Cards(form, "FeedEvents").Contains(news[0]));
                    Assert.All(news, c => Assert.True(c.IsDisposed));
                }
            });
        }

        [Fact]
        public void PortalLinksOpenTheirAddressesInTheBrowser()
        {
            string bin = Path.Combine(Ui.Stubs, "bin");
            string path = Environment.GetEnvironmentVariable("PATH");
            // stubs/bin goes at the front of PATH, with the Unix ":" separator, so the browser
            // command resolves there. The StartsWith check keeps repeated runs in one process from
            // prepending it twice.
            if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            // Opened addresses are read back from this log file, named by NORSATRA_BROWSER_LOG or
            // else the /tmp default.
            string log = Environment.GetEnvironmentVariable("NORSATRA_BROWSER_LOG") ?? "/tmp/xdg-open.log";
            Ui.Sta(() =>
            {
                using (var form = Open(portal.Url))
                {
                    string[] links = { "BtnLogin", "BtnRegister", "LinkShop", "LinkCabinet", "LinkDiscord", "BtnAllNews", "BtnAllUpdates", "BtnHomeHelp", "LinkPortal" };
                    foreach (string name in links) Ui.Click(Ui.Get<Control>(form, name));
                    // Only lines that start with this run's portal URL count, so entries left in
                    // the log by earlier runs on other ports are ignored. The remainder is sorted
                    // for comparison.
                    Func<string[]> opened = () => File.Exists(log)
                        ? File.ReadAllLines(log).Where(l => l.StartsWith(portal.Url)).Select(l => l.Substring(portal.Url.Length)).OrderBy(l => l).ToArray()
                        : new string[0];
                    Pump(() => opened().Length >= links.Length);
                    // There is one expected path per clicked control. The empty entry is an
                    // address equal to portal.Url itself.
                    Assert.Equal(new[] { "", "/cabinet", "/changelog", "/discord", "/forever", "/login", "/news", "/register", "/shop" }, opened());
                }
            });
        }

        [Fact]
        public void CloseToTrayThenOpenAndExit()
        {
            Ui.Sta(() =>
            {
                var form = Open(null);
                // The tray toggle is switched on through its private SetOn before the form is
                // shown.
                Ui.Call(Ui.Get<object>(form, "TogTray"), "SetOn", true, true);
                form.Show();
                Pump(() => Ui.Get<NotifyIcon>(form, "Tray") != null);
                // With the toggle on, Close leaves the form alive but hidden and shows the tray
                // icon.
                form.Close();
                var tray = Ui.Get<NotifyIcon>(form, "Tray");
                Assert.False(form.Visible);
                Assert.True(tray.Visible);

                // The first tray menu item brings the window back and hides the icon. The second
                // item disposes the form and clears the Tray field.
                tray.ContextMenu.MenuItems[0].PerformClick();
                Assert.True(form.Visible);
                Assert.False(tray.Visible);

                tray.ContextMenu.MenuItems[1].PerformClick();
                Pump(() => form.IsDisposed);
                Assert.True(form.IsDisposed);
                Assert.Null(Ui.Get<NotifyIcon>(form, "Tray"));
            });
        }

        [Fact]
        public void AutostartToggleWritesAndRemovesTheRunValue()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            Ui.Sta(() =>
            {
                using (var form = Open(null))
                {
                    var toggle = Ui.Get<object>(form, "TogAutoStart");
                    Ui.Call(toggle, "SetOn", true, true);
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(run))
                        Assert.Equal("\"" + typeof(LauncherForm).Assembly.Location + "\"", key.GetValue("VelveLor"));
                    Ui.Call(toggle, "SetOn", false, true);
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(run))
                        Assert.Null(key.GetValue("VelveLor"));
                }
            });
        }

        [Fact]
        public void StoppedPortalShowsUnknownRealmAndEmptyFeeds()
        {
            Ui.Sta(() =>
            {
                // A freshly freed port gives a portal address with nothing listening, so every
                // request fails.
                using (var form = Open("https://localhost:" + FreePort()))
                {
                    var t = T(form);
                    PollStats(form);
                    Assert.Equal(t["home_status_unknown"], Text(form, "LblRealmRow"));
                    Assert.Equal(t["online_unknown"], Text(form, "LblOnline"));
                    Assert.Equal(new[] { "—", "—", "—", "—" }, Tiles(form));

                    // Disposing the current cards removes them from their parents, so the Count >
                    // 0 wait below sees only controls added by the new refresh.
                    Cards(form, "FeedUpdates").ForEach(c => c.Dispose());
                    Cards(form, "FeedEvents").ForEach(c => c.Dispose());
                    Ui.Call(form, "RefreshPortalFeeds");
                    Pump(() => Cards(form, "FeedEvents").Count > 0);
                    // After a failed load each feed holds a single control whose Text is that
                    // feed's empty message.
                    Assert.Equal(t["feed_empty_updates"], Cards(form, "FeedUpdates").Single().Text);
                    Assert.Equal(t["feed_empty_news"], Cards(form, "FeedEvents").Single().Text);
                }
            });
        }
    }
}
