/*
 * Keeps a lock-guarded, short-lived list of windows, each tagged with a name and the time it was
 * added, so a later caller can claim one by name. Entries expire after Keep and the list holds at
 * most Capacity entries. A claimed entry is removed, so it is handed out once.
 */
using System;
using System.Collections.Generic;

namespace App.Store
{
    public sealed class RecentWindows
    {
        private const int Capacity = 64;

        public static readonly TimeSpan Keep = TimeSpan.FromSeconds(10);

        private readonly object _lock = new object();
        private readonly List<RecentEntry> _entries = new List<RecentEntry>();

        public int Count
        {
            // Count may include expired entries, because only Add and TakeFirst purge them.
            get { lock (_lock) { return _entries.Count; } }
        }

        public void Add(object window, string name, DateTime now)
        {
            if (window == null || string.IsNullOrEmpty(name))
            {
                return;
            }
            lock (_lock)
            {
                RemoveExpired(now);
                // When the list is full, the oldest entry is dropped to make room.
                if (_entries.Count >= Capacity)
                {
                    _entries.RemoveAt(0);
                }
                _entries.Add(new RecentEntry(window, name, now));
            }
        }

        public object TakeFirst(IEnumerable<string> names, DateTime now)
        {
            if (names == null)
            {
                return null;
            }
            lock (_lock)
            {
                RemoveExpired(now);
                if (_entries.Count == 0)
                {
                    return null;
                }
                // Names are tried in the caller's order, and for each name the oldest matching
                // entry wins. So an earlier name beats an older entry filed under a later name.
                foreach (string name in names)
                {
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                    for (int index = 0; index < _entries.Count; index++)
                    {
                        if (!string.Equals(_entries[index].Name, name, StringComparison.Ordinal))
                        {
                            continue;
                        }
                        object window = _entries[index].Window;
                        _entries.RemoveAt(index);
                        return window;
                    }
                }
            }
            return null;
        }

        public void Remove(object window)
        {
            if (window == null)
            {
                return;
            }
            lock (_lock)
            {
                // Matches by reference and drops every entry for that window.
                _entries.RemoveAll(entry => entry.Window == window);
            }
        }

        private void RemoveExpired(DateTime now)
        {
            // An entry exactly Keep old survives; only strictly older entries are dropped.
            _entries.RemoveAll(entry => now - entry.At > Keep);
        }

        private struct RecentEntry
        {
            public RecentEntry(object window, string name, DateTime at)
            {
                Window = window;
                Name = name;
                At = at;
            }

            public object Window { get; }
            public string Name { get; }
            public DateTime At { get; }
        }
    }
}
