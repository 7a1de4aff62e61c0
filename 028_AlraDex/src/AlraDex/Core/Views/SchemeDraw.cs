using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// Drawing primitives for the diagrammatic scheme: sections, leaders, levels, dimensions, axes, sheets, hatching
    /// and symbols. Each one paints onto a WPF drawing context from the plain geometry the caller hands in.
    /// </summary>
    public static class SchemeDraw
    {
        /// <summary>The radius of the dot at a leader's end.</summary>
        public const double LeaderDot = 1.8;

        /// <summary>Half a dimension's terminator, along its own axis.</summary>
        public const double TickHalf = 3.2;

        /// <summary>An axis bubble's radius.</summary>
        public const double BubbleRadius = 7d;

        /// <summary>How strongly a clash tints the two elements it found.</summary>
        public const double ClashTint = 0.35d;

        /// <summary>An arrowhead's length along its own axis.</summary>
        public const double ArrowHead = 6d;

        /// <summary>A wall and floor section: finish, plaster and screed strips, with the core and the slab hatched as cut.</summary>
        public static SchemeSectionLayout Section(DrawingContext dc, SchemeInk ink, Rect frame, SchemeRole material, double step = 4d)
        {
            SchemeSectionLayout ground = SectionLayout(frame);
            if (ground == null)
                return null;

            // The strips are drawn before the hatch, so the cut outline lands on top where they
            // meet.
            SectionPart(dc, ink, ground.Finish);
            SectionPart(dc, ink, ground.PlasterAbove);
            SectionPart(dc, ink, ground.PlasterBelow);
            SectionPart(dc, ink, ground.Screed);

            // The core's right edge is the slab's left edge, so the union hatches and outlines
            // them as one cut body with no line between them.
            CombinedGeometry cut = new CombinedGeometry(
                GeometryCombineMode.Union,
                new RectangleGeometry(ground.Core),
                new RectangleGeometry(ground.Slab));
            cut.Freeze();
            Hatch(dc, ink, cut, material, step);
            return ground;
        }

        /// <summary>The strips a section is built from: a finish and a core, plaster above and below the slab,
        /// and the screed lying on the slab.</summary>
        public static SchemeSectionLayout SectionLayout(Rect frame)
        {
            // At 20 or more on each side every strip has a positive size; the plaster above is the
            // smallest, at 6.2 for a height of 20. This matters because Rect throws on a negative
            // width or height.
            if (frame.IsEmpty || frame.Width < 20d || frame.Height < 20d)
                return null;

            double width = frame.Width;
            double height = frame.Height;
            // For a 200 by 100 frame: finish 10, core 36 and plaster 10, so the core ends at x 46.
            // The slab runs from 46 to 60 down with 4.5 of screed above it. The plaster above is
            // 41.5 high and the screed 144 wide.
            double finishWidth = Math.Max(3d, width * 0.05d);
            double coreWidth = width * 0.18d;
            double plasterWidth = Math.Max(3d, width * 0.05d);
            // coreLeft holds the x where the core ends, which is where the plaster, screed and
            // slab begin.
            double coreLeft = frame.Left + finishWidth + coreWidth;
            double slabTop = frame.Top + height * 0.46d;
            double slabHeight = height * 0.14d;
            double screedHeight = Math.Max(3d, height * 0.045d);
            double slabBottom = slabTop + slabHeight;

            return new SchemeSectionLayout
            {
                Finish = new Rect(frame.Left, frame.Top, finishWidth, height),
                Core = new Rect(frame.Left + finishWidth, frame.Top, coreWidth, height),
                PlasterAbove = new Rect(coreLeft, frame.Top, plasterWidth, slabTop - screedHeight - frame.Top),
                PlasterBelow = new Rect(coreLeft, slabBottom, plasterWidth, frame.Bottom - slabBottom),
                Screed = new Rect(coreLeft + plasterWidth, slabTop - screedHeight, frame.Right - coreLeft - plasterWidth, screedHeight),
                Slab = new Rect(coreLeft, slabTop, frame.Right - coreLeft, slabHeight),
            };
        }

        private static void SectionPart(DrawingContext dc, SchemeInk ink, Rect r)
        {
            // A strip with no area is skipped.
            if (r.Width > 0d && r.Height > 0d)
                dc.DrawRectangle(ink.Fill, ink.Outline(1d), r);
        }

        /// <summary>A leader: a stroke between two points, with a small solid dot at the far end.</summary>
        public static void Leader(DrawingContext dc, SchemeInk ink, Point from, Point to, SchemeRole role)
        {
            // The default is muted because a leader is annotation, not information.
            Pen pen = role == SchemeRole.None ? ink.Pen(SchemeRole.Muted, 1d) : ink.Pen(role, 1d);
            dc.DrawLine(pen, from, to);
            // The dot takes the line's own brush, so it matches the stroke colour.
            dc.DrawEllipse(pen.Brush, null, to, LeaderDot, LeaderDot);
        }

        /// <summary>A dimension terminator: a short oblique stroke across the line at the given point.</summary>
        public static void Tick(DrawingContext dc, Pen pen, Point at, Vector direction)
        {
            // A zero-length direction cannot be normalised, so the tick falls back to the
            // horizontal. The vector is a value copy, so normalising it leaves the caller's vector
            // unchanged.
            if (direction.Length < 1e-9)
                direction = new Vector(1, 0);
            direction.Normalize();
            double half = TickHalf;
            // The stroke is the direction turned by 45 degrees and scaled by √2, so it always
            // crosses the line at 45 degrees whichever way the line runs. With TickHalf at 3.2 it
            // is about 9.05 long end to end.
            var across = new Vector((direction.X + direction.Y) * half, (direction.Y - direction.X) * half);
            dc.DrawLine(pen, at - across, at + across);
        }

        private static Brush Label(SchemeInk ink, SchemeRole role)
        {
            // The None and Thin roles draw their labels in the Hint colour.
            return role == SchemeRole.None || role == SchemeRole.Thin ? ink.Of(SchemeRole.Hint) : ink.Of(role);
        }

        /// <summary>A centred text line, returning the rectangle it occupies. The one primitive every label goes through.</summary>
        public static Rect Text(DrawingContext dc, SchemeInk ink, string text, Point center, Brush brush, double size = 10d)
        {
            // An empty text returns a zero-size rectangle at the centre rather than Rect.Empty, so
            // callers can still position against it.
            if (string.IsNullOrEmpty(text))
                return new Rect(center, new Size(0, 0));

            var laid = Format(ink, text, brush, size);
            var at = new Point(center.X - laid.Width / 2d, center.Y - laid.Height / 2d);
            dc.DrawText(laid, at);
            return new Rect(at, new Size(laid.Width, laid.Height));
        }

        /// <summary>Measure a line, without drawing it.</summary>
        public static Size Measure(SchemeInk ink, string text, double size = 10d)
        {
            if (string.IsNullOrEmpty(text))
                return new Size(0, 0);
            // The brush is only needed to build the text and plays no part in the size.
            var laid = Format(ink, text, Brushes.Transparent, size);
            return new Size(laid.Width, laid.Height);
        }

        private static FormattedText Format(SchemeInk ink, string text, Brush brush, double size)
        {
            return new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                ink.Typeface,
                size,
                brush,
                ink.PixelsPerDip);
        }

        /// <summary>A horizontal level line with a triangular marker near one end and its label on a tail above it.</summary>
        public static void Level(DrawingContext dc, SchemeInk ink, double x1, double x2, double y, string text, bool markRight, SchemeRole role, bool dashed = false)
        {
            Pen pen = dashed ? ink.Pen(role, 1d, 8d, 3d) : ink.Pen(role, 1d);
            dc.DrawLine(pen, new Point(x1, y), new Point(x2, y));

            Brush label = Label(ink, role);
            // The marker stands BubbleRadius + 7, that is 14, in from the marked end, and its tail
            // runs back toward the other end.
            double marked = markRight ? x2 - BubbleRadius - 7d : x1 + BubbleRadius + 7d;
            var triangle = new StreamGeometry();
            using (StreamGeometryContext g = triangle.Open())
            {
                // This is a filled, closed triangle with its apex on the line and its 8-wide base
                // 4 above it.
                g.BeginFigure(new Point(marked, y), true, true);
                g.LineTo(new Point(marked - 4d, y - 4d), true, false);
                g.LineTo(new Point(marked + 4d, y - 4d), true, false);
            }
            triangle.Freeze();
            dc.DrawGeometry(label, null, triangle);

            Pen stem = ink.Pen(role, 1d);
            dc.DrawLine(stem, new Point(marked, y - 4d), new Point(marked, y - 12d));

            Size laid = Measure(ink, text, 10d);
            // The tail is at least 24 long, otherwise 4 longer than the label, so an empty label
            // still gets a 24-long tail. The label's bottom sits 0.5 above the tail.
            double tail = Math.Max(24d, laid.Width + 4d);
            int direction = markRight ? -1 : 1;
            dc.DrawLine(stem, new Point(marked, y - 12d), new Point(marked + direction * tail, y - 12d));

            if (!string.IsNullOrEmpty(text))
                Text(dc, ink, text, new Point(marked + direction * tail / 2d, y - 12d - laid.Height / 2d - 0.5d), label, 10d);
        }
        public static Rect Tag(DrawingContext dc, SchemeInk ink, Point center, string text, SchemeRole role)
        {
            return Tag(dc, ink, center, text, role, 10d);
        }

        /// <summary>A small labelled box, returning the rectangle it occupies.</summary>
        public static Rect Tag(DrawingContext dc, SchemeInk ink, Point center, string text, SchemeRole role, double fontSize)
        {
            Size laid = Measure(ink, text, fontSize);
            // The box pads the text by 4 on each side and by 1 above and below.
            var frame = new Rect(
                center.X - laid.Width / 2d - 4d,
                center.Y - laid.Height / 2d - 1d,
                laid.Width + 8d,
                laid.Height + 2d);
            Brush fill = role == SchemeRole.New ? ink.AccentLight : ink.Card;
            dc.DrawRoundedRectangle(fill, ink.Pen(role, 1d), frame, 3d, 3d);
            Text(dc, ink, text, center, role == SchemeRole.None ? ink.Text : ink.Of(role), fontSize);
            return frame;
        }

        /// <summary>A dimension line with witness lines, terminator ticks, and the chain labels it measures.</summary>
        public static void Dimension(
            DrawingContext dc,
            SchemeInk ink,
            IList<Point> points,
            double offset,
            IList<string> labels,
            SchemeRole role)
        {
            if (points == null || points.Count < 2)
                return;

            Point origin = points[0];
            var along = points[points.Count - 1] - origin;
            if (along.Length < 1e-9)
                return;
            along.Normalize();
            // across is along turned a quarter turn, and offset is measured along it. With y
            // growing downwards, a negative offset puts a left-to-right chain above its points.
            var across = new Vector(-along.Y, along.X);
            double push = offset >= 0d ? 1d : -1d;
            // Labels go to the side that reads as above: up for lines running mostly horizontally,
            // left for mostly vertical ones, whatever the sign of offset. For points (0,0) and
            // (100,0), across is (0,1), so outward becomes (0,-1).
            Vector outward = across.Y < -0.5 || (Math.Abs(across.Y) <= 0.5 && across.X < 0d) ? across : -across;

            Pen line = ink.Pen(role, 1d);
            Pen tick = ink.Pen(role, 1.5d);
            var up = new List<double>();

            foreach (Point p in points)
            {
                // Each point is projected onto the first-to-last line, so points lying off that
                // line still get their ticks on it.
                double u = (p - origin) * along;
                double v = (p - origin) * across;
                up.Add(u);
                Point pushed = origin + along * u + across * offset;

                // A point already within 2.5 of the dimension line gets no witness line. Both ends
                // of a witness line are moved 2 toward the offset side, leaving a gap at the point
                // and an overrun past the dimension line.
                if (Math.Abs(v - offset) > 2.5d)
                    dc.DrawLine(line, p + across * (push * 2d), pushed + across * (push * 2d));
                Tick(dc, tick, pushed, along);
            }

            // The dimension line spans the lowest to the highest projection, not the first and
            // last point, so points beyond the end pair widen it. It overruns each end by 3.
            double lead = double.MaxValue;
            double trail = double.MinValue;
            foreach (double u in up)
            {
                if (u < lead)
                    lead = u;
                if (u > trail)
                    trail = u;
            }
            Point a = origin + across * offset;
            dc.DrawLine(line, a + along * (lead - 3d), a + along * (trail + 3d));

            if (labels == null)
                return;

            Brush text = Label(ink, role);
            // Label i sits midway between points i and i+1 in the order given, so one label fewer
            // than there are points fills the chain. Extra labels are ignored, and an empty one
            // leaves its span bare.
            for (int i = 0; i + 1 < up.Count && i < labels.Count; i++)
            {
                if (string.IsNullOrEmpty(labels[i]))
                    continue;
                Point mid = a + along * ((up[i] + up[i + 1]) / 2d);
                Size box = Measure(ink, labels[i], 10d);
                // On a near-vertical line the text stands beside it, so half its width is cleared
                // instead of half its height, plus 1.
                double rise = (Math.Abs(across.X) > 0.5 ? box.Width : box.Height) / 2d + 1d;
                Text(dc, ink, labels[i], mid + outward * rise, text, 10d);
            }
        }

        /// <summary>A ballooned axis โ€” a dash-dot line with a circular tag at either (or both) of its ends.</summary>
        public static void Axis(DrawingContext dc, SchemeInk ink, Point from, Point to, string mark, SchemeBubble bubble, SchemeRole role)
        {
            // The line is drawn before the length check, so a zero-length axis gets no bubbles.
            dc.DrawLine(ink.Pen(role, 1d, AxisDash), from, to);

            var along = to - from;
            if (along.Length < 1e-9)
                return;
            along.Normalize();

            // Each bubble's centre is one radius past the end, so the circle touches the line's
            // end instead of sitting on it.
            if (bubble == SchemeBubble.End || bubble == SchemeBubble.Both)
                Bubble(dc, ink, to + along * BubbleRadius, mark, role);
            if (bubble == SchemeBubble.Start || bubble == SchemeBubble.Both)
                Bubble(dc, ink, from - along * BubbleRadius, mark, role);
        }

        private static void Bubble(DrawingContext dc, SchemeInk ink, Point center, string mark, SchemeRole role)
        {
            dc.DrawEllipse(ink.Card, ink.Pen(role, 1d), center, BubbleRadius, BubbleRadius);
            Text(dc, ink, mark, center, ink.Of(role), 8.5d);
        }

        /// <summary>A line ending in a small solid arrowhead.</summary>
        public static void Arrow(DrawingContext dc, SchemeInk ink, Point from, Point to, SchemeRole role)
        {
            var along = to - from;
            if (along.Length < 1e-9)
                return;
            along.Normalize();
            var across = new Vector(-along.Y, along.X);
            // The head is 6 long and 7 wide. The shaft stops at its foot and is left out when the
            // arrow is 6 or shorter, so only the head shows.
            Point foot = to - along * ArrowHead;
            if ((foot - from) * along > 0d)
                dc.DrawLine(ink.Pen(role, 1.5d), from, foot);
            var head = new StreamGeometry();
            using (StreamGeometryContext g = head.Open())
            {
                g.BeginFigure(to, true, true);
                g.LineTo(foot + across * 3.5d, true, false);
                g.LineTo(foot - across * 3.5d, true, false);
            }
            head.Freeze();
            dc.DrawGeometry(ink.Of(role), null, head);
        }

        /// <summary>A coupling: two rounded links side by side, pulled apart and marked with two break strokes
        /// when <paramref name="broken"/> is set.</summary>
        public static void Link(DrawingContext dc, SchemeInk ink, Point center, bool broken, SchemeRole role)
        {
            // Each link is 9 wide. Set 3 from the centre they overlap by 3, and set 6 from it they
            // stand 3 apart.
            double spread = broken ? 6d : 3d;
            var pen = ink.Pen(role, 1.5d);
            dc.DrawRoundedRectangle(null, pen, new Rect(center.X - spread - 4.5d, center.Y - 3d, 9d, 6d), 3d, 3d);
            dc.DrawRoundedRectangle(null, pen, new Rect(center.X + spread - 4.5d, center.Y - 3d, 9d, 6d), 3d, 3d);
            if (!broken)
                return;
            // Two short strokes mark the break.
            var bracket = ink.Pen(role, 1d);
            dc.DrawLine(bracket, new Point(center.X - 1d, center.Y - 5d), new Point(center.X - 3d, center.Y - 8d));
            dc.DrawLine(bracket, new Point(center.X + 1d, center.Y + 5d), new Point(center.X + 3d, center.Y + 8d));
        }

        /// <summary>The sheet โ€” paper, a frame inset from its edges, and optionally a title block in the bottom-right
        /// corner. Returns the framed area the drawing itself may use.</summary>
        public static Rect Sheet(DrawingContext dc, SchemeInk ink, Rect paper, SchemeRole frame, bool stamp)
        {
            dc.DrawRectangle(ink.Fill, ink.Outline(1.5d), paper);

            // The paper's longer side is taken as 297 mm, so the margins and the title block scale with it.
            double unit = Math.Max(paper.Width, paper.Height) / 297d;
            // With paper 594 by 420 the unit is 2, and the frame sits 40 in from the left edge and
            // 10 in from the others. Max(0) keeps a size from going negative on very flat paper,
            // where Rect would throw.
            var area = new Rect(paper.X + 20d * unit, paper.Y + 5d * unit, Math.Max(0, paper.Width - 25d * unit), Math.Max(0, paper.Height - 10d * unit));
            Pen edge = ink.Pen(frame == SchemeRole.None ? SchemeRole.Hint : frame, 1d);
            dc.DrawRectangle(null, edge, area);

            if (!stamp)
                return area;

            // The title block is at most 185 by 55 units, but never more than half the frame's
            // width or 30% of its height.
            double width = Math.Min(area.Width * 0.5d, 185d * unit);
            double height = Math.Min(area.Height * 0.3d, 55d * unit);
            var block = new Rect(area.Right - width, area.Bottom - height, width, height);
            dc.DrawRectangle(null, edge, block);
            // One line halves the block's height, and the next cuts off its left third.
            dc.DrawLine(edge, new Point(block.X, block.Y + height / 2d), new Point(block.Right, block.Y + height / 2d));
            dc.DrawLine(edge, new Point(block.X + width / 3d, block.Y), new Point(block.X + width / 3d, block.Bottom));
            return area;
        }

        /// <summary>Diagonal hatching over an area, clipped to it โ€” the convention a cut section or a void reads by.</summary>
        public static void Hatch(DrawingContext dc, SchemeInk ink, Rect area, SchemeRole role, double step = 5)
        {
            Hatch(dc, ink, new RectangleGeometry(area), role, step);
        }

        public static void Hatch(DrawingContext dc, SchemeInk ink, Geometry area, SchemeRole role, double step)
        {
            if (area == null)
                return;
            Rect box = area.Bounds;
            if (box.IsEmpty)
                return;
            // The floor of 2 bounds the line count at about (width + height) / 2.
            if (step < 2d)
                step = 2d;

            // The body sits under the hatch โ€” a cut section is a filled panel with lines drawn diagonally across it,
            // not bare lines, so what was cut reads as solid.
            dc.DrawGeometry(ink.Fill, null, area);

            // The clip trims the lines to the exact shape. It is popped before the outline is
            // drawn, so the outline keeps its full width instead of only its inner half.
            dc.PushClip(area);
            Pen pen = role == SchemeRole.None ? ink.Pen(SchemeRole.Muted, 0.75d) : ink.Pen(role, 0.75d);
            // Each line runs at 45 degrees up to the right. Starting one height left of the box
            // lets lines that enter through the bottom edge still cover the left corner. A 40 by
            // 20 box with step 4 gets 15 lines.
            for (double x = box.Left - box.Height; x < box.Right; x += step)
                dc.DrawLine(pen, new Point(x, box.Bottom), new Point(x + box.Height, box.Top));
            dc.Pop();

            dc.DrawGeometry(null, role == SchemeRole.None ? ink.Outline(1.5d) : ink.Pen(role, 1.5d), area);
        }

        /// <summary>The pen an element is drawn with, by how it stands against the cut plane, with its weight
        /// multiplied by <paramref name="scale"/>.</summary>
        public static Pen SeenPen(SchemeInk ink, SchemeSeen seen, double scale = 1d)
        {
            switch (seen)
            {
                case SchemeSeen.Cut:
                    // Weight falls from the cut at 2 to projection at 1.5 and beyond at 1, dashed.
                    // scale multiplies only the width argument; the dash values are passed
                    // unchanged.
                    return ink.Pen(SchemeRole.Was, 2d * scale);
                case SchemeSeen.Projection:
                    return ink.Pen(SchemeRole.Muted, 1.5d * scale);
                case SchemeSeen.Beyond:
                    return ink.Pen(SchemeRole.Muted, 1d * scale, 3d, 2d);
                default:
                    return ink.Pen(SchemeRole.Hint, 1d * scale);
            }
        }

        /// <summary>An oblique dimension โ€” witness lines lifted by <paramref name="lift"/> from both points, the
        /// dimension line between them with ticks, and the label set outward from it. Returns the label's rectangle,
        /// or <see cref="Rect.Empty"/> when nothing is labelled.</summary>
        public static Rect AxonDimension(DrawingContext dc, SchemeInk ink, Point from, Point to, Vector lift, string label, SchemeRole role)
        {
            var along = to - from;
            // A zero-length lift gives no direction to set the label out along, so nothing is
            // drawn.
            if (along.Length < 1e-9 || lift.Length < 1e-9)
                return Rect.Empty;
            along.Normalize();
            var outward = lift;
            outward.Normalize();

            Pen line = ink.Pen(role, 1d);
            Pen tick = ink.Pen(role, 1.5d);
            Point lifted = from + lift;
            Point liftedEnd = to + lift;

            // Both witness lines are moved 2 along the lift, leaving a gap at the measured point
            // and an overrun past the dimension line.
            dc.DrawLine(line, from + outward * 2d, lifted + outward * 2d);
            dc.DrawLine(line, to + outward * 2d, liftedEnd + outward * 2d);
            dc.DrawLine(line, lifted - along * 3d, liftedEnd + along * 3d);
            Tick(dc, tick, lifted, along);
            Tick(dc, tick, liftedEnd, along);

            if (string.IsNullOrEmpty(label))
                return Rect.Empty;

            // For a 40 by 12 label on a line running (0.6, 0.8), the clearance is 6 + 16 + 1 = 23.
            // On a level line it is 7.
            Size laid = Measure(ink, label, 10d);
            Point middle = lifted + (liftedEnd - lifted) / 2d;

            // The tilt eats the width: what reads along the line is the projected width of the box against the
            // line's run, so a steep line needs more clearance than a level one for the letters not to sit on it.
            double clear = laid.Height / 2d + Math.Abs(along.Y) * laid.Width / 2d + 1d;
            return Text(dc, ink, label, middle + outward * clear, Label(ink, role), 10d);
        }

        /// <summary>A file symbol โ€” a page with its top-right corner folded in, ruled with lines below the fold.</summary>
        public static void File(DrawingContext dc, SchemeInk ink, Rect paper, SchemeRole role)
        {
            if (paper.IsEmpty || paper.Width < 6d || paper.Height < 8d)
                return;

            // For a 30 by 40 page: fold 9.9, inset 5.4 and gap 6.4. Rules fall 16.3, 22.7, 29.1
            // and 35.5 below the top, stopping before 37.
            double fold = Math.Min(paper.Width, paper.Height) * 0.33d;
            var outline = new StreamGeometry();
            using (StreamGeometryContext g = outline.Open())
            {
                g.BeginFigure(paper.TopLeft, true, true);
                g.LineTo(new Point(paper.Right - fold, paper.Top), true, true);
                g.LineTo(new Point(paper.Right, paper.Top + fold), true, true);
                g.LineTo(paper.BottomRight, true, true);
                g.LineTo(paper.BottomLeft, true, true);
            }
            outline.Freeze();

            Pen edge = role == SchemeRole.None ? ink.Outline(1.5d) : ink.Pen(role, 1.5d);
            dc.DrawGeometry(ink.Card, edge, outline);

            var flap = new StreamGeometry();
            // The flap is an open, unfilled path, so only its two inner edges are stroked over the
            // page.
            using (StreamGeometryContext g = flap.Open())
            {
                g.BeginFigure(new Point(paper.Right - fold, paper.Top), false, false);
                g.LineTo(new Point(paper.Right - fold, paper.Top + fold), true, true);
                g.LineTo(new Point(paper.Right, paper.Top + fold), true, true);
            }
            flap.Freeze();
            dc.DrawGeometry(null, edge, flap);

            Pen lines = role == SchemeRole.None ? ink.Outline(1d) : ink.Pen(role, 1d);
            double inset = Math.Max(3d, paper.Width * 0.18d);
            double gap = Math.Max(3.5d, paper.Height * 0.16d);
            for (double y = paper.Top + fold + gap; y < paper.Bottom - 3d; y += gap)
                dc.DrawLine(lines, new Point(paper.Left + inset, y), new Point(paper.Right - inset, y));
        }

        /// <summary>The dash pattern ghosted outlines are drawn with.</summary>
        public static readonly double[] GhostDash = { 4d, 3d };

        /// <summary>The dash-dot pattern of an axis line.</summary>
        public static readonly double[] AxisDash = { 6d, 2d, 1.5d, 2d };

        // Relative placements of the sample boxes around the frames of the reach diagram.
        private static readonly Rect[] ReachOutside =
        {
            new Rect(0.05d, 0.1d, 0.1d, 0.16d),
            new Rect(0.05d, 0.66d, 0.12d, 0.18d),
            new Rect(0.85d, 0.4d, 0.1d, 0.2d),
        };

        /// <summary>Relative placements of the sample boxes inside the inner frame of the reach diagram.</summary>
        private static readonly Rect[] ReachInside =
        {
            new Rect(0.3d, 0.3d, 0.14d, 0.18d),
            new Rect(0.48d, 0.54d, 0.16d, 0.14d),
            new Rect(0.62d, 0.28d, 0.1d, 0.16d),
        };

        /// <summary>A box drawn by its mark โ€” fill, pen role and weight, dashed for the ghosted marks and crossed
        /// through when removed. When <paramref name="planned"/> is set the box is drawn without fill and dashed.</summary>
        public static void Box(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark, bool planned = false)
        {
            Brush fill;
            SchemeRole role;
            double weight;
            bool ghost = planned;

            switch (mark)
            {
                case SchemeMark.New:
                    fill = ink.AccentLight;
                    role = SchemeRole.New;
                    weight = 2d;
                    break;
                case SchemeMark.Ghost:
                    fill = null;
                    role = SchemeRole.Hint;
                    weight = 1d;
                    ghost = true;
                    break;
                case SchemeMark.Removed:
                    fill = null;
                    role = SchemeRole.Danger;
                    weight = 1.5d;
                    ghost = true;
                    break;
                case SchemeMark.Kept:
                    fill = ink.Fill;
                    role = SchemeRole.Kept;
                    weight = 2d;
                    break;
                case SchemeMark.Was:
                    fill = null;
                    role = SchemeRole.Was;
                    weight = 1.5d;
                    ghost = true;
                    break;
                case SchemeMark.Other:
                    fill = ink.Fill;
                    role = SchemeRole.Other;
                    weight = 2d;
                    break;
                case SchemeMark.Selected:
                    fill = ink.Hover;
                    role = SchemeRole.New;
                    weight = 1.5d;
                    break;
                case SchemeMark.ClashFirst:
                    fill = ink.Tint(SchemeRole.ClashFirst, ClashTint);
                    role = SchemeRole.ClashFirst;
                    weight = 1.5d;
                    break;
                case SchemeMark.ClashSecond:
                    fill = ink.Tint(SchemeRole.ClashSecond, ClashTint);
                    role = SchemeRole.ClashSecond;
                    weight = 1.5d;
                    break;
                case SchemeMark.ClashOverlap:
                    // The overlap is a plain fill without an outline.
                    dc.DrawRectangle(ink.Of(SchemeRole.ClashOverlap), null, r);
                    // The overlap returns before the shared drawing, so planned has no effect on
                    // it.
                    return;
                default:
                    fill = ink.Fill;
                    role = SchemeRole.Muted;
                    weight = 1.5d;
                    break;
            }

            // planned drops the fill for every mark, and ghost switches any mark to the dashed
            // pen.
            dc.DrawRectangle(
                planned ? null : fill,
                ghost ? ink.Pen(role, weight, GhostDash) : ink.Pen(role, weight),
                r);

            // The cross is inset by 3, or by a quarter of the shorter side on boxes under 12, so
            // it stays inside. An 8 by 20 box gets an inset of 2.
            if (mark == SchemeMark.Removed)
            {
                var cross = ink.Pen(SchemeRole.Danger, 1.5d);
                double inset = Math.Min(3d, Math.Min(r.Width, r.Height) / 4d);
                dc.DrawLine(cross, new Point(r.Left + inset, r.Top + inset), new Point(r.Right - inset, r.Bottom - inset));
                dc.DrawLine(cross, new Point(r.Left + inset, r.Bottom - inset), new Point(r.Right - inset, r.Top + inset));
            }
        }

        /// <summary>The reach diagram โ€” an outer rounded frame and an inner frame, the one the reach names highlighted,
        /// with sample boxes placed around and within them.</summary>
        public static void Reach(DrawingContext dc, SchemeInk ink, Rect r, SchemeReach reach)
        {
            var inner = r;
            // Pulled in by 1 so the outer frame's stroke stays within r.
            inner.Inflate(-1d, -1d);
            // The inner frame covers the middle 56% by 64% of r.
            var stands = new Rect(r.X + r.Width * 0.22d, r.Y + r.Height * 0.18d, r.Width * 0.56d, r.Height * 0.64d);

            dc.DrawRoundedRectangle(
                reach == SchemeReach.Model ? ink.AccentLight : null,
                reach == SchemeReach.Model ? ink.Pen(SchemeRole.New, 1.5d) : ink.Pen(SchemeRole.Thin, 1d),
                inner, 3d, 3d);
            dc.DrawRectangle(
                reach == SchemeReach.View ? ink.AccentLight : null,
                reach == SchemeReach.View ? ink.Pen(SchemeRole.New, 1.5d) : ink.Pen(SchemeRole.Muted, 1d, GhostDash),
                stands);

            for (int i = 0; i < ReachOutside.Length; i++)
            {
                // The outer boxes are highlighted only when the reach is the whole model.
                Box(dc, ink, Place(r, ReachOutside[i]), reach == SchemeReach.Model ? SchemeMark.New : SchemeMark.Ghost);
            }

            for (int i = 0; i < ReachInside.Length; i++)
            {
                // The first two inner boxes always draw as New. With no reach they also get a
                // hover halo 3 wider all round, and the third box is ghosted. Any other reach
                // shows all three as New.
                bool hidden = i < 2;
                bool allFill = reach != SchemeReach.None || hidden;
                var share = Place(r, ReachInside[i]);
                if (hidden && reach == SchemeReach.None)
                {
                    var expanded = share;
                    expanded.Inflate(3d, 3d);
                    dc.DrawRectangle(ink.Hover, null, expanded);
                }
                Box(dc, ink, share, allFill ? SchemeMark.New : SchemeMark.Ghost);
            }
        }

        private static Rect Place(Rect frame, Rect share)
        {
            // share holds fractions of frame, so (0.05, 0.1, 0.1, 0.16) on a 200 by 100 frame
            // gives a 20 by 16 box at (10, 10) from its corner.
            return new Rect(
                frame.X + frame.Width * share.X,
                frame.Y + frame.Height * share.Y,
                frame.Width * share.Width,
                frame.Height * share.Height);
        }

        /// <summary>A small filled triangle pointing in the given direction, muted when enabled and in the fill colour
        /// when not.</summary>
        public static void Step(DrawingContext dc, SchemeInk ink, Rect zone, SchemeDirection arrow, bool enabled)
        {
            // The triangle is 7 long in the direction it points and 8 across, centred on the zone.
            // Any value other than Left, Right and Up points down.
            var middle = new Point(zone.X + zone.Width / 2d, zone.Y + zone.Height / 2d);
            Point tip;
            Point a;
            Point b;
            switch (arrow)
            {
                case SchemeDirection.Left:
                    tip = new Point(middle.X - 3.5d, middle.Y);
                    a = new Point(middle.X + 3.5d, middle.Y - 4d);
                    b = new Point(middle.X + 3.5d, middle.Y + 4d);
                    break;
                case SchemeDirection.Right:
                    tip = new Point(middle.X + 3.5d, middle.Y);
                    a = new Point(middle.X - 3.5d, middle.Y - 4d);
                    b = new Point(middle.X - 3.5d, middle.Y + 4d);
                    break;
                case SchemeDirection.Up:
                    tip = new Point(middle.X, middle.Y - 3.5d);
                    a = new Point(middle.X - 4d, middle.Y + 3.5d);
                    b = new Point(middle.X + 4d, middle.Y + 3.5d);
                    break;
                default:
                    tip = new Point(middle.X, middle.Y + 3.5d);
                    a = new Point(middle.X - 4d, middle.Y - 3.5d);
                    b = new Point(middle.X + 4d, middle.Y - 3.5d);
                    break;
            }

            var glyph = new StreamGeometry();
            using (StreamGeometryContext g = glyph.Open())
            {
                g.BeginFigure(tip, true, true);
                g.LineTo(a, true, false);
                g.LineTo(b, true, false);
            }
            glyph.Freeze();

            dc.DrawGeometry(enabled ? ink.Of(SchemeRole.Muted) : ink.Fill, null, glyph);
        }

        /// <summary>A scroll track with a thumb covering the span from <paramref name="from"/> to <paramref name="to"/>,
        /// laid out vertically when the track is taller than it is wide.</summary>
        public static void Track(DrawingContext dc, SchemeInk ink, Rect track, double from, double to)
        {
            if (track.Width <= 0d || track.Height <= 0d)
                return;

            // Both ends are clamped to 0..1, and to is raised to from when the two arrive
            // reversed.
            from = Math.Max(0d, Math.Min(1d, from));
            to = Math.Max(from, Math.Min(1d, to));

            // A square track counts as horizontal.
            bool vertical = track.Height > track.Width;
            // The thickness is at most 4 and centred across the track. Using half of it as the
            // corner radius gives round ends.
            double thickness = Math.Min(4d, vertical ? track.Width : track.Height);
            var line = vertical
                ? new Rect(track.X + (track.Width - thickness) / 2d, track.Y, thickness, track.Height)
                : new Rect(track.X, track.Y + (track.Height - thickness) / 2d, track.Width, thickness);
            dc.DrawRoundedRectangle(ink.Fill, null, line, thickness / 2d, thickness / 2d);

            double along = vertical ? line.Height : line.Width;
            // The thumb is never shorter than 8, and its start is pulled back so a short span near
            // the end stays on the track. Along 100, from 0.97 and to 1 give a length of 8 and a
            // start of 92, not 97.
            double to0 = Math.Max(8d, (to - from) * along);
            double start = Math.Min(along - to0, from * along);
            var thumb = vertical
                ? new Rect(line.X, line.Y + start, thickness, to0)
                : new Rect(line.X + start, line.Y, to0, thickness);
            dc.DrawRoundedRectangle(ink.Edge, null, thumb, thickness / 2d, thickness / 2d);
        }

        /// <summary>A door leaf drawn as a rectangle, with two half-weight lines from the free side's corners to the
        /// middle of the hinge side.</summary>
        public static void Door(DrawingContext dc, SchemeInk ink, Rect leaf, bool hingeLeft, SchemeSeen seen)
        {
            if (leaf.IsEmpty || leaf.Width < 1d || leaf.Height < 1d)
                return;

            dc.DrawRectangle(null, SeenPen(ink, seen), leaf);

            Pen swing = SeenPen(ink, seen, 0.5d);
            var hinge = new Point(hingeLeft ? leaf.Left : leaf.Right, (leaf.Top + leaf.Bottom) / 2d);
            double across = hingeLeft ? leaf.Right : leaf.Left;
            dc.DrawLine(swing, new Point(across, leaf.Top), hinge);
            dc.DrawLine(swing, new Point(across, leaf.Bottom), hinge);
        }

        /// <summary>A pipe in section โ€” a filled circle of the given radius.</summary>
        public static void Pipe(DrawingContext dc, SchemeInk ink, Point center, double radius, SchemeSeen seen)
        {
            if (radius < 0.5d)
                return;
            dc.DrawEllipse(ink.Card, SeenPen(ink, seen), center, radius, radius);
        }

        /// <summary>A cable tray in section, drawn open-topped โ€” three sides of a rectangle with short lips turned in
        /// at the top.</summary>
        public static void Tray(DrawingContext dc, SchemeInk ink, Rect section, SchemeSeen seen)
        {
            if (section.IsEmpty || section.Width < 2d || section.Height < 1d)
                return;

            // The lip is 2 long, or a sixth of the width on trays under 12 wide.
            double lip = Math.Min(2d, section.Width / 6d);
            var outline = new StreamGeometry();
            using (StreamGeometryContext g = outline.Open())
            {
                // The path is open and unfilled, starting at the left lip's inner end and ending
                // at the right one's, so the top between the lips is left out.
                g.BeginFigure(new Point(section.Left + lip, section.Top), false, false);
                g.LineTo(new Point(section.Left, section.Top), true, true);
                g.LineTo(new Point(section.Left, section.Bottom), true, true);
                g.LineTo(new Point(section.Right, section.Bottom), true, true);
                g.LineTo(new Point(section.Right, section.Top), true, true);
                g.LineTo(new Point(section.Right - lip, section.Top), true, true);
            }
            outline.Freeze();

            // A copy of the shared pen, with mitred corners.
            Pen tray = SeenPen(ink, seen).Clone();
            // Clone gives an unfrozen copy, so the join can be set even when the pen comes frozen,
            // and other users of that pen are unaffected. The copy is frozen again before use.
            tray.LineJoin = PenLineJoin.Miter;
            tray.Freeze();
            dc.DrawGeometry(null, tray, outline);
        }
    }
}
