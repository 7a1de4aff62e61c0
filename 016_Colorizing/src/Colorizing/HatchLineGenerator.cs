/*
 * Turns hatch patterns into 2D line segments that cover a rectangle, for drawing a preview of a
 * fill pattern. ComputeScale picks a scale so the closest grid lines sit about Step units apart,
 * while no offset or dash period exceeds Longest. GenerateHatchLines divides by that scale to work
 * in pattern space with Y pointing up, walks every grid line crossing the rectangle, and lays
 * dashes along it. AddSegment then maps the points back. Output stops once it reaches Limit
 * segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Colorizing;

public static class HatchLineGenerator
{
    public const double Step = 6.0;

    public const double Longest = 48.0;

    public const int Limit = 6000;

    /// <summary>
    /// Example: offsets 1 and 2 with a largest period of 3 give min(6 / 1, 48 / max(2, 3)) = min(6,
    /// 16) = 6. An empty list or a zero offset gives 0, and GenerateHatchLines draws nothing for a
    /// scale of 0.
    /// </summary>
    public static double ComputeScale(IList<HatchPattern> patterns)
    {
        if (patterns == null || patterns.Count == 0)
        {
            return 0.0;
        }

        double smallestOffset = patterns.Min((HatchPattern pattern) => Math.Abs(pattern.Offset));
        double largestExtent = patterns.Max((HatchPattern pattern) => Math.Max(Math.Abs(pattern.Offset), pattern.Period));
        if (smallestOffset < 1E-12)
        {
            return 0.0;
        }

        return Math.Min(6.0 / smallestOffset, 48.0 / largestExtent);
    }

    public static List<LineSegment> GenerateHatchLines(IList<HatchPattern> patterns, double scale, Rect bounds)
    {
        List<LineSegment> lines = new List<LineSegment>();
        if (patterns == null || scale <= 0.0 || bounds.IsEmpty)
        {
            return lines;
        }

        // Corners go into pattern space: divided by the scale, with Y negated because the
        // rectangle's Y grows downward.
        Vector[] corners = (from corner in new Point[4] { bounds.TopLeft, bounds.TopRight, bounds.BottomLeft, bounds.BottomRight }
            select new Vector(corner.X / scale, 0.0 - corner.Y / scale)).ToArray();
        foreach (HatchPattern pattern in patterns)
        {
            Vector along = new Vector(Math.Cos(pattern.Angle), Math.Sin(pattern.Angle));
            Vector perpendicular = new Vector(0.0 - along.Y, along.X);
            double minNormal = corners.Min((Vector corner) => corner * perpendicular);
            double maxNormal = corners.Max((Vector corner) => corner * perpendicular);
            Vector origin = new Vector(pattern.OriginU, pattern.OriginV);
            Vector stepVector = along * pattern.Shift + perpendicular * pattern.Offset;
            double originNormal = origin * perpendicular;
            double firstFraction = (minNormal - originNormal) / pattern.Offset;
            double secondFraction = (maxNormal - originNormal) / pattern.Offset;
            // Grid lines are indexed by their distance along the perpendicular. With corners
            // spanning -1 to 3, origin at 0 and offset 1, indices run from -1 to 3, giving five
            // lines. Min/max before floor/ceiling also covers a negative offset.
            long firstIndex = (long)Math.Floor(Math.Min(firstFraction, secondFraction));
            long lastIndex = (long)Math.Ceiling(Math.Max(firstFraction, secondFraction));
            double period = pattern.Period;
            for (long index = firstIndex; index <= lastIndex; index++)
            {
                Vector start = origin + stepVector * index;
                double minAlong = corners.Min((Vector corner) => (corner - start) * along);
                double maxAlong = corners.Max((Vector corner) => (corner - start) * along);
                if (period < 1E-12)
                {
                    AddSegment(lines, start + along * minAlong, start + along * maxAlong, scale);
                }
                else
                {
                    // Dashes start at a whole multiple of the period below the visible range, so
                    // every line's dash phase stays tied to its own start point. Even-indexed
                    // segments are drawn and odd-indexed ones are gaps.
                    double position = Math.Floor(minAlong / period) * period;
                    while (position < maxAlong)
                    {
                        for (int i = 0; i < pattern.Segments.Length && position < maxAlong; i++)
                        {
                            double segment = pattern.Segments[i];
                            if (i % 2 == 0)
                            {
                                AddSegment(lines, start + along * position, start + along * (position + segment), scale);
                            }

                            position += segment;
                        }

                        // Checked after each full period, so the result can end a few segments
                        // above Limit.
                        if (lines.Count >= 6000)
                        {
                            return lines;
                        }
                    }
                }

                if (lines.Count >= 6000)
                {
                    return lines;
                }
            }
        }

        return lines;
    }

    /// <summary>
    /// Multiplies back by the scale and negates Y again, returning points to the rectangle's
    /// coordinate system.
    /// </summary>
    private static void AddSegment(List<LineSegment> lines, Vector from, Vector to, double scale)
    {
        lines.Add(new LineSegment(new Point(from.X * scale, (0.0 - from.Y) * scale), new Point(to.X * scale, (0.0 - to.Y) * scale)));
    }
}
