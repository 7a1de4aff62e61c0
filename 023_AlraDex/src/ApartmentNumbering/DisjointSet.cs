using System;

namespace ApartmentNumbering
{
    /// <summary>Union–find over the indices 0..count-1.</summary>
    public sealed class DisjointSet
    {
        private readonly int[] _parent;

        public DisjointSet(int count)
        {
            // A negative count gives an empty set instead of throwing; any Find on it then throws.
            _parent = new int[Math.Max(0, count)];
            for (int i = 0; i < _parent.Length; i++)
            {
                _parent[i] = i;
            }
        }

        /// <summary>Returns the representative of the set holding the index, halving the path on the way.</summary>
        public int Find(int index)
        {
            while (_parent[index] != index)
            {
                // Each visited index is pointed at its grandparent to shorten later lookups: with
                // parents 3→2→1→0, Find(3) leaves 3→1.
                _parent[index] = _parent[_parent[index]];
                index = _parent[index];
            }
            return index;
        }

        /// <summary>Merges the sets of both indices and returns the representative of the merged set.</summary>
        public int Union(int first, int second)
        {
            int rootFirst = Find(first);
            int rootSecond = Find(second);
            if (rootFirst != rootSecond)
            {
                // No rank is kept, so the first argument's root always stays the representative.
                _parent[rootSecond] = rootFirst;
            }
            return rootFirst;
        }
    }
}
