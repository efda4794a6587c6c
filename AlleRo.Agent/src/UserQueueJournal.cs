/*
 * Journal entry for one assignment: its queue, allowed user SIDs, directory and join type.
 */
namespace AlleRo.Agent;

public sealed record UserQueueJournal(string DirectoryId, ManagedQueue Queue, string[] AllowedSids, string JoinType);
