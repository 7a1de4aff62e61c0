/*
 * Draws a schematic vertical section of a view range frame: a hatched wall with window openings,
 * slabs, shaded range bands, storey windows and doors, pipes and trays, cut marks and level marks
 * with names. OnRender reads Frame once and runs the drawing steps in a fixed order, so later
 * layers such as levels paint over earlier ones. Every vertical position comes from frame.Y
 * applied to a millimetre value. Horizontal positions are fixed pixel columns, except the room's
 * right edge, which follows the control width. The tooltip is recomputed on mouse move, and a
 * level near the pointer on the left margin takes precedence over the general note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using LevelEditing;
using RangeFrame = AlraDex.ViewRange.ViewModels.SectionFrame;
using Storey = AlraDex.ViewRange.ViewModels.SectionStorey;
using MepKind = LevelEditing.FeedSource;
using StringTables;

namespace AlraDex.ViewRange.Views
{
    public sealed class SectionScheme : FrameworkElement
    {
        public const string Note =
            "Разрез условный: уровни и плиты по модели, окно, дверь, трубы "
          + "и лоток типовые";

        public const string CeilingNote =
            "Разрез условный: уровни и плиты по модели, окно и дверь типовые. "
          + "Что попадёт на план потолка, видно на самом виде";

        /// <summary>
        /// Fixed pixel columns shared by every drawing step; level marks occupy the margin from 0
        /// to WallLeft.
        /// </summary>
        private const double WallLeft = 66d;
        private const double WallRight = 78d;
        private const double DoorLeft = 90d;
        private const double DoorRight = 110d;
        private const double TrayLeft = 136d;
        private const double TrayRight = 148d;
        /// <summary>
        /// NameWidth is the widest a level name may measure at font size 10, and NameGap is the
        /// least vertical spacing in pixels between two drawn names.
        /// </summary>
        private const double NameWidth = 48d;
        private const double NameGap = 14d;

        /// <summary>
        /// One column per pipe, so only as many pipes are drawn as there are entries here.
        /// </summary>
        private static readonly double[] PipeX = { 119d, 130d };

        /// <summary>
        /// AffectsRender redraws the control when a different frame is assigned.
        /// </summary>
        public static readonly DependencyProperty FrameProperty =
            DependencyProperty.Register(
                "Frame", typeof(RangeFrame), typeof(SectionScheme),
                new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public RangeFrame Frame
        {
            get { return (RangeFrame)GetValue(FrameProperty); }
            set { SetValue(FrameProperty, value); }
        }

        public SectionScheme()
        {
            ToolTip = Note;
            // Subscribing on Loaded and unsubscribing on Unloaded keeps the static theme event
            // from holding the control once it leaves the visual tree.
            Loaded += (s, e) => ThemeManager.ThemeChanged += OnTheme;
            Unloaded += (s, e) => ThemeManager.ThemeChanged -= OnTheme;
        }

        void OnTheme(object sender, EventArgs e) { InvalidateVisual(); }

        /// <summary>
        /// The room's right edge sits 50 px short of the control width but never left of 154, which
        /// keeps it past the tray column ending at 148; a width of 300 gives 250, and a width of
        /// 180 gives 154.
        /// </summary>
        double RoomRight { get { return Math.Max(154d, ActualWidth - 50); } }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The comparison avoids reassigning ToolTip on every mouse move when the text is
            // unchanged.
            var note = LevelTip(e.GetPosition(this)) ?? NoteFor(Frame);
            if (!Equals(ToolTip, note)) ToolTip = note;
        }

        static string NoteFor(RangeFrame frame)
        {
            if (frame == null || frame.ShowsSeen) return Note;
            return SectionScheme.CeilingNote;
        }

        string LevelTip(System.Windows.Point at)
        {
            var frame = Frame;
            // Level tips come only from the margin left of the wall, where the level marks are
            // drawn.
            if (frame == null || at.X > WallLeft) return null;
            // Picks the level whose line is nearest the pointer within 8 px; with lines at y 100
            // and 106 and the pointer at 104, the second wins (2 against 4), and OrderBy keeps the
            // earlier level on a tie.
            var level = frame.Levels
                .Select(l => new { Level = l, Dy = Math.Abs(frame.Y(l.Mm) - at.Y) })
                .Where(l => l.Dy <= 8)
                .OrderBy(l => l.Dy)
                .FirstOrDefault();
            if (level == null) return null;
            var lv = level.Level;
            // The tip joins the name, the signed elevation and a table suffix, plus a marker when
            // this level holds the view.
            return lv.Name + " · " + Signed(lv.Mm) + StringTable.GetString11()
                + (lv.IsView ? " · здесь стоит вид" : string.Empty);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // The transparent fill makes the whole area hit-testable, so mouse moves arrive even
            // over empty parts.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
            var frame = Frame;
            if (frame == null || w < 1 || h < 1) return;
            var ink = SchemeInk.For(this);
            // The clip keeps shapes that are deliberately drawn past the edges, such as the wall
            // running to h + 4, inside the control.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));

            DrawWall(dc, ink, frame, h);
            DrawSlabs(dc, ink, frame);
            DrawRanges(dc, ink, frame);
            foreach (var storey in frame.Storeys) DrawStorey(dc, ink, frame, storey);
            DrawMeps(dc, ink, frame);
            DrawCutMarks(dc, ink, frame);
            DrawLevels(dc, ink, frame);
            dc.Pop();
        }

        void DrawRanges(DrawingContext dc, SchemeInk ink, RangeFrame frame)
        {
            // Range bands are drawn only when the frame shows what is seen.
            if (!frame.ShowsSeen) return;
            double left = WallRight;
            double right = RoomRight;
            // A negative bottom is shaded from the bottom up to 0 mm.
            if (frame.Bottom.HasValue && frame.Bottom.Value < 0)
                Band(dc, ink.Of(SchemeRole.Hint), frame,
                    frame.Bottom.Value, 0, left, right);
            double? ceiling = frame.ViewStorey?.CeilingMm;
            // A top above the view storey's ceiling is shaded from the ceiling up to the top.
            if (frame.Top.HasValue && ceiling.HasValue && frame.Top.Value > ceiling.Value)
                Band(dc, ink.Of(SchemeRole.Muted), frame,
                    ceiling.Value, frame.Top.Value, left, right);
            // When depth lies below the bottom, the space between them gets diagonal hatching
            // instead of a band.
            if (frame.Bottom.HasValue && frame.Depth.HasValue
                && frame.Depth.Value < frame.Bottom.Value)
            {
                var below = new Rect(new Point(left, frame.Y(frame.Bottom.Value)),
                    new Point(right, frame.Y(frame.Depth.Value)));
                if (below.Height >= 1)
                {
                    dc.PushClip(new RectangleGeometry(below));
                    var under = ink.Pen(SchemeRole.Body, 0.75);
                    // Each line rises by the rect's height over the same horizontal distance, and
                    // starting one height left of the rect also fills the lower left corner. With
                    // a height of 20 and a left edge of 78, the first line runs from x 58 at the
                    // bottom to x 78 at the top, and later lines follow every 8 px.
                    for (double x = below.Left - below.Height; x < below.Right; x += 8)
                        dc.DrawLine(under, new Point(x, below.Bottom),
                            new Point(x + below.Height, below.Top));
                    dc.Pop();
                }
            }
        }

        static void Band(DrawingContext dc, Brush brush, RangeFrame frame,
            double fromMm, double toMm, double left, double right)
        {
            var r = new Rect(new Point(left, frame.Y(fromMm)),
                new Point(right, frame.Y(toMm)));
            // Bands thinner than half a pixel are skipped, and the rest are painted at 30%
            // opacity.
            if (r.Height < 0.5) return;
            dc.PushOpacity(0.3);
            dc.DrawRectangle(brush, null, r);
            dc.Pop();
        }

        static void DrawWall(DrawingContext dc, SchemeInk ink, RangeFrame frame, double h)
        {
            // The wall's upper end is the last slab level unless that level is the view level or
            // there are no slabs; in those cases it starts at -4, just above the top edge.
            var slabs = frame.SlabLevels();
            var upper = slabs.Count > 0 && !slabs[slabs.Count - 1].IsView
                ? slabs[slabs.Count - 1] : null;
            double bottom = upper != null ? frame.Y(upper.Mm) : -4;
            var left = WallLeft;
            var right = WallRight;

            // The wall extends to h + 4 so it runs off the bottom edge, and it is skipped when it
            // is under 1 px tall.
            var rect = new Rect(new Point(left, bottom), new Point(right, h + 4));
            if (rect.Height < 1) return;
            Geometry wall = new RectangleGeometry(rect);

            // Each storey with a window cuts an opening from head to sill, 1 px wider on both
            // sides so the hatch is cut clean through.
            foreach (var storey in frame.Storeys.Where(s => s.HasWindow))
            {
                var open = new Rect(new Point(left - 1, frame.Y(storey.HeadMm)),
                    new Point(right + 1, frame.Y(storey.SillMm)));
                wall = new CombinedGeometry(GeometryCombineMode.Exclude,
                    wall, new RectangleGeometry(open));
            }
            SchemeDraw.Hatch(dc, ink, wall, SchemeRole.Muted, 4);
        }

        void DrawSlabs(DrawingContext dc, SchemeInk ink, RangeFrame frame)
        {
            double left = RoomRight;
            foreach (var lv in frame.SlabLevels())
            {
                // Each slab is drawn 220 mm thick below its level.
                double top = frame.Y(lv.Mm), bottom = frame.Y(lv.Mm - 220);
                var r = new Rect(new Point(WallRight, top), new Point(left - 3, bottom));
                // Slabs more than 2 px outside the visible height are skipped, and thin ones are
                // kept at least 1.5 px tall so they stay visible at small scales.
                if (r.Bottom < -2 || r.Top > ActualHeight + 2) continue;
                if (r.Height < 1.5) r.Height = 1.5;
                SchemeDraw.Hatch(dc, ink, r, SchemeRole.Muted, 4);
                // The break line sits 3 px inside the room edge and reaches 3 px beyond the slab
                // on both sides.
                Break(dc, ink.Pen(SchemeRole.New, 1), left - 3, r.Top - 3, r.Bottom + 3);
            }
        }

        static void Break(DrawingContext dc, Pen pen, double x, double top, double bottom)
        {
            // Draws a vertical line with a zigzag 3 px to each side at its middle.
            double mid = (top + bottom) / 2;
            var geo = new StreamGeometry();
            using (var s = geo.Open())
            {
                s.BeginFigure(new Point(x, top), false, false);
                s.LineTo(new Point(x, mid - 3), true, false);
                s.LineTo(new Point(x + 3, mid - 1.5), true, false);
                s.LineTo(new Point(x - 3, mid + 1.5), true, false);
                s.LineTo(new Point(x, mid + 3), true, false);
                s.LineTo(new Point(x, bottom), true, false);
            }
            geo.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }

        static void DrawStorey(DrawingContext dc, SchemeInk ink, RangeFrame frame, Storey storey)
        {
            // The storey holding the view draws its symbols in the New role, and other storeys use
            // Body.
            var sym = storey.IsView ? SchemeRole.New : SchemeRole.Body;
            if (storey.HasWindow)
            {
                double yTop = frame.Y(storey.HeadMm), yBottom = frame.Y(storey.SillMm);
                // A window cut by the plane switches to the Was role with a 1.5 px pen.
                var winRole = storey.WindowCut ? SchemeRole.Was : sym;
                var wp = ink.Pen(winRole, storey.WindowCut ? 1.5 : 1);
                // The window is a 4 px wide frame centred in the wall with a line down its middle.
                double wx = (WallLeft + WallRight) / 2;
                dc.DrawRectangle(null, wp, new Rect(new Point(wx - 2, yTop), new Point(wx + 2, yBottom)));
                dc.DrawLine(ink.Pen(winRole, 0.75), new Point(wx, yTop), new Point(wx, yBottom));
            }

            if (storey.HasDoor)
            {
                // The door spans from head height down to the floor and is drawn as cut or hidden.
                double doorTop = frame.Y(storey.HeadMm),
                       doorBottom = frame.Y(storey.FloorMm);
                var doorRect = new Rect(new Point(DoorLeft, doorTop),
                    new Point(DoorRight, doorBottom));
                SchemeDraw.Door(dc, ink, doorRect, true,
                    storey.DoorCut ? SchemeSeen.Cut : SchemeSeen.Hidden);
            }
        }

        static void DrawMeps(DrawingContext dc, SchemeInk ink, RangeFrame frame)
        {
            // The counter indexes PipeX, so pipes beyond the available columns are skipped while
            // trays are still drawn.
            int pipe = 0;
            foreach (var element in frame.Meps)
            {
                double top = frame.Y(element.TopMm), bottom = frame.Y(element.BottomMm);

                if (element.Kind == MepKind.Pipe)
                {
                    if (pipe >= PipeX.Length) continue;
                    // The diameter is half the pixel span, with a minimum of 3; a span from y 100
                    // to 120 gives 10.
                    double diameter = Math.Max(3, (bottom - top) / 2);
                    SchemeDraw.Pipe(dc, ink, new Point(PipeX[pipe++],
                        (top + bottom) / 2), diameter, element.Seen);
                }
                else
                {
                    // A tray is 12 px wide from TrayLeft, at least 4 px tall, and centred on its
                    // span.
                    double height = Math.Max(4, bottom - top);
                    double middle = (top + bottom) / 2;
                    SchemeDraw.Tray(dc, ink, new Rect(TrayLeft, middle - height / 2, 12, height),
                        element.Seen);
                }
            }
        }

        static void DrawCutMarks(DrawingContext dc, SchemeInk ink, RangeFrame frame)
        {
            if (!frame.Cut.HasValue) return;
            double y = frame.Y(frame.Cut.Value);
            // Nothing is marked when the cut is unset or maps outside 0 to frame.Height.
            if (y < 0 || y > frame.Height) return;
            if (frame.CutOnWall)
            {
                // Обрез встал так, что плоскость сечения режет стену —
                // отсечка из диагоналей, как на плане, только на разрезе.
                var pen = ink.Pen(SchemeRole.Was, 1.5);
                // Ticks repeat every 4 px across the wall, each one 6 px tall.
                for (double x = WallLeft + 1; x < WallRight - 2; x += 4)
                    dc.DrawLine(pen, new Point(x, y + 3), new Point(x + 4, y - 3));
            }
        }

        static void DrawLevels(DrawingContext dc, SchemeInk ink, RangeFrame frame)
        {
            var drawn = new List<double>();
            // View levels come first, so their names claim space. A later name within NameGap of a
            // drawn one is dropped, although its level line is still drawn; names at y 100 and 110
            // are 10 px apart, under 14, so the second is dropped.
            foreach (var lv in frame.Levels.OrderByDescending(l => l.IsView))
            {
                double y = frame.Y(lv.Mm);
                if (y < -1 || y > frame.Height + 1) continue;
                var role = lv.IsView ? SchemeRole.New : SchemeRole.Body;
                string name = drawn.Any(v => Math.Abs(v - y) < NameGap) ? null : Fit(ink, lv.Name);
                if (name != null) drawn.Add(y);
                SchemeDraw.Level(dc, ink, 0, WallLeft, y, name, true, role, false);
            }
        }

        static string Fit(SchemeInk ink, string name)
        {
            // Tries the name forms in order and returns the first that fits NameWidth at size 10,
            // falling back to trimming the full name.
            foreach (var candidate in RangeFrame.NameForms(name))
            {
                if (SchemeDraw.Measure(ink, candidate, 10).Width <= NameWidth)
                    return candidate;
            }
            return Trim(ink, name);
        }

        static string Trim(SchemeInk ink, string name)
        {
            if (string.IsNullOrEmpty(name)
                || SchemeDraw.Measure(ink, name, 10).Width <= NameWidth)
                return name;
            // Removes one character at a time, trims trailing spaces and adds a table suffix,
            // until the result fits; when nothing fits, only the suffix remains.
            for (int cut = name.Length - 1; cut > 0; cut--)
            {
                string s = name.Substring(0, cut).TrimEnd() + StringTable.GetString13();
                if (SchemeDraw.Measure(ink, s, 10).Width <= NameWidth) return s;
            }
            return StringTable.GetString13();
        }

        static string Signed(double mm) { return NumberFormat.FormatWithSign(mm); }
    }
}
