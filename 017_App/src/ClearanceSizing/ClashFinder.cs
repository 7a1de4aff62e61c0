/*
 * Finds where MEP curve elements (ducts, pipes, trays, conduits) pass through walls, floors,
 * ceilings and roofs in the active Revit document and in loaded links nested up to three levels
 * deep, and turns each pass-through into a DuctRecord sized for an opening. FindClashesCore first
 * collects the MEP elements, then builds a HostElementContext for each host, holding the link
 * transform and a box in active-document coordinates. For every MEP element it skips hosts whose
 * box misses the element's box and intersects the element's location curve with the host's
 * transformed solids. When the axis misses but runs along the host normal, it retries with axes
 * offset across the section surface. Each segment found is sized by GeometryMath and keyed by
 * KeyList from the MEP key, host key, segment index and placement. Host solids are loaded once per
 * host on first use and reused for every later MEP element, and failing Revit calls count as
 * missing data.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ClearanceSizing
{
    // Среда RUN: поиск однопроходных проёмов по геометрии — MEP-элемент × пересекаемые хост-элементы.
    public static class ClashFinder
    {
        /// <summary>
        /// Categories whose instances are treated as penetrating items; only instances with a
        /// LocationCurve go on to intersection.
        /// </summary>
        internal static readonly BuiltInCategory[] MepCategories = new[]
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ElectricalCircuit
        };

        /// <summary>
        /// Categories that receive openings; GetHostNormal has its own branches for Wall, Floor,
        /// RoofBase and Ceiling.
        /// </summary>
        internal static readonly BuiltInCategory[] HostCategories = new[]
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Roofs
        };

        // проёмы ищутся во вложенных связях до трёх уровней: связь в связи в связи
        private const int LinkDepth = 3;

        /// <summary>
        /// Same search as FindClashesCore with a null warnings list, so any host-loss note is
        /// dropped.
        /// </summary>
        public static List<DuctRecord> FindClashes(Document doc, MatchOptions options, System.Action<string> progress = null)
        {
            return FindClashesCore(doc, options, null, progress);
        }

        /// <summary>
        /// Returns one record per intersection segment of each MEP axis with each host's solids.
        /// The list is empty on a null document, no MEP elements or no hosts. progress receives
        /// count strings, and a non-null warnings list gets one entry when some hosts had solids
        /// that could not be transformed.
        /// </summary>
        public static List<DuctRecord> FindClashesCore(Document doc, MatchOptions options, List<string> warnings, System.Action<string> progress)
        {
            // список отверстий
            List<DuctRecord> records = new List<DuctRecord>();

            // без документа поиск невозможен — возвращается пустой список
            if (doc == null)
            {
                return records;
            }

            // настройки по умолчанию, если вызывающий код не передал свои
            options = options ?? new MatchOptions();

            // сначала — инженерная сеть: каждый её элемент пробивает свой проём
            List<Element> mepElements = CollectElements(doc, MepCategories).ToList();
            // Returning here before links are walked avoids the cost of link collection when there
            // is nothing to test.
            if (mepElements.Count == 0)
            {
                return records;
            }

            // сообщение о ходе поиска — в RUN
            if (progress != null) progress("Инженерная сеть: " + mepElements.Count);

            // хост главного документа — как в связанном, только единичное и без цели размещения
            List<HostElementContext> hosts = new List<HostElementContext>();
            // Hosts in the active document get the identity transform, no link and no placement,
            // so their keys carry no link chain.
            if (options.SearchInHost)
            {
                foreach (Element hostElement in CollectElements(doc, HostCategories))
                {
                    hosts.Add(new HostElementContext(hostElement, Transform.Identity, null, null));
                }
            }
            if (options.SearchInLinks)
            {
                bool hasUnloaded;
                List<LinkedDocumentInfo> linkDocs = CollectLinkedDocuments(doc, out hasUnloaded);

                // A DocKey that appears more than once means one file is reached through several
                // link instances or parents. Only for those is the link chain passed on as
                // placement, which goes into each record key. Example: a file linked twice gives
                // two entries with the same key, so each copy's hosts carry their own chain. A
                // file linked once gets null placement.
                HashSet<string> duplicateDocs = new HashSet<string>(
                    linkDocs.GroupBy(l => l.DocKey, System.StringComparer.Ordinal)
                        .Where(g => g.Count() > 1)
                        .Select(g => g.Key), System.StringComparer.Ordinal);

                foreach (LinkedDocumentInfo link in linkDocs)
                {
                    string placement = duplicateDocs.Contains(link.DocKey) ? link.Chain : null;
                    foreach (Element linkedHost in CollectElements(link.Doc, HostCategories))
                    {
                        // link.Top is the outermost link instance in the active document, so the
                        // record's LinkId names an instance there even for hosts in nested links.
                        hosts.Add(new HostElementContext(linkedHost, link.Transform, link.Top, placement));
                    }
                }
            }

            // нет ни одного хоста — проёмы создать невозможно
            if (hosts.Count == 0)
            {
                return records;
            }

            // сообщение о ходе поиска — в RUN
            if (progress != null) progress("Хосты для поиска: " + hosts.Count);

            // Millimetre options are converted to Revit internal feet, e.g. 50 mm becomes about
            // 0.164.
            double clearance = MmToInternal(options.ClearanceMm);
            double minSize = MmToInternal(options.MinSizeMm);

            // Intersection pieces shorter than 10 mm (about 0.0328 ft) are dropped as grazing
            // contacts.
            double minSegment = MmToInternal(10.0);

            // References are not needed for intersection. These options are used only for a host's
            // first LoadSolids call, because the solids are cached after that.
            Options geometryOptions = new Options
            {
                ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Medium
            };

            foreach (Element mep in mepElements)
            {
                Curve axis = GetLocationCurve(mep);
                // An element without a location curve has no axis to intersect and is skipped.
                if (axis == null) continue;
                // The section already includes insulation on both sides, so the box inflation and
                // the later sizing use the outer dimensions.
                SectionSpec section = GetSection(mep);
                // описанный короб оси — граница времени: до геометрии хоста дело доходит лишь там, где короба пересеклись
                BoundingBox? mepBox = GetCurveBox(axis, section);
                // Direction is the chord from the start point to the end point. It is null for a
                // zero-length chord, which also leaves offsets empty and turns off the fallback
                // below.
                Vector3? direction = GetDirection(axis);
                // направленность сечения относительно оси — её знает сечение трубы, а не геометрия хоста
                List<Vector3> offsets = direction.HasValue
                    ? GeometryMath.GetSurfaceOffsets(direction.Value, section)
                    : new List<Vector3>();
                // идентификатор MEP-элемента — база ключей отверстий
                string mepKey = string.Empty;
                // If UniqueId throws, keys for this element are built from an empty base.
                try
                {
                    mepKey = mep.UniqueId;
                }
                catch { }
                foreach (HostElementContext host in hosts)
                {
                    // The box test is applied only when both boxes exist, so a failed box
                    // computation leads to a full solid test and never skips a host.
                    if (host.Box.HasValue && mepBox.HasValue && !host.Box.Value.Intersects(mepBox.Value)) continue;
                    List<Solid> solids = host.LoadSolids(geometryOptions);
                    if (solids.Count == 0) continue;
                    // The plain axis can yield several segments when it crosses several solids or
                    // re-enters one solid.
                    List<LineSegment> segments = IntersectSolids(solids, axis, minSegment);
                    // direction.Value is safe here because offsets is non-empty only when
                    // direction has a value.
                    if (segments.Count == 0 && offsets.Count > 0 && IsAlignedWithHostNormal(host, axis, direction.Value))
                    {
                        // Only the longest shifted piece is kept, so the fallback adds at most one
                        // segment per host.
                        LineSegment longest = null;
                        foreach (Vector3 offset in offsets)
                        {
                            XYZ shift = ToXYZ(offset);
                            Curve shifted;
                            try
                            {
                                // The whole curve is translated by the offset, and if that fails
                                // only this offset is skipped.
                                shifted = axis.CreateTransformed(Transform.CreateTranslation(shift));
                            }
                            catch
                            {
                                continue;
                            }
                            foreach (LineSegment piece in IntersectSolids(solids, shifted, minSegment))
                            {
                                if (longest == null || piece.Length > longest.Length)
                                {
                                    // Subtracting the shift moves the piece back onto the axis
                                    // line, so the record center lies on the MEP axis and not on
                                    // its surface.
                                    longest = new LineSegment(piece.Start - shift, piece.End - shift);
                                }
                            }
                        }
                        if (longest != null) segments.Add(longest);
                    }

                    // The index counts segments within one MEP–host pair and restarts for each
                    // host, so keys stay distinct when an axis crosses several solids of the same
                    // host.
                    int index = 0;
                    foreach (LineSegment segment in segments)
                    {
                        // A round opening is requested only when the section is round and the
                        // option asks for round openings on round sections.
                        DuctRecord record = CreateRecord(mep, host, segment, section, section.Round && options.RoundForRound, clearance, minSize);
                        record.Key = KeyList.BuildKey(mepKey, host.HostKey, index++, host.Placement);
                        records.Add(record);
                    }
                }
            }

            // Lost is set only inside LoadSolids, so hosts skipped by the box test or never loaded
            // are not counted.
            int lostCount = hosts.Count(h => h.Lost);
            if (lostCount > 0 && warnings != null) warnings.Add("Хост непрозрачный для луча: " + lostCount + " из-за чего");

            return records;
        }

        /// <summary>
        /// Takes the host normal at the axis midpoint (normalized parameter 0.5) and lets
        /// GeometryMath decide alignment. Any exception counts as not aligned, which turns off the
        /// offset fallback.
        /// </summary>
        private static bool IsAlignedWithHostNormal(HostElementContext host, Curve axis, Vector3 direction)
        {
            try
            {
                return GeometryMath.IsAligned(GetHostNormal(host, axis.Evaluate(0.5, true), ToXYZ(direction)), direction);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Direction runs from segment start to end and the center is its midpoint. GeometryMath
        /// sizes the opening from the host normal at the center, the segment length, the section,
        /// the clearance and the minimum size. Link ids come from the outermost instance, and the
        /// host name gets a link suffix when the host is linked.
        /// </summary>
        private static DuctRecord CreateRecord(Element mep, HostElementContext host, LineSegment segment, SectionSpec section, bool round, double clearance, double minSize)
        {
            XYZ direction = (segment.End - segment.Start).Normalize();

            // середина конечного отрезка — центр конечного отверстия
            XYZ center = (segment.Start + segment.End) / 2.0;
            CoverSize size = GeometryMath.ComputeCoverSize(GetHostNormal(host, center, direction), ToVector3(direction), segment.Length, section, clearance, minSize, round);
            RevitLinkInstance link = host.Link;
            return new DuctRecord
            {
                MepId = mep.Id,
                HostId = host.Host.Id,
                LinkId = link?.Id,
                LinkTypeId = link?.GetTypeId(),
                HostInLink = link != null,
                Center = center,
                Direction = direction,
                Width = size.Width,
                Height = size.Height,
                Diameter = size.Diameter,
                Depth = size.Depth,
                Angle = size.Angle,
                Vertical = size.Vertical,
                Shape = size.Round ? DuctShape.Круглое : DuctShape.Прямоугольное,
                MepName = GetDisplayName(mep),
                HostName = GetDisplayName(host.Host) + (link != null ? " [связь]" : string.Empty)
            };
        }

        /// <summary>
        /// Returns a normal in active-document coordinates. For an arc wall it is the horizontal
        /// direction from the transformed arc center to the point, and for other walls the
        /// transformed wall Orientation. For floors, roofs and ceilings it is the Z axis. In any
        /// other case, or when the wall branch throws or gives nothing, it is the flattened MEP
        /// direction. Example: a wall with Orientation (1,0,0) in a link rotated 90° about Z gives
        /// (0,1,0).
        /// </summary>
        private static Vector3 GetHostNormal(HostElementContext host, XYZ point, XYZ direction)
        {
            Element element = host.Host;
            Transform transform = host.Transform ?? Transform.Identity;
            if (element is Wall wall)
            {
                try
                {
                    Arc arc = (wall.Location as LocationCurve)?.Curve as Arc;
                    if (arc != null)
                    {
                        // When HorizontalDirectionTo returns no value, the code falls through to
                        // the straight-wall Orientation.
                        Vector3? radial = GeometryMath.HorizontalDirectionTo(ToVector3(transform.OfPoint(arc.Center)), ToVector3(point));
                        if (radial.HasValue)
                        {
                            return radial.Value;
                        }
                    }
                    XYZ orientation = transform.OfVector(wall.Orientation);
                    if (orientation.GetLength() > 1e-09)
                    {
                        return ToVector3(orientation.Normalize());
                    }
                }
                catch { }
            }

            if (element is Floor || element is RoofBase || element is Ceiling)
            {
                return Vector3.AxisZ;
            }

            return GeometryMath.FlatDirection(ToVector3(direction));
        }

        /// <summary>
        /// Walks the link tree depth-first from the active document and returns one entry per
        /// loaded link instance reached within LinkDepth levels. path is seeded with the active
        /// document's key, so a link back to it is never followed.
        /// </summary>
        internal static List<LinkedDocumentInfo> CollectLinkedDocuments(Document doc, out bool hasUnloaded)
        {
            List<LinkedDocumentInfo> result = new List<LinkedDocumentInfo>();

            hasUnloaded = false;

            if (doc == null)
            {
                return result;
            }

            List<string> path = new List<string>() {
                GetDocumentKey(doc)
            };

            // Depth 1 means links placed directly in the active document.
            CollectLinksRecursive(doc, Transform.Identity, null, null, 1, path, result, ref hasUnloaded);

            return result;
        }

        /// <summary>
        /// On each step the transform builds up from link to model, top keeps the outermost
        /// instance, and chain appends link UniqueIds. path holds only the document keys on the
        /// current branch. A file already on the branch is skipped, which stops cycles, but the
        /// same file in another branch is collected again.
        /// </summary>
        private static void CollectLinksRecursive(Document doc, Transform transform, RevitLinkInstance top, string chain, int depth, List<string> path, List<LinkedDocumentInfo> result, ref bool hasUnloaded)
        {
            // дальше трёх уровней не спускаться
            if (depth > LinkDepth)
            {
                return;
            }

            List<RevitLinkInstance> links;
            // If collecting links fails, this level contributes nothing and the walk carries on
            // with the caller's siblings.
            try
            {
                links = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .ToList();
            }
            catch
            {
                return;
            }

            foreach (RevitLinkInstance link in links)
            {
                Document linkDoc = null;
                try
                {
                    linkDoc = link.GetLinkDocument();
                }
                catch { }

                // связь не загружена — в текущей вложенности проёмы не ищутся
                if (linkDoc == null)
                {
                    // Only unloaded links at the top level set hasUnloaded; unloaded nested links
                    // are just skipped.
                    if (depth == 1) hasUnloaded = true;
                    continue;
                }

                string docKey = GetDocumentKey(linkDoc);
                // Skipping a document already on the current branch stops infinite recursion on
                // circular links.
                if (path.Contains(docKey)) continue;

                // трансформация сборки связь — из системы координат связи в системах текущего документа
                Transform linkTransform;
                try
                {
                    linkTransform = link.GetTransform();
                }
                catch
                {
                    // If the link transform cannot be read, the link is treated as placed at its
                    // parent's origin.
                    linkTransform = Transform.Identity;
                }

                string linkId = string.Empty;
                try
                {
                    linkId = link.UniqueId;
                }
                catch { }
                // Example: outer instance id A and nested instance id B give the chain A,
                // separator, B. The separator is a control character that cannot occur inside a
                // UniqueId.
                string linkChain = chain == null ? linkId : chain + "\u007f" + linkId;
                // transform.Multiply(linkTransform) first maps link coordinates into the parent
                // document, then the parent's transform maps them into the active model.
                LinkedDocumentInfo info = new LinkedDocumentInfo
                {
                    Doc = linkDoc,
                    Transform = transform.Multiply(linkTransform),
                    Top = top ?? link,
                    Chain = linkChain,
                    DocKey = docKey
                };
                result.Add(info);

                // доля этого файла в активном пути — иначе дубликат вложенных связей не оборвётся
                path.Add(docKey);
                CollectLinksRecursive(linkDoc, info.Transform, info.Top, info.Chain, depth + 1, path, result, ref hasUnloaded);
                // The key is popped after recursion so sibling links do not see this branch's
                // documents as ancestors.
                path.RemoveAt(path.Count - 1);
            }
        }

        /// <summary>
        /// The key is the full path lower-cased, or the title when there is no path, so Model.rvt
        /// and MODEL.rvt match. If both reads fail the key is an empty string.
        /// </summary>
        private static string GetDocumentKey(Document doc)
        {
            string name = null;
            try { name = doc.PathName; } catch { }
            if (string.IsNullOrEmpty(name)) { try { name = doc.Title; } catch { } }
            return (name ?? string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Intersects the curve with each solid and appends pieces in solid order. Each piece
        /// becomes a straight segment between its end points, and pieces shorter than minLength are
        /// dropped. A solid or piece whose call throws is skipped.
        /// </summary>
        private static List<LineSegment> IntersectSolids(List<Solid> solids, Curve curve, double minLength)
        {
            List<LineSegment> segments = new List<LineSegment>();
            foreach (Solid solid in solids)
            {
                SolidCurveIntersection intersection;
                try
                {
                    intersection = solid.IntersectWithCurve(curve, new SolidCurveIntersectionOptions());
                }
                catch
                {
                    continue;
                }
                if (intersection == null || intersection.SegmentCount == 0) continue;
                for (int i = 0; i < intersection.SegmentCount; i++)
                {
                    Curve part;
                    try
                    {
                        part = intersection.GetCurveSegment(i);
                    }
                    catch
                    {
                        continue;
                    }
                    if (part == null) continue;

                    // Arc pieces are replaced by their chord, so Length is the straight distance
                    // between the end points.
                    LineSegment segment = new LineSegment(part.GetEndPoint(0), part.GetEndPoint(1));

                    if (segment.Length < minLength) continue;

                    segments.Add(segment);
                }
            }
            return segments;
        }

        /// <summary>
        /// Transforms all eight corners of the host's model box into active-document coordinates
        /// and takes their axis-aligned bounds, so a rotated link gives a larger enclosing box.
        /// Returns null on any failure.
        /// </summary>
        private static BoundingBox? GetHostBox(Element element, Transform transform)
        {
            try
            {
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                if (box == null) return null;
                Transform toHost = transform ?? Transform.Identity;
                BoundingBox local = new BoundingBox(box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z);
                return BoundingBox.FromPoints(local.GetCorners().Select(p => ToVector3(toHost.OfPoint(ToXYZ(p)))));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lines use their two end points and other curves their tessellation. The box is inflated
        /// by half the largest section dimension plus 10 mm. Example: a 200 mm round duct inflates
        /// by 110 mm, converted to feet.
        /// </summary>
        private static BoundingBox? GetCurveBox(Curve curve, SectionSpec section)
        {
            try
            {
                List<XYZ> tess = (curve is Line)
                    ? new List<XYZ>(new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
                    : curve.Tessellate().ToList();
                BoundingBox? box = BoundingBox.FromPoints(tess.Select(ToVector3));
                if (!box.HasValue) return null;

                // Taking the largest of diameter, width and height makes the box a cube-like bound
                // for rectangular sections, whatever their orientation.
                double halfSize = System.Math.Max(section.Diameter, System.Math.Max(section.Width, section.Height)) / 2.0;

                return box.Value.Inflate(halfSize + MmToInternal(10.0));
            }
            catch
            {
                return null;
            }
        }

        private static Vector3? GetDirection(Curve curve)
        {
            try
            {
                XYZ delta = curve.GetEndPoint(1) - curve.GetEndPoint(0);
                return delta.GetLength() > 1e-09 ? ToVector3(delta.Normalize()) : (Vector3?)null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Plain component copies between Revit XYZ and the project's Vector3, used at every
        /// boundary with GeometryMath.
        /// </summary>
        internal static Vector3 ToVector3(XYZ point)
        {
            return new Vector3(point.X, point.Y, point.Z);
        }

        internal static XYZ ToXYZ(Vector3 vector)
        {
            return new XYZ(vector.X, vector.Y, vector.Z);
        }

        /// <summary>
        /// Returns element instances only, with types excluded, from any of the given categories,
        /// materialized by ToElements.
        /// </summary>
        private static IEnumerable<Element> CollectElements(Document doc, BuiltInCategory[] categories)
        {
            ElementMulticategoryFilter filter = new ElementMulticategoryFilter(categories);
            return new FilteredElementCollector(doc)
                .WherePasses(filter)
                .WhereElementIsNotElementType()
                .ToElements();
        }

        private static Curve GetLocationCurve(Element element)
        {
            try
            {
                LocationCurve location = element.Location as LocationCurve;
                return location?.Curve;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each non-zero dimension grows by twice the insulation thickness, and zero dimensions
        /// stay zero. Example: a 100 mm pipe with 20 mm insulation becomes 140 mm. A negative
        /// thickness is clamped to 0.
        /// </summary>
        private static SectionSpec GetSection(Element element)
        {
            SectionSpec section = new SectionSpec();
            double width, height, diameter;
            section.Round = ReadSize(element, out width, out height, out diameter);

            double insulation = System.Math.Max(0, GetDouble(element, BuiltInParameter.RBS_PIPE_INSULATION_THICKNESS));

            section.Diameter = diameter > 1e-6 ? diameter + 2.0 * insulation : 0.0;
            section.Width = width > 1e-6 ? width + 2.0 * insulation : 0.0;
            section.Height = height > 1e-6 ? height + 2.0 * insulation : 0.0;

            // Only rectangular sections need a width axis to orient the opening.
            if (!section.Round) section.WidthAxis = GetWidthAxis(element);

            return section;
        }

        /// <summary>
        /// Uses BasisX of the first rectangular end connector as the width direction. Returns null
        /// for non-MEPCurve elements, when no such connector exists, or on error.
        /// </summary>
        private static Vector3? GetWidthAxis(Element element)
        {
            MEPCurve mepCurve = element as MEPCurve;
            if (mepCurve == null) return null;
            try
            {
                foreach (Connector connector in mepCurve.ConnectorManager.Connectors)
                {
                    if (connector.ConnectorType != ConnectorType.End) continue;
                    if (connector.Shape != ConnectorProfileType.Rectangular) continue;
                    XYZ basisX = connector.CoordinateSystem.BasisX;
                    if (basisX.GetLength() > 1e-9) return ToVector3(basisX.Normalize());
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries in order: the diameter parameter, MEPCurve.Diameter, MEPCurve Width/Height, the
        /// cable tray width/height parameters, the conduit diameter parameter, and finally the
        /// bounding-box extents. Returns true only when a diameter is found, and values at or below
        /// 1e-6 ft count as missing.
        /// </summary>
        private static bool ReadSize(Element element, out double width, out double height, out double diameter)
        {
            width = height = diameter = 0.0;
            MEPCurve mepCurve = element as MEPCurve;
            if (mepCurve != null)
            {
                diameter = GetDouble(element, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);

                if (diameter <= 1e-6)
                {
                    try
                    {
                        diameter = mepCurve.Diameter;
                    }
                    catch { }
                }
                if (diameter > 1e-6)
                {
                    return true;
                }

                try
                {
                    width = mepCurve.Width;
                }
                catch { }
                try
                {
                    height = mepCurve.Height;
                }
                catch { }
                if (width > 1e-6 || height > 1e-6)
                {
                    return false;
                }
            }
            width = GetDouble(element, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
            height = GetDouble(element, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
            if (width > 1e-6 || height > 1e-6)
            {
                return false;
            }
            diameter = GetDouble(element, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
            if (diameter > 1e-6)
            {
                return true;
            }
            try
            {
                // The fallback takes the box's X span as width and its Z span as height in model
                // axes, whatever the element's direction.
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                if (box != null)
                {
                    width = System.Math.Abs(box.Max.X - box.Min.X);
                    height = System.Math.Abs(box.Max.Z - box.Min.Z);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Gives 0 for a missing parameter, a non-double storage type or an exception, which
        /// ReadSize treats as "not found".
        /// </summary>
        private static double GetDouble(Element element, BuiltInParameter parameterId)
        {
            try
            {
                Parameter parameter = element.get_Parameter(parameterId);
                return parameter != null && parameter.StorageType == StorageType.Double ? parameter.AsDouble() : 0.0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Lazily yields solids with positive volume, both at the top level and one level inside
        /// geometry instances. GetInstanceGeometry returns those solids already placed in the
        /// element's document coordinates. Deeper instance nesting is not walked.
        /// </summary>
        private static IEnumerable<Solid> GetSolids(Element element, Options options)
        {
            GeometryElement geometry = null;
            try
            {
                geometry = element.get_Geometry(options);
            }
            catch { }
            if (geometry == null)
            {
                yield break;
            }
            foreach (GeometryObject item in geometry)
            {
                Solid solid = item as Solid;
                if (solid != null)
                {
                    if (solid.Volume > 1e-9) yield return solid;
                    continue;
                }
                GeometryInstance instance = item as GeometryInstance;
                if (instance == null) continue;
                GeometryElement instanceGeometry = null;
                try
                {
                    instanceGeometry = instance.GetInstanceGeometry();
                }
                catch { continue; }
                foreach (GeometryObject nested in instanceGeometry)
                {
                    if (nested is Solid nestedSolid && nestedSolid.Volume > 1e-9) yield return nestedSolid;
                }
            }
        }

        /// <summary>
        /// A null or identity transform returns the same solid object. If the transform fails it
        /// returns null, which LoadSolids records as Lost.
        /// </summary>
        private static Solid TransformSolid(Solid solid, Transform transform)
        {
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
                return null;
            }
        }

        /// <summary>
        /// Formats the name as "Category · Name", falls back to whichever part exists, and gives
        /// "???" on failure.
        /// </summary>
        private static string GetDisplayName(Element element)
        {
            try
            {
                string category = element.Category != null ? element.Category.Name : null;
                string name = element.Name;
                if (string.IsNullOrEmpty(category)) return name ?? "???";
                return string.IsNullOrEmpty(name) ? category : category + " · " + name;
            }
            catch
            {
                return "???";
            }
        }

        private static double MmToInternal(double millimeters)
        {
            return UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Transform maps this link document's coordinates into the active document. Top is the
        /// outermost instance and Chain is the path of instance UniqueIds leading to it.
        /// </summary>
        internal sealed class LinkedDocumentInfo
        {
            public Document Doc;

            public Transform Transform;

            public RevitLinkInstance Top;

            public string Chain;

            public string DocKey;
        }

        /// <summary>
        /// Per-host data computed once and shared by every MEP element in the search. Box is in
        /// active-document coordinates and solids are cached on first load.
        /// </summary>
        private sealed class HostElementContext
        {
            public readonly Element Host;

            public readonly Transform Transform;

            public readonly RevitLinkInstance Link;

            public readonly string Placement;

            public readonly string HostKey;

            public readonly BoundingBox? Box;

            /// <summary>
            /// Set when at least one of the host's solids could not be transformed, so part of its
            /// geometry is missing from intersection.
            /// </summary>
            public bool Lost;

            private List<Solid> _solids;

            public HostElementContext(Element host, Transform transform, RevitLinkInstance link, string placement)
            {
                Host = host;
                Transform = transform;
                Link = link;
                Placement = placement;
                try
                {
                    HostKey = host.UniqueId;
                }
                catch
                {
                    HostKey = string.Empty;
                }
                Box = GetHostBox(host, transform);
            }

            /// <summary>
            /// The first call fixes the geometry options, and later calls return the cached list
            /// whatever options are passed.
            /// </summary>
            public List<Solid> LoadSolids(Options options)
            {
                if (_solids != null)
                {
                    return _solids;
                }
                _solids = new List<Solid>();
                foreach (Solid solid in GetSolids(Host, options))
                {
                    Solid transformed = TransformSolid(solid, Transform);
                    if (transformed == null)
                    {
                        Lost = true;
                        continue;
                    }
                    _solids.Add(transformed);
                }
                return _solids;
            }
        }

        /// <summary>
        /// Length is computed once at construction and compared when the longest fallback piece is
        /// chosen.
        /// </summary>
        private sealed class LineSegment
        {
            public readonly XYZ Start;

            public readonly XYZ End;

            public readonly double Length;

            public LineSegment(XYZ start, XYZ end)
            {
                Start = start;
                End = end;
                Length = start.DistanceTo(end);
            }
        }
    }
}
