/*
 * Immutable positional records holding device identity, saved settings, received policy and a
 * driver package description; each one compares by value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlleRo.Agent;

public sealed record Enrollment(string DeviceId, string TenantId, string ClientId, string SiteId, int PollSeconds);
public sealed record Configuration(string Server, string KeyName, string DeviceId, string TenantId, string ClientId, string SiteId);
public sealed record Policy(int SchemaVersion, string DeviceId, int PollSeconds, Assignment[] Assignments);
/// <summary>
/// Signed is stored apart from the checksum and publisher strings, and nothing here ties them
/// together.
/// </summary>
public sealed record DriverReference(int SchemaVersion, string DriverName, string Manufacturer, string DriverVersion, string Environment, string InfSha256, string CatalogSha256, string CatalogPublisher, bool Signed);
