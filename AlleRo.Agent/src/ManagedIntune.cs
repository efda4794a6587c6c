/*
 * Staged Intune deployment. Setup, run by Intune as SYSTEM, stages the PC: a machine key and a
 * state file under Storage.Root naming the deployment. The service then asks the control plane
 * with AdvanceAsync until a technician approves the PC, and saves device.json once it is enrolled.
 * TechnicianReceipt lets the technician prove which PC holds the staged key.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace AlleRo.Agent;

public sealed record ManagedIntuneState(int SchemaVersion, Guid DeploymentId, string KeyName, DateTimeOffset StagedAt);

public static class ManagedIntune
{
  static string StatePath => Path.Combine(Storage.Root, "managed-intune.json");
  public static bool Exists => File.Exists(StatePath);
  public static ManagedIntuneState? Read()
  {
    if (!Exists) return null;
    ManagedIntuneState? state;
    try { state = Storage.Read<ManagedIntuneState>(StatePath); } catch (JsonException) { state = null; }
    if (state is not { SchemaVersion: 1 } || state.DeploymentId == Guid.Empty || state.KeyName is null || !Regex.IsMatch(state.KeyName, @"\AAlleRo-[0-9a-f]{32}\z")) throw new AgentFault("INTUNE_STATE_INVALID");
    return state;
  }
  /// <summary>
  /// A device.json made with another key is an enrollment that is not this deployment's.
  /// </summary>
  public static void CheckScope(ManagedIntuneState state, Guid deploymentId)
  {
    if (state.DeploymentId != deploymentId || Storage.Read<Configuration>(Storage.ConfigPath) is { } config && config.KeyName != state.KeyName) throw new AgentFault("INTUNE_SCOPE_MISMATCH");
  }
  public static void Stage(Guid deploymentId)
  {
    Storage.SecureDirectory(Storage.Root);
    // An existing state stays as it is; its caller has checked the scope.
    if (Exists) return;
    string keyName = "AlleRo-" + Guid.NewGuid().ToString("N");
    using (Storage.NewKey(keyName)) { }
    Storage.Save(StatePath, new ManagedIntuneState(1, deploymentId, keyName, DateTimeOffset.UtcNow));
  }
  public static void RemoveState() { Storage.CheckFile(StatePath); File.Delete(StatePath); }
  public static async Task<ManagedIntuneProgress> AdvanceAsync(CancellationToken ct)
  {
    var state = Read() ?? throw new AgentFault("INTUNE_NOT_STAGED");
    CheckScope(state, state.DeploymentId);
    using var key = Storage.OpenKey(state.KeyName);
    using var http = DeviceApi.Client();
    var server = Wire.Server(Program.DefaultServer);
    var reply = await new DeviceApi(http, server, key).Send<JsonElement>("/api/agent/v1/intune/enroll", new { deploymentId = state.DeploymentId, publicKey = key.ExportSubjectPublicKeyInfoPem(), name = Environment.MachineName, agentVersion = Program.Version, osBuild = Environment.OSVersion.Version.ToString(), directory = UserQueueAccess.Context() }, true, ct);
    switch (reply.TryGetProperty("state", out var progress) ? progress.GetString() : null)
    {
      case "waiting": return ManagedIntuneProgress.Waiting;
      case "disabled": return ManagedIntuneProgress.Disabled;
      case "enrolled" when reply.TryGetProperty("enrollment", out var value) && value.Deserialize<Enrollment>(Wire.Json) is { } enrollment:
        // All four identifiers must parse as GUIDs before anything is saved, as in install.
        foreach (string v in new[] { enrollment.DeviceId, enrollment.TenantId, enrollment.ClientId, enrollment.SiteId }) if (!Guid.TryParse(v, out _)) throw new AgentFault("POLICY_INVALID");
        Storage.Save(Storage.ConfigPath, new Configuration(server.ToString(), state.KeyName, enrollment.DeviceId, enrollment.TenantId, enrollment.ClientId, enrollment.SiteId));
        return ManagedIntuneProgress.Enrolled;
      default: throw new AgentFault("POLICY_INVALID");
    }
  }
  /// <summary>
  /// The workspace that issued the nonce checks the signature against the public key that
  /// AdvanceAsync sent, so only the staged PC can answer for this deployment and directory device.
  /// </summary>
  public static string TechnicianReceipt(Guid deploymentId, string nonce, Guid directoryId, Guid directoryDeviceId)
  {
    var state = Read() ?? throw new AgentFault("INTUNE_NOT_STAGED");
    CheckScope(state, deploymentId);
    if (!Regex.IsMatch(nonce, @"\A[A-Za-z0-9_-]{16,128}\z")) throw new AgentFault("INTUNE_STATE_INVALID");
    var context = UserQueueAccess.Context();
    if (context.JoinType is not ("device" or "hybrid") || context.DirectoryId != directoryId.ToString("D") || context.DirectoryDeviceId != directoryDeviceId.ToString("D")) throw new AgentFault("INTUNE_SCOPE_MISMATCH");
    using var key = Storage.OpenKey(state.KeyName);
    var signed = string.Join('\n', "intune-receipt", deploymentId.ToString("D"), nonce, directoryId.ToString("D"), directoryDeviceId.ToString("D"));
    return Base64Url.EncodeToString(key.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
  }
}
