/*
 * Collects the signed-in users whose default printer must be kept and reads or restores each
 * user's default under that user's own token. OpenUsers gathers the current identity plus users
 * from enumerated sessions, wrapping each token in a UserProfile that owns it. Every failure while
 * collecting disposes what was gathered and is reported as DEFAULT_PRESERVATION_UNAVAILABLE. Read
 * checks the spooler's answer against the Device value in that user's registry hive, so a mismatch
 * stops preservation and is never guessed.
 */
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;

namespace AlleRo.Agent;

public sealed class WindowsPrinterDefaults : IPrinterDefaultPlatform {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct Session { public int Id; public nint Station; public int State; }
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool WTSEnumerateSessionsW(nint server, int reserved, int version, out nint sessions, out int count);
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool WTSQuerySessionInformationW(nint server, int session, int field, out nint value, out int bytes);
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(int session, out SafeAccessTokenHandle token);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(nint value);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool GetDefaultPrinterW(StringBuilder? name, ref int length);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetDefaultPrinterW(string name);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool OpenPrinterW(string name, out nint printer, nint defaults);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(nint printer);
    /// <summary>
    /// On success the caller owns every returned profile and must dispose them; a user seen in
    /// several sessions appears once.
    /// </summary>
    public IReadOnlyList<IUserPrinterDefaults> OpenUsers() {
        var users = new List<IUserPrinterDefaults>();
        try {
            using var current = WindowsIdentity.GetCurrent();
            if (current.User is null) throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE");
            // The process's own identity is captured first, but only when its SID passes
            // DefaultPrinterGuard.UserSid.
            if (DefaultPrinterGuard.UserSid(current.User.Value)) Add(Capture(new WindowsIdentity(current.AccessToken.DangerousGetHandle())), users);
            if (!WTSEnumerateSessionsW(0, 0, 1, out var list, out var count)) throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE");
            try {
                // A session count outside 0 to 256 fails the whole enumeration.
                if (count is < 0 or > 256) throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE");
                for (int i = 0; i < count; i++) {
                    var session = Marshal.PtrToStructure<Session>(nint.Add(list, i * Marshal.SizeOf<Session>()));
                    // Session 0 and any session whose state is not 0, 1 or 4 are skipped.
                    if (session.Id == 0 || session.State is not (0 or 1 or 4)) continue;
                    var name = SessionText(session.Id, 5); if (name.Length == 0) continue;
                    var domain = SessionText(session.Id, 7);
                    // A session whose user and domain match the current identity is skipped once
                    // that identity is already captured, so a process that is not SYSTEM can still
                    // cover its own session.
                    if (string.Equals(current.Name, domain.Length == 0 ? name : domain + "\\" + name, StringComparison.OrdinalIgnoreCase) && users.Any(x => x.Sid == current.User.Value)) continue;
                    // Any other user's session requires the process to run as SYSTEM to fetch its
                    // token; otherwise the whole call fails.
                    if (!current.IsSystem) throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE");
                    if (!WTSQueryUserToken(session.Id, out var token)) { token?.Dispose(); throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE"); }
                    using (token) Add(Capture(new WindowsIdentity(token.DangerousGetHandle())), users);
                }
            } finally { WTSFreeMemory(list); }
            return users;
        } catch { foreach (var user in users) user.Dispose(); throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE"); }
    }
    /// <summary>
    /// A SID that fails UserSid aborts the whole collection; a duplicate SID is disposed and
    /// dropped.
    /// </summary>
    private static void Add(UserProfile user, List<IUserPrinterDefaults> users) {
        if (!DefaultPrinterGuard.UserSid(user.Sid)) { user.Dispose(); throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE"); }
        if (users.Any(x => x.Sid == user.Sid)) { user.Dispose(); return; }
        users.Add(user);
    }
    /// <summary>
    /// Disposes the identity if the profile cannot be built, so ownership passes only to a finished
    /// UserProfile.
    /// </summary>
    private static UserProfile Capture(WindowsIdentity identity) { try { return new(identity); } catch { identity.Dispose(); throw; } }
    private static string SessionText(int session, int field) {
        // The returned buffer is always freed, and a null string is read as empty, which makes the
        // caller skip the session.
        if (!WTSQuerySessionInformationW(0, session, field, out var value, out _)) throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE");
        try { return Marshal.PtrToStringUni(value) ?? ""; } finally { WTSFreeMemory(value); }
    }
    private sealed class UserProfile : IUserPrinterDefaults {
        private readonly WindowsIdentity identity; public UserProfile(WindowsIdentity identity) { this.identity = identity; Sid = this.identity.User?.Value ?? throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE"); }
        public string Sid { get; }
        /// <summary>
        /// The default comes from the spooler under impersonation and must agree with the Device
        /// value in the user's hive. With no default, Device must be missing or empty. With a
        /// default such as "Office", Device must start with "Office," (case ignored). A missing key
        /// is allowed only when there is no default. LegacyDefaultPrinterMode must be absent, 0 or
        /// 1.
        /// </summary>
        public UserPrinterDefault Read() {
            var name = WindowsIdentity.RunImpersonated(identity.AccessToken, GetDefault);
            using var key = Registry.Users.OpenSubKey(Sid + @"\Software\Microsoft\Windows NT\CurrentVersion\Windows");
            if (key is null) { if (name is not null) throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE"); return new(null, null); }
            var device = key.GetValue("Device") as string; if (name is null ? !string.IsNullOrEmpty(device) : device?.StartsWith(name + ",", StringComparison.OrdinalIgnoreCase) != true) throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE");
            var legacy = key.GetValue("LegacyDefaultPrinterMode"); if (legacy is not null and not (0 or 1)) throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE");
            return new(name, legacy as int?);
        }
        /// <summary>
        /// Restores only a queue that still opens; a missing queue or a failed set both raise
        /// DEFAULT_RESTORE_FAILED.
        /// </summary>
        public void Restore(string name) => WindowsIdentity.RunImpersonated(identity.AccessToken, () => { if (!QueueExists(name) || !SetDefaultPrinterW(name)) throw new AgentFault("DEFAULT_RESTORE_FAILED"); });
        public void Dispose() => identity.Dispose();
    }
    public static bool QueueExists(string name) {
        // A queue that opens is closed at once and counts as present. Error 1801 means absent, and
        // any other open failure is treated as QUEUE_CONFLICT rather than as absent.
        if (OpenPrinterW(name, out var printer, nint.Zero)) { ClosePrinter(printer); return true; }
        if (Marshal.GetLastWin32Error() == 1801) return false;
        throw new AgentFault("QUEUE_CONFLICT");
    }
    /// <summary>
    /// The first call only measures the name; error 2 means the user has no default and yields
    /// null. A length outside 1 to 32768 characters fails, and the second call fills the buffer.
    /// </summary>
    private static string? GetDefault() { var length = 0; GetDefaultPrinterW(null, ref length); if (Marshal.GetLastWin32Error() == 2) return null; if (length is < 1 or > 32768) throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE"); var text = new StringBuilder(length); if (!GetDefaultPrinterW(text, ref length)) throw new AgentFault("DEFAULT_PRESERVATION_UNAVAILABLE"); return text.ToString(); }
}
