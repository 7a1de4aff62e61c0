using System;

namespace ChangeTracking;

/// <summary>
/// Decides when the history view reloads: remembers when the last load
/// started and the earliest moment a new one is wanted.
/// </summary>
public sealed class ReloadThrottle
{
    /// <summary>
    /// MinValue means no load has started yet, so IsDue stays false until the first
    /// MarkLoadStarted.
    /// </summary>
    public DateTime LoadStarted { get; private set; } = DateTime.MinValue;

    public ReloadThrottle(TimeSpan every) => Every = every;

    public TimeSpan Every { get; }

    public DateTime? WantAt { get; private set; }

    /// <summary>
    /// Whether a full interval has passed since the last load started.
    /// </summary>
    public bool IsDue(DateTime when) => LoadStarted != DateTime.MinValue
        && when - LoadStarted >= Every;

    /// <summary>A load starts: any reload wanted before it is dropped.</summary>
    public void MarkLoadStarted(DateTime when)
    {
        LoadStarted = when;
        WantAt = null;
    }

    /// <summary>
    /// Records what a finished query or a write means for the next reload.
    /// </summary>
    public void UpdateSchedule(DateTime when, bool owed, bool wrote, bool deferWrite, DateTime begins)
    {
        // A deferred write waits for FlushAfterWrite. Otherwise a reload is wanted at once, but
        // only for a write that began after the last load started.
        if (wrote)
        {
            if (deferWrite)
            {
                AfterWrite = true;
            }
            else if (begins > LoadStarted)
            {
                Request(when);
            }
        }

        if (owed)
        {
            // An owed reload waits a full interval from the load's start, and never falls before
            // now. With Every = 30 s and the load at t = 0, done at t = 5 gives t = 30, and done
            // at t = 40 gives t = 40.
            Request(Later(when, AddClamped(LoadStarted, Every)));
        }
    }

    /// <summary>Turns a pending write into a wanted reload.</summary>
    public void FlushAfterWrite(DateTime when)
    {
        if (!AfterWrite)
        {
            return;
        }

        AfterWrite = false;
        Request(when);
    }

    private void Request(DateTime when)
    {
        // The earliest request wins, so a later request never delays a reload that is already
        // wanted.
        if (WantAt == null || when < WantAt.Value)
        {
            WantAt = when;
        }
    }

    private static DateTime Later(DateTime when, DateTime beat) =>
        when > beat ? when : beat;

    /// <summary>
    /// Clamped because DateTime addition throws past MaxValue.
    /// </summary>
    private static DateTime AddClamped(DateTime when, TimeSpan by) =>
        DateTime.MaxValue - when < by ? DateTime.MaxValue : when + by;

    /// <summary>
    /// Whether a write is waiting to be turned into a reload.
    /// </summary>
    public bool AfterWrite { get; private set; }
}
