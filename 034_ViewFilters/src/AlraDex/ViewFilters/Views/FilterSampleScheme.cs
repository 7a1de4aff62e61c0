/*
 * Draws a WPF diagram of a sample figure before and after a filter look, with a funnel and arrow
 * between the two sides and captions beneath them. Draw reads the Look and Hover properties once
 * per render and, when Look is null, mutes the funnel and arrow and draws both sides as dashed
 * ghosts. Otherwise the left side is the plain figure and the right side is hidden, plain or
 * overridden according to the look, and hover frames are drawn on top. The static Area, Frame and
 * Figure helpers share the layout constants that place both sides.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Views;
using FilterShape = AlraDex.ViewFilters.Services.SampleShape;
using Filling = AlraDex.ViewFilters.Services.SampleFill;
using FilterAction = AlraDex.ViewFilters.Services.SampleHover;
using Look = AlraDex.ViewFilters.Services.FilterLook;
using AlraDex.ViewFilters.Resources;

namespace AlraDex.ViewFilters.Views
{
    /// <summary>
    /// A before/after strip showing how a filter's look changes a sample figure.
    /// </summary>
    public sealed class FilterSampleScheme : SchemeElement
    {
        /// <summary>
        /// Defaults to null, which Draw treats as no look, greying the diagram and skipping hover
        /// marks.
        /// </summary>
        public static readonly DependencyProperty LookProperty =
            Register<Look>("Look", null, typeof(FilterSampleScheme));
        public static readonly DependencyProperty HoverProperty =
            Register("Hover", FilterAction.None, typeof(FilterSampleScheme));

        /// <summary>
        /// Centres of the two sample figures; the arrow between them runs from x 106 to 134 at
        /// MiddleY.
        /// </summary>
        public const double LeftX = 60, RightX = 180, MiddleY = 76;
        private const double HalfWidth = 38, HalfHeight = 36;
        private const double CaptionY = 132;
        /// <summary>
        /// Multiplies with the transparency opacity: a halftone look at Transparency 50 fills at
        /// 0.4 × 0.5 = 0.2.
        /// </summary>
        public const double HalftoneOpacity = 0.4;

        public Look Look { get => (Look)GetValue(LookProperty); set => SetValue(LookProperty, value); }
        public FilterAction Hover { get => (FilterAction)GetValue(HoverProperty); set => SetValue(HoverProperty, value); }

        public FilterSampleScheme()
        {
            // The fixed size matches the hard-coded coordinates, such as CaptionY 132 inside a
            // height of 160.
            Width = 240;
            Height = 160;
        }

        /// <summary>
        /// For the right side this gives Rect(142, 40, 76, 72): 180 − 38, 76 − 36, then twice each
        /// half size.
        /// </summary>
        public static Rect Area(bool right) =>
            new Rect((right ? RightX : LeftX) - HalfWidth, MiddleY - HalfHeight, 2 * HalfWidth, 2 * HalfHeight);

        /// <summary>
        /// Grows the area by 4 on every side, so Frame(true) is Rect(138, 36, 84, 80); hover frames
        /// are drawn on it.
        /// </summary>
        public static Rect Frame(bool right)
        {
            Rect area = Area(right);
            area.Inflate(4, 4);
            return area;
        }

        /// <summary>
        /// Each shape is centred on c and fits inside Area; Linear is a 72×18 bar that uses
        /// HalfHeight as its half width.
        /// </summary>
        public static Geometry Figure(FilterShape shape, Point c)
        {
            switch (shape)
            {
                case FilterShape.Linear: return Frozen(new RectangleGeometry(new Rect(c.X - HalfHeight, c.Y - 9, 72, 18)));
                case FilterShape.Slab: return Frozen(new RectangleGeometry(new Rect(c.X - 34, c.Y - 24, 68, 48)));
                case FilterShape.Family: return Frozen(new RectangleGeometry(new Rect(c.X - 20, c.Y - 20, 40, 40)));
                default:
                    StreamGeometry building = new StreamGeometry();
                    using (StreamGeometryContext g = building.Open())
                    {
                        // The default shape is a closed L: a left arm from y − 28 down to a base
                        // running from y + 10 to y + 24.
                        g.BeginFigure(new Point(c.X - 34, c.Y - 28), true, true);
                        g.LineTo(new Point(c.X - 20, c.Y - 28), true, false);
                        g.LineTo(new Point(c.X - 20, c.Y + 10), true, false);
                        g.LineTo(new Point(c.X + 34, c.Y + 10), true, false);
                        g.LineTo(new Point(c.X + 34, c.Y + 24), true, false);
                        g.LineTo(new Point(c.X - 34, c.Y + 24), true, false);
                    }
                    return Frozen(building);
            }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            Look look = Look;
            // Hover is ignored without a look, so no apply or remove frames can appear on the
            // muted diagram.
            FilterAction hover = look != null ? Hover : FilterAction.None;
            // Falls back to Linear so the ghost figures still have a shape when no look is set.
            FilterShape shape = look?.Shape ?? FilterShape.Linear;
            Point left = new Point(LeftX, MiddleY), right = new Point(RightX, MiddleY);
            Funnel(dc, ink, look == null ? SchemeRole.Muted : SchemeRole.New);
            SchemeDraw.Arrow(dc, ink, new Point(106, MiddleY),
                new Point(134, MiddleY),
                look == null ? SchemeRole.Muted : SchemeRole.New);
            Brush caption = ink.Of(SchemeRole.Muted);
            SchemeDraw.Text(dc, ink, Localizer.Before, new Point(LeftX, CaptionY), caption, 10);
            SchemeDraw.Text(dc, ink, Localizer.After, new Point(RightX, CaptionY), caption, 10);

            if (look == null)
            {
                Ghost(dc, ink, shape, left);
                Ghost(dc, ink, shape, right);
                return;
            }
            Plain(dc, ink, shape, left);
            // Hides wins over Plain; only a look that neither hides nor is plain gets its
            // overrides drawn.
            if (look.Hides) Hidden(dc, ink, shape, right);
            else if (look.Plain) Plain(dc, ink, shape, right);
            else Overridden(dc, ink, look, right);

            // An Apply hover replaces the dashed hint frame a plain look would get; a Remove hover
            // is checked separately and can add its marks as well.
            if (hover == FilterAction.Apply)
                dc.DrawRoundedRectangle(null, ink.Pen(SchemeRole.New, 1.5), Frame(true), 4, 4);
            else if (look.Plain)
                dc.DrawRoundedRectangle(null, ink.Pen(SchemeRole.Hint, 1, SchemeDraw.GhostDash), Frame(true), 4, 4);
            if (hover == FilterAction.Remove)
            {
                dc.DrawRoundedRectangle(null, ink.Pen(SchemeRole.Danger, 1.5), Frame(false), 4, 4);
                // The cross is inset 4 inside the right area, from (146, 44) to (214, 108).
                Rect area = Area(true);
                area.Inflate(-4, -4);
                Pen cross = ink.Pen(SchemeRole.Danger, 2);
                dc.DrawLine(cross, area.TopLeft, area.BottomRight);
                dc.DrawLine(cross, area.BottomLeft, area.TopRight);
            }
        }

        /// <summary>
        /// A plain Linear figure also gets its dashed centre axis, matching the overridden case.
        /// </summary>
        private static void Plain(DrawingContext dc, SchemeInk ink, FilterShape shape, Point c)
        {
            dc.DrawGeometry(ink.Fill, ink.Outline(1.5), Figure(shape, c));
            if (shape == FilterShape.Linear)
                CenterLine(dc, ink.Pen(SchemeRole.New, 1, SchemeDraw.AxisDash), c);
        }
        private static void Ghost(DrawingContext dc, SchemeInk ink, FilterShape shape, Point c) =>
            dc.DrawGeometry(null, ink.Pen(SchemeRole.Muted, 1, SchemeDraw.GhostDash), Figure(shape, c));
        private static void Hidden(DrawingContext dc, SchemeInk ink, FilterShape shape, Point c)
        {
            Ghost(dc, ink, shape, c);
            // A Linear figure moves the eye 8 right and 10 up; other shapes centre it on c.
            Eye(dc, ink, new Point(c.X + (shape == FilterShape.Linear ? 8 : 0), c.Y - (shape == FilterShape.Linear ? 10 : 0)));
        }

        private static void Overridden(DrawingContext dc, SchemeInk ink, Look look, Point c)
        {
            Geometry figure = Figure(look.Shape, c);
            // Two opacity layers are pushed: halftone here, popped at the end, and transparency
            // below, popped once the fill is drawn.
            if (look.Halftone) dc.PushOpacity(HalftoneOpacity);
            // Drawn before the transparency opacity is pushed, so the checkerboard is faded only
            // by halftone.
            if (look.Transparency > 0) Checker(dc, ink, figure);
            // Transparency is a percentage: 25 gives opacity 0.75 for the fill.
            dc.PushOpacity(1 - look.Transparency / 100.0);
            Brush fill = look.FillBrush ?? ink.Edge;
            if (look.Fill == Filling.Solid) dc.DrawGeometry(fill, null, figure);
            else
            {
                // For non-solid fills the base fill is painted only when fully opaque, so any
                // transparency shows the checkerboard; Pattern then hatches over it.
                if (look.Transparency == 0) dc.DrawGeometry(ink.Fill, null, figure);
                if (look.Fill == Filling.Pattern) Pattern(dc, fill, figure);
            }
            dc.Pop();
            // The outline is drawn after the transparency pop, so transparency never fades it;
            // thick looks use width 3 instead of 1.5.
            Pen outline = new Pen(look.Line ?? ink.Edge, look.Thick ? 3 : 1.5);
            if (look.Dashed) outline.DashStyle = new DashStyle(look.Thick ? new double[] { 3, 1, .5, 1 } : SchemeDraw.AxisDash, 0);
            outline.Freeze();
            dc.DrawGeometry(null, outline, figure);
            if (look.Shape == FilterShape.Linear)
            {
                // The axis uses the look's line brush when set, else the New role colour.
                Pen axis = new Pen(look.Line ?? ink.Of(SchemeRole.New), 1) { DashStyle = new DashStyle(SchemeDraw.AxisDash, 0) };
                axis.Freeze();
                CenterLine(dc, axis, c);
            }
            if (look.Halftone) dc.Pop();
        }

        private static void CenterLine(DrawingContext dc, Pen pen, Point c) =>
            dc.DrawLine(pen, new Point(c.X - 40, c.Y), new Point(c.X + 40, c.Y));
        private static void Pattern(DrawingContext dc, Brush brush, Geometry figure)
        {
            // Crossed diagonals every 6 units, each spanning the bounds height in both axes for
            // 45° lines.
            Rect b = figure.Bounds;
            Pen hatch = new Pen(brush, 0.9);
            hatch.Freeze();
            dc.PushClip(figure);
            // Starting at Left − Height lets the diagonals also reach the left corners; the clip
            // trims everything outside the figure.
            for (double x = b.Left - b.Height; x < b.Right; x += 6)
            {
                dc.DrawLine(hatch, new Point(x, b.Bottom), new Point(x + b.Height, b.Top));
                dc.DrawLine(hatch, new Point(x, b.Top), new Point(x + b.Height, b.Bottom));
            }
            dc.Pop();
        }
        // A checkerboard under the fill shows the transparency.
        private static void Checker(DrawingContext dc, SchemeInk ink, Geometry figure)
        {
            Rect b = figure.Bounds;
            dc.PushClip(figure);
            // Cells are 4 units square; odd rows start 4 units right and each row steps by 8, so
            // filled cells alternate like a chessboard.
            for (int row = 0; ; row++)
            {
                double y = b.Top + row * 4;
                if (y >= b.Bottom) break;
                for (double x = b.Left + (row % 2) * 4; x < b.Right; x += 8)
                    dc.DrawRectangle(ink.Of(SchemeRole.Body), null, new Rect(x, y, 4, 4));
            }
            dc.Pop();
        }

        /// <summary>
        /// The filter funnel, drawn as vector geometry.
        /// </summary>
        private static void Funnel(DrawingContext dc, SchemeInk ink, SchemeRole role)
        {
            // Fixed coordinates centre the funnel at x 120, above the arrow between the two sides.
            StreamGeometry stem = new StreamGeometry();
            using (StreamGeometryContext g = stem.Open())
            {
                g.BeginFigure(new Point(110, 10), true, true);
                g.LineTo(new Point(130, 10), true, false);
                g.LineTo(new Point(122 + .5, 19), true, false);
                g.LineTo(new Point(122 + .5, 27), true, false);
                g.LineTo(new Point(117 + .5, 24), true, false);
                g.LineTo(new Point(117 + .5, 19), true, false);
            }
            stem.Freeze();
            Pen pen = ink.Pen(role, 1.5);
            // A new pen with the same brush and thickness adds round joins for the funnel's sharp
            // corners.
            dc.DrawGeometry(null, new Pen(pen.Brush, pen.Thickness) { LineJoin = PenLineJoin.Round }, stem);
        }

        /// <summary>
        /// A struck-through eye: the filter hides its objects.
        /// </summary>
        private static void Eye(DrawingContext dc, SchemeInk ink, Point c)
        {
            StreamGeometry eye = new StreamGeometry();
            using (StreamGeometryContext g = eye.Open())
            {
                // Two quadratic curves through control points 13 above and below form a lens 22
                // units wide.
                g.BeginFigure(new Point(c.X - 11, c.Y), false, true);
                g.QuadraticBezierTo(new Point(c.X, c.Y - 13), new Point(c.X + 11, c.Y), true, false);
                g.QuadraticBezierTo(new Point(c.X, c.Y + 13), new Point(c.X - 11, c.Y), true, false);
            }
            eye.Freeze();
            Pen pen = ink.Pen(SchemeRole.New, 1.5);
            dc.DrawGeometry(ink.Card, pen, eye);
            dc.DrawEllipse(ink.Of(SchemeRole.New), null, c, 2.6, 2.6);
            // The strike runs from lower left to upper right, inset 1 unit from the lens tips.
            dc.DrawLine(pen, new Point(c.X - 11 + 1, c.Y + 9), new Point(c.X + 11 - 1, c.Y - 9));
        }

        private static Geometry Frozen(Geometry g)
        {
            // Freezes in place and returns the same instance so Figure can freeze and return in
            // one expression.
            g.Freeze();
            return g;
        }
    }
}
