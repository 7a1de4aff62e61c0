/*
 * Reads the geometry of a family instance and describes its cross-section. Analyze moves the
 * largest solid into the instance's own axes and measures its bounding box. It takes the longest
 * direction, Z or X, as the member axis and sorts the section into rectangular or round by volume
 * ratio. It returns a Section, or null together with a Russian reason in `problem`. Cover turns a
 * cover in millimetres into feet or falls back to the host's common cover. LargestSolid and Solids
 * walk the element geometry recursively, including nested geometry instances.
 */
using Autodesk.Revit.DB;

namespace AlraDex.Reinforcement.Services
{
    /// <summary>
    /// Приводит солид элемента к осям семейства и определяет габариты и форму
    /// сечения: прямоугольное или круглое.
    /// </summary>
    public static class SectionAnalyzer
    {
        private const double MmToFeet = 1.0 / 304.8;

        /// <summary>
        /// Допуск отношения объёма к объёму описанного параллелепипеда для
        /// прямоугольного сечения, 6 процентов.
        /// </summary>
        private const double RectangleTolerance = 0.06;

        /// <summary>Доля площади круга от описанного квадрата, π/4.</summary>
        private const double RoundRatio = System.Math.PI / 4.0;

        /// <summary>
        /// Допуск круглого сечения, 5 процентов: и для доли объёма, и для
        /// разницы сторон описанного прямоугольника.
        /// </summary>
        private const double RoundTolerance = 0.05;

        public static Section Analyze(Element element, out string problem)
        {
            // On success `problem` stays null. Every failure branch sets a message and returns
            // null.
            problem = null;
            var instance = element as FamilyInstance;
            if (instance == null)
            {
                problem = "не семейство, армирование по сечению не построить";
                return null;
            }

            Transform toWorld;
            try
            {
                toWorld = instance.GetTransform();
            }
            catch
            {
                problem = "не удалось получить положение элемента";
                return null;
            }

            if (toWorld == null)
            {
                problem = "не удалось получить положение элемента";
                return null;
            }

            var solid = LargestSolid(element);
            if (solid == null)
            {
                problem = "у элемента нет геометрии";
                return null;
            }

            Solid local;
            try
            {
                // Applying the inverse of the instance transform brings world geometry into family
                // coordinates, so the bounding box lines up with the member's own axes.
                local = SolidUtils.CreateTransformed(solid, toWorld.Inverse);
            }
            catch
            {
                problem = "не удалось привести геометрию к осям элемента";
                return null;
            }

            BoundingBoxXYZ bb;
            try
            {
                bb = local.GetBoundingBox();
            }
            catch
            {
                problem = "не удалось измерить сечение";
                return null;
            }

            if (bb == null)
            {
                problem = "не удалось измерить сечение";
                return null;
            }

            // The `min` and `max` corners, used for the start and centre, pass through the box's
            // own transform. The extents `sx`, `sy` and `sz` come from the raw Min and Max.
            var min = bb.Transform.OfPoint(bb.Min);
            var max = bb.Transform.OfPoint(bb.Max);

            double sx = bb.Max.X - bb.Min.X;
            double sy = bb.Max.Y - bb.Min.Y;
            double sz = bb.Max.Z - bb.Min.Z;

            // The 1e-6 limit is in feet, Revit's internal length unit.
            if (sx < 1e-6 || sy < 1e-6 || sz < 1e-6)
            {
                problem = "нулевые габариты";
                return null;
            }

            // Z wins ties. X is chosen only when it is strictly longer than Z and not shorter than
            // Y. For sx=1, sy=3, sz=2 neither flag is set, and the element is rejected as Y-axis.
            bool axisIsZ = sz >= sx && sz >= sy;
            bool axisIsX = !axisIsZ && sx >= sy && sx >= sz;
            if (!axisIsZ && !axisIsX)
            {
                problem = "ось элемента идёт вдоль Y, такое семейство не поддерживается";
                return null;
            }

            double width;
            double height;
            double length;
            double start;
            double u;
            double v;

            if (axisIsZ)
            {
                width = sx;
                height = sy;
                length = sz;
                start = min.Z;
                u = (min.X + max.X) / 2;
                v = (min.Y + max.Y) / 2;
            }
            else
            {
                // For an X-axis member, the section lies in the Y–Z plane and the axis starts at
                // the smallest X.
                width = sy;
                height = sz;
                length = sx;
                start = min.X;
                u = (min.Y + max.Y) / 2;
                v = (min.Z + max.Z) / 2;
            }

            // Форму сечения определяем по отношению объёма солида к объёму
            // описанного параллелепипеда: около 1 — прямоугольник, около π/4
            // при равных сторонах — круг.
            bool isRound = false;
            try
            {
                // Despite its name, `xy` is the volume of the bounding box.
                var xy = width * height * length;
                if (xy > 0.0)
                {
                    // The ratio has no units. For a round 400 mm column it is about 0.785 (π/4),
                    // which is accepted within 0.735–0.835 if the sides differ by 5% or less. A
                    // rectangle needs 0.94–1.06. A value of 0.9 fits neither and is rejected.
                    double vratio = local.Volume / xy;
                    if (System.Math.Abs(vratio - 1.0) <= RectangleTolerance)
                    {
                        // Прямоугольник.
                        isRound = false;
                    }
                    else if (System.Math.Abs(vratio - RoundRatio) <= RoundTolerance
                        && System.Math.Abs(width - height) / System.Math.Max(width, height) <= RoundTolerance)
                    {
                        isRound = true;
                    }
                    else
                    {
                        problem = "сечение не прямоугольное и не круглое, такое армирование не поддерживается";
                        return null;
                    }
                }
            }
            catch
            {
                // При сбое сечение считается прямоугольным.
                isRound = false;
            }

            return new Section
            {
                ToWorld = toWorld,
                Width = width,
                Height = height,
                Length = length,
                AxisStart = start,
                CenterU = u,
                CenterV = v,
                AxisIsZ = axisIsZ,
                IsRound = isRound
            };
        }

        /// <summary>
        /// Защитный слой в футах: заданный в окне, а при нуле или меньше — общий защитный слой
        /// самого элемента (0, если у элемента его нет).
        /// </summary>
        public static double Cover(Element host, double coverMm)
        {
            // A positive value wins. For example, 50 mm becomes 50 / 304.8 ≈ 0.164 ft.
            if (coverMm > 0) return coverMm * MmToFeet;
            try
            {
                // If the host has no rebar host data or no common cover type, the result falls to
                // 0.
                var type = Autodesk.Revit.DB.Structure.RebarHostData.GetRebarHostData(host)?.GetCommonCoverType();
                return type != null ? type.CoverDistance : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Наибольший по объёму солид из геометрии элемента.
        /// </summary>
        private static Solid LargestSolid(Element element)
        {
            GeometryElement geometry;
            try
            {
                // Fine detail level requests the most detailed geometry representation.
                geometry = element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
            }
            catch
            {
                return null;
            }

            if (geometry == null)
            {
                return null;
            }

            Solid best = null;
            foreach (var solid in Solids(geometry))
            {
                // Solids of 1e-9 cubic feet or less are ignored. If no solid remains, the method
                // returns null.
                if (solid.Volume <= 1e-9)
                {
                    continue;
                }

                // The strict comparison keeps the first solid when two have equal volume.
                if (best == null || solid.Volume > best.Volume)
                {
                    best = solid;
                }
            }

            return best;
        }

        private static System.Collections.Generic.IEnumerable<Solid> Solids(GeometryElement geometry)
        {
            foreach (var obj in geometry)
            {
                var solid = obj as Solid;
                if (solid != null)
                {
                    yield return solid;
                    continue;
                }

                var instance = obj as GeometryInstance;
                if (instance == null)
                {
                    continue;
                }

                GeometryElement inner;
                try
                {
                    // Instance geometry comes back already moved by the instance's placement. An
                    // instance whose geometry cannot be read, or is null, is skipped and the walk
                    // continues.
                    inner = instance.GetInstanceGeometry();
                }
                catch
                {
                    continue;
                }

                if (inner == null)
                {
                    continue;
                }

                // Recursion collects solids from instances nested at any depth.
                foreach (var nested in Solids(inner))
                {
                    yield return nested;
                }
            }
        }
    }
}
