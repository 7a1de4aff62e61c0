/*
 * Draws a fixed 240 by 160 picture of how one numbering order walks the sample elements and which
 * number each element receives. Points turns the source's samples into OrderPoint values, using
 * plan or cut positions flipped so y grows upward. OrderWalk turns these into the walk sequence
 * and the row grouping, which Walk and RowsOf map back to sample indices. OnRender draws either
 * the plan with its row rules or the cut with its level lines, then the sample boxes, then the
 * arrowed path when HasParam is set, and last the bubbles, whose numbers match the walk by
 * position. Every dependency property re-renders on change, and a static theme event hooked on
 * Load and dropped on Unload also redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using AlraDex.Params.Columns;

namespace AlraDex.Params.Views
{
    /// <summary>Each tab's own picture: the elements at their plan positions, the order's own path drawn over them, and the number beside each element — the number that will land on it.</summary>
    public sealed class NumberingScheme : FrameworkElement
    {
        public static readonly DependencyProperty OrderProperty =
            Register(Strings.Order(), NumberOrder.LeftToRight);

        public static readonly DependencyProperty SourceProperty =
            Register(Strings.Source(), ElementSource.Selection);

        public static readonly DependencyProperty HasParamProperty =
            Register(Strings.HasParam(), true);

        /// <summary>The number that will land on each element of the picture.</summary>
        public static readonly DependencyProperty NumbersProperty =
            Register<IList<string>>(Strings.Numbers(), null);

        /// <summary>Whether the first bubble carries a warning dot.</summary>
        public static readonly DependencyProperty DropsTextProperty =
            Register(Strings.DropsText(), false);

        public static Rect ViewFrame => SchemeSamples.ViewFrame;

        static Rect Walls => SchemeSamples.Walls;
        static SchemeSamples.Sample[] Items => SchemeSamples.Items;

        /// <summary>Heights of the level lines drawn in the cut.</summary>
        static readonly double[] CutLevels = { 146.0, 104.0, 62.0 };

        public NumberOrder Order {
            get => (NumberOrder) GetValue(OrderProperty);
            set => SetValue(OrderProperty, value);
        }

        public ElementSource Source {
            get => (ElementSource) GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        /// <summary>False while the column has nowhere to write: no path, and the bubbles stay empty and dashed.</summary>
        public bool HasParam {
            get => (bool) GetValue(HasParamProperty);
            set => SetValue(HasParamProperty, value);
        }

        public IList<string> Numbers {
            get => (IList<string>) GetValue(NumbersProperty);
            set => SetValue(NumbersProperty, value);
        }

        public bool DropsText {
            get => (bool) GetValue(DropsTextProperty);
            set => SetValue(DropsTextProperty, value);
        }

        /// <summary>
        /// Side is the width and height of every sample box in both views. Band goes unchanged into
        /// every OrderWalk call, so the path and the plan rules get the same grouping input.
        /// </summary>
        private const double Side = 10.0;
        private const double Band = 16.0;

        static DependencyProperty Register<T>(string name, T fallback) =>
            DependencyProperty.Register(name, typeof(T), typeof(NumberingScheme),
                new FrameworkPropertyMetadata(fallback,
                    FrameworkPropertyMetadataOptions.AffectsRender));


        public NumberingScheme()
        {
            IsHitTestVisible = false;
            SnapsToDevicePixels = true;
            Width = 240;
            Height = 160;
            // Unhooking first keeps a single subscription across repeated Loaded events, and
            // Unloaded drops it so the static event stops holding the element.
            Loaded += (s, e) => {
                ThemeManager.ThemeChanged -= OnThemeChanged;
                ThemeManager.ThemeChanged += OnThemeChanged;
            };
            Unloaded += (s, e) => ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        void OnThemeChanged(object sender, EventArgs e) => InvalidateVisual();

        /// <summary>The sample indices in this order's sequence, over the samples this source draws.</summary>
        public static IList<int> Walk(NumberOrder order, ElementSource source)
        {
            List<int> taken = Taken(source);
            // Sequence returns positions in the point list, and Select maps them back through
            // taken. For example, if taken is [2, 5, 7] and the sequence is [1, 0, 2], the walk is
            // [5, 2, 7].
            return OrderWalk.Sequence(Points(taken, order), order, Band).Select(b => taken[b]).ToList();
        }

        /// <summary>The row each drawn sample falls in for this order; samples without a row are left out.</summary>
        public static Dictionary<int, int> RowsOf(NumberOrder order, ElementSource source)
        {
            List<int> taken = Taken(source);
            int[] rows = OrderWalk.Rows(Points(taken, order), order, Band);
            Dictionary<int, int> by = new Dictionary<int, int>();
            // A negative row leaves the sample out of the map, and SameRun then never joins it to
            // a neighbour.
            for (int i = 0; i < taken.Count; i++) if (rows[i] >= 0) by[taken[i]] = rows[i];
            return by;
        }

        static List<OrderPoint> Points(List<int> taken, NumberOrder order) =>
            taken.Select(i => {
                SchemeSamples.Sample it = Items[i];
                // ByHeight places points by their cut position, and every other order uses the
                // plan position. Screen y is flipped against the 160 px height and taken at the
                // box centre, so a plan sample at (40, 100) becomes (45, 55). The cut height,
                // measured upward the same way, is passed for every order.
                Point p = order == NumberOrder.ByHeight ? it.Cut : it.Plan;
                return new OrderPoint(p.X + Side / 2.0, 160.0 - p.Y - Side / 2.0,
                    160.0 - it.Cut.Y, it.Floor, it.Type);
            }).ToList();

        static List<int> Taken(ElementSource source) => SchemeSamples.Taken(source);

        protected override void OnRender(DrawingContext dc)
        {
            SchemeInk ink = SchemeInk.For(this);
            NumberOrder order = Order;
            ElementSource source = Source;
            bool cut = order == NumberOrder.ByHeight;

            SchemeSamples.DrawView(dc, ink, source);

            if (cut) DrawCut(dc, ink);
            else DrawPlan(dc, ink, order);

            // Samples the source takes are drawn as Ghost and all others as Blank, so the whole
            // sample set stays visible while only the taken samples are walked.
            var taken = new HashSet<int>(Taken(source));
            for (int i = 0; i < Items.Length; i++) {
                Rect box = BoxOf(i, cut);
                SchemeDraw.Box(dc, ink, box, taken.Contains(i) ? SchemeMark.Ghost : SchemeMark.Blank, false);
                if (order == NumberOrder.ByName && Items[i].Type == Strings.CrossedType())
                    dc.DrawLine(ink.Pen(SchemeRole.Ink), box.BottomLeft, box.TopRight);
            }

            SchemeSamples.DrawSelection(dc, ink, source);

            IList<int> walk = Walk(order, source);
            // These rows feed only the path; DrawPlan computes its own rows from the
            // CategoryOnView samples.
            if (HasParam) DrawPath(dc, ink, walk, order, cut, RowsOf(order, source));
            DrawBubbles(dc, ink, walk, cut);
        }

        /// <summary>The plan: for the left-to-right and bottom-to-top orders, dashed rules at the edges of each row, then the walls.</summary>
        static void DrawPlan(DrawingContext dc, SchemeInk ink, NumberOrder order)
        {
            if (order == NumberOrder.LeftToRight || order == NumberOrder.BottomToTop) {
                Pen rule = ink.Pen(SchemeRole.Grid, 1.0, 3.0, 3.0);
                bool vertical = order == NumberOrder.BottomToTop;
                var rows = new Dictionary<int, double[]>();
                // Rules always come from the CategoryOnView samples rather than the current
                // source, so for a given order the row rules stay put when the source changes.
                foreach (KeyValuePair<int, int> pair in RowsOf(order, ElementSource.CategoryOnView)) {
                    Point p = Items[pair.Key].Plan + new Vector(Side / 2.0, Side / 2.0);
                    // run is the coordinate across rows: x for BottomToTop and upward y for
                    // LeftToRight. Each row keeps its smallest and largest run.
                    double run = vertical ? p.X : 160.0 - p.Y;
                    double[] span;
                    if (!rows.TryGetValue(pair.Value, out span)) rows[pair.Value] = span = new[] { run, run };
                    span[0] = Math.Min(span[0], run);
                    span[1] = Math.Max(span[1], run);
                }

                var breaks = new SortedSet<double>();
                foreach (double[] span in rows.Values) {
                    // Each row is bracketed 8 px beyond its outermost centres. For example, a
                    // LeftToRight row with runs 45 and 75 yields breaks at 37 and 83, drawn at y
                    // 123 and 77. The sorted set drops a break that exactly repeats another row's.
                    breaks.Add(span[0] - 8.0);
                    breaks.Add(span[1] + 8.0);
                }
                foreach (double run in breaks) {
                    if (vertical) {
                        // Breaks on or outside the walls are skipped, so rules are drawn only
                        // strictly inside them.
                        if (run > Walls.Left && run < Walls.Right)
                            dc.DrawLine(rule, new Point(run, Walls.Top), new Point(run, Walls.Bottom));
                    } else {
                        double y = 160.0 - run;
                        if (y > Walls.Top && y < Walls.Bottom)
                            dc.DrawLine(rule, new Point(Walls.Left, y), new Point(Walls.Right, y));
                    }
                }
            }
            SchemeSamples.DrawWalls(dc, ink);
        }

        /// <summary>The cut: the level lines the samples sit on.</summary>
        static void DrawCut(DrawingContext dc, SchemeInk ink)
        {
            // Each level line is inset 8 px from both sides of the view frame.
            foreach (double y in CutLevels)
                SchemeDraw.Level(dc, ink, ViewFrame.Left + 8.0, ViewFrame.Right - 8.0, y, null, false, SchemeRole.Outline, true);
        }

        static Rect BoxOf(int i, bool cut)
        {
            Point p = cut ? Items[i].Cut : Items[i].Plan;
            return new Rect(p.X, p.Y, Side, Side);
        }

        static Point CenterOf(int i, bool cut)
        {
            Rect b = BoxOf(i, cut);
            return new Point(b.X + Side / 2.0, b.Y + Side / 2.0);
        }

        /// <summary>Whether two neighbours in the walk lie in the same run: at the same height in the cut, never when ordered by name, otherwise in the same row.</summary>
        static bool SameRun(int a, int b, NumberOrder order, Dictionary<int, int> rows)
        {
            // In the cut, samples whose cut heights differ by less than 1 px count as one run,
            // with no row lookup.
            if (order == NumberOrder.ByHeight) return Math.Abs(Items[a].Cut.Y - Items[b].Cut.Y) < 1.0;
            if (order == NumberOrder.ByName) return false;
            int ra, rb;
            // A sample missing from rows, meaning one that OrderWalk gave no row, never shares a
            // run.
            return rows.TryGetValue(a, out ra) && rows.TryGetValue(b, out rb) && ra == rb;
        }

        static void DrawPath(DrawingContext dc, SchemeInk ink, IList<int> walk, NumberOrder order, bool cut, Dictionary<int, int> rows)
        {
            Pen run = ink.Pen(SchemeRole.Accent, 1.5);
            Pen travel = ink.Pen(SchemeRole.Accent, 1.5, SchemeDraw.GhostDash);
            Brush head = ink.Of(SchemeRole.Accent);
            for (int i = 1; i < walk.Count; i++) {
                Point from = CenterOf(walk[i - 1], cut);
                Point to = CenterOf(walk[i], cut);
                Vector step = to - from;
                // Neighbours whose centres are closer than one box side get no segment and no
                // arrowhead.
                if (step.Length < Side) continue;
                step.Normalize();
                // The line starts 6 px from the first centre, just outside its box, and stops 7 px
                // short of the next centre. For example, from (45, 55) to (85, 55) the step is (1,
                // 0), the line runs from (51, 55) to (78, 55), the head tip is at (79.5, 55) and
                // the base corners are at (74, 52.5) and (74, 57.5).
                Point start = from + step * (Side / 2.0 + 1.0);
                Point end = to - step * (Side / 2.0 + 2.0);
                // Solid within a run, dashed for travel between runs.
                dc.DrawLine(SameRun(walk[i - 1], walk[i], order, rows) ? run : travel, start, end);

                Vector side = new Vector(-step.Y, step.X);
                StreamGeometry barb = new StreamGeometry();
                using (StreamGeometryContext ctx = barb.Open()) {
                    ctx.BeginFigure(end + step * 1.5, true, true);
                    ctx.LineTo(end - step * 4.0 + side * 2.5, true, false);
                    ctx.LineTo(end - step * 4.0 - side * 2.5, true, false);
                }
                barb.Freeze();
                dc.DrawGeometry(head, null, barb);
            }
        }

        void DrawBubbles(DrawingContext dc, SchemeInk ink, IList<int> walk, bool cut)
        {
            IList<string> numbers = Numbers;
            bool placed = HasParam;
            Pen frame = placed ? ink.Pen(SchemeRole.Accent) : ink.Pen(SchemeRole.Grid, 1, 2, 2);
            for (int i = 0; i < walk.Count; i++) {
                Rect box = BoxOf(walk[i], cut);
                // Each bubble centre sits 3 px right of and 3 px above the box's top-right corner.
                Point bubble = new Point(box.Right + 3, box.Top - 3);
                // Numbers is indexed by walk position, not by sample index. A short or null list,
                // or HasParam being false, leaves the remaining bubbles blank.
                string number = placed && numbers != null && i < numbers.Count ? numbers[i] : null;
                double radius = 6.0;
                if (number != null) {
                    Size size = SchemeDraw.Measure(ink, number, 8);
                    // Only the horizontal radius grows with the text: a number 14 px wide gives 14
                    // / 2 + 2 = 9, while the vertical radius stays 6, so long numbers draw as
                    // ovals.
                    radius = Math.Max(6.0, size.Width / 2.0 + 2.0);
                }
                dc.DrawEllipse(ink.Card, frame, bubble, radius, 6.0);
                if (number != null) SchemeDraw.Text(dc, ink, number, bubble, ink.Text, 8);

                // The warning dot sits by the first bubble's top-right edge and also requires
                // HasParam.
                if (i == 0 && placed && DropsText)
                    dc.DrawEllipse(ink.Of(SchemeRole.Alert), null,
                        new Point(bubble.X + radius - 1, bubble.Y - 5), 2.5, 2.5);
            }
        }
    }
}
