namespace BrideTro.Perio;

using System.Collections.Generic;
using System.Linq;

/// The row kinds by name — what a correction or a command names.
public static class PerioKindNames
{
    /// Every name a kind goes by: the single kinds, then the groups.
    public static IReadOnlyList<(string Name, PerioKinds Flag)> Names { get; } =
    [
        ("probing", PerioKinds.Probing),
        ("recession", PerioKinds.Recession),
        ("mgj", PerioKinds.Mgj),
        ("furcation", PerioKinds.Furcation),
        ("mobility", PerioKinds.Mobility),
        ("bleeding", PerioKinds.Bleeding),
        ("suppuration", PerioKinds.Suppuration),
        ("plaque", PerioKinds.Plaque),
        ("calculus", PerioKinds.Calculus),
        ("depths", PerioKinds.Probing),
        ("findings", PerioKinds.Findings),
        ("marks", PerioKinds.Marks),
    ];

    /// The names that stand for a whole group, tried first when naming a set.
    public static IReadOnlyList<(string Name, PerioKinds Flag)> Groups { get; } =
    [
        ("depths", PerioKinds.Probing),
        ("findings", PerioKinds.Findings),
        ("marks", PerioKinds.Marks),
    ];

    public static bool TryParse(string text, out PerioKinds kinds)
    {
        // "kg" is another label for the MGJ; people will say it.
        var word = text?.Trim().ToLowerInvariant() is "kg" ? "mgj" : text?.Trim().ToLowerInvariant();

        // A mark's name is also its abbreviation, and both say the same thing.
        if (PerioNames.TryParseMark(word, out var asMark))
            word = PerioNames.Of(asMark);

        // A name not in the list gives the default tuple, whose flag is None, so the method then
        // returns false.
        kinds = Names.FirstOrDefault(n => n.Name == word).Flag;
        return kinds != PerioKinds.None;
    }

    public static IReadOnlyList<string> ToNames(PerioKinds kinds)
    {
        var names = new List<string>();

        // Groups are taken out whole before singles, so a set holding all of Marks reads as
        // "marks", not four mark names.
        foreach (var (name, flag) in Groups)
            if ((kinds & flag) == flag)
            {
                names.Add(name);
                kinds &= ~flag;
            }

        // Group flags are skipped as singles by IsSingle; "depths" maps to the single Probing
        // flag, but Probing is already cleared by the groups pass.
        names.AddRange(Names.Where(n => IsSingle(n.Flag) && (kinds & n.Flag) != 0).Select(n => n.Name));
        return names;
    }

    public static string Spoken(PerioKinds kinds) =>
        Join(ToNames(kinds).Select(Display).ToList());

    /// <summary>
    /// True for one bit and also for zero; zero never matches since kinds &amp; 0 is 0.
    /// </summary>
    static bool IsSingle(PerioKinds kinds) => (kinds & (kinds - 1)) == 0;

    static string Display(string name) => name == "mgj" ? "MGJ" : name;

    /// <summary>
    /// Three parts read "a, b and c", with no comma before "and".
    /// </summary>
    static string Join(IReadOnlyList<string> parts) => parts.Count switch
    {
        0 => "nothing",
        1 => parts[0],
        _ => $"{string.Join(", ", parts.Take(parts.Count - 1))} and {parts[^1]}",
    };

    /// Whether the kinds take in the given field.
    public static bool Covers(this PerioKinds kinds, Field field) => field switch
    {
        Field.Probing => (kinds & PerioKinds.Probing) != 0,
        Field.GingivalMargin => (kinds & PerioKinds.Recession) != 0,
        Field.Mgj => (kinds & PerioKinds.Mgj) != 0,
        Field.Furcation => (kinds & PerioKinds.Furcation) != 0,
        Field.Mobility => (kinds & PerioKinds.Mobility) != 0,
        Field.Markers => (kinds & PerioKinds.Marks) != 0,
        _ => false,
    };

    /// The site marks among the kinds.
    public static Markers MarksOf(this PerioKinds kinds) =>
        ((kinds & PerioKinds.Bleeding) != 0 ? Markers.Bleeding : Markers.None)
        | ((kinds & PerioKinds.Suppuration) != 0 ? Markers.Suppuration : Markers.None)
        | ((kinds & PerioKinds.Plaque) != 0 ? Markers.Plaque : Markers.None)
        | ((kinds & PerioKinds.Calculus) != 0 ? Markers.Calculus : Markers.None);
}
