/*
 * Manages the launcher's client channel and the setup flow for the T12 client folder and a
 * separate test copy. A channel switch first calls RememberCurrentPath to store the text box under
 * the current channel, then runs ApplyChannelUi. ApplyChannelUi syncs pickers, layout and labels
 * while SuppressChannelEvents blocks the change handlers from running again. ShowForeverSetup
 * builds a modal dialog whose refresh closure recomputes folder, build and file state on every
 * path edit, while a pool-thread scan fills the copy list. The dialog result picks the follow-up:
 * Retry runs the check, and Yes runs RunForeverTestSync, which validates a folder and updates it
 * on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using VelveLor.Services;
using Microsoft.Win32;

namespace NorsaTra
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Returns the saved locale at once when the profile includes it. Otherwise it asks the
        /// user and returns the chosen code, or null on cancel. With remember set, the choice
        /// becomes the saved locale and is persisted.
        /// </summary>
        private string ChoosePackageLocale(ForeverBuildProfile profile, bool remember)
        {
            if (profile.IncludesLocale(ForeverLocale)) return ForeverLocale;
            // Callers such as RunForeverTestSync run on pool threads, so the method re-enters
            // itself through Invoke to build the dialog on the UI thread and returns that result.
            if (InvokeRequired) return (string)Invoke((Func<string>)delegate { return ChoosePackageLocale(profile, remember); });
            using (var dialog = new Form())
            using (var combo = new ComboBox())
            {
                dialog.Text = T["forever_locale"];
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MinimizeBox = dialog.MaximizeBox = false;
                dialog.ClientSize = new Size(445, 150);
                dialog.Controls.Add(new Label()
                {
                    Left = 14,
                    Top = 14,
                    Width = 415,
                    Height = 40,
                    Text = string.Format(ForeverSetupText(
                        "Your saved language is {0}. Choose a language included in the {1} download.",
                        "Збережена мова — {0}. Вибери мову з пакета {1}."), ForeverLocale, profile.Build)
                });
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                combo.SetBounds(14, 56, 417, 28);
                // Only included languages are listed, so combo positions do not match
                // ForeverLocaleCodes indexes; the choice is mapped back by name below.
                for (var index = 0; index < ForeverLocaleCodes.Length; index++)
                {
                    if (profile.IncludesLocale(ForeverLocaleCodes[index])) combo.Items.Add(ForeverLocaleNames[index]);
                }
                // A profile with none of the known locales cannot be offered; the exception
                // reaches the caller, whose catch reports it.
                if (combo.Items.Count == 0) throw new FormatException("No supported client language in the Forever profile");
                // Preselecting the first listed language means OK always yields a valid item.
                combo.SelectedIndex = 0;
                dialog.Controls.Add(combo);
                var ok = new Button() { Left = 214, Top = 105, Width = 102, Text = "OK", DialogResult = DialogResult.OK };
                var cancel = new Button()
                {
                    Left = 325,
                    Top = 105,
                    Width = 106,
                    Text = ForeverSetupText("Cancel", "Скасувати"),
                    DialogResult = DialogResult.Cancel
                };
                dialog.Controls.AddRange(new Control[] { ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                // Cancel or closing the window returns null, which callers treat as cancellation.
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                // Maps the display name back by its position in ForeverLocaleNames, which relies
                // on ForeverLocaleNames and ForeverLocaleCodes being parallel arrays with unique
                // names. Example: a name at index 2 yields ForeverLocaleCodes[2].
                var selected = ForeverLocaleCodes[Array.IndexOf(ForeverLocaleNames, combo.SelectedItem as string)];
                if (remember)
                {
                    // Store the choice, refresh the main window's locale combo so it shows the new
                    // value, then persist it.
                    ForeverLocale = selected;
                    ForeverLocaleChosen = true;
                    FillForeverLocaleCombo();
                    SaveState();
                }
                return selected;
            }
        }

        /// <summary>
        /// Writes the saved locale into the test install, first under the ChannelT12 path and then
        /// under ForeverDefaultRoot; it does nothing when neither resolves.
        /// </summary>
        private void WriteForeverLocaleFiles()
        {
            var testInstall = ResolveForeverBeta(PathForChannel(ChannelT12));
            if (string.IsNullOrEmpty(testInstall)) testInstall = ResolveForeverBeta(ForeverDefaultRoot);
            if (string.IsNullOrEmpty(testInstall)) return;
            ForeverConfigWtf.ApplyForeverLocale(testInstall, ForeverLocale);
        }

        private void ApplyChannelUi()
        {
            // Selection changes below would otherwise fire the picker and combo handlers, which
            // call OnChannelChanged again; suppression makes them return early.
            SuppressChannelEvents = true;
            try
            {
                PickStock.SetSelected(Channel == ChannelStock);
                PickHd.SetSelected(Channel == ChannelHd);
                PickT12.SetSelected(Channel == ChannelT12);
                if (CmbClient != null && CmbClient.Items.Count > 0) CmbClient.SelectedIndex = 0;
                SyncPrefWorld();
            }
            finally
            {
                // Reset in finally so a throw from SyncPrefWorld cannot leave channel events
                // suppressed for good.
                SuppressChannelEvents = false;
            }
            BtnHdTorrent.Visible = Channel == ChannelHd;
            BtnReleasePreload.Visible = false;
            if (BtnForeverCheck != null) BtnForeverCheck.Visible = Channel == ChannelT12;
            LayoutPlayActions();
            var forever = Channel == ChannelT12;
            if (LblForeverLocale != null) LblForeverLocale.Visible = forever;
            if (CmbForeverLocale != null) CmbForeverLocale.Visible = forever;
            LblPath.Text = ChannelPathLabel();
            // While a task runs, the status line keeps its progress text instead of the idle
            // message.
            if (!Busy) LblStatus.Text = ChannelIdleStatus();
        }

        private string ChannelPathLabel()
        {
            if (Channel == ChannelHd) return T["client_path_hd"];
            if (Channel == ChannelT12) return T["client_path_t12"];
            return T["client_path_stock"];
        }

        /// <summary>
        /// Two fixed layouts. On ChannelT12 with a repair button, the combo narrows to 220 and
        /// repair sits before a narrower play button. Otherwise the combo is 300 wide and play
        /// fills the space. Both end at the same right edge: 882+234 and 788+328 are both 1116.
        /// </summary>
        private void LayoutPlayActions()
        {
            if (BtnPlay == null) return;
            var forever = Channel == ChannelT12;
            if (BtnForeverRepair != null) BtnForeverRepair.Visible = forever;
            if (forever && BtnForeverRepair != null)
            {
                if (CmbClient != null) CmbClient.Size = new Size(220, 28);
                BtnForeverRepair.Location = new Point(666, 20);
                BtnForeverRepair.Size = new Size(204, 48);
                BtnPlay.Location = new Point(882, 16);
                BtnPlay.Size = new Size(234, 56);
            }
            else
            {
                if (CmbClient != null) CmbClient.Size = new Size(300, 28);
                BtnPlay.Location = new Point(788, 16);
                BtnPlay.Size = new Size(328, 56);
            }
        }

        private string ChannelIdleStatus()
        {
            if (Channel == ChannelHd) return T["status_idle_hd"];
            if (Channel == ChannelT12) return T["home_client_idle"];
            return T["status_idle_stock"];
        }

        /// <summary>
        /// Rebuilds the bottom combo with a single entry; suppression keeps the SelectedIndex
        /// assignment from triggering OnBottomClientChanged.
        /// </summary>
        private void FillClientCombo()
        {
            if (CmbClient == null) return;
            SuppressChannelEvents = true;
            try
            {
                CmbClient.Items.Clear();
                CmbClient.Items.Add(T["channel_t12"]);
                CmbClient.SelectedIndex = 0;
            }
            finally
            {
                SuppressChannelEvents = false;
            }
        }

        /// <summary>
        /// Any user choice in the bottom combo selects the T12 picker and hands off to
        /// OnChannelChanged, which does the switch.
        /// </summary>
        private void OnBottomClientChanged()
        {
            if (SuppressChannelEvents || CmbClient == null) return;
            PickStock.SetSelected(false);
            PickHd.SetSelected(false);
            PickT12.SetSelected(true);
            OnChannelChanged();
        }

        /// <summary>
        /// Must run before Channel changes, or the typed path would be stored under the new
        /// channel.
        /// </summary>
        private void RememberCurrentPath()
        {
            if (Channel == ChannelHd) PathHd = TxtPath.Text;
            else if (Channel == ChannelT12) PathT12 = TxtPath.Text;
            else PathStock = TxtPath.Text;
        }

        /// <summary>
        /// Any channel other than ChannelHd or ChannelT12 maps to the stock path.
        /// </summary>
        private string PathForChannel(string ch)
        {
            if (ch == ChannelHd) return PathHd;
            if (ch == ChannelT12) return PathT12;
            return PathStock;
        }

        /// <summary>
        /// Marks exactly one preference choice: index 0 stock, 1 HD, 2 T12, matching the array
        /// order. It is skipped until all three controls exist.
        /// </summary>
        private void SyncPrefWorld()
        {
            if (PrefStock == null || PrefHd == null || PrefT12 == null) return;
            var exclusive = new[] { PrefStock, PrefHd, PrefT12 };
            SelectChoice(exclusive, Channel == ChannelHd ? 1 : (Channel == ChannelT12 ? 2 : 0));
        }

        /// <summary>
        /// Switches Channel to ChannelT12 and resets channel-scoped addon data. When already on it,
        /// only the preference choices are resynced.
        /// </summary>
        private void SetPreferredWorld(string id)
        {
            var next = ChannelT12;
            SyncPrefWorld();
            if (next == Channel)
            {
                return;
            }
            // Save the outgoing channel's path before Channel changes.
            RememberCurrentPath();
            Channel = next;
            if (TxtPath != null) TxtPath.Text = PathForChannel(Channel);
            // The addon catalog belongs to the previous channel, so it is cleared before the list
            // is refreshed.
            AddonCatalog = new List<CatalogAddon>();
            CatalogCategories = null;
            CatalogTotal = 0;
            ApplyChannelUi();
            ApplyAddonChannelLabels();
            SaveState();
            RefreshAddonList();
        }

        /// <summary>
        /// Handler for the pickers and bottom combo. It ignores changes made under
        /// SuppressChannelEvents and moments when no picker is selected, then moves to ChannelT12
        /// with the same reset steps as SetPreferredWorld.
        /// </summary>
        private void OnChannelChanged()
        {
            if (SuppressChannelEvents) return;
            if (!PickStock.Selected && !PickHd.Selected && !PickT12.Selected) return;
            // Runs before the no-change check, so even a redundant event stores the current text
            // box path.
            RememberCurrentPath();
            var next = ChannelT12;
            if (next == Channel) return;
            Channel = next;
            TxtPath.Text = PathForChannel(Channel);
            AddonCatalog = new List<CatalogAddon>();
            CatalogCategories = null;
            CatalogTotal = 0;
            ApplyChannelUi();
            ApplyAddonChannelLabels();
            SaveState();
            RefreshAddonList();
        }

        private void OpenHdTorrent()
        {
            // An empty config value falls back to the built-in torrent link.
            var hdTorrent = Str(Config, "hd_torrent_url");
            if (string.IsNullOrEmpty(hdTorrent)) hdTorrent = "https://wow.server.example/client/downloads/wotlk-hd-client-stable.torrent";
            // Each launch has its own try, so a failure opening one link does not stop the other.
            try { Process.Start(hdTorrent); } catch { }
            try { Process.Start(Str(Config, "portal_url").TrimEnd('/') + "/download#hd"); } catch { }
        }

        /// <summary>
        /// Returns false on cancel without touching state. On OK it stores the path for the current
        /// channel, saves, and refreshes the play area.
        /// </summary>
        private bool BrowseFolder()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = ChannelPathLabel();
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                TxtPath.Text = dlg.SelectedPath;
                RememberCurrentPath();
                SaveState();
                ApplyPlayChrome();
                return true;
            }
        }

        private string ForeverSetupText(string en, string uk)
        {
            // Inline two-language text for strings not in T: Ukrainian when Lang is "uk", English
            // for every other language.
            return Lang == "uk" ? uk : en;
        }

        /// <summary>
        /// Builds candidate folders in priority order: the saved path, ForeverDefaultRoot, registry
        /// install paths, the program-files folders, then each fixed drive's root, a few subfolders
        /// and every folder directly under Games. Entries may be null, missing or duplicated;
        /// FindForeverSetupCopies filters and dedupes them.
        /// </summary>
        private static List<string> ForeverSetupRoots(string saved)
        {
            var roots = new List<string> { saved, ForeverDefaultRoot };
            // Both hives and both registry views are read, so 32-bit and 64-bit registrations are
            // found for machine and user.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                {
                    // An access failure on one hive or view is swallowed so the others are still
                    // tried.
                    try
                    {
                        using (var root = RegistryKey.OpenBaseKey(hive, view))
                        using (var key = root.OpenSubKey(@"Software\Blizzard Entertainment\World of Warcraft"))
                        {
                            // GetValue may return null or a non-string; the as-cast then adds
                            // null, which is skipped later.
                            if (key != null) roots.Add(key.GetValue("InstallPath") as string);
                        }
                    }
                    catch (System.Security.SecurityException) { }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (PlatformNotSupportedException) { }
                }
            }
            foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                var root = Environment.GetFolderPath(special);
                // An empty result means the folder is unavailable on this system, so nothing is
                // added.
                if (root.Length > 0) roots.Add(Path.Combine(root, "World of Warcraft"));
            }
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Only fixed drives are scanned; removable, network and optical drives are
                // skipped.
                if (drive.DriveType != DriveType.Fixed) continue;
                var root = drive.RootDirectory.FullName;
                roots.Add(root);
                roots.Add(Path.Combine(root, "World of Warcraft"));
                roots.Add(Path.Combine(root, "Forever"));
                roots.Add(Path.Combine(root, "wow", "Forever"));
                // Scanning only drive roots misses the common Windows layout under ...\Games\World of Warcraft.
                var games = Path.Combine(root, "Games");
                roots.Add(games);
                // Adds each direct child of Games. A missing Games folder throws
                // DirectoryNotFoundException, an IOException, so it just adds nothing.
                try { roots.AddRange(Directory.GetDirectories(games)); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return roots;
        }

        /// <summary>
        /// For each existing root, tests the root and its _forever_ and _classic_beta_ subfolders
        /// for Wow.exe, else WowB.exe. The result maps folder to build, deduped case-insensitively
        /// and sorted by path.
        /// </summary>
        private static List<KeyValuePair<string, string>> FindForeverSetupCopies(IEnumerable<string> roots)
        {
            var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in roots)
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
                var full = new DirectoryInfo(root).FullName;
                var candidates = new[] { full, Path.Combine(full, "_forever_"), Path.Combine(full, "_classic_beta_") };
                foreach (var candidate in candidates)
                {
                    // Trimming separators makes a path with and without a trailing slash the same
                    // key; the dialog shows and uses the key as the path.
                    var key = candidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var exe = Path.Combine(candidate, "Wow.exe");
                    // Wow.exe wins when both executables exist.
                    if (!File.Exists(exe)) exe = Path.Combine(candidate, "WowB.exe");
                    // A folder reached through several roots is read only once.
                    if (found.ContainsKey(key) || !File.Exists(exe)) continue;
                    var version = ReadForeverExeVersion(exe);
                    // Only a Forever-era build or a Forever client folder is listed.
                    if (version.StartsWith("1.60.", StringComparison.Ordinal)
                        || string.Equals(Path.GetFileName(key), "_forever_", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Path.GetFileName(key), "_classic_beta_", StringComparison.OrdinalIgnoreCase))
                    {
                        // A folder named _forever_ or _classic_beta_ is listed whatever its build,
                        // so copies needing an update still appear.
                        found.Add(key, version);
                    }
                }
            }
            var result = new List<KeyValuePair<string, string>>(found);
            // Sorting by folder path gives a list order independent of scan order.
            result.Sort(delegate(KeyValuePair<string, string> a, KeyValuePair<string, string> b)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(a.Key, b.Key);
            });
            return result;
        }

        /// <summary>
        /// The DialogResult encodes the action: OK saves the folder, Retry saves and then runs the
        /// check, Yes starts the test-copy update, and Cancel only marks setup as seen.
        /// </summary>
        private void ShowForeverSetup()
        {
            // Refused while another task runs or the profile is loading; refresh reads
            // ForeverProfile.Build and ForeverProfileOnline.
            if (Busy || ForeverProfileLoading) return;
            using (var dialog = new Form())
            {
                dialog.Text = ForeverSetupText("Set up Forever", "Налаштування Forever");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.ClientSize = new Size(738, 509);
                dialog.AutoScaleMode = AutoScaleMode.Font;
                dialog.Font = Font;
                dialog.BackColor = FieldBg;
                dialog.ForeColor = Fg;
                dialog.ShowInTaskbar = false;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                var title = new Label { Text = dialog.Text, AutoSize = true, Location = new Point(20, 18) };
                title.Font = new Font(Font.FontFamily, 15F, FontStyle.Bold);
                var folder = new Label { Text = ChannelPathLabel(), AutoSize = true, Location = new Point(20, 58) };
                // Captured once; the scan and the auto-select check compare against this original
                // value, not the edited text.
                var saved = PathForChannel(ChannelT12);
                var path = new TextBox { Text = saved, Location = new Point(20, 83), Width = 541 };
                var browse = MakeGhostButton(ForeverSetupText("Choose folder", "Вибрати папку"), 573, 79, 145, 32);
                var search = new Label
                {
                    AutoSize = true,
                    Location = new Point(20, 126),
                    Text = ForeverSetupText("Searching for installed copies…", "Шукаю встановлені копії…")
                };
                var copies = new ListView
                {
                    Location = new Point(20, 151),
                    Size = new Size(698, 130),
                    View = View.Details,
                    FullRowSelect = true,
                    MultiSelect = false,
                    HideSelection = false,
                    BackColor = PanelBg,
                    ForeColor = Fg
                };
                copies.Columns.Add(ForeverSetupText("Build", "Білд"), 182);
                copies.Columns.Add(ForeverSetupText("Folder", "Папка"), 490);
                var build = new Label { Location = new Point(20, 291), Size = new Size(698, 48) };
                var status = new Label { Location = new Point(20, 344), Size = new Size(698, 60) };
                var repair = MakeGhostButton(T["btn_forever_repair"], 20, 413, 163, 34);
                var copy = MakeGhostButton(ForeverSetupText("Copy diagnostics", "Скопіювати діагностику"), 195, 413, 226, 34);
                var copied = new Label { AutoSize = true, Location = new Point(435, 420) };
                var cancel = MakeGhostButton(ForeverSetupText("Later", "Пізніше"), 502, 413, 97, 34);
                var save = MakeGhostButton(ForeverSetupText("Save", "Зберегти"), 610, 413, 108, 34);
                var updateTestCopy = MakeGhostButton(ForeverSetupText("Update a Forever Test copy", "Оновити копію Forever Test"), 20, 455, 250, 34);
                cancel.DialogResult = DialogResult.Cancel;
                save.DialogResult = DialogResult.OK;
                dialog.CancelButton = cancel;
                dialog.AcceptButton = save;
                dialog.Controls.AddRange(new Control[] { title, folder, path, browse, search, copies, build, status, repair, copy, copied, cancel, save, updateTestCopy });
                // State shared between refresh and the handlers. Refresh rewrites all four on each
                // path change, so diagnostics and the final save use the last refreshed values.
                var selected = "";
                var installedBuild = "";
                var hasCascFiles = false;
                var hasSharedFiles = false;
                // Strips spaces and quotes from the typed path; a missing folder yields an empty
                // selection and empty root. The build is read from the selection first, then from
                // the resolved client root when the two differ.
                Action refresh = delegate
                {
                    var requested = path.Text.Trim().Trim('"');
                    selected = Directory.Exists(requested) ? Path.GetFullPath(requested) : "";
                    var clientRoot = selected.Length == 0 ? "" : ForeverTorrentLayout.ResolveClientRoot(selected);
                    installedBuild = InstalledForeverVersion(selected);
                    // Example: a parent folder whose build is found only in its resolved client
                    // root still shows that build.
                    if (installedBuild.Length == 0 && !string.Equals(selected, clientRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        installedBuild = InstalledForeverVersion(clientRoot);
                    }
                    build.Text = string.Format(
                        ForeverSetupText("Installed build: {0}\nRequired build: {1}", "Знайдений білд: {0}\nПотрібний білд: {1}"),
                        installedBuild.Length == 0 ? T["game_ver_missing"] : installedBuild, ForeverProfile.Build);
                    // Files count as present only when the resolved root has the index files; the
                    // shared check runs only then.
                    hasCascFiles = clientRoot.Length != 0 && ForeverHasCascIndexes(clientRoot);
                    hasSharedFiles = hasCascFiles && ForeverCdnUpdate.IsSharedBattleNet(clientRoot);
                    // Save needs only an existing folder, so a folder without client files can
                    // still be saved.
                    save.Enabled = selected.Length != 0;
                    // Repair needs an online profile to compare against and client files that are
                    // not shared with another installation.
                    repair.Enabled = ForeverProfileOnline && hasCascFiles && !hasSharedFiles;
                    // Messages are checked in priority order: shared install, no folder, no files,
                    // profile offline, build match, otherwise an update is needed.
                    if (hasSharedFiles) status.Text = T["err_forever_shared"];
                    else if (selected.Length == 0) status.Text = T["home_folder_hint"];
                    else if (!hasCascFiles) status.Text = T["err_forever_check_missing"];
                    else if (!ForeverProfileOnline) status.Text = T["err_forever_profile_unavailable"];
                    else if (string.Equals(installedBuild, ForeverProfile.Build, StringComparison.Ordinal)) status.Text = T["game_ready"];
                    else status.Text = ForeverSetupText(
                        "This client needs an update. Repair can update the selected copy.",
                        "Цей клієнт потребує оновлення. Відновлення може оновити вибрану копію.");
                };
                path.TextChanged += delegate
                {
                    // A typed path differing from the selected entry clears the selection. That
                    // fires SelectedIndexChanged with nothing selected, which leaves the text
                    // alone, so there is no loop.
                    if (copies.SelectedItems.Count > 0
                        && !string.Equals((string)copies.SelectedItems[0].Tag, path.Text, StringComparison.OrdinalIgnoreCase))
                    {
                        copies.SelectedIndices.Clear();
                    }
                    refresh();
                };
                copies.SelectedIndexChanged += delegate
                {
                    // Writing the entry's Tag into the box fires TextChanged and therefore
                    // refresh.
                    if (copies.SelectedItems.Count > 0) path.Text = (string)copies.SelectedItems[0].Tag;
                };
                browse.Click += delegate
                {
                    using (var picker = new FolderBrowserDialog())
                    {
                        picker.Description = folder.Text;
                        // Starts the picker at the last valid folder; an empty selection leaves it
                        // at the picker's default.
                        picker.SelectedPath = selected;
                        if (picker.ShowDialog(dialog) == DialogResult.OK) path.Text = picker.SelectedPath;
                    }
                };
                // Setting DialogResult closes the modal form; the result is acted on after
                // ShowDialog returns.
                repair.Click += delegate { dialog.DialogResult = DialogResult.Retry; };
                updateTestCopy.Click += delegate { dialog.DialogResult = DialogResult.Yes; };
                copy.Click += delegate
                {
                    // The diagnostic text is built on the UI thread from the current refresh state
                    // before the probe starts.
                    var diagnostic = ForeverSetupDiagnostic(selected, installedBuild, hasCascFiles, hasSharedFiles);
                    // The button stays disabled until the result is posted back, so probes cannot
                    // overlap.
                    copy.Enabled = false;
                    copied.Text = "…";
                    // The TCP probe runs on the thread pool so the dialog stays responsive.
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        var reachable = ProbeT12Bnet("wow.server.example", T12BnetPort);
                        // Pool threads are not STA, and Clipboard.SetText needs one, so the
                        // clipboard write is passed to PostForeverSetup with the dialog instead of
                        // running here.
                        PostForeverSetup(dialog, delegate
                        {
                            var state = reachable
                                ? ForeverSetupText("TCP reachable", "TCP доступний")
                                : ForeverSetupText("TCP unavailable", "TCP недоступний");
                            try
                            {
                                Clipboard.SetText(diagnostic + Environment.NewLine
                                    + "wow.server.example:" + T12BnetPort + " — " + state);
                                copied.Text = ForeverSetupText("Copied", "Готово");
                            }
                            catch (ExternalException)
                            {
                                // The clipboard can be locked by another process; report it instead
                                // of surfacing an unhandled exception on the UI thread.
                                copied.Text = ForeverSetupText("Try again", "Повторіть");
                            }
                            finally
                            {
                                copy.Enabled = true;
                            }
                        });
                    });
                };
                dialog.Shown += delegate
                {
                    // The scan walks the registry and every fixed drive's Games folder, so it runs
                    // on the pool after the dialog is visible.
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        var found = FindForeverSetupCopies(ForeverSetupRoots(saved));
                        PostForeverSetup(dialog, delegate
                        {
                            foreach (var entry in found)
                            {
                                // Copies whose build could not be read show the missing-build
                                // text.
                                var item = new ListViewItem(entry.Value.Length == 0 ? T["game_ver_missing"] : entry.Value);
                                item.SubItems.Add(entry.Key);
                                item.Tag = entry.Key;
                                copies.Items.Add(item);
                            }
                            search.Text = found.Count == 0
                                ? ForeverSetupText("No copies found. Choose a folder.", "Копій не знайдено. Виберіть папку.")
                                : ForeverSetupText("Installed copies", "Встановлені копії");
                            // Auto-selects only when exactly one copy was found and the box still
                            // holds the unchanged saved path, which does not exist. A user edit or
                            // a valid saved folder is never overridden.
                            if (found.Count == 1 && !Directory.Exists(path.Text) && path.Text == saved) copies.Items[0].Selected = true;
                        });
                    });
                };
                // The first refresh fills build and status before the dialog appears.
                refresh();
                var result = dialog.ShowDialog(this);
                if (result == DialogResult.OK || result == DialogResult.Retry)
                {
                    // SetPreferredWorld loads the T12 path into the box, so the chosen folder is
                    // written afterwards to win.
                    SetPreferredWorld(ChannelT12);
                    TxtPath.Text = selected;
                }
                // Marked seen for every result, including cancel, and persisted.
                ForeverSetupSeen = true;
                SaveState();
                // Follow-up actions start only after the dialog has closed.
                if (result == DialogResult.Retry) RunForeverCheck();
                if (result == DialogResult.Yes) RunForeverTestSync();
            }
        }

        /// <summary>
        /// Updates a separate test copy. The folder is validated on the UI thread. A pool thread
        /// then reads the build profile, asks for a locale, syncs files, writes config, locale and
        /// realmlist, and verifies the realmlist.
        /// </summary>
        private void RunForeverTestSync()
        {
            if (Busy || ForeverProfileLoading || IsWowBRunning() || ForeverExeRunning())
            { MessageBox.Show(this, T["err_forever_build_open"], T["title"]); return; }
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = ForeverSetupText(
                    "Choose a separate Forever Test installation or an empty folder.",
                    "Вибери окрему копію Forever Test або порожню папку.");
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Both sides go through ResolveClientRoot, so client roots are compared rather
                // than the folders as typed.
                var testRoot = ForeverTorrentLayout.ResolveClientRoot(dialog.SelectedPath);
                // An empty path box falls back to ForeverDefaultRoot for the live copy.
                var currentRaw = string.IsNullOrWhiteSpace(TxtPath.Text) ? ForeverDefaultRoot : TxtPath.Text;
                var liveRoot = ForeverTorrentLayout.ResolveClientRoot(currentRaw);
                // Accepts only a folder separate from the live root and not shared, that either
                // already has indexes or is completely empty. IsSeparateForeverTestPath runs
                // first, so GetFileSystemEntries never sees a missing folder. Example: a folder
                // with unrelated files and no indexes is rejected.
                if (!IsSeparateForeverTestPath(testRoot, liveRoot) || ForeverCdnUpdate.IsSharedBattleNet(testRoot)
                    || (!ForeverHasCascIndexes(testRoot) && Directory.GetFileSystemEntries(testRoot).Length != 0))
                {
                    MessageBox.Show(this, ForeverSetupText(
                        "Choose an empty folder or an existing client copy separate from Forever PvP.",
                        "Вибери порожню папку або наявну копію клієнта окремо від Forever PvP."), T["title"]);
                    return;
                }
                // Busy state is entered before the worker starts, so the guard above refuses a
                // second run.
                Xfer.Reset();
                SetBusy(true);
                SetProgress(0);
                SetStatus(T["status_forever_profile"]);
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        var profile = ReadForeverProfile("https://wow.server.example/client/downloads/forever-test-build.json", LoadPublicPem());
                        // With remember false, the test copy's locale never replaces the saved
                        // one.
                        var locale = ChoosePackageLocale(profile, false);
                        // Cancel clears busy state and stops before any file is written.
                        if (locale == null)
                        {
                            SetStatus(T["status_cancelled"]);
                            SetBusy(false);
                            return;
                        }
                        // The profile is narrowed to the chosen locale before anything is
                        // downloaded.
                        profile = profile.ForLocale(locale);
                        // Only a folder without indexes, or with a base install left unfinished,
                        // gets the CDN sync; its returned root is used by every later step.
                        if (!ForeverHasCascIndexes(testRoot) || ForeverCdnUpdate.BaseInstallUnfinished(testRoot)) testRoot = SyncForeverCdn(testRoot, profile);
                        SyncForeverBuild(testRoot, false, profile);
                        var testInstall = ResolveForeverBeta(testRoot);
                        // An unresolved install aborts through the catch below with the build
                        // error.
                        if (string.IsNullOrEmpty(testInstall)) throw new Exception(T["err_forever_build"]);
                        // A startup config is written only when none exists, keeping an existing
                        // Config.wtf; locale and realmlist are applied on every run.
                        if (!File.Exists(Path.Combine(testInstall, "WTF", "Config.wtf")))
                        {
                            ForeverConfigWtf.PrepareTestStartupConfig(testInstall, "wow.server.example:18119", locale);
                        }
                        ForeverConfigWtf.ApplyForeverLocale(testInstall, locale);
                        ApplyT12Realmlist(testInstall, "wow.server.example:18119");
                        var checkReason = VerifyT12Realmlist(testInstall, "wow.server.example:18119");
                        // A non-empty reason from the check aborts the run through the catch
                        // below.
                        if (!string.IsNullOrEmpty(checkReason)) throw new Exception(checkReason);
                        var done = string.Format(ForeverSetupText(
                            "The separate copy is updated to {0}. Sign-in on this build is still under verification.",
                            "Окрему копію оновлено до {0}. Вхід із цього білду ще перевіряється."), profile.Build);
                        SetProgress(100);
                        SetStatus(done);
                        // SetBusy and the message box run on the UI thread through BeginInvoke.
                        BeginInvoke((Action)delegate
                        {
                            SetBusy(false);
                            MessageBox.Show(this, done, "Forever Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        });
                    }
                    catch (Exception setupError)
                    {
                        // Every failure is logged under a fixed tag, then shown in the status line
                        // and an error box.
                        LogSync("forever-test-update", setupError);
                        SetStatus(setupError.Message);
                        BeginInvoke((Action)delegate
                        {
                            SetBusy(false);
                            MessageBox.Show(this, setupError.Message, "Forever Test", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        });
                    }
                });
            }
        }

        /// <summary>
        /// True only when the test folder exists, the live root is non-empty, and neither path
        /// contains the other. No reparse point may appear on the test path, its ancestors, or its
        /// data and client subfolders.
        /// </summary>
        internal static bool IsSeparateForeverTestPath(string testRoot, string liveRoot)
        {
            if (!Directory.Exists(testRoot) || string.IsNullOrEmpty(liveRoot)) return false;
            // Walks from testRoot up to the drive root; any linked ancestor rejects the path.
            for (var dir = new DirectoryInfo(testRoot); dir != null; dir = dir.Parent)
            {
                if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            }
            foreach (var name in new[] { "Data", @"Data\data", @"Data\config", "_forever_", "_classic_beta_" })
            {
                var child = new DirectoryInfo(Path.Combine(testRoot, name));
                if (child.Exists && (child.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            }
            // A trailing backslash makes prefixes match whole folder names. Example: C:\Games\X2\
            // does not start with C:\Games\X\, so X2 is not treated as inside X.
            var test = Path.GetFullPath(testRoot).TrimEnd('\\') + "\\";
            var live = Path.GetFullPath(liveRoot).TrimEnd('\\') + "\\";
            // Rejects nesting both ways: a test copy inside the live root, or the live root inside
            // the test folder.
            return !test.StartsWith(live, StringComparison.OrdinalIgnoreCase)
                && !live.StartsWith(test, StringComparison.OrdinalIgnoreCase);
        }
    }
}
