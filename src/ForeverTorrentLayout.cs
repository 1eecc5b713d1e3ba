/*
 * Decides from the files on disk whether a folder is a Forever product root and whether its
 * install is complete enough to play. The product root holds Data/data (data.NNN archives and
 * their *.idx indexes), .build.info and the _forever_ (Wow.exe) and _classic_beta_ (WowB.exe)
 * install folders. ResolveClientRoot maps a chosen install folder back to that root.
 */
using System;
using System.IO;

namespace NorsaTra
{
    internal static class ForeverTorrentLayout
    {
        /// <summary>
        /// Install folders inside the product root; choosing one of them means its parent.
        /// </summary>
        private static readonly string[] InstallFolders = { "_forever_", "_classic_beta_" };

        /// <summary>
        /// A _forever_ or _classic_beta_ folder → its parent, the product root. Any other folder,
        /// including an empty or new one, comes back unchanged, as does null or empty input.
        /// </summary>
        public static string ResolveClientRoot(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string leaf = Path.GetFileName(trimmed);
            foreach (string folder in InstallFolders)
            {
                if (!string.Equals(leaf, folder, StringComparison.OrdinalIgnoreCase)) continue;
                string parent = Path.GetDirectoryName(trimmed);
                // A bare folder name has no parent, so the input itself is returned.
                if (!string.IsNullOrEmpty(parent)) return parent;
            }
            return path;
        }

        /// <summary>
        /// True when the base install is complete: the index data is there (data.000 and an
        /// .idx), .build.info and _forever_\Wow.exe exist, and no base install is still running
        /// (Data\data\cdn-install.state is removed only when InstallBase finishes).
        /// </summary>
        public static bool Playable(string root)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return false;
            return LauncherForm.ForeverHasCascIndexes(root)
                && File.Exists(Path.Combine(root, ".build.info"))
                && File.Exists(Path.Combine(root, "_forever_", "Wow.exe"))
                && !ForeverCdnUpdate.BaseInstallUnfinished(root);
        }

        /// <summary>
        /// True when the folder holds .build.info and at least one of the install folders. Bad
        /// paths give false.
        /// </summary>
        public static bool IsProductRoot(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(Path.Combine(path, ".build.info"))) return false;
                foreach (string folder in InstallFolders)
                    if (Directory.Exists(Path.Combine(path, folder))) return true;
            }
            catch { }
            return false;
        }
    }
}
