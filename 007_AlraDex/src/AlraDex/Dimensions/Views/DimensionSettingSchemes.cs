using AlraDex.Core.Views;
using Resources;
using System.Windows;
using System.Windows.Media;

namespace AlraDex.Dimensions.Views
{
    /// <summary>
    /// A small drawing that answers one control's question.
    /// </summary>
    public abstract class DimensionSettingScheme : SchemeElement
    {
        /// <summary>The control's value, in millimetres.</summary>
        public static readonly DependencyProperty MmProperty = Register<double>(
            StringTable.GetString84(), 0.0, typeof(DimensionSettingScheme));

        /// <summary>
        /// The control's value, in millimetres.
        /// </summary>
        public double Mm
        {
            get { return (double)GetValue(MmProperty); }
            set { SetValue(MmProperty, value); }
        }
        
        /// <summary>
        /// Every scheme has a fixed 240 by 160 size, which the pixel constants in the subclasses
        /// assume.
        /// </summary>
        protected DimensionSettingScheme()
        {
            Width = 240;
            Height = 160;
        }

        /// <summary>
        /// Where the control's knob points on this scheme.
        /// </summary>
        public abstract Point Handle { get; }

        /// <summary>What a position on the scheme means, in millimetres.</summary>
        public abstract double MmAt(Point p);

        /// <summary>
        /// Assumes min is at most max; otherwise the result is max.
        /// </summary>
        protected static double Clamp(double value, double min, double max)
        {
            return System.Math.Min(max, System.Math.Max(min, value));
        }

        /// <summary>
        /// A line with an open arrow head at its end.
        /// </summary>
        protected static void Arrow(
            DrawingContext dc, Pen pen, Point from, Point to)
        {
            // Shorter than a pixel, nothing is drawn, so the head never points in a random
            // direction.
            var direction = to - from;
            if (direction.Length < 1)
            {
                return;
            }

            dc.DrawLine(pen, from, to);
            direction.Normalize();
            var side = new Vector(-direction.Y, direction.X);
            // The head's wings go 4 px back along the line and 3 px to each side.
            dc.DrawLine(pen, to, to - direction * 4 + side * 3);
            dc.DrawLine(pen, to, to - direction * 4 - side * 3);
        }
    }

    /// <summary>
    /// The distance of the grid dimensions from the grids, with a warning when
    /// it is below the GOST minimum.
    /// </summary>
    public sealed class GridOffsetScheme : DimensionSettingScheme
    {
        private const double Top = 96.0;
        private const double Left = 96.0;
        private const double PxPerMm = 3.2;
        private const double MaxGap = 72.0;
        /// <summary>
        /// The distance in pixels of the scheme.
        /// </summary>
        private double Gap
        {
            // Example: 10 mm at 3.2 px/mm gives 32 px; anything over 22.5 mm stops at 72 px.
            get { return Clamp(Mm * PxPerMm, 0, MaxGap); }
        }

        private static readonly double[] Verticals = { 96.0, 150.0, 204.0 };
        private static readonly double[] Horizontals = { 96.0, 140.0 };
        public bool DragLeft { get; set; }
        /// <summary>
        /// The knob on the left side of the plan.
        /// </summary>
        public Point LeftHandle { get { return new Point(Left - Gap, 118.0); } }

        public override Point Handle
        {
            get { return new Point(150.0, Top - Gap); }
        }

        public override double MmAt(Point p)
        {
            // Reads the horizontal drag for the left knob, otherwise the vertical drag for the top
            // knob.
            var offset = DragLeft ? Left - p.X : Top - p.Y;
            // Dragging past the grid reads as 0 mm, and the value is rounded to whole millimetres.
            return System.Math.Round(System.Math.Max(0, offset) / PxPerMm);
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            var gap = Gap;

            // The shelf between the grids and the dimension lines.
            var top = new Rect(Verticals[0], Top - gap, Verticals[2] - Verticals[0], gap);
            var left = new Rect(Left - gap, Horizontals[0], gap, Horizontals[1] - Horizontals[0]);
            // Under half a pixel the shelves are left out rather than drawn as slivers.
            if (gap > 0.5)
            {
                dc.DrawRectangle(ink.AccentLight, null, top);
                dc.DrawRectangle(ink.AccentLight, null, left);
            }

            // Grids, with bubbles at both ends.
            foreach (double x in Verticals)
            {
                SchemeDraw.Axis(dc, ink, new Point(x, 156.0), new Point(x, 18.0), null, SchemeBubble.Both, SchemeRole.Muted);
            }

            foreach (double y in Horizontals)
            {
                SchemeDraw.Axis(dc, ink, new Point(236.0, y), new Point(18.0, y), null, SchemeBubble.Both, SchemeRole.Muted);
            }

            // The grid dimensions.
            var across = new Point[Verticals.Length];
            for (int i = 0; i < Verticals.Length; i++) across[i] = new Point(Verticals[i], Top);
            // The top chain uses a negative offset and the left one a positive offset so that both
            // land outside the grids.
            SchemeDraw.Dimension(dc, ink, across, -gap, null, SchemeRole.New);
            var along = new Point[Horizontals.Length];
            for (int i = 0; i < Horizontals.Length; i++) along[i] = new Point(Left, Horizontals[i]);
            SchemeDraw.Dimension(dc, ink, along, gap, null, SchemeRole.New);

            // Below the GOST minimum the shelves are marked and a note is shown.
            if (DimensionSettings.OffsetBelowGost(Mm))
            {
                foreach (var shelf in new[] { top, left })
                {
                    // Rect is a struct, so the loop variable is a copy and the enlarged box leaves
                    // the shelves above unchanged.
                    shelf.Inflate(3, 3);
                    SchemeDraw.Box(dc, ink, shelf, SchemeMark.Removed, false);
                }

                SchemeDraw.Tag(dc, ink, new Point(48, 56), StringTable.GetString361(), SchemeRole.Danger);
            }
        }
    }

    /// <summary>
    /// The step a dimension line is moved by: the old position, the new one,
    /// and the step drawn as an arrow between them.
    /// </summary>
    public sealed class MoveStepScheme : DimensionSettingScheme
    {
        private const double PxPerMm = 3.2;
        private static readonly Rect Wall = new Rect(26.0, 118.0, 188.0, 20.0);
        private const double Was = 99.0;
        private const double Nearest = 112.0;
        private double NewY
        {
            // The new line sits at most 64 px above the old one and at most 13 px below it; for
            // example 8 mm gives 99 - 25.6 = 73.4 px.
            get { return Clamp(Was - Mm * PxPerMm, Was - MaxShift, Nearest); }
        }
        public override Point Handle
        {
            get { return new Point(Wall.Left + Wall.Width / 2.0, NewY); }
        }

        private const double MaxShift = 64.0;
        public override double MmAt(Point p)
        {
            // Not clamped, so a drag below the old line reads as a negative step.
            return System.Math.Round((Was - p.Y) / PxPerMm);
        }
        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Box(dc, ink, Wall, SchemeMark.Ghost, false);

            // The old position.
            var outer = new Point[] { Wall.TopLeft, Wall.TopRight };
            var ySum = NewY;
            SchemeDraw.Dimension(dc, ink, outer,  -(Wall.Top - Was), null, SchemeRole.Danger);

            // With no visible move only the old position is drawn.
            if (System.Math.Abs(ySum - Was) < 0.5)
            {
                return;
            }

            // The new position.
            SchemeDraw.Dimension(dc, ink, outer, -(Wall.Top - ySum), null, SchemeRole.New);

            // The step arrow; below the GOST minimum it is drawn as a warning.
            var past = DimensionSettings.StepBelowGost(Mm);
            var arrowPen = ink.Pen(past ? SchemeRole.Danger : SchemeRole.Muted, 1.5);
            // The arrow is shortened by 2 px at both ends and points the way the line moved.
            var along = ySum < Was ? -1 : 1;
            Arrow(dc, arrowPen, new Point(120.0, Was + along * 2.0), new Point(120.0, ySum - along * 2.0));
        }
    }

    /// <summary>
    /// Spot leaders: an elevation label is taken off its element with a
    /// downward arrow, and the leader runs up to the label's shelf.
    /// </summary>
    public sealed class SpotLeaderScheme : DimensionSettingScheme
    {
        private const double PxPerMm = 3.6;
        private const double MaxLeader = 38.0;
        private double Leader
        {
            // Example: 6 mm at 3.6 px/mm gives 21.6 px; anything over about 10.6 mm stops at 38
            // px.
            get { return Clamp(Mm * PxPerMm, 0, MaxLeader); }
        }

        private static readonly Rect Slab = new Rect(12.0, 104.0, 100.0, 22.0);
        private static readonly Rect WallPiece = new Rect(126.0, 16.0, 44.0, 136.0);
        private static readonly Rect Window = new Rect(136.0, 64.0, 24.0, 40.0);
        private static readonly Point SlabPoint = new Point(28.0, 104.0);
        private const double Mark = 5.0;
        public override Point Handle
        {
            // The knob sits at the shelf end, which lies 2 × leader to the right and leader + 5 px
            // above the slab point.
            get { return new Point(SlabPoint.X + 2.0 * Leader, SlabPoint.Y - Mark - Leader); }
        }

        public override double MmAt(Point p)
        {
            // Only the horizontal drag counts, halved because the leader goes out twice its
            // height.
            return System.Math.Round(System.Math.Max(0, (p.X - SlabPoint.X) / 2.0) / PxPerMm);
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // The slab, a piece of wall and a window in it.
            SchemeDraw.Hatch(dc, ink, Slab, SchemeRole.Muted, 6.0);
            SchemeDraw.Box(dc, ink, WallPiece, SchemeMark.Ghost, false);
            dc.DrawRectangle(ink.Card, ink.Pen(SchemeRole.Body), Window);

            // Spot labels on the slab and on the window's corners.
            var leader = Leader;
            Spot(dc, ink, SlabPoint, leader);
            Spot(dc, ink, new Point(Window.Right, Window.Top), leader);
            Spot(dc, ink, new Point(Window.Right, Window.Bottom), leader);
        }

        private static void Spot(DrawingContext dc, SchemeInk ink, Point at, double leader)
        {
            var pen = ink.Pen(SchemeRole.New);

            // The arrow: a downward closed arrow at the element.
            var arrow = new StreamGeometry();
            using (var c = arrow.Open())
            {
                c.BeginFigure(at, true, true);
                c.LineTo(new Point(at.X - 4.0, at.Y - 5.0), true, false);
                c.LineTo(new Point(at.X + 4.0, at.Y - 5.0), true, false);
            }
            // Frozen before drawing because the geometry is never changed afterwards.
            arrow.Freeze();
            dc.DrawGeometry(ink.Of(SchemeRole.New), null, arrow);

            // The label's shelf: directly beside the tip, or at the end of the
            // leader.
            Rect shelf;
            // With no leader the shelf is placed just beside the arrow tip.
            if (leader < 0.5)
            {
                shelf = new Rect(at.X + 6.0, at.Y - 13.0, 28.0, 8.0);
            }
            else
            {
                var end = new Point(at.X, at.Y - Mark);
                var top = new Point(end.X + leader, end.Y - leader);
                var side = new Point(top.X + leader, top.Y);
                dc.DrawLine(pen, end, top);
                dc.DrawLine(pen, top, side);
                // The shelf is at least 12 px and at most 28 px wide, so short leaders still show
                // a readable box.
                var card = System.Math.Max(12.0, System.Math.Min(28.0, leader));
                shelf = new Rect(side.X - card, top.Y - 10.0, card, 8.0);
            }

            dc.DrawRectangle(null, pen, shelf);
        }
    }
}
