using System.Text.Json.Nodes;
using BrideTro.Perio;
using static BrideTro.Perio.Tests.Perio;

namespace BrideTro.Perio.Tests;

public class StreamTests
{
    [Fact]
    public void RunAtTheHeadWritesAndMovesOn()
    {
        var session = new PerioSession();
        var outcome = Call(session, PerioTools.Stream, """{"run":[3,2,4,5]}""");

        Assert.True(outcome.Ok);
        Assert.Equal([3, 2, 4], Sites.OfSide(Side.Facial).Select(s => Depth(session, 1, s)));
        Assert.Equal(5, Depth(session, 2, Site.DB));
        Assert.Equal(new Position(2, Site.B), session.ActiveHead);
        var output = Json(outcome.Output);
        Assert.Equal(2, (int)output["ended"]!["tooth"]!);
        Assert.Equal("facial", (string)output["ended"]!["side"]!);
        Assert.Equal(4, outcome.Changes.Count);
        Assert.Contains("2 probing DB", outcome.Target!.Aims);
    }

    [Fact]
    public void RunFromAToothGoesOnOrCorrects()
    {
        var session = new PerioSession();
        var dictated = Call(session, PerioTools.Stream, """{"run":[3,2,3,4],"tooth":3,"side":"facial"}""");
        Assert.True(dictated.Ok);
        Assert.Equal(4, Depth(session, 4, Site.DB));
        Assert.Equal(new Position(4, Site.B), session.ActiveHead);

        var refused = Call(session, PerioTools.Stream, """{"run":[5,5,5],"tooth":3,"side":"facial"}""");
        Assert.False(refused.Ok);
        Assert.True(refused.SayIsError);
        Assert.Contains("overwrite", refused.Output);
        Assert.Equal(3, Depth(session, 3, Site.DB));

        var corrected = Call(session, PerioTools.Stream, """{"run":[5,5,5],"tooth":3,"side":"facial","overwrite":true}""");
        Assert.True(corrected.Ok);
        Assert.Equal(5, Depth(session, 3, Site.MB));
        Assert.Equal(new Position(4, Site.B), session.ActiveHead);
        Assert.False(Call(session, PerioTools.Stream, """{"run":[1,1,1,1],"tooth":3,"side":"facial","overwrite":true}""").Ok);
    }

    [Fact]
    public void RunIntoANamedArchOrSide()
    {
        var session = new PerioSession();
        var lower = Call(session, PerioTools.Stream, """{"run":[2,3,2],"arch":"lower"}""");
        Assert.True(lower.Ok);
        Assert.Equal(2, Depth(session, 32, Site.DB));
        Assert.Equal(new Position(31, Site.DB), session.ActiveHead);

        Call(session, PerioTools.SetHead, """{"type":"recession"}""");
        var lingual = Call(session, PerioTools.Stream, """{"run":[1,2],"side":"lingual"}""");
        Assert.True(lingual.Ok, lingual.Output);
        Assert.Equal(1, session.Chart.GingivalMargin(16, Site.L));
        Assert.Equal(2, session.Chart.GingivalMargin(15, Site.L));
        Assert.False(Call(session, PerioTools.Stream, """{"run":[2],"tooth":3,"arch":"upper"}""").Ok);
    }

    [Fact]
    public void FillRepeatsUntilAToothOnBlankSites()
    {
        var session = new PerioSession();
        Call(session, PerioTools.Update, """{"tooth":2,"probing":{"B":6}}""");
        var fill = Call(session, PerioTools.Stream, """{"run":[2,3],"until":3}""");

        Assert.True(fill.Ok);
        Assert.Equal([2, 3, 2, 3, 6, 3], new[] { 1, 2 }.SelectMany(t => Sites.OfSide(Side.Facial).Select(s => Depth(session, t, s))));
        Assert.Null(Depth(session, 3, Site.DB));
        Assert.Equal(new Position(3, Site.DB), session.ActiveHead);
        Assert.False(Call(session, PerioTools.Stream, """{"run":[2],"until":2}""").Ok);
        Assert.False(Call(session, PerioTools.Stream, """{"run":[2,{"mark":"bleeding"}],"until":"pass_end"}""").Ok);
    }

    [Fact]
    public void MarksAndFindingsRideOnTheirNumbers()
    {
        var session = new PerioSession();
        var outcome = Call(session, PerioTools.Stream,
            """{"run":[3,{"mark":"bleeding"},2,{"mark":"plaque","site":"distal"},4,{"finding":"furcation","value":2},{"finding":"recession","value":-1},{"finding":"mobility","value":1,"tooth":2}]}""");

        Assert.True(outcome.Ok);
        Assert.Equal(Markers.Bleeding | Markers.Plaque, session.Chart.MarkersAt(1, Site.DB));
        Assert.Equal(2, session.Chart.Furcation(1, Site.B));
        Assert.Equal(-1, session.Chart.GingivalMargin(1, Site.B));
        Assert.Equal(1, session.Chart.Mobility(2));
        Assert.Null(outcome.Skipped);
        Assert.Contains("1 bleeding DB", outcome.Target!.Aims);
        Assert.Contains("1 furcation B", outcome.Target.Aims);
        Assert.Contains("2 mobility", outcome.Target.Aims);
        Assert.True(outcome.Target.Riders!.SetEquals(["probing", "bleeding", "plaque", "furcation", "recession", "mobility"]));
    }

    [Fact]
    public void ARiderTheRulesRefuseIsSkippedAndTheRestWritten()
    {
        var session = new PerioSession(missing: [6]);
        Call(session, PerioTools.SetHead, """{"tooth":4,"side":"facial"}""");
        var outcome = Call(session, PerioTools.Stream,
            """{"run":[3,{"finding":"furcation","value":1},2,{"mark":"bleeding","tooth":6},3]}""");

        Assert.True(outcome.Ok);
        Assert.Equal(3, Depth(session, 4, Site.MB));
        Assert.Null(session.Chart.Furcation(4, Site.B));
        Assert.Equal(2, outcome.Skipped!.Count);
        Assert.Equal(new SkippedItem("furcation 1", 4, "Tooth 4 isn't a molar. Furcation is charted on molars only."), outcome.Skipped[0]);
        Assert.Equal(6, outcome.Skipped[1].Tooth);
        var output = Json(outcome.Output);
        Assert.Equal(2, output["skipped"]!.AsArray().Count);
        Assert.Contains("do not send it again", (string)output["note"]!);
    }

    [Fact]
    public void MarksPassStartsAnswersAndResumes()
    {
        var session = new PerioSession();
        Call(session, PerioTools.Stream, """{"run":[3,2,3,2,2,2]}""");
        var start = Call(session, PerioTools.StreamMarks, """{"type":"bleeding","tooth":1,"side":"facial","run":[true,false,true]}""");
        Assert.True(start.Ok);
        Assert.Equal(Markers.Bleeding, session.Heads.Focus);
        Assert.Equal([Markers.Bleeding, Markers.None, Markers.Bleeding], Sites.OfSide(Side.Facial).Select(s => session.Chart.MarkersAt(1, s)));
        Assert.Equal("bleeding", (string)Json(start.Output)["marks"]!["type"]!);

        Assert.True(Call(session, PerioTools.StreamMarks, """{"run":[true,{"mark":"plaque"}]}""").Ok);
        Assert.Equal(Markers.Bleeding | Markers.Plaque, session.Chart.MarkersAt(2, Site.DB));
        Assert.Equal(new Position(2, Site.B), session.Heads.OfMark(Markers.Bleeding));

        Call(session, PerioTools.SetHead, """{"type":"probing"}""");
        Assert.Null(session.Heads.Focus);
        Assert.Contains("ignored", Call(session, PerioTools.StreamMarks, """{"run":[true]}""").Output);
        Assert.True(Call(session, PerioTools.StreamMarks, """{"type":"bleeding","run":[false,true]}""").Ok);
        Assert.Equal(Markers.Bleeding, session.Chart.MarkersAt(2, Site.MB));
        Assert.False(Call(session, PerioTools.StreamMarks, """{"run":[{"mark":"plaque"},true]}""").Ok);
        Assert.False(Call(session, PerioTools.StreamMarks, """{"run":[true,{"mark":"bleeding"}]}""").Ok);
    }
}
