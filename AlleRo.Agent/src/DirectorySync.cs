/*
 * Records for cached directory context and per-user policy; each UserAssignment pairs an
 * Assignment with its allowed SIDs and an optional blocked code.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace AlleRo.Agent;

public sealed record DirectoryContext(
    int SchemaVersion,
    string AgentVersion,
    string? JoinType,
    string DirectoryId,
    string? DirectoryDeviceId);

public sealed record UserAssignment(Assignment Plan, string[] AllowedSids, string? BlockedCode = null);

public sealed record UserPolicy(int SchemaVersion, string DirectoryId, UserAssignment[] Assignments, string State);
