using System;
using System.Collections.Generic;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Расчет «сколько кусков» у помещений одного ID — чистая логика без Revit.
    /// </summary>
    public static class RoomClusters
    {
        /// <summary>Допустимый зазор между комнатами одной квартиры, м.</summary>
        public const double GapM = 1.0;
        public const double GapFeet = GapM * 3.2808398950131235;

        private const double Tolerance = 1e-9;

        /// <summary>Верхний предел числа уровней квартиры.</summary>
        private const int MaxLevels = 1000;

        /// <summary>Расстояние между габаритами в плане (0 при касании или наложении), в футах.</summary>
        public static double Gap(Box a, Box b)
        {
            // An unknown box counts as infinitely far, so it is never near anything and forms its
            // own cluster.
            if (!a.Known || !b.Known) return double.PositiveInfinity;
            // Axis gaps are clamped at 0, so overlapping or touching boxes give a gap of 0 and
            // diagonal gaps use the straight-line distance.
            double dx = Math.Max(0.0, Math.Max(a.MinX, b.MinX) - Math.Min(a.MaxX, b.MaxX));
            double dy = Math.Max(0.0, Math.Max(a.MinY, b.MinY) - Math.Min(a.MaxY, b.MaxY));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Габариты ближе 1 м друг к другу.</summary>
        public static bool Near(Box a, Box b) => Gap(a, b) <= GapFeet + Tolerance;

        /// <summary>
        /// Номер кластера для каждой комнаты: соседние ближе 1 м попадают в один кластер.
        /// </summary>
        public static int[] Spots(IList<Box> boxes)
        {
            int n = boxes?.Count ?? 0;
            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;

            for (int i = 0; i < n; i++)
                for (int k = i + 1; k < n; k++)
                    if (Near(boxes[i], boxes[k])) Union(parent, i, k);

            var spot = new int[n];
            for (int i = 0; i < n; i++) spot[i] = Find(parent, i);
            return spot;
        }

        /// <summary>Число кластеров.</summary>
        public static int Count(IList<Box> boxes)
        {
            var spots = Spots(boxes);
            var set = new HashSet<int>(spots);
            return set.Count;
        }

        /// <summary>Допустимое число уровней по значению параметра; пустое или меньше 1 — один уровень.</summary>
        public static int LevelLimit(double value)
        {
            if (double.IsNaN(value)) return 1;
            // The value is clamped to 0..1000 and rounded half away from zero. Example: 2.5 gives
            // 3, 0.4 gives 1.
            var rounded = Math.Round(Math.Max(0.0, Math.Min(value, MaxLevels)), MidpointRounding.AwayFromZero);
            return rounded >= 1.0 ? (int)rounded : 1;
        }

        /// <summary>
        /// A limit below 1 is treated as 1.
        /// </summary>
        public static bool LevelsAllowed(int levels, int limit) => levels <= Math.Max(1, limit);

        /// <summary>Габарит комнаты в плане (в футах). <see cref="Box.Nowhere"/> — габарит неизвестен.</summary>
        public struct Box
        {
            public double MinX, MinY, MaxX, MaxY;

            public Box(double minX, double minY, double maxX, double maxY)
            {
                // The corners are normalised, so swapped min and max give the same box.
                MinX = Math.Min(minX, maxX); MinY = Math.Min(minY, maxY);
                MaxX = Math.Max(minX, maxX); MaxY = Math.Max(minY, maxY);
            }

            public static Box Nowhere => new Box
            {
                MinX = double.NaN, MinY = double.NaN,
                MaxX = double.NaN, MaxY = double.NaN
            };

            public bool Known => !double.IsNaN(MinX) && !double.IsNaN(MinY)
                                                     && !double.IsNaN(MaxX) && !double.IsNaN(MaxY);
        }

        private static int Find(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        private static void Union(int[] parent, int a, int b)
        {
            int ra = Find(parent, a), rb = Find(parent, b);
            // The smaller root wins, so each cluster number is the lowest room index in that
            // cluster.
            if (ra != rb) parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
        }
    }
}
