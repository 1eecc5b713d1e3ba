/*
 * Installs, updates and repairs the Forever client files of a product root from the CDN mirrors.
 * Formats (paths are relative to the product root with '/', sizes in bytes, hashes lower-case
 * SHA-256 hex):
 * - Plan file: one line per file, "<sha256> <size> <path>".
 * - Mirror: a base URL; the file with hash H is at "<mirror>/H".
 * - Delta manifest (also the release manifest), beside build and product: "cdn" (mirror URLs),
 *   "from_build" (the oldest installed build a delta updates), "files" (the build's game data) and
 *   "ours" (the server's own files: executables, .build.info, ...), both lists of
 *   {"path","size","sha256"}, and "remove" (paths of retired files).
 * - .build.info: a "Product|Version" header line, then a line such as "wowf|1.60.1.71139".
 * - Data/data/cdn-install.state holds the plan's hash while a base install runs, and
 *   cdn-install.keys lists the hashes of the files it has fetched.
 * Known failures are InvalidOperationException "disk", "old", "shared" and "idx ..."; the pause
 * callback's exception passes through unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NorsaTra
{
    internal static class ForeverCdnUpdate
    {
        /// <summary>
        /// Counts of one Apply run, shown by the check as status_forever_check_done {0}-{3}:
        /// retired files removed, files that failed the check, files downloaded, and damaged files
        /// no mirror could fix (left in place).
        /// </summary>
        internal sealed class Outcome
        {
            public int Removed, Corrupt, Fetched, Unfixed;
        }

        /// <summary>One file of a plan or manifest.</summary>
        private sealed class Entry
        {
            public string Path, Sha;
            public long Size;
        }

        /// <summary>Persistent "index repair needed" flag in the product root.</summary>
        private const string IdxFailedMarker = ".idn-forever-idx-failed";

        /// <summary>
        /// A data archive may not grow past 1 GiB; the extra 1 MiB is the slack ForeverPayloadReady
        /// also allows.
        /// </summary>
        private const long MaxArchiveBytes = (1L << 30) + (1L << 20);

        [StructLayout(LayoutKind.Sequential)]
        private struct FileInformation
        {
            public uint Attributes, CreatedLow, CreatedHigh, AccessedLow, AccessedHigh, WrittenLow, WrittenHigh;
            public uint VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation info);

        /// <summary>
        /// True when a file in Data\data has more than one hard link, so the game files are still
        /// shared with another install. A missing or empty folder, or a system without that call,
        /// gives false.
        /// </summary>
        public static bool IsSharedBattleNet(string root)
        {
            try
            {
                string dataDir = Path.Combine(root ?? "", "Data", "data");
                if (!Directory.Exists(dataDir)) return false;
                foreach (string f in Directory.GetFiles(dataDir))
                {
                    using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        FileInformation info;
                        if (GetFileInformationByHandle(fs.SafeFileHandle, out info) && info.Links > 1) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        public static bool IdxFailed(string root)
        {
            return File.Exists(Path.Combine(root, IdxFailedMarker));
        }

        /// <summary>
        /// The mark lives in the root, so ClearCachedIndexes and DropIndexCache leave it alone.
        /// </summary>
        public static void MarkIdxFailed(string root)
        {
            File.WriteAllText(Path.Combine(root, IdxFailedMarker), DateTime.UtcNow.ToString("o"));
        }

        public static void ClearIdxFailed(string root)
        {
            string marker = Path.Combine(root, IdxFailedMarker);
            if (File.Exists(marker)) File.Delete(marker);
        }

        /// <summary>
        /// Deletes the index copies kept in Data\wowf and, with withShmem, Data\data\shmem; the
        /// game rebuilds both from the .idx files in Data\data, which stay.
        /// </summary>
        public static void ClearCachedIndexes(string root, bool withShmem)
        {
            string copies = Path.Combine(root, "Data", "wowf");
            if (Directory.Exists(copies))
                foreach (string idx in Directory.GetFiles(copies, "*.idx")) DeleteFile(idx);
            string shmem = Path.Combine(root, "Data", "data", "shmem");
            if (withShmem && File.Exists(shmem)) DeleteFile(shmem);
        }

        /// <summary>Drops every cached index before a fresh or resumed base install.</summary>
        public static void DropIndexCache(string root)
        {
            ClearCachedIndexes(root, true);
        }

        /// <summary>A base install has started in root and not finished (cdn-install.state is there).</summary>
        public static bool BaseInstallUnfinished(string root)
        {
            return File.Exists(Path.Combine(root, "Data", "data", "cdn-install.state"));
        }

        /// <summary>
        /// Null when the install is usable at build; else a short reason: an unfinished base
        /// install, no index data, or a missing or other-build _forever_\Wow.exe.
        /// </summary>
        public static string BuildBlockReason(string root, string build)
        {
            if (BaseInstallUnfinished(root)) return "base install unfinished";
            if (!LauncherForm.ForeverHasCascIndexes(root)) return "no data.000 or index in Data/data";
            string exe = Path.Combine(root, "_forever_", "Wow.exe");
            if (!File.Exists(exe)) return "_forever_/Wow.exe missing";
            string have = LauncherForm.ReadForeverExeVersion(exe);
            if (have != build) return "_forever_/Wow.exe is " + have + ", not " + build;
            return null;
        }

        /// <summary>
        /// Says what .build.info lists when that is not build; null when it is.
        /// </summary>
        public static string BuildInfoState(string root, string build)
        {
            string[] info = ReadBuildInfo(root);
            if (info == null) return ".build.info missing or unreadable";
            return info[1] == build ? null : ".build.info lists " + info[1] + ", not " + build;
        }

        /// <summary>
        /// .build.info names product at build, and _forever_\.flavor.info contains product.
        /// </summary>
        public static bool ProductMetadataMatches(string root, string build, string product)
        {
            string[] info = ReadBuildInfo(root);
            string flavor = Path.Combine(root, "_forever_", ".flavor.info");
            return info != null && info[0] == product && info[1] == build
                && File.Exists(flavor) && File.ReadAllText(flavor).IndexOf(product, StringComparison.Ordinal) >= 0;
        }

        public static bool HasOversizedArchive(string root)
        {
            string dataDir = Path.Combine(root, "Data", "data");
            if (!Directory.Exists(dataDir)) return false;
            foreach (string f in Directory.GetFiles(dataDir))
                if (LauncherForm.IsCascDataArchive("Data/data/" + Path.GetFileName(f)) && new FileInfo(f).Length > MaxArchiveBytes) return true;
            return false;
        }

        public static bool HasShortIndex(string root)
        {
            return ShortIndex(root) != null;
        }

        public static string Sha256(string path)
        {
            return LauncherForm.Sha256File(path);
        }

        /// <summary>
        /// Fetches every file of the plan from the mirrors, in order, each from the first mirror
        /// that serves it. Resumes an unfinished install: files whose hash is in cdn-install.keys
        /// and that still have their size are kept. The state files go when all is fetched.
        /// </summary>
        public static void InstallBase(string root, string planPath, IList mirrors, Action pause, Action<long, long> progress, Action<string> log)
        {
            List<string> sources = CleanMirrors(mirrors);
            var plan = new List<Entry>();
            foreach (string line in File.ReadAllLines(planPath))
            {
                string[] f = line.Split(new char[] { ' ' }, 3);
                if (f.Length == 3)
                    plan.Add(new Entry { Sha = f[0].ToLowerInvariant(), Size = long.Parse(f[1], CultureInfo.InvariantCulture), Path = f[2] });
            }
            string dataDir = Path.Combine(root, "Data", "data");
            Directory.CreateDirectory(dataDir);
            string state = Path.Combine(dataDir, "cdn-install.state");
            string keys = Path.Combine(dataDir, "cdn-install.keys");
            var fetched = new HashSet<string>(StringComparer.Ordinal);
            if (File.Exists(state) && File.Exists(keys))
            {
                fetched.UnionWith(File.ReadAllLines(keys));
            }
            else
            {
                File.WriteAllText(state, Sha256(planPath));
                File.WriteAllText(keys, "");
            }
            long total = 0, done = 0;
            var todo = new List<Entry>();
            foreach (Entry e in plan)
            {
                total += e.Size;
                string full = FullPath(root, e.Path);
                if (fetched.Contains(e.Sha) && File.Exists(full) && new FileInfo(full).Length == e.Size) done += e.Size;
                else todo.Add(e);
            }
            EnsureSpace(root, total - done);
            progress(done, total);
            foreach (Entry e in todo)
            {
                pause();
                long before = done;
                Fetch(sources, e, FullPath(root, e.Path), pause, delegate(long got) { progress(before + got, total); }, log);
                File.AppendAllText(keys, e.Sha + "\n");
                done += e.Size;
            }
            File.Delete(keys);
            File.Delete(state);
            log("base install: " + plan.Count + " files");
        }

        /// <summary>
        /// Fetches the server's own files the manifest lists ("ours") unless ForeverPayloadReady
        /// keeps them.
        /// </summary>
        public static void DownloadOurFiles(string root, Dictionary<string, object> manifest, Action pause, Action<string> log)
        {
            List<string> sources = null;
            foreach (Entry e in Entries(manifest, "ours"))
            {
                pause();
                string full = FullPath(root, e.Path);
                if (LauncherForm.ForeverPayloadReady(full, e.Size, e.Sha, e.Path)) continue;
                if (sources == null) sources = CleanMirrors(manifest.ContainsKey("cdn") ? manifest["cdn"] as IList : null);
                log("fetch " + e.Path);
                Fetch(sources, e, full, pause, delegate { }, log);
            }
        }

        /// <summary>
        /// Brings the install to the manifest build: fetches the game files and the server's own
        /// files that differ and removes the retired ones. A delta (repair false) refuses an
        /// install older than from_build ("old") or with a truncated index ("idx") and keeps files
        /// by the ForeverPayloadReady rule. A repair hashes every file, logs "scan i/n" per file
        /// and counts a file no mirror can fix as Unfixed instead of failing.
        /// </summary>
        public static Outcome Apply(string root, Dictionary<string, object> manifest, Action pause, Action<long, long> progress, Action<string> log, bool repair)
        {
            if (IsSharedBattleNet(root)) throw new InvalidOperationException("shared");
            if (!repair)
            {
                string[] info = ReadBuildInfo(root);
                string from = manifest.ContainsKey("from_build") ? Convert.ToString(manifest["from_build"]) : "";
                if (info != null && from.Length > 0 && new Version(info[1]) < new Version(from)) throw new InvalidOperationException("old");
                string truncated = ShortIndex(root);
                if (truncated != null) throw new InvalidOperationException("idx truncated: " + truncated);
            }
            List<string> sources = CleanMirrors(manifest.ContainsKey("cdn") ? manifest["cdn"] as IList : null);
            List<Entry> all = Entries(manifest, "files");
            all.AddRange(Entries(manifest, "ours"));
            var outcome = new Outcome();
            var todo = new List<Entry>();
            long total = 0;
            for (int i = 0; i < all.Count; i++)
            {
                pause();
                Entry e = all[i];
                string full = FullPath(root, e.Path);
                bool ok;
                if (repair)
                {
                    log("scan " + (i + 1) + "/" + all.Count);
                    ok = File.Exists(full) && new FileInfo(full).Length == e.Size && Sha256(full) == e.Sha;
                    if (!ok) outcome.Corrupt++;
                }
                else
                {
                    ok = LauncherForm.ForeverPayloadReady(full, e.Size, e.Sha, e.Path);
                }
                if (!ok)
                {
                    todo.Add(e);
                    total += e.Size;
                }
            }
            EnsureSpace(root, total);
            long done = 0;
            foreach (Entry e in todo)
            {
                pause();
                long before = done;
                log("fetch " + e.Path);
                try
                {
                    Fetch(sources, e, FullPath(root, e.Path), pause, delegate(long got) { progress(before + got, total); }, log);
                    outcome.Fetched++;
                }
                catch (IOException ex)
                {
                    if (!repair) throw;
                    outcome.Unfixed++;
                    log(ex.Message);
                }
                done += e.Size;
            }
            object retired;
            if (manifest.TryGetValue("remove", out retired) && retired is IList)
            {
                foreach (object rel in (IList)retired)
                {
                    string full = FullPath(root, Convert.ToString(rel));
                    if (!File.Exists(full)) continue;
                    DeleteFile(full);
                    outcome.Removed++;
                    log("remove " + rel);
                }
            }
            string still = ShortIndex(root);
            if (still != null) throw new InvalidOperationException("idx truncated: " + still);
            return outcome;
        }

        /// <summary>
        /// Mirror list as the callers pass it: entries as text without the trailing '/', empty
        /// ones skipped. Null or no mirror left is refused.
        /// </summary>
        private static List<string> CleanMirrors(IList mirrors)
        {
            var list = new List<string>();
            if (mirrors != null)
                foreach (object m in mirrors)
                {
                    string s = Convert.ToString(m).TrimEnd('/');
                    if (s.Length > 0) list.Add(s);
                }
            if (list.Count == 0) throw new InvalidOperationException("no CDN mirror");
            return list;
        }

        private static List<Entry> Entries(Dictionary<string, object> manifest, string key)
        {
            var list = new List<Entry>();
            object raw;
            if (!manifest.TryGetValue(key, out raw) || !(raw is IList)) return list;
            foreach (object o in (IList)raw)
            {
                var d = (Dictionary<string, object>)o;
                list.Add(new Entry {
                    Path = Convert.ToString(d["path"]),
                    Size = Convert.ToInt64(d["size"]),
                    Sha = Convert.ToString(d["sha256"]).ToLowerInvariant()
                });
            }
            return list;
        }

        /// <summary>Full path of a relative path that IsSafeRelative accepts.</summary>
        private static string FullPath(string root, string rel)
        {
            if (!LauncherForm.IsSafeRelative(rel, root)) throw new InvalidOperationException("unsafe path in plan or manifest");
            return Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>Product and version from .build.info, or null.</summary>
        private static string[] ReadBuildInfo(string root)
        {
            try
            {
                string[] lines = File.ReadAllLines(Path.Combine(root, ".build.info"));
                var head = new List<string>(lines[0].Split('|'));
                string[] row = lines[1].Split('|');
                return new string[] { row[head.IndexOf("Product")], row[head.IndexOf("Version")] };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Name of an empty (truncated) .idx in Data\data, or null.</summary>
        private static string ShortIndex(string root)
        {
            string dataDir = Path.Combine(root, "Data", "data");
            if (!Directory.Exists(dataDir)) return null;
            foreach (string f in Directory.GetFiles(dataDir, "*.idx"))
                if (new FileInfo(f).Length == 0) return Path.GetFileName(f);
            return null;
        }

        /// <summary>Throws "disk" when the root's drive has less than bytes free.</summary>
        private static void EnsureSpace(string root, long bytes)
        {
            if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))).AvailableFreeSpace < bytes)
                throw new InvalidOperationException("disk");
        }

        private static void DeleteFile(string path)
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }

        /// <summary>
        /// Downloads the entry through full + ".partial" from the first mirror that serves the
        /// right size and hash. A mirror that fails or serves other bytes is logged and the next
        /// one is tried; a full disk throws "disk"; IOException when no mirror works.
        /// </summary>
        private static void Fetch(List<string> mirrors, Entry e, string full, Action pause, Action<long> got, Action<string> log)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            string tmp = full + ".partial";
            foreach (string mirror in mirrors)
            {
                try
                {
                    Download(mirror + "/" + e.Sha, tmp, pause, got);
                    if (new FileInfo(tmp).Length == e.Size && Sha256(tmp) == e.Sha)
                    {
                        if (File.Exists(full)) DeleteFile(full);
                        File.Move(tmp, full);
                        return;
                    }
                    log("mirror " + mirror + ": wrong data for " + e.Path);
                }
                catch (IOException ex)
                {
                    // Windows ERROR_DISK_FULL (112) and ERROR_HANDLE_DISK_FULL (39).
                    int code = ex.HResult & 0xFFFF;
                    if (code == 112 || code == 39) throw new InvalidOperationException("disk");
                    log("mirror " + mirror + ": " + ex.Message);
                }
                catch (WebException ex)
                {
                    log("mirror " + mirror + ": " + ex.Message);
                }
            }
            if (File.Exists(tmp)) File.Delete(tmp);
            throw new IOException("no mirror served " + e.Path);
        }

        /// <summary>
        /// One GET into path, calling pause before every 64 KiB chunk and got with the bytes so
        /// far.
        /// </summary>
        private static void Download(string url, string path, Action pause, Action<long> got)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = LauncherForm.Ua;
            req.Timeout = 90000;
            req.ReadWriteTimeout = 90000;
            using (WebResponse resp = req.GetResponse())
            using (Stream body = resp.GetResponseStream())
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                byte[] buf = new byte[65536];
                long done = 0;
                while (true)
                {
                    pause();
                    int n = body.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    fs.Write(buf, 0, n);
                    done += n;
                    got(done);
                }
            }
        }
    }
}
