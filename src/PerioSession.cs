using System;
using System.Collections.Generic;
using System.Linq;

namespace BrideTro.Perio;

/// <summary>
/// A chart exam held in memory. It keeps the entered numbers, the heads that say where each measure is entered next, and the undo history of the voice's changes.
///
/// It is driven one step at a time. The voice works inside a turn (BeginTurn to EndTurn). Its writes and head moves are checked against the rules and refused as a whole, or they are recorded in one change group per turn. The clinician's mouse work comes in through Outside. It is applied at once between turns, or queued during a turn and applied when the turn ends.
///
/// Undo and Redo move one change group back or forward. They skip any write that a later write to the same cell has overtaken.
/// </summary>
public sealed partial class PerioSession
{
    public PerioChart Chart { get; } = new PerioChart();

    /// <param name="settings">The clinician's settings; the defaults when none are given.</param>
    /// <param name="missing">The teeth marked missing for this exam; invalid tooth numbers are ignored.</param>
    public PerioSession(PerioSettings? settings = null, IEnumerable<int>? missing = null)
    {
        Settings = settings ?? new PerioSettings();
        foreach (int tooth in missing ?? Enumerable.Empty<int>())
            if (Teeth.IsValid(tooth))
                Chart.Set(CellKey.ToothLevel(tooth, Field.Missing), 1);
        _heads = new HeadsState(Measure.Probing, FirstEmpty(Measure.Probing), FirstEmpty(Measure.Recession), FirstEmpty(Measure.Mgj));
    }

    public void SetNote(string note) => Chart.SetNote(note);

    /// <summary>Whether the cell holds a value; a marker cell only when its mask is not 0.</summary>
    public bool HasValue(CellKey key) => Chart.Get(key) is { } value && (key.Field != Field.Markers || value != 0);

    /// <summary>The arch and side being charted: the active head's spot, or the spot just before it when that one holds a number; null when there is neither.</summary>
    public (bool Upper, Side Side)? ChartingStretch()
    {
        // With a mark focused, the mark heads run on the probing path, so the stretch is read from
        // the probing head.
        var measure = _heads.Focus is null ? _heads.Active : Measure.Probing;
        var head = _heads.Of(measure);
        var before = Step(measure, head, -1);
        // With no head, the spot just before the end of the path is used. When the spot before the
        // head already holds a number, that spot is used, since the number just entered shows
        // which stretch is being charted.
        var at = head is null || before is { } b && HasValue(new CellKey(b.Tooth, Measures.FieldOf(measure), b.Site)) ? before : head;
        return at is { } p ? (Teeth.IsMaxillary(p.Tooth), Sites.SideOf(p.Site)) : null;
    }

    /// <summary>Where a pass of a measure over an arch (the one named, else the one being charted and then the other) and, if given, a side would start: the head when it stands on one of those passes, else the first stop without a number; when there is none, why.</summary>
    internal PassPlace PassStart(Measure measure, Side? side, bool? maxillary)
    {
        IReadOnlyList<bool> arches;
        if (maxillary is { } upperOnly)
            arches = [upperOnly];
        else if (ChartingStretch() is { } stretch)
            arches = [stretch.Upper, !stretch.Upper];
        else
            return new PassPlace(null, NoPassStart.NoArch, []);

        var field = Measures.FieldOf(measure);
        var passes = new List<PerioPass>();
        bool anyStops = false;
        foreach (bool upper in arches)
        {
            var matching = Settings.Order.Passes
                .Where(p => p.Maxillary == upper && (side is null || p.Side == side))
                .ToList();
            passes.AddRange(matching);
            var stopLists = matching.Select(p => PerioNavigator.Stops(measure, Settings, Chart.MissingTeeth, p)).ToList();
            anyStops |= stopLists.Any(stops => stops.Count > 0);
            // A head already standing on one of the matching passes wins over any empty stop, so
            // charting picks up where the head stands and does not jump back to an earlier gap.
            if (_heads.Of(measure) is { } head && stopLists.Any(stops => stops.Contains(head)))
                return new PassPlace(head, null, passes);
            foreach (var position in stopLists.SelectMany(stops => stops))
                if (!HasValue(new CellKey(position.Tooth, field, position.Site)))
                    return new PassPlace(position, null, passes);
        }
        // Full means the passes had stops but every one holds a number; NotRecorded means no pass
        // had a stop for this measure and side, for example MGJ on the upper lingual.
        return new PassPlace(null, anyStops ? NoPassStart.Full : NoPassStart.NotRecorded, passes);
    }

    /// <summary>Clears every recorded value of the named kinds (only on one arch and side, if given) as one voice change, and pulls each affected head back to the first cleared spot on its path when it stood beyond it.</summary>
    internal Refusal? ClearByVoice(PerioKinds kinds, (bool Upper, Side Side)? only, out IReadOnlyList<CellChange> changes)
    {
        var marks = PerioKindNames.MarksOf(kinds);
        var writes = new List<(CellKey Key, int? Value)>();
        foreach (var key in PerioChart.Keys)
        {
            if (key.Field == Field.Missing || !PerioKindNames.Covers(kinds, key.Field) || !HasValue(key))
                continue;
            if (only is { } stretch
                && (Teeth.IsMaxillary(key.Tooth) != stretch.Upper
                    || !CellKey.IsToothLevel(key.Field) && Sites.SideOf(key.Site) != stretch.Side))
                continue;
            if (key.Field != Field.Markers)
            {
                writes.Add((key, null));
            }
            else
            {
                var held = Chart.MarkersAt(key.Tooth, key.Site);
                // A marker cell is rewritten only when it holds one of the named marks; only those
                // bits are cleared and all other marks stay.
                if ((held & marks) != 0)
                    writes.Add((key, (int)held & ~(int)marks));
            }
        }

        var heads = _heads;
        foreach (var measure in Enum.GetValues<Measure>())
        {
            var field = Measures.FieldOf(measure);
            if (!PerioKindNames.Covers(kinds, field))
                continue;
            var path = PerioNavigator.Path(measure, Settings, Chart.MissingTeeth).ToList();
            // The earliest path position this clear empties. A head past it, or a head at the end
            // of its path, which counts as index path.Count, is pulled back there. A head that is
            // not on the path gives -1 and stays where it is.
            int first = path.FindIndex(p => writes.Any(w => w.Key == new CellKey(p.Tooth, field, p.Site)));
            if (first < 0)
                continue;
            int at = heads.Of(measure) is { } head ? path.IndexOf(head) : path.Count;
            if (at > first)
                heads = heads.With(measure, path[first]);
        }
        return ApplyVoice(writes, heads, out changes);
    }

    /// <summary>Marks teeth missing (or present again) as one voice change; refused as a whole, naming every refused tooth, when the rules refuse any of them.</summary>
    internal Refusal? MarkMissingByVoice(IReadOnlyList<int> teeth, bool missing, out IReadOnlyList<CellChange> changes, out IReadOnlyList<int> refusedTeeth)
    {
        changes = [];
        var writes = teeth
            .Select(t => (Key: CellKey.ToothLevel(t, Field.Missing), Value: missing ? 1 : (int?)null))
            .ToList();
        // Every tooth is checked, not only the first, so the refusal can name every refused tooth;
        // the first refusal found is the one returned.
        var refused = writes
            .Select(w => (Tooth: w.Key.Tooth, Refusal: PerioRules.Check(Chart, w.Key, w.Value)))
            .Where(r => r.Refusal is not null)
            .ToList();
        refusedTeeth = [.. refused.Select(r => r.Tooth)];
        if (refused.Count > 0)
            return refused[0].Refusal;
        return ApplyVoice(writes, null, out changes);
    }

    /// <summary>The clinician's settings as they stand now (the session's own copy); a settings action replaces it.</summary>
    public PerioSettings Settings { get; private set; }

    private HeadsState _heads;

    /// <summary>Where every head stands. Read-only outside the session.</summary>
    public HeadsState Heads => _heads;

    private long _seq;
    private readonly Dictionary<CellKey, long> _lastWrite = [];

    /// <summary>The one tooth that a turn's furcation or mobility changes all named, for the readback; cleared by an undo, a redo or an outside action, and when a turn moved the heads without such changes.</summary>
    public int? FindingTooth { get; private set; }

    /// <summary>Whether the head's move since before brought it to the start of a stretch on its path.</summary>
    public bool ArrivedAtStretchStart(HeadsState before)
    {
        bool Arrived(IReadOnlyList<Position> path, Position from, Position to)
        {
            var order = path.ToList();
            int i = order.IndexOf(from), j = order.IndexOf(to);
            // A move counts only when it goes forward along the path; a move backward or to a spot
            // off the path never counts as arriving.
            return i >= 0 && j > i && PerioNavigator.StartsStretch(order[j - 1], to);
        }

        if (_heads.Focus is { } m)
        {
            if (before.OfMark(m) is { } a && _heads.OfMark(m) is { } b && a != b)
                return Arrived(PerioNavigator.Path(Measure.Probing, Settings, Chart.MissingTeeth), a, b);
            return false;
        }
        if (before.Active == _heads.Active && before.Of(_heads.Active) is { } start
            && _heads.Of(_heads.Active) is { } end && start != end)
            return Arrived(PerioNavigator.Path(_heads.Active, Settings, Chart.MissingTeeth), start, end);
        return false;
    }

    /// <summary>The measure heading the path.</summary>
    public Measure ActiveMeasure => _heads.Active;

    /// <summary>Where the active head stands: what the next number will be entered at.</summary>
    public Position? ActiveHead => _heads.Of(_heads.Active);

    /// <summary>The side last charted on the tooth's arch: the side of the nearest position before the probing head on that arch; null when there is none.</summary>
    public Side? ChartingSide(int tooth)
    {
        bool upper = Teeth.IsMaxillary(tooth);
        var order = PerioNavigator.Path(Measure.Probing, Settings, Chart.MissingTeeth).ToList();
        // With no probing head, which means the end of the path, the search starts from the last
        // position.
        int probe = _heads.Probing is { } p ? order.IndexOf(p) : order.Count;
        for (int i = probe - 1; i >= 0; i--)
            if (Teeth.IsMaxillary(order[i].Tooth) == upper)
                return Sites.SideOf(order[i].Site);
        return null;
    }

    private (CellKey Key, long Seq)? _latestProbing;
    private HeadsState _headsAtTurnStart;

    /// <summary>The probing cell written most recently that still holds its value: the tracked latest write while it still stands, else the newest stamped probing cell.</summary>
    public Position? LatestProbing
    {
        get
        {
            // The tracked write counts only while it is still the cell's latest stamp and the cell
            // still holds a value; after an undo or a clear, the newest stamped probing cell
            // stands in.
            if (_latestProbing is { } latest && LastWrite(latest.Key) == latest.Seq && HasValue(latest.Key))
                return new Position(latest.Key.Tooth, latest.Key.Site);
            return LatestStamped();
        }
    }

    private Position? LatestStamped()
    {
        CellKey? best = null;
        long bestSeq = 0;
        foreach (var (key, seq) in _lastWrite)
            if (key.Field == Field.Probing && seq > bestSeq && HasValue(key))
                (best, bestSeq) = (key, seq);
        return best is { } k ? new Position(k.Tooth, k.Site) : null;
    }

    private (IReadOnlyList<Position> Stops, HeadsState Heads)? _probingRun;

    /// <summary>The last site of the most recent unbroken run of probing numbers, while the heads still stand where that run left them.</summary>
    public Position? RunLead => _probingRun is { } run && run.Heads == _heads
        && LatestProbing == run.Stops[^1] ? run.Stops[^1] : null;

    internal void NoteProbingRun(IReadOnlyList<Position> sites)
    {
        _probingRun = ([.. sites], _heads);
    }

    internal void EndProbingRun() => _probingRun = null;

    /// <summary>The last sites probed, in path order, for a run still leading; null when the run or the chart before the head cannot supply them.</summary>
    public IReadOnlyList<Position>? LastProbed(int count)
    {
        if (RunLead is null || _probingRun is not { } probingRun || count < 1)
            return null;
        if (probingRun.Stops.Count >= count)
            return [.. probingRun.Stops.TakeLast(count)];
        // A run shorter than count is stretched back along the chart only when it ends right
        // before the probing head. Any gap before the head that holds no depth gives null.
        if (Step(Measure.Probing, _heads.Probing, -1) != probingRun.Stops[^1])
            return null;
        var run = new List<Position>();
        var at = _heads.Probing;
        for (int i = 0; i < count; i++)
        {
            var below = Step(Measure.Probing, at, -1);
            if (below is not { } p || !HasValue(new CellKey(p.Tooth, Field.Probing, p.Site)))
                return null;
            run.Insert(0, p);
            at = p;
        }
        return run;
    }

    /// <summary>Whether the pass for bleeding or suppuration marks has begun.</summary>
    public bool MarksPassBegan { get; private set; }

    internal void NoteMarksPass() => MarksPassBegan = true;

    /// <summary>The clinician's actions queued during the open turn, applied in order when it ends.</summary>
    public IReadOnlyList<OutsideAction> Pending => _pending;

    /// <summary>The writes and heads the session would have once the pending actions applied, without applying any; a settings edit and everything queued after it are left out.</summary>
    public PendingPreview Preview()
    {
        var heads = _heads;
        var writes = new Dictionary<CellKey, int?>();
        // An earlier queued write to the same marker cell wins over the chart, so several queued
        // mark actions build on one another the same way they will when applied.
        Markers MarksSoFar(CellKey key) => writes.TryGetValue(key, out var queued) ? (Markers)(queued ?? 0) : Chart.MarkersAt(key.Tooth, key.Site);
        foreach (var action in _pending)
        {
            // Settings can change the path and reseat the heads, so what follows a settings edit
            // cannot be foreseen here and is left out.
            if (action is OutsideAction.Settings)
                break;
            if (!KeepsFocus(action))
                heads = heads.Unfocused;
            switch (action)
            {
                case OutsideAction.ClearAtHead ca when heads.Of(ca.Measure) is { } at:
                    writes[new CellKey(at.Tooth, Measures.FieldOf(ca.Measure), at.Site)] = null;
                    break;
                case OutsideAction.Typed t:
                    writes[t.Key] = t.Value;
                    break;
                case OutsideAction.TypeAtHead th when heads.Of(th.Measure) is { } at:
                    writes[new CellKey(at.Tooth, Measures.FieldOf(th.Measure), at.Site)] = th.Value;
                    heads = heads.With(th.Measure, Step(th.Measure, at, 1)) with { Active = th.Measure };
                    break;
                case OutsideAction.ClearBeforeHead cb when Step(cb.Measure, heads.Of(cb.Measure), -1) is { } at:
                    writes[new CellKey(at.Tooth, Measures.FieldOf(cb.Measure), at.Site)] = null;
                    heads = heads.With(cb.Measure, at) with { Active = cb.Measure };
                    break;
                // A click the session would refuse leaves the heads where they are.
                case OutsideAction.Click c when WhyNotAStop(c.Measure, c.Position) is null:
                    heads = heads.With(c.Measure, c.Position) with { Active = c.Measure };
                    break;
                case OutsideAction.MarkAtHead ma when MarkTarget(heads, writes) is { } markAt:
                    var markKey = new CellKey(markAt.Tooth, Field.Markers, markAt.Site);
                    writes[markKey] = (int)(MarksSoFar(markKey) ^ ma.Flag);
                    break;
                case OutsideAction.ClearBeforeMarkBox when heads.Focus is { } focus && Step(Measure.Probing, heads.OfMark(focus), -1) is { } at:
                    var clearKey = new CellKey(at.Tooth, Field.Markers, at.Site);
                    writes[clearKey] = (int)(MarksSoFar(clearKey) & ~focus);
                    heads = heads.WithMark(focus, at);
                    break;
                case OutsideAction.AnswerAtMark pa when heads.Focus is { } focus && heads.OfMark(focus) is { } markAt:
                    var answerKey = new CellKey(markAt.Tooth, Field.Markers, markAt.Site);
                    var already = MarksSoFar(answerKey);
                    writes[answerKey] = (int)(pa.Yes ? already | focus : already & ~focus);
                    heads = heads.WithMark(focus, Step(Measure.Probing, markAt, 1));
                    // Stepping past the end of the probing path drops the focus, as Normalize does
                    // when the actions are applied.
                    if (heads.OfMark(focus) is null)
                        heads = heads.Unfocused;
                    break;
            }
        }
        return new PendingPreview(writes, heads);
    }

    private readonly List<ChangeGroup> _undo = [];
    private readonly List<ChangeGroup> _redo = [];
    private readonly List<OutsideAction> _pending = [];

    // One turn of the executor at a time (BeginTurn opens it, EndTurn closes it).

    /// <summary>The key of the open turn, from BeginTurn until EndTurn; null between turns.</summary>
    public string? OpenTurn { get; private set; }

    public void BeginTurn(string turnKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(turnKey);
        if (OpenTurn is not null)
            throw new InvalidOperationException("A turn is already open; end it first.");
        OpenTurn = turnKey;
        _headsAtTurnStart = _heads;
    }

    public IReadOnlyList<OutsideResult> EndTurn()
    {
        string? turn = OpenTurn;
        OpenTurn = null;

        // Only a turn whose own change group is still on top of the undo list and recorded cell
        // changes names a finding tooth; a group holding only head moves leaves the tooth as it
        // was.
        if (turn is not null && _undo.Count > 0 && _undo[^1].TurnKey == turn && _undo[^1].Changes.Count > 0)
        {
            var keys = _undo[^1].Changes.Select(c => c.Key).ToList();
            // The tooth is named only when every change touches a furcation or mobility field and
            // all of them are on one tooth; any other field, or two teeth, gives null.
            FindingTooth = keys.All(k => k.Field is Field.Furcation or Field.Mobility)
                           && keys.Select(k => k.Tooth).Distinct().Count() == 1
                ? keys[0].Tooth : null;
        }
        else if (_headsAtTurnStart != _heads)
        {
            FindingTooth = null;
        }

        // The queue is copied and emptied before anything is applied, so the actions run against a
        // clear queue; the Select is forced with ToList so they run here, in queue order, and not
        // when the caller reads the results.
        var pending = _pending.ToList();
        _pending.Clear();
        return pending.Select(action =>
        {
            // Each queued action clears the finding tooth, just as it would between turns, so any
            // queued action wipes the tooth this turn just set.
            FindingTooth = null;
            return Apply(action);
        }).ToList();
    }

    /// <summary>One thing the clinician did with the mouse: applied at once outside a turn. During a turn a typed value the rules refuse is refused at once, and every other action is queued and applied when the turn ends.</summary>
    public OutsideResult Outside(OutsideAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (OpenTurn is null)
            return ApplyOutside(action);
        // A typed value the rules refuse is answered at once, not queued. An Unfocus is queued in
        // its place so the focus still drops when the turn ends, as it would have if the typed
        // action had been applied.
        if (action is OutsideAction.Typed typed && PerioRules.Check(Chart, typed.Key, typed.Value) is { } refusal)
        {
            // The rules are checked against the chart as it stands now; queued actions that run
            // first at the end of the turn can change that chart, so the later check in ApplyCore
            // can still refuse a value that passed here.
            _pending.Add(new OutsideAction.Unfocus());
            return new OutsideResult(action, false, [], refusal);
        }
        _pending.Add(action);
        return new OutsideResult(action, true, [], null);
    }

    private OutsideResult ApplyOutside(OutsideAction action)
    {
        FindingTooth = null;
        return Apply(action);
    }

    private OutsideResult Apply(OutsideAction action)
    {
        var before = _heads;
        // Any action other than the mark ones and a settings edit drops the mark focus before it
        // runs, so a focused mark head never outlives a depth entry or a click.
        if (!KeepsFocus(action))
            _heads = _heads.Unfocused;
        return ApplyCore(action) with { HeadsBefore = before, HeadsAfter = _heads };
    }

    private static bool KeepsFocus(OutsideAction action) =>
        action is OutsideAction.MarkAtHead or OutsideAction.AnswerAtMark or OutsideAction.ClearBeforeMarkBox or OutsideAction.Settings;

    private OutsideResult ApplyCore(OutsideAction action)
    {
        switch (action)
        {
            case OutsideAction.Typed typed:
            {
                if (PerioRules.Check(Chart, typed.Key, typed.Value) is { } refusal)
                    return new OutsideResult(action, false, [], refusal);
                var wrote = Write(typed.Key, typed.Value, stampUnchanged: true);
                if (typed.Key.Field == Field.Probing && typed.Value is not null)
                    _latestProbing = (typed.Key, LastWrite(typed.Key));
                _heads = Normalize(_heads);
                return new OutsideResult(action, false, wrote is null ? [] : [wrote], null);
            }

            case OutsideAction.TypeAtHead th:
            {
                if (_heads.Of(th.Measure) is not { } at)
                    return new OutsideResult(action, false, [], new Refusal(
                        $"The {PerioNames.Of(th.Measure)} head is at the end of its path.",
                        "That was the last tooth of the exam. To change a number, click it on the chart."));
                var key = new CellKey(at.Tooth, Measures.FieldOf(th.Measure), at.Site);
                if (PerioRules.Check(Chart, key, th.Value) is { } refusal)
                    return new OutsideResult(action, false, [], refusal);
                var wrote = Write(key, th.Value, stampUnchanged: true);
                if (th.Measure == Measure.Probing)
                    _latestProbing = (key, LastWrite(key));
                _heads = Normalize(_heads.With(th.Measure, Step(th.Measure, at, 1)) with { Active = th.Measure });
                return new OutsideResult(action, false, wrote is null ? [] : [wrote], null);
            }

            case OutsideAction.ClearBeforeHead cb:
            {
                if (Step(cb.Measure, _heads.Of(cb.Measure), -1) is not { } cbAt)
                    return new OutsideResult(action, false, [], null);
                var wrote = Write(new CellKey(cbAt.Tooth, Measures.FieldOf(cb.Measure), cbAt.Site), null, stampUnchanged: true);
                _heads = _heads.With(cb.Measure, cbAt) with { Active = cb.Measure };
                return new OutsideResult(action, false, wrote is null ? [] : [wrote], null);
            }

            case OutsideAction.ClearAtHead ca:
                if (_heads.Of(ca.Measure) is not { } caAt)
                    return new OutsideResult(action, false, [], null);
                var wroteClear = Write(new CellKey(caAt.Tooth, Measures.FieldOf(ca.Measure), caAt.Site), null, stampUnchanged: true);
                return new OutsideResult(action, false, wroteClear is null ? [] : [wroteClear], null);

            case OutsideAction.MarkAtHead ma:
            {
                if (MarkTarget(_heads) is not { } markAt)
                    return new OutsideResult(action, false, [], new Refusal(
                        "There is no probing depth at the head or just before it to mark.",
                        "Type the depth first, then the mark."));
                var markKey = new CellKey(markAt.Tooth, Field.Markers, markAt.Site);
                // The flag is toggled with XOR, so marking a marked spot clears it again.
                int markValue = (int)Chart.MarkersAt(markAt.Tooth, markAt.Site) ^ (int)ma.Flag;
                if (PerioRules.Check(Chart, markKey, markValue) is { } refusal)
                    return new OutsideResult(action, false, [], refusal);
                var wrote = Write(markKey, markValue, stampUnchanged: true);
                return new OutsideResult(action, false, wrote is null ? [] : [wrote], null);
            }

            case OutsideAction.ClearBeforeMarkBox:
            {
                if (_heads.Focus is not { } focus || Step(Measure.Probing, _heads.OfMark(focus), -1) is not { } markAt)
                    return new OutsideResult(action, false, [], null);
                var markKey = new CellKey(markAt.Tooth, Field.Markers, markAt.Site);
                int markValue = (int)Chart.MarkersAt(markAt.Tooth, markAt.Site) & ~(int)focus;
                if (PerioRules.Check(Chart, markKey, markValue) is { } refusal)
                    return new OutsideResult(action, false, [], refusal);
                var wrote = Write(markKey, markValue, stampUnchanged: true);
                _heads = Normalize(_heads.WithMark(focus, markAt));
                return new OutsideResult(action, false, wrote is null ? [] : [wrote], null);
            }

            case OutsideAction.Click c:
            {
                if (WhyNotAStop(c.Measure, c.Position) is { } refusal)
                    return new OutsideResult(action, false, [], refusal);
                _heads = _heads.With(c.Measure, c.Position) with { Active = c.Measure };
                return new OutsideResult(action, false, [], null);
            }

            case OutsideAction.AnswerAtMark pa when _heads.Focus is { } focus && _heads.OfMark(focus) is { } markAt:
            {
                var markKey = new CellKey(markAt.Tooth, Field.Markers, markAt.Site);
                var already = Chart.MarkersAt(markAt.Tooth, markAt.Site);
                int markValue = pa.Yes ? (int)already | (int)focus : (int)already & ~(int)focus;
                if (PerioRules.Check(Chart, markKey, markValue) is { } refusal)
                    return new OutsideResult(action, false, [], refusal);
                var wrote = Write(markKey, markValue, stampUnchanged: true);
                _heads = Normalize(_heads.WithMark(focus, Step(Measure.Probing, markAt, 1)));
                return new OutsideResult(action, false, wrote is null ? [] : [wrote], null);
            }

            case OutsideAction.AnswerAtMark:
                return new OutsideResult(action, false, [], null);

            case OutsideAction.Unfocus:
                return new OutsideResult(action, false, [], null);

            case OutsideAction.Settings s:
                // Only a change to the pass order puts the heads back on the first empty stops and
                // drops the mark heads; other settings changes keep the heads and only normalize
                // them.
                bool reseat = s.NewSettings.Order != Settings.Order;
                Settings = s.NewSettings;
                _heads = reseat ? Reseat(_heads) : Normalize(_heads);
                return new OutsideResult(action, false, [], null);

            default:
                throw new ArgumentOutOfRangeException(nameof(action));
        }
    }

    /// <summary>The writes a voice command makes: refused as a whole when the rules refuse any one of them; otherwise only the writes that change a cell are kept, recorded with the heads' move in the open turn's change group (nothing recorded when nothing changed).</summary>
    internal Refusal? ApplyVoice(IReadOnlyList<(CellKey Key, int? Value)> writes, HeadsState? headsAfter, out IReadOnlyList<CellChange> changes)
    {
        string turn = RequireTurn();
        changes = [];
        // Every write is checked against the chart as it stands before any of them runs, so the
        // batch is refused as a whole and no write is half applied. A check that depends on
        // another write in the same batch sees the old value.
        foreach (var (key, value) in writes)
            if (PerioRules.Check(Chart, key, value) is { } refusal)
                return refusal;

        var before = _heads;
        var wrote = new List<CellChange>();
        foreach (var (key, value) in writes)
        {
            var written = Write(key, value, stampUnchanged: false);
            if (written is not null)
                wrote.Add(written);
            if (key.Field == Field.Probing && value is not null)
                _latestProbing = (key, LastWrite(key));
        }
        // Null for headsAfter means the heads stay where they are, though they are still
        // normalized, since the writes can change which cells are stops.
        _heads = Normalize(headsAfter ?? _heads);
        // A command that neither changed a cell nor moved a head records no group, so it leaves
        // the redo list alone.
        if (wrote.Count > 0 || _heads != before)
            Record(turn, before, wrote);
        changes = wrote;
        return null;
    }

    internal void MoveHeadsByVoice(HeadsState heads)
    {
        string turn = RequireTurn();
        var before = _heads;
        _heads = Normalize(heads);
        if (_heads != before)
            Record(turn, before, []);
    }

    /// <summary>Undoes the most recent change group: writes back the old values that no later write has overtaken and moves the heads back where the group found them; null when there is nothing to undo.</summary>
    internal UndoResult? Undo()
    {
        FindingTooth = null;
        if (_undo.Count == 0)
            return null;
        var group = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);

        var reverted = new List<CellChange>();
        var obsolete = new List<CellChange>();
        // Changes are undone newest first, so a cell written twice in one group falls back through
        // each step in turn.
        for (int i = group.Changes.Count - 1; i >= 0; i--)
        {
            var change = group.Changes[i];
            // A change is undone only while its write is still the cell's latest one and the rules
            // accept the old value there; otherwise it goes to the obsolete list and the cell
            // keeps its newer value.
            if (LastWrite(change.Key) == change.Seq && PerioRules.Check(Chart, change.Key, change.Old) is null)
            {
                Chart.Set(change.Key, change.Old);
                // The cell's stamp goes back to the one it had before this change, so a redo can
                // tell that nothing wrote the cell since the undo.
                _lastWrite[change.Key] = change.PriorSeq;
                reverted.Add(change);
            }
            else
            {
                obsolete.Add(change);
            }
        }
        // Only heads that still stand where the group left them are moved back; a head that was
        // moved since then stays put.
        _heads = Normalize(Restore(_heads, group.After, group.Before));
        _redo.Add(group);
        return new UndoResult(group, reverted, obsolete);
    }

    /// <summary>Redoes the most recently undone change group: writes again the new values whose cells nothing has written since and moves the heads to where the group left them; null when there is nothing to redo.</summary>
    internal UndoResult? Redo()
    {
        FindingTooth = null;
        if (_redo.Count == 0)
            return null;
        var group = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);

        var reverted = new List<CellChange>();
        var obsolete = new List<CellChange>();
        foreach (var change in group.Changes)
        {
            // Redo writes the value again only while the cell still carries the stamp it had
            // before the change, meaning nothing has written it since the undo.
            if (LastWrite(change.Key) == change.PriorSeq && PerioRules.Check(Chart, change.Key, change.New) is null)
            {
                Chart.Set(change.Key, change.New);
                // The change's own stamp comes back, so a later undo of this group sees the write
                // as current again.
                _lastWrite[change.Key] = change.Seq;
                reverted.Add(change);
            }
            else
            {
                obsolete.Add(change);
            }
        }
        _heads = Normalize(Restore(_heads, group.Before, group.After));
        _undo.Add(group);
        return new UndoResult(group, reverted, obsolete);
    }

    /// <summary>Why a position cannot be a stopping place for a measure; null when it can. It never concerns whether the rules would refuse a value there.</summary>
    public Refusal? WhyNotAStop(Measure measure, Position position)
    {
        if (!Teeth.IsValid(position.Tooth))
            return new($"Tooth {position.Tooth} does not exist; teeth are numbered 1 to 32.", "Didn't catch that. Please say it again.");
        if (Chart.IsMissing(position.Tooth))
            return new($"Tooth {position.Tooth} is marked missing for this exam. Call mark_missing with missing false first if the clinician is measuring it.",
                $"Tooth {position.Tooth} is skipped in this exam. Say \"include {position.Tooth}\" or click its number to chart it.");
        if (!PerioNavigator.Allows(measure, position))
            return new("MGJ is not recorded on the upper lingual: the palate has no mucogingival junction.", "MGJ isn't recorded on the upper lingual.");
        if (!PerioNavigator.IsStop(measure, Settings, position))
        {
            string name = PerioNames.Of(measure);
            return new($"The {name} head stops only at mid sites (B or L). Use the mid site; the clinician can turn mid-only off in the settings.",
                $"{char.ToUpperInvariant(name[0])}{name[1..]} stops only at mid sites.");
        }
        return null;
    }

    private string RequireTurn() =>
        OpenTurn ?? throw new InvalidOperationException("Voice changes are made inside a turn: call BeginTurn first.");

    private void Record(string turn, HeadsState before, IReadOnlyList<CellChange> changes)
    {
        ChangeGroup group;
        // Every change a turn makes goes into one group while that turn's group is on top, so a
        // single undo reverses the whole turn. The heads before the turn are kept only from its
        // first change.
        if (_undo.Count != 0 && _undo[^1].TurnKey == turn)
        {
            group = _undo[^1];
        }
        else
        {
            group = new ChangeGroup(turn, before);
            _undo.Add(group);
        }

        group.Add(changes);
        group.After = _heads;
        // Any new voice change empties the redo list, since redoing older groups on top of it
        // would not follow.
        _redo.Clear();
    }

    /// <summary>Writes one value to one cell (null clears it; a marker cell holds 0 instead). A value the cell already holds is no change: it stamps the cell with the clock's next tick only when stampUnchanged asks for it. A change gets the next tick and becomes the cell's latest write.</summary>
    private CellChange? Write(CellKey key, int? value, bool stampUnchanged)
    {
        int? old = Chart.Get(key);
        // A marker cell never holds null: clearing it writes 0. So a cleared marker cell and a
        // cell holding 0 compare equal and give no change.
        int? assigned = key.Field == Field.Markers ? value ?? 0 : value;
        if (old == assigned)
        {
            // Outside actions stamp a cell even when it already holds the value, so that write
            // overtakes any older voice change to that cell and undo leaves the cell alone. Voice
            // writes skip this and record only real changes.
            if (stampUnchanged)
                _lastWrite[key] = ++_seq;
            return null;
        }
        long priorSeq = LastWrite(key);
        // The prior stamp is kept with the change so undo can put it back; 0 means the cell was
        // never written.
        var wrote = new CellChange(key, old, assigned, ++_seq, priorSeq);
        Chart.Set(key, assigned);
        _lastWrite[key] = wrote.Seq;
        return wrote;
    }

    private long LastWrite(CellKey key) => _lastWrite.TryGetValue(key, out var seq) ? seq : 0;

    private HeadsState Normalize(HeadsState heads)
    {
        var normalized = heads with
        {
            Probing = PerioNavigator.Normalize(Measure.Probing, Settings, Chart.MissingTeeth, heads.Probing),
            Recession = PerioNavigator.Normalize(Measure.Recession, Settings, Chart.MissingTeeth, heads.Recession),
            Mgj = PerioNavigator.Normalize(Measure.Mgj, Settings, Chart.MissingTeeth, heads.Mgj),
            Bleeding = PerioNavigator.Normalize(Measure.Probing, Settings, Chart.MissingTeeth, heads.Bleeding),
            Suppuration = PerioNavigator.Normalize(Measure.Probing, Settings, Chart.MissingTeeth, heads.Suppuration),
            Plaque = PerioNavigator.Normalize(Measure.Probing, Settings, Chart.MissingTeeth, heads.Plaque),
            Calculus = PerioNavigator.Normalize(Measure.Probing, Settings, Chart.MissingTeeth, heads.Calculus),
        };
        // A focus whose mark head fell off the path is dropped, so a focus never points at no
        // position.
        return normalized.Focus is not null && normalized.FocusedAt is null ? normalized.Unfocused : normalized;
    }

    private HeadsState Reseat(HeadsState heads) =>
        heads with
        {
            Probing = FirstEmpty(Measure.Probing),
            Recession = FirstEmpty(Measure.Recession),
            Mgj = FirstEmpty(Measure.Mgj),
            Bleeding = null,
            Suppuration = null,
            Plaque = null,
            Calculus = null,
            Focus = null,
            PassSinceProbing = true,
        };

    private Position? Step(Measure measure, Position? from, int direction)
    {
        var path = PerioNavigator.Path(measure, Settings, Chart.MissingTeeth);
        // A null from means the end of the path, so one step back lands on the last stop. A
        // position that is not on the path gives null in either direction.
        int i = from is { } f ? path.ToList().IndexOf(f) : path.Count;
        if (i < 0)
            return null;
        int next = i + direction;
        return next >= 0 && next < path.Count ? path[next] : null;
    }

    private Position? MarkTarget(HeadsState heads, IReadOnlyDictionary<CellKey, int?>? queued = null)
    {
        // A value queued for the cell stands in for the chart's.
        bool Holds(CellKey key) => queued is not null && queued.TryGetValue(key, out var value) ? value is not null : HasValue(key);
        // The mark goes on the head's own site when it holds a depth, else on the site just
        // before, which is the one usually probed last.
        if (heads.Probing is { } at && Holds(new CellKey(at.Tooth, Field.Probing, at.Site)))
            return at;
        if (Step(Measure.Probing, heads.Probing, -1) is { } before && Holds(new CellKey(before.Tooth, Field.Probing, before.Site)))
            return before;
        return null;
    }

    /// <summary>The first position on the path without a number for the measure; null when the recording is full.</summary>
    private Position? FirstEmpty(Measure measure)
    {
        var field = Measures.FieldOf(measure);
        foreach (var position in PerioNavigator.Path(measure, Settings, Chart.MissingTeeth))
            if (!HasValue(new CellKey(position.Tooth, field, position.Site)))
                return position;
        return null;
    }

    /// <summary>Moves every head that still stands where from left it to where to has it; heads moved since then stay where they are.</summary>
    private static HeadsState Restore(HeadsState current, HeadsState from, HeadsState to)
    {
        var heads = current;
        foreach (var measure in Enum.GetValues<Measure>())
        {
            if (current.Of(measure) == from.Of(measure))
                heads = heads.With(measure, to.Of(measure));
        }
        foreach (var mark in HeadsState.Marks)
        {
            if (current.OfMark(mark) == from.OfMark(mark))
                heads = heads.WithMark(mark, to.OfMark(mark));
        }
        if (current.Active == from.Active)
            heads = heads with { Active = to.Active };
        if (current.PassSinceProbing == from.PassSinceProbing)
            heads = heads with { PassSinceProbing = to.PassSinceProbing };
        // The focus drops only when the group changed it and the focus has stayed the same since;
        // a focus set later is kept.
        return current.Focus is not null && current.Focus == from.Focus && from.Focus != to.Focus
            ? heads.Unfocused
            : heads;
    }

    /// <summary>Where a pass would start, or why it cannot, with the passes considered.</summary>
    internal readonly record struct PassPlace(Position? Start, NoPassStart? Refused, IReadOnlyList<PerioPass> Passes);

    internal enum NoPassStart
    {
        NoArch = 0,
        NotRecorded = 1,
        Full = 2,
    }
}
