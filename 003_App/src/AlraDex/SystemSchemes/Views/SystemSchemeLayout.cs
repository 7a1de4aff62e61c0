using System;
using System.Windows;

namespace AlraDex.SystemSchemes.Views
{
    // Геометрия макета в чистом виде, без WPF-элементов и без Revit.
    public static class SystemSchemeLayout
    {
        public const double OriginX = 32.0;
        public const double OriginY = 114.0;

        public const double Zoom = 1.1;

        public const double Length = 120.0;
        public const double Y0 = 12.0, Y1 = 38.0, Height = 50.0;

        public const double MaxGap = 20.0;
        public const double MaxMm = 1500.0;  // до этого просвета зазор растёт, дальше не меняется

        public const double GripWidth = 12.0;

        /// <summary>
        /// Oblique projection: depth y moves a point half right and half up. For example, P(0,0,0)
        /// = (32,114), and each unit of z moves the point up by 1.1.
        /// </summary>
        public static Point P(double x, double y, double z)
        {
            return new Point(OriginX + Zoom * (x + 0.5 * y),
                             OriginY - Zoom * (z + 0.5 * y));
        }

        /// <summary>
        /// Zero, negative or NaN clearance gives no gap. Otherwise the gap grows with the square
        /// root of the clearance up to MaxGap. For example, 375 mm gives 20·√0.25 = 10.
        /// </summary>
        public static double Gap(double mm)
        {
            if (mm <= 0 || double.IsNaN(mm)) return 0.0;
            return Math.Min(MaxGap, MaxGap * Math.Sqrt(mm / MaxMm));
        }

        // Обратное к Gap: по координате на схеме — просвет в мм, округлённый до 10.
        public static double MarginAt(double x)
        {
            // FaceX(gap) − FaceX(0) equals Zoom·gap, so this recovers the gap. It is clamped to
            // 0…MaxGap, so dragging past either end yields 0 or 1500 mm.
            double g = Math.Max(0.0, Math.Min(MaxGap, (x - FaceX(0.0)) / Zoom));
            // For example, g = 10 gives 1500·0.25 = 375, which rounds to 380.
            double r = MaxMm * (g / MaxGap) * (g / MaxGap);
            return Math.Round(r / 10.0) * 10.0;
        }

        public static double FaceX(double gap)
        {
            return P(Length + gap, 25.0, 0.0).X;
        }

        // Полоска, за которую тянут, по центру правой грани.
        public static Rect Grip(double mm)
        {
            double gap = Gap(mm);
            // Uses the same depth 25 as FaceX, so the grip's centre lines up with the face
            // position that MarginAt inverts.
            double d = 25.0;
            // The grip spans the face height plus the gap above and below, so it grows along with
            // the face.
            double top = P(Length + gap, d, Height + gap).Y;
            double bottom = P(Length + gap, d, -gap).Y;
            return new Rect(FaceX(gap) - 0.5 * GripWidth, top,
                            GripWidth, bottom - top);
        }
    }
}
