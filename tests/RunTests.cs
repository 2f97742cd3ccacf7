/*
 * Checks PerioRun, which reads a run's items, validates them, and turns numbers, answers and rider
 * marks and findings into cell writes. Tests call its static steps directly with hand-built
 * positions, and also go through the tools to confirm that a refused run writes nothing.
 */
using BrideTro.Perio;
using static BrideTro.Perio.Tests.Perio;

namespace BrideTro.Perio.Tests;

public class RunTests
{
    [Theory]
    [InlineData("""{"run":[3,true]}""", false, "run item 2 (true) is a yes or no")]
    [InlineData("""{"run":[true,3]}""", true, "run item 2 (3) is a number")]
    [InlineData("""{"run":[3.5]}""", false, "is not a whole number")]
    [InlineData("""{"run":[{"mark":"blood"}]}""", false, "names a mark that is none")]
    [InlineData("""{"run":[{"mark":"bleeding","side":"B"}]}""", false, "has no field named side")]
    [InlineData("""{"run":[{"finding":"furcation","value":1,"site":"top"}]}""", false, "has a site that is none")]
    [InlineData("""{"run":[{"finding":"furcation"}]}""", false, "needs value")]
    [InlineData("""{"run":[{"finding":"pocket","value":1}]}""", false, "names a finding that is none")]
    [InlineData("""{"run":[{"value":1}]}""", false, "is neither a mark")]
    [InlineData("""{"run":[{"mark":"plaque","tooth":33}]}""", false, "tooth that is not a number from 1 to 32")]
    [InlineData("""{"run":3}""", false, "run must be a list")]
    public void WhatDoesNotReadSaysWhatToSend(string json, bool answers, string why)
    {
        // In answers mode numbers are refused, and otherwise yes or no is refused; every error
        // also says nothing was written.
        var run = PerioRun.Read(Json(json), answers);
        Assert.Contains(why, run.Error);
        Assert.Contains("Nothing was written", run.Error);
        var session = new PerioSession();
        var outcome = Call(session, answers ? PerioTools.StreamMarks : PerioTools.Stream, json);
        Assert.False(outcome.Ok);
        Assert.Empty(outcome.Changes);
    }

    [Fact]
    public void ReadKeepsTheOrderSaid()
    {
        // The strings 2 and 4 read as numbers and bop reads as bleeding; Count is 2 for the two
        // answers, and Numbers stays empty.
        var run = PerioRun.Read(Json("""{"run":[{"mark":"bop"},true,{"finding":"mobility","value":"2","tooth":"4"},false]}"""), true);
        Assert.Null(run.Error);
        Assert.Equal(
            [new PerioRun.Mark("bleeding", null, null), new PerioRun.Answer(true), new PerioRun.Finding("mobility", Field.Mobility, 2, null, 4), new PerioRun.Answer(false)],
            run.Items);
        Assert.Equal(2, run.Count);
        Assert.Empty(run.Numbers);
        // The run opens with a mark, so its riders lead, and a rider sits before the last answer.
        Assert.True(run.LeadingRiders);
        Assert.True(run.HasRiderBeforeLastPlace);
        Assert.False(PerioRun.Read(Json("""{"run":[3,2,{"mark":"bleeding"}]}"""), false).LeadingRiders);
    }

    [Fact]
    public void OwnKindIsRefused()
    {
        var recession = PerioRun.Read(Json("""{"run":[1,{"finding":"recession","value":2}]}"""), false);
        // A recession finding is refused inside a run that already measures the gingival margin
        // but allowed in a probing run; marks behave the same against the pass type.
        Assert.NotNull(PerioRun.OwnKind(recession, Field.GingivalMargin, null));
        Assert.Null(PerioRun.OwnKind(recession, Field.Probing, null));
        var bleeding = PerioRun.Read(Json("""{"run":[true,{"mark":"bleeding"}]}"""), true);
        Assert.NotNull(PerioRun.OwnKind(bleeding, null, Markers.Bleeding));
        Assert.Null(PerioRun.OwnKind(bleeding, null, Markers.Plaque));

        var session = new PerioSession();
        Call(session, PerioTools.SetHead, """{"type":"recession"}""");
        // Through the tool the same run fails, and tooth 1 B keeps no margin.
        Assert.False(Call(session, PerioTools.Stream, """{"run":[1,{"finding":"recession","value":2}]}""").Ok);
        Assert.Null(session.Chart.GingivalMargin(1, Site.B));
    }

    /// <summary>
    /// Each row places a finding from a cell on the given side: upper molar 3 keeps DL and skips
    /// its lingual mid site, lower molar 30 moves to L, recession moves to the mid site unless a
    /// site word names one, and MGJ is skipped at 5 lingual but kept at 25 L.
    /// </summary>
    [Theory]
    [InlineData("furcation", null, 3, Site.DL, Side.Lingual, Site.DL)]
    [InlineData("furcation", null, 3, Site.L, Side.Lingual, null)]
    [InlineData("furcation", null, 30, Site.ML, Side.Lingual, Site.L)]
    [InlineData("furcation", "mesial", 2, Site.DB, Side.Facial, null)]
    [InlineData("furcation", "ML", 2, Site.DB, Side.Facial, Site.ML)]
    [InlineData("recession", null, 5, Site.MB, Side.Facial, Site.B)]
    [InlineData("recession", "distal", 5, Site.MB, Side.Lingual, Site.DL)]
    [InlineData("mgj", null, 5, Site.ML, Side.Lingual, null)]
    [InlineData("mgj", null, 25, Site.ML, Side.Lingual, Site.L)]
    public void FindingsLandWhereTheirKindIsCharted(string kind, string? site, int tooth, Site at, Side side, Site? expected)
    {
        var field = PerioRun.Findings.First(f => f.Kind == kind).Field;
        // OnSide moves the row's site onto the row's side before the finding is placed.
        var cell = new Position(tooth, Sites.OnSide(at, side));
        var (cells, skipped) = PerioRun.Intended(new PerioRun.Finding(kind, field, 1, site, null), cell);
        if (expected is { } landed)
        {
            Assert.Equal([new Position(tooth, landed)], cells);
            Assert.Null(skipped);
        }
        else
        {
            Assert.Empty(cells);
            Assert.StartsWith(kind == "mgj" ? "MGJ" : "On an upper molar", skipped!.Say);
        }
    }

    [Fact]
    public void WritesFoldMarksAndPlaceRidersOnTheirTooth()
    {
        var session = new PerioSession(missing: [9]);
        var run = PerioRun.Read(Json("""{"run":[{"finding":"mobility","value":2},true,{"mark":"plaque"},{"mark":"calculus","tooth":9},false,{"finding":"recession","value":3,"tooth":4,"site":"mesial"}]}"""), true);
        var positions = new[] { new Position(3, Site.DB), new Position(3, Site.B) };

        // 2 MB is passed as the place ahead of the answered cells 3 DB and 3 B; the leading
        // mobility rider lands on tooth 2 as a tooth-level value, and the missing tooth 9's
        // calculus is skipped.
        var (writes, skipped) = PerioRun.Writes(session, run, positions, new Position(2, Site.MB), null, Markers.Bleeding);

        // 3 DB folds bleeding from the true answer with the plaque rider, false writes 0 at 3 B,
        // and recession named mesial on tooth 4 lands at MB.
        Assert.Equal(
            [
                (CellKey.ToothLevel(2, Field.Mobility), 2),
                (new CellKey(3, Field.Markers, Site.DB), (int?)(int)(Markers.Bleeding | Markers.Plaque)),
                (new CellKey(3, Field.Markers, Site.B), 0),
                (new CellKey(4, Field.GingivalMargin, Site.MB), 3),
            ],
            writes);
        Assert.Equal(9, Assert.Single(skipped).Tooth);
        Assert.Equal(["2 mobility", "3 plaque DB", "4 recession MB"], PerioRun.RiderAims(session.Chart, run, positions, new Position(2, Site.MB), null, Markers.Bleeding));
        // Distal on the lingual side is DL; an unknown site word gives no sites.
        Assert.Equal([Site.DL], PerioRun.SitesOf("distal", Side.Lingual));
        Assert.Empty(PerioRun.SitesOf("top", Side.Lingual));
    }

    [Fact]
    public void AFindingTurnNamesItsTooth()
    {
        var session = new PerioSession();
        // An update holding only findings names tooth 3 as the finding tooth, and a probing update
        // clears it.
        Call(session, PerioTools.Update, """{"tooth":3,"furcation":{"B":1},"mobility":1}""");
        Assert.Equal(3, session.FindingTooth);
        Call(session, PerioTools.Update, """{"tooth":3,"probing":{"B":3}}""");
        Assert.Null(session.FindingTooth);
        Assert.True(session.HasValue(new CellKey(3, Field.Probing, Site.B)));
        Assert.False(session.HasValue(new CellKey(3, Field.Markers, Site.B)));
    }
}
