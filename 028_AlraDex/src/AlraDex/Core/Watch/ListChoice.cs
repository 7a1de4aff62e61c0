using System;

namespace AlraDex.Core.Watch
{
    /// <summary>
    /// The value a list-shaped watch presents as chosen while its list is being
    /// rebuilt, so a choice made against the list it was offered in is kept rather than
    /// replaced by the rebuild.
    /// </summary>
    /// <typeparam name="T">The item a choice is made among.</typeparam>
    public sealed class ListChoice<T>
    {
        /// <summary>
        /// Counts nested Rebuild scopes; only the outermost scope sets and clears the shown value.
        /// </summary>
        private int _depth;
        private T _shown;

        /// <summary>
        /// True while a scope opened by <see cref="Rebuild"/> is open.
        /// </summary>
        public bool Active
        {
            get { return _depth > 0; }
        }

        /// <summary>
        /// Opens a scope for a rebuild. The outermost scope starts by presenting
        /// <paramref name="chosen"/>; the scope ends when the returned object is disposed.
        /// </summary>
        public IDisposable Rebuild(T chosen)
        {
            // A nested rebuild keeps the value the outer scope is showing rather than resetting it
            // to its own chosen.
            if (_depth == 0)
                _shown = chosen;

            _depth++;
            return new Scope(this);
        }

        /// <summary>
        /// Offers a value while a rebuild may be running.
        ///
        /// True when no scope is open, and nothing is kept; otherwise false, and the
        /// value is what <see cref="Shown"/> answers for the rest of the scope.
        /// </summary>
        public bool Offer(T value)
        {
            if (_depth == 0)
                return true;

            // The last value offered during a scope wins; earlier offers in the same scope are
            // replaced.
            _shown = value;
            return false;
        }

        /// <summary>The value to present while a scope is open, otherwise <paramref name="chosen"/>.</summary>
        public T Shown(T chosen)
        {
            return _depth > 0 ? _shown : chosen;
        }

        private void End()
        {
            // Guards against the depth going negative if End is reached more than once.
            if (_depth == 0)
                return;

            _depth--;
            if (_depth == 0)
                _shown = default(T);
        }

        private sealed class Scope : IDisposable
        {
            private ListChoice<T> _owner;

            public Scope(ListChoice<T> owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                ListChoice<T> owner = _owner;
                // The owner is cleared before ending, so disposing one scope twice closes only one
                // level.
                _owner = null;
                if (owner != null)
                    owner.End();
            }
        }
    }
}
