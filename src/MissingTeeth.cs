using System;
using System.Collections.Generic;
using System.Linq;

namespace BrideTro.Perio;

/// <summary>
/// Which teeth are missing, worked out from the teeth skipped in the latest exam,
/// completed extraction procedures and tooth initials that mark a tooth as not there.
/// An implant on such a tooth can be taken back out so that it is probed.
/// </summary>
public static class MissingTeeth
{
    /// <summary>Procedure codes that place an implant body on a tooth.</summary>
    public static readonly IReadOnlySet<string> ImplantBodies =
        new HashSet<string>(["D6010", "D6011", "D6012", "D6013", "D6040", "D6050", "D6056", "D6057"]);

    // Extraction codes.
    private static readonly HashSet<string> Extractions =
        new() { "D7111", "D7140", "D7210", "D7220", "D7230", "D7240", "D7241", "D7250", "D7251" };

    // Procedure statuses that count: complete or existing.
    private static readonly HashSet<string> DoneOrExisting = new() { "C", "EC", "EO" };

    /// <summary>The teeth extracted by done procedures, less those implanted when implants are probed.</summary>
    public static IReadOnlySet<int> FromProcedures(
        IEnumerable<(string Code, string Status, string Tooth)> procedures, bool implantsProbed = true,
        IReadOnlySet<string>? implantCodes = null)
    {
        var (extracted, implants) = Read(procedures, implantCodes ?? ImplantBodies);
        if (implantsProbed)
            extracted.ExceptWith(implants);
        return extracted;
    }

    /// <summary>
    /// The missing teeth: those skipped in the latest exam and, unless that exam's skips stand
    /// alone, those extracted or marked as not there.
    /// </summary>
    public static IReadOnlySet<int> Load(
        IEnumerable<(string Tooth, string Initial)> toothInitials, IEnumerable<PerioMeasureRow> latestExamRows,
        IEnumerable<(string Code, string Status, string Tooth)>? procedures = null,
        bool implantsProbed = true,
        bool alwaysSkipMissing = true, IReadOnlySet<string>? implantCodes = null)
    {
        // Skipped teeth of the latest exam are always missing, whatever the other settings say.
        var missing = new HashSet<int>(LatestSkips(latestExamRows));

        // With a latest exam and missing teeth not always skipped, that exam's skips stand alone.
        if (latestExamRows is not null && !alwaysSkipMissing) return missing;

        var (extracted, implants) = Read(
            procedures ?? [], implantCodes ?? ImplantBodies);
        var marked = Marked(toothInitials, extracted);
        missing.UnionWith(marked);

        // An implant on a tooth only extracted or marked as not there is probed all the same,
        // so it is taken back out; the latest exam's skips stay.
        if (implantsProbed)
            missing.ExceptWith(implants.Where(marked.Contains).Except(LatestSkips(latestExamRows)));

        return missing;
    }

    /// <summary>
    /// The codes, other than extractions, done on a tooth that is extracted or marked as not
    /// there. Empty when implants are not probed or the latest exam's skips stand alone.
    /// </summary>
    public static IReadOnlySet<string> CodesToAsk(
        IEnumerable<(string Tooth, string Initial)> toothInitials,
        IEnumerable<PerioMeasureRow>? latestExamRows,
        IEnumerable<(string Code, string Status, string Tooth)> procedures,
        bool implantsProbed, bool alwaysSkipMissing)
    {
        var asked = new HashSet<string>(StringComparer.Ordinal);
        // The same early return as Load, so no codes are asked about when the latest exam's skips
        // stand alone.
        if (!implantsProbed || latestExamRows is not null && !alwaysSkipMissing) return asked;

        var done = procedures.ToList();
        // The default implant codes are used here; only the extracted set is wanted.
        var extracted = Read(done, ImplantBodies).Extracted;
        var missing = Marked(toothInitials, extracted);

        foreach (var (code, tooth) in DoneOnTeeth(done))
            // Only codes done on a missing tooth are in question.
            if (code.Length > 0 && !Extractions.Contains(code) && missing.Contains(tooth))
                asked.Add(code);

        return asked;
    }

    private static (HashSet<int> Extracted, HashSet<int> Implants) Read(
        IEnumerable<(string Code, string Status, string Tooth)> procedures,
        IReadOnlySet<string> implantCodes)
    {
        var extracted = new HashSet<int>();
        var implants = new HashSet<int>();
        foreach ((string code, int tooth) in DoneOnTeeth(procedures))
            if (Extractions.Contains(code)) extracted.Add(tooth);
            else if (implantCodes.Contains(code)) implants.Add(tooth);
        return (extracted, implants);
    }

    private static IEnumerable<(string Code, int Tooth)> DoneOnTeeth(
        IEnumerable<(string Code, string Status, string Tooth)> procedures)
    {
        foreach (var (code, status, tooth) in procedures)
            if (DoneOrExisting.Contains(status?.Trim().ToUpperInvariant() ?? "")
                && int.TryParse(tooth?.Trim(), out var t)
                // Only a valid tooth number counts.
                && Teeth.IsValid(t))
                yield return (code?.Trim().ToUpperInvariant() ?? "", t);
    }

    private static HashSet<int> Marked(
        IEnumerable<(string Tooth, string Initial)> toothInitials, IEnumerable<int> extracted)
    {
        // The extracted teeth, plus those an initial marks missing, hidden or primary.
        var missing = new HashSet<int>(extracted);
        foreach (var (tooth, initial) in toothInitials)
            if (NotThere.Contains(initial?.Trim() ?? "")
                && int.TryParse(tooth?.Trim(), out var t)
                // Only a valid tooth number counts.
                && Teeth.IsValid(t))
                missing.Add(t);
        return missing;
    }

    private static IEnumerable<int> LatestSkips(IEnumerable<PerioMeasureRow>? latestExamRows) =>
        (latestExamRows ?? []).Where(row => row.SequenceType == OdPerioMapping.SkipTooth
                                            && row.ToothValue == 1 && Teeth.IsValid(row.IntTooth))
            .Select(row => row.IntTooth);

    // Matched ignoring case, after trimming.
    private static readonly HashSet<string> NotThere =
        new(["Missing", "Hidden", "Primary"], StringComparer.OrdinalIgnoreCase);
}
