/*
 * Decides whether a chosen value survived a refresh of the available values, and remembers the
 * first value that vanished so its return can be reported. Resolve puts the found values into a
 * set that uses the tracker's comparer. It reports Returned when the remembered value is back, and
 * this is checked even when strict is false. Otherwise, in strict mode, it reports Kept or
 * Replaced.
 */
using System.Collections.Generic;
using Sustain = Common.ConflictResolution;

namespace Batching
{
    public sealed class ReplacementTracker<T>
    {
        private readonly IEqualityComparer<T> _comparer;

        public ReplacementTracker() : this(null) { }
        public ReplacementTracker(IEqualityComparer<T> equality) { _comparer = equality ?? EqualityComparer<T>.Default; }

        /// Whether a value was lost and has not returned, and which value that was.
        public bool   HasLost { get; private set; }
        public T Lost { get; private set; }

        public void ClearLost()
        {
            HasLost = false;
            Lost = default(T);
        }

        public Sustain Resolve(bool strict, T current, IEnumerable<T> found, out T replaced)
        {
            var set = new HashSet<T>(_comparer);
            if (found != null)
                foreach (T x in found)
                    set.Add(x);

            // Returned takes priority over everything and clears the memory, so the same return is
            // reported only once.
            if (HasLost && set.Contains(Lost))
            {
                replaced = Lost;
                ClearLost();
                return Sustain.Returned;
            }

            replaced = default(T);
            if (!strict) return Sustain.None;
            if (set.Contains(current))
            {
                replaced = current;
                return Sustain.Kept;
            }
            // Only the first lost value is kept; later replacements leave Lost unchanged until it
            // returns or ClearLost runs.
            if (!HasLost) { HasLost = true; Lost = current; }
            return Sustain.Replaced;
        }
    }
}
