/*
 * Lays out a small preview of a rebar mesh on a fixed canvas: a plan with lines in two directions
 * and a cut with two rows of bar dots, a cover dimension and text labels. Millimetre inputs become
 * pixels through clamped scales, so any step or cover still fits the fixed plan and cut areas.
 * Update rebuilds every list, point collection and label in one pass. It then raises a single
 * PropertyChanged with an empty name, telling bindings that all properties changed. The point
 * collections stay null until the first Update call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using AlraDex.Core.Views;

namespace AlraDex.Reinforcement.ViewModels
{
    /// <summary>
    /// Геометрия схематичного вида: стержни в плане и сечения, по которым
    /// проводятся линии. Размеры подписаны в самой картинке.
    /// </summary>
    public sealed class MeshScheme : INotifyPropertyChanged
    {
        // область плана
        public const double PlanLeft = 14, PlanTop = 22, PlanWidth = 128, PlanHeight = 90;
        // область разреза
        public const double CutLeft = 164, CutTop = 40, CutWidth = 66, CutHeight = 52;

        /// <summary>Шаг в плане сжимается, чтобы не вылезать за поле и оставить место на подпись.</summary>
        public const double StepPxPerMm = 0.08;
        /// <summary>
        /// Bounds for the plan step in pixels; the lower bound also keeps the drawing loops moving
        /// forward when the step is zero or negative.
        /// </summary>
        public const double StepPxMin = 6, StepPxMax = 40;

        /// <summary>
        /// For example, 200 mm gives 16 px, 50 mm gives 4 px and is raised to 6 px, and 1000 mm
        /// gives 80 px and is cut to 40 px.
        /// </summary>
        public static double StepPx(double mm) { return Math.Max(StepPxMin, Math.Min(StepPxMax, mm * StepPxPerMm)); }

        /// <summary>Защитный слой в разрезе: человек набирает его в миллиметрах.</summary>
        public const double CoverPxPerMm = 0.30;
        /// <summary>
        /// Bounds for the cover in pixels: 40 mm gives 12 px, and 60 mm gives 18 px, which is cut
        /// to 14 px.
        /// </summary>
        public const double CoverPxMin = 6, CoverPxMax = 14;
        /// <summary>
        /// A cover of zero or less means the cover comes from the element, and it is drawn at this
        /// nominal value: 25 × 0.30 = 7.5 px.
        /// </summary>
        public const double NominalCoverMm = 25;

        public static double CoverPx(double mm)
        {
            return Math.Max(CoverPxMin, Math.Min(CoverPxMax,
                (mm > 0 ? mm : NominalCoverMm) * CoverPxPerMm));
        }

        private const double EdgeInset = 5, BarEndInset = 3;
        private const double DotAbove = 3.5, DotRadius = 2;
        private const int DotCount = 6;
        private const double HookLength = 7;

        public double PlanRight { get { return PlanLeft + PlanWidth; } }
        public double PlanBottom { get { return PlanTop + PlanHeight; } }
        public double CutRight { get { return CutLeft + CutWidth; } }
        public double CutBottom { get { return CutTop + CutHeight; } }

        /// <summary>
        /// Update swaps in new list instances rather than changing these, so views only see the
        /// change through the PropertyChanged event.
        /// </summary>
        public IList<SchemeSegment> MajorLines { get; private set; } = new List<SchemeSegment>();
        public IList<SchemeSegment> MinorLines { get; private set; } = new List<SchemeSegment>();
        public System.Windows.Media.PointCollection MajorDimPoints { get; private set; }
        public System.Windows.Media.PointCollection MinorDimPoints { get; private set; }
        public string MajorLabel { get; private set; } = string.Empty;
        public string MinorLabel { get; private set; } = string.Empty;

        public double BottomLayerY { get; private set; }
        public double TopLayerY { get; private set; }

        public double BarLeft { get { return CutLeft + 4; } }
        public double BarRight { get { return CutRight - 4; } }
        public IList<SchemePoint> BottomDots { get; private set; } = new List<SchemePoint>();
        public IList<SchemePoint> TopDots { get; private set; } = new List<SchemePoint>();
        /// <summary>Загиб нижних стержней вверх у торца.</summary>
        public double BottomHookY { get { return BottomLayerY - HookLength; } }
        /// <summary>
        /// The top bars bend downward, mirroring the upward hook of the bottom bars.
        /// </summary>
        public double TopHookY { get { return TopLayerY + HookLength; } }
        public bool HasHook { get; private set; }

        /// <summary>Оформление подписи защитного слоя: взятого из элемента или заданного в окне.</summary>
        public SchemeRole CoverRole { get; private set; } = SchemeRole.Body;
        public string CoverLabel { get; private set; } = string.Empty;
        public string CoverNote { get; private set; } = string.Empty;
        /// <summary>Нижняя грань сечения в разрезе: от неё отступ до нижнего слоя.</summary>
        public System.Windows.Media.PointCollection CoverDimPoints { get; private set; }

        /// <summary>Пересчёт по текущим параметрам.</summary>
        public void Update(double majorMm, double minorMm, double coverMm, bool hook)
        {
            double majorPx = StepPx(majorMm);
            double minorPx = StepPx(minorMm);

            // линии в плане: вдоль — горизонтальные, поперёк — вертикальные
            IList<SchemeSegment> major = new List<SchemeSegment>();
            IList<SchemeSegment> minor;
            // With a 16 px step, y runs 27, 43, …, 107, which makes six lines; the +0.01 keeps a
            // last line that lands exactly on the inset edge from being lost to rounding.
            for (double y = PlanTop + EdgeInset; y <= PlanBottom - EdgeInset + 0.01; y += majorPx)
            {
                major.Add(new SchemeSegment
                { X1 = PlanLeft + 3, Y1 = y, X2 = PlanRight - 3, Y2 = y });
            }
            minor = new List<SchemeSegment>();
            // x starts at 19 and stops at or before 137, so a 16 px step gives eight lines, from
            // 19 to 131.
            for (double x = PlanLeft + EdgeInset; x <= PlanRight - EdgeInset + 0.01; x += minorPx)
            {
                minor.Add(new SchemeSegment
                { X1 = x, Y1 = PlanTop + 3, X2 = x, Y2 = PlanBottom - 3 });
            }
            MajorLines = major;
            MinorLines = minor;

            // размерные стрелки: между первыми соседними линиями
            double t = PlanTop + EdgeInset, l = PlanLeft + EdgeInset;
            MajorDimPoints = new System.Windows.Media.PointCollection
            {
                new System.Windows.Point(PlanRight, t), new System.Windows.Point(PlanRight, t + majorPx)
            };
            MinorDimPoints = new System.Windows.Media.PointCollection
            {
                new System.Windows.Point(l, PlanBottom), new System.Windows.Point(l + minorPx, PlanBottom)
            };
            MajorLabel = "вдоль: шаг " + Mm(majorMm) + " мм";
            MinorLabel = "поперёк: шаг " + Mm(minorMm) + " мм";

            // стержни в разрезе: два ряда точек у нижней и верхней граней
            double cover = CoverPx(coverMm);
            // CutBottom is 92 and CutTop is 40, so the nominal 7.5 px cover puts the bottom layer
            // at 84.5 and the top layer at 47.5.
            BottomLayerY = CutBottom - cover;
            TopLayerY = CutTop + cover;
            // The dots sit DotAbove pixels inside each layer line: above the bottom line and below
            // the top line.
            BottomDots = Dots(BottomLayerY - DotAbove);
            TopDots = Dots(TopLayerY + DotAbove);
            HasHook = hook;
            // A vertical dimension on the cut's left edge, from the bottom face up to the bottom
            // layer.
            CoverDimPoints = new System.Windows.Media.PointCollection
            {
                new System.Windows.Point(CutLeft, CutBottom), new System.Windows.Point(CutLeft, BottomLayerY)
            };
            // A positive cover is the user's own value, so it is drawn in the Danger style with a
            // note that it will be written to the element.
            bool fromElement = coverMm <= 0;
            CoverRole = fromElement ? SchemeRole.Body : SchemeRole.Danger;
            CoverLabel = fromElement ? "слой из элемента" : "слой " + Mm(coverMm) + " мм";
            CoverNote = fromElement ? string.Empty : "уйдёт в элемент";

            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(string.Empty));
            }
        }

        /// <summary>
        /// Spreads DotCount dots evenly, 4 px in from each bar end. With BarLeft 168 and BarRight
        /// 226, the step is (58 − 8) / 5 = 10, so the centres fall at 172, 182, …, 222. Each centre
        /// is shifted by DotRadius to give the circle's top-left corner.
        /// </summary>
        private IList<SchemePoint> Dots(double y)
        {
            List<SchemePoint> dots = new List<SchemePoint>();
            // точки по горизонтали равномерно между торцами;
            // здесь считаются левые верхние углы кружков
            double step = (BarRight - BarLeft - 8) / (DotCount - 1);
            for (int i = 0; i < DotCount; i++)
            {
                dots.Add(new SchemePoint
                {
                    X = BarLeft + 4 + step * i - DotRadius,
                    Y = y - DotRadius
                });
            }
            return dots;
        }

        /// <summary>
        /// Math.Round uses midpoint-to-even by default, so 12.5 mm shows as 12, and the digits
        /// follow the current UI culture.
        /// </summary>
        private static string Mm(double mm) { return ((int)Math.Round(mm)).ToString(CultureInfo.CurrentCulture); }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
