using System;
using System.Collections.Generic;
using System.Linq;

namespace BrideTro.Perio;

/// <summary>
/// Maps <see cref="PerioChart"/> to and from the rows Open Dental keeps for an exam.
///
/// OD stores an exam as one row per kind per tooth: six site columns plus a tooth
/// value. A kind that is not measured is -1 throughout. A missing tooth is
/// <i>absent</i> - the row is SkipTooth=1.
/// </summary>
public static class OdPerioMapping
{
    // The sequence types, named as OD names them.
    public const string Probing = "Probing";
    public const string GingMargin = "GingMargin";
    public const string Mgj = "MGJ";
    public const string Markers = "BleedSupPlaqCalc";
    public const string Furcation = "Furcation";
    public const string Mobility = "Mobility";
    public const string SkipTooth = "SkipTooth";

    private static readonly HashSet<string> Kinds = new()
    {
        Probing, GingMargin, Mgj, Markers, Furcation, Mobility, SkipTooth,
    };

    /// <summary>
    /// Rows of any other sequence type, or on a tooth outside the valid set, are never reconciled,
    /// so they are neither updated nor cleared.
    /// </summary>
    private static bool IsOurs(PerioMeasureRow row) => Kinds.Contains(row.SequenceType) && Teeth.IsValid(row.IntTooth);

    /// <summary>The recession the engine records, as OD records it: negative out of the gum.</summary>
    public static int EncodeGingivalMargin(int margin) => margin < 0 ? 100 - margin : margin;

    /// <summary>The engine's value back out of OD's, or <c>null</c> when it is not one of them.</summary>
    public static int? DecodeGingivalMargin(int stored) => stored switch
    {
        >= 0 and <= PerioRules.MaxMm => stored,
        >= 101 and <= 119 => -(stored - 100),
        _ => null,
    };

    /// <summary>One row per present kind per tooth, in tooth then kind order.</summary>
    /// <exception cref="InvalidOperationException">
    /// A tooth excluded from the exam still holds values, and writing its rows would drop them.
    /// </exception>
    public static IReadOnlyList<PerioMeasureRow> ToRows(PerioChart chart)
    {
        // Broken yields tooth numbers, so FirstOrDefault gives 0 on an empty sequence and only a
        // positive number means a broken tooth.
        var first = PerioRules.Broken(chart).FirstOrDefault();
        if (first > 0)
            throw new InvalidOperationException(
                $"Tooth {first} is excluded from the exam but holds values; refusing to write rows that would drop them.");

        var rows = new List<PerioMeasureRow>();
        foreach (var t in Teeth.All)
        {
            if (chart.IsMissing(t))
            {
                // A missing tooth gets only its SkipTooth row, with 1 as the tooth value; none of
                // its measurements are written.
                rows.Add(new PerioMeasureRow(SkipTooth, t, 1, -1, -1, -1, -1, -1, -1));
                continue;
            }

            // A kind is written only when at least one site holds a value; unmeasured sites in a
            // written row carry -1.
            var probed = Sites.All.Any(s => chart.Probing(t, s) is not null);
            if (probed)
                rows.Add(SiteRow(Probing, t, s => chart.Probing(t, s) ?? -1));

            // Markers are written for a probed tooth, and for an unprobed one that holds any.
            if (probed || Sites.All.Any(s => chart.MarkersAt(t, s) != 0))
                rows.Add(SiteRow(Markers, t, s => (int)chart.MarkersAt(t, s)));

            if (Sites.All.Any(s => chart.GingivalMargin(t, s) is not null))
                rows.Add(SiteRow(GingMargin, t, s => chart.GingivalMargin(t, s) is { } g ? EncodeGingivalMargin(g) : -1));
            if (Sites.All.Any(s => chart.Mgj(t, s) is not null))
                rows.Add(SiteRow(Mgj, t, s => chart.Mgj(t, s) ?? -1));
            if (Sites.All.Any(s => chart.Furcation(t, s) is not null))
                rows.Add(SiteRow(Furcation, t, s => chart.Furcation(t, s) ?? -1));

            if (chart.Mobility(t) is { } m)
                rows.Add(new PerioMeasureRow(Mobility, t, m, -1, -1, -1, -1, -1, -1));
        }
        return rows;
    }

    /// <summary>
    /// What a set of rows says about the chart. Teeth the rows hold nothing
    /// about are left open rather than written: the exam may have been filled in on some
    /// teeth only, and blanking the rest of it is not what charting one tooth means.
    /// </summary>
    public static PerioChart FromRows(IEnumerable<PerioMeasureRow> rows, string? note = null)
    {
        var chart = new PerioChart();
        chart.LoadNote(note);
        foreach (var row in rows)
        {
            // Rows on an invalid tooth are dropped before any kind is read.
            if (!Teeth.IsValid(row.IntTooth)) continue;
            var tooth = row.IntTooth;
            switch (row.SequenceType)
            {
                case SkipTooth:
                    // Only a tooth value of exactly 1 marks the tooth missing; any other SkipTooth
                    // row leaves it open.
                    if (row.ToothValue == 1) chart.Set(CellKey.ToothLevel(tooth, Field.Missing), 1);
                    break;
                case Mobility:
                    // Mobility outside 0 to 19, including the -1 of an unmeasured tooth, is not
                    // carried into the chart.
                    if (row.ToothValue is >= 0 and <= PerioRules.MaxMm) chart.Set(CellKey.ToothLevel(tooth, Field.Mobility), row.ToothValue);
                    break;
                case Probing:
                    Fill(chart, tooth, Field.Probing, row, Millimeters);
                    break;
                case Mgj:
                    Fill(chart, tooth, Field.Mgj, row, Millimeters);
                    break;
                case Furcation:
                    Fill(chart, tooth, Field.Furcation, row, Millimeters);
                    break;
                case GingMargin:
                    Fill(chart, tooth, Field.GingivalMargin, row, DecodeGingivalMargin);
                    break;
                case Markers:
                    // Markers 0 means nothing to report, so only 1 to 15 are set; anything else
                    // stays open.
                    Fill(chart, tooth, Field.Markers, row, v => v is >= 1 and <= 15 ? v : null);
                    break;
            }
        }
        return chart;
    }

    /// <summary>
    /// The orders that turn <paramref name="actual"/> - the rows read back - into
    /// <paramref name="expected"/>. <paramref name="perioExamNum"/> is the exam the expected
    /// rows belong to and the only one the actual rows may name: a row that names another
    /// exam fails here rather than being cleared as one of ours, because clearing by type
    /// and tooth alone strips a foreign exam's recording while calling it a success.
    /// </summary>
    /// <exception cref="UnreadableExamException">A read-back row names an exam other than ours.</exception>
    public static IReadOnlyList<ReconcileStep> Reconcile(
        IReadOnlyList<PerioMeasureRow> expected, IReadOnlyList<PerioMeasureRow> actual, long perioExamNum)
    {
        // This check comes before any step is built, so a foreign row means an empty-handed
        // failure rather than a partial plan.
        var stray = actual.FirstOrDefault(r => r.PerioExamNum != perioExamNum);
        if (stray is not null)
            throw new UnreadableExamException(
                $"The read-back of exam {perioExamNum} holds a row of exam {stray.PerioExamNum}; nothing will be changed.");

        var steps = new List<ReconcileStep>();

        // Only rows we could have written are ours to reconcile. Everything else - rows of
        // another kind, or on an invalid tooth - is set aside and left where it is.
        var ours = actual.Where(IsOurs)
            .GroupBy(r => (r.SequenceType, r.IntTooth))
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var want in expected)
        {
            // Remove takes the group out of the map, so whatever is left once the expected rows
            // are walked is a row the chart no longer records.
            if (!ours.Remove((want.SequenceType, want.IntTooth), out var have))
            {
                // Nothing of this kind and tooth exists yet, so the row is created.
                steps.Add(new ReconcileStep.Post(want));
                continue;
            }
            // A kind OD keeps one row for may hold stray rows from an import or an earlier
            // write. All are updated, so nothing the writer did not write is left behind.
            foreach (var row in have.Where(r => !r.SameValues(want)))
                steps.Add(new ReconcileStep.Put(row.PerioMeasureNum, want));
        }

        // What the chart no longer records is cleared: SkipTooth and Mobility rows are
        // deleted, the rest blanked.
        foreach (var leftover in ours.Values.SelectMany(rows => rows))
            // A row already recording nothing is left as it is.
            if (RecordsNothing(leftover))
                continue;
            else
                steps.Add(leftover.SequenceType is SkipTooth or Mobility
                    ? new ReconcileStep.Delete(leftover.PerioMeasureNum)
                    : new ReconcileStep.Put(leftover.PerioMeasureNum, Cleared(leftover)));

        return steps;
    }

    /// <summary>True when a row holds no recording at all.</summary>
    private static bool RecordsNothing(PerioMeasureRow r) => r.SequenceType switch
    {
        SkipTooth => r.ToothValue != 1,                     // only 1 marks the tooth skipped
        Mobility => r.ToothValue < 0,
        Markers => Sites.All.All(s => r.ValueAt(s) <= 0),   // 0 is a site with nothing to report
        _ => Sites.All.All(s => r.ValueAt(s) < 0),          // -1 is a site OD never measured
    };

    // What an unrecorded measurement looks like: -1 at every site, 0 at the sites of a
    // markers row. ToothValue is blanked too.
    private static PerioMeasureRow Cleared(PerioMeasureRow r) =>
        r with
        {
            ToothValue = -1,
            MBvalue = r.SequenceType == Markers ? 0 : -1,
            Bvalue = r.SequenceType == Markers ? 0 : -1,
            DBvalue = r.SequenceType == Markers ? 0 : -1,
            MLvalue = r.SequenceType == Markers ? 0 : -1,
            Lvalue = r.SequenceType == Markers ? 0 : -1,
            DLvalue = r.SequenceType == Markers ? 0 : -1,
        };

    /// <summary>
    /// The range 0 to 19 matches the plain range of the margin decoding; -1 and other out-of-range
    /// values decode to null and leave the site open.
    /// </summary>
    private static int? Millimeters(int v) => v is >= 0 and <= PerioRules.MaxMm ? v : null;

    /// <summary>
    /// The tooth value is -1 on every site row; only SkipTooth and Mobility rows use it.
    /// </summary>
    private static PerioMeasureRow SiteRow(string type, int tooth, Func<Site, int> value) =>
        new(type, tooth, -1,
            value(Site.MB), value(Site.B), value(Site.DB), value(Site.ML), value(Site.L), value(Site.DL));

    private static void Fill(PerioChart chart, int tooth, Field field, PerioMeasureRow row, Func<int, int?> decode)
    {
        // An MGJ at a site where none is recorded is set aside rather than carried into the exam.
        foreach (var s in Sites.All)
            if (field == Field.Mgj && !PerioRules.MgjRecordable(tooth, s)) continue;
            else if (decode(row.ValueAt(s)) is { } v) chart.Set(new CellKey(tooth, field, s), v);
    }
}
