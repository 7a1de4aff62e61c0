using System.Collections.Generic;
using System.Linq;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Плоское смещение контура: площадь многоугольника, вершины которого
    /// находятся пересечением смещённых сторон. Без Revit API.
    /// </summary>
    public static class PlanOffset
    {
        /// <summary>
        /// Площадь контура xs, ys при смещении стороны между вершинами i и i+1
        /// на offsets[i] (NaN, если контур вырожден или соседние стороны
        /// коллинеарны и направлены навстречу). Между коллинеарными сторонами
        /// с разным смещением встаёт ступень.
        /// </summary>
        public static double StepArea(IList<double> xs, IList<double> ys, IList<double> offsets)
        {
            // Returns NaN instead of throwing, so the caller can try another method.
            if (xs == null || ys == null || offsets == null)
                return double.NaN;
            var n = xs.Count;
            if (n < 3 || ys.Count != n || offsets.Count != n)
                return double.NaN;
            var dx = new double[n];
            var dy = new double[n];
            for (var i = 0; i < n; i++)
            {
                var ex = xs[(i + 1) % n] - xs[i];
                var ey = ys[(i + 1) % n] - ys[i];
                var length = System.Math.Sqrt(ex * ex + ey * ey);
                // A zero-length side has no direction and leaves the offset undefined.
                if (length < 1e-9)
                    return double.NaN;
                dx[i] = ex / length;
                dy[i] = ey / length;
            }
            var nx = new List<double>();
            var ny = new List<double>();
            for (var i = 0; i < n; i++)
            {
                // Смещённые линии предыдущей (i-1) и текущей (i) сторон
                var p = (i + n - 1) % n;
                // Positive offset moves a side to its right, (dy, -dx): inward for a
                // counter-clockwise loop, outward for a clockwise one.
                var ax = xs[i] + offsets[p] * dy[p];
                var ay = ys[i] - offsets[p] * dx[p];
                var bx = xs[i] + offsets[i] * dy[i];
                var by = ys[i] - offsets[i] * dx[i];
                // Zero cross product means the adjacent sides are parallel and their offset lines
                // do not meet in one point.
                var cross = dx[p] * dy[i] - dy[p] * dx[i];
                if (System.Math.Abs(cross) > 1e-9)
                {
                    // Parameter along the previous offset line where it meets the current one.
                    var t = ((bx - ax) * dy[i] - (by - ay) * dx[i]) / cross;
                    nx.Add(ax + t * dx[p]);
                    ny.Add(ay + t * dy[p]);
                }
                else if (dx[p] * dx[i] + dy[p] * dy[i] < 0)
                {
                    // Коллинеарные стороны направлены навстречу: смещение не определено
                    return double.NaN;
                }
                else
                {
                    // Коллинеарные стороны: при разном смещении между ними ступень
                    nx.Add(ax);
                    // Same offset on collinear sides gives one vertex; different offsets give two,
                    // forming a step. Example: offsets 0 and 0.066 ft add a 0.066 ft jog.
                    ny.Add(ay);
                    if (System.Math.Abs(offsets[p] - offsets[i]) > 1e-12)
                    {
                        nx.Add(bx);
                        ny.Add(by);
                    }
                }
            }
            // Area is not checked for self-intersection; an offset larger than the room can fold
            // the polygon and still give a positive area.
            return Area(nx, ny);
        }

        /// <summary>Площадь многоугольника методом шнурковки.</summary>
        public static double Area(IList<double> xs, IList<double> ys)
        {
            if (xs == null || ys == null || xs.Count < 3 || xs.Count != ys.Count)
                return 0;
            double sum = 0;
            for (var i = 0; i < xs.Count; i++)
            {
                var j = (i + 1) % xs.Count;
                sum += xs[i] * ys[j] - xs[j] * ys[i];
            }
            return System.Math.Abs(sum) / 2;
        }
    }
}
