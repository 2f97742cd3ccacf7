namespace BrideTro.Perio;

/// <summary>
/// One item that was skipped: what it was, the tooth it concerns if any, and what the clinician is told.
/// </summary>
public sealed record SkippedItem(string Item, int? Tooth, string Say);
