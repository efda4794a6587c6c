/*
 * Opening a queue's printer controls for a test page, and Setup's SetupEngine rules for codes,
 * agent output and versions.
 */
using System.ComponentModel;
using System.Diagnostics;
using AlleRo.Agent;
using AlleRo.Setup;
using Xunit;
namespace AlleRo.Tests;

/// <summary>
/// Covers PrinterTest.OpenAsync, which runs the supplied verify step and then hands a rundll32
/// start request to the supplied launcher. Also covers SetupEngine's helpers, which validate
/// enrollment codes, pull fault codes from agent output, word sync results and parse pilot
/// versions, and AgentHealth.SafeCode's mapping of codes.
/// </summary>
public class PrinterTestAndSetupTests
{
    [Fact]
    public async Task TestPageVerifiesTheQueueThenOpensItsControls()
    {
        var log = new List<string>();
        Task Verify() { log.Add("verify"); return Task.CompletedTask; }
        // With 0 as the second argument the call fails before verifying or launching anything,
        // which the empty log confirms.
        Assert.Equal("TEST_PAGE_REQUIRES_DESKTOP", (await Assert.ThrowsAsync<AgentFault>(() => PrinterTest.OpenAsync("Front Office", 0, "/windows", Verify, _ => log.Add("launch")))).Code);
        Assert.Empty(log);

        ProcessStartInfo? started = null;
        await PrinterTest.OpenAsync("Front Office", 2, "/windows", Verify, start => { log.Add("launch"); started = start; });
        Assert.Equal(["verify", "launch"], log);
        Assert.Equal(Path.Combine("/windows", "System32", "rundll32.exe"), started!.FileName);
        // ArgumentList passes the queue name as one argument, space included.
        Assert.Equal(["printui.dll,PrintUIEntry", "/p", "/n", "Front Office"], started.ArgumentList);

        // A Win32 error from the launcher, here 2 (file not found), surfaces as
        // TEST_PAGE_UI_FAILED.
        Assert.Equal("TEST_PAGE_UI_FAILED", (await Assert.ThrowsAsync<AgentFault>(() => PrinterTest.OpenAsync("Front Office", 2, "/windows", Verify, _ => throw new Win32Exception(2)))).Code);
    }

    [Fact]
    public void SetupReadsCodesAndAgentOutput()
    {
        Assert.True(SetupEngine.ValidCode("  qse_abcdefghijklmnopqrstuvwxyzABCDEFGHIJ-_01234 "));
        Assert.False(SetupEngine.ValidCode("qse_abcdefghijklmnopqrstuvwxyzABCDEFGHIJ-_0123"));
        // The code is taken from the "AlleRo: " line, stopping before the parenthesised Windows
        // code.
        Assert.Equal("NETWORK_UNREACHABLE", SetupEngine.FaultCode("Checking\nAlleRo: NETWORK_UNREACHABLE (Windows code 5)\n"));
        Assert.Equal("SETUP_FAILED", SetupEngine.FaultCode("Unhandled exception."));

        Assert.StartsWith("Approved printers are installed.", SetupEngine.SyncMessage(0, "Sync complete: 2 installed, 0 blocked, 0 failed."));
        Assert.StartsWith("This PC is connected, but no printers are approved yet.", SetupEngine.SyncMessage(0, "No printer plans are approved for this PC yet."));
        // With exit code 2 the message comes from the failing plan's code, not the verified one.
        Assert.Equal(SetupEngine.Friendly("NETWORK_UNREACHABLE"), SetupEngine.SyncMessage(2, "6f1c2f3e-5a41-4a43-9a53-0c1f3b6f8a11: IPP_VERIFIED\r\n0b8f6a43-2f5c-4b7e-8d0b-3f2a0c9e1d22: NETWORK_UNREACHABLE\r\n"));

        Assert.Equal(new Version(0, 1, 0, 21), SetupEngine.ParseVersion("0.1.0-pilot.21"));
        // Compared as versions, revision 21 is above 7, where a string comparison of the suffixes
        // would rank 7 higher.
        Assert.True(SetupEngine.ParseVersion("0.1.0-pilot.21") > SetupEngine.ParseVersion("0.1.0-pilot.7"));
        Assert.Equal("INSTALLED_VERSION_UNKNOWN", Assert.Throws<AgentFault>(() => SetupEngine.ParseVersion("pilot")).Code);

        // A known code passes through, the cloud rejection collapses to CLOUD_UNAVAILABLE and the
        // queue conflict to LOCAL_ERROR.
        Assert.Equal(("SYNC_BUSY", "CLOUD_UNAVAILABLE", "LOCAL_ERROR"), (AgentHealth.SafeCode("SYNC_BUSY"), AgentHealth.SafeCode("CLOUD_REQUEST_REJECTED_401"), AgentHealth.SafeCode("QUEUE_CONFLICT")));
    }
}
