using System.Collections.Generic;

using System.Linq;



namespace BrideTro.Perio;



/// <summary>
/// What a value may be charted at, and the refusal for a value that may not.
/// </summary>
public static class PerioRules
{
    /// <summary>
    /// The upper bound for every ranged field, including recession.
    /// </summary>
    public const int MaxMm = 19;

    // The lowest recession value that may be charted.
    public const int MinRecession = -9;

    /// <summary>What the clinician is told when a value cannot be recorded.</summary>
    public const string SayItAgain = "Didn't catch that. Please say it again.";

    /// <summary>What the clinician is told after an out-of-range value.</summary>
    public const string SayAgain = "Please say it again.";


    /// <summary>The lowest value a field may hold: <see cref="MinRecession"/> for recession, <c>0</c> for everything else.</summary>
    public static int Lowest(Field field) => field is Field.GingivalMargin ? MinRecession : 0;


    /// <summary>
    /// Why teeth with readings can't be skipped: "Tooth 6 has readings, ..." for one tooth,
    /// "Teeth 6, 7 and 8 have readings, ..." for several.
    /// </summary>
    public static string HaveReadings(IReadOnlyList<int> teeth)
    {
        // Several teeth read "6, 7 and 8"; the list must not be empty, since an empty list indexes
        // past its end.
        return teeth.Count == 1
            ? $"Tooth {teeth[0]} has readings, so it can't be skipped."
            : $"Teeth {string.Join(", ", teeth.SkipLast(1))} and {teeth[^1]} have readings, so they can't be skipped.";
    }




    /// <summary>
    /// The refusal for a write that can't be recorded, or <see langword="null"/> when the write is coherent.
    /// </summary>
    public static Refusal? Check(PerioChart chart, CellKey key, int? value)
    {
        var tooth = key.Tooth;
        if (!Teeth.IsValid(tooth))
        {
            return new Refusal(
                $"Tooth {tooth} does not exist; teeth are numbered 1 to 32.",
                SayItAgain);
        }
        // The presence check comes before the range checks, so a value on a missing tooth is
        // refused for that reason even when it is in range.
        if (!Holds(chart, key, value))
        {
            // A missing mark refused here means the tooth has values; any other refusal here means
            // a value was written to a tooth marked missing.
            return key.Field is Field.Missing
                ? new Refusal(
                    $"Tooth {tooth} has values in this exam, so it is present. " +
                    "If the clinician means to pass it on this side, use skip_tooth.",
                    HaveReadings([tooth]))
                : new Refusal(
                    $"Tooth {tooth} is marked missing for this exam. " +
                    "If the clinician is measuring it, call mark_missing with missing false first.",
                    $"Tooth {tooth} is skipped in this exam. Say \"include {tooth}\" or click its number to chart it.");
        }
        // Missing, MGJ, furcation and marker writes take their own rules; every other field, and a
        // permitted MGJ or furcation value, falls to the range check from Lowest to MaxMm.
        return key.Field switch
        {
            Field.Missing when value is not (null or 1)
                => new Refusal("missing is either marked (1) or not (null).", SayItAgain),
            Field.Mgj when value is not null && !MgjRecordable(tooth, key.Site)
                => new Refusal(
                       "MGJ is not recorded on the upper lingual: the palate has no " +
                       "mucogingival junction. Tell the clinician instead of recording it.",
                       "MGJ isn't recorded on the upper lingual."),
            Field.Furcation when value is not null && !FurcationRecordable(tooth, key.Site)
                => new Refusal(
                       $"Furcation is recorded only where a molar's roots divide: on an upper molar " +
                       $"(1-3, 14-16) the buccal furcation at {Site.B}, the mesial at {Site.ML} and " +
                       $"the distal at {Site.DL}; on a lower molar (17-19, 30-32) the buccal at " +
                       $"{Site.B} and the lingual at {Site.L}. Tooth {tooth} {Sites.Name(key.Site)} is " +
                       "none of these. If the clinician named one of those furcations, record it at " +
                       "its site; otherwise tell the clinician.",
                       FurcationRefusal(tooth)),
            Field.Markers when value is not (null or (>= 0 and <= 15))
                => new Refusal("Marker flags must be between 0 and 15.", SayItAgain),
            _ => value is { } given && (given < Lowest(key.Field) || given > MaxMm)
                ? new Refusal(
                      $"{What(key.Field)} run from {Lowest(key.Field)} to {MaxMm}; {value} is out of range. " +
                      "Nothing was written. Tell the clinician to say the value again. " +
                      "Never substitute a different number.",
                      $"{value} is out of range. {SayAgain}")
                : null,
        };
    }

    /// <summary>Whether a cell would hold this value.</summary>
    public static bool Holds(PerioChart chart, CellKey key, int? value)
    {
        // An invalid tooth never holds anything, so Check's tooth test runs first and gives the
        // clearer refusal.
        if (!Teeth.IsValid(key.Tooth))
        {
            return false;
        }
        // Markers set to 0 count as clearing, so they may be written on a missing tooth.
        return key.Field switch
        {
            // A tooth that holds readings can't be marked missing. Clearing the mark is always fine.
            Field.Missing => value is not 1 || !chart.HasAnyValue(key.Tooth),


            // A tooth marked missing holds no values. Clearing a value, or markers to 0, is always fine.
            _ when value is not null && !(key.Field is Field.Markers && value is 0) => !chart.IsMissing(key.Tooth),
            _ => true,
        };
    }

    /// <summary>Teeth marked missing that still hold readings.</summary>
    public static IEnumerable<int> Broken(PerioChart chart) =>
        Teeth.All.Where(t => chart.IsMissing(t) && chart.HasAnyValue(t));

    /// <summary>MGJ is recorded everywhere except on the lingual of an upper tooth.</summary>
    public static bool MgjRecordable(int tooth, Site site) =>
        !Teeth.IsMaxillary(tooth) || Sites.SideOf(site) is not Side.Lingual;

    /// <summary>
    /// Whether a furcation grade can be charted here. Furcation is measured only where a molar's
    /// roots divide: on an upper molar the buccal furcation at <see cref="Site.B"/>, the mesial at
    /// <see cref="Site.ML"/> and the distal at <see cref="Site.DL"/>; on a lower molar the buccal at
    /// <see cref="Site.B"/> and the lingual at <see cref="Site.L"/>.
    /// </summary>
    public static bool FurcationRecordable(int tooth, Site site) =>
        Teeth.IsMolar(tooth) && (Teeth.IsMaxillary(tooth)
            ? site is Site.B or Site.DL or Site.ML
            : site is Site.B or Site.L);

    /// <summary>
    /// Worded for the clinician; the agent's text in Check lists the exact sites.
    /// </summary>
    internal static string FurcationRefusal(int tooth) => Teeth.IsMolar(tooth)
        ? $"On {(Teeth.IsMaxillary(tooth) ? "an upper" : "a lower")} molar, furcation is charted " +
          (Teeth.IsMaxillary(tooth) ? "buccal, mesial or distal." : "buccal or lingual.")
        : $"Tooth {tooth} isn't a molar. Furcation is charted on molars only.";

    /// <summary>The names of the sites on an upper or lower molar where a furcation can be charted.</summary>
    public static string FurcationSites(bool maxillary) => string.Join(", ",
        Sites.All.Where(s => FurcationRecordable(maxillary ? 1 : 17, s)).Select(Sites.Name));

    /// <summary>The plural name of a field's values, for refusals (for example "Probing depths (mm)").</summary>
    private static string What(Field field) => field switch
    {
        Field.Probing => "Probing depths (mm)",
        Field.GingivalMargin => "Recession values (mm)",
        Field.Mgj => "MGJ values (mm)",
        Field.Furcation => "Furcation grades",
        Field.Mobility => "Mobility grades",
        _ => "Values",
    };
}
