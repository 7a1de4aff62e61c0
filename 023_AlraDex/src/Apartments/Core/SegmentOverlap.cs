/*
 * Checks whether two sets of 2D segments share a stretch of line in opposite directions.
 * AnySegmentsOverlap tests every pair and stops at the first match, and a null or empty set also
 * counts as a match. LineTolerance sets both the minimum segment length and the allowed sideways
 * distance.
 */
using System;
using System.Collections.Generic;

namespace Apartments.Core
{
    public static class SegmentOverlap
    {
        public const double LineTolerance = 0.1;
        public const double MinOverlap = 0.1;

        public static bool AnySegmentsOverlap(
            IList<Segment2D> first,
            IList<Segment2D> second)
        {
            if (first == null || second == null || first.Count == 0 || second.Count == 0)
            {
                return true;
            }

            foreach (var a in first)
            {
                foreach (var b in second)
                {
                    if (SegmentsOverlap(a, b))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// With a from (0,0) to (10,0) and b from (8,0.05) to (3,0), b's ends project to 8 and 3.
        /// The shared length is min(8,10) − max(3,0) = 5, so the result is true. If b is reversed,
        /// the result is false.
        /// </summary>
        public static bool SegmentsOverlap(
            Segment2D a,
            Segment2D b)
        {
            var length = a.Length;
            if (length < LineTolerance || b.Length < LineTolerance)
            {
                return false;
            }

            var dirX = (a.X2 - a.X1) / length;
            var dirY = (a.Y2 - a.Y1) / length;
            var startDistance = Cross(dirX, dirY, b.X1 - a.X1, b.Y1 - a.Y1);
            if (Math.Abs(startDistance) > LineTolerance)
            {
                return false;
            }

            var endDistance = Cross(dirX, dirY, b.X2 - a.X1, b.Y2 - a.Y1);
            if (Math.Abs(endDistance) > LineTolerance)
            {
                return false;
            }

            var startProjection = Dot(dirX, dirY, b.X1 - a.X1, b.Y1 - a.Y1);
            var endProjection = Dot(dirX, dirY, b.X2 - a.X1, b.Y2 - a.Y1);
            // b must run against a. The same direction, or no extent along a, fails.
            if (endProjection >= startProjection)
            {
                return false;
            }

            // Intersection of b's range [end, start] with a's range [0, length]. It is negative
            // when the ranges are apart.
            var overlap = Math.Min(startProjection, length) - Math.Max(endProjection, 0);
            return overlap >= MinOverlap;
        }

        /// <summary>
        /// With a unit first vector, this is the signed distance from a's line.
        /// </summary>
        private static double Cross(double ax, double ay, double bx, double by)
        {
            return ax * by - ay * bx;
        }

        private static double Dot(double ax, double ay, double bx, double by)
        {
            return ax * bx + ay * by;
        }

        public struct Segment2D
        {
            public Segment2D(double x1, double y1, double x2, double y2)
            {
                X1 = x1;
                Y1 = y1;
                X2 = x2;
                Y2 = y2;
            }

            public double X1 { get; }
            public double Y1 { get; }
            public double X2 { get; }
            public double Y2 { get; }
            public double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));
        }
    }
}
