/*
 * Finds where MEP runs cross building elements and proposes an opening for each crossing, with its
 * size taken from settings. Find collects curve-located runs and host elements from the current
 * document and from loaded links, and keeps each link's transform with its hosts. For every run it
 * reads the outer size through SizeOf, then intersects the run's location curve with every solid
 * SolidsOf yields for every host. It emits one candidate per intersection segment. Most API calls
 * are wrapped so that a failure skips the item or falls back to a default instead of stopping the
 * search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Openings.Models;
using App.Model;

namespace AlraDex.Openings.Services
{
    /// <summary>Параметры поиска коллизий MEP.</summary>
    public class OpeningSettings
    {
        /// <summary>
        /// Added on both sides, so each opening dimension grows by twice this value.
        /// </summary>
        public double ClearanceMm = 50.0;     // зазор вокруг трассы с каждой стороны
        /// <summary>
        /// A lower bound applied separately to diameter, width and height.
        /// </summary>
        public double MinSizeMm   = 50.0;     // минимальный размер проёма
        /// <summary>
        /// When off, a round run gets a square opening sized from its diameter.
        /// </summary>
        public bool RoundForRound = true;     // круглая трасса даёт круглый проём

        public bool SearchInLinks = true;     // искать конструкции в связанных файлах
        public bool SearchInHost  = true;     // и в текущем документе

        public string Section      = string.Empty;
        public string Author       = string.Empty;
    }

    /// <summary>
    /// Геометрический поиск коллизий «трасса × конструкция». Трасса берётся как
    /// отрезок своей оси; конструкция — настоящая геометрия.
    /// </summary>
    public static class IntersectionFinder
    {
        /// <summary>
        /// Only elements whose Location is a LocationCurve are used further, because CurveOf gives
        /// null otherwise.
        /// </summary>
        internal static readonly BuiltInCategory[] MepCategories =
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_Conduit
        };

        internal static readonly BuiltInCategory[] HostCategories =
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_Floors
        };

        /// <summary>
        /// Returns an empty list when doc is null, no runs are found or no hosts are found. A null
        /// settings uses the defaults. progress, when given, receives the run and host counts.
        /// </summary>
        public static List<OpeningCandidate> Find(Document doc, OpeningSettings settings, System.Action<string> progress = null)
        {
            List<OpeningCandidate> result = new List<OpeningCandidate>();
            if (doc == null)
            {
                return result;
            }
            settings = settings ?? new OpeningSettings();

            List<Element> mepElements = Collect(doc, MepCategories).ToList();
            if (mepElements.Count == 0)
            {
                return result;
            }
            if (progress != null)
            {
                progress("Трасс найдено: " + mepElements.Count);
            }

            // Конструкции со своей системой координат: элемент связи приходит
            // в координатах связи, поэтому геометрию надо перевести.
            List<Tuple<Element, Transform, RevitLinkInstance>> hosts =
                new List<Tuple<Element, Transform, RevitLinkInstance>>();
            // Hosts in the current document need no transform and have no link, so the link fields
            // of their candidates stay null.
            if (settings.SearchInHost)
            {
                foreach (Element host in Collect(doc, HostCategories))
                {
                    hosts.Add(Tuple.Create<Element, Transform, RevitLinkInstance>(
                        host, Transform.Identity, null));
                }
            }
            if (settings.SearchInLinks)
            {
                foreach (RevitLinkInstance link in
                         new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    // Links that throw or give a null document are skipped, which covers links
                    // without a loaded document.
                    Document linked;
                    try { linked = link.GetLinkDocument(); }
                    catch { continue; }
                    if (linked == null)
                    {
                        continue;
                    }
                    // If the transform cannot be read, identity is used, and that link's geometry
                    // stays in link coordinates.
                    Transform transform;
                    try { transform = link.GetTransform(); }
                    catch { transform = Transform.Identity; }
                    foreach (Element host in Collect(linked, HostCategories))
                    {
                        hosts.Add(Tuple.Create(host, transform, link));
                    }
                }
            }
            if (hosts.Count == 0)
            {
                return result;
            }
            if (progress != null)
            {
                progress("Конструкций найдено: " + hosts.Count);
            }

            // Converted to internal units (feet), e.g. 50 mm is about 0.164 ft, to match curve and
            // solid coordinates.
            double clearance = MmToFeet(settings.ClearanceMm);
            double minSize = MmToFeet(settings.MinSizeMm);
            Options geometryOptions = new Options
            {
                ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Medium
            };

            // The work grows as runs × hosts × solids. Host geometry is read again for every run.
            foreach (Element mep in mepElements)
            {
                Curve mepCurve = CurveOf(mep);
                if (ReferenceEquals(mepCurve, null))
                {
                    continue;
                }
                double outsideWidth;
                double outsideHeight;
                double outsideDiameter;
                // True means round, with outsideDiameter set. False means width and height are
                // set, or all three are zero when nothing was found.
                bool roundTube = SizeOf(mep, out outsideWidth, out outsideHeight, out outsideDiameter);

                foreach (Tuple<Element, Transform, RevitLinkInstance> item in hosts)
                {
                    Element host = item.Item1;
                    foreach (Solid solid in SolidsOf(host, geometryOptions, item.Item2))
                    {
                        SolidCurveIntersection intersection;
                        try
                        {
                            // A solid the intersection throws on is skipped, and the other solids
                            // of the host are still checked.
                            intersection = solid.IntersectWithCurve(mepCurve, new SolidCurveIntersectionOptions());
                        }
                        catch
                        {
                            continue;
                        }
                        if (ReferenceEquals(intersection, null) || intersection.SegmentCount == 0)
                        {
                            continue;
                        }
                        // One curve can pass through a solid more than once. Each segment becomes
                        // its own candidate, and s goes into its key.
                        for (int s = 0; s < intersection.SegmentCount; s++)
                        {
                            Curve segment;
                            try { segment = intersection.GetCurveSegment(s); }
                            catch { continue; }
                            if (ReferenceEquals(segment, null))
                            {
                                continue;
                            }
                            XYZ entry = segment.GetEndPoint(0);
                            XYZ exit = segment.GetEndPoint(1);
                            double depth = entry.DistanceTo(exit);
                            // Near-zero segments, in feet, come from the curve only touching the
                            // solid and give no opening.
                            if (depth < 1e-6)
                            {
                                continue;
                            }

                            // Center is the segment midpoint and Direction points from entry to
                            // exit. Depth is the length of the run inside the solid.
                            OpeningCandidate candidate = new OpeningCandidate
                            {
                                MepId = mep.Id,
                                HostId = host.Id,
                                LinkId = item.Item3 != null ? item.Item3.Id : (ElementId)null,
                                LinkTypeId = item.Item3 != null ? item.Item3.GetTypeId() : (ElementId)null,
                                HostInLink = item.Item3 != null,
                                Center = (entry + exit) / 2.0,
                                Direction = (exit - entry).Normalize(),
                                Depth = depth,
                                Shape = roundTube && settings.RoundForRound ? ProfileShape.Round : ProfileShape.Rectangular,
                                MepName = Describe(mep),
                                HostName = Describe(host) + (item.Item3 != null ? " (связь)" : string.Empty),
                                Key = KeyOf(mep, host, s)
                            };
                            if (candidate.Shape == ProfileShape.Round)
                            {
                                // Example: outer diameter 0.5 ft with clearance 50 mm (0.164 ft)
                                // gives 0.5 + 0.328 = 0.828 ft. That is above minSize, so the
                                // minimum does not apply.
                                candidate.Diameter = System.Math.Max(minSize, outsideDiameter + 2 * clearance);
                            }
                            else
                            {
                                // A round run with RoundForRound off uses its diameter for both
                                // sides.
                                double meetWidth = roundTube ? outsideDiameter : outsideWidth;
                                double meetHeight = roundTube ? outsideDiameter : outsideHeight;
                                candidate.Width = System.Math.Max(minSize, meetWidth + 2 * clearance);
                                candidate.Height = System.Math.Max(minSize, meetHeight + 2 * clearance);
                            }
                            result.Add(candidate);
                        }
                    }
                }
            }
            return result;
        }

        private static IEnumerable<Element> Collect(Document doc, BuiltInCategory[] categories)
        {
            // Element types are excluded, and so is any element for which OpeningPlacer.KeysOf
            // returns entries.
            ElementMulticategoryFilter filter = new ElementMulticategoryFilter(categories);
            // The task cubes this part placed (or copied) are generic models too, and no structure.
            return new FilteredElementCollector(doc).WherePasses(filter).WhereElementIsNotElementType().Where(e => OpeningPlacer.KeysOf(e).Count == 0);
        }

        private static Curve CurveOf(Element element)
        {
            try
            {
                LocationCurve location = element.Location as LocationCurve;
                // Null for point-located or location-less elements, or when reading the location
                // throws.
                return location != null ? location.Curve : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Габарит трассы снаружи, футы. Сначала размеры самой трассы, затем её
        /// параметры, а если и их нет — габаритная коробка элемента.
        /// </summary>
        private static bool SizeOf(Element element, out double width, out double height, out double diameter)
        {
            // Sources are tried in order: the MEPCurve diameter, then its width and height, then
            // the width/height parameters, then the diameter parameter, then the bounding box. The
            // first value above 1e-6 wins.
            width = height = diameter = 0.0;

            MEPCurve curve = element as MEPCurve;
            if (curve != null)
            {
                // The property can throw for shapes that do not have it; the catch leaves the
                // value at zero.
                try { diameter = curve.Diameter; } catch { }
                if (diameter > 1e-6)
                {
                    return true;
                }
                try { width = curve.Width; } catch { }
                try { height = curve.Height; } catch { }
                if (width > 1e-6 || height > 1e-6)
                {
                    return false;
                }
            }

            // Here width and height are checked before diameter, the reverse of the property order
            // above.
            width = ParamValue(element, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            height = ParamValue(element, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            if (width > 1e-6 || height > 1e-6)
            {
                return false;
            }
            diameter = ParamValue(element, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            if (diameter > 1e-6)
            {
                return true;
            }

            try
            {
                // Takes the X span as width and the Z span as height, in model axes, whatever the
                // run's direction.
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                if (box != null)
                {
                    width = System.Math.Abs(box.Max.X - box.Min.X);
                    height = System.Math.Abs(box.Max.Z - box.Min.Z);
                }
            }
            catch
            {
            }
            // Reached also when the box was used, so the bounding-box fallback always reports a
            // rectangular shape.
            return false;
        }

        private static double ParamValue(Element element, BuiltInParameter parameter)
        {
            try
            {
                Parameter p = element.get_Parameter(parameter);
                // Missing or non-double parameters give 0, which the callers' 1e-6 checks treat as
                // absent.
                return p != null && p.StorageType == StorageType.Double ? p.AsDouble() : 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Солиды конструкции: прямые и из вложенных экземпляров, переведённые
        /// заданным преобразованием.
        /// </summary>
        private static IEnumerable<Solid> SolidsOf(Element element, Options options, Transform transform)
        {
            GeometryElement geometry = null;
            try { geometry = element.get_Geometry(options); }
            catch { }
            if (ReferenceEquals(geometry, null))
            {
                yield break;
            }

            foreach (GeometryObject direct in geometry)
            {
                Solid solid = direct as Solid;
                if (!ReferenceEquals(solid, null))
                {
                    // Solids with no volume are skipped and do not reach the intersection.
                    if (solid.Volume > 1e-9)
                    {
                        yield return Move(solid, transform);
                    }
                    continue;
                }
                GeometryInstance instance = direct as GeometryInstance;
                if (ReferenceEquals(instance, null))
                {
                    continue;
                }
                // Only one level of instances is opened. GetInstanceGeometry returns the geometry
                // already placed in the element's document coordinates, and the link transform is
                // applied after that.
                GeometryElement nested = null;
                try { nested = instance.GetInstanceGeometry(); }
                catch { continue; }
                foreach (GeometryObject g in nested)
                {
                    Solid nestedSolid = g as Solid;
                    if (!ReferenceEquals(nestedSolid, null) && nestedSolid.Volume > 1e-9)
                    {
                        yield return Move(nestedSolid, transform);
                    }
                }
            }
        }

        private static Solid Move(Solid solid, Transform transform)
        {
            // A null or identity transform returns the same solid. If CreateTransformed throws,
            // the solid is also returned untransformed.
            if (transform == null || transform.IsIdentity)
            {
                return solid;
            }
            try
            {
                return SolidUtils.CreateTransformed(solid, transform);
            }
            catch
            {
                return solid;
            }
        }

        private static string KeyOf(Element mep, Element host, int index)
        {
            string left = string.Empty;
            string right = string.Empty;
            try { left = mep.UniqueId; } catch { }
            try { right = host.UniqueId; } catch { }
            // Gives the form <run UniqueId>|<host UniqueId>|<segment index>. A UniqueId that
            // cannot be read leaves an empty part.
            return left + "|" + right + "|" + index;
        }

        private static string Describe(Element element)
        {
            try
            {
                string category = element.Category != null ? element.Category.Name : null;
                string name = element.Name;
                if (string.IsNullOrEmpty(category))
                {
                    return name ?? "элемент";
                }
                // Gives "Category: Name", or just one of them when the other is empty. "элемент"
                // is the fallback when both are missing or reading them throws.
                return string.IsNullOrEmpty(name) ? category : category + ": " + name;
            }
            catch
            {
                return "элемент";
            }
        }

        private static double MmToFeet(double mm)
        {
            return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
        }
    }
}
