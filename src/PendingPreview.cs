/*
 * Immutable pairing of per-cell nullable values with a heads state, both given at construction.
 */
namespace BrideTro.Perio;


public sealed record PendingPreview
{
    public PendingPreview(IReadOnlyDictionary<CellKey, int?> Values, HeadsState Heads)
    {
        this.Values = Values;
        this.Heads = Heads;
    }

    public IReadOnlyDictionary<CellKey, int?> Values { get; init; }

    public HeadsState Heads { get; init; }
}
