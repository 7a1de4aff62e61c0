/*
 * Holds the state and drawing geometry for the dialog's scheme picture of one of three tools: a
 * vertical band with a target elevation line, a pipe with cut marks, or an arc showing a rotation
 * angle. The setters ElevationMm, PieceMm, LongestMm, UncutCount and AngleDeg store a value,
 * recompute the derived coordinates and raise PropertyChanged. The drag handlers and the Angle
 * setter change no state: they raise Edited with a proposed value, which takes effect only when a
 * subscriber writes it back through a setter. BeginElevationDrag and BeginRotate must come before
 * their Drag calls, which do nothing otherwise. AlignSchemeItem carries the per-rectangle geometry
 * for the elevation picture.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using MepTool = App.Layout.TileOperation;

namespace AlraDex.Mep.ViewModels
{
    /// <summary>
    /// Схема на диалоге. Рисует только то, что признал вызывающий код, и не знает про Revit.
    /// </summary>
    public sealed class MepScheme : INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed for the object's lifetime; it selects Caption and the Is flags, while all three
        /// pictures are still computed.
        /// </summary>
        private readonly MepTool _tool;

        public MepScheme(MepTool tool)
        {
            _tool = tool;
            // All three are computed so that every bound property has a value, whichever tool is
            // shown.
            RecalcElevation();
            RecalcCuts();
            RecalcRotate();
        }

        // ------------------------------------------------------------- общее

        public bool IsAlign { get { return _tool == MepTool.Align; } }
        /// <summary>
        /// Only one of these three flags is true for any given tool value.
        /// </summary>
        public bool IsSplit { get { return _tool == MepTool.Split; } }
        public bool IsRotate { get { return _tool == MepTool.Rotate; } }

        public string Caption
        {
            get
            {
                // Any value other than Split or Rotate falls through to the elevation caption.
                switch (_tool)
                {
                    case MepTool.Split: return "Схема, шаг реза";
                    case MepTool.Rotate: return "Схема, угол поворота";
                    default: return "Схема, целевая отметка";
                }
            }
        }

        /// <summary>
        /// Nothing in this class stores the value passed to Edited.
        /// </summary>
        public event Action<double> Edited;

        private void Edit(double value)
        {
            // The delegate is copied to a local so a handler removed between the check and the
            // call cannot cause a null call.
            var changed = Edited;
            if (changed != null) changed(value);
        }

        // ------------------------------------------------------- отметка / шкала

        public const double BandTop = 26d;
        /// <summary>
        /// Pixel coordinates: ZeroY is the 0 mm line, and BandTop and BandBottom lie HalfBand (51
        /// px) above and below it.
        /// </summary>
        public const double BandBottom = 128d;
        public const double ZeroY = 77d;

        private const double HalfBand = 51d;          // половина высоты полосы, px
        /// <summary>Ниже эта шкала не сжимается.</summary>
        public const double MinHalfMm = 1500d;
        /// <summary>Шкала подгоняется так, чтобы цель стояла не дальше 85% полосы.</summary>
        private const double FitShare = 0.85;

        /// <summary>
        /// The number of millimetres that HalfBand pixels represent; it is refitted by FitHalf
        /// except during a drag.
        /// </summary>
        private double _halfMm = MinHalfMm;
        private double _elevationMm;
        /// <summary>
        /// While this is true the scale is frozen, so the line follows the mouse instead of the
        /// scale moving under it.
        /// </summary>
        private bool _elevDragging;
        private double _dragStartY;
        private double _dragStartMm;

        public double ElevationLineTop { get; private set; } = ZeroY;

        public ObservableCollection<AlignSchemeItem> AlignItems { get; } = new ObservableCollection<AlignSchemeItem>();

        /// <summary>
        /// CyNeg is the rectangle centre's offset from ZeroY in pixels, negative above the line;
        /// the two 20×20 samples are squares.
        /// </summary>
        private static readonly (double CenterX, double CyNeg, double W, double H)[] Samples =
        {
            (76d, -26d, 20d, 20d),
            (120d, 24d, 28d, 16d),
            (164d, -15d, 20d, 20d)
        };

        // ------------------------------------------------------- длина / шаг реза

        private double _pieceMm = 6000d;
        /// <summary>
        /// The length in millimetres that the drawn pipe width from PipeX0 to PipeX1 stands for.
        /// </summary>
        private double _sceneMm = SceneLengthMm;

        public const double PipeX0 = 20d;
        public const double PipeX1 = 220d;
        public const double SceneLengthMm = 16500d;
        /// <summary>Больше не рисуется.</summary>
        public const int MaxDrawnCuts = 40;

        public ObservableCollection<double> CutMarks { get; } = new ObservableCollection<double>();

        public string PieceNote { get; private set; } = string.Empty;
        public string RemainderText { get; private set; } = string.Empty;

        // ------------------------------------------------------------ поворот

        public const double RotateCenterX = 120d;
        public const double RotateCenterY = 80d;
        /// <summary>
        /// Radius in pixels of the rotation arc around RotateCenterX and RotateCenterY.
        /// </summary>
        private const double ArcRadius = 46d;

        private double _angleDeg = 90d;
        /// <summary>
        /// Stored and exposed only; no drawing depends on it.
        /// </summary>
        private int _pointElements;

        // --------------------------------------------------------- общее: свойства диалога

        public double ElevationMm
        {
            get { return _elevationMm; }
            set
            {
                // NaN and infinity are dropped without notification, so the previous elevation
                // stays.
                if (double.IsNaN(value) || double.IsInfinity(value)) return;
                _elevationMm = value;   // число из поля правим и во время перетаскивания
                RecalcElevation();
            }
        }

        public double HalfScaleMm { get { return _halfMm; } }
        public double ZeroLineTop { get { return ZeroY; } }
        /// <summary>
        /// The drag hit area starts 7 px above the drawn line.
        /// </summary>
        public double ElevationHitTop { get { return ElevationLineTop - 7d; } }

        public string ElevationLabel { get { return ShortMm(_elevationMm); } }

        public bool ElevationOffScale { get; private set; }

        /// <summary>
        /// Worked example: 3000 mm gives an extent of 3529.4 and a magnitude of 1000, so the first
        /// step that covers it is 4 and the scale is 4000; the target then sits at 75% of the half
        /// band. Any extent up to 1500 keeps the 1500 minimum, and the sign of mm is ignored.
        /// </summary>
        public static double FitHalf(double mm)
        {
            double extent = Math.Abs(mm) / FitShare;
            if (extent <= MinHalfMm) return MinHalfMm;
            double magnitude = Math.Pow(10d, Math.Floor(Math.Log10(extent)));
            double[] steps = { 1d, 1.5d, 2d, 2.5d, 3d, 4d, 5d, 6d, 8d, 10d };
            foreach (var step in steps)
                if (step * magnitude >= extent) return step * magnitude;
            return 10d * magnitude;
        }

        /// <summary>
        /// Positive elevations map upward to a smaller Y; with a scale of 4000, 3000 mm gives 77 −
        /// 0.75 × 51 = 38.75.
        /// </summary>
        private double ElevToY(double mm)
        {
            return ZeroY - (mm / _halfMm) * HalfBand;
        }

        private void RecalcElevation()
        {
            // Outside a drag FitHalf keeps the target within 85% of the band, so it can leave the
            // band only while the scale is frozen, for example when a number is typed during a
            // drag.
            if (!_elevDragging) _halfMm = FitHalf(_elevationMm);
            double raw = ElevToY(_elevationMm);

            // ZeroY + HalfBand equals BandBottom; the 0.01 tolerance keeps a line exactly on an
            // edge from counting as off scale.
            ElevationOffScale = raw < BandTop - 0.01 || raw > ZeroY + HalfBand + 0.01;
            // The drawn line is clamped to the band even when the value lies off scale.
            ElevationLineTop = Math.Max(BandTop, Math.Min(BandBottom, raw));

            // The items are rebuilt on every recompute; the collection raises its own change
            // events.
            AlignItems.Clear();
            foreach (var sample in Samples)
            {
                // A rectangle counts as already on target when its centre is within 1 px of the
                // line.
                double cy = ZeroY + sample.CyNeg;
                AlignItems.Add(new AlignSchemeItem(
                    sample.CenterX, sample.W, sample.H, cy, ElevationLineTop,
                    Math.Abs(cy - ElevationLineTop) < 1d));
            }

            // Names are passed explicitly, because CallerMemberName would otherwise supply the
            // name of this method.
            Notify("HalfScaleMm");
            Notify("ElevationLineTop");
            Notify("ElevationHitTop");
            Notify("ElevationOffScale");
            Notify("ElevationLabel");
        }

        /// <summary>
        /// The start position and elevation are stored so that each drag step is measured from the
        /// start rather than added up, and rounding errors do not accumulate.
        /// </summary>
        public void BeginElevationDrag(double y)
        {
            _elevDragging = true;
            _dragStartY = y;
            _dragStartMm = _elevationMm;
        }

        public void DragElevation(double y)
        {
            if (!_elevDragging) return;

            // Trace with a scale of 4000 starting from 0 mm: fromY is 77, and moving up 20 px
            // gives clampedY 57, so mm = 20 / 51 × 4000 ≈ 1568.6, which a step of 50 rounds to
            // 1550.
            double fromY = ElevToY(_dragStartMm);
            double clampedY = Math.Max(BandTop, Math.Min(BandBottom, fromY + (y - _dragStartY)));
            double mm = (ZeroY - clampedY) / HalfBand * _halfMm;

            double step = DragStep(_halfMm);
            mm = Math.Round(mm / step) * step;
            // No event is raised while the rounded value stays within half a step of the current
            // elevation, which changes only once a subscriber writes it back.
            if (Math.Abs(mm - _elevationMm) < step / 2d) return;

            Edit(mm);
        }

        public void EndElevationDrag()
        {
            // A call without a matching Begin does nothing, so there is no refit.
            if (!_elevDragging)
                return;
            _elevDragging = false;
            // The scale is refitted only now, so the band can rescale once the mouse is released.
            RecalcElevation();
        }

        public bool ElevationDragging { get { return _elevDragging; } }

        /// <summary>Шаг не мельче сотой доли половины шкалы.</summary>
        public static double DragStep(double halfMm)
        {
            // Trace: a scale of 1500 gives an extent of 15 and a magnitude of 10, so the factor 2
            // gives a step of 20; a scale of 4000 gives an extent of 40, so the factor 5 gives a
            // step of 50.
            double extent = halfMm / 100d;
            double magnitude = Math.Pow(10d, Math.Floor(Math.Log10(extent)));
            foreach (var factor in new[] { 1d, 2d, 5d, 10d })
                if (factor * magnitude >= extent) return factor * magnitude;
            return 10d * magnitude;
        }

        public static string ShortMm(double mm)
        {
            // Below 100000 mm the value is shown in millimetres rounded to 0.1; above that it is
            // shown in metres, switching to exponent form beyond 100000 m. For example, 250000 mm
            // is shown as 250 м.
            if (Math.Abs(mm) < 100000d) return Format(Math.Round(mm, 1)) + " мм";
            double metres = mm / 1000d;
            return (Math.Abs(metres) < 100000d ? Format(Math.Round(metres, 1)) : metres.ToString("0.#E+0", CultureInfo.CurrentCulture)) + " м";
        }

        /// <summary>Длина куска, мм; должна быть положительной и конечной.</summary>
        public double PieceMm
        {
            get { return _pieceMm; }
            set
            {
                // The test !(value > 0) rejects zero, negatives and NaN in one check.
                if (!(value > 0) || double.IsInfinity(value)) return;
                _pieceMm = value;
                RecalcCuts();
            }
        }

        private double? _longestMm;
        private int _uncut;
        private int _cuts;

        /// <summary>Длина самого длинного выделенного, <c>null</c> — не выделено, нарисована условная труба.</summary>
        public double? LongestMm
        {
            get { return _longestMm; }
            set
            {
                _longestMm = value;
                RecalcCuts();
            }
        }

        /// <summary>Лотки и короба: Revit их не режет.</summary>
        public int UncutCount
        {
            get { return _uncut; }
            set
            {
                // A negative count is stored as 0; RecalcCuts runs so that NotifyPieces refreshes
                // HasUncut and UncutLabel.
                _uncut = Math.Max(0, value);
                RecalcCuts();
            }
        }

        public int Cuts { get { return _cuts; } }
        public bool NoCuts { get { return _cuts == 0; } }
        public bool HasCuts { get { return _cuts > 0; } }
        public bool HasUncut { get { return _uncut > 0; } }
        public string UncutLabel { get { return "лотки и короба пропустит: " + _uncut; } }
        public string PieceLabel { get { return "шаг " + Format(_pieceMm) + " мм от начала"; } }

        public PointCollection FirstPiecePoints { get; private set; }
        public string FirstPieceText { get { return Format(_pieceMm); } }
        public double FirstCutHitLeft { get; private set; }

        /// <summary>Остаток показывается только когда он короче куска.</summary>
        public bool HasRemainder { get; private set; }
        public double RemainderLeft { get; private set; }
        public double RemainderWidth { get; private set; }
        public PointCollection RemainderPoints { get; private set; }

        /// <summary>
        /// The fraction is capped at 1, so a piece longer than the scene ends at the pipe's right
        /// edge.
        /// </summary>
        private double CutX(double mm)
        {
            // Не дальше правого края трубы.
            return PipeX0 + (PipeX1 - PipeX0) * Math.Min(1d, mm / _sceneMm);
        }

        private void RecalcCuts()
        {
            // The length is floored at 1 mm, which keeps the divisions in CutX and the mark ratios
            // away from zero.
            _sceneMm = _longestMm ?? SceneLengthMm;
            if (_sceneMm < 1d) _sceneMm = 1d;

            // A cut is added while more than a piece plus 0.1% remains. Trace: for 16500/6000
            // there are 2 cuts and 4500 remains; for 12000/6000 there is 1 cut, because the
            // remaining 6000 is not over 6006, so no zero-length piece is made. The count is
            // capped at 100000.
            int cuts = 0;
            while (_sceneMm - _pieceMm * cuts > _pieceMm * 1.001 && cuts < 100000) cuts++;
            _cuts = cuts;

            CutMarks.Clear();
            int drawn = Math.Min(cuts, MaxDrawnCuts);
            for (int i = 1; i <= drawn; i++)
            {
                // Up to 40 marks are placed to scale; beyond that, 40 marks are evenly spaced at i
                // / 41 and only show that there are many cuts.
                double ratio = cuts <= MaxDrawnCuts ? _pieceMm * i / _sceneMm : (double)i / (drawn + 1);
                CutMarks.Add(PipeX0 + (PipeX1 - PipeX0) * ratio);
            }

            double pieceRight = CutX(_pieceMm);
            FirstPiecePoints = Pair(PipeX0, 70d, pieceRight, 70d);
            // A 12 px hit area is centred on the first piece's end and kept inside the pipe.
            FirstCutHitLeft = Math.Max(PipeX0, Math.Min(PipeX1 - 12d, pieceRight - 6d));

            double remainder = _sceneMm - _pieceMm * cuts;
            // The remainder is shown only when the marks are to scale and it is shorter than a
            // piece; in the 12000/6000 case it equals the piece, so it is hidden.
            HasRemainder = cuts > 0 && cuts <= MaxDrawnCuts && remainder < _pieceMm * 0.999;
            // Without to-scale marks the remainder segment spans the whole pipe from PipeX0,
            // though HasRemainder is false then.
            double rightmostCut = cuts > 0 && cuts <= MaxDrawnCuts ? CutMarks[CutMarks.Count - 1] : PipeX0;
            RemainderLeft = rightmostCut;
            RemainderWidth = Math.Max(0, PipeX1 - rightmostCut);
            RemainderPoints = Pair(rightmostCut, 85d, PipeX1, 85d);
            RemainderText = Format(Math.Round(remainder));

            // The conditional-pipe text states the SceneLengthMm value in metres.
            if (cuts == 0)
                PieceNote = "не длиннее куска: резать нечего";
            else
                PieceNote = !_longestMm.HasValue
                    ? "условная труба 16,5 м, резов: " + cuts
                    : "самый длинный " + Format(Math.Round(_sceneMm / 1000d, 1)) + " м, резов: " + cuts;

            NotifyPieces();
        }

        /// <summary>
        /// Needs no Begin call. The x position maps to millimetres along the scene in 50 mm steps;
        /// with a 16500 mm scene, x = 120 gives 100 / 200 × 16500 = 8250.
        /// </summary>
        public void DragCut(double x)
        {
            // Шаг 50 мм и не тоньше.
            double sceneMm = Math.Round((x - PipeX0) / (PipeX1 - PipeX0) * _sceneMm / 50d) * 50d;
            if (sceneMm < 50d) sceneMm = 50d;
            // Dragging onto the current piece length raises no event.
            if (Math.Abs(sceneMm - _pieceMm) < 1d) return;

            Edit(sceneMm);
        }

        private void NotifyPieces()
        {
            Notify("PieceLabel");
            Notify("PieceNote");
            Notify("Cuts");
            Notify("NoCuts");
            Notify("HasCuts");
            Notify("HasUncut");
            Notify("UncutLabel");
            Notify("FirstPiecePoints");
            Notify("FirstPieceText");
            Notify("FirstCutHitLeft");
            Notify("HasRemainder");
            Notify("RemainderLeft");
            Notify("RemainderWidth");
            Notify("RemainderPoints");
            Notify("RemainderText");
        }

        public double AngleDeg
        {
            get { return _angleDeg; }
            set
            {
                if (double.IsNaN(value) || double.IsInfinity(value)) return;
                _angleDeg = value;
                RecalcRotate();
            }
        }

        public double Angle
        {
            get { return _angleDeg; }
            // The getter reads state, but the setter only raises Edited; RecalcRotate later
            // notifies Angle so that a binding reads back the accepted value.
            set { Edit(value); }
        }

        public int PointElements
        {
            get { return _pointElements; }
            // Notifies directly, since no drawing depends on this count.
            set { _pointElements = Math.Max(0, value); Notify("PointElements"); Notify("HasPointElements"); }
        }

        public bool HasPointElements { get { return _pointElements > 0; } }

        public double RotationAngle { get { return _angleDeg; } }

        /// <summary>
        /// C# % keeps the sign: 370 gives 10, −370 gives −10, and 720 gives 0.
        /// </summary>
        private double EffectiveAngle { get { return _angleDeg % 360d; } }
        public bool IsZeroAngle { get { return Math.Abs(EffectiveAngle) < 0.5; } }

        public bool ShowArc { get { return !IsZeroAngle; } }

        public string AngleLabel
        {
            get
            {
                if (IsZeroAngle) return "угол 0: поворачивать нечего";
                // The label shows the raw angle, so 370 reads as 370° while the arc shows 10°.
                return Format(_angleDeg) + "°";
            }
        }

        public Point ArcEnd { get; private set; }
        public bool ArcLarge { get; private set; }
        public SweepDirection ArcSweep { get; private set; }
        /// <summary>0° смотрит вверх, угол растет по часовой стрелке с экранной осью Y вниз.</summary>
        public double ArrowAngle { get; private set; }

        private void RecalcRotate()
        {
            double deg = EffectiveAngle;
            // EffectiveAngle is already within ±360; the clamp to ±359 keeps a near-full turn from
            // putting the arc end on its start point.
            double clamped = Math.Max(-359d, Math.Min(359d, deg));
            double rad = clamped * Math.PI / 180d;

            // The angle is measured from straight up, clockwise: 90° gives (166, 80) to the right
            // of the centre, and −90° gives (74, 80).
            ArcEnd = new Point(
                RotateCenterX + ArcRadius * Math.Sin(rad),
                RotateCenterY - ArcRadius * Math.Cos(rad));
            ArcLarge = Math.Abs(clamped) > 180d;
            ArcSweep = clamped >= 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise;
            // A negative angle gets 180 added, so −90 gives 90, the same as +90.
            ArrowAngle = clamped >= 0 ? clamped : clamped + 180d;

            Notify("RotationAngle");
            Notify("Angle");
            Notify("IsZeroAngle");
            Notify("ShowArc");
            Notify("AngleLabel");
            Notify("ArcEnd");
            Notify("ArcLarge");
            Notify("ArcSweep");
            Notify("ArrowAngle");
        }

        /// <summary>Точка на схеме в градусы.</summary>
        public double PointToDeg(double x, double y)
        {
            double dx = x - RotateCenterX;
            double dy = y - RotateCenterY;
            if (Math.Abs(dx) < 0.001 && Math.Abs(dy) < 0.001) return _angleDeg;   // точно на центре: угол не меняем.
            // Atan2(dx, −dy) gives 0 straight up and 90 to the right, in the range −180 to 180;
            // the point (166, 80) gives 90.
            return Math.Atan2(dx, -dy) * 180d / Math.PI;
        }

        private double _rotateStartAngle;
        private double _rotateStartMouse;
        private bool _rotating;

        public void BeginRotate(double x, double y)
        {
            _rotating = true;
            // Storing both the angle and the mouse bearing makes the drag relative, so grabbing
            // anywhere on the circle causes no jump.
            _rotateStartAngle = _angleDeg;
            _rotateStartMouse = PointToDeg(x, y);
        }

        public void DragRotate(double x, double y)
        {
            if (!_rotating)
                return;
            // The dragged result is normalized, so a drag starting from 270 continues from −90.
            double ang = Normalize(_rotateStartAngle + (PointToDeg(x, y) - _rotateStartMouse));
            double snapped = Math.Round(ang / 15d) * 15d;
            // Within 3° of a multiple of 15 the angle snaps to it, otherwise it rounds to a whole
            // degree: 47 becomes 45, while 52 stays 52.
            if (Math.Abs(ang - snapped) <= 3d)
                ang = snapped;
            else
                ang = Math.Round(ang);
            if (Math.Abs(ang - _angleDeg) < 0.5)
                return;
            Edit(ang);
        }

        public void EndRotate()
        {
            // Unlike EndElevationDrag, nothing is recomputed here, because rotating freezes no
            // scale.
            _rotating = false;
        }

        public bool Rotating { get { return _rotating; } }

        private static double Normalize(double deg)
        {
            // The result lies in (−180, 180]: 190 becomes −170, and −180 becomes 180.
            deg %= 360d;
            if (deg <= -180d) deg += 360d;
            if (deg > 180d) deg -= 360d;
            return deg;
        }

        private static PointCollection Pair(double x1, double y1, double x2, double y2)
        {
            var points = new PointCollection();
            points.Add(new Point(x1, y1));
            points.Add(new Point(x2, y2));
            return points;
        }

        /// <summary>Без "-0".</summary>
        internal static string Format(double value)
        {
            // The comparison is true for −0 as well, which is replaced with +0 before formatting.
            return (value == 0 ? 0d : value).ToString("0.#", CultureInfo.CurrentCulture);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify([CallerMemberName] string name = null)
        {
            // The handlers are copied to a local for the same reason as in Edit.
            var handlers = PropertyChanged;
            if (handlers != null)
                handlers(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>Прямоугольник после сдвига, со старой позицией и решением о стрелке.</summary>
    public class AlignSchemeItem
    {
        /// <summary>
        /// wasCy is the rectangle's current centre and newCy is the target line; every item moves
        /// to the same line.
        /// </summary>
        public AlignSchemeItem(double centerX, double w, double h, double wasCy, double newCy, bool onTarget)
        {
            CenterX = centerX;
            Left = centerX - w / 2d;
            W = w;
            H = h;
            // A square is drawn as a circle, and any other rectangle gets 2 px corners.
            Radius = Math.Abs(w - h) < 0.01 ? w / 2d : 2d;
            WasTop = wasCy - h / 2d;
            NewTop = newCy - h / 2d;
            OnTarget = onTarget;

            bool up = newCy < wasCy;
            int sign = up ? -1 : 1;
            // Trace: with h = 20, an arrow appears only for a shift of 28 px or more.
            bool arrow = !onTarget && Math.Abs(newCy - wasCy) >= h + 8d;   // дельта-стрелки там, где уже все ясно, только мусорили бы схему
            ArrowUp = arrow && up;
            ArrowDown = arrow && !up;
            // The arrow runs from the old rectangle's edge that faces the move to the new
            // rectangle's near edge: moving up from 51 to 20 with h = 20 gives LineY1 = 41 and
            // TipY = 30.
            LineY1 = wasCy + sign * h / 2d;
            TipY = newCy - sign * h / 2d;
        }

        public double CenterX { get; }
        public double Left { get; }
        public double W { get; }
        public double H { get; }
        public double Radius { get; }
        public double WasTop { get; }
        public double NewTop { get; }
        public bool OnTarget { get; }
        public bool ShowNew { get { return !OnTarget; } }
        public bool ArrowUp { get; }
        public bool ArrowDown { get; }
        public bool ShowArrow { get { return ArrowUp || ArrowDown; } }
        public double LineY1 { get; }
        public double TipY { get; }
    }

    /// <summary>
    /// Passes the delegates unchanged to the base command.
    /// </summary>
    public class RelayCommand : global::AlraDex.Core.Views.RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute) { }
    }
}
