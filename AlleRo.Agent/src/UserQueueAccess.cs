/*
 * Reads the device's directory join state, checks per-user queue policy from the server, and
 * limits each installed queue to its allowed user SIDs through a generated security descriptor.
 * Sync drives the flow. It first removes user access from journaled queues that belong to another
 * directory or join type, then fetches the policy. For each assignment it narrows any existing
 * access, reconciles the queue through a journaling printer wrapper, records the outcome and
 * uploads a report. The journal is a dictionary keyed by plan ID and is saved after every change,
 * so an interrupted run leaves the last finished step on disk.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;

namespace AlleRo.Agent;

public static class UserQueueAccess {
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)] private static extern int NetGetJoinInformation(string? server, out nint name, out int status);
    [DllImport("netapi32.dll")] private static extern int NetApiBufferFree(nint pointer);
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)] private static extern int NetGetAadJoinInformation(string? tenant, out nint info);
    [DllImport("netapi32.dll")] private static extern void NetFreeAadJoinInformation(nint info);
    /// <summary>
    /// Managed copy of the join information structure; only JoinType, TenantId and DeviceId are
    /// read, and the other fields keep the sequential layout in step with the native one.
    /// </summary>
    private struct JoinInfo { public int JoinType; public nint JoinCertificate, DeviceId, IdpDomain, TenantId, JoinUserEmail, TenantDisplayName, MdmEnrollmentUrl, MdmTermsOfUseUrl, MdmComplianceUrl, UserSettingSyncUrl, UserInfo; }
    public static string JournalPath => Path.Combine(Storage.Root, "user-queues.json");
    /// <summary>
    /// Accepts at most 200 distinct SIDs, each split on dashes into exactly 8 parts with an
    /// S-1-12-1 or S-1-5-21 prefix. Every sub-authority must be a uint in canonical form, so
    /// "S-1-12-1-01-2-3-4" fails because "01" prints back as "1". Domain SIDs ending in 0 are
    /// rejected. The protected DACL always grants SYSTEM, built-in administrators and inheritable
    /// creator-owner entries, then one SWRC entry per SID in ordinal order, so the same set always
    /// yields the same string and an empty array yields only the fixed entries.
    /// </summary>
    public static string Sddl(string[] sids) {
        if (sids.Length > 200 || sids.Distinct(StringComparer.Ordinal).Count() != sids.Length) throw new AgentFault("POLICY_INVALID");
        foreach (var raw in sids) {
            var p = raw.Split('-'); var scope = string.Join('-', p.Take(4));
            if (p.Length == 8 && (scope == "S-1-12-1" || scope == "S-1-5-21")
                && !p.Skip(4).Any(x => !uint.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n.ToString(CultureInfo.InvariantCulture) != x)
                && !(scope == "S-1-5-21" && p[^1] == "0")) continue;
            throw new AgentFault("POLICY_INVALID");
        }
        return "O:SYG:SYD:P(A;;LCSWSDRCWDWO;;;SY)(A;;LCSWSDRCWDWO;;;BA)(A;OIIO;RPWPSDRCWDWO;;;CO)" +
            string.Concat(sids.Order(StringComparer.Ordinal).Select(s => "(A;;SWRC;;;" + s + ")"));
    }
    /// <summary>
    /// Every failure path, including a non-Windows host, a failed or empty join query, a JoinType
    /// other than 1, a missing or empty tenant or device GUID, or any exception, returns the same
    /// "none" context with no IDs.
    /// </summary>
    public static DirectoryContext Context() {
        if (!OperatingSystem.IsWindows()) return new(1, Program.Version, "none", null, null);
        var ptr = nint.Zero;
        try {
            if (NetGetAadJoinInformation(null, out ptr) != 0 || ptr == 0) return new(1, Program.Version, "none", null, null);
            var info = Marshal.PtrToStructure<JoinInfo>(ptr);
            if (info.JoinType != 1 || !Guid.TryParse(Marshal.PtrToStringUni(info.TenantId), out Guid tenant) || tenant == Guid.Empty || !Guid.TryParse(Marshal.PtrToStringUni(info.DeviceId), out Guid device) || device == Guid.Empty) return new(1, Program.Version, "none", null, null);
            var local = nint.Zero; bool hybrid;
            // The device counts as hybrid only when the second join query succeeds and reports
            // status 3; that buffer is freed even when the query fails.
            try { hybrid = NetGetJoinInformation(null, out local, out int joinStatus) == 0 && joinStatus == 3; } finally { if (local != 0) NetApiBufferFree(local); }
            return new(1, Program.Version, hybrid ? "hybrid" : "device", tenant.ToString("D"), device.ToString("D"));
        } catch { return new(1, Program.Version, "none", null, null); } finally { if (ptr != 0) NetFreeAadJoinInformation(ptr); }
    }
    /// <summary>
    /// Lists only queues that finished an install (revision above 0) and still have at least one
    /// allowed user; entries written with revision 0 during a reconcile stay hidden.
    /// </summary>
    public static IEnumerable<ManagedQueue> Queues() => (Storage.Read<Dictionary<string, UserQueueJournal>>(JournalPath) ?? []).Values.Where(x => x.Queue.Revision > 0 && x.AllowedSids.Length > 0).Select(x => x.Queue);
    /// <summary>
    /// Runs the two embedded scripts as one, with the queue name, the marker built from assignment
    /// and printer IDs, the driver name (falling back to the IPP class driver) and the descriptor
    /// from Sddl, which validates the SIDs. Passing an empty array leaves only the fixed system and
    /// administrator entries.
    /// </summary>
    public static async Task Permissions(ManagedQueue queue, string[] sids, CancellationToken ct) => await WindowsPrinter.Call(WindowsPrinter.Resource("UserQueueAccess.ps1") + "\n" + WindowsPrinter.Resource("UserQueueLock.ps1"), new { queueName = queue.QueueName, marker = WindowsPrinter.Marker(queue.AssignmentId, queue.PrinterId), driverName = queue.Driver?.DriverName ?? "Microsoft IPP Class Driver", permissionSddl = Sddl(sids) }, ct, 90);
    public static async Task CloseForeign(DirectoryContext context, CancellationToken ct) {
        var journal = Storage.Read<Dictionary<string, UserQueueJournal>>(JournalPath) ?? [];
        // With a device or hybrid join, only entries from another directory ID or join type are
        // closed; with any other join type every journaled queue is closed. The journal itself is
        // not changed here.
        foreach (var old in journal.Values.Where(x => context.JoinType is "device" or "hybrid" ? x.DirectoryId != context.DirectoryId || x.JoinType != context.JoinType : true)) await Permissions(old.Queue, [], ct);
    }
    public static async Task<Report[]> Sync(DeviceApi api, DirectoryContext context, CancellationToken ct) {
        var journal = Storage.Read<Dictionary<string, UserQueueJournal>>(JournalPath) ?? [];
        await CloseForeign(context, ct);
        // The context is posted to the policy endpoint with a response cap of 2097152 bytes (2
        // MiB).
        var policy = await api.Send<UserPolicy>("/api/agent/v1/user-policy", context, true, ct, 2097152);
        if (policy.SchemaVersion is not 1 || policy.Assignments.Length > 100) throw new AgentFault("POLICY_INVALID");
        // Any state other than ready or limited ends the run with an empty result after writing
        // the status file; only the three listed states also strip user access from every
        // journaled queue.
        if (policy.State is not ("ready" or "limited")) {
            if (policy.State is "directory-mismatch" or "entra-join-required" or "device-not-verified") foreach (var old in journal.Values) await Permissions(old.Queue, [], ct);
            Storage.Save(Path.Combine(Storage.Root, "user-status.json"), new { state = policy.State, updatedAt = DateTimeOffset.UtcNow });
            return [];
        }
        // From here on the device must be device- or hybrid-joined and the policy must name the
        // same directory as the context.
        if ((context.JoinType is not ("device" or "hybrid")) || policy.DirectoryId != context.DirectoryId) throw new AgentFault("POLICY_INVALID");
        var uploads = new List<Report>(); var seen = new HashSet<string>();
        foreach (var item in policy.Assignments) {
            var plan = item.Plan;
            // A failure here is outside the per-assignment try, so it aborts the whole sync. A
            // hybrid join requires S-1-5-21- SIDs and a device join requires S-1-12-1- SIDs. A
            // repeated plan ID or a plan that already carries AllowedSids is also rejected.
            if (item.BlockedCode is not null and not "NO_MATCHING_WINDOWS_USERS" || item.AllowedSids.Any(s => !s.StartsWith(context.JoinType == "hybrid" ? "S-1-5-21-" : "S-1-12-1-", StringComparison.Ordinal)) || !seen.Add(plan.Id) || plan.AllowedSids is not null) throw new AgentFault("POLICY_INVALID");
            _ = Sddl(item.AllowedSids);
            plan = plan with { AllowedSids = item.AllowedSids };
            journal.TryGetValue(plan.Id, out var old);
            Report report;
            try {
            // An existing entry from another directory or with an incompatible queue is left
            // untouched and reported as a QUEUE_CONFLICT block.
            if (old is not null && (old.DirectoryId != policy.DirectoryId || !Runner.CompatibleJournal(old.Queue, plan))) { report = new(plan.Id, plan.Revision, "blocked", "QUEUE_CONFLICT", ""); }
            else if (item.AllowedSids.Length == 0) {
                if (old is not null) { await Permissions(old.Queue, [], ct); journal[plan.Id] = old with { AllowedSids = [] }; Storage.Save(JournalPath, journal); }
                // With no allowed users, an assignment without a blocked code is reported as
                // installed with USER_ACCESS_REMOVED, and one with NO_MATCHING_WINDOWS_USERS is
                // reported as blocked with that code.
                report = new(plan.Id, plan.Revision, item.BlockedCode is null ? "installed" : "blocked", item.BlockedCode ?? "USER_ACCESS_REMOVED", "");
            }
            else {
            if (old is not null) {
                var retained = old.AllowedSids.Intersect(item.AllowedSids, StringComparer.Ordinal).ToArray();
                // Users dropped from the policy lose access before the reconcile starts: the old
                // queue is narrowed to the shared SIDs and journaled whenever that set shrank.
                if (!retained.Order().SequenceEqual(old.AllowedSids.Order())) { await Permissions(old.Queue, retained, ct); old = old with { AllowedSids = retained }; journal[plan.Id] = old; Storage.Save(JournalPath, journal); }
            }
            // The callback journals the entry with revision 0 and the new SID list, which keeps it
            // out of Queues until the installed branch below rewrites it with the plan's revision
            // and the observed model.
            var printer = new JournalPrinter(new WindowsPrinter(), () => {
                journal[plan.Id] = new(policy.DirectoryId, Runner.Journal(plan, old?.Queue, 0, old?.Queue.Model ?? ""), item.AllowedSids, context.JoinType);
                Storage.Save(JournalPath, journal);
            });
            report = await Reconcile.Apply(plan, printer, Ipp.Probe, ct, null);
            if (report.Phase == "installed") { journal[plan.Id] = new(policy.DirectoryId, Runner.Journal(plan, old?.Queue, plan.Revision, report.ObservedModel), item.AllowedSids, context.JoinType); Storage.Save(JournalPath, journal); }
            }
            } catch (AgentFault fault) { report = new(plan.Id, plan.Revision, fault.Code is "CONFIG_FAILED" or "INSTALL_FAILED" ? "failed" : "blocked", fault.Code, ""); }
            // Each report is uploaded as soon as its assignment is done, with a 262144-byte
            // response cap.
            await api.Send<JsonElement>("/api/agent/v1/user-report", new { assignmentId = report.AssignmentId, report.Revision, report.Phase, report.Code }, true, ct, 262144);
            uploads.Add(report);
        }
        // A limited policy always records connection-unavailable; otherwise any phase other than
        // installed records needs-attention.
        Storage.Save(Path.Combine(Storage.Root, "user-status.json"), new { state = policy.State == "limited" ? "connection-unavailable" : uploads.Any(r => r.Phase != "installed") ? "needs-attention" : "ready", updatedAt = DateTimeOffset.UtcNow });
        return [.. uploads];
    }
}
