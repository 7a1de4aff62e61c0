/*
 * Remembers a value that has dropped out of a set of available choices and hands it back once it
 * reappears. Each Resolve call builds a lookup from the available items using the configured
 * comparer. It first checks whether a remembered value is back, then whether the current value is
 * still present. Otherwise it records the current value as lost. Reset forgets the remembered
 * value.
 */
namespace App.Pending
{
    using System;
    using System.Collections.Generic;
    using ResolveResult = global::Common.ConflictResolution;

    /// <summary>
    /// <c>App.Pending.LostValueTracker`1</c>
    /// </summary>
    public sealed class LostValueTracker<T0>
    {
        private readonly IEqualityComparer<T0> _comparer;

        /// <summary>
        /// <c>App.Pending.LostValueTracker</c>
        /// </summary>
        public LostValueTracker() : this(null)
        {
        }

        /// <summary>
        /// <c>App.Pending.LostValueTracker`1</c>
        /// </summary>
        public LostValueTracker(IEqualityComparer<T0> comparer)
        {
            // A null comparer falls back to the type's default equality, so both constructors
            // compare the same way unless one is supplied.
            _comparer = comparer ?? EqualityComparer<T0>.Default;
        }

        /// <summary>
        /// <c>App.Pending.LostValueTracker`1.HasLost</c>
        /// </summary>
        public bool HasLost { get; private set; }

        /// <summary>
        /// <c>App.Pending.LostValueTracker`1.Lost</c>
        /// </summary>
        public T0 Lost { get; private set; }

        /// <summary>
        /// <c>App.Pending.LostValueTracker`1.Reset</c>
        /// </summary>
        public void Reset()
        {
            HasLost = false;

            Lost = default(T0);
        }

        /// <summary>
        /// <c>App.Pending.LostValueTracker`1.Resolve</c>
        /// </summary>
        public ResolveResult Resolve(bool active, T0 current, IEnumerable<T0> available, out T0 result)
        {
            HashSet<T0> set = new HashSet<T0>(_comparer);

            if (available != null)
            {
                foreach (T0 item in available)
                {
                    set.Add(item);
                }
            }

            // The lost value is checked before active, so it comes back even when active is false.
            // For example, current "A" missing from {"B"} gives Replaced with Lost "A". A later
            // call with {"A","B"} gives Returned with result "A" and clears it.
            if (HasLost && set.Contains(Lost))
            {
                result = Lost;

                Reset();

                return ResolveResult.Returned;
            }

            result = default(T0);

            if (active == false)
            {
                return ResolveResult.None;
            }

            if (set.Contains(current))
            {
                result = current;

                return ResolveResult.Kept;
            }

            // Only the first missing value is kept. Later misses while one is held still return
            // Replaced with a default result but leave Lost unchanged.
            if (HasLost == false)
            {
                HasLost = true;

                Lost = current;
            }

            return ResolveResult.Replaced;
        }
    }
}
