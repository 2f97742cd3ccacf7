using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrideTro.Perio;

/// <summary>
/// The order in which a periodontal charting runs its passes.
///
/// An exam has four passes, one per side of each arch. A <see cref="ProbeOrder"/> built through <see cref="TryCreate"/> has all four of them placed and no side twice.
/// </summary>
[JsonConverter(typeof(ProbeOrderJsonConverter))]
public sealed record ProbeOrder
{
    /// <summary>
    /// Row i must sit at index (int)PassKind of its kind: PassOf, LabelOf and TokenOf index this
    /// list by the enum value, so reordering rows or enum members silently mismatches kinds and
    /// tokens.
    /// </summary>
    private static readonly IReadOnlyList<(PassKind Kind, PerioPass Pass, string Token, string Label)> Table =
    [
        Row(PassKind.UpperFacial1To16, "upper facial", Side.Facial, 1, 16, "UF1-16"),
        Row(PassKind.UpperFacial16To1, "upper facial", Side.Facial, 16, 1, "UF16-1"),
        Row(PassKind.UpperLingual1To16, "upper lingual", Side.Lingual, 1, 16, "UL1-16"),
        Row(PassKind.UpperLingual16To1, "upper lingual", Side.Lingual, 16, 1, "UL16-1"),
        Row(PassKind.LowerFacial17To32, "lower facial", Side.Facial, 17, 32, "LF17-32"),
        Row(PassKind.LowerFacial32To17, "lower facial", Side.Facial, 32, 17, "LF32-17"),
        Row(PassKind.LowerLingual17To32, "lower lingual", Side.Lingual, 17, 32, "LL17-32"),
        Row(PassKind.LowerLingual32To17, "lower lingual", Side.Lingual, 32, 17, "LL32-17"),
    ];

    /// <summary>
    /// Numbers run from 'from' to 'to' inclusive in either direction, e.g. 16→1 gives 16, 15, …, 1
    /// (16 teeth); 'from &lt;= 16' marks the upper arch.
    /// </summary>
    private static (PassKind, PerioPass, string, string) Row(PassKind kind, string name, Side side, int from, int to, string token)
    {
        int step = from < to ? 1 : -1;
        var numbers = Enumerable.Range(0, Math.Abs(to - from) + 1).Select(i => from + (step * i)).ToArray();
        // The label capitalises only the first letter of the name, e.g. "upper facial" with 1 and
        // 16 becomes "Upper facial 1→16".
        return (kind, new(kind, name, side, from <= 16, numbers), token, $"{char.ToUpperInvariant(name[0])}{name[1..]} {from}→{to}");
    }

    /// <summary>
    /// Returns -1 when no preset matches; the second comparison is needed because FirstOrDefault
    /// yields index 0 when nothing matches, which would otherwise claim the first preset.
    /// </summary>
    public static int PresetIndex(ProbeOrder order) =>
        Presets.Select((p, i) => (p, i)).FirstOrDefault(t => t.p.Order == order).i is var i && Presets.ElementAtOrDefault(i)?.Order == order ? i : -1;

    /// <summary>Both upper passes first, then both lower ones.</summary>
    public static ProbeOrder MaxillaryFirst { get; } = new(PassKind.UpperFacial1To16, PassKind.UpperLingual16To1, PassKind.LowerFacial32To17, PassKind.LowerLingual17To32);

    /// <summary>
    /// Both facial passes, then both lingual ones, running round the mouth without lifting off the
    /// lower arch.
    /// </summary>
    public static ProbeOrder FacialsFirst { get; } = new(PassKind.UpperFacial1To16, PassKind.LowerFacial17To32, PassKind.LowerLingual32To17, PassKind.UpperLingual16To1);

    /// <summary>
    /// TryParse checks these names first, so a preset name must never equal a pass token.
    /// </summary>
    public static IReadOnlyList<ProbeOrderPreset> Presets { get; } = new[]
    {
        new ProbeOrderPreset("maxillary_first", "Maxillary first", MaxillaryFirst),
        new ProbeOrderPreset("facials_first", "Facials first", FacialsFirst),
    };

    /// <summary>
    /// Records compare these four fields by value, so two orders with the same passes in the same
    /// order are equal; PresetIndex and TryParse rely on this.
    /// </summary>
    private readonly PassKind _first;
    private readonly PassKind _second;
    private readonly PassKind _third;
    private readonly PassKind _fourth;

    /// <summary>Builds an order from the four passes in the order they run. Validation is done by <see cref="TryCreate"/>.</summary>
    private ProbeOrder(PassKind first, PassKind second, PassKind third, PassKind fourth)
    {
        _first = first;
        _second = second;
        _third = third;
        _fourth = fourth;
    }

    private PassKind First => _first;

    private PassKind Second => _second;

    private PassKind Third => _third;

    private PassKind Fourth => _fourth;

    /// <summary>The four passes, in order.</summary>
    public IReadOnlyList<PassKind> Kinds => [First, Second, Third, Fourth];

    /// <summary>The four passes as they run.</summary>
    public IReadOnlyList<PerioPass> Passes => [.. Kinds.Select(PassOf)];

    /// <summary>The four passes' tokens, e.g. <c>"UF1-16 LF17-32 LL32-17 UL16-1"</c>.</summary>
    public string Code => string.Join(" ", Kinds.Select(TokenOf));

    /// <summary>The four passes' labels as one sentence-cased list, e.g. <c>"Upper facial 1→16, lower facial 17→32, …"</c>.</summary>
    public string Describe()
    {
        // Each label is lowercased at its first letter and then only the whole list's first letter
        // is raised, giving one sentence.
        var text = string.Join(", ", Kinds.Select(LabelOf).Select(l => $"{char.ToLowerInvariant(l[0])}{l[1..]}"));
        return $"{char.ToUpperInvariant(text[0])}{text[1..]}";
    }

    public override string ToString() => Code;

    /// <summary>
    /// The kind must be a defined value; an undefined one indexes past the table and throws.
    /// </summary>
    public static PerioPass PassOf(PassKind kind) => Table[(int)kind].Pass;

    public static string LabelOf(PassKind kind) => Table[(int)kind].Label;

    private static string TokenOf(PassKind kind) => Table[(int)kind].Token;

    /// <summary>Whether two passes cover the same side of the same arch, whatever their direction.</summary>
    public static bool SameSide(PassKind a, PassKind b) => (int)a >> 1 == (int)b >> 1;

    /// <summary>A validated order, or <c>null</c>.</summary>
    public static bool TryCreate(IReadOnlyList<PassKind> kinds, [NotNullWhen(true)] out ProbeOrder? order)
    {
        // Kinds come in pairs per side (two directions), so k >> 1 identifies the side; four
        // distinct sides means each side exactly once. E.g. UpperFacial1To16 (0) and
        // UpperFacial16To1 (1) both give side 0.
        bool valid = kinds.Count == 4 && kinds.All(k => Enum.IsDefined(k)) && kinds.Select(k => (int)k >> 1).Distinct().Count() == 4;
        // Direction is kept as given; only the sides are checked.
        order = valid ? new(kinds[0], kinds[1], kinds[2], kinds[3]) : null;
        return order is not null;
    }

    /// <summary>Accepts a preset name (case-insensitive) or a whitespace/comma-separated list of the four tokens, like <c>"UF1-16 LF17-32 LL32-17 UL16-1"</c>.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out ProbeOrder? order)
    {
        order = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        foreach (var p in Presets)
        {
            if (trimmed.Equals(p.Name, StringComparison.OrdinalIgnoreCase))
            {
                order = p.Order;
                return true;
            }
        }

        // An empty token list or a count other than four fails in TryCreate, not here.
        var tokens = trimmed.Split([' ', ',', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var kinds = new List<PassKind>(4);
        foreach (var token in tokens)
        {
            // One unknown token fails the whole parse, leaving order null.
            if (!TryParseKind(token, out var kind))
            {
                return false;
            }

            kinds.Add(kind);
        }

        return TryCreate(kinds, out order);
    }

    /// <summary>One pass's <see cref="Code"/> token (<c>"UF1-16"</c>), case-insensitive.</summary>
    public static bool TryParseKind(string token, out PassKind kind)
    {
        // No match returns the default tuple, whose Token is null and whose Kind is the enum's
        // zero value; the return value, not kind, tells success.
        var match = Table.FirstOrDefault(r => r.Token.Equals(token.Trim(), StringComparison.OrdinalIgnoreCase));
        kind = match.Kind;
        return match.Token is not null;
    }
}

/// <summary>A named order a provider can pick.</summary>
public sealed record ProbeOrderPreset(string Name, string Label, ProbeOrder Order);

/// <summary>
/// Orders travel as their Code string, so the JSON reads back through TryParse; a preset name is
/// also accepted on read.
/// </summary>
public sealed class ProbeOrderJsonConverter : JsonConverter<ProbeOrder>
{
    /// <summary>A JSON null reaches Read, which refuses it.</summary>
    public override bool HandleNull => true;

    public override ProbeOrder Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Any non-string token, including JSON null, is rejected rather than mapped to null.
        if (reader.TokenType != JsonTokenType.String || !ProbeOrder.TryParse(reader.GetString(), out var order))
        {
            throw new JsonException("Not a probe order.");
        }

        return order;
    }

    public override void Write(Utf8JsonWriter writer, ProbeOrder value, JsonSerializerOptions options) => writer.WriteStringValue(value?.Code);
}

/// <summary>
/// A <see cref="ProbeOrder"/> in the making: which passes have been placed and where. Until all four sides are placed there is no order.
///
/// Placing a pass requires no pass on its side to be placed already — <see cref="ProbeOrder.SameSide"/>. The pass direction does not matter for this.
/// </summary>
public sealed class ProbeOrderDraft
{
    /// <summary>
    /// The list never holds two passes on the same side, since every insertion goes through
    /// CanPlace and Reset only copies a validated order.
    /// </summary>
    private readonly List<PassKind> _placed = new(4);

    public ProbeOrderDraft(ProbeOrder? order = null) => Reset(order);

    /// <summary>The placed kinds, in order.</summary>
    public IReadOnlyList<PassKind> Placed => _placed;

    /// <summary>The order, once all four have been placed; <c>null</c> while incomplete.</summary>
    public ProbeOrder? Order => ProbeOrder.TryCreate(_placed, out ProbeOrder? order) ? order : null;

    /// <summary>Whether placing <paramref name="kind"/> is allowed: it is defined and no pass on its side is already placed.</summary>
    public bool CanPlace(PassKind kind) => Enum.IsDefined(kind) && _placed.TrueForAll(p => !ProbeOrder.SameSide(p, kind));

    /// <summary>Places <paramref name="kind"/> last. <c>false</c> if it cannot be placed.</summary>
    public bool Add(PassKind kind) => Insert(kind, _placed.Count);

    /// <summary>Places <paramref name="kind"/> at <paramref name="index"/> (clamped to the slots from 0 through the sides already placed). <c>false</c> if it cannot be placed.</summary>
    public bool Insert(PassKind kind, int index)
    {
        if (!CanPlace(kind))
        {
            return false;
        }

        // Out-of-range indexes are clamped rather than rejected, so -1 places first and a large
        // index places last.
        _placed.Insert(Math.Clamp(index, 0, _placed.Count), kind);
        return true;
    }

    /// <summary>Removes the pass at <paramref name="index"/>. <c>false</c> if there is no pass there.</summary>
    public bool RemoveAt(int index)
    {
        if (index < 0 || index >= _placed.Count)
        {
            return false;
        }

        _placed.RemoveAt(index);
        return true;
    }

    /// <summary>Moves the pass at <paramref name="from"/> to <paramref name="to"/>. <c>false</c> if there is nothing there to move or it would stay where it is.</summary>
    public bool Move(int from, int to)
    {
        if (from < 0 || from >= _placed.Count)
        {
            return false;
        }

        // The target is clamped to the existing slots after removal, so moving to a large index
        // puts the pass last.
        int destination = Math.Clamp(to, 0, _placed.Count - 1);
        if (destination == from)
        {
            return false;
        }

        PassKind moved = _placed[from];
        _placed.RemoveAt(from);
        _placed.Insert(destination, moved);
        return true;
    }

    /// <summary>Starts again, from <paramref name="order"/> if given, else with nothing placed.</summary>
    public void Reset(ProbeOrder? order)
    {
        // The draft is emptied first, so a null order leaves nothing placed.
        _placed.Clear();
        if (order is not null)
        {
            _placed.AddRange(order.Kinds);
        }
    }
}
