/*
 * Draws one scheme element as an isometric picture of a build, chosen from Kind and Mode, inside a
 * clearance frame whose drawn size follows MarginMm. Picture maps kind and mode to one picture
 * string, and Caption, EndAt and Draw all branch on that result, so the caption, the dimension's
 * start point and the drawing agree. Draw paints back to front: the frame's back faces, a dashed
 * ground rectangle, the build, the frame's front edges, and last the margin dimension, caption and
 * views count. Object coordinates pass through P to IsoProjection.Project, and the margin becomes
 * a drawn gap through IsoProjection.GapForMm.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using App.Isometric;
using AlraDex.Core.Views;

namespace AlraDex.SystemSchemes.Views
{
    /// <summary>
    /// The scheme shape on a frame canvas: a system drawn as an abstract isometric picture, with the
    /// clearance frame around it sized by the margin and dimensioned in millimetres.
    /// </summary>
    public sealed class SystemScheme : SchemeElement
    {
        /// <summary>The picture kind -- see <see cref="Picture"/>.</summary>
        public static readonly DependencyProperty KindProperty = Register<int>(
            UiText.k(), 0, typeof(SystemScheme));

        /// <summary>Which picture a kind other than the first two gets.</summary>
        public static readonly DependencyProperty ModeProperty = Register(
            UiText.L(), ScheduleSection.Parameter, typeof(SystemScheme));

        /// <summary>The clearance around the object itself, in millimetres.</summary>
        public static readonly DependencyProperty MarginMmProperty = Register(
            UiText.l(), 300.0, typeof(SystemScheme));

        /// <summary>A count shown on the scheme when it is two or more.</summary>
        public static readonly DependencyProperty ViewsProperty = Register(
            UiText.M(), 0, typeof(SystemScheme));

        /// <summary>The parameter named in the caption, or none.</summary>
        public static readonly DependencyProperty ParameterNameProperty = Register<string>(
            UiText.m(), null, typeof(SystemScheme));

        public SystemScheme()
        {
            // The 240 by 160 size matches constants Draw uses to place text: the caption and count
            // baseline at 151 and the count's right inset from 240, so a different size leaves the
            // text where those numbers put it.
            Width = 240.0;
            Height = 160.0;
        }

        /// <summary>
        /// The wrappers go only through GetValue and SetValue, so code, bindings and styles all set
        /// the same dependency property values.
        /// </summary>
        public int Kind { get { return (int)GetValue(KindProperty); } set { SetValue(KindProperty, value); } }

        public ScheduleSection Mode { get { return (ScheduleSection)GetValue(ModeProperty); } set { SetValue(ModeProperty, value); } }

        public double MarginMm { get { return (double)GetValue(MarginMmProperty); } set { SetValue(MarginMmProperty, value); } }

        public int Views { get { return (int)GetValue(ViewsProperty); } set { SetValue(ViewsProperty, value); } }

        public string ParameterName { get { return (string)GetValue(ParameterNameProperty); } set { SetValue(ParameterNameProperty, value); } }

        /// <summary>
        /// The picture for a kind: kinds 0 and 1 have their own, any other kind is told apart by the mode.
        /// </summary>
        public static string Picture(int kind, ScheduleSection mode)
        {
            if (kind == 0)
            {
                return UiText.d();
            }

            if (kind == 1)
            {
                return UiText.E();
            }

            // Only kinds other than 0 and 1 reach here, negative ones included; Panels and
            // Circuits get their own pictures, and every other mode, such as the registered
            // default Parameter, gets the third.
            switch (mode)
            {
                case ScheduleSection.Panels:
                    return UiText.e();
                case ScheduleSection.Circuits:
                    return UiText.F();
                default:
                    return UiText.f();
            }
        }

        /// <summary>
        /// The caption under the scheme, named after its picture.
        /// </summary>
        public static string Caption(int kind, ScheduleSection mode, string parameter)
        {
            // The branches test the picture string rather than kind and mode, so the caption
            // follows whatever Picture chooses; for example kind 0 gives UiText.G() whatever the
            // mode or parameter.
            string picture = Picture(kind, mode);
            if (picture == UiText.d())
            {
                return UiText.G();
            }

            if (picture == UiText.E())
            {
                return UiText.g();
            }

            if (picture == UiText.e())
            {
                return UiText.H();
            }

            if (picture == UiText.F())
            {
                return UiText.h();
            }

            // A picture that matches none above still names its parameter.
            if (!string.IsNullOrWhiteSpace(parameter))
            {
                // The parameter is trimmed, then cut by Short to 21 of its characters plus
                // UiText.j() when it is longer than 22; a null or blank parameter falls through to
                // UiText.J().
                return UiText.I() + Short(parameter.Trim(), 22) + UiText.i();
            }

            return UiText.J();
        }

        /// <summary>
        /// The depth and height on the build's end face where the margin dimension starts.
        /// </summary>
        public static Point EndAt(int kind, ScheduleSection mode)
        {
            // The pictures from UiText.d() and UiText.f() share the start at height 40, the one
            // from UiText.E() starts at 30, and the remaining two at 38; depth 13 is half of
            // IsoProjection.DepthMax, 26, so the dimension starts mid-depth on the end face.
            string picture = Picture(kind, mode);
            if (picture == UiText.d())
            {
                return new Point(13.0, 40.0);
            }

            if (picture == UiText.E())
            {
                return new Point(13.0, 30.0);
            }

            if (picture == UiText.f())
            {
                return new Point(13.0, 40.0);
            }

            return new Point(13.0, 38.0);
        }

        private static string Short(string text, int max)
        {
            // Text of up to max characters is returned as is; longer text keeps max - 1 characters
            // and appends UiText.j(), so with max 22 a 30-character name keeps its first 21. max
            // must be at least 1 for Substring.
            return text.Length <= max ? text : text.Substring(0, max - 1) + UiText.j();
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // ghost outlines context shapes, line and thin draw the build's edges and detail, and
            // tint fills its faces; each picture builder below takes these same pens and brush.
            Pen ghost = ink.Pen(SchemeRole.Context, 1.0, SchemeDraw.GhostDash);
            Pen line = ink.Pen(SchemeRole.Element, 1.5);
            Pen thin = ink.Pen(SchemeRole.Element, 1.0);
            Brush tint = ink.Tint(SchemeRole.Element, 0.18);

            // The gap is in object units, not pixels: 0 for a margin that is zero, negative or
            // NaN, otherwise 12 times the square root of mm over 1500, capped at 12; the default
            // 300 mm gives about 5.37.
            double gap = IsoProjection.GapForMm(MarginMm);

            // Order matters: the back faces go under the build and FrameFront's edges over it, so
            // the frame reads as surrounding the object.
            FrameBack(dc, ink, gap);
            // A dashed rectangle at height -4 under the object, spanning x -8 to 126 and depth -8
            // to 40, gives the build a ground; it has no fill.
            Face(dc, null, ghost, P(-8.0, -8.0, -4.0), P(126.0, -8.0, -4.0), P(126.0, 40.0, -4.0), P(-8.0, 40.0, -4.0));
            string picture = Picture(Kind, Mode);
            if (picture == UiText.d())
            {
                Ventilation(dc, ghost, line, thin, tint);
            }
            else if (picture == UiText.E())
            {
                Piping(dc, ghost, line, thin, tint);
            }
            else if (picture == UiText.f())
            {
                Trays(dc, ghost, line, thin, tint);
            }
            else
            {
                // Every picture not matched above goes to Panels, which ghosts its lower boxes
                // only for the picture that Circuits mode gets.
                Panels(dc, ghost, line, tint, picture == UiText.F());
            }
            FrameFront(dc, ink, gap);

            Point end = SystemScheme.EndAt(Kind, Mode);
            // The dimension runs along x from the object's end at Length to the frame's end at
            // Length + gap, at the depth and height EndAt gives.
            Point margin0 = P(IsoProjection.Length, end.X, end.Y);
            Point margin1 = P(IsoProjection.Length + gap, end.X, end.Y);
            // The label is the margin rounded to whole millimetres, with a negative margin shown
            // as 0.
            string distance = Math.Round(Math.Max(0.0, MarginMm)).ToString(CultureInfo.InvariantCulture);
            // By the gap formula, gap reaches 2 only at 1500 * (2/12)^2, about 41.7 mm, so smaller
            // margins get a tag placed 14 px right of and above the frame end instead of a
            // dimension too short to read.
            if (gap >= 2.0)
            {
                // The dimension is pushed up by LiftPx so it clears the frame's top.
                Vector across = new Vector(0.0, -SystemScheme.LiftPx(gap, end.X, end.Y));
                SchemeDraw.AxonDimension(dc, ink, margin0, margin1, across, distance, SchemeRole.Frame);
            }
            else
            {
                SchemeDraw.Tag(dc, ink, new Point(margin1.X + 14.0, margin1.Y - 14.0), distance, SchemeRole.Frame);
            }

            Brush mute = ink.Of(SchemeRole.Context);
            // The caption's x is the 4 px left inset plus half its measured width, and the views
            // count below mirrors this against the right edge at 240.
            string tag = SystemScheme.Caption(Kind, Mode, ParameterName);
            Size tagSize = SchemeDraw.Measure(ink, tag, 10.0);
            SchemeDraw.Text(
                dc,
                ink,
                tag,
                new Point(4.0 + (tagSize.Width / 2.0), 151.0),
                mute,
                10.0);

            if (Views >= 2)
            {
                string shared = UiText.K() + Views.ToString();
                Size sharedSize = SchemeDraw.Measure(ink, shared, 10.0);
                SchemeDraw.Text(
                    dc,
                    ink,
                    shared,
                    new Point(240.0 - 4.0 - (sharedSize.Width / 2.0), 151.0),
                    ink.Of(SchemeRole.Element),
                    10.0);
            }
        }

        /// <summary>A point on the object in millimetres, projected onto the canvas.</summary>
        private static Point P(double x, double y, double z)
        {
            return IsoProjection.Project(x, y, z);
        }

        /// <summary>How far the margin dimension is lifted above its start point, in pixels.</summary>
        public static double LiftPx(double gap, double y, double z)
        {
            // Project's y is OriginY + Zoom * (0.5 * (x + y) - z), so the bracket is the screen
            // drop from the frame's top edge at its smallest depth (y = DepthMin - gap, z = Height
            // + gap) down to the start point, and 7 px more clears that edge. With gap 5.37 and
            // start (13, 40): 0.88 * (5.37 + 0.5 * 18.37) + 7 is about 19.8 px.
            return (IsoProjection.Zoom * (IsoProjection.Height + gap - z + (0.5 * (y - IsoProjection.DepthMin + gap)))) + 7.0;
        }

        private static void Ventilation(DrawingContext dc, Pen ghost, Pen line, Pen thin, Brush tint)
        {
            // Coordinates are object units, x along the length 0 to 104, y depth and z height 0 to
            // 40; this first box lies beyond the object's depth as context, outlined with the
            // ghost pen and unfilled.
            IsoBox(dc, ghost, null, 30.0, 30.0, 10.0, 126.0, 36.0, 16.0);
            IsoBox(dc, line, tint, 0.0, 2.0, 16.0, 22.0, 24.0, 40.0);
            IsoBox(dc, line, tint, 22.0, 9.0, 32.0, 104.0, 17.0, 40.0);

            // Each of the two positions gets a box hanging from the duct's underside at height 32
            // down to a base from 0 to 5, whose top carries lines at depths 9, 13 and 17.
            foreach (double fan in new[] { 52.0, 88.0 })
            {
                IsoBox(dc, line, tint, fan - 3.0, 10.0, 5.0, fan + 3.0, 16.0, 32.0);
                IsoBox(dc, line, tint, fan - 7.0, 6.0, 0.0, fan + 7.0, 20.0, 5.0);
                for (double across = 9.0; across < 20.0; across += 4.0)
                {
                    dc.DrawLine(thin, P(fan - 6.0, across, 5.0), P(fan + 6.0, across, 5.0));
                }
            }
        }

        private static void Piping(DrawingContext dc, Pen ghost, Pen line, Pen thin, Brush tint)
        {
            // The dashed line at depth 34 is context beyond the object's depth, like the ghost box
            // in Ventilation.
            dc.DrawLine(ghost, P(28.0, 34.0, 12.0), P(126.0, 34.0, 12.0));
            IsoBox(dc, line, tint, 0.0, 4.0, 18.0, 18.0, 22.0, 40.0);
            // A run at height 30 leaves the first box's end at x 18 with a valve at x 42; a drop
            // at x 84 falls to the lower box's top at height 16 with its valve at 24, and the Axis
            // arguments are swapped so each valve's jaws open along its own pipe.
            dc.DrawLine(line, P(18.0, 13.0, 30.0), P(104.0, 13.0, 30.0));
            Valve(dc, line, tint, P(42.0, 13.0, 30.0), Axis(1.0, 0.0, 0.0), Axis(0.0, 0.0, 1.0));
            dc.DrawLine(line, P(84.0, 13.0, 30.0), P(84.0, 13.0, 16.0));
            Valve(dc, line, tint, P(84.0, 13.0, 24.0), Axis(0.0, 0.0, 1.0), Axis(1.0, 0.0, 0.0));
            IsoBox(dc, line, tint, 62.0, 10.0, 0.0, 102.0, 16.0, 16.0);
            // Seven lines at x 67, 72 through 97 on the box's back side at depth 16, from height 2
            // to 14.
            for (double along = 67.0; along < 100.0; along += 5.0)
            {
                dc.DrawLine(thin, P(along, 16.0, 2.0), P(along, 16.0, 14.0));
            }
        }

        private static void Trays(DrawingContext dc, Pen ghost, Pen line, Pen thin, Brush tint)
        {
            // The ghost tray is context beyond the object's depth at height 14; the main tray lies
            // on the object's top at height 40 over depths 6 to 20, with three 8-wide boxes on the
            // floor below it.
            Tray(dc, ghost, ghost, 28.0, 126.0, 28.0, 40.0, 14.0);
            Tray(dc, line, thin, 0.0, 104.0, 6.0, 20.0, 40.0);
            foreach (double run in new[] { 18.0, 54.0, 90.0 })
            {
                IsoBox(dc, line, tint, run, 9.0, 0.0, run + 8.0, 17.0, 5.0);
            }
        }

        /// <summary>
        /// Panels with drops below a tray; with <paramref name="oneCircuit"/> the lower boxes are only ghosted.
        /// </summary>
        private static void Panels(DrawingContext dc, Pen ghost, Pen line, Brush tint, bool oneCircuit)
        {
            Tray(dc, ghost, ghost, 20.0, 126.0, 28.0, 40.0, 18.0);
            IsoBox(dc, line, tint, 0.0, 6.0, 6.0, 12.0, 20.0, 40.0);

            // Upper boxes span heights 34 to 40 and lower ones 0 to 6, each 8 wide at x 44, 70 and
            // 96.
            foreach (double run in new[] { 44.0, 70.0, 96.0 })
            {
                IsoBox(dc, line, tint, run, 9.0, 34.0, run + 8.0, 17.0, 40.0);
                if (oneCircuit)
                {
                    IsoBox(dc, ghost, null, run, 9.0, 0.0, run + 8.0, 17.0, 6.0);
                }
                else
                {
                    IsoBox(dc, line, tint, run, 9.0, 0.0, run + 8.0, 17.0, 6.0);
                }
            }
        }

        /// <summary>
        /// The frame's back faces, drawn before the build; <see cref="FrameFront"/> draws its front
        /// face and edges after the build.
        /// </summary>
        private static void FrameBack(DrawingContext dc, SchemeInk ink, double gap)
        {
            double x0, y0, z0, x1, y1, z1;
            // Box gives the object's bounds grown by gap on all sides.
            Box(gap, out x0, out y0, out z0, out x1, out y1, out z1);

            Pen pen = ink.Pen(SchemeRole.Frame, 1.0, 3.0, 2.0);
            // Only the end face at x1 is tinted, with no outline; the three edges meeting at
            // corner (x0, y0, z0), which the visible faces cover, use the Frame pen built with the
            // extra 3.0 and 2.0 arguments.
            Face(dc, ink.Tint(SchemeRole.Frame, 0.12), null, P(x1, y0, z0), P(x1, y1, z0), P(x1, y1, z1), P(x1, y0, z1));
            dc.DrawLine(pen, P(x0, y0, z0), P(x1, y0, z0));
            dc.DrawLine(pen, P(x0, y0, z0), P(x0, y1, z0));
            dc.DrawLine(pen, P(x0, y0, z0), P(x0, y0, z1));
        }

        private static void FrameFront(DrawingContext dc, SchemeInk ink, double gap)
        {
            double x0, y0, z0, x1, y1, z1;
            Box(gap, out x0, out y0, out z0, out x1, out y1, out z1);

            Pen pen = ink.Pen(SchemeRole.Frame, 1.0);
            // The top outline, three vertical edges and the bottom edges of the end and back faces
            // make nine edges, which with FrameBack's three give each of the box's twelve edges
            // once.
            Face(dc, null, pen, P(x0, y0, z1), P(x1, y0, z1), P(x1, y1, z1), P(x0, y1, z1));
            dc.DrawLine(pen, P(x1, y0, z1), P(x1, y0, z0));
            dc.DrawLine(pen, P(x1, y1, z1), P(x1, y1, z0));
            dc.DrawLine(pen, P(x0, y1, z1), P(x0, y1, z0));
            dc.DrawLine(pen, P(x1, y0, z0), P(x1, y1, z0));
            dc.DrawLine(pen, P(x1, y1, z0), P(x0, y1, z0));
        }

        /// <summary>The size of the object plus <paramref name="gap"/> on every side.</summary>
        private static void Box(double gap, out double x0, out double y0, out double z0, out double x1, out double y1, out double z1)
        {
            // DepthMin is 0, so y0 is simply -gap; a gap of 0 gives the object's own bounds.
            x0 = -gap;
            x1 = IsoProjection.Length + gap;
            y0 = IsoProjection.DepthMin - gap;
            y1 = IsoProjection.DepthMax + gap;
            z0 = -gap;
            z1 = IsoProjection.Height + gap;
        }

        /// <summary>An axis-aligned box drawn as its three faces that face the viewer: the top, the far end and the back side.</summary>
        private static void IsoBox(DrawingContext dc, Pen pen, Brush fill, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // The three faces share pen and fill; a null fill draws outlines only, as for the
            // ghosted context boxes.
            Face(dc, fill, pen, P(x0, y0, z1), P(x1, y0, z1), P(x1, y1, z1), P(x0, y1, z1));
            Face(dc, fill, pen, P(x1, y0, z0), P(x1, y1, z0), P(x1, y1, z1), P(x1, y0, z1));
            Face(dc, fill, pen, P(x0, y1, z0), P(x1, y1, z0), P(x1, y1, z1), P(x0, y1, z1));
        }

        private static void Tray(DrawingContext dc, Pen edge, Pen rung, double x0, double x1, double y0, double y1, double z)
        {
            dc.DrawLine(edge, P(x0, y0, z), P(x1, y0, z));
            dc.DrawLine(edge, P(x0, y1, z), P(x1, y1, z));
            // Rungs start 6 in from x0 and repeat every 12 while below x1: for the main tray from
            // 0 to 104 that is x 6, 18 through 102, nine rungs.
            for (double along = x0 + 6.0; along < x1; along += 12.0)
            {
                dc.DrawLine(rung, P(along, y0, z), P(along, y1, z));
            }
        }

        /// <summary>A unit vector along one of the object's axes in drawn pixels, for a valve's two jaws to split either side of its point.</summary>
        private static Vector Axis(double x, double y, double z)
        {
            // Project is affine, so subtracting the projected origin leaves only the axis
            // direction; Axis(1, 0, 0) gives (0.762, 0.44), normalized to about (0.866, 0.5), and
            // Axis(0, 0, 1) gives (0, -1).
            Vector v = P(x, y, z) - P(0.0, 0.0, 0.0);
            v.Normalize();
            return v;
        }

        private static void Valve(DrawingContext dc, Pen pen, Brush fill, Point at, Vector along, Vector across)
        {
            // Two triangles meet at the point, each reaching 4 px along the pipe and 3 px to
            // either side, so the valve reads as a bow-tie.
            Face(dc, fill, pen, at, at - (along * 4.0) + (across * 3.0), at - (along * 4.0) - (across * 3.0));
            Face(dc, fill, pen, at, at + (along * 4.0) + (across * 3.0), at + (along * 4.0) - (across * 3.0));
        }

        private static void Face(DrawingContext dc, Brush fill, Pen pen, params Point[] points)
        {
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext gc = geometry.Open())
            {
                // The figure is filled only when there is a fill and is closed so the last point
                // joins the first; segments are stroked only when there is a pen. points must hold
                // at least one point.
                gc.BeginFigure(points[0], fill != null, true);
                for (int i = 1; i < points.Length; i++)
                {
                    gc.LineTo(points[i], pen != null, true);
                }
            }

            // Freezing makes the geometry unmodifiable, so WPF renders it without tracking
            // changes.
            geometry.Freeze();
            dc.DrawGeometry(fill, pen, geometry);
        }
    }
}
