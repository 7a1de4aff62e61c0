/*
 * Provides helpers for ordered lists of names, mostly compared case-insensitively: picking the
 * neighbour of an item, renaming, removing, reshaping one list to match another in place, and
 * generating an unused name. LabeledValue pairs a value with display text, which ToString returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;

namespace App
{
    public class LabeledValue<T>
    {
        public T Value { get; set; }
        public string Display { get; set; }
        public LabeledValue(T value, string display) {
            Value = value;
            Display = display;
        }
        public override string ToString() {
            return Display;
        }
    }

    public static class TextLists
    {
        public const string DefaultName = "\u041f\u043e \u0443\u043c\u043e\u043b\u0447\u0430\u043d\u0438\u044e";

        /// <summary>
        /// Returns the item after current, else the one before it. An unknown current gives the
        /// first item, and a list holding only current gives null. For example, with [A,B,C], "b"
        /// gives C and "C" gives B.
        /// </summary>
        public static string GetAdjacentItem(IReadOnlyList<string> items, string current) {
            if (items == null) {
                return null;
            }
            int index = -1;
            for (int i = 0; i < items.Count; i++) {
                if (string.Equals(items[i], current, StringComparison.OrdinalIgnoreCase)) {
                    index = i;
                    break;
                }
            }
            if (index < 0) {
                return items.FirstOrDefault();
            }
            if (index + 1 < items.Count) {
                return items[index + 1];
            }
            if (index > 0) {
                return items[index - 1];
            }
            return null;
        }

        public static bool ReplaceItem(IList<string> items, string oldName, string newName) {
            if (items == null || string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName)) {
                return false;
            }
            bool changed = false;
            for (int i = 0; i < items.Count; i++) {
                // Matches oldName case-insensitively but skips entries already exactly equal to
                // newName. A case-only rename therefore counts as a change, while a rename to the
                // same text does not.
                if (string.Equals(items[i], oldName, StringComparison.OrdinalIgnoreCase) && !string.Equals(items[i], newName, StringComparison.Ordinal)) {
                    items[i] = newName;
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// The matcher object carries name into the RemoveAll predicate; the result is true only if
        /// at least one entry was removed.
        /// </summary>
        public static bool RemoveMatching(List<string> items, string name) {
            NameMatcher matcher = new NameMatcher();
            matcher.name = name;
            if (items == null || string.IsNullOrWhiteSpace(matcher.name)) {
                return false;
            }
            return items.RemoveAll(matcher.Matches) > 0;
        }

        /// <summary>
        /// Edits target in place until it equals source under ordinal comparison. At each mismatch,
        /// a later copy of the wanted string is removed, the string is inserted at i, and surplus
        /// entries are trimmed at the end. For example, target [A,C,B] with source [A,B]: at i=1
        /// the B at index 2 is removed and B is inserted, giving [A,B,C], then C is trimmed.
        /// </summary>
        public static void SyncList(IList<string> target, IReadOnlyList<string> source) {
            if (target == null || source == null) {
                return;
            }
            for (int i = 0; i < source.Count; i++) {
                if (i >= target.Count || !string.Equals(target[i], source[i], StringComparison.Ordinal)) {
                    int laterIndex = -1;
                    for (int j = i + 1; j < target.Count; j++) {
                        if (string.Equals(target[j], source[i], StringComparison.Ordinal)) {
                            laterIndex = j;
                            break;
                        }
                    }
                    if (laterIndex >= 0) {
                        target.RemoveAt(laterIndex);
                    }
                    target.Insert(i, source[i]);
                }
            }
            while (target.Count > source.Count) {
                target.RemoveAt(target.Count - 1);
            }
        }

        /// <summary>
        /// Returns baseName if it is unused, otherwise appends a table separator and the first free
        /// number counting up from 2, comparing case-insensitively. A null existing counts as
        /// empty.
        /// </summary>
        public static string MakeUniqueName(IEnumerable<string> existing, string baseName = DefaultName) {
            HashSet<string> taken = new HashSet<string>(existing ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(baseName)) {
                return baseName;
            }
            int suffix = 2;
            while (true) {
                string candidate = baseName + StringTable.StringAt141() + suffix.ToString();
                if (!taken.Contains(candidate)) {
                    return candidate;
                }
                suffix++;
            }
        }

        private sealed class NameMatcher
        {
            public string name;

            internal bool Matches(string value) {
                return string.Equals(value, name, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
