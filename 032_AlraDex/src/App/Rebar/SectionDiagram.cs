/*
 * Computes the pixel geometry of a schematic rebar sketch with a plan panel and a cut panel on
 * fixed coordinates. Update maps two bar spacings and a cover in millimetres to clamped pixel
 * sizes. It rebuilds the two plan bar grids with their dimension marks, and the cut panel's top
 * and bottom layers, dot rows and cover dimension. It then raises a single PropertyChanged with an
 * empty name so bindings reread every property at once. Until the first Update, the lists and
 * labels keep their empty defaults and CoverRole stays Warn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Resources;
using AlraDex.Core.Views;

namespace App.Rebar
{
    /// <summary>Sketch geometry for one reinforcement kind.</summary>
    public sealed class SectionDiagram : INotifyPropertyChanged
    {
        public const double PlanLeft = 14, PlanTop = 22, PlanWidth = 128, PlanHeight = 90;
        public const double CutLeft = 164, CutTop = 40, CutWidth = 66, CutHeight = 52;

        /// <summary>
        /// Spacing scale example: 200 mm × 0.08 = 16 px; 50 mm gives 4 px, raised to 6; 1000 mm
        /// gives 80 px, capped at 40.
        /// </summary>
        public const double StepPxPerMm = 0.08, StepPxMin = 6, StepPxMax = 40;
        public const double CoverPxPerMm = 0.30, CoverPxMin = 6, CoverPxMax = 14;
        public const double NominalCoverMm = 25;
        const double EdgeInset = 5, BarEndInset = 3, DotAbove = 3.5, DotRadius = 2;
        const int DotCount = 6;
        const double HookLength = 7;

        public static double StepToPixels(double p)        { return System.Math.Max(StepPxMin, System.Math.Min(StepPxMax, p * StepPxPerMm)); }
        /// <summary>
        /// A cover of zero or less falls back to the nominal 25 mm, which gives 7.5 px. For
        /// example, 40 mm gives 12 px, and 100 mm gives 30 px, capped at 14.
        /// </summary>
        public static double CoverToPixels(double p) { return System.Math.Max(CoverPxMin, System.Math.Min(CoverPxMax, (p > 0 ? p : NominalCoverMm) * CoverPxPerMm)); }

        // Right and bottom edges of the plan panel and the cut panel
        public double PlanRight { get { return PlanLeft + PlanWidth; } }
        public double PlanBottom { get { return PlanTop + PlanHeight; } }
        public double CutRight { get { return CutLeft + CutWidth; } }
        public double CutBottom { get { return CutTop + CutHeight; } }

        public PointCollection MajorDimPoints { get; private set; }
        public PointCollection MinorDimPoints { get; private set; }
        public double BottomLayerY { get; private set; }
        public double TopLayerY { get; private set; }
        public double BarLeft { get { return CutLeft + 4; } }
        public double BarRight { get { return CutRight - 4; } }
        /// <summary>
        /// Both hooks point into the section: the bottom one rises 7 px from its layer and the top
        /// one drops 7 px.
        /// </summary>
        public double BottomHookY { get { return BottomLayerY - HookLength; } }
        public double TopHookY { get { return TopLayerY + HookLength; } }
        public bool HasHook { get; private set; }
        public PointCollection CoverDimPoints { get; private set; }

        public void Update(double p, double q, double r, bool s)
        {
            double stepA = StepToPixels(p), stepB = StepToPixels(q);
            var lanesA = new List<LineSegment>();
            // Lines run from y 27 to 107; the 0.01 tolerance keeps a line that lands exactly on
            // 107 despite floating-point drift. With a 16 px step, that is 27, 43, …, 107, six
            // lines.
            for (double y = PlanTop + EdgeInset; y <= PlanBottom - EdgeInset + 0.01; y += stepA)
                lanesA.Add(new LineSegment { X1 = PlanLeft + BarEndInset, Y1 = y, X2 = PlanRight - BarEndInset, Y2 = y });
            var lanesB = new List<LineSegment>();
            // Columns run from x 19 to 137. With a 16 px step they fall at 19 through 131, eight
            // lines, since 147 exceeds the limit.
            for (double x = PlanLeft + EdgeInset; x <= PlanRight - EdgeInset + 0.01; x += stepB)
                lanesB.Add(new LineSegment { X1 = x, Y1 = PlanTop + BarEndInset, X2 = x, Y2 = PlanBottom - BarEndInset });
            MajorLines = lanesA;
            MinorLines = lanesB;

            double yChain = PlanTop + EdgeInset;
            double xChain = PlanLeft + EdgeInset;
            // Each dimension spans one step from the first line, drawn on the panel's right or
            // bottom edge.
            MajorDimPoints = new PointCollection { new Point(PlanRight, yChain), new Point(PlanRight, yChain + stepA) };
            MinorDimPoints = new PointCollection { new Point(xChain, PlanBottom), new Point(xChain + stepB, PlanBottom) };
            MajorLabel = StringTable.Text12() + Inv(p) + StringTable.Text13();
            MinorLabel = StringTable.Text14() + Inv(q) + StringTable.Text13();

            // Example: a 40 mm cover gives 12 px, so BottomLayerY = 92 − 12 = 80 and TopLayerY =
            // 40 + 12 = 52. The dot rows then sit at 76.5 and 55.5.
            double off = CoverToPixels(r);
            BottomLayerY = CutBottom - off;
            TopLayerY = CutTop + off;
            BottomDots = Dots(BottomLayerY - DotAbove);
            TopDots = Dots(TopLayerY + DotAbove);
            HasHook = s;

            CoverDimPoints = new PointCollection { new Point(CutLeft, CutBottom), new Point(CutLeft, BottomLayerY) };
            // With no cover given, the layers still use the nominal offset, but the cover shows a
            // warning role and a fixed label with no note instead of a value.
            bool z = r <= 0;
            CoverRole = z ? SchemeRole.Warn : SchemeRole.RebarMain;
            CoverLabel = z ? StringTable.Text16() : StringTable.Text15() + Inv(r) + StringTable.Text13();
            CoverNote = z ? string.Empty : StringTable.Text17();

            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(string.Empty));
        }

        /// <summary>Row of bar dots spread along the cut bar at the given height.</summary>
        private IList<DotPoint> Dots(double y)
        {
            double left = BarLeft, right = BarRight;
            var dots = new List<DotPoint>();
            // The bar spans 168 to 226, so step = (58 − 8) / 5 = 10. Dot centres fall at 172, 182,
            // …, 222, each 4 px in from the bar ends.
            double step = (right - left - DotRadius * 4) / (DotCount - 1);
            for (int i = 0; i < DotCount; i++)
                dots.Add(new DotPoint { X = left + DotRadius * 2 + step * i - DotRadius, Y = y - DotRadius });
            return dots;
        }

        // Whole millimetres only, formatted for the current culture.
        private static string Inv(double mm) { return ((int)System.Math.Round(mm)).ToString(System.Globalization.CultureInfo.CurrentCulture); }

        public event PropertyChangedEventHandler PropertyChanged;

        public IList<LineSegment> MajorLines { get; private set; } = new List<LineSegment>();
        public IList<LineSegment> MinorLines { get; private set; } = new List<LineSegment>();
        public string MajorLabel { get; private set; } = string.Empty;
        public string MinorLabel { get; private set; } = string.Empty;
        public IList<DotPoint> BottomDots { get; private set; } = new List<DotPoint>();
        public IList<DotPoint> TopDots { get; private set; } = new List<DotPoint>();
        /// <summary>
        /// Warn is the starting role until Update has seen a cover value.
        /// </summary>
        public SchemeRole CoverRole { get; private set; } = SchemeRole.Warn;
        public string CoverLabel { get; private set; } = string.Empty;
        public string CoverNote { get; private set; } = string.Empty;
    }
}
