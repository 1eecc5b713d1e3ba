/*
 * Exercises ForeverCdnUpdate against one CDN install that a class fixture builds once, which every
 * CdnTests fact then shares. The fixture's first InstallBase run is stopped by throwing from the
 * pause callback; the second run records the first progress value it reports, so the tests can
 * tell that it resumed. Facts that change files work on a Copy, or write into new folders under
 * Dir, so the shared Root stays as installed. Dispose removes Dir with everything under it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace NorsaTra.Tests
{
    /// <summary>
    /// One base install from the stand-in CDN, done as SyncForeverCdn does it (plan, InstallBase,
    /// then the server's own files from the delta manifest); the first InstallBase run is cancelled
    /// through the pause callback after one file and a second run resumes it. Tests that change
    /// files work on their own copy of the result.
    /// </summary>
    public sealed class CdnInstall : IDisposable
    {
        /// <summary>
        /// Base URL from which both manifests are fetched.
        /// </summary>
        internal const string Downloads = "https://wow.norsatra.example/client/downloads/";
        internal readonly string Dir = Ui.NewStateDir();
        internal readonly string Root;
        /// <summary>
        /// Install supplies plan_url and its cdn mirror list; Delta supplies the mirror list and
        /// files used by DownloadOurFiles and Apply.
        /// </summary>
        internal readonly Dictionary<string, object> Install, Delta;
        /// <summary>
        /// Message of the exception that ended the first InstallBase run.
        /// </summary>
        internal readonly string Cancelled;
        /// <summary>
        /// -1 means no progress report has arrived yet; the first report of the second run replaces
        /// it, and later reports are ignored.
        /// </summary>
        internal long ResumedAt = -1;

        public CdnInstall()
        {
            Root = Path.Combine(Dir, "root");
            Install = Json(Downloads + "forever-install.json");
            Delta = Json(Downloads + "forever-delta.json");
            string plan = Path.Combine(Dir, "base.plan");
            File.WriteAllBytes(plan, LauncherForm.DownloadBytes((string)Install["plan_url"]));
            string keys = Path.Combine(Root, "Data", "data", "cdn-install.keys");
            // The pause callback throws as soon as cdn-install.keys exists with content, which
            // ends the first run partway; the catch keeps only the message.
            try
            {
                ForeverCdnUpdate.InstallBase(Root, plan, (IList)Install["cdn"],
                    delegate { if (File.Exists(keys) && new FileInfo(keys).Length > 0) throw new Exception("CANCELLED"); },
                    delegate { }, delegate { });
            }
            catch (Exception ex) { Cancelled = ex.Message; }
            // The resumed run's first progress value is kept, so a value above zero shows that it
            // started from the work already on disk.
            ForeverCdnUpdate.InstallBase(Root, plan, (IList)Install["cdn"], delegate { },
                delegate(long done, long total) { if (ResumedAt < 0) ResumedAt = done; }, delegate { });
            ForeverCdnUpdate.DownloadOurFiles(Root, Delta, delegate { }, delegate { });
        }

        /// <summary>
        /// Fetches a URL, decodes it as UTF-8 and parses the JSON into a dictionary; callers read
        /// its arrays through IList.
        /// </summary>
        internal static Dictionary<string, object> Json(string url)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(LauncherForm.DownloadBytes(url)));
        }

        /// <summary>
        /// Each call gets its own GUID-named folder under Dir, so tests that change files never see
        /// each other's changes.
        /// </summary>
        internal string Copy()
        {
            string dest = Path.Combine(Dir, Guid.NewGuid().ToString("N"));
            Ui.Call(typeof(LauncherForm), "CopyDir", Root, dest);
            return dest;
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }

    public sealed class CdnTests : IClassFixture<CdnInstall>
    {
        /// <summary>
        /// Build string the installed layout is expected to match.
        /// </summary>
        const string Build = "1.60.1.71139";
        readonly CdnInstall fx;

        public CdnTests(CdnInstall fx) { this.fx = fx; }

        static string Data(string root, string name) { return Path.Combine(root, "Data", "data", name); }

        /// <summary>
        /// Applies the shared delta manifest with all callbacks ignored; repair chooses the repair
        /// path.
        /// </summary>
        ForeverCdnUpdate.Outcome Apply(string root, bool repair)
        {
            return ForeverCdnUpdate.Apply(root, fx.Delta, delegate { }, delegate { }, delegate { }, repair);
        }

        [Fact]
        public void BaseInstallResumesIntoPlayableLayout()
        {
            // "CANCELLED" shows that the first run ended through the pause callback and not
            // through some other error.
            Assert.Equal("CANCELLED", fx.Cancelled);
            Assert.True(fx.ResumedAt > 0);
            Assert.True(ForeverTorrentLayout.Playable(fx.Root));
            Assert.True(LauncherForm.ForeverHasCascIndexes(fx.Root));
            Assert.Null(ForeverCdnUpdate.BuildBlockReason(fx.Root, Build));
        }

        [Fact]
        public void FailingMirrorFallsOverToTheNext()
        {
            // The files go into a new folder, so the shared Root is untouched.
            string root = Path.Combine(fx.Dir, "ours");
            var manifest = new Dictionary<string, object>(fx.Delta);
            // The first mirror serves no files, so the download must fall through to the real
            // mirror taken from the delta's list.
            manifest["cdn"] = new ArrayList { "https://wow.norsatra.example/client/no-cdn/", ((IList)fx.Delta["cdn"])[0] };
            var log = new List<string>();
            ForeverCdnUpdate.DownloadOurFiles(root, manifest, delegate { }, log.Add);
            Assert.True(ForeverCdnUpdate.ProductMetadataMatches(root, Build, "wowf"));
            // The failed mirror must show up in the log, written without its trailing slash.
            Assert.Contains("mirror https://wow.norsatra.example/client/no-cdn:", string.Join("\n", log));
        }

        [Fact]
        public void PlanLargerThanFreeSpaceFailsWithDisk()
        {
            string plan = Path.Combine(fx.Dir, "huge.plan");
            // One plan line asks for 1L << 50 bytes (1,125,899,906,842,624), far above any free
            // space, so InstallBase must fail with the message "disk".
            File.WriteAllText(plan, new string('0', 64) + " " + (1L << 50) + " Data/data/data.000\n");
            var ex = Assert.Throws<InvalidOperationException>(() => ForeverCdnUpdate.InstallBase(
                Path.Combine(fx.Dir, "huge"), plan, (IList)fx.Install["cdn"], delegate { }, delegate { }, delegate { }));
            Assert.Equal("disk", ex.Message);
        }

        [Fact]
        public void TruncatedIndexFailsDeltaWithIdxAndRepairRestoresIt()
        {
            string root = fx.Copy();
            // Emptying one .idx file is enough: a plain delta must fail with a message that
            // mentions idx, and a repair must leave no short index behind.
            File.WriteAllBytes(Data(root, "0000000002.idx"), new byte[0]);
            var ex = Assert.Throws<InvalidOperationException>(() => Apply(root, false));
            Assert.Contains("idx", ex.Message);
            Apply(root, true);
            Assert.False(ForeverCdnUpdate.HasShortIndex(root));
        }
    }
}
