/*
 * Three progress values: Waiting, Disabled and Enrolled.
 */
namespace AlleRo.Agent;

public enum ManagedIntuneProgress { Waiting, Disabled, Enrolled }
