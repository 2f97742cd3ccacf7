namespace BrideTro.Perio;

/// <summary>
/// What a chart cell holds. PerioChart indexes its cells by this value, so every member is a
/// dimension of the chart.
/// </summary>
public enum Field
{
    Probing,
    GingivalMargin,
    Mgj,
    Furcation,
    Mobility,
    Markers,
    Missing,
}
