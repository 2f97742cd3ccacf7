/*
 * Immutable outcome of an outside action: queued flag, cell changes, optional refusal, and heads
 * state before and after.
 */
namespace BrideTro.Perio;


public sealed record OutsideResult
{
    public OutsideResult(
        OutsideAction Action,
        bool Queued,
        IReadOnlyList<CellChange> Changes,
        Refusal? Refusal = null)
    {
        this.Action = Action;
        this.Queued = Queued;
        this.Changes = Changes;
        this.Refusal = Refusal;
    }

    public OutsideAction Action { get; init; }

    public bool Queued { get; init; }

    public IReadOnlyList<CellChange> Changes { get; init; }

    public Refusal? Refusal { get; init; }

    /// <summary>
    /// The constructor leaves both heads states at default, so set them with an initializer or a
    /// with-expression.
    /// </summary>
    public HeadsState HeadsBefore { get; init; }

    public HeadsState HeadsAfter { get; init; }

    /// <summary>
    /// Queued or refused results count as unapplied, whatever Changes holds.
    /// </summary>
    public bool Applied => !Queued && Refusal is null;
}
