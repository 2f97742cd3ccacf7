/*
 * Drives each tool through Perio.Call and checks the chart, head positions, outputs and recorded
 * changes. StreamTests cover runs at the head, from a named tooth, arch or side, fills up to a
 * tooth, riders on numbers, skipped riders and yes-or-no marks passes. CommandTests cover updates
 * and batches, head moves, skipped and missing teeth, undo and redo, clearing, chart data,
 * messages, host actions, refusals, and checking a run against the spoken numbers.
 */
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
        // Three values fill tooth 1 facial DB, B and MB, and the fourth spills to tooth 2 DB, so
        // the head waits at 2 B and ended names tooth 2 facial.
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
        // Starting at tooth 3 facial, 3 2 3 fill that tooth and 4 goes to tooth 4 DB.
        var dictated = Call(session, PerioTools.Stream, """{"run":[3,2,3,4],"tooth":3,"side":"facial"}""");
        Assert.True(dictated.Ok);
        Assert.Equal(4, Depth(session, 4, Site.DB));
        Assert.Equal(new Position(4, Site.B), session.ActiveHead);

        // Those sites already hold values, so without overwrite the run is refused with an error
        // naming overwrite, and nothing changes.
        var refused = Call(session, PerioTools.Stream, """{"run":[5,5,5],"tooth":3,"side":"facial"}""");
        Assert.False(refused.Ok);
        Assert.True(refused.SayIsError);
        Assert.Contains("overwrite", refused.Output);
        Assert.Equal(3, Depth(session, 3, Site.DB));

        // An overwrite correction rewrites tooth 3 but leaves the head where the new values left
        // it, at 4 B.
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
        // The lower arch begins at tooth 32, so three values fill 32 facial and the head moves to
        // 31 DB.
        var lower = Call(session, PerioTools.Stream, """{"run":[2,3,2],"arch":"lower"}""");
        Assert.True(lower.Ok);
        Assert.Equal(2, Depth(session, 32, Site.DB));
        Assert.Equal(new Position(31, Site.DB), session.ActiveHead);

        Call(session, PerioTools.SetHead, """{"type":"recession"}""");
        // In a recession pass each tooth takes one value at its mid site, so lingual 1 and 2 land
        // on 17 L and 18 L.
        var lingual = Call(session, PerioTools.Stream, """{"run":[1,2],"side":"lingual"}""");
        Assert.True(lingual.Ok, lingual.Output);
        Assert.Equal(1, session.Chart.GingivalMargin(17, Site.L));
        Assert.Equal(2, session.Chart.GingivalMargin(18, Site.L));
        Assert.False(Call(session, PerioTools.Stream, """{"run":[2],"tooth":3,"arch":"upper"}""").Ok);
    }

    [Fact]
    public void FillRepeatsUntilAToothOnBlankSites()
    {
        var session = new PerioSession();
        Call(session, PerioTools.Update, """{"tooth":2,"probing":{"B":6}}""");
        // Until 3 repeats 2 3 over blank sites of teeth 1 and 2, and the pattern keeps its place
        // across the filled 2 B: 1 DB, 1 B, 1 MB, 2 DB and 2 MB get 2, 3, 2, 3, 3 while 6 stays.
        var fill = Call(session, PerioTools.Stream, """{"run":[2,3],"until":3}""");

        Assert.True(fill.Ok);
        Assert.Equal([2, 3, 2, 3, 6, 3], new[] { 1, 2 }.SelectMany(t => Sites.OfSide(Side.Facial).Select(s => Depth(session, t, s))));
        Assert.Null(Depth(session, 3, Site.DB));
        // The fill stops before tooth 3, leaving the head at 3 DB.
        Assert.Equal(new Position(3, Site.DB), session.ActiveHead);
        // With the head at tooth 3, until 2 is refused, and so is a pass_end fill carrying a
        // rider.
        Assert.False(Call(session, PerioTools.Stream, """{"run":[2],"until":2}""").Ok);
        Assert.False(Call(session, PerioTools.Stream, """{"run":[2,{"mark":"bleeding"}],"until":"pass_end"}""").Ok);
    }

    [Fact]
    public void MarksAndFindingsRideOnTheirNumbers()
    {
        var session = new PerioSession();
        // Riders attach to the number before them: bleeding and the distal plaque both land on 1
        // DB, furcation and recession on 1 B, and mobility names tooth 2.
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
        // Tooth 6 is missing and the head starts at tooth 4 facial.
        var session = new PerioSession(missing: [6]);
        Call(session, PerioTools.SetHead, """{"tooth":4,"side":"facial"}""");
        var outcome = Call(session, PerioTools.Stream,
            """{"run":[3,{"finding":"furcation","value":1},2,{"mark":"bleeding","tooth":6},3]}""");

        // The run still succeeds: numbers are written, while the furcation on non-molar 4 and the
        // bleeding on missing 6 are skipped and reported with a note not to resend.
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
        // Starting a bleeding pass at tooth 1 facial makes bleeding the focus and writes the three
        // answers on DB, B and MB.
        var start = Call(session, PerioTools.StreamMarks, """{"type":"bleeding","tooth":1,"side":"facial","run":[true,false,true]}""");
        Assert.True(start.Ok);
        Assert.Equal(Markers.Bleeding, session.Heads.Focus);
        Assert.Equal([Markers.Bleeding, Markers.None, Markers.Bleeding], Sites.OfSide(Side.Facial).Select(s => session.Chart.MarkersAt(1, s)));
        Assert.Equal("bleeding", (string)Json(start.Output)["marks"]!["type"]!);

        // Without a type the pass resumes: true marks 2 DB, the plaque rider folds in, and the
        // bleeding box moves to 2 B.
        Assert.True(Call(session, PerioTools.StreamMarks, """{"run":[true,{"mark":"plaque"}]}""").Ok);
        Assert.Equal(Markers.Bleeding | Markers.Plaque, session.Chart.MarkersAt(2, Site.DB));
        Assert.Equal(new Position(2, Site.B), session.Heads.OfMark(Markers.Bleeding));

        // Setting the probing type ends the focus, so a typeless marks run is then ignored.
        Call(session, PerioTools.SetHead, """{"type":"probing"}""");
        Assert.Null(session.Heads.Focus);
        Assert.Contains("ignored", Call(session, PerioTools.StreamMarks, """{"run":[true]}""").Output);
        // Naming the type resumes at 2 B: false there, true at 2 MB.
        Assert.True(Call(session, PerioTools.StreamMarks, """{"type":"bleeding","run":[false,true]}""").Ok);
        Assert.Equal(Markers.Bleeding, session.Chart.MarkersAt(2, Site.MB));
        // A rider before any answer, and a bleeding rider inside a bleeding pass, are both
        // refused.
        Assert.False(Call(session, PerioTools.StreamMarks, """{"run":[{"mark":"plaque"},true]}""").Ok);
        Assert.False(Call(session, PerioTools.StreamMarks, """{"run":[true,{"mark":"bleeding"}]}""").Ok);
    }
}

public class CommandTests
{
    [Fact]
    public void UpdateWritesNamedSitesAndBatchesWriteTogether()
    {
        var session = new PerioSession();
        // The marks fold together on 14 DB, and the update leaves the head at 1 DB.
        var update = Call(session, PerioTools.Update, """{"tooth":14,"probing":{"DB":4,"B":null},"bleeding":{"DB":true},"suppuration":{"DB":true},"mobility":1}""");
        Assert.True(update.Ok);
        Assert.Equal(Markers.Bleeding | Markers.Suppuration, session.Chart.MarkersAt(14, Site.DB));
        Assert.Equal((4, 1), (Depth(session, 14, Site.DB), session.Chart.Mobility(14)));
        Assert.Equal(new Position(1, Site.DB), session.ActiveHead);
        // Refused: DB already holds 4 without overwrite, keys repeating a site in another case,
        // and furcation on non-molar 4.
        Assert.False(Call(session, PerioTools.Update, """{"tooth":14,"probing":{"DB":5}}""").Ok);
        Assert.False(Call(session, PerioTools.Update, """{"tooth":14,"probing":{"DB":3,"db":3}}""").Ok);
        Assert.False(Call(session, PerioTools.Update, """{"tooth":4,"furcation":{"B":1}}""").Ok);

        // Within one turn each ExecuteAll list is all or nothing: tooth 40 refuses the whole
        // second batch with a single outcome, so tooth 3 gets no calculus.
        session.BeginTurn("batch");
        var batch = PerioTools.ExecuteAll(session, PerioTools.Update, [Json("""{"tooth":3,"plaque":{"B":true}}"""), Json("""{"tooth":5,"plaque":{"L":true}}""")]);
        var refused = PerioTools.ExecuteAll(session, PerioTools.Update, [Json("""{"tooth":3,"calculus":{"B":true}}"""), Json("""{"tooth":40,"plaque":{"L":true}}""")]);
        // Two updates on the same site fold their marks, giving plaque and calculus at 6 B.
        PerioTools.ExecuteAll(session, PerioTools.Update, [Json("""{"tooth":6,"plaque":{"B":true}}"""), Json("""{"tooth":6,"calculus":{"B":true}}""")]);
        session.EndTurn();
        Assert.Equal(Markers.Plaque | Markers.Calculus, session.Chart.MarkersAt(6, Site.B));
        Assert.Equal(2, batch.Count);
        Assert.All(batch, o => Assert.Single(o.Changes));
        Assert.Equal(Markers.Plaque, session.Chart.MarkersAt(5, Site.L));
        Assert.False(Assert.Single(refused).Ok);
        Assert.Equal(Markers.Plaque, session.Chart.MarkersAt(3, Site.B));
    }

    [Fact]
    public void SetHeadMovesByToothSideAndType()
    {
        var session = new PerioSession();
        // Naming only a tooth puts the head at its DB site.
        Assert.True(Call(session, PerioTools.SetHead, """{"tooth":5}""").Ok);
        Assert.Equal(new Position(5, Site.DB), session.ActiveHead);
        Assert.False(Call(session, PerioTools.SetHead, """{"tooth":3}""").Ok);
        // With the lingual side named, tooth 3 starts at ML.
        Assert.True(Call(session, PerioTools.SetHead, """{"tooth":3,"side":"lingual"}""").Ok);
        Assert.Equal(new Position(3, Site.ML), session.ActiveHead);
        // Switching to mgj moves the head to 1 B and records a pass since probing.
        Assert.True(Call(session, PerioTools.SetHead, """{"type":"mgj"}""").Ok);
        Assert.Equal((Measure.Mgj, new Position(1, Site.B)), (session.ActiveMeasure, session.ActiveHead!.Value));
        Assert.True(session.Heads.PassSinceProbing);
        // Refused: mgj with tooth 3 lingual, and site given together with side.
        Assert.False(Call(session, PerioTools.SetHead, """{"type":"mgj","tooth":3,"side":"lingual"}""").Ok);
        Assert.False(Call(session, PerioTools.SetHead, """{"tooth":3,"site":"B","side":"facial"}""").Ok);
    }

    [Fact]
    public void SetHeadInAYesNoPassMovesTheBox()
    {
        var session = new PerioSession();
        // Nine values fill teeth 1 to 3 facial, leaving the probing head at 4 DB.
        Call(session, PerioTools.Stream, """{"run":[3,2,3,2,2,2,3,3,3]}""");
        Call(session, PerioTools.StreamMarks, """{"type":"bleeding","tooth":1,"side":"facial","run":[]}""");
        // During a marks pass SetHead moves only the marks box, here to 2 DB, while the probing
        // head stays at 4 DB.
        var moved = Call(session, PerioTools.SetHead, """{"tooth":2}""");
        Assert.True(moved.Ok);
        Assert.Equal(new Position(2, Site.DB), session.Heads.OfMark(Markers.Bleeding));
        Assert.Equal(new Position(4, Site.DB), session.Heads.Probing);
        Assert.Contains("box moved", moved.Output);
    }

    [Fact]
    public void SkipToothPassesTheToothThisPassOnly()
    {
        var session = new PerioSession();
        // Tooth 2 is refused while the head is on tooth 1; skipping tooth 1 moves the head to 2 DB
        // without charting it missing.
        Assert.False(Call(session, PerioTools.SkipTooth, """{"tooth":2}""").Ok);
        var skipped = Call(session, PerioTools.SkipTooth, """{"tooth":1}""");
        Assert.True(skipped.Ok);
        Assert.Equal(new Position(2, Site.DB), session.ActiveHead);
        Assert.False(session.Chart.IsMissing(1));
        Assert.Contains("1 missing", skipped.Target!.Aims);
    }

    [Fact]
    public void MarkMissingSkipsTeethWithoutValues()
    {
        var session = new PerioSession();
        Call(session, PerioTools.Stream, """{"run":[3,2,3]}""");
        // The repeated 2 is dropped, and with tooth 2 missing the head moves on from 2 DB to 3 DB.
        var marked = Call(session, PerioTools.MarkMissing, """{"teeth":[2,4,2]}""");
        Assert.True(marked.Ok);
        Assert.Equal("[2,4]", Json(marked.Output)["missing"]!.ToJsonString());
        Assert.Equal(new Position(3, Site.DB), session.ActiveHead);

        // Tooth 1 has readings, so the whole call is refused and tooth 5 stays unmarked.
        var refused = Call(session, PerioTools.MarkMissing, """{"teeth":[1,5]}""");
        Assert.False(refused.Ok);
        Assert.Equal("Tooth 1 has readings, so it can't be skipped.", refused.Say);
        Assert.False(session.Chart.IsMissing(5));
        Assert.True(Call(session, PerioTools.MarkMissing, """{"teeth":[2],"missing":false}""").Ok);
        Assert.False(session.Chart.IsMissing(2));
    }

    [Fact]
    public void UndoTakesBackATurnAndRedoPutsItBack()
    {
        var session = new PerioSession();
        Call(session, PerioTools.Stream, """{"run":[3,2,3]}""");
        // A value typed outside the tools at 1 MB is not part of the turn, so undo clears DB and
        // B, keeps the typed 6, reports it as left_alone and puts the head back at 1 DB.
        session.Outside(new OutsideAction.Typed(new CellKey(1, Field.Probing, Site.MB), 6));

        var undo = Call(session, PerioTools.UndoTool);
        Assert.True(undo.Ok);
        Assert.Equal((null, null, 6), (Depth(session, 1, Site.DB), Depth(session, 1, Site.B), Depth(session, 1, Site.MB)));
        Assert.Equal(new Position(1, Site.DB), session.ActiveHead);
        Assert.Contains("left_alone", undo.Output);

        // Redo restores the run and the head at 2 DB; a second redo has nothing left and fails.
        Assert.True(Call(session, PerioTools.RedoTool).Ok);
        Assert.Equal(3, Depth(session, 1, Site.DB));
        Assert.Equal(new Position(2, Site.DB), session.ActiveHead);
        Assert.False(Call(session, PerioTools.RedoTool).Ok);
    }

    [Fact]
    public void ClearEmptiesAKindInTheExamOrOnTheSide()
    {
        var session = new PerioSession();
        Call(session, PerioTools.Stream, """{"run":[3,{"mark":"bleeding"},2,3]}""");
        Call(session, PerioTools.Update, """{"tooth":20,"bleeding":{"B":true},"plaque":{"B":true}}""");
        // Side clears bleeding on the current side, upper facial, so 1 DB loses it while tooth 20
        // keeps its marks.
        var side = Call(session, PerioTools.Clear, """{"what":"bleeding","where":"side"}""");
        Assert.Equal("Cleared the bleeding on the upper facial.", side.Say);
        Assert.Equal(Markers.None, session.Chart.MarkersAt(1, Site.DB));
        Assert.Equal(Markers.Bleeding | Markers.Plaque, session.Chart.MarkersAt(20, Site.B));

        // Clearing all empties the chart and returns the head to 1 DB; clearing a kind with no
        // values says so, and an unknown kind is refused.
        var all = Call(session, PerioTools.Clear, """{"what":"all"}""");
        Assert.Equal("Cleared everything.", all.Say);
        Assert.False(session.Chart.HasValues);
        Assert.Equal(new Position(1, Site.DB), session.ActiveHead);
        Assert.Equal("Nothing to clear: no depths.", Call(session, PerioTools.Clear, """{"what":"depths"}""").Say);
        Assert.False(Call(session, PerioTools.Clear, """{"what":"gums"}""").Ok);
    }

    [Fact]
    public void ChartDataReadsTeethAndShares()
    {
        var session = new PerioSession(missing: [16]);
        Call(session, PerioTools.Stream, """{"run":[5,{"mark":"bleeding"},2,3]}""");
        Call(session, PerioTools.Update, """{"tooth":1,"recession":{"DB":2}}""");

        // CAL 7 at 1 DB is the probing depth 5 plus the recession 2.
        var whole = Json(Call(session, PerioTools.GetChartData).Output);
        Assert.Equal(7, (int)whole["teeth"]!["1"]!["cal"]!["DB"]!);
        Assert.True((bool)whole["teeth"]!["1"]!["bleeding"]!["DB"]!);
        Assert.Equal(33, (int)whole["percent_sites"]!["bleeding"]!);
        Assert.Equal("[16]", whole["missing"]!.ToJsonString());
        // Asking for tooth 2, which has no data, gives an empty teeth object and no percentages;
        // tooth 0 is refused.
        var some = Json(Call(session, PerioTools.GetChartData, """{"teeth":[2]}""").Output);
        Assert.Empty(some["teeth"]!.AsObject());
        Assert.Null(some["percent_sites"]);
        Assert.False(Call(session, PerioTools.GetChartData, """{"teeth":[0]}""").Ok);
    }

    [Fact]
    public void MessagesNoActionAndTheHostsActions()
    {
        var session = new PerioSession();
        // The message is trimmed, the error level sets SayIsError, and the output is just ok; an
        // unknown level is refused.
        var message = Call(session, PerioTools.ShowMessage, """{"level":"error","message":" Say tooth 3 again. "}""");
        Assert.Equal(("Say tooth 3 again.", true, "{\"ok\":true}"), (message.Say, message.SayIsError, message.Output));
        Assert.False(Call(session, PerioTools.ShowMessage, """{"level":"loud","message":"x"}""").Ok);
        Assert.True(Call(session, PerioTools.NoAction, """{"reason":"chat"}""").Ok);
        // Finish and Submit hand an action to the host, while NoAction hands none.
        Assert.Equal(HostAction.Finish, Call(session, PerioTools.Finish).HostAction);
        Assert.Equal(HostAction.Submit, Call(session, PerioTools.Submit).HostAction);
        Assert.Null(Call(session, PerioTools.NoAction).HostAction);
    }

    [Fact]
    public void UnknownToolsAndUnreadableArgumentsAreRefused()
    {
        var session = new PerioSession();
        var unknown = Call(session, "jump", "{}");
        Assert.False(unknown.Ok);
        Assert.Contains("There is no tool named jump", unknown.Output);
        var unread = Call(session, PerioTools.Stream, "{\"run\":[3,");
        Assert.False(unread.Ok);
        Assert.Contains("not valid JSON", unread.Output);
        Assert.Null(unread.Target);
        // Executing without an open turn throws, unlike Perio.Call, which begins one.
        Assert.Throws<InvalidOperationException>(() => PerioTools.Execute(session, PerioTools.NoAction, "{}"));
        Assert.Equal(14, PerioTools.Definitions().Count);
        Assert.Equal("other", PerioTools.ClosedName("jump"));
    }

    [Fact]
    public void RunsAreHeldAgainstTheWords()
    {
        // StreamValues keeps only a run's numbers, dropping riders, and gives null for non-number
        // items, an empty run or bad JSON.
        Assert.Equal([3, 2, 4], PerioTools.StreamValues("""{"run":[3,{"mark":"bleeding"},2,4]}"""));
        Assert.Null(PerioTools.StreamValues("""{"run":[3,"x"]}"""));
        Assert.Null(PerioTools.StreamValues("""{"run":[]}"""));
        Assert.Null(PerioTools.StreamValues("not json"));
        // True when a rider comes before the last number, false when riders trail.
        Assert.True(PerioTools.HasRiderBeforeLastNumber("""{"run":[3,{"mark":"bleeding"},2]}"""));
        Assert.False(PerioTools.HasRiderBeforeLastNumber("""{"run":[3,2,{"mark":"bleeding"}]}"""));

        var session = new PerioSession();
        // Spoken 3 2 4 against sent 3 2: the refusal quotes what the clinician said, writes
        // nothing, and aims at the check and at 1 MB, the site of the unsent third number.
        var refused = PerioTools.RefuseRun(session, """{"run":[3,{"mark":"bleeding"},2]}""", [3, 2, 4], [3, 2]);
        Assert.False(refused.Ok);
        Assert.Contains("the clinician said 3 numbers (3 2 4)", refused.Output);
        Assert.Contains(PerioTools.HeldAgainstTheWords, refused.Target!.Aims);
        Assert.Contains("1 probing MB", refused.Target.Aims);
        // When the counts match, a rider before the last number is refused with advice to put
        // riders after all the numbers.
        Assert.Contains("after all the numbers", PerioTools.RefuseRun(session, """{"run":[3,{"mark":"bleeding"},2]}""", [3, 2], [3, 2]).Output);
        Assert.Null(Depth(session, 1, Site.DB));
    }
}
