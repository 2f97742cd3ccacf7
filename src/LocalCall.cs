using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace BrideTro.Perio;

/// <summary>A call the deterministic reader resolved from the words alone: the rule that
/// matched, the tool it calls, and one argument object per call.</summary>
/// <remarks>Reading never changes state. Faulting on unusual words lets the model take the
/// turn instead — the escape hatch must never make the voice worse.</remarks>
public sealed record LocalCall(LocalRule Rule, string Tool, IReadOnlyList<JsonObject> Calls)
{
    /// <summary>A rule that resolves to one call.</summary>
    public LocalCall(LocalRule rule, string tool, JsonObject arguments)
        : this(rule, tool, [arguments]) { }

    /// <summary>
    /// Every rule except MarkSites builds exactly one call, so for those the first entry is the
    /// whole answer.
    /// </summary>
    public JsonObject Arguments => Calls[0];

    /// <summary>The word every instrument already speaks about this rule.</summary>
    public static string Word(LocalRule rule) => rule switch
    {
        LocalRule.Numbers => "numbers",
        LocalRule.MarkWord => "mark_word",
        LocalRule.TakeBackRun => "take_back_run",
        LocalRule.TakeBackTooth => "take_back_tooth",
        LocalRule.Answers => "answers",
        LocalRule.Missing => "missing",
        LocalRule.MarkPass => "mark_pass",
        LocalRule.Restart => "restart",
        LocalRule.MeasurePass => "measure_pass",
        LocalRule.Finding => "finding",
        LocalRule.RunFinding => "run_finding",
        LocalRule.Around => "around",
        LocalRule.Nothing => "nothing",
        LocalRule.ForFour => "for_four",
        LocalRule.MarkSites => "mark_sites",
        LocalRule.MarkCarry => "mark_carry",
        LocalRule.Fault => "fault",
        _ => "other",
    };

    /// <summary>Reads <paramref name="words"/> as one call, or returns null when the reader
    /// is out of its depth (the model takes the turn). A spidery read never surfaces as an
    /// exception: the faulted flag sends the turn to the model instead of closing the voice —
    /// the escape hatch must never make the voice worse.</summary>
    public static LocalCall? Read(string words, PerioSession exam, out bool faulted, string? previous = null)
    {
        // Set before the try so the out flag holds a value on every return path, including the
        // normal one.
        faulted = false;
        try
        {
            return ReadRules(words, exam, previous);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            faulted = true;
            return null;
        }
    }

    /// <summary>Reads <paramref name="words"/> as one call, or returns null when the reader
    /// is out of its depth (the model takes the turn).</summary>
    public static LocalCall? Read(string words, PerioSession exam) => Read(words, exam, out _);

    /// <summary>
    /// The rules run in a fixed order and the first match wins, so moving a check changes which
    /// reading claims words that several rules could accept.
    /// </summary>
    private static LocalCall? ReadRules(string words, PerioSession exam, string? previous)
    {
        // Sound and acoustic artifacts the mic writes around the words must not shape the
        // parse — a filler's 'one' is not a claimed mark ("Um, one").
        words = SpokenRun.WithoutFillers(words);

        // Recession's legitimate +/− range probing cannot stretch the same way — a run
        // chart is the way this reader claims the gums when the focus is still on recession.
        bool chartGums = exam.ActiveMeasure == Measure.Recession && exam.Heads.Focus == null;
        // Checked first, so a plain run of numbers always wins over the around, mark and
        // correction readings below.
        var run = SpokenRun.OnlyNumbers(words, chartGums);
        if (run != null)
            return new LocalCall(LocalRule.Numbers, "stream_perio", new JsonObject { ["run"] = Numbers(run) });

        bool probing = exam.ActiveMeasure == Measure.Probing && exam.Heads.Focus == null;
        if (probing)
        {
            // Only probing goes around 1-2-3, and only with values nine or smaller
            // ('around 2 to 5' — better never than mistaken).
            if (SpokenRun.AroundTo(words) is { } around && exam.Heads.Probing is { } head)
            {
                // The text after the move is read with the range flag off, so only the plain values
                // after 'around' count.
                var values = SpokenRun.OnlyNumbers(around.Text, false);
                if (values != null && values.All(v => v <= 9))
                    return new LocalCall(LocalRule.Around, "stream_perio", new JsonObject { ["run"] = Numbers(values) });
            }
        }

        var marks = SpokenRun.OnlyMarks(words);
        if (marks != Markers.None && exam.RunLead is { } lead && exam.Heads.Focus == null)
        {
            // A bare mark lands on the run's lead cell.
            JsonObject arguments = new JsonObject { ["tooth"] = lead.Tooth };
            // Every flag the words carried gets its own key, each holding the lead's single site
            // set to true.
            foreach (var (name, flag) in PerioNames.MarkerFlags.Where(m => marks.HasFlag(m.Flag)))
                arguments[name] = new JsonObject { [Sites.Name(lead.Site)] = true };
            return new LocalCall(LocalRule.MarkWord, "update_perio", arguments);
        }

        if (SpokenRun.Corrected(words) is { } retake && exam.ActiveMeasure == Measure.Probing
            && exam.Heads.Focus == null)
        {
            // With no numbers heard at the end, the whole corrected run is streamed again from the
            // head.
            if (retake.NumberHeard == 0)
                return new LocalCall(LocalRule.TakeBackRun, "stream_perio",
                    new JsonObject { ["run"] = Numbers(retake.Run) });

            // The last numbers of the run retake the run's last cells — a one-tooth
            // span in the direction just charted.
            if (retake.NumberHeard == retake.Run.Count && exam.LastProbed(retake.NumberHeard) is { } span
                && span.Select(s => s.Tooth).Distinct().Count() == 1)
            {
                var depths = new JsonObject();
                for (var i = 0; i < span.Count; i++) depths[Sites.Name(span[i].Site)] = retake.Run[i];
                return new LocalCall(LocalRule.TakeBackTooth, "update_perio",
                    new JsonObject { ["tooth"] = span[0].Tooth, ["probing"] = depths, ["overwrite"] = true });
            }

            // A correction that fits neither shape stops here and goes to the model; it never
            // falls through to the later rules.
            return null;
        }

        // A keyword engine writes exactly what a dentist says about missing teeth —
        // 'missing 5', 'not present 5-8' — so the local voice must claim the same
        // words, or a cache miss sends a fixed sentence through the slow model.
        var missing = SpokenRun.MissingTeeth(words);
        if (missing != null)
            return new LocalCall(LocalRule.Missing, "mark_missing",
                new JsonObject { ["teeth"] = new JsonArray(missing.Select(t => (JsonNode?)t).ToArray()) });

        // 'Full mouth' reads as the pass; a measure pass follows the head.
        var pass = SpokenRun.ForMarks(words);
        if (pass != Markers.None && exam.Heads.Focus == null && StretchEnded(exam))
        {
            var markers = PerioNames.MarkerFlags.Where(m => pass.HasFlag(m.Flag)).ToList();
            // Only a pass naming exactly one marker is claimed; two markers in one breath go to
            // the model.
            if (markers.Count == 1)
                return new LocalCall(LocalRule.MarkPass, "stream_marks",
                    new JsonObject { ["type"] = markers[0].Name, ["run"] = new JsonArray() });
        }

        // A measure pass — 'full mouth mobility' — sets the head to that measure.
        // The 'full mouth' is optional; the measure name alone reads the same pass
        // (a dentist says 'mobility', hears nothing, and says it again). Refused
        // while a dictated run is in flight.
        if (SpokenRun.ForMeasure(words) is { } measure && exam.Heads.Focus == null && StretchEnded(exam))
        {
            // Also refused while a focus is set or before any run has been said, the same guard as
            // the marker pass.
            return new LocalCall(LocalRule.MeasurePass, "set_head", new JsonObject { ["type"] = PerioNames.Of(measure) });
        }

        if (probing)
        {
            // A finding means 'record this grade' or 'record the rest of the mouth as
            // this' — the mouth's own vocabulary within a stretch.
            if (SpokenRun.Finding(words) is { } said)
                return FindingCall(said, exam);

            // A head value and its measure's finding in one breath — 'four, furcation 1' —
            // the run's number closes the turn and the finding rides on that cell.
            if (SpokenRun.RunThenFinding(words) is { } runFinding)
                return new LocalCall(LocalRule.RunFinding, "stream_perio", new JsonObject
                {
                    ["run"] = new JsonArray(runFinding.Run.Select(v => (JsonNode?)v).Concat(new JsonNode?[] { Rider(runFinding.Then) }).ToArray()),
                });

            // A measure's own numbers get a marked table: which teeth, which numbers,
            // so they cannot land on the wrong teeth or in the wrong side's direction.
            // The reading must mean what the stream's 'for 4' means, so it applies only
            // when the run's last cell closes the current probing stretch; otherwise
            // the words stay with the model.
            if (SpokenRun.WithForAsFour(words) is { } numbers && EndsOnTooth(exam, numbers.Count))
                return new LocalCall(LocalRule.ForFour, "stream_perio", new JsonObject { ["run"] = Numbers(numbers) });

            // Clauses that read but fail the site checks return null here and move on to the carry
            // rule below.
            if (SpokenRun.MarkSites(words) is { } clauses && MarkSitesCall(clauses, exam) is { } sited)
                return sited;

            // 'and also' carrying the previous turn's marks on to these words. A turn
            // that says a mark or names a side is a new mark, not a continuation.
            if (previous != null && !SpokenRun.SaysMark(words) && !SpokenRun.NamesSide(words)
                && SpokenRun.MarkSitesAfter(SpokenRun.WithoutFillers(previous), words) is { } carried
                && MarkSitesCall(carried, exam) is { } carriedCall)
                return carriedCall with { Rule = LocalRule.MarkCarry };
        }

        var answers = SpokenRun.Answers(words);
        if (answers != null)
            return new LocalCall(LocalRule.Answers, "stream_marks",
                new JsonObject { ["run"] = new JsonArray(answers.Select(a => (JsonNode?)a).ToArray()) });

        // Last, so the 'nothing' reading only applies when no charting reading matched the words.
        if (SpokenRun.SaysNothing(words))
            return new LocalCall(LocalRule.Nothing, "no_action", new JsonObject { ["reason"] = "Nothing to chart." });

        return null;
    }

    // A finding rides beside its scalar inside one run's buffer, so the deterministic
    // DTO needs it typed the same way the model's emission carries it.
    private static JsonObject Rider(SpokenRun.SpokenFinding finding)
    {
        var rider = new JsonObject { ["finding"] = finding.Kind, ["value"] = finding.Value };
        if (finding.Site is { } named) rider["site"] = named;
        return rider;
    }

    /// <summary>A recorded grade. The tooth comes from the words, then a tooth already said,
    /// then the active run. The cell is the run's lead when the tooth came from the run, else
    /// the middle site of the tooth's charting side. No side or no accepted reading → null,
    /// and the model takes the turn.</summary>
    private static LocalCall? FindingCall(SpokenRun.SpokenFinding said, PerioSession exam)
    {
        // A 'for' finding applies only while the probing head sits at a tooth's start.
        if (said.For && !ProbeAtToothStart(exam)) return null;

        // The run lead is used only when neither the words nor an earlier tooth gives one, so the
        // cell is the lead only in that case.
        Position? lead = said.Tooth == null && exam.FindingTooth == null ? exam.RunLead : null;
        if ((said.Tooth ?? exam.FindingTooth ?? lead?.Tooth) is not { } tooth) return null;

        var field = PerioRun.Findings.First(f => f.Kind == said.Kind).Field;
        Position? at = lead;
        // With a named tooth the cell falls back to the middle site of its charting side; a tooth
        // with no charting side yields null.
        if (at == null && exam.ChartingSide(tooth) is { } side) at = new Position(tooth, Sites.Mid(side));
        if (at is not { } cell) return null;

        // 'Recorded' should mean measured: route the intent through the settled stream so
        // a missing or marked cell lands elsewhere — or vanishes as nowhere — instead of
        // sitting in the chart as a bare number no probe ever graded.
        if (PerioRun.Intended(new(said.Kind, field, said.Value, said.Site, null), cell) is not ([var onlyCell], null))
            return null;
        var arguments = new JsonObject { ["tooth"] = onlyCell.Tooth };
        // Mobility is one value per tooth, so it is written bare; every other finding is keyed by
        // the settled cell's site.
        arguments[said.Kind] = field == Field.Mobility ? said.Value : new JsonObject { [Sites.Name(onlyCell.Site)] = said.Value };
        return new LocalCall(LocalRule.Finding, "update_perio", arguments);
    }

    private static JsonArray Numbers(IEnumerable<int> run) => new(run.Select(v => (JsonNode?)v).ToArray());

    /// <summary>The <paramref name="count"/> cells starting at the probing head close a
    /// stretch: the cell after them lies on another tooth or side, or the path ends there —
    /// the exact shape the stream reads 'for COUNT' against, so the local reading never
    /// means something else.</summary>
    private static bool EndsOnTooth(PerioSession exam, int count)
    {
        if (!(ProbeAtToothStart(exam) && exam.Heads.Probing is { } head)) return false;
        var cells = PerioNavigator.Path(Measure.Probing, exam.Settings, exam.Chart.MissingTeeth).ToList();
        // IndexOf gives -1 when the head is off the path, and the first < 0 check below rejects
        // that.
        var first = cells.IndexOf(head);
        // For example, a head at path index 6 with count 3 reads cells 6, 7 and 8, so end is 8.
        var end = first + count - 1;
        if (first < 0 || end >= cells.Count) return false;
        var last = cells[end];
        // The last cell of the path always closes a stretch.
        if (end + 1 == cells.Count) return true;
        // The stretch closes when the next cell changes tooth or moves to the other side of the
        // same tooth.
        return cells[end + 1].Tooth != last.Tooth || Sites.SideOf(cells[end + 1].Site) != Sites.SideOf(last.Site);
    }

    /// <summary>Writes the clauses' cells; null when any lands on a cell not yet probed or on
    /// the wrong side of its tooth's charting side, so the sited reading can only ever do what
    /// the mouth would have accepted one tooth at a time.</summary>
    private static LocalCall? MarkSitesCall(
        IReadOnlyList<SpokenRun.MarkClause> clauses, PerioSession exam)
    {
        var teeth = new List<int>();
        var marks = new Dictionary<(int Tooth, Site Site), Markers>();
        foreach (var clause in clauses)
        {
            // One clause on a tooth with no charting side rejects the whole reading; no partial
            // calls are built.
            if (exam.ChartingSide(clause.Tooth) is not { } side) return null;
            foreach (var named in clause.Sites)
                foreach (var resolved in PerioRun.SitesOf(named, side))
                {
                    // A single unprobed or wrong-side cell also rejects everything, so marks only
                    // land where probing already sits.
                    if (Sites.SideOf(resolved) != side || exam.Chart.Probing(clause.Tooth, resolved) == null) return null;
                    // Flags are OR'd together, so the same site named in two clauses keeps the
                    // marks from both.
                    marks[(clause.Tooth, resolved)] = marks.GetValueOrDefault((clause.Tooth, resolved)) | clause.Marks;
                }
            // Teeth keep the order they were first said and appear once, which sets the order of
            // the calls.
            if (!teeth.Contains(clause.Tooth)) teeth.Add(clause.Tooth);
        }

        var calls = new List<JsonObject>();
        foreach (var tooth in teeth)
        {
            var arguments = new JsonObject { ["tooth"] = tooth };
            // One key per marker that has at least one site on this tooth; markers with no site
            // are left out.
            foreach (var (name, flag) in PerioNames.MarkerFlags)
            {
                var sites = marks.Where(m => m.Key.Tooth == tooth && m.Value.HasFlag(flag))
                    .Select(m => m.Key.Site).ToList();
                if (sites.Count == 0) continue;
                var flags = new JsonObject();
                foreach (var site in sites) flags[Sites.Name(site)] = true;
                arguments[name] = flags;
            }
            calls.Add(arguments);
        }
        return new LocalCall(LocalRule.MarkSites, "update_perio", calls);
    }

    /// <summary>True when the probing head sits on the first stop of its tooth on its
    /// side.</summary>
    private static bool ProbeAtToothStart(PerioSession exam)
    {
        if (!(exam.Heads.Probing is { } head)) return false;
        var stops = PerioNavigator.ToothStops(Measure.Probing, exam.Settings,
            exam.Chart.MissingTeeth, head.Tooth, Sites.SideOf(head.Site));
        // An empty or missing stop list counts as not at the start.
        return stops is { Count: >= 1 } && stops[0] == head;
    }

    /// <summary>True when a run has been said and the probing head starts a new stretch after
    /// its last cell, or no probing head remains; false before any run.</summary>
    internal static bool StretchEnded(PerioSession exam) =>
        exam.RunLead is { } last
        && (exam.Heads.Probing is not { } head || PerioNavigator.StartsStretch(last, head));
}
