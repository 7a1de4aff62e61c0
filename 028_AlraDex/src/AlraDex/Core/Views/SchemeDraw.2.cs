using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// The drawing rules of the language: the shape primitives, with their sizes written in.
    /// <para>
    /// These are static and do not know about widgets. A screen calls
    /// <code>SchemeDraw.Level(dc, ink, …)</code>
    /// , and a widget that needs to host a graphic derives from <see cref="SchemeElement"/>. Keep nothing per
    /// instance.
    /// </para>
    /// </summary>
    public static class SchemeDraw
    {
        // ─── Shape values ─────────────────────────────────────────────────────────

        public const double LeaderDot = 1.8;
        /// <summary>
        /// Half of the tick's extent along each axis. Tick turns the stroke 45° off the line, so it
        /// reaches about 3.2 × √2 ≈ 4.5 to each side of the point.
        /// </summary>
        public const double TickHalf = 3.2;     // a stroke across every dimension extension line
        public const double BubbleRadius = 7;
        public const double ClashTint = 0.35;
        public const double ArrowHead = 6;

        /// <summary>The dash rhythm of a grid axis</summary>
        public static readonly double[] AxisDash = [6, 2, 1.5, 2];

        /// <summary>The dash of a withdrawn or only outlined shape</summary>
        public static readonly double[] GhostDash = [4, 3];

        // ─── The section ──────────────────────────────────────────────────────────

        /// <summary>
        /// A wall and slab in section.
        /// <para>
        /// The finish, the plaster above and below the slab and the screed are drawn as plain parts first; the core
        /// and the slab are then hatched together as one cut.
        /// </para>
        /// </summary>
        /// <returns>Where each part went, for a legend that points at the thing it names.</returns>
        public static SchemeSectionLayout Section(DrawingContext dc, SchemeInk ink, Rect frame, SchemeRole material,
            double step = 4)
        {
            var layout = SectionLayout(frame);
            if (layout == null)
                return null;

            SectionPart(dc, ink, layout.Finish);
            SectionPart(dc, ink, layout.PlasterAbove);
            SectionPart(dc, ink, layout.PlasterBelow);
            SectionPart(dc, ink, layout.Screed);

            // The core and the slab form one cut, hatched in one go
            var core = new CombinedGeometry(GeometryCombineMode.Union,
                new RectangleGeometry(layout.Core), new RectangleGeometry(layout.Slab));
            // Freezing lets WPF keep the geometry as fixed content and skip change tracking.
            core.Freeze();
            Hatch(dc, ink, core, material, step);
            return layout;
        }

        /// <summary>Where the parts of <see cref="Section"/> go before anything is drawn - a legend needs them too</summary>
        public static SchemeSectionLayout SectionLayout(Rect frame)
        {
            // Below 20 px the fixed 3 px minimums would crowd the parts out, so no layout is given
            // and Section draws nothing.
            if (frame.IsEmpty || frame.Width < 20 || frame.Height < 20)
                return null;
            var width = frame.Width;
            var height = frame.Height;

            // Worked example for a 100 × 200 frame: plaster 5, core 18, cx = left + 23, slab top
            // at top + 92, slab 28 high, screed 9, band at top + 120.
            var plasterW = Math.Max(3, width * 0.05);
            var coreW = width * 0.18;
            var fitW = Math.Max(3, width * 0.05);
            var cx = frame.Left + plasterW + coreW;
            // The slab stands a little below the mid-height, with room for the plaster above it
            var slabTop = frame.Top + height * 0.46;
            var slabH = height * 0.14;
            var screedH = Math.Max(3, height * 0.045);
            var band = slabTop + slabH;

            return new SchemeSectionLayout
            {
                Finish = new Rect(frame.Left, frame.Top, plasterW, height),
                Core = new Rect(frame.Left + plasterW, frame.Top, coreW, height),
                PlasterAbove = new Rect(cx, frame.Top, fitW, slabTop - screedH - frame.Top),
                PlasterBelow = new Rect(cx, band, fitW, frame.Bottom - band),
                Screed = new Rect(cx + fitW, slabTop - screedH, frame.Right - cx - fitW, screedH),
                Slab = new Rect(cx, slabTop, frame.Right - cx, slabH),
            };
        }

        private static void SectionPart(DrawingContext dc, SchemeInk ink, Rect r)
        {
            // Parts that come out with no size on a small frame are skipped rather than drawn as a
            // hairline.
            if (r.Width > 0 && r.Height > 0)
                dc.DrawRectangle(ink.Fill, ink.Outline(1), r);
        }

        // ─── Leaders, marks, dimensions ────────────────────────────────────────────

        /// <summary>A line to what a note names, with a dot over the thing itself</summary>
        public static void Leader(DrawingContext dc, SchemeInk ink, Point from, Point to, SchemeRole role)
        {
            // A leader in the body role is drawn muted and thin so it does not compete with the
            // thing it names.
            var pen = role == SchemeRole.Body ? ink.Pen(SchemeRole.Muted, 1) : ink.Pen(role);
            dc.DrawLine(pen, from, to);
            dc.DrawEllipse(pen.Brush, null, to, LeaderDot, LeaderDot);
        }

        /// <summary>The diagonal stroke across a dimension's extension line</summary>
        public static void Tick(DrawingContext dc, Pen pen, Point at, Vector direction)
        {
            // A zero direction cannot be normalized, so it falls back to horizontal and the tick
            // is still drawn.
            if (direction.Length < 1e-9)
                direction = new Vector(1, 0);
            direction.Normalize();
            var d = TickHalf;
            // This rotates the unit direction by -45° and scales it by TickHalf. For a horizontal
            // line, (1,0) becomes (3.2,-3.2), so the stroke runs from lower left to upper right
            // across the point.
            var along = new Vector((direction.X + direction.Y) * d, (direction.Y - direction.X) * d);
            dc.DrawLine(pen, at - along, at + along);
        }

        private static Brush Label(SchemeInk ink, SchemeRole role)
            => role is SchemeRole.Body or SchemeRole.Thin ? ink.Of(SchemeRole.Hint) : ink.Of(role);

        /// <summary>Text in the figure's own face, centred; returns its box for a caller that draws a gap around it.</summary>
        public static Rect Text(DrawingContext dc, SchemeInk ink, string text, Point center,
            Brush brush, double size = 10)
        {
            // An empty text draws nothing and returns a zero box at the centre, so callers can
            // still use the box.
            if (string.IsNullOrEmpty(text))
                return new Rect(center, new Size(0, 0));
            var t = Format(ink, text, brush, size);
            var origin = new Point(center.X - t.Width / 2, center.Y - t.Height / 2);
            dc.DrawText(t, origin);
            return new Rect(origin, new Size(t.Width, t.Height));
        }

        public static Size Measure(SchemeInk ink, string text, double size = 10)
        {
            if (string.IsNullOrEmpty(text))
                return new Size(0, 0);
            var t = Format(ink, text, Brushes.Transparent, size);
            return new Size(t.Width, t.Height);
        }

        private static FormattedText Format(SchemeInk ink, string text, Brush brush, double size)
            => new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                ink.Typeface, size, brush, ink.PixelsPerDip);

        /// <summary>
        /// A level: a full-width line, a triangular mark near one end of it, and the figure on a shelf above the mark.
        /// <para>
        /// <paramref name="markRight"/> puts the mark at the right end, with the shelf running to the left.
        /// </para>
        /// </summary>
        public static void Level(DrawingContext dc, SchemeInk ink, double x1, double x2, double y, string text,
            bool markRight, SchemeRole role, bool dashed)
        {
            var pen = dashed ? ink.Pen(role, 1, new double[] { 8, 3 }) : ink.Pen(role);
            dc.DrawLine(pen, new Point(x1, y), new Point(x2, y));

            var brush = Label(ink, role);
            // The mark stands 14 px in from the chosen end. `sense` turns the shelf toward the
            // inside of the line.
            var end = markRight ? x2 - 14 : x1 + 14;
            var sense = markRight ? -1 : 1;

            var mark = new StreamGeometry();
            using (var g = mark.Open())
            {
                // The triangle's tip touches the line and its 8 px base lies 4 px above. A stem
                // then rises to the shelf at y - 12.
                g.BeginFigure(new Point(end, y), true, true);
                g.LineTo(new Point(end - 4, y - 4), true, false);
                g.LineTo(new Point(end + 4, y - 4), true, false);
            }
            mark.Freeze();
            dc.DrawGeometry(brush, null, mark);

            var ink2 = ink.Pen(role);
            dc.DrawLine(ink2, new Point(end, y - 4), new Point(end, y - 12));

            var measure = Measure(ink, text);
            // The shelf is at least 24 px long so an empty or short figure still gets a readable
            // mark. Otherwise it is 4 px longer than the text.
            var shelf = Math.Max(24, measure.Width + 4);
            dc.DrawLine(ink2, new Point(end, y - 12), new Point(end + sense * shelf, y - 12));
            if (!string.IsNullOrEmpty(text))
                Text(dc, ink, text, new Point(end + sense * shelf / 2, y - 12 - measure.Height / 2 - 0.5), brush);
        }

        /// <summary>A mark, a work order, a drawing number: a box the figure is set in</summary>
        public static Rect Tag(DrawingContext dc, SchemeInk ink, Point center, string text, SchemeRole role)
        {
            var t = Measure(ink, text);
            var box = new Rect(center.X - t.Width / 2 - 4, center.Y - t.Height / 2 - 1, t.Width + 8, t.Height + 2);
            dc.DrawRoundedRectangle(role == SchemeRole.New ? ink.AccentLight : ink.Card,
                ink.Pen(role), box, 3, 3);
            Text(dc, ink, text, center, role == SchemeRole.Body ? ink.Text : ink.Of(role));
            return box;
        }

        /// <summary>
        /// A dimension. It is given the points themselves, so it does not measure and cannot disagree with what it
        /// measured. Nothing is hatched - the terminals are the diagonal ticks, and the text is the value.
        /// </summary>
        /// <param name="labels">The section between each two points; shorter than the runs leaves the rest unnamed</param>
        public static void Dimension(DrawingContext dc, SchemeInk ink, IList<Point> points, double offset,
            IList<string> labels, SchemeRole role)
        {
            if (points == null || points.Count < 2)
                return;
            var along = points[points.Count - 1] - points[0];
            if (along.Length < 1e-9) return;
            along.Normalize();
            var across = new Vector(-along.Y, along.X);
            var beyond = offset >= 0 ? 1 : -1;

            // Labels read from the right or the top, never upside down
            var labelAcross = across.Y < -0.5 || (Math.Abs(across.Y) <= 0.5 && across.X < 0) ? across : -across;

            var pen = ink.Pen(role);
            var thick = ink.Pen(role, 1.5);
            var marks = new List<double>();
            foreach (var at in points)
            {
                // Each point is projected onto the line from the first point. The marks are
                // distances along the line, so points given out of order still place their ticks
                // correctly.
                var d = (at - points[0]) * along;
                var acrossD = (at - points[0]) * across;
                marks.Add(d);
                var to = points[0] + along * d + across * offset;
                // A point lying on the dimension line needs no extension line
                if (Math.Abs(acrossD - offset) > 2.5)
                    dc.DrawLine(pen, at + across * (beyond * 2), to + across * (beyond * 2));
                Tick(dc, thick, to, along);
            }

            // The dimension line spans the outermost marks rather than the first and last points,
            // and runs 3 px past each so the end ticks sit on it.
            var from = double.MaxValue;
            var until = double.MinValue;
            foreach (var d in marks) { from = Math.Min(from, d); until = Math.Max(until, d); }
            var start = points[0] + across * offset;
            dc.DrawLine(pen, start + along * (from - 3),
                start + along * (until + 3));

            if (labels == null)
                return;
            var brush = Label(ink, role);
            // A label names the run between marks i and i+1. Labels beyond the runs are ignored,
            // and empty entries leave their run unnamed.
            for (var i = 0; i + 1 < marks.Count && i < labels.Count; i++)
            {
                if (string.IsNullOrEmpty(labels[i]))
                    continue;
                var mid = start + along * ((marks[i] + marks[i + 1]) / 2);
                var measure = Measure(ink, labels[i]);
                // The label stands off the line by half its extent across the line: its width when
                // the line is near vertical, its height otherwise, plus 1 px.
                var stand = (Math.Abs(across.X) > 0.5 ? measure.Width : measure.Height) / 2 + 1;
                Text(dc, ink, labels[i], mid + labelAcross * stand, brush);
            }
        }

        /// <summary>A grid: a dash-dot line with its bubble at an end</summary>
        public static void Axis(DrawingContext dc, SchemeInk ink, Point from, Point to, string mark,
            SchemeBubble bubble, SchemeRole role)
        {
            dc.DrawLine(ink.Pen(role, 1, AxisDash), from, to);

            // The line is drawn even when it has no length. Only the bubbles need a direction.
            var direction = to - from;
            if (direction.Length < 1e-9)
                return;
            direction.Normalize();
            if (bubble == SchemeBubble.End || bubble == SchemeBubble.Both)
                Bubble(dc, ink, to + direction * BubbleRadius, mark, role);
            if (bubble == SchemeBubble.Start || bubble == SchemeBubble.Both)
                Bubble(dc, ink, from - direction * BubbleRadius, mark, role);
        }

        // ─── Arrows, links, sheets ────────────────────────────────────────────────

        private static void Bubble(DrawingContext dc, SchemeInk ink, Point center, string mark, SchemeRole role)
        {
            dc.DrawEllipse(ink.Card, ink.Pen(role), center, BubbleRadius, BubbleRadius);
            Text(dc, ink, mark, center, ink.Of(role), 8.5);
        }

        /// <summary>An arrow the length of what it is said about, head first - nothing is drawn for a zero length</summary>
        public static void Arrow(DrawingContext dc, SchemeInk ink, Point from, Point to, SchemeRole role)
        {
            var along = to - from;
            if (along.Length < 1e-9)
                return;
            along.Normalize();
            var across = new Vector(-along.Y, along.X);
            var root = to - along * ArrowHead;
            // Only a positive distance from start to head root gets a shaft. A short arrow is head
            // alone, drawn from its tip backwards.
            if ((root - from) * along > 0)   // no shaft when the arrow is shorter than its head
                dc.DrawLine(ink.Pen(role, 1.5), from, root);
            var head = new StreamGeometry();
            using (var g = head.Open())
            {
                g.BeginFigure(to, true, true);
                g.LineTo(root + across * 3.5, true, false);
                g.LineTo(root - across * 3.5, true, false);
            }
            head.Freeze();
            dc.DrawGeometry(ink.Of(role), null, head);
        }

        /// <summary>Two links; broken they stand apart</summary>
        public static void Link(DrawingContext dc, SchemeInk ink, Point center, bool broken, SchemeRole role)
        {
            // Each link is 9 × 6. Joined, the centres are 6 apart, so the two overlap by 3.
            // Broken, they are 12 apart and leave a 3 px gap.
            var gap = broken ? 6 : 3;
            var pen = ink.Pen(role, 1.5);
            dc.DrawRoundedRectangle(null, pen,
                new Rect(center.X - gap - 4.5, center.Y - 3, 9, 6), 3, 3);
            dc.DrawRoundedRectangle(null, pen,
                new Rect(center.X + gap - 4.5, center.Y - 3, 9, 6), 3, 3);
            if (!broken) return;
            var through = ink.Pen(role);
            // The two short strokes in the gap mark the break.
            dc.DrawLine(through, new Point(center.X - 1, center.Y - 5), new Point(center.X - 3, center.Y - 8));
            dc.DrawLine(through, new Point(center.X + 1, center.Y + 5), new Point(center.X + 3, center.Y + 8));
        }

        /// <summary>
        /// A sheet: the drawing border, and in the corner a stamp naming the work order. Returns what is left for the
        /// drawing itself - the space the scale is answered in.
        /// </summary>
        public static Rect Sheet(DrawingContext dc, SchemeInk ink, Rect paper, SchemeRole frame, bool stamp)
        {
            dc.DrawRectangle(ink.Fill, ink.Outline(1.5), paper);
            // Everything below was measured on an A4 sheet; a larger one keeps it in proportion to the paper
            var fit = Math.Max(paper.Width, paper.Height) / 297;
            // The border sits 20 units in from the left and 5 units in from the other sides, which
            // is why width and height lose 25 and 10. It is clamped at zero for tiny paper.
            var border = new Rect(paper.X + 20 * fit, paper.Y + 5 * fit,
                Math.Max(0, paper.Width - 25 * fit),
                Math.Max(0, paper.Height - 10 * fit));
            var borderPen = ink.Pen(frame == SchemeRole.Body ? SchemeRole.Hint : frame);
            dc.DrawRectangle(null, borderPen, border);
            if (!stamp)
                return border;

            // The stamp is at most 185 × 55 units, but never more than half the border's width or
            // 30% of its height.
            var title = new Rect(border.Right - Math.Min(border.Width * 0.5, 185 * fit),
                border.Bottom - Math.Min(border.Height * 0.30, 55 * fit),
                Math.Min(border.Width * 0.5, 185 * fit),
                Math.Min(border.Height * 0.30, 55 * fit));
            dc.DrawRectangle(null, borderPen, title);
            dc.DrawLine(borderPen, new Point(title.X, title.Y + title.Height / 2), new Point(title.Right, title.Y + title.Height / 2));
            dc.DrawLine(borderPen, new Point(title.X + title.Width / 3, title.Y), new Point(title.X + title.Width / 3, title.Bottom));
            return border;
        }

        /// <summary>Hatches a rectangular cut</summary>
        public static void Hatch(DrawingContext dc, SchemeInk ink, Rect area, SchemeRole role, double step)
            => Hatch(dc, ink, new RectangleGeometry(area), role, step);

        /// <summary>Hatches inside any cut, not only a rectangle: wall finishes, section cuts, the core.</summary>
        public static void Hatch(DrawingContext dc, SchemeInk ink, Geometry area, SchemeRole role, double step)
        {
            if (area == null)
                return;
            var r = area.Bounds;
            if (r.IsEmpty)
                return;
            // A step below 2 would pack the hatch lines almost solid, and a step of zero or less
            // would never end the loop.
            step = Math.Max(2, step);
            // Fill first, then the hatch, then the cut outline itself
            dc.DrawGeometry(ink.Fill, null, area);
            // Clipping to the geometry keeps the hatch inside a non-rectangular cut, such as the
            // union drawn by Section.
            dc.PushClip(area);
            var pen = role == SchemeRole.Body ? ink.Pen(SchemeRole.Muted, 0.75) : ink.Pen(role, 0.75);
            // Starting one height left of the bounds means each 45° line, which rises a full
            // height over a full height of run, covers the left corner. Lines that fall outside
            // the shape are cut off by the clip.
            for (var x = r.Left - r.Height; x < r.Right; x += step)
                dc.DrawLine(pen, new Point(x, r.Bottom), new Point(x + r.Height, r.Top));
            dc.Pop();
            // The outline is drawn after the hatch so line ends never lie over the cut's edge.
            dc.DrawGeometry(null, role == SchemeRole.Body ? ink.Outline(1.5)
                : ink.Pen(role, 1.5), area);
        }

        /// <summary>The pen for how an element is seen: cut, in projection, or beyond</summary>
        public static Pen SeenPen(SchemeInk ink, SchemeSeen seen, double scale = 1)
        {
            switch (seen)
            {
                case SchemeSeen.Cut: return ink.Pen(SchemeRole.Was, 2 * scale);
                case SchemeSeen.Projection: return ink.Pen(SchemeRole.Muted, 1.5 * scale);
                case SchemeSeen.Beyond: return ink.Pen(SchemeRole.Muted, 1 * scale, new double[] { 3, 2 });
                default: return ink.Pen(SchemeRole.Hint, 1 * scale);
            }
        }

        /// <summary>
        /// A leaf with its swing: lines from the two far corners to the midpoint of the hinge side.
        /// </summary>
        public static void Door(DrawingContext dc, SchemeInk ink, Rect leaf, bool hingeLeft, SchemeSeen seen)
        {
            // Nothing to draw for a degenerate leaf
            if (leaf.IsEmpty || leaf.Width < 1 || leaf.Height < 1)
                return;
            dc.DrawRectangle(null, SeenPen(ink, seen), leaf);
            var swing = SeenPen(ink, seen, 0.5);
            var hinge = new Point(hingeLeft ? leaf.Left : leaf.Right, (leaf.Top + leaf.Bottom) / 2);
            var far = hingeLeft ? leaf.Right : leaf.Left;
            dc.DrawLine(swing, new Point(far, leaf.Top), hinge);
            dc.DrawLine(swing, new Point(far, leaf.Bottom), hinge);
        }

        /// <summary>A round pipe</summary>
        public static void Pipe(DrawingContext dc, SchemeInk ink, Point center, double radius, SchemeSeen seen)
        {
            if (radius < 0.5)
                return;
            dc.DrawEllipse(ink.Card, SeenPen(ink, seen), center, radius, radius);
        }

        /// <summary>
        /// A cable tray: three sides and the two lips at the top - never a closed rectangle, which means a duct.
        /// <para>
        /// The joins are mitred so the corners stay sharp.
        /// </para>
        /// </summary>
        public static void Tray(DrawingContext dc, SchemeInk ink, Rect section, SchemeSeen seen)
        {
            if (section.IsEmpty || section.Width < 2 || section.Height < 1)
                return;
            // The lip is at most 2 px and at most a sixth of the width, so narrow trays keep their
            // lips apart.
            var corner = Math.Min(2, section.Width / 6);
            var path = new StreamGeometry();
            using (var g = path.Open())
            {
                // The figure is open and unfilled. Closing it would draw the top edge and turn the
                // tray into a duct.
                g.BeginFigure(new Point(section.Left + corner, section.Top), false, false);
                g.LineTo(new Point(section.Left, section.Top), true, true);
                g.LineTo(new Point(section.Left, section.Bottom), true, true);
                g.LineTo(new Point(section.Right, section.Bottom), true, true);
                g.LineTo(new Point(section.Right, section.Top), true, true);
                g.LineTo(new Point(section.Right - corner, section.Top), true, true);
            }
            path.Freeze();
            // The shared pen is cloned before its join is changed, so the pen SeenPen returns is
            // not altered.
            var pen = SeenPen(ink, seen).Clone();
            pen.LineJoin = PenLineJoin.Miter;
            pen.Freeze();
            dc.DrawGeometry(null, pen, path);
        }

        /// <summary>
        /// A rectangle carrying a role. <paramref name="planned"/> holds the colour back and dashes the outline, so a
        /// planned shape can stand where the current one puts nothing.
        /// </summary>
        public static void Box(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark, bool planned = false)
        {
            Brush fill;
            SchemeRole role;
            double thick;
            bool dashed = planned;
            switch (mark)
            {
                case SchemeMark.New: fill = ink.AccentLight; role = SchemeRole.New; thick = 2; break;
                case SchemeMark.Ghost: fill = null; role = SchemeRole.Hint; thick = 1; dashed = true; break;
                case SchemeMark.Removed: fill = null; role = SchemeRole.Danger; thick = 1.5; dashed = true; break;
                case SchemeMark.Kept: fill = ink.Fill; role = SchemeRole.Kept; thick = 2; break;
                case SchemeMark.Was: fill = null; role = SchemeRole.Was; thick = 1.5; dashed = true; break;
                case SchemeMark.Other: fill = ink.Fill; role = SchemeRole.Other; thick = 2; break;
                case SchemeMark.Selected: fill = ink.Hover; role = SchemeRole.New; thick = 1.5; break;
                case SchemeMark.ClashFirst: fill = ink.Tint(SchemeRole.ClashFirst, ClashTint); role = SchemeRole.ClashFirst; thick = 1.5; break;
                case SchemeMark.ClashSecond: fill = ink.Tint(SchemeRole.ClashSecond, ClashTint); role = SchemeRole.ClashSecond; thick = 1.5; break;
                // An overlap is a plain tinted area with no outline, drawn over the two clash
                // boxes.
                case SchemeMark.ClashOverlap:
                    dc.DrawRectangle(ink.Of(SchemeRole.ClashOverlap), null, r);
                    return;
                default: fill = ink.Fill; role = SchemeRole.Muted; thick = 1.5; break;
            }
            // Planned drops the fill but keeps the role's colour and weight, so each mark stays
            // recognisable when dashed.
            dc.DrawRectangle(planned ? null : fill,
                dashed ? ink.Pen(role, thick, GhostDash) : ink.Pen(role, thick), r);

            if (mark == SchemeMark.Removed)
            {
                var cross = ink.Pen(SchemeRole.Danger, 1.5);
                // The cross is inset by at most 3 px and at most a quarter of the shorter side, so
                // it stays inside small boxes.
                var pad = Math.Min(3, Math.Min(r.Width, r.Height) / 4);
                dc.DrawLine(cross, new Point(r.Left + pad, r.Top + pad), new Point(r.Right - pad, r.Bottom - pad));
                dc.DrawLine(cross, new Point(r.Left + pad, r.Bottom - pad), new Point(r.Right - pad, r.Top + pad));
            }
        }

        /// <summary>A share of the frame, given in fractions of its size</summary>
        private static Rect Place(Rect frame, Rect share)
            => new Rect(frame.X + frame.Width * share.X, frame.Y + frame.Height * share.Y,
                frame.Width * share.Width, frame.Height * share.Height);

        private static readonly Rect[] ReachOutside =
        {
            new Rect(0.05, 0.10, 0.10, 0.16),
            new Rect(0.05, 0.66, 0.12, 0.18),
            new Rect(0.85, 0.40, 0.10, 0.20)
        };

        private static readonly Rect[] ReachInside =
        {
            new Rect(0.30, 0.30, 0.14, 0.18),
            new Rect(0.48, 0.54, 0.16, 0.14),
            new Rect(0.62, 0.28, 0.10, 0.16)
        };

        /// <summary>
        /// A model and a view cut through it: three elements outside the view and three inside it, marked by what
        /// <paramref name="reach"/> covers.
        /// </summary>
        public static void Reach(DrawingContext dc, SchemeInk ink, Rect r, SchemeReach reach)
        {
            // Inset by 1 px so the model frame's stroke is not clipped at the element's edge.
            var inner = r;
            inner.Inflate(-1, -1);
            // The view cut covers the middle 56% × 64%, so the outside shares (x ≤ 0.17 or ≥ 0.85)
            // fall clear of it.
            var cut = new Rect(r.X + r.Width * 0.22, r.Y + r.Height * 0.18,
                r.Width * 0.56, r.Height * 0.64);

            // The model - framed when it is the thing the page is about
            dc.DrawRoundedRectangle(reach == SchemeReach.Model ? ink.AccentLight : null,
                reach == SchemeReach.Model ? ink.Pen(SchemeRole.New, 1.5) : ink.Pen(SchemeRole.Thin, 1),
                inner, 3, 3);
            // The view's cut through the model
            dc.DrawRectangle(reach == SchemeReach.View ? ink.AccentLight : null,
                reach == SchemeReach.View ? ink.Pen(SchemeRole.New, 1.5) : ink.Pen(SchemeRole.Muted, 1, GhostDash),
                cut);

            foreach (var share in ReachOutside)
                Box(dc, ink, Place(r, share), reach == SchemeReach.Model ? SchemeMark.New : SchemeMark.Was);
            for (var i = 0; i < ReachInside.Length; i++)
            {
                // The first two inner shares are the edited elements. With the enum's default
                // reach they alone are marked new and set into a dim surround, while the third is
                // left as it was.
                var cut_ = i < 2;
                var src = cut_ || reach != default(SchemeReach);
                var place = Place(r, ReachInside[i]);
                if (cut_ && reach == default(SchemeReach)) // The two that are edited are set into a dim surround
                {
                    var dim = place;
                    dim.Inflate(3, 3);
                    dc.DrawRectangle(ink.Hover, null, dim);
                }
                Box(dc, ink, place, src ? SchemeMark.New : SchemeMark.Was);
            }
        }

        /// <summary>
        /// A step control: a triangle pointing where it takes a thing, and the triangle quieter when there is nowhere to
        /// take it to - the control still stands in its place.
        /// </summary>
        public static void Step(DrawingContext dc, SchemeInk ink, Rect zone, SchemeDirection arrow, bool enabled)
        {
            var c = new Point(zone.X + zone.Width / 2, zone.Y + zone.Height / 2);
            Point tip, base1, base2;
            switch (arrow)
            {
                case SchemeDirection.Left:
                    tip = new Point(c.X - 3.5, c.Y);
                    base1 = new Point(c.X + 3.5, c.Y - 4);
                    base2 = new Point(c.X + 3.5, c.Y + 4);
                    break;
                case SchemeDirection.Right:
                    tip = new Point(c.X + 3.5, c.Y);
                    base1 = new Point(c.X - 3.5, c.Y - 4);
                    base2 = new Point(c.X - 3.5, c.Y + 4);
                    break;
                case SchemeDirection.Up:
                    tip = new Point(c.X, c.Y - 3.5);
                    base1 = new Point(c.X - 4, c.Y + 3.5);
                    base2 = new Point(c.X + 4, c.Y + 3.5);
                    break;
                default:
                    tip = new Point(c.X, c.Y + 3.5);
                    base1 = new Point(c.X - 4, c.Y - 3.5);
                    base2 = new Point(c.X + 4, c.Y - 3.5);
                    break;
            }
            var head = new StreamGeometry();
            using (var g = head.Open())
            {
                g.BeginFigure(tip, true, true);
                g.LineTo(base1, true, false);
                g.LineTo(base2, true, false);
            }
            head.Freeze();
            // When disabled, the triangle takes the plain fill colour but keeps its size and
            // place.
            dc.DrawGeometry(enabled ? ink.Of(SchemeRole.Muted) : ink.Fill, null, head);
        }

        /// <summary>
        /// The explorer's scroll bar: a track, and a thumb placed over the fraction of the content that is showing.
        /// <para>
        /// The thumb keeps a minimum length - below it there is nothing to grab - and the track runs its own axis whatever
        /// its proportions, so one control serves a horizontal and a vertical pan.
        /// </para>
        /// </summary>
        public static void Track(DrawingContext dc, SchemeInk ink, Rect track, double from, double to)
        {
            if (track.Width <= 0 || track.Height <= 0)
                return;
            // Fractions are clamped to 0..1 and `to` is kept at least `from`, so swapped or
            // out-of-range input gives an empty thumb and not a negative one.
            from = Math.Max(0, Math.Min(1, from));
            to = Math.Max(from, Math.Min(1, to));

            // The longer side decides the axis. A square track is treated as horizontal.
            var vertical = track.Height > track.Width;
            // The rail is at most 4 px thick and is centred across the track.
            var thick = Math.Min(4, vertical ? track.Width : track.Height);
            var rail = vertical
                ? new Rect(track.X + (track.Width - thick) / 2, track.Y, thick, track.Height)
                : new Rect(track.X, track.Y + (track.Height - thick) / 2, track.Width, thick);
            dc.DrawRoundedRectangle(ink.Fill, null, rail, thick / 2, thick / 2);

            var extent = vertical ? rail.Height : rail.Width;
            // The thumb is never shorter than 8 px. The start is pulled back so a minimum-length
            // thumb still ends at the rail's end. For example, extent 100 with a visible 0.95 to 1
            // gives a span of 8 starting at 92.
            var span = Math.Max(8, (to - from) * extent);
            var start = Math.Min(extent - span, from * extent);
            var thumb = vertical
                ? new Rect(rail.X, rail.Y + start, thick, span)
                : new Rect(rail.X + start, rail.Y, span, thick);
            dc.DrawRoundedRectangle(ink.Edge, null, thumb, thick / 2, thick / 2);
        }
    }

    // ─── The widgets ──────────────────────────────────────────────────────────────

    /// <summary>
    /// What a drawing kind gets from the environment besides its own properties: a scheme that changes while it stands
    /// must repaint, so a theme is followed here once rather than in each drawing kind.
    /// </summary>
    public abstract class SchemeElement : FrameworkElement
    {
        public static readonly DependencyProperty RoleProperty
            = Register<SchemeRole>(nameof(Role), SchemeRole.Body);

        /// <summary>The role the drawing is coloured in</summary>
        public SchemeRole Role
        {
            get => (SchemeRole)GetValue(RoleProperty);
            set => SetValue(RoleProperty, value);
        }

        protected SchemeElement()
        {
            // The drawings are illustrations only, so clicks pass through to whatever lies
            // beneath.
            IsHitTestVisible = false;
            SnapsToDevicePixels = true;
            Loaded += (s, e) =>
            {
                // Loaded can fire more than once, for example after re-parenting. Removing first
                // keeps a single handler.
                Themes.ThemeManager.ThemeChanged -= OnThemeChanged;
                Themes.ThemeManager.ThemeChanged += OnThemeChanged;
            };
            // The manager's event is static, so leaving a handler attached after Unloaded would
            // keep the element alive and repainting.
            Unloaded += (s, e) => Themes.ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged(object sender, EventArgs e) => InvalidateVisual();

        /// <summary>
        /// Sealed so every drawing kind gets its ink from the current environment through Draw, and
        /// a subclass cannot skip it.
        /// </summary>
        protected sealed override void OnRender(DrawingContext dc) => Draw(dc, SchemeInk.For(this));

        /// <summary>The drawing itself, in the scheme the environment is in now</summary>
        protected abstract void Draw(DrawingContext dc, SchemeInk ink);

        /// <summary>
        /// AffectsRender makes any property registered here repaint the element when it changes.
        /// The owner defaults to the base class for properties shared by all kinds.
        /// </summary>
        protected static DependencyProperty Register<T>(string name, T fallback, Type owner = null)
            => DependencyProperty.Register(name, typeof(T), owner ?? typeof(SchemeElement),
                new FrameworkPropertyMetadata(fallback, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The section names of a dimension, separated by <c>;</c>; <c>null</c> when <paramref name="labels"/> is empty.
        /// </summary>
        protected static IList<string> Split(string labels)
            => string.IsNullOrEmpty(labels) ? null : labels.Split(';');
    }

    /// <summary>A height in the model: a full-width line with its mark, the figure above it, and nothing of its own.</summary>
    public sealed class SchemeLevel : SchemeElement
    {
        public static readonly DependencyProperty TextProperty
            = Register<string>(nameof(Text), null, typeof(SchemeLevel));

        public static readonly DependencyProperty MarkRightProperty
            = Register(nameof(MarkRight), true, typeof(SchemeLevel));

        public static readonly DependencyProperty DashedProperty
            = Register(nameof(Dashed), false, typeof(SchemeLevel));

        /// <summary>The figure written above the mark</summary>
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>Which end carries the mark</summary>
        public bool MarkRight
        {
            get => (bool)GetValue(MarkRightProperty);
            set => SetValue(MarkRightProperty, value);
        }

        /// <summary>Draws the level line dashed</summary>
        public bool Dashed
        {
            get => (bool)GetValue(DashedProperty);
            set => SetValue(DashedProperty, value);
        }

        /// <summary>
        /// The line is drawn at y = 0, so the mark, stem and text rise above the element's top edge
        /// and rely on not being clipped.
        /// </summary>
        protected override void Draw(DrawingContext dc, SchemeInk ink)
            => SchemeDraw.Level(dc, ink, 0, ActualWidth, 0, Text, MarkRight, Role, Dashed);
    }
}
