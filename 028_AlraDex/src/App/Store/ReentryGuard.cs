/*
 * Nested scope counter that, while any scope is open, holds one value for callers to use in place
 * of the ones they bring. Enter opens a scope, and disposing its token closes it. Only the
 * outermost Enter sets the held value, Offer replaces it, and Resolve reads it.
 */
using System;

namespace App.Store
{
    // While a scope is open, the value captured on entry stands in for any offered later.
    public sealed class ReentryGuard<T>
    {
        private int _depth;
        private T _shown;

        public bool Active => _depth > 0;

        public IDisposable Enter(T value)
        {
            if (_depth == 0)
            {
                _shown = value;
            }

            _depth++;
            return new ScopeToken(this);
        }

        /// <summary>
        /// Returns true when no scope is open, so the caller acts on the value itself. Inside a
        /// scope the value replaces the held one and false is returned.
        /// </summary>
        public bool Offer(T value)
        {
            if (_depth == 0)
            {
                return true;
            }

            _shown = value;
            return false;
        }

        public T Resolve(T value)
        {
            return _depth <= 0 ? value : _shown;
        }

        private void Leave()
        {
            if (_depth == 0)
            {
                return;
            }

            _depth--;
            if (_depth == 0)
            {
                // Reset once the last scope closes, so the held value is not kept beyond it.
                _shown = default;
            }
        }

        private sealed class ScopeToken : IDisposable
        {
            private ReentryGuard<T> _owner;

            public ScopeToken(ReentryGuard<T> owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                ReentryGuard<T> owner = _owner;
                // Clearing the owner first makes a second Dispose of the same token do nothing, so
                // one token closes at most one level.
                _owner = null;
                if (owner == null)
                {
                    return;
                }

                owner.Leave();
            }
        }
    }
}
