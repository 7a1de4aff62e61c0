/*
 * Paints a fixed-size isometric diagram whose parts are switched on and off by dependency
 * properties: a base plate, an annex block, a building, a linked block, an optional view box, an
 * origin marker and a pipe polygon. Draw shifts the canvas up, then calls one painter per part in
 * a fixed order, so later parts cover earlier ones. Each painter reads only its own properties and
 * picks pens and brushes from the SchemeInk roles. The shared Prism and Quad helpers turn
 * rectangles and points into frozen geometries.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using App.Strings;
using AlraDex.Core.Views;

namespace AlraDex.ModelExport.Views
{
    public sealed class NwcScheme : SchemeElement
    {
        /// <summary>
        /// Isometric extrusion shared by the annex, building and plate: x grows right and y
        /// shrinks, so extruded faces rise up and to the right in WPF's downward y axis.
        /// </summary>
        static readonly Vector Depth = new Vector(14, -8);

        static readonly Rect Building = new Rect(80, 78, 56, 60);
        /// <summary>
        /// Encloses Building with margins of 8 left, 12 top, 10 right and 6 bottom, so the dashed
        /// view box frames the building.
        /// </summary>
        static readonly Rect ViewBox = new Rect(72, 66, 74, 78);
        static readonly Vector ViewDepth = new Vector(18, -10);
        static readonly Rect Annex = new Rect(44, 118, 24, 22);
        static readonly Rect Linked = new Rect(186, 96, 30, 28);
        static readonly Vector LinkedDepth = new Vector(10, -6);
        /// <summary>
        /// Equals Building's front bottom-left corner (X 80, Bottom 138), where the origin marker
        /// anchors.
        /// </summary>
        static readonly Point Corner = new Point(80, 138);
        static readonly Point Survey = new Point(20, 144);
        static readonly Point PipeCenter = new Point(220, 142);

        /// <summary>
        /// Every part is drawn shifted up by this amount; DrawLinked also reuses it as the x offset
        /// of the link icon.
        /// </summary>
        public const double Lift = 18;

        /// <summary>
        /// Most flags are nullable bools; the painters test them with "== true", so null draws like
        /// false. Defaults: ScopeView, ExportWhole, Parts and Levels start true, the rest false.
        /// </summary>
        public static readonly DependencyProperty ScopeViewProperty = Register<bool?>(StringTable.StringAt113(), true, typeof(NwcScheme));
        public static readonly DependencyProperty ViewNameProperty = Register<string>(StringTable.StringAt114(), null, typeof(NwcScheme));
        public static readonly DependencyProperty ExportWholeProperty = Register<bool?>(StringTable.StringAt115(), true, typeof(NwcScheme));
        public static readonly DependencyProperty LinksProperty = Register<bool?>(StringTable.StringAt116(), false, typeof(NwcScheme));
        public static readonly DependencyProperty LinksRemovedProperty = Register<bool>(StringTable.StringAt117(), false, typeof(NwcScheme));
        public static readonly DependencyProperty LinksClosedProperty = Register<bool>(StringTable.StringAt118(), false, typeof(NwcScheme));
        public static readonly DependencyProperty CadProperty = Register<bool?>(StringTable.StringAt119(), false, typeof(NwcScheme));
        public static readonly DependencyProperty RoomsProperty = Register<bool?>(StringTable.StringAt120(), false, typeof(NwcScheme));
        public static readonly DependencyProperty PartsProperty = Register<bool?>(StringTable.StringAt121(), true, typeof(NwcScheme));
        public static readonly DependencyProperty LevelsProperty = Register<bool?>(StringTable.StringAt122(), true, typeof(NwcScheme));
        /// <summary>
        /// Typed as object and defaulting to boxed true; IsShared decides how a non-bool value is
        /// read.
        /// </summary>
        public static readonly DependencyProperty SharedProperty = Register<object>(StringTable.StringAt55(), (object) true, typeof(NwcScheme));
        public static readonly DependencyProperty FacetProperty = Register<string>(StringTable.StringAt123(), StringTable.StringAt60(), typeof(NwcScheme));

        public bool? ScopeView { get { return (bool?) GetValue(ScopeViewProperty); } set { SetValue(ScopeViewProperty, value); } }
        public string ViewName { get { return (string) GetValue(ViewNameProperty); } set { SetValue(ViewNameProperty, value); } }
        public bool? ExportWhole { get { return (bool?) GetValue(ExportWholeProperty); } set { SetValue(ExportWholeProperty, value); } }
        public bool? Links { get { return (bool?) GetValue(LinksProperty); } set { SetValue(LinksProperty, value); } }
        public bool LinksRemoved { get { return (bool) GetValue(LinksRemovedProperty); } set { SetValue(LinksRemovedProperty, value); } }
        public bool LinksClosed { get { return (bool) GetValue(LinksClosedProperty); } set { SetValue(LinksClosedProperty, value); } }
        public bool? Cad { get { return (bool?) GetValue(CadProperty); } set { SetValue(CadProperty, value); } }
        public bool? Rooms { get { return (bool?) GetValue(RoomsProperty); } set { SetValue(RoomsProperty, value); } }
        public bool? Parts { get { return (bool?) GetValue(PartsProperty); } set { SetValue(PartsProperty, value); } }
        public bool? Levels { get { return (bool?) GetValue(LevelsProperty); } set { SetValue(LevelsProperty, value); } }
        public object Shared { get { return GetValue(SharedProperty); } set { SetValue(SharedProperty, value); } }
        public string Facet { get { return (string) GetValue(FacetProperty); } set { SetValue(FacetProperty, value); } }

        /// <summary>
        /// Fixed 240×160 box; all the hard-coded coordinates below are laid out in this space
        /// before the Lift shift.
        /// </summary>
        public NwcScheme() { Width = 240; Height = 160; }

        /// <summary>
        /// True unless Shared holds the bool false: null, a string or any other non-bool counts as
        /// shared, so only an explicit false switches DrawOrigin to its unshared look.
        /// </summary>
        public bool IsShared { get { var b = !(Shared is bool) || (bool) Shared; return b; } }

        // Facet to sides: 1 = 8, 1.5 = 12, 3.5 = 16.
        public static int Sides(string facet)
        {
            // Commas become dots before an invariant-culture parse, so "2,5" reads as 2.5 and
            // gives 12 sides; text that fails to parse falls back to 1 and gives 8.
            double d;
            if (!double.TryParse((facet ?? StringTable.StringAt112()).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) d = 1;
            // Clamped to 0.01..15 first: a negative value becomes 0.01 and yields 6 sides, while
            // 100 becomes 15 and yields 24.
            d = Math.Max(0.01, Math.Min(15, d));
            if (d < 0.75) return 6;
            if (d < 1.5) return 8;
            if (d < 3.5) return 12;
            if (d < 7.5) return 16;
            return 24;
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            var scope = ScopeView == true;

            // Raises the whole picture by Lift; the Pop at the end must stay paired with this
            // push.
            dc.PushTransform(new TranslateTransform(0, -Lift));
            DrawPlate(dc, ink);
            // Annex at 70% depth. With ScopeView on it becomes an unfilled dashed ghost, since the
            // view box then frames only the building.
            Prism(dc, Annex, Depth * 0.7, scope ? null : ink.Fill,
                scope ? ink.Pen(SchemeRole.Hint, 1, SchemeDraw.GhostDash) : ink.Outline(1.5));
            DrawBuilding(dc, ink);
            DrawLinked(dc, ink);
            if (scope) DrawViewBox(dc, ink);
            DrawOrigin(dc, ink);
            DrawPipe(dc, ink);
            dc.Pop();
        }

        void DrawPlate(DrawingContext dc, SchemeInk ink)
        {
            var cad = Cad == true;
            // With Cad on, the plate is filled and solidly outlined; otherwise it is an unfilled
            // dashed hint.
            var pen = cad ? ink.Outline(1.5) : ink.Pen(SchemeRole.Hint, 1, SchemeDraw.GhostDash);
            var a = new Point(46, 148);
            var b = new Point(170, 148);
            // Depth * 2.2 is (30.8, -17.6), giving the plate a deeper slant than the building.
            var shift = Depth * 2.2;
            dc.DrawGeometry(cad ? ink.Fill : null, pen, Quad(a, b, b + shift, a + shift));
            var line = cad ? ink.Pen(SchemeRole.Other, 1) : ink.Pen(SchemeRole.Hint, 1);
            Zigzag(dc, line, new Point(52, 144), 6);
            Zigzag(dc, line, new Point(150, 140), 4);
        }

        /// <summary>
        /// Each step advances 5 units in x and alternately rises then falls 3 units, so a zigzag
        /// spans 5 × steps in x; an even step count, as both callers use, ends at the starting
        /// height.
        /// </summary>
        static void Zigzag(DrawingContext dc, Pen pen, Point from, int steps)
        {
            var p = from;
            for (int i = 0; i < steps; i++)
            {
                var q = new Point(p.X + 5, p.Y + (i % 2 == 0 ? -3 : 3));
                dc.DrawLine(pen, p, q);
                p = q;
            }
        }

        void DrawBuilding(DrawingContext dc, SchemeInk ink)
        {
            var links = Levels == true;
            var outline = ink.Outline(1.5);
            var framing = ink.Pen(SchemeRole.Muted, 1);
            // With Levels on, the building becomes three separate 17-high slabs with 3-unit gaps
            // instead of one prism. Slab fronts run y 121..138, 101..118 and 81..98, so the top
            // slab sits 3 below Building.Top.
            if (links)
                for (int i = 0; i < 3; i++)
                {
                    var top = Building.Bottom - i * 20;
                    Prism(dc, new Rect(Building.X, top - 20 + 3, Building.Width, 17), Depth, ink.Fill, outline);
                }
            else
            {
                Prism(dc, Building, Depth, ink.Fill, outline);
                // Single-prism case: floor lines at y 118 and 98 cross the front and run back
                // along the side face by Depth.
                for (int i = 1; i < 3; i++)
                {
                    var y = Building.Bottom - i * 20;
                    dc.DrawLine(framing, new Point(Building.Left, y), new Point(Building.Right, y));
                    dc.DrawLine(framing, new Point(Building.Right, y), new Point(Building.Right, y) + Depth);
                }
            }
            var axis = links ? ink.Pen(SchemeRole.New, 1.5) : ink.Pen(SchemeRole.Other, 1.2);
            var cut = links ? ink.Of(SchemeRole.New) : ink.Of(SchemeRole.Other);
            // One axis tick and dot per storey, placed at the top of the extruded side face: ticks
            // run from x 154 to 162 at y 130, 110 and 90, with the dot at x 165. Levels switches
            // them to the New role and a thicker pen.
            for (int i = 0; i < 3; i++)
            {
                var y = Building.Bottom - i * 20 + Depth.Y;
                var x = Building.Right + Depth.X;
                dc.DrawLine(axis, new Point(x + 4, y), new Point(x + 12, y));
                dc.DrawEllipse(cut, null, new Point(x + 15, y), 2.5, 2.5);
            }
            // Parts — dividers on the side face.
            if (Parts == true)
            {
                var div = ink.Pen(SchemeRole.Other, 1);
                // Dividers run at 20% and 40% of the depth across the side face, offsets (2.8,
                // -1.6) and (5.6, -3.2).
                foreach (var t in new[] { 0.2, 0.4 })
                {
                    var off = Depth * t;
                    dc.DrawLine(div, new Point(Building.Right, Building.Top) + off, new Point(Building.Right, Building.Bottom) + off);
                }
            }
            // Dashed band inside the bottom storey: x 88..128, y 124..134.
            if (Rooms == true)
                dc.DrawRectangle(null, ink.Pen(SchemeRole.ClashOverlap, 1.5, SchemeDraw.GhostDash),
                    new Rect(Building.X + 8, Building.Bottom - 20 + 6, Building.Width - 16, 10));
        }

        void DrawViewBox(DrawingContext dc, SchemeInk ink)
        {
            // A blank or whitespace ViewName draws the box in the ClashSecond role instead of New.
            var role = string.IsNullOrWhiteSpace(ViewName) ? SchemeRole.ClashSecond : SchemeRole.New;
            var pen = ink.Pen(role, 1.3, SchemeDraw.GhostDash);
            var front = ViewBox; var d = ViewDepth;
            // Only the front rectangle, the top-face edges and the right-face edges are drawn; the
            // back-left vertical and back-bottom edges are left out, as they would be hidden.
            dc.DrawRectangle(null, pen, front);
            dc.DrawLine(pen, front.TopLeft, front.TopLeft + d);
            dc.DrawLine(pen, front.TopLeft + d, front.TopRight + d);
            dc.DrawLine(pen, front.TopRight, front.TopRight + d);
            dc.DrawLine(pen, front.TopRight + d, front.BottomRight + d);
            dc.DrawLine(pen, front.BottomRight, front.BottomRight + d);
            // Dot on the front top-left corner; ExportWhole true colours it ClashSecond, otherwise
            // New.
            var anchor = ExportWhole == true ? SchemeRole.ClashSecond : SchemeRole.New;
            dc.DrawEllipse(ink.Of(anchor), ink.Pen(SchemeRole.Other, 1), front.TopLeft, 3.5, 3.5);
        }

        void DrawLinked(DrawingContext dc, SchemeInk ink)
        {
            // Three exclusive states checked in order: LinksRemoved wins over LinksClosed, which
            // wins over Links. Each early return stops the later states from also drawing.
            var d = LinkedDepth;
            if (LinksRemoved)
            {
                Prism(dc, Linked, d, null, ink.Pen(SchemeRole.New, 1.5, SchemeDraw.GhostDash));
                var cross = ink.Pen(SchemeRole.New, 1.5);
                // Cross inset 3 units from each corner of the front face.
                dc.DrawLine(cross, new Point(Linked.Left + 3, Linked.Top + 3), new Point(Linked.Right - 3, Linked.Bottom - 3));
                dc.DrawLine(cross, new Point(Linked.Left + 3, Linked.Bottom - 3), new Point(Linked.Right - 3, Linked.Top + 3));
                // The link icon sits at (204, 80), above the block; only this removed state passes
                // true to SchemeDraw.Link.
                SchemeDraw.Link(dc, ink, new Point(Linked.X + Lift, Linked.Y - 16), true, SchemeRole.New);
                return;
            }
            if (LinksClosed)
            {
                Prism(dc, Linked, d, null, ink.Pen(SchemeRole.Other, 1.5, SchemeDraw.GhostDash));
                SchemeDraw.Link(dc, ink, new Point(Linked.X + Lift, Linked.Y - 16), false, SchemeRole.Other);
                // Lock placed at the front face centre lowered by 2, i.e. (201, 112).
                CleanupScheme.Lock(dc, ink, new Point(Linked.X + Linked.Width / 2, Linked.Y + Linked.Height / 2 + 2));
                return;
            }
            var filled = Links == true;
            Prism(dc, Linked, d, filled ? ink.Fill : null,
                filled ? ink.Pen(SchemeRole.ClashOverlap, 1.8) : ink.Pen(SchemeRole.Hint, 1, SchemeDraw.GhostDash));
            SchemeDraw.Link(dc, ink, new Point(Linked.X + Lift, Linked.Y - 16), false, filled ? SchemeRole.ClashOverlap : SchemeRole.Hint);
        }

        void DrawOrigin(DrawingContext dc, SchemeInk ink)
        {
            var mark = IsShared;
            // The fourth point repeats the first, so this closed figure is a triangle with its
            // apex at (20, 136) and base at y 148.
            var marker = Quad(new Point(Survey.X, Survey.Y - 8), new Point(Survey.X + 7, Survey.Y + 4),
                new Point(Survey.X - 7, Survey.Y + 4), new Point(Survey.X, Survey.Y - 8));
            if (mark)
            {
                // Shared: a dashed leader runs from the marker to the building corner, and the
                // marker is filled.
                dc.DrawLine(ink.Pen(SchemeRole.Other, 1, SchemeDraw.GhostDash), new Point(Survey.X + 5, Survey.Y), Corner);
                dc.DrawGeometry(ink.AccentLight, ink.Pen(SchemeRole.New, 1.6), marker);
            }
            else
            {
                // Unshared: the marker is only a dashed outline, and a crosshair circle of radius
                // 5 with arms of 7 marks Corner instead.
                dc.DrawGeometry(null, ink.Pen(SchemeRole.Hint, 1, SchemeDraw.GhostDash), marker);
                var anchor = ink.Pen(SchemeRole.New, 1.6);
                dc.DrawEllipse(ink.Card, anchor, Corner, 5, 5);
                dc.DrawLine(anchor, new Point(Corner.X - 7, Corner.Y), new Point(Corner.X + 7, Corner.Y));
                dc.DrawLine(anchor, new Point(Corner.X, Corner.Y - 7), new Point(Corner.X, Corner.Y + 7));
            }
        }

        // Pipe cross-section, its number of sides taken from the facet.
        void DrawPipe(DrawingContext dc, SchemeInk ink)
        {
            int n = Sides(Facet);
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // Vertices sit on a radius-11 circle; the -π/2 start puts vertex 0 straight above
                // the centre, so the polygon always has a point on top. With 8 sides the vertices
                // are 45° apart.
                for (int i = 0; i < n; i++)
                {
                    var a = 2 * Math.PI * i / n - Math.PI / 2;
                    var p = new Point(PipeCenter.X + 11 * Math.Cos(a), PipeCenter.Y + 11 * Math.Sin(a));
                    // The figure is filled and closed, so the edge from the last vertex back to
                    // the first is added without an extra LineTo.
                    if (i == 0) ctx.BeginFigure(p, true, true);
                    else ctx.LineTo(p, true, false);
                }
            }
            // Freezing makes the geometry read-only, which WPF can render without tracking
            // changes.
            g.Freeze();
            dc.DrawGeometry(ink.AccentLight, ink.Pen(SchemeRole.New, 1.5), g);
        }

        // Isometric prism: front face, depth, top.
        static void Prism(DrawingContext dc, Rect front, Vector depth, Brush fill, Pen pen)
        {
            // Top face first, then the right side face, then the front; the front goes last so its
            // outline covers the shared edges. With a null fill only outlines show.
            dc.DrawGeometry(fill, pen, Quad(front.TopLeft, front.TopRight, front.TopRight + depth, front.TopLeft + depth));
            dc.DrawGeometry(fill, pen, Quad(front.TopRight, front.BottomRight, front.BottomRight + depth, front.TopRight + depth));
            dc.DrawRectangle(fill, pen, front);
        }

        static Geometry Quad(Point a, Point b, Point c, Point d)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // A filled, closed figure: the side from d back to a is implied, and the geometry
                // is frozen before it is returned.
                ctx.BeginFigure(a, true, true);
                ctx.LineTo(b, true, false);
                ctx.LineTo(c, true, false);
                ctx.LineTo(d, true, false);
            }
            g.Freeze();
            return g;
        }
    }
}
