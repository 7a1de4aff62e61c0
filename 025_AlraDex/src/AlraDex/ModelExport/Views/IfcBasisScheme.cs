using System;
using System.Windows;
using System.Windows.Media;
using App.Strings;
using AlraDex.Core.Views;

namespace AlraDex.ModelExport.Views
{
    /// <summary>What the Positioning panel's <em>Position</em> row does: each
    ///  placement answers &ldquo;which origin does the model measure from, and
    ///  which projected axes does it turn to?&rdquo;</summary>
    /// <remarks>
    ///  The <b>mass</b> is always the same rectangle, so the eye reads it as
    ///  one thing and reads only the placement change; the <b>site grid</b> is
    ///  drawn turned about the Shared point, and the placement&rsquo;s axes
    ///  turn with it for Shared and Site; the <b>origin</b> marks where the
    ///  placement says zero is.
    ///  <para>
    ///  The chosen placement&rsquo;s origin and axes are drawn in the current
    ///  role; the other origins are drawn in the secondary role.</para></remarks>
    public sealed class IfcBasisScheme : SchemeElement
    {
        /// <summary>Which placement the export is set to.</summary>
        public static readonly DependencyProperty PlacementProperty =
            Register(StringTable.StringAt61(), StringTable.StringAt55(),
                typeof(IfcBasisScheme));

        /// <summary>
        /// The placement name is compared with the StringTable entries that the four origins use. A
        /// value that matches none of them turns no origin current, but the leader and axes still
        /// fall back to the Shared point.
        /// </summary>
        public string Placement
        {
            get { return (string)GetValue(PlacementProperty); }
            set { SetValue(PlacementProperty, value); }
        }

        // Where the four origins sit. They are kept apart so that each can be
        // read on its own.
        public static readonly Point SharedAt  = new Point(34, 132);
        /// <summary>
        /// Site, Project and Internal run up and to the right from Shared in that order. Each stays
        /// clear of the others' markers.
        /// </summary>
        public static readonly Point SiteAt    = new Point(64, 116);
        public static readonly Point ProjectAt = new Point(118, 88);
        public static readonly Point InternalAt = new Point(156, 66);

        /// <summary>
        /// The mass sits up and to the right of every origin, so the dashed leader to its
        /// bottom-left corner never crosses the mass itself.
        /// </summary>
        private static readonly Rect House = new Rect(110, 36, 90, 60);

        /// <summary>The angle, in degrees, the site grid is drawn turned by
        ///  about the Shared point.</summary>
        private const double GridAngle = -20.0;

        /// <summary>The length of an axis arrow.</summary>
        private const double IfcArrow = 26.0;

        /// <summary>
        /// The fixed origin and mass coordinates assume this 240 by 160 size.
        /// </summary>
        public IfcBasisScheme()
        {
            Width = 240;
            Height = 160;
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // A null placement is read as the registered default, so the drawing always has a
            // chosen origin.
            string placement = Placement ?? StringTable.StringAt55();
            // Only these two placements turn their axes with the site grid.
            bool turned = placement == StringTable.StringAt55()
                || placement == StringTable.StringAt56();

            // The grid goes down first, and the mass and markers are painted over it.
            DrawSiteGrid(dc, ink);
            DrawHouse(dc, ink);

            SchemeRole sharedRole = RoleOf(placement,
                StringTable.StringAt55());
            SchemeRole siteRole = RoleOf(placement,
                StringTable.StringAt56());
            SchemeRole projectRole = RoleOf(placement,
                StringTable.StringAt57());
            SchemeRole internalRole = RoleOf(placement,
                StringTable.StringAt58());

            // Every marker is drawn whatever the placement, and only its role changes. Shared is
            // handled separately below because it has no marker.
            DrawSurvey(dc, ink, SiteAt, siteRole);
            DrawBasePoint(dc, ink, ProjectAt, projectRole);
            DrawInternal(dc, ink, InternalAt, internalRole);

            // Shared has no marker of its own; when it is the chosen
            // placement it gets a ring.
            if (sharedRole == SchemeRole.New)
            {
                dc.DrawEllipse(null, ink.Pen(SchemeRole.New, 1.5),
                    SharedAt, 5, 5);
            }

            // A dashed leader from the chosen origin to the corner of the
            // mass.
            Point anchor = placement == StringTable.StringAt56() ? SiteAt
                : placement == StringTable.StringAt57() ? ProjectAt
                : placement == StringTable.StringAt58() ? InternalAt
                : SharedAt;
            // The leader ends at House.BottomLeft, which is (110, 96).
            dc.DrawLine(ink.Pen(SchemeRole.New, 1, SchemeDraw.GhostDash),
                anchor, House.BottomLeft);

            // The axes turn with the site grid for Shared and Site; the other
            // placements keep the unturned axes.
            double angle = turned ? -20.0 * Math.PI / 180.0 : 0;
            // With angle = -20°, x is about (0.94, -0.34), which leans up and to the right. That
            // is the same way the RotateTransform of GridAngle turns the grid, because WPF's y
            // axis points down.
            Vector x = new Vector(Math.Cos(angle), Math.Sin(angle));
            // y is x turned a quarter turn toward the top of the screen. At angle 0 it is (0, -1),
            // which points up, so the pair draws as a right-handed plan axis set.
            Vector y = new Vector(Math.Sin(angle), -Math.Cos(angle));
            // Both arrows start at the chosen origin.
            Arrow(dc, ink, anchor, x);
            Arrow(dc, ink, anchor, y);
        }

        /// <summary>
        /// Returns Current only for the origin whose name matches the placement, ignoring case, and
        /// Secondary for every other origin.
        /// </summary>
        private static SchemeRole RoleOf(string placement, string name)
        {
            // The chosen placement's origin is the one that is current.
            return string.Equals(placement, name, StringComparison.OrdinalIgnoreCase)
                ? SchemeRole.New : SchemeRole.Muted;
        }

        /// <summary>The site grid &mdash; a square grid through the Shared
        ///  point &mdash; and its north arrow.</summary>
        /// <remarks>Drawn turned by <see cref="GridAngle"/> about the Shared
        ///  point rather than about itself.</remarks>
        private static void DrawSiteGrid(DrawingContext dc, SchemeInk ink)
        {
            // The transform turns about the Shared point, so the grid axes keep passing through it
            // after the turn.
            dc.PushTransform(new RotateTransform(GridAngle,
                SharedAt.X, SharedAt.Y));

            Pen reference = ink.Pen(SchemeRole.Muted, 0.5);
            // The lines run from -200 to 440 and from -200 to 360, far past the 240 by 160
            // control. This keeps the corners covered once the grid is turned by 20°. d steps
            // -300, -278 … 294 and never hits 0, so the axes through Shared are drawn on their own
            // below.
            for (double d = -300; d <= 300; d += 22)
            {
                dc.DrawLine(reference, new Point(SharedAt.X + d, -200),
                    new Point(SharedAt.X + d, 360));
                dc.DrawLine(reference, new Point(-200, SharedAt.Y + d),
                    new Point(440, SharedAt.Y + d));
            }
            // The grid&rsquo;s two axes through the Shared point.
            Pen axis = ink.Pen(SchemeRole.Muted, 1.2);
            // These are the lines for d = 0, drawn heavier in the secondary role.
            dc.DrawLine(axis, new Point(SharedAt.X, -200),
                new Point(SharedAt.X, 360));
            dc.DrawLine(axis, new Point(-200, SharedAt.Y),
                new Point(440, SharedAt.Y));
            // This Pop must match the grid's PushTransform before the north arrow pushes its own
            // turn.
            dc.Pop();

            // The north arrow, turned by the same angle as the grid.
            dc.PushTransform(new RotateTransform(GridAngle, 224, 22));
            StreamGeometry arrow = new StreamGeometry();
            using (StreamGeometryContext g = arrow.Open())
            {
                // The arrow is a closed, filled shape with its tip at the top and a notch at (224,
                // 22).
                g.BeginFigure(new Point(224, 10), true, true);
                g.LineTo(new Point(229, 26), true, false);
                g.LineTo(new Point(224, 22), true, false);
                g.LineTo(new Point(219, 26), true, false);
            }
            // Each geometry is frozen once it is built, so it cannot be changed after it is drawn.
            arrow.Freeze();
            dc.DrawGeometry(ink.Of(SchemeRole.Muted), null, arrow);
            dc.Pop();
        }

        /// <summary>The mass: a heavy outline for the building, a lighter one
        ///  inside it, and two axes crossing at the project base point.</summary>
        /// <remarks>Drawn the same at every placement, because a placement
        ///  names an origin and axes and not a look for the building.</remarks>
        private static void DrawHouse(DrawingContext dc, SchemeInk ink)
        {
            // The inner rectangle is inset 4 on each side: 90 by 60 becomes 82 by 52 at (114, 40).
            dc.DrawRectangle(ink.Fill, ink.Outline(1.2), House);
            Rect inner = new Rect(House.X + 4, House.Y + 4,
                House.Width - 8, House.Height - 8);
            dc.DrawRectangle(ink.Card, ink.Outline(0.8), inner);

            // Two axes crossing at the project base point.
            SchemeDraw.Axis(dc, ink,
                new Point(House.Left - 4, ProjectAt.Y),
                new Point(House.Right + 4, ProjectAt.Y),
                StringTable.StringAt59(), SchemeBubble.End,
                SchemeRole.Muted);
            // The vertical axis runs at the project base point's x, 4 past the top and bottom of
            // the mass.
            SchemeDraw.Axis(dc, ink,
                new Point(ProjectAt.X, House.Bottom + 4),
                new Point(ProjectAt.X, House.Top - 4),
                StringTable.StringAt60(), SchemeBubble.Start,
                SchemeRole.Muted);
        }

        /// <summary>The survey point marker: a triangle.</summary>
        /// <remarks>Drawn at every placement; only its role changes.</remarks>
        private static void DrawSurvey(DrawingContext dc, SchemeInk ink,
            Point at, SchemeRole role)
        {
            StreamGeometry glyph = new StreamGeometry();
            using (StreamGeometryContext g = glyph.Open())
            {
                // The triangle is 12 wide and 11 high, with its apex 6 above the point and its
                // base 5 below it.
                g.BeginFigure(new Point(at.X, at.Y - 6), true, true);
                g.LineTo(new Point(at.X + 6, at.Y + 5), true, false);
                g.LineTo(new Point(at.X - 6, at.Y + 5), true, false);
            }
            glyph.Freeze();
            dc.DrawGeometry(ink.Card, ink.Pen(role, 1.5), glyph);
        }

        /// <summary>The base point marker: a circle with a cross.</summary>
        private static void DrawBasePoint(DrawingContext dc, SchemeInk ink,
            Point at, SchemeRole role)
        {
            Pen pen = ink.Pen(role, 1.5);
            dc.DrawEllipse(ink.Card, pen, at, 5, 5);
            // The cross arms end at ±3.5, which is inside the radius-5 circle.
            dc.DrawLine(pen, new Point(at.X - 3.5, at.Y - 3.5),
                new Point(at.X + 3.5, at.Y + 3.5));
            dc.DrawLine(pen, new Point(at.X - 3.5, at.Y + 3.5),
                new Point(at.X + 3.5, at.Y - 3.5));
        }

        /// <summary>The internal origin marker: a dot and two short
        ///  axes.</summary>
        private static void DrawInternal(DrawingContext dc, SchemeInk ink,
            Point at, SchemeRole role)
        {
            Pen pen = ink.Pen(role, 1.5);
            // The lines stop at 9 and the heads reach 11. A head of size 4 starts at 7, so it
            // overlaps the line end.
            dc.DrawLine(pen, at, new Point(at.X + 9, at.Y));
            dc.DrawLine(pen, at, new Point(at.X, at.Y - 9));
            Head(dc, ink.Of(role), new Point(at.X + 11, at.Y), new Vector(1, 0), 4);
            Head(dc, ink.Of(role), new Point(at.X, at.Y - 11), new Vector(0, -1), 4);
            dc.DrawEllipse(ink.Of(role), null, at, 1.8, 1.8);
        }

        /// <summary>An axis arrow from <paramref name="from"/> along
        ///  <paramref name="direction"/>.</summary>
        private static void Arrow(DrawingContext dc, SchemeInk ink, Point from,
            Vector direction)
        {
            // The shaft stops 4 short of the tip so the flat end of the line does not poke out
            // past the 6-long head.
            const double Length = IfcArrow;
            Point tip = from + direction * Length;
            dc.DrawLine(ink.Pen(SchemeRole.New, 2), from, tip - direction * 4);
            Head(dc, ink.Of(SchemeRole.New), tip, direction, 6);
        }

        /// <summary>A filled triangular arrow head with its tip at
        ///  <paramref name="tip"/>.</summary>
        private static void Head(DrawingContext dc, Brush brush, Point tip,
            Vector direction, double size)
        {
            // The normal is direction turned a quarter turn. A unit direction is needed, or the
            // head stretches.
            Vector normal = new Vector(-direction.Y, direction.X);
            Point back = tip - direction * size;

            StreamGeometry head = new StreamGeometry();
            using (StreamGeometryContext g = head.Open())
            {
                g.BeginFigure(tip, true, true);
                // The head's base half-width is 0.45 of its size, for example 2.7 either side when
                // the size is 6.
                g.LineTo(back + normal * size * 0.45, true, false);
                g.LineTo(back - normal * size * 0.45, true, false);
            }
            head.Freeze();
            dc.DrawGeometry(brush, null, head);
        }
    }
}
