/*
 * Builds a health snapshot from sync counts, the state of two Windows services and a local
 * user-rule status file, then reports it to the cloud and mirrors it into a local status.json. The
 * local copy is written both before and after the send, so it exists even when reporting fails.
 * Result codes are narrowed to a fixed set before they leave the machine. The recovery store keeps
 * default-printer recovery data in one JSON file and turns every read problem into
 * DEFAULT_RESTORE_FAILED.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
namespace AlleRo.Agent;
public sealed record HealthSnapshot(string AgentVersion, string OsBuild, string Source, string AgentService, string Spooler, string Code, int Installed, int Blocked, int Failed, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string UserRules = null);
public static class AgentHealth
{
    public static string SafeCode(string code)
    {
        // Known codes pass through unchanged. For example, "CLOUD_REQUEST_REJECTED_401" becomes
        // "CLOUD_UNAVAILABLE", and any other code becomes "LOCAL_ERROR".
        return code is "SYNC_COMPLETE" or "SYNC_INCOMPLETE" or "NO_APPROVED_PLANS" or "SYNC_BUSY" or "DEVICE_UNAUTHORIZED" or "DEVICE_KEY_UNAVAILABLE" or "DEFAULT_RESTORE_FAILED" or "POLICY_INVALID" or "NOT_ENROLLED" or "DEFAULT_PRESERVATION_UNAVAILABLE" or "DEFAULT_RESTORE_PENDING"
            ? code : code.StartsWith("CLOUD_REQUEST_REJECTED_", StringComparison.Ordinal) || code == "CLOUD_UNAVAILABLE" ? "CLOUD_UNAVAILABLE" : "LOCAL_ERROR";
    }
    public static string Service(string name)
    {
        // Statuses other than Running and Stopped, such as StartPending or Paused, report
        // "transitioning". Any exception, such as a service that is not installed, reports
        // "unknown".
        try { using var c = new ServiceController(name); return c.Status == ServiceControllerStatus.Running ? "running" : c.Status == ServiceControllerStatus.Stopped ? "stopped" : "transitioning"; }
        catch { return "unknown"; }
    }
    public static HealthSnapshot Snapshot(SyncSummary summary, string code, string source)
    {
        // A null summary reports zero for all three counts.
        return new(Program.Version, Environment.OSVersion.Version.ToString(), source,
            Service("AlleRoAgent"), Service("Spooler"), SafeCode(code), summary?.Installed ?? 0, summary?.Blocked ?? 0, summary?.Failed ?? 0, UserRuleState());
    }
    public static string UserRuleState()
    {
        try
        {
            // Returns null when the file is absent, so the JsonIgnore rule drops UserRules from
            // the serialized snapshot.
            var file = Path.Combine(Storage.Root, "user-status.json"); if (!File.Exists(file)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(file)); var state = doc.RootElement.GetProperty("state").GetString();
            // Unrecognized states fall to "needs-attention", as do a missing "state" property and
            // parse errors, through the catch.
            return state switch { "no-rules" => "none", "ready" => "ready", "entra-join-required" or "directory-mismatch" => "needs-setup", "connection-unavailable" or "cloud-or-directory-unavailable" => "unavailable", _ => "needs-attention" };
        }
        catch { return "needs-attention"; }
    }
    public static async Task RecordAsync(SyncSummary summary, string code, string source, DeviceApi api = null, CancellationToken ct = default)
    {
        // Does nothing if already cancelled. The first save records healthReportSent as false, so
        // a status copy exists even if the send never finishes.
        if (ct.IsCancellationRequested) return; var health = Snapshot(summary, code, source); bool sent = false; Save();
        try
        {
            // Without a supplied api, a one-off client is built from stored configuration, and its
            // key and HTTP client are disposed after the call.
            if (api != null) await api.Send<JsonElement>("/api/agent/v1/health", health, true, ct, 262144); else
            {
                var c = Storage.Configuration();
                using var key = Storage.OpenKey(c.KeyName);
                using var http = DeviceApi.Client();
                await new DeviceApi(http, Wire.Server(c.Server), key, c.DeviceId).Send<JsonElement>("/api/agent/v1/health", health, true, ct, 262144);
            }
            sent = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
        Save();
        // The local function captures sent, so the second call records whether the report went
        // through.
        void Save() => Storage.Save(Path.Combine(Storage.Root, "status.json"), new { health.AgentVersion, health.OsBuild, health.Source, health.AgentService, health.Spooler, health.Code, health.Installed, health.Blocked, health.Failed, health.UserRules, healthReportSent = sent, updatedAt = DateTimeOffset.UtcNow });
    }
}

public sealed record UserPrinterDefault(string Name, int? AutomaticMode);
public sealed record DefaultSnapshot(string Sid, UserPrinterDefault Value);
public sealed record RenameSource(string QueueName, string DriverName, string PortName, bool Color, string Duplex);
public sealed record DefaultRecovery(int SchemaVersion, string QueueName, string Marker, DefaultSnapshot[] Users, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RenameSource Rename = null);

public sealed class FileDefaultRecoveryStore : IDefaultRecoveryStore
{
    public static string PathName => Path.Combine(Storage.Root, "default-recovery.json");
    public DefaultRecovery Read()
    {
        Storage.CheckFile(PathName);
        if (!File.Exists(PathName)) return null;
        // Files over 128 KiB are rejected before any parsing.
        if (new FileInfo(PathName).Length is > 128 * 1024) throw new AgentFault("DEFAULT_RESTORE_FAILED");
        // A null result and any read or parse error all surface as the same fault.
        try { return Storage.Read<DefaultRecovery>(PathName) ?? throw new AgentFault("DEFAULT_RESTORE_FAILED"); }
        catch { throw new AgentFault("DEFAULT_RESTORE_FAILED"); }
    }
    public void Save(DefaultRecovery recovery) => Storage.Save(PathName, recovery);
    public void Clear() { Storage.CheckFile(PathName); File.Delete(PathName); }
}
