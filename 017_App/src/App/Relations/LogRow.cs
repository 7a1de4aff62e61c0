namespace App.Relations
{
    /// <summary>
    /// One row of the openings change log. The report keeps a list of them; the log itself
    /// (SyncQueue, FileQueue) is not in the build, so the row carries nothing yet.
    /// </summary>
    public class LogRow
    {
    }

    /// <summary>
    /// What a candidate's route looked like when it was found. Nothing in the build reads or
    /// fills it.
    /// </summary>
    public class TraceRecord
    {
    }
}
