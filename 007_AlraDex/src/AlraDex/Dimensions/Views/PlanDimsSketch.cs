/*
 * Computes the coordinates of small preview sketches for the plan-dimensions window, one set per
 * element kind: floor plan, walls, floors, columns, piles and areas. Each Build* method reads the
 * current options from the PlanDimsViewModel and places SketchChain rows and columns at fixed
 * sketch coordinates, moved outward by an offset-derived gap. Options that are off are passed as
 * null points. For each kind, a trace on the side opposite the chain carries an Action of the form
 * property=value and a tooltip. Build runs in the constructor and in Refresh, which raises
 * PropertyChanged with an empty name so every bound property is read again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace AlraDex.Dimensions.Views
{
    /// <summary>
    /// Эскизы мест простановки в «Размерах на плане».
    /// </summary>
    public sealed class PlanDimsSketch : INotifyPropertyChanged
    {
        private readonly PlanDimsViewModel _vm;
        /// <summary>
        /// Piles convert sketch distance to model millimetres at 30 mm per unit; PRadiusMax caps
        /// the drawn group circle.
        /// </summary>
        private const double PileScale = 30d;
        private const double PRadiusMax = 110d;

        public PlanDimsSketch(PlanDimsViewModel vm)
        {
            _vm = vm;
            Build();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Вызывается после изменения настроек окна.</summary>
        public void Refresh()
        {
            Build();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        private void Build()
        {
            BuildFloorPlan();
            BuildWalls();
            BuildFloors();
            BuildColumns();
            BuildPiles();
            BuildAreas();
        }

        /// <summary>
        /// Turns the offset text into a sketch gap: 1.2 times the value, clamped to between 6 and
        /// max. With offset "10" the gap is 12; "2" gives 6; "30" with max 18 gives 18. Invalid
        /// text uses fallback.
        /// </summary>
        private static double Gap(string offset, double fallback, double max)
        {
            return Math.Max(6.0, Math.Min(max, PlanDimsViewModel.Number(offset, fallback) * 1.2));
        }

        public SketchChain FpTop { get; private set; }
        public SketchChain FpBottom { get; private set; }
        public SketchChain FpLeft { get; private set; }
        public SketchChain FpRight { get; private set; }
        public SketchChain FpGridTop { get; private set; }
        public SketchChain FpGridLeft { get; private set; }

        /// <summary>
        /// The outline spans 56..212 horizontally and 56..134 vertically. Every outer chain sits
        /// one gap outside its edge, and opening points are included only when FpOpenings is on.
        /// </summary>
        private void BuildFloorPlan()
        {
            double outer = Gap(_vm.FpOffset, 10, 18);
            bool openings = _vm.FpOpenings;
            FpTop = SketchChain.Row(56 - outer, false, true,
                Pt(56, 56), Pt(212, 56), If(openings, 76, 56), If(openings, 100, 56),
                If(openings, 150, 56), If(openings, 174, 56));
            FpBottom = SketchChain.Row(134 + outer, true, true,
                Pt(56, 134), Pt(212, 134), If(openings, 90, 134), If(openings, 114, 134));
            FpLeft = SketchChain.Column(56 - outer, true, true,
                Pt(56, 56), Pt(134, 56), If(openings, 84, 56), If(openings, 106, 56));
            FpRight = SketchChain.Column(212 + outer, false, true,
                Pt(56, 212), Pt(134, 212), If(openings, 84, 212), If(openings, 106, 212));

            // Grid chains sit twice the gap beyond the outline: with a gap of 12 they run at 32.
            double grid = 56 - 2 * outer;
            FpGridTop = SketchChain.Row(grid, false, _vm.FpGrids, Pt(59.5, grid), Pt(134, grid), Pt(208.5, grid));
            FpGridLeft = SketchChain.Column(grid, true, _vm.FpGrids, Pt(59.5, grid), Pt(130.5, grid));
        }

        public SketchChain WCrossH { get; private set; }
        public SketchChain WCrossV { get; private set; }
        public SketchChain WLongH { get; private set; }
        public SketchChain WLongV { get; private set; }
        public SketchChain WTraceH { get; private set; }
        public SketchChain WTraceV { get; private set; }

        /// <summary>
        /// Cross chains are drawn even when their option is off, with the switch passed as the
        /// third argument.
        /// </summary>
        private void BuildWalls()
        {
            double gap = Gap(_vm.WOffset, 8, 24);

            bool cross = _vm.WCross;
            bool crossGrid = _vm.WCrossToGrid;
            WCrossH = SketchChain.Column(94, true, cross, Pt(60, 94), Pt(76, 94), If(crossGrid, 66, 94));
            WCrossV = SketchChain.Row(77, true, cross, Pt(196, 77), Pt(210, 77), If(crossGrid, 203, 77));

            // Both the horizontal and vertical long-wall chains read the same WLong and
            // WLongToGrid options, so one switch drives both directions.
            bool longH = _vm.WLong;
            bool longHtoGrid = _vm.WLongToGrid;
            bool openings = _vm.WOpenings;
            bool horizontal = _vm.WHorizontal == 0;
            // Mode 0 puts the chain below the wall, anchored on its lower face at 76; otherwise
            // above, anchored at 60. The trace goes on the other side.
            double longRow = horizontal ? 76 + gap : 60 - gap;
            int longY = horizontal ? 76 : 60;
            WLongH = SketchChain.Row(longRow, horizontal, longH,
                Pt(28, longY), Pt(160, longY), If(openings, 116, longY), If(openings, 140, longY),
                If(longHtoGrid, 64, longRow));
            WTraceH = Side(SketchChain.Trace(horizontal ? 60 - gap : 76 + gap, 28, 160, false, longH),
                "WHorizontal", horizontal);

            bool longV = _vm.WLong;
            bool longVtoGrid = _vm.WLongToGrid;
            bool vertical = _vm.WVertical == 0;
            double longCol = vertical ? 196 - gap : 210 + gap;
            int longX = vertical ? 196 : 210;
            WLongV = SketchChain.Column(longCol, vertical, longV,
                Pt(22, longX), Pt(132, longX), If(longVtoGrid, 110, longCol));
            WTraceV = Side(SketchChain.Trace(vertical ? 210 + gap : 196 - gap, 22, 132, true, longV),
                "WVertical", vertical);
        }

        public SketchChain FlH { get; private set; }
        public SketchChain FlV { get; private set; }
        public SketchChain FlTraceH { get; private set; }
        public SketchChain FlTraceV { get; private set; }

        private void BuildFloors()
        {
            double gap = Gap(_vm.FlOffset, 10, 24);
            bool openings = _vm.FlOpenings;
            bool grids = _vm.FlGrids;

            // The two modes anchor on different edges of the sketched slab, so the point sets
            // differ between them, not just the row position.
            bool horizontal = _vm.FlHorizontal == 0;
            double floorH = horizontal ? 120 + gap : 44 - gap;
            FlH = horizontal
                ? SketchChain.Row(floorH, true, true, Pt(44, 100), Pt(204, 120), If(openings, 134, 120),
                    If(openings, 70, 80), If(openings, 98, 80), If(grids, 116, floorH))
                : SketchChain.Row(floorH, false, true, Pt(44, 44), Pt(204, 44), If(openings, 134, 100),
                    If(openings, 70, 56), If(openings, 98, 56), If(grids, 116, floorH));
            FlTraceH = Side(SketchChain.Trace(horizontal ? 44 - gap : 120 + gap, 44, 204, false, true),
                "FlHorizontal", horizontal);

            bool vertical = _vm.FlVertical == 0;
            double floorV = vertical ? 44 - gap : 204 + gap;
            FlV = vertical
                ? SketchChain.Column(floorV, true, true, Pt(44, 44), Pt(120, 134), If(openings, 100, 44),
                    If(openings, 56, 70), If(openings, 80, 70), If(grids, 88, floorV))
                : SketchChain.Column(floorV, false, true, Pt(44, 204), Pt(120, 204), If(openings, 100, 134),
                    If(openings, 56, 98), If(openings, 80, 98), If(grids, 88, floorV));
            FlTraceV = Side(SketchChain.Trace(vertical ? 204 + gap : 44 - gap, 44, 120, true, true),
                "FlVertical", vertical);
        }

        public SketchChain CH { get; private set; }
        public SketchChain CV { get; private set; }
        public SketchChain CTraceH { get; private set; }
        public SketchChain CTraceV { get; private set; }

        private void BuildColumns()
        {
            // The sketched column occupies 108..132 by 72..96; grid points are placed at fixed
            // positions beyond it.
            double gap = Gap(_vm.COffset, 5, 24);
            bool grids = _vm.CGrids;

            bool horizontal = _vm.CHorizontal == 0;
            double rowY = horizontal ? 96 + gap : 72 - gap;
            int rowAnchor = horizontal ? 96 : 72;
            CH = SketchChain.Row(rowY, horizontal, true, Pt(108, rowAnchor), Pt(132, rowAnchor),
                If(grids, 40, rowY), If(grids, 200, rowY));
            CTraceH = Side(SketchChain.Trace(horizontal ? 72 - gap : 96 + gap, 108, 132, false, true),
                "CHorizontal", horizontal);

            bool vertical = _vm.CVertical == 0;
            double colX = vertical ? 108 - gap : 132 + gap;
            int colAnchor = vertical ? 108 : 132;
            CV = SketchChain.Column(colX, vertical, true, Pt(72, colAnchor), Pt(96, colAnchor),
                If(grids, 32, colX), If(grids, 136, colX));
            CTraceV = Side(SketchChain.Trace(vertical ? 132 + gap : 108 - gap, 72, 96, true, true),
                "CVertical", vertical);
        }

        /// <summary>
        /// Fixed pile positions; the group circle and its handle are centred on the first one.
        /// </summary>
        private static readonly Point[] Piles = { new Point(84, 66), new Point(114, 66), new Point(114, 96) };

        public double PRadius { get; private set; }

        /// <summary>Квадрат, описанный вокруг окружности группы: левый край и верх. Размер — тем же числом.</summary>
        public double PCircleLeft { get { return Piles[0].X - PRadius; } }
        public double PCircleTop { get { return Piles[0].Y - PRadius; } }
        public double PCircleSize { get { return 2 * PRadius; } }

        /// <summary>Рукоятка на окружности — на 45° от горизонтали. 6 — половина рукоятки.</summary>
        public double PHandleLeft { get { return Piles[0].X - PRadius * Math.Sqrt(0.5) - 6; } }
        /// <summary>
        /// The handle sits down and to the left of the centre, at radius times √0.5 on both axes.
        /// </summary>
        public double PHandleTop { get { return Piles[0].Y + PRadius * Math.Sqrt(0.5) - 6; } }

        public List<SketchZone> PFrames { get; private set; }
        public List<SketchChain> PChains { get; private set; }
        public List<SketchChain> PTraces { get; private set; }

        private void BuildPiles()
        {
            double gap = Gap(_vm.POffset, 8, 24);
            double distance = PlanDimsViewModel.Number(_vm.PGroupDistance, 1000.0);
            // Example: a distance of 1000 gives a radius of 33.3; 4000 gives 133.3, capped to 110.
            PRadius = Math.Min(PRadiusMax, distance / PileScale);
            bool toEvery = _vm.PLinkage == 0;

            var groups = new List<List<Point>>();
            // Greedy grouping in array order: each pile joins the first group that passes the
            // test, and groups are never merged afterwards. With 1000 mm, piles 0 and 1 are 900 mm
            // apart and pile 2 is 900 mm from pile 1 but about 1273 mm from pile 0. Under "every",
            // pile 2 starts its own group; under "any", it joins the first group. The extra 0.5
            // absorbs rounding.
            foreach (Point pile in Piles)
            {
                List<Point> group = groups.FirstOrDefault(gr =>
                {
                    return toEvery
                        ? gr.All(p => (p - pile).Length * PileScale <= distance + 0.5)
                        : gr.Any(p => (p - pile).Length * PileScale <= distance + 0.5);
                });
                if (group == null)
                {
                    group = new List<Point>();
                    groups.Add(group);
                }
                group.Add(pile);
            }

            PFrames = new List<SketchZone>();
            PChains = new List<SketchChain>();
            PTraces = new List<SketchChain>();
            bool horizontal = _vm.PHorizontal == 0;
            bool vertical = _vm.PVertical == 0;
            bool grids = _vm.PGrids;
            string linkageTip = toEvery
                ? "Как собирается группа: свая должна быть близка к каждой свае группы. Щёлкните, чтобы хватало близости к любой"
                : "Как собирается группа: свае хватает близости к любой свае группы. Щёлкните, чтобы требовать близости к каждой";

            foreach (List<Point> group in groups)
            {
                double left = group.Min(p => p.X);
                double right = group.Max(p => p.X);
                double top = group.Min(p => p.Y);
                double bottom = group.Max(p => p.Y);
                // Each group's frame is its bounding box padded by 11 on every side; clicking it
                // switches PLinkage to the other mode.
                PFrames.Add(new SketchZone(left - 11, top - 11, right - left + 22, bottom - top + 22,
                    toEvery ? "PLinkage=1" : "PLinkage=0", linkageTip));

                double row = horizontal ? bottom + gap : top - gap;
                var rowPoints = group.Select(p => Pt(p.X, p.Y)).ToList();
                if (grids)
                {
                    rowPoints.Add(Pt(40, row));
                    rowPoints.Add(Pt(200, row));
                }
                SketchChain chain = SketchChain.Row(row, horizontal, true, rowPoints.ToArray());
                // Only chains that come back with points are kept, each with its trace. The Action
                // carries the group centre in invariant culture, so it always uses a decimal
                // point.
                if (chain.Points != null)
                {
                    chain.Action = "|POffset:y:" + ((top + bottom) / 2).ToString(CultureInfo.InvariantCulture);
                    PChains.Add(chain);
                    PTraces.Add(Side(SketchChain.Trace(horizontal ? top - gap : bottom + gap,
                        chain.X1 + 3, chain.X2 - 3, false, true), "PHorizontal", horizontal));
                }

                double column = vertical ? left - gap : right + gap;
                // Column chains take points as (position along the chain, anchor), so pile
                // coordinates are swapped to (Y, X).
                var columnPoints = group.Select(p => Pt(p.Y, p.X)).ToList();
                if (grids)
                {
                    columnPoints.Add(Pt(26, column));
                    columnPoints.Add(Pt(138, column));
                }
                SketchChain vChain = SketchChain.Column(column, vertical, true, columnPoints.ToArray());
                if (vChain.Points != null)
                {
                    vChain.Action = "|POffset:x:" + ((left + right) / 2).ToString(CultureInfo.InvariantCulture);
                    PChains.Add(vChain);
                    PTraces.Add(Side(SketchChain.Trace(vertical ? right + gap : left - gap,
                        vChain.Y1 + 3, vChain.Y2 - 3, true, true), "PVertical", vertical));
                }
            }
        }

        /// <summary>
        /// Only a name ending in "Horizontal" is treated as horizontal; anything else gets the
        /// vertical tips. The Action sets the property to 1 when it is now 0, and to 0 otherwise.
        /// </summary>
        private static SketchChain Side(SketchChain trace, string property, bool nowFirst)
        {
            bool horizontal = property.EndsWith("Horizontal", StringComparison.Ordinal);
            trace.Action = property + "=" + (nowFirst ? "1" : "0");
            trace.Tip = horizontal
                ? (nowFirst ? "Поставить горизонтальные размеры сверху" : "Поставить горизонтальные размеры снизу")
                : (nowFirst ? "Поставить вертикальные размеры справа" : "Поставить вертикальные размеры слева");
            return trace;
        }

        public SketchChain AH { get; private set; }
        public SketchChain AV { get; private set; }
        public SketchChain ATraceH { get; private set; }
        public SketchChain ATraceV { get; private set; }

        private void BuildAreas()
        {
            double gap = Gap(_vm.AOffset, 8, 24);
            bool grids = _vm.AGrids;

            bool horizontal = _vm.AHorizontal == 0;
            // Area chains follow the same scheme as columns over the area sketch spanning 80..168
            // by 44..108.
            double rowY = horizontal ? 108 + gap : 44 - gap;
            int rowAnchor = horizontal ? 108 : 44;
            AH = SketchChain.Row(rowY, horizontal, true, Pt(80, rowAnchor), Pt(168, rowAnchor),
                If(grids, 124, rowY));
            ATraceH = Side(SketchChain.Trace(horizontal ? 44 - gap : 108 + gap, 80, 168, false, true),
                "AHorizontal", horizontal);

            bool vertical = _vm.AVertical == 0;
            double colX = vertical ? 80 - gap : 168 + gap;
            int colAnchor = vertical ? 80 : 168;
            AV = SketchChain.Column(colX, vertical, true, Pt(44, colAnchor), Pt(108, colAnchor),
                If(grids, 76, colX));
            ATraceV = Side(SketchChain.Trace(vertical ? 168 + gap : 80 - gap, 44, 108, true, true),
                "AVertical", vertical);
        }

        /// <summary>
        /// Returns a nullable point so it can be mixed with If in the same argument list. For a row
        /// it is (x, y); for a column it is (y, x).
        /// </summary>
        private static Point? Pt(double at, double anchor)
        {
            return new Point(at, anchor);
        }

        /// <summary>
        /// Gives null when the option is off, so the point is passed as null.
        /// </summary>
        private static Point? If(bool on, double at, double anchor)
        {
            return on ? Pt(at, anchor) : null;
        }
    }
}
