/*
 * Launcher self-update. The update manifest (config key launcher_manifest_url) is a JSON object
 * signed like every other document (detached base64 signature at url + ".sig", read with
 * ReadSignedManifest):
 *     {"version": "1.8.60.0", "url": "https://host/path/NorsaTra.exe", "sha256": "<64 hex>"}
 * version is the dotted launcher version; url is the release file, which is the new launcher
 * executable itself; sha256 is that file's hash. A manifest without url means "manual update
 * only". Stage downloads the release into the folder "launcher-update" beside the running
 * executable, under the executable's own file name, and checks the hash. StartWorker writes a
 * small script into that folder (update.sh, or update.cmd on Windows) and starts it detached: it
 * waits until the launcher's process id is gone, moves the staged file over the old executable,
 * deletes the stage folder and starts the new executable (as "mono <exe>" under Mono).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace NorsaTra
{
    /// <summary>Checks, stages and installs a new launcher executable.</summary>
    internal static class LauncherSelfUpdate
    {
        /// <summary>A release the signed manifest offers for automatic install.</summary>
        internal sealed class Release
        {
            /// <summary>Dotted launcher version, compared with the running Version.</summary>
            public string Version;
            /// <summary>Where the release file (the new executable) is fetched from.</summary>
            internal string Url;
            /// <summary>Lower-case SHA-256 hex of the release file.</summary>
            internal string Sha256;
        }

        /// <summary>
        /// Fetches a small signed document or its signature; the same request as
        /// LauncherForm.DownloadBytes. Throws on any failure.
        /// </summary>
        public static byte[] DownloadEnvelope(string url)
        {
            return LauncherForm.DownloadBytes(url);
        }

        /// <summary>
        /// Verifies the manifest bytes against the signature and returns the offered release, or
        /// null when the manifest gives no release file (manual update only). A bad signature
        /// throws "BAD_SIGNATURE".
        /// </summary>
        public static Release Parse(byte[] envelope, string signature, string publicPem)
        {
            Dictionary<string, object> manifest = LauncherForm.ReadSignedManifest(envelope, signature, publicPem);
            if (LauncherForm.Str(manifest, "url") == "")
                return null;
            return new Release
            {
                Version = LauncherForm.Str(manifest, "version"),
                Url = LauncherForm.Str(manifest, "url"),
                Sha256 = LauncherForm.Str(manifest, "sha256").ToLowerInvariant()
            };
        }

        /// <summary>
        /// Downloads the release file into the stage folder beside exePath and checks its SHA-256.
        /// Returns the stage folder; on a mismatch the folder is removed and the call throws. The
        /// release already carries what the signed envelope said, so envelope and signature are
        /// not read again.
        /// </summary>
        public static string Stage(string exePath, Release r, byte[] envelope, string signature)
        {
            string stage = Path.Combine(Path.GetDirectoryName(exePath), "launcher-update");
            LauncherForm.TryDeleteDir(stage);
            Directory.CreateDirectory(stage);
            string staged = Path.Combine(stage, Path.GetFileName(exePath));
            File.WriteAllBytes(staged, DownloadEnvelope(r.Url));
            if (LauncherForm.Sha256File(staged) != r.Sha256)
            {
                Cleanup(stage, false);
                throw new Exception("Launcher update " + r.Version + ": checksum mismatch");
            }
            return stage;
        }

        /// <summary>
        /// Deletes the stage folder. With throwOnError false a failure is ignored.
        /// </summary>
        public static void Cleanup(string stage, bool throwOnError)
        {
            if (throwOnError)
                Directory.Delete(stage, true);
            else
                LauncherForm.TryDeleteDir(stage);
        }

        /// <summary>
        /// Writes the install script into the stage folder and starts it detached. The script
        /// waits for this process to exit, replaces exePath with the staged file, removes the
        /// stage and starts the new launcher. Throws when the script cannot be written or started.
        /// </summary>
        public static void StartWorker(string stage, string exePath)
        {
            string staged = Path.Combine(stage, Path.GetFileName(exePath));
            string dir = Path.GetDirectoryName(exePath);
            int pid = Process.GetCurrentProcess().Id;
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo();
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = dir;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                string script = Path.Combine(stage, "update.cmd");
                File.WriteAllText(script,
                    "@echo off\r\n" +
                    ":wait\r\n" +
                    "tasklist /FI \"PID eq " + pid + "\" /NH | find \" " + pid + " \" >nul && (ping -n 2 127.0.0.1 >nul & goto wait)\r\n" +
                    "move /Y \"" + staged + "\" \"" + exePath + "\" >nul\r\n" +
                    "start \"\" " + (mono ? "mono " : "") + "\"" + exePath + "\"\r\n" +
                    "rmdir /S /Q \"" + stage + "\"\r\n");
                psi.FileName = "cmd.exe";
                psi.Arguments = "/c \"" + script + "\"";
            }
            else
            {
                string script = Path.Combine(stage, "update.sh");
                File.WriteAllText(script,
                    "#!/bin/sh\n" +
                    "while kill -0 " + pid + " 2>/dev/null; do sleep 1; done\n" +
                    "mv -f " + ShQuote(staged) + " " + ShQuote(exePath) + "\n" +
                    "rm -rf " + ShQuote(stage) + "\n" +
                    "exec " + (mono ? "mono " : "") + ShQuote(exePath) + "\n");
                psi.FileName = "/bin/sh";
                psi.Arguments = "\"" + script + "\"";
            }
            using (Process.Start(psi)) { }
        }

        /// <summary>
        /// Appends one timestamped line to launcher-update.log beside the executable; failures
        /// are ignored.
        /// </summary>
        public static void WriteLog(string message)
        {
            try
            {
                File.AppendAllText(
                    Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "launcher-update.log"),
                    DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>Quotes a path for /bin/sh.</summary>
        private static string ShQuote(string s)
        {
            return "'" + s.Replace("'", "'\\''") + "'";
        }
    }
}
