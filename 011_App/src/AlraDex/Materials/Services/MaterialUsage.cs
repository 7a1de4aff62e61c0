using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraDex.Materials.Services
{
    // Which materials each element references, and how often each material is used.
    //
    // `Unread` counts the elements that could not be read.
    public class MaterialUsage
    {
        private readonly Dictionary<long, long[]> _byElement = new Dictionary<long, long[]>();
        private readonly Dictionary<long, int> _counts = new Dictionary<long, int>();
        private readonly HashSet<long> _unread = new HashSet<long>();

        /// <summary>
        /// An unknown id, or one whose count dropped to zero, returns 0 because Bump removes
        /// entries that reach zero.
        /// </summary>
        public int Count(long materialId)
        {
            int n;
            return _counts.TryGetValue(materialId, out n) ? n : 0;
        }

        /// <summary>
        /// Counts only elements holding at least one material. Empty and unread elements are not
        /// stored here.
        /// </summary>
        public int Elements
        {
            get { return _byElement.Count; }
        }

        // Whether this element has been recorded or marked unread.
        public bool Knows(long elementId)
        {
            return _byElement.ContainsKey(elementId) || _unread.Contains(elementId);
        }

        public int Unread
        {
            get { return _unread.Count; }
        }

        public List<long> TakeUnread(int max)
        {
            // Order follows the HashSet and is not fixed. A max of 0 or less returns an empty
            // list.
            List<long> list = new List<long>();

            foreach (long id in _unread)
            {
                if (list.Count >= max)
                {
                    break;
                }
                list.Add(id);
            }

            return list;
        }

        public void MarkUnread(long elementId)
        {
            // Clearing first takes the element's materials out of the use counts before it is
            // marked unread.
            SetElements(elementId, null);
            _unread.Add(elementId);
        }

        public void SetElements(long elementId, long[] materialIds)
        {
            // If this element had already been read, take out its old contribution first,
            // or every count is added twice.
            _unread.Remove(elementId);
            long[] previous;
            if (_byElement.TryGetValue(elementId, out previous))
            {
                foreach (long id in previous)
                {
                    Bump(id, -1);
                }
                _byElement.Remove(elementId);
            }

            // An empty array stores nothing, so afterwards IsTracked is false for this element.
            if (materialIds == null || materialIds.Length == 0)
            {
                return;
            }

            foreach (long id in materialIds)
            {
                Bump(id, 1);
            }
            // The array is kept as given. A duplicate id is counted once per occurrence, and the
            // same number of times is subtracted when it is replaced.
            _byElement[elementId] = materialIds;
        }

        // An element reviewed later as no longer carrying a material should count as zero,
        // not as "never read".
        public void ClearElements(long elementId)
        {
            SetElements(elementId, null);
        }

        private void Bump(long materialId, int delta)
        {
            int n;
            _counts.TryGetValue(materialId, out n);
            n += delta;
            // A count never stays at zero or below. Decrementing an absent id leaves no entry.
            if (n > 0)
            {
                _counts[materialId] = n;
            }
            else
            {
                _counts.Remove(materialId);
            }
        }
    }
}
