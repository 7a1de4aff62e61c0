using System;

namespace ExportCore
{
    /// <summary>
    /// Keeps the profile combo's choice while its list is rewritten: a combo whose items are
    /// replaced sets its selection to nothing and back, and those sets must not load or forget a
    /// profile. Inside <see cref="Suppress"/> the held choice is what the combo reads and every
    /// set is refused.
    /// </summary>
    public sealed class ProfileChoiceTracker<T>
    {
        private int _depth;
        private T _held;

        public T Resolve(T selected) => _depth > 0 ? _held : selected;

        public bool Accept(T value) => _depth == 0;

        public IDisposable Suppress(T current)
        {
            if (_depth++ == 0) _held = current;
            return new Release(this);
        }

        private sealed class Release : IDisposable
        {
            private ProfileChoiceTracker<T> _owner;
            public Release(ProfileChoiceTracker<T> owner) { _owner = owner; }
            public void Dispose()
            {
                if (_owner != null) _owner._depth--;
                _owner = null;
            }
        }
    }
}
