/*
 * Installs, updates and verifies a client build, and switches graphics and patch options on or off
 * for an installed client. SyncForeverCdn runs a full base install from a hashed plan file and
 * mirror list, and SyncForeverBuild applies a delta to an existing install. When a delta fails
 * with an index error, SyncForeverBuild retries it once as a repair, and it only writes the
 * receipt file that ForeverInstallCurrent later checks after the post-install checks pass. The
 * toggle handlers save state first and then change files only when a client exists and the game is
 * not running. The HD graphics files are turned on and off by renaming them between their live
 * name and a ".disabled" name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace NorsaTra
{
    internal sealed partial class LauncherForm : Form
    {
        // ========== path & state static helpers ==========
        private static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string dir in Directory.GetDirectories(from)) {
                CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
            }
            foreach (string file in Directory.GetFiles(from)) {
                string dest = Path.Combine(to, Path.GetFileName(file));
                if (!File.Exists(dest)) File.Copy(file, dest);
            }
        }

        /// <summary>
        /// Returns true if any process named "Wow" was started from a path containing "_forever_".
        /// Reading MainModule can throw for some processes, so each one is checked inside its own
        /// try, and any failure counts as "not this build".
        /// </summary>
        private static bool ForeverExeRunning()
        {
            try {
                foreach (Process p in Process.GetProcessesByName("Wow")) {
                    try {
                        string fn = p.MainModule.FileName ?? "";
                        if (fn.IndexOf("_forever_", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    } catch {}
                }
            } catch {}
            return false;
        }

        /// <summary>
        /// The whole update is skipped unless forceUpdate is set or ForeverInstallCurrent rejects
        /// the install. The guards before the download reject shared installs, folders with neither
        /// a playable layout nor index data, and a running game, so nothing is changed in those
        /// cases.
        /// </summary>
        private void SyncForeverBuild(string clientRoot, bool forceUpdate, ForeverBuildProfile profile = null)
        {
            profile = profile ?? ForeverProfile;
            if (!forceUpdate && ForeverInstallCurrent(clientRoot, profile)) {
                SetStatus(T["status_client_ok"]);
                return;
            }
            if (ForeverCdnUpdate.IsSharedBattleNet(clientRoot)) throw new Exception(T["err_forever_shared"]);
            if (!ForeverTorrentLayout.Playable(clientRoot) && !ForeverHasCascIndexes(clientRoot)) throw new Exception(T["err_forever_check_missing"]);
            if (IsWowBRunning() || ForeverExeRunning()) throw new Exception(T["err_forever_build_open"]);

            var manifest = LoadForeverPayload(false, profile);
            SeedForeverRuntime(clientRoot);
            // A failure mark left by an earlier run starts this run in repair mode with the cached
            // indexes cleared, instead of first trying a plain delta that would fail again.
            bool idxBroken = ForeverCdnUpdate.IdxFailed(clientRoot);
            if (idxBroken) {
                SetStatus(T["status_forever_idx"]);
                ForeverCdnUpdate.ClearCachedIndexes(clientRoot, true);
            } else {
                SetStatus(T["status_forever_build"]);
            }
            TransferMeter meter = new TransferMeter();
            // ApplyForeverDelta reports known failures through the short messages "disk", "old"
            // and "shared", and these become localized errors. Exceptions thrown inside the first
            // catch clause are not caught by the general catch below, so the translated errors
            // pass through unchanged.
            try {
                ApplyForeverDelta(clientRoot, manifest, meter, idxBroken);
            } catch (InvalidOperationException ex) {
                if (ex.Message == "disk") throw new Exception(T["err_forever_disk"]);
                if (ex.Message == "old") throw new Exception(T["err_forever_old"]);
                if (ex.Message == "shared") throw new Exception(T["err_forever_shared"]);
                // Only a first, non-repair attempt gets one retry. The folder is marked as
                // index-failed before the retry, so if the launcher stops partway, the next run
                // starts in repair mode.
                if (!idxBroken && IsIdxError(ex)) {
                    LogSync("forever-delta", ex);
                    ForeverCdnUpdate.MarkIdxFailed(clientRoot);
                    SetStatus(T["status_forever_idx"]);
                    ForeverCdnUpdate.ClearCachedIndexes(clientRoot, true);
                    try {
                        ApplyForeverDelta(clientRoot, manifest, meter, true);
                    } catch (InvalidOperationException ex2) {
                        if (ex2.Message == "disk") throw new Exception(T["err_forever_disk"]);
                        if (ex2.Message == "old") throw new Exception(T["err_forever_old"]);
                        if (ex2.Message == "shared") throw new Exception(T["err_forever_shared"]);
                        LogSync("forever-repair", ex2);
                        if (IsIdxError(ex2)) throw new Exception(T["err_forever_idx"]);
                        throw new Exception(T["err_forever_build"]);
                    }
                } else {
                    LogSync(idxBroken ? "forever-repair" : "forever-delta", ex);
                    if (IsIdxError(ex)) { ForeverCdnUpdate.MarkIdxFailed(clientRoot); throw new Exception(T["err_forever_idx"]); }
                    throw new Exception(T["err_forever_build"]);
                }
            } catch (Exception ex) {
                // A cancel is rethrown unchanged so the caller can tell it apart from a build
                // failure.
                if (ex.Message == "CANCELLED") throw;
                LogSync("forever-delta", ex);
                throw new Exception(T["err_forever_build"]);
            }
            // The failure mark is cleared only after a delta succeeds. The checks that follow can
            // still reject the build, and in that case no receipt is written, so
            // ForeverInstallCurrent keeps returning false.
            ForeverCdnUpdate.ClearIdxFailed(clientRoot);
            string blocked = ForeverCdnUpdate.BuildBlockReason(clientRoot, profile.Build);
            if (blocked != null) {
                LogSync("forever-build", new Exception(blocked));
                throw new Exception(T["err_forever_build"]);
            }
            string advisory = ForeverCdnUpdate.BuildInfoState(clientRoot, profile.Build);
            // The info-state result is only logged and never stops the install, unlike the block
            // reason checked above.
            if (advisory != null) LogSync("forever-build", new Exception(advisory));
            if (!ForeverCdnUpdate.ProductMetadataMatches(clientRoot, profile.Build, "wowf")) {
                throw new Exception(T["err_forever_build"]);
            }
            // The receipt is written last, as the step that marks the install as current.
            File.WriteAllText(Path.Combine(clientRoot, ".idn-forever-70291"), profile.InstallReceipt, System.Text.Encoding.ASCII);
            SetStatus(T["status_client_ok"]);
        }

        /// <summary>
        /// Runs ForeverCdnUpdate.Apply and passes it callbacks for pause, progress and log lines.
        /// The repair flag decides both the status text and whether Apply works in repair mode.
        /// </summary>
        private void ApplyForeverDelta(string clientRoot, Dictionary<string, object> manifest, TransferMeter meter, bool repair)
        {
            ForeverCdnUpdate.Apply(clientRoot, manifest,
                delegate { Xfer.WaitIfPaused(); },
                delegate(long done, long total) {
                    ReportTransfer(repair ? T["status_forever_check"] : T["status_forever_build"], done, total, meter, false);
                },
                delegate(string line) {
                    // In repair mode, lines starting with "scan " are progress notes. The text
                    // after the five-character prefix goes to the status bar instead of the log,
                    // so "scan 12/40" shows "12/40".
                    if (repair && line.StartsWith("scan ")) {
                        SetStatus(string.Format(T["status_forever_check_scan"], line.Substring(5)));
                        return;
                    }
                    LogSync(repair ? "forever-repair" : "forever-delta", new Exception(line));
                },
                repair);
        }

        /// <summary>
        /// Sorts errors by text only: any message containing "idx" in any case counts as an index
        /// error. A null exception or message gives false.
        /// </summary>
        private static bool IsIdxError(Exception ex)
        {
            string msg = ex == null ? "" : (ex.Message ?? "");
            return msg.IndexOf("idx", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Counts as index data only when Data/data holds a data.000 of at least 200 MiB
        /// (209,715,200 bytes) and at least one .idx file. Any IO error gives false.
        /// </summary>
        internal static bool ForeverHasCascIndexes(string clientRoot)
        {
            try {
                string dataDir = Path.Combine(clientRoot ?? "", "Data", "data");
                if (!Directory.Exists(dataDir)) return false;
                FileInfo data000 = new FileInfo(Path.Combine(dataDir, "data.000"));
                if (!data000.Exists || data000.Length < 200 * 1024 * 1024) return false;
                return Directory.GetFiles(dataDir, "*.idx").Length > 0;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Every check must pass for the install to count as current: no index-failure mark, a
        /// receipt the profile accepts, no oversized archive, no short index, no block reason and
        /// matching product metadata. Any exception also gives false, which sends the caller into a
        /// sync.
        /// </summary>
        private bool ForeverInstallCurrent(string clientRoot, ForeverBuildProfile profile = null)
        {
            profile = profile ?? ForeverProfile;
            try {
                if (ForeverCdnUpdate.IdxFailed(clientRoot)) return false;
                string receipt = Path.Combine(clientRoot, ".idn-forever-70291");
                if (!File.Exists(receipt)) return false;
                if (!profile.AcceptsReceipt(File.ReadAllText(receipt).Trim())) return false;
                if (ForeverCdnUpdate.HasOversizedArchive(clientRoot)) return false;
                if (ForeverCdnUpdate.HasShortIndex(clientRoot)) return false;
                return ForeverCdnUpdate.BuildBlockReason(clientRoot, profile.Build) == null
                    && ForeverCdnUpdate.ProductMetadataMatches(clientRoot, profile.Build, "wowf");
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Deletes only the known install files from the data folder: data.* chunks, .idx files,
        /// shmem, the repair marker and the three cdn-install state files. Other files stay.
        /// Read-only attributes are cleared first, and files that cannot be deleted are left in
        /// place without an error.
        /// </summary>
        private static void ResetUnplayableForeverData(string clientRoot, string dataDir)
        {
            if (Directory.Exists(dataDir)) {
                foreach (string f in Directory.GetFiles(dataDir)) {
                    string n = Path.GetFileName(f);
                    bool isChunk = n.StartsWith("data.");
                    bool isIdx = n.EndsWith(".idx");
                    bool isShmem = n == "shmem";
                    bool isMarker = n == "RepairMarker.psv";
                    bool isState = n == "cdn-install.state"
                        || n == "cdn-install.keys"
                        || n == "cdn-install.plan";
                    if (!isChunk && !isIdx && !isShmem && !isMarker && !isState) continue;
                    try { File.SetAttributes(f, FileAttributes.Normal); } catch {}
                    try { File.Delete(f); } catch {}
                }
            }
            // Also removes this one file from Data/config when it is present.
            string indexOnlyConfig = Path.Combine(clientRoot, "Data", "config", "32", "ea", "32ea3fef678b46188674f7222c654819");
            try {
                if (File.Exists(indexOnlyConfig)) File.Delete(indexOnlyConfig);
            } catch {}
        }

        /// <summary>
        /// Returns the resolved client root. A layout that is already playable returns at once
        /// after the writable tree is cleared. Otherwise it downloads and verifies the plan, resets
        /// or resumes the data folder, installs the base from the mirrors, adds the manifest files
        /// and checks the result.
        /// </summary>
        private string SyncForeverCdn(string wowRoot, ForeverBuildProfile profile = null)
        {
            profile = profile ?? ForeverProfile;
            if (IsWowBRunning() || ForeverExeRunning()) throw new Exception(T["err_forever_build_open"]);
            string clientRoot = ForeverTorrentLayout.ResolveClientRoot(wowRoot);
            if (ForeverTorrentLayout.Playable(clientRoot)) {
                if (!IsWowBRunning()) ClearWritableWowTree(clientRoot);
                SetStatus(T["status_client_ok"]);
                return clientRoot;
            }
            if (ForeverCdnUpdate.IsSharedBattleNet(clientRoot)) throw new Exception(T["err_forever_shared"]);
            // The init payload supplies the plan hash, URL, size and mirror list, while the
            // manifest is used later by DownloadOurFiles.
            Dictionary<string, object> init = LoadForeverPayload(true, profile);
            Dictionary<string, object> manifest = LoadForeverPayload(false, profile);
            if (ForeverCdnUpdate.IdxFailed(clientRoot)) {
                SetStatus(T["status_forever_idx"]);
                ForeverCdnUpdate.DropIndexCache(clientRoot);
            }
            SetStatus(T["status_disk_check"]);
            Directory.CreateDirectory(clientRoot);
            string planSha = Str(init, "plan_sha256").ToLowerInvariant();
            string planUrl = Str(init, "plan_url");
            Int64 planSize = 0;
            // A missing or unreadable plan_size becomes 0, which means the size is unknown and
            // both the cache length check and the progress total fallback are skipped.
            try { planSize = Convert.ToInt64(init["plan_size"]); } catch { planSize = 0; }
            // A hash that is not 64 characters long is rejected here, so it cannot become part of
            // the cache file name.
            if (planSha.Length != 64 || string.IsNullOrEmpty(planUrl)) throw new Exception(T["err_forever_build"]);
            List<string> mirrors = new List<string>();
            // Mirror entries are trimmed of trailing slashes and empty ones are dropped, and
            // without at least one mirror the install stops.
            var cdnList = init.ContainsKey("cdn") ? init["cdn"] as System.Collections.IList : null;
            if (cdnList != null) {
                for (int ci = 0; ci < cdnList.Count; ci++) {
                    string mirror = System.Convert.ToString(cdnList[ci]);
                    if (!string.IsNullOrEmpty(mirror)) mirrors.Add(mirror.TrimEnd('/'));
                }
            }
            if (mirrors.Count == 0) throw new Exception(T["err_forever_build"]);
            string buildNum = profile.Build.Substring(profile.Build.LastIndexOf('.') + 1);
            string planPath = Path.Combine(AppDataDir, "forever-" + buildNum + "-" + planSha + ".plan");
            bool planOk = false;
            // A cached plan is reused only when its length matches the known size (or the size is
            // unknown) and its SHA-256 matches. Otherwise it is downloaded again and must match
            // the hash.
            if (File.Exists(planPath)) {
                if (planSize <= 0 || new FileInfo(planPath).Length == planSize) {
                    try {
                        planOk = string.Equals(ForeverCdnUpdate.Sha256(planPath), planSha, StringComparison.OrdinalIgnoreCase);
                    } catch {
                        planOk = false;
                    }
                }
            }
            if (!planOk) {
                TransferMeter planMeter = new TransferMeter();
                DownloadFile(planUrl, planPath, delegate(long got, long total) {
                    Xfer.WaitIfPaused();
                    ReportTransfer(T["status_forever_cdn"], got, total > 0 ? total : planSize, planMeter, false);
                });
                string actualSha = ForeverCdnUpdate.Sha256(planPath);
                if (!string.Equals(actualSha, planSha, StringComparison.OrdinalIgnoreCase)) throw new Exception(T["err_forever_build"]);
            }
            string dataDir = Path.Combine(clientRoot, "Data", "data");
            string stateMarker = Path.Combine(dataDir, "cdn-install.state");
            string planMarker = Path.Combine(dataDir, "cdn-install.plan");
            string markedPlan = "";
            try {
                if (File.Exists(planMarker)) markedPlan = File.ReadAllText(planMarker).Trim();
            } catch {
                markedPlan = "";
            }
            // Resuming needs both the state marker and a plan marker that holds this plan's hash.
            // Any other case wipes the index cache and install data, then records the new hash so
            // a later run can resume this plan.
            bool canResume = File.Exists(stateMarker)
                && string.Equals(markedPlan, planSha, StringComparison.OrdinalIgnoreCase);
            if (!canResume) {
                ForeverCdnUpdate.DropIndexCache(clientRoot);
                ResetUnplayableForeverData(clientRoot, dataDir);
                try {
                    Directory.CreateDirectory(dataDir);
                    File.WriteAllText(planMarker, planSha);
                } catch {}
            }
            EnsureForeverDiskSpace(wowRoot, clientRoot);
            // The running check is repeated here because the disk check and plan download take
            // time.
            if (IsWowBRunning()) throw new Exception(T["err_forever_build_open"]);
            TransferMeter meter = new TransferMeter();
            try {
                ForeverCdnUpdate.InstallBase(clientRoot, planPath, mirrors,
                    delegate { Xfer.WaitIfPaused(); },
                    delegate(long done, long total) { ReportTransfer(T["status_forever_cdn"], done, total, meter, false); },
                    delegate(string line) { LogSync("forever-cdn", new Exception(line)); });
            } catch (InvalidOperationException ex) {
                // "disk" is the only short message mapped to its own error here, and every other
                // failure becomes a generic build error, except a cancel, which passes through.
                if (ex.Message == "disk") throw new Exception(T["err_forever_disk"]);
                LogSync("forever-cdn", ex);
                throw new Exception(T["err_forever_build"]);
            } catch (Exception ex) {
                if (ex.Message == "CANCELLED") throw;
                LogSync("forever-cdn", ex);
                throw new Exception(T["err_forever_build"]);
            }
            ForeverCdnUpdate.DownloadOurFiles(clientRoot, manifest,
                delegate { Xfer.WaitIfPaused(); },
                delegate(string line) { LogSync("forever-cdn", new Exception(line)); });
            // The index-failure mark is cleared and the verified timestamp written only when no
            // block reason remains. Failing to write the timestamp is ignored.
            if (ForeverCdnUpdate.BuildBlockReason(clientRoot, profile.Build) != null) throw new Exception(T["err_forever_build"]);
            ForeverCdnUpdate.ClearIdxFailed(clientRoot);
            try {
                File.WriteAllText(Path.Combine(clientRoot, ".idn-forever-verified"), DateTime.UtcNow.ToString("o"));
            } catch {}
            ClearWritableWowTree(clientRoot);
            return clientRoot;
        }

        /// <summary>
        /// Writes fixed settings into WTF/Config.wtf through UpsertConfigWtfKeys. Any failure is
        /// swallowed, so a missing or locked file leaves the game config unchanged without an
        /// error.
        /// </summary>
        private static void EnsureStable335Config(string wowRoot)
        {
            try {
                string cfg = Path.Combine(wowRoot, "WTF", "Config.wtf");
                Dictionary<string, string> want = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                    { "Sound_EnableHardware", "0" },
                    { "gxMultisample", "0" },
                    { "gxApi", "d3d9" },
                    { "hwDetect", "0" },
                    { "gxWindow", "1" },
                    { "gxMaximize", "1" }
                };
                UpsertConfigWtfKeys(cfg, want);
            } catch {}
        }

        /// <summary>
        /// The new choice is saved, and a graphics cache clear is flagged as pending before any
        /// early return. If the client cannot be touched now (the ChannelT12 channel, no usable
        /// exe, or the game running), the flag stays set for later.
        /// </summary>
        private void OnHdGraphicsToggled()
        {
            OptHdGraphics = TogHdGraphics != null && TogHdGraphics.On;
            if (TogReShade != null) TogReShade.Enabled = OptHdGraphics;
            PendingGraphicsCacheClear = true;
            SaveState();
            if (Channel == ChannelT12) return;
            string wowRoot = PathForChannel(Channel);
            if (string.IsNullOrEmpty(wowRoot) || !HasUsableWowExe(wowRoot)) return;
            if (IsWowRunning()) return;
            ClearGraphicsSwitchCache(wowRoot);
            PendingGraphicsCacheClear = false;
            SaveState();
            // Enabling can fail, for example with no loader or a missing d3d9.dll after setup. The
            // toggle is then turned back off and saved, so the stored state matches the files.
            // Disabling returns false but does not trigger this revert.
            bool hdOk = ApplyHdGraphics(wowRoot, OptHdGraphics);
            if (OptHdGraphics && !hdOk) {
                OptHdGraphics = false;
                TogHdGraphics.SetOn(false, false);
                SaveState();
            }
        }

        /// <summary>
        /// Saves the choice and reapplies the HD setup only while HD graphics are on, because
        /// ReShade files are placed as part of that setup.
        /// </summary>
        private void OnReShadeToggled()
        {
            OptReShade = TogReShade != null && TogReShade.On;
            SaveState();
            if (!OptHdGraphics || Channel == ChannelT12) return;
            string wowRoot = PathForChannel(Channel);
            if (string.IsNullOrEmpty(wowRoot) || !HasUsableWowExe(wowRoot) || IsWowRunning()) return;
            ApplyHdGraphics(wowRoot, true);
        }

        /// <summary>
        /// With no Data folder the choice is only saved and the status says it applies next time.
        /// With the game running, the user is asked to close it first.
        /// </summary>
        private void OnFlyPatchToggled()
        {
            OptFlyPatch = TogFlyPatch != null && TogFlyPatch.On;
            SaveState();
            if (Channel == ChannelT12) return;
            string wowRoot = PathForChannel(Channel);
            if (string.IsNullOrEmpty(wowRoot) || !Directory.Exists(Path.Combine(wowRoot, "Data"))) {
                SetStatus(OptFlyPatch ? T["status_fly_next_on"] : T["status_fly_next_off"]);
                return;
            }
            if (IsWowRunning()) {
                SetStatus(T["status_fly_close_wow"]);
                return;
            }
            ApplyFlyPatchChoice(wowRoot);
            SetStatus(OptFlyPatch ? T["status_fly_warn"] : T["status_fly_removed"]);
        }

        /// <summary>
        /// Checks the channel, path, running game and Data folder again, then adds or removes the
        /// MPQ files to match the saved OptFlyPatch.
        /// </summary>
        private void ApplyFlyPatchChoice(string wowRoot)
        {
            if (Channel == ChannelT12 || string.IsNullOrEmpty(wowRoot) || IsWowRunning()) return;
            if (!Directory.Exists(Path.Combine(wowRoot, "Data"))) return;
            if (OptFlyPatch) {
                SetStatus(T["status_fly_patch"]);
                EnsureFlyAnywhereMpq(wowRoot);
            } else {
                RemoveFlyAnywhereMpqs(wowRoot);
            }
        }

        /// <summary>
        /// Returns whether HD graphics are live afterwards: false for disable, for a missing Vulkan
        /// loader and on any exception. After a full setup it returns true only if d3d9.dll is in
        /// place. Every failure path first restores the non-HD files.
        /// </summary>
        private bool ApplyHdGraphics(string wowRoot, bool enable)
        {
            try {
                if (!enable) {
                    DisableHdGraphicsFiles(wowRoot);
                    return false;
                }
                if (!VulkanLoaderPresent()) {
                    DisableHdGraphicsFiles(wowRoot);
                    MessageBox.Show(this, T["err_no_vulkan"], T["title"], MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                // The order matters: files are extracted, then d3d9.dll is moved back from its
                // disabled name, then the config is written. ReShade is switched to the saved
                // choice, and finally the minimum game settings are raised.
                ExtractHdGraphicsBundle(wowRoot);
                ActivateHdGraphicsFiles(wowRoot);
                WriteDxvkConf(wowRoot);
                SetReShadeEnabled(wowRoot, OptReShade);
                EnsureHdCvars(wowRoot);
                return File.Exists(Path.Combine(wowRoot, "d3d9.dll"));
            } catch (Exception ex) {
                try { DisableHdGraphicsFiles(wowRoot); } catch {}
                MessageBox.Show(this, ex.Message, T["title"], MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// On a 64-bit OS the SysWOW64 folder is checked, and otherwise System32.
        /// </summary>
        private static bool VulkanLoaderPresent()
        {
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string loaderPath = Environment.Is64BitOperatingSystem
                ? Path.Combine(win, "SysWOW64", "vulkan-1.dll")
                : Path.Combine(win, "System32", "vulkan-1.dll");
            return File.Exists(loaderPath);
        }

        /// <summary>
        /// Reads the DriverDesc value of every four-character subkey under the display device class
        /// key. Whenever the first vendor string appears it is chosen over the second, in any
        /// order. Without either one, or if the registry cannot be read, it returns null.
        /// </summary>
        private static string DiscreteGpuToken()
        {
            bool nv = false, amd = false;
            try {
                using (Microsoft.Win32.RegistryKey display = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}")) {
                    if (display == null) return null;
                    foreach (string sub in display.GetSubKeyNames()) {
                        if (sub == null || sub.Length != 4) continue;
                        using (Microsoft.Win32.RegistryKey k = display.OpenSubKey(sub)) {
                            if (k == null) continue;
                            string desc = Convert.ToString(k.GetValue("DriverDesc"));
                            if (desc == null) continue;
                            if (desc.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0)
                                nv = true;
                            else if (desc.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0
                                || desc.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0)
                                amd = true;
                        }
                    }
                }
            } catch {}
            if (nv) return "NVIDIA";
            if (amd) return "AMD";
            return null;
        }

        /// <summary>
        /// Overwrites dxvk.conf on every call, in UTF-8 without a byte-order mark. A device filter
        /// line is added only when DiscreteGpuToken finds a vendor, so systems without one are not
        /// filtered.
        /// </summary>
        private static void WriteDxvkConf(string wowRoot)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("d3d9.maxAvailableMemory = 2048\r\n");
            sb.Append("d3d9.deferSurfaceCreation = True\r\n");
            sb.Append("d3d9.maxFrameLatency = 1\r\n");
            sb.Append("d3d9.presentInterval = 0\r\n");
            sb.Append("d3d9.samplerAnisotropy = 16\r\n");
            sb.Append("d3d9.tearFree = False\r\n");
            sb.Append("dxvk.tearFree = False\r\n");
            sb.Append("dxvk.enableAsync = true\r\n");
            string gpu = DiscreteGpuToken();
            if (!string.IsNullOrEmpty(gpu)) {
                sb.Append("dxvk.deviceFilter = \"").Append(gpu).Append("\"\r\n");
            }
            File.WriteAllText(Path.Combine(wowRoot, "dxvk.conf"), sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Stores a per-exe preference under the user's DirectX preferences key, keyed by the full
        /// exe path. Any registry failure is ignored.
        /// </summary>
        private static void PinHighPerformanceGpu(string exePath)
        {
            try {
                string full = Path.GetFullPath(exePath);
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\DirectX\UserGpuPreferences")) {
                    if (key == null) return;
                    key.SetValue(full, "GpuPreference=2;", Microsoft.Win32.RegistryValueKind.String);
                }
            } catch {}
        }

        /// <summary>
        /// Sets environment variables that turn off implicit Vulkan layers and some overlay and
        /// capture layers for the child process. With ReShade on, the loader is pointed at the game
        /// folder and allowed only the ReShade layer. With it off, those variables are removed so
        /// values inherited from the launcher do not carry over.
        /// </summary>
        private static void ApplyVulkanIsolation(ProcessStartInfo psi, string wowRoot, bool reshade)
        {
            psi.EnvironmentVariables["DISABLE_VK_LAYER_VALVE_steam_overlay_1"] = "1";
            psi.EnvironmentVariables["DISABLE_VULKAN_OBS_CAPTURE"] = "1";
            psi.EnvironmentVariables["DISABLE_RTSS_LAYER"] = "1";
            psi.EnvironmentVariables["VK_LOADER_DISABLE_SELECTIVE_L1"] = "1";
            psi.EnvironmentVariables["VK_LOADER_LAYERS_DISABLE"] = "~implicit~";
            if (!reshade) {
                psi.EnvironmentVariables.Remove("VK_LAYER_PATH");
                psi.EnvironmentVariables.Remove("VK_INSTANCE_LAYERS");
                psi.EnvironmentVariables.Remove("VK_LOADER_LAYERS_ALLOW");
            } else {
                psi.EnvironmentVariables["VK_LAYER_PATH"] = wowRoot;
                psi.EnvironmentVariables["VK_INSTANCE_LAYERS"] = "VK_LAYER_reshade";
                psi.EnvironmentVariables["VK_LOADER_LAYERS_ALLOW"] = "*reshade*";
            }
        }

        /// <summary>
        /// The Exited handler runs off the UI thread. HdVulkanCrashed is set only for the two
        /// NTSTATUS codes or exit code 132, and the save is posted to the form with BeginInvoke. If
        /// posting throws, it saves directly.
        /// </summary>
        private void WatchHdProcess(Process proc)
        {
            try {
                proc.EnableRaisingEvents = true;
                proc.Exited += delegate {
                    int code;
                    // ExitCode can throw if it cannot be read, and then nothing is recorded.
                    try { code = proc.ExitCode; } catch { return; }
                    uint u = unchecked((uint)code);
                    bool crash = u == 0xC0000005u || u == 0xC0000409u || code == 132;
                    if (!crash) return;
                    HdVulkanCrashed = true;
                    try { BeginInvoke(new Action(SaveState)); } catch { SaveState(); }
                };
            } catch {}
        }

        /// <summary>
        /// If a live d3d9.dll exists, the stale disabled copy is deleted. Otherwise the disabled
        /// copy is moved back to the live name.
        /// </summary>
        private static void ActivateHdGraphicsFiles(string wowRoot)
        {
            string liveD3d9 = Path.Combine(wowRoot, "d3d9.dll");
            string disabledD3d9 = liveD3d9 + ".disabled";
            if (File.Exists(liveD3d9)) TryDeleteFile(disabledD3d9);
            else MoveReplace(disabledD3d9, liveD3d9);
        }

        /// <summary>
        /// Turning on follows the same live or disabled rule for both the DLL and its JSON config.
        /// Turning off renames both to ".disabled", and MoveReplace does nothing for files that are
        /// absent.
        /// </summary>
        private static void SetReShadeEnabled(string wowRoot, bool on)
        {
            string dll = Path.Combine(wowRoot, "ReShade32.dll");
            string cfg = Path.Combine(wowRoot, "ReShade32.json");
            if (on) {
                if (File.Exists(dll)) TryDeleteFile(dll + ".disabled");
                else MoveReplace(dll + ".disabled", dll);
                if (File.Exists(cfg)) TryDeleteFile(cfg + ".disabled");
                else MoveReplace(cfg + ".disabled", cfg);
            } else {
                MoveReplace(dll, dll + ".disabled");
                MoveReplace(cfg, cfg + ".disabled");
            }
        }

        /// <summary>
        /// Does nothing unless the HD marker exists, so a d3d9.dll the launcher did not install is
        /// never renamed. After the HD DLL is disabled, the user's backed-up d3d9.dll is moved
        /// back, but only if nothing has taken the live name, and the marker is removed.
        /// </summary>
        private static void DisableHdGraphicsFiles(string wowRoot)
        {
            if (!File.Exists(Path.Combine(wowRoot, ".idn-hd-graphics"))) return;
            MoveReplace(Path.Combine(wowRoot, "d3d9.dll"), Path.Combine(wowRoot, "d3d9.dll.disabled"));
            SetReShadeEnabled(wowRoot, false);
            string userBak = Path.Combine(wowRoot, "d3d9.dll.userbak");
            string liveD3d9 = Path.Combine(wowRoot, "d3d9.dll");
            if (File.Exists(userBak) && !File.Exists(liveD3d9)) File.Move(userBak, liveD3d9);
            TryDeleteFile(Path.Combine(wowRoot, ".idn-hd-graphics"));
        }

        /// <summary>
        /// Moves src onto dst after deleting any existing dst. A missing src is a no-op, so a
        /// missing file does not cause an error here.
        /// </summary>
        private static void MoveReplace(string src, string dst)
        {
            if (!File.Exists(src)) return;
            if (File.Exists(dst)) File.Delete(dst);
            File.Move(src, dst);
        }

        /// <summary>
        /// Extracts the embedded bundle over the game folder and overwrites existing files.
        /// Directory entries (empty Name), paths containing "..", and NOTICE.txt are skipped.
        /// </summary>
        private static void ExtractHdGraphicsBundle(string wowRoot)
        {
            Stream src = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("NorsaTra.hd_graphics.zip");
            if (src == null) throw new Exception("HD graphics bundle is missing from this launcher build.");
            using (src) using (ZipArchive zip = new ZipArchive(src, ZipArchiveMode.Read)) {
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    string rel = (entry.FullName ?? "").Replace('\\', '/');
                    if (rel.Length == 0 || rel.IndexOf("..", StringComparison.Ordinal) >= 0) continue;
                    if (string.Equals(rel, "NOTICE.txt", StringComparison.OrdinalIgnoreCase)) continue;
                    string dst = Path.Combine(wowRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                    string dir = Path.GetDirectoryName(dst);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // A d3d9.dll that exists before the HD marker does is copied to
                    // d3d9.dll.userbak once, and an existing backup is never replaced.
                    // DisableHdGraphicsFiles later restores it.
                    if (string.Equals(entry.Name, "d3d9.dll", StringComparison.OrdinalIgnoreCase) && File.Exists(dst)
                        && !File.Exists(Path.Combine(wowRoot, ".idn-hd-graphics"))) {
                        string bak = Path.Combine(wowRoot, "d3d9.dll.userbak");
                        if (!File.Exists(bak)) File.Copy(dst, bak, false);
                    }
                    using (Stream es = entry.Open()) using (FileStream fs = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.Read))
                        es.CopyTo(fs);
                }
            }
            string dll = Path.Combine(wowRoot, "d3d9.dll");
            // The marker holds the Sha256File hash of the installed d3d9.dll. It is written only
            // after extraction, and it is what DisableHdGraphicsFiles requires before touching
            // files.
            if (File.Exists(dll)) File.WriteAllText(Path.Combine(wowRoot, ".idn-hd-graphics"), Sha256File(dll), System.Text.Encoding.ASCII);
        }

        private static void EnsureWotlkAddonCvars(string wowRoot)
        {
            string cfg = Path.Combine(wowRoot, "WTF", "Config.wtf");
            UpsertConfigWtfKeys(cfg, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                { "AddonPad", "1" },
                { "scriptErrors", "0" }
            });
        }

        /// <summary>
        /// Raises each setting only when CvarBelow reports that it is under its minimum, so higher
        /// user values stay. For example, farclip 800 becomes 1250 and 2000 stays. textureCacheSize
        /// is 256 × 1024 × 1024.
        /// </summary>
        private static void EnsureHdCvars(string wowRoot)
        {
            string cfg = Path.Combine(wowRoot, "WTF", "Config.wtf");
            Dictionary<string, int> minVals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) {
                { "farclip", 1250 },
                { "horizonfarclip", 6226 },
                { "groundEffectDensity", 256 },
                { "groundEffectDist", 140 },
                { "detailDrawn", 128 },
                { "textureCacheSize", 268435456 }
            };
            Dictionary<string, string> updates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, int> kv in minVals) {
                if (CvarBelow(cfg, kv.Key, kv.Value, false)) updates[kv.Key] = kv.Value.ToString();
            }
            // shadowLOD is checked with the last argument set to true, unlike the others, and is
            // written as 0 when CvarBelow returns true. maxFPS is always set to 0.
            if (CvarBelow(cfg, "shadowLOD", 0, true)) updates["shadowLOD"] = "0";
            updates["maxFPS"] = "0";
            UpsertConfigWtfKeys(cfg, updates);
        }
    }
}
