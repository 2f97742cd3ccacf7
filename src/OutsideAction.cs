/*
 * Defines a closed set of immutable record cases, each holding the data of one kind of action, so
 * code can switch on the case type and read its fields.
 */
namespace BrideTro.Perio
{
    public abstract record OutsideAction
    {
        /// <summary>
        /// Value is nullable, so this case can carry a key with no number.
        /// </summary>
        public sealed record Typed(CellKey Key, int? Value) : OutsideAction;

        public sealed record TypeAtHead(Measure Measure, int Value) : OutsideAction;

        public sealed record ClearBeforeHead(Measure Measure) : OutsideAction;

        public sealed record ClearAtHead(Measure Measure) : OutsideAction;

        public sealed record MarkAtHead(Markers Flag) : OutsideAction;

        public sealed record Click(Measure Measure, Position Position) : OutsideAction;

        public sealed record AnswerAtMark(bool Yes) : OutsideAction;

        public sealed record Unfocus : OutsideAction;

        public sealed record ClearBeforeMarkBox : OutsideAction;

        public sealed record Settings(PerioSettings NewSettings) : OutsideAction;

        /// <summary>
        /// The private constructor stops any type outside this record from deriving, so the nested
        /// records are the only cases.
        /// </summary>
        private OutsideAction()
        {
        }
    }
}
