using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrideTro.Perio;

/// <summary>
/// Output text for the perio engine. Every string here is something the chat model reads and relays, or something the app parses.
///
/// The rule that drives every line below: the model answers with this text, nothing else, and reads chart values ONLY from the
/// perio_update line. It must not do arithmetic, so every number it could need to add up comes out here already computed. It
/// reads site by site, tooth by tooth, in the order listed, and nowhere else.
///
/// The second rule: a side always belongs to its teeth - arches are uneven, so "bleeding on the right" is not a count the chart
/// can give without saying which teeth. Every side here travels with tooth numbers.
///
/// The same chart always produces the same text, so the header the app compares against the chart matches, probe for probe.
/// </summary>
public static class PerioText
{
    private static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    /// <summary>
    /// The next line to probe. carries the full type name, because the model is told never to say what a number letter stands
    /// for, and "PD" read too close to "6" quietly made it give the number of a sixth probe.
    /// </summary>
    public static JsonObject Next(PerioSession session)
    {
        Measure active = session.ActiveMeasure;
        // The full type name is sent, never the short form.
        JsonObject next = new() { ["type"] = PerioNames.Of(active) };
        if (session.Heads.Of(active) is { } position)
        {
            next["tooth"] = position.Tooth;
            next["site"] = Sites.Name(position.Site);
            next["side"] = PerioNames.Of(Sites.SideOf(position.Site));
        }
        else
        {
            // done is set only when the active measure has no next position. In that case tooth,
            // site and side are all absent.
            next["done"] = true;
        }
        return next;
    }

    /// Every measure's line, with the one to probe next. Sent whenever the active measure changed without a probe.
    public static JsonObject Heads(PerioSession session)
    {
        JsonObject heads = new() { ["active"] = PerioNames.Of(session.ActiveMeasure) };
        foreach (Measure measure in Enum.GetValues<Measure>())
        {
            JsonNode line;
            if (session.Heads.Of(measure) is { } position)
            {
                line = new JsonObject
                {
                    ["tooth"] = position.Tooth,
                    ["site"] = Sites.Name(position.Site)
                };
            }
            else
            {
                // A measure that has no position left reads "done", while the others get an
                // object. A reader has to check which shape it got.
                line = "done";
            }
            heads[PerioNames.Of(measure)] = line;
        }
        return heads;
    }

    /// The line the marks go on, where those are someone else's lines.
    public static JsonNode? Marks(PerioSession session)
    {
        HeadsState heads = session.Heads;
        // Before the marks pass begins, the marks key is left out entirely. After it begins, a
        // missing focus still reads "none in focus".
        if (!session.MarksPassBegan)
        {
            // Answers nothing, because there is nothing to answer about before the pass has begun.
            return null;
        }
        // The marks line reads "none in focus" both when there is no focus and when the focused
        // mark has no position.
        if (heads.Focus is not { } marker || heads.OfMark(marker) is not { } position)
        {
            return "none in focus";
        }
        return new JsonObject
        {
            ["type"] = PerioNames.Of(marker),
            ["tooth"] = position.Tooth,
            ["site"] = Sites.Name(position.Site),
            ["side"] = PerioNames.Of(Sites.SideOf(position.Site))
        };
    }

    /// Values indexed by tooth, each mapping to the fields actually set on it - a tooth with nothing charted is left out.
    /// Sent for write-in and for anything else that changes a named set of cells.
    public static JsonObject Values(PerioChart chart, IEnumerable<CellKey> keys)
    {
        JsonObject values = new();
        // Teeth come out in ascending order and each cell only once, so the same set of keys
        // always yields the same text.
        foreach (IGrouping<int, CellKey> byTooth in keys.Distinct().GroupBy(k => k.Tooth).OrderBy(g => g.Key))
        {
            // includeEmpty is true, so a cell that was cleared still shows up as null or false. A
            // change that empties a cell names itself instead of vanishing.
            values[byTooth.Key.ToString()] = ToothNode(chart, byTooth.Key, byTooth.ToHashSet(), includeEmpty: true);
        }
        return values;
    }

    /// One tooth from the whole chart, keyed the way the app's charts are keyed, with calculated depths where the cells are full
    /// enough. Only ever reports what is there, never what should be.
    public static JsonObject FullTooth(PerioChart chart, int tooth)
    {
        HashSet<CellKey> keys = [];
        foreach ((string _, Field field) in PerioNames.SiteValues)
        {
            foreach (Site site in Sites.All)
            {
                keys.Add(new CellKey(tooth, field, site));
            }
        }
        foreach (Site site in Sites.All)
        {
            keys.Add(new CellKey(tooth, Field.Markers, site));
        }
        keys.Add(CellKey.ToothLevel(tooth, Field.Mobility));

        // includeEmpty is false here, so only values that are present get reported. A tooth with
        // nothing charted comes back empty, and ChartData then drops it.
        JsonObject node = ToothNode(chart, tooth, keys, includeEmpty: false);
        JsonObject cal = [];
        foreach (Site site in Sites.All)
        {
            if (PerioCalculations.Cal(chart, tooth, site) is { } value)
            {
                cal[Sites.Name(site)] = value;
            }
        }
        // cal is written only where PerioCalculations returns a value for a site. If no site has
        // one, the key is left out.
        if (cal.Count > 0)
        {
            node["cal"] = cal;
        }
        if (chart.IsMissing(tooth))
        {
            node["missing"] = true;
        }
        return node;
    }

    /// Several teeth for one call. The print route feeds a progress note out of this, so it goes to the app nowhere but into that
    /// request. The optional share is only there when every tooth has gone, so a partial call is never read as a whole charting.
    public static JsonObject ChartData(PerioSession session, IEnumerable<int>? teeth)
    {
        PerioChart chart = session.Chart;
        JsonObject values = [];
        // Tooth numbers that are not valid are dropped silently, and repeats are removed. Passing
        // an empty list gives no teeth, and it still leaves out the percentages, because only a
        // null list means the whole mouth.
        foreach (int tooth in (teeth ?? Teeth.All).Where(Teeth.IsValid).Distinct().Order())
        {
            JsonObject node = FullTooth(chart, tooth);
            if (node.Count > 0)
            {
                values[tooth.ToString()] = node;
            }
        }
        JsonObject data = new()
        {
            ["ok"] = true,
            ["teeth"] = values,
            ["missing"] = MissingList(chart)
        };
        // The assessment percentages are a share of every site in the mouth - a quarter of the chart would be a different thing,
        // so it is left out whenever only some teeth were asked for.
        if (teeth == null)
        {
            SiteIndices shares = PerioCalculations.Indices(chart);
            data["percent_sites"] = new JsonObject
            {
                ["bleeding"] = shares.Bleeding,
                ["suppuration"] = shares.Suppuration,
                ["plaque"] = shares.Plaque,
                ["calculus"] = shares.Calculus,
                ["sites_probed"] = shares.SitesProbed
            };
        }
        return data;
    }

    /// Everything the note needs, so a header asked for after deciding to write a note is never stale.
    public static string SessionState(PerioSession session)
    {
        PerioChart chart = session.Chart;
        JsonObject charted = [];

        // Furcation is left out of the charted summary even though FullTooth and Values still
        // report it.
        foreach ((string name, Field field) in PerioNames.SiteValues.Where(v => v.Field != Field.Furcation))
        {
            JsonObject bySide = [];
            foreach (Side side in Enum.GetValues<Side>())
            {
                // A tooth is listed under a side if any field on that side has a value. The teeth
                // for that side are then collapsed into ranges, for example "3-5, 9".
                List<int> teeth = Teeth.All.Where(t => Sites.OfSide(side).Any(s => session.HasValue(new CellKey(t, field, s)))).ToList();
                if (teeth.Count > 0)
                {
                    bySide[PerioNames.Of(side)] = Ranges(teeth);
                }
            }
            if (bySide.Count > 0)
            {
                charted[name] = bySide;
            }
        }

        JsonObject node = new()
        {
            ["type"] = "perio_state",
            ["settings"] = Settings(session.Settings),
            ["probe_order"] = ProbeOrderNode(session.Settings.Order, chart.MissingTeeth),
            ["missing"] = MissingList(chart),
            ["heads"] = Heads(session),
            ["charted"] = charted.Count > 0 ? charted : "nothing yet"
        };
        if (Marks(session) is { } marksNode)
        {
            node["marks"] = marksNode;
        }
        // Only the tooth and side of the most recent probing are sent. The site is reduced to its
        // side.
        if (session.LatestProbing is { } latest)
        {
            node["latest_probing"] = new JsonObject { ["tooth"] = latest.Tooth, ["side"] = PerioNames.Of(Sites.SideOf(latest.Site)) };
        }
        return node.ToJsonString(Compact);
    }

    /// Where each pass starts and ends, blank where missing teeth leave it empty.
    public static JsonObject ProbeOrderNode(ProbeOrder order, IReadOnlySet<int> missing)
    {
        return new JsonObject
        {
            ["passes"] = string.Join(", ", order.Passes.Select(p =>
            {
                List<int> present = p.Teeth.Where(t => !missing.Contains(t)).ToList();
                // Missing teeth are removed before the ends of the pass are taken. A pass listed
                // 1..16 with 1 and 16 missing reads "name 2-15", and one with every tooth missing
                // reads "name none".
                return present.Count == 0 ? $"{p.Name} none" : $"{p.Name} {present[0]}-{present[present.Count - 1]}";
            }))
        };
    }

    /// What changed outside a spoken turn, or null when nothing did. The model relays only what does not start with "No", so a
    /// change has to name itself. Changes are grouped by tooth, so one glance shows the whole of a tooth and two that belong
    /// together cannot read as though they sat side by side.
    public static string? OutsideChange(PerioSession session, IEnumerable<OutsideResult> results)
    {
        // A result counts when it was applied and either changed cells or moved a head, or when
        // the focus or a mark line moved. A focus change counts even if the result was not
        // applied.
        var changing = results.Where(r => r.Applied && (r.Changes.Count > 0 || MovesHeads(r.Action)) || FocusChanged(r)).ToList();
        if (changing.Count == 0)
        {
            return null;
        }
        JsonObject node = new()
        {
            ["type"] = "perio_update",
            ["source"] = string.Join(",", changing.Select(r => SourceOf(r.Action)).Distinct())
        };
        // The same cell can appear in several results. Values drops the duplicates, so each cell
        // is reported once in its tooth's group.
        var changed = changing.SelectMany(r => r.Changes).Select(c => c.Key).ToList();
        if (changed.Count > 0)
        {
            node["values"] = Values(session.Chart, changed);
        }
        if (changing.Any(r => r.Action is OutsideAction.Settings))
        {
            node["settings"] = Settings(session.Settings);
            node["probe_order"] = ProbeOrderNode(session.Settings.Order, session.Chart.MissingTeeth);
        }
        if (changing.Any(r => MovesHeads(r.Action)))
        {
            node["heads"] = Heads(session);
        }
        node["next"] = Next(session);
        // The focus is sent only when it or a mark line moved.
        if (changing.Any(FocusChanged) && Marks(session) is { } focusNode)
        {
            node["marks"] = focusNode;
        }
        return node.ToJsonString(Compact);
    }

    /// Every setting the chart depends on.
    public static JsonObject Settings(PerioSettings settings) => new()
    {
        ["sequence"] = PerioNames.Of(settings.Order),
        ["recession"] = settings.RecessionMidOnly ? "mid_only" : "all_sites",
        ["mgj"] = settings.MgjMidOnly ? "mid_only" : "all_sites"
    };

    /// Puts the notice about assumed marking into one of the line's facts, so the app draws it wherever the relay goes rather
    /// than alongside it - a relay that ignores this key still has the notice spoken instead of lost.
    public static string Placed(string output, Side side)
    {
        // Output that is not a JSON object, such as an array or a bare value, comes back unchanged
        // with no notice added. Text that is not valid JSON throws.
        if (JsonNode.Parse(output) is not JsonObject node)
        {
            return output;
        }
        // The notice starts with "No". Under the relay rule, this text is not spoken as though it
        // were a change.
        node["placed"] = $"No side was said, so the marks went on the {PerioNames.Of(side)}, the side being charted.";
        return node.ToJsonString(Compact);
    }

    public static string Ok(JsonObject? extra, PerioSession session)
    {
        JsonObject node = new() { ["ok"] = true };
        if (extra != null)
        {
            // Entries are detached from extra before being attached here, because a JsonNode can
            // have only one parent. Moving them empties the caller's object, and ToList takes a
            // copy so that removing entries doesn't break the loop. A key named ok or next in
            // extra is overwritten by the lines below.
            foreach ((string key, JsonNode? value) in extra.ToList())
            {
                extra.Remove(key);
                node[key] = value;
            }
        }
        node["next"] = Next(session);
        if (Marks(session) is { } marks)
        {
            node["marks"] = marks;
        }
        return node.ToJsonString(Compact);
    }

    public static string Error(string message) => new JsonObject { ["ok"] = false, ["error"] = message }.ToJsonString(Compact);

    /// 1,2,3,7,9,10 becomes "1-3, 7, 9-10".
    public static string Ranges(IEnumerable<int> teeth)
    {
        List<int> ordered = teeth.Distinct().Order().ToList();
        List<string> runs = [];
        // i moves forward only through i = end + 1 at the bottom of the loop, which is why the for
        // statement has no increment.
        for (int i = 0; i < ordered.Count;)
        {
            int end = i;
            // The run grows while the next tooth is exactly one higher. The list has already been
            // sorted and had duplicates removed, so for example 9,10 becomes "9-10".
            while (end + 1 < ordered.Count && ordered[end + 1] == ordered[end] + 1)
            {
                end++;
            }
            runs.Add(i == end ? ordered[i].ToString() : $"{ordered[i]}-{ordered[end]}");
            i = end + 1;
        }
        return string.Join(", ", runs);
    }

    private static JsonArray MissingList(PerioChart chart)
    {
        JsonArray missing = [];
        foreach (JsonNode? tooth in chart.MissingTeeth.Order())
        {
            missing.Add(tooth);
        }
        return missing;
    }

    /// <summary>
    /// These actions edit or mark at a head that is already there and never move it. Any action not
    /// listed, including ones added later, is treated as moving the heads.
    /// </summary>
    private static bool MovesHeads(OutsideAction action) => action is not (OutsideAction.Typed or OutsideAction.ClearAtHead
        or OutsideAction.MarkAtHead or OutsideAction.Unfocus or OutsideAction.AnswerAtMark
        or OutsideAction.ClearBeforeMarkBox);

    /// <summary>
    /// If either snapshot is missing, no focus change is reported.
    /// </summary>
    private static bool FocusChanged(OutsideResult result) =>
        result.HeadsBefore is { } before && result.HeadsAfter is { } after
        && (before.Focus != after.Focus
            || HeadsState.Marks.Any(m => before.OfMark(m) != after.OfMark(m)));

    /// <summary>
    /// Unknown actions map to "other", so they still name a source.
    /// </summary>
    private static string SourceOf(OutsideAction action) => action switch
    {
        OutsideAction.Typed or OutsideAction.TypeAtHead or OutsideAction.ClearBeforeHead or OutsideAction.ClearAtHead
        or OutsideAction.MarkAtHead => "typed",
        OutsideAction.Click => "click",
        OutsideAction.Unfocus => "grid",
        OutsideAction.AnswerAtMark or OutsideAction.ClearBeforeMarkBox => "typed",
        OutsideAction.Settings => "settings",
        _ => "other"
    };

    private static JsonObject ToothNode(PerioChart chart, int tooth, IReadOnlySet<CellKey> keys, bool includeEmpty)
    {
        JsonObject node = [];
        foreach ((string name, Field field) in PerioNames.SiteValues)
        {
            JsonObject bySite = [];
            foreach (Site site in Sites.All)
            {
                CellKey key = new(tooth, field, site);
                if (!keys.Contains(key))
                {
                    continue;
                }
                int? value = chart.Get(key);
                if (value.HasValue || includeEmpty)
                {
                    bySite[Sites.Name(site)] = value;
                }
            }
            if (bySite.Count > 0)
            {
                node[name] = bySite;
            }
        }

        foreach ((string name, Markers flag) in PerioNames.MarkerFlags)
        {
            JsonObject bySite = [];
            foreach (Site site in Sites.All)
            {
                if (!keys.Contains(new CellKey(tooth, Field.Markers, site)))
                {
                    continue;
                }
                bool on = (chart.MarkersAt(tooth, site) & flag) != 0;
                if (on || includeEmpty)
                {
                    bySite[Sites.Name(site)] = on;
                }
            }
            if (bySite.Count > 0)
            {
                node[name] = bySite;
            }
        }

        CellKey mobilityKey = CellKey.ToothLevel(tooth, Field.Mobility);
        if (keys.Contains(mobilityKey) && (includeEmpty || chart.Mobility(tooth) is { }))
        {
            // Mobility is a tooth-level value. When includeEmpty is set and there is no grade, the
            // key is written with a null value.
            node["mobility"] = chart.Mobility(tooth) is { } grade ? JsonValue.Create(grade) : null;
        }
        if (keys.Contains(CellKey.ToothLevel(tooth, Field.Missing)))
        {
            node["missing"] = chart.IsMissing(tooth);
        }
        return node;
    }
}
