using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraDex.Core.Watch
{
  /// <summary>
  /// Lost rows of one watch and the chosen lists not yet announced, phrased into one warning.
  /// </summary>
  public sealed class GoneNotice<TKey>
  {
    private readonly Func<string, int, string> _rows;
    private readonly Func<string[], string> _glue;
    /// <summary>
    /// Keeps the name per key until Back or ForgetRows, so a return can be named even after the
    /// warning took it.
    /// </summary>
    private readonly Dictionary<TKey, string> _told;          // rows the user has been TOLD have gone
    private readonly LinkedList<Loss> _untold = new LinkedList<Loss>(); // gone since the last warning took them, in loss order
    /// <summary>
    /// Maps each key to its node, so a re-loss or a return unlinks the earlier entry in constant
    /// time.
    /// </summary>
    private readonly Dictionary<TKey, LinkedListNode<Loss>> _untoldAt;
    private readonly List<KeyValuePair<string, string>> _choices = new List<KeyValuePair<string, string>>();

    /// <param name="rows">The sentence for the losses of one kind — (kind, count) ⇒ the sentence.</param>
    public GoneNotice(Func<string, int, string> rows = null, Func<string[], string> glue = null,
      IEqualityComparer<TKey> comparer = null)
    {
      _rows = rows;
      _glue = glue ?? Glue.Sentences;
      _told = new Dictionary<TKey, string>(comparer ?? EqualityComparer<TKey>.Default);
      // Both maps share one comparer, so a key counts as the same row in each.
      _untoldAt = new Dictionary<TKey, LinkedListNode<Loss>>(_told.Comparer);
    }

    /// <summary>Rows the user has been told have gone.</summary>
    public int Told { get { return _told.Count; } }
    /// <summary>Rows gone since the last time they were said.</summary>
    public int Untold { get { return _untold.Count; } }
    /// <summary>Is there anything to say — a gone row or a chosen list no warning has taken.</summary>
    public bool Any { get { return _untold.Count > 0 || _choices.Count > 0; } }

    /// <summary>Registers a row that has gone: until the next warning speaks, a second loss of the same row names nothing new.</summary>
    public void Gone(TKey key, string name, string kind = null)
    {
      if (key == null) return; // a row without identity is nobody to warn about
      _told[key] = name ?? string.Empty;
      // A repeated loss moves the row to the end of the untold order rather than counting it
      // twice.
      Drop(key);
      _untoldAt[key] = _untold.AddLast(new Loss(key, name ?? string.Empty, kind ?? string.Empty));
    }

    /// <summary>Registers several rows of one kind that have gone at once.</summary>
    public void Gone(string kind, IEnumerable<TKey> keys)
    {
      if (keys == null) return;
      foreach (var key in keys) Gone(key, null, kind);
    }

    /// <summary>Registers rows that have gone — (key, name) pairs.</summary>
    public void Gone(IEnumerable<KeyValuePair<TKey, string>> rows)
    {
      if (rows == null) return;
      foreach (var row in rows) Gone(row.Key, row.Value, null);
    }

    /// <summary>
    /// The rows back on disk — rows already told have returned: hands back the returns' names, their own
    /// name where given, else the name their loss went by.
    /// </summary>
    public List<string> Back(IEnumerable<KeyValuePair<TKey, string>> returned)
    {
      var back = new List<string>();
      if (returned == null) return back;
      foreach (var row in returned)
        if (row.Key != null && _told.TryGetValue(row.Key, out string name))
        {
          _told.Remove(row.Key);
          // A row that returns before any warning is also removed from the untold losses, so it is
          // never announced.
          Drop(row.Key);
          back.Add(string.IsNullOrEmpty(row.Value) ? name : row.Value);
        }
      return back;
    }

    /// <summary>
    /// The rows back, by key alone — <see cref="Back"/>'s rule for a place whose rows hold no name of their
    /// own: the returns are told with the names their losses went by.
    /// </summary>
    public List<string> Back(IEnumerable<TKey> keys)
    {
      return keys == null ? new List<string>() : Back(keys.Select(key => new KeyValuePair<TKey, string>(key, null)));
    }

    /// <summary>A chosen list replaces the one a note named — the old list's note is superseded.</summary>
    public void Replaced(string list, string note)
    {
      Settled(list);
      // A blank note still clears the old note; it just adds no new one.
      if (!string.IsNullOrWhiteSpace(note)) _choices.Add(new KeyValuePair<string, string>(list ?? string.Empty, note));
    }

    /// <summary>Forgets the note kept for the list.</summary>
    public void Settled(string list)
    {
      // A null list name and an empty one are the same key, matching Replaced.
      _choices.RemoveAll(pair => string.Equals(pair.Key, list ?? string.Empty, StringComparison.Ordinal));
    }

    /// <summary>The warning is spoken: the words are returned, and the losses and notes behind them are taken.</summary>
    public string Tell(params string[] then)
    {
      var phrase = Said(then);
      // Taking the losses clears only the untold ones; the told names stay so later returns can
      // still be named.
      ForgetUntold();
      _choices.Clear();
      return phrase;
    }

    /// <summary>The words without taking the losses or notes — for paths that show the words while the rows still stand.
    /// A notice that is then not shown must forget them through <see cref="ForgetRows"/>.</summary>
    public string Lead(params string[] then) => Said(then);

    /// <summary>Takes the names of the untold losses and forgets them.</summary>
    public List<string> TakeUntold()
    {
      var names = _untold.Select(loss => loss.Name).ToList();
      ForgetUntold();
      return names;
    }

    /// <summary>Forgets the LOSSES without dropping the notes.</summary>
    public void ForgetRows()
    {
      _told.Clear();
      ForgetUntold();
    }

    /// <summary>No notices remain.</summary>
    public void Clear()
    {
      ForgetRows();
      _choices.Clear();
    }

    /// <summary>The words the losses and notes stand in, the then-sentences behind, glued the glue's way.</summary>
    private string Said(string[] then)
    {
      var sentences = new List<string>();
      // Without a sentence builder, losses add no words, but the notes and then-sentences still
      // do.
      if (_rows != null)
      {
        // First appearance order of the losses' kinds.
        var kinds = new List<string>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var loss in _untold)
        {
          int count;
          if (!counts.TryGetValue(loss.Kind, out count)) kinds.Add(loss.Kind);
          counts[loss.Kind] = count + 1;
        }
        // One sentence per kind, in order of first loss. For example, losses of kinds A, B, A give
        // "A:2" then "B:1".
        foreach (var kind in kinds) sentences.Add(_rows(kind, counts[kind]));
      }
      sentences.AddRange(_choices.Select(pair => pair.Value));
      if (then != null) sentences.AddRange(then);
      return _glue(sentences.ToArray());
    }

    private void Drop(TKey key)
    {
      if (_untoldAt.TryGetValue(key, out var node)) { _untoldAt.Remove(key); _untold.Remove(node); }
    }

    private void ForgetUntold()
    {
      _untold.Clear();
      _untoldAt.Clear();
    }

    /// <summary>One row's loss that no warning has taken yet.</summary>
    private sealed class Loss
    {
      public Loss(TKey key, string name, string kind) { Key = key; Name = name; Kind = kind; }
      public TKey Key { get; }
      public string Name { get; }
      public string Kind { get; }
    }
  }
}
