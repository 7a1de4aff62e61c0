using System;
using System.Collections.Generic;

namespace AlraDex.Core.Watch
{
    /// <summary>
    /// The identity-keyed bookkeeping behind <see cref="HeldElements{T}"/>, kept free of
    /// Revit objects so the rule it applies can be reasoned about — and tested — apart
    /// from the Revit API.
    /// </summary>
    /// <typeparam name="T">The element handle type held.</typeparam>
    public sealed class HeldSet<T> where T : class
    {
        /// <summary>
        /// _items and _numbers are always changed together at the same index; every insert or
        /// removal touches both.
        /// </summary>
        private readonly List<T> _items = new List<T>();
        private readonly List<long> _numbers = new List<long>();

        // Held elements which were dropped, kept out of the set and keyed by their
        // element number so a change which brings the element back can put it into the
        // set again.
        //
        // Each element is remembered alongside the position it was dropped from, so it
        // comes back there rather than at the end.
        private readonly List<KeyValuePair<long, int>> _dropped = new List<KeyValuePair<long, int>>();

        /// <summary>
        /// One view over _items is made once and handed out, so holders of Items see later changes
        /// without asking again.
        /// </summary>
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<T> _view;

        /// <summary>Creates an empty set.</summary>
        public HeldSet()
        {
            // AsReadOnly wraps the list rather than copying it, which is what keeps the view live.
            _view = _items.AsReadOnly();
        }

        /// <summary>The currently held elements.</summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<T> Items
        {
            get { return _view; }
        }

        /// <summary>Element numbers, parallel to <see cref="Items"/>.</summary>
        public IReadOnlyList<long> Numbers
        {
            get { return _numbers; }
        }

        /// <summary>How many elements are held.</summary>
        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// How many held elements are remembered as dropped — ready to be held again
        /// should a change report them back.
        /// </summary>
        public int Remembered
        {
            // An element is remembered at most once, since Drop and Add both call Forget for its
            // number first.
            get { return _dropped.Count; }
        }

        /// <summary>Discards everything held.</summary>
        public void Clear()
        {
            _items.Clear();
            _numbers.Clear();
            _dropped.Clear();
        }

        /// <summary>
        /// Adds an element by its number, returning false when that number is already
        /// held. Adding an existing element again is a no-op — never a second entry.
        /// </summary>
        public bool Add(T item, long number)
        {
            // The linear Contains makes Add O(n) per call, so a capture of n elements costs O(n²).
            if (item == null || _numbers.Contains(number))
                return false;

            _items.Add(item);
            _numbers.Add(number);
            // Holding an element again ends any memory of it having been dropped, so it cannot be
            // restored a second time.
            Forget(number);
            return true;
        }

        /// <summary>
        /// Brings the set in line with a change, reading the element behind each number
        /// only when the change reports it as added or modified and its handle no longer
        /// holds. An element the change reports as deleted is dropped from the set and
        /// remembered.
        /// </summary>
        /// <param name="set">What changed, by number.</param>
        /// <param name="alive">Whether a held handle is still loadable without fetching it.</param>
        /// <param name="fetch">Reads the element with the given number, or returns null when it is gone.</param>
        /// <param name="fits">
        /// Whether a remembered element which loads again still meets the caller's
        /// criteria; one which does not is left out.
        /// </param>
        public HeldChange Sync(ChangeSet set, Func<T, bool> alive, Func<long, T> fetch, Func<T, bool> fits = null)
        {
            var result = new HeldChange();
            // A missing callback leaves the set untouched and reports no change.
            if (set == null || alive == null || fetch == null)
                return result;

            // Walk backwards so a drop does not shift what is still to be examined.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                long number = _numbers[i];
                ChangeKind kind = set.KindOf(number);

                // A whole-document change examines every held element; otherwise unchanged ones
                // are skipped without calling alive.
                if (!set.Whole && kind == ChangeKind.None)
                    continue;

                if (kind == ChangeKind.Deleted)
                {
                    // A deleted element is dropped even if its handle still reads as valid.
                    Drop(i, true, result);
                    continue;
                }

                // Added or modified: a handle which no longer holds is read again.
                result.Modified = true;
                // A handle which still holds is kept as is; fetch is called only for one which has
                // gone stale.
                if (!Holds(alive, _items[i]))
                {
                    T fresh = Fetch(fetch, number);
                    if (fresh != null)
                        _items[i] = fresh;
                    else
                        Drop(i, true, result);
                }
            }

            // An element which had dropped out of the set comes back in when the model
            // loads it again, so a watch follows the model rather than losing an element
            // for the rest of its life.
            //
            // Read only when the change reports it as added or modified, or when the
            // change is for the whole document.
            for (int i = _dropped.Count - 1; i >= 0; i--)
            {
                // Walking backwards here too, because restoring removes the entry at i from
                // _dropped.
                long number = _dropped[i].Key;
                ChangeKind kind = set.KindOf(number);
                // An element is only read back when the change could have brought it back, so
                // fetch is never called for an unchanged number in a partial change.
                T back = (set.Whole || kind == ChangeKind.Added || kind == ChangeKind.Modified)
                    ? Fetch(fetch, number) : null;

                // An element which reads back but no longer meets the caller's criteria
                // stays out.
                if (back != null && fits != null && !Holds(fits, back))
                    back = null;

                if (back == null)
                    continue;

                // The stored position is where it was dropped from; later drops and restores may
                // have shifted the set since then.
                int at = _dropped[i].Value;
                // The memory is used up once the element reads back, whether or not it is put in
                // again.
                _dropped.RemoveAt(i);

                if (_numbers.Contains(number))
                {
                    // Already present — never worth a duplicate.
                    continue;
                }

                // Positions past the end are clamped: an element dropped at 5 from a set now
                // holding 3 comes back at 3, the end.
                at = Math.Min(at, _items.Count);
                _items.Insert(at, back);
                _numbers.Insert(at, number);
                result.Restored.Add(number);
            }

            return result;
        }

        /// <summary>
        /// Whether the change concerns any element in the set or any remembered one.
        /// A change for the whole document concerns the set whenever it holds or
        /// remembers anything.
        ///
        /// With <paramref name="modified"/> false, held elements which were only added
        /// or modified are left out; deleted ones still count.
        /// </summary>
        public bool Touches(ChangeSet set, bool modified = true)
        {
            if (set == null)
                return false;

            // A whole-document change touches the set if it holds or remembers anything, without
            // looking at numbers.
            if (set.Whole)
                return _items.Count > 0 || _dropped.Count > 0;

            foreach (long number in _numbers)
            {
                ChangeKind kind = set.KindOf(number);
                if (kind == ChangeKind.Deleted)
                    return true;

                if (modified && (kind == ChangeKind.Modified || kind == ChangeKind.Added))
                    return true;
            }

            // An element which is dropped but remembered still touches the set: it is on
            // its way back.
            foreach (KeyValuePair<long, int> d in _dropped)
            {
                // Only an add or modify can bring a remembered element back; its deletion again is
                // of no interest.
                ChangeKind kind = set.KindOf(d.Key);
                if (kind == ChangeKind.Added || kind == ChangeKind.Modified)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Removes every element which is no longer alive, returning how many were
        /// dropped.
        ///
        /// When <paramref name="fetch"/> is given, one which can be read again under the
        /// same number is refreshed rather than dropped. Dropped elements are remembered,
        /// so one which comes back is held again.
        /// </summary>
        public int DropDead(Func<T, bool> alive, Func<long, T> fetch = null)
        {
            if (alive == null)
                return 0;

            int dropped = 0;
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                // A test which throws counts as not alive, so the element is refreshed or dropped.
                if (Holds(alive, _items[i]))
                    continue;

                T fresh = fetch != null ? Fetch(fetch, _numbers[i]) : null;
                if (fresh != null)
                {
                    _items[i] = fresh;
                    continue;
                }

                // No HeldChange is passed, so drops made here are reported only by the returned
                // count.
                Drop(i, true, null);
                dropped++;
            }
            return dropped;
        }

        /// <summary>
        /// Removes every element whose handle the caller's test rejects, returning how
        /// many were dropped. A test which fails counts as a rejection.
        /// </summary>
        /// <param name="unfit">True when the element is no longer fit to be held.</param>
        /// <param name="remember">
        /// True to remember the elements removed, so one which comes back under the same
        /// number is held again.
        /// </param>
        public int DropWhere(Func<T, bool> unfit, bool remember = false)
        {
            if (unfit == null)
                return 0;

            int dropped = 0;
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                bool drop;
                try { drop = unfit(_items[i]); }
                catch { drop = true; }

                if (!drop)
                    continue;

                // Whether the dropped element is remembered depends on the caller; by default it
                // is not, so it never comes back on its own.
                Drop(i, remember, null);
                dropped++;
            }
            return dropped;
        }

        private void Drop(int index, bool remember, HeldChange result)
        {
            // The number is read before the removal below, which would otherwise shift a different
            // element into index.
            long number = _numbers[index];

            if (remember)
            {
                // Any older memory for this number is cleared first, so only the most recent drop
                // position is kept.
                Forget(number);
                // The index is recorded as it stands now; it is not adjusted when other elements
                // are later dropped or restored.
                _dropped.Add(new KeyValuePair<long, int>(number, index));
            }

            if (result != null)
                result.Deleted.Add(number);

            _items.RemoveAt(index);
            _numbers.RemoveAt(index);
        }

        private void Forget(long number)
        {
            for (int i = _dropped.Count - 1; i >= 0; i--)
            {
                if (_dropped[i].Key == number)
                    _dropped.RemoveAt(i);
            }
        }

        private static bool Holds(Func<T, bool> alive, T item)
        {
            // Any failure of the test, including a throw, counts as a handle which does not hold.
            try { return item != null && alive(item); }
            catch { return false; }
        }

        private static T Fetch(Func<long, T> fetch, long number)
        {
            // A fetch which throws counts as an element which cannot be read back.
            try { return fetch(number); }
            catch { return null; }
        }
    }
}
