/*
 * Reconciles rows in memory with saved entries matched by key, and rearranges an
 * ObservableCollection to a wanted order with few notifications. JoinByKey and SyncByKey turn
 * saved entries into rows, reusing rows whose keys match and creating the rest. SyncByKey also
 * reports each row's fate and can park removed rows in an LruCache for later restoring.
 * ReorderCollection keeps the longest run already in order and moves the rest; past StepLimit it
 * swaps everything at once via ReplaceItems.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace App.Store
{
    public static class SyncHelpers
    {
        // Above this many changes the collection is rebuilt in one reset instead of being edited row by row.
        public const int StepLimit = 200;

        /// <summary>
        /// Returns one row per saved entry, in saved order. A row whose key matches is reused and
        /// passed to update; otherwise create builds one. Rows matching no entry are left out, and
        /// null results from create are skipped. A null saved sequence gives an empty list.
        /// </summary>
        public static List<TRow> JoinByKey<TRow, TSaved, TKey>(IEnumerable<TRow> rows, IEnumerable<TSaved> saved, Func<TRow, TKey> rowKey, Func<TSaved, TKey> savedKey, Func<TSaved, TRow> create, Action<TRow, TSaved> update) where TRow : class
        {
            if (rowKey == null)
            {
                throw new ArgumentNullException(la.Messages.gI());
            }
            if (savedKey == null)
            {
                throw new ArgumentNullException(la.Messages.gi());
            }
            if (create == null)
            {
                throw new ArgumentNullException(la.Messages.Bn());
            }

            // The first row for each non-null key wins, and later rows with the same key are never
            // reused.
            Dictionary<TKey, TRow> byKey = new Dictionary<TKey, TRow>();
            if (rows != null)
            {
                foreach (TRow row in rows)
                {
                    if (row != null)
                    {
                        TKey key = rowKey(row);
                        if (key != null && !byKey.ContainsKey(key))
                        {
                            byKey[key] = row;
                        }
                    }
                }
            }

            var result = new List<TRow>();
            if (saved == null)
            {
                return result;
            }
            foreach (TSaved entry in saved)
            {
                TKey key = savedKey(entry);
                if (key != null && byKey.TryGetValue(key, out TRow match))
                {
                    // Taking the row out of the map means a second saved entry with the same key
                    // gets a freshly created row instead of sharing this one.
                    byKey.Remove(key);
                    update?.Invoke(match, entry);
                }
                else
                {
                    match = create(entry);
                }

                if (match != null)
                {
                    result.Add(match);
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps the existing rows in their original order, each either updated from its saved
        /// entry, retained untouched, or removed. Saved entries that no row claimed are then
        /// appended in saved order, taken back from discarded when present there and created
        /// otherwise.
        /// </summary>
        public static SyncResult<TRow> SyncByKey<TRow, TSaved, TKey>(
            IEnumerable<TRow> rows, IEnumerable<TSaved> saved, ICollection<TKey> keep,
            Func<TRow, TKey> rowKey, Func<TSaved, TKey> savedKey, Func<TSaved, TRow> create,
            Action<TRow, TSaved> update, LruCache<TKey, TRow> discarded) where TRow : class
        {
            if (rowKey == null)
            {
                throw new ArgumentNullException(la.Messages.gI());
            }
            if (savedKey == null)
            {
                throw new ArgumentNullException(la.Messages.gi());
            }
            if (create == null)
            {
                throw new ArgumentNullException(la.Messages.Bn());
            }

            var result = new SyncResult<TRow>();

            // Only the first saved entry for each key counts. savedOrder fixes the order in which
            // unclaimed entries are appended later.
            var savedByKey = new Dictionary<TKey, TSaved>();
            var savedOrder = new List<TKey>();
            if (saved != null)
            {
                foreach (TSaved entry in saved)
                {
                    TKey key = savedKey(entry);
                    if (key != null && !savedByKey.ContainsKey(key))
                    {
                        savedByKey[key] = entry;
                        savedOrder.Add(key);
                    }
                }
            }

            var claimed = new HashSet<TKey>();
            // Rows are compared by reference, so the same instance listed twice is handled once
            // and can't land in Rows twice.
            var seenRows = new HashSet<TRow>(IdentityComparer<TRow>.Instance);
            if (rows != null)
            {
                foreach (TRow row in rows)
                {
                    if (row == null)
                    {
                        continue;
                    }
                    if (!seenRows.Add(row))
                    {
                        continue;
                    }
                    TKey key = rowKey(row);
                    // Each key is claimed at most once, so a second row with an already claimed
                    // key falls through to removal.
                    if (key != null && !claimed.Contains(key) && savedByKey.TryGetValue(key, out TSaved entry))
                    {
                        claimed.Add(key);
                        update?.Invoke(row, entry);
                        result.Updated.Add(row);
                        result.Rows.Add(row);
                    }
                    else if (keep != null && key != null && !keep.Contains(key) && claimed.Add(key))
                    {
                        result.Rows.Add(row);
                    }
                    else
                    {
                        result.Removed.Add(row);
                        // Removed rows that have a key are parked in discarded, so a later call
                        // that brings the key back can restore the same instance.
                        if (discarded != null && key != null)
                        {
                            discarded.Add(key, row);
                        }
                    }
                }
            }

            foreach (TKey key in savedOrder)
            {
                // claimed.Add both skips keys already used by rows and marks this key, so each
                // saved key yields at most one row.
                if (claimed.Add(key))
                {
                    TSaved entry = savedByKey[key];
                    if (discarded != null && discarded.TryRemove(key, out TRow row))
                    {
                        update?.Invoke(row, entry);
                        result.Restored.Add(row);
                    }
                    else
                    {
                        row = create(entry);
                        if (row == null)
                        {
                            // A null from create leaves the key with no row.
                            continue;
                        }
                        result.Created.Add(row);
                    }
                    result.Rows.Add(row);
                }
            }

            return result;
        }

        // Brings the collection to exactly the rows of the given order, moving the ones that survive
        // into place instead of throwing the collection away. Rows that already stand in increasing
        // order stay where they are; past StepLimit changes the items are replaced in one reset.
        public static void ReorderCollection<T>(ObservableCollection<T> items, IList<T> order) where T : class
        {
            if (items == null || order == null)
            {
                return;
            }

            // The order is de-duplicated by reference and nulls are dropped. place maps each
            // wanted item to its final index.
            var wanted = new List<T>(order.Count);
            var place = new Dictionary<T, int>(IdentityComparer<T>.Instance);
            foreach (T item in order)
            {
                if (item != null && !place.ContainsKey(item))
                {
                    place[item] = wanted.Count;
                    wanted.Add(item);
                }
            }

            var seen = new HashSet<T>(IdentityComparer<T>.Instance);
            // present marks the first occurrence of each wanted item in the collection. positions
            // lists those items' target indexes in their current order, so once the other items
            // are removed, positions[i] describes items[i].
            var present = new bool[items.Count];
            var positions = new List<int>(items.Count);
            for (int index = 0; index < items.Count; index++)
            {
                T item = items[index];
                if (item != null && place.ContainsKey(item) && seen.Add(item))
                {
                    present[index] = true;
                    positions.Add(place[item]);
                }
            }

            var kept = Lcs(positions.ToArray());
            int changes = 0;
            foreach (bool isKept in kept)
            {
                if (!isKept)
                {
                    changes++;
                }
            }
            // plan counts removals, moves and inserts. Example: items [C,X,A,B] and order
            // [A,B,C,D]. X is removed, positions [2,0,1] keep A and B, C moves, and D is inserted,
            // so plan is 3.
            int plan = (items.Count - positions.Count) + changes + (wanted.Count - positions.Count);
            if (plan == 0)
            {
                return;
            }
            // If ReplaceItems cannot run, the step-by-step path below still applies.
            if (plan > StepLimit && ReplaceItems(items, wanted))
            {
                return;
            }

            // Backwards removal keeps the unvisited indexes valid. It must happen before the next
            // loop, which reads kept using indexes into items.
            for (int index = present.Length - 1; index >= 0; index--)
            {
                if (!present[index])
                {
                    items.RemoveAt(index);
                }
            }

            var anchors = new HashSet<T>(IdentityComparer<T>.Instance);
            var departing = new List<T>();
            for (int index = 0; index < items.Count; index++)
            {
                if (kept[index])
                {
                    anchors.Add(items[index]);
                }
                else
                {
                    departing.Add(items[index]);
                }
            }

            // Departing items are placed in ascending target order, and each becomes an anchor
            // once placed. This keeps the anchors in increasing target order, so every later item
            // finds a correct slot among them.
            departing.Sort((x, y) => place[x].CompareTo(place[y]));
            foreach (T item in departing)
            {
                int target = place[item];
                int from = -1;
                int after = 0;
                // The scan finds the item's own index and the slot just past the last anchor with
                // a smaller target. It stops at the first anchor with a larger target once the
                // item has been found.
                for (int index = 0; index < items.Count; index++)
                {
                    T current = items[index];
                    if (ReferenceEquals(current, item))
                    {
                        from = index;
                        continue;
                    }
                    if (!anchors.Contains(current))
                    {
                        continue;
                    }
                    if (place[current] < target)
                    {
                        after = index + 1;
                    }
                    else if (from >= 0)
                    {
                        break;
                    }
                }
                // Move removes the item before inserting it, so a slot after its current index
                // shifts down by one. Example: items [C,A,B] with targets 2, 0, 1. C is at index 0
                // and after becomes 3, so C moves to index 2.
                int to = from < after ? after - 1 : after;
                if (from >= 0 && to != from)
                {
                    items.Move(from, to);
                }
                anchors.Add(item);
            }

            // Any remaining mismatch is fixed by a move from further on or by an insert. Wanted
            // items that were absent are inserted at their target index.
            for (int index = 0; index < wanted.Count; index++)
            {
                T item = wanted[index];
                if (index >= items.Count || !ReferenceEquals(items[index], item))
                {
                    int found = -1;
                    for (int later = index + 1; later < items.Count; later++)
                    {
                        if (ReferenceEquals(items[later], item))
                        {
                            found = later;
                            break;
                        }
                    }
                    if (found < 0)
                    {
                        items.Insert(index, item);
                    }
                    else
                    {
                        items.Move(found, index);
                    }
                }
            }

            while (items.Count > wanted.Count)
            {
                items.RemoveAt(items.Count - 1);
            }
        }

        /// <summary>
        /// Equality is reference identity and the hash is the runtime's identity hash. So rows that
        /// override Equals or GetHashCode still count as distinct instances.
        /// </summary>
        internal sealed class IdentityComparer<T> : IEqualityComparer<T> where T : class
        {
            public static readonly IdentityComparer<T> Instance = new IdentityComparer<T>();

            public bool Equals(T x, T y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(T x)
            {
                return x == null ? 0 : RuntimeHelpers.GetHashCode(x);
            }
        }

        // Rewrites the collection's items in one structural change and raises a single reset.
        internal static bool ReplaceItems<T>(ObservableCollection<T> items, IEnumerable<T> replacement)
        {
            // Returns false before touching the collection when any reflected member is missing.
            // The caller then falls back to stepwise edits.
            if (items == null || replacement == null || !ReflectedCollection<T>.Ready)
            {
                return false;
            }

            // The replacement is copied first because the list is cleared before it is refilled,
            // so the replacement may even enumerate items itself.
            var copy = new List<T>(replacement);
            try
            {
                ReflectedCollection<T>.CheckReentrancy.Invoke(items, null);
                // The reflected property must yield a writable IList<T>, otherwise the method
                // declines. That list is then cleared and refilled.
                if (!(ReflectedCollection<T>.Items.GetValue(items, null) is IList<T> inner) || inner.IsReadOnly)
                {
                    return false;
                }
                inner.Clear();
                if (inner is List<T> list)
                {
                    list.AddRange(copy);
                }
                else
                {
                    foreach (T item in copy)
                    {
                        inner.Add(item);
                    }
                }
            }
            catch
            {
                return false;
            }
            // Notifications are raised after the edit and outside the try, so exceptions from
            // handlers reach the caller. The last notification is a single Reset.
            Raise(ReflectedCollection<T>.OnPropertyChanged, items, new PropertyChangedEventArgs(la.Messages.gJ()));
            Raise(ReflectedCollection<T>.OnPropertyChanged, items, new PropertyChangedEventArgs(la.Messages.gj()));
            Raise(ReflectedCollection<T>.OnCollectionChanged, items, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            return true;
        }

        /// <summary>
        /// Invokes a reflected method. When it throws, the inner exception is rethrown with its
        /// original stack instead of the TargetInvocationException wrapper.
        /// </summary>
        private static void Raise(MethodInfo method, object target, object argument)
        {
            try
            {
                method.Invoke(target, new object[] { argument });
            }
            catch (TargetInvocationException error) when (error.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(error.InnerException).Throw();
            }
        }

        /// <summary>
        /// Non-public members are looked up once per item type. Ready is false if any lookup fails,
        /// which makes ReplaceItems decline.
        /// </summary>
        private static class ReflectedCollection<T>
        {
            private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

            public static readonly PropertyInfo Items = typeof(Collection<T>).GetProperty(la.Messages.KU(), Hidden);
            public static readonly MethodInfo CheckReentrancy = typeof(ObservableCollection<T>).GetMethod(la.Messages.Ku(), Hidden, null, Type.EmptyTypes, null);
            public static readonly MethodInfo OnPropertyChanged = typeof(ObservableCollection<T>).GetMethod(la.Messages.KV(), Hidden, null, new[] { typeof(PropertyChangedEventArgs) }, null);
            public static readonly MethodInfo OnCollectionChanged = typeof(ObservableCollection<T>).GetMethod(la.Messages.Kv(), Hidden, null, new[] { typeof(NotifyCollectionChangedEventArgs) }, null);

            public static readonly bool Ready = Items != null && CheckReentrancy != null && OnPropertyChanged != null && OnCollectionChanged != null;
        }

        // Marks the positions that form the longest strictly increasing run; everything else departs.
        private static bool[] Lcs(int[] positions)
        {
            int count = positions.Length;
            var kept = new bool[count];
            if (count == 0)
            {
                return kept;
            }

            // k[n] holds the index of the smallest ending value of an increasing run of length
            // n+1. p links each index to its predecessor in the run it extends.
            var k = new int[count];
            var p = new int[count];

            int len = 0;
            for (int j = 0; j < count; j++)
            {
                // A binary search finds the first run whose end is not below the current value, so
                // runs are strictly increasing. The whole pass is O(n log n).
                int lo = 0;
                int hi = len;
                while (lo < hi)
                {
                    int mid = (lo + hi) / 2;
                    if (positions[k[mid]] < positions[j])
                    {
                        lo = mid + 1;
                    }
                    else
                    {
                        hi = mid;
                    }
                }
                p[j] = lo > 0 ? k[lo - 1] : -1;
                k[lo] = j;
                if (lo == len)
                {
                    len++;
                }
            }

            // Walks the predecessor links back from the end of the longest run. Example: positions
            // [2,0,1] give kept [false,true,true].
            int q = k[len - 1];
            while (q >= 0)
            {
                kept[q] = true;
                q = p[q];
            }
            return kept;
        }
    }
}
