/*
 * Work on local files: update rollback with UpdateRecovery, and unpacking a reviewed driver package
 * with DriverPackages.Extract, each in a temporary folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using AlleRo.Agent;
using Xunit;
namespace AlleRo.Tests;

/// <summary>
/// Runs UpdateRecovery and DriverPackages.Extract against real files under a temporary folder that
/// each test creates and Dispose removes. The update test walks UpdateRecovery through prepare,
/// commit and restore, and checks the faults for calls made out of turn. The extract test builds
/// zip packages in memory. It checks which entries land in the driver folder and which packages are
/// refused.
/// </summary>
public sealed class LocalFileTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    public void Dispose() => Directory.Delete(root, true);
    string Write(string name, string text) { var path = Path.Combine(root, name); File.WriteAllText(path, text); return path; }

    [Fact]
    public void UpdateRollsBackToTheVerifiedPreviousAgent()
    {
        // Distinct file contents let the test tell the installed agent from the staged one after a
        // rollback.
        var (installed, staged, config) = (Write("AlleRo.Agent.exe", "pilot 20"), Write("staged.exe", "pilot 21"), Write("device.json", "{}"));
        var updates = new UpdateRecovery(Path.Combine(root, "Updates"), installed, config);
        Directory.CreateDirectory(Path.Combine(root, "Updates"));
        updates.Prepare(staged, "0.1.0-pilot.20", "0.1.0-pilot.21");
        // A second Prepare while the first is neither committed nor restored is refused.
        Assert.Equal("UPDATE_RECOVERY_REQUIRED", Assert.Throws<AgentFault>(() => updates.Prepare(staged, "0.1.0-pilot.20", "0.1.0-pilot.21")).Code);
        File.Copy(staged, installed, true);
        updates.Commit();
        updates.Restore(true);
        // Restore put back the file that was installed when Prepare ran.
        Assert.Equal("pilot 20", File.ReadAllText(installed));
        Assert.Equal("restored", updates.Read()!.Phase);

        updates.Prepare(staged, "0.1.0-pilot.20", "0.1.0-pilot.21");
        // A Restore right after Prepare, with no Commit, has nothing to roll back to.
        Assert.Equal("NO_ROLLBACK_AVAILABLE", Assert.Throws<AgentFault>(() => updates.Restore(true)).Code);
        File.WriteAllText(config, "{\"deviceId\":\"other\"}");
        // A different deviceId in the config file makes Commit refuse.
        Assert.Equal("ENROLLMENT_CHANGED", Assert.Throws<AgentFault>(updates.Commit).Code);
    }

    [Fact]
    public void ExtractUnpacksOnlyTheReviewedPrefix()
    {
        const string inf = "[Version]\nCatalogFile=laser.cat\n";
        byte[] Package(string escaping)
        {
            using var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                foreach (var (name, text) in new[] { ("vendor/x64/laser.inf", inf), ("vendor/x64/laser.cat", "catalog"), ("vendor/readme.txt", "other"), (escaping, "x") })
                    using (var entry = new StreamWriter(zip.CreateEntry(name).Open())) entry.Write(text);
            return stream.ToArray();
        }
        // The download size and SHA-256 match the bytes, the reviewed prefix is vendor/x64/, and
        // the INF hash matches the packaged INF text. Only the entries themselves decide each
        // case.
        DriverSource Source(byte[] bytes) => new("laser", "Laser", "https://drivers.example/laser.zip", "https://drivers.example/license", bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)), 0, bytes.Length, "vendor/x64/", "laser.inf",
            SyncTests.Driver with { InfSha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(inf))) });

        var good = Package("vendor/x64/sub/extra.txt");
        var (path, driver) = (DriverPackages.Extract(Source(good), good, root), Path.Combine(root, "driver"));
        Assert.Equal(Path.Combine(driver, "laser.inf"), path);
        // Only entries under the prefix are written, with the prefix stripped; the readme outside
        // it is left out and the nested file keeps its subfolder.
        Assert.Equal(["laser.cat", "laser.inf", Path.Combine("sub", "extra.txt")],
            Directory.GetFiles(driver, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(driver, f)).Order(StringComparer.Ordinal));

        // Each entry is stopped by one guard alone: a segment that ends in a dot, and a rooted name
        // (here inside this test's folder) that lands outside the driver folder.
        foreach (var escaping in new[] { "vendor/x64/sub./extra.txt", "vendor/x64/" + Path.Combine(root, "escaped.txt") })
        {
            var bad = Package(escaping);
            Assert.Equal("DRIVER_PACKAGE_INVALID", Assert.Throws<AgentFault>(() => DriverPackages.Extract(Source(bad), bad, Path.Combine(root, "second"))).Code);
        }
        // Changing only the expected digest of the whole download is enough to refuse an otherwise
        // good package.
        Assert.Equal("DRIVER_DOWNLOAD_MISMATCH", Assert.Throws<AgentFault>(() => DriverPackages.Extract(Source(good) with { Sha256 = new string('0', 64) }, good, Path.Combine(root, "third"))).Code);
    }
}
