/*
 * Runs aria2c as a loopback JSON-RPC server and sends it commands over HTTP to add, query, pause
 * and remove HTTP or torrent downloads. Start writes a temp conf file, launches the process and
 * polls aria2.getVersion until RPC answers. Every later command goes through Rpc, which puts the
 * secret token in front of the params and returns the result or throws on error. The process
 * handle, port, secret and conf path are shared instance state, so Start must succeed before other
 * calls. Shutdown or Dispose ends the process and deletes the conf. The static EnsureAria2 fetches
 * and unpacks aria2c.exe from a zip when no usable copy exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace NorsaTra
{
    /// <summary>
    /// Drives aria2c (loopback JSON-RPC) for segmented HTTP downloads (+uri)
    /// and torrent downloads. Seeding stops the instant a file finishes.
    /// </summary>
    internal sealed class Aria2Session : IDisposable
    {
        private readonly string _aria2Path;
        /// <summary>
        /// The loopback port goes into the conf, the command line and every Rpc URL; FindFreePort
        /// can supply it.
        /// </summary>
        private readonly int _port;
        /// <summary>
        /// Never null after construction; an empty value makes Rpc send no token.
        /// </summary>
        private readonly string _secret;
        private Process _proc;
        /// <summary>
        /// Set by Start and named after the port; Shutdown deletes the file.
        /// </summary>
        private string _confPath;
        /// <summary>
        /// Makes Dispose run only once; Restart clears it.
        /// </summary>
        private bool _disposed;

        public Aria2Session(string aria2Path, int port, string secret)
        {
            _aria2Path = aria2Path;
            _port = port;
            _secret = secret ?? "";
        }

        public static int FindFreePort()
        {
            // Binding to port 0 lets the OS pick an unused port, and the listener is stopped right
            // away so aria2c can bind it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Start(string downloadDir, Action<string> onStatus)
        {
            Directory.CreateDirectory(downloadDir);
            // A file under 204800 bytes (200 KiB) counts as missing or truncated, the same size
            // EnsureAria2 checks.
            if (!File.Exists(_aria2Path) || new FileInfo(_aria2Path).Length < 204800)
                throw new Exception("aria2c.exe is missing or corrupt");

            // The port in the name keeps sessions on different ports from overwriting each other's
            // conf.
            _confPath = Path.Combine(Path.GetTempPath(), "idn-aria2-" + _port + ".conf");
            StringBuilder conf = new StringBuilder();
            conf.AppendLine("enable-rpc=true");
            conf.AppendLine("rpc-listen-all=false");
            conf.AppendLine("rpc-allow-origin-all=true");
            conf.AppendLine("rpc-listen-port=" + _port);
            conf.AppendLine("rpc-secret=" + _secret);
            conf.AppendLine("rpc-max-request-size=16M");
            conf.AppendLine("dir=" + downloadDir);
            conf.AppendLine("continue=true");
            conf.AppendLine("auto-file-renaming=false");
            conf.AppendLine("enable-dht=true");
            conf.AppendLine("bt-enable-lpd=true");
            conf.AppendLine("enable-peer-exchange=true");
            conf.AppendLine("connect-timeout=45");
            conf.AppendLine("timeout=120");
            // In aria2, max-tries=0 means unlimited tries, with retry-wait putting 5 seconds
            // between them.
            conf.AppendLine("max-tries=0");
            conf.AppendLine("retry-wait=5");
            conf.AppendLine("max-resume-failure-tries=0");
            conf.AppendLine("lowest-speed-limit=0");
            conf.AppendLine("max-connection-per-server=4");
            conf.AppendLine("split=4");
            conf.AppendLine("min-split-size=8M");
            conf.AppendLine("bt-max-peers=80");
            // seed-time=0 stops a torrent as soon as its download finishes; AddUri and AddTorrent
            // also pass it per task.
            conf.AppendLine("seed-time=0");
            conf.AppendLine("bt-stop-timeout=0");
            conf.AppendLine("file-allocation=none");
            conf.AppendLine("check-certificate=true");
            conf.AppendLine("quiet=true");
            conf.AppendLine("console-log-level=error");
            File.WriteAllText(_confPath, conf.ToString(), new UTF8Encoding(false));

            // Quotes are added only when the temp path contains a space, so the argument stays one
            // token.
            string cfgArg = _confPath.IndexOf(' ') >= 0
                ? "--conf-path=\"" + _confPath + "\""
                : "--conf-path=" + _confPath;
            // Only the essential options inline (everything else via conf)
            string cmdline = cfgArg +
                " --enable-rpc=true --rpc-listen-all=false --rpc-allow-origin-all=true" +
                " --rpc-listen-port=" + _port + " --rpc-secret=" + _secret +
                " --rpc-max-request-size=16M --file-allocation=none" +
                " --auto-file-renaming=false --seed-time=0 --quiet=true";

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = _aria2Path;
            psi.Arguments = cmdline;
            psi.WorkingDirectory = Path.GetDirectoryName(_aria2Path) ?? Path.GetTempPath();
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            // Stderr is redirected so aria2c's error text can go into startup exceptions.
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            _proc = Process.Start(psi);
            if (_proc == null)
                throw new Exception("Failed to start aria2c");

            string stderrText = "";
            // Reads stderr to the end on a pool thread, so the text appears only once aria2c exits
            // or closes the stream.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { stderrText = _proc.StandardError.ReadToEnd(); } catch { }
            });

            if (onStatus != null)
                onStatus("aria2 RPC...");

            // Up to 50 tries at 800 ms timeout plus 100 ms sleep each: about 45 seconds if every
            // call times out, about 5 seconds if connections are refused at once. The first
            // getVersion that answers ends Start.
            for (int i = 0; i < 50; i++)
            {
                if (_proc.HasExited)
                {
                    // The short wait gives the stderr reader time to collect the exit message
                    // before it goes into the exception.
                    Thread.Sleep(200);
                    throw new Exception("aria2 exited early (code " + _proc.ExitCode + "). " + TrimErr(stderrText));
                }
                try
                {
                    Rpc("aria2.getVersion", "[]", 800);
                    return;
                }
                catch { Thread.Sleep(100); }
            }
            // Kills a process whose RPC never came up, so it isn't left running after the throw.
            try { if (!_proc.HasExited) _proc.Kill(); } catch { }
            throw new Exception("aria2 RPC did not start. " + TrimErr(stderrText));
        }

        /// <summary>
        /// Flattens the text to one line and caps it, e.g. a 300-character message becomes its
        /// first 240 characters plus "...".
        /// </summary>
        private static string TrimErr(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (s.Length > 240) s = s.Substring(0, 240) + "...";
            return s;
        }

        /// <summary>Add an HTTP(S) URI or magnet; returns aria2 GID.</summary>
        public string AddUri(string uri, string downloadDir)
        {
            // aria2 takes option values as JSON strings, booleans included. follow-torrent makes a
            // URI that yields torrent data start a follow-up task, whose GID TellStatus reports
            // under followedBy.
            string opts = "{" +
                "\"dir\":" + JsonString(downloadDir) + "," +
                "\"continue\":\"true\"," +
                "\"check-integrity\":\"false\"," +
                "\"auto-file-renaming\":\"false\"," +
                "\"seed-time\":\"0\"," +
                "\"bt-save-metadata\":\"true\"," +
                "\"follow-torrent\":\"true\"" +
                "}";
            // Params are [[uri], options]; the GID comes back as a string, and StripQuotes drops
            // quotes if any remain.
            return StripQuotes(Rpc("aria2.addUri", "[[" + JsonString(uri) + "]," + opts + "]", 20000));
        }

        public string AddTorrent(string torrentPath, string downloadDir, bool checkIntegrity, string selectFile)
        {
            byte[] raw = File.ReadAllBytes(torrentPath);
            // Content under 32 bytes is rejected before any RPC call.
            if (raw == null || raw.Length < 32)
                throw new Exception("Torrent file is empty or corrupt");

            // aria2.addTorrent takes the torrent file's bytes base64-encoded, so the path need not
            // be readable by aria2c.
            string b64 = Convert.ToBase64String(raw);
            // Extra trackers go to aria2 as one comma-separated bt-tracker value.
            string trackers = "udp://tracker.opentrackr.org:1337/announce," +
                "udp://open.stealth.si:80/announce," +
                "udp://tracker.torrent.eu.org:451/announce";

            string opts = "{" +
                "\"dir\":" + JsonString(downloadDir) + "," +
                "\"continue\":\"true\"," +
                "\"check-integrity\":\"" + (checkIntegrity ? "true" : "false") + "\"," +
                "\"auto-file-renaming\":\"false\"," +
                "\"seed-time\":\"0\"," +
                "\"bt-save-metadata\":\"true\"," +
                "\"bt-tracker\":" + JsonString(trackers);
            // select-file restricts the download to the listed file indexes inside the torrent;
            // when it is empty the option is left out and all files are taken.
            if (!string.IsNullOrEmpty(selectFile))
                opts += ",\"select-file\":" + JsonString(selectFile);
            opts += "}";

            // Params are [base64 torrent, empty web-seed URI list, options].
            return StripQuotes(Rpc("aria2.addTorrent", "[" + JsonString(b64) + ",[]," + opts + "]", 30000));
        }

        public Dictionary<string, object> TellStatus(string gid)
        {
            // Requesting only these keys keeps replies small; aria2 reports lengths and speeds as
            // strings.
            string keys = "[\"gid\",\"status\",\"totalLength\",\"completedLength\",\"verifiedLength\",\"verifyIntegrityPending\"," +
                "\"downloadSpeed\",\"uploadSpeed\",\"errorMessage\",\"dir\",\"followedBy\",\"following\"]";
            // Rpc turns a non-string result back into JSON text, which is parsed again here into a
            // dictionary.
            string json = Rpc("aria2.tellStatus", "[" + JsonString(gid) + "," + keys + "]", 20000);
            JavaScriptSerializer ser = new JavaScriptSerializer();
            // Raises the serializer's length limit so large status replies still parse.
            ser.MaxJsonLength = 8 * 1024 * 1024;
            return (Dictionary<string, object>)ser.DeserializeObject(json);
        }

        /// <summary>followedBy may come back as an array or a bare string.</summary>
        public static string FirstFollowedBy(Dictionary<string, object> st)
        {
            if (st == null || !st.ContainsKey("followedBy") || st["followedBy"] == null)
                return "";

            object fb = st["followedBy"];
            // Deserialized JSON arrays implement IList, so the first GID is taken, e.g.
            // ["a1","b2"] gives "a1".
            IList list = fb as IList;
            if (list != null && list.Count > 0)
                return Convert.ToString(list[0]) ?? "";

            string direct = Convert.ToString(fb);
            if (!string.IsNullOrEmpty(direct))
                return direct;

            return "";
        }

        public void Pause(string gid)
        {
            // Errors are swallowed, so an unknown or finished GID does not throw.
            try { Rpc("aria2.pause", "[" + JsonString(gid) + "]", 3000); }
            catch { }
        }

        public void Unpause(string gid)
        {
            try { Rpc("aria2.unpause", "[" + JsonString(gid) + "]", 3000); }
            catch { }
        }

        public bool Alive
        {
            // Only tells whether the process is running, not whether RPC answers.
            get { return _proc != null && !_proc.HasExited; }
        }

        /// <summary>Best-effort removal of a task.</summary>
        public void ForceRemove(string gid)
        {
            // An empty GID skips the RPC call entirely.
            if (string.IsNullOrEmpty(gid))
                return;
            try { Rpc("aria2.forceRemove", "[" + JsonString(gid) + "]", 8000); }
            catch { }
        }

        /// <summary>
        /// Stop the current daemon (if any) and relaunch a fresh aria2c with new
        /// conf/options.
        /// </summary>
        public void Restart(string downloadDir, Action<string> onStatus)
        {
            // Errors from a daemon that is already gone are ignored so the relaunch still happens.
            try { Shutdown(); } catch { }
            if (_proc != null)
            {
                try { _proc.Dispose(); } catch { }
                _proc = null;
            }
            // Cleared so a later Dispose shuts the new process down.
            _disposed = false;
            Start(downloadDir, onStatus);
        }

        public void Shutdown()
        {
            // forceShutdown is asked over RPC first; if the process hasn't exited 2 seconds later
            // it is killed.
            try { Rpc("aria2.forceShutdown", "[]", 2000); }
            catch { }
            try
            {
                if (_proc != null && !_proc.HasExited)
                {
                    if (!_proc.WaitForExit(2000))
                    {
                        try { _proc.Kill(); } catch { }
                    }
                }
            }
            catch { }
            try
            {
                // The temp conf is removed along with the process.
                if (!string.IsNullOrEmpty(_confPath) && File.Exists(_confPath))
                    File.Delete(_confPath);
            }
            catch { }
        }

        private string Rpc(string method, string paramsJson, int timeoutMs)
        {
            string fullParams = paramsJson;
            // aria2 expects "token:<secret>" as the first param. An empty list becomes just the
            // token; otherwise the leading '[' is dropped and the token and comma go in front,
            // e.g. ["g1"] with secret s becomes ["token:s","g1"].
            if (!string.IsNullOrEmpty(_secret))
            {
                if (paramsJson == "[]")
                    fullParams = "[" + JsonString("token:" + _secret) + "]";
                else
                    fullParams = "[" + JsonString("token:" + _secret) + "," + paramsJson.Substring(1);
            }
            string body = "{\"jsonrpc\":\"2.0\",\"id\":\"idn\",\"method\":" + JsonString(method) + ",\"params\":" + fullParams + "}";

            // Turns off Expect: 100-continue process-wide, so the POST body goes out without
            // waiting for an interim reply.
            ServicePointManager.Expect100Continue = false;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + _port + "/jsonrpc");
            req.Method = "POST";
            req.ContentType = "application/json";
            // The same timeout covers connecting and reading or writing the stream.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            // No keep-alive: each call opens a new connection.
            req.KeepAlive = false;
            byte[] data = Encoding.UTF8.GetBytes(body);
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream())
                s.Write(data, 0, data.Length);

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                string json = sr.ReadToEnd();
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, object> root = (Dictionary<string, object>)ser.DeserializeObject(json);
                // A JSON-RPC error object becomes an exception carrying its message, or the raw
                // reply when it has none.
                if (root.ContainsKey("error") && root["error"] != null)
                {
                    Dictionary<string, object> err = root["error"] as Dictionary<string, object>;
                    string msg = err != null && err.ContainsKey("message") ? Convert.ToString(err["message"]) : json;
                    throw new Exception("aria2: " + msg);
                }
                if (!root.ContainsKey("result"))
                    throw new Exception("aria2: empty result");
                object result = root["result"];
                // String results such as GIDs or "OK" come back bare; objects and arrays are
                // serialized back to JSON for the caller to parse.
                if (result is string)
                    return (string)result;
                return new JavaScriptSerializer().Serialize(result);
            }
        }

        /// <summary>
        /// Only backslash and double quote are escaped, backslashes first so the added escapes
        /// aren't doubled, e.g. C:\dl becomes "C:\\dl". Null is written as "".
        /// </summary>
        private static string JsonString(string s)
        {
            if (s == null)
                s = "";
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Trims, then removes one surrounding pair of quotes, e.g. "\"abc\"" gives abc; anything
        /// else is returned trimmed.
        /// </summary>
        private static string StripQuotes(string s)
        {
            if (s == null)
                return "";
            s = s.Trim();
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
                return s.Substring(1, s.Length - 2);
            return s;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            Shutdown();
            if (_proc != null)
            {
                try { _proc.Dispose(); } catch { }
                _proc = null;
            }
        }

        /// <summary>Download aria2c.exe into tools folder if missing.</summary>
        public static string EnsureAria2(string toolsDir, string ua, Action<string, long, long> onProgress)
        {
            Directory.CreateDirectory(toolsDir);
            string exe = Path.Combine(toolsDir, "aria2c.exe");
            // An existing exe of at least 200 KiB is reused; a smaller one is deleted and fetched
            // again.
            if (File.Exists(exe) && new FileInfo(exe).Length >= 204800)
                return exe;

            try { if (File.Exists(exe)) File.Delete(exe); } catch { }

            // Prefer our mirror, then GitHub release
            string[] urls = new string[]
            {
                "https://downloads.example/client/tools/aria2-1.37.0-win-64bit-build1.zip",
                "https://github.com/aria2/aria2/releases/download/release-1.37.0/aria2-1.37.0-win-64bit-build1.zip"
            };

            string zip = Path.Combine(toolsDir, "aria2.zip");
            Exception lastErr = null;
            bool ok = false;
            // URLs are tried in order and the first zip over 100 KiB wins. A smaller download
            // moves on without recording an error, and if none succeed the last exception is
            // rethrown.
            foreach (string url in urls)
            {
                try
                {
                    try { if (File.Exists(zip)) File.Delete(zip); } catch { }
                    DownloadHttp(url, zip, ua, onProgress);
                    if (File.Exists(zip) && new FileInfo(zip).Length > 100 * 1024)
                    {
                        ok = true;
                        break;
                    }
                }
                catch (Exception ex) { lastErr = ex; }
            }
            if (!ok)
                throw lastErr ?? new Exception("Could not download aria2");

            string extractDir = Path.Combine(toolsDir, "aria2-extract");
            // The old extract folder is cleared because ExtractToDirectory throws when a target
            // file already exists.
            if (Directory.Exists(extractDir))
                try { Directory.Delete(extractDir, true); } catch { }

            ZipFile.ExtractToDirectory(zip, extractDir);
            string found = null;
            // Searches all subfolders and takes the first aria2c.exe found.
            foreach (string f in Directory.GetFiles(extractDir, "aria2c.exe", SearchOption.AllDirectories))
            {
                found = f;
                break;
            }
            if (found == null)
                throw new Exception("aria2c.exe missing from archive");
            // Overwrites any existing exe at the install path.
            File.Copy(found, exe, true);

            try { File.Delete(zip); } catch { }
            try { Directory.Delete(extractDir, true); } catch { }

            // Checks the copied exe against the same 200 KiB minimum used elsewhere.
            if (!File.Exists(exe) || new FileInfo(exe).Length < 200 * 1024)
                throw new Exception("aria2c.exe install failed");
            return exe;
        }

        /// <summary>
        /// Streams into dest plus ".partial" and renames it to dest only after the body is
        /// complete, so this call never leaves a partial file under dest.
        /// </summary>
        private static void DownloadHttp(string url, string dest, string ua, Action<string, long, long> onProgress)
        {
            string partial = dest + ".partial";
            try { if (File.Exists(partial)) File.Delete(partial); } catch { }

            ServicePointManager.Expect100Continue = false;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = ua;
            req.AllowAutoRedirect = true;
            req.Timeout = 300000;
            req.ReadWriteTimeout = 180000;
            req.KeepAlive = false;

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream inS = resp.GetResponseStream())
            using (FileStream outS = File.Create(partial))
            {
                try { if (inS != null) inS.ReadTimeout = 180000; } catch { }
                // 0 is invalid for HttpWebRequest.Timeout; infinite is -1.
                try { req.Timeout = -1; } catch { }
                // ContentLength is -1 when the server sends none; progress then reports total as
                // equal to done.
                long total = resp.ContentLength;
                byte[] buf = new byte[65536];
                long done = 0;
                while (inS != null)
                {
                    int n;
                    try { n = inS.Read(buf, 0, buf.Length); }
                    catch (Exception) { try { outS.Flush(); } catch { } throw; }
                    if (n <= 0)
                        break;
                    outS.Write(buf, 0, n);
                    done += n;
                    if (onProgress != null)
                        onProgress(Path.GetFileName(dest), done, total > 0 ? total : done);
                }
                // With a known length, a short body throws here and the .partial file is left in
                // place.
                if (total > 0 && done < total)
                    throw new Exception("Incomplete download of " + Path.GetFileName(dest));
            }
            // File.Move fails when the target exists, so dest is removed first.
            if (File.Exists(dest))
                File.Delete(dest);
            File.Move(partial, dest);
        }
    }
}
