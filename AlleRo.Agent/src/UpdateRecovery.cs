/*
 * Keeps a JSON journal under root recording how far a self-update got, plus a snapshot directory
 * holding a hash-checked copy of the installed executable. Prepare backs up the installed binary
 * and writes a "prepared" entry with SHA-256 hashes of the old binary, the staged binary and the
 * configuration. Commit marks the entry "committed" once the installed binary matches the target
 * hash. Restore copies the backup over the installed binary and marks it "restored". Commit and
 * Restore first require the configuration hash to be unchanged.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace AlleRo.Agent;

// The persisted state says what phase an interrupted maintenance task reached.
public sealed record UpdateCheckpoint(
    int SchemaVersion,
    string Snapshot,
    string PreviousVersion,
    string TargetVersion,
    string PreviousHash,
    string TargetHash,
    string ConfigHash,
    string Phase,
    DateTimeOffset CreatedAt);

// Recovery owns the short-lived rollback journal and one immutable local last-known-good snapshot.
public sealed class UpdateRecovery(string root, string installedAgent, string configuration)
{
    /// <summary>
    /// Snapshots live beside the journal as directories named by the GUID recorded in it.
    /// </summary>
    public string JournalPath => Path.Combine(root, "update.json");

    public static string HashFile(string path)
    {
        Storage.CheckFile(path);
        using var source = File.OpenRead(path);
        // Lowercase hex output matches the 64-character pattern that Read demands.
        return Convert.ToHexStringLower(SHA256.HashData(source));
    }

    public UpdateCheckpoint? Read()
    {
        try
        {
            Storage.CheckFile(JournalPath);
            if (!File.Exists(JournalPath)) return null;
            // Journals over 8192 bytes are rejected before any parsing.
            if (new FileInfo(JournalPath).Length > 8192) throw new AgentFault("UPDATE_RECOVERY_INVALID");
            var checkpoint = JsonSerializer.Deserialize<UpdateCheckpoint>(File.ReadAllBytes(JournalPath), Wire.Json)!;
            // Accepts only schema 1, a 32-hex-digit GUID without hyphens, versions like 1.2.3 or
            // 1.2.3-pilot.4, lowercase SHA-256 hex hashes and one of three phases.
            if (checkpoint.SchemaVersion != 1 || !Guid.TryParseExact(checkpoint.Snapshot, "N", out _) || !VersionValue(checkpoint.PreviousVersion) || !VersionValue(checkpoint.TargetVersion) ||
                new[] { checkpoint.PreviousHash, checkpoint.TargetHash, checkpoint.ConfigHash }.Any(x => x is null || !System.Text.RegularExpressions.Regex.IsMatch(x, @"\A[a-f0-9]{64}\z")) ||
                checkpoint.Phase is not ("prepared" or "committed" or "restored"))
                throw new AgentFault("UPDATE_RECOVERY_INVALID");
            return checkpoint;
        }
        catch (AgentFault)
        {
            throw;
        }
        catch
        {
            // Any other failure, including I/O errors, malformed JSON or a literal null document
            // dereferenced above, becomes the same fault; AgentFault is rethrown unchanged.
            throw new AgentFault("UPDATE_RECOVERY_INVALID");
        }
    }

    private static bool VersionValue(string? value) => value is not null && System.Text.RegularExpressions.Regex.IsMatch(value, @"\A[0-9]+\.[0-9]+\.[0-9]+(?:-pilot\.[0-9]+)?\z");

    public UpdateCheckpoint Prepare(string stagedAgent, string previousVersion, string targetVersion)
    {
        if (!VersionValue(previousVersion) || !VersionValue(targetVersion)) throw new AgentFault("INSTALLED_VERSION_UNKNOWN");
        var interrupted = Read();
        // An unfinished "prepared" entry blocks a new update until Restore completes it; committed
        // or restored entries are simply replaced.
        if (interrupted is not null && interrupted.Phase == "prepared") throw new AgentFault("UPDATE_RECOVERY_REQUIRED");
        string snapshot = Guid.NewGuid().ToString("N");
        string directory = Path.Combine(root, snapshot);
        Directory.CreateDirectory(directory);
        string previousHash = HashFile(installedAgent);
        string backup = Path.Combine(directory, "agent.exe");
        File.Copy(installedAgent, backup);
        // The copy is compared with the hash taken before copying, so a corrupt backup is never
        // journaled.
        if (HashFile(backup) != previousHash) throw new AgentFault("UPDATE_BACKUP_INVALID");
        var checkpoint = new UpdateCheckpoint(1, snapshot, previousVersion, targetVersion, previousHash, HashFile(stagedAgent), HashFile(configuration), "prepared", DateTimeOffset.UtcNow);
        // The new journal is saved before the previous snapshot is deleted, so the journal never
        // names a removed directory.
        Save(checkpoint);
        if (interrupted is not null)
        {
            string old = Path.Combine(root, interrupted.Snapshot);
            // Skips a reparse-point directory; an IOException, such as from extra files blocking
            // the non-recursive delete, leaves the old snapshot in place.
            try { if (Directory.Exists(old) && (File.GetAttributes(old) & FileAttributes.ReparsePoint) == 0) { Storage.CheckFile(Path.Combine(old, "agent.exe")); File.Delete(Path.Combine(old, "agent.exe")); Directory.Delete(old); } }
            catch (IOException) { }
        }
        return checkpoint;
    }

    public void Commit()
    {
        var checkpoint = Read() ?? throw new AgentFault("UPDATE_RECOVERY_INVALID");
        VerifyIdentity(checkpoint);
        // Commit succeeds only once the installed binary is exactly the staged one.
        if (HashFile(installedAgent) != checkpoint.TargetHash) throw new AgentFault("UPDATE_BINARY_CHANGED");
        Save(checkpoint with { Phase = "committed" });
    }

    public string VerifiedBackup(UpdateCheckpoint state)
    {
        VerifyIdentity(state);
        string directory = Path.Combine(root, state.Snapshot);
        if (!Directory.Exists(directory) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new AgentFault("UPDATE_BACKUP_INVALID");
        string backup = Path.Combine(directory, "agent.exe");
        if (!File.Exists(backup) || HashFile(backup) != state.PreviousHash) throw new AgentFault("UPDATE_BACKUP_INVALID");
        return backup;
    }

    public void VerifyIdentity(UpdateCheckpoint state)
    {
        if (!File.Exists(configuration) || HashFile(configuration) != state.ConfigHash) throw new AgentFault("ENROLLMENT_CHANGED");
    }

    public void Restore(bool explicitRollback)
    {
        var checkpoint = Read() ?? throw new AgentFault("NO_ROLLBACK_AVAILABLE");
        // Automatic recovery works from "prepared" or "committed"; an explicit rollback needs
        // "committed"; neither repeats after "restored".
        if (checkpoint.Phase == "restored" || (explicitRollback && checkpoint.Phase != "committed")) throw new AgentFault("NO_ROLLBACK_AVAILABLE");
        string backup = VerifiedBackup(checkpoint);
        if (explicitRollback && HashFile(installedAgent) != checkpoint.TargetHash) throw new AgentFault("UPDATE_BINARY_CHANGED");
        // Re-marking "prepared" before overwriting means an interrupted rollback blocks Prepare
        // and can be finished by an automatic Restore.
        if (explicitRollback) Save(checkpoint with { Phase = "prepared" });
        Storage.CheckFile(installedAgent);
        File.Copy(backup, installedAgent, true);
        // The restored binary must hash to the recorded previous hash before the phase becomes
        // "restored".
        if (HashFile(installedAgent) != checkpoint.PreviousHash) throw new AgentFault("UPDATE_RESTORE_FAILED");
        Save(checkpoint with { Phase = "restored" });
    }

    private void Save(UpdateCheckpoint checkpoint)
    {
        Storage.CheckFile(JournalPath);
        // Writing a temporary file with write-through and a disk flush, then moving it over the
        // journal, replaces the journal with a fully written file instead of rewriting it in
        // place.
        string temporary = JournalPath + ".tmp";
        Storage.CheckFile(temporary);
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            stream.Write(JsonSerializer.SerializeToUtf8Bytes(checkpoint, Wire.Json));
            stream.Flush(true);
        }
        File.Move(temporary, JournalPath, true);
    }
}
