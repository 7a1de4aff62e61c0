using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace App.Tracking
{
    // Tracks the last value stored for each (owner, kind) pair. Keyed by an arbitrary
    // "owner" reference so entries are released when the owner is garbage-collected.
    //
    // SetValueIfChanged(owner, kind, message) returns true when the value changed or was
    // never set. RemoveValue(owner, kind) clears the entry so the next set reports a change.
    public sealed class ValueChangeTracker
    {
        private readonly ConditionalWeakTable<object, Dictionary<string, string>> _last = new ConditionalWeakTable<object, Dictionary<string, string>>();

        public bool SetValueIfChanged(object owner, string kind, string message)
        {
            // With no owner nothing is stored, so every such call reports a change.
            if (owner == null) return true;
            // A null kind or message counts as the empty string, so the two compare equal.
            string k = kind ?? string.Empty;
            string m = message ?? string.Empty;
            // One lock on the table also guards every inner dictionary, which has no locking of
            // its own.
            lock (_last)
            {
                var dict = _last.GetValue(owner, _ => new Dictionary<string, string>(StringComparer.Ordinal));
                if (dict.TryGetValue(k, out var prev) && string.Equals(prev, m, StringComparison.Ordinal))
                    return false;
                dict[k] = m;
                return true;
            }
        }

        public void RemoveValue(object owner, string kind)
        {
            if (owner == null) return;
            lock (_last)
            {
                // TryGetValue creates nothing, so removing for an unseen owner leaves the table
                // unchanged.
                if (_last.TryGetValue(owner, out var dict))
                    dict.Remove(kind ?? string.Empty);
            }
        }
    }
}
