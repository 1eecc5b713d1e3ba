/*
 * Checks the parsing rules of ForeverBuildProfile, its locale and receipt logic, the blocking
 * behaviour of TransferControl, and ReaderOverlay's private HTML-to-text conversion. Profile
 * starts from a valid profile dictionary and overlays the keys of a test row, so each row changes
 * one rule at a time. PlainText is reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace NorsaTra.Tests
{
    /// <summary>Rules of the standalone files: build profile, transfer control, reader text.</summary>
    public class RulesTests
    {
        /// <summary>
        /// These flags find ReaderOverlay's private static PlainText.
        /// </summary>
        const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Pl is a valid locale payload naming both of its manifests, written with single quotes.
        /// It replaces the "$" in a row.
        /// </summary>
        const string Pl = "{'delta_manifest':'forever-ru.json','install_manifest':'forever-ru-install.json'}";

        /// <summary>A valid profile decoded by JavaScriptSerializer, with the keys of extra ('→", $ = payload) laid over it.</summary>
        static ForeverBuildProfile Profile(string extra)
        {
            var js = new JavaScriptSerializer();
            var d = js.Deserialize<Dictionary<string, object>>("{\"schema_version\":1,\"product\":\"wowf\",\"build\":\"1.60.2.5\",\"delta_manifest\":\"forever-delta.json\",\"install_manifest\":\"forever-install.json\"}");
            // "$" is replaced before the quotes are swapped, so Pl's own quotes become double
            // quotes too. Overlay keys replace the base values, and a key given null keeps a null
            // value instead of dropping out.
            foreach (var kv in js.Deserialize<Dictionary<string, object>>(extra.Replace("$", Pl).Replace('\'', '"'))) d[kv.Key] = kv.Value;
            return ForeverBuildProfile.Parse(d);
        }

        /// <summary>
        /// A null error means the profile must parse and keep build 1.60.2.5. Otherwise parsing
        /// must throw FormatException with "Invalid Forever " + error. The rows show that
        /// schema_version must be the integer 1 (1.0, "1.0" and null fail while "1" passes) and
        /// that product is case-sensitive. They also show that each locale code must be exact-case
        /// and unique, and that locale_payload keys must not repeat a listed locale.
        /// </summary>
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
            // The accepted case still checks Build, so an overlay that parses but changes the
            // build would fail here.
            if (error == null) { Assert.Equal("1.60.2.5", Profile(extra).Build); return; }
            Assert.Equal("Invalid Forever " + error, Assert.Throws<FormatException>(() => Profile(extra)).Message);
        }

        /// <summary>
        /// A profile without a locales key includes frFR. Matching is case-exact ("enus" is
        /// refused). A locale_payloads key counts as included even when it is not in the build's
        /// own list.
        /// </summary>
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
            // ForLocale returns the same instance for a locale the base profile lists, and a
            // sub-profile only for a payload key.
            Assert.Same(p, p.ForLocale("enUS"));
            Assert.Equal(ForeverBuildProfile.Url.Replace("build", "delta"), p.DeltaUrl);
            // Expected URLs replace "build" in ForeverBuildProfile.Url with the manifest's name
            // part: "delta" for the base, "ru" and "ru-install" for the ruRU payload.
            Assert.Equal(ForeverBuildProfile.Url.Replace("build", "ru"), ru.DeltaUrl);
            Assert.Equal(ForeverBuildProfile.Url.Replace("build", "ru-install"), ru.InstallUrl);
            Assert.Equal(new[] { false, true }, new[] { ru.IncludesLocale("enUS"), ru.IncludesLocale("ruRU") });
            Assert.Equal("1.60.2.5|forever-ru.json", ru.InstallReceipt);
            // The base profile accepts a bare build receipt and the receipt of its own ruRU
            // payload. It refuses a receipt for another manifest or another build, while the
            // sub-profile refuses the bare build.
            Assert.Equal(new[] { true, true, false, false }, new[] { p.AcceptsReceipt("1.60.2.5"), p.AcceptsReceipt("1.60.2.5|forever-ru.json"),
                p.AcceptsReceipt("1.60.2.5|forever-delta.json"), p.AcceptsReceipt("1.60.2.4") });
            Assert.False(ru.AcceptsReceipt("1.60.2.5"));
        }

        [Fact]
        public void PauseHoldsWorkerUntilResume()
        {
            var c = new TransferControl();
            c.Pause();
            var t = new Thread(c.WaitIfPaused);
            t.Start();
            // The worker is still blocked in WaitIfPaused after 400 ms, and Resume must let it
            // finish within 2 s.
            Assert.False(t.Join(400));
            c.Resume();
            Assert.True(t.Join(2000));
            Assert.False(c.IsPaused);
        }

        /// <summary>
        /// The rows show these rules. Null gives "". Every br spelling becomes a newline, and p or
        /// h2 blocks are separated by a blank line. Each li becomes a "• " line, hr becomes a line
        /// of eight dashes, other tags are dropped, entities are decoded with nbsp as a space, and
        /// the result is trimmed with runs of blank lines collapsed to one.
        /// </summary>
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
