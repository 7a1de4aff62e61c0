/*
 * Works with opening boxes, which are Revit family instances whose size comes from parameters and
 * whose pose comes from their transform. GetBoxShape turns one into an OrientedBox, which route
 * records, opening creation and fit checks then use. Pasted copies from linked models get the
 * source's sizes and route texts, are moved and turned into the linked position, and are tagged
 * with this document's path. Pending copies whose mapped position misses their host are switched
 * off. Boxes are given void cuts or real openings in their hosts. Ungrouped boxes get group
 * numbers that avoid the ones already in use. Most Revit calls sit in catch-all blocks that return
 * a neutral default instead of throwing.
 */
namespace App.Model
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using App.Relations;
    using Autodesk.Revit.DB;
    using Imaging;
    using Strings;

    public static partial class OpeningUtilities
    {
        private const string PlaceWord = "место";
        private const string TurnWord = "поворот";

        /// <summary>
        /// Builds a signature from the box's From, To and Route texts, plus its shape when one can
        /// be read. With a host transform, the centre is mapped as a point, so translation applies.
        /// The three axes are mapped as vectors, so only rotation applies. The sizes are copied
        /// unchanged.
        /// </summary>
        internal static ElementSignature ToRouteRecord(FamilyInstance fi, Transform hostTransform)
        {
            ElementSignature placement = new ElementSignature
            {
                From = NameMatcher.TrimSafe(SleeveMatcher.GetText(fi, StringTable.GetString13())),
                To = NameMatcher.TrimSafe(SleeveMatcher.GetText(fi, StringTable.GetString14())),
                Route = (SleeveMatcher.GetText(fi, StringTable.GetCachedString683()) ?? string.Empty).Trim()
            };

            OrientedBox shape = GetBoxShape(fi);
            // An unreadable shape still yields a record, with only the texts filled and Shape left
            // at its default.
            if (shape == null)
            {
                return placement;
            }

            if (hostTransform == null)
            {
                placement.Shape = shape;
                return placement;
            }

            placement.Shape = new OrientedBox
            {
                Center = ClashFinder.FromXyz(hostTransform.OfPoint(ClashFinder.ToXyz(shape.Center))),
                AxisX = ClashFinder.FromXyz(hostTransform.OfVector(ClashFinder.ToXyz(shape.AxisX))),
                AxisY = ClashFinder.FromXyz(hostTransform.OfVector(ClashFinder.ToXyz(shape.AxisY))),
                AxisZ = ClashFinder.FromXyz(hostTransform.OfVector(ClashFinder.ToXyz(shape.AxisZ))),
                SizeX = shape.SizeX,
                SizeY = shape.SizeY,
                SizeZ = shape.SizeZ
            };
            return placement;
        }

        /// <summary>
        /// True when the list holds either of the two table strings that NullifyWrongPlacement
        /// later strips from the Reasons of switched-off copies.
        /// </summary>
        private static bool HasFormMarkers(IList<string> parts)
        {
            return parts.Contains(StringTable.GetString577()) || parts.Contains(StringTable.GetString578());
        }

        /// <summary>
        /// Returns how many pending copies were switched off. Each source location is mapped
        /// through its link transform, and its offset from the copy's location is collected.
        /// ShapeComparer.JoinProblems picks flagged indices from those offsets. Box copies whose
        /// mapped point lies outside their host's enlarged bounding box are then added. Every
        /// flagged item gets Move cleared and loses the two form-marker reasons.
        /// </summary>
        private static int NullifyWrongPlacement(Document doc, List<PendingCopy> items)
        {
            if (items.Count == 0)
            {
                return 0;
            }

            List<Vector3> hostLinks = new List<Vector3>();
            List<XYZ> points = new List<XYZ>();
            foreach (PendingCopy item in items)
            {
                XYZ src = SleeveMatcher.GetLocation(item.Source);
                XYZ dst = SleeveMatcher.GetLocation(item.Copy);
                // A missing source location gives a null point. It is still added so that points
                // and hostLinks stay index-aligned with items.
                XYZ mapped = src != null ? item.Place.OfPoint(src) : null;
                points.Add(mapped);
                // A zero offset is recorded when either location is missing, so JoinProblems still
                // sees one entry per item.
                hostLinks.Add(mapped != null && dst != null
                    ? ClashFinder.FromXyz(mapped - dst)
                    : new Vector3(0d, 0d, 0d));
            }

            // The set absorbs duplicate indices, so the returned count counts each item once even
            // when both checks flag it.
            HashSet<int> nulled = new HashSet<int>(ShapeComparer.JoinProblems(hostLinks));
            for (int i = 0; i < items.Count; i++)
            {
                // Items already flagged, and items that are not boxes, skip the host test.
                if (nulled.Contains(i) || !IsBox(items[i].Copy))
                {
                    continue;
                }
                // Without a mapped point or a resolvable host, nothing can be checked, so the item
                // keeps its Move state.
                if (points[i] == null)
                {
                    continue;
                }

                Element host = SleevePlacement.FindElementByKey(doc, items[i].Copy);
                if (host == null)
                {
                    continue;
                }

                // IsPointInsideBox answers true on missing data or errors, so only a real miss
                // switches the item off.
                if (!IsPointInsideBox(host, points[i]))
                {
                    nulled.Add(i);
                }
            }

            foreach (int i in nulled)
            {
                items[i].Move = false;
                items[i].Reasons.RemoveAll(text => text == StringTable.GetString577() || text == StringTable.GetString578());
            }
            return nulled.Count;
        }

        /// <summary>
        /// Counts as a box when the integer flag that ApproveCube sets reads 1, or when the kind
        /// text marks a window.
        /// </summary>
        private static bool IsBox(FamilyInstance fi)
        {
            return SleeveMatcher.GetInt(fi, StringTable.GetString215()) == 1 || IsWindowKind(fi);
        }

        /// <summary>
        /// Returns the file stem of the central model for workshared documents, and otherwise the
        /// title without its extension. It returns an empty string on null input or when both
        /// attempts fail. Worksharing errors are swallowed so that the title fallback still runs.
        /// </summary>
        public static string GetDocumentPath(Document doc)
        {
            if (doc == null)
            {
                return string.Empty;
            }

            try
            {
                if (doc.IsWorkshared)
                {
                    ModelPath central = doc.GetWorksharingCentralModelPath();
                    if (central != null)
                    {
                        string path = PositionText.GetFileStem(ModelPathUtils.ConvertModelPathToUserVisiblePath(central));
                        // An empty stem falls through to the title branch instead of being
                        // returned.
                        if (path.Length > 0)
                        {
                            return path;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                return PositionText.StripExtension(doc.Title);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Always applies the placement parameters. The link-source text is written only when it
        /// already holds a non-empty value that differs ordinally from sourceLink. For example, an
        /// existing "" stays "", and an existing "A" with a link of "B" becomes "B".
        /// </summary>
        internal static void ApplyRouteKey(LevelFinder tally, FamilyInstance fi, string sourceLink)
        {
            SleevePlacement.ApplyPlacementParameters(tally, fi);
            if (string.IsNullOrEmpty(sourceLink))
            {
                return;
            }

            string existing = SleeveMatcher.GetText(fi, StringTable.GetString685());
            if (existing.Length > 0 && !string.Equals(existing, sourceLink, StringComparison.Ordinal))
            {
                SleeveMatcher.TrySetText(fi, StringTable.GetString685(), sourceLink);
            }
        }

        /// <summary>
        /// Copies the source box's data onto the pasted copy: four size values, each only when both
        /// instances have that parameter, and the three route texts. When move is set and both
        /// locations exist, the copy is moved so that its location equals the source location
        /// mapped by place. It is then turned about a vertical axis through that point so that its
        /// rotation follows the source rotation plus the link's plan angle. The elevations and
        /// route key are refreshed at the end.
        /// </summary>
        private static void PasteBox(Document doc, FamilyInstance box, FamilyInstance pasted, Transform place, bool move, LevelFinder tally)
        {
            foreach (string name in new[]
            {
                StringTable.GetString32(),
                StringTable.GetString34(),
                StringTable.GetString31(),
                StringTable.GetString686()
            })
            {
                if (box.LookupParameter(name) != null && pasted.LookupParameter(name) != null)
                {
                    SleeveMatcher.TrySetDouble(pasted, name, SleeveMatcher.GetDouble(box, name));
                }
            }

            SleeveMatcher.TrySetText(pasted, StringTable.GetString13(), SleeveMatcher.GetText(box, StringTable.GetString13()));
            SleeveMatcher.TrySetText(pasted, StringTable.GetString14(), SleeveMatcher.GetText(box, StringTable.GetString14()));
            SleeveMatcher.TrySetText(pasted, StringTable.GetCachedString683(), SleeveMatcher.GetText(box, StringTable.GetCachedString683()));

            // Regenerating here makes the location read just below reflect the parameters written
            // above.
            doc.Regenerate();

            XYZ sourcePoint = SleeveMatcher.GetLocation(box);
            XYZ copyPoint = SleeveMatcher.GetLocation(pasted);
            if (move && sourcePoint != null && copyPoint != null)
            {
                XYZ targetPoint = place.OfPoint(sourcePoint);
                XYZ delta = targetPoint - copyPoint;
                // Offsets of 1e-9 or less are skipped, so copies that are already in place are not
                // moved.
                if (delta.GetLength() > 1e-9)
                {
                    ElementTransformUtils.MoveElement(doc, pasted.Id, delta);
                }

                // The link's plan rotation comes from its X basis. For example, BasisX (0,1,0)
                // gives Atan2(1,0) = π/2.
                double angle = Math.Atan2(place.BasisX.Y, place.BasisX.X);
                // The turn is the wrapped difference, from GeometryMath.WrapAngleDelta, between
                // the copy's current rotation and the source rotation plus the link angle. Turns
                // of 1e-9 or less are skipped.
                double adjust = GeometryMath.WrapAngleDelta(SleeveMatcher.GetRotation(pasted), SleeveMatcher.GetRotation(box) + angle);
                if (Math.Abs(adjust) > 1e-9)
                {
                    ElementTransformUtils.RotateElement(
                        doc,
                        pasted.Id,
                        Line.CreateBound(targetPoint, targetPoint + XYZ.BasisZ),
                        adjust);
                }

                // A link placement that is already stored on the copy is kept. Only a copy with
                // none gets this transform.
                if (LinkPlaceStorage.ReadLinkPlace(pasted) == null)
                {
                    LinkPlaceStorage.WriteLinkPlace(pasted, place);
                }
            }

            SleeveMatcher.UpdateElevations(doc, pasted, true);
            // The route key is stamped with this document's own path, from GetDocumentPath.
            ApplyRouteKey(tally, pasted, GetDocumentPath(doc));
        }

        /// <summary>
        /// Looks in hostDoc for the first link instance whose file matches this document's own path
        /// or central path. It checks that link's origin and X basis against the given transform
        /// through PlacementCheck.CheckPlacement. It returns null when the placement passes, when
        /// no path or link matches, or on any error. Otherwise it returns a message describing the
        /// offset.
        /// </summary>
        private static string NearestHost(Document doc, Document hostDoc, Transform transform)
        {
            try
            {
                List<string> paths = new List<string>();
                try
                {
                    if (!string.IsNullOrEmpty(doc.PathName))
                    {
                        paths.Add(doc.PathName);
                    }
                }
                catch
                {
                }
                try
                {
                    if (doc.IsWorkshared)
                    {
                        ModelPath central = doc.GetWorksharingCentralModelPath();
                        if (central != null)
                        {
                            paths.Add(ModelPathUtils.ConvertModelPathToUserVisiblePath(central));
                        }
                    }
                }
                catch
                {
                }
                // With neither a local path nor a central path, no link can match.
                if (paths.Count == 0)
                {
                    return null;
                }

                foreach (RevitLinkInstance link in new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    Element type = hostDoc.GetElement(link.GetTypeId());
                    // Link types that are not external file references have no path to compare, so
                    // they are skipped.
                    if (type == null || !type.IsExternalFileReference())
                    {
                        continue;
                    }
                    string path;
                    try
                    {
                        path = ModelPathUtils.ConvertModelPathToUserVisiblePath(type.GetExternalFileReference().GetAbsolutePath());
                    }
                    catch
                    {
                        continue;
                    }
                    // Only the first link that matches gets this far, because both outcomes below
                    // return.
                    if (!paths.Any(candidate => FileNameMatcher.IsSameFile(path, candidate)))
                    {
                        continue;
                    }

                    Transform host = link.GetTotalTransform();
                    double along;
                    double across;
                    if (PlacementCheck.CheckPlacement(ClashFinder.FromXyz(transform.Origin), ClashFinder.FromXyz(transform.BasisX), ClashFinder.FromXyz(host.Origin), ClashFinder.FromXyz(host.BasisX), out along, out across))
                    {
                        return null;
                    }
                    // The along distance is shown in millimetres (feet × 304.8) when it exceeds
                    // 0.00328… feet, which is 1 mm. The across value is shown rounded to one
                    // decimal when its absolute value exceeds 0.05. A separator is added between
                    // the two only when both appear. For example, along = 0.01 gives
                    // Math.Round(3.048), which is "3".
                    return StringTable.GetCachedString814() + (along > 0.0032808398950131233
                        ? StringTable.GetCachedString815() + Math.Round(along * 304.8).ToString() + StringTable.GetString44()
                        : string.Empty) + (Math.Abs(across) > 0.05
                        ? (along > 0.0032808398950131233 ? StringTable.GetString28() : string.Empty) + StringTable.GetCachedString816() + Math.Round(across, 1).ToString() + StringTable.GetString63()
                        : string.Empty) + StringTable.GetCachedString817();
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Tests the point against the host's model bounding box, enlarged on every side by a
        /// margin of 100 converted through ToInternalUnits. A missing box, a null point, or any
        /// error counts as inside.
        /// </summary>
        internal static bool IsPointInsideBox(Element host, XYZ point)
        {
            try
            {
                BoundingBoxXYZ bb = host.get_BoundingBox(null);
                if (bb == null || point == null)
                {
                    return true;
                }

                double margin = SleeveMatcher.ToInternalUnits(100d);
                return point.X >= bb.Min.X - margin
                    && point.X <= bb.Max.X + margin
                    && point.Y >= bb.Min.Y - margin
                    && point.Y <= bb.Max.Y + margin
                    && point.Z >= bb.Min.Z - margin
                    && point.Z <= bb.Max.Z + margin;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Requires the flag parameter to exist, be writable and store an integer before asking the
        /// API whether the instance is a void cutting element. Any failure answers false.
        /// </summary>
        public static bool IsVoidCutterInstance(FamilyInstance fi)
        {
            try
            {
                Parameter parameter = fi.LookupParameter(StringTable.GetString215());
                if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.Integer)
                {
                    return false;
                }

                return InstanceVoidCutUtils.IsVoidInstanceCuttingElement(fi);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsApprovable(Element host)
        {
            try
            {
                return InstanceVoidCutUtils.CanBeCutWithVoid(host);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Makes the box cut the host with a void. If it already cuts the host, it only sets the
        /// flag to 1. Otherwise it clears a set flag and regenerates, then tests for intersection
        /// with the host. When there is none, the earlier flag is restored and it throws. When
        /// there is one, it sets the flag, regenerates, checks that the box is a cutter, and adds
        /// the cut. Any failure in that last stage resets the flag to 0 and rethrows.
        /// </summary>
        private static void ApproveCube(Document doc, FamilyInstance fi, Element host)
        {
            if (IsPassed(fi, host))
            {
                SleeveMatcher.TrySetInt(fi, StringTable.GetString215(), 1);
                return;
            }

            bool wasMarked = SleeveMatcher.GetInt(fi, StringTable.GetString215()) == 1;
            // Clearing the flag and regenerating makes the intersection test below run with the
            // flag off.
            if (wasMarked)
            {
                SleeveMatcher.TrySetInt(fi, StringTable.GetString215(), 0);
                doc.Regenerate();
            }

            bool hosted = PassesWall(doc, fi, host);
            // When the test fails, a flag that was 1 on entry is put back before the exception, so
            // a failed approval leaves it as it was.
            if (!hosted & wasMarked)
            {
                SleeveMatcher.TrySetInt(fi, StringTable.GetString215(), 1);
            }

            if (!hosted)
            {
                throw new InvalidOperationException(StringTable.GetCachedString832());
            }

            if (!SleeveMatcher.TrySetInt(fi, StringTable.GetString215(), 1))
            {
                throw new InvalidOperationException(StringTable.GetCachedString833());
            }

            try
            {
                doc.Regenerate();
                if (!InstanceVoidCutUtils.IsVoidInstanceCuttingElement(fi))
                {
                    throw new InvalidOperationException(StringTable.GetCachedString834());
                }
                InstanceVoidCutUtils.AddInstanceVoidCut(doc, host, fi);
            }
            catch
            {
                SleeveMatcher.TrySetInt(fi, StringTable.GetString215(), 0);
                throw;
            }
        }

        /// <summary>
        /// Asks whether the box's geometry intersects the host by filtering a collector that holds
        /// only the host. Errors count as intersecting, so ApproveCube goes on to the void-cut
        /// attempt.
        /// </summary>
        private static bool PassesWall(Document doc, FamilyInstance fi, Element host)
        {
            try
            {
                return new FilteredElementCollector(doc, new List<ElementId> { host.Id })
                    .WherePasses(new ElementIntersectsElementFilter(fi))
                    .GetElementCount() > 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// True only when the host is already among the elements the box cuts. Errors count as
        /// false.
        /// </summary>
        private static bool IsPassed(FamilyInstance cube, Element host)
        {
            try
            {
                return InstanceVoidCutUtils.GetElementsBeingCut(cube).Contains(host.Id);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cuts a real opening from the box's oriented shape. A wall gets a rectangular opening
        /// between the two corners centre ± Across(...). Any other host gets a profile on the box's
        /// bottom face: a circle of radius SizeX/2 when HasOpeningMarker holds, and otherwise a
        /// SizeX by SizeY rectangle along the box's X and Y axes. An unreadable shape logs a
        /// failure and returns false.
        /// </summary>
        private static bool AddWallOpening(Document doc, FamilyInstance box, Element hostElement, SyncReport run)
        {
            OrientedBox shape = GetBoxShape(box);
            if (shape == null)
            {
                run.Failures.Add(SleeveMatcher.Describe(box) + StringTable.GetCachedString781());
                return false;
            }

            XYZ centre = ClashFinder.ToXyz(shape.Center);
            XYZ axisX = ClashFinder.ToXyz(shape.AxisX);
            XYZ axisY = ClashFinder.ToXyz(shape.AxisY);

            if (hostElement is Wall wall)
            {
                XYZ across = Across(wall, shape, axisX, axisY);
                doc.Create.NewOpening(wall, centre - across, centre + across);
                return true;
            }

            // The bottom lies half of SizeZ below the centre along world Z, whatever the box's own
            // Z axis is.
            XYZ bottom = new XYZ(centre.X, centre.Y, centre.Z - shape.SizeZ / 2);
            CurveArray profile = HasOpeningMarker(box)
                ? Square(bottom, axisX, axisY, shape.SizeX / 2)
                : Square(bottom, axisX * (shape.SizeX / 2), axisY * (shape.SizeY / 2));
            doc.Create.NewOpening(hostElement, profile, true);
            return true;
        }

        /// <summary>
        /// Gives group numbers to boxes. Unless all is set, the numbers already stored anywhere in
        /// the document are reserved, and instances that already have a group are skipped. Each
        /// remaining box with a location becomes a candidate with its plan X and Y and the
        /// elevation of the level found within its vertical extent, or 0 when none is found.
        /// PlanOrdering.MapIndices then pairs candidate indices with numbers, which are written
        /// both as an integer and as formatted text.
        /// </summary>
        internal static void AssignOpeningGroups(Document doc, IList<FamilyInstance> instances, LevelFinder run, bool all = false)
        {
            if (instances == null || instances.Count == 0)
            {
                return;
            }

            List<int> busyNow = new List<int>();
            if (!all)
            {
                foreach (FamilyInstance exists in SleeveMatcher.CollectInstances(doc))
                {
                    int? group = ReadOpeningGroup(exists);
                    if (group.HasValue)
                    {
                        busyNow.Add(group.Value);
                    }
                }
            }

            List<FamilyInstance> boxes = new List<FamilyInstance>();
            List<LevelPoint> candidates = new List<LevelPoint>();
            foreach (FamilyInstance fi in instances)
            {
                if (!all && ReadOpeningGroup(fi).HasValue)
                {
                    continue;
                }
                XYZ center = SleeveMatcher.GetLocation(fi);
                if (center == null)
                {
                    continue;
                }

                ParameterSet profile = SleeveMatcher.ReadProfile(fi);
                double depth = SleeveMatcher.GetDouble(fi, profile.DimensionZ);
                // The search range is the box's centre ± half its depth. For example, centre Z =
                // 10 with depth 2 searches from 9 to 11.
                Level level = run.FindLevelWithin(center.Z - depth / 2, center.Z + depth / 2, profile.Slab);
                // Index is taken before the Add below, so it equals the box's position in boxes,
                // which MapIndices keys refer back to.
                candidates.Add(new LevelPoint
                {
                    Index = boxes.Count,
                    Level = level != null ? level.ProjectElevation : 0d,
                    X = center.X,
                    Y = center.Y
                });
                boxes.Add(fi);
            }

            foreach (KeyValuePair<int, int> step in PlanOrdering.MapIndices(busyNow, candidates))
            {
                FamilyInstance fi = boxes[step.Key];
                SleeveMatcher.TrySetInt(fi, StringTable.GetString740(), step.Value);
                SleeveMatcher.TrySetText(fi, StringTable.GetCachedString754(), PositionText.FormatIndex(step.Value));
            }
        }

        /// <summary>
        /// Same result as the three-out overload, with its last output discarded.
        /// </summary>
        public static int GetLinkStatusCode(Document doc, out string reasons)
        {
            return GetLinkStatusCode(doc, out reasons, out _);
        }

        public static bool IsLostOpening(Document doc, FamilyInstance fi)
        {
            return GetOpeningState(doc, fi) == FitQuality.Lost;
        }

        /// <summary>
        /// Rates how well a box sits in its host. With no resolvable host, a box without a host key
        /// is Free and one with a key is BadCube. Bounding boxes that do not overlap mean Lost.
        /// Otherwise the box's thickness axis (Z for slab profiles, Y for others) must lie within
        /// about 0.8° of a world axis (|component| &gt; 0.9999). Its centre and width on that axis
        /// are then compared with the host's extent. Missing data, a skewed axis, dissimilar sizes
        /// or any error give Fine.
        /// </summary>
        public static FitQuality GetOpeningState(Document doc, FamilyInstance fi)
        {
            try
            {
                Element host = SleevePlacement.FindElementByKey(doc, fi);
                if (host == null)
                {
                    return string.IsNullOrEmpty(GetHostKey(fi)) ? FitQuality.Free : FitQuality.BadCube;
                }

                BoundingBoxXYZ own = fi.get_BoundingBox(null);
                BoundingBoxXYZ other = host.get_BoundingBox(null);
                if (own == null || other == null)
                {
                    return FitQuality.Fine;
                }

                // The comparisons are strict, so boxes that only touch still count as overlapping.
                if (own.Max.X < other.Min.X || own.Min.X > other.Max.X
                    || own.Max.Y < other.Min.Y || own.Min.Y > other.Max.Y
                    || own.Max.Z < other.Min.Z || own.Min.Z > other.Max.Z)
                {
                    return FitQuality.Lost;
                }

                OrientedBox geometry = GetBoxShape(fi);
                if (geometry == null)
                {
                    return FitQuality.Fine;
                }

                bool horizontal = SleeveMatcher.ReadProfile(fi).Slab;
                Vector3 span = horizontal ? geometry.AxisZ : geometry.AxisY;
                double width = horizontal ? geometry.SizeZ : geometry.SizeY;

                double axis;
                double lowEnd;
                double highEnd;
                if (Math.Abs(span.X) > 0.9999)
                {
                    axis = geometry.Center.X;
                    lowEnd = other.Min.X;
                    highEnd = other.Max.X;
                }
                else if (Math.Abs(span.Y) > 0.9999)
                {
                    axis = geometry.Center.Y;
                    lowEnd = other.Min.Y;
                    highEnd = other.Max.Y;
                }
                else if (Math.Abs(span.Z) > 0.9999)
                {
                    axis = geometry.Center.Z;
                    lowEnd = other.Min.Z;
                    highEnd = other.Max.Z;
                }
                else
                {
                    return FitQuality.Fine;
                }

                if (!OverlapMath.IsSimilarSize(width, lowEnd, highEnd))
                {
                    return FitQuality.Fine;
                }

                // A partial overlap on the thickness axis maps to Partial, and an Apart result
                // maps to Lost.
                switch (OverlapMath.ClassifyOverlap(axis, width, lowEnd, highEnd))
                {
                    case PlaneRelation.Partial:
                        return FitQuality.Partial;
                    case PlaneRelation.Apart:
                        return FitQuality.Lost;
                    default:
                        return FitQuality.Fine;
                }
            }
            catch
            {
                return FitQuality.Fine;
            }
        }

        /// <summary>
        /// Joins five text parameters and one number, rounded to 6 decimals, into one string using
        /// the table separator. The invariant culture keeps the decimal sign the same whatever the
        /// user's locale.
        /// </summary>
        private static string SwitchComments(FamilyInstance fi)
        {
            List<string> field = new List<string>();
            foreach (string name in new[] { StringTable.GetString680(), StringTable.GetString681(), StringTable.GetString682(), StringTable.GetString687(), StringTable.GetString685() })
            {
                field.Add(SleeveMatcher.GetText(fi, name));
            }
            field.Add(System.Math.Round(SleeveMatcher.GetDouble(fi, StringTable.GetString35()), 6).ToString(CultureInfo.InvariantCulture));
            return string.Join(StringTable.GetString644(), field);
        }

        /// <summary>
        /// A stored integer above 0 wins. Zero or a negative value falls back to parsing the group
        /// text, whose result may itself be null.
        /// </summary>
        internal static int? ReadOpeningGroup(Element element)
        {
            int stored = SleeveMatcher.GetInt(element, StringTable.GetString740());
            return stored > 0 ? stored : PositionText.ParsePosition(SleeveMatcher.GetText(element, StringTable.GetCachedString754()));
        }

        /// <summary>
        /// Returns the vector from the wall opening's centre to one corner. By default it is half
        /// of SizeX along the box's X axis. When the wall is line-based and the box's plan Y axis
        /// is not parallel to the wall orientation (cosine &lt; 0.9999), the length comes from
        /// GeometryMath.SlopeOffset and the direction is perpendicular to the orientation in plan.
        /// Half of SizeZ is always added upward. Errors keep the default.
        /// </summary>
        private static XYZ Across(Wall wall, OrientedBox shape, XYZ axisX, XYZ axisY)
        {
            double along = shape.SizeX;
            XYZ direction = axisX;
            try
            {
                Line trace = (wall.Location as LocationCurve)?.Curve as Line;
                XYZ wallDirection = wall.Orientation;
                XYZ horizontal = new XYZ(axisY.X, axisY.Y, 0d);
                if (trace != null && wallDirection.GetLength() > 1e-9 && horizontal.GetLength() > 1e-9)
                {
                    double cosine = Math.Abs(horizontal.Normalize().DotProduct(wallDirection.Normalize()));
                    if (cosine < 0.9999)
                    {
                        along = GeometryMath.SlopeOffset(shape.SizeX, wall.Width, cosine);
                        // (-y, x) turns the orientation 90° in the XY plane.
                        direction = new XYZ(-wallDirection.Y, wallDirection.X, 0d).Normalize();
                    }
                }
            }
            catch
            {
            }
            return direction * (along / 2) + XYZ.BasisZ * (shape.SizeZ / 2);
        }

        /// <summary>
        /// Does nothing without a document, a report or history entries. The user name falls back
        /// to empty on error, and the records are queued with the document path.
        /// </summary>
        public static void WriteHistory(Document doc, SyncReport report)
        {
            if (doc == null || report == null || report.History.Count == 0)
            {
                return;
            }

            string user;
            try
            {
                user = doc.Application.Username ?? string.Empty;
            }
            catch
            {
                user = string.Empty;
            }
            string path = GetDocumentPath(doc);
            SyncQueue.EnqueueRecords(user, path, report.History);
        }

        /// <summary>
        /// Gives the category name plus a separator and the element name, or just the name when
        /// there is no category. Errors give an empty string.
        /// </summary>
        private static string GetElementLabel(Element element)
        {
            try
            {
                return (element.Category != null ? element.Category.Name + StringTable.GetString20() : string.Empty) + element.Name;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Counts the instances whose stored host key resolves, through doc.GetElement(string), to
        /// a family instance. Keys that fail to resolve or throw are skipped.
        /// </summary>
        public static int CountResolvedKeys(Document doc, IEnumerable<FamilyInstance> instances)
        {
            int count = 0;
            if (doc == null || instances == null)
            {
                return 0;
            }

            foreach (FamilyInstance fi in instances)
            {
                string key = GetHostKey(fi);
                try
                {
                    if (key != null && doc.GetElement(key) is FamilyInstance)
                    {
                        count++;
                    }
                }
                catch
                {
                }
            }
            return count;
        }

        /// <summary>
        /// The two vectors are half-extents, so the corners are centre ± direction ± normal. They
        /// are joined in order into a closed loop of four lines.
        /// </summary>
        private static CurveArray Square(XYZ center, XYZ direction, XYZ normal)
        {
            XYZ bottomRight = center - direction - normal;
            XYZ bottomLeft = center + direction - normal;
            XYZ topLeft = center + direction + normal;
            XYZ topRight = center - direction + normal;
            CurveArray profile = new CurveArray();
            profile.Append(Line.CreateBound(bottomRight, bottomLeft));
            profile.Append(Line.CreateBound(bottomLeft, topLeft));
            profile.Append(Line.CreateBound(topLeft, topRight));
            profile.Append(Line.CreateBound(topRight, bottomRight));
            return profile;
        }

        /// <summary>
        /// Two semicircles, from 0 to π and from π to 2π, meet end to end to close a full circle of
        /// the given radius.
        /// </summary>
        private static CurveArray Square(XYZ center, XYZ direction, XYZ normal, double radius)
        {
            CurveArray profile = new CurveArray();
            profile.Append(Arc.Create(center, radius, 0, Math.PI, direction, normal));
            profile.Append(Arc.Create(center, radius, Math.PI, 6.283185307179586, direction, normal));
            return profile;
        }

        public static bool IsDoorKind(Element element)
        {
            return SortKey(element, StringTable.GetString202());
        }

        public static bool IsWindowKind(Element element)
        {
            return SortKey(element, StringTable.GetString582());
        }

        public static bool IsDoorOrWindowKind(Element element)
        {
            return IsDoorKind(element) || IsWindowKind(element);
        }

        /// <summary>
        /// Compares the instance's kind text with the key, ignoring case under the current culture.
        /// </summary>
        private static bool SortKey(Element element, string key)
        {
            return string.Equals(SleeveMatcher.GetText(element, StringTable.GetString12()), key, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Returns null when the instance is null or has no bounding box. Otherwise it copies the
        /// model bounding box, host key and addressee. Doors and windows count as Approved, only
        /// windows count as Cut, and a third kind counts as Rejected.
        /// </summary>
        public static BoundingBox CreateOpeningCandidate(FamilyInstance fi, int index)
        {
            BoundingBoxXYZ bb = null;
            try
            {
                if (fi != null)
                {
                    bb = fi.get_BoundingBox(null);
                }
            }
            catch
            {
            }

            if (bb == null)
            {
                return null;
            }

            return new BoundingBox
            {
                MinX = bb.Min.X,
                MinY = bb.Min.Y,
                MinZ = bb.Min.Z,
                MaxX = bb.Max.X,
                MaxY = bb.Max.Y,
                MaxZ = bb.Max.Z,
                Host = GetHostKey(fi),
                Addressee = NameMatcher.TrimSafe(SleeveMatcher.GetText(fi, StringTable.GetString14())),
                Approved = IsDoorOrWindowKind(fi),
                Cut = IsWindowKind(fi),
                Rejected = SortKey(fi, StringTable.GetString227()),
                Index = index
            };
        }

        private static string GetHostKey(Element element)
        {
            // The host key is the part that PackedValues.GetHeadSecond extracts from the packed
            // link text.
            return PackedValues.GetHeadSecond(SleeveMatcher.GetText(element, StringTable.GetString15()));
        }

        /// <summary>
        /// True when one size parameter exists and the other is absent. AddWallOpening uses this to
        /// choose a circular profile.
        /// </summary>
        internal static bool HasOpeningMarker(Element element)
        {
            try
            {
                return element.LookupParameter(StringTable.GetString31()) != null && element.LookupParameter(StringTable.GetString32()) == null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the transform cannot be read or any of the three profile dimensions is
        /// 1e-9 or less. The centre prefers the instance location over the transform origin. The
        /// axes are the normalised transform bases, paired with X, Y and Z sizes read through the
        /// profile's dimension roles.
        /// </summary>
        public static OrientedBox GetBoxShape(FamilyInstance fi)
        {
            Transform transform;
            try
            {
                transform = fi.GetTransform();
            }
            catch
            {
                return null;
            }
            if (transform == null)
            {
                return null;
            }

            ParameterSet roles = SleeveMatcher.ReadProfile(fi);
            double width = SleeveMatcher.GetDouble(fi, roles.DimensionX);
            double height = SleeveMatcher.GetDouble(fi, roles.DimensionY);
            double depth = SleeveMatcher.GetDouble(fi, roles.DimensionZ);
            if (width <= 1e-9 || depth <= 1e-9 || height <= 1e-9)
            {
                return null;
            }

            XYZ center = SleeveMatcher.GetLocation(fi) ?? transform.Origin;
            return new OrientedBox
            {
                Center = ClashFinder.FromXyz(center),
                AxisX = ClashFinder.FromXyz(transform.BasisX).Normalized(),
                AxisY = ClashFinder.FromXyz(transform.BasisY).Normalized(),
                AxisZ = ClashFinder.FromXyz(transform.BasisZ).Normalized(),
                SizeX = width,
                SizeY = height,
                SizeZ = depth
            };
        }

        private static void WriteSize(FamilyInstance fi, OrientedBox shape)
        {
            // The profile maps the three sizes, plus a final 0, to named parameters. Each one is
            // written with TrySetDouble.
            foreach (KeyValuePair<string, double> step in SleeveMatcher.ReadProfile(fi).BuildParameters(shape.SizeX, shape.SizeY, shape.SizeZ, 0d))
            {
                SleeveMatcher.TrySetDouble(fi, step.Key, step.Value);
            }
        }

        /// <summary>
        /// One copy waiting for placement. NullifyWrongPlacement reads Source, Copy and Place, and
        /// clears Move and edits Reasons for rejected copies.
        /// </summary>
        private sealed class PendingCopy
        {
            public FamilyInstance Source;
            public FamilyInstance Copy;
            public Transform Place;
            public bool Move;
            public List<string> Reasons;
        }

        /// <summary>
        /// When a copy brings type names that already exist, the destination document's types are
        /// kept.
        /// </summary>
        private sealed class DuplicateTypeHandler : IDuplicateTypeNamesHandler
        {
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            {
                return DuplicateTypeAction.UseDestinationTypes;
            }
        }

        private sealed class CutCandidate
        {
            public FamilyInstance Box;
            public Element Host;
            public bool ByCube;
        }
    }
}
