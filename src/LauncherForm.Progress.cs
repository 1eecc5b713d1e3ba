/*
 * Progress and status plumbing shared by every transfer, plus the fixed tables the form reads.
 * SetStatus, SetStats, SetProgress and SetBusy may be called from worker threads and post
 * themselves to the UI thread. ReportTransfer turns a byte count into the status, stats and
 * progress lines, throttled so a stream of small chunks does not flood the UI thread.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace NorsaTra
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Dotted launcher version, compared with release versions by CompareDottedVersion.
        /// Declared before Ua, which is built from it.
        /// </summary>
        private static readonly string Version = LauncherVersion();
        internal static readonly string Ua = "NorsaTra-Launcher/" + Version;

        /// <summary>
        /// Parallel arrays of the interface languages, English first: index 0 is the fallback.
        /// </summary>
        private static readonly string[] UiLangCodes = { "en", "uk", "ru", "pt" };
        private static readonly string[] UiLangShort = { "EN", "UA", "RU", "PT" };
        private static readonly string[] UiLangNames = { "English", "Українська", "Русский", "Português" };

        /// <summary>
        /// Client locales in fallback order, parallel to their unique display names.
        /// </summary>
        private static readonly string[] ForeverLocaleCodes = { "enUS", "ruRU", "deDE", "frFR", "esES", "esMX", "ptBR", "zhCN" };
        private static readonly string[] ForeverLocaleNames = { "English (US)", "Русский", "Deutsch", "Français", "Español (España)", "Español (México)", "Português (Brasil)", "简体中文" };

        /// <summary>
        /// Saved values of the background chips, in chip order: BgForever, BgAuto, BgArt1-3.
        /// </summary>
        private static readonly string[] BackgroundChoices = { "forever", "auto", "1", "2", "3" };

        private void SetStatus(string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(SetStatus), text);
                return;
            }
            LblStatus.Text = text;
        }

        private void SetStats(string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(SetStats), text);
                return;
            }
            LblStats.Text = text;
        }

        /// <summary>
        /// Also ends the marquee that ReleasePhase starts, since a percentage is known again.
        /// </summary>
        private void SetProgress(int percent)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int>(SetProgress), percent);
                return;
            }
            int value = Math.Max(0, Math.Min(100, percent));
            Progress.Style = ProgressBarStyle.Continuous;
            Progress.Value = value;
            FooterProgress.Value = value;
            FooterProgress.Invalidate();
        }

        /// <summary>
        /// The only writer of Busy. While busy, Pause is the one transfer button left enabled.
        /// </summary>
        private void SetBusy(bool busy)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool>(SetBusy), busy);
                return;
            }
            Busy = busy;
            BtnPause.Enabled = busy;
            BtnPause.Text = Xfer.IsPaused ? T["btn_resume"] : T["btn_pause"];
            foreach (Button b in new Button[] { BtnSync, BtnForeverCheck, BtnForeverRepair, ForeverSetupButton, BtnBrowse, BtnAddonSync })
                if (b != null) b.Enabled = !busy;
            SetLangButtonEnabled(!busy);
            UpdateAddonProfileControls();
            ApplyPlayChrome();
        }

        /// <summary>
        /// Runs once per downloaded chunk on the worker. The UI is posted at most four times a
        /// second; the final call always posts so the last numbers stay on screen.
        /// </summary>
        private void ReportTransfer(string title, long done, long total, TransferMeter meter, bool final)
        {
            meter.Update(done);
            if (!final && (DateTime.UtcNow - LastUiPulse).TotalMilliseconds < 250) return;
            LastUiPulse = DateTime.UtcNow;
            SetStatus(Xfer.IsPaused ? T["status_paused"] : title);
            double speed = meter.BytesPerSecond;
            string spd = FormatBytes((long)speed) + "/s";
            string totalStr = total > 0 ? FormatBytes(total) : "?";
            double secLeft = (speed > 256 && total > done) ? (total - done) / speed : double.NaN;
            string etaStr = FormatEta(secLeft);
            if (String.IsNullOrEmpty(etaStr))
                SetStats(String.Format(T["status_dl_stats_no_eta"], FormatBytes(done), totalStr, spd));
            else
                SetStats(String.Format(T["status_dl_stats"], FormatBytes(done), totalStr, spd, etaStr));
            if (total > 0)
                SetProgress((int)Math.Min(100, done * 100 / total));
        }

        /// <summary>
        /// Binary units with one decimal from KB up, e.g. 1288490189 gives "1.2 GB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = Math.Max(0, bytes);
            int u = 0;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return u == 0 ? ((long)v) + " B" : v.ToString("0.0") + " " + units[u];
        }

        /// <summary>
        /// Empty for an unknown time (NaN, infinite or negative), so the caller picks the stats
        /// text without an ETA. Otherwise the coarsest unit that fits, with eta_hour showing
        /// hours and the remaining minutes.
        /// </summary>
        private string FormatEta(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "";
            if (seconds < 5) return T["eta_almost"];
            if (seconds < 60) return String.Format(T["eta_sec"], (int)seconds);
            if (seconds < 3600) return String.Format(T["eta_min"], (int)Math.Ceiling(seconds / 60));
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            return String.Format(T["eta_hour"], (int)t.TotalHours, t.Minutes);
        }

        /// <summary>
        /// Deletes the file if present and ignores every failure; a read-only flag is cleared
        /// first.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            catch { }
        }
    }

    /// <summary>
    /// Rate meter for one transfer: keeps (time, bytes) samples from the last few seconds and
    /// gives the average speed over them, so one slow or fast chunk does not swing the ETA.
    /// Used from a single worker thread.
    /// </summary>
    internal sealed class TransferMeter
    {
        private readonly System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<DateTime, long>> Samples =
            new System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<DateTime, long>>();

        /// <summary>
        /// Bytes per second over the sample window; 0 until two samples exist.
        /// </summary>
        public double BytesPerSecond;

        public void Update(long done)
        {
            DateTime now = DateTime.UtcNow;
            Samples.Enqueue(new System.Collections.Generic.KeyValuePair<DateTime, long>(now, done));
            // Keeps about five seconds of history, but always the oldest two points.
            while (Samples.Count > 2 && (now - Samples.Peek().Key).TotalSeconds > 5) Samples.Dequeue();
            System.Collections.Generic.KeyValuePair<DateTime, long> first = Samples.Peek();
            double secs = (now - first.Key).TotalSeconds;
            BytesPerSecond = secs > 0.2 ? Math.Max(0, done - first.Value) / secs : BytesPerSecond;
        }
    }
}
