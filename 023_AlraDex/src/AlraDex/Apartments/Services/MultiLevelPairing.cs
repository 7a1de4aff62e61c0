/*
 * Decides which apartment parts on different levels form one multi-level apartment, using only
 * their floor outlines. Plan sets mixed-purpose candidates aside and measures the overlap of every
 * pair that has the same purpose and no common level. It keeps pairs whose overlap is at least
 * MinOverlap and merges them greedily with union-find, from the largest overlap down. A merge is
 * refused when the two components would share a level. Components with several members become
 * groups and single ones stay unpaired. Overlap is estimated by sampling cell centres on a grid
 * over the intersection of bounding boxes, testing each point against both candidates' room
 * polygons.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Один кандидат в многоуровневую квартиру: её часть на одном или нескольких уровнях.
    /// </summary>
    public class MultiLevelCandidate
    {
        /// <summary>
        /// Breaks ties when the main part is chosen, and becomes the group's Key.
        /// </summary>
        public string Key { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Purpose { get; set; } = string.Empty;

        /// <summary>Наименование уровней квартиры.</summary>
        public HashSet<string> Levels { get; } = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Контуры пола комнат: по одному набору {x0,y0,x1,y1,...} на комнату.</summary>
        public List<double[]> Outlines { get; } = new List<double[]>();

        /// <summary>У частей кандидата разные назначения — такой не склеивается.</summary>
        public bool MixedPurpose { get; set; }

        /// <summary>Наименьший ID комнаты кандидата.</summary>
        public long MinRoomId { get; set; }

        public object Tag { get; set; }

        public override string ToString() => Name;
    }

    /// <summary>Склейка частей квартиры с разных уровней в одну.</summary>
    public class MultiLevelGroup
    {
        /// <summary>
        /// Members are in the order Plan received the candidates.
        /// </summary>
        public List<MultiLevelCandidate> Members { get; } = new List<MultiLevelCandidate>();

        /// <summary>
        /// Основная часть: с самым маленьким ID комнаты, при равенстве — по ключу.
        /// </summary>
        public MultiLevelCandidate Main => Members
            .OrderBy(m => m.MinRoomId <= 0 ? long.MaxValue : m.MinRoomId)
            .ThenBy(m => m.Key, StringComparer.Ordinal)
            .FirstOrDefault();

        /// <summary>
        /// Main is recomputed and the members are sorted again on each access; the key is empty for
        /// a group with no members.
        /// </summary>
        public string Key => Main == null ? string.Empty : Main.Key;

        /// <summary>
        /// Counts distinct level names across all members with an ordinal comparison.
        /// </summary>
        public int LevelCount => Members.SelectMany(m => m.Levels).Distinct(StringComparer.Ordinal).Count();

        public override string ToString() => string.Join(" + ", Members.Select(m => m.Name));
    }

    /// <summary>Результат разделения на склейки, одиночные и спорные кандидаты.</summary>
    public class MultiLevelPlan
    {
        /// <summary>
        /// Components with two or more members.
        /// </summary>
        public List<MultiLevelGroup> Groups { get; } = new List<MultiLevelGroup>();

        /// <summary>
        /// Candidates that were never merged, in input order.
        /// </summary>
        public List<MultiLevelCandidate> Unpaired { get; } = new List<MultiLevelCandidate>();

        /// <summary>
        /// Candidates with MixedPurpose, which are set aside before any pairing.
        /// </summary>
        public List<MultiLevelCandidate> Mixed { get; } = new List<MultiLevelCandidate>();
    }

    /// <summary>
    /// Расчет: какие части — одна квартира на разных уровнях.
    /// Чистая логика, без Revit.
    /// </summary>
    public static class MultiLevelPairing
    {
        /// <summary>
        /// Минимальное пересечение в кв. футах (0.5 м²), ниже которого совпадения нет.
        /// </summary>
        public const double MinOverlap = 5.381955208354861;

        public static MultiLevelPlan Plan(IList<MultiLevelCandidate> candidates)
        {
            var plan = new MultiLevelPlan();

            // Кандидаты со смешанным назначением не склеиваются.
            var work = new List<Prepared>();
            // A null list gives an empty plan, and null entries are skipped.
            foreach (var c in candidates ?? new List<MultiLevelCandidate>())
            {
                if (c == null) continue;
                if (c.MixedPurpose) { plan.Mixed.Add(c); continue; }
                work.Add(new Prepared(c));
            }

            // Жадная связность: пары по убыванию пересечения.
            var pairs = new List<Tuple<int, int, double>>();
            for (int i = 0; i < work.Count; i++)
            {
                for (int j = i + 1; j < work.Count; j++)
                {
                    var a = work[i];
                    var b = work[j];
                    // На одном уровне склеивать нельзя.
                    if (string.Equals(a.Source.Purpose, b.Source.Purpose, StringComparison.CurrentCultureIgnoreCase) &&
                        !a.Source.Levels.Overlaps(b.Source.Levels))
                    {
                        double overlap = Overlap(a, b);
                        if (overlap >= MinOverlap) pairs.Add(Tuple.Create(i, j, overlap));
                    }
                }
            }

            // Наибольшее пересечение, потом меньший ID комнаты, потом исходный порядок.
            pairs.Sort((x, y) =>
            {
                // Larger overlap comes first. On a tie, the pair holding the smaller room ID comes
                // first, then the pair with the lower first index.
                int cmp = y.Item3.CompareTo(x.Item3);
                if (cmp != 0) return cmp;
                cmp = Math.Min(work[x.Item1].Order, work[x.Item2].Order)
                    .CompareTo(Math.Min(work[y.Item1].Order, work[y.Item2].Order));
                return cmp != 0 ? cmp : x.Item1.CompareTo(y.Item1);
            });

            // parent is the union-find forest over work indices; roof[r] holds the levels already
            // used by the component whose root is r.
            var parent = Enumerable.Range(0, work.Count).ToArray();
            var roof = work.Select(w => new HashSet<string>(
                w.Source.Levels, StringComparer.Ordinal)).ToArray();

            foreach (var pair in pairs)
            {
                int ra = Find(parent, pair.Item1);
                int rb = Find(parent, pair.Item2);
                if (ra == rb) continue;
                // This rejects a merge that would put two parts on one level, even through other
                // members. For example, after A (L1) and B (L2) merge, C (L1) overlapping B is
                // rejected because {L1, L2} overlaps {L1}.
                if (roof[ra].Overlaps(roof[rb])) continue;

                // rb hangs under ra and its levels join ra's set; roof[rb] is left stale because
                // rb is no longer a root.
                parent[rb] = ra;
                roof[ra].UnionWith(roof[rb]);
            }

            var byRoot = new Dictionary<int, MultiLevelGroup>();
            for (int i = 0; i < work.Count; i++)
            {
                int root = Find(parent, i);
                if (!byRoot.TryGetValue(root, out var g)) byRoot[root] = g = new MultiLevelGroup();
                g.Members.Add(work[i].Source);
            }

            foreach (var g in byRoot.Values)
            {
                if (g.Members.Count > 1) plan.Groups.Add(g);
                else plan.Unpaired.Add(g.Members[0]);
            }
            // Groups are sorted by the name of their main part; Unpaired keeps its input order.
            plan.Groups.Sort((x, y) => string.Compare(x.Main.Name, y.Main.Name, StringComparison.CurrentCulture));

            return plan;
        }

        /// <summary>Площадь пересечения контуров двух кандидатов, в кв. футах.</summary>
        public static double Overlap(MultiLevelCandidate a, MultiLevelCandidate b)
        {
            // A null candidate has no overlap.
            if (a == null || b == null) return 0.0;
            return Overlap(new Prepared(a), new Prepared(b));
        }

        private static double Overlap(Prepared a, Prepared b)
        {
            // A candidate without any valid outline overlaps nothing.
            if (!a.HasBox || !b.HasBox) return 0.0;

            double x0 = Math.Max(a.MinX, b.MinX), x1 = Math.Min(a.MaxX, b.MaxX);
            double y0 = Math.Max(a.MinY, b.MinY), y1 = Math.Min(a.MaxY, b.MaxY);
            // Only the intersection of the two overall bounding boxes is sampled; if it is empty
            // or thinner than Eps, the overlap is 0.
            if (x1 - x0 <= Eps || y1 - y0 <= Eps) return 0.0;

            int nx = Steps(x1 - x0);
            int ny = Steps(y1 - y0);
            // For example, a 4 × 4 ft intersection gives ceil(4 / Cell) = 7 steps, raised to the
            // minimum of 8, so each cell is 0.5 × 0.5 ft; 30 hits give 7.5 sq ft.
            double dx = (x1 - x0) / nx, dy = (y1 - y0) / ny;

            int hits = 0;
            for (int i = 0; i < nx; i++)
            {
                double x = x0 + (i + 0.5) * dx;
                for (int j = 0; j < ny; j++)
                {
                    double y = y0 + (j + 0.5) * dy;
                    if (a.Contains(x, y) && b.Contains(x, y)) hits++;
                }
            }
            return hits * dx * dy;
        }

        /// <summary>
        /// Grid steps per axis are clamped to 8..96, so tiny overlaps still get 8 samples and large
        /// ones are capped at 96 × 96 tests.
        /// </summary>
        private static int Steps(double length) => Math.Max(8, Math.Min(96, (int)Math.Ceiling(length / Cell)));

        /// <summary>Шаг сетки, 0.2 м в футах.</summary>
        private const double Cell = 0.6561679790026247;

        private const double Eps = 1e-9;

        /// <summary>Точка внутри контура (полигон {x0,y0,x1,y1,...}).</summary>
        public static bool Inside(double[] polygon, double x, double y)
        {
            // Fewer than three vertices is not treated as a polygon.
            if (polygon == null || polygon.Length < 6) return false;

            int n = polygon.Length / 2;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = polygon[2 * i], yi = polygon[2 * i + 1];
                double xj = polygon[2 * j], yj = polygon[2 * j + 1];
                // Even-odd rule: each edge that straddles the horizontal line through the point
                // and crosses it to the right flips the state. This straddle test also skips
                // horizontal edges, so the division below never divides by zero.
                if ((yi > y) != (yj > y))
                {
                    double cross = (xj - xi) * (y - yi) / (yj - yi) + xi;
                    if (x < cross) inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Caches the valid outlines of one candidate, with a bounding box for each room and one
        /// for the whole candidate.
        /// </summary>
        private class Prepared
        {
            public readonly MultiLevelCandidate Source;
            public readonly List<double[]> Outlines = new List<double[]>();
            private readonly List<double[]> _boxes = new List<double[]>();
            public double MinX = double.MaxValue, MinY = double.MaxValue;
            public double MaxX = double.MinValue, MaxY = double.MinValue;

            public Prepared(MultiLevelCandidate source)
            {
                Source = source;
                foreach (var polygon in source.Outlines)
                {
                    // Outlines shorter than three points are dropped and do not count toward
                    // HasBox; a trailing odd coordinate is ignored by the loop below.
                    if (polygon == null || polygon.Length < 6) continue;

                    double ox = double.MaxValue, oy = double.MaxValue;
                    double px = double.MinValue, py = double.MinValue;
                    for (int i = 0; i + 1 < polygon.Length; i += 2)
                    {
                        ox = Math.Min(ox, polygon[i]); px = Math.Max(px, polygon[i]);
                        oy = Math.Min(oy, polygon[i + 1]); py = Math.Max(py, polygon[i + 1]);
                    }

                    Outlines.Add(polygon);
                    _boxes.Add(new[] { ox, oy, px, py });
                    MinX = Math.Min(MinX, ox); MinY = Math.Min(MinY, oy);
                    MaxX = Math.Max(MaxX, px); MaxY = Math.Max(MaxY, py);
                }
            }

            public bool HasBox => Outlines.Count > 0;

            /// <summary>Наименьший ID комнаты — для порядка при равных пересечениях.</summary>
            public long Order => Source.MinRoomId > 0 ? Source.MinRoomId : long.MaxValue;

            /// <summary>Точка внутри хотя бы одной комнаты кандидата.</summary>
            public bool Contains(double x, double y)
            {
                for (int i = 0; i < Outlines.Count; i++)
                {
                    var box = _boxes[i];
                    // A point outside a room's box skips the slower polygon test for that room.
                    if (x < box[0] || x > box[2] || y < box[1] || y > box[3]) continue;
                    if (Inside(Outlines[i], x, y)) return true;
                }
                return false;
            }
        }

        private static int Find(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                // Path halving: each visited node is pointed at its grandparent, which shortens
                // later searches.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }
    }
}
