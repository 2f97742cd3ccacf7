namespace BrideTro.Perio;

/// <summary>
/// Where a probe was, on a tooth: one of six — distal, the middle, or mesial, facially and lingually.
/// </summary>
public static class Sites
{
    /// <summary>
    /// Listed facial then lingual, each distal, mid, mesial; SideOf depends on all facial sites
    /// having enum values at or below MB.
    /// </summary>
    public static IReadOnlyList<Site> All { get; } = [Site.DB, Site.B, Site.MB, Site.DL, Site.L, Site.ML];

    /// <summary>Which side probing that site measures the tooth from.</summary>
    public static Side SideOf(Site site) => (int)site <= (int)Site.MB ? Side.Facial : Side.Lingual;

    /// <summary>Whether the site is the middle of its side.</summary>
    public static bool IsMid(Site site) => site is Site.B or Site.L;

    public static bool IsDistal(Site site) => site is Site.DB or Site.DL;

    public static bool IsMesial(Site site) => site is Site.MB or Site.ML;

    /// <summary>Midway along a side: <see cref="Site.B"/> facially, <see cref="Site.L"/> lingually.</summary>
    public static Site Mid(Side side) => side == Side.Facial ? Site.B : Site.L;

    public static Site Distal(Side side) => side == Side.Facial ? Site.DB : Site.DL;

    public static Site Mesial(Side side) => side == Side.Facial ? Site.MB : Site.ML;

    /// <summary>The site at the same place (distal, middle or mesial) on <paramref name="side"/>.</summary>
    public static Site OnSide(Site site, Side side) => IsDistal(site) ? Distal(side) : IsMesial(site) ? Mesial(side) : Mid(side);

    /// <summary>The three sites of <paramref name="side"/>: distal, mid, mesial.</summary>
    public static IReadOnlyList<Site> OfSide(Side side) => side == Side.Facial ? [Site.DB, Site.B, Site.MB] : [Site.DL, Site.L, Site.ML];

    /// <summary>Parses <c>"DB"</c>, <c>"B"</c>, <c>"MB"</c>, <c>"DL"</c>, <c>"L"</c>, <c>"ML"</c>, or the equivalents written <c>"DF"</c>, <c>"F"</c>, <c>"MF"</c>, <c>"DP"</c>, <c>"P"</c>, <c>"MP"</c>.</summary>
    public static bool TryParse(string? text, out Site site)
    {
        site = default;
        // Input is trimmed and uppercased, so " mf " parses as MB; null falls to the default case
        // and leaves site as the enum's zero value with false.
        switch (text?.Trim().ToUpperInvariant())
        {
            // F and P spellings map to the same sites as B and L, so parsing is many-to-one and
            // Name always prints the B/L form.
            case "DB" or "DF": site = Site.DB; return true;
            case "B" or "F": site = Site.B; return true;
            case "MB" or "MF": site = Site.MB; return true;
            case "DL" or "DP": site = Site.DL; return true;
            case "L" or "P": site = Site.L; return true;
            case "ML" or "MP": site = Site.ML; return true;
            default: return false;
        }
    }

    /// <summary>
    /// The enum member name is returned, so renaming a member changes this text.
    /// </summary>
    public static string Name(Site site) => site.ToString();
}
