/*
 * Decides before staging whether Windows would stop to ask a person to approve a driver's
 * publisher, which nobody can answer inside a service. The INF names its catalog; the catalog's
 * PKCS#7 signature must check, and its signer must be Microsoft's Windows hardware compatibility
 * publisher (a WHQL package) or a certificate in the machine's TrustedPublisher store.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
namespace AlleRo.Agent;

public static class DriverTrust
{
  public static void DemandUnattended(string infPath)
  {
    var signer = CatalogSigner(infPath);
    if (signer.GetNameInfo(X509NameType.SimpleName, false) == "Microsoft Windows Hardware Compatibility Publisher") return;
    using var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
    if (store.Certificates.Find(X509FindType.FindByThumbprint, signer.Thumbprint, false).Count == 0) throw new AgentFault("DRIVER_PUBLISHER_APPROVAL_REQUIRED");
  }

  /// <summary>
  /// Reads the INF's [Version] section for CatalogFile.NTamd64, else CatalogFile, which must be a
  /// plain file name beside the INF. A missing entry or file, or data that is not signed PKCS#7 or
  /// whose signature does not check, gives DRIVER_SIGNATURE_INVALID.
  /// </summary>
  static X509Certificate2 CatalogSigner(string infPath)
  {
    string? section = null, plain = null, amd64 = null;
    foreach (var raw in File.ReadLines(infPath))
    {
      // A semicolon starts a comment; names and values may be quoted.
      var line = raw.Split(';')[0].Trim();
      if (line.StartsWith('[')) { section = line.Trim('[', ']', ' '); continue; }
      int equals = line.IndexOf('=');
      if (equals < 0 || !string.Equals(section, "Version", StringComparison.OrdinalIgnoreCase)) continue;
      var name = line[..equals].Trim(); var value = line[(equals + 1)..].Trim().Trim('"');
      if (name.Equals("CatalogFile.NTamd64", StringComparison.OrdinalIgnoreCase)) amd64 = value;
      else if (name.Equals("CatalogFile", StringComparison.OrdinalIgnoreCase)) plain = value;
    }
    var catalog = amd64 ?? plain;
    if (string.IsNullOrEmpty(catalog) || catalog.IndexOfAny(['\\', '/', ':']) >= 0 || catalog is "." or "..") throw new AgentFault("DRIVER_SIGNATURE_INVALID");
    var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(infPath))!, catalog);
    Storage.CheckFile(path);
    if (!File.Exists(path)) throw new AgentFault("DRIVER_SIGNATURE_INVALID");
    var cms = new SignedCms();
    try { cms.Decode(File.ReadAllBytes(path)); cms.CheckSignature(true); }
    catch (CryptographicException) { throw new AgentFault("DRIVER_SIGNATURE_INVALID"); }
    return cms.SignerInfos.Count > 0 && cms.SignerInfos[0].Certificate is { } signer ? signer : throw new AgentFault("DRIVER_SIGNATURE_INVALID");
  }
}
