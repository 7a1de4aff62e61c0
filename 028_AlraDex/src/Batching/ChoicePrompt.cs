/*
 * Collects elements with their message lines and kinds, plus named choices, and renders them into
 * one text. Each element has a stored line in _told and, until it is rendered or taken, a pending
 * entry in _untold. Take and TakePairs remove both and return the lines. Render builds the text
 * from per-kind counts of pending entries, the choice texts and any extra pieces, joined by the
 * glue function. RenderAndReset then drops pending entries and choices but keeps stored lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Batching
{
    public sealed class ChoicePrompt<T>
    {
        private readonly Func<string, int, string> _rows;
        private readonly Func<string[], string> _glue;

        // Insertion order. The node index keeps removal linear.
        private readonly Dictionary<T, string> _told;
        private readonly LinkedList<UntoldEntry> _untold = new();
        private readonly Dictionary<T, LinkedListNode<UntoldEntry>> _untoldAt;
        /// <summary>
        /// Pairs of kind and text. AddChoice keeps at most one pair per kind.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _choices = new();

        public ChoicePrompt(
            Func<string, int, string> rows = null,
            Func<string[], string> glue = null,
            IEqualityComparer<T> comparer = null)
        {
            _rows = rows;
            // Without a glue function, the pieces are joined as sentences.
            _glue = glue ?? new Func<string[], string>(TextJoiner.JoinSentences);
            _told = new Dictionary<T, string>(comparer ?? EqualityComparer<T>.Default);
            // Shares the comparer of _told, so both dictionaries agree on which elements are
            // equal.
            _untoldAt = new Dictionary<T, LinkedListNode<UntoldEntry>>(_told.Comparer);
        }

        public int Told => _told.Count;
        public int Untold => _untold.Count;

        // Whether anything is waiting to be rendered.
        public bool Any => _untold.Count > 0 || _choices.Count > 0;

        public void Add(T element, string line, string kind = null)
        {
            if (element == null)
            {
                return;
            }

            _told[element] = line ?? string.Empty;
            // Adding an element again overwrites its line and moves its pending entry to the end,
            // so it is counted once.
            Reconcile(element);
            _untoldAt[element] = _untold.AddLast(new UntoldEntry(element, line ?? string.Empty, kind ?? string.Empty));
        }

        public void AddAll(string kind, IEnumerable<T> elements)
        {
            if (elements == null)
            {
                return;
            }

            foreach (var element in elements)
            {
                // No line is given, so the pending entry's name is empty and only its kind counts
                // in rendering.
                Add(element, null, kind);
            }
        }

        public void AddPairs(IEnumerable<KeyValuePair<T, string>> pairs)
        {
            if (pairs == null)
            {
                return;
            }

            foreach (var pair in pairs)
            {
                Add(pair.Key, pair.Value, null);
            }
        }

        public List<string> TakePairs(IEnumerable<KeyValuePair<T, string>> aa)
        {
            List<string> ab = new();
            if (aa == null)
            {
                return ab;
            }

            foreach (var pair in aa)
            {
                // Keys that were never added, were already taken, or are null are skipped. A key
                // repeated in the input yields one line.
                if (pair.Key != null && _told.TryGetValue(pair.Key, out string line))
                {
                    _told.Remove(pair.Key);
                    Reconcile(pair.Key);
                    // A non-empty supplied text wins over the stored line.
                    ab.Add(string.IsNullOrEmpty(pair.Value) ? line : pair.Value);
                }
            }

            return ab;
        }

        public List<string> Take(IEnumerable<T> aa) =>
            aa != null ? TakePairs(aa.Select(ab => new KeyValuePair<T, string>(ab, null))) : [];

        public void AddChoice(string kind, string name)
        {
            // Any earlier choice of the same kind is replaced. A blank name just clears it.
            RemoveChoices(kind);
            if (!string.IsNullOrWhiteSpace(name))
            {
                _choices.Add(new KeyValuePair<string, string>(kind ?? string.Empty, name));
            }
        }

        /// <summary>
        /// Kinds are stored with null as empty, so passing null here removes choices that were
        /// added with a null kind.
        /// </summary>
        public void RemoveChoices(string name) => _choices.RemoveAll(answer => string.Equals(answer.Key, name ?? string.Empty, StringComparison.Ordinal));

        // Renders, then drains the untold entries and the choices.
        public string RenderAndReset(params string[] then)
        {
            var text = Lead(then);
            Clear();
            _choices.Clear();
            return text;
        }

        public string Render(params string[] then) => Lead(then);

        // Reports the untold names in arrival order and forgets them.
        public List<string> TakePending()
        {
            var x = _untold.Select(e => e.Name).ToList();
            Clear();
            return x;
        }

        public void ClearStored()
        {
            _told.Clear();
            // Pending entries are cleared too, but choices stay; ClearAll also drops those.
            Clear();
        }

        public void ClearAll()
        {
            ClearStored();
            _choices.Clear();
        }

        private string Lead(string[] then)
        {
            List<string> pieces = new();
            // Without a row formatter, pending entries add nothing to the text.
            if (_rows != null)
            {
                // Kind heads in arrival order.
                var heads = new List<string>();
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var element in _untold)
                {
                    if (!counts.ContainsKey(element.Kind))
                    {
                        heads.Add(element.Kind);
                    }

                    // Example: pending kinds A, B, A give a row for A with 2, then one for B with
                    // 1.
                    counts[element.Kind] = counts.GetValueOrDefault(element.Kind) + 1;
                }

                foreach (var kind in heads)
                {
                    pieces.Add(_rows(kind, counts[kind]));
                }
            }

            // Choice texts follow the rows in insertion order, then the extra pieces.
            pieces.AddRange(_choices.Select(c => c.Value));
            if (then != null)
            {
                pieces.AddRange(then);
            }

            return _glue(pieces.ToArray());
        }

        private void Reconcile(T element)
        {
            if (!_untoldAt.TryGetValue(element, out var node))
            {
                return;
            }

            _untoldAt.Remove(element);
            // Removing by node takes constant time, without searching the list.
            _untold.Remove(node);
        }

        private void Clear()
        {
            _untold.Clear();
            _untoldAt.Clear();
        }

        private sealed record UntoldEntry(T Key, string Name, string Kind);
    }
}
