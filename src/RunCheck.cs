namespace BrideTro.Perio
{
    /// <summary>
    /// One run-check — kind, the count for what was written and for what
    /// was said, and whether speech or typing carried it. The log exchange
    /// carries it as a single LogLine.
    /// </summary>
    public sealed record RunCheck(
        RunCheckKind Kind,
        bool HeardAsAudio,
        int Written,
        int Said)
    {
        /// <summary>
        /// The exchange detail in the shared log form —
        /// "kind:gm input:audio written:12 said:3", with the kind lowercased.
        /// </summary>
        public string LogLine =>
            $"kind:{Kind.ToString().ToLowerInvariant()}" +
            $" input:{(HeardAsAudio ? "audio" : "text")}" +
            $" written:{Written} said:{Said}";
    }

    /// <summary>
    /// One marks answer — the shape the answer was given, whether the app
    /// completed it or the model, how it arrived, and how many answers there
    /// were. The log exchange carries it as a single LogLine.
    /// </summary>
    public sealed record MarksAnswer(
        MarksAnswerKind Kind,
        bool ByApp,
        bool HeardAsAudio,
        int Answers)
    {
        /// <summary>
        /// The exchange detail in the shared log form —
        /// "kind:scalar by:app input:audio answers:12", with the kind lowercased.
        /// </summary>
        public string LogLine =>
            $"kind:{Kind.ToString().ToLowerInvariant()}" +
            $" by:{(ByApp ? "app" : "model")}" +
            $" input:{(HeardAsAudio ? "audio" : "text")}" +
            $" answers:{Answers}";
    }
}
