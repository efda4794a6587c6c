/*
 * Checks queue names and rename requests before an assignment is applied.
 */
namespace AlleRo.Agent;
public static class QueueNames
{ public static bool ValidRename(Assignment plan)=>plan.RenameFrom is null||(Valid(plan.RenameFrom)&&!plan.RenameFrom.Equals(plan.QueueName,StringComparison.OrdinalIgnoreCase));
 public static bool Valid(string name)=>!string.IsNullOrWhiteSpace(name)&&name.Length<=100&&!name.Any(c=>char.IsControl(c)||"\\/,:;\"".Contains(c));
}
