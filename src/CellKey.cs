namespace BrideTro.Perio;

/// <summary>
/// Identifies a single cell in the perio entry surface. Site-level fields use
/// all three components; tooth-level fields (mobility, the missing mark) use <see cref="Site.B"/>
/// as a placeholder and are normalized by <see cref="ToothLevel"/>.
/// </summary>
public readonly record struct CellKey(int Tooth, Field Field, Site Site)
{
    /// <summary>
    /// Only mobility and the missing mark count as tooth-level; every other field is site-level.
    /// </summary>
    public static bool IsToothLevel(Field field) => field is Field.Mobility or Field.Missing;

    /// <summary>
    /// Tooth-level fields always get Site.B, so two keys for the same tooth and field compare
    /// equal. Passing a site-level field throws ArgumentException.
    /// </summary>
    public static CellKey ToothLevel(int tooth, Field field) =>
        IsToothLevel(field)
            ? new(tooth, field, Site.B)
            : throw new ArgumentException($"{field} is a site-level field.", nameof(field));
}
