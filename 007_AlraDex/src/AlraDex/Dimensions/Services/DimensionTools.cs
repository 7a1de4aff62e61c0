/*
 * Works on linear dimensions already placed in a view. It picks them from the selection, merges
 * collinear ones into a single chain, and shifts them sideways by an offset measured on paper.
 * Merge and Move each wrap their edits in one ApiContext transaction and report counts and
 * messages in a Result. If the final commit fails, a fresh Result holding only the rollback
 * message replaces those counts. Merge turns each dimension into an Item holding its line
 * endpoints, groups Items that share a line, and rebuilds each group with MergeGroup in its own
 * subtransaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;

namespace AlraDex.Dimensions.Services
{
    /// <summary>
    /// Работа с уже существующими размерами.
    /// </summary>
    public static class DimensionTools
    {
        /// <summary>
        /// One millimetre in Revit's internal length unit, feet (1 / 304.8); it is multiplied by
        /// view.Scale to turn paper millimetres into model distance.
        /// </summary>
        private const double MmToFeet = 0.0032808398950131233;

        /// <summary>
        /// Размеры, выбранные на виде, без высотных отметок.
        /// </summary>
        public static List<Dimension> Selected(Autodesk.Revit.UI.UIDocument uidoc)
        {
            // A missing document gives an empty list; any exception while reading the selection is
            // swallowed, so the caller gets whatever was collected before it.
            List<Dimension> result = new List<Dimension>();
            if (uidoc == null || uidoc.Document == null)
            {
                return result;
            }

            Document document = uidoc.Document;
            try
            {
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    Dimension d = document.GetElement(id) as Dimension;
                    // Spot dimensions derive from Dimension but are left out, so only ordinary
                    // dimensions reach Merge and Move.
                    if (d != null && !(d is SpotDimension))
                    {
                        result.Add(d);
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Размер всё ещё существует.
        /// </summary>
        public static bool Alive(Element element)
        {
            try
            {
                // IsValidObject turns false once the element is deleted or undone; reading it on a
                // stale handle can itself throw, and that case is reported as not alive.
                return element != null && element.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counts shared by Merge and Move: Done and Skipped count source dimensions, and Failures
        /// collects one readable line per exception or rollback.
        /// </summary>
        public class Result
        {
            public int Done { get; set; }
            public int Skipped { get; set; }
            public List<string> Failures { get; private set; }

            public Result()
            {
                Failures = new List<string>();
            }
        }

        /// <summary>
        /// Соединить размеры одной прямой в одну цепочку.
        ///
        /// Новая цепочка строится поверх всех ссылок всех выбранных
        /// размеров, от крайней к крайней. Потом исходные размеры
        /// удаляются. Если новая цепочка не получилась, старые
        /// не трогаем, иначе выбранный размер пропадёт совсем.
        /// </summary>
        public static Result Merge(
            Document doc,
            View view,
            IList<Dimension> dimensions)
        {
            Result result = new Result();
            // With fewer than two inputs there is nothing to join, so an empty Result comes back
            // without opening a transaction.
            if (doc == null || view == null || dimensions == null
                || dimensions.Count < 2)
            {
                return result;
            }

            List<Item> items = new List<Item>();
            foreach (Dimension d in dimensions)
            {
                Item it = Item.From(d);
                if (it != null)
                {
                    items.Add(it);
                }
                else
                {
                    // Dimensions without a straight, non-degenerate line are counted as skipped
                    // here and take no further part.
                    result.Skipped++;
                }
            }

            if (items.Count < 2)
            {
                result.Failures.Add(
                    "Соединять нечего: нужно хотя бы два прямых размера.");
                return result;
            }

            using (Transaction trans = ApiContext.Begin(doc, "AlraDex: соединить размеры"))
            {
                // Collinearity tolerance is 3 mm on paper: at 1:100 that is 0.00328 × 3 × 100 ≈
                // 0.98 ft of model distance; a non-positive scale falls back to 1.
                double tolerance = MmToFeet * 3 * (view.Scale > 0 ? view.Scale : 1);
                foreach (List<Item> group in GroupByLine(items, tolerance))
                {
                    // A dimension that shares its line with no other selected one stays as it is
                    // and counts as skipped.
                    if (group.Count < 2)
                    {
                        result.Skipped += group.Count;
                        continue;
                    }

                    // Each group gets its own subtransaction, so a failed group is undone alone
                    // while groups merged earlier stay in the outer transaction.
                    using (SubTransaction sub = new SubTransaction(doc))
                    {
                        sub.Start();
                        try
                        {
                            if (MergeGroup(doc, view, group))
                            {
                                sub.Commit();
                                result.Done += group.Count;
                            }
                            else
                            {
                                sub.RollBack();
                                result.Skipped += group.Count;
                            }
                        }
                        catch (Exception ex)
                        {
                            // RollBack may itself throw if the subtransaction has already ended;
                            // that is swallowed so the original exception message still gets
                            // recorded.
                            try
                            {
                                sub.RollBack();
                            }
                            catch
                            {
                            }

                            result.Failures.Add(AlraDex.Core.RevitErrors.Line("Размеры", ex));
                        }
                    }
                }

                string detail;
                // If Revit rejects the whole transaction, the per-group counts no longer describe
                // the model, so a new Result with only the rollback message replaces them.
                if (!ApiContext.Commit(trans, out detail))
                {
                    Result rolled = new Result();
                    rolled.Failures.Add(ApiContext.RolledBack(
                        "Revit отменил правку, вид не изменён.", detail));
                    return rolled;
                }
            }

            return result;
        }

        /// <summary>
        /// Snapshot of a dimension's straight line: the two points used both for grouping and for
        /// finding the ends of a merged chain.
        /// </summary>
        private class Item
        {
            public Dimension Dimension { get; set; }
            public XYZ Start { get; set; }
            public XYZ End { get; set; }

            public XYZ Direction
            {
                get
                {
                    // Recomputed on every read from Start and End; From rejects coincident points,
                    // so Normalize never receives a zero vector.
                    return (End - Start).Normalize();
                }
            }

            public static Item From(Dimension dimension)
            {
                if (dimension == null)
                {
                    return null;
                }

                Curve curve;
                try
                {
                    curve = dimension.Curve;
                }
                catch
                {
                    return null;
                }

                Line line = curve as Line;
                if (line == null)
                {
                    return null;
                }

                XYZ start;
                XYZ end;
                try
                {
                    // An unbound line has no end points, so the origin and a point one unit along
                    // its direction give the two points, which is enough for direction and
                    // collinearity tests.
                    if (line.IsBound)
                    {
                        start = line.GetEndPoint(0);
                        end = line.GetEndPoint(1);
                    }
                    else
                    {
                        start = line.Origin;
                        end = line.Origin + line.Direction;
                    }
                }
                catch
                {
                    return null;
                }

                // Points closer than 1e-9 ft give no usable direction, so such a dimension is
                // rejected.
                if (start.DistanceTo(end) < 1e-9)
                {
                    return null;
                }

                return new Item
                {
                    Dimension = dimension,
                    Start = start,
                    End = end
                };
            }
        }

        /// <summary>
        /// Builds one dimension over the union of the group's references and deletes the originals.
        /// Returns false when nothing changed, throws when deletion leaves an original behind;
        /// Merge rolls back the subtransaction in both cases.
        /// </summary>
        private static bool MergeGroup(Document doc, View view, IList<Item> group)
        {
            ReferenceArray references = new ReferenceArray();
            // Stable representation strings identify the same geometric reference even when it
            // comes from different dimensions; ordinal comparison matches them exactly.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Item it in group)
            {
                ReferenceArray refs;
                try
                {
                    refs = it.Dimension.References;
                }
                catch
                {
                    // A dimension whose references cannot be read adds none, while the rest of the
                    // group still contributes.
                    continue;
                }

                if (refs == null)
                {
                    continue;
                }

                foreach (Reference r in refs)
                {
                    if (r == null)
                    {
                        continue;
                    }

                    string key;
                    try
                    {
                        key = r.ConvertToStableRepresentation(doc);
                    }
                    catch
                    {
                        continue;
                    }

                    // одна точка и на двух исходных размерах - Revit такое
                    // размером не примет
                    if (seen.Add(key))
                    {
                        references.Append(r);
                    }
                }
            }

            // A dimension needs at least two distinct references; two sources that together point
            // at only one reference end here with no change.
            if (references.Size < 2)
            {
                return false;
            }

            // концы цепочки - крайние точки всех исходных размеров
            XYZ direction = group[0].Direction;
            List<XYZ> points = group
                .SelectMany(i => new[] { i.Start, i.End })
                .ToList();
            // Projecting every endpoint onto the direction gives scalar positions along the line;
            // for endpoints at 0, 5 and 5, 12 this gives lo = 0 and hi = 12, the outer ends of the
            // whole group.
            double lo = points.Min(p => p.DotProduct(direction));
            double hi = points.Max(p => p.DotProduct(direction));

            XYZ origin = group[0].Start;
            // a and b lie on the first dimension's line at positions lo and hi: start from its
            // Start and slide along the direction by the difference between the target and Start's
            // own projection.
            XYZ a = origin + direction * (lo - origin.DotProduct(direction));
            XYZ b = origin + direction * (hi - origin.DotProduct(direction));

            if (a.DistanceTo(b) < 1e-6)
            {
                return false;
            }

            // The new chain reuses the first dimension's type; when that is null, the overload
            // without a type is called instead.
            DimensionType type = group[0].Dimension.DimensionType;
            Dimension created = type != null
                ? doc.Create.NewDimension(view, Line.CreateBound(a, b), references, type)
                : doc.Create.NewDimension(view, Line.CreateBound(a, b), references);

            if (created == null)
            {
                return false;
            }

            // прежние размеры убираем только когда новый уже есть:
            // если создание не удалось, вид остаётся как был
            List<ElementId> old = group.Select(i => i.Dimension.Id).ToList();
            doc.Delete(old);
            // GetElement returns null for a deleted id; any survivor means the group was only
            // partly removed, and the throw makes Merge roll back the new chain together with the
            // deletions.
            if (old.Any(id => doc.GetElement(id) != null))
            {
                throw new InvalidOperationException(
                    "прежние размеры не удалились, соединение отменено");
            }

            return true;
        }

        /// <summary>
        /// Размеры одной прямой: одно направление и одна линия через них.
        /// Параллельные линии в цепочку не клеят.
        /// </summary>
        private static List<List<Item>> GroupByLine(IList<Item> items, double tolerance)
        {
            // Greedy grouping: each item joins the first group whose first item lies on its line,
            // otherwise it starts a new group. Only the first item of a group is tested, so the
            // result can depend on input order.
            List<List<Item>> list = new List<List<Item>>();
            foreach (Item item in items)
            {
                List<Item> found = list.FirstOrDefault(
                    g => SameLine(g[0], item, tolerance));
                if (found == null)
                {
                    found = new List<Item>();
                    list.Add(found);
                }

                found.Add(item);
            }

            return list;
        }

        private static bool SameLine(Item a, Item b, double tolerance)
        {
            // For unit vectors a cross product longer than 0.01 means an angle above about 0.01
            // radian; opposite directions give length 0 and still count as one line.
            if (a.Direction.CrossProduct(b.Direction).GetLength() > 0.01)
            {
                return false;
            }

            XYZ d = b.Start - a.Start;
            // Subtracting the along-line part of the offset between the two starts leaves the
            // perpendicular distance from b's start to a's line, which must be under the
            // tolerance.
            return (d - a.Direction * d.DotProduct(a.Direction)).GetLength() < tolerance;
        }

        /// <summary>
        /// Сдвинуть выбранные размеры по нормали к их измерению.
        /// </summary>
        public static Result Move(
            Document doc,
            View view,
            IList<Dimension> dimensions,
            double offsetMm)
        {
            Result result = new Result();
            // Empty input returns an empty Result without a transaction, as does an offset that
            // works out to zero below.
            if (doc == null || view == null || dimensions == null
                || dimensions.Count == 0)
            {
                return result;
            }

            int mul = view.Scale > 0 ? view.Scale : 1;
            // Offset is in paper millimetres: 5 mm at 1:50 moves 5 × 0.00328 × 50 ≈ 0.82 ft in the
            // model, and the sign of offsetMm picks the side.
            double amount = offsetMm * MmToFeet * mul;
            if (Math.Abs(amount) < 1e-9)
            {
                return result;
            }

            using (Transaction trans = ApiContext.Begin(doc, "AlraDex: сдвинуть размеры"))
            {
                foreach (Dimension dimension in dimensions)
                {
                    Item item = Item.From(dimension);
                    if (item == null)
                    {
                        result.Skipped++;
                        continue;
                    }

                    // нормаль в плоскости вида
                    XYZ normal = view.ViewDirection
                        .CrossProduct(item.Direction);
                    // A dimension line running along the view direction has no in-plane normal, so
                    // it is skipped.
                    if (normal.IsZeroLength())
                    {
                        result.Skipped++;
                        continue;
                    }

                    try
                    {
                        // Each dimension is moved on its own; a failure is recorded and the loop
                        // goes on, so the rest still move in the same transaction.
                        ElementTransformUtils.MoveElement(
                            doc,
                            dimension.Id,
                            normal.Normalize() * amount);
                        result.Done++;
                    }
                    catch (Exception ex)
                    {
                        result.Failures.Add(AlraDex.Core.RevitErrors.Line("Размер", ex));
                    }
                }

                string detail;
                // As in Merge, a failed commit discards the per-dimension counts in favour of a
                // single rollback message.
                if (!ApiContext.Commit(trans, out detail))
                {
                    Result rolled = new Result();
                    rolled.Failures.Add(ApiContext.RolledBack(
                        "Revit отменил правку, вид не изменён.", detail));
                    return rolled;
                }
            }

            return result;
        }
    }
}
