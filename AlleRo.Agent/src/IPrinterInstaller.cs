/*
 * Contract that applies an assignment plan using the given IPP capabilities.
 */
namespace AlleRo.Agent;

public interface IPrinterInstaller { Task Apply(Assignment plan, IppCapabilities capabilities, CancellationToken ct); }
