namespace BrideTro.Perio;

/// <summary>What a row of the chart grid shows.</summary>
public enum GridRowKind
{
    Probing,
    History,
    Mgj,
    AttachedGingiva,
    Recession,
    Cal,
    Furcation,
    Mobility,
    ToothNumbers,
}

/// <summary>A row that can be shaded red, for the red counts.</summary>
public enum RowKind
{
    Probing,
    Mgj,
    Recession,
    Cal,
    AttachedGingiva,
    Furcation,
    Mobility,
}
