/*
 * Drives the home screen's live state. It polls for a running game process, renders realm status
 * from the portal's stats API, loads changelog and news feeds, pulls news images into the
 * background pool, and manages the tray icon and close-to-tray behaviour. Network work runs on
 * thread-pool workers that return results through BeginInvoke, guarded by handle checks because
 * the form may be closing. ApplyPlayChrome alone decides the Play button's text and state and runs
 * after every game-state poll. It also locates the installed client and reads its executable
 * version to decide whether a sync is needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Web.Script.Serialization;

namespace NorsaTra
{
    /// <summary>Живописная подача: телеметрия, фон, трей, цвета.</summary>
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Called by PulseTimer every 2 s. A failed process query counts as not running.
        /// </summary>
        private void RefreshGameRunning()
        {
            bool running = false;
            try
            {
                Process[] procs = Process.GetProcessesByName("Wow");
                running = (procs != null && procs.Length > 0) || IsWowBRunning();
            }
            catch { }

            // The chrome is reapplied even when nothing changed, because Busy, profile loading or
            // the typed folder may have changed since the last tick.
            if (running == GameRunning) { ApplyPlayChrome(); return; }
            bool was = GameRunning;
            GameRunning = running;
            ApplyPlayChrome();
            // The previous state is kept in was, so minimize and restore fire only on a start or
            // stop transition, never on every tick.
            if (running && !was && OptMinOnPlay)
                WindowState = FormWindowState.Minimized;
            else if (!running && was && OptRestoreOnExit)
                RestoreFromTray();
        }

        /// <summary>
        /// A second call returns early, so the icon is never created twice. The icon stays hidden
        /// until OnFormClosing sends the form to the tray.
        /// </summary>
        private void InitTray()
        {
            if (Tray != null) return;
            Tray = new NotifyIcon();
            Tray.Text = "NorsaTra";
            try { if (Icon != null) Tray.Icon = Icon; } catch { }
            Tray.Visible = false;
            Tray.DoubleClick += delegate { RestoreFromTray(); };
            ContextMenu cm = new ContextMenu();
            cm.MenuItems.Add(T["set_tray_open"], delegate { RestoreFromTray(); });
            // ForceQuit lets this Close bypass the close-to-tray interception in OnFormClosing.
            cm.MenuItems.Add(T["set_tray_exit"], delegate { ForceQuit = true; Close(); });
            Tray.ContextMenu = cm;
        }

        /// <summary>
        /// Besides showing the window, restoring rescans addons and requests another update check.
        /// QueueLauncherUpdateCheck ignores that request while a check runs or a release is staged.
        /// </summary>
        private void RestoreFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            if (Tray != null) Tray.Visible = false;
            Activate();
            RefreshAddonList();
            QueueLauncherUpdateCheck();
        }

        /// <summary>
        /// Only a user close with close-to-tray enabled becomes a hide. Closes from Windows
        /// shutdown, the application or the tray Exit item fall through to cleanup.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (OptTrayClose && !ForceQuit &&
                e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (Tray != null)
                {
                    Tray.Text = T["title"];
                    Tray.Visible = true;
                }
                return;
            }
            // Releases the message filter, the realm timer and the tray icon, nulling each field
            // so a repeated close skips them.
            if (WheelHook != null)
            {
                try { System.Windows.Forms.Application.RemoveMessageFilter(WheelHook); }
                catch { }
                WheelHook = null;
            }
            if (RealmStatsTimer != null)
            {
                RealmStatsTimer.Dispose();
                RealmStatsTimer = null;
            }
            if (Tray != null)
            {
                Tray.Visible = false;
                Tray.Dispose();
                Tray = null;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The comparison is exact and ordinal. An empty have, meaning no readable executable was
        /// found, also counts as needing an update.
        /// </summary>
        private bool ForeverMustUpdate(string root, out string have)
        {
            have = InstalledForeverVersion(root);
            return !string.Equals(have, ForeverProfile.Build, StringComparison.Ordinal);
        }

        /// <summary>
        /// A null, empty or invalid-character path returns an empty string without touching the
        /// disk. Candidates are tried in order: _forever_\Wow.exe, root Wow.exe, then the two
        /// WowB.exe locations. The first one that yields a non-empty version wins.
        /// </summary>
        private static string InstalledForeverVersion(string root)
        {
            if (String.IsNullOrEmpty(root) ||
                root.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
                return "";
            string[] candidates = new string[] {
                System.IO.Path.Combine(root, "_forever_", "Wow.exe"),
                System.IO.Path.Combine(root, "Wow.exe"),
                System.IO.Path.Combine(root, "_classic_beta_", "WowB.exe"),
                System.IO.Path.Combine(root, "WowB.exe")
            };
            for (int i = 0; i < candidates.Length; i++)
                if (System.IO.File.Exists(candidates[i]))
                {
                    string version = ReadForeverExeVersion(candidates[i]);
                    if (version.Length > 0) return version;
                }
            return "";
        }

        /// <summary>
        /// If the file version contains the prefix "1.60.1.", the result is the run of digits and
        /// dots starting there. For example, "Release 1.60.1.54321 x64" gives "1.60.1.54321".
        /// Otherwise the whole trimmed FileVersion is returned. An unreadable file gives an empty
        /// string.
        /// </summary>
        internal static string ReadForeverExeVersion(string exe)
        {
            try
            {
                string fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "";
                int i = fv.IndexOf("1.60.1.", StringComparison.Ordinal);
                if (i < 0) return fv.Trim();
                int j = i;
                while (j < fv.Length && (char.IsDigit(fv[j]) || fv[j] == '.')) j++;
                return fv.Substring(i, j - i);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Precedence is Busy transfer, then profile loading, then a running game, then ready. On
        /// the T12 channel the ready branch checks the folder typed in TxtPath on every call, which
        /// reads the disk.
        /// </summary>
        private void ApplyPlayChrome()
        {
            // Returns early when called before these controls exist.
            if (BtnPlay == null || LblGameState == null) return;

            bool busy = Busy;
            LblGameState.Visible = !busy;
            LblTransferTitle.Visible = busy;
            LblTransferDetail.Visible = busy;
            FooterProgress.Visible = busy;
            if (busy)
            {
                BtnPlay.Text = T["home_working"];
                BtnPlay.Enabled = false;
                BtnPlay.MutedLook = true;
            }
            else if (ForeverProfileLoading)
            {
                BtnPlay.Text = T["home_working"];
                BtnPlay.Enabled = false;
                BtnPlay.MutedLook = true;
                LblGameState.Text = T["status_forever_profile"];
                LblGameState.ForeColor = Fg;
            }
            else if (GameRunning)
            {
                BtnPlay.Text = T["play_ingame"];
                BtnPlay.Enabled = false;
                BtnPlay.MutedLook = true;
                LblGameState.Text = T["game_running"];
                LblGameState.ForeColor = Color.FromArgb(110, 210, 140);
            }
            else
            {
                BtnPlay.Text = T["play"];
                BtnPlay.Enabled = true;
                BtnPlay.MutedLook = false;
                if (Channel == ChannelT12)
                {
                    string typedRoot = TxtPath.Text.Trim().Trim('"');
                    string have;
                    bool needUpdate = ForeverMustUpdate(typedRoot, out have);
                    // Index completeness is checked only when the build already matches, so a
                    // wrong build reports as needing an update rather than as incomplete.
                    bool incomplete = !needUpdate &&
                        !ForeverHasCascIndexes(ForeverTorrentLayout.ResolveClientRoot(typedRoot));
                    string folderHint = String.IsNullOrEmpty(typedRoot)
                        ? T["home_folder_hint"] : typedRoot;
                    // The message is chosen in this order: incomplete install; a known but wrong
                    // build, with its version; missing; ready. The folder, or a hint when it is
                    // empty, always follows on a second line.
                    LblGameState.Text = incomplete
                        ? T["home_incomplete"] + "\n" + folderHint
                        : needUpdate && !String.IsNullOrEmpty(have)
                        ? String.Format(T["game_ver_have"], have) + "\n" + folderHint
                        : (needUpdate ? T["home_missing"] : T["game_ready"]) + "\n" + folderHint;
                    LblGameState.ForeColor =
                        needUpdate || incomplete ? Color.FromArgb(232, 176, 74) : Fg;
                    // Either condition relabels the button to sync while it stays enabled.
                    if (needUpdate || incomplete)
                        BtnPlay.Text = T["sync"];
                }
                else
                {
                    LblGameState.Text = T["game_ready"];
                    LblGameState.ForeColor = Fg;
                }
            }
            BtnPlay.Invalidate();
        }

        /// <summary>
        /// Searches forever_realms, then realms, for a row whose id is t12 or forever, or whose
        /// realm_id is 70. The row is accepted only if realm_id is empty or 70, so an id match
        /// carrying another realm_id is skipped. If no row matches, it falls back to a top-level
        /// t12 object. Null stats give null.
        /// </summary>
        private static Dictionary<string, object> ForeverStatusRow(
            Dictionary<string, object> stats)
        {
            if (stats == null) return null;
            object raw;
            const string rt12 = "t12";
            string[] keys = new string[] { "forever_realms", "realms" };
            for (int k = 0; k < keys.Length; k++)
            {
                if (!stats.TryGetValue(keys[k], out raw)) continue;
                System.Collections.IList list = AsList(raw);
                if (list == null) continue;
                foreach (object o in list)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    string id = Str(d, "id").ToLowerInvariant();
                    string realmId = Str(d, "realm_id");
                    if ((id == rt12 || id == "forever" || realmId == "70") &&
                        (realmId == "" || realmId == "70"))
                        return d;
                }
            }
            return Dict(stats, rt12);
        }

        /// <summary>
        /// RealmStatsPending is swapped to 1 atomically, so timer ticks that overlap an in-flight
        /// request are dropped. The finally resets it whether or not the post succeeded. A failed
        /// download or parse still posts null, so the view can react.
        /// </summary>
        private void RefreshRealmStats()
        {
            if (Interlocked.Exchange(ref RealmStatsPending, 1) != 0) return;
            string url = PortalBase() + "/api/stats";
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                Dictionary<string, object> stats = null;
                try
                {
                    string json = Encoding.UTF8.GetString(DownloadBytes(url, 8000));
                    stats = new JavaScriptSerializer().Deserialize<
                        Dictionary<string, object>>(json);
                }
                catch { }
                try
                {
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new Action(delegate { RenderRealmStats(stats); }));
                }
                catch (InvalidOperationException) { }
                finally { Interlocked.Exchange(ref RealmStatsPending, 0); }
            });
        }

        /// <summary>
        /// Null stats leave a maintenance notice on screen, so a failed poll does not erase it.
        /// </summary>
        private void RenderRealmStats(Dictionary<string, object> stats)
        {
            if (stats == null && RealmMaintenanceShown) return;
            Dictionary<string, object> realm = ForeverStatusRow(stats);
            bool realmKnown = realm != null && realm.Count > 0;
            Dictionary<string, object> maintenance = realmKnown
                ? Dict(realm, "maintenance") : null;
            bool maintenanceShown = maintenance != null && maintenance.Count > 0;
            RealmMaintenanceShown = maintenanceShown;
            // A maintenance entry in the queued phase is shown but keeps the realm online. Any
            // other phase takes the realm offline.
            bool maintenanceActive = maintenanceShown &&
                Str(maintenance, "phase") != "queued";
            bool online = realmKnown &&
                ToBool(realm, "uptime_ok") && !maintenanceActive;
            int onlineCount;
            // The count appears only when online and when the value parses to a non-negative
            // integer. It uses group separators, for example 1234 becomes 1,234 in an English
            // culture.
            LblOnline.Text = online && int.TryParse(
                Str(realm, "online"), out onlineCount) && onlineCount >= 0
                ? string.Format(T["home_online"], onlineCount.ToString("N0"))
                : T["online_unknown"];
            // An offline realm shows preparing rather than offline when its preparing flag is set.
            LblRealmRow.Text = realmKnown
                ? "●  " + T[online ? "status_online_short" : ToBool(realm, "preparing")
                    ? "status_preparing_short" : "status_offline_short"]
                : T["home_status_unknown"];
            LblRealmRow.ForeColor = online
                ? Color.FromArgb(120, 210, 160) : Muted;
            LblOnline.AutoEllipsis = maintenanceShown;
            // Maintenance overrides the status row. The count text is replaced by the at_kyiv
            // time, when present, followed by the reason. AutoEllipsis is on only in this case, to
            // clip the longer text.
            if (maintenanceShown)
            {
                LblRealmRow.Text = "●  " + T[maintenanceActive
                    ? "status_maintenance_short" : "status_maintenance_queued"];
                LblRealmRow.ForeColor = Color.FromArgb(240, 184, 108);
                string kyiv = Str(maintenance, "at_kyiv");
                LblOnline.Text = (String.IsNullOrEmpty(kyiv)
                    ? "" : kyiv + " · Kyiv\n") +
                    Str(maintenance, "reason");
            }
            RealmStatValues[0].Text = online
                ? RealmCount(realm, "online_alliance") : "—";
            RealmStatValues[1].Text = online
                ? RealmCount(realm, "online_horde") : "—";
            int seconds;
            RealmStatValues[2].Text = online && int.TryParse(
                Str(realm, "uptime_seconds"), out seconds) && seconds > 0
                ? FormatRealmUptime(TimeSpan.FromSeconds(seconds)) : "—";
            // Published fixes come from the top-level stats, not the realm row, so they still show
            // when the realm is offline.
            RealmStatValues[3].Text = RealmCount(stats, "published_fixes");
        }

        /// <summary>
        /// Null data, and missing, non-numeric or negative values, render as a dash.
        /// </summary>
        private static string RealmCount(
            Dictionary<string, object> data, string key)
        {
            int value;
            if (data == null || !int.TryParse(Str(data, key), out value) ||
                value < 0) return "—";
            return value.ToString("N0");
        }

        /// <summary>
        /// Uses the coarsest non-zero unit. For example, 93784 s is 1 day 2 h 3 min and is
        /// formatted with stat_days. Under an hour only minutes show, so 45 s shows as 0 minutes.
        /// </summary>
        private string FormatRealmUptime(TimeSpan uptime)
        {
            if (uptime.Days > 0)
                return string.Format(T["stat_days"],
                    uptime.Days, uptime.Hours, uptime.Minutes);
            if (uptime.Hours > 0)
                return string.Format(T["stat_hours"],
                    uptime.Hours, uptime.Minutes);
            return string.Format(T["stat_minutes"], uptime.Minutes);
        }

        /// <summary>
        /// Trailing slashes are stripped so callers can append paths that start with "/". An empty
        /// setting falls back to the built-in portal address.
        /// </summary>
        private string PortalBase()
        {
            string b = Str(Config, "portal_url").TrimEnd('/');
            if (String.IsNullOrEmpty(b)) b = "https://wow.portal.example";
            return b;
        }

        /// <summary>
        /// Both feeds are fetched on one worker using the language read on the UI thread. Rendering
        /// happens on the UI thread, and render errors are logged rather than thrown into the
        /// message loop. News images are queued afterwards on the same worker.
        /// </summary>
        private void RefreshPortalFeeds()
        {
            if (FeedUpdates == null || FeedEvents == null) return;
            string lang = Lang;
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                List<FeedItem> changes = FetchFeed(PortalBase() +
                    "/api/changelog?lang=" + lang + "&limit=30", false);
                List<FeedItem> news = FetchFeed(PortalBase() +
                    "/api/news?lang=" + lang + "&limit=10", true);
                if (IsHandleCreated)
                    BeginInvoke(new Action(delegate
                    {
                        try
                        {
                            if (changes.Count == 0)
                                FeedUpdates.SetEmpty(T["feed_empty_updates"]);
                            else
                                FeedUpdates.SetItems(changes, OpenReader, T["btn_read"]);
                            if (news.Count == 0)
                                FeedEvents.SetEmpty(T["feed_empty_news"]);
                            else
                                FeedEvents.SetItems(news, OpenReader, T["btn_read"]);
                        }
                        catch (Exception ex)
                        {
                            try { Program.LogCrash(ex); } catch { }
                        }
                    }));
                EnqueueNewsBackgrounds(news);
            });
        }

        /// <summary>
        /// Never throws and never returns null. On a download or parse failure it returns the items
        /// read so far, which is an empty list if the failure came before the items array.
        /// </summary>
        private List<FeedItem> FetchFeed(string url, bool news)
        {
            List<FeedItem> result = new List<FeedItem>();
            try
            {
                byte[] raw = DownloadBytes(url);
                string json = Encoding.UTF8.GetString(raw);
                JavaScriptSerializer jss = new JavaScriptSerializer();
                Dictionary<string, object> root = jss.Deserialize<
                    Dictionary<string, object>>(json);
                System.Collections.IList list = AsList(
                    root != null && root.ContainsKey("items") ? root["items"] : null);
                if (list == null) return result;
                foreach (object o in list)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    FeedItem it = new FeedItem();
                    // News items get PINNED or NEWS from the pinned flag. Changelog items keep the
                    // server's kind.
                    it.Kind = news
                        ? (ToBool(d, "pinned") ? "PINNED" : "NEWS")
                        : Str(d, "kind");
                    it.Date = Str(d, "date");
                    it.Title = Str(d, "title");
                    it.Excerpt = Str(d, "excerpt");
                    it.Body = Str(d, "body");
                    it.Truncated = ToBool(d, "truncated");
                    // An item is marked truncated when its body is longer than its excerpt, even
                    // if the server flag is false.
                    if (!it.Truncated &&
                        !string.IsNullOrEmpty(it.Body) &&
                        it.Body.Length > (it.Excerpt ?? "").Length)
                        it.Truncated = true;
                    it.Url = Str(d, "url");
                    it.ImageUrl = Str(d, "image_url");
                    // A missing link defaults to the portal's /news or /changelog path.
                    if (String.IsNullOrEmpty(it.Url))
                        it.Url = news ? "/news" : "/changelog";
                    result.Add(it);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// A missing key, a null value or an unconvertible value all read as false.
        /// </summary>
        private static bool ToBool(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return false;
            try { return Convert.ToBoolean(d[key]); }
            catch { return false; }
        }

        /// <summary>
        /// Runs on the feed worker. Caches at most three news images in AppDataDir\bg, named by a
        /// hash of the URL so an already cached URL is not downloaded again. Relative URLs are
        /// joined to the portal base. Images go into BgPool on the UI thread when the handle
        /// exists.
        /// </summary>
        private void EnqueueNewsBackgrounds(List<FeedItem> news)
        {
            if (news == null) return;
            int added = 0;
            string dir = Path.Combine(AppDataDir, "bg");
            try { Directory.CreateDirectory(dir); }
            catch { }
            for (int i = 0; i < news.Count && added < 3; i++)
            {
                string u = news[i].ImageUrl;
                if (String.IsNullOrEmpty(u)) continue;
                if (!u.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    u = PortalBase() + (u.StartsWith("/") ? u : "/" + u);
                try
                {
                    // Math.Abs throws for int.MinValue. The surrounding catch turns that case into
                    // a skipped image.
                    string name = "news-" + Math.Abs(u.GetHashCode()).ToString("x") + ".img";
                    string path = Path.Combine(dir, name);
                    if (!File.Exists(path)) DownloadFile(u, path);
                    Image img = null;
                    // A file that does not load as an image is skipped and not counted. It stays
                    // on disk, so later runs skip it again without downloading.
                    try { img = Image.FromFile(path); }
                    catch { }
                    if (img == null) continue;
                    if (IsHandleCreated)
                    {
                        BeginInvoke(new Action(delegate { BgPool.Add(img); }));
                    }
                    else BgPool.Add(img);
                    added++;
                }
                catch { }
            }
        }

        /// <summary>
        /// On the T12 channel the title and search hint switch to their forever variants. Either
        /// control may be absent.
        /// </summary>
        private void ApplyAddonChannelLabels()
        {
            bool forever = Channel == ChannelT12;
            if (LblAddonsTitle != null)
                LblAddonsTitle.Text = forever
                    ? T["addons_title_forever"] : T["addons_title"];
            if (TxtAddonSearch != null)
                SetCueBanner(TxtAddonSearch,
                    forever ? T["addons_search_forever"] : T["addons_search"]);
        }

        /// <summary>
        /// Tells apart a configured path whose executable was not found from no path at all. The
        /// typed path is checked first, then the channel's saved path.
        /// </summary>
        private string AddonPathMessage()
        {
            string p = "";
            try { p = (TxtPath.Text ?? "").Trim(); }
            catch { }
            if (String.IsNullOrEmpty(p))
                p = PathForChannel(Channel) ?? "";
            if (!String.IsNullOrEmpty(p))
                return T["addons_path_missing_exe"];
            return T["addons_path_empty"];
        }

        /// <summary>
        /// Normalizes the path and probes, in order: root\_forever_, root itself, a sibling
        /// _forever_, root\_classic_beta_, then a sibling _classic_beta_. Returns the full path of
        /// the first folder where HasWowExe or HasWowB holds. For example, root C:\Games\_retail_
        /// also finds C:\Games\_forever_. Returns null when nothing matches or the path is
        /// malformed.
        /// </summary>
        private static string FindForeverExeDir(string root)
        {
            if (String.IsNullOrEmpty(root)) return null;
            try { root = Path.GetFullPath(root.Trim().Trim('"')); }
            catch { return null; }
            string parent = "";
            try { parent = Path.GetDirectoryName(root) ?? ""; }
            catch { }
            string[] dirs = new string[] {
                Path.Combine(root, "_forever_"),
                root,
                String.IsNullOrEmpty(parent) ? "" : Path.Combine(parent, "_forever_"),
                Path.Combine(root, "_classic_beta_"),
                String.IsNullOrEmpty(parent) ? "" : Path.Combine(parent, "_classic_beta_")
            };
            for (int d = 0; d < dirs.Length; d++)
            {
                if (String.IsNullOrEmpty(dirs[d])) continue;
                if (HasWowExe(Path.Combine(dirs[d], "Wow.exe")))
                    return Path.GetFullPath(dirs[d]);
                if (HasWowB(dirs[d]))
                    return Path.GetFullPath(dirs[d]);
            }
            return null;
        }

        /// <summary>
        /// Refreshes the profile controls, then shows either the resolved AddOns folder or a
        /// message explaining why none was found, then reloads the catalog.
        /// </summary>
        private void RefreshAddonList()
        {
            UpdateAddonProfileControls();
            string dir = ActiveAddonsDir();
            LblAddonsPath.Text = String.IsNullOrEmpty(dir)
                ? AddonPathMessage()
                : T["addons_path"] + "  " + dir;
            FetchAddonCatalog();
        }
    }
}
