/*
 * Contracts for keeping a user's default printer: a snapshot of name and legacy mode, a recovery
 * record, per-user read and restore, and enumeration and storage abstractions.
 */
namespace AlleRo.Agent;

public readonly record struct UserPrinterDefault(string? Name, int? Legacy);

public sealed record DefaultRecovery(int MachineVersion, string UserSid, string TargetHash, string? PreviousDevice, int? PreviousLegacy, DateTimeOffset ObservedAt);

public interface IUserPrinterDefaults : IDisposable {
    string Sid { get; }
    UserPrinterDefault Read();
    void Restore(string name);
}

public interface IPrinterDefaultPlatform { IReadOnlyList<IUserPrinterDefaults> OpenUsers(); }
public interface IDefaultRecoveryStore { DefaultRecovery? Read(); void Save(DefaultRecovery recovery); void Clear(); }
