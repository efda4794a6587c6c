/*
 * Install's enrollment prompt, and the unattended driver check that runs before any staging.
 */
using AlleRo.Agent;
using Xunit;
namespace AlleRo.Tests;

public class EnrollmentAndDriverTrustTests
{
    const string Code = "qse_abcdefghijklmnopqrstuvwxyzABCDEFGHIJ-_01234";

    [Fact]
    public void PromptAsksAgainUntilACompleteCodeAndNeverEchoesIt()
    {
        var output = new StringWriter();
        Assert.Equal(Code, EnrollmentPrompt.Read(new StringReader("nonsense\n  " + Code + "  \n"), output));
        Assert.Equal(2, output.ToString().Split("Paste the enrollment code").Length - 1);
        Assert.DoesNotContain(Code, output.ToString());
        Assert.Null(EnrollmentPrompt.Read(new StringReader("\n"), new StringWriter()));
        Assert.Null(EnrollmentPrompt.Read(new StringReader(""), new StringWriter()));
    }

    [Fact]
    public void DriverWithoutAValidSignedCatalogIsRefused()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var inf = Path.Combine(folder, "printer.inf");
            File.WriteAllText(inf, "[Version]\nSignature=\"$Windows NT$\"\nClass=Printer\n");
            Assert.Equal("DRIVER_SIGNATURE_INVALID", Assert.Throws<AgentFault>(() => DriverTrust.DemandUnattended(inf)).Code);
            File.WriteAllText(inf, "[Version]\nCatalogFile=printer.cat ; shipped beside the INF\n");
            File.WriteAllText(Path.Combine(folder, "printer.cat"), "not PKCS#7");
            Assert.Equal("DRIVER_SIGNATURE_INVALID", Assert.Throws<AgentFault>(() => DriverTrust.DemandUnattended(inf)).Code);
            File.WriteAllText(inf, "[Version]\nCatalogFile.NTamd64=..\\elsewhere.cat\n");
            Assert.Equal("DRIVER_SIGNATURE_INVALID", Assert.Throws<AgentFault>(() => DriverTrust.DemandUnattended(inf)).Code);
        }
        finally { Directory.Delete(folder, true); }
    }
}
