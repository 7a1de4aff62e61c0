/*
 * Draws a small isometric sketch of one scheme element. Picture picks one of five pictures from
 * Kind and Mode. Draw paints a dashed back frame and a ghost floor, then that picture's equipment,
 * then a front frame whose offset from the equipment grows with MarginMm, and finally a margin
 * dimension and captions. Caption, EndAt and Draw each compare Picture's result against the same
 * table strings, so adding a picture means extending all of them. The equipment and frame corners
 * are model coordinates projected through P, and every polygon goes through Face.
 */
using System;
using System.Windows;
using System.Windows.Media;
using App.Isometry;
using App.Strings;
using AlraDex.Core.Views;

namespace AlraDex.SystemSchemes.Views
{
    public sealed class SystemScheme : SchemeElement
    {
        /// <summary>
        /// Kind 0 and 1 select fixed pictures; any other value lets Mode decide in Picture.
        /// </summary>
        public static readonly DependencyProperty KindProperty =
            Register(StringTable.GetString21(), 0, typeof(SystemScheme));

        public static readonly DependencyProperty ModeProperty =
            Register(StringTable.GetString22(), ReportSection.Parameter, typeof(SystemScheme));

        /// <summary>
        /// The margin in millimetres: Draw turns it into the frame offset via ComputeGap and prints
        /// it rounded in the dimension label.
        /// </summary>
        public static readonly DependencyProperty MarginMmProperty =
            Register(StringTable.GetString23(), 300.0, typeof(SystemScheme));

        /// <summary>
        /// Only values of 2 or more add the count label at the lower right in Draw.
        /// </summary>
        public static readonly DependencyProperty ViewsProperty =
            Register(StringTable.GetString24(), 0, typeof(SystemScheme));

        /// <summary>
        /// Caption uses this only for the fallback picture; a null or blank value gives the
        /// GetString18 caption instead.
        /// </summary>
        public static readonly DependencyProperty ParameterNameProperty =
            Register(StringTable.GetString25(), (string)null, typeof(SystemScheme));

        /// <summary>
        /// This fixed size matches Draw's hard-coded text positions: captions on y 151 and the
        /// count label right-aligned at x 236.
        /// </summary>
        public SystemScheme() { Width = 240; Height = 160; }
        public int    Kind        { get { return (int)GetValue(KindProperty); } set { SetValue(KindProperty, value); } }
        public ReportSection Mode { get { return (ReportSection)GetValue(ModeProperty); } set { SetValue(ModeProperty, value); } }
        public double MarginMm    { get { return (double)GetValue(MarginMmProperty); } set { SetValue(MarginMmProperty, value); } }
        public int    Views       { get { return (int)GetValue(ViewsProperty); } set { SetValue(ViewsProperty, value); } }
        public string ParameterName { get { return (string)GetValue(ParameterNameProperty); } set { SetValue(ParameterNameProperty, value); } }

        /// <summary>
        /// Kind wins over Mode: 0 and 1 map directly, otherwise Panels and Circuits get their own
        /// pictures and every other section falls through to the one drawn by Trays. Example: Kind
        /// 2 with Mode Circuits gives GetString10.
        /// </summary>
        public static string Picture(int kind, ReportSection mode)
            => kind == 0 ? StringTable.GetString7() : kind == 1 ? StringTable.GetString8() : mode == ReportSection.Panels ? StringTable.GetString9()
            : mode == ReportSection.Circuits ? StringTable.GetString10() : StringTable.GetString11();

        /// <summary>
        /// Matches by string equality, so the mapping holds only while the five picture entries
        /// stay distinct.
        /// </summary>
        public static string Caption(int kind, ReportSection mode, string parameter)
        {
            string pic = Picture(kind, mode);
            if (pic == StringTable.GetString7()) return StringTable.GetString12();
            if (pic == StringTable.GetString8()) return StringTable.GetString13();
            if (pic == StringTable.GetString9()) return StringTable.GetString14();
            if (pic == StringTable.GetString10()) return StringTable.GetString15();
            // A 30-character name is cut to its first 21 characters plus the GetString19 suffix by
            // Short; a name of exactly 22 characters is kept whole.
            return string.IsNullOrWhiteSpace(parameter) ? StringTable.GetString18() : StringTable.GetString16() + Short(parameter.Trim(), 22) + StringTable.GetString17();
        }

        /// <summary>
        /// X and Y of the result are the model y and z of the dimension's anchor; Draw uses them as
        /// P(104, end.X, end.Y). Kind 0 gives (13, 40), the top of the duct drawn by Ventilation.
        /// </summary>
        public static Point EndAt(int kind, ReportSection mode)
        {
            string pic = Picture(kind, mode);
            if (pic == StringTable.GetString7()) return new Point(13, 40);
            if (pic == StringTable.GetString8()) return new Point(13, 30);
            if (pic == StringTable.GetString11()) return new Point(13, 40);
            return new Point(13, 38);
        }

        static string Short(string text, int max) => text.Length > max ? text.Substring(0, max - 1) + StringTable.GetString19() : text;

        /// <summary>
        /// Paint order matters: the back frame goes first so equipment covers it, and the front
        /// frame goes after so its edges overlay the equipment.
        /// </summary>
        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            var ghost = ink.Pen(SchemeRole.Pipe, 1.0, SchemeDraw.GhostDash);
            var line = ink.Pen(SchemeRole.Equipment, 1.5);
            var thin = ink.Pen(SchemeRole.Equipment, 1.0);
            var tint = ink.Tint(SchemeRole.Equipment, 0.18);
            double gap = IsometricGeometry.ComputeGap(MarginMm);

            FrameBack(dc, ink, gap);
            // Ghost floor plane at z -4, wider than the equipment so it shows behind it.
            Face(dc, null, ghost, P(-8, -8, -4), P(126, -8, -4), P(126, 40, -4), P(-8, 40, -4));

            string pic = Picture(Kind, Mode);
            if (pic == StringTable.GetString7()) Ventilation(dc, ghost, line, thin, tint);
            else if (pic == StringTable.GetString8()) Piping(dc, ghost, line, thin, tint);
            else if (pic == StringTable.GetString11()) Trays(dc, ghost, line, thin, tint);
            else Panels(dc, ghost, line, tint, pic == StringTable.GetString10());

            FrameFront(dc, ink, gap);

            Point end = EndAt(Kind, Mode);
            // The dimension spans the gap from the equipment's right edge at x 104 to the frame at
            // 104 + gap.
            Point gapFrom = P(104, end.X, end.Y);
            Point gapTo = P(104 + gap, end.X, end.Y);
            // Negative margins print as 0; for example 299.6 prints "300" using the invariant
            // culture.
            string gapText = Math.Round(Math.Max(0.0, MarginMm)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Below 2 units the dimension would be too short to read, so the value is written as a
            // tag 14 px up and to the right.
            if (gap >= 2.0)
                SchemeDraw.AxonDimension(dc, ink, gapFrom, gapTo, new Vector(0, -LiftPx(gap, end.X, end.Y)), gapText, SchemeRole.Dimension);
            else
                SchemeDraw.Tag(dc, ink, new Point(gapTo.X + 14, gapTo.Y - 14), gapText, SchemeRole.Dimension);

            Brush text = ink.Of(SchemeRole.Pipe);
            string caption = Caption(Kind, Mode, ParameterName);
            var size = SchemeDraw.Measure(ink, caption, 10);
            // Adding half the measured width left-aligns the caption at x 4, given that Text
            // centres on its point.
            SchemeDraw.Text(dc, ink, caption, new Point(4 + size.Width / 2, 151), text, 10);
            if (Views >= 2)
            {
                string extra = StringTable.GetString20() + Views;
                var s2 = SchemeDraw.Measure(ink, extra, 10);
                // Subtracting half the width right-aligns the count label at x 236.
                SchemeDraw.Text(dc, ink, extra, new Point(236 - s2.Width / 2, 151), ink.Of(SchemeRole.Equipment), 10);
            }
        }

        static Point P(double x, double y, double z) => IsometricGeometry.ToScreen(x, y, z);

        /// <summary>
        /// Vertical screen lift that places the dimension line above the frame. Example: gap 10, y
        /// 13, z 40 gives extra 50, then 0.88 × (50 − 40 + 0.5 × 23) + 7 = 25.92.
        /// </summary>
        public static double LiftPx(double gap, double y, double z)
        {
            double extra = 40 + gap;
            return 0.88 * (extra - z + 0.5 * (y - 0 + gap)) + 7;
        }

        static void Ventilation(DrawingContext dc, Pen ghost, Pen line, Pen thin, Brush tint)
        {
            // Ghost box behind the main run suggests a second, hidden line.
            IsoBox(dc, ghost, null, 30, 30, 10, 126, 36, 16);
            IsoBox(dc, line, tint, 0, 2, 16, 22, 24, 40);
            IsoBox(dc, line, tint, 22, 9, 32, 104, 17, 40);
            foreach (double cx in new[] { 52.0, 88.0 })
            {
                IsoBox(dc, line, tint, cx - 3, 10, 5, cx + 3, 16, 32);
                IsoBox(dc, line, tint, cx - 7, 6, 0, cx + 7, 20, 5);
                // Draws base lines at y 9, 13 and 17 on each unit.
                for (double y = 9; y < 20; y += 4)
                    dc.DrawLine(thin, P(cx - 6, y, 5), P(cx + 6, y, 5));
            }
        }

        static void Piping(DrawingContext dc, Pen ghost, Pen line, Pen thin, Brush tint)
        {
            dc.DrawLine(ghost, P(28, 34, 12), P(126, 34, 12));
            IsoBox(dc, line, tint, 0, 4, 18, 18, 22, 40);
            dc.DrawLine(line, P(18, 13, 30), P(104, 13, 30));
            // Axis turns model directions into screen unit vectors, so the valve lies along the
            // pipe and opens upward.
            Valve(dc, line, tint, P(42, 13, 30), Axis(1, 0, 0), Axis(0, 0, 1));
            dc.DrawLine(line, P(84, 13, 30), P(84, 13, 16));
            Valve(dc, line, tint, P(84, 13, 24), Axis(0, 0, 1), Axis(1, 0, 0));
            IsoBox(dc, line, tint, 62, 10, 0, 102, 16, 16);
            // Coil fins at x 67, 72 … 97, seven lines in all.
            for (double x = 67; x < 100; x += 5)
                dc.DrawLine(thin, P(x, 16, 2), P(x, 16, 14));
        }

        static void Trays(DrawingContext dc, Pen ghost, Pen line, Pen thin, Brush tint)
        {
            Tray(dc, ghost, ghost, 28, 126, 28, 40, 14);
            Tray(dc, line, thin, 0, 104, 6, 20, 40);
            foreach (double cx in new[] { 18.0, 54.0, 90.0 })
                IsoBox(dc, line, tint, cx, 9, 0, cx + 8, 17, 5);
        }

        static void Panels(DrawingContext dc, Pen ghost, Pen line, Brush tint, bool oneCircuit)
        {
            Tray(dc, ghost, ghost, 20, 126, 28, 40, 18);
            IsoBox(dc, line, tint, 0, 6, 6, 12, 20, 40);
            foreach (double cx in new[] { 44.0, 70.0, 96.0 })
            {
                IsoBox(dc, line, tint, cx, 9, 34, cx + 8, 17, 40);
                // With a single circuit the lower boxes are drawn ghosted and unfilled.
                if (oneCircuit) IsoBox(dc, ghost, null, cx, 9, 0, cx + 8, 17, 6);
                else IsoBox(dc, line, tint, cx, 9, 0, cx + 8, 17, 6);
            }
        }

        static void FrameBack(DrawingContext dc, SchemeInk ink, double gap)
        {
            // The frame encloses the equipment space 0..104 × 0..26 × 0..40, padded by gap on
            // every side.
            Box(gap, out double x0, out double y0, out double z0, out double x1, out double y1, out double z1);
            var pen = ink.Pen(SchemeRole.Dimension, 1.0, 3, 2);
            // Only the x1 face is tinted; the three edges from the (x0, y0, z0) corner are dashed
            // as hidden back edges.
            Face(dc, ink.Tint(SchemeRole.Dimension, 0.12), null, P(x1, y0, z0), P(x1, y1, z0), P(x1, y1, z1), P(x1, y0, z1));
            dc.DrawLine(pen, P(x0, y0, z0), P(x1, y0, z0));
            dc.DrawLine(pen, P(x0, y0, z0), P(x0, y1, z0));
            dc.DrawLine(pen, P(x0, y0, z0), P(x0, y0, z1));
        }

        static void FrameFront(DrawingContext dc, SchemeInk ink, double gap)
        {
            Box(gap, out double x0, out double y0, out double z0, out double x1, out double y1, out double z1);
            var pen = ink.Pen(SchemeRole.Dimension, 1.0);
            // Draws the top face and the five remaining edges not already drawn by FrameBack.
            Face(dc, null, pen, P(x0, y0, z1), P(x1, y0, z1), P(x1, y1, z1), P(x0, y1, z1));
            dc.DrawLine(pen, P(x1, y0, z1), P(x1, y0, z0));
            dc.DrawLine(pen, P(x1, y1, z1), P(x1, y1, z0));
            dc.DrawLine(pen, P(x0, y1, z1), P(x0, y1, z0));
            dc.DrawLine(pen, P(x1, y0, z0), P(x1, y1, z0));
            dc.DrawLine(pen, P(x1, y1, z0), P(x0, y1, z0));
        }

        static void Box(double gap, out double x0, out double y0, out double z0,
            out double x1, out double y1, out double z1)
        {
            x0 = -gap; x1 = 104 + gap;
            y0 = 0 - gap; y1 = 26 + gap;
            z0 = -gap; z1 = 40 + gap;
        }

        static void IsoBox(DrawingContext dc, Pen pen, Brush fill,
            double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // Only the three faces meeting at the (x1, y1, z1) corner are drawn, with the top face
            // first.
            Face(dc, fill, pen, P(x0, y0, z1), P(x1, y0, z1), P(x1, y1, z1), P(x0, y1, z1));
            Face(dc, fill, pen, P(x1, y0, z0), P(x1, y1, z0), P(x1, y1, z1), P(x1, y0, z1));
            Face(dc, fill, pen, P(x0, y1, z0), P(x1, y1, z0), P(x1, y1, z1), P(x0, y1, z1));
        }

        static void Tray(DrawingContext dc, Pen edge, Pen rung, double x0, double x1, double y0, double y1, double z)
        {
            dc.DrawLine(edge, P(x0, y0, z), P(x1, y0, z));
            dc.DrawLine(edge, P(x0, y1, z), P(x1, y1, z));
            // Rungs start 6 in from x0 and repeat every 12; from 0 to 104 that gives 6, 18 … 102,
            // nine rungs.
            for (double x = x0 + 6; x < x1; x += 12)
                dc.DrawLine(rung, P(x, y0, z), P(x, y1, z));
        }

        static Vector Axis(double x, double y, double z)
        {
            // Subtracting the projected origin drops the projection's offset and leaves only the
            // direction.
            Vector v = P(x, y, z) - P(0, 0, 0);
            v.Normalize();
            return v;
        }

        static void Valve(DrawingContext dc, Pen pen, Brush fill, Point at, Vector along, Vector across)
        {
            // Two triangles meet tip to tip at the point, 4 units along and 6 wide, forming the
            // valve symbol.
            Face(dc, fill, pen, at, at - along * 4 + across * 3, at - along * 4 - across * 3);
            Face(dc, fill, pen, at, at + along * 4 + across * 3, at + along * 4 - across * 3);
        }

        static void Face(DrawingContext dc, Brush fill, Pen pen, params Point[] points)
        {
            // Fill and stroke follow whether fill or pen is null, and the figure is closed; points
            // must hold at least one point.
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(points[0], fill != null, true);
                for (int i = 1; i < points.Length; i++) c.LineTo(points[i], pen != null, true);
            }
            g.Freeze();
            dc.DrawGeometry(fill, pen, g);
        }
    }
}
