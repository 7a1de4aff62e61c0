/*
 * Decides whether two sets of 2D polygon loops outline the same shape within a tolerance, whatever
 * the loop order, start vertex, direction or extra collinear vertices. LoopSetsMatch normalizes
 * every loop, then pairs each loop of the first set with an unused matching loop of the second.
 * LoopsMatch compares bounding boxes, then checks that every vertex of each loop lies near the
 * other's edges. Finally it requires the areas to differ by no more than tolerance times the
 * larger perimeter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Colorizing;

public static class LoopComparer
{
    /// <summary>
    /// In the same units as the points; ByRooms passes Revit model coordinates.
    /// </summary>
    public const double Tolerance = 0.005;

    /// <summary>
    /// Sets must have the same nonzero count. Matching is greedy: each first-set loop takes the
    /// first unused second-set loop that matches, and any loop left unmatched fails the whole
    /// comparison.
    /// </summary>
    public static bool LoopSetsMatch(IList<IList<(double, double)>> first, IList<IList<(double, double)>> second, double tolerance = 0.005)
    {
        if (first == null || second == null || first.Count == 0 || first.Count != second.Count)
        {
            return false;
        }

        List<List<(double, double)>> firstLoops = first.Select((IList<(double, double)> loop) => Normalize(loop, tolerance)).ToList();
        List<List<(double, double)>> secondLoops = second.Select((IList<(double, double)> loop) => Normalize(loop, tolerance)).ToList();
        bool[] used = new bool[secondLoops.Count];
        foreach (List<(double, double)> loop in firstLoops)
        {
            bool found = false;
            for (int i = 0; i < secondLoops.Count; i++)
            {
                if (!used[i] && LoopsMatch(loop, secondLoops[i], tolerance))
                {
                    used[i] = true;
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                return false;
            }
        }

        return true;
    }

    private static bool LoopsMatch(List<(double, double)> first, List<(double, double)> second, double tolerance)
    {
        // After normalizing, a loop with fewer than three points never matches, not even another
        // degenerate loop.
        if (first.Count < 3 || second.Count < 3)
        {
            return false;
        }

        if (Math.Abs(first.Min<(double, double)>(((double, double) p) => p.Item1) - second.Min<(double, double)>(((double, double) p) => p.Item1)) > tolerance || Math.Abs(first.Max<(double, double)>(((double, double) p) => p.Item1) - second.Max<(double, double)>(((double, double) p) => p.Item1)) > tolerance || Math.Abs(first.Min<(double, double)>(((double, double) p) => p.Item2) - second.Min<(double, double)>(((double, double) p) => p.Item2)) > tolerance || Math.Abs(first.Max<(double, double)>(((double, double) p) => p.Item2) - second.Max<(double, double)>(((double, double) p) => p.Item2)) > tolerance)
        {
            return false;
        }

        // Checked in both directions so a loop covering only part of the other fails. A square
        // with extra midpoints on its sides still matches a plain square, since those points lie
        // on its edges.
        if (!first.All(((double, double) p) => IsNearLoop(p, second, tolerance)) || !second.All(((double, double) p) => IsNearLoop(p, first, tolerance)))
        {
            return false;
        }

        // Example: a larger perimeter of 40 with tolerance 0.005 allows the areas to differ by up
        // to 0.2.
        double perimeter = Math.Max(Perimeter(first), Perimeter(second));
        return Math.Abs(Area(first) - Area(second)) <= tolerance * perimeter;
    }

    /// <summary>
    /// Drops each point within tolerance of the last kept one, then trailing points within
    /// tolerance of the first. The closed list (0,0),(1,0),(1,1),(0,1),(0,0) becomes the four
    /// corners.
    /// </summary>
    private static List<(double, double)> Normalize(IList<(double, double)> loop, double tolerance)
    {
        List<(double, double)> list = new List<(double, double)>();
        if (loop == null)
        {
            return list;
        }

        foreach (var item in loop)
        {
            if (list.Count <= 0 || !(Distance(list[list.Count - 1], item) <= tolerance))
            {
                list.Add(item);
            }
        }

        while (list.Count > 1 && Distance(list[0], list[list.Count - 1]) <= tolerance)
        {
            list.RemoveAt(list.Count - 1);
        }

        return list;
    }

    private static bool IsNearLoop((double, double) point, List<(double, double)> loop, double tolerance)
    {
        for (int i = 0; i < loop.Count; i++)
        {
            if (DistanceToSegment(point, loop[i], loop[(i + 1) % loop.Count]) <= tolerance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Projects the point onto the segment, with the parameter clamped to [0, 1] so the nearest
    /// point stays between the ends. A zero-length segment measures to its start.
    /// </summary>
    private static double DistanceToSegment((double, double) point, (double, double) start, (double, double) end)
    {
        double dx = end.Item1 - start.Item1;
        double dy = end.Item2 - start.Item2;
        double lengthSquared = dx * dx + dy * dy;
        if (lengthSquared <= 0.0)
        {
            return Distance(point, start);
        }

        double t = ((point.Item1 - start.Item1) * dx + (point.Item2 - start.Item2) * dy) / lengthSquared;
        t = Math.Max(0.0, Math.Min(1.0, t));
        return Distance(point, (start.Item1 + t * dx, start.Item2 + t * dy));
    }

    /// <summary>
    /// Shoelace formula; the absolute value makes the result independent of winding direction.
    /// </summary>
    private static double Area(List<(double, double)> loop)
    {
        double sum = 0.0;
        for (int i = 0; i < loop.Count; i++)
        {
            var (x1, y1) = loop[i];
            var (x2, y2) = loop[(i + 1) % loop.Count];
            sum += x1 * y2 - x2 * y1;
        }

        return Math.Abs(sum) / 2.0;
    }

    private static double Perimeter(List<(double, double)> loop)
    {
        double sum = 0.0;
        for (int i = 0; i < loop.Count; i++)
        {
            sum += Distance(loop[i], loop[(i + 1) % loop.Count]);
        }

        return sum;
    }

    private static double Distance((double, double) first, (double, double) second)
    {
        double dx = first.Item1 - second.Item1;
        double dy = first.Item2 - second.Item2;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
