/*
 * Keeps items in two parallel lists, one of items and one of their numbers, and brings them up to
 * date against a ChangeTracker. Sync, RemoveMissing and RemoveWhere drop entries through RemoveAt,
 * which may remember each number with the index it held. Sync's second pass puts remembered
 * numbers back when the tracker marks them added or modified and they resolve to an item. Add and
 * the remembering path both call Forget first, so a number appears at most once among the
 * remembered entries. Callbacks that throw count as failed checks or empty lookups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Batching;

namespace App.Store
{
    // Items with their numbers; removed entries are remembered with their position so they can come back.
    public sealed class TrackedSet<T> where T : class
    {
        private readonly ReadOnlyCollection<T> _view;
        /// <summary>
        /// _items and _numbers stay index-aligned: every insert and removal touches both at the
        /// same position.
        /// </summary>
        private readonly List<T> _items = new();
        private readonly List<long> _numbers = new();
        /// <summary>
        /// Each remembered entry pairs a number with the index it had when it was removed.
        /// </summary>
        private readonly List<KeyValuePair<long, int>> _dropped = new();

        public TrackedSet()
        {
            _view = _items.AsReadOnly();
        }

        public ReadOnlyCollection<T> Items => _view;

        public IReadOnlyList<long> Numbers => _numbers;

        public int Count => _items.Count;

        public int Remembered => _dropped.Count;

        public void Clear()
        {
            _items.Clear();
            _numbers.Clear();
            _dropped.Clear();
        }

        public bool Add(T item, long number)
        {
            // Null items and numbers already held are refused. A successful add drops any
            // remembered entry for that number, so Sync cannot reinsert it.
            if (item == null || _numbers.Contains(number))
            {
                return false;
            }

            _items.Add(item);
            _numbers.Add(number);
            Forget(number);
            return true;
        }

        public ChangeSet Sync(ChangeTracker tracker, Func<T, bool> isValid, Func<long, T> resolve, Func<T, bool> filter = null)
        {
            var changes = new ChangeSet();
            if (tracker == null || isValid == null || resolve == null)
            {
                return changes;
            }

            // Walks backward so that removing index i never shifts the indexes still to visit.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                long number = _numbers[i];
                ChangeKind state = tracker.StateOf(number);
                // Unless the tracker reports a whole change, untouched numbers are skipped. With
                // Whole, every item is checked.
                if (!tracker.Whole && state == ChangeKind.None)
                {
                    continue;
                }

                if (state == ChangeKind.Deleted)
                {
                    RemoveAt(i, true, changes);
                    continue;
                }

                // Any surviving item reached here marks the set modified, even if the item stays
                // as it is.
                changes.Modified = true;
                if (Test(isValid, _items[i]))
                {
                    continue;
                }

                // An item that is no longer valid is looked up again by number. If that lookup
                // fails, the item is removed and remembered like a deletion.
                T fresh = TryResolve(resolve, number);
                if (fresh != null)
                {
                    _items[i] = fresh;
                }
                else
                {
                    RemoveAt(i, true, changes);
                }
            }

            for (int i = _dropped.Count - 1; i >= 0; i--)
            {
                long number = _dropped[i].Key;
                ChangeKind state = tracker.StateOf(number);
                // A number is resolved only if the tracker marks it added or modified, or for any
                // number on a whole change. The optional filter can still reject the result, which
                // leaves the entry remembered.
                T restored = tracker.Whole || state == ChangeKind.Added || state == ChangeKind.Modified
                    ? TryResolve(resolve, number)
                    : null;
                if (restored != null && filter != null && !Test(filter, restored))
                {
                    restored = null;
                }

                if (restored == null)
                {
                    continue;
                }

                int position = _dropped[i].Value;
                // The entry is consumed before the duplicate check, so a number that is already
                // back in the list is simply forgotten.
                _dropped.RemoveAt(i);
                if (_numbers.Contains(number))
                {
                    continue;
                }

                // The old index is clamped to the current length. For example, an entry dropped at
                // index 5 with 3 items left is appended at index 3.
                position = Math.Min(position, _items.Count);
                _items.Insert(position, restored);
                _numbers.Insert(position, number);
                changes.Restored.Add(number);
            }

            return changes;
        }

        /// <summary>
        /// Answers from tracker states alone, without resolving anything. It returns true for any
        /// deleted number, for an added or modified number when includeModified is set, or for a
        /// remembered number that is now added or modified. A whole change counts whenever anything
        /// is held or remembered.
        /// </summary>
        public bool HasChanges(ChangeTracker tracker, bool includeModified = true)
        {
            if (tracker == null)
            {
                return false;
            }

            if (tracker.Whole)
            {
                return _items.Count > 0 || _dropped.Count > 0;
            }

            foreach (long number in _numbers)
            {
                ChangeKind state = tracker.StateOf(number);
                if (state == ChangeKind.Deleted)
                {
                    return true;
                }

                if (includeModified && (state == ChangeKind.Modified || state == ChangeKind.Added))
                {
                    return true;
                }
            }

            foreach (KeyValuePair<long, int> dropped in _dropped)
            {
                ChangeKind state = tracker.StateOf(dropped.Key);
                if (state == ChangeKind.Added || state == ChangeKind.Modified)
                {
                    return true;
                }
            }

            return false;
        }

        public int RemoveMissing(Func<T, bool> isValid, Func<long, T> resolve = null)
        {
            if (isValid == null)
            {
                return 0;
            }

            int removed = 0;
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                if (Test(isValid, _items[i]))
                {
                    continue;
                }

                // Invalid items are fetched again when a resolver is given. Otherwise, or when
                // that lookup fails, they are removed and remembered, and only those removals are
                // counted.
                T fresh = resolve != null ? TryResolve(resolve, _numbers[i]) : null;
                if (fresh != null)
                {
                    _items[i] = fresh;
                }
                else
                {
                    RemoveAt(i, true, null);
                    removed++;
                }
            }

            return removed;
        }

        public int RemoveWhere(Func<T, bool> predicate, bool remember = false)
        {
            if (predicate == null)
            {
                return 0;
            }

            int removed = 0;
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                bool remove;
                try
                {
                    remove = predicate(_items[i]);
                }
                catch
                {
                    // A predicate that throws removes the item.
                    remove = true;
                }

                if (remove)
                {
                    RemoveAt(i, remember, null);
                    removed++;
                }
            }

            return removed;
        }

        private void RemoveAt(int index, bool remember, ChangeSet changes)
        {
            long number = _numbers[index];
            // Forgetting first keeps one remembered entry per number, holding the newest index.
            if (remember)
            {
                Forget(number);
                _dropped.Add(new KeyValuePair<long, int>(number, index));
            }

            // Sync passes its ChangeSet so the deletion is recorded. The Remove methods pass null.
            changes?.Deleted.Add(number);
            _items.RemoveAt(index);
            _numbers.RemoveAt(index);
        }

        private void Forget(long number)
        {
            for (int i = _dropped.Count - 1; i >= 0; i--)
            {
                if (_dropped[i].Key == number)
                {
                    _dropped.RemoveAt(i);
                }
            }
        }

        private static bool Test(Func<T, bool> predicate, T item)
        {
            try
            {
                // Null items fail without calling the predicate, and an exception counts as false.
                return item != null && predicate(item);
            }
            catch
            {
                return false;
            }
        }

        private static T TryResolve(Func<long, T> resolve, long number)
        {
            try
            {
                return resolve(number);
            }
            catch
            {
                // A resolver that throws is treated as not found.
                return null;
            }
        }
    }
}
