/*
 * Checks that the host is a supported 64-bit Windows and builds the inventory the agent reports.
 * Demand throws WINDOWS_X64_REQUIRED for anything else.
 */
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

namespace AlleRo.Agent;

public static class WindowsPlatform {
    /// <summary>
    /// Build 19045 is the only Windows 10 build accepted; any build from 22000 upward is treated as
    /// Windows 11.
    /// </summary>
    public static bool SupportedBuild(int build) => build is 19045 or >= 22000;
    public static bool Supports(int major, int minor, int build, string architecture, bool is64Bit) => major == 10 && minor == 0 && SupportedBuild(build) && architecture == "X64" && is64Bit;
    public static void Demand() {
        var v = Environment.OSVersion.Version;
        if (!OperatingSystem.IsWindows() || !Supports(v.Major, v.Minor, v.Build, RuntimeInformation.OSArchitecture.ToString(), Environment.Is64BitProcess)) throw new AgentFault("WINDOWS_X64_REQUIRED");
    }
    public static object Inventory() {
        Demand(); var v = Environment.OSVersion.Version;
        // Inventory always calls Demand first, so it never reports an unsupported host.
        return new { version = Program.Version, osBuild = v.ToString(), architecture = "x64", track = v.Build == 19045 ? "Windows 10 22H2 compatibility" : "Windows 11", code = "WINDOWS_PRINT_PREREQUISITES_OK", printRequestsMade = 0 };
    }
}
