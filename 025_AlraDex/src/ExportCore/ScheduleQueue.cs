namespace ExportCore
{
    /// <summary>
    /// The scheduled slot's check waits for Revit's turn; one check waits at a time, so the
    /// timer's ticks in between do not queue the same slot again.
    /// </summary>
    public sealed class ScheduleQueue
    {
        private bool _waiting;

        /// <summary>True when nothing waits yet; the caller queues the check and calls Done after it.</summary>
        public bool TryQueue()
        {
            if (_waiting) return false;
            _waiting = true;
            return true;
        }

        public void Done() { _waiting = false; }
    }
}
