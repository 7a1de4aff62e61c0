/*
 * Builds outer dimension chains on a plan view from selected walls. Build filters the walls by
 * shape and thickness, opens one transaction and calls BuildSide for each side enabled in the
 * config. BuildSide finds the outermost wall face in that side's outward direction and keeps the
 * straight walls parallel to the side that sit near it. It collects stations (a reference plus a
 * position along the side) from wall faces, inserts, adjoining walls and grids. It stacks the
 * config's chains outward one after another and counts each ChainBuilder outcome in Result;
 * everything built on all sides goes to ChainBuilder.Sweep before commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using App.GridDimensioning;

namespace AlraDex.Dimensions.Services
{
    /// <summary>Внешние размеры: расставляет цепочки с каждой показанной стороны экспликации.</summary>
    public static class OuterDimService
    {
        /// <summary>
        /// Revit works in feet internally, and one millimetre is 1/304.8 ft.
        /// </summary>
        private const double MmToFeet = 1.0 / 304.8;

        /// <summary>
        /// A null doc, view or config returns an empty Result with no failure message.
        /// mergeCloserThanMm is converted to feet and passed to ChainBuilder as the merge
        /// tolerance.
        /// </summary>
        public static Result Build(Document doc, View view, IList<Wall> walls, OuterDimConfig config,
            double minThicknessMm,
            double mergeCloserThanMm,
            DimensionType type)
        {
            var result = new Result();
            if (doc == null || view == null || config == null)
            {
                return result;
            }

            // A null wall list counts as empty. Walls that DescribeWallIssue reports on are
            // dropped, then walls thinner than the minimum. Example: 100 mm gives 0.328 ft, so a
            // wall with Width 0.5 ft passes.
            var prepared = (walls ?? new List<Wall>())
                .Where(w => w != null && WallDimensioner2.DescribeWallIssue(w) == null)
                .Where(w => Thickness(w) >= minThicknessMm * MmToFeet)
                .ToList();
            if (prepared.Count == 0)
            {
                result.Failures.Add("Среди выбранного нет прямых стен нужной толщины.");
                return result;
            }

            // Only chains with content are kept, and their order here sets the order in which
            // their offsets stack outward.
            var chains = (config.Chains ?? new List<OuterChain>()).Where(c => c.HasContent).ToList();
            if (chains.Count == 0)
            {
                result.Failures.Add("В профиле нет ни одной цепочки с содержимым.");
                return result;
            }

            // Выносы и зазоры задаются на листе, их переводят по масштабу вида.
            int scale = view.Scale > 0 ? view.Scale : 1;
            // Unlike the chain offsets, the merge tolerance is a model distance and is not
            // multiplied by the view scale.
            double mergeFeet = mergeCloserThanMm * MmToFeet;

            // When no transaction can be started, the method returns before anything in the model
            // is touched.
            Transaction tx = ApiContext.Start(doc, "AlraDex: наружные размеры");
            if (tx == null)
            {
                result.Failures.Add("Revit не дал начать правку модели, модель не изменена. Повторите действие. Если отказ повторяется, закройте окно и запустите инструмент заново, набранные настройки сохранятся в пресете.");
                return result;
            }

            using (tx)
            {
                // A problem reading the existing dimensions is reported, but building still goes
                // on.
                DimensionDuplicates.Set known = DimensionDuplicates.OnView(doc, view);
                if (known.Problem != null)
                {
                    result.Failures.Add(known.Problem);
                }

                var created = new List<Dimension>();
                // Each side has its own try block, so an exception is recorded under that side's
                // title and the remaining sides are still built.
                foreach (Side side in Sides(view, config))
                {
                    try
                    {
                        BuildSide(doc, view, prepared, side, chains, scale, mergeFeet, type, known, created, result);
                    }
                    catch (Exception ex)
                    {
                        result.Failures.Add(RevitErrors.Line("Сторона «" + side.Title + "»", ex));
                    }
                }

                // Sweep receives every dimension created on all sides, and the number it returns
                // is taken off the chain count.
                result.Chains -= ChainBuilder.Sweep(doc, created, known);

                string diagnosis;
                if (!ApiContext.Commit(tx, out diagnosis))
                {
                    // When the commit fails, the counts gathered so far are thrown away and a new
                    // Result holding only the rollback message is returned.
                    return new Result { Failures = { ApiContext.RolledBack("Revit отменил построение, вид не изменён.", diagnosis) } };
                }
            }

            return result;
        }

        /// <summary>
        /// If reading Width throws, the wall counts as zero thick and so fails any positive minimum
        /// thickness.
        /// </summary>
        private static double Thickness(Wall wall)
        {
            try { return wall.Width; }
            catch { return 0; }
        }

        /// <summary>
        /// Along is the unit direction the chain runs in. Outward is the unit direction in which
        /// chains are pushed away from the walls.
        /// </summary>
        private class Side
        {
            public XYZ Along;
            public XYZ Outward;
            public string Title;
        }

        /// <summary>
        /// Sides come in the order top, bottom, left, right. Top and bottom run along the view's
        /// right direction, and left and right run along its up direction.
        /// </summary>
        private static IEnumerable<Side> Sides(View view, OuterDimConfig config)
        {
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            if (config.SideTop) { yield return new Side { Along = right, Outward = up, Title = "сверху" }; }
            if (config.SideBottom) { yield return new Side { Along = right, Outward = -up, Title = "снизу" }; }
            if (config.SideLeft) { yield return new Side { Along = up, Outward = -right, Title = "слева" }; }
            if (config.SideRight) { yield return new Side { Along = up, Outward = right, Title = "справа" }; }
        }

        // Полоса у своей стороны: стена, до которой ближе, размечается с той стороны, где ближе.
        private static readonly double SideBand = 300.0 / 304.8;

        private static void BuildSide(Document doc, View view, IList<Wall> walls, Side side,
            IList<OuterChain> chains, double scale, double merge, DimensionType type,
            DimensionDuplicates.Set known, IList<Dimension> built, Result result)
        {
            double extent;
            // If no wall has a straight location line, the side is skipped without being counted.
            if (!Extent(walls, side.Outward, out extent))
            {
                return;
            }

            var sideWalls = SideWalls(walls, side, extent);
            if (sideWalls.Count == 0)
            {
                return;
            }

            var wallStations = WallStations(doc, view, sideWalls, side.Along);
            // With fewer than two wall-face stations there is nothing to span, so the side is
            // skipped without adding to Empty.
            if (wallStations.Count < 2)
            {
                return;
            }

            // The span between the extreme wall faces fixes the ends of every chain on this side,
            // including chains made only of grids or openings.
            double minAt = wallStations.Min(s => s.At);
            double maxAt = wallStations.Max(s => s.At);
            XYZ anchor = AnchorPoint(sideWalls);
            List<ChainBuilder.Station> grids = GridStations(doc, view, side);

            double offset = 0;
            foreach (OuterChain chain in chains)
            {
                // Offsets add up, so each chain sits its own OffsetMm beyond the previous one,
                // converted from paper millimetres by the view scale. Example: at scale 100 with
                // offsets of 10 and 8 mm, the chains land 3.28 ft and 5.91 ft past the extent.
                offset += chain.OffsetMm * MmToFeet * scale;

                var stations = new List<ChainBuilder.Station>();
                if (chain.Walls)
                {
                    stations.AddRange(wallStations);
                }
                if (chain.Openings)
                {
                    stations.AddRange(OpeningStations(doc, view, sideWalls, side.Along));
                }
                if (chain.Intersecting)
                {
                    stations.AddRange(IntersectingStations(doc, view, sideWalls, side.Along));
                }
                if (chain.Grids)
                {
                    stations.AddRange(grids);
                }
                // Only the first and last of the sorted grids are added, and only when there are
                // at least two.
                if (chain.OuterGrids && grids.Count >= 2)
                {
                    stations.Add(grids[0]);
                    stations.Add(grids[grids.Count - 1]);
                }
                if (chain.Overall)
                {
                    // minAt and maxAt come from this same list, so both lookups always find a
                    // station.
                    stations.Add(wallStations.First(s => Math.Abs(s.At - minAt) < 1e-9));
                    stations.Add(wallStations.First(s => Math.Abs(s.At - maxAt) < 1e-9));
                }

                // drop moves the anchor outward until its outward coordinate equals extent +
                // offset. Example: an anchor at 2, an extent of 10 and an offset of 3.28 give a
                // drop of 11.28. from and to then shift it along the side to minAt and maxAt.
                XYZ drop = side.Outward * (extent + offset - anchor.DotProduct(side.Outward));
                XYZ from = anchor + drop + side.Along * (minAt - anchor.DotProduct(side.Along));
                XYZ to = anchor + drop + side.Along * (maxAt - anchor.DotProduct(side.Along));

                switch (ChainBuilder.Build(doc, view, stations, from, to, type, merge, known, built))
                {
                    case ChainBuilder.Outcome.Built:
                        result.Chains++;
                        break;
                    case ChainBuilder.Outcome.Duplicate:
                        result.Duplicates++;
                        break;
                    // Any outcome other than Built or Duplicate is counted as Empty.
                    default:
                        result.Empty++;
                        break;
                }
            }
        }

        // Самая дальняя грань по стороне: центральная линия плюс половина толщины.
        private static bool Extent(IList<Wall> walls, XYZ outward, out double extent)
        {
            // The result is false only if no wall has a straight location line.
            extent = double.MinValue;
            foreach (Wall wall in walls)
            {
                Line line = (wall.Location as LocationCurve)?.Curve as Line;
                if (line == null)
                {
                    continue;
                }
                double half = Thickness(wall) / 2;
                foreach (int end in new[] { 0, 1 })
                {
                    // The outer face is the centreline projection plus half the width. Example: an
                    // endpoint at 5 ft on a 1 ft wide wall gives 5.5 ft.
                    double from = line.GetEndPoint(end).DotProduct(outward) + half;
                    if (from > extent) { extent = from; }
                }
            }
            return extent > double.MinValue;
        }

        private static List<Wall> SideWalls(IList<Wall> walls, Side side, double extent)
        {
            var result = new List<Wall>();
            foreach (Wall wall in walls)
            {
                Line line = (wall.Location as LocationCurve)?.Curve as Line;
                // A wall is kept only when it lies within about 8 degrees of the side direction,
                // that is, when the absolute cosine is at least 0.99.
                if (line == null || Math.Abs(line.Direction.Normalize().DotProduct(side.Along)) < 0.99)
                {
                    continue;
                }
                double from = line.GetEndPoint(0).DotProduct(side.Outward) + Thickness(wall) / 2;
                // With a band of about 0.984 ft and an extent of 20 ft, a wall whose outer face is
                // at 19.2 ft is kept and one at 18.5 ft is not.
                if (extent - from <= SideBand)
                {
                    result.Add(wall);
                }
            }
            return result;
        }

        // Общая опорная точка для всех цепочек стороны, вдоль неё она тут же перебивается.
        private static XYZ AnchorPoint(IList<Wall> walls)
        {
            // BuildSide replaces the Outward and Along parts of this point, so only its part along
            // the view normal survives into the chain's line. SideWalls keeps straight walls only,
            // so the Zero fallback is not reached from BuildSide.
            var line = walls[0].Location as LocationCurve;
            Line curve = line?.Curve as Line;
            return curve != null ? curve.GetEndPoint(0) : XYZ.Zero;
        }

        private static List<ChainBuilder.Station> WallStations(Document doc, View view, IList<Wall> walls, XYZ along)
        {
            var stations = new List<ChainBuilder.Station>();
            foreach (Wall wall in walls)
            {
                // For each wall, the face references found in its view geometry for the side
                // direction become stations.
                Collect(doc, stations,
                    WallDimensioner2.GetFaceReferences(WallDimensioner2.GetViewGeometry(wall, view), along), along);
            }
            return stations;
        }

        private static List<ChainBuilder.Station> OpeningStations(Document doc, View view, IList<Wall> walls, XYZ along)
        {
            var stations = new List<ChainBuilder.Station>();
            foreach (Wall wall in walls)
            {
                Collect(doc, stations, WallDimensioner2.GetInsertReferences(doc, view, wall, along), along);
            }
            return stations;
        }

        private static List<ChainBuilder.Station> IntersectingStations(Document doc, View view, IList<Wall> walls, XYZ along)
        {
            var stations = new List<ChainBuilder.Station>();
            foreach (Wall wall in walls)
            {
                Line line = (wall.Location as LocationCurve)?.Curve as Line;
                if (line == null)
                {
                    continue;
                }
                // Walls without a straight location line are skipped because the wall's line is
                // passed on to GetNearbyWallReferences.
                Collect(doc, stations, WallDimensioner2.GetNearbyWallReferences(doc, view, wall, line, along, null), along);
            }
            return stations;
        }

        private static List<ChainBuilder.Station> GridStations(Document doc, View view, Side side)
        {
            var stations = new List<ChainBuilder.Station>();
            IList<Grid> all;
            try
            {
                // Only grids collected for this view are used, and if collecting throws, the side
                // gets no grid stations.
                all = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_Grids)
                    .WhereElementIsNotElementType()
                    .OfType<Grid>()
                    .ToList();
            }
            catch
            {
                return stations;
            }

            foreach (Grid grid in all)
            {
                GridDimensionService.GridLine line = GridDimensionService.GridLine.From(grid, view);
                // Only grids within about 0.6 degrees of perpendicular to the side are kept,
                // because those are the ones that cross the chain.
                if (line == null || Math.Abs(line.Direction.DotProduct(side.Along)) > 0.01)
                {
                    continue; // ось параллельна стороне, размечается свой строй
                }
                stations.Add(new ChainBuilder.Station
                {
                    Reference = new Reference(grid),
                    At = line.Origin.DotProduct(side.Along),
                });
            }
            // Sorting by position lets the OuterGrids option take the first and last grid as the
            // outermost ones.
            return stations.OrderBy(s => s.At).ToList();
        }

        /// <summary>
        /// References that are null, that fail to resolve or that are not planar faces are skipped.
        /// A station's position is the face origin projected onto the side direction.
        /// </summary>
        private static void Collect(Document doc, List<ChainBuilder.Station> stations, IEnumerable<Reference> references, XYZ along)
        {
            foreach (Reference reference in references)
            {
                if (reference == null)
                {
                    continue;
                }
                PlanarFace face;
                try
                {
                    face = doc.GetElement(reference)
                        ?.GetGeometryObjectFromReference(reference) as PlanarFace;
                }
                catch
                {
                    continue;
                }
                if (face == null)
                {
                    continue;
                }
                stations.Add(new ChainBuilder.Station { Reference = reference, At = face.Origin.DotProduct(along) });
            }
        }

        /// <summary>Итог построения.</summary>
        public class Result
        {
            /// <summary>
            /// Chains is reduced by the count Sweep returns after building.
            /// </summary>
            public int Chains { get; set; }
            public int Duplicates { get; set; }
            public int Empty { get; set; }
            /// <summary>
            /// Failures collects messages for the user and is not part of Summary.
            /// </summary>
            public List<string> Failures { get; } = new List<string>();

            /// <summary>
            /// Example: Chains 3, Duplicates 1 and Empty 0 give "Построено цепочек: 3. Пропущено:
            /// уже построено 1". With no skips, only the first part is shown.
            /// </summary>
            public string Summary
            {
                get
                {
                    string text = "Построено цепочек: " + Chains.ToString();

                    var skipped = new List<string>();
                    if (Duplicates > 0)
                    {
                        skipped.Add("уже построено " + Duplicates.ToString());
                    }
                    if (Empty > 0)
                    {
                        skipped.Add("не из чего " + Empty.ToString());
                    }
                    if (skipped.Count > 0)
                    {
                        text += ". Пропущено: " + string.Join(", ", skipped);
                    }
                    return text;
                }
            }
        }
    }
}
