namespace BrideTro.Perio;

using System;
using System.Collections.Generic;
using System.Linq;

/// Parsing the words and labels that name things in an exam.
///
/// The spoken form and the edited-form label are one grammar;
/// these are the word-level half of it.
public static class PerioNames
{
    public const string Mobility = "mobility";
    public const string Tooth = "tooth";
    public const string Arch = "arch";

    /// The four kinds an exam records by site.
    public static IReadOnlyList<(string Name, Field Field)> SiteValues { get; } =
    [
        ("probing", Field.Probing),
        ("recession", Field.GingivalMargin),
        ("mgj", Field.Mgj),
        ("furcation", Field.Furcation),
    ];

    /// The measure a word names, matched without regard to case.
    public static bool TryParseMeasure(string? text, out Measure measure)
    {
        // Enum.GetValues covers every member, so a Measure added without a name in Of throws here
        // on the first parse.
        foreach (var candidate in Enum.GetValues<Measure>())
            if (string.Equals(text?.Trim(), Of(candidate), StringComparison.OrdinalIgnoreCase))
            {
                measure = candidate;
                return true;
            }

        // On failure the out value is Probing, which carries no meaning; check the return.
        measure = Measure.Probing;
        return false;
    }

    public static string Of(Measure measure) => measure switch
    {
        Measure.Probing => "probing",
        Measure.Recession => "recession",
        Measure.Mgj => "mgj",
        _ => throw new ArgumentOutOfRangeException(nameof(measure)),
    };

    /// The name of a probing-point order: its preset's name, or "custom"
    /// where it matches no preset.
    public static string Of(ProbeOrder order)
    {
        var preset = ProbeOrder.PresetIndex(order);
        return preset < 0 ? "custom" : ProbeOrder.Presets[preset].Name;
    }

    public static string Of(Side side) => side == Side.Facial ? "facial" : "lingual";

    /// <summary>
    /// Takes one mark only; a combined or None flag matches nothing and First throws.
    /// </summary>
    public static string Of(Markers mark) =>
        MarkerFlags.First(m => m.Flag == mark).Name;

    /// The site marks and the words for them.
    public static IReadOnlyList<(string Name, Markers Flag)> MarkerFlags { get; } =
    [
        ("bleeding", Markers.Bleeding),
        ("suppuration", Markers.Suppuration),
        ("plaque", Markers.Plaque),
        ("calculus", Markers.Calculus),
    ];

    public static bool TryParseMark(string? text, out Markers flag)
    {
        // BOP is the shortest way to say it.
        var name = text?.Trim().ToLowerInvariant() switch
        {
            "bop" => "bleeding",
            "pus" or "sup" => "suppuration",
            "tartar" => "calculus",
            var other => other,
        };

        // An unknown word leaves the flag None, which is how failure is told apart.
        flag = MarkerFlags.FirstOrDefault(m => m.Name == name).Flag;
        return flag != Markers.None;
    }

    public static bool TryParseArch(string? text, out bool maxillary)
    {
        switch (text?.Trim().ToLowerInvariant())
        {
            case "upper" or "maxillary":
                maxillary = true;
                return true;

            case "lower" or "mandibular":
                maxillary = false;
                return true;

            default:
                // On failure maxillary is set true only to satisfy the out; it means nothing.
                maxillary = true;
                return false;
        }
    }

    public static bool TryParseSide(string? text, out Side side)
    {
        switch (text?.Trim().ToLowerInvariant())
        {
            case "facial" or "buccal":
                side = Side.Facial;
                return true;

            case "lingual" or "palatal":
                side = Side.Lingual;
                return true;

            default:
                // Facial is just the out default on failure; only the return says whether the word
                // named a side.
                side = Side.Facial;
                return false;
        }
    }
}
