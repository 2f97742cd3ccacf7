/*
 * Tests that drive the perio charting types through their public calls: chart-to-row mapping and
 * row reconciliation, missing-tooth and provider rules, site calculations, grid layout and cells,
 * the autosave state machine, probe-order parsing and drafting, outside actions, and the JSON and
 * log text built from a session. Each test builds its own PerioSession, PerioChart or row arrays,
 * so no state passes between tests. The statically imported Perio class supplies the Call, Depth
 * and Json helpers used here to run a tool on a session, read a probing depth and parse text into
 * a JsonNode.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrideTro.Perio;
using static BrideTro.Perio.Tests.Perio;

namespace BrideTro.Perio.Tests;

public class MappingTests
{
    [Fact]
    public void ChartBecomesRowsAndBack()
    {
        // Tooth 5 starts missing, so the round trip below must carry it as a SkipTooth row.
        var session = new PerioSession(missing: [5]);
        // The run fills tooth 1 from its first site. The row assert below expects 3, 2 and 4 at
        // DB, B and MB, and -1 at L, which was never charted.
        Call(session, PerioTools.Stream, """{"run":[3,2,4]}""");
        // Recession -2 on the B site is expected to come out as 102 in the GingMargin row. The
        // FromRows test below reads 101 back as -1, so a stored 100 + n stands for -n.
        Call(session, PerioTools.Update, """{"tooth":3,"recession":{"B":-2},"bleeding":{"DB":true},"furcation":{"B":1},"mobility":2}""");

        var rows = OdPerioMapping.ToRows(session.Chart);

        Assert.Contains(rows, r => r is { SequenceType: "SkipTooth", IntTooth: 5, ToothValue: 1 });
        Assert.Contains(rows, r => r is { SequenceType: "Probing", IntTooth: 1, DBvalue: 3, Bvalue: 2, MBvalue: 4, Lvalue: -1 });
        Assert.Contains(rows, r => r is { SequenceType: "GingMargin", IntTooth: 3, Bvalue: 102 });
        Assert.Contains(rows, r => r is { SequenceType: "BleedSupPlaqCalc", IntTooth: 3, DBvalue: 1 });
        Assert.Contains(rows, r => r is { SequenceType: "Mobility", IntTooth: 3, ToothValue: 2 });
        // FromRows must rebuild every cell that ToRows wrote, with no cell differing and the
        // missing flag on tooth 5 kept.
        var back = OdPerioMapping.FromRows(rows);
        Assert.Empty(back.DifferingCells(session.Chart));
        Assert.True(back.IsMissing(5));
    }

    [Fact]
    public void RowsRefusedForAMissingToothWithValues()
    {
        // A tooth that has both a probing value and the Missing flag has no consistent row form,
        // so ToRows is expected to throw InvalidOperationException rather than write either one.
        var chart = new PerioChart();
        chart.Set(new CellKey(4, Field.Probing, Site.B), 3);
        chart.Set(CellKey.ToothLevel(4, Field.Missing), 1);
        Assert.Throws<InvalidOperationException>(() => OdPerioMapping.ToRows(chart));
    }

    [Fact]
    public void FromRowsKeepsOnlyValuesOdCanHold()
    {
        // By the asserts below, the six site values start with MB, then B, then DB. Each row holds
        // a value that rows cannot carry: an upper lingual MGJ, a margin of 50, a marker value of
        // 16, a SkipTooth of 2 and tooth 40, which is outside 1 to 32.
        var chart = OdPerioMapping.FromRows(
        [
            new("MGJ", 3, -1, 2, 3, 4, 5, 5, 5),
            new("GingMargin", 3, -1, 101, 50, -1, 0, -1, -1),
            new("BleedSupPlaqCalc", 3, -1, 16, 3, 0, 0, 0, 0),
            new("SkipTooth", 9, 2, -1, -1, -1, -1, -1, -1),
            new("Probing", 40, -1, 3, 3, 3, 3, 3, 3),
        ]);
        // MB 2 and B 3 are kept. L has no value because this upper tooth has no lingual MGJ row,
        // and the grid test below checks the same thing.
        Assert.Equal(3, chart.Mgj(3, Site.B));
        Assert.Null(chart.Mgj(3, Site.L));
        // 101 reads back as -1 and the out-of-range 50 on B is dropped. For markers, 3 becomes
        // Bleeding|Suppuration while 16 leaves MB with nothing.
        Assert.Equal(-1, chart.GingivalMargin(3, Site.MB));
        Assert.Null(chart.GingivalMargin(3, Site.B));
        Assert.Equal(Markers.Bleeding | Markers.Suppuration, chart.MarkersAt(3, Site.B));
        Assert.Equal(Markers.None, chart.MarkersAt(3, Site.MB));
        // Only a SkipTooth value of 1 marks a tooth missing, so tooth 9 with a value of 2 stays
        // present.
        Assert.False(chart.IsMissing(9));
    }

    [Fact]
    public void ReconcilePostsPutsClearsAndDeletes()
    {
        // ToothValue is filled only for the tooth-level types SkipTooth and Mobility and is -1 for
        // every other type. Every row here belongs to exam 7, and num stands in the
        // PerioMeasureNum slot.
        PerioMeasureRow Row(string type, int tooth, int value, long num) =>
            new(type, tooth, type is "SkipTooth" or "Mobility" ? value : -1, value, value, value, value, value, value, num, 7);
        var expected = new[] { Row("Probing", 2, 3, 0), Row("Probing", 3, 4, 0), Row("Mgj", 4, 2, 0) };
        // Stored rows 10 to 16 against three wanted rows. Row 10 matches, row 11 differs in value
        // and row 12 repeats tooth 3.
        var actual = new[]
        {
            Row("Probing", 2, 3, 10), Row("Probing", 3, 5, 11), Row("Probing", 3, 4, 12),
            Row("SkipTooth", 6, 1, 13), Row("Furcation", 14, 1, 14), Row("BleedSupPlaqCalc", 8, 0, 15),
            Row("Other", 9, 1, 16),
        };

        var steps = OdPerioMapping.Reconcile(expected, actual, 7);

        // Four steps in all means that rows 10 and 12, the all-zero BleedSupPlaqCalc row 15 and
        // the unknown type at 16 produce no step. Row 11 is rewritten in place, and Mgj has no
        // stored row, so it is posted.
        Assert.Equal(4, steps.Count);
        Assert.Contains(new ReconcileStep.Put(11, expected[1]), steps);
        Assert.Contains(new ReconcileStep.Post(expected[2]), steps);
        // A stray SkipTooth row is deleted outright. The stray Furcation row 14 is instead kept
        // and blanked by a Put whose values are all -1.
        Assert.Contains(new ReconcileStep.Delete(13), steps);
        var cleared = Assert.Single(steps.OfType<ReconcileStep.Put>(), p => p.PerioMeasureNum == 14).Row;
        Assert.Equal((-1, -1), (cleared.ToothValue, cleared.Bvalue));
        // A stored row from exam 8 while reconciling exam 7 means the exam cannot be read as one
        // set, and an exception is thrown instead of any steps.
        Assert.Throws<UnreadableExamException>(() => OdPerioMapping.Reconcile(expected, [Row("Probing", 2, 3, 10) with { PerioExamNum = 8 }], 7));
    }

    [Fact]
    public void MeasureRowReadsJsonAndWritesBodies()
    {
        // Property names match regardless of case and the type name is trimmed. "14" parses as a
        // tooth, while "abc" and a number above int range fall back to -1, as does the absent
        // ToothValue.
        var row = PerioMeasureRow.FromJson(Json("""{"sequencetype":" Probing ","IntTooth":"14","MBvalue":3,"Bvalue":"abc","DBvalue":3000000000,"PerioMeasureNum":5}"""))!;
        Assert.Equal(("Probing", 14, 3, -1, -1, -1, 5L), (row.SequenceType, row.IntTooth, row.MBvalue, row.Bvalue, row.DBvalue, row.ToothValue, row.PerioMeasureNum));
        // A fractional tooth or a blank type rejects the whole row with null, not just the one
        // field.
        Assert.Null(PerioMeasureRow.FromJson(Json("""{"SequenceType":"Probing","IntTooth":3.5}""")));
        Assert.Null(PerioMeasureRow.FromJson(Json("""{"SequenceType":" ","IntTooth":3}""")));

        // A POST body carries the exam number that is passed in. The PUT body leaves out the
        // identity fields, because only values change on an existing row.
        Assert.Equal(9L, (long)row.ToPostBody(9)["PerioExamNum"]!);
        Assert.Equal(3, (int)row.ToPostBody(9)["MBvalue"]!);
        var put = row.ToPutBody();
        Assert.False(put.ContainsKey("SequenceType") || put.ContainsKey("IntTooth") || put.ContainsKey("PerioExamNum"));
        // SameValues ignores PerioMeasureNum, which is what lets Reconcile match a wanted row
        // against a stored one.
        Assert.True(row.SameValues(row with { PerioMeasureNum = 99 }));
    }
}

public class MissingTeethTests
{
    /// <summary>
    /// Tuples of procedure code, status and tooth as strings, passed to MissingTeeth as they stand.
    /// </summary>
    private static readonly (string, string, string)[] Procedures =
    [
        ("D7140", "C", "3"), ("D6010", "C", "3"), ("D7210", "EO", "19"), ("D7140", "TP", "20"), ("D2740", "C", "19"),
    ];

    [Fact]
    public void MissingFromSkipsProceduresAndInitials()
    {
        var skips = new[] { new PerioMeasureRow("SkipTooth", 1, 1, -1, -1, -1, -1, -1, -1), new PerioMeasureRow("SkipTooth", 2, 0, -1, -1, -1, -1, -1, -1) };
        // The result holds 1 from the SkipTooth row with ToothValue 1 (tooth 2 has 0), 30 from "
        // missing " after trimming and case folding, and 19 from the procedures. 31 ("Watch") and
        // 40, which is out of range, add nothing.
        var missing = MissingTeeth.Load([("30", " missing "), ("31", "Watch"), ("40", "Missing")], skips, Procedures);
        Assert.Equal(new[] { 1, 19, 30 }, missing.Order());
        // With alwaysSkipMissing false, only the SkipTooth rows count here, so neither the tooth
        // 30 note nor the tooth 19 procedure adds anything.
        Assert.Equal(new[] { 1 }, MissingTeeth.Load([("30", "Missing")], skips, Procedures, alwaysSkipMissing: false));
        Assert.Equal(new[] { 3, 19 }, MissingTeeth.Load([], [new PerioMeasureRow("SkipTooth", 3, 1, -1, -1, -1, -1, -1, -1)], Procedures).Order());
        // Tooth 3 joins only when implantsProbed is false, and the default leaves it out. Tooth
        // 20, whose only row has status TP, never appears.
        Assert.Equal(new[] { 3, 19 }, MissingTeeth.FromProcedures(Procedures, implantsProbed: false).Order());
        Assert.Equal(new[] { 19 }, MissingTeeth.FromProcedures(Procedures));
    }

    [Fact]
    public void CodesToAskAreThoseDoneOnMissingTeeth()
    {
        // With both flags true, the codes returned are those of the tooth 3 and tooth 19 rows that
        // do not already sit among the ones making a tooth missing. Turning either flag case shown
        // off gives none.
        Assert.Equal(new[] { "D2740", "D6010" }, MissingTeeth.CodesToAsk([], null, Procedures, true, true).Order());
        Assert.Empty(MissingTeeth.CodesToAsk([], null, Procedures, false, true));
        Assert.Empty(MissingTeeth.CodesToAsk([], [], Procedures, true, false));
    }

    [Fact]
    public void ProviderRuleFallsBackInOrder()
    {
        // Users pair a login name with a provider number. Two names differ only by case, and one
        // maps to 0.
        var users = new[] { ("ann", 4L), ("bob", 5L), ("Bob", 6L), ("cy", 0L) };
        // The login is trimmed and matched regardless of case, giving provider 4. The name shared
        // by two users is ambiguous, so the call falls back to the secondary provider 2.
        Assert.Equal(new ProviderChoice(4, ProviderSource.LoggedInUser), ProviderRule.Resolve(" ANN ", users, 2, 1));
        Assert.Equal(new ProviderChoice(2, ProviderSource.SecondaryProvider), ProviderRule.Resolve("bob", users, 2, 1));
        // A user mapped to 0 is not usable, and a secondary of 0 passes on to the primary. With no
        // user and a primary of -1, nothing is chosen and 0 is returned.
        Assert.Equal(new ProviderChoice(1, ProviderSource.PrimaryProvider), ProviderRule.Resolve("cy", users, 0, 1));
        Assert.Equal(new ProviderChoice(0, ProviderSource.None), ProviderRule.Resolve(null, users, 0, -1));
    }
}

public class CalculationTests
{
    /// <summary>
    /// Tooth 3 DB has every reading, while 3 B and 4 B have depth only. The calculus mark at 4 L
    /// sits on a site with no depth, and tooth 4 also carries mobility 1.
    /// </summary>
    private static PerioChart Chart()
    {
        var chart = new PerioChart();
        chart.Set(new CellKey(3, Field.Probing, Site.DB), 5);
        chart.Set(new CellKey(3, Field.GingivalMargin, Site.DB), 2);
        chart.Set(new CellKey(3, Field.Mgj, Site.DB), 3);
        chart.Set(new CellKey(3, Field.Markers, Site.DB), (int)(Markers.Bleeding | Markers.Plaque));
        chart.Set(new CellKey(3, Field.Probing, Site.B), 2);
        chart.Set(new CellKey(4, Field.Probing, Site.B), 3);
        chart.Set(new CellKey(4, Field.Markers, Site.B), (int)Markers.Bleeding);
        chart.Set(new CellKey(4, Field.Markers, Site.L), (int)Markers.Calculus);
        chart.Set(CellKey.ToothLevel(4, Field.Mobility), 1);
        return chart;
    }

    [Fact]
    public void CalAndAttachedGingivaNeedBothReadings()
    {
        var chart = Chart();
        // CAL at 3 DB is depth 5 plus margin 2, giving 7. Attached gingiva is MGJ 3 minus depth 5,
        // giving -2. Site B lacks a margin and an MGJ, so both values are null.
        Assert.Equal(7, PerioCalculations.Cal(chart, 3, Site.DB));
        Assert.Equal(-2, PerioCalculations.AttachedGingiva(chart, 3, Site.DB));
        Assert.Null(PerioCalculations.Cal(chart, 3, Site.B));
        Assert.Null(PerioCalculations.AttachedGingiva(chart, 3, Site.B));
    }

    [Fact]
    public void IndicesCountProbedSitesOnly()
    {
        // Three sites are probed. Two of them bleed (2/3 truncates to 66) and one has plaque (33).
        // The calculus at 4 L counts for nothing because L has no depth. An empty chart gives all
        // zeros rather than dividing by zero.
        Assert.Equal(new SiteIndices(3, 66, 0, 33, 0), PerioCalculations.Indices(Chart()));
        Assert.Equal(new SiteIndices(0, 0, 0, 0, 0), PerioCalculations.Indices(new PerioChart()));
    }

    [Fact]
    public void RedCountsCountEachToothOncePerRow()
    {
        var chart = Chart();
        Assert.Equal(new ToothCounts(1, 0, 1, 1, 1, 0, 1), PerioCalculations.Counts(chart, RedThresholds.OpenDental));
        // Once tooth 4 is marked missing, its mobility of 1 drops out of the count.
        chart.Set(CellKey.ToothLevel(4, Field.Missing), 1);
        Assert.Equal(0, PerioCalculations.Counts(chart, RedThresholds.OpenDental).Mobility);
    }
}

public class GridTests
{
    [Fact]
    public void RowsHaveNoMgjOnTheUpperLingualAndMeetAtTheNumbers()
    {
        // Upper rows for the second argument 1. The tooth-number row must sit between facial
        // probing above and lingual probing below.
        var upper = PerioGridLayout.Rows(true, 1);
        var numbers = upper.ToList().FindIndex(r => r.Kind == GridRowKind.ToothNumbers);
        Assert.Equal(GridRowKind.Probing, upper[numbers - 1].Kind);
        Assert.Equal(GridRowKind.Probing, upper[numbers + 1].Kind);
        Assert.Equal((Side.Facial, Side.Lingual), (upper[numbers - 1].Side, upper[numbers + 1].Side));
        Assert.Equal(GridRowKind.Mobility, upper[0].Kind);
        Assert.DoesNotContain(upper, r => r.Kind == GridRowKind.Mgj && r.Side == Side.Lingual);
        Assert.Contains(PerioGridLayout.Rows(false, 0), r => r.Kind == GridRowKind.Mgj && r.Side == Side.Lingual);
        Assert.Single(upper, r => r.Kind == GridRowKind.Mobility);
        Assert.Equal(2, upper.Count(r => r.Kind == GridRowKind.History));
    }

    [Fact]
    public void ColumnsAndSitesAreInverse()
    {
        // Three columns per tooth from 0: tooth 3 spans 6 to 8 with MB last, and tooth 9 spans 24
        // to 26 with MB first, so the site order flips at the midline.
        Assert.Equal(8, PerioGridLayout.Column(3, Site.MB));
        Assert.Equal(24, PerioGridLayout.Column(9, Site.MB));
        // On the lower rows, column 0 is tooth 32's distal site. The loop checks that At undoes
        // Column for all 32 teeth and every site.
        Assert.Equal(new Position(32, Site.DL), PerioGridLayout.At(false, 0, Side.Lingual));
        foreach (var tooth in Teeth.All)
            foreach (var site in Sites.All)
                Assert.Equal(new Position(tooth, site), PerioGridLayout.At(Teeth.IsMaxillary(tooth), PerioGridLayout.Column(tooth, site), Sites.SideOf(site)));
    }

    [Fact]
    public void CellsShowValuesCarriedAndKeys()
    {
        // Tooth 2 covers columns 3 to 5. Its mobility shows only in the middle column 4, yet Key
        // still gives the tooth-level key for column 3.
        var chart = new PerioChart();
        chart.Set(CellKey.ToothLevel(2, Field.Mobility), 2);
        var earlier = new PerioChart();
        earlier.Set(new CellKey(2, Field.GingivalMargin, Site.B), 3);
        earlier.Set(new CellKey(2, Field.Probing, Site.B), 6);
        var mobility = new GridRow(true, null, GridRowKind.Mobility);
        var recession = new GridRow(true, Side.Facial, GridRowKind.Recession);
        var probing = new GridRow(true, Side.Facial, GridRowKind.Probing);

        Assert.Equal(2, PerioGridCells.Value(mobility, 4, chart));
        Assert.Null(PerioGridCells.Value(mobility, 3, chart));
        // Recession at column 4 (2 B) is empty in this chart, so the 3 from the earlier chart's
        // gingival margin shows with the carried flag set. The empty chart ahead of it in the list
        // is passed over.
        Assert.Equal((3, true), PerioGridCells.Shown(recession, 4, chart, [new PerioChart(), earlier]));
        // Probing does not carry forward, so the earlier depth of 6 shows nothing.
        Assert.Null(PerioGridCells.Shown(probing, 4, chart, [earlier]));
        // IsRed takes no chart, so the verdict rests only on the row, the 4 and the thresholds.
        Assert.True(PerioGridCells.IsRed(probing, 4, RedThresholds.OpenDental));
        Assert.Equal(CellKey.ToothLevel(2, Field.Mobility), PerioGridCells.Key(mobility, 3));
        // Column 3 is tooth 2's DB column, where the facial furcation row has no cell. Column 1,
        // the middle of tooth 1, keys to B. The computed CAL row has no key to edit.
        Assert.Null(PerioGridCells.Key(new GridRow(true, Side.Facial, GridRowKind.Furcation), 3));
        Assert.Equal(new CellKey(1, Field.Furcation, Site.B), PerioGridCells.Key(new GridRow(true, Side.Facial, GridRowKind.Furcation), 1));
        Assert.Null(PerioGridCells.Key(new GridRow(true, Side.Facial, GridRowKind.Cal), 1));
    }
}

public class AutosaveTests
{
    /// <summary>
    /// A TimeProvider whose Now the test advances by hand, so the idle delay is checked without
    /// waiting.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = new(2026, 1, 1, 9, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void SavesAfterThirtyIdleSeconds()
    {
        var clock = new Clock();
        // The 3 is the starting version. Changed(3) therefore leaves the status Off, and only
        // version 4 starts Waiting.
        var save = new PerioAutosave(3, clock);
        Assert.Equal(AutosaveStatus.Off, save.Status);
        save.Changed(3, true);
        Assert.Equal(AutosaveStatus.Off, save.Status);
        save.Changed(4, true);
        Assert.Equal(AutosaveStatus.Waiting, save.Status);
        clock.Now += TimeSpan.FromSeconds(29);
        // At 29 seconds the save is not yet due. At 30 seconds it is due only while idle, so the
        // idle: false call still returns false.
        Assert.False(save.Due(4, true, idle: true));
        clock.Now += TimeSpan.FromSeconds(1);
        Assert.False(save.Due(4, true, idle: false));
        Assert.True(save.Due(4, true, idle: true));
        save.Started(4);
        Assert.Equal(AutosaveStatus.Saving, save.Status);
        // Finishing version 4 brings the saved version level with the current one, so Unsaved(4)
        // turns false.
        save.Finished(SaveEnd.Saved, null, 4);
        Assert.Equal(AutosaveStatus.Saved, save.Status);
        Assert.False(save.Unsaved(4));
    }

    [Fact]
    public void AChangeOrCloseDuringAWriteWaitsForIt()
    {
        var clock = new Clock();
        var save = new PerioAutosave(0, clock);
        save.Changed(1, true);
        save.Started(1);
        // A change while the write is in flight holds back even a close trigger, and SaveAgain
        // records the newer version.
        save.Changed(2, true);
        Assert.False(save.Due(2, true, idle: true, SaveTrigger.PerioChartClosed));
        Assert.True(save.SaveAgain);
        // Once the write ends, the status returns to Waiting with CheckPending set, and the close
        // trigger makes the save due at once, without idle or the 30 seconds.
        save.Finished(SaveEnd.Saved, null, 2);
        Assert.Equal(AutosaveStatus.Waiting, save.Status);
        Assert.True(save.CheckPending);
        Assert.True(save.Due(2, true, idle: false, SaveTrigger.PerioChartClosed));
    }

    [Fact]
    public void FailuresWaitAndStopsEnd()
    {
        var clock = new Clock();
        var save = new PerioAutosave(0, clock);
        int raised = 0;
        save.StateChanged += () => raised++;
        save.Changed(1, true);
        save.Started(1);
        // A failed write keeps its reason in Why and leaves version 1 unsaved.
        save.Finished(SaveEnd.Failed, "offline", 1);
        Assert.Equal((AutosaveStatus.Failed, "offline"), (save.Status, save.Why));
        Assert.True(save.Unsaved(1));
        // A Stopped end needs a StopKind. Without one, Finished throws ArgumentNullException
        // before any state changes.
        Assert.Throws<ArgumentNullException>(() => save.Finished(SaveEnd.Stopped, "gone", 1));
        save.Started(1);
        save.Finished(SaveEnd.Stopped, "gone", 1, default(StopKind));
        // After a stop, not even closing the chart makes a save due. StateChanged fired five times
        // across these calls.
        Assert.False(save.Due(1, true, idle: true, SaveTrigger.PerioChartClosed));
        save.NotStarted(SaveEnd.Stopped, "gone");
        Assert.Equal(5, raised);
    }
}

public class ProbeOrderTests
{
    [Fact]
    public void ParsesPresetsAndTokens()
    {
        // Preset names are trimmed and matched regardless of case.
        Assert.True(ProbeOrder.TryParse(" FACIALS_FIRST ", out var preset));
        Assert.Equal(ProbeOrder.FacialsFirst, preset);
        // Tokens may be lowercase and split by commas or spaces. These four match the FacialsFirst
        // preset and so take its name.
        Assert.True(ProbeOrder.TryParse("uf1-16, LF17-32 LL32-17 UL16-1", out var tokens));
        Assert.Equal(ProbeOrder.FacialsFirst, tokens);
        Assert.Equal("facials_first", PerioNames.Of(tokens));
        // A token list fails when it repeats a side, leaves one out or has an unknown token. Each
        // of the four sides must appear exactly once.
        Assert.False(ProbeOrder.TryParse("UF1-16 UF16-1 LL32-17 UL16-1", out _));
        Assert.False(ProbeOrder.TryParse("UF1-16 LF17-32 LL32-17", out _));
        Assert.False(ProbeOrder.TryParse("UF1-16 LF17-32 LL32-17 XX", out _));
        // A valid order that matches no preset is named "custom".
        Assert.True(ProbeOrder.TryParse("UF16-1 UL1-16 LF17-32 LL32-17", out var custom));
        Assert.Equal("custom", PerioNames.Of(custom));
        Assert.Equal("Upper facial 1→16, upper lingual 16→1, lower facial 32→17, lower lingual 17→32", ProbeOrder.MaxillaryFirst.Describe());
        Assert.Equal([16, 15, 14], ProbeOrder.PassOf(PassKind.UpperLingual16To1).Teeth.Take(3));
    }

    [Fact]
    public void TravelsAsJson()
    {
        var settings = new PerioSettings(ProbeOrder.FacialsFirst, RecessionMidOnly: false);
        var json = JsonSerializer.Serialize(settings);
        // Settings carry the order as its token string. A preset name also reads back, but a
        // number, a JSON null or a null Order is rejected with JsonException.
        Assert.Contains("\"UF1-16 LF17-32 LL32-17 UL16-1\"", json);
        Assert.Equal(settings, JsonSerializer.Deserialize<PerioSettings>(json));
        Assert.Equal(ProbeOrder.MaxillaryFirst, JsonSerializer.Deserialize<ProbeOrder>("\"maxillary_first\""));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<ProbeOrder>("3"));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<ProbeOrder>("null"));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<PerioSettings>("""{"Order":null}"""));
    }

    [Fact]
    public void DraftPlacesEachSideOnce()
    {
        var draft = new ProbeOrderDraft();
        // The reversed lower facial pass is refused because the lower facial side is already
        // placed.
        Assert.True(draft.Add(PassKind.LowerFacial17To32));
        Assert.False(draft.Add(PassKind.LowerFacial32To17));
        // An index of -5 puts the pass at the front and 99 puts it at the end. Order stays null
        // until all four sides are placed.
        Assert.True(draft.Insert(PassKind.UpperFacial1To16, -5));
        Assert.True(draft.Add(PassKind.LowerLingual32To17));
        Assert.Null(draft.Order);
        Assert.True(draft.Insert(PassKind.UpperLingual16To1, 99));
        Assert.Equal(ProbeOrder.FacialsFirst, draft.Order);
        // Moving index 0 to 9 sends the upper facial pass to the last slot, 3. A move to the same
        // index returns false.
        Assert.True(draft.Move(0, 9));
        Assert.False(draft.Move(3, 3));
        Assert.Equal(PassKind.UpperFacial1To16, draft.Placed[3]);
        Assert.True(draft.RemoveAt(0));
        // Once index 0 is removed, three passes remain, so index 3 no longer exists.
        Assert.False(draft.RemoveAt(3));
        draft.Reset(ProbeOrder.MaxillaryFirst);
        Assert.Equal(ProbeOrder.MaxillaryFirst, draft.Order);
    }
}

public class OutsideTests
{
    [Fact]
    public void TypingBetweenTurnsAppliesAtOnce()
    {
        var session = new PerioSession();
        // Between turns, typing applies at once. 3 lands at 1 DB, and the active head steps on to
        // 1 B.
        var typed = session.Outside(new OutsideAction.TypeAtHead(Measure.Probing, 3));
        Assert.True(typed.Applied);
        Assert.Equal(3, Depth(session, 1, Site.DB));
        Assert.Equal(new Position(1, Site.B), session.ActiveHead);

        // Values in the text are keyed by tooth string, then measure, then site. "next" gives the
        // head's tooth.
        var text = PerioText.OutsideChange(session, [typed]);
        var node = Json(text!);
        Assert.Equal("perio_update", (string)node["type"]!);
        Assert.Equal("typed", (string)node["source"]!);
        Assert.Equal(3, (int)node["values"]!["1"]!["probing"]!["DB"]!);
        Assert.Equal(1, (int)node["next"]!["tooth"]!);

        // 25 is refused, and a list holding only refusals produces no text at all.
        var refused = session.Outside(new OutsideAction.Typed(new CellKey(1, Field.Probing, Site.B), 25));
        Assert.NotNull(refused.Refusal);
        Assert.Null(PerioText.OutsideChange(session, [refused]));
    }

    [Fact]
    public void DuringATurnActionsQueueUntilItEnds()
    {
        var session = new PerioSession();
        // While a turn is open, valid actions are queued and leave the chart as it is. The
        // out-of-range 40 is refused at once and never queued.
        session.BeginTurn("voice");
        Assert.True(session.Outside(new OutsideAction.TypeAtHead(Measure.Probing, 4)).Queued);
        Assert.True(session.Outside(new OutsideAction.Click(Measure.Probing, new Position(3, Site.DB))).Queued);
        var refused = session.Outside(new OutsideAction.Typed(new CellKey(2, Field.Probing, Site.B), 40));
        Assert.False(refused.Queued);
        Assert.NotNull(refused.Refusal);
        Assert.Null(Depth(session, 1, Site.DB));

        // Preview lays the queued actions over the chart without applying them, showing both the
        // value and where the heads would move.
        var preview = session.Preview();
        Assert.Equal(4, preview.Values[new CellKey(1, Field.Probing, Site.DB)]);
        Assert.Equal(new Position(3, Site.DB), preview.Heads.Probing);

        // EndTurn returns the three results in order, refusal included, and applies the queued
        // ones. The source joins their kinds as "typed,click".
        var results = session.EndTurn();
        Assert.Equal(3, results.Count);
        Assert.Equal(4, Depth(session, 1, Site.DB));
        Assert.Equal(new Position(3, Site.DB), session.ActiveHead);
        Assert.Equal("typed,click", (string)Json(PerioText.OutsideChange(session, results)!)["source"]!);

        session = new PerioSession();
        // After the run fills 1 DB and 1 B, the 5 goes to 1 MB. The plaque mark then lands on that
        // just-typed site, not on the head's next site.
        Call(session, PerioTools.Stream, """{"run":[4,3]}""");
        session.BeginTurn("marked");
        session.Outside(new OutsideAction.TypeAtHead(Measure.Probing, 5));
        session.Outside(new OutsideAction.MarkAtHead(Markers.Plaque));
        Assert.Equal((int)Markers.Plaque, session.Preview().Values[new CellKey(1, Field.Markers, Site.MB)]);
        session.EndTurn();
        Assert.Equal(Markers.Plaque, session.Chart.MarkersAt(1, Site.MB));
    }

    [Fact]
    public void MarksAndAnswersAtTheHeads()
    {
        var session = new PerioSession();
        // Marking at the head needs a site that has been typed, so with nothing typed yet the mark
        // is refused. A second identical mark clears the bleeding again.
        Assert.NotNull(session.Outside(new OutsideAction.MarkAtHead(Markers.Bleeding)).Refusal);
        session.Outside(new OutsideAction.TypeAtHead(Measure.Probing, 3));
        session.Outside(new OutsideAction.MarkAtHead(Markers.Bleeding));
        Assert.Equal(Markers.Bleeding, session.Chart.MarkersAt(1, Site.DB));
        session.Outside(new OutsideAction.MarkAtHead(Markers.Bleeding));
        Assert.Equal(Markers.None, session.Chart.MarkersAt(1, Site.DB));

        // The empty run only sets up the plaque mark box on tooth 1 facial. A yes answer marks 1
        // DB and steps the mark head on to 1 B.
        Call(session, PerioTools.StreamMarks, """{"type":"plaque","tooth":1,"side":"facial","run":[]}""");
        var answer = session.Outside(new OutsideAction.AnswerAtMark(true));
        Assert.Equal(Markers.Plaque, session.Chart.MarkersAt(1, Site.DB));
        Assert.Equal(new Position(1, Site.B), session.Heads.OfMark(Markers.Plaque));
        Assert.NotNull(Json(PerioText.OutsideChange(session, [answer])!)["marks"]);
        // Clearing before the mark box removes the plaque at 1 DB. A click on the probing row then
        // leaves no focus.
        session.Outside(new OutsideAction.ClearBeforeMarkBox());
        Assert.Equal(Markers.None, session.Chart.MarkersAt(1, Site.DB));
        session.Outside(new OutsideAction.Click(Measure.Probing, new Position(1, Site.B)));
        Assert.Null(session.Heads.Focus);
    }

    [Fact]
    public void SettingsChangeThePathAndReseatTheHeads()
    {
        var session = new PerioSession();
        session.Outside(new OutsideAction.TypeAtHead(Measure.Probing, 3));
        // The probing head keeps its place at 1 B. With recession on all sites, the recession head
        // starts at 1 DB instead of a mid site.
        var changed = session.Outside(new OutsideAction.Settings(new PerioSettings(ProbeOrder.FacialsFirst) { RecessionMidOnly = false }));
        Assert.Equal(new Position(1, Site.B), session.Heads.Probing);
        Assert.Equal(new Position(1, Site.DB), session.Heads.Recession);
        var node = Json(PerioText.OutsideChange(session, [changed])!);
        Assert.Equal("facials_first", (string)node["settings"]!["sequence"]!);
        Assert.Equal("all_sites", (string)node["settings"]!["recession"]!);
        // Clearing before the probing head empties 1 DB and moves the active head back there.
        session.Outside(new OutsideAction.ClearBeforeHead(Measure.Probing));
        Assert.Null(Depth(session, 1, Site.DB));
        Assert.Equal(new Position(1, Site.DB), session.ActiveHead);
    }
}

public class TextTests
{
    [Fact]
    public void SessionStateSaysWhatIsCharted()
    {
        var session = new PerioSession(missing: [1, 16]);
        // Tooth 1 is missing, so the six values fill teeth 2 and 3 on the facial side, and the
        // lingual update reaches only tooth 9.
        Call(session, PerioTools.Stream, """{"run":[3,2,3,2,2,2]}""");
        Call(session, PerioTools.Update, """{"tooth":9,"probing":{"L":4}}""");

        var state = Json(PerioText.SessionState(session));

        Assert.Equal("perio_state", (string)state["type"]!);
        Assert.Equal("2-3", (string)state["charted"]!["probing"]!["facial"]!);
        Assert.Equal("9", (string)state["charted"]!["probing"]!["lingual"]!);
        Assert.Equal("[1,16]", state["missing"]!.ToJsonString());
        // The missing end teeth 1 and 16 are cut from the pass text, and the probing head stands
        // at tooth 4, after the charted run.
        Assert.StartsWith("upper facial 2-15", (string)state["probe_order"]!["passes"]!);
        Assert.Equal(4, (int)state["heads"]!["probing"]!["tooth"]!);
        Assert.Equal("mid_only", (string)state["settings"]!["mgj"]!);
        // With no mark box open, the state has no marks key. An empty session reports "nothing
        // yet" instead of an empty object.
        Assert.Null(state["marks"]);
        Assert.Equal("nothing yet", (string)Json(PerioText.SessionState(new PerioSession()))["charted"]!);
    }

    [Fact]
    public void PromptLoadsFromTheBuild()
    {
        Assert.Contains("stream_perio", PerioPrompt.Text);
        // The prompt text must hold no carriage returns, so its line endings are the same on every
        // platform.
        Assert.DoesNotContain("\r", PerioPrompt.Text);
    }

    [Fact]
    public void LogLines()
    {
        // A true flag prints as input:audio and false as input:text. The MarksAnswer flags give
        // by:model.
        Assert.Equal("kind:gm input:audio written:12 said:3", new RunCheck(RunCheckKind.Gm, true, 12, 3).LogLine);
        Assert.Equal("kind:scalar by:model input:text answers:2", new MarksAnswer(MarksAnswerKind.Scalar, false, false, 2).LogLine);
        // Adding usage to ResponseUsage.None gives back the same figures. A refused local rule
        // prints as its name plus "-refused", and no local rule prints "no".
        var report = new PerioTurnReport("k", [], 1, null, ResponseUsage.None.Plus(new(100, 0, 0, 0, 5, 1)), "", LocalRule.TakeBackTooth, LocalRefused: true);
        Assert.Equal("take_back_tooth-refused", report.LocalWord);
        Assert.Equal(new ResponseUsage(100, 0, 0, 0, 5, 1), report.Usage);
        Assert.Equal("no", (report with { Local = null }).LocalWord);
    }
}
