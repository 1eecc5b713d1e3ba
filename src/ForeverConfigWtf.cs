/*
 * Writes the Forever client's startup settings into the client's WTF\Config.wtf through
 * LauncherForm.UpsertConfigWtfKeys: the client locale on every language pick and test update,
 * and a first config for a fresh test copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NorsaTra;

namespace VelveLor.Services
{
    internal static class ForeverConfigWtf
    {
        /// <summary>
        /// Sets the text and audio locale (xxYY, e.g. "ruRU") in installDir\WTF\Config.wtf,
        /// creating the file when missing and keeping every other line.
        /// </summary>
        public static void ApplyForeverLocale(string installDir, string locale)
        {
            LauncherForm.UpsertConfigWtfKeys(ConfigPath(installDir), LocaleKeys(locale));
        }

        /// <summary>
        /// Writes the first Config.wtf of a test copy: the server address ("host:port") and the
        /// locale. The caller runs it only when no Config.wtf exists yet.
        /// </summary>
        public static void PrepareTestStartupConfig(string installDir, string hostPort, string locale)
        {
            Dictionary<string, string> kv = LocaleKeys(locale);
            kv[LauncherForm.PortalCvar] = hostPort;
            LauncherForm.UpsertConfigWtfKeys(ConfigPath(installDir), kv);
        }

        private static string ConfigPath(string installDir)
        {
            return Path.Combine(installDir, "WTF", "Config.wtf");
        }

        private static Dictionary<string, string> LocaleKeys(string locale)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                { "textLocale", locale },
                { "audioLocale", locale }
            };
        }
    }
}
