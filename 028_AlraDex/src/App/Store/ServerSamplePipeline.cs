/*
 * Holds two small shared helpers. WaitIndicator is a static flag whose SetWaiting raises
 * WaitingChanged only on a real change and swallows exceptions thrown by handlers. ChangeTracker
 * remembers the last state string per object and scope, and reports whether a new value differs
 * from it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace App.Store
{
    /// <summary>
    /// Process-wide waiting flag.
    /// </summary>
    public static class WaitIndicator
    {
        private static bool _waiting;

        public static bool Waiting
        {
            get { return _waiting; }
        }

        public static event Action WaitingChanged;

        internal static void SetWaiting(bool waiting)
        {
            if (_waiting == waiting) return;
            _waiting = waiting;
            try
            { if (WaitingChanged != null) WaitingChanged(); }
            catch { /* observer */ }
        }
    }

    /// <summary>Suppresses repeated values by remembering the latest state per object and key.</summary>
    public sealed class ChangeTracker
    {
        /// <summary>
        /// A weak table, so the remembered states do not keep the tracked objects alive.
        /// </summary>
        private readonly ConditionalWeakTable<object, Dictionary<string, string>> _last =
            new ConditionalWeakTable<object, Dictionary<string, string>>();

        public bool SetIfChanged(object panel, string scope, string state)
        {
            // A null object is never tracked, so the value is always reported as changed.
            if (panel == null) return true;
            var s = scope ?? string.Empty;
            var st = state ?? string.Empty;
            lock (_last)
            {
                var memory = _last.GetValue(panel, _ =>
                    new Dictionary<string, string>(StringComparer.Ordinal));
                string previous;
                // Example: ("p", "x", "1") returns true, repeating it returns false, and ("p",
                // "x", "2") returns true again. A null state counts the same as "".
                if (memory.TryGetValue(s, out previous) && string.Equals(previous, st, StringComparison.Ordinal))
                    return false;
                memory[s] = st;
                return true;
            }
        }

        public void ClearKey(object panel, string scope)
        {
            if (panel == null) return;
            lock (_last)
            {
                Dictionary<string, string> memory;
                if (_last.TryGetValue(panel, out memory))
                    memory.Remove(scope ?? string.Empty);
            }
        }
    }
}
