/*
 * Gathers notices keyed by T0 and composes the ones not yet shown into one message. Tell stores a
 * key's name in a told map and appends a pending entry to an insertion-ordered linked list. A
 * second map from key to node lets entries be removed without a scan. ConsumeKeys and ConsumePairs
 * take told keys back out, Choose keeps extra keyed lines, and Render builds the text. The clear
 * methods differ in which of told, pending and choices they empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Pending {
  public sealed class NotificationBuffer<T0> {
    /// <summary>
    /// Re-telling a key moves its entry to the end, since the old node is dropped before the new
    /// one is appended.
    /// </summary>
    readonly LinkedList<PendingItem> _untold = new LinkedList<PendingItem>();
    readonly List<KeyValuePair<string, string>> _choices = new List<KeyValuePair<string, string>>();
    readonly Func<string, int, string> _rows;
    readonly Func<string[], string> _glue;
    readonly Dictionary<T0, string> _told;
    readonly Dictionary<T0, LinkedListNode<PendingItem>> _untoldAt;
    public NotificationBuffer(Func<string, int, string> rows = null,
             Func<string[], string> glue = null,
             IEqualityComparer<T0> comparer = null) {
      _rows = rows;
      _glue = glue ?? MessageText.Join;
      _told = new Dictionary<T0, string>(comparer ?? EqualityComparer<T0>.Default);
      _untoldAt = new Dictionary<T0, LinkedListNode<PendingItem>>(_told.Comparer);
    }
    public int Told { get { return _told.Count; } }
    public int Untold { get { return _untold.Count; } }
    public bool Any { get { return _untold.Count > 0 || _choices.Count > 0; } }
    /// <summary>
    /// A null key is ignored; a null name or kind becomes empty, so entries with no kind share the
    /// empty kind.
    /// </summary>
    public void Tell(T0 key, string name, string kind = null) {
      if (key == null) {
        return;
      }
      _told[key] = name ?? string.Empty;
      this.DropUntold(key);
      _untoldAt[key] = _untold.AddLast(new PendingItem(key, name ?? string.Empty, kind ?? string.Empty));
    }
    public void TellAllOfKind(string kind, IEnumerable<T0> keys) {
      if (keys == null) {
        return;
      }
      foreach (T0 item in keys) {
        this.Tell(item, null, kind);
      }
    }
    public void TellAll(IEnumerable<KeyValuePair<T0, string>> pairs) {
      if (pairs == null) {
        return;
      }
      foreach (var item in pairs) {
        this.Tell(item.Key, item.Value, null);
      }
    }
    /// <summary>
    /// Only keys that are currently told count: each is removed from both maps and yields the given
    /// value, or the stored name if that value is null or empty. Unknown or null keys add nothing,
    /// so the result can be shorter than the input.
    /// </summary>
    public List<string> ConsumePairs(IEnumerable<KeyValuePair<T0, string>> pairs) {
      var result = new List<string>();
      if (pairs == null) {
        return result;
      }
      foreach (var item in pairs) {
        string old;
        if (item.Key != null && _told.TryGetValue(item.Key, out old)) {
          _told.Remove(item.Key);
          this.DropUntold(item.Key);
          result.Add(string.IsNullOrEmpty(item.Value) ? old : item.Value);
        }
      }
      return result;
    }
    public List<string> ConsumeKeys(IEnumerable<T0> keys) {
      return keys == null ? new List<string>() : this.ConsumePairs(keys.Select(key => new KeyValuePair<T0, string>(key, null)));
    }
    /// <summary>
    /// Keys compare ordinally with null treated as empty; blank or whitespace text only removes the
    /// old choice.
    /// </summary>
    public void Choose(string key, string text) {
      this.RemoveChoice(key);
      if (!string.IsNullOrWhiteSpace(text)) {
        _choices.Add(new KeyValuePair<string, string>(key ?? string.Empty, text));
      }
    }
    public void RemoveChoice(string key) {
      _choices.RemoveAll(choice => string.Equals(choice.Key, key ?? string.Empty, StringComparison.Ordinal));
    }
    /// <summary>
    /// Keeps the told map, so later consume calls still find those keys.
    /// </summary>
    public string RenderAndClear(params string[] then) {
      string text = this.Compose(then);
      this.ClearUntold();
      _choices.Clear();
      return text;
    }
    public string Render(params string[] then) {
      return this.Compose(then);
    }
    public List<string> DrainUntold() {
      var names = _untold.Select(item => item.Name).ToList();
      this.ClearUntold();
      return names;
    }
    public void ClearTold() {
      _told.Clear();
      this.ClearUntold();
    }
    public void Reset() {
      this.ClearTold();
      _choices.Clear();
    }
    /// <summary>
    /// Rows appear only when a rows function was given, one per kind in first-seen order. Example:
    /// pending kinds A, B, A give rows("A", 2) then rows("B", 1), then each choice text, then the
    /// trailing lines, all joined by the glue function.
    /// </summary>
    string Compose(string[] then) {
      var lines = new List<string>();
      if (_rows != null) {
        var kinds = new List<string>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (PendingItem item in _untold) {
          int count;
          if (!counts.TryGetValue(item.Kind, out count)) {
            kinds.Add(item.Kind);
          }
          counts[item.Kind] = count + 1;
        }
        foreach (string kd in kinds) {
          lines.Add(_rows(kd, counts[kd]));
        }
      }
      lines.AddRange(_choices.Select(choice => choice.Value));
      if (then != null) {
        lines.AddRange(then);
      }
      return _glue(lines.ToArray());
    }
    void DropUntold(T0 key) {
      LinkedListNode<PendingItem> node;
      if (!_untoldAt.TryGetValue(key, out node)) {
        return;
      }
      _untoldAt.Remove(key);
      _untold.Remove(node);
    }
    void ClearUntold() {
      _untold.Clear();
      _untoldAt.Clear();
    }
    sealed class PendingItem {
      public PendingItem(T0 key, string name, string kind) {
        Key = key;
        Name = name;
        Kind = kind;
      }
      public T0 Key { get; }
      public string Name { get; }
      public string Kind { get; }
    }
  }
}
