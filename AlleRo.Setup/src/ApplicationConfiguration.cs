/*
 * Marks the assembly Windows-only and sets up Windows Forms visual styles, GDI text rendering and
 * system-aware DPI scaling before any window opens.
 */
using System.Runtime.Versioning;
[assembly: SupportedOSPlatform("windows")]
internal static class ApplicationConfiguration {
    public static void Initialize() { System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false); System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware); }
}
