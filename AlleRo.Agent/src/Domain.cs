/*
 * Records exchanged with the cloud service as JSON: assignments received, progress reports sent
 * back, and the agent's record of the queues it manages.
 */
using System.Text.Json.Serialization;
namespace AlleRo.Agent;
/// <summary>
/// Optional fields are left out of serialized JSON when they are null.
/// </summary>
public sealed record Assignment(string Id,int Revision,string PrinterId,string QueueName,
string PrinterAddress,string IppUri,bool Duplex,bool Monochrome,bool PreserveDefault,string OutputMode,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] DriverReference? Driver=null,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? RenameFrom=null,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? DriverSourceId=null,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string[]? AllowedSids=null);
public sealed record Report(string AssignmentId,int Revision,string Phase,string Code,string? ObservedModel);
/// <summary>
/// Previous nests another ManagedQueue and is omitted when null, so records can form a chain.
/// </summary>
public sealed record ManagedQueue(string AssignmentId,string PrinterId,string QueueName,string IppUri,
int Revision,string Model,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] DriverReference? Driver=null,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] ManagedQueue? Previous=null);
