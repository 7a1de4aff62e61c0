/*
 * Draws a schematic building section for a plan's view range: a hatched wall column with window
 * gaps, floor slabs with break marks, shaded range bands, storey windows and doors, pipes and
 * trays, a cut mark and level lines with names. Every vertical position comes from the bound
 * SectionScale through MmToPixel. Horizontal positions are fixed pixel columns, except the room's
 * right edge, which follows the control width. OnRender draws the layers in a set order, so MEP
 * runs, cut marks and levels sit on top of slabs and bands. Hovering left of the wall near a level
 * line shows that level as a tooltip; anywhere else a general note is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LevelEditing;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;

namespace AlraDex.ViewRange.Views
{
    public sealed class SectionScheme : FrameworkElement
    {
        /// <summary>
        /// Registered with AffectsRender, so assigning a new SectionScale triggers OnRender. The
        /// default is null, and then only the transparent background is drawn.
        /// </summary>
        public static readonly DependencyProperty FrameProperty =
            DependencyProperty.Register(UiStrings.H(), typeof(SectionScale), typeof(SectionScheme),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Pixel columns for pipes, between the door and the tray columns. Only as many pipe runs
        /// as there are entries are drawn; DrawMeps skips any further pipes.
        /// </summary>
        private static readonly double[] PipeX = { 119, 130 };

        public const string Note = "Разрез условный: уровни и плиты по модели, окно, дверь, трубы и лоток типовые";

        public const string CeilingNote = "Разрез условный: уровни и плиты по модели, окно и дверь типовые. Что попадёт на план потолка, видно на самом виде";

        /// <summary>
        /// Fixed x columns in device-independent pixels from the left edge. Level lines run from 0
        /// to WallLeft, and that strip is also the only area that answers level tooltips.
        /// </summary>
        private const double WallLeft = 66;
        private const double WallRight = 78;
        private const double DoorLeft = 90;
        private const double DoorRight = 110;
        private const double TrayLeft = 136;
        private const double TrayRight = 148;
        /// <summary>
        /// Widest a level name may be at font size 10 before Fit and Trim shorten it.
        /// </summary>
        private const double NameWidth = 48;

        /// <summary>
        /// Minimum vertical distance in pixels between two labelled level lines. A line closer than
        /// this to an already labelled one is drawn without a name.
        /// </summary>
        private const double NameGap = 14;

        public SectionScale Frame
        {
            get => (SectionScale)GetValue(FrameProperty);
            set => SetValue(FrameProperty, value);
        }

        public SectionScheme()
        {
            ToolTip = UiStrings.E();
            // The theme subscription exists only between Loaded and Unloaded, so the ThemeManager
            // event holds no reference to the control while it is out of the tree.
            Loaded += delegate { ThemeManager.ThemeChanged += OnTheme; };
            Unloaded += delegate { ThemeManager.ThemeChanged -= OnTheme; };
        }

        private void OnTheme(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// The room ends 50 px before the control's right side, but never before 154, so it still
        /// reaches past the tray column (148) on a narrow control. Width 300 gives 250; width 180
        /// gives 154.
        /// </summary>
        private double RoomRight => Math.Max(154, ActualWidth - 50);

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Falls back to the frame's note when no level line is near the pointer. Assigning
            // only on a real change avoids resetting an open tooltip on every mouse move.
            string tip = LevelTip(e.GetPosition(this)) ?? NoteFor(Frame);
            if (!Equals(ToolTip, tip))
            {
                ToolTip = tip;
            }
        }

        private static string NoteFor(SectionScale frame)
        {
            // With no frame, or when the frame shows the seen range, this picks the same string
            // the constructor uses; otherwise it picks the other one.
            return frame == null || frame.ShowsSeen ? UiStrings.E() : UiStrings.e();
        }

        private string LevelTip(System.Windows.Point at)
        {
            SectionScale frame = Frame;
            if (frame == null || at.X > WallLeft)
            {
                return null;
            }

            // Keeps the level line nearest the pointer vertically, within 8 px. OrderBy is stable,
            // so on a tie the earlier level in frame.Levels wins. Lines at y=100 and y=106 with
            // the pointer at 104 give distances 4 and 2, so the second line is chosen.
            var hit = (from row in frame.Levels
                       select new { Level = row, Distance = Math.Abs(frame.MmToPixel(row.ElevationMm) - at.Y) })
                .Where(vertex => vertex.Distance <= 8)
                .OrderBy(vertex => vertex.Distance)
                .FirstOrDefault();
            if (hit == null)
            {
                return null;
            }

            LevelInfo level = hit.Level;
            // Joins the name and the signed elevation; only the view's own level gets the extra
            // suffix.
            return level.Name + UiStrings.F() + Signed(level.ElevationMm) + UiStrings.f() + (level.IsView ? UiStrings.G() : string.Empty);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth;
            double h = ActualHeight;

            // Filling the whole area with a transparent brush makes the element hit-testable
            // everywhere, so it gets mouse moves for tooltips even before Frame is set.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

            SectionScale frame = Frame;
            if (frame == null || w < 1 || h < 1)
            {
                return;
            }

            SchemeInk ink = SchemeInk.For(this);

            // The wall runs 4 px past the top and bottom, and slabs may stick out by 2 px. This
            // clip keeps all of it inside the bounds, and it is popped after the last layer.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));

            DrawWall(dc, ink, frame, h);
            DrawSlabs(dc, ink, frame);
            DrawRanges(dc, ink, frame);
            foreach (StoreyInfo storey in frame.Storeys)
            {
                DrawStorey(dc, ink, frame, storey);
            }

            DrawMeps(dc, ink, frame);
            DrawCutMarks(dc, ink, frame);
            DrawLevels(dc, ink, frame);
            dc.Pop();
        }

        private void DrawRanges(DrawingContext dc, SchemeInk ink, SectionScale frame)
        {
            // Bands are drawn only when the frame shows the seen range.
            if (!frame.ShowsSeen)
            {
                return;
            }

            double from = WallRight;
            double to = RoomRight;

            // A null Bottom fails the pattern. A negative one shades the span between Bottom and
            // elevation 0.
            if (frame.Bottom is < 0)
            {
                Band(dc, ink.Of(SchemeRole.Underground), frame, (double)frame.Bottom, 0, from, to);
            }

            double? top = frame.ViewStorey?.CeilingMm;
            // Shades the part of the range above the view storey's ceiling. It is skipped when
            // there is no view storey or when Top does not exceed the ceiling.
            if (frame.Top is { } cut && top is { } c && cut > c)
            {
                Band(dc, ink.Of(SchemeRole.ViewRangeTop), frame, c, cut, from, to);
            }

            // When Depth lies below Bottom, the span between them gets a diagonal hatch instead of
            // a fill.
            if (frame.Bottom is { } dip && frame.Depth is { } deep && deep < dip)
            {
                Rect rect = new Rect(new System.Windows.Point(from, frame.MmToPixel(dip)),
                    new System.Windows.Point(to, frame.MmToPixel(deep)));

                if (rect.Height >= 1)
                {
                    dc.PushClip(new RectangleGeometry(rect));
                    Pen pen = ink.Pen(SchemeRole.Sublevel, 0.75);
                    for (double x = rect.Left - rect.Height; x < rect.Right; x += 8)
                    {
                        dc.DrawLine(pen, new System.Windows.Point(x, rect.Bottom), new System.Windows.Point(x + rect.Height, rect.Top));
                    }

                    dc.Pop();
                }
            }
        }

        /// <summary>
        /// Builds the rectangle from two points, so the order of the elevations does not matter. It
        /// is drawn at 30% opacity, and bands thinner than half a pixel are skipped.
        /// </summary>
        private static void Band(DrawingContext dc, System.Windows.Media.Brush brush, SectionScale frame, double fromMm, double toMm, double left, double right)
        {
            Rect rect = new Rect(new System.Windows.Point(left, frame.MmToPixel(fromMm)),
                new System.Windows.Point(right, frame.MmToPixel(toMm)));
            if (rect.Height < 0.5)
            {
                return;
            }

            dc.PushOpacity(0.3);
            dc.DrawRectangle(brush, null, rect);
            dc.Pop();
        }

        private static void DrawWall(DrawingContext dc, SchemeInk ink, SectionScale frame, double h)
        {
            List<LevelInfo> levels = frame.FilterLevels();
            // The roof is the last level from FilterLevels, unless it is the view's own level or a
            // storey level sits more than 1 mm above it. Without a roof the wall starts 4 px above
            // the top edge.
            LevelInfo roof = levels.Count > 0 && !levels[levels.Count - 1].IsView ? levels[levels.Count - 1] : null;
            if (roof != null && frame.Levels.Any(row => row.Story && row.ElevationMm > roof.ElevationMm + 1))
            {
                roof = null;
            }

            double foot = roof != null ? frame.MmToPixel(roof.ElevationMm) : -4;
            Rect column = new Rect(new System.Windows.Point(WallLeft, foot), new System.Windows.Point(WallRight, h + 4));
            // Skips the wall when the roof maps at or below the bottom edge and the column
            // collapses.
            if (column.Height < 1)
            {
                return;
            }

            Geometry wall = new RectangleGeometry(column);
            foreach (StoreyInfo storey in frame.Storeys.Where(big => big.HasWindow))
            {
                // Each window gap is 1 px wider than the wall on both sides, so the exclusion cuts
                // clean through the hatch.
                Rect gap = new Rect(new System.Windows.Point(WallLeft - 1, frame.MmToPixel(storey.HeadMm)), new System.Windows.Point(WallRight + 1, frame.MmToPixel(storey.SillMm)));
                wall = new CombinedGeometry(GeometryCombineMode.Exclude, wall, new RectangleGeometry(gap));
            }

            SchemeDraw.Hatch(dc, ink, wall, SchemeRole.Wall, 4);
        }

        private void DrawSlabs(DrawingContext dc, SchemeInk ink, SectionScale frame)
        {
            double roomRight = RoomRight;
            // Each filtered level gets a 220 mm slab under its elevation, running from the wall to
            // 3 px short of the room edge.
            foreach (LevelInfo level in frame.FilterLevels())
            {
                double top = frame.MmToPixel(level.ElevationMm);
                double bottom = frame.MmToPixel(level.ElevationMm - 220);
                Rect slab = new Rect(new System.Windows.Point(WallRight, top), new System.Windows.Point(roomRight - 3, bottom));
                // Slabs lying wholly more than 2 px outside the control are skipped.
                if (slab.Bottom < -2 || slab.Top > ActualHeight + 2)
                {
                    continue;
                }

                // At small scales a slab can shrink below a pixel. Raising it to 1.5 px keeps it
                // visible: if 220 mm maps to 1 px, it is drawn 1.5 px tall.
                if (slab.Height < 1.5)
                {
                    slab.Height = 1.5;
                }

                SchemeDraw.Hatch(dc, ink, slab, SchemeRole.Wall, 4);
                Break(dc, ink.Pen(SchemeRole.Section, 1), roomRight - 3, slab.Top - 3, slab.Bottom + 3);
            }
        }

        private static void Break(DrawingContext dc, System.Windows.Media.Pen pen, double x, double top, double bottom)
        {
            double middle = (top + bottom) / 2;
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext csx = geometry.Open())
            {
                csx.BeginFigure(new System.Windows.Point(x, top), false, false);
                csx.LineTo(new System.Windows.Point(x, middle - 3), true, false);
                csx.LineTo(new System.Windows.Point(x + 3, middle - 1.5), true, false);
                csx.LineTo(new System.Windows.Point(x - 3, middle + 1.5), true, false);
                csx.LineTo(new System.Windows.Point(x, middle + 3), true, false);
                csx.LineTo(new System.Windows.Point(x, bottom), true, false);
            }

            geometry.Freeze();
            dc.DrawGeometry(null, pen, geometry);
        }

        private static void DrawStorey(DrawingContext dc, SchemeInk ink, SectionScale frame, StoreyInfo storey)
        {
            // A window is a 4 px rectangle centred in the wall with a centre line, in a thicker
            // highlight pen when WindowCut. A door spans head to floor between the door columns.
            SchemeRole colour = storey.IsView ? SchemeRole.Section : SchemeRole.Sublevel;

            if (storey.HasWindow)
            {
                double head = frame.MmToPixel(storey.HeadMm);
                double sill = frame.MmToPixel(storey.SillMm);
                SchemeRole me = storey.WindowCut ? SchemeRole.Window : colour;
                System.Windows.Media.Pen pen = ink.Pen(me, storey.WindowCut ? 1.5 : 1);
                double where = (WallLeft + WallRight) / 2;
                dc.DrawRectangle(null, pen, new Rect(new System.Windows.Point(where - 2, head), new System.Windows.Point(where + 2, sill)));
                dc.DrawLine(ink.Pen(me, 0.75), new System.Windows.Point(where, head), new System.Windows.Point(where, sill));
            }

            if (storey.HasDoor)
            {
                Rect rect = new Rect(new System.Windows.Point(DoorLeft, frame.MmToPixel(storey.HeadMm)),
                    new System.Windows.Point(DoorRight, frame.MmToPixel(storey.FloorMm)));
                SchemeDraw.Door(dc, ink, rect, true, storey.DoorCut ? SchemeSeen.Pulled : SchemeSeen.Seen);
            }
        }

        /// <summary>
        /// Pipes take the PipeX columns in order. Their radius is half the run's pixel height, at
        /// least 3: a run from y=50 to y=60 gives radius 5 centred at 55. Trays are 12 px wide at
        /// TrayLeft, at least 4 px thick, centred on the run, and they are not limited in number.
        /// </summary>
        private static void DrawMeps(DrawingContext dc, SchemeInk ink, SectionScale frame)
        {
            int pipe = 0;
            foreach (MepRun mep in frame.Meps)
            {
                double top = frame.MmToPixel(mep.TopMm);
                double bottom = frame.MmToPixel(mep.BottomMm);
                if (mep.Kind == MepKind.Pipe)
                {
                    if (pipe >= PipeX.Length)
                    {
                        continue;
                    }

                    double radius = Math.Max(3, (bottom - top) / 2);
                    SchemeDraw.Pipe(dc, ink, new System.Windows.Point(PipeX[pipe++], (top + bottom) / 2), radius, mep.Seen);
                }
                else
                {
                    double thickness = Math.Max(4, bottom - top);
                    double middle = (top + bottom) / 2;
                    SchemeDraw.Tray(dc, ink, new Rect(TrayLeft, middle - thickness / 2, 12, thickness), mep.Seen);
                }
            }
        }

        private static void DrawCutMarks(DrawingContext dc, SchemeInk ink, SectionScale frame)
        {
            if (!frame.Cut.HasValue)
            {
                return;
            }

            double y = frame.MmToPixel((double)frame.Cut);
            // The mark is skipped when the cut falls outside 0..frame.Height.
            if (y < 0 || y > frame.Height)
            {
                return;
            }

            if (frame.CutOnWall)
            {
                System.Windows.Media.Pen pen = ink.Pen(SchemeRole.Window, 1.5);
                // Short diagonal ticks 4 px apart across the wall, at x = 67, 71 and 75.
                for (double x = WallLeft + 1; x < WallRight - 2; x += 4)
                {
                    dc.DrawLine(pen, new System.Windows.Point(x, y + 3), new System.Windows.Point(x + 4, y - 3));
                }
            }
        }

        private static void DrawLevels(DrawingContext dc, SchemeInk ink, SectionScale frame)
        {
            List<double> foot = new List<double>();
            // Sorting the bool descending puts view levels first, so they claim label space before
            // the others. Only labelled lines are recorded in foot. A view line at y=100 leaves a
            // line at y=110 unnamed, since 10 < 14.
            foreach (LevelInfo vertex in frame.Levels.OrderByDescending(row => row.IsView))
            {
                double y = frame.MmToPixel(vertex.ElevationMm);
                if (y < -1 || y > frame.Height + 1)
                {
                    continue;
                }

                SchemeRole role = vertex.IsView ? SchemeRole.ViewLevel : SchemeRole.Sublevel;
                string name = foot.Any(taken => Math.Abs(taken - y) < NameGap) ? null : Fit(ink, vertex.Name);
                if (name != null)
                {
                    foot.Add(y);
                }

                SchemeDraw.Level(dc, ink, 0, WallLeft, y, name, true, role, false);
            }
        }

        /// <summary>
        /// Returns the first variant from SplitLevelLabels that fits NameWidth at size 10; if none
        /// fits, the full name is trimmed.
        /// </summary>
        private static string Fit(SchemeInk ink, string name)
        {
            foreach (string label in SectionScale.SplitLevelLabels(name))
            {
                if (SchemeDraw.Measure(ink, label, 10).Width <= NameWidth)
                {
                    return label;
                }
            }

            return Trim(ink, name);
        }

        /// <summary>
        /// Null, empty or fitting names are returned unchanged. Otherwise characters are dropped
        /// from the end, trailing spaces are trimmed and the suffix is appended, until the result
        /// fits. If not even one character fits, only the suffix is returned.
        /// </summary>
        private static string Trim(SchemeInk ink, string name)
        {
            if (string.IsNullOrEmpty(name) || SchemeDraw.Measure(ink, name, 10).Width <= NameWidth)
            {
                return name;
            }

            for (int length = name.Length - 1; length > 0; length--)
            {
                string shortened = name.Substring(0, length).TrimEnd() + UiStrings.g();
                if (SchemeDraw.Measure(ink, shortened, 10).Width <= NameWidth)
                {
                    return shortened;
                }
            }

            return UiStrings.g();
        }

        private static string Signed(double mm)
        {
            return NumberFormat.FormatWithSign(mm);
        }
    }
}
