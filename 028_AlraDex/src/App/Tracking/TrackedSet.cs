/*
 * Tracks items alongside long numbers in two parallel lists whose indexes always match. Removed
 * numbers are remembered together with their former index so they can be restored later. Apply
 * reconciles the set against a ChangeBatch: deleted entries are removed, invalid ones are
 * refetched or removed, and remembered ones are refetched and reinserted when the batch marks them
 * added or modified. Callers supply validity, fetch and filter delegates, and any exception those
 * delegates throw is treated as invalid or not found.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using App.Pending;

namespace App.Tracking {
  public sealed class TrackedSet<T0> where T0 : class {
    readonly ReadOnlyCollection<T0> _view;
    readonly List<T0> _items = new List<T0>();
    readonly List<long> _numbers = new List<long>();
    /// <summary>
    /// Each entry is a number and its index at removal; Forget keeps at most one entry per number.
    /// </summary>
    readonly List<KeyValuePair<long, int>> _dropped = new List<KeyValuePair<long, int>>();
    public TrackedSet() {
      _view = _items.AsReadOnly();
    }
    public ReadOnlyCollection<T0> Items { get { return _view; } }
    public IReadOnlyList<long> Numbers { get { return _numbers; } }
    public int Count { get { return _items.Count; } }
    public int Remembered { get { return _dropped.Count; } }
    public void Clear() {
      _items.Clear();
      _numbers.Clear();
      _dropped.Clear();
    }
    /// <summary>
    /// A number that is already tracked is refused; adding clears any remembered drop for that
    /// number so it is not restored twice.
    /// </summary>
    public bool Add(T0 item, long number) {
      if (item == null || _numbers.Contains(number)) {
        return false;
      }
      _items.Add(item);
      _numbers.Add(number);
      this.Forget(number);
      return true;
    }
    public ChangeReport Apply(ChangeBatch batch,
               Func<T0, bool> isValid,
               Func<long, T0> fetch,
               Func<T0, bool> filter = null) {
      var report = new ChangeReport();
      if (batch == null || isValid == null || fetch == null) {
        return report;
      }
      // Walks backwards so RemoveAt never shifts an index that is still to be visited.
      for (int i = _items.Count - 1; i >= 0; i--) {
        long number = _numbers[i];
        ChangeKind kind = batch.KindOf(number);
        if (!batch.Whole && kind == ChangeKind.None) {
          continue;
        }
        if (kind == ChangeKind.Deleted) {
          this.RemoveAt(i, true, report);
          continue;
        }
        // Set for every non-deleted entry the batch touches, including added kinds and, when the
        // batch is Whole, every entry.
        report.Modified = true;
        if (TrackedSet<T0>.SafeTest(isValid, _items[i])) {
          continue;
        }
        T0 fetched = TrackedSet<T0>.SafeFetch(fetch, number);
        if (fetched != null) {
          _items[i] = fetched;
        } else {
          this.RemoveAt(i, true, report);
        }
      }
      // A remembered entry leaves the list once it is refetched and accepted by the filter; if its
      // number is already tracked, it is not inserted again. Example: entry (42, 5) with three
      // items left is inserted at index 3 after clamping.
      for (int i = _dropped.Count - 1; i >= 0; i--) {
        long key = _dropped[i].Key;
        ChangeKind kind = batch.KindOf(key);
        T0 restored = (batch.Whole || kind == ChangeKind.Added || kind == ChangeKind.Modified) ? TrackedSet<T0>.SafeFetch(fetch, key) : null;
        if (restored != null && filter != null && !TrackedSet<T0>.SafeTest(filter, restored)) {
          restored = null;
        }
        if (restored == null) {
          continue;
        }
        int index = _dropped[i].Value;
        _dropped.RemoveAt(i);
        if (!_numbers.Contains(key)) {
          index = System.Math.Min(index, _items.Count);
          _items.Insert(index, restored);
          _numbers.Insert(index, key);
          report.Restored.Add(key);
        }
      }
      return report;
    }
    /// <summary>
    /// A check that does no fetching: a Whole batch counts as a change whenever anything is tracked
    /// or remembered. Otherwise, deletions of tracked numbers always count, added or modified
    /// tracked numbers count only when includeModified is set, and added or modified remembered
    /// numbers always count.
    /// </summary>
    public bool HasChangesIn(ChangeBatch batch, bool includeModified = true) {
      if (batch == null) {
        return false;
      }
      if (batch.Whole) {
        return _items.Count > 0 || _dropped.Count > 0;
      }
      foreach (long number in _numbers) {
        ChangeKind kind = batch.KindOf(number);
        if (kind == ChangeKind.Deleted) {
          return true;
        }
        if (includeModified && (kind == ChangeKind.Modified || kind == ChangeKind.Added)) {
          return true;
        }
      }
      foreach (var entry in _dropped) {
        ChangeKind kind = batch.KindOf(entry.Key);
        if (kind == ChangeKind.Added || kind == ChangeKind.Modified) {
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// Works like Apply without a batch: every invalid item is refetched or removed and remembered.
    /// Returns how many items were removed.
    /// </summary>
    public int Refresh(Func<T0, bool> isValid, Func<long, T0> fetch = null) {
      if (isValid == null) {
        return 0;
      }
      int removed = 0;
      for (int i = _items.Count - 1; i >= 0; i--) {
        if (TrackedSet<T0>.SafeTest(isValid, _items[i])) {
          continue;
        }
        T0 fetched = ((fetch != null) ? TrackedSet<T0>.SafeFetch(fetch, _numbers[i]) : null);
        if (fetched != null) {
          _items[i] = fetched;
          continue;
        }
        this.RemoveAt(i, true, null);
        removed++;
      }
      return removed;
    }
    /// <summary>
    /// A predicate that throws counts as a match, so the item is removed; removed items are
    /// remembered only when asked.
    /// </summary>
    public int RemoveWhere(Func<T0, bool> predicate, bool remember = false) {
      if (predicate == null) {
        return 0;
      }
      int removed = 0;
      for (int i = _items.Count - 1; i >= 0; i--) {
        bool matches;
        try {
          matches = predicate(_items[i]);
        } catch {
          matches = true;
        }
        if (matches) {
          this.RemoveAt(i, remember, null);
          removed++;
        }
      }
      return removed;
    }
    void RemoveAt(int index, bool remember, ChangeReport report) {
      long number = _numbers[index];
      if (remember) {
        this.Forget(number);
        _dropped.Add(new KeyValuePair<long, int>(number, index));
      }
      if (report != null) {
        report.Deleted.Add(number);
      }
      _items.RemoveAt(index);
      _numbers.RemoveAt(index);
    }
    void Forget(long number) {
      for (int i = _dropped.Count - 1; i >= 0; i--) {
        if (_dropped[i].Key == number) {
          _dropped.RemoveAt(i);
        }
      }
    }
    /// <summary>
    /// Null items and throwing predicates both count as false.
    /// </summary>
    static bool SafeTest(Func<T0, bool> predicate, T0 item) {
      try {
        return item != null && predicate(item);
      } catch {
        return false;
      }
    }
    static T0 SafeFetch(Func<long, T0> fetch, long number) {
      try {
        return fetch(number);
      } catch {
        return default(T0);
      }
    }
  }
}
