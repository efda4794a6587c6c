/*
 * The embedded Windows PowerShell scripts, parsed as the agent joins them before each run.
 */
using System.Management.Automation.Language;
using AlleRo.Agent;
using Xunit;
namespace AlleRo.Tests;

public class ScriptTests
{
    [Fact]
    public void EveryEmbeddedScriptParsesAsWindowsPowerShell51()
    {
        var embedded = typeof(Program).Assembly.GetManifestResourceNames().Where(n => n.EndsWith(".ps1")).Order().ToArray();
        Assert.Equal(["AlleRo.Agent.DriverReference.ps1", "AlleRo.Agent.Manufacturer.ps1", "AlleRo.Agent.Printer.ps1", "AlleRo.Agent.QueueRename.ps1", "AlleRo.Agent.UserQueueAccess.ps1", "AlleRo.Agent.UserQueueLock.ps1"], embedded);
        var joined = new[] { WindowsPrinter.Script, Manufacturer.Script, QueueRename.Script, WindowsPrinter.Resource("UserQueueAccess.ps1") + "\n" + WindowsPrinter.Resource("UserQueueLock.ps1") };
        foreach (var script in joined)
        {
            var ast = Parser.ParseInput(script, out _, out var errors);
            Assert.Empty(errors);
            // PowerShell 7 syntax that Windows PowerShell 5.1 cannot run.
            Assert.Empty(ast.FindAll(a => a is TernaryExpressionAst or PipelineChainAst || a is BinaryExpressionAst { Operator: TokenKind.QuestionQuestion } || a is AssignmentStatementAst { Operator: TokenKind.QuestionQuestionEquals }, true));
            // The whole script is one -Command argument, within Windows' 32767-character command line.
            Assert.True(script.Length < 30000);
        }
    }
}
