/*
 * Builds the geometry for a draggable chain on a sketch. Row and Column turn optional station
 * points into a polyline, a base line extended past its ends, and a rectangular hit zone. Column
 * swaps coordinates so the chain runs vertically. Trace makes a thin leader line with its own
 * zone. The private helpers return the same instance, so each factory ends in one chained return.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Views;

namespace AlraDex.Dimensions.Views
{
    public sealed class SketchChain
    {
        /// <summary>
        /// Runs from the base point at the first station, through every station, to the base point
        /// at the last station. It stays null when the chain is hidden for having too few stations,
        /// and Trace never sets it.
        /// </summary>
        public PointCollection Points { get; private set; }
        /// <summary>
        /// The sign records the side passed to Row or Column: positive for below or left, negative
        /// for above or right.
        /// </summary>
        public double Offset { get; private set; }
        public SchemeRole Role { get; private set; }
        public double X1 { get; private set; }
        public double Y1 { get; private set; }
        public double X2 { get; private set; }
        public double Y2 { get; private set; }

        /// <summary>Зона перетаскивания: только цепочка, без точек-свай.</summary>
        public double Left { get; private set; }
        public double Top { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public string Action { get; set; }
        /// <summary>
        /// Starts as Visible, the enum's zero value, and only Hide changes it to Collapsed.
        /// </summary>
        public System.Windows.Visibility Shown { get; private set; }

        public SketchChain()
        {
            Tip = "Отступ цепочки: потяните от свай или к ним";
        }

        /// <summary>Горизонтальная цепочка на высоте y: станции — (x, отступ текста).</summary>
        public static SketchChain Row(double y, bool below, bool on,
            params Point?[] stations)
        {
            var x = stations.Where(p => p.HasValue).Select(p => p.Value).OrderBy(p => p.X).ToList();
            var chain = new SketchChain { Role = on ? SchemeRole.New : SchemeRole.Muted,
                Offset = below ? 0.01 : -0.01 };
            // Rounding to one decimal merges close stations. For example, 10.02 and 10.04 both
            // become 10.0, so the chain is hidden with no geometry.
            if (x.Select(p => Math.Round(p.X, 1)).Distinct().Count() < 2) return chain.Hide();

            double from = x.First().X;
            double to = x.Last().X;
            var pts = new PointCollection { new Point(from, y) };
            foreach (var p in x) pts.Add(p);
            pts.Add(new Point(to, y));
            chain.Points = pts;
            chain.X1 = from - 3;
            chain.X2 = to + 3;
            chain.Y1 = chain.Y2 = y;
            // The zone extends 4 units past each end and 5 units to each side of the line.
            // Stations at x 10 and 50 give left 6 and width 48.
            return chain.Zone(from - 4, y - 5, to - from + 8, 10);
        }

        /// <summary>Вертикальная цепочка на высоте x: станции — (y, отступ текста).</summary>
        public static SketchChain Column(double x, bool left, bool on,
            params Point?[] stations)
        {
            // Each station's X is its position along the column and its Y is the text offset, so
            // sorting by X orders the stations along the column.
            var y = stations.Where(p => p.HasValue).Select(p => p.Value).OrderBy(p => p.X).ToList();
            var chain = new SketchChain { Role = on ? SchemeRole.New : SchemeRole.Muted,
                Offset = left ? 0.01 : -0.01 };
            if (y.Select(p => Math.Round(p.X, 1)).Distinct().Count() < 2) return chain.Hide();

            double from = y.First().X;
            double to = y.Last().X;
            // в повёрнутой интерпретации станция несёт отступ, первая координата — глубину
            var pts = new PointCollection { new Point(x, from) };
            foreach (var p in y) pts.Add(new Point(p.Y, p.X));
            pts.Add(new Point(x, to));
            chain.Points = pts;
            chain.Y1 = from - 3;
            chain.Y2 = to + 3;
            chain.X1 = chain.X2 = x;
            return chain.Zone(x - 5, from - 4, 10, to - from + 8);
        }

        /// <summary>Линия-выноска (тонкая), чтобы ручка уезжала вместе со скобой.</summary>
        public static SketchChain Trace(double at, double from, double to, bool vertical, bool shown)
        {
            var line = new SketchChain { Role = SchemeRole.Muted };
            // Hiding does not skip the steps below, so a hidden trace still gets its line and
            // zone.
            if (!shown) line.Hide();
            if (vertical)
            {
                line.X1 = line.X2 = at;
                line.Y1 = from;
                line.Y2 = to;
                return line.Zone(at - 5, from - 2, 10, to - from + 4);
            }
            line.Y1 = line.Y2 = at;
            line.X1 = from;
            line.X2 = to;
            return line.Zone(from - 2, at - 5, to - from + 4, 10);
        }

        private SketchChain Zone(double left, double top, double width, double height)
        {
            Left = left;
            Top = top;
            // Negative sizes are clamped to zero. For example, a Trace with to 10 below from 20
            // gets a width of -6, which becomes 0.
            Width = Math.Max(0, width);
            Height = Math.Max(0, height);
            return this;
        }

        private SketchChain Hide()
        {
            Shown = System.Windows.Visibility.Collapsed;
            return this;
        }

        public string Tip { get; set; }
    }
}
