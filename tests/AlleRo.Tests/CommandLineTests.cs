/*
 * The agent's commands that run on any host, through Program.Main. Every test that redirects the
 * console lives in this one class, since xunit runs classes in parallel.
 */
using AlleRo.Agent;
using Xunit;
namespace AlleRo.Tests;

public class CommandLineTests
{
    static async Task<(int Code, string Output, string Errors)> Run(params string[] args)
    {
        var (output, errors) = (new StringWriter(), new StringWriter());
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output); Console.SetError(errors);
        try { return (await Program.Main(args), output.ToString(), errors.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }

    [Fact]
    public async Task VersionPrintsTheReleaseAndSucceeds()
    {
        var (code, output, _) = await Run("version");
        Assert.Equal(0, code);
        Assert.Equal("0.1.0-pilot.21", output.Trim());
    }

    [Fact]
    public async Task ProbeRefusesLoopbackBeforeAnyRequest()
    {
        var (code, _, errors) = await Run("probe", "ipp://127.0.0.1/ipp/print");
        Assert.Equal(1, code);
        Assert.Equal("AlleRo: POLICY_INVALID", errors.Trim());
    }
}
