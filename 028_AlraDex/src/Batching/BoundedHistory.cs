/*
 * Keeps an undo stack of rows removed from a list, each with the index it had, so they can be put
 * back later. RemoveMatching takes matching rows out of a list and pushes them. RestoreMatching
 * pops the matching entries back in at their old positions, newest removal first, and leaves the
 * rest on the stack. The stack holds at most Capacity entries and drops the oldest first. Large
 * edits of an ObservableCollection go through SyncHelpers.ReplaceItems; when it returns false, the
 * rows are edited one by one instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using App.Store;

namespace Batching;

public sealed class BoundedHistory<T> where T : class
{
    public const int DefaultCapacity = 1000;

    public BoundedHistory() : this(1000) { }

    /// <summary>
    /// Each entry pairs a removed row with its index at removal time. The end of the list is the
    /// newest entry and index 0 the oldest.
    /// </summary>
    private readonly List<System.Collections.Generic.KeyValuePair<T, int>> _stack =
        new List<System.Collections.Generic.KeyValuePair<T, int>>();

    public BoundedHistory(int capacity)
    {
        // A capacity below 1 becomes 1, so zero or a negative value still keeps the most recent
        // entry.
        Capacity = capacity < 1 ? 1 : capacity;
    }

    public int Capacity { get; }

    public int Count
    {
        get { return _stack.Count; }
    }

    public IEnumerable<T> Rows
    {
        get
        {
            foreach (System.Collections.Generic.KeyValuePair<T, int> entry in _stack)
            {
                yield return entry.Key;
            }
        }
    }

    public void Clear()
    {
        _stack.Clear();
    }

    public List<T> RemoveMatching(IList<T> list, Func<T, bool> match)
    {
        List<T> removed = new List<T>();
        if (list == null || match == null)
        {
            return removed;
        }
        List<int> indexes = new List<int>();
        // Scans from the end, so indexes ends up in descending order. A match that throws counts
        // as no match.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            bool hit;
            try { hit = match(list[i]); }
            catch { hit = false; }

            if (hit) indexes.Add(i);
        }
        if (indexes.Count == 0)
        {
            return removed;
        }
        foreach (int index in indexes)
        {
            // Pushed highest index first, so hits at 2 and 5 push (row,5) then (row,2), and
            // popping from the top yields 2 then 5.
            _stack.Add(new KeyValuePair<T, int>(list[index], index));
        }
        if (_stack.Count > Capacity)
        {
            // Drops the oldest entries from the bottom: with capacity 1000 and 1003 entries, the
            // first three go and can no longer be restored.
            _stack.RemoveRange(0, _stack.Count - Capacity);
        }
        // Walking indexes backwards returns the removed rows in their original list order.
        for (int j = indexes.Count - 1; j >= 0; j--)
        {
            removed.Add(list[indexes[j]]);
        }

        ObservableCollection<T> observable = list as ObservableCollection<T>;
        // Above 200 hits on an ObservableCollection, the kept rows are handed to ReplaceItems in
        // one call. When that returns false, removal falls through to the RemoveAt loop below.
        if (observable != null && indexes.Count > 200)
        {
            HashSet<int> gone = new HashSet<int>(indexes);
            List<T> kept = new List<T>(list.Count - indexes.Count);
            for (int k = 0; k < list.Count; k++)
            {
                if (!gone.Contains(k)) kept.Add(list[k]);
            }
            if (SyncHelpers.ReplaceItems(observable, kept))
            {
                return removed;
            }
        }

        // Highest index first, so the lower indexes stay valid.
        foreach (int index in indexes)
        {
            list.RemoveAt(index);
        }

        return removed;
    }

    public List<T> RestoreMatching(IList<T> list, Func<T, bool> match)
    {
        List<T> restored = new List<T>();
        if (list == null || match == null || _stack.Count == 0)
        {
            return restored;
        }
        List<System.Collections.Generic.KeyValuePair<T, int>> hits =
            new List<System.Collections.Generic.KeyValuePair<T, int>>();
        List<System.Collections.Generic.KeyValuePair<T, int>> rest =
            new List<System.Collections.Generic.KeyValuePair<T, int>>(_stack.Count);
        // Walks from the newest entry down, so hits come out newest first. The rest list is built
        // in reverse, and the Reverse below restores the stack order.
        for (int i = _stack.Count - 1; i >= 0; i--)
        {
            System.Collections.Generic.KeyValuePair<T, int> entry = _stack[i];
            bool hit;
            try { hit = match(entry.Key); }
            catch { hit = false; }

            if (hit) hits.Add(entry); else rest.Add(entry);
        }
        if (hits.Count == 0)
        {
            return restored;
        }
        rest.Reverse();
        _stack.Clear();
        _stack.AddRange(rest);
        // Rows already in the list, by the identity comparer, are not inserted again, and a row
        // that appears twice in hits is inserted only once.
        HashSet<T> present = new HashSet<T>(SyncHelpers.IdentityComparer<T>.Instance);
        foreach (T item in list)
        {
            if (item != null) present.Add(item);
        }

        ObservableCollection<T> observable = list as ObservableCollection<T>;
        bool batched = observable != null && hits.Count > 200;
        IList<T> target = batched
            ? (IList<T>)new List<T>(list)
            : list;
        foreach (System.Collections.Generic.KeyValuePair<T, int> entry in hits)
        {
            if (present.Add(entry.Key))
            {
                // Clamping keeps the insert in range after the list has shrunk: a row taken from
                // index 7 of a list that now holds 4 rows goes to the end at 4. Within one removal
                // the order is ascending, so rows from 2 and 5 land back at 2 and 5.
                target.Insert(Math.Min(entry.Value, target.Count), entry.Key);
                restored.Add(entry.Key);
            }
        }
        // When ReplaceItems returns false, list itself has not been touched, so the inserts are
        // redone on it one by one with a fresh set of present rows.
        if (batched && restored.Count > 0 && !SyncHelpers.ReplaceItems(observable, target))
        {
            restored.Clear();
            present.Clear();
            foreach (T item in list)
            {
                if (item != null) present.Add(item);
            }
            foreach (System.Collections.Generic.KeyValuePair<T, int> entry in hits)
            {
                if (present.Add(entry.Key))
                {
                    list.Insert(Math.Min(entry.Value, list.Count), entry.Key);
                    restored.Add(entry.Key);
                }
            }
        }

        return restored;
    }
}
