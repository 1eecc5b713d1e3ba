/*
 * Builds a plain-text diagnostic report about the selected client folder and posts setup-dialog
 * updates onto that dialog's own UI thread. The report masks the user profile path and prints
 * placeholders for empty values.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace NorsaTra
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// If the path is the user profile or sits under it, that prefix becomes %USERPROFILE%. The
        /// separator check keeps a sibling such as C:\Users\Bob2 from matching profile
        /// C:\Users\Bob. Empty path and build values print "not selected" and "unknown" instead of
        /// blanks.
        /// </summary>
        private string ForeverSetupDiagnostic(string path,
            string installedBuild, bool hasCascFiles, bool hasSharedFiles)
        {
            string profile = Environment.GetFolderPath
                (Environment.SpecialFolder.UserProfile);
            if (profile.Length > 0 && (string.Equals(path, profile,
                    StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(profile + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)))
                path = "%USERPROFILE%" + path.Substring(profile.Length);

            return string.Join(Environment.NewLine,
                "NorsaTra Launcher " + Version,
                "Folder: " + (path.Length == 0 ? "not selected" : path),
                "Installed build: " + (installedBuild.Length == 0 ? "unknown" : installedBuild),
                "Required build: " + ForeverProfile.Build,
                "Signed build profile: " +
                    (ForeverProfileOnline ? "server" : "bundled"),
                "CASC files detected: " + (hasCascFiles ? "yes" : "no"),
                "Shared client files detected: " + (hasSharedFiles ? "yes" : "no"));
        }

        /// <summary>
        /// Queues the update on the dialog's thread without waiting. If the handle does not exist
        /// yet, the update is dropped. An InvalidOperationException from a handle torn down
        /// mid-call is ignored.
        /// </summary>
        private static void PostForeverSetup(
            Form dialog, Action update)
        {
            try { if (dialog.IsHandleCreated) dialog.BeginInvoke(update); }
            catch (InvalidOperationException) { }
        }
    }
}
