namespace BrideTro.Perio;

/// <summary>
/// One cell written: its old and new value, the clock tick of this write, and the tick the cell
/// carried before it (0 when it was never written).
/// </summary>
public sealed record CellChange(CellKey Key, int? Old, int? New, long Seq, long PriorSeq);

/// <summary>The changes one turn made, with the heads before its first change and after its last.</summary>
public sealed class ChangeGroup(string turnKey, HeadsState before)
{
    private readonly List<CellChange> _changes = [];

    public string TurnKey { get; } = turnKey;

    public HeadsState Before { get; } = before;

    public HeadsState After { get; internal set; } = before;

    public IReadOnlyList<CellChange> Changes => _changes;

    internal void Add(IEnumerable<CellChange> changes) => _changes.AddRange(changes);
}

/// <summary>An undo or redo: the group, the changes put back, and those left because a later write overtook them.</summary>
public sealed record UndoResult(ChangeGroup Group, IReadOnlyList<CellChange> Applied, IReadOnlyList<CellChange> Skipped);
