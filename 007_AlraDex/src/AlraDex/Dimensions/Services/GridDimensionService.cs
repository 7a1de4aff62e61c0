/*
 * Places dimension chains across grid lines in a view, one chain for each set of parallel grids.
 * Collect supplies the grids, GridLine.From reads each grid's straight line as drawn in the view,
 * GroupByDirection sorts them into parallel sets, and BuildChain orders each set, asks Station
 * where the chain should sit and creates it. DimensionDuplicates signatures of existing dimensions
 * are checked before creation and again after regeneration, and the same set grows as chains are
 * kept. All edits sit in one ApiContext transaction, and a failed commit replaces the counts with
 * one rollback message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;

namespace AlraDex.Dimensions.Services
{
    /// <summary>
    /// Размеры по осям: одна цепочка на каждое направление осей.
    /// </summary>
    public static class GridDimensionService
    {
        /// <summary>
        /// One millimetre in feet, Revit's internal unit; paper offsets are multiplied by the view
        /// scale as well.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;

        // направления считаем параллельными до ~0.01 радиана
        private const double AngleTolerance = 0.01;

        /// <summary>
        /// Chains counts chains left on the view, Grids sums the grid count of every chain created,
        /// and Duplicates counts chains skipped or removed because an equal one exists.
        /// </summary>
        public class Result
        {
            public int Chains { get; set; }
            public int Grids { get; set; }
            public int Duplicates { get; set; }
            public List<string> Failures { get; private set; }

            public Result()
            {
                Failures = new List<string>();
            }
        }

        /// <summary>
        /// Прямая оси на виде.
        /// </summary>
        public class GridLine
        {
            public Grid Grid { get; set; }
            public XYZ Start { get; set; }
            public XYZ End { get; set; }

            /// <summary>
            /// Unit vector from the first to the second end of the grid's curve in this view; its
            /// sign follows how the grid was drawn, which is why BuildChain and Station pass it
            /// through Normalize.
            /// </summary>
            public XYZ Direction
            {
                get
                {
                    return (End - Start).Normalize();
                }
            }

            public XYZ Origin
            {
                // Any point on the grid line serves for projections, so the start point is used as
                // the origin.
                get { return Start; }
            }

            /// <summary>
            /// Линия оси на этом виде: сначала границы вида,
            /// если их нет - границы модели.
            /// </summary>
            public static GridLine From(Grid grid, View view)
            {
                if (grid == null || view == null)
                {
                    return null;
                }

                IList<Curve> curves;
                try
                {
                    // ViewSpecific extents follow ends dragged in this view; an exception or empty
                    // result falls through to the Model extents.
                    curves = grid.GetCurvesInView(
                        DatumExtentType.ViewSpecific, view);
                }
                catch
                {
                    curves = null;
                }

                if (curves == null || curves.Count == 0)
                {
                    try
                    {
                        curves = grid.GetCurvesInView(DatumExtentType.Model, view);
                    }
                    catch
                    {
                        return null;
                    }
                }

                if (curves == null || curves.Count == 0)
                {
                    return null;
                }

                // Only the first curve is used and it must be straight, so arc grids never take
                // part in a chain.
                Line line = curves[0] as Line;
                if (line == null)
                {
                    return null;
                }

                return new GridLine
                {
                    Grid = grid,
                    Start = line.GetEndPoint(0),
                    End = line.GetEndPoint(1)
                };
            }
        }

        /// <summary>
        /// Выбранные на виде оси. Если ничего не выбрано - все оси вида,
        /// и тогда wholeView выставляется.
        /// </summary>
        public static List<Grid> Collect(
            Autodesk.Revit.UI.UIDocument uidoc,
            out bool wholeView)
        {
            wholeView = false;
            List<Grid> result = new List<Grid>();
            if (uidoc == null || uidoc.Document == null || uidoc.ActiveView == null)
            {
                return result;
            }

            Document document = uidoc.Document;

            try
            {
                // Non-grid elements in the selection are ignored; an exception while reading the
                // selection keeps whatever was collected so far.
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    Grid g = document.GetElement(id) as Grid;
                    if (g != null)
                    {
                        result.Add(g);
                    }
                }
            }
            catch
            {
            }

            // Any selected grid wins: wholeView stays false and the view's other grids are not
            // added.
            if (result.Count > 0)
            {
                return result;
            }

            wholeView = true;
            try
            {
                // A collector scoped to the active view's id returns only grids present in that
                // view.
                result = new FilteredElementCollector(
                    document, uidoc.ActiveView.Id)
                    .OfCategory(BuiltInCategory.OST_Grids)
                    .WhereElementIsNotElementType()
                    .OfType<Grid>()
                    .ToList();
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Построить размерные цепочки по осям на виде.
        /// </summary>
        public static Result Build(
            Document doc,
            View view,
            IList<Grid> grids,
            double offsetMm,
            DimensionType type)
        {
            Result result = new Result();
            // Fewer than two grids cannot form a chain; nothing is opened or reported.
            if (doc == null || view == null || grids == null || grids.Count < 2)
            {
                return result;
            }

            List<GridLine> lines = new List<GridLine>();
            foreach (Grid grid in grids)
            {
                GridLine line = GridLine.From(grid, view);
                if (line != null)
                {
                    lines.Add(line);
                }
            }

            // Curved or unreadable grids may leave fewer than two usable lines, which is reported
            // as a failure message.
            if (lines.Count < 2)
            {
                result.Failures.Add(
                    "Прямых осей на виде меньше двух, цепочку строить не из чего.");
                return result;
            }

            // шаг - в миллиметрах на бумаге
            int mul = view.Scale > 0 ? view.Scale : 1;
            // Gap between the outermost crossing grid, or the grid ends, and the chain, in model
            // feet: 10 mm at 1:100 gives about 3.28 ft.
            double step = offsetMm * MmToFeet * mul;

            using (Transaction trans = ApiContext.Begin(doc, "AlraDex: размеры по осям"))
            {
                // размеры, которые уже есть на виде
                DimensionDuplicates.Set known = DimensionDuplicates.OnView(doc, view);
                // A problem reading existing dimensions is reported but does not stop the build,
                // so known may then hold fewer signatures.
                if (known.Problem != null)
                {
                    result.Failures.Add(known.Problem);
                }

                // цепочки, построенные этим прогоном
                List<Dimension> built = new List<Dimension>();
                foreach (List<GridLine> group in GroupByDirection(lines))
                {
                    try
                    {
                        bool dup;
                        // False with dup set counts as a duplicate; false without it (no in-plane
                        // normal, no station, zero-length line, null from NewDimension) is skipped
                        // with no message.
                        if (BuildChain(doc, view, group, lines, step, type, known, built, out dup))
                        {
                            result.Chains++;
                            result.Grids += group.Count;
                        }
                        else if (dup)
                        {
                            result.Duplicates++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception in one direction is recorded with up to five grid names,
                        // and the loop goes on to the other directions.
                        result.Failures.Add(AlraDex.Core.RevitErrors.Line(
                            "Оси " + Names(group), ex));
                    }
                }

                // после перестроения вида сверяем фактический состав
                // построенных цепочек: повторы уже имеющихся удаляем
                if (built.Count > 0)
                {
                    // Settle lets the document regenerate first, so Actual reads each new chain as
                    // Revit stored it rather than as it was requested.
                    DimensionDuplicates.Settle(doc);
                    foreach (Dimension dim in built)
                    {
                        DimensionDuplicates.Signature signature =
                            DimensionDuplicates.Actual(dim);
                        // A chain that now matches a known one is deleted; a kept chain is added
                        // to known, so a later chain in built that equals it is removed too.
                        if (known.Contains(signature))
                        {
                            try
                            {
                                doc.Delete(dim.Id);
                            }
                            catch (Exception ex)
                            {
                                result.Failures.Add(AlraDex.Core.RevitErrors.Line(
                                    "Повторная цепочка " + dim.Id
                                    + " осталась на виде",
                                    ex));
                                // A chain that could not be deleted stays counted in Chains.
                                continue;
                            }

                            // The deleted chain moves from the Chains count to Duplicates, while
                            // Grids keeps its contribution.
                            result.Chains--;
                            result.Duplicates++;
                        }
                        else
                        {
                            known.Add(signature);
                        }
                    }
                }

                string problem;
                // On a failed commit a new Result holding only the rollback line is returned,
                // dropping every count.
                if (!ApiContext.Commit(trans, out problem))
                {
                    return new Result
                    {
                        Failures =
                        {
                            ApiContext.RolledBack(
                                "Revit отменил построение, вид не изменён.", problem)
                        }
                    };
                }
            }

            return result;
        }

        private static string Names(IList<GridLine> group)
        {
            // Up to five names joined by commas, plus an ellipsis when the group is longer,
            // keeping failure lines short.
            return string.Join(
                ", ",
                group.Select(g => g.Grid.Name).Take(5))
                + (group.Count > 5 ? "…" : string.Empty);
        }

        /// <summary>
        /// Each line joins the first group whose first line is parallel to it; opposite-pointing
        /// grids land together because the cross-product test ignores sign. Groups of one are
        /// dropped, since a chain needs two grids.
        /// </summary>
        private static List<List<GridLine>> GroupByDirection(IList<GridLine> lines)
        {
            List<List<GridLine>> groups = new List<List<GridLine>>();

            foreach (GridLine line in lines)
            {
                List<GridLine> found = groups.FirstOrDefault(
                    g => Parallel(g[0].Direction, line.Direction));
                if (found == null)
                {
                    found = new List<GridLine>();
                    groups.Add(found);
                }

                found.Add(line);
            }

            return groups.Where(g => g.Count >= 2).ToList();
        }

        private static bool Parallel(XYZ a, XYZ b)
        {
            // For unit vectors the cross product length is the sine of the angle, so under 0.01
            // means within about 0.01 radian, either way round.
            return a.CrossProduct(b).GetLength() < AngleTolerance;
        }

        /// <summary>
        /// Цепочка для одного направления: все параллельные оси
        /// в одну цепочку.
        /// </summary>
        private static bool BuildChain(
            Document doc,
            View view,
            IList<GridLine> group,
            IList<GridLine> all,
            double offset,
            DimensionType type,
            DimensionDuplicates.Set known,
            IList<Dimension> built,
            out bool duplicate)
        {
            // duplicate is set only when the signature check finds the chain already known; every
            // other false return leaves it false.
            duplicate = false;
            // направление со знаком, приведённым к одному написанию
            XYZ direction = Normalize(group[0].Direction);

            // нормаль к оси в плоскости вида
            XYZ across = view.ViewDirection.CrossProduct(direction);
            // Grids running along the view direction have no in-plane normal, so no chain is built
            // for them.
            if (across.IsZeroLength())
            {
                return false;
            }

            across = across.Normalize();

            // оси цепочки - по нормали, чтобы ссылки шли по порядку
            List<GridLine> ordered = group
                .OrderBy(g => g.Origin.DotProduct(across))
                .ToList();

            // station is a scalar position along the grid direction where the dimension line will
            // sit.
            double station;
            if (!Station(view, group, all, direction, offset, out station))
            {
                return false;
            }

            GridLine first = ordered.First();
            GridLine last = ordered.Last();

            // концы размерной линии - проекции крайних осей на станцию
            XYZ a = first.Origin
                + direction * (station - first.Origin.DotProduct(direction));
            // Each end slides its grid's origin along the grid until its projection equals
            // station, so both ends sit on their grids at the same position; an origin projecting
            // to 2 with station 20 moves 18 ft along the direction.
            XYZ b = last.Origin
                + direction * (station - last.Origin.DotProduct(direction));

            // Coincident ends, as with grids lying on top of each other, give no line to dimension
            // along.
            if (a.DistanceTo(b) < 1e-6)
            {
                return false;
            }

            ReferenceArray references = new ReferenceArray();
            foreach (GridLine g in ordered)
            {
                // References go in cross order, so the chain's segments run from one extreme grid
                // to the other.
                references.Append(new Reference(g.Grid));
            }

            Line dimensionLine = Line.CreateBound(a, b);

            // такая цепочка уже есть на виде - повтор
            DimensionDuplicates.Signature signature = DimensionDuplicates.Of(
                references, a, b);
            // A chain equal to one already on the view, or one kept earlier in this run, is not
            // created.
            if (known.Contains(signature))
            {
                duplicate = true;
                return false;
            }

            // With no type given, the overload without a type is called instead.
            Dimension created = type != null
                ? doc.Create.NewDimension(view, dimensionLine, references, type)
                : doc.Create.NewDimension(view, dimensionLine, references);

            if (created == null)
            {
                return false;
            }

            // Kept for the check against existing dimensions that Build runs after regeneration.
            built.Add(created);

            return true;
        }

        /// <summary>
        /// Положение цепочки вдоль направления осей: за крайней
        /// из поперечных осей, а без них - за концами самих осей,
        /// со стороны верха или левого края вида.
        /// </summary>
        private static bool Station(
            View view,
            IList<GridLine> group,
            IList<GridLine> all,
            XYZ direction,
            double offset,
            out double station)
        {
            station = 0;

            // Grids perpendicular to this direction are the crossing ones; projecting their
            // origins onto the direction gives where each crosses this set.
            List<double> others = all
                .Where(g => Math.Abs(Normalize(g.Direction).DotProduct(direction)) < AngleTolerance)
                .Select(g => g.Origin.DotProduct(direction))
                .ToList();

            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();

            double vertical = direction.DotProduct(up);
            double across = direction.DotProduct(right);
            // Picks the end that is up in the view, or the left end for grids running more across
            // than up. A grid pointing up gives vertical = 1, so true and past the largest
            // position; one pointing right gives across = 1, so false and below the smallest
            // position, which is leftmost.
            bool towardsUp = Math.Abs(vertical) >= Math.Abs(across)
                ? vertical > 0
                : across < 0;

            if (others.Count > 0)
            {
                // Placing the chain beyond the outermost crossing grid by the offset keeps it
                // clear of the grid intersections.
                station = towardsUp
                    ? others.Max() + offset
                    : others.Min() - offset;
                return true;
            }

            // без поперечных осей размер выносится за концы осей
            List<double> ends = group
                .SelectMany(g => new[]
                {
                    g.Start.DotProduct(direction),
                    g.End.DotProduct(direction)
                })
                .ToList();

            if (ends.Count == 0)
            {
                return false;
            }

            // Without crossing grids the chain sits beyond the farthest grid end on the chosen
            // side, by the same offset.
            station = towardsUp
                ? ends.Max() + offset
                : ends.Min() - offset;
            return true;
        }

        /// <summary>
        /// Одно написание на направление: X и -X считаются одним
        /// направлением, знак берётся положительным по ведущей
        /// координате.
        /// </summary>
        private static XYZ Normalize(XYZ direction)
        {
            // A null direction is treated as the X axis.
            if (direction == null)
            {
                return XYZ.BasisX;
            }

            // The larger of Y and X decides which component is made positive, with ties going to
            // Y: (-0.6, -0.8, 0) becomes (0.6, 0.8, 0) and (-1, 0, 0) becomes (1, 0, 0).
            if (Math.Abs(direction.Y) >= Math.Abs(direction.X))
            {
                return direction.Y < 0 ? -direction : direction;
            }

            return direction.X < 0 ? -direction : direction;
        }

        /// <summary>
        /// Типы размеров, годные под оси: линейные.
        /// </summary>
        public static List<DimensionType> LinearTypes(Document doc)
        {
            // Collects every DimensionType in the document whose style is Linear, sorted by name
            // in the current culture; types whose style cannot be read are left out, and a
            // collector failure yields an empty list.
            List<DimensionType> result = new List<DimensionType>();
            if (doc == null)
            {
                return result;
            }

            try
            {
                result = new FilteredElementCollector(doc)
                    .OfClass(typeof(DimensionType))
                    .Cast<DimensionType>()
                    .Where(t =>
                    {
                        try
                        {
                            return t.StyleType == DimensionStyleType.Linear;
                        }
                        catch
                        {
                            return false;
                        }
                    })
                    .OrderBy(t => t.Name, StringComparer.CurrentCulture)
                    .ToList();
            }
            catch
            {
            }

            return result;
        }
    }
}
