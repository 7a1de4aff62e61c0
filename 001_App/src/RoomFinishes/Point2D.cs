/*
 * Holds an immutable 2D point or vector of doubles. Length is its distance from the origin.
 * ToString formats both coordinates with a string-table format under the current culture.
 */
using System;

namespace RoomFinishes
{
    public struct Point2D
    {
        public Point2D( double x, double y )
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }

        public double Length => Math.Sqrt( X * X + Y * Y );

        public override string ToString()
        {
            return Resources.StringTable.GetString287()
                   + X.ToString( Resources.StringTable.GetString286() )
                   + Resources.StringTable.GetString234()
                   + Y.ToString( Resources.StringTable.GetString286() )
                   + Resources.StringTable.GetString245();
        }
    }
}
