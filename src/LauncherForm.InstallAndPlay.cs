/*
 * Install, update and play. RunSync brings the Forever client in the chosen folder to the profile's
 * build (base install from the CDN when the folder has no index data, then the delta), syncs the
 * required add-ons from the signed client manifest, writes and checks the server address in the
 * client's Config.wtf, and with launch set probes the realm and starts WowB.exe. Also here: signed
 * manifest reading, pause and resume, the client probes and the Config.wtf and realm list writers,
 * including the ones only the retired stock and HD paths reach.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using VelveLor.Services;

namespace NorsaTra
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Host of the Forever portal written into the main client, as the check writes it
        /// (RunForeverCheck), and probed on T12BnetPort before Play.
        /// </summary>
        private const string T12PortalHost = "wow.game-portal.example";

        /// <summary>
        /// Config.wtf key that holds the server address ("host" or "host:port").
        /// </summary>
        internal const string PortalCvar = "portal";

        /// <summary>
        /// Install / Update (launch false) and Play (launch true) run the same sync; the flag only
        /// adds the realm probe and the start. Guards and worker shape follow RunForeverCheck:
        /// checks with message boxes here, then the folder is remembered and saved, the work on a
        /// pool thread, Busy cleared and the add-on list redrawn in finally.
        /// </summary>
        private void RunSync(bool launch)
        {
            if (Busy || ForeverProfileLoading)
                return;
            string install = ResolveInstallRoot(TxtPath.Text);
            if (install == null) {
                MessageBox.Show(this, T["err_no_client"], T["title"], MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string product = ForeverTorrentLayout.ResolveClientRoot(install);
            if (Channel == ChannelT12 && ForeverCdnUpdate.IsSharedBattleNet(product)) {
                MessageBox.Show(this, T["err_forever_shared"], T["title"], MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            RememberCurrentPath();
            SaveState();
            Xfer.Reset();
            SetBusy(true);
            SetProgress(0);
            SetStats("");
            SetStatus(T["status_syncing"]);
            bool t12 = Channel == ChannelT12;
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    if (!t12) {
                        // Other channels: a full sync for the selected channel, then its Wow.exe.
                        string root = SyncClient(install, true);
                        if (launch)
                            StartClient(Path.Combine(root, "Wow.exe"));
                        SetProgress(100);
                        return;
                    }
                    ForeverBuildProfile profile = ForeverOperationProfile();
                    if (profile == null)
                        return;
                    SetStatus(T["status_syncing"]);
                    // A folder without index data, or with a base install left unfinished, gets
                    // the base install first; its returned root is used by every later step.
                    if (!ForeverHasCascIndexes(product) || ForeverCdnUpdate.BaseInstallUnfinished(product))
                        product = SyncForeverCdn(product, profile);
                    SyncForeverBuild(product, false, profile);
                    string beta = ResolveForeverBeta(product);
                    if (String.IsNullOrEmpty(beta))
                        throw new Exception(T["err_t12_no_exe"]);
                    ForeverConfigWtf.ApplyForeverLocale(beta, ForeverLocale);
                    ApplyT12Realmlist(beta, T12PortalHost);
                    string reason = VerifyT12Realmlist(beta, T12PortalHost);
                    if (!String.IsNullOrEmpty(reason))
                        throw new Exception(reason);
                    SyncForeverRequiredAddons(beta);
                    SetStats("");
                    SetProgress(100);
                    if (!launch) {
                        SetStatus(T["status_t12_ready"]);
                        return;
                    }
                    if (OptClearCache) {
                        // Only the item, quest and NPC caches go; the rest of Cache\WDB stays.
                        SetStatus(T["status_clear_cache"]);
                        string wdb = Path.Combine(beta, "Cache", "WDB");
                        if (Directory.Exists(wdb))
                            foreach (string f in Directory.GetFiles(wdb, "*.wdb", SearchOption.AllDirectories)) {
                                string n = Path.GetFileName(f).ToLowerInvariant();
                                if (n == "itemcache.wdb" || n == "questcache.wdb" || n == "npccache.wdb")
                                    TryDeleteFile(f);
                            }
                    }
                    bool online = ProbeT12Bnet(T12PortalHost, T12BnetPort);
                    SetStatus(String.Format(T[online ? "status_t12_realm_ok" : "status_t12_realm_offline"], T12PortalHost));
                    Process game = StartClient(Path.Combine(beta, "WowB.exe"));
                    // A client that closes at once (missing files, a crash) counts as not started.
                    Thread.Sleep(2000);
                    if (game == null || game.HasExited)
                        throw new Exception(T["err_t12_wow_not_started"]);
                    LogT12("Started " + Path.Combine(beta, "WowB.exe") + (online ? "" : " (bnet offline)"));
                    // The offline warning stays on screen; the ready text replaces only the good news.
                    if (online)
                        SetStatus(T["status_t12_ready"]);
                } catch (Exception ex) {
                    string msg = ForeverErrorText(ex, product);
                    LogSync("sync", ex);
                    SetStatus(msg);
                    BeginInvoke(new Action(delegate {
                        MessageBox.Show(this, msg, T["title"], MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }));
                } finally {
                    BeginInvoke(new Action(delegate { SetBusy(false); ResetAddonProfileCatalog(); }));
                }
            });
        }

        /// <summary>
        /// Worker-side start shared by RunSync and RunForeverCheck: refuses while the game runs,
        /// refreshes the build profile and asks for the package locale. Returns the profile for
        /// that locale, or null with status_cancelled shown when the choice is cancelled.
        /// </summary>
        private ForeverBuildProfile ForeverOperationProfile()
        {
            if (IsWowBRunning() || ForeverExeRunning())
                throw new Exception(T["err_forever_build_open"]);
            RefreshForeverProfileForOperation();
            if (!ForeverProfileOnline)
                throw new Exception(T["err_forever_profile_unavailable"]);
            if (ChoosePackageLocale(ForeverProfile, true) == null) {
                SetStatus(T["status_cancelled"]);
                return null;
            }
            return ForeverProfile.ForLocale(ForeverLocale);
        }

        /// <summary>
        /// Starts the client exe from its own folder after showing status_launching. A start
        /// failure becomes err_launch with the system's reason.
        /// </summary>
        private Process StartClient(string exe)
        {
            SetStatus(T["status_launching"]);
            try {
                ProcessStartInfo psi = new ProcessStartInfo(exe);
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                psi.UseShellExecute = false;
                return Process.Start(psi);
            } catch (Exception ex) {
                throw new Exception(String.Format(T["err_launch"], ex.Message));
            }
        }

        /// <summary>
        /// Downloads a signed JSON document and its detached signature (url + ".sig", UTF-8 text)
        /// and returns the verified object; see ReadSignedManifest.
        /// </summary>
        private static Dictionary<string, object> GetSignedManifest(string url, string publicPem, int timeoutMs)
        {
            byte[] envelope = DownloadBytes(url, timeoutMs);
            string signature = Encoding.UTF8.GetString(DownloadBytes(url + ".sig", timeoutMs));
            return ReadSignedManifest(envelope, signature, publicPem);
        }

        /// <summary>
        /// Verifies the signature over the exact bytes before anything is parsed; a mismatch throws
        /// "BAD_SIGNATURE", which callers map to err_sig. The bytes are then read as UTF-8 JSON
        /// (a leading BOM is dropped) and must hold an object.
        /// </summary>
        internal static Dictionary<string, object> ReadSignedManifest(byte[] envelope, string signatureB64, string publicPem)
        {
            if (!VerifySignature(envelope, signatureB64, publicPem))
                throw new Exception("BAD_SIGNATURE");
            string json = Encoding.UTF8.GetString(envelope).TrimStart('\uFEFF');
            JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            Dictionary<string, object> doc = ser.DeserializeObject(json) as Dictionary<string, object>;
            if (doc == null)
                throw new FormatException("Signed document is not a JSON object");
            return doc;
        }

        /// <summary>
        /// Pauses or resumes the running transfer: the worker's pause gate, and the aria2 download
        /// when a torrent session runs. The button and status show the new state.
        /// </summary>
        private void TogglePause()
        {
            if (Xfer.IsPaused) {
                Xfer.Resume();
                if (ActiveAria != null)
                    ActiveAria.Unpause(ActiveAriaGid);
                SetStatus(T["status_resumed"]);
            } else {
                Xfer.Pause();
                if (ActiveAria != null)
                    ActiveAria.Pause(ActiveAriaGid);
                SetStatus(T["status_paused"]);
            }
            BtnPause.Text = Xfer.IsPaused ? T["btn_resume"] : T["btn_pause"];
        }

        /// <summary>
        /// The T12 install folder (the one holding WowB.exe) inside a product root: root itself,
        /// root\_classic_beta_, or the same under the product root ForeverTorrentLayout resolves.
        /// Null when there is none.
        /// </summary>
        private static string ResolveForeverBeta(string root)
        {
            if (String.IsNullOrEmpty(root))
                return null;
            string product = ForeverTorrentLayout.ResolveClientRoot(root);
            string[] dirs = { root, Path.Combine(root, "_classic_beta_"), product, Path.Combine(product ?? root, "_classic_beta_") };
            foreach (string dir in dirs)
                if (HasWowB(dir))
                    return Path.GetFullPath(dir);
            return null;
        }

        /// <summary>
        /// True when a process named "Wow" runs (the main client). A failed query counts as not
        /// running.
        /// </summary>
        private static bool IsWowRunning()
        {
            return ProcessRunning("Wow");
        }

        /// <summary>
        /// True when a process named "WowB" runs: the T12 client, _classic_beta_\WowB.exe.
        /// </summary>
        private static bool IsWowBRunning()
        {
            return ProcessRunning("WowB");
        }

        private static bool ProcessRunning(string name)
        {
            try {
                return Process.GetProcessesByName(name).Length > 0;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// The exe at this full path exists and is not empty (an aborted download leaves 0 bytes).
        /// </summary>
        private static bool HasWowExe(string exePath)
        {
            try {
                return File.Exists(exePath) && new FileInfo(exePath).Length > 0;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// The folder holds WowB.exe, the T12 client.
        /// </summary>
        private static bool HasWowB(string dir)
        {
            return !String.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "WowB.exe"));
        }

        /// <summary>
        /// The client root holds a non-empty Wow.exe.
        /// </summary>
        private bool HasUsableWowExe(string root)
        {
            return !String.IsNullOrEmpty(root) && HasWowExe(Path.Combine(root, "Wow.exe"));
        }

        /// <summary>
        /// TCP connect to the realm's bnet port within 3 seconds. Never throws; any failure is
        /// false.
        /// </summary>
        private static bool ProbeT12Bnet(string host, int port)
        {
            try {
                using (TcpClient tcp = new TcpClient()) {
                    IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(3000))
                        return false;
                    tcp.EndConnect(ar);
                    return tcp.Connected;
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Appends one UTC-stamped line to t12.log in the state folder; failures are ignored.
        /// </summary>
        private void LogT12(string line)
        {
            try {
                File.AppendAllText(Path.Combine(AppDataDir, "t12.log"),
                    DateTime.UtcNow.ToString("o") + " " + line + Environment.NewLine);
            } catch { }
        }

        /// <summary>
        /// Writes the server address, a bare host or "host:port", into the T12 install's
        /// WTF\Config.wtf.
        /// </summary>
        private static void ApplyT12Realmlist(string installDir, string address)
        {
            UpsertConfigWtfKeys(Path.Combine(installDir, "WTF", "Config.wtf"),
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { PortalCvar, address } });
        }

        /// <summary>
        /// Reads the address back from Config.wtf. Null when it matches, else the reason shown to
        /// the user.
        /// </summary>
        private string VerifyT12Realmlist(string installDir, string address)
        {
            string have = ReadConfigWtfKey(Path.Combine(installDir, "WTF", "Config.wtf"), PortalCvar);
            if (String.Equals(have, address, StringComparison.OrdinalIgnoreCase))
                return null;
            return String.Format(ForeverSetupText(
                "The client's WTF\\Config.wtf does not point to {0} (found: {1}).",
                "WTF\\Config.wtf клієнта не вказує на {0} (знайдено: {1})."), address, have ?? "-");
        }

        /// <summary>
        /// Installs the Forever add-ons of the signed client manifest (audience "forever") into
        /// clientDir and removes the retired ones. Throws on failure.
        /// </summary>
        private void SyncForeverRequiredAddons(string clientDir)
        {
            Dictionary<string, object> manifest = GetSignedManifest(Str(Config, "manifest_url"), LoadPublicPem(), 90000);
            SyncManifestAddons(clientDir, manifest, ClientManifestBaseUrl(manifest), false, true);
            RemoveRetiredAddons(clientDir, manifest);
        }

        /// <summary>
        /// Stock and HD clients: writes "set realmlist VALUE" into root\realmlist.wtf and into the
        /// realmlist.wtf of every locale folder under Data (four-letter names such as enUS).
        /// </summary>
        private void WriteRealmlistAll(string root, string realmlist)
        {
            List<string> files = new List<string> { Path.Combine(root, "realmlist.wtf") };
            string data = Path.Combine(root, "Data");
            if (Directory.Exists(data))
                foreach (string dir in Directory.GetDirectories(data))
                    if (Path.GetFileName(dir).Length == 4)
                        files.Add(Path.Combine(dir, "realmlist.wtf"));
            foreach (string f in files) {
                ClearReadOnlyAttr(f);
                File.WriteAllText(f, "set realmlist " + realmlist + "\r\n", Encoding.ASCII);
            }
        }

        /// <summary>
        /// HD client: points the first server entry of loginui.lua's ["ServerList"] at realmlist.
        /// An incomplete file is left alone with status_hd_skip_incomplete.
        /// </summary>
        private void ApplyHdLoginUi(string root, Dictionary<string, object> manifest, string realmlist)
        {
            string lua = Path.Combine(root, "Interface", "loginui.lua");
            if (!HdTorrentLayout.LoginUiAcceptable(lua)) {
                SetStatus(T["status_hd_skip_incomplete"]);
                return;
            }
            string body = File.ReadAllText(lua);
            string updated = new Regex("(\\[\"ServerList\"\\]\\s*=\\s*\\{[^\"]*\")[^\"]*(\")").Replace(body, "${1}" + realmlist + "${2}", 1);
            if (updated != body) {
                ClearReadOnlyAttr(lua);
                File.WriteAllText(lua, updated);
            }
        }

        /// <summary>
        /// Stock client: checks the files of manifest.client "files" ({path, size, sha256, url})
        /// and downloads each one that is missing or differs (every one when force is set). Paths
        /// must stay inside root; a url is absolute or relative to baseUrl (default: the path).
        /// </summary>
        private void SyncGameFiles(string root, Dictionary<string, object> client, string baseUrl, bool force)
        {
            IList files = AsList(client.ContainsKey("files") ? client["files"] : null);
            if (files == null)
                return;
            for (int i = 0; i < files.Count; i++) {
                Dictionary<string, object> f = files[i] as Dictionary<string, object>;
                string rel = Str(f, "path");
                if (f == null || !IsSafeRelative(rel, root))
                    continue;
                SetStatus(String.Format(T["status_client_verify"], i + 1, files.Count));
                string dest = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
                string sha = Str(f, "sha256").ToLowerInvariant();
                if (!force && File.Exists(dest) && new FileInfo(dest).Length == ToLong(f.ContainsKey("size") ? f["size"] : null)
                    && Sha256File(dest) == sha)
                    continue;
                SetStatus(String.Format(T["status_client_file"], i + 1, files.Count, rel));
                string url = Str(f, "url");
                if (url.Length == 0)
                    url = rel;
                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    url = baseUrl + "/" + url.TrimStart('/');
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                ClearReadOnlyAttr(dest);
                DownloadFile(url, dest);
                if (Sha256File(dest) != sha)
                    throw new Exception(String.Format(T["err_hash"], rel));
            }
        }

        /// <summary>
        /// Sets the large-address-aware flag (COFF Characteristics) in root\Wow.exe when it is
        /// clear. Every error is ignored.
        /// </summary>
        private void EnsureLargeAddressAware(string root)
        {
            try {
                using (FileStream fs = new FileStream(Path.Combine(root, "Wow.exe"), FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                using (BinaryReader r = new BinaryReader(fs)) {
                    fs.Position = 0x3C;
                    int pe = r.ReadInt32();
                    fs.Position = pe;
                    if (r.ReadUInt32() != 0x00004550)
                        return;
                    // Characteristics sit 18 bytes into the COFF header that follows "PE\0\0".
                    fs.Position = pe + 4 + 18;
                    ushort flags = r.ReadUInt16();
                    if ((flags & ImageFileLargeAddressAware) != 0)
                        return;
                    fs.Position = pe + 4 + 18;
                    fs.Write(BitConverter.GetBytes((ushort)(flags | ImageFileLargeAddressAware)), 0, 2);
                }
            } catch { }
        }

        /// <summary>
        /// The folder has the HD client's login script, Interface\loginui.lua.
        /// </summary>
        private bool LooksLikeHdClient(string root)
        {
            return !String.IsNullOrEmpty(root) && File.Exists(Path.Combine(root, "Interface", "loginui.lua"));
        }

        /// <summary>
        /// After a torrent download: the folder with a usable Wow.exe, the download folder itself
        /// or the client folder inside it; null when neither has one.
        /// </summary>
        private string FindWowRoot(string downloadDir)
        {
            if (HasUsableWowExe(downloadDir))
                return downloadDir;
            string inner = HdTorrentLayout.ResolveClientRoot(downloadDir);
            return HasUsableWowExe(inner) ? inner : null;
        }

        /// <summary>
        /// Sets each key as a line SET key "value": an existing line for the key (any case) is
        /// replaced, a missing one appended. Creates the folder and file when missing and clears
        /// read-only first.
        /// </summary>
        internal static void UpsertConfigWtfKeys(string cfgPath, Dictionary<string, string> kv)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cfgPath));
            ClearReadOnlyAttr(cfgPath);
            List<string> lines = new List<string>(File.Exists(cfgPath) ? File.ReadAllLines(cfgPath) : new string[0]);
            HashSet<string> done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < lines.Count; i++) {
                string key = ConfigWtfKey(lines[i]);
                if (key != null && kv.ContainsKey(key)) {
                    lines[i] = "SET " + key + " \"" + kv[key] + "\"";
                    done.Add(key);
                }
            }
            foreach (KeyValuePair<string, string> p in kv)
                if (!done.Contains(p.Key))
                    lines.Add("SET " + p.Key + " \"" + p.Value + "\"");
            File.WriteAllText(cfgPath, String.Join("\r\n", lines.ToArray()) + "\r\n", new UTF8Encoding(false));
        }

        /// <summary>
        /// True when the stored value is a number below min. A missing file or key, or a value
        /// that is not a number, gives missingCounts.
        /// </summary>
        private static bool CvarBelow(string cfgPath, string key, int min, bool missingCounts)
        {
            long v;
            string have = ReadConfigWtfKey(cfgPath, key);
            if (have == null || !Int64.TryParse(have, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v))
                return missingCounts;
            return v < min;
        }

        /// <summary>
        /// HD graphics switch: deletes the renderer's pipeline caches (*.dxvk-cache) in the client
        /// folder. Cache\WDB is not touched.
        /// </summary>
        private void ClearGraphicsSwitchCache(string root)
        {
            try {
                foreach (string f in Directory.GetFiles(root, "*.dxvk-cache"))
                    TryDeleteFile(f);
            } catch { }
        }

        /// <summary>
        /// The value of the last SET line for key (any case) in a Config.wtf, unquoted; null when
        /// the file or the key is missing.
        /// </summary>
        private static string ReadConfigWtfKey(string cfgPath, string key)
        {
            if (!File.Exists(cfgPath))
                return null;
            string value = null;
            foreach (string line in File.ReadAllLines(cfgPath)) {
                Match m = Regex.Match(line, "^\\s*SET\\s+(\\S+)\\s+\"?([^\"]*)\"?\\s*$", RegexOptions.IgnoreCase);
                if (m.Success && String.Equals(m.Groups[1].Value, key, StringComparison.OrdinalIgnoreCase))
                    value = m.Groups[2].Value;
            }
            return value;
        }

        /// <summary>
        /// The key of a "SET key value" line, or null for any other line.
        /// </summary>
        private static string ConfigWtfKey(string line)
        {
            Match m = Regex.Match(line, "^\\s*SET\\s+(\\S+)\\s", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
