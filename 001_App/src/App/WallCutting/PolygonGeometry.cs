namespace App.WallCutting;

using System;
using System.Collections.Generic;
using System.Linq;
using Lookup;

/// <summary>
/// Two-dimensional point or vector.
/// </summary>
public struct Vector2D
{
    public Vector2D(double x, double y)
    {
        this.X = x;
        this.Y = y;
    }

    public double X
    {
        get;
    }

    public double Y
    {
        get;
    }

    public double Length => Math.Sqrt(this.X * this.X + this.Y * this.Y);

    public override string ToString() =>
        StringTable.GetString476() + this.X.ToString(StringTable.cZ()) + StringTable.GetString375()
        + this.Y.ToString(StringTable.cZ()) + StringTable.GetString394();
}

/// <summary>
/// Plane geometry helpers for polygons and rays.
/// </summary>
public static class PolygonGeometry
{
    /// <summary>
    /// Shoelace formula. The modulo closes the polygon, and a repeated closing point adds a zero
    /// term. Example: the unit square (0,0),(1,0),(1,1),(0,1) sums to 2, giving area 1.
    /// </summary>
    public static double SignedArea(IList<Vector2D> points)
    {
        if (points is null || points.Count < 3)
        {
            return 0.0;
        }

        double sum = 0.0;
        for (int i = 0; i < points.Count; i++)
        {
            Vector2D current = points[i];
            Vector2D next = points[(i + 1) % points.Count];
            sum += current.X * next.Y - next.X * current.Y;
        }

        return sum / 2.0;
    }

    public static bool IsCounterClockwise(IList<Vector2D> points)
    {
        // Degenerate input (area 0) counts as not counter-clockwise.
        return SignedArea(points) > 0.0;
    }

    /// <summary>
    /// True when both values are non-zero, have the same sign and the
    /// candidate is larger (or, with <paramref name="preferLarger"/> false,
    /// smaller) in magnitude than the current value.
    /// </summary>
    public static bool CompareMagnitudes(double current, double candidate, bool preferLarger)
    {
        if (Math.Abs(current) < 1e-12 || Math.Abs(candidate) < 1e-12)
        {
            return false;
        }

        bool currentPositive = current > 0.0;
        bool candidatePositive = candidate > 0.0;
        if (currentPositive != candidatePositive)
        {
            return false;
        }

        return preferLarger
            ? Math.Abs(candidate) > Math.Abs(current)
            : Math.Abs(candidate) < Math.Abs(current);
    }

    /// <summary>
    /// Returns a unit normal, or the zero vector for an edge shorter than 1e-9.
    /// </summary>
    public static Vector2D PerpendicularUnit(Vector2D start, Vector2D end, bool flip, bool mirrored = false)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (length < 1e-09)
        {
            return new Vector2D(0.0, 0.0);
        }

        dx /= length;
        dy /= length;
        // Flip and mirrored cancel when equal. For start (0,0) and end (1,0), right-hand gives
        // (0,-1); otherwise it gives (0,1).
        bool rightHand = flip == mirrored;
        return rightHand
            ? new Vector2D(dy, -dx)
            : new Vector2D(-dy, dx);
    }

    /// <summary>
    /// Returns -1 when the entry at the largest value has no candidate;
    /// otherwise the index of the candidate with the largest magnitude.
    /// </summary>
    public static int IndexOfLargestValid(
        IList<double> values,
        IList<double?> candidates)
    {
        if (values is null || candidates is null
            || values.Count == 0
            || values.Count != candidates.Count)
        {
            return -1;
        }

        // Ties keep the first index.
        int largest = 0;
        for (int i = 1; i < values.Count; i++)
        {
            if (values[i] > values[largest])
            {
                largest = i;
            }
        }

        if (!candidates[largest].HasValue)
        {
            return -1;
        }

        // The result need not be the index found above; among equal magnitudes the earliest wins.
        int best = -1;
        for (int i = 0; i < candidates.Count; i++)
        {
            if (!candidates[i].HasValue)
            {
                continue;
            }

            if (best < 0
                || Math.Abs(candidates[i].Value) > Math.Abs(candidates[best].Value))
            {
                best = i;
            }
        }
        return best;
    }

    public static double BoundingBoxArea(IEnumerable<Vector2D> points)
    {
        // Existing lists are used without copying. Null input counts as empty, giving 0.
        IList<Vector2D> list = points as IList<Vector2D> ?? (points ?? Enumerable.Empty<Vector2D>()).ToList();
        if (list.Count == 0)
        {
            return 0.0;
        }

        double width =
            list.Max(point => point.X) - list.Min(point => point.X);
        double height =
            list.Max(point => point.Y) - list.Min(point => point.Y);
        return width * height;
    }

    /// <summary>
    /// Nearest distance beyond <paramref name="minDistance"/> from a ray origin
    /// to the edges of <paramref name="loops"/>. <c>null</c> for a degenerate
    /// ray, a missing set or no hit.
    /// </summary>
    public static double? RayHitDistance(
        Vector2D origin,
        Vector2D direction,
        IList<IList<Vector2D>> loops,
        double minDistance = 1e-6)
    {
        double length = direction.Length;
        if (length < 1e-12 || loops is null)
        {
            return null;
        }

        // Normalising the direction makes the distance come out in coordinate units.
        double dirX = direction.X / length;
        double dirY = direction.Y / length;
        double? nearest = null;
        foreach (IList<Vector2D> loop in loops)
        {
            if (loop is not { Count: >= 2 })
            {
                continue;
            }

            for (int i = 0; i < loop.Count; i++)
            {
                Vector2D start = loop[i];
                Vector2D end = loop[(i + 1) % loop.Count];
                double edgeX = end.X - start.X;
                double edgeY = end.Y - start.Y;
                // A near-zero cross product means the ray and edge are parallel, so collinear
                // overlaps never register as hits.
                double denominator = dirX * edgeY - dirY * edgeX;
                if (Math.Abs(denominator) < 1e-12)
                {
                    continue;
                }

                double offsetX = start.X - origin.X;
                double offsetY = start.Y - origin.Y;
                // Distance is measured along the ray; "along" is the edge parameter. Example:
                // origin (0,0), direction (1,0), edge (2,-1)→(2,1) gives denominator 2, distance 2
                // and along 0.5.
                double distance = (offsetX * edgeY - offsetY * edgeX) / denominator;
                double along = (offsetX * dirY - offsetY * dirX) / denominator;
                // The minimum distance drops hits at the origin itself. The 1e-9 slack lets hits
                // exactly on vertices count.
                if (distance > minDistance && along >= -1e-9 && along <= 1.0 + 1e-9)
                {
                    if (nearest is null || distance < nearest.Value)
                    {
                        nearest = distance;
                    }
                }
            }
        }

        return nearest;
    }

    /// <summary>
    /// Limits a positive value to half of <paramref name="span"/>; without a
    /// span the value is returned unchanged, and non-positive values give 0.
    /// </summary>
    public static double ClampToHalfSpan(double value, double? span)
    {
        // Example: value 5 with span 8 gives 4; value 5 with span 12 stays 5.
        if (value <= 0)
        {
            return 0.0;
        }

        if (span is null)
        {
            return value;
        }

        return Math.Min(value, span.Value / 2.0);
    }

    /// <summary>
    /// Groups sorted finite values that lie within <paramref name="tolerance"/>
    /// of the first value of their group; the largest group wins and its
    /// minimum (or, with <paramref name="takeMin"/> false, maximum) is
    /// returned. <c>null</c> when the input holds no finite value.
    /// </summary>
    public static double? ExtremeClusterValue(
        IEnumerable<double> values,
        double tolerance,
        bool takeMin)
    {
        // NaN and infinities are dropped before grouping.
        List<double> sorted = (values ?? Enumerable.Empty<double>())
            .Where(value => !double.IsNaN(value) && !double.IsInfinity(value))
            .OrderBy(value => value)
            .ToList();
        if (sorted.Count == 0)
        {
            return null;
        }

        List<double> best = null;
        List<double> group = new() { sorted[0] };
        // Running to Count inclusive forces the last group to be evaluated. So best is never null
        // at return.
        for (int i = 1; i <= sorted.Count; i++)
        {
            bool inGroup = i < sorted.Count
                && sorted[i] - group[0] <= tolerance;
            if (inGroup)
            {
                group.Add(sorted[i]);
            }
            else
            {
                if (best is null
                    || group.Count > best.Count
                    || (group.Count == best.Count && !takeMin))
                {
                    best = group;
                }

                if (i < sorted.Count)
                {
                    group = new List<double> { sorted[i] };
                }
            }
        }

        return takeMin ? best.Min() : best.Max();
    }
}
