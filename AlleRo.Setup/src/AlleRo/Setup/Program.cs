/*
 * Checks administrator rights, then sends the command line to one setup action: a cleanup pass for
 * a process id, a quiet install, uninstall, rollback or Intune-managed action, or the setup
 * window. Any exception becomes a code, which is printed to stderr when quiet or shown in a
 * message box otherwise, and the method then returns an exit status.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AlleRo.Agent;
namespace AlleRo.Setup;
internal static class SetupProgram {
    const byte CleanupSuccess = 0;
    /// <summary>
    /// Returned only when a --managed-intune run fails with SETUP_BUSY.
    /// </summary>
    const byte ManagedIntuneBusy = 11;
    [STAThread]
    static int Main(string[] args) {
        if (args.Contains("--version")) {
            Console.WriteLine(Program.Version);
            return 0;
        }
        var quiet = args.Contains("--quiet");
        try {
            if (!Storage.Administrator) throw new AgentFault("RUN_AS_ADMINISTRATOR");
            // Only the exact form --cleanup <pid> comes here; a non-numeric id reaches the
            // interactive argument check and exits 2.
            if (args.Length == 2 && args[0] == "--cleanup" && int.TryParse(args[1], out var originalProcess)) {
                SetupEngine.CleanupAsync(originalProcess).GetAwaiter().GetResult();
                return CleanupSuccess;
            }
            if (quiet) {
                if (args.Length == 3 && args[0] == "--quiet"
                    && (args[1] == "--managed-intune" || args[1] == "--managed-intune-uninstall")) {
                    // The deployment must be a hyphenated, non-empty GUID, and it is checked before the
                    // SYSTEM account.
                    if (!Guid.TryParseExact(args[2], "D", out var deployment) || deployment == Guid.Empty) return 2;
                    if (!Storage.LocalSystem) throw new AgentFault("INTUNE_SYSTEM_REQUIRED");
                    if (args[1] == "--managed-intune-uninstall") SetupEngine.UninstallAsync(deployment).GetAwaiter().GetResult();
                    else SetupEngine.InstallAsync(null, _ => { }, deployment).GetAwaiter().GetResult();
                    return 0;
                }
                // Any unknown flag in quiet mode exits 2 without output.
                if (args.Any(a => a is not "--quiet" and not "--enrollment-stdin" and not "--uninstall" and not "--rollback")) return 2;
                if (args.Contains("--rollback")) {
                    if (args.Any(a => a is not "--quiet" and not "--rollback")) return 2;
                    SetupEngine.RollbackAsync().GetAwaiter().GetResult(); return 0;
                }
                // Uninstall wins over --enrollment-stdin when both are given.
                if (args.Contains("--uninstall")) { SetupEngine.UninstallAsync().GetAwaiter().GetResult(); return 0; }
                var enrollment = args.Contains("--enrollment-stdin") ? Console.ReadLine() : null;
                // Without an existing config file, a valid enrollment code is required; ReadLine
                // returns null at end of input, which is checked as an empty string.
                if (!File.Exists(Storage.ConfigPath) && !SetupEngine.ValidCode(enrollment ?? "")) return 2;
                SetupEngine.InstallAsync(enrollment, _ => { }).GetAwaiter().GetResult(); return 0;
            }
            // The window accepts no arguments, --uninstall or --smoke-ui.
            if (args.Length != 0 && args[0] is not "--uninstall" and not "--smoke-ui") return 2;
            ApplicationConfiguration.Initialize();
            using var window = new SetupWindow(args.Contains("--uninstall"));
            // After the window first shows, it draws its client area to a bitmap, saves it to the
            // given path and closes, so Run returns 0.
            if (args.Length == 2 && args[0] == "--smoke-ui") window.Shown += (_, _) => {
                using var bitmap = new System.Drawing.Bitmap(window.Width, window.Height);
                window.DrawToBitmap(bitmap, window.ClientRectangle);
                bitmap.Save(args[1]);
                window.Close();
            };
            Application.Run(window);
            return 0;
        } catch (Exception e) {
            var code = e is AgentFault fault ? fault.Code : "SETUP_FAILED";
            if (quiet) Console.Error.WriteLine("AlleRo Setup: " + code);
            // Cleanup runs never show a dialog.
            if (!quiet && !args.Contains("--cleanup")) MessageBox.Show(SetupEngine.Friendly(code), "AlleRo Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return args.Contains("--managed-intune") && code == "SETUP_BUSY" ? ManagedIntuneBusy : 1;
        }
    }
}
