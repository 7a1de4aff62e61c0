/*
 * Places dimension chains on a Revit plan view for walls, floors, columns, piles and area
 * reinforcement, and has a floor-plan mode that passes filtered walls to WallDimensioner2 and
 * visible grids to GridDimensionService. Every entry except FloorPlan goes through Run, which
 * opens one transaction, gathers the dimensions already on the view into a Context and calls a
 * body that loops over the elements. The body builds stations (a reference plus its coordinate
 * along the chain direction) from planar faces, family center references, boundary lines or grid
 * lines. Each chain is then built by ChainBuilder.Build inside Each, in its own subtransaction,
 * and every outcome is tallied in a Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core;
using App.GridDimensioning;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace AlraDex.Dimensions.Services
{
    // ===================== План этажа =====================
    // Цепочки по стенам с отсевом по толщине и тексту, при необходимости — по осям.

    public static class PlanDimService
    {
        /// <summary>
        /// Converts millimetres to feet, Revit's internal length unit; this is 1/304.8, so 100 mm
        /// is about 0.328 ft.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;
        private const double AxisTolerance = 0.99;

        /// <summary>
        /// Unlike the other entry points, this method opens no transaction of its own; it only adds
        /// up the summaries of WallDimensioner2 and GridDimensionService. If doc, view or tab is
        /// null, it returns an empty Result with zero counts.
        /// </summary>
        public static Result FloorPlan(Document doc, View view, IList<Wall> walls, PlanDimSettings.FloorPlanTab tab, DimensionType type)
        {
            Result total = new Result();
            if (doc == null || view == null || tab == null) return total;

            // Filter counts each rejected wall in total.Skipped, so the wall summary added below
            // does not count those walls a second time.
            List<Wall> kept = Filter(doc, walls, tab, total);

            if (kept.Count > 0)
            {
                // Walls are dimensioned on their exterior side, and openings are included when the
                // tab enables them.
                WallDimensioner2.DimensionSummary walls2 = WallDimensioner2.CreateDimensions(doc, view, kept,
                    WallSide.Exterior, tab.DimOpenings,
                    tab.OffsetMm, type, false);
                total.Chains += walls2.Chains;
                total.Duplicates += walls2.Duplicates;
                total.Skipped += walls2.Skipped;
                total.Failures.AddRange(walls2.Failures);
            }

            if (tab.DimGrids)
            {
                List<Grid> grids;
                try
                {
                    // A collector scoped to view.Id returns only the grids visible in this view.
                    // If collection throws, the grid step is quietly skipped through the empty
                    // list.
                    grids = new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_Grids).WhereElementIsNotElementType().OfType<Grid>().ToList();
                }
                catch { grids = new List<Grid>(); }

                // A grid chain needs at least two grids to measure between, so a single visible
                // grid produces nothing.
                if (grids.Count >= 2)
                {
                    GridDimensionService.Result grids2 = GridDimensionService.Build(doc, view, grids, tab.OffsetMm, type);
                    // Only chains, duplicates and failures are taken from the grid result.
                    total.Chains += grids2.Chains;
                    total.Duplicates += grids2.Duplicates;
                    total.Failures.AddRange(grids2.Failures);
                }
            }

            return total;
        }

        // Отсев по толщине и по тексту. Отсеянная стена считается пропуском
        //   и в цепочку не попадает.

        private static List<Wall> Filter(Document doc, IList<Wall> walls, PlanDimSettings.FloorPlanTab tab, Result result)
        {
            // A null walls list is treated as empty. Null entries are dropped without being
            // counted, while walls rejected by thickness or text count as skipped.
            List<Wall> kept = new List<Wall>();
            foreach (Wall wall in walls ?? new List<Wall>())
            {
                if (wall == null) continue;

                double thickness;
                // If reading Width throws, the thickness becomes 0. With a positive minimum that
                // wall is skipped; with a minimum of 0 the test 0 < 0 fails and the wall is kept.
                try { thickness = wall.Width; } catch { thickness = 0; }

                // The minimum is given in mm and compared in feet. For example, MinThicknessMm =
                // 100 gives a limit of about 0.328 ft, so a 250 mm wall (about 0.820 ft) passes.
                if (thickness < tab.MinThicknessMm * MmToFeet)
                {
                    result.Skipped++;
                    continue;
                }
                // The || short-circuits, so the structural material is looked up only when the
                // type name did not already exclude the wall.
                if (Excluded(tab.ExcludeTypeText, TypeName(wall)) || Excluded(tab.ExcludeMaterialText, StructureMaterial(doc, wall)))
                {
                    result.Skipped++;
                    continue;
                }
                kept.Add(wall);
            }
            return kept;
        }

        // вхождение без учёта регистра; пустой список исключений не отсекает ничего
        private static bool Excluded(string needle, string haystack)
        {
            // Only the needle is trimmed, and the comparison uses the current culture. For
            // example, " бетон " matches "Бетон B25". An empty haystack never matches, so a wall
            // whose name or material cannot be read is never excluded by text.
            return !string.IsNullOrWhiteSpace(needle)
                && !string.IsNullOrEmpty(haystack)
                && haystack.IndexOf(needle.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private static string TypeName(Wall wall)
        {
            // A missing or unreadable type gives an empty string, which Excluded treats as no
            // match.
            try { return wall.WallType != null ? wall.WallType.Name : string.Empty; }
            catch { return string.Empty; }
        }

        // Материал основы -- первый слой с функцией «Конструкция», у которого задан материал.

        private static string StructureMaterial(Document doc, Wall wall)
        {
            try
            {
                // A wall type without a compound structure yields an empty material, so the
                // material filter cannot exclude it.
                CompoundStructure structure = wall.WallType != null ? wall.WallType.GetCompoundStructure() : null;
                if (structure == null) return string.Empty;

                foreach (CompoundStructureLayer layer in structure.GetLayers())
                {
                    if (layer.Function != MaterialFunctionAssignment.Structure) continue;
                    // A structural layer without a material has an id that resolves to no
                    // Material, so the cast gives null and the loop goes on to the next layer.
                    Material material = doc.GetElement(layer.MaterialId) as Material;
                    if (material != null) return material.Name;
                }
            }
            catch { }
            return string.Empty;
        }

        // ------------------------------ Стены ------------------------------

        public static Result Walls(Document doc, View view, IList<Wall> walls, PlanDimSettings.WallsTab tab, DimensionType type)
        {
            // Grid lines are read once per run and shared by every wall. A null walls list is
            // treated as empty.
            return Run(doc, view, "AlraDex: размеры стен", tab.OffsetMm, (context, result) =>
            {
                List<GridDimensionService.GridLine> grids = GridLines(doc, view);

                foreach (Wall wall in walls ?? new List<Wall>())
                {
                    // неподходящая стена идёт в отчёт как пропуск
                    if (WallDimensioner2.DescribeWallIssue(wall) != null) { result.Skipped++; continue; }

                    // The casts here expect each wall that passed DescribeWallIssue to have a
                    // straight LocationCurve. An exception on this line is outside Each, so it
                    // reaches Run's catch and ends the loop for the remaining walls.
                    Line line = (wall.Location as LocationCurve).Curve as Line;
                    XYZ along = line.Direction.Normalize();
                    // Walls that are not within AxisTolerance of the view's right or up axis are
                    // skipped, and neither of their chains is built.
                    if (!Orthogonal(view, along)) { result.Skipped++; continue; }

                    XYZ normal = WallDimensioner2.GetWallNormal(wall, along);
                    if (normal == null) { result.Skipped++; continue; }

                    // The midpoint of the location line is the reference point from which both
                    // chains are positioned.
                    XYZ mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) / 2;
                    double width;
                    try { width = wall.Width; } catch { width = 0; }

                    // Each chain runs in its own Each call and subtransaction, so the cross chain
                    // can be built even if the longitudinal one fails, and the other way round.
                    if (tab.Cross)
                        Each(doc, wall, result, () => Cross(context, wall, line, along, normal, mid, width, grids, tab));

                    if (tab.Longitudinal)
                        Each(doc, wall, result, () => Longitudinal(context, wall, line, along, normal, mid, width, grids, tab));
                }
            }, type);
        }

        // Поперёк стены: грани по нормали, при необходимости — ближайшая ось.

        private static ChainBuilder.Outcome Cross(Context context, Wall wall, Line line, XYZ along, XYZ normal, XYZ mid, double width, List<GridDimensionService.GridLine> grids, PlanDimSettings.WallsTab tab)
        {
            // Faces perpendicular to the wall normal are collected, and each station's coordinate
            // is measured along that normal.
            List<ChainBuilder.Station> stations = Faces(context.Doc, context.View, wall, normal);
            if (tab.CrossToGrid)
            {
                // The grid is looked up parallel to the wall and nearest to its midpoint across
                // it. Its station coordinate is also measured along the normal, so it lines up
                // with the face stations.
                ChainBuilder.Station? grid = NearestGrid(grids, along, normal, mid);
                if (grid.HasValue) stations.Add(grid.Value);
            }
            if (stations.Count < 2) return ChainBuilder.Outcome.Nothing;

            // The dimension line runs across the wall through its midpoint and reaches width plus
            // two offset steps on each side. For example, with a width of 0.82 ft and a Step of
            // 3.28 ft, it reaches 7.38 ft each way from mid.
            double offset = width + 2 * context.Step;
            return ChainBuilder.Build(context.Doc, context.View, stations,
                mid - normal * offset, mid + normal * offset, context.Type, 0, context.Known, context.Built);
        }

        // Вдоль стены: торцы стены, при необходимости — грани проёмов и ближайшая ось.

        private static ChainBuilder.Outcome Longitudinal(Context context, Wall wall, Line line, XYZ along, XYZ normal, XYZ mid, double width, List<GridDimensionService.GridLine> grids, PlanDimSettings.WallsTab tab)
        {
            // Faces perpendicular to the wall direction are collected, and each coordinate is
            // measured along the wall.
            List<ChainBuilder.Station> stations = Faces(context.Doc, context.View, wall, along);
            if (tab.Openings)
                foreach (Reference face in WallDimensioner2.GetInsertReferences(context.Doc, context.View, wall, along))
                    AddFace(context.Doc, stations, face, along);

            if (tab.LongitudinalToGrid)
            {
                // The roles are swapped compared with Cross: the grid must run across the wall,
                // and it is chosen as the nearest one to the midpoint along the wall.
                ChainBuilder.Station? grid = NearestGrid(grids, normal, along, mid);
                if (grid.HasValue) stations.Add(grid.Value);
            }
            if (stations.Count < 2) return ChainBuilder.Outcome.Nothing;

            // Because the wall was already checked to lie along a view axis, the view direction
            // from Outward is in effect plus or minus the wall normal. The line is moved half the
            // width plus one step beyond the wall face.
            XYZ edge = Outward(context.View, along, tab.HorizontalBelow, tab.VerticalLeft) * (width / 2 + context.Step);
            double from = stations.Min(s => s.At);
            double to = stations.Max(s => s.At);
            // Subtracting mid's own coordinate along the wall shifts each end so its projection
            // equals from or to. For example, if mid·along = 10, from = 7 and to = 14, the ends
            // are mid + edge − 3·along and mid + edge + 4·along.
            return ChainBuilder.Build(context.Doc, context.View, stations,
                mid + edge + along * (from - mid.DotProduct(along)),
                mid + edge + along * (to - mid.DotProduct(along)), context.Type, 0, context.Known, context.Built);
        }

        // ------------------------------ Перекрытия ------------------------------

        public static Result Floors(Document doc, View view, IList<Floor> floors, PlanDimSettings.FloorsTab tab, DimensionType type)
        {
            return Run(doc, view, "AlraDex: размеры перекрытий", tab.OffsetMm, (context, result) =>
            {
                List<GridDimensionService.GridLine> grids = GridLines(doc, view);
                // Horizontal chains measure along the view's right direction and vertical chains
                // along its up direction. Both vectors are normalized so that dot products give
                // true distances.
                XYZ right = view.RightDirection.Normalize();
                XYZ up = view.UpDirection.Normalize();

                foreach (Floor floor in floors ?? new List<Floor>())
                {
                    if (floor == null) { result.Skipped++; continue; }
                    List<ChainBuilder.Station> horizontal = Faces(doc, view, floor, right);
                    List<ChainBuilder.Station> vertical = Faces(doc, view, floor, up);
                    // Both axes need two or more stations, because each chain's placement uses the
                    // extremes of the other axis's stations.
                    if (horizontal.Count < 2 || vertical.Count < 2) { result.Skipped++; continue; }

                    // Each floor gets two chains. The horizontal one uses HorizontalBelow and the
                    // vertical one uses VerticalLeft to choose its side.
                    Each(doc, floor, result, () => FloorChain(context, floor, horizontal, vertical, right, up, tab.HorizontalBelow, grids, tab));
                    Each(doc, floor, result, () => FloorChain(context, floor, vertical, horizontal, up, right, tab.VerticalLeft, grids, tab));
                }
            }, type);
        }

        // с проёмами — все грани; без них — только два крайних края

        private static ChainBuilder.Outcome FloorChain(Context context, Element floor, List<ChainBuilder.Station> stations, List<ChainBuilder.Station> acrossStations, XYZ along, XYZ across, bool toMin, List<GridDimensionService.GridLine> grids, PlanDimSettings.FloorsTab tab)
        {
            // Both branches produce a new list, so adding grid stations below never changes the
            // list the caller passes again as acrossStations for the other chain.
            List<ChainBuilder.Station> used = tab.Openings ? new List<ChainBuilder.Station>(stations) : Extremes(stations);

            if (tab.ToGrids)
            {
                // The grid span is taken from all faces even when only the extremes are
                // dimensioned. Grids perpendicular to the chain (|cos| ≤ 0.01) that lie within
                // that span, with a 1e-6 ft margin, are added.
                double from = stations.Min(s => s.At);
                double to = stations.Max(s => s.At);
                foreach (GridDimensionService.GridLine g in grids)
                {
                    if (Math.Abs(g.Direction.DotProduct(along)) > 0.01) continue;
                    double at = g.Origin.DotProduct(along);
                    if (at < from - 1e-6 || at > to + 1e-6) continue;
                    used.Add(new ChainBuilder.Station { Reference = new Reference(g.Grid), At = at });
                }
            }
            if (used.Count < 2) return ChainBuilder.Outcome.Nothing;

            // The line sits one step beyond the lowest or highest across-coordinate of the
            // element. toMin chooses the side below or to the left.
            double edge = toMin ? acrossStations.Min(s => s.At) - context.Step : acrossStations.Max(s => s.At) + context.Step;
            // Point takes only the component outside along and across from the anchor. If there is
            // no location line, the origin is used.
            XYZ anchor = AnchorOf(context.Doc, floor) ?? XYZ.Zero;
            double a = used.Min(s => s.At);
            double b = used.Max(s => s.At);
            return ChainBuilder.Build(context.Doc, context.View, used, Point(anchor, along, a, across, edge), Point(anchor, along, b, across, edge), context.Type, 0, context.Known, context.Built);
        }

        // ------------------------------ Колонны ------------------------------

        public static Result Columns(Document doc, View view, IList<FamilyInstance> columns, PlanDimSettings.ColumnsTab tab, DimensionType type)
        {
            return Run(doc, view, "AlraDex: размеры колонн", tab.OffsetMm, (context, result) =>
            {
                List<GridDimensionService.GridLine> grids = GridLines(doc, view);
                XYZ right = view.RightDirection.Normalize();
                XYZ up = view.UpDirection.Normalize();

                foreach (FamilyInstance column in columns ?? new List<FamilyInstance>())
                {
                    if (column == null) { result.Skipped++; continue; }
                    List<ChainBuilder.Station> horizontal = Faces(doc, view, column, right);
                    List<ChainBuilder.Station> vertical = Faces(doc, view, column, up);
                    if (horizontal.Count < 2 || vertical.Count < 2) { result.Skipped++; continue; }

                    // Extremes returns a fresh list holding only the two outer faces, so grid
                    // stations added by ColumnChain do not enter the horizontal or vertical lists
                    // reused in the second call.
                    Each(doc, column, result, () => ColumnChain(context, Extremes(horizontal), vertical, right, up, tab.HorizontalBelow, grids, tab));
                    Each(doc, column, result, () => ColumnChain(context, Extremes(vertical), horizontal, up, right, tab.VerticalLeft, grids, tab));
                }
            }, type);
        }

        private static ChainBuilder.Outcome ColumnChain(Context context, List<ChainBuilder.Station> stations, List<ChainBuilder.Station> acrossStations, XYZ along, XYZ across, bool toMin, List<GridDimensionService.GridLine> grids, PlanDimSettings.ColumnsTab tab)
        {
            // ближайшие оси за обоими концами цепочки
            double from = stations.Min(s => s.At);
            // from and to are the outer faces of the column along the chain, and they are taken
            // before any grid station is added.
            double to = stations.Max(s => s.At);

            if (tab.ToGrids)
            {
                // Grids are looked for strictly beyond each end: the nearest one below the lower
                // face and the nearest one above the upper face.
                ChainBuilder.Station? low = NearestGridStation(grids, along, from, false);
                ChainBuilder.Station? high = NearestGridStation(grids, along, to, true);
                if (low.HasValue) stations.Add(low.Value);
                if (high.HasValue) stations.Add(high.Value);
            }
            if (stations.Count < 2) return ChainBuilder.Outcome.Nothing;

            double edge = toMin ? acrossStations.Min(s => s.At) - context.Step : acrossStations.Max(s => s.At) + context.Step;
            // With a zero anchor, the component of the chain points outside along and across is
            // zero.
            XYZ anchor = XYZ.Zero;
            return ChainBuilder.Build(context.Doc, context.View, stations,
                Point(anchor, along, stations.Min(s => s.At), across, edge), Point(anchor, along, stations.Max(s => s.At), across, edge), context.Type, 0, context.Known, context.Built);
        }

        // ------------------------------ Сваи ------------------------------
        // Свая образмеряется по центральным плоскостям семейства, не по граням

        public static Result Piles(Document doc, View view, IList<FamilyInstance> piles, PlanDimSettings.PilesTab tab, DimensionType type)
        {
            return Run(doc, view, "AlraDex: размеры свай", tab.OffsetMm, (context, result) =>
            {
                List<GridDimensionService.GridLine> grids = GridLines(doc, view);
                XYZ right = view.RightDirection.Normalize();
                XYZ up = view.UpDirection.Normalize();

                List<KeyValuePair<FamilyInstance, XYZ>> points = new List<KeyValuePair<FamilyInstance, XYZ>>();
                foreach (FamilyInstance pile in piles ?? new List<FamilyInstance>())
                {
                    // Piles that are null or have no point location are counted as skipped and
                    // kept out of grouping.
                    LocationPoint location = pile != null ? pile.Location as LocationPoint : null;
                    if (location == null) { result.Skipped++; continue; }
                    points.Add(new KeyValuePair<FamilyInstance, XYZ>(pile, location.Point));
                }

                // GroupDistanceMm is converted to feet and compared with the 3D DistanceTo, so a
                // difference in elevation also adds to the distance.
                foreach (List<KeyValuePair<FamilyInstance, XYZ>> group in Group(points, tab.GroupDistanceMm * MmToFeet, tab.ToEvery))
                {
                    // Failures are reported under the name of the first pile in the group.
                    Each(doc, group[0].Key, result, () => PileChain(context, group, right, up, FamilyInstanceReferenceType.CenterLeftRight, tab.HorizontalBelow, grids, tab));
                    Each(doc, group[0].Key, result, () => PileChain(context, group, up, right, FamilyInstanceReferenceType.CenterFrontBack, tab.VerticalLeft, grids, tab));
                }
            }, type);
        }

        // «к каждой» — свая в радиусе от всех свай группы; иначе — хотя бы от одной
        private static List<List<KeyValuePair<FamilyInstance, XYZ>>> Group(List<KeyValuePair<FamilyInstance, XYZ>> points, double distance, bool toEvery)
        {
            // This is a single greedy pass: each point joins the first earlier group that matches,
            // otherwise it starts a new group, and groups are never merged. For example, with
            // toEvery false and the order A, C, B, where B is near both A and C but A and C are
            // far apart, the result is two groups {A, B} and {C}.
            List<List<KeyValuePair<FamilyInstance, XYZ>>> groups = new List<List<KeyValuePair<FamilyInstance, XYZ>>>();
            foreach (KeyValuePair<FamilyInstance, XYZ> point in points)
            {
                List<KeyValuePair<FamilyInstance, XYZ>> home = null;
                foreach (List<KeyValuePair<FamilyInstance, XYZ>> group in groups)
                {
                    bool near = toEvery
                        ? group.All(g => g.Value.DistanceTo(point.Value) <= distance)
                        : group.Any(g => g.Value.DistanceTo(point.Value) <= distance);
                    if (near) { home = group; break; }
                }
                if (home == null) { home = new List<KeyValuePair<FamilyInstance, XYZ>>(); groups.Add(home); }
                home.Add(point);
            }
            return groups;
        }

        private static ChainBuilder.Outcome PileChain(Context context, List<KeyValuePair<FamilyInstance, XYZ>> group, XYZ along, XYZ across, FamilyInstanceReferenceType centerType, bool toMin, List<GridDimensionService.GridLine> grids, PlanDimSettings.PilesTab tab)
        {
            // Piles whose center reference cannot be read are left out of the chain and are not
            // counted as skipped.
            List<ChainBuilder.Station> stations = new List<ChainBuilder.Station>();
            foreach (KeyValuePair<FamilyInstance, XYZ> point in group)
            {
                Reference center = null;
                try
                {
                    IList<Reference> references = point.Key.GetReferences(centerType);
                    if (references != null && references.Count > 0) center = references[0];
                }
                catch { }
                if (center != null)
                    stations.Add(new ChainBuilder.Station { Reference = center, At = point.Value.DotProduct(along) });
            }

            // Min and Max throw on an empty sequence, so the grid lookup runs only when at least
            // one pile gave a station.
            if (tab.ToGrids && stations.Count > 0)
            {
                double from = stations.Min(s => s.At);
                double to = stations.Max(s => s.At);
                ChainBuilder.Station? low = NearestGridStation(grids, along, from, false);
                ChainBuilder.Station? high = NearestGridStation(grids, along, to, true);
                if (low.HasValue) stations.Add(low.Value);
                if (high.HasValue) stations.Add(high.Value);
            }
            if (stations.Count < 2) return ChainBuilder.Outcome.Nothing;

            // The line is placed one step beyond the outermost insertion point of the group across
            // the chain.
            double edge = toMin ? group.Min(g => g.Value.DotProduct(across)) - context.Step : group.Max(g => g.Value.DotProduct(across)) + context.Step;
            // The first pile's point supplies the component outside along and across.
            XYZ anchor = group[0].Value;
            return ChainBuilder.Build(context.Doc, context.View, stations,
                Point(anchor, along, stations.Min(s => s.At), across, edge), Point(anchor, along, stations.Max(s => s.At), across, edge), context.Type, 0, context.Known, context.Built);
        }

        // ------------------------------ Зоны ------------------------------
        // Ссылки границ зоны усиления: свободной грани у элемента нет

        public static Result Areas(Document doc, View view, IList<AreaReinforcement> areas, PlanDimSettings.AreasTab tab, DimensionType type)
        {
            return Run(doc, view, "AlraDex: размеры зон усиления", tab.OffsetMm, (context, result) =>
            {
                List<GridDimensionService.GridLine> grids = GridLines(doc, view);
                XYZ right = view.RightDirection.Normalize();
                XYZ up = view.UpDirection.Normalize();

                foreach (AreaReinforcement area in areas ?? new List<AreaReinforcement>())
                {
                    if (area == null) { result.Skipped++; continue; }
                    // For the horizontal chain, boundary lines running along up are measured along
                    // right; the second call swaps the two directions.
                    List<ChainBuilder.Station> horizontal = BoundaryStations(doc, area, right, up);
                    List<ChainBuilder.Station> vertical = BoundaryStations(doc, area, up, right);
                    if (horizontal.Count < 2 || vertical.Count < 2) { result.Skipped++; continue; }

                    Each(doc, area, result, () => AreaChain(context, horizontal, vertical, right, up, tab.HorizontalBelow, grids, tab));
                    Each(doc, area, result, () => AreaChain(context, vertical, horizontal, up, right, tab.VerticalLeft, grids, tab));
                }
            }, type);
        }

        // Станции — прямые линии границы, идущие поперёк цепочки, со ссылкой и точкой начала

        private static List<ChainBuilder.Station> BoundaryStations(Document doc, AreaReinforcement area, XYZ along, XYZ across)
        {
            // Each failure to read the boundary gives an empty list, which the caller counts as a
            // skipped area.
            List<ChainBuilder.Station> stations = new List<ChainBuilder.Station>();
            IList<ElementId> ids;
            try { ids = area.GetBoundaryCurveIds(); }
            catch { return stations; }
            if (ids == null) return stations;

            foreach (ElementId id in ids)
            {
                Element curve = doc.GetElement(id);
                // Only straight boundary curves count; arcs and other curves are ignored.
                Line line = (curve as CurveElement)?.GeometryCurve as Line;
                if (line == null) continue;
                XYZ direction = line.Direction.Normalize();
                if (Math.Abs(direction.DotProduct(across)) < AxisTolerance) continue; // идёт не поперёк цепочки

                Reference reference;
                try { reference = line.Reference; }
                catch { continue; }
                if (reference == null) continue;

                // Any point of a line perpendicular to the chain has the same coordinate along it,
                // so the start point is enough.
                stations.Add(new ChainBuilder.Station { Reference = reference, At = line.GetEndPoint(0).DotProduct(along) });
            }
            return stations;
        }

        private static ChainBuilder.Outcome AreaChain(Context context, List<ChainBuilder.Station> stations, List<ChainBuilder.Station> acrossStations, XYZ along, XYZ across, bool toMin, List<GridDimensionService.GridLine> grids, PlanDimSettings.AreasTab tab)
        {
            // The copy keeps grid stations added here out of the list that the other chain uses as
            // acrossStations.
            List<ChainBuilder.Station> used = new List<ChainBuilder.Station>(stations);
            if (tab.ToGrids)
            {
                double from = stations.Min(s => s.At);
                double to = stations.Max(s => s.At);
                foreach (GridDimensionService.GridLine g in grids)
                {
                    if (Math.Abs(g.Direction.DotProduct(along)) > 0.01) continue;
                    double at = g.Origin.DotProduct(along);
                    if (at < from - 1e-6 || at > to + 1e-6) continue;
                    used.Add(new ChainBuilder.Station { Reference = new Reference(g.Grid), At = at });
                }
            }
            if (used.Count < 2) return ChainBuilder.Outcome.Nothing;

            double edge = toMin ? acrossStations.Min(s => s.At) - context.Step : acrossStations.Max(s => s.At) + context.Step;
            // The zero anchor leaves the component outside along and across at zero.
            return ChainBuilder.Build(context.Doc, context.View, used,
                Point(XYZ.Zero, along, used.Min(s => s.At), across, edge), Point(XYZ.Zero, along, used.Max(s => s.At), across, edge), context.Type, 0, context.Known, context.Built);
        }

        // ------------------------------ Остов ------------------------------

        // Всё построение — в одной транзакции; уже стоящие на виде размеры
        //   собираются заранее, чтобы не проставлять дубли.

        private static Result Run(Document doc, View view, string title, double stepMm, Action<Context, Result> body, DimensionType type)
        {
            Result total = new Result();
            // A null doc or view returns empty counts without touching the model.
            if (doc == null || view == null) return total;

            // If the transaction cannot start, nothing is built and the result holds only the
            // explanation for the user.
            Transaction started = ApiContext.Start(doc, title);
            if (started == null)
            {
                total.Failures.Add("Revit не дал начать правку модели, модель не изменена. Повторите действие. Если отказ повторяется, закройте окно и запустите инструмент заново, набранные настройки сохранятся в пресете.");
                return total;
            }

            using (Transaction tx = started)
            {
                DimensionDuplicates.Set known = DimensionDuplicates.OnView(doc, view);
                // A problem reading existing dimensions is reported, but building still goes on
                // with whatever set was returned.
                if (known.Problem != null) total.Failures.Add(known.Problem);

                Context context = new Context
                {
                    Doc = doc,
                    View = view,
                    Type = type,
                    Known = known,
                    Built = new List<Dimension>(),
                    // отступ задаётся в мм на листе и пересчитывается масштабом вида
                    Step = stepMm * MmToFeet * (view.Scale > 0 ? view.Scale : 1),
                };

                // An exception that escapes the body stops the remaining elements. Chains already
                // committed in their subtransactions stay, because the outer transaction is still
                // committed.
                try { body(context, total); }
                catch (Exception e)
                {
                    total.Failures.Add(RevitErrors.Explain(e));
                }

                // The count returned by Sweep is moved from Chains to Duplicates, so those chains
                // are reported as already present.
                int vanished = ChainBuilder.Sweep(doc, context.Built, known);
                total.Chains -= vanished;
                total.Duplicates += vanished;

                // When the commit fails, the counts are dropped and a fresh Result holds only the
                // rollback message, since the view is left unchanged.
                if (!ApiContext.Commit(tx, out string error))
                    return new Result
                    {
                        Failures =
                        {
                            ApiContext.RolledBack("Revit отменил построение, вид не изменён.", error)
                        }
                    };
            }
            return total;
        }

        // Ряд — в своей подтранзакции: отказ одного ряда не отменяет остальные.
        //   Дубликат и неподходящий ряд идут в итог, исключение — в отчёт об ошибках.

        private static void Each(Document doc, Element element, Result result, Func<ChainBuilder.Outcome> build)
        {
            // Every chain is wrapped so that a failed or unwanted chain rolls back on its own
            // while the outer transaction goes on.
            using (SubTransaction subtx = new SubTransaction(doc))
            {
                subtx.Start();
                try
                {
                    ChainBuilder.Outcome outcome = build();
                    // Only a Built outcome keeps its changes. Any other outcome is rolled back,
                    // with Duplicate counted as a duplicate and everything else counted as
                    // skipped.
                    if (outcome == ChainBuilder.Outcome.Built) { subtx.Commit(); result.Chains++; return; }

                    subtx.RollBack();
                    if (outcome == ChainBuilder.Outcome.Duplicate) result.Duplicates++;
                    else result.Skipped++;
                }
                catch (Exception e)
                {
                    // The rollback is guarded so that an error during rollback cannot hide the
                    // original exception, which is still reported with the element's name.
                    try { subtx.RollBack(); } catch { }
                    result.Failures.Add(RevitErrors.Line(Name(element), e));
                }
            }
        }

        // ------------------------------ Геометрия ------------------------------

        private static string Name(Element element)
        {
            // If the element is null or its name cannot be read, the generic word is used so a
            // failure line can always be formed.
            try { return element != null ? element.Name : "элемент"; }
            catch { return "элемент"; }
        }

        private static bool Orthogonal(View view, XYZ direction)
        {
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            // The direction counts as orthogonal when it is nearly parallel to either view axis;
            // the sign does not matter.
            return Math.Abs(direction.DotProduct(right)) > AxisTolerance || Math.Abs(direction.DotProduct(up)) > AxisTolerance;
        }

        // «Снаружи»: горизонтальная цепочка — ниже или выше, вертикальная — левее или правее
        private static XYZ Outward(View view, XYZ along, bool horizontalBelow, bool verticalLeft)
        {
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            // A chain running mostly along right is horizontal and moves along up; a tie also
            // counts as horizontal. A vertical chain moves along right.
            return Math.Abs(along.DotProduct(right)) >= Math.Abs(along.DotProduct(up))
                ? (horizontalBelow ? -up : up)
                : (verticalLeft ? -right : right);
        }

        // Плоские грани элемента, перпендикулярные направлению цепочки.

        private static List<ChainBuilder.Station> Faces(Document doc, View view, Element element, XYZ direction)
        {
            List<ChainBuilder.Station> stations = new List<ChainBuilder.Station>();
            // Only references that AddFace can resolve to a planar face become stations.
            foreach (Reference face in WallDimensioner2.GetFaceReferences(WallDimensioner2.GetViewGeometry(element, view), direction))
                AddFace(doc, stations, face, direction);
            return stations;
        }

        // ссылка без PlanarFace отбрасывается, иначе null дошёл бы до Origin и дал NRE

        private static void AddFace(Document doc, List<ChainBuilder.Station> stations, Reference reference, XYZ direction)
        {
            if (reference == null) return;
            PlanarFace face;
            try
            {
                Element owner = doc.GetElement(reference);
                face = owner != null ? owner.GetGeometryObjectFromReference(reference) as PlanarFace : null;
            }
            catch { return; }
            if (face == null) return;

            // The face is perpendicular to the direction, so every point on it, including Origin,
            // has the same coordinate along that direction.
            stations.Add(new ChainBuilder.Station { Reference = reference, At = face.Origin.DotProduct(direction) });
        }

        // только две крайние станции
        private static List<ChainBuilder.Station> Extremes(List<ChainBuilder.Station> stations)
        {
            // Lists of two or fewer stations are copied as they are, so an empty or one-item list
            // can come back and is rejected later by the count checks.
            if (stations.Count <= 2) return new List<ChainBuilder.Station>(stations);
            // The sort is by coordinate, and the first and last entries are the outer faces.
            List<ChainBuilder.Station> sorted = stations.OrderBy(s => s.At).ToList();
            return new List<ChainBuilder.Station> { sorted[0], sorted[sorted.Count - 1] };
        }

        private static List<GridDimensionService.GridLine> GridLines(Document doc, View view)
        {
            List<GridDimensionService.GridLine> lines = new List<GridDimensionService.GridLine>();
            try
            {
                // Only grids visible in the view are read. Grids that GridLine.From cannot convert
                // are skipped, and an exception returns the lines gathered so far.
                foreach (Grid grid in new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_Grids).WhereElementIsNotElementType().OfType<Grid>())
                {
                    GridDimensionService.GridLine line = GridDimensionService.GridLine.From(grid, view);
                    if (line != null) lines.Add(line);
                }
            }
            catch { }
            return lines;
        }

        // ось, параллельная along, ближайшая к точке near в направлении across
        private static ChainBuilder.Station? NearestGrid(List<GridDimensionService.GridLine> grids, XYZ along, XYZ across, XYZ near)
        {
            GridDimensionService.GridLine best = null;
            double bestDistance = double.MaxValue;
            foreach (GridDimensionService.GridLine grid in grids)
            {
                // Only grids running along the given direction, within AxisTolerance, are
                // considered.
                if (Math.Abs(grid.Direction.DotProduct(along)) < AxisTolerance) continue;
                double distance = Math.Abs(grid.Origin.DotProduct(across) - near.DotProduct(across));
                // A strict comparison keeps the first grid when two are equally near. For example,
                // grids across at 3 and 7 with near at 5 tie, and the first one seen wins.
                if (distance >= bestDistance) continue;
                best = grid;
                bestDistance = distance;
            }
            // The station coordinate is measured across, matching the face stations of the chain
            // it joins.
            return best == null ? (ChainBuilder.Station?)null : new ChainBuilder.Station { Reference = new Reference(best.Grid), At = best.Origin.DotProduct(across) };
        }

        // ось за концом цепочки: выше максимума или ниже минимума
        private static ChainBuilder.Station? NearestGridStation(List<GridDimensionService.GridLine> grids, XYZ along, double at, bool above)
        {
            GridDimensionService.GridLine best = null;
            double bestDistance = double.MaxValue;
            foreach (GridDimensionService.GridLine grid in grids)
            {
                // Only grids within 0.01 of perpendicular to the chain are considered, which is
                // stricter than AxisTolerance.
                if (Math.Abs(grid.Direction.DotProduct(along)) > 0.01) continue; // ось не поперёк цепочки
                double coord = grid.Origin.DotProduct(along);
                // Grids lying exactly at the end are excluded. For example, with at = 12 and above
                // false, grids at 10 and 11 qualify, and 11 is chosen as the nearest.
                if (above ? coord <= at : coord >= at) continue;
                double distance = Math.Abs(coord - at);
                if (distance >= bestDistance) continue;
                best = grid;
                bestDistance = distance;
            }
            return best == null ? (ChainBuilder.Station?)null : new ChainBuilder.Station { Reference = new Reference(best.Grid), At = best.Origin.DotProduct(along) };
        }

        // Точка цепочки: координата at вдоль, edge поперёк, остальное — от якоря.
        private static XYZ Point(XYZ anchor, XYZ along, double at, XYZ across, double edge)
        {
            // For orthonormal along and across, the result has coordinate at along, coordinate
            // edge across, and the anchor's component otherwise. For example, anchor (5,3,10) with
            // along X, across Y, at = 2 and edge = −1 gives (2,−1,10).
            return anchor + along * (at - anchor.DotProduct(along)) + across * (edge - anchor.DotProduct(across));
        }

        // Начало LocationCurve элемента; null, если линии размещения нет.

        private static XYZ AnchorOf(Document doc, Element element)
        {
            try
            {
                LocationCurve location = element.Location as LocationCurve;
                // Exceptions while reading the location are swallowed and give null, which callers
                // replace with the origin.
                if (location != null && location.Curve != null) return location.Curve.GetEndPoint(0);
            }
            catch { }
            return null;
        }

        // ------------------------------ Результат ------------------------------

        public class Result
        {
            /// <summary>
            /// Tallies one run: Chains counts built chains, Duplicates counts chains already
            /// present, Skipped counts elements or chains that did not qualify, and Failures holds
            /// readable messages.
            /// </summary>
            public int Chains { get; set; }
            public int Duplicates { get; set; }
            public int Skipped { get; set; }
            /// <summary>
            /// The list is created with the object, so it is never null, and the collection
            /// initializer in Run adds to it directly.
            /// </summary>
            public List<string> Failures { get; } = new List<string>();

            public string Summary
            {
                get
                {
                    // For example, Chains 3, Duplicates 1 and Skipped 0 give "Построено цепочек:
                    // 3. Пропущено: уже построено 1", and zero counts are left out.
                    string text = "Построено цепочек: " + Chains;
                    List<string> rest = new List<string>();
                    if (Duplicates > 0) rest.Add("уже построено " + Duplicates);
                    if (Skipped > 0) rest.Add("не подошло " + Skipped);
                    if (rest.Count > 0) text += ". Пропущено: " + string.Join(", ", rest);
                    return text;
                }
            }

            /// <summary>
            /// Adds another result's counts and failure messages to this one, so results from
            /// several runs can be reported together.
            /// </summary>
            public void Merge(Result other)
            {
                Chains += other.Chains;
                Duplicates += other.Duplicates;
                Skipped += other.Skipped;
                Failures.AddRange(other.Failures);
            }
        }

        /// <summary>
        /// Per-run state that Run creates and shares with every chain builder. Known and Built go
        /// to ChainBuilder.Build, Built is passed to ChainBuilder.Sweep after the body, and Step is
        /// the offset in model feet.
        /// </summary>
        private class Context
        {
            public Document Doc;
            public View View;
            public DimensionType Type;
            public DimensionDuplicates.Set Known;
            public List<Dimension> Built;
            public double Step;
        }
    }
}
