using System.Text.Json.Nodes;

namespace BrideTro.Perio;

/// <summary>
/// A run as the clinician said it: numbers (stream_perio) or yes/no answers (stream_marks), with
/// any mark or finding said along the way, and where each of them lands on the chart.
/// </summary>
public static class PerioRun
{
    /// <summary>The finding kinds a run may carry, by the names update_perio takes, with their fields.</summary>
    public static IReadOnlyList<(string Kind, Field Field)> Findings { get; } =
    [
        ("recession", Field.GingivalMargin),
        ("mgj", Field.Mgj),
        ("furcation", Field.Furcation),
        ("mobility", Field.Mobility),
    ];

    /// <summary>The words a rider's site may be besides a site name, each on the run's side.</summary>
    public static IReadOnlyList<string> SiteWords { get; } = ["distal", "mid", "mesial"];

    /// <summary>A chart with nothing on it, for the rules that depend on the tooth and site alone.</summary>
    private static readonly PerioChart Blank = new();

    /// <summary>One thing said in a run.</summary>
    public abstract record Item;

    /// <summary>A number, for the next site of the run.</summary>
    public sealed record Number(int Value) : Item;

    /// <summary>A yes (true) or no (false) for the next site of a marks run.</summary>
    public sealed record Answer(bool Yes) : Item;

    /// <summary>A mark said along the way; the site word or site, and the tooth, only when said.</summary>
    public sealed record Mark(string Name, string? Site, int? Tooth) : Item;

    /// <summary>A finding said along the way: its kind, field and value, and the site and tooth when said.</summary>
    public sealed record Finding(string Name, Field Field, int Value, string? Site, int? Tooth) : Item;

    /// <summary>An item that could not be read or placed, as it was sent, and why.</summary>
    public sealed record BadPlace(string Text, string Why) : Item;

    /// <summary>The items of a run, and why the run does not read (null when it does).</summary>
    public sealed record Run(IReadOnlyList<Item> Items, string? Error)
    {
        /// <summary>The items that take a site: the numbers, or in a marks run the answers.</summary>
        public int Places => Items.Count(IsPlace);

        /// <summary>The numbers, or in a marks run the answers: the sites the run fills.</summary>
        public int Count => Places;

        public IReadOnlyList<int> Numbers => [.. Items.OfType<Number>().Select(n => n.Value)];

        public bool HasRiders => Items.Any(IsRider);

        /// <summary>A mark or finding said before the first number or answer.</summary>
        public bool LeadingRiders => Items.TakeWhile(i => !IsPlace(i)).Any(IsRider);

        /// <summary>A mark or finding said before the last number or answer.</summary>
        public bool HasRiderBeforeLastPlace
        {
            get
            {
                int last = Items.ToList().FindLastIndex(IsPlace);
                return Items.Take(Math.Max(last, 0)).Any(IsRider);
            }
        }
    }

    private static bool IsPlace(Item item) => item is Number or Answer;

    private static bool IsRider(Item item) => item is Mark or Finding;

    /// <summary>
    /// Reads the arguments' run: numbers, or true/false when <paramref name="answers"/>, and each
    /// mark or finding object. An item that does not read stays in the run as a
    /// <see cref="BadPlace"/>, and the run's Error says what to send instead.
    /// </summary>
    public static Run Read(JsonNode? arguments, bool answers)
    {
        string expected = answers
            ? "true for each yes and false for each no, with any mark or finding as an object right after its answer"
            : "each number said, with any mark or finding as an object right after its number";
        if (arguments is not JsonObject args || args["run"] is not JsonArray list)
            return new Run([], $"run must be a list: {expected}. Nothing was written.");
        var items = new List<Item>();
        string? error = null;
        for (int i = 0; i < list.Count; i++)
        {
            var item = ReadItem(list[i], answers, out string? why);
            if (item is null)
            {
                string text = list[i]?.ToJsonString() ?? "null";
                item = new BadPlace(text, why!);
                error ??= $"run item {i + 1} ({text}) {why} Send run as {expected}. Nothing was written.";
            }
            items.Add(item);
        }
        return new Run(items, error);
    }

    private static Item? ReadItem(JsonNode? node, bool answers, out string? why)
    {
        why = null;
        if (node is JsonValue value && value.TryGetValue<bool>(out bool yes))
        {
            if (answers)
                return new Answer(yes);
            why = "is a yes or no, which goes in stream_marks.";
            return null;
        }
        if (node is JsonValue && PerioTools.TryInt(node, out int number))
        {
            if (!answers)
                return new Number(number);
            why = "is a number; numbers go in stream_perio.";
            return null;
        }
        if (node is not JsonObject item)
        {
            why = answers ? "is not true, false, a mark or a finding." : "is not a whole number, a mark or a finding.";
            return null;
        }
        bool isMark = item.ContainsKey("mark");
        string[] keys = isMark ? ["mark", "site", "tooth"] : ["finding", "value", "site", "tooth"];
        string? unknown = item.Select(kv => kv.Key).FirstOrDefault(k => !keys.Contains(k));
        if (unknown is not null || !isMark && !item.ContainsKey("finding"))
        {
            why = isMark || item.ContainsKey("finding")
                ? $"has no field named {unknown}; its fields are {string.Join(", ", keys)}."
                : "is neither a mark ({\"mark\": \"bleeding\"}) nor a finding ({\"finding\": \"furcation\", \"value\": 1}).";
            return null;
        }
        string? site = null;
        if (item["site"] is JsonNode siteNode)
        {
            site = PerioTools.Str(siteNode);
            if (site is null || SitesOf(site, Side.Facial).Count == 0)
            {
                why = $"has a site that is none of {string.Join(", ", SiteWords.Concat(Sites.All.Select(Sites.Name)))}.";
                return null;
            }
        }
        int? tooth = null;
        if (item["tooth"] is JsonNode toothNode)
        {
            if (!PerioTools.TryInt(toothNode, out int named) || !Teeth.IsValid(named))
            {
                why = "has a tooth that is not a number from 1 to 32.";
                return null;
            }
            tooth = named;
        }
        if (isMark)
        {
            if (!PerioNames.TryParseMark(PerioTools.Str(item["mark"]), out var flag))
            {
                why = "names a mark that is none of bleeding, suppuration, plaque or calculus.";
                return null;
            }
            return new Mark(PerioNames.Of(flag), site, tooth);
        }
        string? kind = PerioTools.Str(item["finding"])?.Trim().ToLowerInvariant();
        if (!Findings.Any(f => f.Kind == kind))
        {
            why = $"names a finding that is none of {string.Join(", ", Findings.Select(f => f.Kind))}.";
            return null;
        }
        if (!PerioTools.TryInt(item["value"], out int grade))
        {
            why = "needs value, a whole number.";
            return null;
        }
        return new Finding(kind!, Findings.First(f => f.Kind == kind).Field, grade, site, tooth);
    }

    /// <summary>The site or sites a said site word or site name means on a side; none for another word.</summary>
    public static IReadOnlyList<Site> SitesOf(string word, Side side) => word.Trim().ToLowerInvariant() switch
    {
        "distal" => [Sites.Distal(side)],
        "mid" => [Sites.Mid(side)],
        "mesial" => [Sites.Mesial(side)],
        _ => Sites.TryParse(word, out var site) ? [site] : [],
    };

    /// <summary>
    /// The refusal for a finding of the run's own measure, or a mark of the pass's own mark: each
    /// would write the cells the numbers or answers write. Null otherwise.
    /// </summary>
    public static string? OwnKind(Run run, Field? field, Markers? mark)
    {
        foreach (var item in run.Items)
        {
            if (item is Finding finding && finding.Field == field)
                return $"{finding.Name} {finding.Value} was sent as a finding in a {finding.Name} run, where it would write the cells the numbers write. Send it as a number in run, in the order said. Nothing was written.";
            if (item is Mark said && mark is { } own && said.Name == PerioNames.Of(own))
                return $"{said.Name} was sent as a mark in a {said.Name} pass: there it is an answer. Send true in run, right where it was said. Nothing was written.";
        }
        return null;
    }

    /// <summary>
    /// The cell writes of a run and the items skipped. Numbers go on the positions in order in
    /// <paramref name="field"/>; answers set or clear <paramref name="mark"/> there. Each mark or
    /// finding goes on the site of the number or answer it follows (before the first one, on
    /// <paramref name="lead"/>), or on the site or tooth it names, on the run's side. One the rules
    /// refuse there is skipped with the rules' words for the clinician.
    /// </summary>
    public static (IReadOnlyList<(CellKey Key, int? Value)> Writes, IReadOnlyList<SkippedItem> Skipped) Writes(
        PerioSession session, Run run, IReadOnlyList<Position> positions, Position? lead, Field? field, Markers? mark)
    {
        var (writes, skipped, _) = Place(session.Chart, run, positions, lead, field, mark);
        return (writes, skipped);
    }

    /// <summary>The aim strings of the run's marks and findings where they land ("14 bleeding DB", "14 furcation B", "14 mobility").</summary>
    public static IEnumerable<string> RiderAims(
        PerioChart chart, Run run, IReadOnlyList<Position>? positions, Position? lead, Field? field, Markers? mark) =>
        Place(chart, run, positions ?? [], lead, field, mark).Aims;

    /// <summary>
    /// Where a finding said at a cell lands: the tooth it names, else the cell's; the site it
    /// names on the cell's side, else recession and MGJ at the mid site, furcation at the cell
    /// or the side's one furcation site, mobility on the tooth. The skipped item when the rules
    /// refuse it there.
    /// </summary>
    public static (IReadOnlyList<Position> Cells, SkippedItem? Skipped) Intended(Finding finding, Position cell)
    {
        var (at, key) = Land(finding, cell);
        if (PerioRules.Check(Blank, key, finding.Value) is { } refusal)
            return ([], new SkippedItem(Describe(finding), at.Tooth, refusal.ForClinician));
        return ([at], null);
    }

    private static (Position At, CellKey Key) Land(Finding finding, Position cell)
    {
        int tooth = finding.Tooth ?? cell.Tooth;
        var side = Sites.SideOf(cell.Site);
        Site site;
        if (finding.Site is { } word)
            site = SitesOf(word, side)[0];
        else if (finding.Field != Field.Furcation)
            site = Sites.Mid(side);
        else if (tooth == cell.Tooth && PerioRules.FurcationRecordable(tooth, cell.Site))
            site = cell.Site;
        else
            site = Sites.OfSide(side).Where(s => PerioRules.FurcationRecordable(tooth, s)).ToList() is [var only] ? only : Sites.Mid(side);
        var key = CellKey.IsToothLevel(finding.Field) ? CellKey.ToothLevel(tooth, finding.Field) : new CellKey(tooth, finding.Field, site);
        return (new Position(tooth, site), key);
    }

    private static (List<(CellKey Key, int? Value)> Writes, List<SkippedItem> Skipped, List<string> Aims) Place(
        PerioChart chart, Run run, IReadOnlyList<Position> positions, Position? lead, Field? field, Markers? mark)
    {
        var writes = new List<(CellKey Key, int? Value)>();
        var skipped = new List<SkippedItem>();
        var aims = new List<string>();
        // Marks on one cell fold into one value, so an answer and a mark said on the same site make
        // one write.
        var masks = new Dictionary<CellKey, int>();
        void SetMask(CellKey key, Func<Markers, Markers> change)
        {
            if (masks.TryGetValue(key, out int index))
            {
                writes[index] = (key, (int)change((Markers)writes[index].Value.GetValueOrDefault()));
                return;
            }
            masks[key] = writes.Count;
            writes.Add((key, (int)change(chart.MarkersAt(key.Tooth, key.Site))));
        }

        Position? anchor = lead;
        int placed = 0;
        foreach (var item in run.Items)
        {
            if (IsPlace(item))
            {
                anchor = placed < positions.Count ? positions[placed] : null;
                placed++;
                if (anchor is not { } at)
                    continue;
                if (item is Number number && field is { } numbers)
                    writes.Add((new CellKey(at.Tooth, numbers, at.Site), number.Value));
                else if (item is Answer answer && mark is { } asked)
                    SetMask(new CellKey(at.Tooth, Field.Markers, at.Site), was => answer.Yes ? was | asked : was & ~asked);
                continue;
            }
            var named = item switch { Mark m => m.Tooth, Finding f => f.Tooth, _ => null };
            var side = anchor is { } a ? Sites.SideOf(a.Site) : positions.Count > 0 ? Sites.SideOf(positions[0].Site) : (Side?)null;
            if (side is not { } runSide || (anchor is null && named is null))
            {
                skipped.Add(new SkippedItem(Describe(item), named, $"{Describe(item)} wasn't charted: it came before any number. Say it again after its number."));
                continue;
            }
            var cell = anchor is { } near && (named is null || named == near.Tooth) ? near : new Position(named!.Value, Sites.Mid(runSide));
            if (item is Mark said)
            {
                PerioNames.TryParseMark(said.Name, out var flag);
                var site = said.Site is { } word ? SitesOf(word, runSide)[0] : cell.Site;
                var key = new CellKey(cell.Tooth, Field.Markers, site);
                if (PerioRules.Check(chart, key, (int)flag) is { } refusal)
                {
                    skipped.Add(new SkippedItem(Describe(item), cell.Tooth, refusal.ForClinician));
                    continue;
                }
                SetMask(key, was => was | flag);
                aims.Add($"{cell.Tooth} {said.Name} {Sites.Name(site)}");
            }
            else if (item is Finding finding)
            {
                var (at, key) = Land(finding, cell);
                if (PerioRules.Check(chart, key, finding.Value) is { } refusal)
                {
                    skipped.Add(new SkippedItem(Describe(item), at.Tooth, refusal.ForClinician));
                    continue;
                }
                writes.Add((key, finding.Value));
                aims.Add(CellKey.IsToothLevel(key.Field) ? $"{at.Tooth} {finding.Name}" : $"{at.Tooth} {finding.Name} {Sites.Name(at.Site)}");
            }
        }
        return (writes, skipped, aims);
    }

    private static string Describe(Item item) => item switch
    {
        Mark mark => mark.Name,
        Finding finding => $"{finding.Name} {finding.Value}",
        _ => item.ToString(),
    };
}
