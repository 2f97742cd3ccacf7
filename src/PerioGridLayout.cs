namespace BrideTro.Perio;

using System.Collections.Generic;
using System.Linq;

/// One row of the chart grid: a band's measurement, one of its history rows,
/// or the tooth numbers between the bands.
public sealed record GridRow(bool Maxillary, Side? Side, GridRowKind Kind, int HistoryIndex = -1)
{
    public Measure? Measure => Kind switch
    {
        GridRowKind.Probing => BrideTro.Perio.Measure.Probing,
        GridRowKind.Recession => BrideTro.Perio.Measure.Recession,
        GridRowKind.Mgj => BrideTro.Perio.Measure.Mgj,
        _ => null,
    };

    public Field? Field => Kind switch
    {
        GridRowKind.History or GridRowKind.Probing => BrideTro.Perio.Field.Probing,
        GridRowKind.Recession => BrideTro.Perio.Field.GingivalMargin,
        GridRowKind.Mgj => BrideTro.Perio.Field.Mgj,
        GridRowKind.Furcation => BrideTro.Perio.Field.Furcation,
        GridRowKind.Mobility => BrideTro.Perio.Field.Mobility,
        _ => null,
    };
}

/// The geometry of the perio chart: the teeth of an arch across, three
/// sites each, and the measurement rows on either side of the tooth numbers.
public static class PerioGridLayout
{
    /// Teeth 1 to 16, left to right.
    static readonly int[] UpperTeeth =
        Enumerable.Range(1, 16).ToArray();

    /// <summary>
    /// Teeth 17 to 32 run right to left, so 32 sits under 1 and 17 under 16: 32 down to 17.
    /// </summary>
    static readonly int[] LowerTeeth =
        Enumerable.Range(17, 16).Reverse().ToArray();

    /// The teeth of an arch, left to right on the chart.
    public static IReadOnlyList<int> Teeth(bool maxillary) => maxillary ? UpperTeeth : LowerTeeth;

    /// The last column before the midline: eight teeth of three sites each.
    public const int MidlineAfterColumn = 23;

    /// The rows of an arch: one side's band turned around, the tooth numbers, then
    /// the other side's band, so both bands meet the numbers alike.
    public static IReadOnlyList<GridRow> Rows(bool maxillary, int history)
    {
        // Facial is the band above the tooth numbers on the upper arch and below them on the
        // lower, so each arch's facial band sits on the outside of the chart.
        var rows = new List<GridRow>();
        var toTheTeeth = maxillary ? Side.Facial : Side.Lingual;
        var fromTheTeeth = maxillary ? Side.Lingual : Side.Facial;

        // Band order matters: GridRow indices follow this list, so swapping the bands swaps which
        // side a screen row edits.
        rows.AddRange(Band(maxillary, toTheTeeth, history, towardTeeth: true));
        rows.Add(new(maxillary, null, GridRowKind.ToothNumbers));
        rows.AddRange(Band(maxillary, fromTheTeeth, history, towardTeeth: false));

        return rows;
    }

    /// <summary>
    /// Rows from the probing row outward; history rows are indexed 0 to history-1, and a history of
    /// zero or less adds none.
    /// </summary>
    static IEnumerable<GridRow> Band(bool maxillary, Side side, int history, bool towardTeeth)
    {
        var rows = new List<GridRow>
        {
            new(maxillary, side, GridRowKind.Probing),
        };

        for (var index = 0; index < history; index++)
            rows.Add(new(maxillary, side, GridRowKind.History, index));

        // Attached gingiva is worked out from the MGJ, so the two rows come
        // together, and only where the MGJ is recorded at all.
        if (PerioRules.MgjRecordable(maxillary ? 1 : 17, Sites.Mid(side)))
        {
            rows.Add(new(maxillary, side, GridRowKind.Mgj));
            rows.Add(new(maxillary, side, GridRowKind.AttachedGingiva));
        }

        rows.Add(new(maxillary, side, GridRowKind.Recession));
        rows.Add(new(maxillary, side, GridRowKind.Cal));
        rows.Add(new(maxillary, side, GridRowKind.Furcation));

        // Mobility is per tooth, not per side, so only the facial band carries it, with no side of
        // its own.
        if (side == Side.Facial)
            rows.Add(new(maxillary, null, GridRowKind.Mobility));

        // Turned around, the probing row ends up next to the tooth numbers on both sides.
        if (towardTeeth)
            rows.Reverse();

        return rows;
    }

    /// A tooth's three sites on one side, in chart order: distal first for the
    /// teeth left of the midline, mesial first for the others.
    public static IReadOnlyList<Site> SitesLeftToRight(int tooth, Side side)
    {
        // Teeth 1 to 8 and 25 to 32 sit left of the midline on their arch's row; their distal site
        // faces the chart's left edge.
        var leftOfMidline = (tooth >= 1 && tooth <= 8) || (tooth >= 25 && tooth <= 32);

        if (leftOfMidline)
            return [Sites.Distal(side), Sites.Mid(side), Sites.Mesial(side)];

        return [Sites.Mesial(side), Sites.Mid(side), Sites.Distal(side)];
    }

    /// The column a tooth's site falls in.
    public static int Column(int tooth, Site site)
    {
        // Column = tooth index * 3 + site index; tooth 3 mesial facial is 2*3+2 = 8, and tooth 9
        // mesial is 8*3+0 = 24, just past MidlineAfterColumn.
        var toothIndex = Teeth(BrideTro.Perio.Teeth.IsMaxillary(tooth)).ToList().IndexOf(tooth);
        // A site on the other side, or a tooth not on the arch, gives -1 from IndexOf and so a
        // wrong column; callers pass matching pairs.
        var siteIndex = SitesLeftToRight(tooth, Sites.SideOf(site)).ToList().IndexOf(site);
        return toothIndex * 3 + siteIndex;
    }

    /// The tooth and site a column names on one side of an arch.
    public static Position At(bool maxillary, int column, Side side)
    {
        // Inverse of Column: column 8 upper facial is tooth 3, third site, its mesial. Columns run
        // 0 to 47; others index out of range.
        var tooth = Teeth(maxillary)[column / 3];
        return new(tooth, SitesLeftToRight(tooth, side)[column % 3]);
    }
}
