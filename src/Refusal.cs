namespace BrideTro.Perio;

/// <summary>
/// Why a value was not recorded: what the agent is told, and what the clinician is told.
/// </summary>
public sealed record Refusal(string ForModel, string ForClinician);
