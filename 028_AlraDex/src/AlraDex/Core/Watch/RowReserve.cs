using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AlraDex.Core.Watch
{
    // A bounded store of discarded rows, kept by their key, so a row can be reused instead of rebuilt when its key comes back.
    public sealed class RowReserve<TKey, TRow> where TRow : class
    {
        public const int DefaultCapacity = 1000;

        private readonly System.Collections.Generic.Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TRow>>> _byKey;
        private readonly LinkedList<KeyValuePair<TKey, TRow>> _order = new LinkedList<KeyValuePair<TKey, TRow>>();

        public RowReserve() : this(DefaultCapacity) { }

        public RowReserve(int capacity, IEqualityComparer<TKey> comparer = null)
        {
            // A capacity below 1 becomes 1, so the reserve always holds at least the newest row.
            Capacity = capacity < 1 ? 1 : capacity;
            _byKey = new System.Collections.Generic.Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TRow>>>(comparer ?? EqualityComparer<TKey>.Default);
        }

        public int Capacity { get; }
        public int Count { get { return _byKey.Count; } }

        // Keeps a discarded row for its key. An older row for the same key is dropped, and the oldest rows past the capacity.
        public void Keep(TKey key, TRow row)
        {
            // A null key or row is not kept.
            if (key == null || row == null) return;

            LinkedListNode<KeyValuePair<TKey, TRow>> node;
            // The old node is unlinked so a key appears once in the order, and the newly kept row
            // counts as the newest.
            if (_byKey.TryGetValue(key, out node)) _order.Remove(node);

            node = _order.AddLast(new KeyValuePair<TKey, TRow>(key, row));
            _byKey[key] = node;

            // The first node is always the oldest because Keep only appends. TryPeek does not
            // refresh a row's place.
            while (_byKey.Count > Capacity)
            {
                var oldest = _order.First;
                _order.RemoveFirst();
                _byKey.Remove(oldest.Value.Key);
            }
        }

        // Takes the row for a key back out, so it is offered once.
        public bool TryTake(TKey key, out TRow row)
        {
            row = default(TRow);
            if (key == null) return false;

            LinkedListNode<KeyValuePair<TKey, TRow>> node;
            if (!_byKey.TryGetValue(key, out node)) return false;

            // Both the map and the order lose the entry, so Count and Kept stay in step.
            _byKey.Remove(key);
            _order.Remove(node);
            row = node.Value.Value;
            return true;
        }

        // Looks at a row without taking it out.
        public bool TryPeek(TKey key, out TRow row)
        {
            row = default(TRow);
            if (key == null) return false;

            LinkedListNode<KeyValuePair<TKey, TRow>> node;
            if (!_byKey.TryGetValue(key, out node)) return false;

            row = node.Value.Value;
            return true;
        }

        public bool Contains(TKey key) { return key != null && _byKey.ContainsKey(key); }

        // What is kept, from the oldest to the newest.
        public List<KeyValuePair<TKey, TRow>> Kept()
        {
            var all = new List<KeyValuePair<TKey, TRow>>(_order.Count);
            foreach (var entry in _order) all.Add(entry);
            return all;
        }

        public void Clear() { _byKey.Clear(); _order.Clear(); }
    }

    // One merge: the rows to show, the rows dropped, the rows built anew, the rows taken from the reserve, and the current rows that were brought up to date.
    public sealed class MergeResult<TRow> where TRow : class
    {
        public List<TRow> Rows { get; } = new List<TRow>();
        public List<TRow> Removed { get; } = new List<TRow>();
        public List<TRow> Created { get; } = new List<TRow>();
        public List<TRow> Restored { get; } = new List<TRow>();
        public List<TRow> Updated { get; } = new List<TRow>();
    }

    // Brings a list of rows in line with freshly read data while keeping the row objects that already exist for a key.
    public static class RowSync
    {
        // Above this many steps, Apply replaces the list's contents in one reset instead of changing it item by item.
        public const int StepLimit = 200;

        // Merges freshly read rows into the current ones and returns the rows to show, in the fresh order. A row with no current counterpart is built by create, one with a counterpart gets update against the fresh data; current rows without fresh ones are dropped.
        public static List<TRow> Merge<TRow, TData, TKey>(IEnumerable<TRow> current, IEnumerable<TData> fresh,
            Func<TRow, TKey> rowKey, Func<TData, TKey> dataKey, Func<TData, TRow> create, Action<TRow, TData> update)
            where TRow : class
        {
            if (rowKey == null) throw new ArgumentNullException("rowKey");
            if (dataKey == null) throw new ArgumentNullException("dataKey");
            if (create == null) throw new ArgumentNullException("create");

            // Keys are compared with the default comparer of TKey here, unlike the reserve, which
            // may be given its own.
            var byKey = new Dictionary<TKey, TRow>();
            if (current != null)
            {
                foreach (var row in current)
                {
                    if (row == null) continue;
                    var key = rowKey(row);
                    if (key == null || byKey.ContainsKey(key)) continue;   // a duplicate key keeps the first row
                    byKey[key] = row;
                }
            }

            var result = new List<TRow>();
            if (fresh == null) return result;   // no fresh data: nothing is shown

            foreach (var data in fresh)
            {
                var key = dataKey(data);
                TRow row;
                if (key != null && byKey.TryGetValue(key, out row))
                {
                    // The match is taken out, so a second fresh element with the same key gets a
                    // row built by create rather than sharing this one.
                    byKey.Remove(key);
                    if (update != null) update(row, data);
                }
                else
                {
                    // Fresh data with a null key always gets a new row.
                    row = create(data);
                }
                // A null from create leaves that data without a row.
                if (row != null) result.Add(row);
            }
            return result;
        }

        // The same merge limited to a scope of keys, with a reserve. A current row whose key has fresh data is brought up to date and kept; a current row whose key lies outside the scope is kept unchanged; any other current row is dropped and handed to the reserve. Fresh data left over is taken from the reserve when it holds a row for the key, and built otherwise. Without a scope, every current row without fresh data is dropped.
        public static MergeResult<TRow> Merge<TRow, TData, TKey>(IEnumerable<TRow> current, IEnumerable<TData> fresh, ICollection<TKey> scope,
            Func<TRow, TKey> rowKey, Func<TData, TKey> dataKey, Func<TData, TRow> create, Action<TRow, TData> update, RowReserve<TKey, TRow> reserve)
            where TRow : class
        {
            if (rowKey == null) throw new ArgumentNullException("rowKey");
            if (dataKey == null) throw new ArgumentNullException("dataKey");
            if (create == null) throw new ArgumentNullException("create");

            var result = new MergeResult<TRow>();
            var freshByKey = new Dictionary<TKey, TData>();
            var freshOrder = new List<TKey>();
            if (fresh != null)
            {
                foreach (var data in fresh)
                {
                    var key = dataKey(data);
                    // Of several elements with one key, only the first is used.
                    if (key == null || freshByKey.ContainsKey(key)) continue;   // a second element naming one key does not build a second row for it
                    freshByKey[key] = data;
                    freshOrder.Add(key);
                }
            }

            // These are the keys already served by a row in this pass. A later row with the same
            // key falls through to removal.
            var scoped = new HashSet<TKey>();
            var seen = new HashSet<TRow>(ByReference<TRow>.Instance);   // one row object may appear twice in the current rows; it is handled once
            if (current != null)
            {
                foreach (var row in current)
                {
                    if (row == null || !seen.Add(row)) continue;
                    var key = rowKey(row);
                    TData data;
                    // A second current row for a key that already has fresh data fails this test
                    // and the next one (scoped.Add returns false), so it is removed and replaces
                    // the first in the reserve.
                    if (key != null && !scoped.Contains(key) && freshByKey.TryGetValue(key, out data))
                    {
                        scoped.Add(key);
                        if (update != null) update(row, data);
                        result.Updated.Add(row);
                        result.Rows.Add(row);
                    }
                    else if (scope != null && key != null && !scope.Contains(key) && scoped.Add(key))
                    {
                        result.Rows.Add(row);   // outside the scope: kept unchanged
                    }
                    else
                    {
                        result.Removed.Add(row);
                        // A removed row with a null key is not reserved.
                        if (reserve != null && key != null) reserve.Keep(key, row);
                    }
                }
            }
            foreach (var data in freshOrder)
            {
                // A key kept unchanged outside the scope is also in scoped, so no second row is
                // built for it.
                if (!scoped.Add(data)) continue;   // already served by a current row
                TData value = freshByKey[data];
                TRow row;
                if (reserve != null && reserve.TryTake(data, out row))
                {
                    // A reserved row may be stale, so it is updated against the fresh data just
                    // like a current row.
                    if (update != null) update(row, value);
                    result.Restored.Add(row);
                }
                else
                {
                    row = create(value);
                    if (row == null) continue;
                    result.Created.Add(row);
                }
                result.Rows.Add(row);
            }
            return result;
        }

        // Brings an observable collection in line with the target while changing as little of it as possible: an element that is in both keeps its place where it can, only out-of-order elements are moved, and only the elements that came or went are inserted and removed. A list already as asked is left untouched.
        public static void Apply<T>(ObservableCollection<T> list, IList<T> target) where T : class
        {
            if (list == null || target == null) return;

            // Where each wanted element belongs: its own in the target, once, in order.
            var wanted = new List<T>(target.Count);
            var place = new System.Collections.Generic.Dictionary<T, int>(ByReference<T>.Instance);
            foreach (var element in target)
            {
                // Elements are compared by reference, so two equal but distinct objects are both
                // wanted.
                if (element == null || place.ContainsKey(element)) continue;   // nulls and repeats are dropped
                place[element] = wanted.Count;
                wanted.Add(element);
            }

            // Which of the current elements stay - one at a time, so a duplicate in the current list is taken out with the rest.
            var current = new HashSet<T>(ByReference<T>.Instance);
            var keep = new bool[list.Count];
            var then = new List<int>(list.Count);
            for (var i = 0; i < list.Count; i++)
            {
                T element = list[i];
                // Only the first copy of a repeated element is kept. The others are removed with
                // the unwanted ones.
                if (element == null || !place.ContainsKey(element) || !current.Add(element)) continue;
                keep[i] = true;
                then.Add(place[element]);
            }

            // The changes needed to get there, counted before anything is moved, and nothing at all if the list is already as asked.
            var stays = LongestIncreasing(then.ToArray());
            var moves = 0;
            foreach (var stay in stays) if (!stay) moves++;
            // For example, a list [a, b, x] with target [b, a, c] gives then [1, 0] and one mover.
            // That is 1 removal, 1 move and 1 insert, so 3 steps.
            var steps = list.Count - then.Count + moves + (wanted.Count - then.Count);
            if (steps == 0) return;

            // Too many steps: the contents are replaced in one reset when that is possible.
            if (steps > StepLimit && Replace(list, wanted)) return;

            for (var i = keep.Length - 1; i >= 0; i--) if (!keep[i]) list.RemoveAt(i);

            // The longest increasing run over the wanted places stays where it is; the rest move in the wanted order, and `done` holds the elements already in place - the anchors a mover lands next to.
            var done = new HashSet<T>(ByReference<T>.Instance);
            var movers = new List<T>();
            for (var i = 0; i < list.Count; i++)
            {
                if (stays[i]) done.Add(list[i]);
                else movers.Add(list[i]);
            }
            // Movers go in target order, so the anchors that rank before a mover are already
            // settled when it moves.
            movers.Sort(delegate(T first, T second) { return place[first].CompareTo(place[second]); });
            foreach (var element in movers)
            {
                var rank = place[element];
                var from = -1;
                var before = 0;
                for (var i = 0; i < list.Count; i++)
                {
                    T other = list[i];
                    if (other == element) { from = i; continue; }
                    if (!done.Contains(other)) continue;
                    if (place[other] < rank) before = i + 1;
                    else if (from >= 0) break;   // past the mover and at an anchor that belongs after it: the place is settled
                }
                // Move takes the item out before inserting it. Moving forward therefore lands one
                // earlier: from 0 with before 3 gives 2.
                var later = from < before ? before - 1 : before;
                if (from >= 0 && later != from) list.Move(from, later);
                done.Add(element);
            }

            // Then what the target has and the list does not, by lining the list up with the target one element at a time.
            for (var i = 0; i < wanted.Count; i++)
            {
                T element = wanted[i];
                if (i < list.Count && list[i] == element) continue;
                var from = -1;
                for (var j = i + 1; j < list.Count; j++)
                {
                    if (list[j] != element) continue;
                    from = j;
                    break;
                }
                if (from >= 0) list.Move(from, i);
                else list.Insert(i, element);
            }
            while (list.Count > wanted.Count) list.RemoveAt(list.Count - 1);
        }

        // Replaces the list's contents as a whole, raising one Count, one Item[] and one reset instead of one event per difference. The members are reached by reflection: the public surface of the collection can only change one element at a time. Returns false when that is not possible.
        internal static bool Replace<T>(ObservableCollection<T> list, IEnumerable<T> items)
        {
            if (list == null || items == null || !Bulk<T>.Ready) return false;
            var fresh = new List<T>(items);
            try
            {
                // This throws when called from inside a change handler that other handlers also
                // listen to; the catch then returns false.
                Bulk<T>.CheckReentrancy.Invoke(list, null);   // the same guard every change event of the list runs first
                var owned = Bulk<T>.Items.GetValue(list, null) as IList<T>;   // the collection's own list, which its own events are raised for
                if (owned == null || owned.IsReadOnly) return false;
                owned.Clear();
                var asList = owned as List<T>;   // the storage gets its capacity in one go instead of growing per added item
                if (asList != null) asList.AddRange(fresh);
                else foreach (var element in fresh) owned.Add(element);
            }
            catch
            {
                return false;
            }
            // The events are raised outside the try, so a handler's exception reaches the caller
            // instead of turning into false.
            Raise(Bulk<T>.OnPropertyChanged, list, new System.ComponentModel.PropertyChangedEventArgs("Count"));
            Raise(Bulk<T>.OnPropertyChanged, list, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            Raise(Bulk<T>.OnCollectionChanged, list, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
            return true;
        }

        // A handler's exception is rethrown as itself rather than wrapped in the reflection exception.
        private static void Raise(System.Reflection.MethodInfo method, object list, object args)
        {
            try { method.Invoke(list, new object[] { args }); }
            catch (System.Reflection.TargetInvocationException failure) when (failure.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure.InnerException).Throw();
            }
        }

        // Marks the positions of one longest strictly increasing subsequence of the values.
        private static bool[] LongestIncreasing(int[] values)
        {
            var count = values.Length;
            var marks = new bool[count];
            if (count == 0) return marks;

            var tails = new int[count];
            var previous = new int[count];
            var length = 0;
            for (var i = 0; i < count; i++)
            {
                var low = 0;
                var high = length;
                while (low < high)
                {
                    var middle = (low + high) / 2;
                    // The comparison is strict, so equal values never extend a run. The values
                    // from Apply are distinct anyway.
                    if (values[tails[middle]] < values[i]) low = middle + 1;
                    else high = middle;
                }
                // previous links each position to the one before it in its run, and -1 ends the
                // chain.
                previous[i] = low > 0 ? tails[low - 1] : -1;
                tails[low] = i;
                if (low == length) length++;
            }
            // For example, values [1, 0, 2] mark positions 1 and 2.
            for (var at = tails[length - 1]; at >= 0; at = previous[at]) marks[at] = true;
            return marks;
        }

        // The handful of members of the collection that save going through its per row interface - resolved once per element type, and `Ready` is false when the collection does not have all of them, in which case the caller keeps the per row way.
        private static class Bulk<T>
        {
            private const System.Reflection.BindingFlags Hidden = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

            /// <summary>
            /// Items is declared on Collection&lt;T&gt;, the base of ObservableCollection&lt;T&gt;.
            /// </summary>
            public static readonly System.Reflection.PropertyInfo Items = typeof(System.Collections.ObjectModel.Collection<T>).GetProperty("Items", Hidden);
            public static readonly System.Reflection.MethodInfo CheckReentrancy = typeof(ObservableCollection<T>).GetMethod("CheckReentrancy", Hidden, null, System.Type.EmptyTypes, null);
            public static readonly System.Reflection.MethodInfo OnPropertyChanged = typeof(ObservableCollection<T>).GetMethod("OnPropertyChanged", Hidden, null, new System.Type[] { typeof(System.ComponentModel.PropertyChangedEventArgs) }, null);
            public static readonly System.Reflection.MethodInfo OnCollectionChanged = typeof(ObservableCollection<T>).GetMethod("OnCollectionChanged", Hidden, null, new System.Type[] { typeof(System.Collections.Specialized.NotifyCollectionChangedEventArgs) }, null);
            public static readonly bool Ready = Items != null && CheckReentrancy != null && OnPropertyChanged != null && OnCollectionChanged != null;
        }

        // Compares by reference and hashes by object identity, regardless of the elements' own Equals and GetHashCode.
        internal sealed class ByReference<T> : IEqualityComparer<T> where T : class
        {
            public static readonly ByReference<T> Instance = new ByReference<T>();
            public bool Equals(T first, T second) { return ReferenceEquals(first, second); }
            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any override, matching the reference comparison
            /// in Equals.
            /// </summary>
            public int GetHashCode(T item) { return item == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(item); }
        }
    }
}
