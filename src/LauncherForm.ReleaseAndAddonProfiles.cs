/*
 * Manages the release pre-download, add-on profiles and translation loading for the launcher form,
 * with long-running work moved off the UI thread. RunReleasePreload picks and checks a target
 * folder on the UI thread, then a thread-pool worker fetches a signed manifest, downloads and
 * hash-checks the plan, installs base data, fetches extra files and checks the executable version.
 * Marker files in the target folder hold the plan hash, so a retry resumes and skips finished
 * stages. The add-on helpers replace, archive, date and migrate add-on folders, and they refuse
 * directory links. Shared flags such as Busy and InstallingAddonId stop new work from starting
 * while other work runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NorsaTra
{
    internal sealed partial class LauncherForm : Form
    {
        // ==================== i18n ====================

        private void MergeI18nJson(string path)
        {
            // The translation JSON embedded in the assembly wins; the file at path is read only
            // when the resource is missing, unreadable or empty.
            string raw = null;
            try
            {
                using (Stream strm = Assembly.GetExecutingAssembly().GetManifestResourceStream("NorsaTra.i18n.json"))
                {
                    if (strm != null) using (StreamReader sr = new StreamReader(strm, Encoding.UTF8)) raw = sr.ReadToEnd();
                }
            }
            catch { }
            if (string.IsNullOrEmpty(raw) && !string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try { raw = File.ReadAllText(path, Encoding.UTF8); } catch { }
            }
            // Nothing is merged unless the I18n table already exists, because new languages are
            // seeded from its "en" entry.
            if (string.IsNullOrEmpty(raw) || I18n == null) return;

            try
            {
                var ser = new JavaScriptSerializer();
                // Raises the serializer's default length limit so a large translation file still
                // deserializes.
                ser.MaxJsonLength = 16777216;
                Dictionary<string, object> root = ser.DeserializeObject(raw) as Dictionary<string, object>;
                if (root == null) return;

                // enBase is captured once, before the loop, so every new language is seeded from
                // the built-in English strings and not from another language merged earlier in the
                // same file.
                Dictionary<string, string> enBase = I18n.ContainsKey("en") ? I18n["en"] : null;
                foreach (KeyValuePair<string, object> pair in root)
                {
                    string lang = pair.Key;
                    Dictionary<string, object> entry = pair.Value as Dictionary<string, object>;
                    if (string.IsNullOrEmpty(lang) || entry == null) continue;

                    Dictionary<string, string> dict;
                    if (I18n.ContainsKey(lang)) dict = I18n[lang];
                    else
                    {
                        // A language that is not yet known starts as a copy of English, so any key
                        // the JSON leaves out still shows English text and not a missing entry.
                        dict = enBase != null ? CloneI18n(enBase) : new Dictionary<string, string>();
                        I18n[lang] = dict;
                    }

                    foreach (KeyValuePair<string, object> kv in entry)
                    {
                        string val = kv.Value != null ? Convert.ToString(kv.Value) : null;
                        // Null and empty values are skipped, so a blank entry in the JSON never
                        // erases an existing translation; non-string values are stored in their
                        // Convert.ToString form.
                        if (!string.IsNullOrEmpty(val)) dict[kv.Key] = val;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Makes a shallow copy so that later merges into a new language do not change the English
        /// dictionary it was seeded from.
        /// </summary>
        private static Dictionary<string, string> CloneI18n(Dictionary<string, string> src)
        {
            var d = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in src) d[kv.Key] = kv.Value;
            return d;
        }

        // ==================== JSON helpers ====================

        private static IList AsList(object o)
        {
            // Returns the value only when it is already an IList, such as the object[] or
            // ArrayList the serializer produces; any other type gives null, not an exception.
            if (o == null) return null;
            IList il = o as IList;
            if (il != null) return il;
            return null;
        }

        private static string[] AsStringArray(object o)
        {
            IList list = AsList(o);
            // An empty list is treated the same as a missing one and returns null, so callers only
            // need one check.
            if (list == null || list.Count == 0) return null;
            string[] a = new string[list.Count];
            // Null elements become empty strings, so the array never holds null.
            for (int i = 0; i < list.Count; i++) a[i] = Convert.ToString(list[i]) ?? "";
            return a;
        }

        internal static string Str(Dictionary<string, object> d, string key)
        {
            // Missing keys, null values and a null dictionary all give "", so manifest comparisons
            // like Str(manifest, "kind") != ... need no null checks.
            if (d == null || !d.ContainsKey(key) || d[key] == null) return "";
            return Convert.ToString(d[key]) ?? "";
        }

        private static Dictionary<string, object> Dict(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key)) return null;
            return d[key] as Dictionary<string, object>;
        }

        private static long ToLong(object o)
        {
            // Null gives 0, but a non-numeric string still throws from Convert.ToInt64.
            if (o == null) return 0;
            return Convert.ToInt64(o);
        }

        private string ReleaseText(string en, string uk, string ru)
        {
            // Any language code other than "uk" or "ru" gets the English text.
            if (Lang == "uk") return uk;
            if (Lang == "ru") return ru;
            return en;
        }

        private static string ResolveReleaseDownloadRoot(string selected)
        {
            selected = Path.GetFullPath(selected);
            // The selected folder is used as is when it already holds the plan marker or is itself
            // named Forever-Release-70532 (a trailing separator is trimmed first); otherwise the
            // subfolder is appended. Example: D:\Games gives D:\Games\Forever-Release-70532, while
            // D:\Games\Forever-Release-70532\ is kept.
            if (File.Exists(Path.Combine(selected, ".idn-release-plan")) ||
                string.Equals(Path.GetFileName(selected.TrimEnd(Path.DirectorySeparatorChar)), "Forever-Release-70532", StringComparison.OrdinalIgnoreCase))
                return selected;
            return Path.Combine(selected, "Forever-Release-70532");
        }

        private static void ValidateReleaseDownloadLocation(string root)
        {
            // The message strings thrown here are codes that ReleaseError turns into localized
            // text, so both methods must keep the same strings.
            string full = new DirectoryInfo(root).FullName;
            // Walks from root up to the drive root. Any existing ancestor that is a reparse point
            // is refused, and so is any ancestor other than root itself that holds .build.info, so
            // the download cannot land inside an existing game install.
            for (DirectoryInfo dir = new DirectoryInfo(root); dir != null; dir = dir.Parent)
            {
                if (dir.Exists && ((dir.Attributes & FileAttributes.ReparsePoint) != 0))
                    throw new InvalidOperationException("release-location-link");
                if (dir.FullName != full &&
                    File.Exists(Path.Combine(dir.FullName, ".build.info")))
                    throw new InvalidOperationException("release-location-game");
            }
            // Root itself is refused when it holds a _classic_beta_ folder or when
            // ForeverCdnUpdate.IsSharedBattleNet reports it.
            if (Directory.Exists(Path.Combine(root, "_classic_beta_")) ||
                ForeverCdnUpdate.IsSharedBattleNet(root))
                throw new InvalidOperationException("release-location-game");
            // A non-empty folder is accepted only when it carries the plan marker from an earlier
            // pre-download, so the launcher never writes into a folder it did not create.
            if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length > 0 &&
                !File.Exists(Path.Combine(root, ".idn-release-plan")))
                throw new InvalidOperationException("release-location-owned");
        }

        private string ReleaseError(Exception ex)
        {
            // Known codes and access-denied errors get localized advice; any other exception shows
            // its raw message.
            if (ex.Message == "release-location-link")
                return ReleaseText("Choose a local folder outside OneDrive or directory links.", "Оберіть локальну папку поза OneDrive та посиланнями на інші папки.", "Выберите локальную папку вне OneDrive и ссылок на другие папки.");
            if (ex.Message == "release-location-game")
                return ReleaseText("Choose a location outside the existing game folder. For example, select D:\\Games.", "Оберіть місце поза папкою наявної гри. Наприклад, D:\\Games.", "Выберите место вне папки существующей игры. Например, D:\\Games.");
            if (ex.Message == "release-location-owned")
                return ReleaseText("This folder contains another installation. Select an empty folder or your previous Forever release download.", "У цій папці інше встановлення. Оберіть порожню папку або папку попереднього завантаження релізу Forever.", "В этой папке другая установка. Выберите пустую папку или папку предыдущей загрузки релиза Forever.");
            if (ex is UnauthorizedAccessException)
                return ReleaseText("Windows denied access to this folder. Choose a writable folder such as D:\\Games.", "Windows заборонила запис у цю папку. Оберіть доступну папку, наприклад D:\\Games.", "Windows запретила запись в эту папку. Выберите доступную папку, например D:\\Games.");
            if (ex.Message == "CANCELLED")
                return T["status_cancelled"];
            return ex.Message;
        }

        private void SetReleaseWaiting(bool waiting)
        {
            // Called from worker threads as well, so the call is posted to the UI thread before
            // the progress bar is touched.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool>(SetReleaseWaiting), waiting);
                return;
            }
            Progress.Style = waiting ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            // Set every time, but it only has a visible effect while the style is Marquee.
            Progress.MarqueeAnimationSpeed = 35;
        }

        private void ReleasePhase(string message)
        {
            // Every phase switches the bar to marquee until a progress report arrives, shows the
            // message and writes it to the log file.
            SetReleaseWaiting(true);
            SetStatus(message);
            ReleaseLog(message);
        }

        private void ReleaseLog(string message)
        {
            try
            {
                // Appends a UTC round-trip timestamp and the message; any I/O failure is swallowed
                // so logging can never abort a download.
                File.AppendAllText(Path.Combine(AppDataDir, "forever-release.log"),
                    DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
            }
            catch { }
        }

        private void RunReleasePreload()
        {
            // Ignored while other work runs, so two downloads never share the same state.
            if (Busy) return;
            string root;
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                if (!string.IsNullOrEmpty(PathForeverRelease) && Directory.Exists(PathForeverRelease))
                    dlg.SelectedPath = PathForeverRelease;
                dlg.Description = ReleaseText(
                    "Choose a download location. A separate Forever-Release-70532 folder will be created. Playing on NorsaTra still requires the beta; release support is being prepared.",
                    "Оберіть місце завантаження. Буде створена окрема папка Forever-Release-70532. Для гри на NorsaTra поки потрібна бета; підтримка релізу готується.",
                    "Выберите место загрузки. Будет создана отдельная папка Forever-Release-70532. Для игры на NorsaTra пока нужна бета; поддержка релиза готовится.");
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The dialog is disposed before any validation runs; root is resolved from the
                // chosen folder as described in ResolveReleaseDownloadRoot.
                root = ResolveReleaseDownloadRoot(dlg.SelectedPath);
            }
            try
            {
                // On the UI thread, the location is checked, the folder is created and a uniquely
                // named probe file is written and deleted, so a read-only or denied folder is
                // reported at once before any background work starts.
                ValidateReleaseDownloadLocation(root);
                Directory.CreateDirectory(root);
                string probe = Path.Combine(root, ".idn-write-check-" + Guid.NewGuid().ToString("N"));
                using (File.Create(probe)) { }
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ReleaseError(ex), T["title"], MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The transfer state is reset and the form is marked busy before the worker is queued;
            // the worker's finally block is what clears Busy again.
            Xfer.Reset();
            SetBusy(true);
            SetProgress(0);
            SetStats("");
            ReleasePhase(ReleaseText("Preparing Forever 70532 download…", "Підготовка завантаження Forever 70532…", "Подготовка загрузки Forever 70532…"));
            ReleaseLog("Launcher " + Version + "; target=" + root);
            string completedStatus = ReleaseText("Forever 70532 pre-download finished. Keep playing with the beta until release support is announced. Files: ",
                "Forever 70532 завантажено. До оголошення підтримки релізу грайте через бету. Файли: ",
                "Forever 70532 загружен. До объявления поддержки релиза играйте через бету. Файлы: ");
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    ReleasePhase(ReleaseText("Checking the signed download catalog…", "Перевірка підписаного каталогу завантаження…", "Проверка подписанного каталога загрузки…"));
                    // The manifest must describe exactly this pre-download: kind, product and
                    // build must match, and launch_enabled must be present and false. Any other
                    // manifest is rejected before anything is written to disk.
                    Dictionary<string, object> manifest = GetSignedManifest(ReleasePreloadUrl, LoadPublicPem(), 90000);
                    if (Str(manifest, "kind") != "forever-release-predownload" || Str(manifest, "product") != "wowf" ||
                        Str(manifest, "build") != "1.60.1.70532" || !manifest.ContainsKey("launch_enabled") ||
                        Convert.ToBoolean(manifest["launch_enabled"]))
                        throw new InvalidOperationException("Unsupported release manifest");
                    string planHash = Str(manifest, "plan_sha256");
                    // A missing plan_size key throws here and is reported through the same catch
                    // as every other failure.
                    long planSize = Convert.ToInt64(manifest["plan_size"]);
                    // The plan hash must be 64 characters, the length of a hex SHA-256, and the
                    // size must be positive.
                    if (planHash.Length != 64 || planSize <= 0) throw new InvalidOperationException("Invalid release plan");
                    string planMarker = Path.Combine(root, ".idn-release-plan");
                    // The location is checked again on the worker, since the folder may have
                    // changed since the dialog. A non-empty folder is now accepted only when its
                    // marker matches this manifest's plan hash, so a download made from a
                    // different plan is not reused.
                    ValidateReleaseDownloadLocation(root);
                    if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length > 0 &&
                        (!File.Exists(planMarker) || File.ReadAllText(planMarker).Trim() != planHash))
                        throw new InvalidOperationException("release-location-owned");
                    if (Directory.Exists(Path.Combine(root, "_classic_beta_")) || ForeverCdnUpdate.IsSharedBattleNet(root))
                        throw new InvalidOperationException("Keep the release download separate from the beta.");
                    Directory.CreateDirectory(root);
                    // The marker is written before any large download, so a retry or a second run
                    // recognizes the partly filled folder as its own.
                    File.WriteAllText(planMarker, planHash, Encoding.ASCII);
                    // Saving the path is posted to the UI thread, so the folder is remembered even
                    // if a later step fails.
                    BeginInvoke(new Action(delegate { PathForeverRelease = root; SaveState(); }));
                    string planFile = Path.Combine(root, "release-download.plan");
                    ReleasePhase(ReleaseText("Checking the download plan…", "Перевірка плану завантаження…", "Проверка плана загрузки…"));
                    // The plan is downloaded only when the local copy is missing or differs in
                    // size or hash; after the download both are checked again and a mismatch
                    // aborts.
                    if (!File.Exists(planFile) || new FileInfo(planFile).Length != planSize || ForeverCdnUpdate.Sha256(planFile) != planHash)
                    {
                        TransferMeter meter = new TransferMeter();
                        string planTitle = ReleaseText("Downloading the plan for Forever 70532", "Завантаження плану Forever 70532", "Загрузка плана Forever 70532");
                        DownloadFile(Str(manifest, "plan_url"), planFile, delegate(long got, long total)
                        {
                            // Called on each progress callback, so a pause takes effect
                            // mid-transfer; a total of zero or less is replaced by the manifest's
                            // plan size.
                            Xfer.WaitIfPaused();
                            ReportTransfer(planTitle, got, total > 0 ? total : planSize, meter, false);
                        });
                        ReleasePhase(ReleaseText("Verifying the download plan…", "Перевірка цілісності плану завантаження…", "Проверка целостности плана загрузки…"));
                        if (new FileInfo(planFile).Length != planSize || ForeverCdnUpdate.Sha256(planFile) != planHash)
                            throw new InvalidOperationException("Release plan checksum mismatch");
                    }
                    string dataDir = Path.Combine(root, "Data", "data");
                    string baseMarker = Path.Combine(root, ".idn-release-data-complete");
                    // The base data stage is skipped when its completion marker holds this plan's
                    // hash, which makes a rerun after a later failure resume past the largest
                    // download.
                    if (!File.Exists(baseMarker) || File.ReadAllText(baseMarker).Trim() != planHash)
                    {
                        ReleasePhase(T["status_disk_check"]);
                        long existing = 0;
                        if (Directory.Exists(dataDir))
                            foreach (string f in Directory.GetFiles(dataDir, "data.*")) existing += new FileInfo(f).Length;
                        // Only the bytes still missing are required, plus a 2 GiB margin. Example:
                        // installed_bytes of 100 GiB with 40 GiB of data.* files already present
                        // needs 60 + 2 = 62 GiB free on the target drive.
                        long required = Math.Max(0, Convert.ToInt64(manifest["installed_bytes"]) - existing) + (2L << 30);
                        if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < required)
                            throw new InvalidOperationException(T["err_forever_disk"]);
                        TransferMeter meter = new TransferMeter();
                        ReleasePhase(ReleaseText("Connecting to the game CDN…", "Підключення до CDN гри…", "Подключение к CDN игры…"));
                        ForeverCdnUpdate.InstallBase(root, planFile, manifest["cdn"] as IList,
                            delegate { Xfer.WaitIfPaused(); },
                            delegate(long got, long total) { ReportTransfer("Forever 70532", got, total, meter, false); },
                            delegate(string line) { ReleaseLog(line); });
                        // Written only after InstallBase returns without throwing, so a failed
                        // install is tried again on the next run.
                        File.WriteAllText(baseMarker, planHash, Encoding.ASCII);
                    }
                    ReleasePhase(ReleaseText("Downloading and checking game components…", "Завантаження та перевірка компонентів гри…", "Загрузка и проверка компонентов игры…"));
                    // This stage runs on every pass, even when the base data was already complete.
                    ForeverCdnUpdate.DownloadOurFiles(root, manifest,
                        delegate { Xfer.WaitIfPaused(); },
                        delegate(string line) { ReleaseLog(line); });
                    string wowfDir = Path.Combine(root, "Data", "wowf");
                    Directory.CreateDirectory(wowfDir);
                    // Every .idx file from Data\data is copied into Data\wowf, replacing older
                    // copies.
                    foreach (string idx in Directory.GetFiles(dataDir, "*.idx"))
                        File.Copy(idx, Path.Combine(wowfDir, Path.GetFileName(idx)), true);
                    string exe = Path.Combine(root, "_forever_", "Wow.exe");
                    // The downloaded Wow.exe must report a file version containing the expected
                    // build; a missing version string counts as a mismatch.
                    if ((FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "").IndexOf("1.60.1.70532", StringComparison.Ordinal) < 0)
                        throw new InvalidOperationException("Release executable version mismatch");
                    File.WriteAllText(Path.Combine(root, ".idn-release-predownload-complete"), planHash, Encoding.ASCII);
                    BeginInvoke(new Action(delegate { PathForeverRelease = root; SaveState(); }));
                    // An add-on sync failure is only logged, so it does not turn a finished game
                    // download into an error.
                    try { SyncForeverRequiredAddons(Path.Combine(root, "_forever_")); }
                    catch (Exception addonEx) { ReleaseLog("Game download complete; addon sync failed: " + addonEx.Message); }
                    SetProgress(100);
                    SetStatus(completedStatus + root);
                    ReleaseLog(completedStatus + root);
                }
                catch (Exception ex)
                {
                    LogSync("forever-release", ex);
                    ReleaseLog(ex.ToString());
                    string message = ReleaseError(ex);
                    SetStatus(message);
                    // Cancellation shows only the status text. The error dialog is posted only
                    // while the form's window still exists, because BeginInvoke needs a live
                    // handle.
                    if (ex.Message != "CANCELLED" && IsHandleCreated && !IsDisposed)
                    {
                        BeginInvoke(new Action(delegate
                        {
                            MessageBox.Show(this, message + Environment.NewLine + Environment.NewLine +
                                ReleaseText("Details: ", "Деталі: ", "Подробности: ") + Path.Combine(AppDataDir, "forever-release.log"),
                                T["title"], MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }));
                    }
                }
                finally { SetReleaseWaiting(false); SetBusy(false); }
            });
        }

        private void InitAddonProfiles()
        {
            // The profile list starts with only the Forever entry selected. The handler reads
            // index 1 as the release profile and ignores changes made while busy or while an
            // add-on is installing.
            CmbAddonProfile = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(20, 454), Size = new Size(150, 26) };
            CmbAddonProfile.Items.Add("Forever");
            CmbAddonProfile.SelectedIndex = 0;
            CmbAddonProfile.SelectedIndexChanged += delegate
            {
                if (!string.IsNullOrEmpty(InstallingAddonId) || Busy) return;
                ReleaseAddons = CmbAddonProfile.SelectedIndex == 1;
                SaveState();
                ResetAddonProfileCatalog();
            };
            BtnAddonProfilePath = MakeGhostButton("", 180, 454, 110, 32);
            BtnAddonProfilePath.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Forever 70532: select the folder containing _forever_ or Wow.exe";
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    string candidate = dlg.SelectedPath;
                    // Picking the _forever_ folder itself is accepted by moving up to its parent,
                    // so either level works.
                    if (string.Equals(Path.GetFileName(candidate), "_forever_", StringComparison.OrdinalIgnoreCase))
                        candidate = Path.GetDirectoryName(candidate);
                    string flavor = Path.Combine(candidate, "_forever_", ".flavor.info");
                    // The client is accepted only when _forever_\Wow.exe exists and .flavor.info
                    // contains "wowf"; otherwise the choice is rejected and nothing is saved.
                    if (!File.Exists(Path.Combine(candidate, "_forever_", "Wow.exe")) || !File.Exists(flavor) ||
                        File.ReadAllText(flavor).IndexOf("wowf", StringComparison.Ordinal) < 0)
                    {
                        MessageBox.Show(this, "Select the Forever release client (wowf).", T["title"]);
                        return;
                    }
                    PathForeverRelease = candidate;
                    ReleaseAddons = true;
                    CmbAddonProfile.SelectedIndex = 1;
                    SaveState();
                    ResetAddonProfileCatalog();
                }
            };
            BtnAddonMigrate = MakeGhostButton("", 300, 454, 140, 32);
            BtnAddonMigrate.Click += delegate { MigrateBetaAddons(); };
            PanelAddons.Controls.Add(CmbAddonProfile);
            PanelAddons.Controls.Add(BtnAddonProfilePath);
            PanelAddons.Controls.Add(BtnAddonMigrate);
        }
        private void UpdateAddonProfileControls()
        {
            if (CmbAddonProfile == null) return;
            // The three controls are always hidden here. The combo box and path button are enabled
            // only when idle on the T12 channel, and the migrate button is always disabled.
            bool isT12 = Channel == ChannelT12;
            CmbAddonProfile.Visible = false;
            BtnAddonProfilePath.Visible = false;
            BtnAddonMigrate.Visible = false;
            bool idle = !Busy && string.IsNullOrEmpty(InstallingAddonId);
            CmbAddonProfile.Enabled = BtnAddonProfilePath.Enabled = idle && isT12;
            BtnAddonMigrate.Enabled = false;
        }
        private void ResetAddonProfileCatalog()
        {
            // AddonUpdateKey is cleared and RemoteByMod is replaced with an empty ordinal-keyed
            // map before the refresh, so the list is rebuilt for the profile now chosen. The
            // sequence counter is bumped atomically.
            Interlocked.Increment(ref AddonUpdateSeq);
            AddonUpdateKey = "";
            RemoteByMod = new Dictionary<string, CatalogAddon>(StringComparer.Ordinal);
            RefreshAddonList();
        }
        private void RunAddonProfileSync()
        {
            // Other channels and the beta profile use the normal sync; only the T12 channel with
            // the release profile syncs the Forever client's required add-ons.
            if (Channel != ChannelT12 || !ReleaseAddons) { RunSync(false); return; }
            if (Busy || !string.IsNullOrEmpty(InstallingAddonId)) return;
            string root = ForeverClientDirForAddons();
            // The folder counts as a client when it has Wow.exe or when HasWowB accepts it;
            // otherwise the path help message is shown and nothing starts.
            if (string.IsNullOrEmpty(root) || (!File.Exists(Path.Combine(root, "Wow.exe")) && !HasWowB(root)))
            { MessageBox.Show(this, AddonPathMessage(), T["title"]); return; }
            SetBusy(true);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { SyncForeverRequiredAddons(root); SetStatus(T["status_client_ok"]); }
                catch (Exception ex) { SetStatus(ex.Message); }
                finally { BeginInvoke(new Action(delegate { SetBusy(false); ResetAddonProfileCatalog(); })); }
            });
        }
        private static bool HasAddonToc(string dir)
        {
            if (!Directory.Exists(dir)) return false;
            // A folder counts as an add-on when it holds a .toc named after itself or a suffixed
            // one. Example: folder Foo with Foo.toc or Foo_Mainline.toc.
            string n = Path.GetFileName(dir);
            return File.Exists(Path.Combine(dir, n + ".toc")) ||
                   Directory.GetFiles(dir, n + "_*.toc").Length > 0;
        }
        private static bool IsNewerAddonFile(string local, string remote)
        {
            long localId, remoteId;
            // Both values must parse as integers, so the comparison is numeric. Example: local
            // "95" and remote "120" give true, where a string comparison would not; any unparsable
            // value gives false.
            return long.TryParse(local, out localId) && long.TryParse(remote, out remoteId) && remoteId > localId;
        }
        private static Dictionary<string, string> ReadAddonHistory(string dir)
        {
            // A missing, unreadable or malformed history file, or one holding JSON null, yields an
            // empty dictionary and not an error.
            try { return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(dir, ".idn-history.json"))) ?? new Dictionary<string, string>(); }
            catch { return new Dictionary<string, string>(); }
        }
        private static void SaveAddonHistory(string dir, Dictionary<string, string> history, bool existed, bool changed)
        {
            string now = DateTime.UtcNow.ToString("o");
            // installed_at is stamped only on a first install and is never overwritten; updated_at
            // is stamped only when an existing folder really changed.
            if (!existed && !history.ContainsKey("installed_at")) history["installed_at"] = now;
            if (existed && changed) history["updated_at"] = now;
            File.WriteAllText(Path.Combine(dir, ".idn-history.json"), new JavaScriptSerializer().Serialize(history));
        }
        private static void ReplaceAddonFolder(string source, string dest, string packId, string fileId)
        {
            bool existed = Directory.Exists(dest);
            // A linked add-on folder is refused, so the later move and recursive delete never act
            // on a link.
            if (existed && (File.GetAttributes(dest) & FileAttributes.ReparsePoint) != 0) throw new IOException("Addon directory is a link");
            // History is read from the current folder before the swap, so the earlier install
            // dates carry over into the new copy.
            Dictionary<string, string> history = ReadAddonHistory(dest);
            string temp = dest + ".idn-new-" + Guid.NewGuid().ToString("N"), old = dest + ".idn-old-" + Guid.NewGuid().ToString("N");
            try
            {
                // The new copy is built fully in a uniquely named sibling folder with its markers
                // and history, so the live folder is untouched until the swap.
                CopyDir(source, temp);
                if (packId != null) WritePackMarkers(temp, packId, fileId);
                SaveAddonHistory(temp, history, existed, true);
                // The swap moves the old folder aside and then moves the new one into place. If
                // the second move fails, the old folder is moved back before the error is
                // rethrown, so the add-on is not left missing.
                if (existed) Directory.Move(dest, old);
                try { Directory.Move(temp, dest); }
                catch { if (existed && !Directory.Exists(dest)) Directory.Move(old, dest); throw; }
                if (Directory.Exists(old)) Directory.Delete(old, true);
            }
            finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
        }
        internal static void ArchiveReplacedAddons(string wowRoot, string installedName, IList names)
        {
            if (names == null) return;
            string addonsDir = Path.Combine(wowRoot, "Interface", "AddOns");
            string installed = Path.Combine(addonsDir, installedName);
            // Nothing is archived unless the new add-on is really in place with a .toc and an
            // .idn-version marker, so a failed install never moves other add-ons away.
            if (!HasAddonToc(installed) || !File.Exists(Path.Combine(installed, ".idn-version"))) return;
            string backupRoot = Path.Combine(wowRoot, "Interface", "NorsaTraAddonBackups");
            foreach (object raw in names)
            {
                string name = raw as string;
                // Names must be 1 to 80 letters, digits, underscores or hyphens, which keeps them
                // from reaching outside the AddOns folder; protected add-ons and the installed one
                // are skipped.
                if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name, @"\A[A-Za-z0-9_\-]{1,80}\z") ||
                    IsProtectedAddon(name) || string.Equals(name, installedName, StringComparison.OrdinalIgnoreCase)) continue;
                string dir = Path.Combine(addonsDir, name);
                // Only folders carrying .idn-version, and that are not links, are moved.
                if (!File.Exists(Path.Combine(dir, ".idn-version")) || (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue;
                Directory.CreateDirectory(backupRoot);
                if ((File.GetAttributes(backupRoot) & FileAttributes.ReparsePoint) != 0) throw new IOException("Addon backup directory is a link.");
                // Each archived folder gets a GUID suffix, so archiving the same name twice never
                // collides in the backup folder.
                Directory.Move(dir, Path.Combine(backupRoot, name + "-" + Guid.NewGuid().ToString("N")));
            }
        }

        private string AddonDates(CatalogAddon it)
        {
            if (it == null || !it.Installed) return "";
            Dictionary<string, string> history = ReadAddonHistory(FindInstalledDir(it, ActiveAddonsDir()));
            string result = "";
            // Dates appear in a fixed order (installed, updated, copied); missing or unparsable
            // entries are skipped. Example: " · Installed <date> · Updated <date>", shown in local
            // time in the short "g" format.
            string[] keys = new[] { "installed_at", "updated_at", "migrated_at" };
            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i];
                DateTime value;
                if (!history.ContainsKey(key) || !DateTime.TryParse(history[key], null, System.Globalization.DateTimeStyles.RoundtripKind, out value)) continue;
                string label = key == "installed_at" ? ReleaseText("Installed", "Встановлено", "Установлено") :
                    key == "updated_at" ? ReleaseText("Updated", "Оновлено", "Обновлено") : ReleaseText("Copied", "Скопійовано", "Скопировано");
                result += " · " + label + " " + value.ToLocalTime().ToString("g");
            }
            return result;
        }

        private void MigrateBetaAddons()
        {
            // Runs only when idle, with the release profile chosen and a release client path set;
            // the beta path is resolved through ResolveForeverBeta.
            if (Busy || !string.IsNullOrEmpty(InstallingAddonId) || !ReleaseAddons || string.IsNullOrEmpty(PathForeverRelease)) return;
            string beta = ResolveForeverBeta(PathT12);
            if (string.IsNullOrEmpty(beta)) { SetStatus(T["addons_path_empty"]); return; }
            string source = Path.Combine(beta, "Interface", "AddOns"), target = ActiveAddonsDir();
            if (!Directory.Exists(source) || string.IsNullOrEmpty(target)) return;
            SetBusy(true);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Directory.CreateDirectory(target);
                    int copied = 0;
                    foreach (string dir in Directory.GetDirectories(source))
                    {
                        if (!HasAddonToc(dir) || (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue;
                        string name = Path.GetFileName(dir), dest = Path.Combine(target, name);
                        // An add-on that already exists in the release client is skipped, so the
                        // user's release copies are never overwritten.
                        if (Directory.Exists(dest)) continue;
                        // The whole tree is scanned for links before copying. The first link
                        // aborts the whole migration, while add-ons copied before it stay in
                        // place.
                        foreach (string item in Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories))
                        {
                            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("Addon contains a link: " + name);
                        }
                        CopyDir(dir, dest);
                        Dictionary<string, string> history = ReadAddonHistory(dest);
                        // migrated_at is added to any history copied along with the add-on, and
                        // AddonDates shows it as the copied date.
                        history["migrated_at"] = DateTime.UtcNow.ToString("o");
                        File.WriteAllText(Path.Combine(dest, ".idn-history.json"), new JavaScriptSerializer().Serialize(history));
                        copied++;
                    }
                    SetStatus(ReleaseText("Copied addons: ", "Скопійовано додатки: ", "Скопированы дополнения: ") + copied);
                }
                catch (Exception ex) { SetStatus(ex.Message); }
                finally { BeginInvoke(new Action(delegate { SetBusy(false); ResetAddonProfileCatalog(); })); }
            });
        }
    }
}
