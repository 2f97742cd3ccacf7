namespace BrideTro.Perio;

using System.Collections.Generic;
using System.Linq;

/// How a cell reads as one of the 128 keys, and what it shows.
public static class PerioGridCells
{
    /// The chart's figure in this cell, or null where the row shows none.
    public static int? Value(GridRow row, int column, PerioChart chart)
    {
        if (row.Kind == GridRowKind.ToothNumbers)
            return null;

        // The tooth-number and mobility rows have no side; Facial, the default, stands in, which
        // only picks the site order and not the figure for mobility.
        var (tooth, site) = PerioGridLayout.At(row.Maxillary, column, row.Side.GetValueOrDefault());

        return row.Kind switch
        {
            GridRowKind.History or GridRowKind.Probing => chart.Probing(tooth, site),
            GridRowKind.Mgj => chart.Mgj(tooth, site),
            GridRowKind.AttachedGingiva => PerioCalculations.AttachedGingiva(chart, tooth, site),
            GridRowKind.Recession => chart.GingivalMargin(tooth, site),
            GridRowKind.Cal => PerioCalculations.Cal(chart, tooth, site),
            GridRowKind.Furcation => chart.Furcation(tooth, site),
            GridRowKind.Mobility => column % 3 == 1 ? chart.Mobility(tooth) : null,
            _ => null,
        };
    }

    /// The kinds whose readings carry forward from an earlier chart where this
    /// one has none.
    public static bool CarriesOver(GridRowKind kind) => kind is
        GridRowKind.Mgj
        or GridRowKind.Recession
        or GridRowKind.Furcation
        or GridRowKind.Mobility;

    /// The value shown in a cell, and whether it carried forward from an
    /// earlier exam — `null` where there's nothing to show at all.
    public static (int Value, bool FromEarlier)? Shown(
        GridRow row, int column, PerioChart chart, IReadOnlyList<PerioChart> earlier)
    {
        // The current chart always wins, even over a carried reading.
        if (Value(row, column, chart) is { } own)
            return (own, false);

        // Probing, attached gingiva and CAL are never carried forward; attached gingiva and CAL
        // are derived in this chart from its own figures.
        if (!CarriesOver(row.Kind))
            return null;

        // The first earlier chart with a figure wins, so earlier must be ordered newest first for
        // the most recent reading to show.
        foreach (var earlierChart in earlier)
            if (Value(row, column, earlierChart) is { } value)
                return (value, true);

        return null;
    }

    /// Whether the reading is on the red side of the stock limits.
    public static bool IsRed(GridRow row, int value, RedThresholds limits) => row.Kind switch
    {
        GridRowKind.History or GridRowKind.Probing => PerioCalculations.IsRed(RowKind.Probing, value, limits),
        GridRowKind.Mgj => PerioCalculations.IsRed(RowKind.Mgj, value, limits),
        GridRowKind.AttachedGingiva => PerioCalculations.IsRed(RowKind.AttachedGingiva, value, limits),
        GridRowKind.Recession => PerioCalculations.IsRed(RowKind.Recession, value, limits),
        GridRowKind.Cal => PerioCalculations.IsRed(RowKind.Cal, value, limits),
        GridRowKind.Furcation => PerioCalculations.IsRed(RowKind.Furcation, value, limits),
        GridRowKind.Mobility => PerioCalculations.IsRed(RowKind.Mobility, value, limits),
        _ => false,
    };

    /// The key a cell records — a tooth-level field is site-independent,
    /// whatever cell names it.
    public static CellKey? Key(GridRow row, int column)
    {
        // Tooth numbers, attached gingiva and CAL are derived or labels and have no Field, so they
        // record nothing.
        if (row.Field is not { } field)
            return null;

        var (tooth, site) = PerioGridLayout.At(row.Maxillary, column, row.Side.GetValueOrDefault());

        // Furcation isn't recorded at every site, so a cell where it can't be
        // has nowhere to record.
        if (field == Field.Furcation && !PerioRules.FurcationRecordable(tooth, site))
            return null;

        // For a tooth-level field every column of a tooth gives the same key, so an entry in any
        // of them lands on the one record.
        return CellKey.IsToothLevel(field)
            ? CellKey.ToothLevel(tooth, field)
            : new(tooth, field, site);
    }
}
