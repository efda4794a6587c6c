/*
 * Keeping users' default printers across an install or rename, with an in-memory platform and
 * recovery store in place of Windows and the recovery file.
 */
using AlleRo.Agent;
using Xunit;
namespace AlleRo.Tests;

public class DefaultPrinterGuardTests
{
    const string Marker = "AlleRo:6f1c2f3e-5a41-4a43-9a53-0c1f3b6f8a11:0b8f6a43-2f5c-4b7e-8d0b-3f2a0c9e1d22";

    /// <summary>
    /// Name is a mutable field: Read returns it and Restore overwrites it, so the tests can see
    /// exactly what the guard wrote back for each user.
    /// </summary>
    sealed class User(string sid, string? name) : IUserPrinterDefaults
    {
        public string Sid => sid;
        public string? Name = name;
        public UserPrinterDefault Read() => new(Name!, 0);
        public void Restore(string name) => Name = name;
        public void Dispose() { }
    }
    /// <summary>
    /// OpenUsers returns the same User instances on every call, so changes made between Begin and
    /// Dispose are what the guard sees.
    /// </summary>
    sealed class Platform(params User[] users) : IPrinterDefaultPlatform { public IReadOnlyList<IUserPrinterDefaults> OpenUsers() => users; }
    /// <summary>
    /// Holds the recovery record in memory; Clear sets it to null, and the tests treat a null
    /// record as the operation having finished.
    /// </summary>
    sealed class Store : IDefaultRecoveryStore
    {
        public DefaultRecovery? Record;
        public DefaultRecovery? Read() => Record;
        public void Save(DefaultRecovery recovery) => Record = recovery;
        public void Clear() => Record = null;
    }

    [Fact]
    public void RestoresTheDefaultThatAnInstallMovedAndLeavesUsersChoicesAlone()
    {
        var (alice, bob) = (new User("S-1-5-21-1-2-3-1001", "Old"), new User("S-1-5-21-1-2-3-1002", "Old"));
        var store = new Store();
        var operation = new DefaultPrinterGuard(new Platform(alice, bob), store).Begin("Front Office", Marker);
        Assert.Equal(2, store.Record!.Users.Length);
        // Alice's default now points at the new queue, as an install would leave it, while Bob has
        // picked a different printer.
        alice.Name = "Front Office"; bob.Name = "Chosen";
        // Dispose puts Alice back to Old, leaves Bob's own choice, and clears the record.
        operation.Dispose();
        Assert.Equal(("Old", "Chosen"), (alice.Name, bob.Name));
        Assert.Null(store.Record);
    }

    [Fact]
    public void AUserWhoIsNotSignedInKeepsTheRecordPending()
    {
        // The record names a SID, but the platform has no open users, so Recover cannot restore it
        // and must keep the record.
        var store = new Store { Record = new(1, "Front Office", Marker, [new("S-1-5-21-1-2-3-1001", new("Old", 0))]) };
        Assert.Equal("DEFAULT_RESTORE_PENDING", Assert.Throws<AgentFault>(() => new DefaultPrinterGuard(new Platform(), store).Recover()).Code);
        Assert.NotNull(store.Record);
    }

    [Fact]
    public void ARenameMapsTheSourceOntoTheTargetAndCommits()
    {
        var user = new User("S-1-12-1-1-2-3-4", "Front");
        var store = new Store { Record = new(2, "Front2", Marker, [new("S-1-12-1-1-2-3-4", new("Front", 0))], new("Front", "Microsoft IPP Class Driver", "IPP_1", true, "OneSided")) };
        DefaultRecovery? committed = null;
        // The delegates are a predicate that always returns true and a callback that captures the
        // committed record, so the test can check the default moved from Front to Front2.
        new DefaultPrinterGuard(new Platform(user), store, _ => true, r => committed = r).Recover();
        Assert.Equal("Front2", user.Name);
        Assert.Equal("Front2", committed!.QueueName);
        Assert.Null(store.Record);
    }
}
