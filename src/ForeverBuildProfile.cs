/*
 * Turns a decoded manifest dictionary into a profile for one exact build. The profile holds delta
 * and install manifest URLs, the base locale list and one sub-profile per extra-locale payload.
 * Parse checks schema, product, build format, locale codes and manifest file names, and throws
 * FormatException on any mismatch. IncludesLocale, ForLocale and AcceptsReceipt then answer
 * questions from the base profile and its payload sub-profiles together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace NorsaTra
{
    // Validates the mirrored 1.60 manifest that owns one exact client build.
    internal sealed class ForeverBuildProfile
    {
        /// <summary>
        /// Every manifest URL in a profile is this root plus a file name that ManifestUrl has
        /// checked.
        /// </summary>
        private const string DownloadRoot = "https://wow.norsatra.example/client/downloads/";
        internal const string Url = DownloadRoot + "forever-build.json";
        internal const string TestUrl = DownloadRoot + "forever-test-build.json";
        internal readonly string Build;
        internal readonly string DeltaUrl;
        internal readonly string InstallUrl;
        internal readonly string InstallReceipt;
        /// <summary>
        /// Null means the manifest listed no locales, and IncludesLocale then accepts any locale.
        /// </summary>
        private readonly List<string> locales;
        private readonly Dictionary<string, ForeverBuildProfile> localePayloads;

        private ForeverBuildProfile(string build, string deltaUrl, string installUrl, List<string> locales, Dictionary<string, ForeverBuildProfile> localePayloads, string installReceipt)
        {
            Build = build;
            DeltaUrl = deltaUrl;
            InstallUrl = installUrl;
            this.locales = locales;
            this.localePayloads = localePayloads;
            InstallReceipt = installReceipt;
        }

        internal bool IncludesLocale(string locale)
        {
            // Locale comparison is case-sensitive, so "enUS" and "enus" are different locales.
            return locales == null || locales.Contains(locale) || localePayloads.ContainsKey(locale);
        }

        internal ForeverBuildProfile ForLocale(string locale)
        {
            ForeverBuildProfile profile;
            return localePayloads.TryGetValue(locale, out profile) ? profile : this;
        }

        internal bool AcceptsReceipt(string receipt)
        {
            if (receipt == InstallReceipt) return true;
            // A receipt is accepted if it matches the base profile's receipt or any payload's
            // build|delta_manifest receipt.
            foreach (ForeverBuildProfile profile in localePayloads.Values) if (profile.InstallReceipt == receipt) return true;
            return false;
        }

        internal static ForeverBuildProfile Parse(Dictionary<string, object> manifest)
        {
            string build = Field(manifest, "build");
            Version parsed;
            if (Field(manifest, "schema_version") != "1" ||
                        Field(manifest, "product") != "wowf" ||
                        !Version.TryParse(build, out parsed) || parsed.Major != 1 || parsed.Minor != 60 || parsed.Revision <= 0 || parsed.ToString() != build)
            { throw new FormatException("Invalid Forever build profile"); }
            List<string> locales = null;
            object rawLocales;
            if (manifest.TryGetValue("locales", out rawLocales))
            {
                IList values = rawLocales as IList;
                if (values == null || values.Count == 0) throw new FormatException("Invalid Forever locales");
                locales = new List<string>();
                foreach (object value in values)
                {
                    string locale = value as string;
                    // Codes must be two lowercase letters then two uppercase letters, like "ruRU",
                    // and may not repeat.
                    if (locale == null || !Regex.IsMatch(locale, @"\A[a-z]{2}[A-Z]{2}\z") || locales.Contains(locale)) throw new FormatException("Invalid Forever locale");
                    locales.Add(locale);
                }
            }
            else if (build == "1.60.1.71139") locales = new List<string> { "enUS", "ruRU", "deDE" };
            var payloads = new Dictionary<string, ForeverBuildProfile>(StringComparer.Ordinal);
            object rawPayloads;
            if (manifest.TryGetValue("locale_payloads", out rawPayloads))
            {
                var values = rawPayloads as Dictionary<string, object>;
                if (values == null || locales == null) throw new FormatException("Invalid Forever locale payloads");
                foreach (var item in values)
                {
                    var payload = item.Value as Dictionary<string, object>;
                    // Payload locales must be absent from the base list, so each locale belongs to
                    // either the base profile or one payload.
                    if (!Regex.IsMatch(item.Key, @"\A[a-z]{2}[A-Z]{2}\z") || locales.Contains(item.Key) || payload == null) throw new FormatException("Invalid Forever locale payload");
                    string delta = Field(payload, "delta_manifest");
                    payloads.Add(item.Key, new ForeverBuildProfile(build, ManifestUrl(delta), ManifestUrl(Field(payload, "install_manifest")), new List<string> { item.Key }, new Dictionary<string, ForeverBuildProfile>(StringComparer.Ordinal), build + "|" + delta));
                }
            }
            // The base profile's receipt is the build string alone.
            return new ForeverBuildProfile(build, ManifestUrl(Field(manifest, "delta_manifest")), ManifestUrl(Field(manifest, "install_manifest")), locales, payloads, build);
        }

        private static string Field(Dictionary<string, object> manifest, string name)
        {
            object value;
            // A missing key or a null manifest gives "". A numeric value is turned into a string,
            // so schema_version given as the number 1 also passes.
            return manifest != null && manifest.TryGetValue(name, out value) ? Convert.ToString(value) : "";
        }

        private static string ManifestUrl(string name)
        {
            // The name must be a single file name with no directory part. An empty string from a
            // missing field fails here too.
            if (!Regex.IsMatch(name, @"\Aforever-[A-Za-z0-9_-]+\.json\z")) throw new FormatException("Invalid Forever payload manifest name");
            return DownloadRoot + name;
        }
    }
}
