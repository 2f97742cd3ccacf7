using System.Text.Json.Nodes;

namespace BrideTro.Perio;

/// One perio measure row: a sequence type for one tooth and the depths at
/// its six sites.
public sealed record PerioMeasureRow(
	string SequenceType,
	int IntTooth,
	int ToothValue,
	int MBvalue,
	int Bvalue,
	int DBvalue,
	int MLvalue,
	int Lvalue,
	int DLvalue,
	long PerioMeasureNum = 0,
	long PerioExamNum = 0) {

	/// Depth in millimetres at one of this row's six sites.
	public int ValueAt(Site site) => site switch {
		Site.MB => MBvalue,
		Site.B => Bvalue,
		Site.DB => DBvalue,
		Site.ML => MLvalue,
		Site.L => Lvalue,
		Site.DL => DLvalue,
		_ => throw new ArgumentOutOfRangeException(nameof(site)),
	};

	// -- wire -------------------------------------------------------------

	/// Reads one row element. Returns null when it is not the shape a perio
	/// row must have (a type and a tooth) -- one unreadable element must not
	/// make the rest look deleted.
	public static PerioMeasureRow? FromJson(JsonObject o) {
		// A missing, non-string or blank type reads as null here, so the row is rejected below.
		var sequenceType = ReadString(o, "SequenceType");
		var intTooth = ReadLong(o, "IntTooth");
		if (string.IsNullOrWhiteSpace(sequenceType) || intTooth is null
			|| intTooth != (int)intTooth.Value) {
			return null;
		}
		// Numbers absent from the element default to 0, so a row read from a partial element
		// compares as unsaved.
		return new PerioMeasureRow(
			sequenceType.Trim(),
			(int)intTooth.Value,
			ReadInt(o, "ToothValue"),
			ReadInt(o, "MBvalue"),
			ReadInt(o, "Bvalue"),
			ReadInt(o, "DBvalue"),
			ReadInt(o, "MLvalue"),
			ReadInt(o, "Lvalue"),
			ReadInt(o, "DLvalue"),
			PerioMeasureNum: ReadLong(o, "PerioMeasureNum") ?? 0,
			PerioExamNum: ReadLong(o, "PerioExamNum") ?? 0);
	}

	/// Body for creating this row under an exam.
	public JsonObject ToPostBody(long perioExamNum) => new() {
		["PerioExamNum"] = perioExamNum,
		["SequenceType"] = SequenceType,
		["IntTooth"] = IntTooth,
		["ToothValue"] = ToothValue,
		["MBvalue"] = MBvalue,
		["Bvalue"] = Bvalue,
		["DBvalue"] = DBvalue,
		["MLvalue"] = MLvalue,
		["Lvalue"] = Lvalue,
		["DLvalue"] = DLvalue,
	};

	/// Body for updating an existing row. Only the depth fields -- the key
	/// (PerioExamNum, SequenceType, IntTooth) is left out.
	public JsonObject ToPutBody() => new() {
		["ToothValue"] = ToothValue,
		["MBvalue"] = MBvalue,
		["Bvalue"] = Bvalue,
		["DBvalue"] = DBvalue,
		["MLvalue"] = MLvalue,
		["Lvalue"] = Lvalue,
		["DLvalue"] = DLvalue,
	};

	/// Whether "this" already holds the same values as the other row.
	public bool SameValues(PerioMeasureRow other) =>
		ToothValue == other.ToothValue && MBvalue == other.MBvalue && Bvalue == other.Bvalue
		&& DBvalue == other.DBvalue && MLvalue == other.MLvalue && Lvalue == other.Lvalue
		&& DLvalue == other.DLvalue;

	/// Member names arrive in whatever order and casing JSON has them in.
	private static JsonNode? Find(JsonObject o, string name) {
		// Exact-case lookup first; the scan below runs only when it misses, and returns the first
		// case-insensitive match in member order.
		if (o.TryGetPropertyValue(name, out var value)) {
			return value;
		}
		foreach (var (key, child) in o) {
			if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) {
				return child;
			}
		}
		return null;
	}

	private static string? ReadString(JsonObject o, string name) =>
		Find(o, name) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

	private static long? ReadLong(JsonObject o, string name) {
		if (Find(o, name) is not JsonValue v) {
			return null;
		}
		// Numbers may arrive as JSON numbers or as numeric strings such as "12"; both are
		// accepted.
		if (v.TryGetValue<long>(out var n)) {
			return n;
		}
		return v.TryGetValue<string>(out var s) && long.TryParse(s, out var parsed)
			? parsed
			: null;
	}

	/// <summary>
	/// A missing, unparsable or out-of-int-range depth becomes -1 rather than failing the row, e.g.
	/// "abc" or 3000000000 both give -1.
	/// </summary>
	private static int ReadInt(JsonObject o, string name) =>
		ReadLong(o, name) is { } n and >= int.MinValue and <= int.MaxValue ? (int)n : -1;
}
