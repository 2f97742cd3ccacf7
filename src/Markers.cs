namespace BrideTro.Perio;

/// <summary>The site marks, as the bits of the BleedSupPlaqCalc row (0 to 15).</summary>
[Flags]
public enum Markers
{
    None = 0,
    Bleeding = 1,
    Suppuration = 2,
    Plaque = 4,
    Calculus = 8,
}
