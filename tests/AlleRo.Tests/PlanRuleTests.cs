/*
 * The rules a plan must pass before anything on the PC is touched.
 */
using AlleRo.Agent;
using Xunit;
namespace AlleRo.Tests;

/// <summary>
/// Checks the validators that refuse plans and settings with POLICY_INVALID, and the QueueNames
/// checks that return a bool. Wire.Printer and Wire.Server check addresses, Manufacturer.Validate
/// checks driver plans, and UserQueueAccess.Sddl builds the queue's access descriptor. Most
/// refusals change a single field of a valid plan from SyncTests.
/// </summary>
public class PlanRuleTests
{
    static void Refused(Action check) => Assert.Equal("POLICY_INVALID", Assert.Throws<AgentFault>(check).Code);

    [Fact]
    public void PrinterUriMustBeTheAssignedLocalIppAddress()
    {
        var plan = SyncTests.IppPlan();
        Assert.Equal(new Uri("ipp://10.0.0.5/ipp/print"), Wire.Printer(plan));
        Refused(() => Wire.Printer(plan with { Driver = SyncTests.Driver }));
        // The host must equal the plan's printer address, 10.0.0.5.
        Refused(() => Wire.Printer(plan with { IppUri = "ipp://10.0.0.6/ipp/print" }));
        // An explicit port other than the IPP default is refused even on the right host.
        Refused(() => Wire.Printer(plan with { IppUri = "ipp://10.0.0.5:8631/ipp/print" }));
        Refused(() => Wire.Printer(plan with { IppUri = "lpd://10.0.0.5/queue" }));
        Refused(() => Wire.Printer(plan with { OutputMode = "cloud" }));
        Refused(() => Wire.Printer(plan with { RenameFrom = "front office" }));
    }

    [Fact]
    public void ServerMustBeABareHttpsOrigin()
    {
        Assert.Equal(new Uri("https://www.allero.example/"), Wire.Server(Program.DefaultServer));
        Refused(() => Wire.Server("http://www.allero.example/"));
        Refused(() => Wire.Server("https://www.allero.example/api"));
        Refused(() => Wire.Server("https://user@www.allero.example/"));
    }

    [Fact]
    public void DriverPlanNeedsAPrivatePrinterAndAnExactSignedReference()
    {
        var plan = SyncTests.DriverPlan();
        Manufacturer.Validate(plan);
        // A public address is refused even with a URI that agrees with it.
        Refused(() => Manufacturer.Validate(plan with { PrinterAddress = "8.8.8.8", IppUri = "tcp://8.8.8.8:9100" }));
        // The valid driver plan uses raw TCP on 9100; the same host on port 631 is refused.
        Refused(() => Manufacturer.Validate(plan with { IppUri = "tcp://10.0.0.5:631" }));
        Refused(() => Manufacturer.Validate(plan with { Driver = SyncTests.Driver with { DriverVersion = "10.0.1" } }));
        Refused(() => Manufacturer.Validate(plan with { Driver = SyncTests.Driver with { InfSha256 = new string('A', 64) } }));
        Refused(() => Manufacturer.Validate(plan with { Driver = SyncTests.Driver with { Signed = false } }));
        // The inbox IPP class driver's name is refused as a driver reference.
        Refused(() => Manufacturer.Validate(plan with { Driver = SyncTests.Driver with { DriverName = "Microsoft IPP Class Driver" } }));
    }

    [Fact]
    public void SddlGrantsOnlyCanonicalUserSidsInOrder()
    {
        // User SIDs get SWRC entries after the fixed Local System, Administrators and
        // creator-owner entries. They are sorted ordinally, so S-1-12 comes before S-1-5 whichever
        // order they arrive in.
        Assert.Equal("O:SYG:SYD:P(A;;LCSWSDRCWDWO;;;SY)(A;;LCSWSDRCWDWO;;;BA)(A;OIIO;RPWPSDRCWDWO;;;CO)(A;;SWRC;;;S-1-12-1-1-2-3-4)(A;;SWRC;;;S-1-5-21-1-2-3-1001)",
            UserQueueAccess.Sddl(["S-1-5-21-1-2-3-1001", "S-1-12-1-1-2-3-4"]));
        // A sub-authority with a leading zero is not in canonical form.
        Refused(() => UserQueueAccess.Sddl(["S-1-12-1-01-2-3-4"]));
        Refused(() => UserQueueAccess.Sddl(["S-1-5-21-1-2-3-0"]));
        // A well-formed SID outside the accepted user forms, here the built-in Administrators
        // group, is refused.
        Refused(() => UserQueueAccess.Sddl(["S-1-5-32-544"]));
        Refused(() => UserQueueAccess.Sddl(["S-1-12-1-1-2-3-4", "S-1-12-1-1-2-3-4"]));
    }

    [Fact]
    public void QueueNamesRefuseSeparatorsAndOverlongNames()
    {
        Assert.True(QueueNames.Valid("Front Office (2nd floor)"));
        Assert.False(QueueNames.Valid("Front\\Office"));
        Assert.False(QueueNames.Valid(new string('x', 101)));
        Assert.True(QueueNames.ValidRename(SyncTests.IppPlan() with { RenameFrom = "Back Office" }));
    }
}
