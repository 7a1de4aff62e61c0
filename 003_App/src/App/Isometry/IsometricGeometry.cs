using System;
using System.Windows;

namespace App.Isometry
{
    public static class IsometricGeometry
    {
        public const double OriginX = 88.0;
        public const double OriginY = 62.0;
        public const double Zoom = 0.88;

        public const double Cos30 = 0.86602540378;

        /// <summary>
        /// Takes model coordinates and returns preview pixels. The y offset is scaled by Zoom, the
        /// x offset is not.
        /// </summary>
        public static Point ToScreen(double n, double o, double p)
        {
            double screenDx = 0.7621023553264 * (n - o);
            double screenDy = 0.5 * (n + o) - p;
            return new Point(OriginX + screenDx, OriginY + Zoom * screenDy);
        }

        public const double Length = 104.0;
        public const double Y0 = 0.0;
        public const double Y1 = 26.0;
        public const double Height = 40.0;

        public const double MaxGap = 12.0;

        public const double MaxMm = 1500.0;

        public const double FaceSkew = -30.0;

        /// <summary>
        /// Returns 0 for zero, negative or NaN sizes. Otherwise the gap grows with the square root,
        /// e.g. 375 gives 12 * sqrt(0.25) = 6, and it is capped at 12 from 1500 up.
        /// </summary>
        public static double ComputeGap(double n)
        {
            if (!(n <= 0.0) && !double.IsNaN(n))
            {
                return Math.Min(MaxGap, MaxGap * Math.Sqrt(n / MaxMm));
            }
            else
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Inverse of <see cref="ComputeGap"/> for a screen x position, rounded to 10.
        /// </summary>
        public static double LengthFromOffset(double n)
        {
            // Converts screen pixels back to gap units and clamps them to 0..MaxGap, so positions
            // outside the face give 0 or 1500.
            double o = Math.Max(0.0, Math.Min(12.0, (n - ScreenXAt(0.0)) / 0.7621023553264));
            // Squares the gap to undo the square root, e.g. a gap of 3 gives 1500 * 0.0625 =
            // 93.75, which rounds to 90.
            return Math.Round(1500.0 * (o / 12.0) * (o / 12.0) / 10.0) * 10.0;
        }

        public static double ScreenXAt(double n)
        {
            // Measured at the middle of the Y0..Y1 span and at zero height.
            return ToScreen(Length + n, 0.0 + 13.0, 0.0).X;
        }

        public static Rect GetBoundingRect(double n)
        {
            double num = ComputeGap(n);
            // The left edge comes from the far, upper corner and the top edge from the near, upper
            // corner, both pushed outward by the gap on every axis.
            Point p = ToScreen(Length + num, Y1 + num, Height + num);
            Point q = ToScreen(Length + num, 0.0 - num, Height + num);
            // The width and height cover the face plus the gap on both sides, and the height also
            // includes the slope across the Y span.
            return new Rect(p.X, q.Y, 0.7621023553264 * (Y1 + 2.0 * num), Zoom * (0.5 * (Y1 + 2.0 * num) + Height + 2.0 * num));
        }

        public static Point[] GetCornerPoints(double n)
        {
            double num = ComputeGap(n);
            double n2 = Length + num;
            // All four corners share x = Length + gap, so they outline the end face grown by the
            // gap.
            return new Point[4]
            {
                ToScreen(n2, Y1 + num, Height + num),
                ToScreen(n2, 0.0 - num, Height + num),
                ToScreen(n2, 0.0 - num, 0.0 - num),
                ToScreen(n2, Y1 + num, 0.0 - num)
            };
        }
    }
}
