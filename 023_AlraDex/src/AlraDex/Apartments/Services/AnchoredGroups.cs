using System;
using System.Collections.Generic;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Группы квартир с якорями: null якорь — свободная квартира, квартиры
    /// с равным якорем попадают в одну группу.
    /// </summary>
    public static class AnchoredGroups
    {
        /// <summary>Индекс группы каждой квартиры. <paramref name="links"/> —
        /// пары соседних квартир; связь сливает их группы, если хотя бы у одной
        /// нет якоря или якоря совпадают.</summary>
        public static int[] Build(IList<string> anchors,
            IEnumerable<KeyValuePair<int, int>> links)
        {
            int count = anchors == null ? 0 : anchors.Count;
            var uf = new UnionFind(count);
            var keys = new string[count];
            // Anchors are compared ordinally here, unlike the culture-aware keys in KeyBook.
            var roots = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
            {
                string key = anchors[i];
                keys[i] = key;
                if (key == null) continue;
                int first;
                if (roots.TryGetValue(key, out first))
                    keys[uf.Union(first, i)] = key;
                else
                    roots[key] = i;
            }
            if (links != null)
                foreach (var edge in links)
                {
                    if (edge.Key < 0 || edge.Key >= count
                        || edge.Value < 0 || edge.Value >= count) continue;
                    int a = uf.Find(edge.Key);
                    int b = uf.Find(edge.Value);
                    if (a == b) continue;
                    string ka = keys[a];
                    string kb = keys[b];
                    // Groups with two different anchors are never merged by a link. The merged
                    // group takes the non-null anchor.
                    if (ka == null || kb == null
                        || string.Equals(ka, kb, StringComparison.Ordinal))
                        keys[uf.Union(a, b)] = ka ?? kb;
                }
            var result = new int[count];
            // Results are root indices, not numbers 0..n-1. Equal values mean the same group.
            for (int i = 0; i < count; i++) result[i] = uf.Find(i);
            return result;
        }
    }
}
