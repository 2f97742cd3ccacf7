namespace BrideTro.Perio;

/// <summary>
/// What one tool call did: the tool, whether it succeeded, the text the model reads, the cells it
/// changed, what the clinician is told (null for nothing) and whether that is an error, what the
/// host is asked to do, where the call aimed, and the items of a run that were skipped.
/// </summary>
public sealed record ToolOutcome(
    string Name,
    bool Ok,
    string Output,
    IReadOnlyList<CellChange> Changes,
    string? Say,
    bool SayIsError,
    HostAction? HostAction,
    CallTarget? Target,
    IReadOnlyList<SkippedItem>? Skipped);

/// <summary>
/// Where a call lands, as aim strings ("14", "14 probing DB", "14 bleeding DB"); Count, the
/// number of places when the exact sites could not be planned; Riders, the measure and the names
/// of the marks and findings it carries.
/// </summary>
public sealed record CallTarget(IReadOnlySet<string> Aims, int Count, IReadOnlySet<string>? Riders);
