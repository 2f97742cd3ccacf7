using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrideTro.Perio;

/// An exam's chart could not be read reliably enough to reconcile it.
public sealed class UnreadableExamException(string message) : Exception(message);

/// One remote write.
public abstract record ReconcileStep {
	/// <summary>
	/// A private constructor keeps the three nested records the only kinds of step.
	/// </summary>
	private ReconcileStep() {
	}

	public sealed record Post(PerioMeasureRow Row) : ReconcileStep;
	/// <summary>
	/// A put targets an existing row by its server number; the row supplies only the new depths.
	/// </summary>
	public sealed record Put(long PerioMeasureNum, PerioMeasureRow Row) : ReconcileStep;
	public sealed record Delete(long PerioMeasureNum) : ReconcileStep;
}
