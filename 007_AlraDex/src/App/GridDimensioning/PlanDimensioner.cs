/*
 * Builds Revit plan dimension chains for exterior walls with grids, single walls, floors, columns,
 * piles and area reinforcement. Every builder turns geometry into entries: a reference plus its
 * coordinate (At) along a unit measuring direction. Faces, family-instance centre references or
 * boundary lines supply these entries, and matching grid lines can be added before
 * DimensionChain.Create places the chain. All At values are dot products with the same unit
 * vectors, so element entries and grid positions compare directly. Apart from the exterior path,
 * each public method hands RunBlock a lambda that collects grids once, shares them across that
 * block's chains, wraps each chain in AddChain and tallies counts in a DimensionResult.
 */
namespace App.GridDimensioning
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;

    public static partial class PlanDimensioner
    {
        /// <summary>
        /// Millimetre-to-foot factor (1/304.8) that turns millimetre settings into Revit internal
        /// length units; for example, 200 mm becomes about 0.656 ft.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;
        private const double AxisTolerance = 0.9999;

        /// <summary>
        ///     Creates the exterior wall and grid chains for the given plan <paramref name="view" />.
        /// </summary>
        public static DimensionResult BuildExteriorWallDimensions(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View view, IList<Autodesk.Revit.DB.Wall> walls, AlraDex.Dimensions.PlanDimSettings.FloorPlanSettings settings, Autodesk.Revit.DB.DimensionType type) {
            DimensionResult result = new DimensionResult();
            // A missing document, view or settings object returns an empty result with every
            // counter at zero, and no walls or grids are read.
            if (doc == null || view == null || settings == null) {
                return result;
            }
            // Walls rejected by the thickness, type-name or material filters are already counted
            // in result.Skipped at this point, before any chain is attempted.
            List<Wall> kept = FilterWalls(doc, walls, settings, result);
            if (kept.Count > 0) {
                // WallDimensioner2 receives only the filtered walls with the exterior side, the
                // openings flag and the millimetre offset. Its curved, unsupported and empty
                // counts are all folded into Skipped below, so Summary cannot tell them apart.
                // This path never raises Oblique.
                WallDimensioner2.DimensionSummary summary = WallDimensioner2.CreateDimensions(doc, view, kept, WallSide.Exterior, settings.DimOpenings, settings.OffsetMm, type, false);
                result.Chains += summary.Chains;
                result.Duplicates += summary.Duplicates;
                result.Skipped += summary.Curved + summary.Unsupported + summary.Empty;
                result.Failures.AddRange(summary.Failures);
            }
            // Grid chains do not depend on the wall filter: they are attempted even when every
            // wall was rejected, but only when the view holds at least two grid lines.
            if (settings.DimGrids) {
                GridDimensioner.GridSelection selection = GridDimensioner.CollectGridsInView(doc, view);
                if (selection.Lines.Count >= 2) {
                    GridDimensioner.GridReport report = GridDimensioner.CreateGridDimensions(doc, view, selection, settings.OffsetMm, type);
                    result.Chains += report.Chains;
                    result.Duplicates += report.Duplicates;
                    result.Failures.AddRange(report.Failures);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the walls that pass every filter, in input order, and adds one to result.Skipped
        /// for each rejected non-null wall. Null walls and a null list are ignored without being
        /// counted.
        /// </summary>
        private static List<Wall> FilterWalls(Autodesk.Revit.DB.Document doc, IList<Autodesk.Revit.DB.Wall> walls, AlraDex.Dimensions.PlanDimSettings.FloorPlanSettings settings, DimensionResult result) {
            List<Wall> kept = new List<Wall>();
            foreach (Wall wall in walls ?? new List<Wall>()) {
                if (wall == null) {
                    continue;
                }
                double width;
                // If reading Width throws, the width counts as 0. The wall is then rejected
                // whenever MinThicknessMm is positive and kept when it is zero or less.
                try {
                    width = wall.Width;
                } catch {
                    width = 0.0;
                }
                // The millimetre minimum is converted to feet before the comparison. With
                // MinThicknessMm at 100 the limit is about 0.328 ft, so a 0.25 ft (about 76 mm)
                // wall is skipped.
                if (width < settings.MinThicknessMm * MmToFeet) {
                    result.Skipped++;
                } else if (ContainsText(settings.ExcludeTypeText, GetWallTypeName(wall)) || ContainsText(settings.ExcludeMaterialText, GetStructuralMaterialName(doc, wall))) {
                    result.Skipped++;
                } else {
                    kept.Add(wall);
                }
            }
            return kept;
        }

        /// <summary>
        /// A blank pattern never matches, which turns that exclusion off, and empty text never
        /// matches either. The pattern is trimmed but the text is not, and case is ignored under
        /// the current culture, so the pattern " brick " matches "Exterior - Brick 300".
        /// </summary>
        private static bool ContainsText(string pattern, string text) {
            return !string.IsNullOrWhiteSpace(pattern) && !string.IsNullOrEmpty(text) && text.IndexOf(pattern.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Any failure while reading the type gives an empty name, which ContainsText treats as no
        /// match, so the wall is not excluded by type.
        /// </summary>
        private static string GetWallTypeName(Wall wall) {
            try {
                return wall.WallType != null ? wall.WallType.Name : string.Empty;
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the name of the first Structure-function layer whose material id resolves to a
        /// Material; layers whose material does not resolve are passed over. No compound structure,
        /// no such layer, or any exception gives an empty string, which excludes nothing.
        /// </summary>
        private static string GetStructuralMaterialName(Autodesk.Revit.DB.Document doc, Wall wall) {
            try {
                CompoundStructure structure = wall.WallType != null ? wall.WallType.GetCompoundStructure() : null;
                if (structure == null) {
                    return string.Empty;
                }
                foreach (CompoundStructureLayer layer in structure.GetLayers()) {
                    if (layer.Function == MaterialFunctionAssignment.Structure) {
                        Material material = doc.GetElement(layer.MaterialId) as Material;
                        if (material != null) {
                            return material.Name;
                        }
                    }
                }
            } catch {
            }
            return string.Empty;
        }

        public static DimensionResult BuildWallDimensions(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View view, IList<Autodesk.Revit.DB.Wall> walls, AlraDex.Dimensions.PlanDimSettings.WallSettings settings, Autodesk.Revit.DB.DimensionType type) {
            return RunBlock(doc, view, Resources.StringTable.GetString288(), settings.OffsetMm, (context, result) => {
                // Grid lines are collected once here and shared by every wall's chains. Each
                // valid, view-aligned wall can yield up to two chains: one across its thickness
                // and one along its length.
                List<GridDimensioner.GridLine> grids = GetGridLines(doc, view);
                foreach (Wall wall in walls ?? new List<Wall>()) {
                    // Any non-null description from DescribeWallIssue counts the wall as skipped,
                    // with no chain.
                    if (WallDimensioner2.DescribeWallIssue(wall) != null) {
                        result.Skipped++;
                        continue;
                    }
                    // These casts are unchecked: a wall reaching this line must have a
                    // LocationCurve whose curve is a straight Line, or the next line dereferences
                    // null.
                    Autodesk.Revit.DB.Line line = (wall.Location as LocationCurve).Curve as Autodesk.Revit.DB.Line;
                    Autodesk.Revit.DB.XYZ along = line.Direction.Normalize();
                    // Walls more than about 0.81 degrees off the view's right or up direction
                    // (cosine 0.9999) are counted as Oblique rather than Skipped and get no
                    // chains.
                    if (!IsAlignedWithView(view, along)) {
                        result.Oblique++;
                        continue;
                    }
                    Autodesk.Revit.DB.XYZ normal = WallDimensioner2.GetWallNormal(wall, along);
                    if (normal == null) {
                        result.Skipped++;
                        continue;
                    }
                    // Midpoint of the location line; both chain builders anchor their lines on it.
                    Autodesk.Revit.DB.XYZ mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) / 2.0;
                    double width;
                    // A width that cannot be read falls back to 0, which shortens the cross
                    // chain's reach and the half-width passed for the face offset.
                    try {
                        width = wall.Width;
                    } catch {
                        width = 0.0;
                    }
                    // The Cross and Longitudinal flags are independent; each enabled chain goes
                    // through its own AddChain call, so one failing does not stop the other.
                    if (settings.Cross) {
                        AddChain(doc, wall, result, () => CreateCrossWallChain(context, wall, line, along, normal, mid, width, grids, settings));
                    }
                    if (settings.Longitudinal) {
                        AddChain(doc, wall, result, () => CreateLongitudinalWallChain(context, wall, line, along, normal, mid, width, grids, settings));
                    }
                }
            }, type);
        }

        private static DimensionChain.Result CreateCrossWallChain(DimensionContext context, Autodesk.Revit.DB.Wall wall, Autodesk.Revit.DB.Line line, Autodesk.Revit.DB.XYZ along, Autodesk.Revit.DB.XYZ normal, Autodesk.Revit.DB.XYZ mid, double width, List<GridDimensioner.GridLine> grids, AlraDex.Dimensions.PlanDimSettings.WallSettings settings) {
            // Measures along the wall normal, using the faces found for that direction. With
            // CrossToGrid, the nearest grid running parallel to the wall is also added, its
            // position likewise taken along the normal.
            List<DimensionChain.Entry> entries = GetFaceEntries(context.Doc, context.View, wall, normal);
            if (settings.CrossToGrid) {
                DimensionChain.Entry? gridEntry = FindNearestParallelGrid(grids, along, normal, mid);
                if (gridEntry.HasValue) {
                    entries.Add(gridEntry.Value);
                }
            }
            // Fewer than two references cannot form a dimension, so Nothing is returned.
            if (entries.Count < 2) {
                return DimensionChain.Result.Nothing;
            }
            // The line runs along the normal, centred on the midpoint and reaching width plus two
            // steps each way. With a width of 0.984 ft (300 mm) and a Step of 0.5 ft, reach is
            // 1.984 ft and the line is 3.968 ft long.
            double reach = width + 2.0 * context.Step;
            Autodesk.Revit.DB.XYZ start = mid - normal * reach;
            Autodesk.Revit.DB.XYZ end = mid + normal * reach;
            return DimensionChain.Create(context.Doc, context.View, entries, start, end, context.Type, 0.0, context.Known, context.Built);
        }

        private static DimensionChain.Result CreateLongitudinalWallChain(DimensionContext context, Autodesk.Revit.DB.Wall wall, Autodesk.Revit.DB.Line line, Autodesk.Revit.DB.XYZ along, Autodesk.Revit.DB.XYZ normal, Autodesk.Revit.DB.XYZ mid, double width, List<GridDimensioner.GridLine> grids, AlraDex.Dimensions.PlanDimSettings.WallSettings settings) {
            // Measures along the wall direction using the faces found for it. When Openings is on,
            // references from GetInsertReferences are added too, but only those that resolve to
            // planar faces.
            List<DimensionChain.Entry> entries = GetFaceEntries(context.Doc, context.View, wall, along);
            if (settings.Openings) {
                foreach (Reference insertReference in WallDimensioner2.GetInsertReferences(context.Doc, context.View, wall, along)) {
                    AddFaceEntry(context.Doc, entries, insertReference, along);
                }
            }
            if (settings.LongitudinalToGrid) {
                // The arguments are swapped relative to the cross chain: grids parallel to the
                // wall's normal, which cross the wall, qualify. The nearest one is measured along
                // the wall from the midpoint.
                DimensionChain.Entry? gridEntry = FindNearestParallelGrid(grids, normal, along, mid);
                if (gridEntry.HasValue) {
                    entries.Add(gridEntry.Value);
                }
            }
            if (entries.Count < 2) {
                return DimensionChain.Result.Nothing;
            }
            // Walls closer to horizontal are offset up, or down when HorizontalBelow is set; walls
            // closer to vertical are offset right, or left when VerticalLeft is set.
            Autodesk.Revit.DB.XYZ offsetDirection = GetOffsetDirection(context.View, along, settings.HorizontalBelow, settings.VerticalLeft);
            double faceOffset = WallDimensioner2.GetFaceOffset(wall, context.View, offsetDirection, mid, width / 2.0);
            // The line sits one Step beyond the face offset WallDimensioner2 returns for that side
            // of the midpoint.
            Autodesk.Revit.DB.XYZ shift = offsetDirection * (faceOffset + context.Step);
            double first = entries.Min((DimensionChain.Entry entry) => entry.At);
            double last = entries.Max((DimensionChain.Entry entry) => entry.At);
            // The outermost entry positions are moved onto the shifted line through the midpoint.
            // If mid·along is 10, first is 5 and last is 18, start is mid+shift−5·along and end is
            // mid+shift+8·along.
            Autodesk.Revit.DB.XYZ start = mid + shift + along * (first - mid.DotProduct(along));
            Autodesk.Revit.DB.XYZ end = mid + shift + along * (last - mid.DotProduct(along));
            return DimensionChain.Create(context.Doc, context.View, entries, start, end, context.Type, 0.0, context.Known, context.Built);
        }

        public static DimensionResult BuildFloorDimensions(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View view, IList<Autodesk.Revit.DB.Floor> floors, AlraDex.Dimensions.PlanDimSettings.FloorSettings settings, Autodesk.Revit.DB.DimensionType type) {
            return RunBlock(doc, view, Resources.StringTable.GetString289(), settings.OffsetMm, (context, result) => {
                // For each floor, faces are gathered along the view's right and up directions. A
                // floor with fewer than two faces in either direction is counted once as skipped.
                // Otherwise it gets a horizontal chain placed by HorizontalBelow and a vertical
                // chain placed by VerticalLeft.
                List<GridDimensioner.GridLine> grids = GetGridLines(doc, view);
                Autodesk.Revit.DB.XYZ right = view.RightDirection.Normalize();
                Autodesk.Revit.DB.XYZ up = view.UpDirection.Normalize();
                foreach (Floor floor in floors ?? new List<Floor>()) {
                    if (floor == null) {
                        result.Skipped++;
                        continue;
                    }
                    List<DimensionChain.Entry> horizontal = GetFaceEntries(doc, view, floor, right);
                    List<DimensionChain.Entry> vertical = GetFaceEntries(doc, view, floor, up);
                    if (horizontal.Count < 2 || vertical.Count < 2) {
                        result.Skipped++;
                    } else {
                        // The first list is the one measured and the second only fixes where the
                        // line sits; the second call swaps the two.
                        AddChain(doc, floor, result, () => CreateFloorChain(context, floor, horizontal, vertical, right, up, settings.HorizontalBelow, grids, settings));
                        AddChain(doc, floor, result, () => CreateFloorChain(context, floor, vertical, horizontal, up, right, settings.VerticalLeft, grids, settings));
                    }
                }
            }, type);
        }

        private static DimensionChain.Result CreateFloorChain(DimensionContext context, Autodesk.Revit.DB.Element element, List<DimensionChain.Entry> measured, List<DimensionChain.Entry> across, Autodesk.Revit.DB.XYZ direction, Autodesk.Revit.DB.XYZ crossDirection, bool below, List<GridDimensioner.GridLine> grids, AlraDex.Dimensions.PlanDimSettings.FloorSettings settings) {
            // The copy keeps added grids out of the lists the sibling chain still reads.
            List<DimensionChain.Entry> entries = new List<DimensionChain.Entry>(measured);
            // Without Openings only the two outermost faces remain, so inner edges are not
            // dimensioned.
            if (!settings.Openings) {
                entries = KeepOuterEntries(measured);
            }
            if (settings.ToGrids) {
                // The grid range comes from all measured faces, not the reduced list, so with two
                // entries it is the same span.
                double low = measured.Min((DimensionChain.Entry entry) => entry.At);
                double high = measured.Max((DimensionChain.Entry entry) => entry.At);
                foreach (GridDimensioner.GridLine grid in grids) {
                    // Only grids perpendicular to the measuring direction (|cos| ≤ 0.01) qualify,
                    // and only those lying within the face range with a 1e-6 ft tolerance. For
                    // faces at 0 and 20, grids at 0, 8 and 20 are added but one at 25 is not.
                    if (!(Math.Abs(grid.Direction.DotProduct(direction)) > 0.01)) {
                        double at = grid.Origin.DotProduct(direction);
                        if (!(at < low - 1E-06) && !(at > high + 1E-06)) {
                            entries.Add(new DimensionChain.Entry {
                                Reference = grid.Reference,
                                At = at
                            });
                        }
                    }
                }
            }
            if (entries.Count < 2) {
                return DimensionChain.Result.Nothing;
            }
            // The line lies one Step outside the faces in the cross direction: below their minimum
            // when below is true, above their maximum otherwise.
            double linePosition = (below ? (across.Min((DimensionChain.Entry entry) => entry.At) - context.Step) : (across.Max((DimensionChain.Entry entry) => entry.At) + context.Step));
            // The origin supplies only the component outside the direction/crossDirection plane
            // (see ProjectPoint). An element without a location curve uses Zero.
            Autodesk.Revit.DB.XYZ origin = GetLocationStart(context.Doc, element) ?? Autodesk.Revit.DB.XYZ.Zero;
            double first = entries.Min((DimensionChain.Entry entry) => entry.At);
            double last = entries.Max((DimensionChain.Entry entry) => entry.At);
            Autodesk.Revit.DB.XYZ start = ProjectPoint(origin, direction, first, crossDirection, linePosition);
            Autodesk.Revit.DB.XYZ end = ProjectPoint(origin, direction, last, crossDirection, linePosition);
            return DimensionChain.Create(context.Doc, context.View, entries, start, end, context.Type, 0.0, context.Known, context.Built);
        }

        public static DimensionResult BuildColumnDimensions(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View view, IList<Autodesk.Revit.DB.FamilyInstance> columns, AlraDex.Dimensions.PlanDimSettings.ColumnSettings settings, Autodesk.Revit.DB.DimensionType type) {
            return RunBlock(doc, view, Resources.StringTable.GetString290(), settings.OffsetMm, (context, result) => {
                // Follows the same two-direction pattern as floors, but every column chain is cut
                // to the column's two outermost faces before grids are considered.
                List<GridDimensioner.GridLine> grids = GetGridLines(doc, view);
                Autodesk.Revit.DB.XYZ right = view.RightDirection.Normalize();
                Autodesk.Revit.DB.XYZ up = view.UpDirection.Normalize();
                foreach (FamilyInstance column in columns ?? new List<FamilyInstance>()) {
                    if (column == null) {
                        result.Skipped++;
                        continue;
                    }
                    List<DimensionChain.Entry> horizontal = GetFaceEntries(doc, view, column, right);
                    List<DimensionChain.Entry> vertical = GetFaceEntries(doc, view, column, up);
                    if (horizontal.Count < 2 || vertical.Count < 2) {
                        result.Skipped++;
                    } else {
                        // KeepOuterEntries returns a new list, so grids appended in
                        // CreateColumnChain do not leak into horizontal or vertical, which the
                        // other call still uses as its across list.
                        AddChain(doc, column, result, () => CreateColumnChain(context, KeepOuterEntries(horizontal), vertical, right, up, settings.HorizontalBelow, grids, settings));
                        AddChain(doc, column, result, () => CreateColumnChain(context, KeepOuterEntries(vertical), horizontal, up, right, settings.VerticalLeft, grids, settings));
                    }
                }
            }, type);
        }

        private static DimensionChain.Result CreateColumnChain(DimensionContext context, List<DimensionChain.Entry> entries, List<DimensionChain.Entry> across, Autodesk.Revit.DB.XYZ direction, Autodesk.Revit.DB.XYZ crossDirection, bool below, List<GridDimensioner.GridLine> grids, AlraDex.Dimensions.PlanDimSettings.ColumnSettings settings) {
            // low and high are taken from the outer faces before any grid is added.
            double low = entries.Min((DimensionChain.Entry entry) => entry.At);
            double high = entries.Max((DimensionChain.Entry entry) => entry.At);
            if (settings.ToGrids) {
                // With ToGrids, the nearest perpendicular grid strictly below low and the nearest
                // strictly above high are each added if present. Grids at 0, 6 and 12 with column
                // faces at 3 and 3.5 add 0 and 6.
                DimensionChain.Entry? lowerGrid = FindNextGrid(grids, direction, low, false);
                DimensionChain.Entry? upperGrid = FindNextGrid(grids, direction, high, true);
                if (lowerGrid.HasValue) {
                    entries.Add(lowerGrid.Value);
                }
                if (upperGrid.HasValue) {
                    entries.Add(upperGrid.Value);
                }
            }
            if (entries.Count < 2) {
                return DimensionChain.Result.Nothing;
            }
            // The line sits one Step beyond the column's extent in the cross direction, on the
            // side chosen by below.
            double linePosition = (below ? across.Min((DimensionChain.Entry entry) => entry.At) : across.Max((DimensionChain.Entry entry) => entry.At));
            linePosition += ((!below) ? context.Step : (0.0 - context.Step));
            // With a Zero origin, both points have no component along the third axis.
            Autodesk.Revit.DB.XYZ origin = Autodesk.Revit.DB.XYZ.Zero;
            Autodesk.Revit.DB.XYZ start = ProjectPoint(origin, direction, entries.Min((DimensionChain.Entry entry) => entry.At), crossDirection, linePosition);
            Autodesk.Revit.DB.XYZ end = ProjectPoint(origin, direction, entries.Max((DimensionChain.Entry entry) => entry.At), crossDirection, linePosition);
            return DimensionChain.Create(context.Doc, context.View, entries, start, end, context.Type, 0.0, context.Known, context.Built);
        }

        public static DimensionResult BuildPileDimensions(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View view, IList<Autodesk.Revit.DB.FamilyInstance> piles, AlraDex.Dimensions.PlanDimSettings.PileSettings settings, Autodesk.Revit.DB.DimensionType type) {
            return RunBlock(doc, view, Resources.StringTable.GetString291(), settings.OffsetMm, (context, result) => {
                // A pile needs a LocationPoint, and a null pile or any other location is counted
                // as skipped. Oblique piles are counted and listed in one failure message. The
                // rest are grouped by distance, and each group gets a horizontal and a vertical
                // chain.
                List<GridDimensioner.GridLine> grids = GetGridLines(doc, view);
                Autodesk.Revit.DB.XYZ right = view.RightDirection.Normalize();
                Autodesk.Revit.DB.XYZ up = view.UpDirection.Normalize();
                List<KeyValuePair<FamilyInstance, Autodesk.Revit.DB.XYZ>> located = new List<KeyValuePair<FamilyInstance, Autodesk.Revit.DB.XYZ>>();
                // Maps each pile id to its axis. A pile repeated in the input overwrites its entry
                // here but is added to located twice.
                Dictionary<ElementId, ViewAxis> axes = new Dictionary<ElementId, ViewAxis>();
                List<string> oblique = new List<string>();
                foreach (FamilyInstance pile in piles ?? new List<FamilyInstance>()) {
                    LocationPoint location = pile != null ? pile.Location as LocationPoint : null;
                    if (location == null) {
                        result.Skipped++;
                        continue;
                    }
                    ViewAxis axis = GetPileAxis(pile, right, up);
                    if (axis == ViewAxis.Oblique) {
                        result.Oblique++;
                        oblique.Add(DescribeElement(pile));
                    } else {
                        axes[pile.Id] = axis;
                        located.Add(new KeyValuePair<FamilyInstance, Autodesk.Revit.DB.XYZ>(pile, location.Point));
                    }
                }
                if (oblique.Count > 0) {
                    // The message names at most ten oblique piles and adds a suffix string when
                    // more were found.
                    result.Failures.Add(Resources.StringTable.GetString391() + string.Join(Resources.StringTable.GetString110(), oblique.Take(10)) + (oblique.Count > 10 ? Resources.StringTable.GetString277() : string.Empty) + Resources.StringTable.GetString69());
                }
                // GroupDistanceMm is converted to feet. group[0], the pile that started the group,
                // is the element handed to AddChain for both of the group's chains.
                foreach (List<KeyValuePair<FamilyInstance, Autodesk.Revit.DB.XYZ>> group in GroupPiles(located, settings.GroupDistanceMm * MmToFeet, settings.ToEvery)) {
                    AddChain(doc, group[0].Key, result, () => CreatePileChain(context, group, right, up, axes, true, settings.HorizontalBelow, grids, settings, result));
                    AddChain(doc, group[0].Key, result, () => CreatePileChain(context, group, up, right, axes, false, settings.VerticalLeft, grids, settings, result));
                }
            }, type);
        }

        /// <summary>
        /// Classifies the pile from the dot products of its hand and facing orientations with the
        /// view's right and up, via DirectionMatch.Classify. A missing orientation or any exception
        /// falls back to LeftRight, so such piles are never counted as oblique.
        /// </summary>
        private static ViewAxis GetPileAxis(Autodesk.Revit.DB.FamilyInstance pile, Autodesk.Revit.DB.XYZ right, Autodesk.Revit.DB.XYZ up) {
            try {
                Autodesk.Revit.DB.XYZ hand = pile.HandOrientation;
                Autodesk.Revit.DB.XYZ facing = pile.FacingOrientation;
                if (hand == null || facing == null) {
                    return ViewAxis.LeftRight;
                }
                return DirectionMatch.Classify(hand.DotProduct(right), hand.DotProduct(up), facing.DotProduct(right), facing.DotProduct(up), 1.0, 0.0);
            } catch {
                return ViewAxis.LeftRight;
            }
        }

        /// <summary>
        /// True only when the reference belongs to id, converts to a non-empty stable string, and
        /// that string parses back to a reference on the same element. Null input or any exception
        /// gives false.
        /// </summary>
        private static bool IsStableReference(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.ElementId id) {
            if (reference == null || doc == null) {
                return false;
            }
            try {
                if (reference.ElementId != id) {
                    return false;
                }
                string stable = reference.ConvertToStableRepresentation(doc);
                if (string.IsNullOrEmpty(stable)) {
                    return false;
                }
                Autodesk.Revit.DB.Reference parsed = Autodesk.Revit.DB.Reference.ParseFromStableRepresentation(doc, stable);
                return parsed != null && parsed.ElementId == id;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// The owner is found with doc.GetElement and then checked by IsStableReference against
        /// that owner's own id. A reference with no owner, or any exception, gives false.
        /// </summary>
        private static bool IsResolvableReference(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Reference reference) {
            if (reference == null || doc == null) {
                return false;
            }
            try {
                Autodesk.Revit.DB.Element element = doc.GetElement(reference);
                return element != null && IsStableReference(doc, reference, element.Id);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Combines the element's name and its id text in one string; if reading either throws, a
        /// fixed fallback string is returned.
        /// </summary>
        private static string DescribeElement(Autodesk.Revit.DB.Element element) {
            try {
                return $"{Resources.StringTable.GetString90()}{element.Name}{Resources.StringTable.GetString292()}{global::B.ElementIdConverter.ToText(element.Id)}";
            } catch {
                return Resources.StringTable.GetString293();
            }
        }

        /// <summary>
        /// Single greedy pass in input order: each point joins the first existing group that
        /// accepts it, otherwise it starts a new group. Every point lands in exactly one group, so
        /// no group is empty and group[0] is always valid.
        /// </summary>
        private static List<List<KeyValuePair<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.XYZ>>> GroupPiles(List<KeyValuePair<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.XYZ>> points, double distance, bool toEvery) {
            List<List<KeyValuePair<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.XYZ>>> groups = new List<List<KeyValuePair<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.XYZ>>>();
            foreach (KeyValuePair<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.XYZ> point in points) {
                List<KeyValuePair<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.XYZ>> target = null;
                foreach (List<KeyValuePair<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.XYZ>> group in groups) {
                    // Without toEvery, one member within distance is enough; with toEvery, every
                    // member must be. Groups are never merged later, so order matters. At 3 ft,
                    // x=0,2,4 form one group normally but {0,2},{4} with toEvery; the order 0,4,2
                    // gives {0,2},{4} even without it.
                    if ((!toEvery) ? group.Any((KeyValuePair<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.XYZ> member) => member.Value.DistanceTo(point.Value) <= distance) : group.All((KeyValuePair<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.XYZ> member) => member.Value.DistanceTo(point.Value) <= distance)) {
                        target = group;
                        break;
                    }
                }
                if (target == null) {
                    target = new List<KeyValuePair<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.XYZ>>();
                    groups.Add(target);
                }
                target.Add(point);
            }
            return groups;
        }

        private static DimensionChain.Result CreatePileChain(DimensionContext context, List<KeyValuePair<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.XYZ>> group, Autodesk.Revit.DB.XYZ direction, Autodesk.Revit.DB.XYZ across, Dictionary<Autodesk.Revit.DB.ElementId, ViewAxis> axes, bool horizontal, bool below, List<GridDimensioner.GridLine> grids, AlraDex.Dimensions.PlanDimSettings.PileSettings settings, DimensionResult result) {
            // Each pile contributes one centre reference, positioned by its insertion point's
            // coordinate along direction.
            List<DimensionChain.Entry> entries = new List<DimensionChain.Entry>();
            Autodesk.Revit.DB.Document doc = context.Doc;
            foreach (KeyValuePair<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.XYZ> pile in group) {
                if (!axes.TryGetValue(pile.Key.Id, out ViewAxis axis)) {
                    continue;
                }
                // For a horizontal chain, LeftRight piles use CenterLeftRight; for a vertical
                // chain, FrontBack piles do. Every other combination uses CenterFrontBack.
                bool useLeftRight = (horizontal ? (axis == ViewAxis.LeftRight) : (axis == ViewAxis.FrontBack));
                FamilyInstanceReferenceType referenceType = (useLeftRight ? FamilyInstanceReferenceType.CenterLeftRight : FamilyInstanceReferenceType.CenterFrontBack);
                Autodesk.Revit.DB.Reference reference = null;
                try {
                    IList<Autodesk.Revit.DB.Reference> references = pile.Key.GetReferences(referenceType);
                    if (references != null && references.Count > 0) {
                        // Only the first reference of the chosen type is used; a throwing lookup
                        // leaves the reference null.
                        reference = references[0];
                    }
                } catch {
                }
                // A pile whose reference is missing or fails the stable round-trip is reported in
                // Failures and left out, and the chain continues with the remaining piles.
                if (!IsStableReference(doc, reference, pile.Key.Id)) {
                    result.Failures.Add($"{Resources.StringTable.GetString294()}{DescribeElement(pile.Key)}{Resources.StringTable.GetString295()}{(useLeftRight ? Resources.StringTable.GetString297() : Resources.StringTable.GetString296())}{Resources.StringTable.GetString298()}");
                } else {
                    entries.Add(new DimensionChain.Entry {
                        Reference = reference,
                        At = pile.Value.DotProduct(direction)
                    });
                }
            }
            // Grid ends are added only when at least one pile reference exists, using the same
            // strictly-below and strictly-above rule as columns.
            if (settings.ToGrids && entries.Count > 0) {
                double low = entries.Min((DimensionChain.Entry entry) => entry.At);
                double high = entries.Max((DimensionChain.Entry entry) => entry.At);
                DimensionChain.Entry? lowerGrid = FindNextGrid(grids, direction, low, false);
                DimensionChain.Entry? upperGrid = FindNextGrid(grids, direction, high, true);
                if (lowerGrid.HasValue) {
                    entries.Add(lowerGrid.Value);
                }
                if (upperGrid.HasValue) {
                    entries.Add(upperGrid.Value);
                }
            }
            // A lone pile without grids gives one entry and therefore no chain.
            if (entries.Count < 2) {
                return DimensionChain.Result.Nothing;
            }
            // The position comes from the group's insertion points, not from the entries, so the
            // line clears every pile in the group, including any left out for a bad reference.
            double linePosition = ((!below) ? (group.Max((KeyValuePair<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.XYZ> member) => member.Value.DotProduct(across)) + context.Step) : (group.Min((KeyValuePair<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.XYZ> member) => member.Value.DotProduct(across)) - context.Step));
            // The first pile's point supplies the component outside the plan plane.
            Autodesk.Revit.DB.XYZ origin = group[0].Value;
            Autodesk.Revit.DB.XYZ start = ProjectPoint(origin, direction, entries.Min((DimensionChain.Entry entry) => entry.At), across, linePosition);
            Autodesk.Revit.DB.XYZ end = ProjectPoint(origin, direction, entries.Max((DimensionChain.Entry entry) => entry.At), across, linePosition);
            return DimensionChain.Create(context.Doc, context.View, entries, start, end, context.Type, 0.0, context.Known, context.Built);
        }

        public static DimensionResult BuildAreaReinforcementDimensions(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View view, IList<Autodesk.Revit.DB.Structure.AreaReinforcement> areas, AlraDex.Dimensions.PlanDimSettings.AreaSettings settings, Autodesk.Revit.DB.DimensionType type) {
            return RunBlock(doc, view, Resources.StringTable.GetString299(), settings.OffsetMm, (context, result) => {
                // Uses the area's boundary curves instead of faces. An area lacking two usable
                // boundary lines in either direction is counted as skipped and also reported in
                // Failures.
                List<GridDimensioner.GridLine> grids = GetGridLines(doc, view);
                Autodesk.Revit.DB.XYZ right = view.RightDirection.Normalize();
                Autodesk.Revit.DB.XYZ up = view.UpDirection.Normalize();
                foreach (Autodesk.Revit.DB.Structure.AreaReinforcement area in areas ?? new List<Autodesk.Revit.DB.Structure.AreaReinforcement>()) {
                    if (area == null) {
                        result.Skipped++;
                        continue;
                    }
                    // The horizontal chain, measured along right, uses boundary lines running
                    // along up, and the vertical chain does the reverse.
                    List<DimensionChain.Entry> horizontal = GetBoundaryEntries(doc, area, right, up);
                    List<DimensionChain.Entry> vertical = GetBoundaryEntries(doc, area, up, right);
                    if (horizontal.Count < 2 || vertical.Count < 2) {
                        result.Skipped++;
                        result.Failures.Add(Resources.StringTable.GetString392() + DescribeElement(area) + Resources.StringTable.GetString393());
                    } else {
                        AddChain(doc, area, result, () => CreateAreaChain(context, horizontal, vertical, right, up, settings.HorizontalBelow, grids, settings));
                        AddChain(doc, area, result, () => CreateAreaChain(context, vertical, horizontal, up, right, settings.VerticalLeft, grids, settings));
                    }
                }
            }, type);
        }

        /// <summary>
        /// Keeps only straight boundary lines within about 0.81 degrees of lineDirection, each
        /// positioned by its start point projected onto direction. Curved boundaries, missing curve
        /// elements and references failing IsResolvableReference are dropped. If reading the
        /// boundary ids fails, the list is empty.
        /// </summary>
        private static List<DimensionChain.Entry> GetBoundaryEntries(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Structure.AreaReinforcement area, Autodesk.Revit.DB.XYZ direction, Autodesk.Revit.DB.XYZ lineDirection) {
            List<DimensionChain.Entry> entries = new List<DimensionChain.Entry>();
            IList<ElementId> curveIds;
            try {
                curveIds = area.GetBoundaryCurveIds();
            } catch {
                return entries;
            }
            if (curveIds == null) {
                return entries;
            }
            foreach (ElementId curveId in curveIds) {
                CurveElement curveElement = doc.GetElement(curveId) as CurveElement;
                Autodesk.Revit.DB.Line boundary = ((curveElement == null) ? null : (curveElement.GeometryCurve as Autodesk.Revit.DB.Line));
                if (boundary == null || Math.Abs(boundary.Direction.Normalize().DotProduct(lineDirection)) < 0.9999) {
                    continue;
                }
                Reference reference;
                try {
                    // A boundary whose reference cannot be read is skipped rather than ending the
                    // loop.
                    reference = boundary.Reference;
                } catch {
                    continue;
                }
                if (IsResolvableReference(doc, reference)) {
                    entries.Add(new DimensionChain.Entry {
                        Reference = reference,
                        At = boundary.GetEndPoint(0).DotProduct(direction)
                    });
                }
            }
            return entries;
        }

        private static DimensionChain.Result CreateAreaChain(DimensionContext context, List<DimensionChain.Entry> measured, List<DimensionChain.Entry> across, Autodesk.Revit.DB.XYZ direction, Autodesk.Revit.DB.XYZ crossDirection, bool below, List<GridDimensioner.GridLine> grids, AlraDex.Dimensions.PlanDimSettings.AreaSettings settings) {
            // Unlike floors, every boundary entry is kept with no outer trimming. Grids inside the
            // boundary range are added by the same perpendicular-and-within-range test.
            List<DimensionChain.Entry> entries = new List<DimensionChain.Entry>(measured);
            if (settings.ToGrids) {
                double low = measured.Min((DimensionChain.Entry entry) => entry.At);
                double high = measured.Max((DimensionChain.Entry entry) => entry.At);
                foreach (GridDimensioner.GridLine grid in grids) {
                    if (!(Math.Abs(grid.Direction.DotProduct(direction)) > 0.01)) {
                        double at = grid.Origin.DotProduct(direction);
                        if (!(at < low - 1E-06) && !(at > high + 1E-06)) {
                            entries.Add(new DimensionChain.Entry {
                                Reference = grid.Reference,
                                At = at
                            });
                        }
                    }
                }
            }
            if (entries.Count < 2) {
                return DimensionChain.Result.Nothing;
            }
            // The line lies one Step outside the boundary extent in the cross direction. The Zero
            // origin leaves the points with no third-axis component.
            double linePosition = (below ? (across.Min((DimensionChain.Entry entry) => entry.At) - context.Step) : (across.Max((DimensionChain.Entry entry) => entry.At) + context.Step));
            Autodesk.Revit.DB.XYZ origin = Autodesk.Revit.DB.XYZ.Zero;
            Autodesk.Revit.DB.XYZ start = ProjectPoint(origin, direction, entries.Min((DimensionChain.Entry entry) => entry.At), crossDirection, linePosition);
            Autodesk.Revit.DB.XYZ end = ProjectPoint(origin, direction, entries.Max((DimensionChain.Entry entry) => entry.At), crossDirection, linePosition);
            return DimensionChain.Create(context.Doc, context.View, entries, start, end, context.Type, 0.0, context.Known, context.Built);
        }

        private static string GetElementName(Autodesk.Revit.DB.Element element) {
            try {
                return element != null ? element.Name : Resources.StringTable.GetString293();
            } catch {
                return Resources.StringTable.GetString293();
            }
        }

        /// <summary>
        /// The dot products are compared to 0.9999 directly, so direction must be unit length;
        /// either sense of right or up counts as aligned.
        /// </summary>
        private static bool IsAlignedWithView(Autodesk.Revit.DB.View view, Autodesk.Revit.DB.XYZ direction) {
            Autodesk.Revit.DB.XYZ right = view.RightDirection.Normalize();
            Autodesk.Revit.DB.XYZ up = view.UpDirection.Normalize();
            return Math.Abs(direction.DotProduct(right)) > 0.9999 || Math.Abs(direction.DotProduct(up)) > 0.9999;
        }

        /// <summary>
        /// A direction at least as close to right as to up is treated as horizontal, ties such as
        /// exactly 45 degrees included, and gets an offset up, or down when below. Otherwise the
        /// offset is right, or left when left.
        /// </summary>
        private static Autodesk.Revit.DB.XYZ GetOffsetDirection(Autodesk.Revit.DB.View view, Autodesk.Revit.DB.XYZ direction, bool below, bool left) {
            Autodesk.Revit.DB.XYZ right = view.RightDirection.Normalize();
            Autodesk.Revit.DB.XYZ up = view.UpDirection.Normalize();
            if (Math.Abs(direction.DotProduct(right)) >= Math.Abs(direction.DotProduct(up))) {
                if (!below) {
                    return up;
                }
                return -up;
            }
            if (!left) {
                return right;
            }
            return -right;
        }

        /// <summary>
        /// Asks WallDimensioner2 for face references in the element's view geometry for the given
        /// direction and turns each into an entry, keeping the order they come in.
        /// </summary>
        private static List<DimensionChain.Entry> GetFaceEntries(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View view, Autodesk.Revit.DB.Element element, Autodesk.Revit.DB.XYZ direction) {
            List<DimensionChain.Entry> entries = new List<DimensionChain.Entry>();
            foreach (Reference reference in WallDimensioner2.GetFaceReferences(WallDimensioner2.GetViewGeometry(element, view), direction)) {
                AddFaceEntry(doc, entries, reference, direction);
            }
            return entries;
        }

        /// <summary>
        /// Only references whose geometry is a PlanarFace become entries; null, non-planar or
        /// throwing references are dropped silently. For a face perpendicular to direction every
        /// point projects to the same value, so the face Origin serves as its position.
        /// </summary>
        private static void AddFaceEntry(Autodesk.Revit.DB.Document doc, List<DimensionChain.Entry> entries, Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.XYZ direction) {
            if (reference == null) {
                return;
            }
            PlanarFace planarFace;
            try {
                planarFace = doc.GetElement(reference)?.GetGeometryObjectFromReference(reference) as PlanarFace;
            } catch {
                return;
            }
            if (planarFace != null) {
                entries.Add(new DimensionChain.Entry {
                    Reference = reference,
                    At = planarFace.Origin.DotProduct(direction)
                });
            }
        }

        /// <summary>
        /// Two or fewer entries come back as an unchanged copy; otherwise only the lowest and
        /// highest At remain, so At 0, 1.2, 3.5 and 5 gives 0 and 5. The result is always a new
        /// list that callers may append to.
        /// </summary>
        private static List<DimensionChain.Entry> KeepOuterEntries(List<DimensionChain.Entry> entries) {
            if (entries.Count <= 2) {
                return new List<DimensionChain.Entry>(entries);
            }
            List<DimensionChain.Entry> sorted = entries.OrderBy((DimensionChain.Entry entry) => entry.At).ToList();
            return new List<DimensionChain.Entry> {
                sorted[0],
                sorted[sorted.Count - 1]
            };
        }

        /// <summary>
        /// Collects grid lines afresh on every call, so the Build methods call it once per block
        /// and share the list.
        /// </summary>
        private static List<GridDimensioner.GridLine> GetGridLines(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View view) {
            return GridDimensioner.CollectGridsInView(doc, view).Lines;
        }

        /// <summary>
        /// Candidates are grids within about 0.81 degrees of along, in either sense. Distance is
        /// the separation between grid origin and point measured along measure. The strict
        /// comparison keeps the first of equally near grids, and null is returned when no grid
        /// qualifies.
        /// </summary>
        private static DimensionChain.Entry? FindNearestParallelGrid(List<GridDimensioner.GridLine> grids, Autodesk.Revit.DB.XYZ along, Autodesk.Revit.DB.XYZ measure, Autodesk.Revit.DB.XYZ point) {
            GridDimensioner.GridLine best = null;
            double bestDistance = double.MaxValue;
            foreach (GridDimensioner.GridLine grid in grids) {
                if (!(Math.Abs(grid.Direction.DotProduct(along)) < 0.9999)) {
                    double distance = Math.Abs(grid.Origin.DotProduct(measure) - point.DotProduct(measure));
                    if (!(distance >= bestDistance)) {
                        best = grid;
                        bestDistance = distance;
                    }
                }
            }
            if (best == null) {
                return null;
            }
            return new DimensionChain.Entry {
                Reference = best.Reference,
                At = best.Origin.DotProduct(measure)
            };
        }

        /// <summary>
        /// Candidates are grids perpendicular to direction (|cos| ≤ 0.01). With above, only grids
        /// strictly past position count; otherwise only grids strictly before it. The nearest is
        /// chosen, and a grid exactly at position is never picked.
        /// </summary>
        private static DimensionChain.Entry? FindNextGrid(List<GridDimensioner.GridLine> grids, Autodesk.Revit.DB.XYZ direction, double position, bool above) {
            GridDimensioner.GridLine best = null;
            double bestDistance = double.MaxValue;
            foreach (GridDimensioner.GridLine grid in grids) {
                if (!(Math.Abs(grid.Direction.DotProduct(direction)) > 0.01)) {
                    double at = grid.Origin.DotProduct(direction);
                    if (!above || !(at <= position)) {
                        if (!above && at >= position) {
                            continue;
                        }
                        double distance = Math.Abs(at - position);
                        if (!(distance >= bestDistance)) {
                            best = grid;
                            bestDistance = distance;
                        }
                    }
                }
            }
            if (best == null) {
                return null;
            }
            return new DimensionChain.Entry {
                Reference = best.Reference,
                At = best.Origin.DotProduct(direction)
            };
        }

        /// <summary>
        /// With direction and crossDirection orthonormal, the result has coordinate along on
        /// direction and across on crossDirection, keeping origin's remaining component. Origin
        /// (1,2,5), direction X, cross Y, along 10 and across −3 give (10,−3,5).
        /// </summary>
        private static Autodesk.Revit.DB.XYZ ProjectPoint(Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.XYZ direction, double along, Autodesk.Revit.DB.XYZ crossDirection, double across) {
            return origin + direction * (along - origin.DotProduct(direction)) + crossDirection * (across - origin.DotProduct(crossDirection));
        }

        /// <summary>
        /// Returns the start of the element's location curve; null when the element has no curve
        /// location or reading it throws.
        /// </summary>
        private static Autodesk.Revit.DB.XYZ GetLocationStart(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element element) {
            try {
                if (element.Location is LocationCurve locationCurve && locationCurve.Curve != null) {
                    return locationCurve.Curve.GetEndPoint(0);
                }
            } catch {
            }
            return null;
        }

        /// <summary>Outcome of one block: how many chains were built and anything worth reporting.</summary>
        public class DimensionResult {
            /// <summary>
            /// Chains, Duplicates, Skipped and Oblique are plain counters that the Build methods
            /// add to and MergeFrom sums.
            /// </summary>
            public int Chains {
                get;
                set;
            }

            public int Duplicates {
                get;
                set;
            }

            public int Skipped {
                get;
                set;
            }

            /// <summary>
            /// Raised for walls and piles not aligned with the view; the exterior-wall path never
            /// sets it.
            /// </summary>
            public int Oblique {
                get;
                set;
            }

            /// <summary>
            /// Messages gathered while building. They do not appear in Summary, so callers have to
            /// show them separately.
            /// </summary>
            public List<string> Failures {
                get;
            } = new List<string>();

            /// <summary>
            /// Always starts with the chain count, then appends only the non-zero counts, in the
            /// order duplicates, oblique, skipped, after a connector string. With Chains 4 and
            /// Skipped 2, only the chain and skipped parts appear.
            /// </summary>
            public string Summary {
                get {
                    string summary = Resources.StringTable.GetString384() + Chains;
                    List<string> parts = new List<string>();
                    if (Duplicates > 0) {
                        parts.Add(Resources.StringTable.GetString385() + Duplicates);
                    }
                    if (Oblique > 0) {
                        parts.Add(Resources.StringTable.GetString389() + Oblique);
                    }
                    if (Skipped > 0) {
                        parts.Add(Resources.StringTable.GetString390() + Skipped);
                    }
                    if (parts.Count > 0) {
                        summary = summary + Resources.StringTable.GetString388() + string.Join(Resources.StringTable.GetString110(), parts);
                    }
                    return summary;
                }
            }

            /// <summary>
            /// Adds all four counters from other and appends its failures after the existing ones;
            /// other must not be null.
            /// </summary>
            public void MergeFrom(DimensionResult other) {
                Chains += other.Chains;
                Duplicates += other.Duplicates;
                Skipped += other.Skipped;
                Oblique += other.Oblique;
                Failures.AddRange(other.Failures);
            }
        }

        /// <summary>
        /// Per-block values read by every chain builder: Doc, View, Type, Known and Built are
        /// passed unchanged to each DimensionChain.Create call.
        /// </summary>
        private class DimensionContext {
            public Autodesk.Revit.DB.Document Doc;

            public Autodesk.Revit.DB.View View;

            public DimensionType Type;

            public DimensionKeys.KeySet Known;

            public List<Autodesk.Revit.DB.Dimension> Built;

            /// <summary>
            /// Added to widths and projected coordinates, so it is in the same internal foot units;
            /// it sets how far each dimension line sits beyond the element it measures.
            /// </summary>
            public double Step;
        }
    }
}
