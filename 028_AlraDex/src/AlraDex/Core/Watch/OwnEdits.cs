using System;
using System.Collections.Generic;

namespace AlraDex.Core.Watch
{
    // Remembers the names a window has just changed, so that a change naming one of them can be recognised as that window's own.
    public sealed class OwnEdits
    {
        // How long an entry is held before it is treated as stale.
        public static readonly TimeSpan Keep = TimeSpan.FromSeconds(10);

        private struct Entry
        {
            public Entry(object window, string name, DateTime at) { Window = window; Name = name; At = at; }
            public object Window { get; }
            public string Name { get; }
            public DateTime At { get; }
        }

        private readonly object _lock = new object();
        private readonly List<Entry> _entries = new List<Entry>();
        // The most that may be held at once, so changes that never arrive cannot grow it without bound.
        private const int Capacity = 64;

        public int Count { get { lock (_lock) return _entries.Count; } }

        // Records that a window is changing a name. When full, the oldest entry is dropped.
        public void Started(object window, string name, DateTime now)
        {
            if (window == null || string.IsNullOrEmpty(name)) return;
            lock (_lock)
            {
                Prune(now);
                // Entries are appended in time order, so index 0 is the oldest.
                if (_entries.Count >= Capacity) _entries.RemoveAt(0);
                _entries.Add(new Entry(window, name, now));
            }
        }

        // The window whose entry matches one of the names, or null; the matching entry is taken out. Stale entries are dropped first.
        public object Match(IEnumerable<string> names, DateTime now)
        {
            if (names == null) return null;
            lock (_lock)
            {
                Prune(now);
                if (_entries.Count == 0) return null;
                foreach (var name in names)
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    // Names are tried in the order given, and the first entry for the first
                    // matching name wins.
                    for (var i = 0; i < _entries.Count; i++)
                    {
                        if (!string.Equals(_entries[i].Name, name, StringComparison.Ordinal)) continue;
                        var window = _entries[i].Window;
                        // The entry is taken out so one own edit excuses one change only. A later
                        // change naming the same name counts as foreign unless it was recorded
                        // again.
                        _entries.RemoveAt(i);
                        return window;
                    }
                }
            }
            return null;
        }

        // The window has gone: its entries are dropped.
        public void Forget(object window)
        {
            if (window == null) return;
            // Windows are compared by reference.
            lock (_lock) _entries.RemoveAll(entry => entry.Window == window);
        }

        /// <summary>
        /// Only entries strictly older than Keep go. One recorded exactly 10 s before now still
        /// matches, and one 10.001 s before does not.
        /// </summary>
        private void Prune(DateTime now) { _entries.RemoveAll(entry => now - entry.At > Keep); }
    }
}
