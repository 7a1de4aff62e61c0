using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using App.Caching;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;

namespace AlraDex.LinkManager.Views
{
    /// <summary>
    /// Vector diagram of the two ways a linked model can be placed: at the origin,
    /// or moved and rotated onto a survey point. Its ink comes from the shared
    /// scheme kit, so it recolours with every theme.
    /// </summary>
    public sealed class PlacementScheme : FrameworkElement
    {
        /// <summary>
        /// The default is the survey-point placement. AffectsRender redraws the diagram whenever
        /// Way changes.
        /// </summary>
        public static readonly DependencyProperty WayProperty =
            DependencyProperty.Register(StringTable.GetString7(), typeof(CacheSource), typeof(PlacementScheme),
                new FrameworkPropertyMetadata(CacheSource.Shared, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>Placed at the origin, or on the survey point.</summary>
        public CacheSource Way
        {
            get { return (CacheSource)GetValue(WayProperty); }
            set { SetValue(WayProperty, value); }
        }

        /// <summary>The viewport both drawings share, so the marks do not jump.</summary>
        private static readonly Rect Host = new Rect(24, 34, 88, 66);

        /// <summary>The origin's mark.</summary>
        public static readonly Point OriginMark = new Point(24, 100);

        /// <summary>The survey point's mark, same frame as <see cref="Host"/>.</summary>
        public static readonly Point SurveyMark = new Point(68, 136);

        // the link's outline, relative to its insertion point
        private static readonly Point[] LinkOutline =
            {
                new Point(0, 0), new Point(0, -40), new Point(20, -40), new Point(20, -18), new Point(50, -18), new Point(50, 0)
            };

        /// <summary>Where the link lands when placed on the survey point.</summary>
        private static readonly Point SharedAt = new Point(162, 104);

        /// <summary>The link's rotation when placed on the survey point.</summary>
        private const double SharedAngle = -12;

        /// <summary>
        /// The outline spans 50 wide by 40 tall, matching these sizes.
        /// </summary>
        private const double LinkWidth = 50, LinkHeight = 40, MarkRadius = 5;

        public PlacementScheme()
        {
            Width = 240; Height = 160;
            // The diagram is decorative, so mouse input passes through to what lies beneath.
            IsHitTestVisible = false;
            SnapsToDevicePixels = true;
            // Unsubscribing first means repeated Loaded events never attach the handler twice.
            // Unloaded detaches it so the static theme event does not keep an unloaded diagram
            // alive.
            Loaded += delegate { ThemeManager.ThemeChanged -= OnTheme; ThemeManager.ThemeChanged += OnTheme; };
            Unloaded += delegate { ThemeManager.ThemeChanged -= OnTheme; };
        }

        private void OnTheme(object sender, System.EventArgs e)
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Ink is looked up on every render, so the InvalidateVisual from a theme change picks
            // up the new colours.
            var ink = SchemeInk.For(this);
            var way = Way;

            // the viewport, in both frames alike
            dc.DrawRectangle(ink.Fill, ink.Outline(1.5), Host);

            // Any way other than Origin draws the ghost, while the leader below is drawn only for
            // Shared.
            if (way != CacheSource.Origin)
            {   // the link's ghost at the origin — shown only when it is placed elsewhere
                dc.DrawGeometry(null, ink.Pen(SchemeRole.Hint, 1.5, SchemeDraw.GhostDash), Link(OriginMark, 0));
            }

            // the link itself
            Point at;
            double turn = 0;
            if (way == CacheSource.Origin) { at = OriginMark; }
            else { at = SharedAt; turn = SharedAngle; }

            var brick = Link(at, turn);
            dc.DrawGeometry(ink.AccentLight, ink.Pen(SchemeRole.New, 2), brick);

            if (way == CacheSource.Shared)
            {   // a leader from the survey point to the placed link
                dc.DrawLine(ink.Pen(SchemeRole.New, 1), SurveyMark, at);
            }

            // the two marks, the active one highlighted
            var pen = ink.Pen(SchemeRole.Body, 1.2);
            var lit = ink.Pen(SchemeRole.New, 1.8);
            Circle(dc, ink, OriginMark, way == CacheSource.Origin ? lit : pen, way == CacheSource.Origin);
            Triangle(dc, ink, SurveyMark, way == CacheSource.Shared ? lit : pen, way == CacheSource.Shared);
        }

        private static StreamGeometry Link(Point at, double angle)
        {
            var t = new Matrix();
            // Rotate before translating so the outline turns about its own insertion point and is
            // then moved. For example, outline point (50, 0) at -12° becomes about (48.9, -10.4),
            // then lands near (210.9, 93.6) from SharedAt.
            t.Rotate(angle);
            t.Translate(at.X, at.Y);

            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                // The first outline point starts the figure, so only the remaining points go into
                // the polyline.
                var pts = new List<Point>(LinkOutline.Length - 1);
                for (int i = 1; i < LinkOutline.Length; i++)
                {
                    pts.Add(t.Transform(LinkOutline[i]));
                }

                var start = t.Transform(LinkOutline[0]);
                // The figure is closed, so the last point (50, 0) joins back to the start (0, 0)
                // with no repeated vertex.
                c.BeginFigure(start, true, true);
                c.PolyLineTo(pts, true, false);
            }
            // Freezing makes the geometry immutable and cheaper to render.
            g.Freeze();
            return g;
        }

        private static void Circle(DrawingContext dc, SchemeInk ink, Point c, Pen pen, bool lit)
        {   // the origin: circle + crosshair
            dc.DrawEllipse(lit ? ink.AccentLight : ink.Card, pen, c, MarkRadius, MarkRadius);
            // The crosshair runs 2 past the circle's edge, 7 each way from the centre.
            double r = MarkRadius + 2;
            dc.DrawLine(pen, new Point(c.X - r, c.Y), new Point(c.X + r, c.Y));
            dc.DrawLine(pen, new Point(c.X, c.Y - r), new Point(c.X, c.Y + r));
        }

        private static void Triangle(DrawingContext dc, SchemeInk ink, Point c, Pen pen, bool lit)
        {   // the survey point: an apex-up triangle
            var g = new StreamGeometry();
            using (var tri = g.Open())
            {
                // The apex sits 6 above the centre and the base 4.5 below, giving a 12-wide
                // triangle.
                tri.BeginFigure(new Point(c.X, c.Y - 6), true, true);
                tri.PolyLineTo(new Point[] { new Point(c.X + 6, c.Y + 4.5), new Point(c.X - 6, c.Y + 4.5) }, true, false);
            }
            g.Freeze();
            dc.DrawGeometry(lit ? ink.AccentLight : ink.Card, pen, g);
        }
    }
}
