namespace BrideTro.Perio;

/// <summary>
/// Where every head stands: the active measure, each measure's head, each mark's head (the box of
/// a yes/no pass), the mark in focus, and whether another pass has run since probing. A null
/// head is at the end of its path. Two states are equal when every part is.
/// </summary>
public sealed record HeadsState(
    Measure Active,
    Position? Probing,
    Position? Recession,
    Position? Mgj,
    Position? Bleeding = null,
    Position? Suppuration = null,
    Position? Plaque = null,
    Position? Calculus = null,
    Markers? Focus = null,
    bool PassSinceProbing = true)
{
    /// <summary>The four marks, in PerioNames.MarkerFlags order.</summary>
    public static IReadOnlyList<Markers> Marks { get; } = [.. PerioNames.MarkerFlags.Select(m => m.Flag)];

    public Position? Of(Measure measure) => measure switch
    {
        Measure.Probing => Probing,
        Measure.Recession => Recession,
        Measure.Mgj => Mgj,
        _ => throw new ArgumentOutOfRangeException(nameof(measure)),
    };

    public HeadsState With(Measure measure, Position? head) => measure switch
    {
        Measure.Probing => this with { Probing = head },
        Measure.Recession => this with { Recession = head },
        Measure.Mgj => this with { Mgj = head },
        _ => throw new ArgumentOutOfRangeException(nameof(measure)),
    };

    /// <summary>The head of one mark; a combined or None flag throws.</summary>
    public Position? OfMark(Markers mark) => mark switch
    {
        Markers.Bleeding => Bleeding,
        Markers.Suppuration => Suppuration,
        Markers.Plaque => Plaque,
        Markers.Calculus => Calculus,
        _ => throw new ArgumentOutOfRangeException(nameof(mark)),
    };

    public HeadsState WithMark(Markers mark, Position? head) => mark switch
    {
        Markers.Bleeding => this with { Bleeding = head },
        Markers.Suppuration => this with { Suppuration = head },
        Markers.Plaque => this with { Plaque = head },
        Markers.Calculus => this with { Calculus = head },
        _ => throw new ArgumentOutOfRangeException(nameof(mark)),
    };

    /// <summary>The same heads with no mark in focus.</summary>
    public HeadsState Unfocused => this with { Focus = null };

    /// <summary>The head of the mark in focus; null with no focus.</summary>
    public Position? FocusedAt => Focus is { } mark ? OfMark(mark) : null;
}
