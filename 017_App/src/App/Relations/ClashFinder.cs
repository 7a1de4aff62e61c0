/*
 * Finds where MEP route curves pass through wall, floor, roof and ceiling elements, in this
 * document and optionally in its open links, and turns each crossing into an OpeningData with
 * centre, size, direction, labels and a drawing snapshot. FindClashes drives the flow: it walks
 * nested link instances into LinkedDocument placements, wraps routes and hosts as MepItem and
 * HostItem with the transform into this document, and, for every route-host pair whose boxes
 * overlap, intersects the route curve with the host's cached solids. Each crossing goes to
 * BuildOpening, which probes the solids for the host normal and thickness, sizes the opening and
 * optionally snaps it to grids and levels. FillReport then adds model names and a grid-based
 * anchor text. Geometry stays in internal feet and is converted to millimetres only for records
 * and snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Model;
using Autodesk.Revit.DB;
using Strings;

namespace App.Relations
{
    /// <summary>
    /// Core detection primitive: where an MEP route curve pierces a solid host element (wall / floor / roof / ceiling).
    /// The route curve is intersected with every solid of every host in this document and, optionally, in its links.
    /// </summary>
    public static partial class ClashFinder
    {
        /// <summary>
        /// Categories treated as routes. CollectMep gathers their instances and HasMepElements
        /// tests for any of them. An element of these categories without a location curve still
        /// becomes a MepItem, but FindClashes skips it because GetCurve returns null.
        /// </summary>
        internal static readonly BuiltInCategory[] MepCategories = new BuiltInCategory[]
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_FabricationHangers,
            BuiltInCategory.OST_ElectricalCircuit,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting
        };

        /// <summary>
        /// Categories treated as hosts. The normal and thickness helpers below handle Wall on its
        /// own and treat Floor, RoofBase and Ceiling as horizontal or sloped slabs.
        /// </summary>
        internal static readonly BuiltInCategory[] HostCategories = new BuiltInCategory[]
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Ceilings
        };

        /// <summary>
        /// WalkLinks returns once depth exceeds this, so links at nesting levels 1, 2 and 3 are
        /// collected and anything nested inside a third-level link is ignored.
        /// </summary>
        private const int LinkDepth = 3;
        /// <summary>
        /// Converts internal feet to millimetres for snapshots and records; for example 0.5 ft
        /// becomes 152.4 mm.
        /// </summary>
        private const double MmPerFoot = 304.8;

        /// <summary>
        /// Overload that collects no reason messages; the result is the same as calling the full
        /// overload with a null list.
        /// </summary>
        public static List<OpeningData> FindClashes(Document document, RouteSettings settings, Action<string> progress = null)
        {
            return FindClashes(document, settings, (List<string>)null, progress);
        }

        /// <summary>
        /// Returns one OpeningData per crossing found. When reasons is non-null it receives a
        /// message about unloaded links and another counting hosts whose solids could not be moved
        /// into this document. An empty list comes back for a null document, for no routes or for
        /// no hosts.
        /// </summary>
        public static List<OpeningData> FindClashes(Document document, RouteSettings settings, List<string> reasons, Action<string> progress)
        {
            var found = new List<OpeningData>();
            if (document == null)
            {
                return found;
            }
            // A null settings object is replaced by defaults, so the settings reads below never
            // see null.
            settings = settings ?? new RouteSettings();

            List<LinkedDocument> links = null;
            bool missing = false;
            // Links are also collected when only a placement step is set, because CollectAllGrids
            // reads grids from every link even when no link search option is on.
            if (settings.SearchInLinks || settings.SearchMepInLinks || settings.PlaceStepMm > 0)
            {
                links = CollectLinks(document, out missing);
            }

            // The unloaded-link message is added only when a link search option is on, so links
            // collected solely for grid snapping never produce it.
            if (missing && reasons != null)
            {
                if (settings.SearchInLinks || settings.SearchMepInLinks)
                {
                    reasons.Add(StringTable.GetString648());
                }
            }

            int mepInLinks;
            // Collects host-document routes and those from selected links; mepInLinks counts only
            // the linked ones, for the progress text.
            List<MepItem> routes = CollectMep(document, settings, links, out mepInLinks);
            if (routes.Count == 0)
            {
                return found;
            }

            if (progress != null)
            {
                // The linked count is appended only when it is positive; otherwise the text shows
                // just the total number of routes.
                progress(StringTable.GetString649() + routes.Count.ToString() + (mepInLinks > 0 ? StringTable.GetString650() + mepInLinks.ToString() + StringTable.GetString140() : string.Empty));
            }

            var hosts = new List<HostItem>();
            if (settings.SearchInHost)
            {
                foreach (Element host in CollectElements(document, HostCategories))
                {
                    // Host-document hosts carry the identity transform, no link, no placement and
                    // an empty model key. The source is a fixed label from the string table, and
                    // the model is the document title.
                    hosts.Add(new HostItem(host, Transform.Identity, null, null, StringTable.GetString651(), GetDocumentTitle(document), string.Empty));
                }
            }
            if (settings.SearchInLinks && links != null)
            {
                // Only document keys that appear at more than one kept placement get their link
                // chain as placement. This keeps opening keys from two copies of the same link
                // distinct, while a single copy keeps a null placement.
                HashSet<string> repeated = GetRepeatedDocKeys(links);
                foreach (LinkedDocument link in links)
                {
                    // A null HostLinkFiles admits every link; otherwise only links whose document
                    // key is listed contribute hosts.
                    if (settings.HostLinkFiles != null && !settings.HostLinkFiles.Contains(link.DocKey))
                    {
                        continue;
                    }
                    string placement = repeated.Contains(link.DocKey) ? link.Chain : null;
                    string title = GetDocumentTitle(link.Doc);
                    foreach (Element host in CollectElements(link.Doc, HostCategories))
                    {
                        // For linked hosts the link title serves as both source and model, and Top
                        // is the outermost link instance that contains the placement.
                        hosts.Add(new HostItem(host, link.Transform, link.Top, placement, title, title, link.DocKey));
                    }
                }
            }
            if (hosts.Count == 0)
            {
                return found;
            }
            if (progress != null)
            {
                progress(StringTable.GetString652() + hosts.Count.ToString());
            }

            // Millimetre settings become internal feet. minRun is 10 mm, so the first intersection
            // pass ignores any piece of a route inside a solid that is shorter than about 0.0328
            // ft.
            double clearance = ToInternal(settings.ClearanceMm);
            double minSize = ToInternal(settings.MinSizeMm);
            // A negative rounding step is clamped to zero before conversion; placement and
            // elevation steps below are clamped the same way.
            double roundStep = ToInternal(Math.Max(0, settings.RoundStepMm));
            double minRun = ToInternal(10);
            // One Options object is shared by every host, and each host's first call to GetSolids
            // decides the geometry it caches.
            var solidOptions = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Medium };
            // A zero step turns off the matching snap; BuildOpening applies growth only when at
            // least one step is positive.
            var grid = new GridSettings
            {
                AxisStep = ToInternal(Math.Max(0, settings.PlaceStepMm)), AxisGrow = settings.PlaceGrow,
                LevelStep = ToInternal(Math.Max(0, settings.ElevationStepMm)), LevelGrow = settings.ElevationGrow
            };
            // With AxisStep above zero, links were collected at the top, so grids come from this
            // document and every kept link placement, whatever the link filters say.
            if (grid.AxisStep > 0 && links != null)
            {
                grid.Grids = CollectAllGrids(document, links);
            }
            if (grid.LevelStep > 0)
            {
                // The project base elevation becomes the zero that elevation stepping counts from.
                grid.ProjectZero = SleeveMatcher.GetBaseElevation(document);
            }
            FilterSet routeFilter = settings.RouteFilter;

            // Grid lists for FillReport, keyed by host document and placement, so each linked
            // copy's grids are collected once per call and not once per opening.
            var gridCache = new Dictionary<string, List<GridLine>>(StringComparer.Ordinal);
            string documentPath = OpeningUtilities.GetDocumentPath(document);
            foreach (MepItem route in routes)
            {
                Element mep = route.Mep;
                // The curve comes back in this document's coordinates; a route whose curve is
                // missing or fails to transform is skipped.
                Curve curve = route.GetCurve();
                if (curve == null)
                {
                    continue;
                }
                // The profile includes insulation, and its width axis is rotated by the route's
                // link transform.
                SectionProfile profile = GetTransformedShape(mep, route.Transform);
                // An active filter that matches the route's record excludes the route;
                // IsRouteFiltered applies the same test to a single element.
                if (routeFilter != null && routeFilter.IsActive && routeFilter.IsMatch(ToRecord(route, profile)))
                {
                    continue;
                }
                // The route box is the curve's box inflated by half the largest section size plus
                // 10 mm, so a duct grazing a host face still passes the box test.
                BoundingBox? routeBox = GetRouteBox(curve, profile);
                Vector3? direction = GetDirection(curve);
                // Edge offsets exist only when the curve has a non-zero chord direction; they feed
                // the along-host retry below.
                List<Vector3> edgeOffsets = direction.HasValue ? GeometryMath.SectionEdgePoints(direction.Value, profile) : new List<Vector3>();
                string mepKey = route.MepKey;
                // The route's section label is looked up by the model key of the document the
                // route lives in.
                string sectionFrom = settings.GetMepSection(route.ModelKey);
                foreach (HostItem host in hosts)
                {
                    // If either box is missing the pair is not rejected here and goes on to the
                    // full solid intersection.
                    if (host.Box.HasValue && routeBox.HasValue)
                    {
                        if (!host.Box.Value.Intersects(routeBox.Value))
                        {
                            continue;
                        }
                    }
                    // Solids are computed and moved once per host and then reused for every later
                    // route; a host with no usable solids is skipped.
                    List<Solid> solids = host.GetSolids(solidOptions);
                    if (solids.Count == 0)
                    {
                        continue;
                    }

                    // First pass: pieces of the route axis inside the host, each at least minRun
                    // long.
                    List<LineSegment> segments = IntersectSolids(solids, curve, minRun);
                    if (segments.Count == 0)
                    {
                        // Second pass, only when the first found nothing: shorter pieces that
                        // still span the full thickness. An 8 mm panel crossed square-on gives an
                        // 8 mm piece, which the first pass drops and this one keeps because 8 ≥ 8
                        // − 0.5.
                        segments = FindShortThroughSegments(host, solids, curve, minRun);
                    }
                    // a route running along the host: try the edges of its cross-section instead of its axis
                    if (segments.Count == 0 && edgeOffsets.Count > 0 && RunsAlongHost(host, curve, direction.Value))
                    {
                        // Across all edge-shifted copies of the curve, only the single longest
                        // piece is kept.
                        LineSegment best = null;
                        foreach (Vector3 offset in edgeOffsets)
                        {
                            XYZ shift = ToXyz(offset);
                            Curve shifted;
                            try
                            {
                                // If the translated copy cannot be created, that edge offset is
                                // skipped and the other offsets are still tried.
                                shifted = curve.CreateTransformed(Transform.CreateTranslation(shift));
                            }
                            catch
                            {
                                continue;
                            }
                            foreach (LineSegment segment in IntersectSolids(solids, shifted, minRun))
                            {
                                if (best == null || segment.Length > best.Length)
                                {
                                    // The shift is subtracted so the stored segment lies on the
                                    // route axis. The shift is remembered so BuildOpening can
                                    // probe the solid where the edge actually met it.
                                    best = new LineSegment(segment.Start - shift, segment.End - shift, shift);
                                }
                            }
                        }
                        if (best != null)
                        {
                            segments.Add(best);
                        }
                    }

                    // The index numbers the segments of one route-host pair, so two crossings of
                    // the same wall by one pipe get different keys.
                    int index = 0;
                    foreach (LineSegment segment in segments)
                    {
                        // A round opening is requested only when the profile is round and the
                        // round-for-round setting is on.
                        OpeningData opening = BuildOpening(route, host, solids, segment, profile, profile.Round && settings.RoundForRound, clearance, minSize, roundStep, settings.RoundMaxSkewDeg, settings.AlongRoute, grid);
                        opening.SectionFrom = sectionFrom;
                        opening.SectionTo = settings.GetHostSection(host.ModelKey, host.Model);
                        FillReport(opening, route, host, profile, documentPath, gridCache);
                        // The key joins the route's unique id, the host's unique id, the running
                        // index and both placements. The snapshot carries the same key so the two
                        // can be matched later.
                        opening.Key = PackedValues.JoinPartsWithSuffix(mepKey, host.HostKey, index++, host.Placement, route.Placement);
                        if (opening.Snapshot != null)
                        {
                            opening.Snapshot.Key = opening.Key;
                        }
                        found.Add(opening);
                    }
                }
            }

            // Lost is set inside HostItem.GetSolids, so only hosts whose solids were actually
            // requested, because some route's box reached them, can be counted.
            int lostHosts = hosts.Count(h => h.Lost);
            if (lostHosts > 0 && reasons != null)
            {
                reasons.Add(StringTable.GetString653() + lostHosts.ToString() + StringTable.GetString654());
            }
            return found;
        }

        /// <summary>
        /// Evaluates the curve at its normalized midpoint, takes the host face normal there and
        /// returns GeometryMath.IsNearlyAligned of that normal and the route direction; any
        /// exception gives false.
        /// </summary>
        private static bool RunsAlongHost(HostItem host, Curve curve, Vector3 direction)
        {
            try
            {
                return GeometryMath.IsNearlyAligned(GetFaceNormal(host, curve.Evaluate(0.5, true), ToXyz(direction)), direction);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds one opening from a crossing segment. It probes the host for its normal and for
        /// its thickness along that normal, recentres on the host's mid-thickness, sizes the
        /// member, applies optional grid and level growth, then fills ids, names, sizes and a
        /// millimetre snapshot.
        /// </summary>
        private static OpeningData BuildOpening(MepItem route, HostItem host, List<Solid> solids, LineSegment segment, SectionProfile profile, bool round, double clearance, double minSize, double roundStep, double maxSkewDeg, bool alongRoute, GridSettings grid)
        {
            // Direction and midpoint come from the stored segment. The probe point adds the
            // segment's shift, so for an edge crossing it sits where the edge met the solid and
            // not on the axis.
            XYZ direction = (segment.End - segment.Start).Normalize();
            XYZ middle = (segment.Start + segment.End) / 2;
            XYZ probe = middle + segment.Shift;
            // The reach spans the host's whole box diagonal, so the probe line leaves the host on
            // both sides.
            double reach = GetProbeLength(host);
            Vector3 normal = GetHostNormal(host, solids, probe, direction, reach);
            XYZ center = middle;
            double thickness, offset;
            // If the thickness measurement fails, the centre stays at the segment midpoint and
            // thickness is 0 when passed to BuildMember. On success the span's offset from the
            // probe, plus the shift's component along the normal, is handed to
            // OffsetAlongDirection to move the midpoint.
            if (MeasureThrough(solids, probe, ToXyz(normal), reach, out thickness, out offset))
            {
                center = ToXyz(GeometryMath.OffsetAlongDirection(FromXyz(middle), FromXyz(direction), normal, offset + Vector3.Dot(FromXyz(segment.Shift), normal)));
            }
            MemberSizing size = GeometryMath.BuildMember(normal, FromXyz(direction), segment.Length, profile, clearance, minSize, round, roundStep, maxSkewDeg, alongRoute, thickness);
            if (grid != null)
            {
                // Growth is applied only when a grid object exists and either the placement or the
                // elevation step is positive.
                if (grid.AxisStep > 0 || grid.LevelStep > 0)
                {
                    double dimensionX, dimensionY, dimensionZ;
                    // Width, height, depth and diameter are reduced to three box dimensions for
                    // ComputeGrowth.
                    ParameterSet.Normalize(size.Width, size.Height, size.Depth, size.Diameter, out dimensionX, out dimensionY, out dimensionZ);
                    BoxGrowth growth = OpeningGeometry.ComputeGrowth(FromXyz(center), size.Angle, size.Vertical, size.Round, dimensionX, dimensionY, dimensionZ, grid);
                    // Both the centre and the member size are replaced by the grown values, so the
                    // fields below reflect any snapping.
                    center = ToXyz(growth.Center);
                    OpeningGeometry.ApplyGrowth(size, growth);
                }
            }
            Element mep = route.Mep;
            RevitLinkInstance hostLink = host.Link;
            RevitLinkInstance mepLink = route.Link;
            // Link ids and type ids are null, and the InLink flags false, for elements in this
            // document; names gain a table suffix when they come from a link.
            return new OpeningData
            {
                MepId = mep.Id,
                HostId = host.Host.Id,
                LinkId = hostLink != null ? hostLink.Id : null,
                LinkTypeId = hostLink != null ? hostLink.GetTypeId() : null,
                HostInLink = hostLink != null,
                MepLinkId = mepLink != null ? mepLink.Id : null,
                MepLinkTypeId = mepLink != null ? mepLink.GetTypeId() : null,
                MepInLink = mepLink != null,
                Center = center,
                Direction = direction,
                Width = size.Width,
                Height = size.Height,
                Diameter = size.Diameter,
                Depth = size.Depth,
                Angle = size.Angle,
                Vertical = size.Vertical,
                Shape = size.Round ? ProfileShape.Round : ProfileShape.Rectangular,
                MepName = GetDisplayName(mep) + (mepLink != null ? StringTable.GetString655() : string.Empty),
                HostName = GetDisplayName(host.Host) + (hostLink != null ? StringTable.GetString655() : string.Empty),
                SkewDeg = size.Skew,
                GroupKey = host.GroupKey,
                GroupTitle = host.GroupTitle,
                RouteGroupKey = route.GroupKey,
                RouteGroupTitle = route.GroupTitle,
                Snapshot = new TraceRecord
                {
                    Trace = ToLineSnapshot(mep, route.Transform),
                    Host = BuildHostGeometry(host.Host, host.Transform, host.Box, solids),
                    Center = new Vector3(center.X * MmPerFoot, center.Y * MmPerFoot, center.Z * MmPerFoot)
                }
            };
        }

        /// <summary>
        /// Returns the host box diagonal plus 1 ft, or 100 ft when the host has no box. A 10 × 0.5
        /// × 3 ft box gives √109.25 + 1 ≈ 11.45 ft.
        /// </summary>
        private static double GetProbeLength(HostItem host)
        {
            if (!host.Box.HasValue)
            {
                return 100;
            }
            BoundingBox box = host.Box.Value;
            double dx = box.MaxX - box.MinX;
            double dy = box.MaxY - box.MinY;
            double dz = box.MaxZ - box.MinZ;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) + 1;
        }

        /// <summary>
        /// Thickness of the solids along a line through `origin`, taking the merged span nearest to `origin`.
        /// </summary>
        private static bool MeasureThrough(List<Solid> solids, XYZ origin, XYZ direction, double reach, out double length, out double center)
        {
            // On success, length is the thickness of the chosen span and center is the signed
            // distance of its midpoint from origin along the normalized direction. Both stay 0 on
            // failure.
            length = 0;
            center = 0;
            if (solids == null || solids.Count == 0 || direction.GetLength() < 1e-09)
            {
                return false;
            }
            XYZ axis = direction.Normalize();
            Line probe;
            try
            {
                // The probe runs reach in each direction from origin; a degenerate line throws and
                // is reported as no measurement.
                probe = Line.CreateBound(origin - axis * reach, origin + axis * reach);
            }
            catch
            {
                return false;
            }
            var spans = new List<KeyValuePair<double, double>>();
            foreach (Solid solid in solids)
            {
                SolidCurveIntersection hits;
                try
                {
                    // Every solid is intersected separately, and a solid whose intersection fails
                    // is skipped, not treated as an error.
                    hits = solid.IntersectWithCurve(probe, new SolidCurveIntersectionOptions());
                }
                catch
                {
                    continue;
                }
                if (hits != null)
                {
                    for (int i = 0; i < hits.SegmentCount; i++)
                    {
                        try
                        {
                            Curve piece = hits.GetCurveSegment(i);
                            // Each piece is projected onto the axis as signed distances from
                            // origin, reducing it to a one-dimensional interval.
                            double first = (piece.GetEndPoint(0) - origin).DotProduct(axis);
                            double second = (piece.GetEndPoint(1) - origin).DotProduct(axis);
                            spans.Add(new KeyValuePair<double, double>(Math.Min(first, second), Math.Max(first, second)));
                        }
                        catch
                        {
                        }
                    }
                }
            }
            if (spans.Count == 0)
            {
                return false;
            }
            // Sorted spans closer than 1 mm (0.00328 ft) are merged, so touching wall layers count
            // as one thickness. For example [−0.3, 0.1] and [0.102, 0.4] have a 0.002 ft gap and
            // merge into [−0.3, 0.4].
            var merged = new List<KeyValuePair<double, double>>();
            foreach (KeyValuePair<double, double> span in spans.OrderBy(s => s.Key))
            {
                if (merged.Count > 0)
                {
                    if (span.Key <= merged[merged.Count - 1].Value + 0.0032808398950131233)
                    {
                        KeyValuePair<double, double> last = merged[merged.Count - 1];
                        merged[merged.Count - 1] = new KeyValuePair<double, double>(last.Key, Math.Max(last.Value, span.Value));
                        continue;
                    }
                }
                merged.Add(span);
            }
            // A span containing origin, within 1 mm, scores 0; others score the distance of their
            // nearest end. The first lowest score wins, so a probe inside the host measures that
            // host part and not a neighbouring one.
            KeyValuePair<double, double> nearest = merged.OrderBy(s => (s.Key - 0.0032808398950131233 <= 0 && 0 <= s.Value + 0.0032808398950131233)
                ? 0
                : Math.Min(Math.Abs(s.Key), Math.Abs(s.Value))).First();
            // A span of 1e-6 ft or less counts as no hit.
            if (nearest.Value - nearest.Key <= 1e-06)
            {
                return false;
            }
            length = nearest.Value - nearest.Key;
            center = (nearest.Key + nearest.Value) / 2;
            return true;
        }

        /// <summary>
        /// Walls and any other non-slab hosts use GetFaceNormal. Floors, roofs and ceilings get
        /// their normal from the slope of the slab's mid-thickness, sampled 1 ft away along X and
        /// Y.
        /// </summary>
        private static Vector3 GetHostNormal(HostItem host, List<Solid> solids, XYZ point, XYZ direction, double reach)
        {
            Element element = host.Host;
            if (!(element is Floor) && !(element is RoofBase) && !(element is Ceiling))
            {
                return GetFaceNormal(host, point, direction);
            }
            double thickness, middle;
            // If no vertical span is found at the point, the slab is assumed flat and +Z is
            // returned.
            if (!MeasureThrough(solids, point, XYZ.BasisZ, reach, out thickness, out middle))
            {
                return Vector3.AxisZ;
            }
            double slopeX, slopeY;
            // Both slopes must be measurable; otherwise the result is +Z.
            if (!MeasureSlope(solids, point, XYZ.BasisX, reach, thickness, middle, out slopeX) || !MeasureSlope(solids, point, XYZ.BasisY, reach, thickness, middle, out slopeY))
            {
                return Vector3.AxisZ;
            }
            // Slopes under 0.001 ft per ft in both directions count as flat, which avoids tiny
            // tilts from rounding.
            if (Math.Abs(slopeX) < 0.001 && Math.Abs(slopeY) < 0.001)
            {
                return Vector3.AxisZ;
            }
            // The normal of the plane z = slopeX·x + slopeY·y is (−slopeX, −slopeY, 1). A roof
            // rising 0.5 ft per ft along X gives (−0.5, 0, 1), normalized to about (−0.447, 0,
            // 0.894).
            return new Vector3(-slopeX, -slopeY, 1).Normalized();
        }

        /// <summary>
        /// Samples 1 ft to the positive side first and then to the negative side, since the step is
        /// a unit basis vector. It uses the first sample whose vertical thickness is within 2% plus
        /// 1 mm of the reference. Dividing by sign turns the mid-height difference into a slope per
        /// foot in the positive direction.
        /// </summary>
        private static bool MeasureSlope(List<Solid> solids, XYZ point, XYZ step, double reach, double thickness, double middle, out double slope)
        {
            slope = 0;
            foreach (double sign in new double[] { 1, -1 })
            {
                XYZ sample = point + step * sign;
                double sampleThickness, sampleMiddle;
                // The thickness check rejects samples that landed beyond the slab edge or in a
                // part of different depth. For 0.8 ft the tolerance is 0.016 + 0.0033 ≈ 0.019 ft.
                if (MeasureThrough(solids, sample, XYZ.BasisZ, reach, out sampleThickness, out sampleMiddle) && !(Math.Abs(sampleThickness - thickness) > 0.02 * thickness + 0.0032808398950131233))
                {
                    slope = (sampleMiddle - middle) / sign;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the host's location-curve tangent at the point, in this document's coordinates.
        /// It returns null when the host has no location curve, projection fails, the tangent has
        /// zero length or anything throws.
        /// </summary>
        private static Vector3? GetHostTangent(HostItem host, XYZ point)
        {
            try
            {
                Curve curve = (host.Host.Location as LocationCurve)?.Curve;
                if (curve == null)
                {
                    return null;
                }
                Transform transform = host.Transform ?? Transform.Identity;
                XYZ tangent;
                Line line = curve as Line;
                if (line != null)
                {
                    tangent = line.Direction;
                }
                else
                {
                    // For curved locations the point is first mapped back into the link's own
                    // coordinates, because the location curve is stored there.
                    XYZ local = transform.Inverse.OfPoint(point);
                    IntersectionResult projection = curve.Project(local);
                    if (projection == null)
                    {
                        return null;
                    }
                    // BasisX of the derivatives is the first derivative, the tangent direction at
                    // the projected parameter.
                    tangent = curve.ComputeDerivatives(projection.Parameter, false).BasisX;
                }
                tangent = transform.OfVector(tangent);
                if (!(tangent.GetLength() > 1e-09))
                {
                    return null;
                }
                return FromXyz(tangent.Normalize());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fills report-only fields on an opening. Any exception is swallowed, leaving the
        /// remaining fields at their defaults, so a failure here never drops an opening.
        /// </summary>
        private static void FillReport(OpeningData opening, MepItem route, HostItem host, SectionProfile profile, string documentPath, Dictionary<string, List<GridLine>> gridCache)
        {
            try
            {
                // A route whose source equals the fixed host-document label reports this
                // document's path; linked routes report their link title. Either way the extension
                // is stripped.
                opening.ModelFrom = PositionText.StripExtension(route.Source == StringTable.GetString651() ? documentPath : route.Source);
                opening.ModelTo = PositionText.StripExtension(host.Model);
                opening.HostKind = SleevePlacement.GetKindLabel(host.Host);
                opening.HostType = SleevePlacement.GetTypeLabel(host.Host);
                opening.RouteText = FormatRouteText(route.Mep, profile);
                Document hostDocument = host.Host.Document;
                // The cache key combines the host document key and placement, so two placed copies
                // of one link keep separate, differently transformed grid lists.
                string cacheKey = GetDocumentKey(hostDocument) + StringTable.GetString644() + (host.Placement ?? string.Empty);
                List<GridLine> grids;
                if (!gridCache.TryGetValue(cacheKey, out grids))
                {
                    grids = CollectGrids(hostDocument, host.Transform);
                    gridCache[cacheKey] = grids;
                }
                Vector3? across = null;
                // For non-vertical wall openings, the in-plan direction along the wall is the face
                // normal turned 90°: normal (1, 0, 0) gives (0, 1, 0).
                if (host.Host is Wall && !opening.Vertical)
                {
                    Vector3 normal = GetFaceNormal(host, opening.Center, opening.Direction);
                    across = new Vector3(-normal.Y, normal.X, 0);
                }
                opening.Anchor = DimensionBuilder.BuildDimensionText(FromXyz(opening.Center), across, grids, ToInternal(150));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Snapshot in the element's own coordinates, using the identity transform.
        /// </summary>
        internal static TraceGeometry ToLineSnapshot(Element element)
        {
            return ToLineSnapshot(element, Transform.Identity);
        }

        /// <summary>
        /// Builds a millimetre line from the location curve's two endpoints, so an arc is
        /// represented by its chord. Round profiles write only the diameter and others only width
        /// and height; sizes include insulation from GetShape. It returns null for no curve or on
        /// any exception.
        /// </summary>
        internal static TraceGeometry ToLineSnapshot(Element element, Transform transform)
        {
            Curve curve = GetLocationCurve(element);
            if (curve == null)
            {
                return null;
            }
            try
            {
                SectionProfile profile = GetShape(element);
                XYZ start = curve.GetEndPoint(0);
                XYZ end = curve.GetEndPoint(1);
                if (transform != null && !transform.IsIdentity)
                {
                    start = transform.OfPoint(start);
                    end = transform.OfPoint(end);
                }
                return new TraceGeometry
                {
                    StartX = start.X * MmPerFoot, StartY = start.Y * MmPerFoot, StartZ = start.Z * MmPerFoot,
                    EndX = end.X * MmPerFoot, EndY = end.Y * MmPerFoot, EndZ = end.Z * MmPerFoot,
                    Diameter = profile.Round ? profile.Diameter * MmPerFoot : 0,
                    Width = profile.Round ? 0 : profile.Width * MmPerFoot,
                    Height = profile.Round ? 0 : profile.Height * MmPerFoot
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Moves each solid of the element by the transform, silently dropping any that fail to
        /// move, and builds host geometry from the moved solids and the transformed box.
        /// </summary>
        internal static HostGeometry BuildSolidSnapshot(Element element, Transform transform)
        {
            var options = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Medium };
            var solids = new List<Solid>();
            foreach (Solid solid in GetSolids(element, options))
            {
                Solid moved = TransformSolid(solid, transform);
                if (moved != null)
                {
                    solids.Add(moved);
                }
            }
            return BuildHostGeometry(element, transform, GetBoundsBox(element, transform), solids);
        }

        /// <summary>
        /// Converts the box to millimetres and, when a plane normal is known, projects every
        /// tessellated edge point of the solids onto that normal to get the host's extent along it.
        /// Without a box it returns null; without a normal or solids, or after an exception, the
        /// box-only geometry is returned.
        /// </summary>
        private static HostGeometry BuildHostGeometry(Element element, Transform transform, BoundingBox? box, List<Solid> solids)
        {
            HostGeometry geometry = ToHostGeometry(box);
            if (geometry == null)
            {
                return null;
            }
            try
            {
                Vector3? normal = GetHostPlaneNormal(element, transform);
                if (!normal.HasValue || solids == null || solids.Count == 0)
                {
                    return geometry;
                }
                XYZ axis = ToXyz(normal.Value);
                double min = double.MaxValue;
                double max = double.MinValue;
                foreach (Solid solid in solids)
                {
                    foreach (Edge edge in solid.Edges)
                    {
                        foreach (XYZ point in edge.Tessellate())
                        {
                            double distance = point.DotProduct(axis);
                            if (distance < min)
                            {
                                min = distance;
                            }
                            if (distance > max)
                            {
                                max = distance;
                            }
                        }
                    }
                }
                // Only true when no edge point was visited, because min and max keep their
                // starting values.
                if (max < min)
                {
                    return geometry;
                }
                geometry.HasPlane = true;
                geometry.NormalX = normal.Value.X;
                geometry.NormalY = normal.Value.Y;
                geometry.NormalZ = normal.Value.Z;
                // Offset is the mid-thickness distance from the origin along the normal and
                // thickness is the extent. Points between 10 and 10.5 ft give an offset of 3124.2
                // mm and a thickness of 152.4 mm.
                geometry.Offset = (min + max) / 2 * MmPerFoot;
                geometry.Thickness = (max - min) * MmPerFoot;
            }
            catch
            {
            }
            return geometry;
        }

        /// <summary>
        /// Straight walls use their transformed Orientation and curved walls get null. Slab types
        /// get +Z. Other elements with a straight location line that is no steeper than 45° get the
        /// horizontal perpendicular to that line in plan.
        /// </summary>
        private static Vector3? GetHostPlaneNormal(Element element, Transform transform)
        {
            Transform t = transform ?? Transform.Identity;
            Wall wall = element as Wall;
            if (wall != null)
            {
                if (!((wall.Location as LocationCurve)?.Curve is Line))
                {
                    return null;
                }
                XYZ orientation = t.OfVector(wall.Orientation);
                if (!(orientation.GetLength() > 1e-09))
                {
                    return null;
                }
                return FromXyz(orientation.Normalize());
            }
            if (element is Floor || element is RoofBase || element is Ceiling)
            {
                return Vector3.AxisZ;
            }
            Line line = (element.Location as LocationCurve)?.Curve as Line;
            if (line == null)
            {
                return null;
            }
            XYZ axis = t.OfVector(line.Direction);
            double flat = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y);
            // The line is rejected when it is vertical in plan or when its rise exceeds its plan
            // length, meaning steeper than 45°.
            if (flat < 1e-06 || Math.Abs(axis.Z) > flat)
            {
                return null;
            }
            // Rotates the unit plan direction 90° counter-clockwise: direction (1, 0) gives normal
            // (0, 1, 0).
            return new Vector3(-axis.Y / flat, axis.X / flat, 0);
        }

        /// <summary>
        /// Scales a box from feet to millimetres, or returns null when there is no box.
        /// </summary>
        private static HostGeometry ToHostGeometry(BoundingBox? box)
        {
            if (!box.HasValue)
            {
                return null;
            }
            return new HostGeometry
            {
                MinX = box.Value.MinX * MmPerFoot, MinY = box.Value.MinY * MmPerFoot, MinZ = box.Value.MinZ * MmPerFoot,
                MaxX = box.Value.MaxX * MmPerFoot, MaxY = box.Value.MaxY * MmPerFoot, MaxZ = box.Value.MaxZ * MmPerFoot
            };
        }

        /// <summary>
        /// Drops the last four characters when the title ends with the table's suffix, compared
        /// case-insensitively. It returns a fixed fallback for blank titles or when reading the
        /// title throws.
        /// </summary>
        internal static string GetDocumentTitle(Document document)
        {
            try
            {
                string title = document.Title;
                if (title != null && title.EndsWith(StringTable.GetString662(), StringComparison.OrdinalIgnoreCase))
                {
                    title = title.Substring(0, title.Length - 4);
                }
                if (!string.IsNullOrWhiteSpace(title))
                {
                    return title;
                }
            }
            catch
            {
            }
            return StringTable.GetString663();
        }

        /// <summary>
        /// Returns the family name, a separator and the type name when the type is a FamilySymbol
        /// with a family name. Otherwise it returns the type name, or the element name when there
        /// is no type, and a fixed label on any exception.
        /// </summary>
        internal static string GetTypeLabel(Element element)
        {
            try
            {
                Element type = element.Document.GetElement(element.GetTypeId());
                string name = type != null ? type.Name : element.Name;
                FamilySymbol symbol = type as FamilySymbol;
                if (symbol != null && !string.IsNullOrEmpty(symbol.FamilyName))
                {
                    return symbol.FamilyName + StringTable.GetString20() + name;
                }
                return name;
            }
            catch
            {
                return StringTable.GetString342();
            }
        }

        /// <summary>
        /// Arc walls use the radial direction from the arc centre to the point, and other walls
        /// their transformed Orientation. Slab types return +Z. Anything else, including a wall
        /// where both attempts fail, orients the route direction against the host tangent.
        /// </summary>
        private static Vector3 GetFaceNormal(HostItem host, XYZ point, XYZ direction)
        {
            Element element = host.Host;
            Transform transform = host.Transform ?? Transform.Identity;
            Wall wall = element as Wall;
            if (wall != null)
            {
                try
                {
                    Arc arc = (wall.Location as LocationCurve)?.Curve as Arc;
                    if (arc != null)
                    {
                        // The arc centre is in link coordinates, so it is transformed before
                        // comparison with the point, which is already in this document's
                        // coordinates.
                        Vector3? radial = GeometryMath.DirectionBetween(FromXyz(transform.OfPoint(arc.Center)), FromXyz(point));
                        if (radial.HasValue)
                        {
                            return radial.Value;
                        }
                    }
                    XYZ orientation = transform.OfVector(wall.Orientation);
                    if (orientation.GetLength() > 1e-09)
                    {
                        return FromXyz(orientation.Normalize());
                    }
                }
                catch
                {
                }
            }
            if (element is Floor || element is RoofBase || element is Ceiling)
            {
                return Vector3.AxisZ;
            }
            return GeometryMath.OrientAxis(FromXyz(direction), GetHostTangent(host, point));
        }

        /// <summary>
        /// The open links of this document, each tagged with its link chain and its depth in the chain; nested
        /// links compose their transforms with their parent's. Placements that repeat the same document at the
        /// same location are reported once.
        /// </summary>
        internal static List<LinkedDocument> CollectLinks(Document document, out bool missing)
        {
            var links = new List<LinkedDocument>();
            missing = false;
            if (document == null)
            {
                return links;
            }
            // The root document key starts the visited chain, so a link that loads the root
            // document again is not followed.
            var visited = new List<string> { GetDocumentKey(document) };
            // The walk starts at depth 1 with the identity transform and no top instance or chain.
            WalkLinks(document, Transform.Identity, null, null, 1, visited, links, ref missing);
            return DeduplicatePlacements(links);
        }

        /// <summary>
        /// Placements are taken shallowest first, so a document reached directly wins over the same
        /// document at the same location through a nested link. Each candidate is compared against
        /// every kept placement.
        /// </summary>
        private static List<LinkedDocument> DeduplicatePlacements(List<LinkedDocument> links)
        {
            var unique = new List<LinkedDocument>();
            foreach (LinkedDocument placement in links.OrderBy(l => l.Depth))
            {
                // The fingerprint lists the rotation bases and then the origin, and
                // TransformComparer compares it together with the document key.
                double[] spot = ToFingerprint(placement.Transform);
                if (!unique.Any(u => TransformComparer.IsSameLocation(u.DocKey, ToFingerprint(u.Transform), placement.DocKey, spot)))
                {
                    unique.Add(placement);
                }
            }
            return unique;
        }

        /// <summary>
        /// A link's placement as a location fingerprint: the 3x3 rotation followed by the origin.
        /// </summary>
        private static double[] ToFingerprint(Transform transform)
        {
            if (transform == null)
            {
                return new double[12];
            }
            return new double[12] { transform.BasisX.X, transform.BasisX.Y, transform.BasisX.Z, transform.BasisY.X, transform.BasisY.Y, transform.BasisY.Z, transform.BasisZ.X, transform.BasisZ.Y, transform.BasisZ.Z, transform.Origin.X, transform.Origin.Y, transform.Origin.Z };
        }

        /// <summary>
        /// Document keys offered more than once — their chain is reported.
        /// </summary>
        private static HashSet<string> GetRepeatedDocKeys(List<LinkedDocument> links)
        {
            // Called on the deduplicated list, so a key counts as repeated only when the same
            // document sits at two or more distinct locations.
            return new HashSet<string>(
                links.GroupBy(l => l.DocKey, StringComparer.Ordinal)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key),
                StringComparer.Ordinal);
        }

        /// <summary>
        /// Depth-first walk over link instances. visited holds only the current chain: a key is
        /// pushed before recursing and popped after. Cycles are cut, yet a document reached through
        /// different branches is still recorded once per branch, for DeduplicatePlacements to sort
        /// out.
        /// </summary>
        private static void WalkLinks(
            Document document,
            Transform documentTransform,
            RevitLinkInstance top,
            string chain,
            int depth,
            List<string> visited,
            List<LinkedDocument> result,
            ref bool missing)
        {
            // Stops at the depth limit, so no link instances are read below the third level.
            if (depth > LinkDepth)
            {
                return;
            }

            List<RevitLinkInstance> instances;
            try
            {
                // If the collector fails, this branch contributes nothing and the walk continues
                // in the caller.
                instances = new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
            }
            catch
            {
                return;
            }
            foreach (RevitLinkInstance instance in instances)
            {
                Document linkDocument = null;
                try
                {
                    linkDocument = instance.GetLinkDocument();
                }
                catch
                {
                }
                if (linkDocument == null)
                {
                    // Only unloaded links at the first level set missing; unloaded nested links
                    // are skipped without notice.
                    if (depth == 1)
                    {
                        missing = true;
                    }
                    continue;
                }
                string key = GetDocumentKey(linkDocument);
                // A document already on the current chain would loop back on itself, so it is
                // skipped.
                if (visited.Contains(key))
                {
                    continue;
                }

                Transform perLink;
                try
                {
                    perLink = instance.GetTotalTransform();
                }
                catch
                {
                    // If the total transform cannot be read, the link is treated as sitting at its
                    // parent's origin.
                    perLink = Transform.Identity;
                }
                string id = string.Empty;
                try
                {
                    id = instance.UniqueId;
                }
                catch
                {
                }
                var placement = new LinkedDocument
                {
                    Doc = linkDocument,
                    Transform = documentTransform.Multiply(perLink),
                    Top = top ?? instance,
                    Chain = chain == null ? id : chain + StringTable.GetString668() + id,
                    DocKey = key,
                    Depth = depth
                };
                result.Add(placement);
                visited.Add(key);
                WalkLinks(linkDocument, placement.Transform, placement.Top, placement.Chain, depth + 1, visited, result, ref missing);
                // Pops this key after the subtree, so sibling branches may visit the same document
                // again.
                visited.RemoveAt(visited.Count - 1);
            }
        }

        /// <summary>
        /// The document's save path, falling back to Title for unsaved documents, lower-cased.
        /// </summary>
        internal static string GetDocumentKey(Document document)
        {
            // Lower-casing makes keys that differ only in case match. Both reads can fail, giving
            // an empty key.
            string name = null;
            try
            {
                name = document.PathName;
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(name))
            {
                try
                {
                    name = document.Title;
                }
                catch
                {
                }
            }
            return (name ?? string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Each label starts at a fixed default and is replaced on its own, so one failed read
        /// leaves the other labels intact.
        /// </summary>
        private static void GetElementLabels(Element element, out string kind, out string type, out string system)
        {
            kind = StringTable.GetString342();
            type = StringTable.GetString342();
            system = StringTable.GetString661();
            try
            {
                if (element.Category != null && !string.IsNullOrEmpty(element.Category.Name))
                {
                    kind = element.Category.Name;
                }
            }
            catch
            {
            }
            try
            {
                Element typeElement = element.Document.GetElement(element.GetTypeId());
                if (typeElement != null && !string.IsNullOrEmpty(typeElement.Name))
                {
                    type = typeElement.Name;
                }
            }
            catch
            {
            }
            try
            {
                Parameter parameter = element.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                string text = parameter != null ? parameter.AsString() : null;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    system = text.Trim();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gathers grids from this document and every kept link placement, each moved into this
        /// document's coordinates.
        /// </summary>
        private static List<GridLine> CollectAllGrids(Document document, List<LinkedDocument> links)
        {
            var grids = new List<GridLine>();
            AddGrids(grids, document, Transform.Identity);
            foreach (LinkedDocument link in links)
            {
                AddGrids(grids, link.Doc, link.Transform);
            }
            return grids;
        }

        /// <summary>
        /// A null transform is treated as identity.
        /// </summary>
        internal static List<GridLine> CollectGrids(Document document, Transform transform)
        {
            var grids = new List<GridLine>();
            AddGrids(grids, document, transform ?? Transform.Identity);
            return grids;
        }

        /// <summary>
        /// Keeps straight grids that are horizontal within 1% of their plan length, stored at z 0
        /// with a unit plan direction. A grid 100 ft long in plan that rises 0.5 ft passes; one
        /// that rises 2 ft is dropped. An exception ends the scan of that document but keeps grids
        /// already added.
        /// </summary>
        private static void AddGrids(List<GridLine> grids, Document document, Transform transform)
        {
            try
            {
                foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(Grid)))
                {
                    Line line = (element as Grid)?.Curve as Line;
                    if (line == null)
                    {
                        continue;
                    }
                    XYZ start = line.GetEndPoint(0);
                    XYZ end = line.GetEndPoint(1);
                    if (transform != null && !transform.IsIdentity)
                    {
                        start = transform.OfPoint(start);
                        end = transform.OfPoint(end);
                    }
                    XYZ along = end - start;
                    double flat = Math.Sqrt(along.X * along.X + along.Y * along.Y);
                    if (flat < 1e-09 || Math.Abs(along.Z) > flat * 0.01)
                    {
                        continue;
                    }
                    string name = string.Empty;
                    try
                    {
                        name = element.Name ?? string.Empty;
                    }
                    catch
                    {
                    }
                    grids.Add(new GridLine(new Vector3(start.X, start.Y, 0), new Vector3(along.X / flat, along.Y / flat, 0), name));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Segments shorter than the minimum run that still cross the host's whole thickness.
        /// </summary>
        private static List<LineSegment> FindShortThroughSegments(HostItem host, List<Solid> solids, Curve curve, double minLength)
        {
            // Intersects with a 0.1 mm floor and keeps pieces shorter than minLength whose length
            // projected on the host normal reaches the measured thickness less 0.5 mm. A 0.3 ft
            // piece at 30° to a 0.25 ft-thick wall's normal projects to 0.26 ft and is kept.
            var result = new List<LineSegment>();
            double reach = GetProbeLength(host);
            foreach (LineSegment segment in IntersectSolids(solids, curve, 0.00032808398950131233))
            {
                if (segment.Length >= minLength)
                {
                    continue;
                }
                XYZ along = (segment.End - segment.Start).Normalize();
                XYZ middle = (segment.Start + segment.End) / 2;
                XYZ normal = ToXyz(GetHostNormal(host, solids, middle, along, reach)).Normalize();
                double thickness, offset;
                if (MeasureThrough(solids, middle, normal, reach, out thickness, out offset) && segment.Length * Math.Abs(along.DotProduct(normal)) >= thickness - 0.0016404199475065617)
                {
                    result.Add(segment);
                }
            }
            return result;
        }

        /// <summary>
        /// Collects the pieces of the curve inside each solid, without merging pieces across
        /// solids. Pieces shorter than minLength and solids or pieces that throw are skipped.
        /// </summary>
        private static List<LineSegment> IntersectSolids(List<Solid> solids, Curve curve, double minLength)
        {
            var segments = new List<LineSegment>();
            foreach (Solid solid in solids)
            {
                SolidCurveIntersection hits;
                try
                {
                    hits = solid.IntersectWithCurve(curve, new SolidCurveIntersectionOptions());
                }
                catch
                {
                    continue;
                }
                if (hits == null || hits.SegmentCount == 0)
                {
                    continue;
                }
                for (int i = 0; i < hits.SegmentCount; i++)
                {
                    Curve piece;
                    try
                    {
                        piece = hits.GetCurveSegment(i);
                    }
                    catch
                    {
                        continue;
                    }
                    if (piece == null)
                    {
                        continue;
                    }
                    var segment = new LineSegment(piece.GetEndPoint(0), piece.GetEndPoint(1), null);
                    if (!(segment.Length < minLength))
                    {
                        segments.Add(segment);
                    }
                }
            }
            return segments;
        }

        /// <summary>
        /// Takes the element's model box, transforms all eight corners and boxes them again. A
        /// rotated link therefore yields an axis-aligned box around the rotated corners, which can
        /// be larger than the element. It returns null on a missing box or any exception.
        /// </summary>
        internal static BoundingBox? GetBoundsBox(Element element, Transform transform)
        {
            try
            {
                BoundingBoxXYZ bounds = element.get_BoundingBox(null);
                if (bounds == null)
                {
                    return null;
                }
                Transform pointTransform = transform ?? Transform.Identity;
                var box = new BoundingBox(bounds.Min.X, bounds.Min.Y, bounds.Min.Z, bounds.Max.X, bounds.Max.Y, bounds.Max.Z);
                return BoundingBox.FromPoints(box.Corners().Select(corner => FromXyz(pointTransform.OfPoint(ToXyz(corner)))));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Straight curves use their two endpoints and other curves their tessellation points.
        /// Padding is half the largest section size plus 10 mm: a 0.5 ft duct gets 0.25 + 0.0328 ft
        /// on every side.
        /// </summary>
        private static BoundingBox? GetRouteBox(Curve curve, SectionProfile profile)
        {
            try
            {
                List<XYZ> points;
                if (!(curve is Line))
                {
                    points = curve.Tessellate().ToList();
                }
                else
                {
                    points = new List<XYZ>();
                    points.Add(curve.GetEndPoint(0));
                    points.Add(curve.GetEndPoint(1));
                }
                BoundingBox? box = BoundingBox.FromPoints(points.Select(FromXyz));
                if (!box.HasValue)
                {
                    return null;
                }
                double radius = Math.Max(profile.Diameter, Math.Max(profile.Width, profile.Height)) / 2;
                return box.Value.Inflate(radius + ToInternal(10));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the unit chord from start to end, which for an arc is not the tangent at any
        /// point. It returns null for a closed or zero-length curve or on failure.
        /// </summary>
        private static Vector3? GetDirection(Curve curve)
        {
            try
            {
                XYZ along = curve.GetEndPoint(1) - curve.GetEndPoint(0);
                if (!(along.GetLength() > 1e-09))
                {
                    return null;
                }
                return FromXyz(along.Normalize());
            }
            catch
            {
                return null;
            }
        }

        internal static Vector3 FromXyz(XYZ point)
        {
            return new Vector3(point.X, point.Y, point.Z);
        }

        internal static XYZ ToXyz(Vector3 point)
        {
            return new XYZ(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Host-document routes are collected only when SearchMepHere is on. Linked routes need
        /// SearchMepInLinks and a document key listed in MepLinkFiles. Repeated documents get their
        /// chain as placement, as for hosts.
        /// </summary>
        private static List<MepItem> CollectMep(Document document, RouteSettings settings, List<LinkedDocument> links, out int inLinks)
        {
            inLinks = 0;
            var routes = new List<MepItem>();
            if (settings.SearchMepHere)
            {
                foreach (Element element in CollectElements(document, MepCategories))
                {
                    routes.Add(new MepItem(element, Transform.Identity, null, null, StringTable.GetString651(), string.Empty));
                }
            }
            if (settings.SearchMepInLinks && links != null)
            {
                HashSet<string> repeated = GetRepeatedDocKeys(links);
                foreach (LinkedDocument link in links)
                {
                    if (!settings.MepLinkFiles.Contains(link.DocKey))
                    {
                        continue;
                    }
                    string placement = repeated.Contains(link.DocKey) ? link.Chain : null;
                    string title = GetDocumentTitle(link.Doc);
                    foreach (Element element in CollectElements(link.Doc, MepCategories))
                    {
                        routes.Add(new MepItem(element, link.Transform, link.Top, placement, title, link.DocKey));
                        inLinks = inLinks + 1;
                    }
                }
            }
            return routes;
        }

        /// <summary>
        /// True when this MEP element falls under the active route filter. `link` is the link it lives in
        /// (null = host document).
        /// </summary>
        internal static bool IsRouteFiltered(RouteSettings settings, Element mep, LinkedDocument link)
        {
            FilterSet filter = settings != null ? settings.RouteFilter : null;
            if (filter == null || !filter.IsActive || mep == null)
            {
                return false;
            }
            try
            {
                // The placement is always null here, unlike FindClashes; it does not take part in
                // building the record.
                MepItem route = link == null
                    ? new MepItem(mep, Transform.Identity, null, null, StringTable.GetString651(), string.Empty)
                    : new MepItem(mep, link.Transform, link.Top, null, GetDocumentTitle(link.Doc), link.DocKey);
                return filter.IsMatch(ToRecord(route, GetTransformedShape(mep, route.Transform)));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds one record per collected route without applying the route filter. Links are read
        /// only when SearchMepInLinks is on, so linked routes appear only then.
        /// </summary>
        internal static List<OpeningRecord> BuildMepRecords(Document document, RouteSettings settings)
        {
            var records = new List<OpeningRecord>();
            if (document == null)
            {
                return records;
            }
            settings = settings ?? new RouteSettings();
            List<LinkedDocument> links = null;
            bool missing;
            if (settings.SearchMepInLinks)
            {
                links = CollectLinks(document, out missing);
            }
            int inLinks;
            foreach (MepItem route in CollectMep(document, settings, links, out inLinks))
            {
                records.Add(ToRecord(route, GetTransformedShape(route.Mep, route.Transform)));
            }
            return records;
        }

        /// <summary>
        /// Copies category, type, system, level, comment and mark texts. Diameter, width, height
        /// and largest come from the profile, so they include insulation on both sides: a 100 mm
        /// pipe with 25 mm insulation records a diameter of 150 mm.
        /// </summary>
        private static OpeningRecord ToRecord(MepItem route, SectionProfile profile)
        {
            Element mep = route.Mep;
            var record = new OpeningRecord { Model = route.Source ?? string.Empty };
            try
            {
                if (mep.Category != null)
                {
                    record.Kind = mep.Category.Name ?? string.Empty;
                }
            }
            catch
            {
            }
            try
            {
                Element type = mep.Document.GetElement(mep.GetTypeId());
                if (type != null)
                {
                    record.Type = type.Name ?? string.Empty;
                }
            }
            catch
            {
            }
            record.System = GetParameterText(mep, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
            record.SystemName = GetParameterText(mep, BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
            record.SystemAbbr = GetParameterText(mep, BuiltInParameter.RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM);
            record.Level = GetParameterText(mep, BuiltInParameter.RBS_START_LEVEL_PARAM);
            record.Comment = GetParameterText(mep, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            record.Mark = GetParameterText(mep, BuiltInParameter.ALL_MODEL_MARK);
            // Round profiles record only a diameter, and rectangular ones only width and height;
            // zero sizes are left unset.
            if (profile.Round && profile.Diameter > 1e-09)
            {
                record.Diameter = FeetToMm(profile.Diameter);
            }
            if (!profile.Round)
            {
                if (profile.Width > 1e-09)
                {
                    record.Width = FeetToMm(profile.Width);
                }
                if (profile.Height > 1e-09)
                {
                    record.Height = FeetToMm(profile.Height);
                }
            }
            // Largest is the biggest of the three sizes regardless of shape.
            double largest = Math.Max(profile.Diameter, Math.Max(profile.Width, profile.Height));
            if (largest > 1e-09)
            {
                record.Largest = FeetToMm(largest);
            }
            // Insulation is clamped at zero and is 0 when the parameter is missing or not numeric.
            record.Insulation = FeetToMm(Math.Max(0, GetParameterDouble(mep, BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS)));
            record.Size = GetParameterText(mep, BuiltInParameter.RBS_CALCULATED_SIZE);
            // When the calculated size text is empty, it is rebuilt from the rounded millimetre
            // sizes: a table prefix and the diameter, or width, a table separator and height. It
            // stays empty if neither is available.
            if (record.Size.Length == 0)
            {
                record.Size = record.Diameter.HasValue
                    ? StringTable.GetString670() + Math.Round(record.Diameter.Value).ToString()
                    : record.Width.HasValue && record.Height.HasValue
                        ? Math.Round(record.Width.Value).ToString() + StringTable.GetString669() + Math.Round(record.Height.Value).ToString()
                        : string.Empty;
            }
            return record;
        }

        /// <summary>
        /// String parameters return their raw value and others their formatted display value,
        /// always trimmed. A missing parameter or any exception gives an empty string, never null.
        /// </summary>
        private static string GetParameterText(Element element, BuiltInParameter parameterId)
        {
            try
            {
                Parameter parameter = element.get_Parameter(parameterId);
                if (parameter == null)
                {
                    return string.Empty;
                }
                string text = parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString();
                if (text == null)
                {
                    text = string.Empty;
                }
                return text.Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Stops at the first matching instance, so the check is cheap on large models; any
        /// exception reads as false.
        /// </summary>
        internal static bool HasMepElements(Document document)
        {
            try
            {
                var filter = new ElementMulticategoryFilter(MepCategories);
                return new FilteredElementCollector(document).WherePasses(filter).WhereElementIsNotElementType().FirstElementId() != ElementId.InvalidElementId;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same first-match test as HasMepElements, over the host categories.
        /// </summary>
        internal static bool HasHostElements(Document document)
        {
            try
            {
                var filter = new ElementMulticategoryFilter(HostCategories);
                return new FilteredElementCollector(document).WherePasses(filter).WhereElementIsNotElementType().FirstElementId() != ElementId.InvalidElementId;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns element instances of the given categories, excluding types.
        /// </summary>
        private static IEnumerable<Element> CollectElements(Document document, BuiltInCategory[] categories)
        {
            var filter = new ElementMulticategoryFilter(categories);
            return new FilteredElementCollector(document).WherePasses(filter).WhereElementIsNotElementType().ToElements();
        }

        internal static Curve GetLocationCurve(Element element)
        {
            try
            {
                LocationCurve location = element.Location as LocationCurve;
                return location != null ? location.Curve : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only the width axis is rotated by the transform; the sizes are kept as measured.
        /// </summary>
        internal static SectionProfile GetTransformedShape(Element element, Transform transform)
        {
            SectionProfile profile = GetShape(element);
            if (profile.WidthAxis.HasValue && transform != null && !transform.IsIdentity)
            {
                XYZ axis = transform.OfVector(ToXyz(profile.WidthAxis.Value));
                if (axis.GetLength() > 1e-09)
                {
                    profile.WidthAxis = FromXyz(axis.Normalize());
                }
            }
            return profile;
        }

        /// <summary>
        /// ReadSize decides round or rectangular, and each non-zero dimension gains twice the
        /// insulation thickness: a width of 1 ft with 0.1 ft insulation becomes 1.2 ft. Only
        /// rectangular profiles get a width axis.
        /// </summary>
        internal static SectionProfile GetShape(Element element)
        {
            double width, height, diameter;
            var profile = new SectionProfile { Round = ReadSize(element, out width, out height, out diameter) };
            double insulation = Math.Max(0, GetParameterDouble(element, BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS));
            profile.Diameter = diameter > 1e-06 ? diameter + 2 * insulation : 0;
            profile.Width = width > 1e-06 ? width + 2 * insulation : 0;
            profile.Height = height > 1e-06 ? height + 2 * insulation : 0;
            if (!profile.Round)
            {
                profile.WidthAxis = GetWidthAxis(element);
            }
            return profile;
        }

        /// <summary>
        /// Takes the X basis of the first rectangular end connector, or returns null for
        /// non-MEPCurve elements or when no such connector is found.
        /// </summary>
        private static Vector3? GetWidthAxis(Element element)
        {
            MEPCurve curve = element as MEPCurve;
            if (curve == null)
            {
                return null;
            }
            try
            {
                foreach (Connector connector in curve.ConnectorManager.Connectors)
                {
                    if (connector.ConnectorType == ConnectorType.End && connector.Shape == ConnectorProfileType.Rectangular)
                    {
                        XYZ axis = connector.CoordinateSystem.BasisX;
                        if (axis.GetLength() > 1e-09)
                        {
                            return FromXyz(axis.Normalize());
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// For MEPCurve elements it tries the outer-diameter parameter, then Diameter (round), then
        /// Width and Height (rectangular). For any element it then tries the width and height
        /// parameters, then the diameter parameter. As a last resort it uses the bounding box's X
        /// extent as width and Z extent as height, reported as rectangular.
        /// </summary>
        private static bool ReadSize(Element element, out double width, out double height, out double diameter)
        {
            width = height = diameter = 0;
            MEPCurve curve = element as MEPCurve;
            if (curve != null)
            {
                diameter = GetParameterDouble(element, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                if (diameter <= 1e-06)
                {
                    try
                    {
                        diameter = curve.Diameter;
                    }
                    catch
                    {
                    }
                }
                if (diameter > 1e-06)
                {
                    return true;
                }
                try
                {
                    width = curve.Width;
                }
                catch
                {
                }
                try
                {
                    height = curve.Height;
                }
                catch
                {
                }
                if (width > 1e-06 || height > 1e-06)
                {
                    return false;
                }
            }
            width = GetParameterDouble(element, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            height = GetParameterDouble(element, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            if (width > 1e-06 || height > 1e-06)
            {
                return false;
            }
            diameter = GetParameterDouble(element, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            if (diameter > 1e-06)
            {
                return true;
            }
            try
            {
                BoundingBoxXYZ bounds = element.get_BoundingBox(null);
                if (bounds != null)
                {
                    width = Math.Abs(bounds.Max.X - bounds.Min.X);
                    height = Math.Abs(bounds.Max.Z - bounds.Min.Z);
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Returns 0 for a missing parameter, a non-numeric parameter or an exception, so callers
        /// treat 0 as no value.
        /// </summary>
        private static double GetParameterDouble(Element element, BuiltInParameter parameterId)
        {
            try
            {
                Parameter parameter = element.get_Parameter(parameterId);
                return parameter != null && parameter.StorageType == StorageType.Double ? parameter.AsDouble() : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Lazily yields solids of positive volume found at the top level or one level inside
        /// geometry instances. Instance geometry is taken in the element's document coordinates,
        /// and deeper nesting is not examined.
        /// </summary>
        private static IEnumerable<Solid> GetSolids(Element element, Options options)
        {
            GeometryElement geometry = null;
            try
            {
                geometry = element.get_Geometry(options);
            }
            catch
            {
            }
            if (geometry == null)
            {
                yield break;
            }
            foreach (GeometryObject item in geometry)
            {
                Solid solid = item as Solid;
                if (solid != null)
                {
                    if (solid.Volume > 1e-09)
                    {
                        yield return solid;
                    }
                    continue;
                }
                GeometryInstance instance = item as GeometryInstance;
                if (instance == null)
                {
                    continue;
                }
                GeometryElement nested;
                try
                {
                    nested = instance.GetInstanceGeometry();
                }
                catch
                {
                    continue;
                }
                foreach (GeometryObject inner in nested)
                {
                    Solid innerSolid = inner as Solid;
                    if (innerSolid != null && innerSolid.Volume > 1e-09)
                    {
                        yield return innerSolid;
                    }
                }
            }
        }

        /// <summary>
        /// A null or identity transform returns the same solid. A failed transform returns null,
        /// which HostItem records as Lost and BuildSolidSnapshot drops.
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
        /// Joins category and element name with a separator, falls back to whichever is present,
        /// and returns a fixed label when both are absent or on any exception.
        /// </summary>
        private static string GetDisplayName(Element element)
        {
            try
            {
                string category = element.Category != null ? element.Category.Name : null;
                string name = element.Name;
                if (string.IsNullOrEmpty(category))
                {
                    return name ?? StringTable.GetString671();
                }
                return string.IsNullOrEmpty(name) ? category : category + StringTable.GetString20() + name;
            }
            catch
            {
                return StringTable.GetString671();
            }
        }

        /// <summary>
        /// Converts millimetres to internal units (feet): 10 mm gives about 0.0328.
        /// </summary>
        private static double ToInternal(double millimetres)
        {
            return UnitUtils.ConvertToInternalUnits(millimetres, UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Rounds to one decimal place: 0.5 ft gives 152.4 mm.
        /// </summary>
        internal static double FeetToMm(double feet)
        {
            return Math.Round(feet * MmPerFoot, 1);
        }

        /// <summary>
        /// One placement of a linked document. Transform maps it into the root document, Top is the
        /// first-level instance containing it, Chain holds the joined instance ids, DocKey comes
        /// from GetDocumentKey, and Depth is 1 for direct links.
        /// </summary>
        internal sealed class LinkedDocument
        {
            public Document Doc;
            public Transform Transform;
            public RevitLinkInstance Top;
            public string Chain;
            public string DocKey;
            public int Depth;
        }

        /// <summary>
        /// A host element with its transform into this document, its bounding box and report group
        /// labels. Its solids are computed on the first request and then reused.
        /// </summary>
        private sealed class HostItem
        {
            public readonly Element Host;
            public readonly Transform Transform;
            public readonly RevitLinkInstance Link;
            public readonly string Placement;
            public readonly string HostKey;
            public readonly string Model;
            public readonly string ModelKey;
            public readonly BoundingBox? Box;
            public readonly string GroupKey;
            public readonly string GroupTitle;
            /// <summary>
            /// Set when any solid failed to transform during GetSolids; FindClashes counts these
            /// hosts for its reason message.
            /// </summary>
            public bool Lost;
            /// <summary>
            /// Null until the first GetSolids call; after that it holds the moved solids.
            /// </summary>
            private List<Solid> _solids;

            public HostItem(Element host, Transform transform, RevitLinkInstance link, string placement, string source, string model, string modelKey)
            {
                Host = host;
                Model = model;
                ModelKey = modelKey;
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
                // The box is computed once here, already transformed into this document's
                // coordinates, for the box test in FindClashes.
                Box = GetBoundsBox(host, transform);
                string category = GetCategoryLabel(host);
                string type = GetTypeLabel(host);
                // The group key and title combine source, category label and type label, in
                // escaped and plain forms.
                GroupKey = KeyBuilder.JoinEscaped(source, category, type);
                GroupTitle = KeyBuilder.JoinPlain(source, category, type);
            }

            /// <summary>
            /// Returns the cached list once it exists, so the options passed on later calls have no
            /// effect. Solids that fail to move are left out and mark the host Lost.
            /// </summary>
            public List<Solid> GetSolids(Options options)
            {
                if (_solids != null)
                {
                    return _solids;
                }
                _solids = new List<Solid>();
                foreach (Solid solid in ClashFinder.GetSolids(Host, options))
                {
                    Solid moved = TransformSolid(solid, Transform);
                    if (moved == null)
                    {
                        Lost = true;
                    }
                    else
                    {
                        _solids.Add(moved);
                    }
                }
                return _solids;
            }
        }

        /// <summary>
        /// A route element with its transform into this document, its link instance, placement,
        /// source label and group labels.
        /// </summary>
        private sealed class MepItem
        {
            public readonly string GroupKey;
            public readonly string GroupTitle;
            public readonly Element Mep;
            public readonly Transform Transform;
            public readonly RevitLinkInstance Link;
            public readonly string Placement;
            public readonly string MepKey;
            public readonly string Source;
            public readonly string ModelKey;

            public MepItem(Element mep, Transform transform, RevitLinkInstance link, string placement, string source, string modelKey)
            {
                Mep = mep;
                ModelKey = modelKey;
                // A null transform becomes identity so GetCurve can test IsIdentity without a null
                // check.
                Transform = transform ?? Transform.Identity;
                Link = link;
                Placement = placement;
                Source = source;
                try
                {
                    MepKey = mep.UniqueId;
                }
                catch
                {
                    MepKey = string.Empty;
                }
                string kind, type, system;
                GetElementLabels(mep, out kind, out type, out system);
                GroupKey = KeyBuilder.JoinWithSubkey(source, kind, type, system);
                GroupTitle = KeyBuilder.JoinWithSubkeyPlain(source, kind, type, system);
            }

            /// <summary>
            /// Returns the location curve itself for this document's elements, or a transformed
            /// copy for linked ones. It returns null when there is no curve or the transform fails.
            /// </summary>
            public Curve GetCurve()
            {
                Curve curve = GetLocationCurve(Mep);
                if (curve == null || Transform.IsIdentity)
                {
                    return curve;
                }
                try
                {
                    return curve.CreateTransformed(Transform);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// A straight piece of a route inside a host. Length is computed once from its ends, and
        /// Shift is the edge offset removed when storing an along-host crossing, zero otherwise.
        /// </summary>
        private sealed class LineSegment
        {
            public readonly XYZ Start;
            public readonly XYZ End;
            public readonly double Length;
            public readonly XYZ Shift;

            public LineSegment(XYZ start, XYZ end, XYZ shift = null)
            {
                Start = start;
                End = end;
                Length = start.DistanceTo(end);
                Shift = shift ?? XYZ.Zero;
            }
        }
    }
}
