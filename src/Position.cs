namespace BrideTro.Perio;

/// <summary>
/// A specific site on a specific tooth (e.g. "15 DB") — where the provider's
/// dictation is aiming.
/// </summary>
public readonly record struct Position(int Tooth, Site Site)
{
    /// <summary>
    /// Site text comes from Sites.Name, while the tooth prints as its raw number.
    /// </summary>
    public override string ToString() => $"{Tooth} {Sites.Name(Site)}";
}
