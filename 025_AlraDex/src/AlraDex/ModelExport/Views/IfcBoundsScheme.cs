using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using App.Strings;
using AlraDex.Core.Views;

namespace AlraDex.ModelExport.Views
{
    /// <summary>What the Geometry panel&rsquo;s two selectors do.</summary>
    /// <remarks>
    ///  Two rooms divided by a partition with a doorway, and a column.
    ///  <see cref="Bounds"/> chooses whether the boundaries are drawn not at
    ///  all, as one outline per space, or as the separate pieces they split
    ///  into; <see cref="Detail"/> sets how many sides the column is drawn
    ///  with; <see cref="RoomsExported"/> chooses between the current pen and
    ///  a dashed ghost pen.</remarks>
    public sealed class IfcBoundsScheme : SchemeElement
    {
        /// <summary>
        /// Bounds 0 draws no boundaries, 1 draws whole outlines and 2 draws pieces. Values outside
        /// 0 to 2 are clamped when drawing.
        /// </summary>
        public static readonly DependencyProperty BoundsProperty =
            Register(StringTable.StringAt62(), 0, typeof(IfcBoundsScheme));
        /// <summary>
        /// Detail picks the column's side count through Sides. The default of 0.25 gives 8 sides.
        /// </summary>
        public static readonly DependencyProperty DetailProperty =
            Register(StringTable.StringAt63(), 0.25, typeof(IfcBoundsScheme));
        public static readonly DependencyProperty RoomsExportedProperty =
            Register(StringTable.StringAt64(), true, typeof(IfcBoundsScheme));

        public int Bounds
        {
            get { return (int)GetValue(BoundsProperty); }
            set { SetValue(BoundsProperty, value); }
        }

        public double Detail
        {
            get { return (double)GetValue(DetailProperty); }
            set { SetValue(DetailProperty, value); }
        }

        public bool RoomsExported
        {
            get { return (bool)GetValue(RoomsExportedProperty); }
            set { SetValue(RoomsExportedProperty, value); }
        }

        /// <summary>
        /// With these values the inner face of the walls is the rectangle (36, 32) to (204, 128).
        /// </summary>
        private static readonly Rect Outer = new Rect(30, 26, 180, 108);
        private const double Wall = 6;
        /// <summary>
        /// The partition runs from x 124 to 130. Its gap between DoorTop and DoorBottom is the
        /// doorway.
        /// </summary>
        private const double PartitionX = 124;
        private const double DoorTop = 98;
        private const double DoorBottom = 118;
        private const double Inset = 3;

        /// <summary>The room left of the partition.</summary>
        public static readonly Rect LeftRoom = new Rect(
            Outer.Left + Wall, Outer.Top + Wall,
            PartitionX - Outer.Left - Wall,
            Outer.Height - 2 * Wall);

        /// <summary>The room right of the partition.</summary>
        public static readonly Rect RightRoom = new Rect(
            PartitionX + Wall, Outer.Top + Wall,
            Outer.Right - Wall - (PartitionX + Wall),
            Outer.Height - 2 * Wall);

        /// <summary>Inboard of the partition, so it reads as a column rather
        ///  than as part of it.</summary>
        public static readonly Point Column = new Point(172, 78);

        /// <summary>The size the glyph draws the column at.</summary>
        public const double ColumnRadius = 9.0;

        public IfcBoundsScheme()
        {
            Width = 240;
            Height = 160;
        }

        /// <summary>How many sides the column is drawn with at a given
        ///  detail.</summary>
        public static int Sides(double detail)
        {
            // The thresholds sit halfway between 0.25, 0.5, 0.75 and 1. Anything above 0.875,
            // including values above 1, gets 32 sides.
            if (detail <= 0.375)
            {
                return 8;
            }
            if (detail <= 0.625)
            {
                return 12;
            }
            if (detail <= 0.875)
            {
                return 20;
            }
            return 32;
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            DrawWalls(dc, ink);

            int sides = Sides(Detail);
            // The column is drawn in every mode, before any boundary, so the boundaries lie on top
            // of it.
            dc.DrawGeometry(ink.Fill, ink.Outline(1.2),
                Polygon(Column, ColumnRadius, sides));

            // Out-of-range values clamp: a negative value draws nothing, and anything above 2
            // draws pieces.
            int mode = Math.Max(0, Math.Min(2, Bounds));
            if (mode == 0)
            {
                return; // no boundaries are drawn
            }

            // When rooms are not exported, every boundary switches to the dashed ghost pen.
            Pen pen = RoomsExported
                ? ink.Pen(SchemeRole.New, 1.5)
                : ink.Pen(SchemeRole.Hint, 1.2, SchemeDraw.GhostDash);
            Pen tick = RoomsExported
                ? ink.Pen(SchemeRole.New, 1)
                : ink.Pen(SchemeRole.Hint, 1);

            // Boundaries sit 3 inside each room: left becomes (39, 35, 82, 90) and right becomes
            // (133, 35, 68, 90).
            Rect left = Shrink(LeftRoom, Inset);
            Rect right = Shrink(RightRoom, Inset);

            if (mode == 1)
            {
                // One outline per space, and one round the column.
                dc.DrawRectangle(null, pen, left);
                dc.DrawRectangle(null, pen, right);
                // The column outline uses the same inset as the rooms, so its radius grows from 9
                // to 12.
                dc.DrawGeometry(null, pen,
                    Polygon(Column, ColumnRadius + Inset, sides));
                return;
            }

            // Otherwise each boundary is drawn as the separate pieces it
            // splits into.
            Room(dc, pen, tick, left, partitionRight: true);
            Room(dc, pen, tick, right, partitionRight: false);

            // Dashed lines across the partition between the two rooms.
            Pen doorway = RoomsExported
                ? ink.Pen(SchemeRole.New, 1, SchemeDraw.GhostDash)
                : ink.Pen(SchemeRole.Hint, 1, SchemeDraw.GhostDash);
            // For the left room, mid = (35 + 98) / 2 = 66.5 and between = (98 + 118) / 2 = 108.
            // That puts one line across the solid partition and one across the doorway.
            double mid = (left.Top + DoorTop) / 2;
            double between = (DoorTop + DoorBottom) / 2;
            dc.DrawLine(doorway, new Point(left.Right, mid), new Point(right.Left, mid));
            dc.DrawLine(doorway, new Point(left.Right, between), new Point(right.Left, between));

            ColumnPieces(dc, pen, tick, sides);
        }

        /// <summary>The outer walls, the partition with its doorway, and the
        ///  door swing.</summary>
        private static void DrawWalls(DrawingContext dc, SchemeInk ink)
        {
            dc.DrawRectangle(ink.Fill, ink.Outline(1.2), Outer);
            Rect inner = Shrink(Outer, Wall);
            dc.DrawRectangle(ink.Card, ink.Outline(0.8), inner);

            // The partition is drawn as two pieces, above and below the doorway. The door gap
            // itself stays unfilled.
            dc.DrawRectangle(ink.Fill, ink.Outline(0.8),
                new Rect(PartitionX, inner.Top, Wall, DoorTop - inner.Top));
            dc.DrawRectangle(ink.Fill, ink.Outline(0.8),
                new Rect(PartitionX, DoorBottom, Wall, inner.Bottom - DoorBottom));

            // A door swing: the leaf and a quarter arc from the hinge.
            Point hinge = new Point(PartitionX + Wall, DoorTop);
            Pen swing = ink.Pen(SchemeRole.Muted, 1);
            // The door leaf is 20 long, matching the doorway height of 118 - 98, so the quarter
            // arc runs from the leaf's end down to DoorBottom.
            Point radius = new Point(hinge.X + 20, hinge.Y);
            dc.DrawLine(ink.Pen(SchemeRole.Muted, 1.5), hinge, radius);

            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext sg = g.Open())
            {
                sg.BeginFigure(radius, isFilled: false, isClosed: false);
                sg.ArcTo(new Point(hinge.X, DoorBottom), new Size(20, 20), 0,
                    isLargeArc: false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            }
            g.Freeze();
            dc.DrawGeometry(null, swing, g);
        }

        /// <summary>The boundary of one room as separate pieces; the side
        ///  along the partition is broken at the doorway.</summary>
        /// <param name="partitionRight">Whether the dividing wall is this
        ///  room's right boundary.</param>
        private static void Room(DrawingContext dc, Pen pen, Pen tick, Rect r, bool partitionRight)
        {
            // Top and bottom are one piece each, clean through.
            Piece(dc, pen, tick, r.TopLeft, r.TopRight);
            Piece(dc, pen, tick, r.BottomLeft, r.BottomRight);

            // Which vertical side counts as the partition side depends on which room this is.
            double partition = partitionRight ? r.Right : r.Left;
            double outer = partitionRight ? r.Left : r.Right;

            // The outer side is one piece.
            Piece(dc, pen, tick,
                new Point(outer, r.Top), new Point(outer, r.Bottom));

            // The partition side is split at the doorway into three pieces.
            Piece(dc, pen, tick, new Point(partition, r.Top), new Point(partition, DoorTop));
            Piece(dc, pen, tick, new Point(partition, DoorTop), new Point(partition, DoorBottom));
            Piece(dc, pen, tick, new Point(partition, DoorBottom), new Point(partition, r.Bottom));
        }

        /// <summary>One piece of a boundary, inset at both ends, with a tick
        ///  at each end.</summary>
        private static void Piece(DrawingContext dc, Pen pen, Pen tick, Point a, Point b)
        {
            Vector along = b - a;
            // Each end is pulled in by 2.5, so anything under 6 would leave almost nothing to
            // draw. Such a piece is skipped, ticks included.
            if (along.Length < 6)
            {
                return; // too short to draw
            }
            along.Normalize();

            Point start = a + along * 2.5;
            Point end = b - along * 2.5;
            dc.DrawLine(pen, start, end);
            // Both ticks take the line's direction, so each tick is laid out relative to the piece
            // it marks.
            SchemeDraw.Tick(dc, tick, start, along);
            SchemeDraw.Tick(dc, tick, end, along);
        }

        /// <summary>The column&rsquo;s boundary as four pieces.</summary>
        /// <remarks>Each piece is a quarter of the polygon, pulled in at both
        ///  ends, with a tick on each end.</remarks>
        private static void ColumnPieces(DrawingContext dc, Pen pen, Pen tick, int sides)
        {
            Point[] v = Vertices(Column, ColumnRadius + Inset, sides);
            // This is exact only because Sides always returns a multiple of 4. With 8 sides, each
            // quarter takes vertices 0–2, 2–4, 4–6 and 6–8.
            int quarter = sides / 4;

            for (int piece = 0; piece < 4; piece++)
            {
                List<Point> points = new List<Point>();
                // Neighbouring pieces share their joining vertex. The last piece's end index
                // equals sides and wraps back to v[0] through the modulo.
                for (int i = piece * quarter; i <= (piece + 1) * quarter; i++)
                {
                    points.Add(v[i % sides]);
                }

                // Pull both ends of the piece in by 30% of its end segments.
                Point startBreak = points[0] + (points[1] - points[0]) * 0.3;
                Point endBreak = points[points.Count - 1]
                    + (points[points.Count - 2] - points[points.Count - 1]) * 0.3;
                points[0] = startBreak;
                points[points.Count - 1] = endBreak;

                StreamGeometry g = new StreamGeometry();
                using (StreamGeometryContext sg = g.Open())
                {
                    sg.BeginFigure(points[0], isFilled: false, isClosed: false);
                    for (int i = 1; i < points.Count; i++)
                    {
                        sg.LineTo(points[i], isStroked: true, isSmoothJoin: true);
                    }
                }
                g.Freeze();
                dc.DrawGeometry(null, pen, g);

                // The tick directions point along each piece, away from the gap, matching the
                // ticks on the room pieces.
                SchemeDraw.Tick(dc, tick, startBreak, points[1] - startBreak);
                SchemeDraw.Tick(dc, tick, endBreak, endBreak - points[points.Count - 2]);
            }
        }

        private static Rect Shrink(Rect r, double by)
        {
            // Inflate takes negative amounts here, so the rectangle shrinks by the given amount on
            // every side. For example, Outer shrunk by 6 is (36, 32, 168, 96).
            r.Inflate(-by, -by);
            return r;
        }

        /// <summary>Vertex positions of a regular polygon with a flat side on
        ///  top.</summary>
        private static Point[] Vertices(Point center, double radius, int sides)
        {
            Point[] v = new Point[sides];
            for (int i = 0; i < sides; i++)
            {
                // Turned by half a side from straight up.
                double angle = 2 * Math.PI * i / sides - Math.PI / 2
                    + Math.PI / sides;
                v[i] = new Point(
                    center.X + radius * Math.Cos(angle),
                    center.Y + radius * Math.Sin(angle));
            }
            return v;
        }

        private static Geometry Polygon(Point center, double radius, int sides)
        {
            Point[] v = Vertices(center, radius, sides);
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext sg = g.Open())
            {
                // The polygon is closed and filled, so the column body paints over the card
                // beneath it.
                sg.BeginFigure(v[0], isFilled: true, isClosed: true);
                for (int i = 1; i < v.Length; i++)
                {
                    sg.LineTo(v[i], isStroked: true, isSmoothJoin: true);
                }
            }
            g.Freeze();
            return g;
        }
    }
}
