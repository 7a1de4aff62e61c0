using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using App.Pending;

namespace App.Tracking {
  /// <summary>
  /// _items and _numbers are parallel lists with matching indexes. _dropped keeps each dropped
  /// number with its old index so it can return near its old place.
  /// </summary>
  public sealed class TrackedSet<T0> where T0 : class {
    readonly ReadOnlyCollection<T0> _view;
    readonly List<T0> _items = new List<T0>();
    readonly List<long> _numbers = new List<long>();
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
    public bool Add(T0 item, long number) {
      if (item == null || _numbers.Contains(number)) {
        return false;
      }
      _items.Add(item);
      _numbers.Add(number);
      // A number that is held again must not stay remembered, or a later batch would try to
      // restore it.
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
      // Walks backwards so RemoveAt does not shift items still to be visited.
      for (int ah = _items.Count - 1; ah >= 0; ah--) {
        long num = _numbers[ah];
        ChangeKind tr = batch.KindOf(num);
        // A whole-document batch treats every held item as touched.
        if (!batch.Whole && tr == ChangeKind.None) {
          continue;
        }
        if (tr == ChangeKind.Deleted) {
          this.RemoveAt(ah, true, report);
          continue;
        }
        report.Modified = true;
        if (TrackedSet<T0>.SafeTest(isValid, _items[ah])) {
          continue;
        }
        // A held item that has gone invalid is swapped for a fresh fetch in the same slot; if none
        // comes back, it is dropped and remembered.
        T0 val = TrackedSet<T0>.SafeFetch(fetch, num);
        if (val != null) {
          _items[ah] = val;
        } else {
          this.RemoveAt(ah, true, report);
        }
      }
      // Runs after the removals, so items dropped earlier in this call are candidates too.
      for (int ai = _dropped.Count - 1; ai >= 0; ai--) {
        long key = _dropped[ai].Key;
        ChangeKind kind = batch.KindOf(key);
        T0 val2 = (batch.Whole || kind == ChangeKind.Added || kind == ChangeKind.Modified) ? TrackedSet<T0>.SafeFetch(fetch, key) : null;
        if (val2 != null && filter != null && !TrackedSet<T0>.SafeTest(filter, val2)) {
          val2 = null;
        }
        // Entries not fetched, or rejected by the filter, stay remembered for later batches.
        if (val2 == null) {
          continue;
        }
        int value = _dropped[ai].Value;
        _dropped.RemoveAt(ai);
        // If the number is already held, the entry is used up without inserting anything.
        if (!_numbers.Contains(key)) {
          // The old index is capped at the current count: dropped at 5 with 3 items left means
          // inserted at 3.
          value = System.Math.Min(value, _items.Count);
          _items.Insert(value, val2);
          _numbers.Insert(value, key);
          report.Restored.Add(key);
        }
      }
      return report;
    }
    public bool HasChangesIn(ChangeBatch batch, bool includeModified = true) {
      if (batch == null) {
        return false;
      }
      if (batch.Whole) {
        // For a whole batch, any held or remembered item counts as changed without checking it.
        return _items.Count > 0 || _dropped.Count > 0;
      }
      foreach (long num2 in _numbers) {
        ChangeKind ac = batch.KindOf(num2);
        if (ac == ChangeKind.Deleted) {
          return true;
        }
        if (includeModified && (ac == ChangeKind.Modified || ac == ChangeKind.Added)) {
          return true;
        }
      }
      foreach (var ae in _dropped) {
        ChangeKind ac2 = batch.KindOf(ae.Key);
        if (ac2 == ChangeKind.Added || ac2 == ChangeKind.Modified) {
          return true;
        }
      }
      return false;
    }
    public int Refresh(Func<T0, bool> isValid, Func<long, T0> fetch = null) {
      if (isValid == null) {
        return 0;
      }
      int num = 0;
      for (int ad = _items.Count - 1; ad >= 0; ad--) {
        if (TrackedSet<T0>.SafeTest(isValid, _items[ad])) {
          continue;
        }
        T0 val = ((fetch != null) ? TrackedSet<T0>.SafeFetch(fetch, _numbers[ad]) : null);
        if (val != null) {
          _items[ad] = val;
          continue;
        }
        // Invalid items are remembered, but nothing is reported.
        this.RemoveAt(ad, true, null);
        num++;
      }
      return num;
    }
    public int RemoveWhere(Func<T0, bool> predicate, bool remember = false) {
      if (predicate == null) {
        return 0;
      }
      int num = 0;
      for (int ac = _items.Count - 1; ac >= 0; ac--) {
        bool flag;
        try {
          flag = predicate(_items[ac]);
        } catch {
          // A predicate that throws counts as a match, so that item is removed.
          flag = true;
        }
        if (flag) {
          this.RemoveAt(ac, remember, null);
          num++;
        }
      }
      return num;
    }
    void RemoveAt(int index, bool remember, ChangeReport report) {
      long num = _numbers[index];
      if (remember) {
        // Clearing first keeps at most one remembered entry per number.
        this.Forget(num);
        _dropped.Add(new KeyValuePair<long, int>(num, index));
      }
      if (report != null) {
        report.Deleted.Add(num);
      }
      _items.RemoveAt(index);
      _numbers.RemoveAt(index);
    }
    void Forget(long number) {
      for (int ab = _dropped.Count - 1; ab >= 0; ab--) {
        if (_dropped[ab].Key == number) {
          _dropped.RemoveAt(ab);
        }
      }
    }
    static bool SafeTest(Func<T0, bool> predicate, T0 item) {
      try {
        return item != null && predicate(item);
      } catch {
        // A throw counts as false: invalid, or filtered out.
        return false;
      }
    }
    static T0 SafeFetch(Func<long, T0> fetch, long number) {
      try {
        return fetch(number);
      } catch {
        // A throw counts as not found.
        return default(T0);
      }
    }
  }
}
