// TEMPORARY SKELETON (owner: client helper). Replace with real code, then delete.
using System; using System.Collections.Generic;
namespace VelveLor.Services {
 internal static class WowMemoryPatcher {
  public static void ApplyForeverLocale(string installDir, string locale) { }
  public static void PrepareTestStartupConfig(string installDir, string hostPort, string locale) { }
 }
}
namespace NorsaTra {
 internal sealed partial class LauncherForm {
  void RunSync(bool launch) { }
  Dictionary<string, object> GetSignedManifest(string url, string publicPem, int timeoutMs) { throw new NotImplementedException(); }
  static Dictionary<string, object> ReadSignedManifest(byte[] envelope, string signatureB64, string publicPem) { return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(envelope)); }
  void TogglePause() { }
  string ResolveForeverBeta(string root) { return null; }
  bool IsWowRunning() { return false; }
  bool IsWowBRunning() { return false; }
  static bool HasWowExe(string exePath) { return false; }
  static bool HasWowB(string dir) { return false; }
  bool HasUsableWowExe(string root) { return false; }
  bool ProbeT12Bnet(string host, int port) { return false; }
  void LogT12(string line) { }
  void ApplyT12Realmlist(string installDir, string address) { }
  string VerifyT12Realmlist(string installDir, string address) { return null; }
  void SyncForeverRequiredAddons(string clientDir) { }
  void WriteRealmlistAll(string root, string realmlist) { }
  void ApplyHdLoginUi(string root, Dictionary<string, object> manifest, string realmlist) { }
  void SyncGameFiles(string root, Dictionary<string, object> client, string baseUrl, bool flag) { }
  void EnsureLargeAddressAware(string root) { }
  bool LooksLikeHdClient(string root) { return false; }
  string FindWowRoot(string downloadDir) { return null; }
  static void UpsertConfigWtfKeys(string cfgPath, Dictionary<string, string> kv) { }
  static bool CvarBelow(string cfgPath, string key, int min, bool missingCounts) { return false; }
  void ClearGraphicsSwitchCache(string root) { }
 }
}
