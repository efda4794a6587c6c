/*
 * Declares a Windows-only record pairing an exit code with output.
 */
using System.Runtime.Versioning;
namespace AlleRo.Setup;
[SupportedOSPlatform("windows")]
public sealed record CommandResult(int ExitCode, string Output);
