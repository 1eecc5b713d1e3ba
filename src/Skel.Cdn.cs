// TEMPORARY SKELETON (owner: cdn helper). Replace with ForeverCdnUpdate.cs / ForeverTorrentLayout.cs, then delete.
using System; using System.Collections; using System.Collections.Generic;
namespace NorsaTra {
 internal static class ForeverTorrentLayout {
  public static string ResolveClientRoot(string path) { return path; }
  public static bool Playable(string root) { return false; }
  public static bool IsProductRoot(string path) { return false; }
 }
 internal static class ForeverCdnUpdate {
  internal sealed class Outcome { public int Removed, Corrupt, Fetched, Unfixed; }
  public static bool IsSharedBattleNet(string root) { return false; }
  public static bool IdxFailed(string root) { return false; }
  public static void MarkIdxFailed(string root) { }
  public static void ClearIdxFailed(string root) { }
  public static void ClearCachedIndexes(string root, bool flag) { }
  public static void DropIndexCache(string root) { }
  public static string BuildBlockReason(string root, string build) { throw new NotImplementedException(); }
  public static string BuildInfoState(string root, string build) { return null; }
  public static bool ProductMetadataMatches(string root, string build, string product) { throw new NotImplementedException(); }
  public static bool HasOversizedArchive(string root) { return false; }
  public static bool HasShortIndex(string root) { return false; }
  public static string Sha256(string path) { return LauncherForm.Sha256File(path); }
  public static void InstallBase(string root, string planPath, IList mirrors, Action pause, Action<long, long> progress, Action<string> log) { throw new NotImplementedException(); }
  public static Outcome Apply(string root, Dictionary<string, object> manifest, Action pause, Action<long, long> progress, Action<string> log, bool repair) { throw new NotImplementedException(); }
  public static void DownloadOurFiles(string root, Dictionary<string, object> manifest, Action pause, Action<string> log) { throw new NotImplementedException(); }
 }
}
