/*
 * Runs one device sync pass and the service loop that repeats it. Sync holds an exclusive lock
 * file, closes user printer access this process owns, and downloads the policy through a client
 * holding the device signing key. Each assignment is then either blocked on a journal conflict or
 * installed through a wrapped installer, with the journal saved and every result reported. User
 * access syncs separately afterwards, and SyncSummary turns all reports into counts, an exit code
 * and a message. AgentWorker finishes pending Intune enrollment first, then calls Sync about every
 * five minutes.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
namespace AlleRo.Agent;

/// <summary>Single named-lock sync pass and NT service loop.</summary>
public sealed record SyncSummary(int Installed, int Blocked, int Failed)
{
	/// <summary>
	/// Example: 3 installed, 1 blocked and 0 failed give exit code 2, code SYNC_INCOMPLETE and the
	/// message "Sync incomplete: 3 installed, 1 blocked, 0 failed."
	/// </summary>
	public int ExitCode => Blocked == 0 && Failed == 0 ? 0 : 2;

	public string Code => Installed + Blocked + Failed == 0
	    ? "NO_APPROVED_PLANS"
	    : ExitCode == 0 ? "SYNC_COMPLETE" : "SYNC_INCOMPLETE";

	public string Message => Code == "NO_APPROVED_PLANS"
	    ? "No printer plans are approved for this PC yet."
	    : $"{(ExitCode == 0 ? "Sync complete" : "Sync incomplete")}: {Installed} installed, {Blocked} blocked, {Failed} failed.";

	/// <summary>Safety gates that block user-visible success even when printer objects are already correct.</summary>
	public static SyncSummary FromReports(IEnumerable<Report> reports)
	{
		// Each remaining report lands in exactly one bucket: installed with a verification code,
		// blocked, or failed; an installed report with any other code counts as failed.
		var safety = reports.Where(r => r.Code != "USER_ACCESS_REMOVED").ToArray();
		return new(
		    safety.Count(static r => r.Phase == "installed" && r.Code is ("IPP_VERIFIED" or "MANUFACTURER_VERIFIED" or "USER_ACCESS_REMOVED")),
		    safety.Count(static r => r.Phase == "blocked"),
		    safety.Count(static r => r.Phase != "blocked"
		        && (r.Phase != "installed" || r.Code is not ("IPP_VERIFIED" or "MANUFACTURER_VERIFIED" or "USER_ACCESS_REMOVED"))));
	}
}

public sealed class Runner
{
	/// <summary>
	/// Decides whether a saved journal entry may be reused for a plan; a false result makes Sync
	/// report the plan as blocked with QUEUE_CONFLICT without touching the printer.
	/// </summary>
	public static bool CompatibleJournal(ManagedQueue old, Assignment plan)
	{
		if (old.PrinterId != plan.PrinterId) return false;
		// During a rename the entry may carry either name, so a pass that stopped after the rename
		// itself can still be continued.
		if (plan.RenameFrom is not null)
			return QueueNames.ValidRename(plan) && old.IppUri == plan.IppUri && old.Driver == plan.Driver
			    && (old.QueueName == plan.RenameFrom || old.QueueName == plan.QueueName);
		// A driverless plan is also accepted when it matches the driverless entry kept in
		// Previous, checked by the same rules through recursion.
		if (plan.Driver is null && old.Previous is { } previous && previous.Driver is null
		    && CompatibleJournal(previous, plan)) return true;
		if (old.QueueName == plan.QueueName && old.IppUri == plan.IppUri && old.Driver == plan.Driver) return true;
		// Retryable unmanaged driver repair may move from an error-annotated package to the confirmed renderer.
		return old.Driver is null && plan.Driver is not null && Uri.TryCreate(old.IppUri, UriKind.Absolute, out var u)
		    && u.Host == plan.PrinterAddress && plan.QueueName != old.QueueName;
	}

	/// <summary>
	/// Previous keeps the last driverless entry: a driverless plan stores none, a driver plan
	/// replacing a driverless entry stores that entry, and a driver plan replacing a driver entry
	/// carries the older Previous forward.
	/// </summary>
	public static ManagedQueue Journal(Assignment plan, ManagedQueue? existing, int revision, string model) =>
	    new(plan.Id, plan.PrinterId, plan.QueueName, plan.IppUri, revision, model, plan.Driver,
	        plan.Driver is null ? null : existing?.Driver is null ? existing : existing.Previous);

	public async Task<SyncSummary> Sync(CancellationToken ct = default, string source = "manual")
	{
		// On an Intune-managed PC without a configuration, enrollment must finish in the service
		// before any sync can run.
		if (!File.Exists(Storage.ConfigPath) && ManagedIntune.Exists)
			throw new AgentFault("INTUNE_APPROVAL_REQUIRED");
		FileStream gate;
		try
		{
			// FileShare.None makes a second concurrent pass fail to open the file, which surfaces
			// as SYNC_BUSY; the lock lasts until the method returns.
			gate = new FileStream(Path.Combine(Storage.Root, "sync.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
		}
		catch (IOException)
		{
			throw new AgentFault("SYNC_BUSY");
		}
		using var syncLock = gate;
		try
		{
			var intune = ManagedIntune.Read();
			if (intune is not null) ManagedIntune.CheckScope(intune, intune.DeploymentId);
			// Remove every printer access this process owns before any policy download; a successful admin assignment
			// edit otherwise leaves the next restart/sign-in with the previous group's queues until the next administrator
			// sync. Unknown owners retain their local printer/default rather than being closed on a mere refresh.
			var directory = UserQueueAccess.Context();
			try
			{
				// A failure here only records needs-attention in the user status file, and the
				// pass continues.
				await UserQueueAccess.CloseForeign(directory, ct);
			}
			catch (Exception e) when (e is not OperationCanceledException)
			{
				Storage.Save(Storage.Root + "\\user-status.json",
				    new { state = "needs-attention", updatedAt = DateTimeOffset.UtcNow });
			}
			DefaultPrinterGuard.Windows().Recover();
			var config = Storage.Configuration();
			using var signingKey = Storage.OpenKey(config.KeyName);
			using var http = DeviceApi.Client();
			var api = new DeviceApi(http, Wire.Server(config.Server), signingKey, config.DeviceId);
			var policy = await api.Send<Policy>("/api/agent/v1/policy", null, true, ct, 262144);
			// The policy must name this device, use schema 1 to 4 and hold at most 100
			// assignments, or the pass stops before any install.
			if (policy.SchemaVersion is not (1 or 2 or 3 or 4) || policy.DeviceId != config.DeviceId
			    || policy.Assignments.Length > 100)
				throw new AgentFault("POLICY_INVALID");
			var journalPath = Storage.Root + "\\managed-queues.json";
			var journal = Storage.Read<Dictionary<string, ManagedQueue>>(journalPath) ?? [];
			var reports = new List<Report>();
			foreach (var plan in policy.Assignments)
			{
				ct.ThrowIfCancellationRequested();
				Report report;
				if (journal.TryGetValue(plan.Id, out var existing) && !CompatibleJournal(existing, plan)) report = new Report(plan.Id, plan.Revision, "blocked", "QUEUE_CONFLICT", "");
				else
				{
					// The callback writes the entry with revision 0; only an installed result
					// below stores the plan revision, and QueueRename.Apply refuses a rename
					// source whose revision is below 1.
					IPrinterInstaller installer = new JournalPrinter(new WindowsPrinter(), () =>
					{
						journal[plan.Id] = Journal(plan, existing, 0, existing?.Model ?? "");
						Storage.Save(journalPath, journal);
					});
					if (plan.RenameFrom is not null) installer = new RenamingPrinter(installer, existing);
					report = await Reconcile.Apply(plan, installer, Ipp.Probe, ct);
					if (report.Phase == "installed")
					{
						journal[plan.Id] = Journal(plan, existing, plan.Revision, report.ObservedModel);
						Storage.Save(journalPath, journal);
					}
				}
				// Status reporting must never undo a completed, verified printer install.
				await api.Send<JsonElement>("/api/agent/v1/report", report, true, ct, 262144);
				reports.Add(report);
				Console.WriteLine("{0}: {1}", plan.Id, report.Code);
			}
			// User access is a second independent policy surface. It must never block the device surface, especially
			// on a shared PC; its pass closes and de-duplicates before exposing only exact approved assignments.
			try
			{
				reports.AddRange(await UserQueueAccess.Sync(api, directory, ct));
			}
			catch (Exception e) when (e is not OperationCanceledException)
			{
				Storage.Save(Storage.Root + "\\user-status.json",
				    new { state = (e as AgentFault)?.Code ?? "cloud-or-directory-unavailable", updatedAt = DateTimeOffset.UtcNow });
				Console.WriteLine("User assignments need attention. Existing local printer access is preserved; review Group assignments in Setup.");
			}
			var summary = SyncSummary.FromReports(reports);
			await AgentHealth.RecordAsync(summary, summary.Code, source, api, ct);
			return summary;
		}
		catch (AgentFault fault)
		{
			// Faults are recorded with their own code, cancellation is rethrown without a record,
			// and any other exception is recorded as CLOUD_UNAVAILABLE.
			await AgentHealth.RecordAsync(null, fault.Code, source, null, ct);
			throw;
		}
		catch (OperationCanceledException) { throw; }
		catch
		{
			await AgentHealth.RecordAsync(null, "CLOUD_UNAVAILABLE", source, null, ct);
			throw;
		}
	}
}

public sealed class AgentWorker(ILogger<AgentWorker> logger) : BackgroundService
{
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		var enrollmentFailures = 0;
		while (!stoppingToken.IsCancellationRequested)
		{
			// Pending means an Intune-managed PC that has no configuration file yet.
			var pending = !File.Exists(Storage.ConfigPath) && ManagedIntune.Exists;
			var seconds = 300 + Random.Shared.Next(0, 31);
			try
			{
				if (pending)
				{
					// Complete enrollment before any sync/install work; a waiting enrollment retries sooner.
					var progress = await ManagedIntune.AdvanceAsync(stoppingToken);
					enrollmentFailures = 0;
					if (progress != ManagedIntuneProgress.Enrolled)
					{
						// Waiting polls again after 25 to 45 seconds, any other non-enrolled
						// progress keeps the 300 to 330 second wait, and Enrolled falls through to
						// the first sync in this same pass.
						seconds = progress == ManagedIntuneProgress.Waiting ? 25 + Random.Shared.Next(0, 21) : seconds;
						await Task.Delay(TimeSpan.FromSeconds(seconds), stoppingToken);
						continue;
					}
				}
				var summary = await new Runner().Sync(stoppingToken, "service");
				if (summary.ExitCode != 0)
					logger.LogWarning("Agent sync: {Code}", summary.Code);
			}
			catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
			{
				break;
			}
			catch (AgentFault fault)
			{
				logger.LogWarning("{Operation}: {Code}", pending ? "Intune enrollment" : "Agent sync", fault.Code);
				// Backoff replaces the wait only for enrollment failures; sync failures keep the
				// 300 to 330 second interval.
				if (pending) seconds = EnrollmentBackoff(ref enrollmentFailures);
			}
			catch (Exception)
			{
				// A cancellation not caused by stopping the service reaches this handler and is
				// logged as CLOUD_UNAVAILABLE.
				logger.LogWarning("{Operation}: CLOUD_UNAVAILABLE", pending ? "Intune enrollment" : "Agent sync");
				if (pending) seconds = EnrollmentBackoff(ref enrollmentFailures);
			}
			try
			{
				await Task.Delay(TimeSpan.FromSeconds(seconds), stoppingToken);
			}
			catch (OperationCanceledException)
			{
				break;
			}
		}
	}

	/// <summary>Bounded jittered enrollment backoff: about 20, 40, 80, 160 seconds, then 300s repeating.</summary>
	private static int EnrollmentBackoff(ref int failures)
	{
		failures = Math.Min(5, failures + 1);
		// 10 << failures gives 20, 40, 80, 160 and 320, the last capped at 300, and jitter adds 0
		// to 20 seconds; the third failure in a row waits 80 to 100 seconds.
		return Math.Min(300, (10 << failures) + Random.Shared.Next(0, 21));
	}
}
