/*
 * Starts the form's periodic refresh timers and first data loads when the window is shown, and
 * runs the launcher self-update check. The check downloads a manifest and its signature on a
 * thread-pool worker, stages a newer release and hands the result to the UI thread. The staged
 * path lives in LauncherUpdateStage, guarded by LauncherUpdateLock, and
 * ApplyLauncherUpdateAfterExit consumes it once at exit. LauncherUpdateClosed, set at exit, makes
 * a late-finishing check discard its staged files instead of publishing them.
 */
using System;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NorsaTra
{
    /// <summary>Обновление самого лончера.</summary>
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// LoadRemoteForeverProfile is called before anything else. Game-process polling runs every
        /// 2 s and realm stats every 30 s. Background rotation ticks every 45 s but starts enabled
        /// only when rotation is on with the "auto" choice.
        /// </summary>
        private void OnShown(object sender, EventArgs e)
        {
            LoadRemoteForeverProfile();
            PulseTimer = new Timer();
            PulseTimer.Interval = 2000;
            PulseTimer.Tick += delegate { RefreshGameRunning(); };
            PulseTimer.Start();

            RealmStatsTimer = new Timer();
            RealmStatsTimer.Interval = 30000;
            RealmStatsTimer.Tick += delegate { RefreshRealmStats(); };
            RealmStatsTimer.Start();

            BgTimer = new System.Windows.Forms.Timer();
            BgTimer.Interval = 45000;
            BgTimer.Tick += delegate { if (OptBgRotate) RotateBackground(); };
            BgTimer.Enabled = OptBgRotate && OptBgChoice == "auto";

            // The filter is registered application-wide and removed again in OnFormClosing.
            WheelHook = new WheelRouter();
            System.Windows.Forms.Application.AddMessageFilter(WheelHook);

            // Each refresh runs once now so the window does not wait for the first timer tick.
            InitTray();
            RefreshGameRunning();
            RefreshRealmStats();
            RefreshPortalFeeds();
            RefreshAddonList();
            ApplyAddonChannelLabels();
            QueueLauncherUpdateCheck();
        }

        private void QueueLauncherUpdateCheck()
        {
            // The flags are tested and set in one locked step, so only one check runs at a time.
            // No check starts once a release is staged or the form has closed.
            lock (LauncherUpdateLock)
            {
                if (LauncherUpdateChecking || LauncherUpdateStage != null ||
                    LauncherUpdateClosed) return;
                LauncherUpdateChecking = true;
            }

            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                string found = "";
                string staged = null;
                bool manual = false;
                try
                {
                    string manifestUrl = Str(Config, "launcher_manifest_url");
                    // The signature is fetched from the same URL with ".sig" appended. A null
                    // result from Parse sets manual, which turns the link into a manual-update
                    // hint.
                    byte[] envelope = LauncherSelfUpdate.DownloadEnvelope(manifestUrl);
                    string signature = System.Text.Encoding.UTF8.GetString(
                        LauncherSelfUpdate.DownloadEnvelope(manifestUrl + ".sig"));
                    LauncherSelfUpdate.Release release = LauncherSelfUpdate.Parse(
                        envelope, signature, LoadPublicPem());
                    manual = release == null;
                    // Staging happens only when CompareDottedVersion ranks the release above the
                    // running Version. An equal or older release leaves found empty.
                    if (release != null && CompareDottedVersion(
                            release.Version, Version) > 0)
                    {
                        found = release.Version;
                        staged = LauncherSelfUpdate.Stage(
                            Application.ExecutablePath, release,
                            envelope, signature);
                    }
                }
                catch (Exception ex)
                {
                    LauncherSelfUpdate.WriteLog(ex.Message);
                }

                // If the form closed while this worker ran, ApplyLauncherUpdateAfterExit has
                // already taken its snapshot and will never see this stage. The worker therefore
                // deletes its own staged files here.
                lock (LauncherUpdateLock)
                {
                    LauncherUpdateChecking = false;
                    if (LauncherUpdateClosed)
                    {
                        if (staged != null)
                            LauncherSelfUpdate.Cleanup(staged, false);
                        return;
                    }
                    LauncherUpdateStage = staged;
                }

                try
                {
                    // The result is posted to the UI thread asynchronously. A handle destroyed in
                    // between raises InvalidOperationException, which is ignored.
                    if (IsHandleCreated)
                        BeginInvoke(new Action<string, bool>(
                            ShowLauncherUpdate), found, manual);
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Runs on the UI thread. Manual mode takes precedence over a staged release, which takes
        /// precedence over a plain new-version link. The link is visible only in manual mode or
        /// when a version string was found.
        /// </summary>
        private void ShowLauncherUpdate(string version, bool manualOnly)
        {
            AvailableLauncherVersion = version;
            LauncherUpdateManualOnly = manualOnly;
            if (manualOnly)
            {
                LinkLauncherUpdate.Text = T["launcher_update_manual"];
            }
            else if (LauncherUpdateStage != null)
            {
                LinkLauncherUpdate.Text = string.Format(
                    ForeverSetupText("Exit and install {0}", "Вийти й встановити {0}"), version);
            }
            else
            {
                LinkLauncherUpdate.Text = string.Format(
                    T["launcher_update_link"], version);
            }
            LinkLauncherUpdate.Visible = manualOnly ||
                !String.IsNullOrEmpty(version);
        }

        /// <summary>
        /// Marks the form closed and takes the stage in the same locked step, so a check still
        /// running will clean up its own output. If the worker fails to start, the error is logged
        /// and the staged files are removed.
        /// </summary>
        internal void ApplyLauncherUpdateAfterExit()
        {
            string stage;
            lock (LauncherUpdateLock)
            {
                LauncherUpdateClosed = true;
                stage = LauncherUpdateStage;
                LauncherUpdateStage = null;
            }
            if (stage == null) return;
            try
            {
                LauncherSelfUpdate.StartWorker(
                    stage, Application.ExecutablePath);
            }
            catch (Exception ex)
            {
                LauncherSelfUpdate.WriteLog(ex.Message);
                LauncherSelfUpdate.Cleanup(stage, false);
            }
        }
    }
}
