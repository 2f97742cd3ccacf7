/*
 * Checks how LocalCall.Read turns spoken words into one tool call, tagged with the LocalRule that
 * claimed them, and when it claims nothing. Tests build a session, sometimes stream a run first so
 * the words have a place to land, and compare the claimed tool and arguments exactly. The last
 * test drives the SpokenRun word helpers directly: fillers, numbers, retakes, findings, marks and
 * missing teeth.
 */
using BrideTro.Perio;
using static BrideTro.Perio.Tests.Perio;

namespace BrideTro.Perio.Tests;

public class ReaderTests
{
    /// <summary>
    /// Arguments are compared as serialized JSON text, so key order and number form must match
    /// exactly. The call is returned so a test can execute it or read its further Calls.
    /// </summary>
    private static LocalCall Claims(PerioSession session, string words, LocalRule rule, string tool, string arguments, string? previous = null)
    {
        var call = LocalCall.Read(words, session, out bool faulted, previous);
        Assert.False(faulted);
        Assert.NotNull(call);
        Assert.Equal((rule, tool), (call.Rule, call.Tool));
        Assert.Equal(arguments, call.Arguments.ToJsonString());
        return call;
    }

    /// <summary>A session whose last run ended the first quadrant: teeth 1 to 6 missing, 7 and 8 probed facially.</summary>
    private static PerioSession StretchDone()
    {
        var session = new PerioSession(missing: [1, 2, 3, 4, 5, 6]);
        // Six values are three facial sites on each of teeth 7 and 8, because the head passes over
        // missing teeth 1 to 6.
        Call(session, PerioTools.Stream, """{"run":[3,2,3,3,2,3]}""");
        return session;
    }

    [Fact]
    public void NumbersStreamAtTheHead()
    {
        var session = new PerioSession();
        // Fillers such as Um and the bracketed cough drop out, and spoken three reads as 3.
        Claims(session, "Um, three 2 [cough] three.", LocalRule.Numbers, PerioTools.Stream, """{"run":[3,2,3]}""");
        Call(session, PerioTools.SetHead, """{"type":"recession"}""");
        // Once recession is the head's measure, minus 1 and -2 read as negatives; WordRules shows
        // OnlyNumbers refusing minus 1 when signs are off.
        Claims(session, "minus 1, 2, -2", LocalRule.Numbers, PerioTools.Stream, """{"run":[-1,2,-2]}""");
    }

    [Fact]
    public void AroundStreamsTheNumbersAfterTheMove()
    {
        var session = new PerioSession();
        Claims(session, "around to the lingual, 3 2 3", LocalRule.Around, PerioTools.Stream, """{"run":[3,2,3]}""");
        // Around followed by a tooth number or range is left unclaimed.
        Assert.Null(LocalCall.Read("around 2 to 5", session));
        Assert.Null(LocalCall.Read("around 12 2 3", session));
    }

    [Fact]
    public void AMarkWordLandsOnTheRunsLead()
    {
        var session = new PerioSession();
        Assert.Null(LocalCall.Read("bleeding", session));
        Call(session, PerioTools.Stream, """{"run":[3,2,3]}""");
        // Run [3,2,3] wrote tooth 1 DB, B and MB, and both marks land together on MB, the last of
        // those sites.
        var call = Claims(session, "bleeding and pus", LocalRule.MarkWord, PerioTools.Update, """{"tooth":1,"bleeding":{"MB":true},"suppuration":{"MB":true}}""");
        Call(session, call.Tool, call.Arguments.ToJsonString());
        Assert.Equal(Markers.Bleeding | Markers.Suppuration, session.Chart.MarkersAt(1, Site.MB));
    }

    [Fact]
    public void CorrectionsRetakeTheRunOrTheTooth()
    {
        var session = new PerioSession();
        // Actually replaces the run's last number, so 3 2 4 becomes 3 2 3.
        Claims(session, "3 2 4, actually 3", LocalRule.TakeBackRun, PerioTools.Stream, """{"run":[3,2,3]}""");
        Call(session, PerioTools.Stream, """{"run":[4,3,5]}""");
        // Tooth 1 now holds 4 3 5, so the retake rewrites its three facial sites with overwrite
        // set.
        var call = Claims(session, "sorry, it's 3 2 4", LocalRule.TakeBackTooth, PerioTools.Update, """{"tooth":1,"probing":{"DB":3,"B":2,"MB":4},"overwrite":true}""");
        var corrected = Call(session, call.Tool, call.Arguments.ToJsonString());
        Assert.True(corrected.Ok);
        // Aims cover the tooth, its probing, each named site and each count from n=1 to n=3.
        Assert.True(corrected.Target!.Aims.SetEquals(["1", "1 probing", "1 probing DB", "1 probing B", "1 probing MB", "1 probing n=1", "1 probing n=2", "1 probing n=3"]));
        Assert.Equal(4, Depth(session, 1, Site.MB));
        Assert.Null(LocalCall.Read("make that 3 2 4 5", session));
    }

    [Fact]
    public void MissingTeethAreMarked()
    {
        var session = new PerioSession();
        // The range 5-7 expands to 5, 6 and 7, and spoken twenty eight joins as 28.
        Claims(session, "not present 5-7 and twenty eight", LocalRule.Missing, PerioTools.MarkMissing, """{"teeth":[5,6,7,28]}""");
        Claims(session, "1, 16 are missing", LocalRule.Missing, PerioTools.MarkMissing, """{"teeth":[1,16]}""");
        Assert.Null(LocalCall.Read("missing 33", session));
        // When depth numbers share the phrase with a missing tooth, neither reading is claimed.
        Assert.Null(LocalCall.Read("3 2 3, 5 is missing", session));
        Assert.Null(LocalCall.Read("3 2 5 is missing", session));
    }

    [Fact]
    public void PassesNamedOnceAStretchEnds()
    {
        var session = new PerioSession();
        Assert.Null(LocalCall.Read("full mouth bleeding", session));
        session = StretchDone();
        // Naming a marks pass yields StreamMarks with the pass type and an empty run.
        var pass = Claims(session, "full mouth bleeding", LocalRule.MarkPass, PerioTools.StreamMarks, """{"type":"bleeding","run":[]}""");
        Claims(session, "back to kg", LocalRule.MeasurePass, PerioTools.SetHead, """{"type":"mgj"}""");
        Assert.Null(LocalCall.Read("for bleeding and plaque", session));
        session.BeginTurn("pass");
        Assert.All(PerioTools.ExecuteAll(session, pass.Tool, pass.Calls), o => Assert.True(o.Ok, o.Output));
        session.EndTurn();
        // Teeth 1 to 6 are missing, so the bleeding box starts at 7 DB and bleeding becomes the
        // focus.
        Assert.Equal((Markers.Bleeding, new Position(7, Site.DB)), (session.Heads.Focus, session.Heads.Bleeding));
    }

    [Fact]
    public void FindingsAreRecordedOnTheirTooth()
    {
        var session = new PerioSession();
        Call(session, PerioTools.Stream, """{"run":[3,2,3]}""");
        // With no tooth named, the finding goes to tooth 1, the run's tooth, at its mid facial
        // site B.
        Claims(session, "furcation 2", LocalRule.Finding, PerioTools.Update, """{"tooth":1,"furcation":{"B":2}}""");
        Claims(session, "mobility 1 on 14", LocalRule.Finding, PerioTools.Update, """{"tooth":14,"mobility":1}""");
        // Distal on the facial side resolves to DB, and minus 2 stays negative for recession.
        Claims(session, "recession minus 2 on 2 distal", LocalRule.Finding, PerioTools.Update, """{"tooth":2,"recession":{"DB":-2}}""");
        Assert.Null(LocalCall.Read("furcation 2 on 5", session));
        Call(session, PerioTools.Stream, """{"run":[2]}""");
        Assert.Null(LocalCall.Read("for 3 furcation 2", session));
    }

    [Fact]
    public void ARunAndItsFindingInOneBreath()
    {
        var session = new PerioSession();
        // The finding said after the numbers rides at the end of the same run instead of becoming
        // a second call.
        var call = Claims(session, "3 2 4, furcation 1", LocalRule.RunFinding, PerioTools.Stream, """{"run":[3,2,4,{"finding":"furcation","value":1}]}""");
        Assert.True(Call(session, call.Tool, call.Arguments.ToJsonString()).Ok);
        Assert.Equal(1, session.Chart.Furcation(1, Site.B));
    }

    [Fact]
    public void ForReadsAsFourOnlyWhenTheRunClosesATooth()
    {
        var session = new PerioSession();
        // Between two numbers, for completes three sites and reads as 4.
        Claims(session, "3 for 3", LocalRule.ForFour, PerioTools.Stream, """{"run":[3,4,3]}""");
        Assert.Null(LocalCall.Read("3 for", session));
    }

    [Fact]
    public void MarksOnNamedSitesAndCarriedOn()
    {
        var session = new PerioSession();
        Call(session, PerioTools.Stream, """{"run":[3,2,3,2,2,2]}""");
        // One utterance yields one Update per tooth; tooth 2's call is checked on the next line.
        var call = Claims(session, "bleeding on 1 distal and 2 mesiobuccal, plaque 2 MB", LocalRule.MarkSites, PerioTools.Update, """{"tooth":1,"bleeding":{"DB":true}}""");
        // Bleeding and plaque named on the same site of tooth 2 merge into one call.
        Assert.Equal("""{"tooth":2,"bleeding":{"MB":true},"plaque":{"MB":true}}""", call.Calls[1].ToJsonString());
        // With previous words given, and also carries the last mark said, plaque, to 2 mid, which
        // is site B.
        Claims(session, "and also 2 mid", LocalRule.MarkCarry, PerioTools.Update, """{"tooth":2,"plaque":{"B":true}}""", previous: "bleeding on 1 distal, plaque 2 MB");
        Assert.Null(LocalCall.Read("bleeding on 3 distal", session));
        Assert.Null(LocalCall.Read("and also 2 lingual", session, out _, "bleeding on 1 distal"));
    }

    [Fact]
    public void AnswersNothingAndDeclining()
    {
        var session = new PerioSession();
        Claims(session, "Yes, no... yeah", LocalRule.Answers, PerioTools.StreamMarks, """{"run":[true,false,true]}""");
        Claims(session, "okay, thank you", LocalRule.Nothing, PerioTools.NoAction, """{"reason":"Nothing to chart."}""");
        // A question is declined without a fault, while null words set faulted.
        Assert.Null(LocalCall.Read("what is the deepest pocket on 3", session, out bool faulted));
        Assert.False(faulted);
        Assert.Null(LocalCall.Read(null!, session, out faulted));
        Assert.True(faulted);
        Assert.Equal("fault", LocalCall.Word(LocalRule.Fault));
    }

    [Fact]
    public void WordRules()
    {
        // Fillers and noise tokens in brackets are removed, leaving only the spoken words.
        Assert.Equal("one three", SpokenRun.WithoutFillers("Um, one (noise) uh three <unk>"));
        Assert.Equal([3, 12, 20, 28, 4], SpokenRun.OnlyNumbers("three twelve 20 twenty-eight 4", false));
        Assert.Null(SpokenRun.OnlyNumbers("minus 1", false));
        Assert.Null(SpokenRun.OnlyNumbers("", false));
        // With signs on, negative flips the sign and plus keeps it.
        Assert.Equal([-1, 2, 1], SpokenRun.OnlyNumbers("negative one, plus 2, 1", true));
        Assert.Equal([1, 2, 3], SpokenRun.OnlyNumbers("1-2-3", false));
        // A number too large for an int makes the whole reading null.
        Assert.Null(SpokenRun.OnlyNumbers("3-99999999999", false));
        // After no, only the numbers that follow are kept: 4 5 6.
        var retake = SpokenRun.Corrected("3 2 no 4 5 6")!;
        Assert.Equal([4, 5, 6], retake.Run);
        Assert.Equal(0, retake.NumberHeard);
        Assert.Null(SpokenRun.Corrected("no"));
        Assert.Equal(new SpokenRun.SpokenFinding("furcation", 2, null, 14, true), SpokenRun.Finding("furcation grade 2 for 14"));
        Assert.Equal(Markers.Bleeding | Markers.Calculus, SpokenRun.OnlyMarks("bop and tartar"));
        Assert.Equal(Markers.None, SpokenRun.OnlyMarks("bleeding there"));
        Assert.Equal(Measure.Recession, SpokenRun.ForMeasure("full mouth recession"));
        Assert.Null(SpokenRun.ForMeasure("recession 2"));
        Assert.True(SpokenRun.NamesSide("on the palatal") && SpokenRun.SaysMark("some pus"));
        // Through gives an inclusive range: 3 through 6 is 3, 4, 5 and 6.
        Assert.Equal([3, 4, 5, 6], SpokenRun.MissingTeeth("teeth 3 through 6 missing"));
    }
}
