namespace BrideTro.Perio;

using System.Collections.Generic;

/// One pass of a charting session: a kind, on one side of one arch, over its
/// teeth. Two passes are the same pass when their kinds are.
public sealed record PerioPass(
    PassKind Kind,
    string Name,
    Side Side,
    bool Maxillary,
    IReadOnlyList<int> Teeth)
{
    /// <summary>
    /// Name, side, arch and teeth are left out, so two passes of one kind are equal, and a set of
    /// passes holds one per kind.
    /// </summary>
    public bool Equals(PerioPass? other) => other is not null && Kind == other.Kind;

    public override int GetHashCode() => (int)Kind;
}
