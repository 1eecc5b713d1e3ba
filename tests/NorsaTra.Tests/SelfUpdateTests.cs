/*
 * Tests the launcher's self-update with an RSA key generated for each test run. The public half is
 * wrapped in the marked Base64 block that LauncherSelfUpdate.Parse reads, and Sign makes SHA-256
 * signatures that Parse must verify. Parse checks the signature and the manifest fields, Stage
 * downloads from a local HttpListener and checks the hash, and StartWorker swaps the exe only
 * after the calling process has exited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace NorsaTra.Tests
{
    /// <summary>Launcher self-update: signed manifest, staging and the install worker.</summary>
    public class SelfUpdateTests
    {
        /// <summary>
        /// The key is static, so every test in the class signs with the same freshly generated
        /// 2048-bit pair.
        /// </summary>
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        /// <summary>
        /// ToXmlString(false) exports only the public parameters. They are Base64-encoded between
        /// the custom BEGIN and END lines.
        /// </summary>
        static readonly string Pem = "-----BEGIN NORSATRA RSA PUBLIC KEY-----\n" +
            Convert.ToBase64String(Encoding.UTF8.GetBytes(Key.ToXmlString(false))) +
            "\n-----END NORSATRA RSA PUBLIC KEY-----\n";

        static string Sign(byte[] data)
        {
            // RSACryptoServiceProvider.SignData uses PKCS#1 v1.5 padding over a SHA-256 hash,
            // chosen here by its OID.
            return Convert.ToBase64String(Key.SignData(data, CryptoConfig.MapNameToOID("SHA256")));
        }

        static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "selfupd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static string Sha(byte[] b)
        {
            // The hash is written as lowercase hex without separators, 64 characters for SHA-256.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void Parse_AcceptsSigned_RefusesTampered_NullWithoutFile()
        {
            byte[] doc = Encoding.UTF8.GetBytes("{\"version\":\"9.9.9.9\",\"url\":\"http://127.0.0.1/x.exe\",\"sha256\":\"00\"}");
            Assert.Equal("9.9.9.9", LauncherSelfUpdate.Parse(doc, Sign(doc), Pem).Version);

            string sig = Sign(doc);
            doc[14] = (byte)'8';
            Assert.Equal("BAD_SIGNATURE", Assert.Throws<Exception>(() => LauncherSelfUpdate.Parse(doc, sig, Pem)).Message);

            byte[] manual = Encoding.UTF8.GetBytes("{\"version\":\"9.9.9.9\"}");
            // A correctly signed manifest that has a version but no url or sha256 parses to null
            // instead of throwing.
            Assert.Null(LauncherSelfUpdate.Parse(manual, Sign(manual), Pem));
        }

        [Fact]
        public void Stage_KeepsVerifiedRelease_RefusesAndRemovesMismatch()
        {
            byte[] release = Encoding.UTF8.GetBytes("new launcher build");
            // The listener is bound to port 0 and stopped at once only to learn a free port number
            // for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            // This background thread answers every request with the release bytes. When http.Stop
            // makes GetContext throw, the catch ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = http.GetContext();
                        ctx.Response.OutputStream.Write(release, 0, release.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                string exe = Path.Combine(TempDir(), "NorsaTra.exe");
                File.WriteAllText(exe, "old");
                string url = "http://127.0.0.1:" + port + "/NorsaTra.exe";
                Func<string, string> stage = sha =>
                {
                    byte[] doc = Encoding.UTF8.GetBytes("{\"version\":\"9.9.9.9\",\"url\":\"" + url + "\",\"sha256\":\"" + sha + "\"}");
                    string sig = Sign(doc);
                    return LauncherSelfUpdate.Stage(exe, LauncherSelfUpdate.Parse(doc, sig, Pem), doc, sig);
                };
                // The hash is passed in uppercase, and the test expects it to be accepted. Stage
                // returns a directory that holds the downloaded NorsaTra.exe.
                string staged = stage(Sha(release).ToUpperInvariant());
                Assert.Equal(release, File.ReadAllBytes(Path.Combine(staged, "NorsaTra.exe")));

                // An empty-array hash cannot match the release, so staging must throw. The
                // directory from the earlier successful stage must be gone afterwards, and the
                // installed exe must still read "old".
                Assert.Throws<Exception>(() => stage(Sha(new byte[0])));
                Assert.False(Directory.Exists(staged));
                Assert.Equal("old", File.ReadAllText(exe));
            }
            finally { http.Stop(); }
        }

        /// <summary>
        /// A separate Mono process (the C# script runner) stands for the old launcher: it calls
        /// StartWorker, stays alive for a while, then exits.
        /// </summary>
        [Fact]
        public void StartWorker_ReplacesExeAfterOldProcessExits()
        {
            string dir = TempDir();
            string exe = Path.Combine(dir, "NorsaTra.exe");
            string stage = Path.Combine(dir, "launcher-update");
            Directory.CreateDirectory(stage);
            File.WriteAllText(exe, "old");
            File.WriteAllText(Path.Combine(stage, "NorsaTra.exe"), "new");
            string script = Path.Combine(dir, "old-launcher.cs");
            // The script loads the launcher assembly, invokes StartWorker(stage, exe) by
            // reflection, then sleeps 3 s so its process stays alive while the worker waits.
            File.WriteAllText(script,
                "System.Reflection.Assembly.LoadFrom(@\"" + typeof(LauncherForm).Assembly.Location + "\")" +
                ".GetType(\"NorsaTra.LauncherSelfUpdate\").GetMethod(\"StartWorker\")" +
                ".Invoke(null, new object[] { @\"" + stage + "\", @\"" + exe + "\" });\n" +
                "System.Threading.Thread.Sleep(3000);\n");
            using (var old = Process.Start(new ProcessStartInfo("csharp", "\"" + script + "\"") { UseShellExecute = false }))
            {
                // At 1.5 s the old process is still sleeping, and the exe must be unchanged, since
                // the worker waits for that process to exit.
                Thread.Sleep(1500);
                Assert.False(old.HasExited);
                Assert.Equal("old", File.ReadAllText(exe));
                old.WaitForExit();
            }
            // The stage folder is polled for up to about 10 s after the old process exits, until
            // the worker removes it.
            for (int i = 0; i < 100 && Directory.Exists(stage); i++)
                Thread.Sleep(100);
            Assert.Equal("new", File.ReadAllText(exe));
            Assert.False(Directory.Exists(stage));
        }
    }
}
