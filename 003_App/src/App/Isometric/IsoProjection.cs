using System;
using System.Windows;

namespace App.Isometric
{
    /// <summary>
    /// The isometric projection the scheme is drawn with: build millimetres to canvas pixels, and the
    /// size of the clearance margin on the canvas, which grows with the square root of the margin up to a cap.
    /// </summary>
    public static class IsoProjection
    {
        public const double OriginX = 88.0;
        public const double OriginY = 62.0;
        public const double Zoom = 0.88;
        public const double Cos30 = 0.86602540378;
        public const double Length = 104.0;
        public const double DepthMin = 0.0;
        public const double DepthMax = 26.0;
        public const double Height = 40.0;
        public const double MaxGap = 12.0;
        public const double MaxMm = 1500.0;
        public const double FaceSkew = -30.0;

        /// <summary>Zoom times cos 30: the horizontal scale of both plan axes.</summary>
        private const double ScaleX = 0.7621023553264;

        /// <summary>
        /// x runs along the length, y across the depth, z up. Example: (104, 13, 0) lands at 88 +
        /// 0.7621 × 91 ≈ 157.4 across and 62 + 0.88 × 58.5 ≈ 113.5 down.
        /// </summary>
        public static Point Project(double x, double y, double z)
        {
            return new Point(OriginX + (ScaleX * (x - y)), OriginY + (Zoom * ((0.5 * (x + y)) - z)));
        }

        /// <summary>The drawn gap for a margin in millimetres; nothing for a margin that is not positive.</summary>
        public static double GapForMm(double mm)
        {
            // NaN fails the <= test, so it needs its own check.
            if (mm <= 0.0 || double.IsNaN(mm))
            {
                return 0.0;
            }

            // Example: 300 mm gives 12 × √0.2 ≈ 5.37; 1500 mm and above give 12.
            return Math.Min(MaxGap, MaxGap * Math.Sqrt(mm / MaxMm));
        }

        /// <summary>The margin in millimetres, rounded to 10, that puts the frame's end at <paramref name="screenX"/>.</summary>
        public static double MmFromOffset(double screenX)
        {
            // The inverse of OriginScreenX: pixels past the zero-margin end, turned back into
            // drawing units and clamped to 0..12.
            double gap = Math.Max(0.0, Math.Min(MaxGap, (screenX - OriginScreenX(0.0)) / ScaleX));
            // This is the inverse of GapForMm, so a drag tops out at 1500 mm. Example: gap 3 gives
            // 93.75, which rounds to 90.
            return Math.Round(MaxMm * (gap / MaxGap) * (gap / MaxGap) / 10.0) * 10.0;
        }

        /// <summary>
        /// This is the end face at mid-depth (13 of 0..26), on the floor.
        /// </summary>
        public static double OriginScreenX(double gap)
        {
            return Project(Length + gap, 13.0, 0.0).X;
        }

        public static Rect GapBounds(double mm)
        {
            double gap = GapForMm(mm);
            Point corner = Project(Length + gap, DepthMax + gap, Height + gap);
            Point top = Project(Length + gap, DepthMin - gap, Height + gap);
            return new Rect(corner.X, top.Y, ScaleX * (DepthMax + (2.0 * gap)), Zoom * ((0.5 * (DepthMax + (2.0 * gap))) + Height + (2.0 * gap)));
        }

        public static Point[] GapCorners(double mm)
        {
            double gap = GapForMm(mm);
            double x = Length + gap;
            // The order is top far, top near, bottom near, bottom far.
            return new Point[]
            {
                Project(x, DepthMax + gap, Height + gap),
                Project(x, DepthMin - gap, Height + gap),
                Project(x, DepthMin - gap, -gap),
                Project(x, DepthMax + gap, -gap)
            };
        }
    }
}
