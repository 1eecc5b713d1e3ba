/*
 * Loads the online addon catalog page by page on a worker thread, merges it with the addon folders
 * found on disk, and renders one row per addon with an install, update or remove action.
 * FetchAddonCatalog fills AddonCatalog and then calls RenderAddonCatalog and
 * MaybeFetchAddonUpdates on the UI thread. MaybeFetchAddonUpdates asks for the latest file of
 * every "cf-" numbered pack and stores the answers in RemoteByMod. BuildAddonDisplay overlays
 * RemoteByMod on each addon and compares the result with the folder's ".idn-file" to mark updates.
 * The counters CatalogFetchSeq and AddonUpdateSeq make late replies from superseded requests be
 * dropped. InstallingAddonId allows one install at a time, and AddonUpdateKey skips repeat update
 * queries for an unchanged set of mods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NorsaTra
{
    sealed partial class LauncherForm
    {
        /// <summary>
        /// With append false this loads the first page, resets the update state and reads the
        /// category list. With append true it asks for the page that starts after the entries
        /// already loaded. Either way the reply is applied on the UI thread.
        /// </summary>
        private void FetchAddonCatalog(bool append)
        {
            // Every control and form value is read here, before the work is queued, so the worker
            // thread never touches a control.
            var lang = Lang;
            var forever = Channel == ChannelT12;
            var qRaw = TxtAddonSearch != null ? (TxtAddonSearch.Text ?? "").Trim() : "";
            var catId = SelectedAddonCategoryId();
            var portal = PortalBase();
            var index = 0;
            // For example, with 40 entries already loaded an append request is sent with index=40.
            if (append && AddonCatalog != null) index = AddonCatalog.Count;
            if (!append)
            {
                // An empty AddonUpdateKey never equals a built key, which always contains "game:".
                // This forces MaybeFetchAddonUpdates to query again once the new page arrives,
                // even if the mod set is unchanged.
                AddonUpdateKey = "";
                RemoteByMod = new Dictionary<string, CatalogAddon>(StringComparer.Ordinal);
                CatalogError = "";
                CatalogLoading = true;
                CatalogHasMore = false;
                // The list is only redrawn here when nothing is shown yet, so the loading hint
                // appears. An existing list stays visible until the reply replaces it.
                if (AddonCatalog == null || AddonCatalog.Count == 0) RenderAddonCatalog();
            }
            // Every fetch, first page or append, takes a new number. The UI callback drops its
            // result when a newer fetch has started, so a slow earlier reply cannot overwrite a
            // newer search.
            var seq = Interlocked.Increment(ref CatalogFetchSeq);
            var emptyMsg = forever ? T["addons_catalog_empty_forever"] : T["addons_catalog_empty"];
            ThreadPool.QueueUserWorkItem(delegate
            {
                var found = new List<CatalogAddon>();
                List<CatalogCategory> cats = null;
                var source = "";
                var total = 0;
                var err = "";
                try
                {
                    // The page size is fixed at 40 items, and the game parameter follows the
                    // selected channel.
                    var url = portal + "/api/addons/catalog?lang=" + lang + "&limit=40" + "&index=" + index +
                              (forever ? "&game=forever" : "&game=335");
                    if (!string.IsNullOrEmpty(qRaw)) url += "&q=" + Uri.EscapeDataString(qRaw);
                    // Category ids of 1 or below add no filter; the category parsing below also
                    // drops such ids from the list.
                    if (catId > 1) url += "&categoryId=" + catId;
                    var bytes = DownloadBytes(url, 60000);
                    var json = Encoding.UTF8.GetString(bytes);
                    // MaxJsonLength is raised to Int32.MaxValue so that a large reply is not
                    // rejected by the serializer's default size limit.
                    var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                    var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                    // A reply whose top level is not a JSON object becomes an exception, so it is
                    // logged and its message shown as the catalog error.
                    if (root == null) throw new Exception("catalog");
                    source = Str(root, "source");
                    // Categories are read only with the first page; appended pages keep the
                    // existing category list.
                    if (!append)
                    {
                        var catsRaw = AsList(root.ContainsKey("categories") ? root["categories"] : null);
                        if (catsRaw != null && catsRaw.Count > 0)
                        {
                            cats = new List<CatalogCategory>();
                            foreach (var rawCat in catsRaw)
                            {
                                var rowCat = rawCat as Dictionary<string, object>;
                                if (rowCat == null) continue;
                                var cat = new CatalogCategory();
                                // An unreadable id leaves Id at its default, so the check below
                                // skips that category.
                                try
                                {
                                    if (rowCat.ContainsKey("id")) cat.Id = (int)ToLong(rowCat["id"]);
                                }
                                catch
                                {
                                }
                                cat.Slug = Str(rowCat, "slug");
                                cat.Name = Str(rowCat, "name");
                                if (cat.Id <= 1 || string.IsNullOrEmpty(cat.Slug)) continue;
                                cats.Add(cat);
                            }
                        }
                    }

                    // A missing or unreadable total stays 0 and is raised below to at least the
                    // number of items received.
                    try
                    {
                        if (root.ContainsKey("total")) total = (int)ToLong(root["total"]);
                    }
                    catch
                    {
                    }

                    var itemsRaw = AsList(root.ContainsKey("items") ? root["items"] : null);
                    if (itemsRaw != null)
                        foreach (var raw in itemsRaw)
                        {
                            var row = raw as Dictionary<string, object>;
                            if (row == null) continue;
                            var it = new CatalogAddon();
                            it.Id = Str(row, "id");
                            it.Name = Str(row, "name");
                            it.Category = Str(row, "category");
                            it.CategoryName = Str(row, "category_name");
                            if (string.IsNullOrEmpty(it.CategoryName)) it.CategoryName = it.Category;
                            it.Title = Str(row, "title");
                            it.Summary = Str(row, "summary");
                            it.Url = Str(row, "url");
                            it.FileId = Str(row, "file_id");
                            it.Folders = PlainNames(AsStringArray(row.ContainsKey("folders") ? row["folders"] : null));
                            // Without an id the name becomes the id, so the entry still gets a key
                            // in BuildAddonDisplay's map.
                            if (string.IsNullOrEmpty(it.Id)) it.Id = it.Name;
                            // Relative links are made absolute against the portal base so they can
                            // be downloaded directly.
                            if (!string.IsNullOrEmpty(it.Url) && it.Url.StartsWith("/")) it.Url = portal + it.Url;
                            if (string.IsNullOrEmpty(it.FileId)) it.FileId = FileIdFromUrl(it.Url);
                            if (string.IsNullOrEmpty(it.Name) || string.IsNullOrEmpty(it.Url)) continue;
                            // Name is later joined to the addons folder path, so names with
                            // invalid file-name characters, "." or ".." are dropped.
                            if (!IsPlainName(it.Name)) continue;
                            found.Add(it);
                        }

                    // This keeps the total no smaller than what has been received. For example, an
                    // append at index 40 that returns 12 items with a server total of 0 sets the
                    // total to 52.
                    if (total < (append ? index + found.Count : found.Count))
                        total = append ? index + found.Count : found.Count;
                    // Only an empty first page without a search text counts as an error. A search
                    // with no hits sets no error and renders as an empty list.
                    if (found.Count == 0 && !append && string.IsNullOrEmpty(qRaw))
                        err = emptyMsg;
                }
                catch (Exception ex)
                {
                    // The message becomes the visible catalog error, and the full exception is
                    // appended to catalog.log with a UTC timestamp. A failure while logging is
                    // ignored.
                    err = ex.Message;
                    try
                    {
                        Directory.CreateDirectory(AppDataDir);
                        File.AppendAllText(Path.Combine(AppDataDir, "catalog.log"),
                            DateTime.UtcNow.ToString("o") + " " + ex + "\r\n", Encoding.UTF8);
                    }
                    catch
                    {
                    }
                }

                // Once the form's handle is gone, BeginInvoke cannot run, so the result is
                // dropped.
                if (!IsHandleCreated) return;
                BeginInvoke((Action)(() =>
                {
                    // A reply from a superseded fetch changes nothing, not even the loading flag,
                    // which the newer fetch owns.
                    if (seq != CatalogFetchSeq) return;
                    CatalogLoading = false;
                    CatalogError = err ?? "";
                    // On an error with no items, AddonCatalog, source and total stay as they were.
                    // A failed "more" request therefore keeps the rows already loaded and only
                    // shows the error.
                    if (string.IsNullOrEmpty(err) || found.Count > 0)
                    {
                        if (append && AddonCatalog != null)
                        {
                            for (var i = 0; i < found.Count; i++) AddonCatalog.Add(found[i]);
                        }
                        else
                        {
                            AddonCatalog = found;
                        }

                        CatalogSource = source;
                        CatalogTotal = total;
                        // More pages are offered only while fewer than the total are loaded and
                        // this page brought items. For example, with a total of 100 and 80 loaded
                        // the button stays, but a page that returns nothing removes it instead of
                        // looping.
                        CatalogHasMore = AddonCatalog.Count < CatalogTotal && found.Count > 0;
                        if (found.Count > 0) CatalogError = "";
                    }

                    // Only a reply that carried categories replaces the list and refills the combo
                    // box.
                    if (cats != null && cats.Count > 0)
                    {
                        CatalogCategories = cats;
                        FillAddonCatCombo();
                    }

                    RenderAddonCatalog();
                    // This runs after CatalogLoading is cleared, because MaybeFetchAddonUpdates
                    // returns at once while it is set.
                    MaybeFetchAddonUpdates();
                }));
            });
        }


        /// <summary>
        /// Rebuilds the sort and filter choices, for example after the language changes, and keeps
        /// the current choice. The indices 0 to 5 are the modes that RenderAddonCatalog tests: all,
        /// installed, missing, updates, recently installed and recently updated.
        /// </summary>
        private void FillAddonSortCombo()
        {
            if (CmbAddonSort == null) return;
            var prev = AddonSortMode;
            // A live selection in the combo wins over the stored AddonSortMode. An index outside
            // the new item range falls back to 0 below.
            if (CmbAddonSort.SelectedIndex >= 0) prev = CmbAddonSort.SelectedIndex;
            // SuppressSortFill stays true while Clear and the SelectedIndex assignment change the
            // selection, and is cleared only at the end.
            SuppressSortFill = true;
            CmbAddonSort.Items.Clear();
            CmbAddonSort.Items.Add(T["addons_sort_all"]);
            CmbAddonSort.Items.Add(T["addon_installed"]);
            CmbAddonSort.Items.Add(T["addon_missing"]);
            CmbAddonSort.Items.Add(T["addons_sort_updates"]);
            CmbAddonSort.Items.Add(ReleaseText("Recently installed", "Недавно встановлені", "Недавно установленные"));
            CmbAddonSort.Items.Add(ReleaseText("Recently updated", "Недавно оновлені", "Недавно обновлённые"));
            if (prev < 0 || prev >= CmbAddonSort.Items.Count) prev = 0;
            CmbAddonSort.SelectedIndex = prev;
            AddonSortMode = prev;
            SuppressSortFill = false;
        }

        /// <summary>
        /// Throws away all row controls and rebuilds the page from the current catalog, the remote
        /// overlay and the disk state. It is called after each fetch, update check, install and
        /// removal.
        /// </summary>
        private void RenderAddonCatalog()
        {
            UpdateAddonProfileControls();
            if (AddonRows == null) return;
            AddonRows.Surface.Controls.Clear();
            AddonRows.ResetScroll();

            var addonsDir = ActiveAddonsDir();
            // The counts include folders found only on disk, since BuildAddonDisplay merges them
            // in.
            var all = BuildAddonDisplay(addonsDir);
            var ins = 0;
            var upd = 0;
            for (var i = 0; i < all.Count; i++)
            {
                if (all[i].Installed) ins++;
                if (all[i].Update) upd++;
            }

            var sourceNote = "";
            // A "curseforge" source shows the total, or the loaded count when the total is 0. Any
            // other source shows a generic note, but only when entries exist.
            if (string.Equals(CatalogSource, "curseforge", StringComparison.OrdinalIgnoreCase))
            {
                var countKey = Channel == ChannelT12 ? "addons_cf_count_forever" : "addons_cf_count";
                sourceNote = string.Format(T[countKey], CatalogTotal > 0 ? CatalogTotal : AddonCatalog.Count);
            }
            else if (AddonCatalog.Count > 0)
            {
                sourceNote = T["addons_gh_count"];
            }

            var pathNote = string.IsNullOrEmpty(addonsDir)
                ? AddonPathMessage()
                : T["addons_path"] + "  " + addonsDir;
            var counts = string.Format(T["addons_counts"], ins, upd);
            if (!string.IsNullOrEmpty(sourceNote))
                LblAddonsPath.Text = sourceNote + "   ·   " + counts + "   ·   " + pathNote;
            else
                LblAddonsPath.Text = counts + "   ·   " + pathNote;

            var y = 0;
            // Rows are 28 pixels narrower than the panel and never narrower than 200.
            var w = Math.Max(200, AddonRows.Width - 28);
            // While an install runs, every row except the one being installed gets true as Bind's
            // last argument.
            var busy = !string.IsNullOrEmpty(InstallingAddonId);
            // The loading hint replaces the list only when there is nothing at all to show, so
            // installed addons stay listed during a load.
            if (CatalogLoading && AddonCatalog.Count == 0 && ins == 0)
            {
                AddCatalogHint(Channel == ChannelT12 ? T["addons_loading_forever"] : T["addons_loading"], w, 0);
                AddonRows.Relayout();
                return;
            }
            if (AddonCatalog.Count == 0 && ins == 0)
            {
                var msg = !string.IsNullOrEmpty(CatalogError) ? CatalogError : T["addons_filter_empty"];
                AddCatalogHint(msg, w, 0);
                AddonRows.Relayout();
                return;
            }

            var rows = new List<CatalogAddon>();
            for (var i = 0; i < all.Count; i++)
            {
                var addon = all[i];
                // Mode 1 keeps installed addons, mode 2 keeps missing ones and mode 3 keeps those
                // with updates. Modes 0, 4 and 5 keep everything.
                if (AddonSortMode == 1 && !addon.Installed) continue;
                if (AddonSortMode == 2 && addon.Installed) continue;
                if (AddonSortMode == 3 && !addon.Update) continue;
                rows.Add(addon);
            }

            // Modes 4 and 5 order rows by the "installed_at" or "updated_at" history value,
            // compared as ordinal strings with b before a, so larger values come first. An addon
            // without that entry compares as "" and sorts after those that have one. Ties, and all
            // other modes, use CompareAddonRows.
            rows.Sort(delegate(CatalogAddon a, CatalogAddon b)
            {
                if (AddonSortMode >= 4)
                {
                    var key = AddonSortMode == 4 ? "installed_at" : "updated_at";
                    var hA = ReadAddonHistory(FindInstalledDir(a, addonsDir));
                    var hB = ReadAddonHistory(FindInstalledDir(b, addonsDir));
                    var cmp = string.Compare(hB.ContainsKey(key) ? hB[key] : "", hA.ContainsKey(key) ? hA[key] : "",
                        StringComparison.Ordinal);
                    if (cmp != 0) return cmp;
                }

                return CompareAddonRows(a, b);
            });
            var shown = 0;
            for (var i = 0; i < rows.Count; i++)
            {
                var it = rows[i];
                // Ids are matched case-insensitively, like the keys of BuildAddonDisplay's map.
                var busyRow = string.Equals(InstallingAddonId, it.Id, StringComparison.OrdinalIgnoreCase);
                var hasUpdate = false;
                string actionText;
                if (busyRow)
                {
                    actionText = T["addon_installing"];
                }
                else if (it.Update)
                {
                    actionText = T["addon_update"];
                    hasUpdate = true;
                }
                else if (it.Installed)
                {
                    actionText = T["addon_remove"];
                }
                else
                {
                    actionText = T["addon_install"];
                }

                var row = new CatalogRow();
                row.Width = w;
                row.Location = new Point(0, y);
                row.Bind(it, AddonRowMeta(it), actionText, T["addon_remove"], hasUpdate, busy && !busyRow);
                // Act installs when an update is pending or the addon is missing, and removes it
                // otherwise. The flags are read when the click happens, from the addon object
                // bound to this row.
                row.Act += delegate { ToggleCatalogAddon(it, it.Update || !it.Installed); };
                row.Remove += delegate { ToggleCatalogAddon(it, false); };
                AddonRows.Surface.Controls.Add(row);
                // Rows are stacked top to bottom with an 8 pixel gap, and y carries on for the
                // hint or the button below.
                y += row.Height + 8;
                shown++;
            }

            // Nothing passed the filter: mode 0 shows the empty-category hint and the other modes
            // show the empty-filter hint.
            if (shown == 0)
                y = AddCatalogHint(AddonSortMode == 0 ? T["addons_cat_empty"] : T["addons_filter_empty"], w, y) + 8;

            // The "more" button appears only for the all and missing views. It is disabled while
            // CatalogLoading is set, and each click fetches the next page with append set.
            if (CatalogHasMore && (AddonSortMode == 0 || AddonSortMode == 2))
            {
                var more = new Button();
                more.FlatStyle = FlatStyle.Flat;
                more.FlatAppearance.BorderColor = Color.FromArgb(212, 175, 98);
                more.BackColor = Color.FromArgb(28, 22, 16);
                more.ForeColor = Color.FromArgb(232, 198, 118);
                more.Font = new Font("Segoe UI Semibold", 9.5f);
                more.Text = string.Format(T["addons_more"], AddonCatalog.Count, CatalogTotal);
                more.Location = new Point(0, y);
                more.Size = new Size(Math.Max(200, w - 8), 36);
                more.Cursor = Cursors.Hand;
                more.Enabled = !CatalogLoading;
                more.Click += delegate { FetchAddonCatalog(true); };
                AddonRows.Surface.Controls.Add(more);
            }

            AddonRows.Relayout();
        }


        /// <summary>
        /// Joins the catalog entries, keyed case-insensitively by Id so a later duplicate replaces
        /// an earlier one, with the folders found on disk. Each entry is then updated in place with
        /// the remote overlay, its installed folder, the local file id and the update flag. The
        /// order of the result is not defined, and RenderAddonCatalog sorts it.
        /// </summary>
        private List<CatalogAddon> BuildAddonDisplay(string addonsDir)
        {
            var map = new Dictionary<string, CatalogAddon>(StringComparer.OrdinalIgnoreCase);
            if (AddonCatalog != null)
                for (var i = 0; i < AddonCatalog.Count; i++)
                {
                    var it = AddonCatalog[i];
                    if (it == null || string.IsNullOrEmpty(it.Id)) continue;
                    map[it.Id] = it;
                }

            MergeInstalledPacks(addonsDir, map);
            var result = new List<CatalogAddon>();
            foreach (var kv in map)
            {
                var it = kv.Value;
                ApplyRemoteAddon(it);
                var dir = FindInstalledDir(it, addonsDir);
                it.Installed = !string.IsNullOrEmpty(dir);
                it.LocalFileId = it.Installed ? ReadIdnFile(dir) : "";
                // An entry without a file id takes one from its URL. An empty result keeps the
                // FileId it already has.
                var remoteFile = string.IsNullOrEmpty(it.FileId) ? FileIdFromUrl(it.Url) : it.FileId;
                if (!string.IsNullOrEmpty(remoteFile)) it.FileId = remoteFile;
                // An update needs an installed folder with a readable ".idn-file", a known remote
                // file id and IsNewerAddonFile agreeing. A folder without ".idn-file" never shows
                // an update.
                it.Update = it.Installed && !string.IsNullOrEmpty(it.LocalFileId)
                            && !string.IsNullOrEmpty(it.FileId)
                            && IsNewerAddonFile(it.LocalFileId, it.FileId);
                result.Add(it);
            }

            return result;
        }

        /// <summary>
        /// Sorts updates first (group 0), then installed addons (1), then the rest and nulls (2).
        /// Within a group rows sort by Title, or Name when Title is null, case-insensitively in the
        /// current culture. For example, an installed "Zeta" comes before a missing "Alpha".
        /// </summary>
        private static int CompareAddonRows(CatalogAddon a, CatalogAddon b)
        {
            var ga = a != null && a.Update ? 0 : (a != null && a.Installed ? 1 : 2);
            var gb = b != null && b.Update ? 0 : (b != null && b.Installed ? 1 : 2);
            if (ga != gb) return ga.CompareTo(gb);
            var ta = a == null ? "" : (a.Title ?? a.Name ?? "");
            var tb = b == null ? "" : (b.Title ?? b.Name ?? "");
            return String.Compare(ta, tb, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Builds the row's second line: the status text, then AddonDates, then the category label
        /// and the summary when these are not empty, joined with "·".
        /// </summary>
        private string AddonRowMeta(CatalogAddon it)
        {
            var status = it != null && it.Update ? T["addon_update_available"]
                       : it != null && it.Installed ? T["addon_installed"] : T["addon_missing"];
            var meta = status + AddonDates(it);
            var cat = AddonCatLabel(it);
            if (!string.IsNullOrEmpty(cat)) meta += "   ·   " + cat;
            var summary = it == null ? "" : (it.Summary ?? "");
            if (!string.IsNullOrEmpty(summary)) meta += "   ·   " + summary;
            return meta;
        }

        /// <summary>
        /// Adds installed folders that the catalog does not list, marked as installed, so they can
        /// still be shown and removed. Protected folders and folders whose ".idn-pack" cannot be
        /// read are skipped.
        /// </summary>
        private void MergeInstalledPacks(string addonsDir, Dictionary<string, CatalogAddon> map)
        {
            if (string.IsNullOrEmpty(addonsDir) || !Directory.Exists(addonsDir) || map == null) return;
            string[] dirs;
            try
            {
                dirs = Directory.GetDirectories(addonsDir);
            }
            catch
            {
                return;
            }

            for (var i = 0; i < dirs.Length; i++)
            {
                var name = Path.GetFileName(dirs[i]);
                if (IsProtectedAddon(name)) continue;
                var packId = "";
                try
                {
                    var f = Path.Combine(dirs[i], ".idn-pack");
                    // The trimmed ".idn-pack" text is used as the pack id.
                    if (File.Exists(f)) packId = File.ReadAllText(f).Trim();
                }
                catch
                {
                    continue;
                }

                // A folder without a pack id needs an addon TOC. It is also skipped when a catalog
                // entry already claims it by Name or by one of its Folders. Otherwise it gets the
                // id "local-" plus the folder name.
                if (string.IsNullOrEmpty(packId))
                {
                    if (!HasAddonToc(dirs[i])) continue;
                    var matched = false;
                    foreach (var known in map.Values)
                    {
                        if (string.Equals(known.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            matched = true;
                            break;
                        }

                        if (known.Folders != null &&
                            Array.Exists(known.Folders,
                                folder => string.Equals(folder, name, StringComparison.OrdinalIgnoreCase)))
                        {
                            matched = true;
                            break;
                        }
                    }

                    if (matched) continue;
                    packId = "local-" + name;
                }

                // When several folders carry the same pack id, only the first one becomes a row,
                // and the pack is not listed twice.
                if (map.ContainsKey(packId)) continue;
                var it = new CatalogAddon();
                it.Id = packId;
                it.Name = name;
                it.Title = name;
                it.Installed = true;
                map[packId] = it;
            }
        }


        /// <summary>
        /// Overlays the newest file from RemoteByMod on an entry with a "cf-" numeric id. File id
        /// and URL are replaced whenever the remote value is not empty. Title is replaced only when
        /// it is empty or equal to Name, as in rows made from disk folders. Folders are filled only
        /// when the entry has none.
        /// </summary>
        private void ApplyRemoteAddon(CatalogAddon it)
        {
            if (it == null) return;
            if (string.IsNullOrEmpty(it.FileId)) it.FileId = FileIdFromUrl(it.Url);
            var modId = ModIdOf(it.Id);
            CatalogAddon remote;
            if (string.IsNullOrEmpty(modId) || RemoteByMod == null || !RemoteByMod.TryGetValue(modId, out remote) ||
                remote == null) return;
            if (!string.IsNullOrEmpty(remote.FileId)) it.FileId = remote.FileId;
            if (!string.IsNullOrEmpty(remote.Url)) it.Url = remote.Url;
            if (!string.IsNullOrEmpty(remote.Title) &&
                (string.IsNullOrEmpty(it.Title) || string.Equals(it.Title, it.Name, StringComparison.OrdinalIgnoreCase)))
                it.Title = remote.Title;
            if ((it.Folders == null || it.Folders.Length == 0) && remote.Folders != null && remote.Folders.Length > 0)
                it.Folders = remote.Folders;
        }

        /// <summary>
        /// Collects the mod ids of catalog entries and of ".idn-pack" files on disk, and asks the
        /// portal for their latest files unless the same set was asked for last time. RemoteByMod
        /// is emptied right away, so old remote data is not shown while the request runs.
        /// </summary>
        private void MaybeFetchAddonUpdates()
        {
            if (CatalogLoading) return;
            var addonsDir = ActiveAddonsDir();
            var mods = new List<string>();
            var seen = new Dictionary<string, bool>(StringComparer.Ordinal);
            if (AddonCatalog != null)
                for (var i = 0; i < AddonCatalog.Count; i++)
                {
                    var modId = AddonCatalog[i] != null ? ModIdOf(AddonCatalog[i].Id) : "";
                    if (string.IsNullOrEmpty(modId) || seen.ContainsKey(modId)) continue;
                    seen[modId] = true;
                    mods.Add(modId);
                }

            // A failure while scanning the folder keeps the mod ids collected so far.
            if (!string.IsNullOrEmpty(addonsDir) && Directory.Exists(addonsDir))
                try
                {
                    var dirs = Directory.GetDirectories(addonsDir);
                    for (var i = 0; i < dirs.Length; i++)
                    {
                        var f = Path.Combine(dirs[i], ".idn-pack");
                        if (!File.Exists(f)) continue;
                        var modId = ModIdOf(File.ReadAllText(f).Trim());
                        if (string.IsNullOrEmpty(modId) || seen.ContainsKey(modId)) continue;
                        seen[modId] = true;
                        mods.Add(modId);
                    }
                }
                catch
                {
                }

            // Sorting makes the key independent of the order found. It compares strings, so "100"
            // sorts before "99".
            mods.Sort(StringComparer.Ordinal);
            // At most 80 mod ids are sent: the first 80 in that ordinal order.
            if (mods.Count > 80) mods.RemoveRange(80, mods.Count - 80);
            var game = Channel == ChannelT12 ? "forever" : "335";
            // For example, mods 12 and 345 on the non-forever channel give the key "335:12,345".
            var key = game + ":" + String.Join(",", mods.ToArray());
            if (key == AddonUpdateKey) return;
            AddonUpdateKey = key;
            RemoteByMod = new Dictionary<string, CatalogAddon>(StringComparer.Ordinal);
            // With no mod ids, RemoteByMod stays empty and no request is made.
            if (mods.Count == 0) return;
            var seq = Interlocked.Increment(ref AddonUpdateSeq);
            var portal = PortalBase();
            var modsCsv = String.Join(",", mods.ToArray());
            ThreadPool.QueueUserWorkItem(delegate
            {
                var next = new Dictionary<string, CatalogAddon>(StringComparer.Ordinal);
                try
                {
                    var url = portal + "/api/addons/updates?game=" + game + "&mods=" + Uri.EscapeDataString(modsCsv);
                    var bytes = DownloadBytes(url, 60000);
                    var json = Encoding.UTF8.GetString(bytes);
                    var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                    var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                    var files = root != null ? AsList(root.ContainsKey("files") ? root["files"] : null) : null;
                    if (files != null)
                        foreach (var raw in files)
                        {
                            var row = raw as Dictionary<string, object>;
                            if (row == null) continue;
                            var it = new CatalogAddon();
                            it.Id = Str(row, "id");
                            it.Name = Str(row, "name");
                            it.Title = Str(row, "title");
                            it.Url = Str(row, "url");
                            it.FileId = Str(row, "file_id");
                            it.Folders = PlainNames(AsStringArray(row.ContainsKey("folders") ? row["folders"] : null));
                            if (!string.IsNullOrEmpty(it.Url) && it.Url.StartsWith("/")) it.Url = portal + it.Url;
                            if (string.IsNullOrEmpty(it.FileId)) it.FileId = FileIdFromUrl(it.Url);
                            // The mod id comes from a "cf-" numbered id, or else from the row's
                            // "mod_id" field. Rows without a mod id or a file id are dropped, and
                            // a later row for the same mod replaces an earlier one.
                            var modId = ModIdOf(it.Id);
                            if (string.IsNullOrEmpty(modId)) modId = Str(row, "mod_id");
                            if (string.IsNullOrEmpty(modId) || string.IsNullOrEmpty(it.FileId)) continue;
                            next[modId] = it;
                        }
                }
                catch
                {
                }

                // A failed request still publishes an empty map and redraws the list, unless the
                // handle is gone.
                if (!IsHandleCreated) return;
                BeginInvoke((Action)(() =>
                {
                    // An answer from a superseded request is discarded, so the map always matches
                    // the latest key.
                    if (seq != AddonUpdateSeq) return;
                    RemoteByMod = next;
                    RenderAddonCatalog();
                }));
            });
        }

        /// <summary>
        /// Accepts a name that can be used as one path segment under the addons folder.
        /// GetInvalidFileNameChars includes the path separators, and "." and ".." are refused.
        /// </summary>
        private static bool IsPlainName(string name)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name == "..") return false;
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Keeps only the valid folder names. A null input stays null, and an input with no valid
        /// names gives an empty array.
        /// </summary>
        private static string[] PlainNames(string[] names)
        {
            if (names == null) return null;
            var list = new List<string>();
            for (var i = 0; i < names.Length; i++)
                if (IsPlainName(names[i])) list.Add(names[i]);
            return list.ToArray();
        }

        /// <summary>
        /// Returns the number after a "cf-" prefix, matched case-insensitively after trimming, in
        /// canonical form. For example, " CF-0042 " gives "42". Other prefixes, non-numbers and
        /// values of 0 or below give "".
        /// </summary>
        private static string ModIdOf(string packId)
        {
            if (string.IsNullOrEmpty(packId)) return "";
            var id = packId.Trim();
            if (!id.StartsWith("cf-", StringComparison.OrdinalIgnoreCase)) return "";
            long mod;
            if (!long.TryParse(id.Substring(3), out mod) || mod <= 0) return "";
            return mod.ToString();
        }

        /// <summary>
        /// Takes the file id from a path whose third-to-last segment is "cf", after the query and
        /// trailing slashes are removed. For example, a URL ending in "/cf/123/4567?x=1" gives
        /// "4567". Anything else, or a last segment that is not positive, gives "".
        /// </summary>
        private static string FileIdFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            var q = url.IndexOf('?');
            if (q > -1) url = url.Substring(0, q);
            url = url.TrimEnd('/');
            var p = url.Split('/');
            if (p.Length < 3) return "";
            if (!String.Equals(p[p.Length - 3], "cf", StringComparison.OrdinalIgnoreCase)) return "";
            long f;
            if (!long.TryParse(p[p.Length - 1], out f) || f <= 0) return "";
            return f.ToString();
        }

        /// <summary>
        /// Reads the installed file id from ".idn-file" as a positive integer in canonical form. A
        /// missing, unreadable or invalid file gives "".
        /// </summary>
        private static string ReadIdnFile(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return "";
            try
            {
                var f = Path.Combine(dir, ".idn-file");
                if (!File.Exists(f)) return "";
                long n;
                if (!long.TryParse(File.ReadAllText(f).Trim(), out n) || n <= 0) return "";
                return n.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Finds the installed folder in this order: the folder named Name, then each listed folder
        /// (both must pass HasAddonToc), then any folder whose ".idn-pack" text equals Id
        /// case-insensitively. It returns "" when none matches or the addons folder is missing.
        /// </summary>
        private string FindInstalledDir(CatalogAddon it, string addonsDir)
        {
            if (it == null || string.IsNullOrEmpty(addonsDir) || !Directory.Exists(addonsDir)) return "";
            if (!string.IsNullOrEmpty(it.Name) && HasAddonToc(Path.Combine(addonsDir, it.Name)))
                return Path.Combine(addonsDir, it.Name);
            if (it.Folders != null)
                for (var i = 0; i < it.Folders.Length; i++)
                {
                    var f = it.Folders[i];
                    if (string.IsNullOrEmpty(f)) continue;
                    if (HasAddonToc(Path.Combine(addonsDir, f))) return Path.Combine(addonsDir, f);
                }

            try
            {
                var dirs = Directory.GetDirectories(addonsDir);
                for (var i = 0; i < dirs.Length; i++)
                {
                    var packFile = Path.Combine(dirs[i], ".idn-pack");
                    if (File.Exists(packFile) &&
                        String.Equals(File.ReadAllText(packFile).Trim(), it.Id, StringComparison.OrdinalIgnoreCase))
                        return dirs[i];
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Adds a muted text label 8 pixels below y and returns its bottom edge, so the caller can
        /// place controls under it.
        /// </summary>
        private int AddCatalogHint(string text, int w, int y)
        {
            var label = new Label();
            label.Text = text ?? "";
            label.ForeColor = Muted;
            label.BackColor = Color.FromArgb(18, 14, 16);
            label.Location = new Point(8, y + 8);
            label.Size = new Size(w, 48);
            AddonRows.Surface.Controls.Add(label);
            return label.Bottom;
        }

        /// <summary>
        /// Works like FindInstalledDir but only answers yes or no, and it is used before a removal.
        /// </summary>
        private bool CatalogAddonInstalled(CatalogAddon it, string addonsDir)
        {
            if (it == null || string.IsNullOrEmpty(addonsDir) || !Directory.Exists(addonsDir)) return false;
            if (HasAddonToc(Path.Combine(addonsDir, it.Name))) return true;
            if (it.Folders != null)
                for (var i = 0; i < it.Folders.Length; i++)
                {
                    var f = it.Folders[i];
                    if (string.IsNullOrEmpty(f)) continue;
                    if (HasAddonToc(Path.Combine(addonsDir, f))) return true;
                }

            try
            {
                var dirs = Directory.GetDirectories(addonsDir);
                for (var i = 0; i < dirs.Length; i++)
                {
                    var packFile = Path.Combine(dirs[i], ".idn-pack");
                    if (File.Exists(packFile) &&
                        string.Equals(File.ReadAllText(packFile).Trim(), it.Id, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Does nothing while an install is running. Removal runs on the UI thread and reports
        /// errors in a message box. An install captures the file id and URL, marks the addon busy,
        /// and downloads and unpacks it on a worker thread.
        /// </summary>
        private void ToggleCatalogAddon(CatalogAddon it, bool install)
        {
            if (it == null || !string.IsNullOrEmpty(InstallingAddonId)) return;
            var addonsDir = ActiveAddonsDir();
            if (string.IsNullOrEmpty(addonsDir))
            {
                MessageBox.Show(this, AddonPathMessage(), T["title"], MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!install)
            {
                try
                {
                    if (CatalogAddonInstalled(it, addonsDir)) RemoveCatalogAddon(it, addonsDir);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, T["title"], MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // The list is redrawn whether or not the removal succeeded, so it reflects what is
                // left on disk.
                RenderAddonCatalog();
                return;
            }

            var fileId = it.FileId;
            var url = it.Url;
            // This is set before the redraw so the row shows the installing text and other actions
            // are held back until the worker finishes.
            InstallingAddonId = it.Id;
            RenderAddonCatalog();
            ThreadPool.QueueUserWorkItem(delegate
            {
                Exception fail = null;
                try
                {
                    Directory.CreateDirectory(addonsDir);
                    var cacheDir = Path.Combine(AppDataDir, "cache");
                    Directory.CreateDirectory(cacheDir);
                    var zip = Path.Combine(cacheDir,
                        "catalog-" + string.Join("_", (it.Id ?? "").Split(Path.GetInvalidFileNameChars())) + ".zip");
                    DownloadFile(url, zip);
                    if (!LooksLikeZip(zip)) throw new Exception(T["addon_err_notzip"]);
                    // An expansion that reports no unpacked entries is treated as a failure with
                    // the empty-archive message.
                    var n = ExpandCatalogZip(zip, addonsDir, it.Id, it.Folders, fileId);
                    if (n < 1) throw new Exception(T["addon_err_empty"]);
                    ClearReadOnlyTree(addonsDir);
                }
                catch (Exception ex)
                {
                    fail = ex;
                }

                if (IsHandleCreated)
                    BeginInvoke((Action)(() =>
                    {
                        // The busy mark is cleared before the redraw, so every row can act again,
                        // and then any error is shown.
                        InstallingAddonId = "";
                        RenderAddonCatalog();
                        if (fail != null)
                            MessageBox.Show(this, fail.Message, T["title"], MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                    }));
                else InstallingAddonId = "";
            });
        }
    }
}
