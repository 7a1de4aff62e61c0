using System;
using System.Diagnostics;

namespace App.WallCutting
{
    /// <summary>
    /// A cooperative stop flag handed down to long-running work, together with a
    /// throttled channel that carries progress messages back up.
    /// </summary>
    public sealed class ThrottledReporter
    {
        /// <summary>
        /// Minimum interval, in milliseconds, between two reports that are not forced.
        /// </summary>
        public const int Every = 200;

        private readonly Func<bool> _stop;
        private readonly Action<string> _say;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// _last starts one interval back so the very first unforced report goes out: at elapsed 0,
        /// 0 - (-200) = 200, which is not under Every.
        /// </summary>
        private long _last = -Every;

        /// <summary>
        /// <paramref name="stopRequested"/> answers whether to stop;
        /// <paramref name="report"/> receives each progress message.
        /// </summary>
        public ThrottledReporter(Func<bool> stopRequested, Action<string> report)
        {
            _stop = stopRequested;
            _say = report;
        }

        /// <summary>
        /// Whether the work should be abandoned. A delegate that throws counts as
        /// <see langword="false"/>.
        /// </summary>
        public bool IsStopRequested()
        {
            try
            {
                // A null delegate means never stop, which is how None runs work to completion.
                return _stop != null && _stop();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Passes a message on, at most one per <see cref="Every"/> milliseconds unless
        /// <paramref name="force"/> is set. Exceptions from the receiver are swallowed.
        /// </summary>
        /// <param name="message">The message to pass on.</param>
        /// <param name="force">Pass the message on regardless of the interval.</param>
        public void Report(string message, bool force)
        {
            if (_say == null)
            {
                return;
            }
            long elapsed = _clock.ElapsedMilliseconds;
            // Forced reports skip the interval check but still reset the window below, so an
            // unforced report right after a forced one waits the full interval.
            if (!force && elapsed - _last < Every)
            {
                return;
            }
            // The timestamp moves only when a message is passed on, so skipped calls do not push
            // the next allowed report further back.
            _last = elapsed;
            try
            {
                _say(message);
            }
            catch
            {
                // Presentation only.
            }
        }

        /// <summary>No stop flag and no reporting: the work runs to completion.</summary>
        public static readonly ThrottledReporter None = new ThrottledReporter(null, null);
    }
}
