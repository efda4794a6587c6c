/*
 * One sync step as Runner joins it: Reconcile.Apply with a JournalPrinter around an installer, and
 * the journal and summary rules around it.
 */
using AlleRo.Agent;
using Xunit;
namespace AlleRo.Tests;

/// <summary>
/// Runs Reconcile.Apply on one plan with fakes for the IPP probe, the TCP check and the installer,
/// and checks the Report and the order of steps. Every fake appends to one log, which shows where
/// the journal callback runs. Runner.Journal and CompatibleJournal are checked for how entries
/// chain and when they may be reused, and SyncSummary for its counts and codes.
/// </summary>
public class SyncTests
{
    /// <summary>
    /// Shared by the plan-rule and file tests, which vary it with "with" expressions.
    /// </summary>
    internal static readonly DriverReference Driver = new(1, "Example Laser PCL6", "Example Corp", "10.0.22621.1", "Windows x64", new string('a', 64), new string('b', 64), "CN=Example Corp", true);
    internal static Assignment IppPlan(string queueName = "Front Office") => new("6f1c2f3e-5a41-4a43-9a53-0c1f3b6f8a11", 3, "0b8f6a43-2f5c-4b7e-8d0b-3f2a0c9e1d22", queueName, "10.0.0.5", "ipp://10.0.0.5/ipp/print", true, false, true, "direct");
    /// <summary>
    /// A driver plan reaches its printer by raw TCP on port 9100 rather than IPP.
    /// </summary>
    internal static Assignment DriverPlan() => IppPlan() with { IppUri = "tcp://10.0.0.5:9100", Driver = Driver };

    sealed class RecordingInstaller(List<string> log, AgentFault? fault = null) : IPrinterInstaller
    {
        public Task Apply(Assignment plan, IppCapabilities capabilities, CancellationToken ct)
        { log.Add("install " + capabilities.Model); return fault is null ? Task.CompletedTask : Task.FromException(fault); }
    }

    /// <summary>
    /// The probe fake answers with model Laser 9 unless handed a fault; the TCP fake only logs the
    /// address it was asked to check.
    /// </summary>
    static Task<Report> Apply(Assignment plan, List<string> log, AgentFault? probeFault = null, AgentFault? installFault = null) =>
        Reconcile.Apply(plan, new JournalPrinter(new RecordingInstaller(log, installFault), () => log.Add("journal")), (uri, ct) =>
        {
            log.Add("probe " + uri);
            return probeFault is null ? Task.FromResult(new IppCapabilities("Laser 9", true, true, true, "urn:uuid:1")) : Task.FromException<IppCapabilities>(probeFault);
        }, default, (p, ct) => { log.Add("tcp " + p.PrinterAddress); return Task.CompletedTask; });

    [Fact]
    public async Task ReconcileInstallsVerifiedPlansAndSortsFaults()
    {
        var log = new List<string>();
        var plan = IppPlan();
        Assert.Equal(new Report(plan.Id, 3, "installed", "IPP_VERIFIED", "Laser 9"), await Apply(plan, log));
        // The journal is written after the probe and before the install.
        Assert.Equal(["probe ipp://10.0.0.5/ipp/print", "journal", "install Laser 9"], log);

        // A probe fault marks the plan blocked with that code; an install fault marks it failed.
        Assert.Equal(new Report(plan.Id, 3, "blocked", "NETWORK_UNREACHABLE", ""), await Apply(plan, [], probeFault: new AgentFault("NETWORK_UNREACHABLE")));
        Assert.Equal(new Report(plan.Id, 3, "failed", "INSTALL_FAILED", ""), await Apply(plan, [], installFault: new AgentFault("INSTALL_FAILED")));

        log.Clear();
        Assert.Equal(new Report(plan.Id, 3, "blocked", "POLICY_INVALID", ""), await Apply(plan with { PreserveDefault = false }, log));
        // A plan with PreserveDefault off is refused before any probe, check or install runs.
        Assert.Empty(log);

        log.Clear();
        Assert.Equal(new Report(plan.Id, 3, "installed", "MANUFACTURER_VERIFIED", "Example Laser PCL6"), await Apply(DriverPlan(), log));
        // A driver plan takes the TCP check instead of the IPP probe and reports the driver's name
        // as its model.
        Assert.Equal(["tcp 10.0.0.5", "journal", "install Example Laser PCL6"], log);
    }

    [Fact]
    public void JournalKeepsTheDriverlessEntryAndGuardsReuse()
    {
        var ipp = IppPlan();
        var driverless = Runner.Journal(ipp, null, 3, "Laser 9");
        var first = DriverPlan() with { QueueName = "Front Office PCL" };
        var driven = Runner.Journal(first, driverless, 3, "Example Laser PCL6");
        var again = Runner.Journal(first with { Revision = 4 }, driven, 4, "Example Laser PCL6");
        // Each driver-backed entry carries the first driverless entry forward as Previous, even
        // after a revision bump.
        Assert.Equal(driverless, driven.Previous);
        Assert.Equal(driverless, again.Previous);
        // Through that Previous entry the chain still matches the original IPP plan, but not one
        // aimed at another printer.
        Assert.True(Runner.CompatibleJournal(again, ipp));
        Assert.False(Runner.CompatibleJournal(again, ipp with { PrinterId = "3c1d8e0f-7b2a-4c59-9e61-5d4a2b0c8f33" }));

        var rename = ipp with { QueueName = "Front Office 2", RenameFrom = "Front Office" };
        Assert.True(Runner.CompatibleJournal(driverless, rename));
        // During a rename, a journal entry under either the old or the new queue name is reusable;
        // a third name is not.
        Assert.True(Runner.CompatibleJournal(driverless with { QueueName = "Front Office 2" }, rename));
        Assert.False(Runner.CompatibleJournal(driverless with { QueueName = "Back Office" }, rename));
    }

    [Fact]
    public void SummaryCountsInstalledBlockedAndFailed()
    {
        var summary = SyncSummary.FromReports([new("a", 1, "installed", "IPP_VERIFIED", "m"), new("b", 1, "installed", "MANUFACTURER_VERIFIED", "m"),
            new("c", 1, "installed", "IPP_VERIFIED", "m"), new("d", 1, "blocked", "NETWORK_UNREACHABLE", "")]);
        Assert.Equal(new SyncSummary(3, 1, 0), summary);
        Assert.Equal(("SYNC_INCOMPLETE", 2, "Sync incomplete: 3 installed, 1 blocked, 0 failed."), (summary.Code, summary.ExitCode, summary.Message));
        // An "installed" report with QUEUE_CONFLICT counts as failed, not installed.
        Assert.Equal(new SyncSummary(0, 0, 1), SyncSummary.FromReports([new("a", 1, "installed", "QUEUE_CONFLICT", "")]));
        // No reports means no approved plans, which still exits 0.
        Assert.Equal(("NO_APPROVED_PLANS", 0), (SyncSummary.FromReports([]).Code, SyncSummary.FromReports([]).ExitCode));
    }
}
