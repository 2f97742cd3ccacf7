using System.Text.RegularExpressions;

namespace BrideTro.Perio;

/// <summary>
/// The word rules of the deterministic reader. Each reads the words as one shape or returns
/// null (or None). Numbers may come as digits or as words ("three", "twenty eight"); punctuation
/// and case do not matter.
/// </summary>
public static class SpokenRun
{
    /// <summary>A move round to the other side; Text is the words after the move.</summary>
    public sealed record Around(string Text);

    /// <summary>A corrected run, and how many of its numbers retake cells already charted (0: stream it from the head).</summary>
    public sealed record Retake(IReadOnlyList<int> Run, int NumberHeard);

    /// <summary>One finding said: its kind (a name of PerioRun.Findings), value, site word or name, tooth, and whether the tooth came with "for".</summary>
    public sealed record SpokenFinding(string Kind, int Value, string? Site, int? Tooth, bool For);

    /// <summary>Numbers, then one finding said in the same breath.</summary>
    public sealed record RunFinding(IReadOnlyList<int> Run, SpokenFinding Then);

    /// <summary>Marks said on one tooth: the site words or names said, and the marks.</summary>
    public sealed record MarkClause(int Tooth, IReadOnlyList<string> Sites, Markers Marks);

    private static readonly HashSet<string> Fillers = ["um", "umm", "uh", "uhh", "uhm", "er", "erm", "ah", "hmm", "mm", "mhm"];

    private static readonly string[] Units =
    [
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
    ];

    private static readonly string[][] CorrectionCues =
        [["make", "that"], ["make", "it"], ["i", "mean"], ["actually"], ["sorry"], ["correction"], ["no"]];

    private static readonly string[][] MissingCues = [["not", "present"], ["missing"], ["absent"]];

    private static readonly HashSet<string> Yes = ["yes", "yeah", "yep", "yup"];

    private static readonly HashSet<string> No = ["no", "nope", "nah"];

    private static readonly HashSet<string> Nothing =
        ["okay", "ok", "thanks", "thank", "you", "alright", "all", "right", "good", "great", "got", "it", "sure", "cool", "perfect"];

    /// <summary>The spoken names of the six sites, beside their written names and the site words.</summary>
    private static readonly Dictionary<string, string> SiteNames = new()
    {
        ["distal"] = "distal", ["mid"] = "mid", ["middle"] = "mid", ["mesial"] = "mesial",
        ["distobuccal"] = "DB", ["mesiobuccal"] = "MB", ["distolingual"] = "DL", ["mesiolingual"] = "ML",
        ["db"] = "DB", ["b"] = "B", ["mb"] = "MB", ["dl"] = "DL", ["l"] = "L", ["ml"] = "ML",
    };

    /// <summary>The words without fillers ("um", "uh") and the bracketed noise a microphone writes around them.</summary>
    public static string WithoutFillers(string words)
    {
        var text = Regex.Replace(words, @"\[[^\]]*\]|\([^)]*\)|<[^>]*>|\*[^*]*\*", " ");
        return string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !Fillers.Contains(Regex.Replace(w.ToLowerInvariant(), @"[^\p{L}]", ""))));
    }

    /// <summary>
    /// The numbers when the words are nothing else ("3 2 3", "three two three", "3-2-3"), else
    /// null. With <paramref name="chartGums"/>, a signed value reads too ("minus 1", "-1", "plus 2").
    /// </summary>
    public static IReadOnlyList<int>? OnlyNumbers(string words, bool chartGums) => Numbers(Tokens(words), chartGums);

    private static IReadOnlyList<int>? Numbers(IReadOnlyList<string> tokens, bool chartGums)
    {
        var numbers = new List<int>();
        for (int i = 0; i < tokens.Count; i++)
        {
            string token = tokens[i];
            if (Regex.IsMatch(token, @"^\d{1,9}(-\d{1,9})+$"))
                numbers.AddRange(token.Split('-').Select(int.Parse));
            else if (chartGums && Regex.IsMatch(token, @"^[+-]\d{1,9}$"))
                numbers.Add(int.Parse(token));
            else if (chartGums && token is "minus" or "negative" or "plus" && NumberAt(tokens, i + 1, out int value, out int used))
            {
                numbers.Add(token == "plus" ? value : -value);
                i += used;
            }
            else if (NumberAt(tokens, i, out int plain, out int length))
            {
                numbers.Add(plain);
                i += length - 1;
            }
            else
                return null;
        }
        return numbers.Count > 0 ? numbers : null;
    }

    /// <summary>
    /// A move round to the other side: "around", "go around", "around to the lingual", with the
    /// words after the move as Text; null when the words do not start with the move.
    /// </summary>
    public static Around? AroundTo(string words)
    {
        var tokens = Tokens(words);
        int i = 0;
        while (i < tokens.Count && tokens[i] is "and" or "go" or "going" or "come" or "coming" or "now")
            i++;
        if (i >= tokens.Count || tokens[i] != "around")
            return null;
        i++;
        while (i < tokens.Count && (tokens[i] is "to" or "the" or "on" || PerioNames.TryParseSide(tokens[i], out _)))
            i++;
        return new Around(string.Join(" ", tokens.Skip(i)));
    }

    /// <summary>The marks when the words are only mark names ("bleeding", "bop and plaque"), else None.</summary>
    public static Markers OnlyMarks(string words) => Marks(Tokens(words));

    private static Markers Marks(IEnumerable<string> tokens)
    {
        var marks = Markers.None;
        foreach (var token in tokens)
        {
            if (PerioNames.TryParseMark(token, out var flag))
                marks |= flag;
            else if (token != "and")
                return Markers.None;
        }
        return marks;
    }

    /// <summary>
    /// A correction cue ("actually", "sorry", "make that", "no"...) and the numbers after it;
    /// null when the words are no correction. Numbers said before the cue are not written yet, so
    /// the run is them with their last ones replaced by the numbers after the cue, and
    /// NumberHeard is 0. With none before the cue, the numbers retake the cells charted last: Run
    /// is them and NumberHeard their count.
    /// </summary>
    public static Retake? Corrected(string words)
    {
        var tokens = Tokens(words);
        var (at, length) = Find(tokens, CorrectionCues);
        if (at < 0)
            return null;
        var after = tokens.Skip(at + length).SkipWhile(t => t is "its" or "thats" or "is").ToList();
        if (Numbers(after, false) is not { } said)
            return null;
        if (at == 0)
            return new Retake(said, said.Count);
        if (Numbers([.. tokens.Take(at)], false) is not { } before)
            return null;
        return new Retake([.. before.Take(Math.Max(0, before.Count - said.Count)), .. said], 0);
    }

    /// <summary>The teeth said missing ("missing 5", "not present 5-8", "1, 16 and 32 are missing"), else null.</summary>
    public static IReadOnlyList<int>? MissingTeeth(string words)
    {
        var tokens = Tokens(words);
        var (at, length) = Find(tokens, MissingCues);
        if (at < 0)
            return null;
        tokens.RemoveRange(at, length);
        var teeth = new List<int>();
        for (int i = 0; i < tokens.Count; i++)
        {
            // Numbers that can be depths ("3 2 3, 5 is missing") are not read as teeth.
            if (tokens[i] is "is" && teeth.Count > 1)
                return null;
            if (tokens[i] is "and" or "tooth" or "teeth" or "number" or "numbers" or "is" or "are" or "also")
                continue;
            if (Regex.Match(tokens[i], @"^(\d{1,9})-(\d{1,9})$") is { Success: true } range)
            {
                if (!AddRange(teeth, int.Parse(range.Groups[1].Value), int.Parse(range.Groups[2].Value)))
                    return null;
                continue;
            }
            if (!NumberAt(tokens, i, out int first, out int used) || !Teeth.IsValid(first))
                return null;
            i += used - 1;
            if (i + 2 < tokens.Count && tokens[i + 1] is "to" or "through" or "thru" or "-"
                && NumberAt(tokens, i + 2, out int last, out int lastUsed))
            {
                if (!AddRange(teeth, first, last))
                    return null;
                i += 1 + lastUsed;
                continue;
            }
            if (teeth.Contains(first))
                return null;
            teeth.Add(first);
        }
        return teeth.Count > 0 ? teeth : null;
    }

    /// <summary>The mark of a yes/no pass named as a pass ("full mouth bleeding", "for bleeding", "back to bleeding"), else None.</summary>
    public static Markers ForMarks(string words)
    {
        var tokens = Tokens(words);
        int start = PassPhrase(tokens);
        if (start == 0)
            return Markers.None;
        return Marks(tokens.Skip(start));
    }

    /// <summary>The measure a pass names ("full mouth recession", "back to probing", "MGJ"; "kg" is MGJ), else null.</summary>
    public static Measure? ForMeasure(string words)
    {
        var tokens = Tokens(words);
        var rest = string.Join(" ", tokens.Skip(PassPhrase(tokens)));
        return PerioNames.TryParseMeasure(rest is "kg" or "m g j" ? "mgj" : rest, out var measure) ? measure : null;
    }

    /// <summary>
    /// One finding said alone ("furcation 2", "mobility 1 on 14", "recession 2 on 28 distal",
    /// "for 14 furcation 2"), else null. For is set when the tooth was said with "for".
    /// </summary>
    public static SpokenFinding? Finding(string words) => ReadFinding(Tokens(words));

    /// <summary>Numbers and then one finding with no tooth, in one breath ("4, furcation 1"), else null.</summary>
    public static RunFinding? RunThenFinding(string words)
    {
        var tokens = Tokens(words);
        int at = tokens.FindIndex(t => FindingKind(t) is not null);
        if (at <= 0 || Numbers([.. tokens.Take(at)], false) is not { } run)
            return null;
        return ReadFinding(tokens.Skip(at).ToList()) is { Tooth: null } finding ? new RunFinding(run, finding) : null;
    }

    /// <summary>A run in which "for" stands for four ("3 for 3" is 3 4 3), else null.</summary>
    public static IReadOnlyList<int>? WithForAsFour(string words)
    {
        var tokens = Tokens(words);
        if (!tokens.Contains("for"))
            return null;
        return Numbers([.. tokens.Select(t => t == "for" ? "4" : t)], false);
    }

    /// <summary>
    /// Marks said on named teeth and sites ("bleeding on 3 distal and 5 mesial", "plaque 14 DB",
    /// "bleeding on 3 distal, plaque on 5 mesial"), else null. Every tooth needs a site.
    /// </summary>
    public static IReadOnlyList<MarkClause>? MarkSites(string words) => Clauses(Tokens(words), Markers.None);

    /// <summary>The marks of the previous words' last clause carried on to these ("and also 5 mesial"), else null.</summary>
    public static IReadOnlyList<MarkClause>? MarkSitesAfter(string previous, string words) =>
        MarkSites(previous) is [.., var last] ? Clauses(Tokens(words), last.Marks) : null;

    /// <summary>Whether any word names a mark.</summary>
    public static bool SaysMark(string words) => Tokens(words).Any(t => PerioNames.TryParseMark(t, out _));

    /// <summary>Whether any word names a side (facial, buccal, lingual, palatal).</summary>
    public static bool NamesSide(string words) => Tokens(words).Any(t => PerioNames.TryParseSide(t, out _));

    /// <summary>The answers when the words are only yes and no words, in order, else null.</summary>
    public static IReadOnlyList<bool>? Answers(string words)
    {
        var tokens = Tokens(words);
        if (tokens.Count == 0 || !tokens.All(t => Yes.Contains(t) || No.Contains(t)))
            return null;
        return [.. tokens.Select(Yes.Contains)];
    }

    /// <summary>Whether the words chart nothing: none at all, or only words such as "okay" or "thanks".</summary>
    public static bool SaysNothing(string words) => Tokens(words).All(Nothing.Contains);

    /// <summary>Lowercase words without punctuation; digits keep their signs and hyphens, spelled numbers lose theirs.</summary>
    private static List<string> Tokens(string words)
    {
        var text = words.ToLowerInvariant().Replace("'", "").Replace("’", "");
        text = Regex.Replace(text, @"(?<=\p{L})-(?=\p{L})", " ");
        text = Regex.Replace(text, @"[^\p{L}\p{N}+\-\s]", " ");
        return [.. text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)];
    }

    /// <summary>A number at a token: digits, a word from zero to nineteen, or twenty or thirty with an optional unit after it.</summary>
    private static bool NumberAt(IReadOnlyList<string> tokens, int i, out int value, out int used)
    {
        value = 0;
        used = 1;
        if (i >= tokens.Count)
            return false;
        if (Regex.IsMatch(tokens[i], @"^\d+$"))
            return int.TryParse(tokens[i], out value);
        if (Array.IndexOf(Units, tokens[i]) is var unit and >= 0)
        {
            value = unit;
            return true;
        }
        if (tokens[i] is not ("twenty" or "thirty"))
            return false;
        value = tokens[i] == "twenty" ? 20 : 30;
        if (i + 1 < tokens.Count && Array.IndexOf(Units, tokens[i + 1]) is var more and >= 1 and <= 9)
        {
            value += more;
            used = 2;
        }
        return true;
    }

    /// <summary>The first place one of the phrases is said, and its length; (-1, 0) when none is.</summary>
    private static (int At, int Length) Find(IReadOnlyList<string> tokens, string[][] phrases)
    {
        for (int i = 0; i < tokens.Count; i++)
            foreach (var phrase in phrases)
                if (i + phrase.Length <= tokens.Count && phrase.Select((w, k) => tokens[i + k] == w).All(x => x))
                    return (i, phrase.Length);
        return (-1, 0);
    }

    private static bool AddRange(List<int> teeth, int from, int to)
    {
        if (!Teeth.IsValid(from) || !Teeth.IsValid(to))
            return false;
        int step = from <= to ? 1 : -1;
        for (int t = from; t != to + step; t += step)
            if (!teeth.Contains(t))
                teeth.Add(t);
        return true;
    }

    /// <summary>How many leading words name a pass ("full mouth", "for", "back to", with "and", "now" or "do" before), 0 when none.</summary>
    private static int PassPhrase(IReadOnlyList<string> tokens)
    {
        int i = 0;
        while (i < tokens.Count && tokens[i] is "and" or "now" or "do" or "lets" or "going")
            i++;
        int named = i + 1 < tokens.Count && tokens[i] == "full" && tokens[i + 1] == "mouth" ? 2
            : i + 1 < tokens.Count && tokens[i] == "back" && tokens[i + 1] is "to" or "for" ? 2
            : i < tokens.Count && tokens[i] == "for" ? 1
            : 0;
        return named == 0 ? 0 : i + named;
    }

    /// <summary>The finding kind a word names ("kg" is MGJ), else null.</summary>
    private static string? FindingKind(string token)
    {
        var word = token == "kg" ? "mgj" : token;
        return PerioRun.Findings.Any(f => f.Kind == word) ? word : null;
    }

    /// <summary>
    /// [for|on|tooth N] kind [grade|class] value, then in any order a tooth after on, at, for or
    /// tooth, and a site word or name. A recession value may be signed.
    /// </summary>
    private static SpokenFinding? ReadFinding(List<string> tokens)
    {
        int? tooth = null;
        bool isFor = false;
        int i = 0;
        if (tokens.Count > 1 && tokens[0] is "for" or "on" or "tooth" && NumberAt(tokens, 1, out int lead, out int leadUsed))
        {
            (tooth, isFor) = (lead, tokens[0] == "for");
            i = 1 + leadUsed;
        }
        if (i >= tokens.Count || FindingKind(tokens[i]) is not { } kind)
            return null;
        i++;
        if (i < tokens.Count && tokens[i] is "grade" or "class")
            i++;
        int sign = 1;
        if (kind == "recession" && i < tokens.Count && tokens[i] is "minus" or "negative" or "plus")
            sign = tokens[i++] == "plus" ? 1 : -1;
        else if (kind == "recession" && i < tokens.Count && Regex.IsMatch(tokens[i], @"^[+-]\d{1,9}$"))
            (tokens[i], sign) = (tokens[i][1..], tokens[i][0] == '-' ? -1 : 1);
        if (!NumberAt(tokens, i, out int value, out int used))
            return null;
        i += used;
        string? site = null;
        while (i < tokens.Count)
        {
            if (tooth is null && tokens[i] is "on" or "at" or "for" or "tooth" && NumberAt(tokens, i + 1, out int named, out int namedUsed))
            {
                (tooth, isFor) = (named, tokens[i] == "for");
                i += 1 + namedUsed;
            }
            else if (site is null && SiteNames.TryGetValue(tokens[i], out var word))
            {
                site = word;
                i++;
            }
            else if (tokens[i] is "the" or "site")
                i++;
            else
                return null;
        }
        if (tooth is { } t && !Teeth.IsValid(t))
            return null;
        return new SpokenFinding(kind, sign * value, site, tooth, isFor);
    }

    /// <summary>
    /// Mark words then teeth, each with its sites; a mark word after a clause starts new marks.
    /// Null when a tooth comes with no marks or no site, or a word is none of these.
    /// </summary>
    private static IReadOnlyList<MarkClause>? Clauses(List<string> tokens, Markers marks)
    {
        var clauses = new List<(int Tooth, List<string> Sites, Markers Marks)>();
        bool inMarks = false;
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i] is "on" or "at" or "and" or "also" or "tooth" or "the")
                continue;
            if (PerioNames.TryParseMark(tokens[i], out var flag))
            {
                marks = inMarks ? marks | flag : flag;
                inMarks = true;
                continue;
            }
            if (SiteNames.TryGetValue(tokens[i], out var site))
            {
                if (clauses.Count == 0)
                    return null;
                clauses[^1].Sites.Add(site);
                continue;
            }
            if (!NumberAt(tokens, i, out int tooth, out int used) || !Teeth.IsValid(tooth) || marks == Markers.None)
                return null;
            i += used - 1;
            clauses.Add((tooth, [], marks));
            inMarks = false;
        }
        if (clauses.Count == 0 || clauses.Any(c => c.Sites.Count == 0))
            return null;
        return [.. clauses.Select(c => new MarkClause(c.Tooth, c.Sites, c.Marks))];
    }
}
