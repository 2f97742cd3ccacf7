using System;
using System.Linq;

namespace BrideTro.Perio;

/// <summary>
/// Per-site computed values, summary indices, and red-count tallies.
/// </summary>
public static class PerioCalculations {
    /// <summary>CAL = probing + measured gingival margin.</summary>
    public static int? Cal(PerioChart chart, int tooth, Site site) {
        // If either reading is absent the site has no CAL and so never counts as red. Example:
        // probing 5 and margin 2 give 7.
        if (chart.Probing(tooth, site) is not int probing || chart.GingivalMargin(tooth, site) is not int margin) return null;

        return probing + margin;
    }

    /// <summary>Attached gingiva: MGJ minus probing.</summary>
    public static int? AttachedGingiva(PerioChart chart, int tooth, Site site) {
        if (chart.Mgj(tooth, site) is not int mgj || chart.Probing(tooth, site) is not int probing) return null;
        // Example: MGJ 5 and probing 3 give 2. The result goes negative when probing exceeds MGJ.
        return mgj - probing;
    }

    /// <summary>
    /// Percentages of probed sites; missing teeth are excluded.
    /// </summary>
    public static SiteIndices Indices(PerioChart chart) {
        int probed = 0, bleeding = 0, suppuration = 0, plaque = 0, calculus = 0;
        foreach (int tooth in Teeth.All) {
            if (chart.IsMissing(tooth)) continue;
            foreach (Site site in Sites.All) {
                // An unprobed site is left out of the denominator, and any markers on it are
                // ignored.
                if (chart.Probing(tooth, site) is null) continue;
                probed++;
                Markers m = chart.MarkersAt(tooth, site);
                if (m.HasFlag(Markers.Bleeding)) bleeding++;
                if (m.HasFlag(Markers.Suppuration)) suppuration++;
                if (m.HasFlag(Markers.Plaque)) plaque++;
                if (m.HasFlag(Markers.Calculus)) calculus++;
            }
        }
        return new SiteIndices(probed, Percent(bleeding, probed), Percent(suppuration, probed),
            Percent(plaque, probed), Percent(calculus, probed));
    }

    /// <summary>
    /// Per-tooth (not per-site) red counts: a tooth counts once for a row when any of its
    /// cells in that row is red. Missing teeth are excluded.
    /// </summary>
    public static ToothCounts Counts(PerioChart chart, RedThresholds red) {
        int pd = 0, mgj = 0, rec = 0, cal = 0, ag = 0, fur = 0, mob = 0;
        foreach (int tooth in Teeth.All) {
            if (chart.IsMissing(tooth)) continue;
            // A tooth adds at most one per row however many of its sites are red. Each row is
            // judged separately, so one tooth can count in several rows.
            if (AnySite(s => chart.Probing(tooth, s) is int v && IsRed(RowKind.Probing, v, red))) pd++;
            if (AnySite(s => chart.Mgj(tooth, s) is int v && IsRed(RowKind.Mgj, v, red))) mgj++;
            if (AnySite(s => chart.GingivalMargin(tooth, s) is int v && IsRed(RowKind.Recession, v, red))) rec++;
            if (AnySite(s => Cal(chart, tooth, s) is int v && IsRed(RowKind.Cal, v, red))) cal++;
            if (AnySite(s => AttachedGingiva(chart, tooth, s) is int v && IsRed(RowKind.AttachedGingiva, v, red))) ag++;
            if (AnySite(s => chart.Furcation(tooth, s) is int v && IsRed(RowKind.Furcation, v, red))) fur++;
            // Mobility is read once per tooth, not per site.
            if (chart.Mobility(tooth) is int mv && IsRed(RowKind.Mobility, mv, red)) mob++;
        }
        return new ToothCounts(pd, mgj, rec, cal, ag, fur, mob);
    }

    /// <summary>
    /// Single-source red-shading classifier used by <see cref="Counts"/>.
    /// </summary>
    public static bool IsRed(RowKind kind, int value, RedThresholds red) => kind switch {
        RowKind.Probing => value >= red.ProbingAtLeast,
        RowKind.Mgj => value <= red.MgjAtMost,
        RowKind.Recession => value >= red.RecessionAtLeast,
        RowKind.Cal => value >= red.CalAtLeast,
        RowKind.AttachedGingiva => value <= red.AttachedGingivaAtMost,
        RowKind.Furcation => value >= red.FurcationAtLeast,
        RowKind.Mobility => value >= red.MobilityAtLeast,
        _ => false,
    };

    private static bool AnySite(Func<Site, bool> predicate) => Sites.All.Any(predicate);

    /// <summary>
    /// Integer division truncates toward zero, so 7 of 30 sites gives 700 / 30 = 23. With no probed
    /// sites the result is 0 rather than a division by zero.
    /// </summary>
    private static int Percent(int count, int of) => of == 0 ? 0 : (100 * count) / of;
}

/// <summary>The red-shading thresholds for derived rows.</summary>
public sealed record RedThresholds(
    int ProbingAtLeast = 4,
    int MgjAtMost = 2,
    int RecessionAtLeast = 2,
    int CalAtLeast = 6,
    int AttachedGingivaAtMost = 3,
    int FurcationAtLeast = 1,
    int MobilityAtLeast = 1) {
    public static RedThresholds OpenDental { get; } = new(
        ProbingAtLeast: 4,
        MgjAtMost: 2,
        RecessionAtLeast: 2,
        CalAtLeast: 6,
        AttachedGingivaAtMost: 3);
}

/// <summary>Number of probed sites and the percentage of them carrying each marker.</summary>
public sealed record SiteIndices(
    int SitesProbed,
    int Bleeding,
    int Suppuration,
    int Plaque,
    int Calculus);

/// <summary>Number of present teeth with at least one red cell, per row.</summary>
public sealed record ToothCounts(
    int Probing,
    int Mgj,
    int Recession,
    int Cal,
    int AttachedGingiva,
    int Furcation,
    int Mobility);
