/*
 * Decides from file sizes on disk whether the HD client folder is playable, and manages the
 * download around it. Playable needs every non-locale entry of Required plus at least one full
 * locale group to be at least its listed size. NeedsResume and the control-file helpers use that
 * result to decide whether the *.aria2 files still matter. A small bencode reader lists the
 * torrent's files so MissingSelectList can return only the incomplete ones. WriteSanitizedTorrent
 * copies a .torrent, trims URL strings and keeps the info dictionary as raw bytes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace NorsaTra
{
    internal static class HdTorrentLayout
    {
        /// <summary>
        /// ResolveClientRoot looks for this folder under a download directory, and DownloadDirFor
        /// reverses that step by matching it case-insensitively.
        /// </summary>
        public const string FolderName = "world of warcraft 3.3.5a hd";
        public const string MarkerName = ".idn-hd-verified";

        // ---- expected file sizes --------------------------------------------------------
        // World of Warcraft 3.3.5a HD client: shared core + each locale fully data/<locale>/.
        // A file counts as ready when it is at least as large as listed here.
        private struct Req { public long Length; public string Rel; public Req(long length, string rel) { Length = length; Rel = rel; } }
        /// <summary>
        /// Paths use '/' and are matched case-insensitively. Entries under data/&lt;locale&gt;/
        /// form one locale group each, and all others (archives, wow.exe, interface/loginui.lua)
        /// form the core that CoreReady checks.
        /// </summary>
        private static readonly Req[] Required = new Req[] {
        new Req(1810430608L, "data/common-2.mpq"),
        new Req(2881154863L, "data/common.mpq"),
        new Req(25692134L, "data/dede/backup-dede.mpq"),
        new Req(14061184L, "data/dede/base-dede.mpq"),
        new Req(16919738L, "data/dede/expansion-locale-dede.mpq"),
        new Req(270045454L, "data/dede/expansion-speech-dede.mpq"),
        new Req(12354378L, "data/dede/lichking-locale-dede.mpq"),
        new Req(2709794L, "data/dede/lichking-speech-dede.mpq"),
        new Req(197428175L, "data/dede/locale-dede.mpq"),
        new Req(231757459L, "data/dede/patch-dede-2.mpq"),
        new Req(119345960L, "data/dede/patch-dede-3.mpq"),
        new Req(32930769L, "data/dede/patch-dede-a.mpq"),
        new Req(5019723L, "data/dede/patch-dede-c.mpq"),
        new Req(1430698L, "data/dede/patch-dede-d.mpq"),
        new Req(15830582L, "data/dede/patch-dede-f.mpq"),
        new Req(4729876L, "data/dede/patch-dede-k.mpq"),
        new Req(53408221L, "data/dede/patch-dede-m.mpq"),
        new Req(40947702L, "data/dede/patch-dede-q.mpq"),
        new Req(27646368L, "data/dede/patch-dede-w.mpq"),
        new Req(90237328L, "data/dede/patch-dede-x.mpq"),
        new Req(575638717L, "data/dede/patch-dede.mpq"),
        new Req(457116086L, "data/dede/speech-dede.mpq"),
        new Req(163372036L, "data/enus/backup-enus.mpq"),
        new Req(29225789L, "data/enus/base-enus.mpq"),
        new Req(17421123L, "data/enus/expansion-locale-enus.mpq"),
        new Req(241298910L, "data/enus/expansion-speech-enus.mpq"),
        new Req(12642308L, "data/enus/lichking-locale-enus.mpq"),
        new Req(354400446L, "data/enus/lichking-speech-enus.mpq"),
        new Req(204725970L, "data/enus/locale-enus.mpq"),
        new Req(225570191L, "data/enus/patch-enus-2.mpq"),
        new Req(100373935L, "data/enus/patch-enus-3.mpq"),
        new Req(32930769L, "data/enus/patch-enus-a.mpq"),
        new Req(5019723L, "data/enus/patch-enus-c.mpq"),
        new Req(1468095L, "data/enus/patch-enus-d.mpq"),
        new Req(15830582L, "data/enus/patch-enus-f.mpq"),
        new Req(4729876L, "data/enus/patch-enus-k.mpq"),
        new Req(53431239L, "data/enus/patch-enus-m.mpq"),
        new Req(38886999L, "data/enus/patch-enus-q.mpq"),
        new Req(27646368L, "data/enus/patch-enus-w.mpq"),
        new Req(90237328L, "data/enus/patch-enus-x.mpq"),
        new Req(296616080L, "data/enus/patch-enus.mpq"),
        new Req(438856302L, "data/enus/speech-enus.mpq"),
        new Req(25769287L, "data/eses/backup-eses.mpq"),
        new Req(14155597L, "data/eses/base-eses.mpq"),
        new Req(16919738L, "data/eses/expansion-locale-eses.mpq"),
        new Req(238522021L, "data/eses/expansion-speech-eses.mpq"),
        new Req(12354378L, "data/eses/lichking-locale-eses.mpq"),
        new Req(16034415L, "data/eses/lichking-speech-eses.mpq"),
        new Req(192041887L, "data/eses/locale-eses.mpq"),
        new Req(188641672L, "data/eses/patch-eses-2.mpq"),
        new Req(144306511L, "data/eses/patch-eses-3.mpq"),
        new Req(32930769L, "data/eses/patch-eses-a.mpq"),
        new Req(5019723L, "data/eses/patch-eses-c.mpq"),
        new Req(1430719L, "data/eses/patch-eses-d.mpq"),
        new Req(16203037L, "data/eses/patch-eses-f.mpq"),
        new Req(4729876L, "data/eses/patch-eses-k.mpq"),
        new Req(53434703L, "data/eses/patch-eses-m.mpq"),
        new Req(40947697L, "data/eses/patch-eses-q.mpq"),
        new Req(27646368L, "data/eses/patch-eses-w.mpq"),
        new Req(90237328L, "data/eses/patch-eses-x.mpq"),
        new Req(569197998L, "data/eses/patch-eses.mpq"),
        new Req(403416145L, "data/eses/speech-eses.mpq"),
        new Req(1921219945L, "data/expansion.mpq"),
        new Req(25781614L, "data/frfr/backup-frfr.mpq"),
        new Req(14152682L, "data/frfr/base-frfr.mpq"),
        new Req(16919738L, "data/frfr/expansion-locale-frfr.mpq"),
        new Req(265532913L, "data/frfr/expansion-speech-frfr.mpq"),
        new Req(12354378L, "data/frfr/lichking-locale-frfr.mpq"),
        new Req(20532735L, "data/frfr/lichking-speech-frfr.mpq"),
        new Req(195368782L, "data/frfr/locale-frfr.mpq"),
        new Req(226194452L, "data/frfr/patch-frfr-2.mpq"),
        new Req(106769367L, "data/frfr/patch-frfr-3.mpq"),
        new Req(32930769L, "data/frfr/patch-frfr-a.mpq"),
        new Req(5015959L, "data/frfr/patch-frfr-c.mpq"),
        new Req(1468244L, "data/frfr/patch-frfr-d.mpq"),
        new Req(15830582L, "data/frfr/patch-frfr-f.mpq"),
        new Req(4729876L, "data/frfr/patch-frfr-k.mpq"),
        new Req(53413218L, "data/frfr/patch-frfr-m.mpq"),
        new Req(40947812L, "data/frfr/patch-frfr-q.mpq"),
        new Req(27646368L, "data/frfr/patch-frfr-w.mpq"),
        new Req(90237328L, "data/frfr/patch-frfr-x.mpq"),
        new Req(552100035L, "data/frfr/patch-frfr.mpq"),
        new Req(441962006L, "data/frfr/speech-frfr.mpq"),
        new Req(2577893261L, "data/lichking.mpq"),
        new Req(1401729059L, "data/patch-2.mpq"),
        new Req(641126119L, "data/patch-3.mpq"),
        new Req(15176150L, "data/patch-5.mpq"),
        new Req(2373133892L, "data/patch-6.mpq"),
        new Req(2252223733L, "data/patch-a.mpq"),
        new Req(482467019L, "data/patch-c.mpq"),
        new Req(261871142L, "data/patch-e.mpq"),
        new Req(2221967166L, "data/patch-f.mpq"),
        new Req(4881509L, "data/patch-k.mpq"),
        new Req(166341703L, "data/patch-s.mpq"),
        new Req(27646368L, "data/patch-w.mpq"),
        new Req(90237328L, "data/patch-x.mpq"),
        new Req(4004713057L, "data/patch.mpq"),
        new Req(158243976L, "data/ruru/backup-ruru.mpq"),
        new Req(22975058L, "data/ruru/base-ruru.mpq"),
        new Req(16919739L, "data/ruru/expansion-locale-ruru.mpq"),
        new Req(269445963L, "data/ruru/expansion-speech-ruru.mpq"),
        new Req(12354378L, "data/ruru/lichking-locale-ruru.mpq"),
        new Req(6772364L, "data/ruru/lichking-speech-ruru.mpq"),
        new Req(190129109L, "data/ruru/locale-ruru.mpq"),
        new Req(270846439L, "data/ruru/patch-ruru-2.mpq"),
        new Req(109883630L, "data/ruru/patch-ruru-3.mpq"),
        new Req(32930769L, "data/ruru/patch-ruru-a.mpq"),
        new Req(5025119L, "data/ruru/patch-ruru-c.mpq"),
        new Req(1393165L, "data/ruru/patch-ruru-d.mpq"),
        new Req(15830582L, "data/ruru/patch-ruru-f.mpq"),
        new Req(4729876L, "data/ruru/patch-ruru-k.mpq"),
        new Req(53744109L, "data/ruru/patch-ruru-m.mpq"),
        new Req(40939924L, "data/ruru/patch-ruru-q.mpq"),
        new Req(27646368L, "data/ruru/patch-ruru-w.mpq"),
        new Req(90237328L, "data/ruru/patch-ruru-x.mpq"),
        new Req(613794676L, "data/ruru/patch-ruru.mpq"),
        new Req(445791052L, "data/ruru/speech-ruru.mpq"),
        new Req(33451L, "interface/loginui.lua"),
        new Req(7704216L, "wow.exe"),
        };

        /// <summary>.aria2 control anywhere under wowRoot (file is removed only when download is complete).</summary>
        public static bool HasAria(string wowRoot)
        {
            // Enumeration errors such as access denied or a folder removed mid-scan fall to the
            // empty catch, so the answer becomes false.
            try
            {
                // A null, empty or absent root has no control files by definition.
                if (string.IsNullOrEmpty(wowRoot) || !Directory.Exists(wowRoot)) return false;
                // Stop at the first one found; never collect all into a container list.
                foreach (string file in Directory.EnumerateFiles(wowRoot, "*.aria2", SearchOption.AllDirectories))
                    return true;
            }
            catch { }
            // Reached when the recursive search finds no *.aria2 at any depth, or when it threw.
            return false;
        }

        /// <summary>
        /// True while the client is not playable yet (archives shorter than expected).
        /// </summary>
        public static bool ArchivesShort(string wowRoot)
        {
            // Pure negation of Playable, so a missing or empty root also counts as short.
            return !Playable(wowRoot);
        }

        public static bool Playable(string wowRoot)
        {
            // Without a root there is nothing to stat, so the client cannot be playable.
            if (string.IsNullOrEmpty(wowRoot) || !Directory.Exists(wowRoot)) return false;
            // Core is checked first because no locale can help if a shared archive is short.
            if (!CoreReady(wowRoot)) return false;
            // One complete locale is enough and the others may stay partial; the chain stops at
            // the first complete one, trying enus first.
            return LocaleReady(wowRoot, "enus")
                || LocaleReady(wowRoot, "ruru")
                || LocaleReady(wowRoot, "dede")
                || LocaleReady(wowRoot, "eses")
                || LocaleReady(wowRoot, "frfr");
        }

        public static bool NeedsResume(string wowRoot)
        {
            // A missing root means nothing is downloaded yet, so a resume or fresh download is
            // still needed.
            if (string.IsNullOrEmpty(wowRoot) || !Directory.Exists(wowRoot)) return true;
            if (Playable(wowRoot)) {
                // A playable client makes leftover control files stale, so they are deleted here
                // as a side effect before reporting that no resume is needed.
                ClearControlFiles(wowRoot);
                return false;
            }
            return true;
        }

        /// <summary>Download dir → downloadDir/FolderName when that folder exists, else downloadDir.</summary>
        public static string ResolveClientRoot(string downloadDir)
        {
            // Null or empty input comes back unchanged rather than being combined into a relative
            // path.
            if (string.IsNullOrEmpty(downloadDir)) return downloadDir;
            string sub = Path.Combine(downloadDir, FolderName);
            if (Directory.Exists(sub)) return sub;
            return downloadDir;
        }

        /// <summary>.aria2 under the client root or beside it as &lt;folder&gt;.aria2.</summary>
        public static bool HasControlFile(string clientRoot)
        {
            // A control file anywhere inside the client tree is checked first.
            if (HasAria(clientRoot)) return true;
            try
            {
                // A drive root such as C:\ has no parent, so no sibling control file can exist.
                string parent = Path.GetDirectoryName(clientRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrEmpty(parent)) return false;
                // Trailing separators are trimmed first, so "D:\dl\game\" yields the leaf "game"
                // rather than an empty name.
                string folder = Path.GetFileName(
                    clientRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrEmpty(folder)) return false;
                // Example: client root D:\dl\game is checked against the sibling file
                // D:\dl\game.aria2.
                return File.Exists(Path.Combine(parent, folder + ".aria2"));
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes the same two kinds of control file that HasControlFile finds. Every failure is
        /// swallowed, so callers get no signal if a delete did not happen.
        /// </summary>
        public static void ClearControlFiles(string clientRoot)
        {
            try
            {
                // Each delete has its own catch, so one locked file does not stop the rest from
                // being removed.
                if (!string.IsNullOrEmpty(clientRoot) && Directory.Exists(clientRoot))
                    foreach (string f in Directory.EnumerateFiles(clientRoot, "*.aria2", SearchOption.AllDirectories))
                        try { File.Delete(f); } catch { }
                // A null root throws here and the outer catch ends the method before the sibling
                // step.
                string parent = Path.GetDirectoryName(clientRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrEmpty(parent)) return;
                string folder = Path.GetFileName(
                    clientRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // Same sibling name that HasControlFile builds: <parent>\<leaf>.aria2.
                string sib = Path.Combine(parent, folder + ".aria2");
                if (File.Exists(sib)) File.Delete(sib);
            }
            catch { }
        }

        // ---- size check ----------------------------------------------------------------
        // A locale is Playable when core + that locale are all size-complete.
        private static bool IsLocale(string rel, string loc)
        {
            // The trailing slash limits the match to files inside the folder.
            // "Data/ENUS/base-enus.mpq" matches "enus", while "data/enus.mpq" does not.
            return rel.StartsWith("data/" + loc + "/", StringComparison.OrdinalIgnoreCase);
        }
        private static bool IsAnyLocale(string rel)
        {
            return IsLocale(rel, "enus") || IsLocale(rel, "ruru") || IsLocale(rel, "dede") || IsLocale(rel, "eses") || IsLocale(rel, "frfr");
        }
        /// <summary>
        /// Returns true when the file exists with at least need bytes; the need value comes from
        /// Required or from a torrent entry.
        /// </summary>
        private static bool FileReady(string wowRoot, string rel, long need)
        {
            // Manifest paths use '/', so they are converted to the platform separator before being
            // joined under the root.
            string p = Path.Combine(wowRoot, rel.Replace('/', Path.DirectorySeparatorChar));
            // The login script also passes through LoginUiAcceptable's content test, so a smaller
            // valid file is still counted as ready.
            if (string.Equals(rel, "interface/loginui.lua", StringComparison.OrdinalIgnoreCase))
                return LoginUiAcceptable(p) || (File.Exists(p) && new FileInfo(p).Length >= need);
            if (!File.Exists(p)) return false;
            // A file that vanishes or cannot be read between the Exists check and the size read
            // counts as not ready.
            try { return new FileInfo(p).Length >= need; } catch { return false; }
        }
        private static bool CoreReady(string wowRoot)
        {
            for (int i = 0; i < Required.Length; i++)
            {
                // Skipping locale entries here keeps core and locale checks separate, so Playable
                // can combine them with its AND/OR rule.
                if (IsAnyLocale(Required[i].Rel)) continue; // locale files are checked per-locale below
                if (!FileReady(wowRoot, Required[i].Rel, Required[i].Length)) return false;
            }
            return true;
        }
        private static bool LocaleReady(string wowRoot, string loc)
        {
            // any stays false for a locale code with no entries in Required, so an unknown locale
            // never counts as ready.
            bool any = false;
            for (int i = 0; i < Required.Length; i++)
            {
                if (!IsLocale(Required[i].Rel, loc)) continue;
                any = true;
                // The first short or missing file ends the check for this locale.
                if (!FileReady(wowRoot, Required[i].Rel, Required[i].Length)) return false;
            }
            return any;
        }

        // ---- .torrent sanitization -------------------------------------------------
        // The copy keeps the info dict byte-for-byte (same info_hash) and only trims
        // trailing whitespace from tracker URL strings.
        private struct TorrentFile { public int Index; public long Length; public string Rel; }

        /// <summary>
        /// Comma-separated 1-based torrent file indices that are not size-complete under
        /// clientRoot; dede/eses/frfr locale files are never selected. Null when the client
        /// root or Wow.exe is missing, empty when nothing is missing.
        /// </summary>
        public static string MissingSelectList(string torrentPath, string clientRoot)
        {
            // Returning null, not empty, separates "no usable client folder" from "nothing
            // missing".
            if (string.IsNullOrEmpty(clientRoot) || !Directory.Exists(clientRoot)) return null;
            if (!File.Exists(Path.Combine(clientRoot, "Wow.exe"))) return null;
            // Read and parse errors from the torrent are not caught here and go to the caller.
            var files = ListTorrentFiles(File.ReadAllBytes(torrentPath));
            var miss = new List<int>();
            for (int i = 0; i < files.Count; i++)
            {
                var f = files[i];
                // Torrent paths are joined with '/', but backslashes are normalized too so
                // IsLocale and FileReady see one form.
                string rel = f.Rel.Replace('\\', '/');
                // German, Spanish and French locale files are left out of the selection.
                if (IsLocale(rel, "dede") || IsLocale(rel, "eses") || IsLocale(rel, "frfr")) continue;
                // The needed size here is the torrent's own length, not the Required table, so
                // every listed file is judged this way.
                if (FileReady(clientRoot, rel, f.Length)) continue;
                miss.Add(f.Index);
            }
            // An empty string means every selectable file is already complete.
            if (miss.Count == 0) return "";
            var sb = new StringBuilder();
            // Example: files 3, 17 and 42 short gives "3,17,42", always with invariant digits.
            for (int i = 0; i < miss.Count; i++) { if (i > 0) sb.Append(','); sb.Append(miss[i].ToString(CultureInfo.InvariantCulture)); }
            return sb.ToString();
        }

        /// <summary>
        /// Walks only the info dictionary's files list and returns path and length per entry. A
        /// single-file torrent has no files key and yields an empty list.
        /// </summary>
        private static List<TorrentFile> ListTorrentFiles(byte[] raw)
        {
            // i only serves FindInfoValue; parsing continues from j at the start of the info
            // value.
            int i = 0; int j = FindInfoValue(raw, ref i);
            var files = new List<TorrentFile>();
            // An info value that is not a dictionary yields no files instead of an error.
            if (raw[j] != (byte)'d') return files;
            j++;
            while (raw[j] != (byte)'e')
            {
                string key = ReadText(raw, ref j);
                // A files key whose value is not a list drops to SkipValue below like any other
                // key.
                if (key == "files" && raw[j] == (byte)'l')
                {
                    // Numbering starts at 1 to match the file indices the output list uses.
                    j++; int idx = 1;
                    while (raw[j] != (byte)'e')
                    {
                        long len = 0; string rel = "";
                        // Non-dictionary list items are skipped without advancing idx.
                        if (raw[j] != (byte)'d') { SkipValue(raw, ref j); continue; }
                        j++;
                        while (raw[j] != (byte)'e')
                        {
                            string fk = ReadText(raw, ref j);
                            // ReadInt throws when length is not a bencode integer.
                            if (fk == "length") len = ReadInt(raw, ref j);
                            else if (fk == "path" && raw[j] == (byte)'l')
                            {
                                j++; var parts = new List<string>();
                                while (raw[j] != (byte)'e') parts.Add(ReadText(raw, ref j));
                                // Path components become one relative path, e.g.
                                // ["data","enus","x.mpq"] gives "data/enus/x.mpq".
                                j++; rel = string.Join("/", parts.ToArray());
                            }
                            else SkipValue(raw, ref j);
                        }
                        // Consumes the 'e' that closes this file's dictionary.
                        j++;
                        // Entries without a positive length or a path are not listed but still use
                        // up an index, so later indices keep their positions.
                        if (len > 0 && rel.Length > 0) files.Add(new TorrentFile { Index = idx, Length = len, Rel = rel });
                        idx++;
                    }
                    // Returns right after the files list; keys after it in info are never read.
                    return files;
                }
                SkipValue(raw, ref j);
            }
            return files;
        }

        /// <summary>
        /// Scans the top-level dictionary for the "info" key and returns the offset where its value
        /// begins; i is left at that same offset.
        /// </summary>
        private static int FindInfoValue(byte[] raw, ref int i)
        {
            // A file that does not open with a dictionary cannot be a torrent, so parsing stops at
            // once.
            if (raw[i] != (byte)'d') throw new Exception("torrent");
            i++;
            while (raw[i] != (byte)'e')
            {
                string key = ReadText(raw, ref i);
                if (key == "info") return i;
                SkipValue(raw, ref i);
            }
            // A top-level dictionary that ends without an "info" key is rejected.
            throw new Exception("torrent info");
        }

        /// <summary>src → dest sanitized (announce/announce-list); only 'info' raw bytes untouched.</summary>
        public static void WriteSanitizedTorrent(string src, string dest)
        {
            // The output can only be as long as the input or shorter, so the stream starts at the
            // input size.
            byte[] raw = File.ReadAllBytes(src);
            var ms = new MemoryStream(raw.Length);
            int i = 0;
            // Only the first top-level value is rewritten; any bytes after it are not copied.
            RewriteValue(raw, ref i, ms);
            File.WriteAllBytes(dest, ms.ToArray());
        }

        /// <summary>
        /// Re-encodes one bencode value at i and leaves i just past it. Dictionaries and lists
        /// recurse, integers are copied as they are, and strings may lose trailing whitespace.
        /// </summary>
        private static void RewriteValue(byte[] raw, ref int i, MemoryStream ms)
        {
            byte t = raw[i];
            if (t == (byte)'d')
            {
                ms.WriteByte((byte)'d'); i++;
                while (raw[i] != (byte)'e')
                {
                    // s marks the key's length prefix so the key goes out with its original bytes.
                    int s = i; string key = ReadText(raw, ref i);
                    WriteBytes(raw, s, i - s, ms);
                    // SkipValue measures the whole info value, and that byte span is written
                    // unchanged without being parsed again.
                    if (key == "info") { int infoStart = i; SkipValue(raw, ref i); ms.Write(raw, infoStart, i - infoStart); }
                    else RewriteValue(raw, ref i, ms);
                }
                ms.WriteByte((byte)'e'); i++;
                return;
            }
            if (t == (byte)'l')
            {
                ms.WriteByte((byte)'l'); i++;
                while (raw[i] != (byte)'e') RewriteValue(raw, ref i, ms);
                ms.WriteByte((byte)'e'); i++;
                return;
            }
            if (t == (byte)'i')
            {
                // An integer is copied from 'i' through its closing 'e' with no reformatting.
                int e = Array.IndexOf(raw, (byte)'e', i);
                WriteBytes(raw, i, (e + 1) - i, ms);
                i = e + 1; return;
            }
            // Any other byte starts a string: the digits before ':' give its length.
            int c = Array.IndexOf(raw, (byte)':', i);
            int len = int.Parse(Encoding.ASCII.GetString(raw, i, c - i), CultureInfo.InvariantCulture);
            int body = c + 1;
            // This applies to any string outside info that starts with one of these schemes, at
            // any depth and under any key. len > 6 requires text after the shortest scheme.
            bool isUrl = len > 6
                && (StartsWith(raw, body, "http://") || StartsWith(raw, body, "https://")
                    || StartsWith(raw, body, "udp://") || StartsWith(raw, body, "tcp://"));
            // Trim trailing whitespace on URL strings only, bounded by the string's own length.
            int trim = 0;
            if (isUrl)
                while (trim < len) { byte b = raw[body + len - 1 - trim]; if (b == 13 || b == 10 || b == 32 || b == 9) trim++; else break; }
            int effective = len - trim;
            byte[] hdr = Encoding.ASCII.GetBytes(effective.ToString(CultureInfo.InvariantCulture) + ":");
            ms.Write(hdr, 0, hdr.Length);
            ms.Write(raw, body, effective);
            // The input advances by the original length, so trimmed bytes are skipped rather than
            // read as the next value.
            i = body + len;
        }

        private static bool StartsWith(byte[] raw, int at, string ascii)
        {
            // A prefix that would run past the array counts as no match rather than throwing.
            if (at + ascii.Length > raw.Length) return false;
            for (int k = 0; k < ascii.Length; k++) if (raw[at + k] != (byte)ascii[k]) return false;
            return true;
        }

        private static void WriteBytes(byte[] raw, int at, int len, MemoryStream ms) { ms.Write(raw, at, len); }

        /// <summary>
        /// Decoded as UTF-8; callers compare keys like "info" and "files" with ordinal equality.
        /// </summary>
        private static string ReadText(byte[] raw, ref int i) { return Encoding.UTF8.GetString(ReadRawString(raw, ref i)); }

        /// <summary>
        /// Returns the bytes of a string at i, using its "&lt;length&gt;:" prefix, and moves i past
        /// them. Malformed or truncated input throws from parsing or copying.
        /// </summary>
        private static byte[] ReadRawString(byte[] raw, ref int i)
        {
            int c = Array.IndexOf(raw, (byte)':', i);
            int len = int.Parse(Encoding.ASCII.GetString(raw, i, c - i), CultureInfo.InvariantCulture);
            i = c + 1;
            var outv = new byte[len];
            Buffer.BlockCopy(raw, i, outv, 0, len);
            i += len;
            return outv;
        }

        /// <summary>
        /// Example: "i4096e" returns 4096 and leaves i on the byte after 'e'.
        /// </summary>
        private static long ReadInt(byte[] raw, ref int i)
        {
            if (raw[i] != (byte)'i') throw new Exception("torrent int");
            int e = Array.IndexOf(raw, (byte)'e', i);
            long v = long.Parse(Encoding.ASCII.GetString(raw, i + 1, e - i - 1), CultureInfo.InvariantCulture);
            i = e + 1;
            return v;
        }

        /// <summary>
        /// Moves i past one value of any type without copying it. RewriteValue uses it to measure
        /// the raw info span, and the readers use it to pass over keys they ignore.
        /// </summary>
        private static void SkipValue(byte[] raw, ref int i)
        {
            byte t = raw[i];
            // Dictionaries and lists are both skipped item by item until their 'e'. Dictionary
            // keys are strings, so they are skipped the same way.
            if (t == (byte)'d' || t == (byte)'l')
            {
                i++;
                while (raw[i] != (byte)'e') SkipValue(raw, ref i);
                i++;
                return;
            }
            // An integer ends at the next 'e'.
            if (t == (byte)'i') { i = Array.IndexOf(raw, (byte)'e', i) + 1; return; }
            ReadRawString(raw, ref i);
        }

        /// <summary>
        /// Client root (where wow.exe lives) → the --dir aria2c downloads into: one level up
        /// when the root is named like FolderName, otherwise the root itself.
        /// </summary>
        public static string DownloadDirFor(string wowRoot)
        {
            // Null or empty input comes back unchanged, the same as ResolveClientRoot.
            if (string.IsNullOrEmpty(wowRoot)) return wowRoot;
            // Trailing separators are removed so a root ending in '\' still yields its folder
            // name.
            string trimmed = wowRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string leaf = Path.GetFileName(trimmed);
            // Root named like the download folder: the download dir is one level up.
            if (string.Equals(leaf, FolderName, StringComparison.OrdinalIgnoreCase))
            {
                string up = Path.GetDirectoryName(trimmed);
                // A bare relative folder name has an empty parent, so the root itself is returned
                // instead.
                if (!string.IsNullOrEmpty(up)) return up;
            }
            return wowRoot;
        }

        // interface/loginui.lua: accepted at >= 20000 bytes, or at >= 8000 bytes when it
        // contains both "SceneList" and a ["ServerList"] entry.
        public static bool LoginUiAcceptable(string path)
        {
            try
            {
                // A missing path is rejected before FileInfo is built.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                var fi = new FileInfo(path);
                // Below 8000 bytes the file is rejected without being read.
                if (fi.Length < 8000L) return false;
                // At 20000 bytes or more it is accepted without reading the content.
                if (fi.Length >= 20000L) return true;
                // Only files from 8000 to 19999 bytes are read. Example: a 12000-byte file with
                // both markers passes, and one missing either marker fails.
                string body = File.ReadAllText(path);
                return body.IndexOf("SceneList", StringComparison.Ordinal) >= 0
                    && body.IndexOf("[\"ServerList\"]", StringComparison.Ordinal) >= 0;
            }
            catch { return false; }
        }
    }
}
