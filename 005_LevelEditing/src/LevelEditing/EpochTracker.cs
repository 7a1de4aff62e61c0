using System;
using System.Collections.Generic;

namespace LevelEditing
{
    /// <summary>Match memory for one key, split into eras. An era starts with a native baseline
    /// spelling; strings this dialog writes while the era is current belong to it.</summary>
    public sealed class EpochTracker
    {
        /// <summary>One era: its native baseline spelling and the strings written during it.</summary>
        private sealed class Era
        {
            /// <summary>The native baseline spelling for this era; null once cleared.</summary>
            public string Original;

            /// <summary>Strings written while this era was current.</summary>
            public readonly HashSet<string> Written = new HashSet<string>(StringComparer.Ordinal);
        }

        private readonly List<Era> _eras = new List<Era>();

        /// <summary>
        /// Era 0 exists from construction, so Epoch and Original are valid at once. Its baseline
        /// may be null.
        /// </summary>
        public EpochTracker(string original) { _eras.Add(new Era { Original = original }); }

        /// <summary>Current era, the one writes are recorded in.</summary>
        public int Epoch { get; private set; }

        /// <summary>
        /// Always at least 1; eras are never removed, so indexes stay stable.
        /// </summary>
        public int Epochs { get { return _eras.Count; } }

        /// <summary>The current era's native baseline spelling.</summary>
        public string Original { get { return _eras[Epoch].Original; } }

        /// <summary>Did this key ever record any written string?</summary>
        public bool WroteAny
        {
            get
            {
                // Checks every era, not just the current one.
                foreach (Era era in _eras) { if (era.Written.Count > 0) { return true; } }
                return false;
            }
        }

        public void RecordWrite(string value)
        {
            Era era = _eras[Epoch];
            // Null and empty writes are not recorded, which matches FindEra never matching them.
            if (!string.IsNullOrEmpty(value))
            {
                era.Written.Add(value);
            }
        }

        /// <summary>Return the latest era whose baseline or written strings hold this exact spelling, or -1.</summary>
        public int FindEra(string value)
        {
            if (string.IsNullOrEmpty(value)) { return -1; }
            // Newest first, so a spelling found in several eras resolves to the latest.
            for (int index = _eras.Count - 1; index >= 0; index--)
            {
                Era era = _eras[index];
                if (string.Equals(value, era.Original, StringComparison.Ordinal) || era.Written.Contains(value)) { return index; }
            }
            return -1;
        }

        /// <summary>Classify a string. <paramref name="era"/> returns the matching era when the string is
        /// known, otherwise the current epoch.</summary>
        public SyncStatus Resolve(string value, string shown, bool hasLocalEdit, out int era)
        {
            era = Epoch; // a missing value is not era evidence
            if (string.IsNullOrEmpty(value)) { return SyncStatus.InSync; }
            // already showing exactly this
            if (shown != null && string.Equals(value, shown, StringComparison.Ordinal)) { return SyncStatus.InSync; }
            // Outcomes: known with a local edit gives InSync, known without one gives Follow,
            // unknown with one gives Conflict, unknown without one gives Adopt.
            int found = FindEra(value);
            if (found >= 0)
            {
                era = found;
                return hasLocalEdit ? SyncStatus.InSync : SyncStatus.Follow;
            }
            return hasLocalEdit ? SyncStatus.Conflict : SyncStatus.Adopt;
        }

        /// <summary>Switch the current era to an existing one; out-of-range indexes are ignored.</summary>
        public void SetEpoch(int era)
        {
            // Invalid indexes leave the current era unchanged without an error.
            if (era < 0 || era >= _eras.Count) { return; }
            Epoch = era;
        }

        /// <summary>Start a new era with a fresh native spelling and make it current.</summary>
        public int StartEra(string original)
        {
            // Appended at the end, so the returned index is also Epochs - 1.
            _eras.Add(new Era { Original = original });
            Epoch = _eras.Count - 1;
            return Epoch;
        }

        /// <summary>Forget an era's original spelling. Keeps the era and its written strings, so scanning
        /// still recognizes those.</summary>
        public void ClearOriginal(int era) { if (era >= 0 && era < _eras.Count) { _eras[era].Original = null; } }

        /// <summary>Latest era whose written strings hold this spelling, or -1. Scanning backwards, a
        /// baseline match stops the search with -1.</summary>
        public int FindWrittenEra(string value)
        {
            if (string.IsNullOrEmpty(value)) { return -1; }
            for (int index = _eras.Count - 1; index >= 0; index--)
            {
                Era era = _eras[index];
                // A newer baseline shadows older writes. If "X" was written in era 0 and is era
                // 1's baseline, the result is -1. Within one era, the baseline is checked before
                // its writes.
                if (string.Equals(value, era.Original, StringComparison.Ordinal)) { return -1; }
                if (era.Written.Contains(value)) { return index; }
            }
            return -1;
        }
    }
}
