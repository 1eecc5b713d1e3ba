/*
 * Runs whole client jobs through a shown LauncherForm. WithForm writes the saved client path into
 * a new state folder and shows the form. A 150 ms timer offers every other visible form first to
 * the Dialogs hook; otherwise it records the form's message text in Boxes and closes it.
 * ClientInstall does one full install and keeps the texts and byte counts that ClientTests checks,
 * while the other facts reopen a form on that install. Both test classes sit in the "Forever
 * client" collection, so xUnit runs them one after another; they share the static Boxes and
 * Dialogs as well as the served files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NorsaTra.Tests
{
    /// <summary>
    /// Runs a LauncherForm as Program.Main builds it (state folder with a saved client folder),
    /// shown, with a pump that answers its modal dialogs. Needs the shared stand-in server.
    /// </summary>
    internal static class Client
    {
        /// <summary>Texts of the message boxes the form showed, in order.</summary>
        public static readonly List<string> Boxes = new List<string>();
        /// <summary>Answers one open dialog; returns true when it handled it.</summary>
        public static Func<Form, bool> Dialogs;

        /// <summary>
        /// Backslashes are doubled so a Windows path stays valid inside the JSON string.
        /// forever_setup_seen is preset to true.
        /// </summary>
        public static void WithForm(string clientPath, Action<LauncherForm, Dictionary<string, string>> body)
        {
            string dir = Ui.NewStateDir();
            File.WriteAllText(Path.Combine(dir, "state.json"),
                "{\"forever_setup_seen\":true,\"client_path_t12\":\""
                + clientPath.Replace("\\", "\\\\") + "\"}");
            // Boxes is static, so it is cleared for every form.
            Boxes.Clear();
            Ui.Sta(() =>
            {
                var form = new LauncherForm(dir);
                var pump = new System.Windows.Forms.Timer { Interval = 150 };
                pump.Tick += delegate
                {
                    foreach (Form f in new ArrayList(Application.OpenForms))
                    {
                        // The timer skips the main form and hidden forms, as well as any form the
                        // hook reports as handled. Only forms with a private msgbox_text field are
                        // treated as message boxes.
                        if (f == form || !f.Visible || (Dialogs != null && Dialogs(f))) continue;
                        FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (text == null) continue;
                        Boxes.Add((string)text.GetValue(f));
                        f.Close();
                    }
                };
                pump.Start();
                try
                {
                    form.Show();
                    // The body starts only after PulseTimer has been created and the Forever
                    // profile has finished loading.
                    Until(() => Ui.Get<object>(form, "PulseTimer") != null && !Ui.Get<bool>(form, "ForeverProfileLoading"));
                    body(form, Ui.Get<Dictionary<string, string>>(form, "T"));
                }
                finally
                {
                    // The hook is cleared so that it cannot answer dialogs in the next test.
                    Dialogs = null;
                    pump.Dispose();
                    form.Close();
                    form.Dispose();
                }
            });
        }

        /// <summary>Pumps the UI until cond holds.</summary>
        public static void Until(Func<bool> cond, int seconds = 300)
        {
            // Pumps every 10 ms and throws TimeoutException once the limit passes; the default
            // limit is 300 seconds.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!cond())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("UI condition not reached");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Unlike Thread.Sleep, this keeps the message loop running for the whole delay, so timers
        /// and callbacks go on firing.
        /// </summary>
        public static void Wait(int ms)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            Until(() => DateTime.UtcNow > end);
        }

        public static string Text(LauncherForm form, string control)
        {
            return Ui.Get<Control>(form, control).Text;
        }

        public static bool Busy(LauncherForm form)
        {
            return Ui.Get<bool>(form, "Busy");
        }

        /// <summary>
        /// Sums file sizes under dir recursively, and a missing folder counts as 0. A file that
        /// fails with an IOException, for example one still being written during a download, is
        /// skipped.
        /// </summary>
        public static long Bytes(string dir)
        {
            long n = 0;
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    try { n += new FileInfo(f).Length; } catch (IOException) { }
            return n;
        }

        public static string Build(string root)
        {
            return (string)Ui.Call(typeof(LauncherForm), "InstalledForeverVersion", root);
        }

        /// <summary>The setup dialog's controls, in the order ShowForeverSetup adds them.</summary>
        public static Control Setup(Form f, int index)
        {
            // Returns null for any form not titled "Set up Forever", so hooks call Setup(f, 0) to
            // ask whether f is the setup dialog.
            return f.Text == "Set up Forever" ? f.Controls[index] : null;
        }

        /// <summary>Answers a folder picker with path.</summary>
        public static bool PickFolder(Form f, string path)
        {
            // A folder picker is recognized by its private owner field holding a
            // FolderBrowserDialog. Setting DialogResult to OK then closes the modal picker with
            // the chosen path.
            FieldInfo owner = f.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic);
            FolderBrowserDialog dlg = owner == null ? null : owner.GetValue(f) as FolderBrowserDialog;
            if (dlg == null) return false;
            dlg.SelectedPath = path;
            f.DialogResult = DialogResult.OK;
            return true;
        }
    }

    /// <summary>
    /// One Forever client, installed once through Install / Update on an empty folder typed into the
    /// path box of a new state (pausing and resuming the download on the way) and shared by the
    /// tests below.
    /// </summary>
    public class ClientInstall : IDisposable
    {
        /// <summary>
        /// The install goes into a "Forever" subfolder, so Dispose can delete the whole parent
        /// state folder.
        /// </summary>
        public readonly string Root = Path.Combine(Ui.NewStateDir(), "Forever");
        public string Status, PlayText, GameState, PausedStatus, PausedButton, ResumedStatus, ResumedButton, SavedState;
        public Dictionary<string, string> T;
        /// <summary>
        /// -1 means no pause happened, because the download had already finished before 4 MiB was
        /// on disk.
        /// </summary>
        public long BytesWhilePaused = -1;

        public ClientInstall()
        {
            // An empty saved path makes the form start with no client, and the path is then typed
            // into TxtPath before Install / Update is clicked.
            Client.WithForm("", (form, t) =>
            {
                T = t;
                Ui.Get<TextBox>(form, "TxtPath").Text = Root;
                Button pause = Ui.Get<Button>(form, "BtnPause");
                Ui.Click(Ui.Get<Button>(form, "BtnSync"));
                // 4 << 20 is 4,194,304 bytes; once that much is on disk the download is surely
                // running, so pausing tests a live transfer.
                Client.Until(() => Client.Bytes(Root) > (4 << 20) || !Client.Busy(form));
                if (Client.Busy(form)) PauseAndResume(form, pause);
                // The full install gets up to 900 seconds.
                Client.Until(() => !Client.Busy(form), 900);
                Status = Client.Text(form, "LblStatus");
                PlayText = Client.Text(form, "BtnPlay");
                GameState = Client.Text(form, "LblGameState");
                SavedState = File.ReadAllText(Ui.Get<string>(form, "StatePath"));
            });
        }

        /// <summary>
        /// Captures the status and button text on pause and again on resume. The first 700 ms let
        /// writes already in flight land; growth is then measured over 1500 ms and should be zero.
        /// </summary>
        void PauseAndResume(LauncherForm form, Button pause)
        {
            Ui.Click(pause);
            PausedStatus = Client.Text(form, "LblStatus");
            PausedButton = pause.Text;
            Client.Wait(700);
            long held = Client.Bytes(Root);
            Client.Wait(1500);
            BytesWhilePaused = Client.Bytes(Root) - held;
            Ui.Click(pause);
            ResumedStatus = Client.Text(form, "LblStatus");
            ResumedButton = pause.Text;
        }

        public void Dispose()
        {
            // An IOException during cleanup is ignored so that it cannot fail the run.
            try { Directory.Delete(Path.GetDirectoryName(Root), true); } catch (IOException) { }
        }
    }

    [Collection("Forever client")]
    public class ClientTests : IClassFixture<ClientInstall>
    {
        readonly ClientInstall Fx;

        public ClientTests(ClientInstall fx)
        {
            Fx = fx;
        }

        [Fact]
        public void InstallOnEmptyFolderLeavesPlayWithTheInstalledBuild()
        {
            Assert.Equal(Fx.T["status_t12_ready"], Fx.Status);
            Assert.Equal(Fx.T["play"], Fx.PlayText);
            Assert.StartsWith(Fx.T["game_ready"], Fx.GameState);
            Assert.Equal("1.60.1.71139", Client.Build(Fx.Root));
            // data.002 must not exist in the installed layout.
            Assert.False(File.Exists(Path.Combine(Fx.Root, "Data", "data", "data.002")));
            Assert.Contains("\"client_path_t12\":\"" + Fx.Root + "\"", Fx.SavedState);
            // The required ForeverCompanion add-on must carry its .idn-version marker, and
            // RealmTools must not be installed.
            Assert.True(File.Exists(Path.Combine(Fx.Root, "_classic_beta_", "Interface", "AddOns", "ForeverCompanion", ".idn-version")));
            Assert.False(Directory.Exists(Path.Combine(Fx.Root, "_classic_beta_", "Interface", "AddOns", "RealmTools")));
            Assert.Contains("SET portal \"wow.game-portal.example\"", File.ReadAllText(Path.Combine(Fx.Root, "_classic_beta_", "WTF", "Config.wtf")));
        }

        [Fact]
        public void PauseHoldsTheDownloadAndResumeFinishesIt()
        {
            Assert.Equal(Fx.T["status_paused"], Fx.PausedStatus);
            Assert.Equal(Fx.T["btn_resume"], Fx.PausedButton);
            Assert.Equal(0, Fx.BytesWhilePaused);
            Assert.Equal(Fx.T["status_resumed"], Fx.ResumedStatus);
            Assert.Equal(Fx.T["btn_pause"], Fx.ResumedButton);
        }

        [Fact]
        public void PlayStartsTheGameAndShowsInGameUntilItCloses()
        {
            Client.WithForm(Fx.Root, (form, T) =>
            {
                string play = null, status = null;
                // Cleanup in the finally block kills only WowB processes whose executable lies
                // under Root, so the game never outlives a failed wait and other copies are left
                // alone.
                Ui.Click(Ui.Get<Button>(form, "BtnPlay"));
                try
                {
                    Client.Until(() => Ui.Get<bool>(form, "GameRunning") && !Client.Busy(form), 120);
                    play = Client.Text(form, "BtnPlay");
                    status = Client.Text(form, "LblStatus");
                }
                finally
                {
                    foreach (Process p in Process.GetProcessesByName("WowB"))
                        if (p.MainModule.FileName.StartsWith(Fx.Root, StringComparison.Ordinal)) p.Kill();
                }
                Assert.Equal(T["play_ingame"], play);
                Assert.Equal(T["status_t12_ready"], status);
                // Once the process is gone, GameRunning must drop and the Play text must come
                // back.
                Client.Until(() => !Ui.Get<bool>(form, "GameRunning"));
                Assert.Equal(T["play"], Client.Text(form, "BtnPlay"));
            });
        }

        [Fact]
        public void AddonSyncBringsBackARemovedRequiredAddonAndListsIt()
        {
            string notes = Path.Combine(Fx.Root, "_classic_beta_", "Interface", "AddOns", "ForeverMapNotes");
            Client.WithForm(Fx.Root, (form, T) =>
            {
                Ui.Click(Ui.Get<Control>(form, "TabAddons"));
                Client.Until(() => !Ui.Get<bool>(form, "CatalogLoading"), 60);
                // The required add-on is deleted through its own row button, and the sync button
                // must then restore it and list it as installed.
                Ui.Click(Ui.Get<Button>(AddonTests.Row(form, "ForeverMapNotes"), "BtnAct"));
                Assert.False(Directory.Exists(notes));
                Ui.Click(Ui.Get<Button>(form, "BtnAddonSync"));
                Client.Until(() => !Client.Busy(form) && !Ui.Get<bool>(form, "CatalogLoading"), 120);
                Assert.True(File.Exists(Path.Combine(notes, "ForeverMapNotes.toc")));
                Assert.StartsWith(T["addon_installed"], Ui.Get<Label>(AddonTests.Row(form, "ForeverMapNotes"), "LblMeta").Text);
            });
        }

        [Fact]
        public void SetupDialogShowsStatusCopiesAndDiagnosticsThenSaves()
        {
            string status = null, copies = null, copied = null, clip = null;
            Client.WithForm(Fx.Root, (form, T) =>
            {
                // Control 4 reading "Searching..." means the dialog is still filling in, so the
                // hook only reports it as handled. The first ready pass reads the status (7) and
                // the version-and-path list (5), then clicks 9. A later pass waits for control 10
                // to leave "…", then reads it and the clipboard and clicks 12.
                Client.Dialogs = f =>
                {
                    if (Client.Setup(f, 0) == null) return false;
                    if (Client.Setup(f, 4).Text.StartsWith("Searching")) return true;
                    if (status == null)
                    {
                        status = Client.Setup(f, 7).Text;
                        foreach (ListViewItem item in ((ListView)Client.Setup(f, 5)).Items) copies += item.Text + " " + item.SubItems[1].Text + ";";
                        Ui.Click(Client.Setup(f, 9));
                    }
                    else if (copied == null && Client.Setup(f, 10).Text != "…")
                    {
                        copied = Client.Setup(f, 10).Text;
                        clip = Clipboard.GetText();
                        Ui.Click(Client.Setup(f, 12));
                    }
                    return true;
                };
                Ui.Call(form, "ShowForeverSetup");
                // The hook fills these values while the dialog is up, and the asserts read them
                // once ShowForeverSetup has returned.
                Assert.Equal(T["game_ready"], status);
                Assert.Contains("1.60.1.71139 " + Path.Combine(Fx.Root, "_forever_"), copies);
                Assert.Equal("Copied", copied);
                Assert.Contains("wow.server.example:1119 — TCP reachable", clip);
                Assert.Equal(Fx.Root, Client.Text(form, "TxtPath"));
                Assert.True(Ui.Get<bool>(form, "ForeverSetupSeen"));
            });
        }

        [Fact]
        public void SetupRepairRestoresACorruptedFile()
        {
            // Flipping every bit of the first byte of the first .idx file corrupts it; the repair
            // must restore the original bytes exactly.
            string idx = Directory.GetFiles(Path.Combine(Fx.Root, "Data", "data"), "*.idx")[0];
            byte[] good = File.ReadAllBytes(idx);
            byte[] bad = (byte[])good.Clone();
            bad[0] ^= 0xFF;
            File.WriteAllBytes(idx, bad);
            Client.WithForm(Fx.Root, (form, T) =>
            {
                Client.Dialogs = f =>
                {
                    if (Client.Setup(f, 0) == null) return false;
                    // Control 8 is clicked on the first sight of the setup dialog.
                    Ui.Click(Client.Setup(f, 8));
                    return true;
                };
                Ui.Call(form, "ShowForeverSetup");
                Client.Until(() => !Client.Busy(form));
                string done = T["status_forever_check_done"];
                // Only the text before the first '{' is compared, because the rest is filled in
                // with values; a text with no '{' would make Substring throw.
                Assert.StartsWith(done.Substring(0, done.IndexOf('{')), Client.Text(form, "LblStatus"));
            });
            Assert.Equal(good, File.ReadAllBytes(idx));
        }

        [Fact]
        public void SetupUpdatesASeparateTestCopy()
        {
            string copy = Path.Combine(Ui.NewStateDir(), "ForeverTest");
            // Copying file by file keeps the folder tree, and cutting Fx.Root's length off each
            // path keeps the relative path.
            foreach (string f in Directory.GetFiles(Fx.Root, "*", SearchOption.AllDirectories))
            {
                string to = copy + f.Substring(Fx.Root.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            Client.WithForm(Fx.Root, (form, T) =>
            {
                Client.Dialogs = f =>
                {
                    // The picker is checked first because it is not the setup dialog; control 13
                    // on the setup dialog starts the job that asks for the folder.
                    if (Client.PickFolder(f, copy)) return true;
                    if (Client.Setup(f, 0) == null) return false;
                    Ui.Click(Client.Setup(f, 13));
                    return true;
                };
                Ui.Call(form, "ShowForeverSetup");
                Client.Until(() => Client.Boxes.Count > 0);
            });
            // Only the copy moves to 1.60.1.71200 and gets the new portal line; the shared install
            // stays on 1.60.1.71139.
            Assert.Equal(new[] { "The separate copy is updated to 1.60.1.71200. Sign-in on this build is still under verification." }, Client.Boxes);
            Assert.Equal("1.60.1.71200", Client.Build(copy));
            Assert.Contains("SET portal \"wow.server.example:18119\"", File.ReadAllText(Path.Combine(copy, "_classic_beta_", "WTF", "Config.wtf")));
            Assert.Equal("1.60.1.71139", Client.Build(Fx.Root));
            Directory.Delete(Path.GetDirectoryName(copy), true);
        }

        [Fact]
        public void TestCopyFolderWithUnrelatedFilesIsRefused()
        {
            string other = Ui.NewStateDir();
            File.WriteAllText(Path.Combine(other, "notes.txt"), "mine");
            Client.WithForm(Fx.Root, (form, T) =>
            {
                // The picker is answered with a folder that holds an unrelated file. The job must
                // refuse without becoming busy, and must leave notes.txt as the folder's only
                // entry.
                Client.Dialogs = f => Client.PickFolder(f, other);
                Ui.Call(form, "RunForeverTestSync");
                Assert.False(Client.Busy(form));
            });
            Assert.Equal(new[] { "Choose an empty folder or an existing client copy separate from Forever PvP." }, Client.Boxes);
            Assert.Equal(new[] { "notes.txt" }, Array.ConvertAll(Directory.GetFileSystemEntries(other), Path.GetFileName));
        }

        [Fact]
        public void ClientLanguagePickWritesTheLocale()
        {
            Client.WithForm(Fx.Root, (form, T) =>
            {
                // Choosing "Deutsch" must set ForeverLocale to deDE; Config.wtf is read after the
                // form has closed.
                Ui.Get<ComboBox>(form, "CmbForeverLocale").SelectedItem = "Deutsch";
                Assert.Equal("deDE", Ui.Get<string>(form, "ForeverLocale"));
            });
            string cfg = File.ReadAllText(Path.Combine(Fx.Root, "_classic_beta_", "WTF", "Config.wtf"));
            Assert.Contains("SET textLocale \"deDE\"", cfg);
            Assert.Contains("SET audioLocale \"deDE\"", cfg);
        }
    }

    /// <summary>Rules the client jobs rest on.</summary>
    [Collection("Forever client")]
    public class ClientRuleTests
    {
        [Fact]
        public void RealmAddressIsWrittenAndCheckedBack()
        {
            // The Config.wtf checks run in a folder of their own, and the form gets a separate
            // state folder.
            string dir = Ui.NewStateDir();
            string cfg = Path.Combine(dir, "WTF", "Config.wtf");
            Ui.Sta(() =>
            {
                using (var form = new LauncherForm(Ui.NewStateDir()))
                {
                    Ui.Call(form, "ApplyT12Realmlist", dir, "wow.server.example:18119");
                    // Verify returns null when the address matches. After the port is edited to
                    // 3724, it returns a text naming the address it found.
                    Assert.Null(Ui.Call(form, "VerifyT12Realmlist", dir, "wow.server.example:18119"));
                    File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("18119", "3724"));
                    Assert.Contains("wow.server.example:3724", (string)Ui.Call(form, "VerifyT12Realmlist", dir, "wow.server.example:18119"));
                }
            });
        }

        [Fact]
        public void InstallCutOffAfterTheIndexesResumesOnTheNextInstall()
        {
            // The served base data.002 is moved aside once 4 MiB has arrived, so the first install
            // fails partway, after the indexes.
            string root = Path.Combine(Ui.NewStateDir(), "Forever");
            string served = Path.Combine(Ui.Stubs, "content", "client");
            string away = Path.Combine(served, "data.002"), file = Path.Combine(served, "base", "Data", "data", "data.002");
            Client.WithForm(root, (form, T) =>
            {
                Ui.Click(Ui.Get<Button>(form, "BtnSync"));
                Client.Until(() => Client.Bytes(root) > (4 << 20));
                File.Move(file, away);
                // The file is moved back even if the wait times out, so the served content stays
                // whole for the other tests.
                try { Client.Until(() => !Client.Busy(form), 900); }
                finally { File.Move(away, file); }
                // cdn-install.state must survive the failed run; the next click then resumes from
                // it and finishes the install.
                Assert.True(File.Exists(Path.Combine(root, "Data", "data", "cdn-install.state")));
                Ui.Click(Ui.Get<Button>(form, "BtnSync"));
                Client.Until(() => !Client.Busy(form), 900);
                Assert.Equal(T["status_t12_ready"], Client.Text(form, "LblStatus"));
            });
            Assert.Equal("1.60.1.71139", Client.Build(root));
        }

    }
}
