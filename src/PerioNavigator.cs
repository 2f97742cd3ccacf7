using System;
using System.Collections.Generic;
using System.Linq;

namespace BrideTro.Perio;

/// <summary>
/// The probe's path through an exam, computed from the probing order and the clinician's settings.
///
/// The path is a sequence of sites, pass by pass and tooth by tooth. What varies is which stops
/// the settings measure and which teeth are missing.
/// </summary>
public static class PerioNavigator
{
    /// <summary>
    /// How the probe travels across one tooth on a pass.
    ///
    /// In the quadrant the pass starts in, every tooth is distal, mid, mesial; in the other
    /// quadrant, where the probe comes back round, every tooth is mesial, mid, distal.
    /// </summary>
    public static IReadOnlyList<Site> SiteOrder(PerioPass pass, int tooth)
    {
        if (!pass.Teeth.Contains(tooth))
        {
            throw new ArgumentException($"Tooth {tooth} is not on the {pass.Name} pass.", nameof(tooth));
        }
        // The pass's first tooth fixes its starting quadrant, so a pass that crosses the midline
        // reverses site order on the second quadrant's teeth.
        var first = Teeth.QuadrantOf(tooth) == Teeth.QuadrantOf(pass.Teeth[0]);
        Site distal = Sites.Distal(pass.Side), mid = Sites.Mid(pass.Side), mesial = Sites.Mesial(pass.Side);
        return first ? [distal, mid, mesial] : [mesial, mid, distal];
    }

    /// <summary>The measurement only exists where <see cref="PerioRules.MgjRecordable"/> says it can.</summary>
    public static bool Allows(Measure measure, Position position) =>
        measure != Measure.Mgj || PerioRules.MgjRecordable(position.Tooth, position.Site);

    /// <summary>
    /// Every stop the exam could have for this measurement, in probing order, whether or not the
    /// tooth is missing. The settings decide which sites are measured.
    /// </summary>
    public static IReadOnlyList<Position> FullPath(Measure measure, PerioSettings settings)
    {
        // The capacity is 32 teeth times 6 sites, the most the exam can have.
        var positions = new List<Position>(192);
        foreach (var pass in settings.Order.Passes)
        {
            foreach (var tooth in pass.Teeth)
            {
                foreach (var site in SiteOrder(pass, tooth))
                {
                    var position = new Position(tooth, site);
                    // MGJ stops on the upper lingual are dropped before the mid-only filter
                    // applies.
                    if (!Allows(measure, position))
                    {
                        continue;
                    }
                    // With mid-only on, only the mid site of each tooth stays.
                    if (settings.MidOnly(measure) && !Sites.IsMid(site))
                    {
                        continue;
                    }
                    positions.Add(position);
                }
            }
        }
        return positions;
    }

    /// <summary>The stops this exam will make on one pass, in probing order.</summary>
    public static IReadOnlyList<Position> Stops(Measure measure, PerioSettings settings,
        IReadOnlySet<int> missing, PerioPass pass) =>
        Path(measure, settings, missing)
            .Where(p => PassOf(settings.Order, p.Tooth, Sites.SideOf(p.Site)) == pass)
            .ToList();


    /// <summary>The stops this exam will actually make: the clinician's settings, minus missing teeth.</summary>
    public static IReadOnlyList<Position> Path(Measure measure, PerioSettings settings,
        IReadOnlySet<int> missing) =>
        FullPath(measure, settings).Where(p => !missing.Contains(p.Tooth)).ToList();

    /// <summary>Whether the settings make this a stop for the measurement, whether or not the tooth is missing.</summary>
    public static bool IsStop(Measure measure, PerioSettings settings, Position position) =>
        FullPath(measure, settings).Contains(position);

    /// <summary>Where probing starts: the path's first stop, or null if the exam has nowhere to go.</summary>
    public static Position? Start(Measure measure, PerioSettings settings, IReadOnlySet<int> missing)
    {
        var path = Path(measure, settings, missing);
        // An empty path, such as one with every tooth missing, has no start.
        return path.Count > 0 ? path[0] : null;
    }

    /// <summary>
    /// Moves the head onto the path. A head already on the path stays; one on a missing tooth or a
    /// stop the settings skip moves to the next stop after it; one that is no place on the full
    /// path goes back to the path's first stop.
    /// </summary>
    public static Position? Normalize(Measure measure, PerioSettings settings,
        IReadOnlySet<int> missing, Position? head)
    {
        if (head is not { } given)
        {
            return null;
        }
        var path = Path(measure, settings, missing);
        if (path.Contains(given))
        {
            return given;
        }

        // Normalization measures position against the widest path, probing with no mid-only
        // filter, so a head on a skipped site or on an MGJ stop still has a place from which to
        // look ahead.
        var whole = FullPath(Measure.Probing, settings with { RecessionMidOnly = false, MgjMidOnly = false });
        // IndexOf compares by value, so a head equal to a stop is found even when it is a
        // different instance.
        var at = whole.ToList().IndexOf(given);
        if (at < 0)
        {
            // Not a place on any path: start again from the first stop.
            return path.Count > 0 ? path[0] : null;
        }

        // The next stop on the path after the given place.
        foreach (var position in whole.Skip(at + 1))
        {
            if (path.Contains(position))
            {
                return position;
            }
        }

        return null;
    }

    /// <summary>
    /// Plans a run of <paramref name="count"/> readings from the head. Returns false, with an empty
    /// plan that keeps the head, when fewer than that many stops remain.
    /// </summary>
    public static bool TryPlanStream(Measure measure, PerioSettings settings, IReadOnlySet<int> missing,
        Position head, int count, out StreamPlan plan, out int remaining)
    {
        var path = Path(measure, settings, missing);
        var at = path.ToList().IndexOf(head);
        if (at < 0)
        {
            // Unlike FillPlan and Ahead, this throws for a head off the path, because the
            // remaining count would be meaningless.
            throw new InvalidOperationException($"The {measure} head ({head}) is not on its path; normalize it first.");
        }
        // Remaining includes the head itself: head at index 5 of 12 stops leaves 7 readings.
        remaining = path.Count - at;
        if (count > remaining)
        {
            plan = new StreamPlan([], head);
            return false;
        }
        var readings = path.Skip(at).Take(count).ToList();
        // The next head is the stop after the last reading, or null when the run ends the path.
        var next = at + count;
        plan = new StreamPlan(readings, next < path.Count ? path[next] : null);
        return true;
    }

    /// <summary>
    /// Plans the stops from the head to the end of its pass, or up to (not including) a tooth on
    /// the same pass. When that tooth is not ahead on this pass, the plan is empty and keeps the head.
    /// </summary>
    public static StreamPlan FillPlan(Measure measure, PerioSettings settings, IReadOnlySet<int> missing,
        Position head, int? untilTooth)
    {
        var path = Path(measure, settings, missing);
        var at = path.ToList().IndexOf(head);
        if (at < 0)
        {
            return new StreamPlan([], head);
        }
        var pass = PassOf(settings.Order, head.Tooth, Sites.SideOf(head.Site));
        var stops = new List<Position>();
        for (; at < path.Count; at++)
        {
            // Leaving the pass ends a fill to the pass end; with a target tooth, leaving the pass
            // before reaching it means the tooth is not ahead on this pass.
            if (PassOf(settings.Order, path[at].Tooth, Sites.SideOf(path[at].Site)) != pass)
            {
                if (untilTooth is null)
                {
                    break;
                }
                return new StreamPlan([], head);
            }
            if (untilTooth is { } until && path[at].Tooth == until)
            {
                break;
            }
            stops.Add(path[at]);
        }
        // Reaching the path's end without meeting the target tooth means it was never ahead, so
        // nothing is planned.
        if (untilTooth is not null && at == path.Count)
        {
            return new StreamPlan([], head);
        }
        return new StreamPlan(stops, at < path.Count ? path[at] : null);
    }

    /// <summary>The pass of the probing order that covers this tooth on this side.</summary>
    public static PerioPass PassOf(ProbeOrder order, int tooth, Side side) =>
        order.Passes.First(p => p.Side == side && p.Teeth.Contains(tooth));

    /// <summary>The stops this exam will make on one side of one tooth.</summary>
    public static IReadOnlyList<Position> ToothStops(Measure measure, PerioSettings settings,
        IReadOnlySet<int> missing, int tooth, Side side) =>
        Path(measure, settings, missing)
            .Where(p => p.Tooth == tooth && Sites.SideOf(p.Site) == side)
            .ToList();

    /// <summary>
    /// The first stop on a tooth that lies ahead of the head on the same side of the same arch,
    /// or null when the tooth is behind or elsewhere.
    /// </summary>
    public static Position? Ahead(Measure measure, PerioSettings settings,
        IReadOnlySet<int> missing, Position head, int tooth)
    {
        var path = Path(measure, settings, missing);
        var at = path.ToList().IndexOf(head);
        if (at < 0)
        {
            return null;
        }
        var maxillary = Teeth.IsMaxillary(head.Tooth);
        var side = Sites.SideOf(head.Site);

        // Only stops on the same side of the same arch.
        for (int i = at; i < path.Count && Sites.SideOf(path[i].Site) == side
            && Teeth.IsMaxillary(path[i].Tooth) == maxillary; i++)
        {
            if (path[i].Tooth == tooth)
            {
                // The first stop on that tooth's side is returned, not the matched one, so when
                // the head is already on the tooth the result may lie behind the head.
                return ToothStops(measure, settings, missing, tooth, side)[0];
            }
        }

        return null;
    }

    /// <summary>Whether moving from one stop to the next changes side or quadrant.</summary>
    public static bool StartsStretch(Position previous, Position next) =>
        Sites.SideOf(previous.Site) != Sites.SideOf(next.Site)
        || Teeth.QuadrantOf(previous.Tooth) != Teeth.QuadrantOf(next.Tooth);

    /// <summary>Whether <paramref name="first"/> comes before <paramref name="second"/> on this exam's path.</summary>
    public static bool Precedes(Measure measure, PerioSettings settings, IReadOnlySet<int> missing,
        Position first, Position second)
    {
        var path = Path(measure, settings, missing).ToList();
        var a = path.IndexOf(first);
        var b = path.IndexOf(second);
        return a >= 0 && b >= 0 && a < b;
    }

    /// <summary>
    /// The first stop for a tooth on the other arch, on a pass later than the head's, or null
    /// when the tooth is on the head's arch or no later pass reaches it.
    /// </summary>
    public static Position? NextPass(Measure measure, PerioSettings settings,
        IReadOnlySet<int> missing, Position head, int tooth)
    {
        if (Teeth.IsMaxillary(tooth) == Teeth.IsMaxillary(head.Tooth))
        {
            return null;
        }
        var passes = settings.Order.Passes;
        // Later passes only.
        for (var i = passes.ToList().IndexOf(PassOf(settings.Order, head.Tooth, Sites.SideOf(head.Site))) + 1; i < passes.Count; i++)
        {
            var pass = passes[i];
            if (!pass.Teeth.Contains(tooth))
            {
                continue;
            }

            // A pass that reaches the tooth may still have no stops on it, when it is missing or
            // the settings skip it, so the search goes on to later passes.
            if (ToothStops(measure, settings, missing, tooth, pass.Side) is [var stop, ..])
            {
                return stop;
            }
        }

        return null;
    }

    /// <summary>The first stop the head comes to past the tooth and side it is on.</summary>
    public static Position? PastTooth(Measure measure, PerioSettings settings,
        IReadOnlySet<int> missing, Position head)
    {
        var path = Path(measure, settings, missing);
        var at = path.ToList().IndexOf(head);
        if (at < 0)
        {
            return null;
        }

        var side = Sites.SideOf(head.Site);
        // Walks past the remaining stops on the head's tooth and side; a tooth met again on its
        // other side counts as a new stop.
        while (at < path.Count && path[at].Tooth == head.Tooth && Sites.SideOf(path[at].Site) == side)
        {
            at++;
        }

        return at < path.Count ? path[at] : null;
    }
}
