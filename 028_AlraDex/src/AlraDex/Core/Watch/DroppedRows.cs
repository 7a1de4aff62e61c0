using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlraDex.Core.Watch
{
  /// <summary>
  /// What the last cleaning drop dislodged, so «Проверить» can put it back: the rows it took out of the list
  /// (kept aside, not disposed) with the slot each occupied.
  /// The caller disposes the rows only once it is sure nothing will bring them back.
  /// A row is whatever the place keeps; the clean check is the caller's.
  /// </summary>
  /// <remarks>
  /// Not thread-safe — the place drops and restores on the dispatcher, like the rows it keeps; no locks here.
  /// </remarks>
  public sealed class DroppedRows<T> where T : class
  {
    /// <summary>The default number of dropped rows kept.</summary>
    public const int DefaultCapacity = 1000;

    /// <summary>
    /// Each entry pairs a dropped row with the index it held; entries are kept oldest first, so
    /// trimming from the front drops the oldest.
    /// </summary>
    private readonly List<KeyValuePair<T, int>> _stack = new List<KeyValuePair<T, int>>();

    public DroppedRows() : this(DefaultCapacity) { }

    /// <param name="capacity">
    /// How many dropped rows are kept: <see cref="Drop"/> trims the oldest when more than that are kept.
    /// </param>
    public DroppedRows(int capacity) { Capacity = capacity < 1 ? 1 : capacity; }

    public int Capacity { get; }
    public int Count { get { return _stack.Count; } }

    /// <summary>Every row still kept — the caller checks each and disposes what nothing else keeps, then <see cref="Clear"/>s.</summary>
    public IEnumerable<T> Rows { get { foreach (var pair in _stack) yield return pair.Key; } }

    public void Clear() { _stack.Clear(); }

    /// <summary>
    /// Takes the rows <paramref name="gone"/> indicts out of <paramref name="list"/> — descending, or every
    /// removal would shift the rest — keeps them (with their slots) and returns them, so <see cref="Restore"/>
    /// can undo it. A throwing <paramref name="gone"/> keeps that row; a null list or indictment keeps nothing.
    /// </summary>
    public List<T> Drop(IList<T> list, System.Func<T, bool> gone)
    {
      var dropped = new List<T>();
      if (list == null || gone == null) return dropped;
      var indices = new List<int>();
      for (int i = list.Count - 1; i >= 0; i--)
      {
        bool verdict;
        // A throwing indictment counts as "keep", so one bad row never aborts the whole drop.
        try { verdict = gone(list[i]); } catch { verdict = false; }
        if (verdict) indices.Add(i);
      }
      if (indices.Count == 0) return dropped;
      // Indices are in descending order here, so within one drop the highest slot is pushed first.
      foreach (var index in indices) _stack.Add(new KeyValuePair<T, int>(list[index], index));
      // Past capacity the oldest entries are forgotten without being disposed; they can no longer
      // be restored. With capacity 1000, a drop of 1200 rows keeps only the last 1000 pushed,
      // which are the lowest slots.
      if (_stack.Count > Capacity) _stack.RemoveRange(0, _stack.Count - Capacity);
      // Reversing the descending indices hands the rows back in the list's own ascending order.
      for (int i = indices.Count - 1; i >= 0; i--) dropped.Add(list[indices[i]]); // caller's order
      // Many single removals each shift the rest; one replacement swaps the collection in one notification.
      if (list is ObservableCollection<T> observable && indices.Count > 200)
      {
        // A set keeps the rebuild linear; a List.Contains lookup would make it quadratic on large
        // drops.
        var dead = new HashSet<int>(indices);
        var kept = new List<T>(list.Count - indices.Count);
        for (int i = 0; i < list.Count; i++) if (!dead.Contains(i)) kept.Add(list[i]);
        // If the replacement fails, the per-row removals below still run, so the list ends up the
        // same either way.
        if (RowSync.Replace(observable, kept)) return dropped;
      }
      // The indices descend, so each removal leaves the indices still to come where they were.
      foreach (var index in indices) list.RemoveAt(index);
      return dropped;
    }

    /// <summary>
    /// Undoes the drops <paramref name="back"/> indicts — at the slots they came from — hands back the rows
    /// it put back, and keeps the rest. A drop it does not indict stays a disposal duty.
    /// </summary>
    public List<T> Restore(IList<T> list, System.Func<T, bool> back)
    {
      var restored = new List<T>();
      if (list == null || back == null || _stack.Count == 0) return restored;
      var retake = new List<KeyValuePair<T, int>>();
      var rest = new List<KeyValuePair<T, int>>(_stack.Count);
      // Walking newest first means rows from the most recent drop are reinserted first.
      for (int i = _stack.Count - 1; i >= 0; i--) // newest first
      {
        var pair = _stack[i];
        bool verdict;
        // A throwing verdict leaves the row kept for later, the same as a refusal.
        try { verdict = back(pair.Key); } catch { verdict = false; }
        if (verdict) retake.Add(pair); else rest.Add(pair);
      }
      if (retake.Count == 0) return restored;
      // The rest was gathered newest first; reversing it restores the oldest-first order that
      // trimming relies on.
      rest.Reverse();
      _stack.Clear();
      _stack.AddRange(rest);
      // Membership is by reference, so a row equal to but distinct from a listed one is still put
      // back.
      var members = new HashSet<T>(RowSync.ByReference<T>.Instance);
      foreach (var row in list) if (row != null) members.Add(row);
      // Many inserts at the recorded slots each shift the rest; one replacement renders the same,
      // and a throwing sink falls back to the per-insert way.
      bool bulk = list is ObservableCollection<T> observed && retake.Count > 200;
      IList<T> working = bulk ? (IList<T>)new List<T>(list) : list;
      foreach (var pair in retake)
      {
        // A row already in the list is dropped from the stack all the same; it is not inserted
        // twice.
        if (!members.Add(pair.Key)) continue; // already back
        // The slot is clamped to the current count, so a list that has shrunk since the drop takes
        // the row at its end. For example, slot 7 in a 5-row list becomes an insert at 5.
        working.Insert(System.Math.Min(pair.Value, working.Count), pair.Key);
        restored.Add(pair.Key);
      }
      if (bulk && restored.Count > 0 && !RowSync.Replace(list as ObservableCollection<T>, working))
      {
        // The sink threw: the per-insert way takes over, and only the rows it actually
        // re-adds are reported restored.
        restored.Clear();
        // The membership set is rebuilt from the untouched list, because the bulk pass added rows
        // that never reached it.
        members.Clear();
        foreach (var row in list) if (row != null) members.Add(row);
        foreach (var pair in retake)
        {
          if (!members.Add(pair.Key)) continue;
          list.Insert(System.Math.Min(pair.Value, list.Count), pair.Key);
          restored.Add(pair.Key);
        }
      }
      return restored;
    }
  }
}
