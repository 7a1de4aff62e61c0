using System;
using System.Globalization;

namespace AlraDex.Core.Watch
{
    // Limits how often a slow-operation line is written: at most one per interval, and the occurrences passed over in between are counted and named in the next line, with the longest of them.
    public sealed class SlowNotes
    {
        private int _skipped;
        private TimeSpan _worst;
        private DateTime _last = DateTime.MinValue;

        public SlowNotes(TimeSpan every) { Every = every; }
        public TimeSpan Every { get; }

        // Whether a line may be written now: the first occurrence writes, the ones that follow inside the interval are counted with the longest of them, and once the interval has passed a line is written again with a tail saying how many came in between.
        public bool Note(TimeSpan took, DateTime now, out string tail)
        {
            // DateTime.MinValue means nothing has been written yet, so the first call always
            // writes.
            if (_last != DateTime.MinValue && now - _last < Every)
            {
                _skipped++;
                if (took > _worst) _worst = took;
                tail = null;
                return false;
            }
            // The tail is empty when nothing was passed over.
            tail = _skipped == 0 ? string.Empty
                : "; с прошлой строки ещё таких: " + _skipped.ToString() + ", самое долгое " + Ms(_worst) + " мс";
            _last = now;
            _skipped = 0;
            // The count and the worst time start over with each written line.
            _worst = TimeSpan.Zero;
            return true;
        }

        /// <summary>
        /// The result is rounded to whole milliseconds with invariant digits, so 1.5 ms is written
        /// as 2.
        /// </summary>
        public static string Ms(TimeSpan span) { return ((long)Math.Round(span.TotalMilliseconds)).ToString(CultureInfo.InvariantCulture); }
    }
}
