namespace BrideTro.Perio;

/// <summary>Where the autosave stands. Off, the default, is a chart with nothing to save yet.</summary>
public enum AutosaveStatus
{
    Off,
    Waiting,
    Saving,
    Saved,
    Paused,
    Failed,
    Stopped,
}

/// <summary>How a write ended.</summary>
public enum SaveEnd
{
    Saved,
    Paused,
    Failed,
    Stopped,
}

/// <summary>What asked for a save at once, rather than after the idle wait.</summary>
public enum SaveTrigger
{
    PerioChartClosed,
}

/// <summary>Why saving stopped for good; the host names the kinds it reports.</summary>
public enum StopKind
{
}
