/*
 * Bounded key-value cache. A dictionary finds each entry's node in a linked list that keeps
 * entries oldest first, and adding past Capacity evicts from the front. Only Add moves an entry to
 * the newest end; TryGet and Contains leave the order alone. Null keys and values are never
 * stored.
 */
using System.Collections.Generic;

namespace App.Store
{
    public sealed class LruCache<TKey, TValue> where TValue : class
    {
        public const int DefaultCapacity = 1000;

        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _byKey;
        private readonly LinkedList<KeyValuePair<TKey, TValue>> _order = new LinkedList<KeyValuePair<TKey, TValue>>();

        public LruCache() : this(DefaultCapacity, null) { }

        public LruCache(int capacity, IEqualityComparer<TKey> comparer = null)
        {
            // A capacity below 1 is raised to 1, so the cache always holds at least the latest
            // entry.
            Capacity = capacity < 1 ? 1 : capacity;
            _byKey = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>(comparer ?? EqualityComparer<TKey>.Default);
        }

        public int Capacity { get; }
        public int Count { get { return _byKey.Count; } }

        public void Add(TKey key, TValue value)
        {
            if (key == null || value == null)
            {
                return;
            }
            LinkedListNode<KeyValuePair<TKey, TValue>> node;
            // Re-adding an existing key drops its old node, so the key counts once and becomes
            // newest with the new value. Example with capacity 2: adding a, b, a, c evicts b and
            // leaves the order a, c.
            if (_byKey.TryGetValue(key, out node))
            {
                _order.Remove(node);
            }
            node = _order.AddLast(new KeyValuePair<TKey, TValue>(key, value));
            _byKey[key] = node;
            while (_byKey.Count > Capacity)
            {
                var oldest = _order.First;
                _order.RemoveFirst();
                _byKey.Remove(oldest.Value.Key);
            }
        }

        public bool TryRemove(TKey key, out TValue value)
        {
            value = default(TValue);
            if (key == null)
            {
                return false;
            }
            LinkedListNode<KeyValuePair<TKey, TValue>> node;
            if (!_byKey.TryGetValue(key, out node))
            {
                return false;
            }
            // Removal unlinks the entry from both the dictionary and the list, which keeps their
            // counts equal.
            _byKey.Remove(key);
            _order.Remove(node);
            value = node.Value.Value;
            return true;
        }

        public bool TryGet(TKey key, out TValue value)
        {
            value = default(TValue);
            if (key == null)
            {
                return false;
            }
            LinkedListNode<KeyValuePair<TKey, TValue>> node;
            if (!_byKey.TryGetValue(key, out node))
            {
                return false;
            }
            value = node.Value.Value;
            return true;
        }

        public bool Contains(TKey key)
        {
            return key != null && _byKey.ContainsKey(key);
        }

        public List<KeyValuePair<TKey, TValue>> ToList()
        {
            // Copies the entries oldest first, so later changes to the cache don't affect the
            // returned list.
            var result = new List<KeyValuePair<TKey, TValue>>(_order.Count);
            foreach (var pair in _order)
            {
                result.Add(pair);
            }
            return result;
        }

        public void Clear()
        {
            _byKey.Clear();
            _order.Clear();
        }
    }
}
