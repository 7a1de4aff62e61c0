/*
 * Draws a fixed 240×160 sketch of five cleanup buckets, three on top and two centred below. Each
 * bucket shows a count, a kept item above a dashed rule and, if its count is positive, a candidate
 * below it. Callers pass tiles through Show and set Hovered, and both trigger a redraw. The static
 * Tile, Kept and Candidate methods give the layout rectangles, so other code can find a bucket's
 * parts without an instance. A theme change also forces a repaint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using ModelToolsAction = App.Ribbon.BrowserSection;

namespace AlraDex.ModelTools.Views
{
    /// Miniature of the cleanup pane: one bucket per action, what it keeps drawn
    /// above a dashed rule and its candidate below. Data flow is Show() -> _tiles -> OnRender.
    public sealed class CleanupScheme : FrameworkElement
    {
        private const double TileWidth = 74.0, TileHeight = 72.0;
        private static readonly Rect KeptArea = new Rect(6, 15, 62, 23);
        private static readonly Rect CandidateArea = new Rect(6, 45, 62, 23);
        /// <summary>
        /// Index in this array sets the bucket slot: the first three fill the top row and the last
        /// two the bottom row.
        /// </summary>
        private static readonly ModelToolsAction[] Order = { ModelToolsAction.Cad, ModelToolsAction.Views,
            ModelToolsAction.Filters, ModelToolsAction.Templates, ModelToolsAction.Groups };

        /// <summary>
        /// Replaced as a whole by Show and only read by OnRender; it is never null.
        /// </summary>
        private List<CleanupTile> _tiles = new List<CleanupTile>();
        private ModelToolsAction? _hovered;

        public CleanupScheme()
        {
            Width = 240.0; Height = 160.0;
            // Mouse input passes through this element, so hover state must be pushed in from
            // outside through Hovered.
            IsHitTestVisible = false;
            SnapsToDevicePixels = true;
            Loaded += (s, e) =>
            {
                // Removing before adding keeps one subscription when Loaded fires again after the
                // element re-enters the tree.
                ThemeManager.ThemeChanged -= OnTheme;
                ThemeManager.ThemeChanged += OnTheme;
            };
            // The event is reached through the type, so the handler would keep this element
            // referenced until it is removed here.
            Unloaded += (s, e) => ThemeManager.ThemeChanged -= OnTheme;
        }

        private void OnTheme(object sender, EventArgs e) => InvalidateVisual();

        public void Show(IEnumerable<CleanupTile> tiles)
        {
            // ToList copies the sequence, so later changes to the caller's source are not drawn.
            // Null gives an empty list, so nothing is drawn. Tiles are painted in the given order,
            // and two tiles of the same Kind overlap in one slot.
            _tiles = tiles != null ? tiles.ToList() : new List<CleanupTile>();
            InvalidateVisual();
        }

        public ModelToolsAction? Hovered
        {
            get { return _hovered; }
            set
            {
                // Skips the redraw when the value did not change; null clears the highlight.
                if (_hovered == value) return;
                _hovered = value;
                InvalidateVisual();
            }
        }

        /// <summary>Bucket N of five, left to right, two rows.</summary>
        public static Rect Tile(ModelToolsAction kind)
        {
            // Top slots step 79 across from x=4. Bottom slots start at 43.5 so the pair is
            // centred: Groups (index 4) gives x=122.5, and its right edge 196.5 leaves 43.5 on
            // each side of the 240 width.
            int i = Array.IndexOf(Order, kind);
            return i < 3 ? new Rect(4.0 + i * 79.0, 4.0, TileWidth, TileHeight)
                         : new Rect(43.5 + (i - 3) * 79.0, 84.0, TileWidth, TileHeight);
        }

        /// <summary>Where <paramref name="kind"/>'s kept item is drawn inside its bucket
        /// (upper half); the rectangle is never painted.</summary>
        public static Rect Kept(ModelToolsAction kind) => Offset(KeptArea, Tile(kind));

        /// <summary>Where the candidate is drawn inside its bucket (lower half).</summary>
        public static Rect Candidate(ModelToolsAction kind) => Offset(CandidateArea, Tile(kind));

        /// <summary>
        /// Moves a bucket-relative area into element space, e.g. Kept(Templates) = (43.5+6, 84+15)
        /// = (49.5, 99), size 62×23.
        /// </summary>
        private static Rect Offset(Rect area, Rect tile) => new Rect(tile.X + area.X, tile.Y + area.Y, area.Width, area.Height);

        protected override void OnRender(DrawingContext dc)
        {
            var ink = SchemeInk.For(this);
            foreach (var tile in _tiles) Tile(dc, ink, tile, _hovered == tile.Kind);
        }

        private static void Tile(DrawingContext dc, SchemeInk ink, CleanupTile tile, bool hovered)
        {
            var r = Tile(tile.Kind);
            // A zero or negative count draws the bucket muted and unfilled, with no candidate and
            // no cross.
            bool empty = tile.Count <= 0;
            dc.DrawRoundedRectangle(hovered ? ink.Hover : null, ink.Pen(SchemeRole.Muted), r, 4.0, 4.0);
            // Count colour: Muted when empty, else Danger when checked, else Body.
            SchemeDraw.Text(dc, ink, tile.Count.ToString(), new Point(r.Right - 10.0, r.Top + 8.0), ink.Of(empty ? SchemeRole.Muted : tile.Checked ? SchemeRole.Danger : SchemeRole.Body), 10.0);
            // 41.5 falls in the gap between the kept area, which ends at 38, and the candidate
            // area, which starts at 45.
            double cut = r.Top + 41.5;   // the dashed rule between kept item and candidate
            dc.DrawLine(ink.Pen(SchemeRole.Muted, 1.0, 2.0, 2.0), new Point(r.Left + 6.0, cut), new Point(r.Right - 6.0, cut));

            var kept = Kept(tile.Kind);
            var candidate = Candidate(tile.Kind);
            // The last argument is the tile's empty flag, so an empty tile's kept item gets a null
            // Fill.
            var body = new Body(ink, empty ? SchemeRole.Muted : SchemeRole.Body, 1.0, empty);
            Kept(dc, ink, body, tile.Kind, kept);
            // Stops before the candidate, so empty buckets show only their kept item.
            if (empty) return;

            // Both ghosts pass true, so their Fill is null. A checked tile gets a 1.5-wide Danger
            // pen instead of the Body pen.
            var ghost = tile.Checked ? new Body(ink, SchemeRole.Danger, 1.5, true) : new Body(ink, SchemeRole.Body, 1.0, true);
            Candidate(dc, ink, ghost, tile.Kind, candidate);
            // The cross sits 4 units in from the candidate area's bottom-right corner, so its 3.5
            // arms stay inside.
            if (tile.Checked) Warn(dc, ink.Pen(SchemeRole.Danger, 1.5), new Point(candidate.Right - 4.0, candidate.Bottom - 4.0));
        }

        /// <summary>What the bucket keeps, drawn with <paramref name="body"/>.</summary>
        private static void Kept(DrawingContext dc, SchemeInk ink, Body body, ModelToolsAction kind, Rect a)
        {
            // The connector line is thin for an unfilled body and a Body-role pen otherwise.
            var tie = (body.Fill == null ? body.Thin : ink.Pen(SchemeRole.Body));
            switch (kind)
            {
                case ModelToolsAction.Cad:
                    Walls(dc, body, new Rect(a.X + 12.0, a.Y + 1.0, 38.0, 21.0));
                    return;
                case ModelToolsAction.Views:
                    var sheet = new Rect(a.X + 14.0, a.Y, 34.0, 23.0);
                    // An unfilled body gets a plain outline. A filled one gets the shared sheet
                    // drawing in the Hint role.
                    if (body.Fill == null) dc.DrawRectangle(null, body.Pen, sheet); else SchemeDraw.Sheet(dc, ink, sheet, SchemeRole.Hint, true);
                    ViewFrame(dc, body, new Rect(sheet.X + 5.0, sheet.Y + 3.0, 14.0, 11.0));
                    return;
                case ModelToolsAction.Filters:
                    ViewFrame(dc, body, new Rect(a.X + 6.0, a.Y + 1.0, 24.0, 21.0));
                    dc.DrawLine(tie, new Point(a.X + 30.0, a.Y + 11.5), new Point(a.X + 38.0, a.Y + 11.5));
                    Funnel(dc, body, new Rect(a.X + 39.0, a.Y + 3.0, 17.0, 17.0));
                    return;
                case ModelToolsAction.Templates:
                    ViewFrame(dc, body, new Rect(a.X + 6.0, a.Y + 1.0, 24.0, 21.0));
                    dc.DrawLine(tie, new Point(a.X + 30.0, a.Y + 11.5), new Point(a.X + 38.0, a.Y + 11.5));
                    Template(dc, body, new Rect(a.X + 39.0, a.Y + 1.0, 17.0, 21.0));
                    return;
                case ModelToolsAction.Groups:
                    Bracket(dc, body, new Rect(a.X + 14.0, a.Y, 34.0, 23.0));
                    dc.DrawRectangle(body.Fill, body.Pen, new Rect(a.X + 19.0, a.Y + 5.0, 10.0, 13.0));
                    dc.DrawRectangle(body.Fill, body.Pen, new Rect(a.X + 33.0, a.Y + 9.0, 10.0, 9.0));
                    return;
            }
        }

        /// <summary>The candidate the bucket would remove, drawn unfilled with
        /// <paramref name="ghost"/>.</summary>
        private static void Candidate(DrawingContext dc, SchemeInk ink, Body ghost, ModelToolsAction kind, Rect a)
        {
            switch (kind)
            {
                case ModelToolsAction.Cad:
                    // Rotates −8° about (31, 11.5), the centre of the 38×19 rectangle drawn next,
                    // so the tilted sheet stays in place.
                    dc.PushTransform(new RotateTransform(-8.0, a.X + 31.0, a.Y + 11.5));
                    dc.DrawRectangle(null, ghost.Pen, new Rect(a.X + 12.0, a.Y + 2.0, 38.0, 19.0));
                    dc.DrawLine(ghost.Pen, new Point(a.X + 12.0, a.Y + 9.0), new Point(a.X + 36.0, a.Y + 9.0));
                    dc.DrawLine(ghost.Pen, new Point(a.X + 24.0, a.Y + 2.0), new Point(a.X + 24.0, a.Y + 21.0));
                    dc.DrawEllipse(null, ghost.Pen, new Point(a.X + 41.0, a.Y + 14.0), 4.5, 4.5);
                    // Pop ends the rotation, so the cross and later buckets are not drawn rotated.
                    dc.Pop();
                    return;
                case ModelToolsAction.Views:
                    ViewFrame(dc, ghost, new Rect(a.X + 8.0, a.Y + 2.0, 20.0, 19.0));
                    ViewFrame(dc, ghost, new Rect(a.X + 32.0, a.Y + 2.0, 20.0, 19.0));
                    return;
                case ModelToolsAction.Filters:
                    Funnel(dc, ghost, new Rect(a.X + 22.0, a.Y + 3.0, 17.0, 17.0));
                    return;
                case ModelToolsAction.Templates:
                    Template(dc, ghost, new Rect(a.X + 22.0, a.Y + 1.0, 17.0, 21.0));
                    return;
                case ModelToolsAction.Groups:
                    Bracket(dc, ghost, new Rect(a.X + 14.0, a.Y, 34.0, 23.0));
                    return;
            }
        }

        /// <summary>A cross centred on <paramref name="p"/>, marking a checked candidate.</summary>
        private static void Warn(DrawingContext dc, Pen pen, Point p)
        {
            const double Arm = 3.5;
            dc.DrawLine(pen, new Point(p.X - Arm, p.Y - Arm), new Point(p.X + Arm, p.Y + Arm));
            dc.DrawLine(pen, new Point(p.X - Arm, p.Y + Arm), new Point(p.X + Arm, p.Y - Arm));
        }

        /// <summary>CAD: a frame drawn as an even-odd ring.</summary>
        private static void Walls(DrawingContext dc, Body ink, Rect outer)
        {
            var inner = outer;
            // Rect is a struct, so this shrinks only the copy. A 38×21 outer becomes a 32×15
            // inner.
            inner.Inflate(-3.0, -3.0);
            // With EvenOdd the overlap of the two rectangles stays unfilled, leaving a 3-unit
            // ring.
            var g = new GeometryGroup { FillRule = FillRule.EvenOdd };
            g.Children.Add(new RectangleGeometry(outer));
            g.Children.Add(new RectangleGeometry(inner));
            g.Freeze();
            dc.DrawGeometry(ink.Fill, ink.Pen, g);
        }

        /// <summary>A view: its frame with an inner band filled.</summary>
        private static void ViewFrame(DrawingContext dc, Body ink, Rect frame)
        {
            dc.DrawRectangle(null, ink.Pen, frame);
            var band = frame;
            // Insets a quarter on each side, giving a centred band half the size. A 24×21 frame
            // gives a 12×10.5 band.
            band.Inflate(-frame.Width * 0.25, -frame.Height * 0.25);
            dc.DrawRectangle(ink.Fill, ink.Thin, band);
        }

        /// <summary>A funnel, widest at the top.</summary>
        private static void Funnel(DrawingContext dc, Body ink, Rect r)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                // The closed figure returns from the last point to the top-left to form the
                // funnel's left edge.
                c.BeginFigure(new Point(r.Left, r.Top), true, true);
                c.LineTo(new Point(r.Right, r.Top), true, false);
                c.LineTo(new Point(r.X + r.Width * 0.6, r.Y + r.Height * 0.5), true, false);
                c.LineTo(new Point(r.X + r.Width * 0.6, r.Bottom), true, false);
                // The spout's left side ends 15% higher than its right side, which slants the tip.
                c.LineTo(new Point(r.X + r.Width * 0.4, r.Bottom - r.Height * 0.15), true, false);
                c.LineTo(new Point(r.X + r.Width * 0.4, r.Y + r.Height * 0.5), true, false);
            }
            g.Freeze();
            dc.DrawGeometry(ink.Fill, ink.Pen, g);
        }

        /// <summary>A document with one corner cut and two text lines.</summary>
        private static void Template(DrawingContext dc, Body ink, Rect r)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(new Point(r.Left, r.Top), true, true);
                // Cuts a 5×5 corner off the top right before running down the right edge.
                c.LineTo(new Point(r.Right - 5.0, r.Top), true, false);
                c.LineTo(new Point(r.Right, r.Top + 5.0), true, false);
                c.LineTo(new Point(r.Right, r.Bottom), true, false);
                c.LineTo(new Point(r.Left, r.Bottom), true, false);
            }
            g.Freeze();
            dc.DrawGeometry(ink.Fill, ink.Pen, g);
            dc.DrawLine(ink.Thin, new Point(r.Left + 3.0, r.Top + 9.0), new Point(r.Right - 3.0, r.Top + 9.0));
            dc.DrawLine(ink.Thin, new Point(r.Left + 3.0, r.Top + 14.0), new Point(r.Right - 3.0, r.Top + 14.0));
        }

        /// <summary>A selection frame with L-corner brackets.</summary>
        private static void Bracket(DrawingContext dc, Body ink, Rect r)
        {
            // The clone is a modifiable copy, so adding the dash does not alter the body's shared
            // pen. A frozen pen could not be changed at all.
            var pen = ink.Pen.Clone();
            pen.DashStyle = new DashStyle(new[] { 2.0, 2.0 }, 0.0);
            pen.Freeze();
            dc.DrawRectangle(null, pen, r);
            foreach (var corner in new[] { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight })
            {
                // Signs point each arm inward: left corners extend right and top corners extend
                // down, by 5 units.
                double sx = corner.X == r.Left ? 1.0 : -1.0;
                double sy = corner.Y == r.Top ? 1.0 : -1.0;
                dc.DrawLine(ink.Pen, corner, new Point(corner.X + sx * 5.0, corner.Y));
                dc.DrawLine(ink.Pen, corner, new Point(corner.X, corner.Y + sy * 5.0));
            }
        }

        /// <summary>
        /// Pen, detail pen and fill for one drawing state. A true solid flag gives a null Fill,
        /// which draws shapes as outlines only.
        /// </summary>
        private sealed class Body
        {
            public readonly Pen Pen, Thin;
            public readonly Brush Fill;
            public Body(SchemeInk ink, SchemeRole role, double width = 1.0, bool solid = false)
            {
                // Only an unfilled-solid-flag Body role gets the outline pen. A live kept item
                // (Body, 1.0, false) gets Outline(1.0), ink.Fill and a Muted thin pen.
                Pen = role == SchemeRole.Body && !solid ? ink.Outline(width) : ink.Pen(role, width);
                Fill = solid ? null : ink.Fill;
                // A checked ghost (Danger, 1.5, true) gets a Danger pen of 1.5, no fill and a
                // Danger thin pen of default width.
                Thin = ink.Pen(role == SchemeRole.Body && !solid ? SchemeRole.Muted : role);
            }
        }
    }
}
