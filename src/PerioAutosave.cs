using System;

namespace BrideTro.Perio;

/// The chart's saving, as a pure state machine.
public sealed class PerioAutosave
{
    /// After meaningful changes have been idle for this long, save.
    public static readonly TimeSpan Checkpoint = TimeSpan.FromSeconds(30);

    readonly TimeProvider _time;

    /// The revision the saved chart shows. A change after this is not saved.
    long _saved;

    /// Null, else the revision being written; one write at a time.
    long? _saving;

    /// When the change the save is waiting on was first made. The idle clock.
    DateTimeOffset? _since;

    /// A save was asked for while a write was writing.
    bool _again;

    /// The chart's checks run beside the save: how many were asked, covered by the current write, and done.
    int _checksAsked, _checksCovered, _checksDone;

    public PerioAutosave(long startRevision, TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        // Opening a saved chart is not a change, so it has nothing to save.
        _saved = startRevision;
    }

    /// True when the revision is newer than the saved one.
    public bool Unsaved(long revision) => revision > _saved;

    /// Called after every edit. A change made while a save is writing keeps its own idle clock.
    public void Changed(long revision, bool meaningful)
    {
        // A revision the running write already covers is not a new change. For example, while
        // revision 7 is writing, a change at 7 is ignored and one at 8 counts.
        if (!meaningful || revision <= (_saving ?? _saved)) return;
        // Only the first unsaved change sets the clock, so later edits do not push the thirty
        // seconds back.
        _since ??= _time.GetUtcNow();
        // Paused, Failed and Stopped are kept until a write reports otherwise.
        if (Status is AutosaveStatus.Off or AutosaveStatus.Saved) Set(AutosaveStatus.Waiting, null);
    }

    /// Should this save run now? Nothing is saving (the write lock) and there is something meaningful to save.
    public bool Due(long revision, bool meaningful, bool idle, SaveTrigger? trigger = null)
    {
        if (Status == AutosaveStatus.Stopped || !meaningful) return false;
        // Counted before the write-lock check, so a close during a write stays pending after that
        // write ends.
        if (trigger == SaveTrigger.PerioChartClosed) _checksAsked++;
        if (_saving != null)
        {
            if (trigger != null) _again = true;
            return false;
        }
        // A pending check makes a save due even with no newer revision.
        if (revision <= _saved && !CheckPending) return false;
        return trigger != null
            || (idle && _since is { } since && _time.GetUtcNow() - since >= Checkpoint);
    }

    /// A write is going.
    public void Started(long revision)
    {
        _saving = revision;
        _again = false;
        _since = null;
        // Checks asked up to now ride on this write. Any asked later stay pending.
        _checksCovered = _checksAsked;
        Set(AutosaveStatus.Saving, null);
    }

    /// The write ended. A stop says what. Paused and Failed leave the work waiting.
    public void Finished(SaveEnd end, string? why, long currentRevision, StopKind? stop = null)
    {
        if (end == SaveEnd.Stopped && stop == null)
            throw new ArgumentNullException(nameof(stop), "A stop says why.");
        var wrote = _saving ?? _saved;
        _saving = null;
        var now = _time.GetUtcNow();
        switch (end)
        {
            case SaveEnd.Saved:
                _saved = Math.Max(_saved, wrote);
                _checksDone = Math.Max(_checksDone, _checksCovered);
                SavedAt = now;
                if (currentRevision > _saved || CheckPending)
                {
                    // Keeps the clock of an edit made during the write. If there is none, the
                    // clock starts now.
                    _since ??= now;
                    Set(AutosaveStatus.Waiting, null);
                }
                else
                    Set(AutosaveStatus.Saved, null);
                break;
            default:
                // Restarting the clock makes the next automatic try wait another thirty seconds.
                _since = now;
                if (end == SaveEnd.Stopped)
                {
                    _again = false;
                    // A stop retires the covered checks, so they do not keep the save due.
                    _checksDone = Math.Max(_checksDone, _checksCovered);
                    Stop = stop;
                }
                Set(end == SaveEnd.Paused ? AutosaveStatus.Paused : end == SaveEnd.Failed ? AutosaveStatus.Failed : AutosaveStatus.Stopped, why);
                break;
        }
    }

    /// A write was asked for and did not start: paused, or stopped already. The idle clock
    /// restarts, so this does not retry on every edit.
    public void NotStarted(SaveEnd end, string why)
    {
        _since = _time.GetUtcNow();
        _again = false;
        var status = end == SaveEnd.Paused ? AutosaveStatus.Paused : AutosaveStatus.Stopped;
        // Avoids raising StateChanged when neither status nor reason changed.
        if (Status != status || Why != why) Set(status, why);
    }

    public AutosaveStatus Status { get; private set; }
    public string? Why { get; private set; }
    public StopKind? Stop { get; private set; }
    public DateTimeOffset? SavedAt { get; private set; }

    /// A save was asked for while a write was writing.
    public bool SaveAgain => _again;

    /// True while a chart check is still unfinished at the last saved revision.
    public bool CheckPending => _checksAsked > _checksDone;

    /// Raised whenever the status or its reason changes.
    public event Action? StateChanged;

    void Set(AutosaveStatus status, string? why)
    {
        Status = status;
        Why = why;
        StateChanged?.Invoke();
    }
}
