// TEMPORARY SKELETON (owner: self-update helper). Replace with LauncherSelfUpdate.cs, then delete.
using System;
namespace NorsaTra {
 internal static class LauncherSelfUpdate {
  internal sealed class Release { public string Version; }
  public static byte[] DownloadEnvelope(string url) { throw new NotImplementedException(); }
  public static Release Parse(byte[] envelope, string signature, string publicPem) { return null; }
  public static string Stage(string exePath, Release r, byte[] envelope, string signature) { throw new NotImplementedException(); }
  public static void Cleanup(string stage, bool flag) { }
  public static void StartWorker(string stage, string exePath) { throw new NotImplementedException(); }
  public static void WriteLog(string message) { }
 }
}
