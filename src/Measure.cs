namespace BrideTro.Perio;

/// <summary>A measurement read along the probe path, each with its own head.</summary>
public enum Measure
{
    Probing,
    Recession,
    Mgj,
}
