/*
 * Decides whether a dimension already exists on a view by reducing each dimension to a signature:
 * the sorted element ids of its references, a sign-normalised direction of its line (or none for
 * point-based dimensions), and an anchor point. OnView gathers the signatures of dimension
 * elements on a view into a Set. The public Of overloads build a signature for a dimension that is
 * about to be created, and Actual builds one from a dimension that already exists. Set.Contains
 * scans linearly with Signature.Matches, which compares the ids exactly and the geometry within
 * tolerances. Settle regenerates the document so that Actual reads up-to-date geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlraDex.Dimensions.Services
{
    /// <summary>
    ///     Проверка, есть ли на виде уже такой размер: размеры сравниваются по сигнатуре — элементам ссылок,
    ///     направлению и положению размерной линии.
    /// </summary>
    public static class DimensionDuplicates
    {
        /// <summary>
        ///     Допуск совпадения положения, во внутренних единицах Revit.
        /// </summary>
        private const double PointTolerance = 0.003;

        /// <summary>
        ///     Допуск совпадения направлений.
        /// </summary>
        private const double DirectionTolerance = 0.001;

        /// <summary>
        ///     Сигнатуры размеров, уже стоящих на виде.
        /// </summary>
        public static Set OnView(Document doc, View view)
        {
            // A null document or view yields an empty set with no Problem, so nothing is later
            // reported as a duplicate.
            var result = new Set();
            if (doc == null || view == null)
            {
                return result;
            }

            // Any exception during collection is stored in Problem instead of being thrown;
            // signatures added before the failure stay in the set.
            try
            {
                // Spot categories are collected together with ordinary dimensions; an element adds
                // a signature only if it casts to Dimension below.
                var categories = new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Dimensions,
                    BuiltInCategory.OST_SpotElevations,
                    BuiltInCategory.OST_SpotCoordinates,
                    BuiltInCategory.OST_SpotSlopes
                };

                // Passing view.Id restricts the collector to elements in that view, so dimensions
                // on other views never count as duplicates.
                var collector = new FilteredElementCollector(doc, view.Id)
                    .WherePasses(new ElementMulticategoryFilter(categories))
                    .WhereElementIsNotElementType();

                foreach (Element element in collector)
                {
                    var dimension = element as Dimension;
                    if (dimension != null)
                    {
                        // The private Of can return null, and Set.Add ignores null, so unreadable
                        // dimensions simply leave no trace.
                        result.Add(Of(dimension));
                    }
                }
            }
            catch (Exception ex)
            {
                result.Problem = AlraDex.Core.RevitErrors.Line("Проверка на повторы", ex);
            }

            return result;
        }

        /// <summary>
        ///     Сигнатура уже построенного размера.
        /// </summary>
        public static Signature Actual(Dimension dimension)
        {
            // A null dimension gives a null signature, and Set.Contains never matches null.
            return dimension == null ? null : Of(dimension);
        }

        /// <summary>Регенерация документа перед сравнением.</summary>
        public static void Settle(Document doc)
        {
            // A failed regeneration is swallowed, and the comparison then reads whatever geometry
            // the dimension currently reports.
            try
            {
                doc.Regenerate();
            }
            catch
            {
                // Проверка пойдёт и без регенерации.
            }
        }

        /// <summary>
        /// Tries three shapes in order: a Line, then any bound curve through its two endpoints,
        /// then a single point. Any exception makes the result null, which never matches.
        /// </summary>
        private static Signature Of(Dimension dimension)
        {
            try
            {
                // Ids are collected in reference order and sorted later. Repeated ids are kept, so
                // two faces of one wall contribute the same id twice.
                var elements = new List<long>();
                ReferenceArray references = dimension.References;
                if (references != null)
                {
                    foreach (Reference reference in references)
                    {
                        if (reference != null)
                        {
                            elements.Add(Number(reference.ElementId));
                        }
                    }
                }

                Curve curve = null;
                // If reading Curve throws, curve stays null and the code falls through to the
                // point-based branch.
                try
                {
                    curve = dimension.Curve;
                }
                catch
                {
                }

                var line = curve as Line;
                if (line != null)
                {
                    return OnLine(elements, line.Origin, line.Direction);
                }

                // A bound curve that is not a Line is represented by the straight chord between
                // its ends.
                if (curve != null && curve.IsBound)
                {
                    XYZ start = curve.GetEndPoint(0);
                    XYZ difference = curve.GetEndPoint(1) - start;
                    // A zero-length chord gives no direction, so the point-based branch is used
                    // instead.
                    if (!difference.IsZeroLength())
                    {
                        return OnLine(elements, start, difference.Normalize());
                    }
                }

                // Линии нет: размер задан точкой.
                XYZ between = Point(dimension);
                // With neither a line nor a point, the result is null.
                return between == null ? null : At(elements, between);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        ///     Сигнатура размера по ссылкам и концам размерной линии, ещё до его создания.
        /// </summary>
        public static Signature Of(ReferenceArray references, XYZ start, XYZ end)
        {
            if (start == null || end == null)
            {
                return null;
            }

            // A degenerate line, where start equals end, gives null, so Contains reports no
            // duplicate and creation goes ahead.
            XYZ difference = end - start;
            return difference.IsZeroLength() ? null : OnLine(Elements(references), start, difference.Normalize());
        }

        /// <summary>
        ///     Сигнатура размера, заданного ссылкой и точкой.</summary>
        public static Signature Of(Reference reference, XYZ point)
        {
            if (point == null)
            {
                return null;
            }

            var elements = new List<long>();
            if (reference != null)
            {
                // A null reference leaves the id list empty. The signature can then match only
                // another point signature that also has no ids.
                elements.Add(Number(reference.ElementId));
            }

            return At(elements, point);
        }

        private static Signature OnLine(List<long> ids, XYZ origin, XYZ direction)
        {
            // The anchor is the origin minus its component along the line, which is the foot of
            // the perpendicular from the world origin. For direction (1,0,0), origin (5,2,0) gives
            // anchor (0,2,0), and so does (9,2,0). Two dimensions on the same infinite line
            // therefore share an anchor, whatever their position along it or their length.
            XYZ unit = Canonical(direction);
            return new Signature
            {
                Elements = Sorted(ids),
                Direction = unit,
                Anchor = origin - unit * origin.DotProduct(unit)
            };
        }

        /// <summary>
        /// A null Direction marks a point-based signature, and Matches never pairs it with a
        /// line-based one.
        /// </summary>
        private static Signature At(List<long> ids, XYZ point)
        {
            // Направления нет: размер задан точкой.
            return new Signature { Elements = Sorted(ids), Direction = null, Anchor = point };
        }

        /// <summary>
        /// Sorting a copy makes the element-by-element comparison in Matches independent of
        /// reference order.
        /// </summary>
        private static long[] Sorted(List<long> ids)
        {
            long[] result = ids.ToArray();
            Array.Sort(result);
            return result;
        }

        /// <summary>
        ///     Приводит направление к одному из двух противоположных, чтобы одна и та же линия давала одно направление.
        /// </summary>
        private static XYZ Canonical(XYZ direction)
        {
            // Flips the vector so that its first component clearly away from zero, checking X and
            // then Y, is positive. If both are about zero, Z is made non-negative. For example,
            // (-1,0,0) becomes (1,0,0) and (0,-1,0) becomes (0,1,0). Components within 1e-9 of
            // zero count as zero.
            if (direction.X > 1e-9)
            {
                return direction;
            }

            if (direction.X < -1e-9)
            {
                return -direction;
            }

            if (direction.Y > 1e-9)
            {
                return direction;
            }

            if (direction.Y < -1e-9)
            {
                return -direction;
            }

            return direction.Z < 0 ? -direction : direction;
        }

        /// <summary>
        /// Origin can throw or be null. In either case the LocationPoint is tried, and null is
        /// returned if the element has neither.
        /// </summary>
        private static XYZ Point(Dimension dimension)
        {
            try
            {
                XYZ origin = dimension.Origin;
                if (origin != null)
                {
                    return origin;
                }
            }
            catch
            {
            }

            var location = dimension.Location as LocationPoint;
            return location != null ? location.Point : null;
        }

        private static List<long> Elements(ReferenceArray references)
        {
            var result = new List<long>();
            if (references == null)
            {
                return result;
            }

            foreach (Reference reference in references)
            {
                if (reference != null)
                {
                    result.Add(Number(reference.ElementId));
                }
            }

            return result;
        }

        private static long Number(ElementId id)
        {
            // A null id maps to -1, so null ids compare equal to each other and never equal a real
            // element id.
            return id == null ? -1 : id.Value;
        }

        /// <summary>
        ///     Набор известных сигнатур.
        /// </summary>
        public class Set
        {
            /// <summary>
            /// A plain list: each Contains call walks every stored signature.
            /// </summary>
            private readonly List<Signature> _items = new List<Signature>();

            /// <summary>Описание ошибки, если набор собрать не удалось.</summary>
            public string Problem { get; set; }

            public int Count => _items.Count;

            /// <summary>
            /// A null signature is never reported as contained.
            /// </summary>
            public bool Contains(Signature signature)
            {
                return signature != null && _items.Any(i => i.Matches(signature));
            }

            public void Add(Signature signature)
            {
                if (signature != null)
                {
                    _items.Add(signature);
                }
            }
        }

        /// <summary>Сигнатура размера, по которой ищутся повторы.</summary>
        public class Signature
        {
            /// <summary>Идентификаторы элементов ссылок, отсортированные по возрастанию.</summary>
            public long[] Elements;

            /// <summary>
            ///     Направление размерной линии; пустое у размеров, заданных точкой.
            /// </summary>
            public XYZ Direction;

            /// <summary>Опорная точка размерной линии.</summary>
            public XYZ Anchor;

            public bool Matches(Signature other)
            {
                // Elements is always set through Sorted in this class. Signatures with different
                // id counts fail at once.
                if (other == null || Anchor == null || other.Anchor == null || Elements.Length != other.Elements.Length)
                {
                    return false;
                }

                // Both arrays are sorted, so this positional comparison accepts any two signatures
                // with the same ids, including repeats.
                for (int i = 0; i < Elements.Length; i++)
                {
                    if (Elements[i] != other.Elements[i])
                    {
                        return false;
                    }
                }

                if ((Direction == null) != (other.Direction == null))
                {
                    return false;
                }

                // For unit vectors, the length of the cross product is the sine of the angle
                // between them. Opposite directions give zero and so match, and 0.001 allows about
                // 0.06 degrees.
                if (Direction != null && Direction.CrossProduct(other.Direction).GetLength() > DirectionTolerance)
                {
                    return false;
                }

                // 0.003 is in Revit internal length units (feet), roughly 0.9 mm.
                return Anchor.DistanceTo(other.Anchor) <= PointTolerance;
            }
        }
    }
}
