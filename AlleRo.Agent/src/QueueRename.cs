/*
 * Renames a managed Windows printer queue in place through one embedded script that is called with
 * different actions. Apply checks the plan against its journal entry, inspects the live source
 * queue, and renames it while a default-printer guard is held. IsRenamed and CommitJournal serve
 * recovery: one asks the script whether the rename already happened, the other moves the journal
 * entry to the new name.
 */
using System.Text.Json;
namespace AlleRo.Agent;

/// <summary>Renames only a queue whose printer object, driver, URI, owner, and recovery marker match the current assignment.</summary>
public static class QueueRename
{
	public static readonly string Script = WindowsPrinter.Resource("QueueRename.ps1");
	/// <summary>
	/// Builds the request for the state and rename actions; the recovery record supplies the target
	/// name, the observed source and the marker.
	/// </summary>
	static object Request(string action, DefaultRecovery r) => new
	{
		action,
		queueName = r.QueueName,
		source = r.Rename,
		marker = r.Marker,
	};

	public static bool IsRenamed(DefaultRecovery recovery) => WindowsPrinter.Call(Script, Request("state", recovery)).GetAwaiter().GetResult().GetProperty("renamed").GetBoolean();

	public static void CommitJournal(DefaultRecovery recovery)
	{
		// The marker must hold at least three colon-separated fields: field 1 is both the journal
		// key and the assignment id, and field 2 is the printer id.
		var parts = recovery.Marker.Split(':');
		var path = Storage.Root + "\\managed-queues.json";
		var journal = Storage.Read<Dictionary<string, ManagedQueue>>(path)
		    ?? throw new AgentFault("QUEUE_CONFLICT");
		// The entry may carry either the old or the new queue name, so a commit repeated after an
		// interrupted pass still passes these checks.
		if (!journal.TryGetValue(parts[1], out var old) || old.AssignmentId != parts[1]
		    || old.PrinterId != parts[2]
		    || (old.QueueName != recovery.Rename.QueueName && old.QueueName != recovery.QueueName)
		    || (old.Driver?.DriverName ?? "Microsoft IPP Class Driver") != recovery.Rename.DriverName)
			throw new AgentFault("QUEUE_CONFLICT");
		// Revision 0 keeps the entry from serving as a rename source, since Apply requires
		// revision 1 or more, until a later installed result writes the plan revision.
		journal[parts[1]] = old with { QueueName = recovery.QueueName, Revision = 0 };
		Storage.Save(path, journal);
	}

	public static async Task Apply(Assignment plan, ManagedQueue source, CancellationToken ct)
	{
		if (!QueueNames.ValidRename(plan) || source.QueueName != plan.RenameFrom || source.Revision < 1
		    || source.PrinterId != plan.PrinterId || source.AssignmentId != plan.Id || source.IppUri != plan.IppUri
		    || source.Driver != plan.Driver)
			throw new AgentFault("QUEUE_CONFLICT");
		if (source.Driver is not null) await Manufacturer.Verify(source);
		var marker = WindowsPrinter.Marker(plan.Id, plan.PrinterId);
		var inspected = await WindowsPrinter.Call(Script,
		    new { action = "inspect", queueName = plan.QueueName, sourceName = source.QueueName, marker, driverName = source.Driver?.DriverName ?? "Microsoft IPP Class Driver" }, ct);
		var observed = inspected.GetProperty("source").Deserialize<RenameSource>(Wire.Json)
		    ?? throw new AgentFault("QUEUE_CONFLICT");
		// The using declaration keeps the guard open until the rename call has returned and the
		// method ends.
		using var defaults = DefaultPrinterGuard.Windows().BeginRename(plan.QueueName, marker, observed);
		await WindowsPrinter.Call(Script, Request("rename", new DefaultRecovery(2, plan.QueueName, marker, [], observed)), ct);
	}
}

/// <summary>Ensures the service-owned queue exists under its new identity before ordinary idempotent reconciliation.</summary>
public sealed class RenamingPrinter(IPrinterInstaller inner, ManagedQueue? existing) : IPrinterInstaller
{
	public async Task Apply(Assignment plan, IppCapabilities capabilities, CancellationToken ct)
	{
		if (existing is null) throw new AgentFault("QUEUE_CONFLICT");
		// Equal names mean an earlier pass already renamed the queue, so only the ordinary install
		// runs.
		if (existing.QueueName != plan.QueueName) await QueueRename.Apply(plan, existing, ct);
		await inner.Apply(plan, capabilities, ct);
	}
}
