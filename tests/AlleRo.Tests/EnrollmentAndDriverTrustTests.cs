/*
 * Install's enrollment prompt, and the unattended driver check that runs before any staging.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using AlleRo.Agent;
using Xunit;
namespace AlleRo.Tests;

/// <summary>
/// Checks two install-time gates. EnrollmentPrompt.Read takes lines from a reader, prompting on a
/// writer, and returns a trimmed complete code or null. DriverTrust.DemandUnattended reads an INF's
/// [Version] section and throws DRIVER_SIGNATURE_INVALID unless the catalog it names beside the INF
/// carries a valid signature. Each driver case rewrites the same INF in a temporary folder that
/// holds a good and a broken catalog.
/// </summary>
public class EnrollmentAndDriverTrustTests
{
    /// <summary>
    /// The literal prefix is followed by 43 characters; the Setup tests show that one character
    /// fewer is refused.
    /// </summary>
    const string Code = "qse_abcdefghijklmnopqrstuvwxyzABCDEFGHIJ-_01234";

    [Fact]
    public void PromptAsksAgainUntilACompleteCodeAndNeverEchoesIt()
    {
        var output = new StringWriter();
        // The first line is refused and the prompt repeats; the second is accepted once its
        // surrounding spaces are trimmed.
        Assert.Equal(Code, EnrollmentPrompt.Read(new StringReader("nonsense\n  " + Code + "  \n"), output));
        Assert.Equal(2, output.ToString().Split("Paste the enrollment code").Length - 1);
        Assert.DoesNotContain(Code, output.ToString());
        // A blank line ends the prompt with null rather than asking again, as end of input does on
        // the next line.
        Assert.Null(EnrollmentPrompt.Read(new StringReader("\n" + Code + "\n"), new StringWriter()));
        Assert.Null(EnrollmentPrompt.Read(new StringReader(""), new StringWriter()));
    }

    [Fact]
    public void DriverCatalogIsTheSignedFileThatTheVersionSectionNamesBesideTheInf()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // A signer named as the Windows hardware compatibility publisher passes without a
            // certificate store, so only the catalog's choice and signature decide.
            using var key = RSA.Create(2048);
            using var publisher = new CertificateRequest("CN=Microsoft Windows Hardware Compatibility Publisher", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            var cms = new SignedCms(new ContentInfo("catalog"u8.ToArray()));
            cms.ComputeSignature(new CmsSigner(publisher) { IncludeOption = X509IncludeOption.EndCertOnly });
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            // The same signed bytes sit beside the INF and in a subfolder, so only the catalog's
            // location separates the passing and failing cases.
            foreach (var name in new[] { "printer.cat", "sub/printer.cat" }) File.WriteAllBytes(Path.Combine(folder, name), cms.Encode());
            File.WriteAllText(Path.Combine(folder, "broken.cat"), "not PKCS#7");
            var inf = Path.Combine(folder, "printer.inf");
            string? Check(string version)
            {
                File.WriteAllText(inf, "[Version]\nSignature=\"$Windows NT$\"\n" + version + "\n");
                try { DriverTrust.DemandUnattended(inf); return null; } catch (AgentFault fault) { return fault.Code; }
            }
            Assert.Null(Check("CatalogFile=printer.cat ; shipped beside the INF"));
            // The NTamd64-decorated entry names the good catalog, and the check passes even though
            // the plain entry names the broken one.
            Assert.Null(Check("CatalogFile=broken.cat\nCatalogFile.NTamd64=printer.cat"));
            Assert.Equal("DRIVER_SIGNATURE_INVALID", Check("CatalogFile=broken.cat"));
            // The catalog is validly signed but not beside the INF, so its path alone is refused.
            Assert.Equal("DRIVER_SIGNATURE_INVALID", Check("CatalogFile=sub/printer.cat"));
            Assert.Equal("DRIVER_SIGNATURE_INVALID", Check(""));
        }
        finally { Directory.Delete(folder, true); }
    }
}
