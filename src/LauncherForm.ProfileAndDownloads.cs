/*
 * Loads a signed build profile, either from embedded resources or from a server, and checks it
 * with an RSA public key. It also checks that install and delta manifests belong to the active
 * profile. Files are downloaded into a resumable ".partial" file, and the retry rules treat
 * dropped connections differently from other failures. Add-on zips are unpacked into a temporary
 * folder and installed by locating their .toc files. A separate zip is copied into the client
 * root, and interface overrides are written to or removed from the loose folder and the per-locale
 * Data folders. The profile fields are written both on worker threads and inside UI callbacks
 * queued with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Reflection;
using System.Threading;
using System.IO.Compression;
namespace NorsaTra
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Reads the embedded profile JSON and its detached signature text. It verifies them
        /// through ReadSignedManifest with the key from LoadPublicPem, and parses only what that
        /// call returns.
        /// </summary>
        private ForeverBuildProfile LoadBundledForeverProfile()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var payload = assembly.GetManifestResourceStream("NorsaTra.forever-build.json"))
            using (var sigReader = new StreamReader(assembly.GetManifestResourceStream("NorsaTra.forever-build.json.sig")))
            using (var envelope = new MemoryStream())
            {
                // The payload is copied byte for byte into memory because the signature check
                // needs the exact resource bytes as an array.
                payload.CopyTo(envelope);
                return ForeverBuildProfile.Parse(ReadSignedManifest(
                    envelope.ToArray(),
                    sigReader.ReadToEnd(),
                    LoadPublicPem()));
            }
        }

        /// <summary>
        /// Fetches the profile from the fixed server location and verifies it with the given key.
        /// </summary>
        internal static ForeverBuildProfile GetLiveForeverProfile(string publicPem)
        {
            return ReadForeverProfile(
                "https://wow.launcher.example/client/downloads/forever-build.json",
                publicPem);
        }

        /// <summary>
        /// Downloads the envelope, then the signature from the same URL with ".sig" appended,
        /// decoding the signature as UTF-8 text. Parsing happens only after ReadSignedManifest
        /// returns. Download or verification exceptions propagate to the caller.
        /// </summary>
        internal static ForeverBuildProfile ReadForeverProfile(
            string url,
            string publicPem)
        {
            var envelope = LauncherSelfUpdate.DownloadEnvelope(url);
            var signature = Encoding.UTF8.GetString(
                LauncherSelfUpdate.DownloadEnvelope(url + ".sig"));
            return ForeverBuildProfile.Parse(
                ReadSignedManifest(envelope, signature, publicPem));
        }

        /// <summary>
        /// Blocks the calling thread while it fetches. On success it replaces ForeverProfile and
        /// posts the label and locale-combo refresh to the UI thread. On failure it keeps the
        /// previous profile, marks it offline and logs the error. It never throws.
        /// </summary>
        private void RefreshForeverProfileForOperation()
        {
            SetStatus(T["status_forever_profile"]);
            try
            {
                ForeverProfile = GetLiveForeverProfile(LoadPublicPem());
                ForeverProfileOnline = true;
                // Controls may only be touched on the UI thread. The lambda reads ForeverProfile
                // when it runs, not when it is queued.
                BeginInvoke((Action)(() =>
                {
                    LblActiveClient.Text = ForeverProfile.Build;
                    FillForeverLocaleCombo();
                }));
            }
            catch (Exception ex)
            {
                ForeverProfileOnline = false;
                LogSync("forever-profile-refresh", ex);
            }
        }

        /// <summary>
        /// Sets the loading flag and redraws the play controls, then fetches on a thread-pool
        /// thread. If the fetch fails, the UI callback keeps whatever ForeverProfile already holds
        /// and logs it as the bundled profile, so ForeverProfile must already be set before this
        /// runs.
        /// </summary>
        private void LoadRemoteForeverProfile()
        {
            ForeverProfileLoading = true;
            ApplyPlayChrome();
            ThreadPool.QueueUserWorkItem(delegate
            {
                ForeverBuildProfile profile = null;
                // A failed fetch only leaves profile null. The callback below still runs, so the
                // loading flag is always cleared.
                try { profile = GetLiveForeverProfile(LoadPublicPem()); }
                catch (Exception ex) { LogSync("forever-profile-bundled", ex); }
                try
                {
                    // The handle check skips the callback once the form is gone. The catch covers
                    // the form closing between that check and BeginInvoke.
                    if (IsHandleCreated) BeginInvoke((Action)delegate
                    {
                        if (profile != null) ForeverProfile = profile;
                        // The online flag records only whether this fetch succeeded, not which
                        // profile is now active.
                        ForeverProfileOnline = profile != null;
                        ForeverProfileLoading = false;
                        LblActiveClient.Text = ForeverProfile.Build;
                        FillForeverLocaleCombo();
                        LogT12("Forever build " + ForeverProfile.Build
                            + (ForeverProfileOnline
                                ? " (signed server profile)" : " (signed bundled profile)"));
                        ApplyPlayChrome();
                        // The first-run setup opens at most once, and only when the form is
                        // visible and no other operation is busy.
                        if (!ForeverSetupSeen && Visible && !Busy) ShowForeverSetup();
                    });
                }
                catch (InvalidOperationException) { /* form closed */ }
            });
        }

        /// <summary>
        /// Chooses InstallUrl when install is true and DeltaUrl otherwise. It falls back to
        /// ForeverProfile when no profile is passed, and fetches with a 90000 ms timeout.
        /// </summary>
        private Dictionary<string, object> LoadForeverPayload(bool install,
            ForeverBuildProfile profile = null)
        {
            profile = profile ?? ForeverProfile;
            var payload = GetSignedManifest(
                install ? profile.InstallUrl : profile.DeltaUrl,
                LoadPublicPem(),
                90000
            );
            // Rejects a manifest whose build differs from the profile or whose product is not
            // "wowf". The kind is checked only for installs, so a delta manifest passes with any
            // kind. For example, a payload with build "1.2" against a profile with build "1.3"
            // throws.
            if (Str(payload, "build") != profile.Build
                || Str(payload, "product") != "wowf"
                || (install && Str(payload, "kind") != "forever-cdn-install")) {
                throw new Exception(T["err_forever_build"]);
            }
            return payload;
        }

        /// <summary>
        /// Numeric dotted compare, e.g. "72.10.36" vs "74.36.95".
        /// Returns &lt;0 if a&lt;b, 0 if equal, &gt;0 if a&gt;b.
        /// </summary>
        private static int CompareDottedVersion(string a, string b)
        {
            var pa = ParseDottedVersion(a);
            var pb = ParseDottedVersion(b);
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int va = i < pa.Length ? pa[i] : 0;
                int vb = i < pb.Length ? pb[i] : 0;
                if (va != vb)
                    return va.CompareTo(vb);
            }
            return 0;
        }

        /// <summary>
        /// Turns a version string into integer parts. Null, empty or all-non-numeric input becomes
        /// the single part 0.
        /// </summary>
        private static int[] ParseDottedVersion(string s)
        {
            if (string.IsNullOrEmpty(s))
                return new int[] { 0 };
            // Splitting also on '-' and space, and dropping non-numeric pieces, means "1.2-beta.3"
            // becomes [1, 2, 3]. Text parts are ignored rather than counted as zero.
            string[] parts = s.Trim().Split(new char[] { '.', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var list = new List<int>();
            for (int i = 0; i < parts.Length; i++)
            {
                int v;
                if (int.TryParse(parts[i], out v))
                    list.Add(v);
            }
            if (list.Count == 0)
                return new int[] { 0 };
            return list.ToArray();
        }

        /// <summary>
        /// Walks the whole InnerException chain, so a drop wrapped in another exception is still
        /// recognized. It returns true on the first level that matches a fixed set of socket error
        /// codes, one of the listed WebException statuses, or a known message fragment.
        /// </summary>
        private static bool IsTransportDrop(Exception ex)
        {
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
            {
                var sock = cur as System.Net.Sockets.SocketException;
                if (sock != null)
                {
                    int c = sock.ErrorCode;
                    if (c == 10054 || c == 10060 || c == 10053 || c == 10004 || c == 995)
                        return true;
                }
                var web = cur as System.Net.WebException;
                if (web != null
                    && (web.Status == System.Net.WebExceptionStatus.Timeout
                        || web.Status == System.Net.WebExceptionStatus.ConnectionClosed
                        || web.Status == System.Net.WebExceptionStatus.ReceiveFailure
                        || web.Status == System.Net.WebExceptionStatus.RequestCanceled
                        || web.Status == System.Net.WebExceptionStatus.SendFailure
                        || web.Status == System.Net.WebExceptionStatus.ConnectFailure
                        || web.Status == System.Net.WebExceptionStatus.KeepAliveFailure
                        || web.Status == System.Net.WebExceptionStatus.PipelineFailure))
                    return true;
                // The message fragments catch drops raised by exception types that carry no socket
                // code or web status.
                string msg = cur.Message ?? "";
                if (msg.IndexOf("WSACancelBlockingCall", StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("transport connection", StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("forcibly closed", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The transport-drop check runs first and its list includes Timeout. Any exception that
        /// matches neither rule is returned unchanged, keeping its type and stack.
        /// </summary>
        private Exception TranslateNetError(Exception ex)
        {
            if (IsTransportDrop(ex))
                return new Exception(T["err_http_interrupted"]);
            var web = ex as System.Net.WebException;
            if (web != null && web.Status == System.Net.WebExceptionStatus.Timeout)
                return new Exception(T["err_http_timeout"]);
            return ex;
        }

        /// <summary>
        /// Uses the default 90000 ms timeout.
        /// </summary>
        internal static byte[] DownloadBytes(string url)
        {
            return DownloadBytes(url, 90000);
        }

        /// <summary>
        /// Buffers the whole response body in memory, so it is meant for small documents such as
        /// manifests and signatures.
        /// </summary>
        private static byte[] DownloadBytes(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.UserAgent = Ua;
            req.AllowAutoRedirect = true;
            // Both the connect and read/write timeouts have a floor of 5000 ms. For example,
            // passing 1000 results in 5000 for each.
            if (timeoutMs < 5000)
                timeoutMs = 5000;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            {
                if (stream == null)
                    throw new Exception("Empty response: " + url);
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Accepts only an existing file of at least 512 KiB (524288 bytes) whose first byte is
        /// 'd'. Any I/O error returns false.
        /// </summary>
        private static bool UsableTorrentFile(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length < 512 * 1024L)
                    return false;
                using (var fs = File.OpenRead(path))
                    return fs.ReadByte() == 'd';
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes a marker holding the current UTC time in round-trip format, but only when
        /// HdTorrentLayout reports neither HasAria nor ArchivesShort. Every failure is swallowed,
        /// so callers cannot tell whether the marker was written.
        /// </summary>
        private void TryWriteHdVerifiedMarker(string wowRoot)
        {
            try
            {
                if (string.IsNullOrEmpty(wowRoot))
                    return;
                if (HdTorrentLayout.HasAria(wowRoot) || HdTorrentLayout.ArchivesShort(wowRoot))
                    return;
                File.WriteAllText(
                    Path.Combine(wowRoot, HdTorrentLayout.MarkerName),
                    DateTime.UtcNow.ToString("o"));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends one line per call with a UTC timestamp, the location tag and the full exception
        /// text. It then trims the log file, and every failure is ignored.
        /// </summary>
        private void LogSync(string where, Exception ex)
        {
            try
            {
                string path = Path.Combine(AppDataDir, "sync.log");
                string line = DateTime.UtcNow.ToString("o") + " " + where + " " + (ex == null ? "" : ex.ToString());
                // Cutting to 2000 characters happens before newlines become " | ", so a written
                // entry can be somewhat longer than 2000.
                if (line.Length > 2000)
                    line = line.Substring(0, 2000);
                // Carriage returns become spaces and line feeds become " | ", so each entry stays
                // on one physical line.
                File.AppendAllText(path, line.Replace("\r", " ").Replace("\n", " | ") + "\n", Encoding.UTF8);

                var fi = new FileInfo(path);
                // Once the file passes 200 KiB (204800 bytes), it is rewritten with only its last
                // 81920 characters. The cut can fall in the middle of an entry.
                if (fi.Length > 200 * 1024)
                {
                    string all = File.ReadAllText(path, Encoding.UTF8);
                    if (all.Length > 80 * 1024)
                        all = all.Substring(all.Length - 80 * 1024);
                    File.WriteAllText(path, all, Encoding.UTF8);
                }
            }
            catch
            {
                // best-effort log
            }
        }

        private void DownloadFile(string url, string destPath)
        {
            DownloadFile(url, destPath, null);
        }

        /// <summary>
        /// Resumes into destPath plus ".partial" and renames to destPath only after a complete
        /// transfer. It makes up to six attempts, and a "CANCELLED" message is rethrown at once.
        /// </summary>
        private void DownloadFile(string url, string destPath, Action<long, long> onProgress)
        {
            string dir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            string tmp = destPath + ".partial";
            long existing = 0;
            if (File.Exists(tmp))
            {
                try
                {
                    existing = new FileInfo(tmp).Length;
                    // A partial file smaller than 8 MiB is deleted and the download restarts from
                    // zero. A 3 MB leftover is discarded, while a 20 MB leftover is resumed.
                    if (existing > 0 && existing < 8 * 1024 * 1024)
                    {
                        File.Delete(tmp);
                        existing = 0;
                    }
                }
                catch
                {
                    existing = 0;
                }
            }
            Exception lastError = null;
            int transportTries = 0;
            for (int attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    DownloadFileOnce(url, destPath, tmp, ref existing, onProgress);
                    return;
                }
                catch (Exception ex)
                {
                    // Cancellation bypasses both retry counters and the backoff.
                    if (ex.Message == "CANCELLED")
                        throw;
                    bool drop = IsTransportDrop(ex);
                    lastError = TranslateNetError(ex);
                    // A failure that is not a drop deletes the partial file and restarts from
                    // zero. The cut-off uses the overall attempt index, so after drop, drop,
                    // non-drop the non-drop falls on attempt 2 and the loop stops.
                    if (!drop)
                    {
                        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                        existing = 0;
                        if (attempt >= 2)
                            break;
                    }
                    else
                    {
                        // A dropped connection keeps the partial file and resumes from its current
                        // length. The fifth drop ends the loop.
                        transportTries++;
                        try { if (File.Exists(tmp)) existing = new FileInfo(tmp).Length; } catch { }
                        if (transportTries >= 5)
                            break;
                    }
                    // Backoff grows linearly: 800 ms after attempt 0, 1600 ms after attempt 1, up
                    // to 4800 ms after attempt 5.
                    Thread.Sleep(800 * (attempt + 1));
                }
            }
            // Throws the translated last error. The generic message is used only if no attempt
            // ever caught an exception.
            throw lastError ?? new Exception("Download failed: " + url);
        }

        /// <summary>
        /// Makes one request, ranged from existing when that is positive, and streams the body into
        /// tmp. It updates existing by reference whenever the partial file is discarded, so
        /// DownloadFile sees the new length.
        /// </summary>
        private void DownloadFileOnce(string url, string destPath, string tmp, ref long existing, Action<long, long> onProgress)
        {
            ServicePointManager.Expect100Continue = false;
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.UserAgent = Ua;
            req.AllowAutoRedirect = true;
            // The request allows 300000 ms for the response and 180000 ms for each read or write.
            req.Timeout = 300000;
            req.ReadWriteTimeout = 180000;
            req.KeepAlive = false;
            if (existing > 0)
                req.AddRange(existing);

            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (System.Net.WebException ex)
            {
                // If the ranged request fails, the partial file is dropped and one full request is
                // sent. Errors from that fresh request propagate. A drop (IsTransportDrop) is
                // rethrown instead, so DownloadFile keeps the partial file and resumes later.
                if (existing <= 0 || IsTransportDrop(ex))
                    throw;
                try { File.Delete(tmp); } catch { }
                existing = 0;
                req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.UserAgent = Ua;
                req.AllowAutoRedirect = true;
                req.Timeout = 300000;
                req.ReadWriteTimeout = 180000;
                req.KeepAlive = false;
                resp = (HttpWebResponse)req.GetResponse();
            }
            // Large catalog zips can take many minutes; do not use request-level
            // timeout once the response stream is open (per-read timeout only).
            try { req.Timeout = System.Threading.Timeout.Infinite; } catch { }
            using (resp)
            using (var stream = resp.GetResponseStream())
            using (var fs = new FileStream(tmp, existing > 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Seek(0, SeekOrigin.End);
                try
                {
                    if (stream != null)
                        stream.ReadTimeout = 180000;
                }
                catch { }
                // A 206 response reports only the remaining bytes, so the total adds the existing
                // count. For example, 10 MB already on disk plus 30 MB remaining gives 40 MB. A
                // 200 reply to a ranged request means the range was ignored, so the file is
                // truncated and the count restarts.
                long total = resp.ContentLength;
                if (resp.StatusCode == System.Net.HttpStatusCode.PartialContent && existing > 0 && total >= 0)
                    total = existing + total;
                else if (existing > 0 && resp.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    fs.SetLength(0);
                    existing = 0;
                    total = resp.ContentLength;
                }
                // A ContentLength of -1 leaves total negative. Progress then reports done as both
                // values, and the completeness check below is skipped.
                long done = existing;
                byte[] buf = new byte[65536];
                while (true)
                {
                    // Xfer.WaitIfPaused is called before every 64 KiB chunk.
                    Xfer.WaitIfPaused();
                    if (stream == null)
                        break;
                    int read;
                    try
                    {
                        read = stream.Read(buf, 0, buf.Length);
                    }
                    catch (Exception)
                    {
                        // Flushing before rethrowing keeps the bytes already received in the
                        // partial file, so a drop can resume from its length.
                        try { fs.Flush(); } catch { }
                        throw;
                    }
                    if (read <= 0)
                        break;
                    fs.Write(buf, 0, read);
                    done += read;
                    if (onProgress != null)
                        onProgress(done, total > 0 ? total : done);
                }
                // This message matches none of IsTransportDrop's rules, so DownloadFile treats a
                // short body as a hard failure and deletes the partial file.
                if (total > 0 && done < total)
                    throw new Exception("Incomplete download (" + done + "/" + total + ")");
            }

            // The rename happens only after the file streams are disposed. Any existing
            // destination file is replaced.
            if (File.Exists(destPath))
                File.Delete(destPath);
            File.Move(tmp, destPath);
        }

        /// <summary>
        /// Strips either header/footer pair and all whitespace, then base64-decodes the rest into
        /// the XML key form that FromXmlString reads. It then verifies an RSA SHA-256 signature
        /// over the raw bytes. Malformed base64 or key XML throws instead of returning false.
        /// </summary>
        private static bool VerifySignature(byte[] data, string sigB64, string publicPem)
        {
            string b64 = publicPem
                .Replace("-----BEGIN NORSATRA RSA PUBLIC KEY-----", "")
                .Replace("-----END NORSATRA RSA PUBLIC KEY-----", "")
                .Replace("-----BEGIN PUBLIC KEY-----", "")
                .Replace("-----END PUBLIC KEY-----", "")
                .Replace("\r", "")
                .Replace("\n", "")
                .Replace(" ", "");
            string xml = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(xml);
                byte[] sig = Convert.FromBase64String(sigB64);
                return rsa.VerifyData(
                    data,
                    CryptoConfig.MapNameToOID("SHA256"),
                    sig);
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters.
        /// </summary>
        internal static string Sha256File(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder(h.Length * 2);
                for (int i = 0; i < h.Length; i++)
                    sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Requires a file of at least four bytes whose first two bytes match the fixed pair. A
        /// missing path or any I/O error returns false.
        /// </summary>
        private static bool LooksLikeZip(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return false;
                using (var fs = File.OpenRead(path))
                    return fs.Length >= 4 && fs.ReadByte() == 0x50 && fs.ReadByte() == 0x4B;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts a single folder name of 1 to 80 characters other than "." or "..". Path
        /// separators are invalid file-name characters, so a name can never contain a path.
        /// </summary>
        private static bool IsAddonFolderName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 80)
                return false;
            if (name == "." || name == "..")
                return false;
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Normalizes slashes and matches a Libs segment at the start or in the middle, ignoring
        /// case. "MyAddon\Libs\LibStub" matches, but "MyAddon\Libs" does not, because that text has
        /// no trailing separator.
        /// </summary>
        private static bool TocIsNestedLib(string relDir)
        {
            if (string.IsNullOrEmpty(relDir))
                return false;
            string n = relDir.Replace('/', '\\');
            return n.IndexOf("\\Libs\\", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("\\libs\\", StringComparison.OrdinalIgnoreCase) >= 0
                || n.StartsWith("Libs\\", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("libs\\", StringComparison.OrdinalIgnoreCase);
        }

        private static int ExpandCatalogZip(string zipPath, string addOnsRoot, string packId)
        {
            // Installs with no allow-list fallback and no file id marker.
            return ExpandCatalogZip(zipPath, addOnsRoot, packId, null, null);
        }

        private static int ExpandCatalogZip(string zipPath, string addOnsRoot, string packId,
            string[] allowedFolders)
        {
            // Installs with the allow-list fallback but no file id marker.
            return ExpandCatalogZip(zipPath, addOnsRoot, packId, allowedFolders, null);
        }

        /// <summary>
        /// Writes ".idn-pack" with packId, or an empty string when packId is null. It writes
        /// ".idn-file" only when fileId parses as a positive long, so " 0042 " is stored as "42"
        /// and "0" or "abc" writes nothing. Each write fails independently and silently.
        /// </summary>
        private static void WritePackMarkers(string dest, string packId, string fileId)
        {
            try
            {
                File.WriteAllText(Path.Combine(dest, ".idn-pack"), packId ?? "");
            }
            catch
            {
            }
            long fid;
            if (string.IsNullOrEmpty(fileId) || !long.TryParse(fileId.Trim(), out fid) || fid <= 0)
                return;
            try
            {
                File.WriteAllText(Path.Combine(dest, ".idn-file"), fid.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Extracts into a unique temporary folder and installs one add-on per qualifying .toc. It
        /// returns how many folders were replaced, or 0 when the zip path is missing. The temporary
        /// folder is removed in the finally block even when an exception aborts the install, but
        /// folders already replaced stay in place.
        /// </summary>
        private static int ExpandCatalogZip(string zipPath, string addOnsRoot, string packId,
            string[] allowedFolders, string fileId)
        {
            if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath))
                return 0;
            string tmp = Path.Combine(Path.GetTempPath(), "idn-cat-" + Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(tmp);
            int installed = 0;
            try
            {
                ZipFile.ExtractToDirectory(zipPath, tmp);
                // The trailing separator stops the prefix test from accepting a sibling folder
                // whose name merely starts with the temporary folder's name.
                string extractRoot = Path.GetFullPath(tmp).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var tocs = Directory.GetFiles(tmp, "*.toc", SearchOption.AllDirectories);
                Directory.CreateDirectory(addOnsRoot);
                var installedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < tocs.Length; i++)
                {
                    string toc = Path.GetFullPath(tocs[i]);
                    if (!toc.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Zip-slip blocked: " + tocs[i]);
                    string srcDir = Path.GetDirectoryName(toc);
                    string parentName = Path.GetFileName(srcDir);
                    string tocBase = Path.GetFileNameWithoutExtension(toc);
                    // A suffixed .toc maps to its folder. "Foo/Foo_Mainline.toc" gives parentName
                    // "Foo" and tocBase "Foo_Mainline", which starts with "Foo_", so the target
                    // becomes "Foo".
                    if (tocBase.StartsWith(parentName + "_", StringComparison.OrdinalIgnoreCase))
                        tocBase = parentName;

                    // relDir is relative to the extraction root and empty for a .toc at the root.
                    string relDir = srcDir.Length > extractRoot.Length
                        ? srcDir.Substring(extractRoot.Length)
                        : "";
                    if (TocIsNestedLib(relDir))
                        continue;
                    // Skips a secondary .toc such as "Foo/Bar.toc" when "Foo/Foo.toc" exists, so
                    // the folder is installed once under its own name.
                    if (!string.Equals(parentName, tocBase, StringComparison.OrdinalIgnoreCase)
                        && File.Exists(Path.Combine(srcDir, parentName + ".toc")))
                        continue;

                    if (!IsAddonFolderName(tocBase) || IsProtectedAddon(tocBase))
                        continue;
                    // Duplicate names are compared ignoring case, and only the first .toc returned
                    // by GetFiles wins.
                    if (!installedFolders.Add(tocBase))
                        continue;

                    // The destination is named after tocBase, not the source folder.
                    // "Foo_Mainline" inside "Foo" therefore lands in AddOns\Foo.
                    string dest = Path.Combine(addOnsRoot, tocBase);
                    ReplaceAddonFolder(srcDir, dest, packId, fileId);
                    installed++;
                }
                // The fallback runs only when no .toc installed anything. For each allowed name it
                // takes the first directory with that name anywhere in the extraction.
                if (installed < 1 && allowedFolders != null)
                {
                    for (int i = 0; i < allowedFolders.Length; i++)
                    {
                        string folder = allowedFolders[i];
                        if (!IsAddonFolderName(folder) || IsProtectedAddon(folder))
                            continue;
                        var dirs = Directory.GetDirectories(tmp, folder, SearchOption.AllDirectories);
                        if (dirs.Length < 1)
                            continue;
                        string dest = Path.Combine(addOnsRoot, folder);
                        ReplaceAddonFolder(dirs[0], dest, packId, fileId);
                        installed++;
                    }
                }
            }
            finally
            {
                try { Directory.Delete(tmp, true); } catch { }
            }
            return installed;
        }

        /// <summary>
        /// Installs a single add-on under expectedName whatever the source folder is called. Pack
        /// markers are not written.
        /// </summary>
        private static void ExpandAddonZipSafe(string zipPath, string addOnsRoot, string expectedName)
        {
            string dest = Path.Combine(addOnsRoot, expectedName);
            string tmp = Path.Combine(Path.GetTempPath(), "idn-addon-" + Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(tmp);
            try
            {
                ZipFile.ExtractToDirectory(zipPath, tmp);
                string src = Path.Combine(tmp, expectedName);
                // Looks for a top-level folder named expectedName first, then the sole top-level
                // folder, then the folder of the first matching .toc anywhere in the zip.
                if (!Directory.Exists(src))
                {
                    var dirs = Directory.GetDirectories(tmp);
                    if (dirs.Length == 1)
                        src = dirs[0];
                    else
                    {
                        var toc = Directory.GetFiles(tmp, expectedName + ".toc", SearchOption.AllDirectories);
                        if (toc.Length > 0)
                            src = Path.GetDirectoryName(toc[0]);
                    }
                }

                if (!Directory.Exists(src))
                    throw new Exception("Zip does not contain addon folder " + expectedName);
                string extractRoot = Path.GetFullPath(tmp).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Every extracted file is checked against the extraction root before anything
                // under addOnsRoot is touched.
                foreach (var file in Directory.GetFiles(tmp, "*", SearchOption.AllDirectories))
                {
                    string full = Path.GetFullPath(file);
                    if (!full.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Zip-slip blocked: " + file);
                }
                Directory.CreateDirectory(addOnsRoot);
                ReplaceAddonFolder(src, dest, null, null);
            }
            finally
            {
                try { Directory.Delete(tmp, true); } catch { }
            }
        }

        /// <summary>
        /// Copies extracted files into the client root, overwriting existing ones. Files are
        /// checked and copied one at a time, so a rejected path stops the copy with earlier files
        /// already written.
        /// </summary>
        private static void ExpandWorgoblinZipSafe(string zipPath, string wowRoot)
        {
            string tmp = Path.Combine(Path.GetTempPath(), "idn-worg-" + Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(tmp);
            try
            {
                ZipFile.ExtractToDirectory(zipPath, tmp);
                string extractRoot = Path.GetFullPath(tmp).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (var file in Directory.GetFiles(tmp, "*", SearchOption.AllDirectories))
                {
                    string full = Path.GetFullPath(file);
                    if (!full.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Zip-slip blocked: " + file);
                    string rel = full.Substring(extractRoot.Length).Replace('\\', '/');
                    // The relative path uses forward slashes before the allow-list check and the
                    // prefix remapping below.
                    if (!IsAllowedWorgoblinPath(rel))
                        throw new Exception("Unexpected worgoblin path: " + rel);
                    // The zip's root executable entry is never copied.
                    if (string.Equals(rel, "Wow.exe", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Entries under WorgoblinZipPrefix are moved into Data/WorgoblinMpqName/. For
                    // example, the prefix followed by "Interface/X.lua" becomes "Data/" +
                    // WorgoblinMpqName + "/Interface/X.lua".
                    if (rel.StartsWith(WorgoblinZipPrefix, StringComparison.OrdinalIgnoreCase))
                        rel = "Data/" + WorgoblinMpqName + "/" + rel.Substring(WorgoblinZipPrefix.Length);
                    if (!IsSafeRelative(rel, wowRoot))
                        throw new Exception("Unsafe client path: " + rel);
                    string target = Path.Combine(wowRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(full, target, true);
                }
            }
            finally
            {
                try { Directory.Delete(tmp, true); } catch { }
            }
        }

        /// <summary>
        /// Removes overlay interface folders from the loose Interface folder, from each locale
        /// folder's WorgoblinMpqName-derived folder, and from the Data/WorgoblinMpqName folder.
        /// </summary>
        private static void RemoveHdWorgoblinGlueOverlay(string wowRoot)
        {
            foreach (string sub in new[] { "GLUES", "CharacterFrame", "Icons" })
                TryDeleteDir(Path.Combine(wowRoot, "Interface", sub));

            TryDeleteStockGlueXml(Path.Combine(wowRoot, "Interface", "GlueXML"));

            string dataDir = Path.Combine(wowRoot, "Data");
            if (Directory.Exists(dataDir))
            {
                foreach (var localeFolder in Directory.GetDirectories(dataDir))
                {
                    string loc = Path.GetFileName(localeFolder);
                    // Only Data subfolders with 4 or 5 characters, no dot and no "patch" prefix
                    // count as locales. "enUS" qualifies, while "patch-4" and "common.MPQ" do not.
                    if (string.IsNullOrEmpty(loc) || loc.IndexOf('.') >= 0
                        || loc.StartsWith("patch", StringComparison.OrdinalIgnoreCase)
                        || loc.Length < 4 || loc.Length > 5)
                        continue;
                    string locMpq = Path.Combine(localeFolder, LocaleWorgoblinMpqName(loc));
                    foreach (string sub in new[] { "GLUES", "CharacterFrame", "Icons" })
                        TryDeleteDir(Path.Combine(locMpq, "Interface", sub));
                    TryDeleteStockGlueXml(Path.Combine(locMpq, "Interface", "GlueXML"));
                }
            }

            // Here GlueXML is deleted unconditionally, while the loose and locale folders go
            // through the stock-content test. Icons is not removed from this folder.
            string patchIface = Path.Combine(wowRoot, "Data", WorgoblinMpqName, "Interface");
            foreach (string sub in new[] { "GlueXML", "GLUES", "CharacterFrame" })
                TryDeleteDir(Path.Combine(patchIface, sub));
        }

        /// <summary>
        /// Deletes a GlueXML folder only if AccountLogin.lua is at its top level or it holds more
        /// than 8 files counting subfolders. A folder with 3 files and no AccountLogin.lua is kept.
        /// </summary>
        private static void TryDeleteStockGlueXml(string glueDir)
        {
            if (!Directory.Exists(glueDir))
                return;
            if (File.Exists(Path.Combine(glueDir, "AccountLogin.lua"))
                || Directory.GetFiles(glueDir, "*", SearchOption.AllDirectories).Length > 8)
                TryDeleteDir(glueDir);
        }

        /// <summary>
        /// Writes the stock CharacterCreate.lua and the WorgoblinMpqName folder's
        /// CharacterCreate.xml into the WorgoblinMpqName and locale GlueXML folders, creating them
        /// if needed. It then removes the override files.
        /// </summary>
        private static void InstallStockWorgoblinCreate(string wowRoot)
        {
            byte[] stockLua = ReadEmbeddedOrAsset(
                "NorsaTra.stock.CharacterCreate.lua",
                "CharacterCreate.lua",
                "worgoblin_stock");
            string authXml = Path.Combine(wowRoot, "Data", WorgoblinMpqName, "Interface",
                "GlueXML", "CharacterCreate.xml");
            // The XML is read before the loop because its own folder is in the list, so that
            // folder gets rewritten with the same bytes.
            byte[] xmlBytes = File.Exists(authXml) ? File.ReadAllBytes(authXml) : null;

            foreach (string glueDir in EnumWorgoblinGlueXmlDirs(wowRoot, includeLoose: false))
            {
                Directory.CreateDirectory(glueDir);
                if (stockLua != null)
                    File.WriteAllBytes(Path.Combine(glueDir, "CharacterCreate.lua"), stockLua);
                if (xmlBytes != null)
                    File.WriteAllBytes(Path.Combine(glueDir, "CharacterCreate.xml"), xmlBytes);
            }

            string loose = Path.Combine(wowRoot, "Interface", "GlueXML");
            // The loose folder receives only the Lua file, and only if it already exists.
            if (Directory.Exists(loose) && stockLua != null)
                File.WriteAllBytes(Path.Combine(loose, "CharacterCreate.lua"), stockLua);

            StripUnsafeWorgoblinGlue(wowRoot);
        }

        private static void StripUnsafeWorgoblinGlue(string wowRoot)
        {
            // These two files are deleted from every GlueXML folder, including the loose one.
            // Delete failures are ignored.
            string[] unsafeGlueFiles = { "GlueParent.lua", "GlueStrings.lua" };
            foreach (string glueDir in EnumWorgoblinGlueXmlDirs(wowRoot, includeLoose: true))
            {
                foreach (string name in unsafeGlueFiles)
                {
                    string path = Path.Combine(glueDir, name);
                    if (!File.Exists(path))
                        continue;
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the candidate folders in a fixed order: the loose folder when requested, then
        /// the WorgoblinMpqName folder, then one per locale. Paths are returned whether or not they
        /// exist.
        /// </summary>
        private static List<string> EnumWorgoblinGlueXmlDirs(string wowRoot, bool includeLoose)
        {
            var dirs = new List<string>();
            if (includeLoose)
                dirs.Add(Path.Combine(wowRoot, "Interface", "GlueXML"));
            dirs.Add(Path.Combine(wowRoot, "Data", WorgoblinMpqName, "Interface", "GlueXML"));

            string dataDir = Path.Combine(wowRoot, "Data");
            if (Directory.Exists(dataDir))
            {
                foreach (var folder in Directory.GetDirectories(dataDir))
                {
                    string loc = Path.GetFileName(folder);
                    // This uses the same locale filter as RemoveHdWorgoblinGlueOverlay, so both
                    // methods touch the same set of locale folders.
                    if (string.IsNullOrEmpty(loc) || loc.IndexOf('.') >= 0
                        || loc.StartsWith("patch", StringComparison.OrdinalIgnoreCase)
                        || loc.Length < 4 || loc.Length > 5)
                        continue;
                    dirs.Add(Path.Combine(folder, LocaleWorgoblinMpqName(loc),
                        "Interface", "GlueXML"));
                }
            }
            return dirs;
        }
    }
}
