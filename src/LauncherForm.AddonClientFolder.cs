/*
 * Resolves the client folder that holds the forever executable for addon placement. It tries the
 * active root, or the T12 channel path, and then ForeverDefaultRoot, each first through
 * ResolveForeverBeta and then FindForeverExeDir. It returns an empty string rather than null when
 * nothing matches.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NorsaTra
{
    internal sealed partial class LauncherForm : Form
    {
        private string ForeverClientDirForAddons()
        {
            string root = "";
            try { root = ResolveActiveWowRoot(); }
            catch { }
            if (String.IsNullOrEmpty(root))
                root = PathForChannel(ChannelT12);
            string clientDir = ResolveForeverBeta(root);
            if (String.IsNullOrEmpty(clientDir))
                clientDir = FindForeverExeDir(root);
            if (String.IsNullOrEmpty(clientDir))
                clientDir = ResolveForeverBeta(ForeverDefaultRoot);
            if (String.IsNullOrEmpty(clientDir))
                clientDir = FindForeverExeDir(ForeverDefaultRoot);
            return clientDir ?? "";
        }
    }
}
