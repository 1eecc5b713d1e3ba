using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace NorsaTra.Tests
{
    /// <summary>Rules of the standalone files: build profile, HD torrent layout, transfer control, reader text.</summary>
    public class RulesTests : IDisposable
    {
        const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Static;
        const string Pl = "{'delta_manifest':'forever-ru.json','install_manifest':'forever-ru-install.json'}";
        readonly string tmp = Path.Combine(Path.GetTempPath(), "nt-rules-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); }

        /// <summary>A valid profile decoded by JavaScriptSerializer, with the keys of extra ('→", $ = payload) laid over it.</summary>
        static ForeverBuildProfile Profile(string extra)
        {
            var js = new JavaScriptSerializer();
            var d = js.Deserialize<Dictionary<string, object>>("{\"schema_version\":1,\"product\":\"wowf\",\"build\":\"1.60.2.5\",\"delta_manifest\":\"forever-delta.json\",\"install_manifest\":\"forever-install.json\"}");
            foreach (var kv in js.Deserialize<Dictionary<string, object>>(extra.Replace("$", Pl).Replace('\'', '"'))) d[kv.Key] = kv.Value;
            return ForeverBuildProfile.Parse(d);
        }

        [Theory]
        [InlineData("{}", null)]
        [InlineData("{'schema_version':'1'}", null)]
        [InlineData("{'locales':['enUS','koKR']}", null)]
        [InlineData("{'locales':['enUS'],'locale_payloads':{'ruRU':$}}", null)]
        [InlineData("{'schema_version':1.0}", "build profile")]
        [InlineData("{'schema_version':'1.0'}", "build profile")]
        [InlineData("{'schema_version':null}", "build profile")]
        [InlineData("{'product':'WOWF'}", "build profile")]
        [InlineData("{'build':'abc'}", "build profile")]
        [InlineData("{'build':'1.60.2'}", "build profile")]
        [InlineData("{'build':'1.60.2.0'}", "build profile")]
        [InlineData("{'build':'1.61.2.5'}", "build profile")]
        [InlineData("{'build':'2.60.2.5'}", "build profile")]
        [InlineData("{'build':'1.60.02.5'}", "build profile")]
        [InlineData("{'delta_manifest':null}", "payload manifest name")]
        [InlineData("{'delta_manifest':'forever-delta.JSON'}", "payload manifest name")]
        [InlineData("{'delta_manifest':'forever-delta.json\\n'}", "payload manifest name")]
        [InlineData("{'install_manifest':'x/forever-install.json'}", "payload manifest name")]
        [InlineData("{'install_manifest':'forever-.json'}", "payload manifest name")]
        [InlineData("{'locales':null}", "locales")]
        [InlineData("{'locales':[]}", "locales")]
        [InlineData("{'locales':'enUS'}", "locales")]
        [InlineData("{'locales':['enus']}", "locale")]
        [InlineData("{'locales':['enUS','enUS']}", "locale")]
        [InlineData("{'locales':['enUS',1]}", "locale")]
        [InlineData("{'locale_payloads':{}}", "locale payloads")]
        [InlineData("{'locales':['enUS'],'locale_payloads':['x']}", "locale payloads")]
        [InlineData("{'locales':['enUS'],'locale_payloads':{'enUS':$}}", "locale payload")]
        [InlineData("{'locales':['enUS'],'locale_payloads':{'ruru':$}}", "locale payload")]
        [InlineData("{'locales':['enUS'],'locale_payloads':{'ruRU':'x'}}", "locale payload")]
        [InlineData("{'locales':['enUS'],'locale_payloads':{'ruRU':{'delta_manifest':'forever-ru.json'}}}", "payload manifest name")]
        public void ProfileParseAcceptsOrRefuses(string extra, string error)
        {
            if (error == null) { Assert.Equal("1.60.2.5", Profile(extra).Build); return; }
            Assert.Equal("Invalid Forever " + error, Assert.Throws<FormatException>(() => Profile(extra)).Message);
        }

        [Theory]
        [InlineData("{'build':'1.60.1.71139'}", "deDE", true)]
        [InlineData("{'build':'1.60.1.71139'}", "frFR", false)]
        [InlineData("{}", "frFR", true)]
        [InlineData("{'locales':['enUS']}", "enus", false)]
        [InlineData("{'build':'1.60.1.71139','locales':['frFR']}", "enUS", false)]
        [InlineData("{'build':'1.60.1.71139','locale_payloads':{'frFR':$}}", "frFR", true)]
        public void ProfileLocales(string extra, string locale, bool included)
        {
            Assert.Equal(included, Profile(extra).IncludesLocale(locale));
        }

        [Fact]
        public void LocalePayloadIsSubProfileWithOwnReceipt()
        {
            var p = Profile("{'locales':['enUS'],'locale_payloads':{'ruRU':$}}");
            var ru = p.ForLocale("ruRU");
            Assert.Same(p, p.ForLocale("enUS"));
            Assert.Equal(ForeverBuildProfile.Url.Replace("build", "delta"), p.DeltaUrl);
            Assert.Equal(ForeverBuildProfile.Url.Replace("build", "ru"), ru.DeltaUrl);
            Assert.Equal(ForeverBuildProfile.Url.Replace("build", "ru-install"), ru.InstallUrl);
            Assert.Equal(new[] { false, true }, new[] { ru.IncludesLocale("enUS"), ru.IncludesLocale("ruRU") });
            Assert.Equal("1.60.2.5|forever-ru.json", ru.InstallReceipt);
            Assert.Equal(new[] { true, true, false, false }, new[] { p.AcceptsReceipt("1.60.2.5"), p.AcceptsReceipt("1.60.2.5|forever-ru.json"),
                p.AcceptsReceipt("1.60.2.5|forever-delta.json"), p.AcceptsReceipt("1.60.2.4") });
            Assert.False(ru.AcceptsReceipt("1.60.2.5"));
        }

        [Theory]
        [InlineData("enus", null, null, true)]
        [InlineData("frfr", null, null, true)]
        [InlineData("", null, null, false)]
        [InlineData("enus", "data/patch.mpq", null, false)]
        [InlineData("ruru", "data/ruru/speech-ruru.mpq", null, false)]
        [InlineData("enus", null, "SceneList [\"ServerList\"]", true)]
        [InlineData("enus", null, "SceneList", false)]
        public void HdPlayableNeedsCoreAndOneFullLocale(string locale, string shortRel, string loginUi, bool playable)
        {
            string root = Path.Combine(tmp, "game");
            foreach (object r in (Array)typeof(HdTorrentLayout).GetField("Required", Priv).GetValue(null))
            {
                string rel = (string)r.GetType().GetField("Rel").GetValue(r);
                string[] parts = rel.Split('/');
                if (parts.Length == 3 && parts[1] != locale) continue;
                string p = Path.Combine(root, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                if (loginUi != null && rel == "interface/loginui.lua") { File.WriteAllText(p, loginUi.PadRight(8000)); continue; }
                using (var f = File.Create(p)) f.SetLength((long)r.GetType().GetField("Length").GetValue(r) - (rel == shortRel ? 1 : 0));
            }
            File.WriteAllText(Path.Combine(root, "data", "x.aria2"), "");
            File.WriteAllText(root + ".aria2", "");
            Assert.Equal(playable, HdTorrentLayout.Playable(root));
            // A playable client needs no resume and loses its stale control files, inside and beside it.
            Assert.Equal(!playable, HdTorrentLayout.NeedsResume(root));
            Assert.Equal(!playable, HdTorrentLayout.HasControlFile(root));
        }

        static string S(string s) { return s.Length + ":" + s; }
        static string F(long len, params string[] path) { return "d6:lengthi" + len + "e4:pathl" + string.Concat(Array.ConvertAll(path, S)) + "ee"; }

        string Torrent(string body, params string[] files)
        {
            Directory.CreateDirectory(Path.Combine(tmp, "c"));
            foreach (string f in files) { string p = Path.Combine(tmp, "c", f.Split('=')[0]); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllBytes(p, new byte[int.Parse(f.Split('=')[1])]); }
            File.WriteAllBytes(Path.Combine(tmp, "t.torrent"), Encoding.ASCII.GetBytes(body));
            try { return HdTorrentLayout.MissingSelectList(Path.Combine(tmp, "t.torrent"), Path.Combine(tmp, "c")); }
            catch (Exception e) { return "!" + e.Message; }
        }

        [Fact]
        public void MissingSelectListNamesShortFilesByTorrentIndex()
        {
            string t = "d8:announce" + S("http://127.0.0.1/a") + "13:creation datei1e4:infod4:name1:w5:filesl"
                + F(10, "Wow.exe") + F(5, "Data", "enUS", "a.mpq") + "i0e" + F(5, "data", "DEDE", "b.mpq") + F(0, "zero.bin")
                + "d6:md5sum1:x6:lengthi3e4:pathl1:x5:y.binee" + "e12:piece lengthi1eee";
            Assert.Null(Torrent(t));
            Assert.Equal("2,5", Torrent(t, "Wow.exe=10", "Data/enUS/a.mpq=4"));
            Assert.Equal("", Torrent(t, "Data/enUS/a.mpq=5", "x/y.bin=3"));
        }

        [Theory]
        [InlineData("l4:infoe", "!torrent")]
        [InlineData("d4:name1:xe", "!torrent info")]
        [InlineData("d4:infod5:filesld6:length1:54:pathl1:aeeeee", "!torrent int")]
        [InlineData("d4:infoi1ee", "")]
        [InlineData("d4:infod6:lengthi5e4:name1:aee", "")]
        [InlineData("d4:infod5:files1:x6:lengthi5ee", "")]
        public void TorrentReaderShapes(string torrent, string expected)
        {
            Assert.Equal(expected, Torrent(torrent, "Wow.exe=1"));
        }

        [Fact]
        public void PauseHoldsWorkerUntilResume()
        {
            var c = new TransferControl();
            c.Pause();
            var t = new Thread(c.WaitIfPaused);
            t.Start();
            Assert.False(t.Join(400));
            c.Resume();
            Assert.True(t.Join(2000));
            Assert.False(c.IsPaused);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AbortCancelsWorkerUntilReset(bool paused)
        {
            var c = new TransferControl();
            if (paused) c.Pause(); else c.Abort = true;
            Exception err = null;
            var t = new Thread(() => { try { c.WaitIfPaused(); } catch (Exception e) { err = e; } });
            t.Start();
            Thread.Sleep(100);
            c.Abort = true;
            Assert.True(t.Join(2000));
            Assert.Equal("CANCELLED", err?.Message);
            Assert.Equal(paused, c.IsPaused);
            c.Reset();
            c.WaitIfPaused();
            Assert.False(c.IsPaused);
        }

        [Theory]
        [InlineData(null, "")]
        [InlineData("a<br>b<BR/>c<br />d", "a\nb\nc\nd")]
        [InlineData("<p>a</p>\r\n<P>b</P>", "a\n\nb")]
        [InlineData("<h2>T</h2>x", "T\n\nx")]
        [InlineData("<ul><li class=\"x\">a</li><li>b</li></ul>", "• a\n• b")]
        [InlineData("a<hr/>b", "a\n————————\nb")]
        [InlineData("<b>bold</b> <a href='u'>link</a>", "bold link")]
        [InlineData("&lt;b&gt;&nbsp;&amp;", "<b> &")]
        [InlineData("  a\n\n\n\n\nb  ", "a\n\nb")]
        public void ReaderPlainText(string html, string text)
        {
            Assert.Equal(text, typeof(ReaderOverlay).GetMethod("PlainText", Priv).Invoke(null, new object[] { html }));
        }
    }
}
