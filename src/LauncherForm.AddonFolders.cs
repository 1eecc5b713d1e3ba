/*
 * The add-on tab's folder actions: which add-on folders the launcher must never touch, removing a
 * catalog add-on with every folder it installed, and opening the client's AddOns folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace NorsaTra
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// The client's own interface modules ship as AddOns folders named "Blizzard_&lt;Module&gt;".
        /// The launcher never lists, overwrites, removes or archives them, whatever a catalog zip
        /// or a manifest says. The name is matched ignoring case.
        /// </summary>
        private static bool IsProtectedAddon(string name)
        {
            return name != null && name.StartsWith("Blizzard_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes every folder CatalogAddonInstalled matches: the folder named Name, each of the
        /// add-on's Folders, and every folder whose ".idn-pack" holds its Id. Protected names are
        /// skipped. A linked folder is refused before anything is deleted, so a recursive delete
        /// never follows a link out of AddOns. A failure throws and the caller shows its message.
        /// </summary>
        private void RemoveCatalogAddon(CatalogAddon it, string addonsDir)
        {
            var names = new List<string>();
            names.Add(it.Name);
            if (it.Folders != null) names.AddRange(it.Folders);
            foreach (var dir in Directory.GetDirectories(addonsDir))
            {
                var pack = Path.Combine(dir, ".idn-pack");
                if (File.Exists(pack) && string.Equals(File.ReadAllText(pack).Trim(), it.Id, StringComparison.OrdinalIgnoreCase))
                    names.Add(Path.GetFileName(dir));
            }

            // The same folder can be named twice, for example by Name and by its pack marker.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var targets = new List<string>();
            foreach (var name in names)
            {
                if (string.IsNullOrEmpty(name) || IsProtectedAddon(name) || !seen.Add(name)) continue;
                var dir = Path.Combine(addonsDir, name);
                if (!Directory.Exists(dir)) continue;
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) throw new IOException("Addon directory is a link: " + name);
                targets.Add(dir);
            }

            foreach (var dir in targets)
            {
                ClearReadOnlyTree(dir);
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Opens the active client's Interface\AddOns folder in the shell, creating it first. With
        /// no client folder the path message says what to pick instead. Where the runtime has no
        /// shell (Mono), xdg-open opens it; a failure to open is swallowed, as for the data folder
        /// button.
        /// </summary>
        private void OpenAddonsFolder()
        {
            var dir = ActiveAddonsDir();
            if (string.IsNullOrEmpty(dir))
            {
                MessageBox.Show(this, AddonPathMessage(), T["title"], MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start(dir);
            }
            catch { try { System.Diagnostics.Process.Start("xdg-open", "\"" + dir + "\""); } catch { } }
        }
    }
}
