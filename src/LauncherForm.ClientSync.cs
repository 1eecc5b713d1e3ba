/*
 * Keeps a game client install in step with a signed server manifest. SyncClient fetches the
 * manifest and checks that the folder matches the chosen channel. When the HD client is needed, it
 * downloads it through an aria2 torrent session, then writes the realm list, syncs add-ons and
 * applies client file tweaks. SyncHdTorrent drives that session: it polls status every half
 * second, resumes after network drops and fails when progress stalls. RemoveRetiredAddons and
 * SyncManifestAddons only delete or mark add-ons that carry a .idn-version marker, and the Forever
 * check repairs the extra build's files on a worker thread. ActiveAria, ActiveAriaGid and the
 * TorrentResume* fields are shared state, and they must be set before a resume can work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Linq;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace NorsaTra
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Deletes add-on folders listed under the manifest's "remove" key, plus their
        /// SavedVariables files in every account folder under WTF/Account. Does nothing while
        /// either game build is running. Only folders holding a .idn-version marker are touched, so
        /// add-ons without that marker stay.
        /// </summary>
        private void RemoveRetiredAddons(string wowRoot, Dictionary<string, object> manifest)
        {
            if (String.IsNullOrEmpty(wowRoot) || manifest == null || !manifest.ContainsKey("remove"))
                return;
            if (IsWowBRunning() || ForeverExeRunning())
                return;
            IList removeList = AsList(manifest["remove"]);
            if (removeList == null)
                return;
            string addonsRoot = Path.Combine(wowRoot, "Interface", "AddOns");
            foreach (object removeName in removeList)
            {
                string name = removeName as string;
                // The pattern allows only letters, digits, underscore and hyphen, so an entry such
                // as "..\x" cannot point outside AddOns. Protected add-ons are skipped even when
                // listed.
                if (String.IsNullOrEmpty(name) || !Regex.IsMatch(name, "^[A-Za-z0-9_\\-]+$") || IsProtectedAddon(name))
                    continue;
                string path = Path.Combine(addonsRoot, name);
                if (!File.Exists(Path.Combine(path, ".idn-version")))
                    continue;
                try
                {
                    // A failed recursive delete is swallowed, and the loop still goes on to the
                    // saved variables.
                    Directory.Delete(path, true);
                }
                catch { }
                string accountRoot = Path.Combine(wowRoot, "WTF", "Account");
                if (!Directory.Exists(accountRoot))
                    continue;
                foreach (string acct in Directory.GetDirectories(accountRoot))
                {
                    string sv = Path.Combine(acct, "SavedVariables");
                    // Both the live file and its backup are removed: for name "Foo" that is
                    // Foo.lua and Foo.lua.bak.
                    string[] svFiles = new string[] { name + ".lua", name + ".lua.bak" };
                    foreach (string svName in svFiles)
                    {
                        string svPath = Path.Combine(sv, svName);
                        if (!File.Exists(svPath))
                            continue;
                        try
                        {
                            File.Delete(svPath);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Downloads, verifies and unpacks each manifest add-on meant for the current build. With
        /// foreverOnly, only entries whose audience is "forever" are handled; otherwise those are
        /// skipped, and "gm" entries are always skipped. An empty list throws for the main build
        /// but is a no-op for the Forever build. A bad name or a hash mismatch throws, which stops
        /// the rest of the list.
        /// </summary>
        private void SyncManifestAddons(string wowRoot, Dictionary<string, object> manifest, string baseUrl, bool verifyClientFiles, bool foreverOnly)
        {
            string addonsRoot = Path.Combine(wowRoot, "Interface", "AddOns");
            Directory.CreateDirectory(addonsRoot);
            string cacheDir = Path.Combine(AppDataDir, "cache");
            Directory.CreateDirectory(cacheDir);
            IList addonList = AsList(manifest["addons"]);
            if (addonList == null || addonList.Count == 0) {
                if (!foreverOnly)
                    throw new Exception(T["err_manifest"]);
                return;
            }

            foreach (object item in addonList) {
                Dictionary<string, object> addon = item as Dictionary<string, object>;
                if (addon == null)
                    continue;
                string audience = Str(addon, "audience");
                if (audience == "gm")
                    continue;
                if (foreverOnly) {
                    if (audience != "forever")
                        continue;
                } else if (audience == "forever") {
                    continue;
                }
                string name = Str(addon, "name");
                if (!Regex.IsMatch(name, "^[A-Za-z0-9_\\-]+$"))
                    throw new Exception("Invalid addon name: " + name);
                string versionFile = Path.Combine(addonsRoot, name, ".idn-version");
                string desired = Str(addon, "version");
                string tocPath = Path.Combine(addonsRoot, name, name + ".toc");
                // Fast path for when no verification is asked for. An add-on is left alone if its
                // marker text equals the manifest version and its .toc exists. A read error falls
                // through to a reinstall.
                if (!verifyClientFiles && File.Exists(versionFile) && File.Exists(tocPath)) {
                    try {
                        if (File.ReadAllText(versionFile).Trim() == desired)
                            continue;
                    } catch { }
                }
                string url = Str(addon, "url");
                // Relative URLs are joined to baseUrl with one slash: base "B" and url "/a/x.zip"
                // give "B/a/x.zip".
                string zipUrl = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : baseUrl + "/" + url.TrimStart('/');
                string sha = Str(addon, "sha256").ToLowerInvariant();
                // The cache name carries the version, so a cached zip of the same version whose
                // hash still matches is reused without downloading.
                string zipPath = Path.Combine(cacheDir, name + "-" + desired + ".zip");
                bool need = true;
                if (File.Exists(zipPath) && Sha256File(zipPath) == sha)
                    need = false;
                if (need) {
                    long addonSize = ToLong(addon.ContainsKey("size") ? addon["size"] : 0);
                    TransferMeter meter = new TransferMeter();
                    string headline = string.Format(T["status_addon_dl"], name);
                    DownloadFile(zipUrl, zipPath, delegate(long recv, long total) {
                        // When the server sends no length, the manifest size is used as the
                        // progress total. If both are missing, the reported total is kept.
                        long t = total > 0 ? total : (addonSize > 0 ? addonSize : total);
                        ReportTransfer(headline, recv, t, meter, false);
                    });
                    // The final report with done set marks the transfer finished at the manifest
                    // size, or at zero when that size is unknown.
                    ReportTransfer(headline, addonSize > 0 ? addonSize : 0L, addonSize, meter, true);
                }
                // Checked again after both download and reuse. A bad zip is deleted so the next
                // run fetches it anew.
                if (Sha256File(zipPath) != sha) {
                    try {
                        File.Delete(zipPath);
                    } catch { }
                    throw new Exception(string.Format(T["err_hash"], name));
                }
                // The Forever build checks IsWowBRunning and the main build checks IsWowRunning.
                // While that client runs, install is skipped and the verified zip waits in the
                // cache for a later sync.
                bool wowRunningForAddon = foreverOnly ? IsWowBRunning() : IsWowRunning();
                if (!wowRunningForAddon) {
                    SetStatus("Installing " + name + "...");
                    string localVersion = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "";
                    // History is read before unpacking because the unpack may replace the add-on
                    // folder and its .idn-history.json.
                    Dictionary<string, string> savedHistory = ReadAddonHistory(Path.Combine(addonsRoot, name));
                    ExpandAddonZipSafe(zipPath, addonsRoot, name);
                    // History is restored only on a same-version reinstall, such as a verify run.
                    // After a version change, the file from the new zip is kept.
                    if (localVersion == desired && savedHistory.Count > 0) {
                        File.WriteAllText(Path.Combine(addonsRoot, name, ".idn-history.json"),
                            new JavaScriptSerializer().Serialize(savedHistory));
                    }
                    // The marker is written last, so an unpack that throws leaves the old marker
                    // or none, and the add-on is retried next time.
                    File.WriteAllText(Path.Combine(addonsRoot, name, ".idn-version"), desired);
                    object replacesObj;
                    // Older add-ons named in "replaces" are archived only for the Forever build
                    // and only while its exe is not running.
                    if (foreverOnly && !ForeverExeRunning() && addon.TryGetValue("replaces", out replacesObj))
                        ArchiveReplacedAddons(wowRoot, name, AsList(replacesObj));
                }
            }
        }

        /// <summary>
        /// Base of the client manifest's relative add-on and file URLs.
        /// </summary>
        private string ClientManifestBaseUrl(Dictionary<string, object> manifest)
        {
            string baseUrl = Str(manifest, "base_url");
            // Without base_url, URLs resolve against portal_url plus "/client". The trailing slash
            // is trimmed so later joins add exactly one.
            if (String.IsNullOrEmpty(baseUrl))
                baseUrl = Str(Config, "portal_url").TrimEnd('/') + "/client";
            return baseUrl.TrimEnd('/');
        }

        /// <summary>
        /// Runs a full sync for the selected channel and returns the client root to use. That root
        /// can differ from wowRoot when the HD client is downloaded into its own folder. Order:
        /// manifest and client files first, then the required exe check, realm list, add-on
        /// settings and add-ons. File tweaks come last, and only while the game is closed.
        /// </summary>
        private string SyncClient(string wowRoot, bool verifyClientFiles)
        {
            SetStatus(T["status_syncing"]);
            // The public key read by LoadPublicPem is passed in with the manifest URL from Config.
            Dictionary<string, object> manifest = GetSignedManifest(Str(Config, "manifest_url"), LoadPublicPem(), 90000);
            string baseUrl = ClientManifestBaseUrl(manifest);

            bool isHd = Channel == ChannelHd;
            bool hasExe = HasUsableWowExe(wowRoot);
            bool isHdFolder = LooksLikeHdClient(wowRoot);
            bool hasAria = HdTorrentLayout.HasAria(wowRoot);
            if (isHd)
            {
                // A folder with a usable exe that neither looks like the HD client nor has the
                // aria2 files is refused as a stock install, so the torrent is never started on
                // it.
                if (hasExe && !isHdFolder && !hasAria)
                    throw new Exception(T["err_hd_folder_looks_stock"]);
                // Only a folder that looks like HD, has the exe and passes Playable skips the
                // torrent. Its leftover control files are cleared.
                bool canOpenHd = isHdFolder && hasExe && HdTorrentLayout.Playable(wowRoot);
                if (canOpenHd)
                    HdTorrentLayout.ClearControlFiles(wowRoot);
                if (!canOpenHd)
                {
                    // Downloads or resumes in the folder DownloadDirFor picks and continues with
                    // the root it returns. The flags are recomputed because wowRoot has changed.
                    wowRoot = SyncHdTorrent(HdTorrentLayout.DownloadDirFor(wowRoot));
                    hasExe = HasUsableWowExe(wowRoot);
                    isHdFolder = LooksLikeHdClient(wowRoot);
                    if (!hasExe || HdTorrentLayout.ArchivesShort(wowRoot))
                        throw new Exception(T["err_torrent_incomplete"]);
                }
                else if (!IsWowRunning())
                {
                    // Client already playable and the game closed: remove the pack, clear the
                    // writable tree, then mark the client verified.
                    RemoveInstalledWorgoblinPack(wowRoot);
                    ClearWritableWowTree(wowRoot);
                    TryWriteHdVerifiedMarker(wowRoot);
                    SetStatus(T["status_client_ok"]);
                }
                else
                {
                    // While the game runs, files are left untouched and only the marker is
                    // written.
                    TryWriteHdVerifiedMarker(wowRoot);
                    SetStatus(T["status_client_ok"]);
                }
            }
            else
            {
                // The stock channel refuses an HD-looking folder, mirroring the check above.
                if (isHdFolder)
                    throw new Exception(T["err_stock_folder_looks_hd"]);
                // Game files are checked against the manifest's client section only when
                // verification is requested.
                if (verifyClientFiles && manifest.ContainsKey("client") && manifest["client"] != null)
                    SyncGameFiles(wowRoot, Dict(manifest, "client"), baseUrl, false);
                else
                    SetStatus(T["status_client_ok"]);
            }

            // The exe name defaults to Wow.exe unless the client section sets required_exe. A
            // missing exe fails the sync before the realm list or add-ons are written.
            string requiredExe = "Wow.exe";
            Dictionary<string, object> client = Dict(manifest, "client");
            if (client != null && client.ContainsKey("required_exe"))
                requiredExe = Str(client, "required_exe");
            if (!File.Exists(Path.Combine(wowRoot, requiredExe)))
                throw new Exception(String.Format(T["err_no_exe"], requiredExe));

            // The manifest realmlist wins over the config value. The final value is also shown in
            // the success status.
            string realmlist = Str(manifest, "realmlist");
            if (String.IsNullOrEmpty(realmlist))
                realmlist = Str(Config, "realmlist");
            WriteRealmlistAll(wowRoot, realmlist);
            if (isHd)
                ApplyHdLoginUi(wowRoot, manifest, realmlist);
            else
                SetStatus(T["status_hd_skip_stock"]);
            EnsureWotlkAddonCvars(wowRoot);
            // Syncs main-build add-ons only (foreverOnly false), so an empty add-on list throws
            // here.
            SyncManifestAddons(wowRoot, manifest, baseUrl, verifyClientFiles, false);
            // File-level tweaks run only while the game is closed. With the game running, they
            // wait for the next sync.
            if (!IsWowRunning()) {
                RemoveInstalledWorgoblinPack(wowRoot);
                ApplyFlyPatchChoice(wowRoot);
                EnsureCharSelectMpq(wowRoot);
                RemoveMawMpq(wowRoot);
                EnsureCharEnumLimit(wowRoot);
                EnsureStable335Config(wowRoot);
                EnsureLargeAddressAware(wowRoot);
            }

            SetStatus(String.Format(T["ok_synced"], realmlist));
            return wowRoot;
        }

        /// <summary>
        /// Brings the HD client to a complete state through an aria2 session and returns the folder
        /// that holds it. Steps: exit early if already playable, fetch the aria2 binary, start the
        /// session, then get the .torrent by HTTP or fall back to adding the URL. The download is
        /// limited to missing files, and the loop polls until complete. The TorrentResume* fields
        /// keep what ResumeTorrentAfterDrop needs to add the torrent again.
        /// </summary>
        private string SyncHdTorrent(string wowRoot)
        {
            string resolved = HdTorrentLayout.ResolveClientRoot(wowRoot);
            // A playable client, possibly in a subfolder that ResolveClientRoot picks, needs no
            // session.
            if (HdTorrentLayout.Playable(resolved))
            {
                HdTorrentLayout.ClearControlFiles(resolved);
                TryWriteHdVerifiedMarker(resolved);
                if (!IsWowRunning())
                    ClearWritableWowTree(resolved);
                SetStatus(T["status_client_ok"]);
                return resolved;
            }

            Directory.CreateDirectory(wowRoot);
            string torrentUrl = Str(Config, "hd_torrent_url");
            if (String.IsNullOrEmpty(torrentUrl))
                torrentUrl = "https://wow.game-portal.example/client/downloads/wotlk-hd-client-stable.torrent";
            string toolsDir = Path.Combine(AppDataDir, "tools");
            SetStatus(T["status_aria2_setup"]);
            string aria2Bin;
            {
                TransferMeter setupMeter = new TransferMeter();
                try {
                    // Setup progress waits while paused. When the size is unknown, the bytes
                    // received so far stand in as the total.
                    Action<string, long, long> onSetup = delegate(string name, long got, long total) {
                        Xfer.WaitIfPaused();
                        ReportTransfer(string.Format(T["status_aria2_dl"], name), got, total > 0 ? total : got, setupMeter, false);
                    };
                    aria2Bin = Aria2Session.EnsureAria2(toolsDir, Ua, onSetup);
                } catch (Exception ex) {
                    // Errors from the setup are turned into the launcher's own message by
                    // TranslateNetError.
                    throw TranslateNetError(ex);
                }
            }
            SetStatus(T["status_aria2_start"]);
            int port = Aria2Session.FindFreePort();
            // Each session gets a new 16-character secret, cut from a GUID in "N" format, and a
            // free port.
            string secret = Guid.NewGuid().ToString("N").Substring(0, 16);
            ActiveAria = new Aria2Session(aria2Bin, port, secret);
            ActiveAria.Start(wowRoot, delegate(string msg) { SetStatus(T["status_aria2_start"] + " (" + msg + ")"); });
            SetStatus(T["status_torrent_dl"]);

            string torrentFile = Path.Combine(toolsDir, "hd-client.torrent");
            // A .torrent already in the tools folder is reused when UsableTorrentFile accepts it;
            // otherwise it is downloaded.
            bool useTorrentFile = UsableTorrentFile(torrentFile);
            if (!useTorrentFile) {
                TransferMeter torrentMeter = new TransferMeter();
                try {
                    Action<long, long> onTorrent = delegate(long got, long total) {
                        Xfer.WaitIfPaused();
                        ReportTransfer(T["status_torrent_dl"], got, total > 0 ? total : got, torrentMeter, false);
                    };
                    DownloadFile(torrentUrl, torrentFile, onTorrent);
                    useTorrentFile = UsableTorrentFile(torrentFile);
                } catch (Exception ex) {
                    LogSync("torrent-http", ex);
                    useTorrentFile = UsableTorrentFile(torrentFile);
                }
            }

            if (useTorrentFile) {
                try {
                    string immediateRoot = HdTorrentLayout.ResolveClientRoot(wowRoot);
                    string selectList = null;
                    bool checkAllPieces = false;
                    try {
                        // MissingSelectList compares the torrent's files with the folder. An empty
                        // string means nothing is missing, and a non-null list limits the download
                        // to those files. A null result is passed on unchanged with no full check.
                        selectList = HdTorrentLayout.MissingSelectList(torrentFile, immediateRoot);
                        if (selectList == "") {
                            // Nothing left to fetch: the session is closed and the folder is
                            // treated like an already playable client.
                            try {
                                ActiveAria.Dispose();
                            } catch { }
                            ActiveAria = null;
                            HdTorrentLayout.ClearControlFiles(immediateRoot);
                            TryWriteHdVerifiedMarker(immediateRoot);
                            if (!IsWowRunning())
                                ClearWritableWowTree(immediateRoot);
                            SetStatus(T["status_client_ok"]);
                            return immediateRoot;
                        }
                        if (selectList != null) {
                            HdTorrentLayout.ClearControlFiles(immediateRoot);
                            // With a partial selection, control files are cleared and
                            // checkAllPieces is set for AddTorrent, so existing data is checked
                            // from disk.
                            checkAllPieces = true;
                        }
                    } catch (Exception ex) {
                        LogSync("torrent-select", ex);
                    }
                    // A tracker-sanitized copy is added when WriteSanitizedTorrent succeeds; on
                    // failure the original file is used.
                    string addPath = torrentFile;
                    try {
                        string sanitized = torrentFile + ".trackers";
                        HdTorrentLayout.WriteSanitizedTorrent(torrentFile, sanitized);
                        addPath = sanitized;
                    } catch { }
                    // Saved before adding, so even a drop during the first poll can be resumed
                    // with the same file, folder, check flag and selection.
                    TorrentResumePath = addPath;
                    TorrentResumeDir = wowRoot;
                    TorrentResumeCheck = checkAllPieces;
                    TorrentResumeSelect = selectList;
                    ActiveAriaGid = ActiveAria.AddTorrent(addPath, wowRoot, checkAllPieces, selectList);
                } catch (Exception ex) {
                    LogSync("torrent-add", ex);
                    // Any failure while adding is shown as one translated error, and the details
                    // go only to the log.
                    throw new Exception(T["err_torrent_rpc"]);
                }
            } else {
                try {
                    ActiveAriaGid = ActiveAria.AddUri(torrentUrl, wowRoot);
                } catch (Exception ex) {
                    LogSync("torrent-adduri", ex);
                    throw new Exception(T["err_torrent_meta"]);
                }
            }

            // The poll loop makes one status call about every 500 ms, and WaitIfPaused holds it at
            // the top of each round while paused.
            TransferMeter meter = new TransferMeter();
            DateTime progressMark = DateTime.UtcNow;
            long lastDone = -1L;
            int torrentResumes = 0;
            while (true)
            {
                Xfer.WaitIfPaused();
                Dictionary<string, object> status;
                try {
                    status = PollTorrentStatus();
                } catch (Exception ex) {
                    // CANCELLED passes straight out. Other errors get a resume attempt, and a
                    // successful resume resets the stall clock.
                    if (ex.Message == "CANCELLED") throw;
                    if (ResumeTorrentAfterDrop(ex.Message, ref torrentResumes)) {
                        lastDone = -1L;
                        progressMark = DateTime.UtcNow;
                        continue;
                    }
                    throw;
                }
                string state = Str(status, "status");
                long done = 0L;
                long completed = 0L;
                long speed = 0L;
                long verified = 0L;
                long totalLen = 0L;
                try {
                    totalLen = long.Parse(Str(status, "totalLength"));
                } catch { totalLen = 0L; }
                try {
                    completed = long.Parse(Str(status, "completedLength"));
                } catch { }
                try {
                    speed = long.Parse(Str(status, "downloadSpeed"));
                } catch { }
                try {
                    verified = long.Parse(Str(status, "verifiedLength"));
                } catch { verified = 0L; }
                bool verifyPending = false;
                if (status.ContainsKey("verifyIntegrityPending") && status["verifyIntegrityPending"] != null) {
                    object vp = status["verifyIntegrityPending"];
                    if (vp is bool) verifyPending = (bool)vp;
                    else verifyPending = string.Equals(Convert.ToString(vp), "true", StringComparison.OrdinalIgnoreCase);
                }
                // Progress is the larger of downloaded and verified bytes, so a recheck of
                // existing data also counts as progress.
                done = completed;
                if (verified > done)
                    done = verified;
                if (state == "error") {
                    string err = Str(status, "errorMessage");
                    LogSync("torrent-status", new Exception(String.IsNullOrEmpty(err) ? "Torrent error" : err));
                    // An error while the total is below 512 MiB throws the metadata error without
                    // a resume. Larger payloads may be resumed up to the limit.
                    if (totalLen > 0 && totalLen < 512L * 1024 * 1024)
                        throw new Exception(T["err_torrent_meta"]);
                    if (ResumeTorrentAfterDrop(err, ref torrentResumes)) {
                        lastDone = -1L;
                        progressMark = DateTime.UtcNow;
                        continue;
                    }
                    throw new Exception(String.IsNullOrEmpty(err) ? "Torrent error" : err);
                }
                if (state == "complete") {
                    string followed = Aria2Session.FirstFollowedBy(status);
                    if (!String.IsNullOrEmpty(followed)) {
                        // Metadata-only session finished; real payload is the followed GID.
                        ActiveAriaGid = followed;
                        // The baseline is reset with the GID, so the stall timer for the real
                        // payload starts from now.
                        lastDone = -1L;
                        progressMark = DateTime.UtcNow;
                        SetStatus(T["status_torrent_dl"]);
                        SetStats(T["status_torrent_meta_done"]);
                        continue;
                    }
                    // Reported finished at the full length, or at the done bytes when the total is
                    // unknown, and the loop ends.
                    ReportTransfer(T["status_torrent_dl"], totalLen > 0 ? totalLen : done, totalLen > 0 ? totalLen : done, meter, true);
                    break;
                }
                // Any change in done resets the stall clock. At or past the total with no change,
                // 45 idle minutes throw. Otherwise, with zero speed and not paused, the limit is
                // 45 minutes above 512 MiB and 15 below. E.g. a 20 GiB download stuck for 46
                // minutes at speed 0 throws err_torrent_stalled.
                if (done != lastDone) {
                    lastDone = done;
                    progressMark = DateTime.UtcNow;
                } else if (totalLen > 0 && done >= totalLen) {
                    double idleVerify = (DateTime.UtcNow - progressMark).TotalMinutes;
                    if (idleVerify > 45 && !Xfer.IsPaused)
                        throw new Exception(T["err_torrent_stalled"]);
                } else if (speed == 0 && !Xfer.IsPaused) {
                    double stallLimitMinutes = totalLen > 512L * 1024L * 1024L ? 45 : 15;
                    if ((DateTime.UtcNow - progressMark).TotalMinutes > stallLimitMinutes)
                        throw new Exception(T["err_torrent_stalled"]);
                }
                meter.Update(done);
                // The verify headline shows while active with no speed and either a pending check,
                // some verified bytes, or a large payload with nothing done yet.
                bool showVerify = !Xfer.IsPaused && speed == 0 && state == "active"
                    && (verifyPending || verified > 0 || (totalLen > 512L * 1024L * 1024L && done == 0));
                string headline = Xfer.IsPaused ? T["status_paused"] : (showVerify ? T["status_torrent_verify"] : T["status_torrent_dl"]);
                SetStatus(headline);
                string spd = FormatBytes(speed) + "/s";
                string doneStr = FormatBytes(done);
                string totalStr = totalLen > 0 ? FormatBytes(totalLen) : "?";
                // An ETA is computed only when speed exceeds 256 B/s and bytes remain: e.g.
                // 1,000,000 bytes left at 100,000 B/s gives 10 s. Otherwise NaN goes to FormatEta,
                // and an empty result picks the stats text without an ETA.
                double secLeft = (speed > 256 && totalLen > done) ? (double)(totalLen - done) / speed : double.NaN;
                string etaStr = FormatEta(secLeft);
                if (String.IsNullOrEmpty(etaStr))
                    SetStats(String.Format(T["status_dl_stats_no_eta"], doneStr, totalStr, spd));
                else
                    SetStats(String.Format(T["status_dl_stats"], doneStr, totalStr, spd, etaStr));
                if (totalLen > 0)
                    SetProgress((int)Math.Min(100, (done * 100) / totalLen));
                Thread.Sleep(500);
            }
            // Errors while closing the session are ignored so the final checks still run.
            try {
                ActiveAria.Dispose();
            } catch { }
            ActiveAria = null;
            ActiveAriaGid = "";

            // The client root is searched again, and a missing exe or short archives fail the
            // download even though the session reported complete.
            string finalRoot = FindWowRoot(wowRoot);
            if (String.IsNullOrEmpty(finalRoot) || !HasUsableWowExe(finalRoot) || HdTorrentLayout.ArchivesShort(finalRoot))
                throw new Exception(T["err_torrent_incomplete"]);
            // The marker holds the UTC time in round-trip ("o") format, and a write failure is
            // ignored.
            try { File.WriteAllText(Path.Combine(finalRoot, HdTorrentLayout.MarkerName), DateTime.UtcNow.ToString("o")); } catch { }
            ClearWritableWowTree(finalRoot);
            return finalRoot;
        }

        /// <summary>
        /// Adds file sizes under dir until the sum reaches cap, then returns early. Unreadable
        /// files count as zero, and an enumeration error returns the sum so far. E.g. with cap 64
        /// GiB and files of 40 GiB and 30 GiB, it returns 70 GiB after the second file.
        /// </summary>
        private static long MeasureTreeUntil(string dir, long cap) {
            long total = 0L;
            try {
                foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)) {
                    try {
                        total += new FileInfo(file).Length;
                    } catch { }
                    if (total >= cap)
                        return total;
                }
            } catch { }
            return total;
        }

        /// <summary>
        /// Throws err_disk_forever unless the client's drive, or the download folder's drive when
        /// no client exists, has at least 2 GiB free. Free space plus the existing client size must
        /// also reach 64 GiB. Any failure to resolve the path or read the drive skips the check.
        /// E.g. 10 GiB free with a 60 GiB client passes, while 1 GiB free always fails.
        /// </summary>
        private void EnsureForeverDiskSpace(string downloadDir, string clientRoot) {
            string probe = downloadDir;
            if (!String.IsNullOrEmpty(clientRoot) && Directory.Exists(clientRoot))
                probe = clientRoot;
            string full;
            try {
                full = Path.GetFullPath(probe);
            } catch {
                return;
            }
            string drive = Path.GetPathRoot(full);
            if (String.IsNullOrEmpty(drive))
                return;
            long free;
            try {
                free = new DriveInfo(drive).AvailableFreeSpace;
            } catch {
                return;
            }
            long reclaim = 0L;
            // The client tree is measured only when free space alone is short, and counting stops
            // at 64 GiB since more cannot change the result.
            if (free < 64L * 1024L * 1024L * 1024L && !String.IsNullOrEmpty(clientRoot) && Directory.Exists(clientRoot))
                reclaim = MeasureTreeUntil(clientRoot, 64L * 1024L * 1024L * 1024L);
            if (free >= 2L * 1024L * 1024L * 1024L && free + reclaim >= 64L * 1024L * 1024L * 1024L)
                return;
            // Integer division, so 1.9 GiB free shows as 1.
            long freeGb = free / (1024L * 1024L * 1024L);
            throw new Exception(String.Format(T["err_disk_forever"], freeGb));
        }

        /// <summary>
        /// Reads the status of ActiveAriaGid with up to 12 tries, 2 seconds apart. A dead or
        /// missing session counts as a failed try. CANCELLED is rethrown at once. After the last
        /// try, a transport drop becomes err_http_interrupted, and any other error is rethrown as
        /// it was.
        /// </summary>
        private Dictionary<string, object> PollTorrentStatus()
        {
            Exception last = null;
            for (int attempt = 0; attempt < 12; attempt++) {
                Xfer.WaitIfPaused();
                try {
                    if (ActiveAria == null || !ActiveAria.Alive)
                        throw new Exception("aria2 stopped");
                    return ActiveAria.TellStatus(ActiveAriaGid);
                } catch (Exception ex) {
                    if (ex.Message == "CANCELLED")
                        throw;
                    last = ex;
                    LogSync("torrent-poll", ex);
                    SetStatus(string.Format(T["status_net_retry"], attempt + 1));
                    Thread.Sleep(2000);
                }
            }
            if (last != null && IsTransportDrop(last))
                throw new Exception(T["err_http_interrupted"]);
            throw last ?? new Exception(T["err_http_interrupted"]);
        }

        /// <summary>
        /// Decides from the lower-cased error text whether a resume may help. Empty text counts as
        /// transient, and not-a-torrent messages never do. Any network-like word or listed numeric
        /// code does. Matching is by substring, so "Connection reset by peer" matches on "reset".
        /// </summary>
        private static bool AriaErrorIsTransient(string err) {
            if (String.IsNullOrEmpty(err))
                return true;
            string lo = err.ToLowerInvariant();
            // These checks run first, so "unrecognized connection" still returns false.
            if (lo.Contains("not a bittorrent") || lo.Contains("unrecognized")
                || lo.Contains("is not a torrent"))
                return false;
            return lo.Contains("timeout") || lo.Contains("timed out")
                || lo.Contains("reset") || lo.Contains("closed")
                || lo.Contains("refused") || lo.Contains("unreachable")
                || lo.Contains("network") || lo.Contains("socket")
                || lo.Contains("ssl") || lo.Contains("tls")
                || lo.Contains("handshake") || lo.Contains("temporarily")
                || lo.Contains("eof") || lo.Contains("end of file")
                || lo.Contains("10054") || lo.Contains("10060") || lo.Contains("10053")
                || lo.Contains("connection") || lo.Contains("no uri")
                || lo.Contains("aborted") || lo.Contains("resource");
        }

        /// <summary>
        /// Re-adds the torrent after a drop, at most 20 times per caller counter. Refuses for
        /// non-transient errors, with no session, or when the saved torrent file is gone. A dead
        /// process is restarted in the saved folder, while a live one has its old GID removed
        /// first. Returns true only when a new GID comes back.
        /// </summary>
        private bool ResumeTorrentAfterDrop(string err, ref int resumes) {
            if (resumes >= 20)
                return false;
            if (!AriaErrorIsTransient(err))
                return false;
            if (ActiveAria == null || String.IsNullOrEmpty(TorrentResumeDir))
                return false;
            if (String.IsNullOrEmpty(TorrentResumePath) || !File.Exists(TorrentResumePath))
                return false;
            // The counter rises before the attempt, so a failed resume still uses one of the 20.
            resumes++;
            SetStatus(string.Format(T["status_net_retry"], resumes));
            LogSync("torrent-resume", new Exception(String.IsNullOrEmpty(err) ? "drop" : err));
            Thread.Sleep(3000);
            try {
                if (!ActiveAria.Alive)
                    ActiveAria.Restart(TorrentResumeDir, null);
                else
                    ActiveAria.ForceRemove(ActiveAriaGid);
                ActiveAriaGid = ActiveAria.AddTorrent(
                    TorrentResumePath, TorrentResumeDir,
                    TorrentResumeCheck, TorrentResumeSelect);
                return !String.IsNullOrEmpty(ActiveAriaGid);
            } catch (Exception ex) {
                LogSync("torrent-resume-fail", ex);
                return false;
            }
        }

        /// <summary>
        /// True for paths under Data/data/ whose file name starts with "data.", with either slash
        /// style. E.g. "Data\data\data.012" is true and "Data/data/index.idx" is false. Null is
        /// treated as empty.
        /// </summary>
        internal static bool IsCascDataArchive(string rel) {
            string p = (rel ?? "").Replace('\\', '/');
            int slash = p.LastIndexOf('/');
            string file = slash >= 0 ? p.Substring(slash + 1) : p;
            return p.StartsWith("Data/data/", StringComparison.OrdinalIgnoreCase)
                && file.StartsWith("data.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides whether a payload file can be kept. Archive files pass without hashing when
        /// their size is from the expected size up to 1 MiB larger: size 100,000,000 accepts up to
        /// 101,048,576 bytes, and an unknown size fails. Other files need an exact size and a
        /// matching SHA-256, and an empty hash fails.
        /// </summary>
        internal static bool ForeverPayloadReady(string full, long size, string sha, string rel) {
            if (String.IsNullOrEmpty(full) || !File.Exists(full))
                return false;
            long have = new FileInfo(full).Length;
            if (IsCascDataArchive(rel)) {
                if (size <= 0)
                    return false;
                if (have < size)
                    return false;
                return (have - size) <= 1024L * 1024L;
            }
            if (have != size || String.IsNullOrEmpty(sha))
                return false;
            return Sha256File(full) == sha;
        }

        /// <summary>
        /// Precondition checks show message boxes on the calling thread. The repair then runs on a
        /// pool thread with Busy set until finally clears it. Returns silently when busy, while the
        /// profile loads, or off the T12 channel.
        /// </summary>
        private void RunForeverCheck() {
            if (Busy || ForeverProfileLoading || Channel != ChannelT12)
                return;
            string install = ResolveInstallRoot(TxtPath.Text);
            if (install == null) {
                MessageBox.Show(this, T["err_no_client"], T["title"], MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string product = ForeverTorrentLayout.ResolveClientRoot(install);
            if (String.IsNullOrEmpty(product) || !ForeverHasCascIndexes(product)) {
                MessageBox.Show(this, T["err_forever_check_missing"], T["title"], MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A product folder that IsSharedBattleNet flags is refused before any work starts.
            if (ForeverCdnUpdate.IsSharedBattleNet(product)) {
                MessageBox.Show(this, T["err_forever_shared"], T["title"], MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Pause state and progress are reset before the worker starts so an earlier transfer's
            // state does not carry over.
            Xfer.Reset();
            SetBusy(true);
            SetProgress(0);
            SetStats("");
            SetStatus(T["status_forever_check"]);
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    // A null profile (locale choice cancelled) ends the worker with a cancelled
                    // status and no error box.
                    ForeverBuildProfile profile = ForeverOperationProfile();
                    if (profile == null)
                        return;
                    SetStatus(T["status_forever_check"]);
                    Dictionary<string, object> payload = LoadForeverPayload(false, profile);
                    // If an earlier run marked the indexes failed, the cached indexes are cleared
                    // before Apply runs.
                    if (ForeverCdnUpdate.IdxFailed(product)) {
                        SetStatus(T["status_forever_idx"]);
                        ForeverCdnUpdate.ClearCachedIndexes(product, true);
                    }
                    TransferMeter meter = new TransferMeter();
                    Action onCheckPause = delegate { Xfer.WaitIfPaused(); };
                    Action<long, long> onCheckProgress = delegate(long done, long total) {
                        ReportTransfer(T["status_forever_check"], done, total, meter, false);
                    };
                    Action<string> onCheckLog = delegate(string line) {
                        // Log lines starting "scan " update the status with the rest of the line;
                        // all others go to the sync log.
                        if (line.StartsWith("scan ")) {
                            SetStatus(string.Format(T["status_forever_check_scan"], line.Substring(5)));
                            return;
                        }
                        LogSync("forever-check", new Exception(line));
                    };
                    // Apply does the check and repair, calls back for pause, progress and log
                    // lines, and returns the counts used below.
                    ForeverCdnUpdate.Outcome outcome = ForeverCdnUpdate.Apply(
                        product, payload, onCheckPause, onCheckProgress, onCheckLog, true);
                    // Reached only when Apply returns, so the idx-failed mark is cleared only
                    // after a completed run.
                    ForeverCdnUpdate.ClearIdxFailed(product);
                    File.WriteAllText(Path.Combine(product, ".idn-forever-70291"), profile.InstallReceipt, Encoding.ASCII);
                    string beta = ResolveForeverBeta(product);
                    if (String.IsNullOrEmpty(beta))
                        throw new Exception(T["err_forever_build"]);
                    ApplyT12Realmlist(beta, T12PortalHost);
                    // Zero corrupt, unfixed and fetched counts mean nothing needed repair.
                    // Otherwise the status lists removed, corrupt, fetched and unfixed counts.
                    if (outcome.Corrupt == 0 && outcome.Unfixed == 0 && outcome.Fetched == 0)
                        SetStatus(T["status_forever_check_ok"]);
                    else
                        SetStatus(string.Format(
                            T["status_forever_check_done"],
                            outcome.Removed,
                            outcome.Corrupt,
                            outcome.Fetched,
                            outcome.Unfixed));
                    SetStats("");
                    SetProgress(100);
                } catch (Exception ex) {
                    string msg = ForeverErrorText(ex, product);
                    SetStatus(msg);
                    // BeginInvoke is needed because this code runs on a pool thread.
                    BeginInvoke(new Action(delegate {
                        MessageBox.Show(this, msg, T["title"], MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }));
                } finally {
                    // Busy is always cleared, including after the early cancelled return.
                    SetBusy(false);
                }
            });
        }

        /// <summary>
        /// Known short messages are mapped to translated texts. An
        /// InvalidOperationException becomes either an index error, which also marks
        /// the indexes failed for the next run, or a generic build error.
        /// </summary>
        private string ForeverErrorText(Exception ex, string product)
        {
            string msg = ex.Message ?? "";
            if (msg == "CANCELLED")
                msg = T["status_cancelled"];
            else if (msg == "shared")
                msg = T["err_forever_shared"];
            else if (msg == "disk")
                msg = T["err_forever_disk"];
            else if (msg == "old")
                msg = T["err_forever_old"];
            else if (msg == "BAD_SIGNATURE")
                msg = T["err_sig"];
            else if (ex is InvalidOperationException && IsIdxError(ex)) {
                ForeverCdnUpdate.MarkIdxFailed(product);
                msg = T["err_forever_idx"];
            } else if (ex is InvalidOperationException)
                msg = T["err_forever_build"];
            return msg;
        }

        /// <summary>
        /// Copies runtime folders and files from _classic_beta_ into _forever_, and does nothing
        /// when the source folder is missing. Existing items in _forever_ are never overwritten,
        /// and a folder is copied only when the target folder is absent.
        /// </summary>
        private static void SeedForeverRuntime(string clientRoot) {
            string beta = Path.Combine(clientRoot, "_classic_beta_");
            string foreverDir = Path.Combine(clientRoot, "_forever_");
            if (!Directory.Exists(beta))
                return;
            Directory.CreateDirectory(foreverDir);
            string[] folders = new string[] { "Utils", "D3D12", "Interface", "WTF" };
            for (int i = 0; i < folders.Length; i++) {
                string src = Path.Combine(beta, folders[i]);
                string dst = Path.Combine(foreverDir, folders[i]);
                if (Directory.Exists(src) && !Directory.Exists(dst))
                    CopyTree(src, dst);
            }
            string[] runtime = new string[] { "GFSDK_Aftermath_Lib.x64.dll", "icudt78l.dat", "libxell.dll", "BlizzardError.exe" };
            for (int i = 0; i < runtime.Length; i++) {
                string src = Path.Combine(beta, runtime[i]);
                string dst = Path.Combine(foreverDir, runtime[i]);
                if (File.Exists(src) && !File.Exists(dst))
                    File.Copy(src, dst);
            }
        }
    }
}
