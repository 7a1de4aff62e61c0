/*
 * Rate-limits a recurring event. Tick lets one call through per Every interval and counts the
 * calls it suppresses, along with their longest duration.
 */
using System;
using System.Globalization;

namespace App.Store
{
    public sealed class EventThrottle
    {
        public EventThrottle(TimeSpan every)
        {
            Every = every;
        }

        public TimeSpan Every { get; }

        public bool Tick(TimeSpan duration, DateTime now, out string summary)
        {
            // The first call always passes. A call exactly Every after the last passing call also
            // passes.
            if (_last != DateTime.MinValue && now - _last < Every)
            {
                _skipped++;
                if (duration > _worst)
                {
                    _worst = duration;
                }
                summary = null;
                return false;
            }
            // Empty when nothing was skipped, otherwise built from the skipped count and the worst
            // duration in whole milliseconds.
            summary = _skipped == 0 ? string.Empty : (la.Messages.gK() + _skipped.ToString() + la.Messages.gk() + FormatMilliseconds(_worst) + la.Messages.GU());
            _last = now;
            _skipped = 0;
            _worst = TimeSpan.Zero;
            return true;
        }

        public static string FormatMilliseconds(TimeSpan duration)
        {
            return ((long)Math.Round(duration.TotalMilliseconds)).ToString(CultureInfo.InvariantCulture);
        }

        private int _skipped;
        private TimeSpan _worst;
        private DateTime _last = DateTime.MinValue;
    }
}
