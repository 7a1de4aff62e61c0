/*
 * Places chains of plan dimensions in a Revit view for walls (exterior faces or axes), floors,
 * structural columns, piles and area reinforcement, and can add grid chains as well. Each public
 * entry point filters its targets and collects dimension points. A dimension point is a reference
 * plus its scalar position along one measuring axis. The entry point can add nearby grid lines,
 * works out where the dimension line runs, and passes everything to DimensionBuilder.Build.
 * Outcomes are counted in a DimensionReport. Apart from DimensionWalls, the entry points run
 * inside RunDimensioning, which hands each lambda a per-run DimensionContext and the report to
 * fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using AlraDex.Dimensions.PlanDimSettings;
using DimensionPoint = PlanDimensions.DimensionBuilder.DimensionPoint;
using DimensionBuildResult = PlanDimensions.DimensionBuilder.DimensionBuildResult;
using GridLine = PlanDimensions.GridDimensioner.GridLine;

namespace PlanDimensions
{
    public static partial class PlanDimensioner
    {
        /// <summary>
        /// Revit stores lengths in feet, and this equals 1/304.8. For example, a 150 mm minimum
        /// thickness becomes about 0.492 ft.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;
        /// <summary>
        /// Threshold on the absolute dot product of two unit vectors. At 0.9999 they count as
        /// parallel when within about 0.8 degrees of each other, in either sense.
        /// </summary>
        private const double AxisTolerance = 0.9999;

        /// <summary>
        /// Unlike the other entry points, this calls FaceCollector and GridDimensioner directly
        /// rather than going through RunDimensioning. A null doc, view or options returns an empty
        /// report. Curved, unsupported and empty results from the face collector are all folded
        /// into Skipped.
        /// </summary>
        public static DimensionReport DimensionWalls(Document doc, View view, IList<LinkedElementRef> walls, FloorPlanOptions options, DimensionType dimensionType)
        {
            DimensionReport report = new DimensionReport();
            if (doc == null || view == null || options == null) return report;
            // The report is passed in so that walls rejected for thickness or by the exclusion
            // filters are counted as Skipped before any geometry work.
            List<LinkedElementRef> scope = FilterWalls(walls, options, report);
            if (scope.Count > 0)
            {
                // Only the exterior side is dimensioned here, and opening dimensions depend on
                // options.DimOpenings.
                FaceCollector.WallClassifyResult chains = FaceCollector.DimensionWallFaces(doc, view, scope, WallSide.Exterior, options.DimOpenings, options.OffsetMm, dimensionType, false);
                report.Chains += chains.Chains;
                report.Duplicates += chains.Duplicates;
                report.Skipped += chains.Curved + chains.Unsupported + chains.Empty;
                report.NotCut += chains.NotCut;
                report.Failures.AddRange(chains.Failures);
            }
            if (options.DimGrids)
            {
                GridDimensioner.GridSet grids = GridDimensioner.CollectGridsInView(doc, view);
                // A grid chain needs at least two grid lines to measure between, so a view with
                // zero or one grid adds nothing.
                if (grids.Lines.Count >= 2)
                {
                    GridDimensioner.GridReport gridReport = GridDimensioner.DimensionGrids(doc, view, grids, options.OffsetMm, dimensionType, false, false);
                    report.Chains += gridReport.Chains;
                    report.Duplicates += gridReport.Duplicates;
                    report.Failures.AddRange(gridReport.Failures);
                }
            }
            return report;
        }

        /// <summary>
        /// A null list is treated as empty. Entries that are not walls are dropped without being
        /// counted. A wall must pass the thickness check and both text filters to stay in scope.
        /// </summary>
        private static List<LinkedElementRef> FilterWalls(IList<LinkedElementRef> walls, FloorPlanOptions options, DimensionReport report)
        {
            List<LinkedElementRef> scope = new List<LinkedElementRef>();
            foreach (LinkedElementRef target in walls ?? new List<LinkedElementRef>())
            {
                Wall wall = target?.Element as Wall;
                if (wall == null) continue;
                double width;
                // If reading the width throws, the width becomes 0, which fails any positive
                // minimum thickness, so the wall is skipped.
                try { width = wall.Width; } catch { width = 0; }
                if (width < options.MinThicknessMm * MmToFeet)
                {
                    report.Skipped++;
                    continue;
                }
                // The type filter tests the wall type name. The material filter tests the material
                // of the first structural layer. A match on either excludes the wall.
                if (TextMatches(options.ExcludeTypeText, GetWallTypeName(wall)) || TextMatches(options.ExcludeMaterialText, GetStructuralMaterialName(target.Document, wall)))
                {
                    report.Skipped++;
                    continue;
                }
                scope.Add(target);
            }
            return scope;
        }

        /// <summary>
        /// Case-insensitive substring test using the current culture, with the filter trimmed
        /// first. A blank filter or empty value never matches, so leaving an exclusion option empty
        /// excludes nothing. For example, the filter " brick " matches "Ext - BRICK 250".
        /// </summary>
        private static bool TextMatches(string filter, string value)
        {
            if (string.IsNullOrWhiteSpace(filter) || string.IsNullOrEmpty(value)) return false;
            return value.IndexOf(filter.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private static string GetWallTypeName(Wall wall)
        {
            try { return wall.WallType != null ? wall.WallType.Name : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// The material id is resolved in the document passed in, which callers take from the
        /// wall's own reference. This matters for linked walls, whose ids belong to the link
        /// document. The first structural layer with a resolvable Material wins. Returns empty when
        /// there is none or when any call throws.
        /// </summary>
        private static string GetStructuralMaterialName(Document doc, Wall wall)
        {
            try
            {
                CompoundStructure structure = wall.WallType != null ? wall.WallType.GetCompoundStructure() : null;
                if (structure == null) return string.Empty;
                foreach (CompoundStructureLayer layer in structure.GetLayers())
                {
                    if (layer.Function != MaterialFunctionAssignment.Structure) continue;
                    Material material = doc.GetElement(layer.MaterialId) as Material;
                    if (material != null) return material.Name;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Each wall goes through a series of checks in order: unsupported, not cut by the view
        /// range, no host line, oblique to the view axes, no exterior normal. Each failure goes to
        /// its own report counter and stops work on that wall. Walls that pass get a cross chain, a
        /// longitudinal chain, or both, depending on the options.
        /// </summary>
        public static DimensionReport DimensionWallAxes(Document doc, View view, IList<LinkedElementRef> walls, WallOptions options, DimensionType dimensionType)
        {
            return RunDimensioning(doc, view, MessageText.WallAxesTitle(), options.OffsetMm, (context, report) =>
            {
                // Grid lines are collected once per run and shared by every wall's chains.
                List<GridLine> grids = GetGridLines(doc, view);
                double? elevation = PlanarFaceQueries.GetPlanViewRangeElevation(view);
                foreach (LinkedElementRef target in walls ?? new List<LinkedElementRef>())
                {
                    Wall wall = target?.Element as Wall;
                    // A non-null reason from FaceCollector means the wall is counted as skipped
                    // without further checks.
                    if (FaceCollector.GetUnsupportedReason(wall) != null)
                    {
                        report.Skipped++;
                        continue;
                    }
                    // Walls outside the elevation band of the view range are counted as NotCut
                    // rather than Skipped, so the summary can tell them apart.
                    if (!PlanarFaceQueries.IsWithinElevationBand(target, elevation))
                    {
                        report.NotCut++;
                        continue;
                    }
                    Line line = target.GetHostLine();
                    if (line == null)
                    {
                        report.Skipped++;
                        continue;
                    }
                    // The direction is normalized so its dot products with the unit view axes can
                    // be compared against AxisTolerance.
                    XYZ along = line.Direction.Normalize();
                    if (!IsAlignedWithView(view, along))
                    {
                        report.Oblique++;
                        continue;
                    }
                    // The exterior normal orients the cross chain and decides which side is taken
                    // as outward.
                    XYZ normal = FaceCollector.GetExteriorNormal(target);
                    if (normal == null)
                    {
                        report.Skipped++;
                        continue;
                    }
                    // The midpoint of the host line anchors both chains. For linked walls it is
                    // passed through FlattenToLevelElevation before use.
                    XYZ mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) / 2.0;
                    if (target.InLink) mid = PlanarFaceQueries.FlattenToLevelElevation(view, mid);
                    double width;
                    // A width that fails to read becomes 0. The cross extent then shrinks to 2 *
                    // Step, and the depth search starts at the wall axis.
                    try { width = wall.Width; } catch { width = 0; }
                    if (options.Cross)
                    {
                        AddDimension(doc, target, report, () => BuildWallCrossDimension(context, target, along, normal, mid, width, grids, options));
                    }
                    if (options.Longitudinal)
                    {
                        AddDimension(doc, target, report, () => BuildWallLongitudinalDimension(context, target, along, normal, mid, width, grids, options));
                    }
                }
            }, dimensionType);
        }

        /// <summary>
        /// Measures the wall thickness using faces found along the exterior normal, and can add the
        /// nearest grid that runs parallel to the wall. The line runs across the wall through mid,
        /// reaching width + 2 * Step to each side. For example, width 0.82 ft and Step 1 ft give an
        /// extent of 2.82 ft, so the line is 5.64 ft long. The merge distance is 0, so no points
        /// are merged.
        /// </summary>
        private static DimensionBuildResult BuildWallCrossDimension(DimensionContext context, LinkedElementRef target, XYZ along, XYZ normal, XYZ mid, double width, List<GridLine> grids, WallOptions options)
        {
            List<DimensionPoint> points = GetFacePoints(context.View, target, normal);
            if (options.CrossToGrid)
            {
                // The grid must run along the wall, and its distance is measured along the normal,
                // so the chain ties the wall faces to the nearest grid across the wall.
                DimensionPoint? grid = FindNearestParallelGrid(grids, along, normal, mid);
                if (grid.HasValue) points.Add(grid.Value);
            }
            // Fewer than two points cannot form a segment, so nothing is built. The same guard
            // appears in every builder.
            if (points.Count < 2) return DimensionBuildResult.Nothing;
            double extent = width + 2 * context.Step;
            XYZ start = mid - normal * extent;
            XYZ end = mid + normal * extent;
            return DimensionBuilder.Build(context.Doc, context.View, points, start, end, context.Type, 0, context.Known, context.Built, false);
        }

        /// <summary>
        /// Measures along the wall. It uses the wall's end faces, can add the faces of hosted
        /// inserts (openings), and can add the nearest grid crossing the wall. The line is pushed
        /// off the wall by the deepest geometry found from its half-width, plus Step, and spans the
        /// outermost points.
        /// </summary>
        private static DimensionBuildResult BuildWallLongitudinalDimension(DimensionContext context, LinkedElementRef target, XYZ along, XYZ normal, XYZ mid, double width, List<GridLine> grids, WallOptions options)
        {
            List<DimensionPoint> points = GetFacePoints(context.View, target, along);
            if (options.Openings)
            {
                foreach (LinkedElementRef insert in PlanarFaceQueries.GetWallInserts(target)) points.AddRange(GetFacePoints(context.View, insert, along));
            }
            if (options.LongitudinalToGrid)
            {
                // The arguments are swapped compared with the cross chain. The grid must run along
                // the normal, and its position is measured along the wall.
                DimensionPoint? grid = FindNearestParallelGrid(grids, normal, along, mid);
                if (grid.HasValue) points.Add(grid.Value);
            }
            if (points.Count < 2) return DimensionBuildResult.Nothing;
            // The offset side follows the view axis the wall is closer to, so horizontal walls use
            // HorizontalBelow and vertical walls use VerticalLeft.
            XYZ offsetDirection = ChooseOffsetDirection(context.View, along, options.HorizontalBelow, options.VerticalLeft);
            double depth = PlanarFaceQueries.GetMaxDepthAlongNormal(target, context.View, offsetDirection, mid, width / 2.0);
            XYZ offset = offsetDirection * (depth + context.Step);
            double min = points.Min(p => p.At);
            double max = points.Max(p => p.At);
            // Projects the outer point positions onto the offset line through mid. For example,
            // with mid·along = 10, min = 4 and max = 16, the line starts 6 ft before mid and ends
            // 6 ft after it.
            XYZ start = mid + offset + along * (min - mid.DotProduct(along));
            XYZ end = mid + offset + along * (max - mid.DotProduct(along));
            // MergeCloserThanMm is converted to feet before it is passed on as the merge
            // threshold.
            return DimensionBuilder.Build(context.Doc, context.View, points, start, end, context.Type, options.MergeCloserThanMm * MmToFeet, context.Known, context.Built, false);
        }

        /// <summary>
        /// Each floor gets two chains: one along the view's right direction and one along its up
        /// direction. A floor with fewer than two faces in either direction is skipped as a whole,
        /// because each chain places its line using the other direction's faces.
        /// </summary>
        public static DimensionReport DimensionFloors(Document doc, View view, IList<LinkedElementRef> floors, FloorOptions options, DimensionType dimensionType)
        {
            return RunDimensioning(doc, view, MessageText.FloorsTitle(), options.OffsetMm, (context, report) =>
            {
                List<GridLine> grids = GetGridLines(doc, view);
                XYZ right = view.RightDirection.Normalize();
                XYZ up = view.UpDirection.Normalize();
                foreach (LinkedElementRef floor in floors ?? new List<LinkedElementRef>())
                {
                    if (floor == null)
                    {
                        report.Skipped++;
                        continue;
                    }
                    List<DimensionPoint> horizontal = GetFacePoints(view, floor, right);
                    List<DimensionPoint> vertical = GetFacePoints(view, floor, up);
                    if (horizontal.Count < 2 || vertical.Count < 2)
                    {
                        report.Skipped++;
                        continue;
                    }
                    // The second call swaps the measured and across lists and their directions,
                    // and uses VerticalLeft in place of HorizontalBelow.
                    AddDimension(doc, floor, report, () => BuildFloorDimension(context, floor, horizontal, vertical, right, up, options.HorizontalBelow, grids, options));
                    AddDimension(doc, floor, report, () => BuildFloorDimension(context, floor, vertical, horizontal, up, right, options.VerticalLeft, grids, options));
                }
            }, dimensionType);
        }

        /// <summary>
        /// Without openings, only the two outermost faces are kept. Grids that cross the measured
        /// axis within the floor's extent can be added. The line is placed one Step beyond the
        /// outermost face on the across axis. Its third coordinate comes from the floor's location
        /// curve start point, or from zero when there is none.
        /// </summary>
        private static DimensionBuildResult BuildFloorDimension(DimensionContext context, LinkedElementRef floor, List<DimensionPoint> measured, List<DimensionPoint> across, XYZ along, XYZ acrossDirection, bool before, List<GridLine> grids, FloorOptions options)
        {
            List<DimensionPoint> chain = new List<DimensionPoint>(measured);
            if (!options.Openings)
            {
                chain = KeepOuterPoints(measured);
            }
            if (options.ToGrids)
            {
                // The range uses every measured face. KeepOuterPoints keeps the same extremes, so
                // the range is the same either way.
                double minAlong = measured.Min(p => p.At);
                double maxAlong = measured.Max(p => p.At);
                foreach (GridLine grid in grids)
                {
                    // Only grids nearly perpendicular to the measured axis are kept, with a dot
                    // product of at most 0.01. Only these cross the chain.
                    if (Math.Abs(grid.Direction.DotProduct(along)) > 0.01) continue;
                    double gridAlong = grid.Origin.DotProduct(along);
                    // A tolerance of 1e-6 ft keeps grids lying exactly on the outer faces.
                    if (gridAlong < minAlong - 1e-06 || gridAlong > maxAlong + 1e-06) continue;
                    chain.Add(new DimensionPoint { Reference = grid.Reference, At = gridAlong });
                }
            }
            if (chain.Count < 2) return DimensionBuildResult.Nothing;
            // For example, across positions from 2 to 8 with Step 1 put the line at 1 when before
            // is set, and at 9 otherwise.
            double line = before ? across.Min(p => p.At) - context.Step : across.Max(p => p.At) + context.Step;
            XYZ origin = GetStartPoint(context.View, floor) ?? XYZ.Zero;
            double min = chain.Min(p => p.At);
            double max = chain.Max(p => p.At);
            XYZ start = ComposePoint(origin, along, min, acrossDirection, line);
            XYZ end = ComposePoint(origin, along, max, acrossDirection, line);
            return DimensionBuilder.Build(context.Doc, context.View, chain, start, end, context.Type, options.MergeCloserThanMm * MmToFeet, context.Known, context.Built, false);
        }

        /// <summary>
        /// Columns are always measured between their outermost faces in each direction.
        /// KeepOuterPoints returns a new list, so grid points appended by BuildColumnDimension do
        /// not leak into the list used as across by the other call.
        /// </summary>
        public static DimensionReport DimensionColumns(Document doc, View view, IList<LinkedElementRef> columns, ColumnOptions options, DimensionType dimensionType)
        {
            return RunDimensioning(doc, view, MessageText.ColumnsTitle(), options.OffsetMm, (context, report) =>
            {
                List<GridLine> grids = GetGridLines(doc, view);
                XYZ right = view.RightDirection.Normalize();
                XYZ up = view.UpDirection.Normalize();
                foreach (LinkedElementRef column in columns ?? new List<LinkedElementRef>())
                {
                    if (column == null)
                    {
                        report.Skipped++;
                        continue;
                    }
                    List<DimensionPoint> horizontal = GetFacePoints(view, column, right);
                    List<DimensionPoint> vertical = GetFacePoints(view, column, up);
                    if (horizontal.Count < 2 || vertical.Count < 2)
                    {
                        report.Skipped++;
                        continue;
                    }
                    AddDimension(doc, column, report, () => BuildColumnDimension(context, KeepOuterPoints(horizontal), vertical, right, up, options.HorizontalBelow, grids, options));
                    AddDimension(doc, column, report, () => BuildColumnDimension(context, KeepOuterPoints(vertical), horizontal, up, right, options.VerticalLeft, grids, options));
                }
            }, dimensionType);
        }

        /// <summary>
        /// Can add the closest grid strictly below the column's minimum and the closest strictly
        /// above its maximum, tying the column to the grids on either side. With a zero origin,
        /// ComposePoint simply returns along * position + acrossDirection * line.
        /// </summary>
        private static DimensionBuildResult BuildColumnDimension(DimensionContext context, List<DimensionPoint> measured, List<DimensionPoint> across, XYZ along, XYZ acrossDirection, bool before, List<GridLine> grids, ColumnOptions options)
        {
            // The column extent is read before grids are appended, so the grid search starts from
            // the faces.
            double min = measured.Min(p => p.At), max = measured.Max(p => p.At);
            if (options.ToGrids)
            {
                DimensionPoint? lower = FindNextGrid(grids, along, min, false);
                DimensionPoint? upper = FindNextGrid(grids, along, max, true);
                if (lower.HasValue) measured.Add(lower.Value);
                if (upper.HasValue) measured.Add(upper.Value);
            }
            if (measured.Count < 2) return DimensionBuildResult.Nothing;
            double line = before ? across.Min(p => p.At) - context.Step : across.Max(p => p.At) + context.Step;
            XYZ origin = XYZ.Zero;
            XYZ start = ComposePoint(origin, along, measured.Min(p => p.At), acrossDirection, line);
            XYZ end = ComposePoint(origin, along, measured.Max(p => p.At), acrossDirection, line);
            return DimensionBuilder.Build(context.Doc, context.View, measured, start, end, context.Type, 0, context.Known, context.Built, false);
        }

        /// <summary>
        /// Collects point-located family instances and classifies each by its rotation against the
        /// view axes. Oblique piles are rejected and listed. The rest are grouped by distance, and
        /// each group gets a horizontal and a vertical chain.
        /// </summary>
        public static DimensionReport DimensionPiles(Document doc, View view, IList<LinkedElementRef> piles, PileOptions options, DimensionType dimensionType)
        {
            return RunDimensioning(doc, view, MessageText.PilesTitle(), options.OffsetMm, (context, report) =>
            {
                List<GridLine> grids = GetGridLines(doc, view);
                XYZ right = view.RightDirection.Normalize();
                XYZ up = view.UpDirection.Normalize();
                List<KeyValuePair<LinkedElementRef, XYZ>> points = new List<KeyValuePair<LinkedElementRef, XYZ>>();
                // Orientation is keyed by the pile's Key. BuildPileGroupDimension looks it up
                // again to choose a reference plane.
                Dictionary<string, LayoutOrientation> axes = new Dictionary<string, LayoutOrientation>();
                List<string> oblique = new List<string>();
                foreach (LinkedElementRef pile in piles ?? new List<LinkedElementRef>())
                {
                    LocationPoint location = pile?.Element.Location as LocationPoint;
                    if (location == null || !(pile.Element is FamilyInstance))
                    {
                        report.Skipped++;
                        continue;
                    }
                    LayoutOrientation orientation = GetOrientation(pile, right, up);
                    if (orientation == LayoutOrientation.Oblique)
                    {
                        report.Oblique++;
                        oblique.Add(DescribeElement(pile));
                        continue;
                    }
                    axes[pile.Key] = orientation;
                    // The location point is converted to host coordinates, and flattened for piles
                    // in a link, so every pile is compared in one coordinate space.
                    XYZ point = pile.ToHostPoint(location.Point);
                    if (pile.InLink) point = PlanarFaceQueries.FlattenToLevelElevation(view, point);
                    points.Add(new KeyValuePair<LinkedElementRef, XYZ>(pile, point));
                }
                if (oblique.Count > 0)
                {
                    // The message names at most the first 10 oblique piles and adds an ellipsis
                    // when there are more.
                    report.Failures.Add(MessageText.ObliquePilesPrefix() + string.Join(MessageText.ListSeparator(), oblique.Take(10)) + (oblique.Count > 10 ? MessageText.Ellipsis() : string.Empty) + MessageText.ListSuffix());
                }
                // The group distance is converted from mm to feet. ToEvery picks the stricter rule
                // for joining a group.
                foreach (List<KeyValuePair<LinkedElementRef, XYZ>> group in GroupByDistance(points, options.GroupDistanceMm * MmToFeet, options.ToEvery))
                {
                    AddDimension(doc, group[0].Key, report, () => BuildPileGroupDimension(context, group, right, up, axes, true, options.HorizontalBelow, grids, options, report));
                    AddDimension(doc, group[0].Key, report, () => BuildPileGroupDimension(context, group, up, right, axes, false, options.VerticalLeft, grids, options, report));
                }
            }, dimensionType);
        }

        /// <summary>
        /// Maps the hand and facing vectors into host coordinates and passes their dot products
        /// with the view axes to AxisSolver.Classify. A null vector or any exception falls back to
        /// LeftRight.
        /// </summary>
        private static LayoutOrientation GetOrientation(LinkedElementRef target, XYZ right, XYZ up)
        {
            try
            {
                FamilyInstance instance = (FamilyInstance)target.Element;
                XYZ hand = target.ToHostVector(instance.HandOrientation);
                XYZ facing = target.ToHostVector(instance.FacingOrientation);
                return hand == null || facing == null ? LayoutOrientation.LeftRight : AxisSolver.Classify(hand.DotProduct(right), hand.DotProduct(up), facing.DotProduct(right), facing.DotProduct(up), 1, 0);
            }
            catch { return LayoutOrientation.LeftRight; }
        }

        /// <summary>
        /// The reference must belong to the expected element. It must also survive a round trip
        /// through its stable string form in the same document, and parse back to that element. An
        /// empty string or any exception gives false.
        /// </summary>
        private static bool IsStableReferenceOf(Document doc, Reference reference, ElementId expectedId)
        {
            if (reference == null || doc == null) return false;
            try
            {
                if (reference.ElementId != expectedId) return false;
                string text = reference.ConvertToStableRepresentation(doc);
                if (string.IsNullOrEmpty(text)) return false;
                Reference parsed = Reference.ParseFromStableRepresentation(doc, text);
                return parsed != null && parsed.ElementId == expectedId;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves the owning element from the reference itself, then applies the same round-trip
        /// check against that element's id.
        /// </summary>
        private static bool IsStableReference(Document doc, Reference reference)
        {
            if (reference == null || doc == null) return false;
            try
            {
                Element host = doc.GetElement(reference);
                return host != null && IsStableReferenceOf(doc, reference, host.Id);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gives the name and element id text for messages, or a generic label when the target is
        /// null or reading it throws.
        /// </summary>
        private static string DescribeElement(LinkedElementRef target)
        {
            if (target == null) return MessageText.UnnamedElement();
            try { return target.Name + MessageText.IdSeparator() + ElementIdConverter.ToText(target.Element.Id); }
            catch { return MessageText.UnnamedElement(); }
        }

        /// <summary>
        /// Greedy, order-dependent grouping. Each point joins the first existing group it qualifies
        /// for, and groups are never merged afterwards. With toEvery, the point must be within
        /// distance of every member. Otherwise one member within distance is enough. Distances are
        /// in 3D. For example, with distance 3 and points at x = 0, 2, 4: the any-member rule gives
        /// one group. The every-member rule gives {0, 2} and {4}, because 4 is 4 ft from 0.
        /// </summary>
        private static List<List<KeyValuePair<LinkedElementRef, XYZ>>> GroupByDistance(List<KeyValuePair<LinkedElementRef, XYZ>> points, double distance, bool toEvery)
        {
            List<List<KeyValuePair<LinkedElementRef, XYZ>>> groups = new List<List<KeyValuePair<LinkedElementRef, XYZ>>>();
            foreach (var point in points)
            {
                List<KeyValuePair<LinkedElementRef, XYZ>> target = null;
                foreach (var group in groups)
                {
                    var matched = toEvery ? group.All(row => row.Value.DistanceTo(point.Value) <= distance) : group.Any(row => row.Value.DistanceTo(point.Value) <= distance);
                    if (matched)
                    {
                        target = group;
                        break;
                    }
                }
                if (target == null)
                {
                    target = new List<KeyValuePair<LinkedElementRef, XYZ>>();
                    groups.Add(target);
                }
                target.Add(point);
            }
            return groups;
        }

        /// <summary>
        /// Picks each pile's centre reference plane from its classified orientation. On the primary
        /// (horizontal) chain, LeftRight piles use CenterLeftRight and FrontBack piles use
        /// CenterFrontBack. On the secondary chain the choice is reversed, so rotated piles still
        /// contribute the plane that crosses the measured axis.
        /// </summary>
        private static DimensionBuildResult BuildPileGroupDimension(DimensionContext context, List<KeyValuePair<LinkedElementRef, XYZ>> group, XYZ along, XYZ across, Dictionary<string, LayoutOrientation> axes, bool primary, bool before, List<GridLine> grids, PileOptions options, DimensionReport report)
        {
            List<DimensionPoint> points = new List<DimensionPoint>();
            foreach (KeyValuePair<LinkedElementRef, XYZ> row in group)
            {
                LayoutOrientation side;
                if (!axes.TryGetValue(row.Key.Key, out side)) continue;
                bool wanted = primary ? side == LayoutOrientation.LeftRight : side == LayoutOrientation.FrontBack;
                var type = wanted ? FamilyInstanceReferenceType.CenterLeftRight : FamilyInstanceReferenceType.CenterFrontBack;
                Reference fallback = null;
                try
                {
                    var refs = ((FamilyInstance)row.Key.Element).GetReferences(type);
                    if (refs != null && refs.Count > 0) fallback = refs[0];
                }
                catch { }
                // Only the first reference of the wanted type is tried. It must pass the stable
                // round trip in the pile's own document before it is converted with
                // ToLinkReference. When it fails, the message names the plane that was expected.
                Reference reference = IsStableReferenceOf(row.Key.Document, fallback, row.Key.Element.Id) ? row.Key.ToLinkReference(fallback) : null;
                if (reference == null)
                {
                    report.Failures.Add(MessageText.SkippedPrefix() + DescribeElement(row.Key) + MessageText.MissingReferenceText() + (wanted ? MessageText.LeftRightReference() : MessageText.FrontBackReference()) + MessageText.ReferenceSuffix());
                    continue;
                }
                // The position comes from the pile's location point, not from the reference plane
                // geometry.
                points.Add(new DimensionPoint { Reference = reference, At = row.Value.DotProduct(along) });
            }
            // Grids are added only when at least one pile produced a point.
            if (options.ToGrids && points.Count > 0)
            {
                var low = points.Min(p => p.At);
                var high = points.Max(p => p.At);
                DimensionPoint? first = FindNextGrid(grids, along, low, false), last = FindNextGrid(grids, along, high, true);
                if (first.HasValue) points.Add(first.Value);
                if (last.HasValue) points.Add(last.Value);
            }
            if (points.Count < 2) return DimensionBuildResult.Nothing;
            // The line is placed one Step beyond the outermost pile location points across the
            // group. The first pile's point supplies the remaining coordinate.
            double line = before ? group.Min(row => row.Value.DotProduct(across)) - context.Step : group.Max(row => row.Value.DotProduct(across)) + context.Step;
            var anchor = group[0].Value;
            var start = ComposePoint(anchor, along, points.Min(p => p.At), across, line);
            var end = ComposePoint(anchor, along, points.Max(p => p.At), across, line);
            return DimensionBuilder.Build(context.Doc, context.View, points, start, end, context.Type, 0, context.Known, context.Built, false);
        }

        /// <summary>
        /// Only AreaReinforcement elements are accepted. Each one is measured between its boundary
        /// lines along both view axes. Those without two usable lines in both directions are
        /// skipped, with a message that says whether they are in a link or in the host.
        /// </summary>
        public static DimensionReport DimensionAreas(Document doc, View view, IList<LinkedElementRef> areas, AreaOptions options, DimensionType dimensionType)
        {
            return RunDimensioning(doc, view, MessageText.AreasTitle(), options.OffsetMm, (context, report) =>
            {
                List<GridLine> grids = GetGridLines(doc, view);
                XYZ right = view.RightDirection.Normalize();
                XYZ up = view.UpDirection.Normalize();
                foreach (LinkedElementRef area in areas ?? new List<LinkedElementRef>())
                {
                    if (!(area?.Element is AreaReinforcement))
                    {
                        report.Skipped++;
                        continue;
                    }
                    // Measuring along right uses boundary lines running along up, which are the
                    // lines that cross the measured axis. The second call does the opposite.
                    List<DimensionPoint> horizontal = GetAreaBoundaryPoints(area, right, up);
                    List<DimensionPoint> vertical = GetAreaBoundaryPoints(area, up, right);
                    if (horizontal.Count < 2 || vertical.Count < 2)
                    {
                        report.Skipped++;
                        report.Failures.Add(MessageText.AreaSkippedPrefix() + DescribeElement(area) + (area.InLink ? MessageText.InLinkSuffix() : MessageText.InHostSuffix()));
                        continue;
                    }
                    AddDimension(doc, area, report, () => BuildAreaDimension(context, horizontal, vertical, right, up, options.HorizontalBelow, grids, options));
                    AddDimension(doc, area, report, () => BuildAreaDimension(context, vertical, horizontal, up, right, options.VerticalLeft, grids, options));
                }
            }, dimensionType);
        }

        /// <summary>
        /// Walks the boundary curve ids in the area's own document. Only straight lines are used,
        /// and their host-space direction must be parallel to lineDirection within AxisTolerance.
        /// Each line's reference must be stable and convertible with ToLinkReference. A failure on
        /// any curve skips that curve only.
        /// </summary>
        private static List<DimensionPoint> GetAreaBoundaryPoints(LinkedElementRef area, XYZ along, XYZ lineDirection)
        {
            List<DimensionPoint> points = new List<DimensionPoint>();
            Document document = area.Document;
            IList<ElementId> curveIds;
            try { curveIds = ((AreaReinforcement)area.Element).GetBoundaryCurveIds(); }
            catch { return points; }
            if (curveIds == null) return points;
            foreach (ElementId id in curveIds)
            {
                Line line;
                try
                {
                    var curveElement = document.GetElement(id) as CurveElement;
                    line = curveElement?.GeometryCurve as Line;
                }
                catch { continue; }
                if (line == null) continue;
                var direction = area.ToHostVector(line.Direction);
                if (direction == null || Math.Abs(direction.Normalize().DotProduct(lineDirection)) < AxisTolerance) continue;
                Reference stable;
                try { stable = line.Reference; }
                catch { continue; }
                if (!IsStableReference(document, stable)) continue;
                Reference reference = area.ToLinkReference(stable);
                if (reference == null) continue;
                // Since the line is parallel to lineDirection and along is perpendicular to it,
                // both endpoints project to the same position, so the first endpoint is enough.
                points.Add(new DimensionPoint { Reference = reference, At = area.ToHostPoint(line.GetEndPoint(0)).DotProduct(along) });
            }
            return points;
        }

        /// <summary>
        /// Same grid rule as floors: crossing grids within the extent, with a 1e-6 ft tolerance.
        /// All boundary points are kept, the merge distance is 0 and the origin is zero.
        /// </summary>
        private static DimensionBuildResult BuildAreaDimension(DimensionContext context, List<DimensionPoint> measured, List<DimensionPoint> across, XYZ along, XYZ acrossDirection, bool before, List<GridLine> grids, AreaOptions options)
        {
            List<DimensionPoint> chain = new List<DimensionPoint>(measured);
            if (options.ToGrids)
            {
                double min = measured.Min(p => p.At), max = measured.Max(p => p.At);
                foreach (GridLine grid in grids)
                {
                    if (Math.Abs(grid.Direction.DotProduct(along)) > 0.01) continue;
                    double gridAlong = grid.Origin.DotProduct(along);
                    if (gridAlong < min - 1e-06 || gridAlong > max + 1e-06) continue;
                    chain.Add(new DimensionPoint { Reference = grid.Reference, At = gridAlong });
                }
            }
            if (chain.Count < 2) return DimensionBuildResult.Nothing;
            double line = before ? across.Min(p => p.At) - context.Step : across.Max(p => p.At) + context.Step;
            var start = ComposePoint(XYZ.Zero, along, chain.Min(p => p.At), acrossDirection, line);
            var end = ComposePoint(XYZ.Zero, along, chain.Max(p => p.At), acrossDirection, line);
            return DimensionBuilder.Build(context.Doc, context.View, chain, start, end, context.Type, 0, context.Known, context.Built, false);
        }

        private static bool IsAlignedWithView(View view, XYZ direction)
        {
            var right = view.RightDirection.Normalize();
            var up = view.UpDirection.Normalize();
            // True when the direction lies within about 0.8 degrees of either view axis, in either
            // sense.
            return Math.Abs(direction.DotProduct(right)) > AxisTolerance || Math.Abs(direction.DotProduct(up)) > AxisTolerance;
        }

        private static XYZ ChooseOffsetDirection(View view, XYZ direction, bool below, bool left)
        {
            var right = view.RightDirection.Normalize();
            var up = view.UpDirection.Normalize();
            // When the direction is closer to horizontal (ties count as horizontal), the offset
            // runs along up, negated for below. Otherwise it runs along right, negated for left.
            // For example, (0.7, 0.714) is closer to up, so the offset goes left or right.
            if (Math.Abs(direction.DotProduct(right)) >= Math.Abs(direction.DotProduct(up))) return below ? up.Negate() : up;
            return left ? right.Negate() : right;
        }

        /// <summary>
        /// Each face's position is its origin projected on the direction. Exceptions are swallowed,
        /// so points gathered before a failure are still returned.
        /// </summary>
        private static List<DimensionPoint> GetFacePoints(View view, LinkedElementRef target, XYZ direction)
        {
            List<DimensionPoint> points = new List<DimensionPoint>();
            if (target == null) return points;
            try
            {
                foreach (FaceAnchor face in PlanarFaceQueries.EnumerateFacesAlongDirection(target, view, direction)) points.Add(new DimensionPoint { Reference = face.Reference, At = face.Origin.DotProduct(direction) });
            }
            catch { }
            return points;
        }

        private static List<DimensionPoint> KeepOuterPoints(List<DimensionPoint> points)
        {
            // Lists of two or fewer points are copied unchanged. Otherwise the lowest and highest
            // positions are kept. OrderBy is stable, so among equal positions the first one in
            // input order is kept.
            if (points.Count <= 2) return new List<DimensionPoint>(points);
            var ordered = points.OrderBy(p => p.At).ToList();
            return new List<DimensionPoint> { ordered[0], ordered[ordered.Count - 1] };
        }

        private static List<GridLine> GetGridLines(Document doc, View view)
        {
            // Collects grids afresh on each call. The entry points call this once per run.
            return GridDimensioner.CollectGridsInView(doc, view).Lines;
        }

        /// <summary>
        /// Keeps grids parallel to direction within AxisTolerance, in either sense, and picks the
        /// one closest to point along measureAxis. The comparison is strict, so the first of
        /// several equally close grids wins.
        /// </summary>
        private static DimensionPoint? FindNearestParallelGrid(List<GridLine> grids, XYZ direction, XYZ measureAxis, XYZ point)
        {
            GridLine nearest = null; double best = double.MaxValue;
            foreach (GridLine grid in grids)
            {
                if (Math.Abs(grid.Direction.DotProduct(direction)) < AxisTolerance) continue;
                var distance = Math.Abs(grid.Origin.DotProduct(measureAxis) - point.DotProduct(measureAxis));
                if (distance >= best) continue;
                nearest = grid; best = distance;
            }
            return nearest == null ? default(DimensionPoint?) : new DimensionPoint { Reference = nearest.Reference, At = nearest.Origin.DotProduct(measureAxis) };
        }

        /// <summary>
        /// Considers grids nearly perpendicular to along (dot product at most 0.01), strictly after
        /// or strictly before the position, and returns the nearest. For example, with grids at 0,
        /// 6 and 12 and position 7, after gives 12 and before gives 6. A grid exactly at the
        /// position is never chosen.
        /// </summary>
        private static DimensionPoint? FindNextGrid(List<GridLine> grids, XYZ along, double position, bool after)
        {
            GridLine nearest = null; double best = double.MaxValue;
            foreach (GridLine grid in grids)
            {
                if (Math.Abs(grid.Direction.DotProduct(along)) > 0.01) continue;
                var gridAlong = grid.Origin.DotProduct(along);
                if (after && gridAlong <= position) continue;
                if (!after && gridAlong >= position) continue;
                var distance = Math.Abs(gridAlong - position);
                if (distance >= best) continue;
                nearest = grid; best = distance;
            }
            return nearest == null ? default(DimensionPoint?) : new DimensionPoint { Reference = nearest.Reference, At = nearest.Origin.DotProduct(along) };
        }

        private static XYZ ComposePoint(XYZ origin, XYZ along, double alongValue, XYZ across, double acrossValue)
        {
            // Replaces the origin's components along along and across with the given values and
            // keeps its component on the third axis. This holds when along and across are
            // orthogonal unit vectors. For example, origin (3, 4, 10) with X and Y values 1 and 2
            // gives (1, 2, 10).
            return origin + along * (alongValue - origin.DotProduct(along)) + across * (acrossValue - origin.DotProduct(across));
        }

        /// <summary>
        /// Returns the first endpoint of a curve location in host coordinates, flattened for linked
        /// elements. Returns null when there is no curve location or when any call throws.
        /// </summary>
        private static XYZ GetStartPoint(View view, LinkedElementRef target)
        {
            try
            {
                LocationCurve location = target.Element.Location as LocationCurve;
                if (location == null || location.Curve == null) return null;
                var point = target.ToHostPoint(location.Curve.GetEndPoint(0));
                return target.InLink ? PlanarFaceQueries.FlattenToLevelElevation(view, point) : point;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Running tally shared by one run. Chains and Duplicates come from the builders, and the
        /// other counters from the filters.
        /// </summary>
        public class DimensionReport
        {
            public int Chains { get; set; }
            public int Duplicates { get; set; }
            public int Skipped { get; set; }
            public int Oblique { get; set; }
            public int NotCut { get; set; }
            public List<string> Failures { get; } = new List<string>();

            /// <summary>
            /// The chain count is always shown. Duplicates, oblique, not cut and skipped follow in
            /// that order, each only when above zero. Failures are not included.
            /// </summary>
            public string Summary
            {
                get
                {
                    string text = MessageText.ChainsLabel() + Chains.ToString();
                    List<string> parts = new List<string>();
                    if (Duplicates > 0) parts.Add(MessageText.DuplicatesLabel() + Duplicates.ToString());
                    if (Oblique > 0) parts.Add(MessageText.ObliqueLabel() + Oblique.ToString());
                    if (NotCut > 0) parts.Add(MessageText.NotCutLabel() + NotCut.ToString());
                    if (Skipped > 0) parts.Add(MessageText.SkippedLabel() + Skipped.ToString());
                    if (parts.Count > 0) text += MessageText.DetailsSeparator() + string.Join(MessageText.ListSeparator(), parts);
                    return text;
                }
            }

            /// <summary>
            /// Adds every counter and appends the failures, so several runs can report as one.
            /// </summary>
            public void MergeReport(DimensionReport other)
            {
                Chains += other.Chains;
                Duplicates += other.Duplicates;
                Skipped += other.Skipped;
                Oblique += other.Oblique;
                NotCut += other.NotCut;
                Failures.AddRange(other.Failures);
            }
        }

        /// <summary>
        /// Per-run values handed to each chain builder. Known and Built are passed through
        /// unchanged to DimensionBuilder.Build, and Step is the spacing between geometry and the
        /// dimension line.
        /// </summary>
        private class DimensionContext
        {
            public Document Doc;
            public View View;
            public DimensionType Type;
            public DimensionStyles.DimensionStyle Known;
            public List<Dimension> Built;
            public double Step;
        }
    }
}
