namespace BrideTro.Perio;

/// <summary>
/// The six probing sites of a tooth. The facial three come first, at or below MB, as
/// Sites.SideOf relies on; the values index PerioChart's site dimension.
/// </summary>
public enum Site
{
    DB = 0,
    B = 1,
    MB = 2,
    DL = 3,
    L = 4,
    ML = 5,
}

/// <summary>The side a tooth is probed from. Facial is the default value.</summary>
public enum Side
{
    Facial,
    Lingual,
}
