/*
 * Splits boxes into merge groups, returning each group as a list of the boxes' Index values. Boxes
 * that are null, approved or have no Host are dropped first, and the rest are grouped by Host with
 * ordinal comparison. Within one host, each box not yet taken seeds a group. The group keeps
 * absorbing any untaken box that Near finds within gap of the group's running Union extent. Groups
 * that end with a single box are not returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraDex.Openings.Services
{
    /// <summary>Габарит одной отметки для группировки слияния.</summary>
    public sealed class MergeBox
    {
        public double MinX;
        public double MinY;
        public double MinZ;
        public double MaxX;
        public double MaxY;
        public double MaxZ;
        /// <summary>
        /// Compared ordinally, so hosts that differ only by letter case form separate groups.
        /// </summary>
        public string Host;        // ключ конструкции; без него отметка в группы не входит
        public bool Approved;      // утверждённые отметки в группировку не входят
        /// <summary>
        /// Copied into the result as is; it is unrelated to the box's position in the input.
        /// </summary>
        public int Index;          // номер строки, возвращается в составе группы

        /// <summary>
        /// The result holds only the extent; Host, Approved and Index stay default. Example on X:
        /// [0,1] and [3,5] give [0,5].
        /// </summary>
        internal static MergeBox Union(MergeBox a, MergeBox b)
        {
            return new MergeBox
            {
                MinX = Math.Min(a.MinX, b.MinX),
                MinY = Math.Min(a.MinY, b.MinY),
                MinZ = Math.Min(a.MinZ, b.MinZ),
                MaxX = Math.Max(a.MaxX, b.MaxX),
                MaxY = Math.Max(a.MaxY, b.MaxY),
                MaxZ = Math.Max(a.MaxZ, b.MaxZ)
            };
        }

        /// <summary>
        /// Interval overlap on each axis, widened by gap; touching counts. Example on X: a.MaxX =
        /// 1, b.MinX = 1.4, gap = 0.5 gives 0.9 &lt;= 1, so they are near. All three axes must
        /// pass.
        /// </summary>
        internal static bool Near(MergeBox a, MergeBox b, double gap)
        {
            return a.MinX - gap <= b.MaxX && b.MinX - gap <= a.MaxX
                && a.MinY - gap <= b.MaxY && b.MinY - gap <= a.MaxY
                && a.MinZ - gap <= b.MaxZ && b.MinZ - gap <= a.MaxZ;
        }
    }

    /// <summary>
    /// Разбиение отметок на группы слияния: пока габарит группы смыкается
    /// с отметкой (с допуском gap), отметка входит в группу.
    /// </summary>
    public static class MergePlan
    {
        /// <summary>
        /// Отметки разбиваются по конструкции, и слияние работает внутри неё.
        /// Группы из одной отметки не возвращаются.
        /// </summary>
        public static List<List<int>> Groups(IEnumerable<MergeBox> boxes, double gap)
        {
            List<List<int>> result = new List<List<int>>();
            if (boxes == null)
            {
                return result;
            }
            foreach (IGrouping<string, MergeBox> linia in boxes
                .Where(b => b != null && !b.Approved && b.Host != null)
                .GroupBy(b => b.Host, StringComparer.Ordinal))
            {
                List<MergeBox> one = linia.ToList();
                // A host with one box cannot form a group of two or more.
                if (one.Count < 2)
                {
                    continue;
                }
                // Indexed by position in the list one, not by Index, and reset for each host.
                bool[] taken = new bool[one.Count];
                for (int start = 0; start < one.Count; start++)
                {
                    if (taken[start])
                    {
                        continue;
                    }
                    List<int> part = new List<int> { one[start].Index };
                    taken[start] = true;
                    // The seed box itself is not changed, because Union always returns a new box.
                    MergeBox collector = one[start];
                    bool grown = true;
                    // Passes repeat because a grown extent can reach boxes an earlier pass
                    // skipped. On X with gap 0.3: A=[0,1], B=[3,4], C=[1.2,2.9]. Pass one rejects
                    // B (2.7 > 1) and takes C, giving [0,2.9]. Pass two takes B (2.7 <= 2.9). So
                    // members need not be near each other pairwise.
                    while (grown)
                    {
                        grown = false;
                        for (int i = 0; i < one.Count; i++)
                        {
                            if (!taken[i] && MergeBox.Near(collector, one[i], gap))
                            {
                                collector = MergeBox.Union(collector, one[i]);
                                part.Add(one[i].Index);
                                taken[i] = true;
                                grown = true;
                            }
                        }
                    }
                    // A seed that gathered nothing is still marked taken, so later seeds never
                    // pick it up.
                    if (part.Count > 1)
                    {
                        result.Add(part);
                    }
                }
            }
            return result;
        }
    }
}
