/*
 * Installs and removes optional patch content inside a client folder, and loads and saves the
 * launcher's own settings. The Worgoblin methods write the CharacterCreate glue files and copy
 * DBFilesClient and interface folders from Data/WorgoblinMpqName into each locale subfolder of
 * Data. They choose those subfolders with one shared name filter, and the removal methods delete
 * the same folder and file names again. Fly and character-select patches are whole MPQ files,
 * written per locale through WriteMpqFileIfChanged, which leaves identical files alone. Settings pass
 * through LoadConfig, LoadState and SaveState as JSON dictionaries, and nearly every filesystem
 * step swallows its own exceptions so one failed step does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NorsaTra
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Writes the two CharacterCreate glue files into Interface/GlueXML under the root and into
        /// each locale's patch-&lt;loc&gt;-Y.MPQ folder, also copying DBFilesClient there when the
        /// pack folder has one. It ends with StripUnsafeWorgoblinGlue once files are written. If
        /// either file can't be found, the method returns before touching disk, so half of the pair
        /// is never written.
        /// </summary>
        static void InstallHdWorgoblinCreate(string wowRoot)
        {
            byte[] selletiaCreateLua = ReadEmbeddedOrAsset("NorsaTra.hd.CharacterCreate.lua", "CharacterCreate.lua");
            byte[] selletiaCreateXml = ReadEmbeddedOrAsset("NorsaTra.hd.CharacterCreate.xml", "CharacterCreate.xml");
            if (selletiaCreateLua == null || selletiaCreateXml == null)
                return;

            // CreateDirectory does nothing when the folder already exists, so a reinstall
            // overwrites the two files in place.
            string glueOut = Path.Combine(wowRoot, "Interface", "GlueXML");
            Directory.CreateDirectory(glueOut);
            File.WriteAllBytes(Path.Combine(glueOut, "CharacterCreate.lua"), selletiaCreateLua);
            File.WriteAllBytes(Path.Combine(glueOut, "CharacterCreate.xml"), selletiaCreateXml);

            // Source for the table files; it is checked per locale below, so a pack without
            // DBFilesClient still gets the glue files.
            string dbcSrc = Path.Combine(wowRoot, "Data", WorgoblinMpqName, "DBFilesClient");
            string dataDir = Path.Combine(wowRoot, "Data");
            // With no Data folder there are no locales to fill, but the strip step still runs on
            // the root copy just written.
            if (!Directory.Exists(dataDir))
            {
                StripUnsafeWorgoblinGlue(wowRoot);
                return;
            }

            foreach (string dir in Directory.GetDirectories(dataDir))
            {
                string loc = Path.GetFileName(dir);
                // Keeps only names of 4 or 5 characters with no dot and no patch prefix, so enUS
                // passes while patch-Y.MPQ or a 3-letter name is skipped. Any such name passes,
                // not only locale codes, e.g. a folder named Cache. The same filter recurs in the
                // removal and mirror methods, so change it in all of them together.
                if (string.IsNullOrEmpty(loc) || loc.IndexOf('.') >= 0 || loc.StartsWith("patch", StringComparison.OrdinalIgnoreCase)
                    || loc.Length < 4 || loc.Length > 5)
                    continue;
                // For enUS this is Data/enUS/patch-enUS-Y.MPQ, used here as a folder rather than
                // an archive file.
                string locRoot = Path.Combine(dir, LocaleWorgoblinMpqName(loc));
                if (Directory.Exists(dbcSrc))
                    CopyDir(dbcSrc, Path.Combine(locRoot, "DBFilesClient"));
                string locGlue = Path.Combine(locRoot, "Interface", "GlueXML");
                Directory.CreateDirectory(locGlue);
                File.WriteAllBytes(Path.Combine(locGlue, "CharacterCreate.lua"), selletiaCreateLua);
                File.WriteAllBytes(Path.Combine(locGlue, "CharacterCreate.xml"), selletiaCreateXml);
            }

            StripUnsafeWorgoblinGlue(wowRoot);
        }

        /// <summary>
        /// Two-argument form that looks in the worgoblin_hd asset folder.
        /// </summary>
        static byte[] ReadEmbeddedOrAsset(string resourceName, string fileName)
        {
            return ReadEmbeddedOrAsset(resourceName, fileName, "worgoblin_hd");
        }

        /// <summary>
        /// Returns the bytes of the named manifest resource if the assembly carries it. Otherwise
        /// it returns the first existing file of that name under assets/&lt;assetSubdir&gt;, and
        /// null when nothing is found. Any error while reading the resource falls through to the
        /// disk search.
        /// </summary>
        static byte[] ReadEmbeddedOrAsset(string resourceName, string fileName, string assetSubdir)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream res = asm.GetManifestResourceStream(resourceName))
                {
                    if (res != null)
                    {
                        MemoryStream ms = new MemoryStream();
                        res.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch { }

            // The assembly's own folder is searched first, then the AppDomain base folder. When
            // GetDirectoryName yields null, the empty string makes the first entry a path relative
            // to the current folder.
            string[] searchDirs =
            {
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "assets", assetSubdir),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", assetSubdir),
            };
            foreach (string dir in searchDirs)
            {
                string full = Path.Combine(dir, fileName);
                if (File.Exists(full))
                    return File.ReadAllBytes(full);
            }
            // Callers treat null as content not available and skip their install step.
            return null;
        }

        /// <summary>
        /// Undoes the Worgoblin install in four parts: the glue overlay, the top-level pack
        /// folders, the per-locale Y, Z, A and N patch folders, and the loose glue files in the
        /// root Interface/GlueXML. A null, empty or missing root returns without action.
        /// </summary>
        static void RemoveInstalledWorgoblinPack(string wowRoot)
        {
            if (string.IsNullOrEmpty(wowRoot) || !Directory.Exists(wowRoot))
                return;

            RemoveHdWorgoblinGlueOverlay(wowRoot);

            string dataDir = Path.Combine(wowRoot, "Data");
            if (Directory.Exists(dataDir))
            {
                // Only folders with these names are deleted; an archive file of the same name
                // stays, since Directory.Exists is false for files.
                string[] topLevel = { WorgoblinMpqName, "patch-A.MPQ", "patch-Z.MPQ", "patch-Y.MPQ" };
                foreach (string name in topLevel)
                {
                    string mpqDir = Path.Combine(dataDir, name);
                    if (Directory.Exists(mpqDir))
                        TryDeleteDir(mpqDir);
                }
                foreach (string dir in Directory.GetDirectories(dataDir))
                {
                    string loc = Path.GetFileName(dir);
                    if (string.IsNullOrEmpty(loc) || loc.IndexOf('.') >= 0 || loc.StartsWith("patch", StringComparison.OrdinalIgnoreCase)
                        || loc.Length < 4 || loc.Length > 5)
                        continue;
                    // For enUS this checks patch-enUS-Y.MPQ, patch-enUS-Z.MPQ, patch-enUS-A.MPQ
                    // and patch-enUS-N.MPQ.
                    foreach (string suffix in new[] { "Y", "Z", "A", "N" })
                    {
                        string locMpq = Path.Combine(dir, "patch-" + loc + "-" + suffix + ".MPQ");
                        if (Directory.Exists(locMpq))
                            TryDeleteDir(locMpq);
                    }
                }
            }

            string glue = Path.Combine(wowRoot, "Interface", "GlueXML");
            // GlueParent.lua and GlueStrings.lua are removed along with the CharacterCreate pair;
            // a file that can't be deleted is skipped silently.
            foreach (string name in new[] { "CharacterCreate.lua", "CharacterCreate.xml", "GlueParent.lua", "GlueStrings.lua" })
            {
                string path = Path.Combine(glue, name);
                if (File.Exists(path))
                {
                    try { File.Delete(path); } catch { }
                }
            }
        }

        /// <summary>
        /// Recursive delete that ignores every failure, so part of a tree can remain when a file
        /// inside it is locked.
        /// </summary>
        internal static void TryDeleteDir(string path)
        {
            if (!Directory.Exists(path))
                return;
            try
            {
                Directory.Delete(path, true);
            }
            catch { }
        }

        /// <summary>
        /// Copies the GLUES, CharacterFrame and Icons folders from Data/WorgoblinMpqName/Interface
        /// into the root Interface folder. It also copies them into each filtered locale's
        /// patch-&lt;loc&gt;-Y.MPQ/Interface. Nothing happens when the pack has no Interface
        /// folder.
        /// </summary>
        static void MirrorWorgoblinGlue(string wowRoot)
        {
            string mpqIf = Path.Combine(wowRoot, "Data", WorgoblinMpqName, "Interface");
            if (!Directory.Exists(mpqIf))
                return;

            string[] dirs = { "GLUES", "CharacterFrame", "Icons" };
            foreach (string name in dirs)
            {
                string srcDir = Path.Combine(mpqIf, name);
                if (Directory.Exists(srcDir))
                    CopyDir(srcDir, Path.Combine(wowRoot, "Interface", name));
            }

            string dataDir = Path.Combine(wowRoot, "Data");
            if (!Directory.Exists(dataDir))
                return;
            foreach (string dir in Directory.GetDirectories(dataDir))
            {
                string loc = Path.GetFileName(dir);
                if (string.IsNullOrEmpty(loc) || loc.IndexOf('.') >= 0 || loc.StartsWith("patch", StringComparison.OrdinalIgnoreCase)
                    || loc.Length < 4 || loc.Length > 5)
                    continue;
                string locIf = Path.Combine(dir, LocaleWorgoblinMpqName(loc), "Interface");
                foreach (string name in dirs)
                {
                    // Copies from the pack's own Interface subfolder, the same source used for the
                    // root copy above.
                    string srcDir = Path.Combine(mpqIf, name);
                    if (Directory.Exists(srcDir))
                        CopyDir(srcDir, Path.Combine(locIf, name));
                }
            }
        }

        /// <summary>
        /// Accepts a relative entry path that is exactly Wow.exe or lies under WorgoblinZipPrefix
        /// or Data/WorgoblinMpqName/, ignoring case. Backslashes become slashes first, so both
        /// separators match. A null or empty path gives false.
        /// </summary>
        static bool IsAllowedWorgoblinPath(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return false;
            string r = rel.Replace('\\', '/');
            if (string.Equals(r, "Wow.exe", StringComparison.OrdinalIgnoreCase))
                return true;
            return r.StartsWith(WorgoblinZipPrefix, StringComparison.OrdinalIgnoreCase)
                || r.StartsWith("Data/" + WorgoblinMpqName + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For enUS this gives patch-enUS-Y.MPQ, which callers use as a folder name under the
        /// locale directory.
        /// </summary>
        static string LocaleWorgoblinMpqName(string loc)
        {
            return "patch-" + loc + "-Y.MPQ";
        }

        /// <summary>
        /// Remove a Worgoblin MPQ folder installed under another patch name.
        /// Only folders that carry the version marker are removed.
        /// </summary>
        static void RemoveStaleWorgoblinMpq(string wowRoot, string mpqName)
        {
            // The current pack name itself is never removed by this method, only other names.
            if (string.Equals(mpqName, WorgoblinMpqName, StringComparison.OrdinalIgnoreCase))
                return;
            string dataDir = Path.Combine(wowRoot, "Data");
            string mpqDir = Path.Combine(dataDir, mpqName);
            // The marker file is what marks a folder for removal; a folder without it is left
            // alone even when its name matches.
            string marker = Path.Combine(mpqDir, ".selletia-worgoblin-version");
            if (!Directory.Exists(mpqDir) || !File.Exists(marker))
                return;
            try { Directory.Delete(mpqDir, true); }
            catch { }
        }

        /// <summary>
        /// Clear Worgoblin MPQ folders written under a locale letter other than Y.
        /// </summary>
        static void RemoveStaleWorgoblinLocaleFolders(string wowRoot, string letter)
        {
            // Empty input and Y, the letter in use, are never cleared.
            if (string.IsNullOrEmpty(letter))
                return;
            if (string.Equals(letter, WorgoblinLocaleLetter, StringComparison.OrdinalIgnoreCase))
                return;

            string dataDir = Path.Combine(wowRoot, "Data");
            if (!Directory.Exists(dataDir))
                return;

            // For letter Z this removes Data/patch-Z.MPQ and then each
            // Data/<loc>/patch-<loc>-Z.MPQ folder that passes the name filter.
            string topDir = Path.Combine(dataDir, "patch-" + letter + ".MPQ");
            if (Directory.Exists(topDir))
                TryDeleteDir(topDir);

            foreach (string dir in Directory.GetDirectories(dataDir))
            {
                string loc = Path.GetFileName(dir);
                if (string.IsNullOrEmpty(loc) || loc.IndexOf('.') >= 0 || loc.StartsWith("patch", StringComparison.OrdinalIgnoreCase)
                    || loc.Length < 4 || loc.Length > 5)
                    continue;
                string locMpq = Path.Combine(dir, "patch-" + loc + "-" + letter + ".MPQ");
                if (Directory.Exists(locMpq))
                    TryDeleteDir(locMpq);
            }
        }

        /// <summary>
        /// Removes only the read-only bit and keeps the other attributes; an empty path, a missing
        /// path or an access error is ignored.
        /// </summary>
        static void ClearReadOnlyAttr(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return;
                FileAttributes attr = File.GetAttributes(path);
                if ((attr & FileAttributes.ReadOnly) == 0)
                    return;
                File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
            }
            catch { }
        }

        /// <summary>
        /// Clears read-only on the root, then on every file beneath it, then on every subfolder. An
        /// enumeration error stops the walk partway without raising.
        /// </summary>
        static void ClearReadOnlyTree(string root)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return;
            ClearReadOnlyAttr(root);
            try
            {
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                    ClearReadOnlyAttr(file);
                foreach (string dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
                    ClearReadOnlyAttr(dir);
            }
            catch { }
        }

        /// <summary>
        /// Clears read-only on the root and its direct files only, then recursively on the listed
        /// subfolders, so Data and any unlisted folder are not walked.
        /// </summary>
        static void ClearWritableWowTree(string wowRoot)
        {
            if (string.IsNullOrEmpty(wowRoot) || !Directory.Exists(wowRoot))
                return;
            ClearReadOnlyAttr(wowRoot);
            try
            {
                foreach (string file in Directory.GetFiles(wowRoot))
                    ClearReadOnlyAttr(file);
            }
            catch { }
            string[] roots = { "Interface", "WTF", "Cache", "Logs", "Errors", "Screenshots" };
            foreach (string sub in roots)
                ClearReadOnlyTree(Path.Combine(wowRoot, sub));
        }

        /// <summary>
        /// Recursive copy that overwrites existing files and clears read-only on each target, so a
        /// later run can overwrite them again. Unlike the other helpers it catches nothing: a
        /// missing source or a locked target throws to the caller.
        /// </summary>
        static void CopyDir(string src, string dest)
        {
            Directory.CreateDirectory(dest);
            ClearReadOnlyAttr(dest);
            foreach (string file in Directory.GetFiles(src))
            {
                string dst = Path.Combine(dest, Path.GetFileName(file));
                File.Copy(file, dst, true);
                ClearReadOnlyAttr(dst);
            }
            foreach (string dir in Directory.GetDirectories(src))
                CopyDir(dir, Path.Combine(dest, Path.GetFileName(dir)));
        }
        /// <summary>
        /// Turns a user-entered path into a client root. A path naming Wow.exe gives its folder,
        /// and a folder holding Wow.exe or any existing folder gives its full path. A missing
        /// folder whose parent exists is created and returned. Blank input, or a missing parent,
        /// gives null.
        /// </summary>
        static string ResolveInstallRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            // Trims spaces and then surrounding quotes, so a path pasted with quotes still
            // resolves.
            string p = path.Trim().Trim('"');
            if (string.Equals(Path.GetFileName(p), "Wow.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(p))
                return Path.GetDirectoryName(Path.GetFullPath(p));
            if (File.Exists(Path.Combine(p, "Wow.exe")))
                return Path.GetFullPath(p);
            if (Directory.Exists(p))
                return Path.GetFullPath(p);
            string parent = Path.GetDirectoryName(p);
            if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
            {
                Directory.CreateDirectory(p);
                return Path.GetFullPath(p);
            }
            return null;
        }

        /// <summary>
        /// Reads the path box on every call, so it reflects edits not yet saved.
        /// </summary>
        string ResolveActiveWowRoot()
        {
            return ResolveInstallRoot(TxtPath.Text);
        }

        /// <summary>
        /// True only when rel is non-blank, contains no double dot, is not rooted by a slash or a
        /// drive letter, and resolves to root itself or a path under it.
        /// </summary>
        internal static bool IsSafeRelative(string rel, string root)
        {
            if (string.IsNullOrWhiteSpace(rel))
                return false;
            // Any double dot is refused, including one inside a name such as a..b.
            if (rel.IndexOf("..", StringComparison.Ordinal) >= 0)
                return false;
            if (rel.StartsWith("/") || rel.StartsWith("\\"))
                return false;
            if (rel.Length >= 2 && rel[1] == ':')
                return false;
            // Comparing against root plus a separator keeps a sibling such as C:\Game2 from
            // passing as inside C:\Game.
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string target = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            return target.Equals(rootFull, StringComparison.OrdinalIgnoreCase)
                || target.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Reads config.defaults.json from ProgramDir. A missing or unparsable file, or a top-level
        /// value that is not an object and so fails the cast, falls back to the built-in defaults,
        /// which carry Version as launcher_version.
        /// </summary>
        Dictionary<string, object> LoadConfig()
        {
            string p = Path.Combine(ProgramDir, "config.defaults.json");
            if (File.Exists(p))
            {
                try
                {
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    return (Dictionary<string, object>)ser.DeserializeObject(File.ReadAllText(p, Encoding.UTF8));
                }
                catch { }
            }
            return new Dictionary<string, object>
            {
                { "manifest_url", "https://play.realm-portal.example/client/manifest.json" },
                { "launcher_manifest_url", "https://play.realm-portal.example/client/launcher-manifest.json" },
                { "portal_url", "https://play.realm-portal.example" },
                { "realmlist", "play.realm-portal.example" },
                { "hd_torrent_url", "https://play.realm-portal.example/client/downloads/wotlk-hd-client-stable.torrent" },
                { "forever_torrent_url", "https://play.realm-portal.example/client/downloads/forever-client.torrent" },
                { "launcher_version", Version }
            };
        }
        /// <summary>
        /// Prefers the embedded public.pem resource, then public.pem in ProgramDir, and throws when
        /// neither exists, so callers must handle an exception.
        /// </summary>
        string LoadPublicPem()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream("NorsaTra.public.pem"))
            {
                if (s != null)
                {
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                        return r.ReadToEnd();
                }
            }
            string onDisk = Path.Combine(ProgramDir, "public.pem");
            if (File.Exists(onDisk))
                return File.ReadAllText(onDisk, Encoding.UTF8);
            throw new Exception("Missing public.pem");
        }

        /// <summary>
        /// Copies each known key from the state file into its field only when the key is present,
        /// so a missing key keeps the field's current value. A parse error abandons the remaining
        /// keys silently and keeps the fields already set.
        /// </summary>
        void LoadState()
        {
            if (!File.Exists(StatePath))
                return;
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, object> o = (Dictionary<string, object>)ser.DeserializeObject(File.ReadAllText(StatePath, Encoding.UTF8));
                if (o.ContainsKey("lang"))
                {
                    string L = Convert.ToString(o["lang"]) ?? "en";
                    // A language code not found in I18n falls back to en.
                    Lang = I18n.ContainsKey(L) ? L : "en";
                }
                if (o.ContainsKey("channel"))
                    Channel = ChannelT12;
                if (o.ContainsKey("client_path_stock"))
                    PathStock = Convert.ToString(o["client_path_stock"]) ?? "";
                if (o.ContainsKey("client_path_hd"))
                    PathHd = Convert.ToString(o["client_path_hd"]) ?? "";
                if (o.ContainsKey("client_path_t12"))
                    PathT12 = Convert.ToString(o["client_path_t12"]) ?? "";
                // When the flag was never stored, a saved T12 path counts as the setup having been
                // seen.
                ForeverSetupSeen = o.ContainsKey("forever_setup_seen")
                    ? ToBool(o, "forever_setup_seen")
                    : !string.IsNullOrWhiteSpace(PathT12);
                if (o.ContainsKey("client_path_forever_release"))
                    PathForeverRelease = Convert.ToString(o["client_path_forever_release"]) ?? "";
                // Unlike most keys, this one is read even when absent, so ToBool alone decides the
                // value.
                ReleaseAddons = ToBool(o, "addons_forever_release");
                // Backward compat: legacy single-path state
                if (o.ContainsKey("client_path"))
                {
                    string legacy = Convert.ToString(o["client_path"]) ?? "";
                    // The old single path fills PathStock only when no stock path was saved.
                    if (string.IsNullOrEmpty(PathStock))
                        PathStock = legacy;
                }
                if (o.ContainsKey("min_on_play"))
                    OptMinOnPlay = ToBool(o, "min_on_play");
                if (o.ContainsKey("restore_on_exit"))
                    OptRestoreOnExit = ToBool(o, "restore_on_exit");
                if (o.ContainsKey("tray_close"))
                    OptTrayClose = ToBool(o, "tray_close");
                if (o.ContainsKey("clear_cache_on_play"))
                    OptClearCache = ToBool(o, "clear_cache_on_play");
                if (o.ContainsKey("hd_graphics"))
                    OptHdGraphics = ToBool(o, "hd_graphics");
                if (o.ContainsKey("reshade_effects"))
                    OptReShade = ToBool(o, "reshade_effects");
                if (o.ContainsKey("fly_patch"))
                    OptFlyPatch = ToBool(o, "fly_patch");
                if (o.ContainsKey("hd_vulkan_crash"))
                    HdVulkanCrashed = ToBool(o, "hd_vulkan_crash");
                if (o.ContainsKey("pending_gfx_cache_clear"))
                    PendingGraphicsCacheClear = ToBool(o, "pending_gfx_cache_clear");
                if (o.ContainsKey("bg_rotate"))
                    OptBgRotate = ToBool(o, "bg_rotate");
                if (o.ContainsKey("bg_choice"))
                {
                    string bc = Convert.ToString(o["bg_choice"]);
                    // Only a value listed in BackgroundChoices is kept; anything else leaves
                    // OptBgChoice unchanged.
                    if (Array.IndexOf(BackgroundChoices, bc) >= 0)
                        OptBgChoice = bc;
                }
                if (o.ContainsKey("theme"))
                    OptTheme = Convert.ToString(o["theme"]);
                if (o.ContainsKey("solid_glass"))
                    OptSolidGlass = ToBool(o, "solid_glass");
                if (o.ContainsKey("start_tab"))
                    OptStartTab = Convert.ToString(o["start_tab"]);
                if (o.ContainsKey("autostart"))
                    OptAutoStart = ToBool(o, "autostart");
                if (o.ContainsKey("forever_locale_chosen"))
                    ForeverLocaleChosen = ToBool(o, "forever_locale_chosen");
                if (o.ContainsKey("forever_locale"))
                {
                    string fl = Convert.ToString(o["forever_locale"]) ?? "";
                    if (IsForeverLocale(fl))
                        ForeverLocale = fl;
                }
            }
            catch { }
        }

        /// <summary>
        /// After the base load, fills the path box from the path stored for the current channel and
        /// then updates the channel-dependent controls.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            TxtPath.Text = PathForChannel(Channel);
            ApplyChannelUi();
        }

        /// <summary>
        /// Calls RememberCurrentPath first, then writes every setting as one JSON object, with
        /// client_path taken from the path box alongside the per-channel paths. Any failure, such
        /// as a read-only state file, is ignored.
        /// </summary>
        void SaveState()
        {
            try
            {
                RememberCurrentPath();
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, object> o = new Dictionary<string, object>
                {
                    { "client_path", TxtPath.Text },
                    { "client_path_stock", PathStock },
                    { "client_path_hd", PathHd },
                    { "client_path_t12", PathT12 },
                    { "forever_setup_seen", ForeverSetupSeen },
                    { "client_path_forever_release", PathForeverRelease },
                    { "addons_forever_release", ReleaseAddons },
                    { "channel", Channel },
                    { "lang", Lang },
                    { "min_on_play", OptMinOnPlay },
                    { "restore_on_exit", OptRestoreOnExit },
                    { "tray_close", OptTrayClose },
                    { "clear_cache_on_play", OptClearCache },
                    { "hd_graphics", OptHdGraphics },
                    { "reshade_effects", OptReShade },
                    { "fly_patch", OptFlyPatch },
                    { "hd_vulkan_crash", HdVulkanCrashed },
                    { "pending_gfx_cache_clear", PendingGraphicsCacheClear },
                    { "bg_rotate", OptBgRotate },
                    { "bg_choice", OptBgChoice },
                    { "forever_locale", ForeverLocale },
                    { "forever_locale_chosen", ForeverLocaleChosen },
                    { "theme", OptTheme },
                    { "solid_glass", OptSolidGlass },
                    { "start_tab", OptStartTab },
                    { "autostart", OptAutoStart }
                };
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(StatePath, ser.Serialize(o), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Reads seven bytes of Wow.exe at a fixed offset and changes one byte only when they match
        /// the expected sequence exactly. A file that already holds the wanted sequence, or holds
        /// anything else, is left untouched. Open, read and write failures are all ignored.
        /// </summary>
        void EnsureCharEnumLimit(string wowRoot)
        {
            string exe = Path.Combine(wowRoot, "Wow.exe");
            if (!File.Exists(exe))
                return;
            byte[] expected = { 0x80, 0x7D, 0xFF, 0x0A, 0xC7, 0x45, 0xF8 };
            byte[] wanted = { 0x80, 0x7D, 0xFF, 0x32, 0xC7, 0x45, 0xF8 };
            try
            {
                // FileShare.Read lets other readers open the file while it is held for writing
                // here.
                using (FileStream fs = new FileStream(exe, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    // The file must be at least 409679 + 7 = 409686 bytes long.
                    if (fs.Length < 409679 + expected.Length) return;
                    // The compare starts at 409674 + 2 = 409676. The two sequences differ only at
                    // index 3, and 409676 + 3 = 409679 is the byte written below.
                    fs.Position = 409674 + 2;
                    byte[] actual = new byte[expected.Length];
                    if (fs.Read(actual, 0, actual.Length) != actual.Length) return;
                    bool sameUnpatched = true;
                    bool alreadyPatched = true;
                    for (int i = 0; i < expected.Length; i++)
                    {
                        if (actual[i] != expected[i]) sameUnpatched = false;
                        if (actual[i] != wanted[i]) alreadyPatched = false;
                    }
                    // Returns when the wanted bytes are already present, or when the bytes match
                    // neither sequence.
                    if (alreadyPatched || !sameUnpatched) return;
                    fs.Position = 409679;
                    fs.WriteByte(0x32);
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts a buffer of at least 32 bytes that starts with the fixed four-byte signature and
        /// whose Int32 at offset 8 equals the buffer length. A 1000-byte download must declare
        /// 1000, so a truncated download fails this check.
        /// </summary>
        static bool IsCompleteMpq(byte[] mpq)
        {
            if (mpq == null || mpq.Length < 32)
                return false;
            if (mpq[0] != 0x4D || mpq[1] != 0x50 || mpq[2] != 0x51 || mpq[3] != 0x1A)
                return false;
            int declared = BitConverter.ToInt32(mpq, 8);
            return declared > 0 && declared == mpq.Length;
        }

        /// <summary>
        /// Downloads the character-select patch into the launcher cache and writes it as
        /// patch-&lt;loc&gt;-Y.MPQ into every four-character locale folder. A failed download or an
        /// incomplete file leaves the client unchanged.
        /// </summary>
        void EnsureCharSelectMpq(string wowRoot)
        {
            string dataDir = Path.Combine(wowRoot, "Data");
            if (!Directory.Exists(dataDir))
                return;

            string src = Path.Combine(AppDataDir, "cache", "charselect-Y.mpq");
            Directory.CreateDirectory(Path.GetDirectoryName(src));
            const string CharselectUrl = "https://play.realm-portal.example/client/patches/charselect-Y.mpq";
            // A download error returns before the cached file is read.
            try { DownloadFile(CharselectUrl, src, null); }
            catch { return; }

            byte[] cs = File.ReadAllBytes(src);
            if (!IsCompleteMpq(cs))
                return;

            foreach (string dir in Directory.GetDirectories(dataDir))
            {
                string loc = Path.GetFileName(dir);
                // Only names of exactly four characters qualify here, unlike the 4-to-5 character
                // filter of the Worgoblin methods.
                if (string.IsNullOrEmpty(loc) || loc.Length != 4 || loc.StartsWith("patch", StringComparison.OrdinalIgnoreCase))
                    continue;
                string mpqName = "patch-" + loc + "-Y.MPQ";
                // WriteMpqFileIfChanged first deletes any folder with this name, such as a Y folder left
                // by the Worgoblin install, and then writes the file.
                WriteMpqFileIfChanged(Path.Combine(dir, mpqName), cs);
            }
        }

        /// <summary>
        /// Deletes the cached patch-Maw.mpq, then the T patch in each locale folder whose name has
        /// four characters and starts with a letter, trying both extension cases.
        /// </summary>
        void RemoveMawMpq(string wowRoot)
        {
            TryDeleteFile(Path.Combine(AppDataDir, "cache", "patch-Maw.mpq"));
            string dataDir = Path.Combine(wowRoot, "Data");
            if (!Directory.Exists(dataDir))
                return;
            foreach (string dir in Directory.GetDirectories(dataDir))
            {
                string loc = Path.GetFileName(dir);
                if (string.IsNullOrEmpty(loc) || loc.Length != 4 || loc.StartsWith("patch", StringComparison.OrdinalIgnoreCase)
                    || !char.IsLetter(loc[0]) || loc.IndexOf('.') >= 0)
                    continue;
                TryDeleteFile(Path.Combine(dir, "patch-" + loc + "-T.MPQ"));
                TryDeleteFile(Path.Combine(dir, "patch-" + loc + "-T.mpq"));
            }
        }

        /// <summary>
        /// Writes Patch-O as Data/patch-O.MPQ, then installs per-locale V patches. HD clients first
        /// lose the old Z and V files, then get a locale-specific archive for each locale that has
        /// one. Other clients get the same Patch-O bytes as patch-V.MPQ at the top level and in
        /// each locale. Nothing is written when Patch-O is missing or shorter than 32 bytes.
        /// </summary>
        void EnsureFlyAnywhereMpq(string wowRoot)
        {
            byte[] fly = ReadEmbeddedOrAsset("NorsaTra.fly.Patch-O.mpq", "Patch-O.mpq", "flyanywhere");
            if (fly == null || fly.Length < 32)
                return;

            string dataDir = Path.Combine(wowRoot, "Data");
            Directory.CreateDirectory(dataDir);
            WriteMpqFileIfChanged(Path.Combine(dataDir, "patch-O.MPQ"), fly);

            if (LooksLikeHdClient(wowRoot))
            {
                // Old V files are cleared before writing, so a locale with no HD archive of its
                // own ends up with no V patch rather than a stale one.
                RemoveLegacyFlyZMpqs(dataDir);
                RemoveFlyLetterMpqs(dataDir, FlyLocaleLetter);
                foreach (string dir in Directory.GetDirectories(dataDir))
                {
                    string loc = Path.GetFileName(dir);
                    if (string.IsNullOrEmpty(loc) || loc.Length != 4 || loc.StartsWith("patch", StringComparison.OrdinalIgnoreCase)
                        || !char.IsLetter(loc[0]) || loc.IndexOf('.') >= 0)
                        continue;
                    // Lookups use the lower-case locale, e.g. enUS looks for patch-enus-Z.MPQ,
                    // while the written file keeps the folder's case as patch-enUS-V.MPQ.
                    string loweredLoc = loc.ToLowerInvariant();
                    byte[] flyLoc = ReadEmbeddedOrAsset(
                        "NorsaTra.fly.hd.patch-" + loweredLoc + "-Z.MPQ",
                        "patch-" + loweredLoc + "-Z.MPQ",
                        Path.Combine("flyanywhere", ChannelHd));
                    if (flyLoc == null || flyLoc.Length < 32)
                        continue;
                    WriteMpqFileIfChanged(Path.Combine(dir, "patch-" + loc + "-V.MPQ"), flyLoc);
                }
                return;
            }

            WriteMpqFileIfChanged(Path.Combine(dataDir, "patch-V.MPQ"), fly);
            foreach (string dir in Directory.GetDirectories(dataDir))
            {
                string loc = Path.GetFileName(dir);
                if (string.IsNullOrEmpty(loc) || loc.Length != 4 || loc.StartsWith("patch", StringComparison.OrdinalIgnoreCase)
                    || !char.IsLetter(loc[0]) || loc.IndexOf('.') >= 0)
                    continue;
                WriteMpqFileIfChanged(Path.Combine(dir, "patch-" + loc + "-V.MPQ"), fly);
            }
            // Z leftovers are removed only after the V files are in place.
            RemoveLegacyFlyZMpqs(dataDir);
        }

        /// <summary>
        /// Removes patch-O and patch-V at the top of Data in every mix of letter and extension
        /// case, then the per-locale V patches and all Z patches.
        /// </summary>
        void RemoveFlyAnywhereMpqs(string wowRoot)
        {
            string dataDir = Path.Combine(wowRoot, "Data");
            if (!Directory.Exists(dataDir))
                return;

            TryDeleteFile(Path.Combine(dataDir, "patch-O.MPQ"));
            TryDeleteFile(Path.Combine(dataDir, "patch-O.mpq"));
            TryDeleteFile(Path.Combine(dataDir, "patch-o.MPQ"));
            TryDeleteFile(Path.Combine(dataDir, "patch-o.mpq"));
            TryDeleteFile(Path.Combine(dataDir, "patch-V.MPQ"));
            TryDeleteFile(Path.Combine(dataDir, "patch-V.mpq"));
            TryDeleteFile(Path.Combine(dataDir, "patch-v.MPQ"));
            TryDeleteFile(Path.Combine(dataDir, "patch-v.mpq"));
            RemoveFlyLetterMpqs(dataDir, FlyLocaleLetter);
            RemoveLegacyFlyZMpqs(dataDir);
        }

        /// <summary>
        /// Deletes patch-Z at the top of Data and patch-&lt;loc&gt;-Z in each four-character
        /// subfolder, in every mix of letter and extension case.
        /// </summary>
        static void RemoveLegacyFlyZMpqs(string dataDir)
        {
            TryDeleteFile(Path.Combine(dataDir, "patch-Z.MPQ"));
            TryDeleteFile(Path.Combine(dataDir, "patch-z.MPQ"));
            TryDeleteFile(Path.Combine(dataDir, "patch-Z.mpq"));
            TryDeleteFile(Path.Combine(dataDir, "patch-z.mpq"));
            if (!Directory.Exists(dataDir))
                return;
            foreach (string dir in Directory.GetDirectories(dataDir))
            {
                string loc = Path.GetFileName(dir);
                if (string.IsNullOrEmpty(loc) || loc.Length != 4)
                    continue;
                TryDeleteFile(Path.Combine(dir, "patch-" + loc + "-Z.MPQ"));
                TryDeleteFile(Path.Combine(dir, "patch-" + loc + "-Z.mpq"));
                TryDeleteFile(Path.Combine(dir, "patch-" + loc + "-z.MPQ"));
                TryDeleteFile(Path.Combine(dir, "patch-" + loc + "-z.mpq"));
            }
        }

        /// <summary>
        /// Deletes patch-&lt;loc&gt;-&lt;letter&gt; in both letter cases and both extension cases
        /// for every subfolder with a four-character name, with no other name check.
        /// </summary>
        static void RemoveFlyLetterMpqs(string dataDir, string letter)
        {
            if (!Directory.Exists(dataDir) || string.IsNullOrEmpty(letter))
                return;
            string upper = letter.ToUpperInvariant();
            string lower = letter.ToLowerInvariant();
            foreach (string dir in Directory.GetDirectories(dataDir))
            {
                string loc = Path.GetFileName(dir);
                if (string.IsNullOrEmpty(loc) || loc.Length != 4)
                    continue;
                TryDeleteFile(Path.Combine(dir, "patch-" + loc + "-" + upper + ".MPQ"));
                TryDeleteFile(Path.Combine(dir, "patch-" + loc + "-" + upper + ".mpq"));
                TryDeleteFile(Path.Combine(dir, "patch-" + loc + "-" + lower + ".MPQ"));
                TryDeleteFile(Path.Combine(dir, "patch-" + loc + "-" + lower + ".mpq"));
            }
        }

        /// <summary>
        /// Writes the archive unless an identical file is already there. A folder of the same name
        /// is removed first, and an existing file of equal length is compared byte by byte so
        /// unchanged content is not rewritten. All errors are ignored, so callers can't tell
        /// whether the write happened.
        /// </summary>
        static void WriteMpqFileIfChanged(string path, byte[] mpq)
        {
            try
            {
                if (Directory.Exists(path))
                    TryDeleteDir(path);
                if (File.Exists(path))
                {
                    FileInfo fi = new FileInfo(path);
                    if (fi.Length == mpq.Length)
                    {
                        byte[] existing = File.ReadAllBytes(path);
                        // Checked again on the bytes actually read, since the file can change
                        // between the size check and the read.
                        if (existing.Length == mpq.Length)
                        {
                            bool same = true;
                            for (int i = 0; i < mpq.Length; i++)
                            {
                                if (existing[i] != mpq[i])
                                {
                                    same = false;
                                    break;
                                }
                            }
                            if (same)
                                return;
                        }
                    }
                }
                // Creates the parent folder so the file can be written even when its directory
                // does not exist yet.
                string parent = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(parent))
                    Directory.CreateDirectory(parent);
                File.WriteAllBytes(path, mpq);
            }
            catch { }
        }

    }
}
