using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using App.Layout;
using App.Strings;

#pragma warning disable
namespace AlraDex.Mep.Views
{
    public class MepToolsWindow : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector
    {
        private readonly PipeToolViewModel _vm;
        private bool _contentLoaded;
        [DebuggerNonUserCode()]
        [GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            global::System.Uri resourceLocater = new global::System.Uri(StringTable.GetString17(), global::System.UriKind.Relative);
            global::System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        public MepToolsWindow(global::Autodesk.Revit.UI.UIDocument uidoc, TileOperation tool)
        {
            global::AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
            InitializeComponent();
            _vm = new PipeToolViewModel(uidoc, tool) { OwnerWindow = this };
            this.DataContext = _vm;
            _vm.Refresh();
            try
            {
                Icon = global::Layout.CommandIcons.GetToolIcon(tool, 32);
            }
            catch { /* icon is cosmetic */ }
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            global::AlraDex.Core.Themes.ThemeManager.TitleBar(this);
        }

        [DebuggerNonUserCode()]
        [GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
        internal global::System.Delegate _CreateDelegate(global::System.Type delegateType, string handler)
        {
            return global::System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        /// <summary>
        /// IComponentConnector.Connect
        /// </summary>
        [DebuggerNonUserCode()]
        [GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            _contentLoaded = true;
        }
    }
}
namespace App.Layout
{
    /// <summary>
    /// Diagram state for the align, split and rotate tools. Sizes are
    /// kept in millimetres.
    ///
    /// Align: the elements move from where they are to the elevation line.
    /// Split: the pipe is laid in pieces of the chosen size, with what is
    ///   left over on the end.
    /// </summary>
    public sealed class SchemeModel : INotifyPropertyChanged
    {
        private readonly TileOperation _tool;

        public const double BandTop = 26d;
        public const double BandBottom = 128d;
        public const double ZeroY = 77d;
        private const double HalfBand = 51d;
        public const double MinHalfMm = 1500d;
        private const double FitShare = 0.85;

        private double _elevationMm;
        private bool _elevDragging;
        private double _dragStartY;
        private double _dragStartMm;

        public const double PipeX0 = 20d;
        public const double PipeX1 = 220d;
        public const double SceneLengthMm = 16500d;
        public const int MaxDrawnCuts = 40;

        private double? _longestMm;
        private int _uncut;
        private int _cuts;

        public const double RotateCenterX = 120d;
        public const double RotateCenterY = 80d;
        private const double ArcRadius = 46d;

        private int _pointElements;
        private double _rotateStartAngle;
        private double _rotateStartMouse;
        private bool _rotating;

        private double _halfMm = 1500d;
        private double _pieceMm = 6000d;
        private double _sceneMm = 16500d;
        private double _angleDeg = 90d;

        private static readonly (double, double, double, double)[] Samples =
        {
            (76d, -26d, 20d, 20d),
            (120d, 24d, 28d, 16d),
            (164d, -15d, 20d, 20d)
        };

        public SchemeModel(TileOperation tool) { _tool = tool; UpdateElevation(); UpdatePieces(); UpdateArc(); }

        public bool IsAlign
        {
            get
            {
                return _tool == TileOperation.Align;
            }
        }
        public bool IsSplit
        {
            get
            {
                return _tool == TileOperation.Split;
            }
        }
        public bool IsRotate
        {
            get
            {
                return _tool == TileOperation.Rotate;
            }
        }

        public string Caption
        {
            get
            {
                if (_tool == TileOperation.Split)
                {
                    return StringTable.GetString18();
                }
                if (_tool == TileOperation.Rotate)
                {
                    return StringTable.GetString19();
                }
                return StringTable.GetString20();
            }
        }


        public event Action<double> Edited;
        private void RaiseEdited(double value) => Edited?.Invoke(value);

        public double ElevationMm
        {
            get { return _elevationMm; }
            set
            {
                if (double.IsNaN(value) || double.IsInfinity(value)) return;
                _elevationMm = value;
                UpdateElevation();
            }
        }

        // ---- Align -------------------------------------------------------
        public double HalfScaleMm
        {
            get
            {
                return _halfMm;
            }
        }

        public double ElevationLineTop { get; private set; } = ZeroY;

        public ObservableCollection<AlignItem> AlignItems { get; } = new ObservableCollection<AlignItem>();

        public double ZeroLineTop
        {
            get
            {
                return ZeroY;
            }
        }

        public double ElevationHitTop
        {
            get
            {
                return ElevationLineTop - 7d;
            }
        }

        public string ElevationLabel
        {
            get
            {
                return FormatElevation(_elevationMm);
            }
        }

        public bool ElevationOffScale { get; private set; }

        public static double NiceScale(double elevationMm)
        {
            double width = Math.Abs(elevationMm) / FitShare;
            if (width <= MinHalfMm)
            {
                return MinHalfMm;
            }
            double udem = Math.Pow(10d, Math.Floor(Math.Log10(width)));
            foreach (double value in new[] { 1, 1.5, 2, 2.5, 3, 4, 5, 6, 8, 10 })
            {
                if (value * udem >= width)
                {
                    return value * udem;
                }
            }
            return 10d * udem;
        }

        private double ElevationToTop(double elevationMm)
        {
            return ZeroY - elevationMm / _halfMm * HalfBand;
        }

        private void UpdateElevation()
        {
            if (!_elevDragging)
            {
                _halfMm = NiceScale(_elevationMm);
            }
            double top = ElevationToTop(_elevationMm);
            ElevationOffScale = ((top < 25.99d) || (top > 128.01d));
            ElevationLineTop = Math.Max(BandTop, Math.Min(BandBottom, top));

            AlignItems.Clear();
            foreach ((double, double, double, double) tuple in Samples)
            {
                double value = ZeroY + tuple.Item2;
                AlignItems.Add(new AlignItem(tuple.Item1, tuple.Item3, tuple.Item4, value, ElevationLineTop, Math.Abs(value - ElevationLineTop) < 1d));
            }

            OnPropertyChanged(StringTable.GetString21());
            OnPropertyChanged(StringTable.GetString22());
            OnPropertyChanged(StringTable.GetString23());
            OnPropertyChanged(StringTable.GetString24());
            OnPropertyChanged(StringTable.GetString25());
        }

        public void BeginElevationDrag(double y)
        {
            _elevDragging = true;
            _dragStartY = y;
            _dragStartMm = _elevationMm;
        }

        public void DragElevation(double y)
        {
            if (!_elevDragging)
            {
                return;
            }
            double startTop = ElevationToTop(_dragStartMm);
            double top = Math.Max(BandTop, Math.Min(BandBottom, startTop + (y - _dragStartY)));
            double raw = (ZeroY - top) / HalfBand * _halfMm;
            double increment = SnapStep(_halfMm);
            double snapped = Math.Round(raw / increment) * increment;
            if (Math.Abs(snapped - _elevationMm) >= increment / 2d)
            {
                RaiseEdited(snapped);
            }
        }

        public void EndElevationDrag()
        {
            if (!_elevDragging)
            {
                return;
            }
            _elevDragging = false;
            UpdateElevation();
        }

        public bool ElevationDragging
        {
            get
            {
                return _elevDragging;
            }
        }

        public static double SnapStep(double halfMm)
        {
            double raw = halfMm / 100d;
            double udem = Math.Pow(10d, Math.Floor(Math.Log10(raw)));
            foreach (int value in new[] { 1, 2, 5, 10 })
            {
                if (value * udem >= raw)
                {
                    return value * udem;
                }
            }
            return 10d * udem;
        }

        public static string FormatElevation(double elevationMm)
        {
            if (Math.Abs(elevationMm) < 100000d)
            {
                return FormatNumber(Math.Round(elevationMm, 1)) + StringTable.GetString26();
            }
            double m = elevationMm / 1000d;
            return ((Math.Abs(m) < 100000d ? FormatNumber(Math.Round(m, 1)) : m.ToString(StringTable.GetString27(), CultureInfo.CurrentCulture)) + StringTable.GetString28());
        }

        // ---- the segmented pipe ------------------------------------------

        public double PieceMm
        {
            get { return _pieceMm; }
            set
            {
                if (!(value > 0) || double.IsInfinity(value)) return;
                _pieceMm = value;
                UpdatePieces();
            }
        }

        public double? LongestMm
        {
            get { return _longestMm; }
            set { _longestMm = value; UpdatePieces(); }
        }

        public int UncutCount
        {
            get { return _uncut; }
            set { _uncut = Math.Max(0, value); UpdatePieces(); }
        }
        public int Cuts
        {
            get
            {
                return _cuts;
            }
        }

        public bool NoCuts
        {
            get
            {
                return _cuts == 0;
            }
        }
        public bool HasCuts
        {
            get
            {
                return _cuts > 0;
            }
        }

        public bool HasUncut
        {
            get
            {
                return _uncut > 0;
            }
        }

        public string UncutLabel
        {
            get
            {
                return StringTable.GetString29() + _uncut.ToString();
            }
        }

        public string PieceLabel
        {
            get
            {
                return StringTable.GetString30() + FormatNumber(_pieceMm) + StringTable.GetString31();
            }
        }

        public ObservableCollection<double> CutMarks { get; } = new ObservableCollection<double>();

        public string PieceNote { get; private set; } = string.Empty;

        public string RemainderText { get; private set; } = string.Empty;

        public PointCollection FirstPiecePoints { get; private set; }

        public string FirstPieceText
        {
            get
            {
                return FormatNumber(_pieceMm);
            }
        }
        public double FirstCutHitLeft { get; private set; }

        public bool HasRemainder { get; private set; }
        public double RemainderLeft { get; private set; }
        public double RemainderWidth { get; private set; }
        public PointCollection RemainderPoints { get; private set; }

        private double PieceToX(double lengthMm)
        {
            return PipeX0 + 200d * Math.Min(1d, lengthMm / _sceneMm);  //Main pipe x0 = 20, x1 = 220
        }

        private void UpdatePieces()
        {
            _sceneMm = _longestMm ?? SceneLengthMm;
            if (_sceneMm < 1)
            {
                _sceneMm = 1;
            }

            int cuts = 0;
            while ((_sceneMm - _pieceMm * cuts > _pieceMm * 1.001) && cuts < 100000)
            {
                cuts++;
            }
            _cuts = cuts;

            CutMarks.Clear();
            int drawn = Math.Min(cuts, MaxDrawnCuts);
            for (int j = 1; j <= drawn; j++)
            {
                double frac = (cuts <= MaxDrawnCuts) ? (_pieceMm * j / _sceneMm) : (j / (double)(drawn + 1));
                CutMarks.Add(PipeX0 + 200d * frac);
            }

            double firstUsed = PieceToX(_pieceMm);
            FirstPiecePoints = Line(20d, 70d, firstUsed, 70d);
            FirstCutHitLeft = Math.Max(20d, Math.Min(208d, firstUsed - 6d));

            double remainder = _sceneMm - _pieceMm * cuts;
            HasRemainder = (cuts > 0 && cuts <= MaxDrawnCuts && remainder < _pieceMm * 0.999);
            double rule = (cuts > 0 && cuts <= MaxDrawnCuts) ? CutMarks[CutMarks.Count - 1] : 20d;
            RemainderLeft = rule;
            RemainderWidth = Math.Max(0d, 220d - rule);
            RemainderPoints = Line(rule, 85d, 220d, 85d);

            RemainderText = FormatNumber(Math.Round(remainder));

            if (cuts == 0)
            {
                PieceNote = StringTable.GetString32();
            }
            else
            {
                PieceNote = _longestMm.HasValue ? (StringTable.GetString33() + FormatNumber(Math.Round(_sceneMm / 1000d, 1)) + StringTable.GetString34() + cuts.ToString()) : (StringTable.GetString35() + cuts.ToString());
            }

            foreach (string name in new[] { StringTable.GetString36(), StringTable.GetString37(), StringTable.GetString38(), StringTable.GetString39(), StringTable.GetString40(), StringTable.GetString41(), StringTable.GetString42(), StringTable.GetString43(), StringTable.GetString44(), StringTable.GetString45(), StringTable.GetString46(), StringTable.GetString47(), StringTable.GetString48(), StringTable.GetString49(), StringTable.GetString50() })
            {
                OnPropertyChanged(name);
            }
        }

        public void SetPieceFromX(double x)
        {
            double mm = Math.Round((x - 20d) / 200d * _sceneMm / 50d) * 50d;
            if (mm < 50d)
            {
                mm = 50d;
            }
            if (Math.Abs(mm - _pieceMm) < 1d)
            {
                return;
            }
            RaiseEdited(mm);
        }

        // ---- Rotate ------------------------------------------------------

        public double AngleDeg
        {
            get { return _angleDeg; }
            set
            {
                if (double.IsNaN(value) || double.IsInfinity(value)) return;
                _angleDeg = value;
                UpdateArc();
            }
        }
        public double Angle
        {
            get
            {
                return _angleDeg;
            }
            set
            {
                RaiseEdited(value);
            }
        }
        public int PointElements
        {
            get
            {
                return _pointElements;
            }
            set
            {
                _pointElements = Math.Max(0, value);
                OnPropertyChanged(StringTable.GetString51());
                OnPropertyChanged(StringTable.GetString52());
            }
        }
        public bool HasPointElements
        {
            get
            {
                return _pointElements > 0;
            }
        }

        public double RotationAngle
        {
            get
            {
                return _angleDeg;
            }
        }

        /// <summary>The angle reduced modulo a full turn.</summary>
        private double EffectiveAngle
        {
            get
            {
                return _angleDeg % 360d;
            }
        }

        public bool IsZeroAngle
        {
            get
            {
                return Math.Abs(EffectiveAngle) < 0.5d;
            }
        }
        public bool ShowArc
        {
            get
            {
                return !IsZeroAngle;
            }
        }

        public string AngleLabel
        {
            get
            {
                return IsZeroAngle ? StringTable.GetString54() : FormatNumber(_angleDeg) + StringTable.GetString53();
            }
        }

        /// <summary>
        /// The end of the rotated line. At 0 it is straight up from the
        /// centre; positive angles turn it clockwise on screen.
        /// </summary>
        public Point ArcEnd { get; private set; }

        /// <summary>
        /// True when the sweep goes more than half way round - WPF needs that
        /// to know which of the two possible arcs it has been asked for.
        /// </summary>
        public bool ArcLarge { get; private set; }

        public SweepDirection ArcSweep { get; private set; }
        public double ArrowAngle { get; private set; }

        private void UpdateArc()
        {
            double t = EffectiveAngle;
            double maxAngle = Math.Max(-359d, Math.Min(359d, t));
            double radians = maxAngle * 3.141592653589793 / 180d;
            ArcEnd = new Point(120d + 46d * Math.Sin(radians), 80d - 46d * Math.Cos(radians));
            ArcLarge = Math.Abs(maxAngle) > 180d;
            ArcSweep = ((maxAngle >= 0d) ? SweepDirection.Clockwise : SweepDirection.Counterclockwise);
            ArrowAngle = ((maxAngle >= 0d) ? maxAngle : (maxAngle + 180d));
            foreach (string name in new[] { StringTable.GetString55(), StringTable.GetString56(), StringTable.GetString57(), StringTable.GetString58(), StringTable.GetString59(), StringTable.GetString60(), StringTable.GetString61(), StringTable.GetString62(), StringTable.GetString63() })
            {
                OnPropertyChanged(name);
            }
        }

        /// <summary>
        /// The compass heading of a point relative to the middle of the
        /// drawing: 0 straight up the screen, increasing clockwise.
        /// </summary>
        public double AngleFromPoint(double x, double y)
        {
            double dx = x - 120d;
            double dy = y - 80d;
            if (Math.Abs(dx) < 0.001 && Math.Abs(dy) < 0.001)
            {
                return _angleDeg;
            }
            return Math.Atan2(dx, -dy) * 180.0 / 3.141592653589793;
        }

        // ---- dragging the angle ------------------------------------------
        // The angle is relative: a drag measures how far round the mouse
        // has moved since the button went down, and adds that to the value
        // it had then. So it stays where it is left, and so does the 12
        // o'clock line the sweep is measured from.
        public void BeginRotate(double x, double y)
        {
            _rotating = true;
            _rotateStartAngle = _angleDeg;
            _rotateStartMouse = AngleFromPoint(x, y);
        }

        public void UpdateRotate(double x, double y)
        {
            if (!_rotating)
            {
                return;
            }

            // Within three degrees of a 15 degree mark the angle lands on it.
            double raw = NormalizeAngle(_rotateStartAngle + (AngleFromPoint(x, y) - _rotateStartMouse));
            double snapped = Math.Round(raw / 15d) * 15d;
            double target = (Math.Abs(raw - snapped) <= 3d) ? snapped : Math.Round(raw);
            if (Math.Abs(target - _angleDeg) < 0.5)
            {
                return;
            }
            RaiseEdited(target);
        }

        public void EndRotate()
        {
            _rotating = false;
        }

        public bool Rotating
        {
            get
            {
                return _rotating;
            }
        }

        private static double NormalizeAngle(double angle)
        {
            angle %= 360d;
            if (angle <= -180d)
            {
                angle += 360d;
            }
            if (angle > 180d)
            {
                angle -= 360d;
            }
            return angle;
        }

        private static PointCollection Line(double x1, double y1, double x2, double y2)
        {
            return new PointCollection { new Point(x1, y1), new Point(x2, y2) };
        }

        internal static string FormatNumber(double value)
        {
            return (value == 0d ? 0d : value).ToString(StringTable.GetString64(), CultureInfo.CurrentCulture);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

    }
}
namespace App.Layout
{
    public class AlignItem
    {
        public AlignItem(double centerX, double width, double height, double wasY, double newY, bool onTarget)
        {
            CenterX = centerX;
            Left = centerX - width / 2d;
            Width = width;
            Height = height;
            Radius = (Math.Abs(width - height) < 0.01 ? width / 2d : 2d);
            WasTop = wasY - height / 2d;
            NewTop = newY - height / 2d;
            OnTarget = onTarget;
            bool up = newY < wasY;
            int dir = ((!up) ? 1 : (-1));
            bool show = !onTarget && Math.Abs(newY - wasY) >= height + 8d;
            ArrowUp = show && up;
            ArrowDown = show && !up;
            LineY1 = wasY + dir * height / 2d;
            TipY = newY - dir * height / 2d;
        }

        public double CenterX { get; }
        public double Left { get; }
        public double Width { get; }
        public double Height { get; }
        public double Radius { get; }

        public double WasTop { get; }

        public double NewTop { get; }

        public bool OnTarget { get; }

        public bool ShowNew
        {
            get
            {
                return !OnTarget;
            }
        }

        public bool ArrowUp { get; }

        public bool ArrowDown { get; }

        public bool ShowArrow
        {
            get
            {
                return ArrowUp | ArrowDown;
            }
        }

        public double LineY1 { get; }

        public double TipY { get; }
    }
}
namespace App.Layout
{
    public class ToolCommand : AlraDex.Core.Views.RevitCommand
    {
        public ToolCommand(System.Action<object> execute, System.Predicate<object> canExecute = null) : base(execute, canExecute) { }
    }
}
