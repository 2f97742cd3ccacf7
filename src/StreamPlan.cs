namespace BrideTro.Perio;

using System.Collections.Generic;

/// The positions of a stream in order, and the one that comes next, if any.
public sealed record StreamPlan(IReadOnlyList<Position> Positions, Position? Next);
