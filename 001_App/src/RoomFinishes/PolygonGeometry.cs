/*
 * Provides plane geometry helpers over Point2D lists treated as closed loops, where the last point
 * joins back to the first. SignedArea gives a shoelace area whose sign encodes winding;
 * IsCounterClockwise builds on it, and its result is what UnitNormal expects. RayHitDistance
 * measures the gap to the nearest loop edge, and ClampToAvailable caps an offset against such a
 * gap. FindDominantIndex and LargestCluster pick one representative value from a set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RoomFinishes
{
    public static class PolygonGeometry
    {
        /// <summary>
        /// Shoelace sum. For the square (0,0),(1,0),(1,1),(0,1) the terms are 0+1+1+0 = 2, giving
        /// 1; the reversed order gives -1. Fewer than three points give 0.
        /// </summary>
        public static double SignedArea( IList<Point2D> points )
        {
            if ( points == null || points.Count < 3 )
            {
                return 0;
            }

            var sum = 0.0;

            for ( var index = 0; index < points.Count; index++ )
            {
                var current = points[ index ];
                var next = points[ ( index + 1 ) % points.Count ];
                sum += current.X * next.Y - next.X * current.Y;
            }

            return sum / 2;
        }

        public static bool IsCounterClockwise( IList<Point2D> points )
        {
            return SignedArea( points ) > 0;
        }

        /// <summary>
        /// Normalizes the edge and rotates it 90 degrees. When counterClockwise equals inward it
        /// returns (dy, -dx), otherwise (-dy, dx). For example, edge (0,0)-&gt;(1,0) with
        /// counterClockwise true and inward false gives (0,1). Edges shorter than 1e-9 give the
        /// zero vector.
        /// </summary>
        public static Point2D UnitNormal( Point2D start, Point2D end, bool counterClockwise, bool inward = false )
        {
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var length = Math.Sqrt( dx * dx + dy * dy );

            if ( length < 1e-9 )
            {
                return new Point2D( 0, 0 );
            }

            dx /= length;
            dy /= length;

            if ( counterClockwise == inward )
            {
                return new Point2D( dy, -dx );
            }

            return new Point2D( -dy, dx );
        }

        /// <summary>
        /// Returns -1 for null, empty or mismatched lists, or when the entry with the largest
        /// weight (the first one on ties) has no value. Otherwise it returns the index of the
        /// largest absolute value among all non-null values, keeping the earliest index on ties.
        /// For example, weights {1,5,2} and values {-7,3,null} give 0.
        /// </summary>
        public static int FindDominantIndex( IList<double> weights, IList<double?> values )
        {
            if ( weights == null || values == null || weights.Count == 0 || weights.Count != values.Count )
            {
                return -1;
            }

            var heaviest = 0;

            for ( var index = 1; index < weights.Count; index++ )
            {
                if ( weights[ index ] > weights[ heaviest ] )
                {
                    heaviest = index;
                }
            }

            if ( !values[ heaviest ].HasValue )
            {
                return -1;
            }

            var best = -1;

            for ( var index = 0; index < values.Count; index++ )
            {
                if ( !values[ index ].HasValue )
                {
                    continue;
                }

                if ( best >= 0 && !( Math.Abs( values[ index ].Value ) > Math.Abs( values[ best ].Value ) ) )
                {
                    continue;
                }

                best = index;
            }

            return best;
        }

        public static double BoundingBoxArea( IEnumerable<Point2D> points )
        {
            // Reuses the input when it is already a list so it is enumerated once; null counts as
            // empty.
            var list = points as IList<Point2D> ?? ( points ?? Enumerable.Empty<Point2D>() ).ToList();

            if ( list.Count == 0 )
            {
                return 0;
            }

            var width = list.Max( o => o.X ) - list.Min( o => o.X );
            var height = list.Max( o => o.Y ) - list.Min( o => o.Y );

            return width * height;
        }

        /// <summary>
        /// Solves origin + t·dir = start + s·edge with 2D cross products, where t is the distance
        /// along the normalized direction. Parallel edges are skipped, hits at or below minDistance
        /// are ignored, and s must lie in [0,1] within a 1e-9 margin. The result is null when there
        /// is no hit, a zero direction, or null loops.
        /// </summary>
        public static double? RayHitDistance( Point2D origin, Point2D direction, IList<IList<Point2D>> loops, double minDistance = 1e-6 )
        {
            var length = direction.Length;

            if ( length < 1e-12 || loops == null )
            {
                return null;
            }

            var dirX = direction.X / length;
            var dirY = direction.Y / length;

            double? nearest = null;

            foreach ( var loop in loops )
            {
                if ( loop == null || loop.Count < 2 )
                {
                    continue;
                }

                for ( var index = 0; index < loop.Count; index++ )
                {
                    var start = loop[ index ];
                    var end = loop[ ( index + 1 ) % loop.Count ];

                    var edgeX = end.X - start.X;
                    var edgeY = end.Y - start.Y;

                    var denominator = dirX * edgeY - dirY * edgeX;

                    if ( Math.Abs( denominator ) < 1e-12 )
                    {
                        continue;
                    }

                    var offsetX = start.X - origin.X;
                    var offsetY = start.Y - origin.Y;

                    // For example, with origin (0,0), direction (1,0) and edge (2,-1)->(2,1), the
                    // denominator is 2, the distance is 2 and edgeParameter is 0.5, so this is a
                    // hit at 2.
                    var distance = ( offsetX * edgeY - offsetY * edgeX ) / denominator;
                    var edgeParameter = ( offsetX * dirY - offsetY * dirX ) / denominator;

                    if ( distance <= minDistance )
                    {
                        continue;
                    }

                    if ( edgeParameter < -1e-9 || edgeParameter > 1 + 1e-9 )
                    {
                        continue;
                    }

                    if ( nearest == null || distance < nearest.Value )
                    {
                        nearest = distance;
                    }
                }
            }

            return nearest;
        }

        /// <summary>
        /// A non-positive offset becomes 0. With a known gap, the offset is capped at half of it,
        /// so offset 0.4 with available 0.6 gives 0.3.
        /// </summary>
        public static double ClampToAvailable( double offset, double? available )
        {
            if ( offset <= 0 )
            {
                return 0;
            }

            if ( !available.HasValue )
            {
                return offset;
            }

            return Math.Min( offset, available.Value / 2 );
        }

        /// <summary>
        /// Splits the sorted finite values into runs that stay within tolerance of each run's first
        /// value. It returns the minimum (preferLow) or maximum of the largest run, or null if no
        /// finite value remains. For example, {1.0,1.05,3.0,3.02,3.04} with tolerance 0.1 gives 3.0
        /// or 3.04.
        /// </summary>
        public static double? LargestCluster( IEnumerable<double> values, double tolerance, bool preferLow )
        {
            var sorted = ( values ?? Enumerable.Empty<double>() )
                        .Where( o => !double.IsNaN( o ) && !double.IsInfinity( o ) )
                        .OrderBy( o => o )
                        .ToList();

            if ( sorted.Count == 0 )
            {
                return null;
            }

            List<double> best = null;

            var current = new List<double> { sorted[ 0 ] };

            // The loop runs one step past the end so the last run is still compared. On equal run
            // sizes, preferLow keeps the earliest run and otherwise the latest run wins.
            for ( var index = 1; index <= sorted.Count; index++ )
            {
                if ( index < sorted.Count && sorted[ index ] - current[ 0 ] <= tolerance )
                {
                    current.Add( sorted[ index ] );

                    continue;
                }

                if ( best == null || current.Count > best.Count || current.Count == best.Count && !preferLow )
                {
                    best = current;
                }

                if ( index < sorted.Count )
                {
                    current = new List<double> { sorted[ index ] };
                }
            }

            return preferLow ? best.Min() : best.Max();
        }
    }
}
