/*
 * Contracts for keeping a user's default printer: per-user read and restore, and enumeration and
 * storage abstractions. The snapshot and recovery records they carry are in AgentState.cs.
 */
namespace AlleRo.Agent;

public interface IUserPrinterDefaults : IDisposable {
    string Sid { get; }
    UserPrinterDefault Read();
    void Restore(string name);
}

public interface IPrinterDefaultPlatform { IReadOnlyList<IUserPrinterDefaults> OpenUsers(); }
public interface IDefaultRecoveryStore { DefaultRecovery? Read(); void Save(DefaultRecovery recovery); void Clear(); }
