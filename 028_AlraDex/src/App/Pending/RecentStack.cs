/*
 * Keeps an undo stack of items taken out of a list, each paired with the index it had, so they can
 * later be put back near their old positions. ExtractMatching removes matching items from the
 * caller's list and pushes them. RestoreMatching pops matching entries and re-inserts them. Each
 * method treats a predicate that throws as a non-match. When the list is an ObservableCollection
 * and more than 200 items match, both methods first try one bulk replacement through
 * ObservableHelpers.A. If A returns false, they fall back to per-item edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using App.Tracking;

namespace App.Pending
{
    public sealed class RecentStack<T0> where T0 : class
    {
        public const int DefaultCapacity = 1000;
        public RecentStack()
            : this(DefaultCapacity)
        {
        }

        /// <summary>
        /// Each entry holds an item and its index at extraction time. The oldest entry is at
        /// position 0 and the newest is at the end.
        /// </summary>
        private readonly List<KeyValuePair<T0, int>> _stack = new List<KeyValuePair<T0, int>>();

        public RecentStack(int capacity)
        {
            // A capacity below 1 is raised to 1, so the trim in ExtractMatching always keeps at
            // least the newest entry.
            Capacity = capacity < 1 ? 1 : capacity;
        }

        public int Capacity { get; }

        public int Count
        {
            get { return _stack.Count; }
        }

        /// <summary>
        /// Yields items from oldest to newest, and the stored indices are left out.
        /// </summary>
        public IEnumerable<T0> Rows
        {
            get
            {
                foreach (KeyValuePair<T0, int> entry in _stack)
                {
                    yield return entry.Key;
                }
            }
        }

        public void Clear()
        {
            _stack.Clear();
        }

        public List<T0> ExtractMatching(IList<T0> items, Func<T0, bool> predicate)
        {
            List<T0> removed = new List<T0>();
            if (items == null || predicate == null)
            {
                return removed;
            }
            List<int> indices = new List<int>();
            ObservableCollection<T0> observable;
            // The scan runs from the end, so indices come out in descending order. This order
            // matters twice: the later RemoveAt calls leave the lower indices still valid, and the
            // highest index is pushed first.
            for (int index = items.Count - 1; index >= 0; index--)
            {
                bool matches;
                try
                {
                    matches = predicate.Invoke(items[index]);
                }
                catch
                {
                    matches = false;
                }
                if (matches)
                {
                    indices.Add(index);
                }
            }
            if (indices.Count == 0)
            {
                return removed;
            }
            foreach (int index in indices)
            {
                _stack.Add(new KeyValuePair<T0, int>(items[index], index));
            }
            if (_stack.Count > Capacity)
            {
                // Trimming drops the oldest entries from the front. It runs before the caller's
                // list is touched, so the pushes are kept even if the bulk path fails.
                _stack.RemoveRange(0, _stack.Count - Capacity);
            }
            // Reading indices backwards gives the removed items in their original list order.
            for (int position = indices.Count - 1; position >= 0; position--)
            {
                removed.Add(items[indices[position]]);
            }
            observable = items as ObservableCollection<T0>;
            if (observable != null && indices.Count > 200)
            {
                HashSet<int> removedIndices = new HashSet<int>(indices);
                List<T0> remaining = new List<T0>(items.Count - indices.Count);
                for (int index = 0; index < items.Count; index++)
                {
                    if (!removedIndices.Contains(index))
                    {
                        remaining.Add(items[index]);
                    }
                }
                // When A returns true, the collection is taken as already rebuilt from the
                // remaining items, and the per-index removal is skipped.
                if (ObservableHelpers.A(observable, remaining))
                {
                    return removed;
                }
            }
            foreach (int index in indices)
            {
                items.RemoveAt(index);
            }
            return removed;
        }

        public List<T0> RestoreMatching(IList<T0> items, Func<T0, bool> predicate)
        {
            List<T0> restored = new List<T0>();
            if (items == null || predicate == null || _stack.Count == 0)
            {
                return restored;
            }
            List<KeyValuePair<T0, int>> matching = new List<KeyValuePair<T0, int>>();
            List<KeyValuePair<T0, int>> kept = new List<KeyValuePair<T0, int>>(_stack.Count);
            // The walk starts at the newest entry. An extraction pushed its highest index first,
            // so its entries come back lowest index first, and inserting them in that order
            // rebuilds the old layout. For example, [a,b,c,d] without b@1 and d@3 is [a,c].
            // Inserting b at 1 and then d at min(3,3) gives [a,b,c,d] again.
            for (int position = _stack.Count - 1; position >= 0; position--)
            {
                KeyValuePair<T0, int> entry = _stack[position];
                bool matches;
                try
                {
                    matches = predicate.Invoke(entry.Key);
                }
                catch
                {
                    matches = false;
                }
                if (matches)
                {
                    matching.Add(entry);
                }
                else
                {
                    kept.Add(entry);
                }
            }
            if (matching.Count == 0)
            {
                return restored;
            }
            // Reversing kept restores oldest-first order. Matching entries whose item is already
            // in the list are still dropped from the stack.
            kept.Reverse();
            _stack.Clear();
            _stack.AddRange(kept);
            HashSet<T0> present = new HashSet<T0>(ObservableHelpers.ItemComparer<T0>.Instance);
            foreach (T0 item in items)
            {
                if (item != null)
                {
                    present.Add(item);
                }
            }
            ObservableCollection<T0> observable = items as ObservableCollection<T0>;
            bool useBulk = observable != null && matching.Count > 200;
            IList<T0> target = useBulk ? new List<T0>(items) : items;
            foreach (KeyValuePair<T0, int> entry in matching)
            {
                if (present.Add(entry.Key))
                {
                    // Clamping to target.Count appends the item when its old index is now past the
                    // end.
                    target.Insert(System.Math.Min(entry.Value, target.Count), entry.Key);
                    restored.Add(entry.Key);
                }
            }
            // If A returns false, the work on the copy is thrown away. The list is scanned again
            // and the inserts are repeated directly on items.
            if (useBulk && restored.Count > 0 && !ObservableHelpers.A(observable, target))
            {
                restored.Clear();
                present.Clear();
                foreach (T0 item in items)
                {
                    if (item != null)
                    {
                        present.Add(item);
                    }
                }
                foreach (KeyValuePair<T0, int> entry in matching)
                {
                    if (present.Add(entry.Key))
                    {
                        items.Insert(System.Math.Min(entry.Value, items.Count), entry.Key);
                        restored.Add(entry.Key);
                    }
                }
            }
            return restored;
        }
    }
}
