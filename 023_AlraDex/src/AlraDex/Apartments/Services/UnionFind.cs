using System;

namespace AlraDex.Apartments.Services
{
    // Система непересекающихся множеств.
    public sealed class UnionFind
    {
        /// <summary>
        /// Each entry holds its parent index, and a root points to itself.
        /// </summary>
        readonly int[] _parent;

        public UnionFind(int count)
        {
            // A negative count gives an empty set, so any Find on it throws
            // IndexOutOfRangeException.
            _parent = new int[Math.Max(0, count)];
            for (var i = 0; i < _parent.Length; i++)
                _parent[i] = i;
        }

        public int Find(int x)
        {
            // Сжатие пути.
            while (_parent[x] != x)
            {
                // Path halving: each visited node is pointed at its grandparent, which shortens
                // later searches.
                _parent[x] = _parent[_parent[x]];
                x = _parent[x];
            }
            return x;
        }

        // Возвращает корень объединения, чтобы вызвавший мог пометить его за один раз.
        public int Union(int a, int b)
        {
            var ra = Find(a);
            var rb = Find(b);
            // Joining two elements already in one set changes nothing and returns their shared
            // root.
            if (ra != rb)
                _parent[rb] = ra;   // корнем становится первый аргумент
            return ra;
        }
    }
}
