using System;
using System.Collections.Generic;
using System.Linq;
using App.WallCutting;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Compat;

namespace Planning {
    // Reads a room's finish boundary as edges: for every boundary segment, the element behind it (a wall,
    // a curtain wall, a room separation line or something else), the wall's width and the doors and
    // windows it hosts. Walls in linked models are read too, and everything is given in the host's
    // coordinates.
    public sealed class RoomBoundaryReader {
        // One millimetre in feet.
        const double MmToFeet = 1.0 / 304.8;
        // How far an opening may sit beyond a wall's faces and still be counted as the wall's.
        const double DepthSlack = 50.0 / 304.8;
        readonly Document _doc;
        // The doors and windows of each document, keyed by the id of the element that hosts them;
        // gathered once per document with a single collector and found again by a look-up.
        readonly Dictionary<Document, Dictionary<long, List<FamilyInstance>>> _hosted =
            new Dictionary<Document, Dictionary<long, List<FamilyInstance>>>();

        public RoomBoundaryReader(Document doc) { _doc = doc; }

        // A room's finish boundary, as a list of edges, each with the openings in its wall.
        public List<RoomEdge> BuildRoomEdges(Room room, bool clockWise) {
            // Every early exit returns an empty list: no room, boundaries that cannot be read, or
            // no loop with segments.
            var spans = new List<RoomEdge>();
            if (room == null) return spans;
            IList<IList<BoundarySegment>> loops;
            try {
                loops = room.GetBoundarySegments(new SpatialElementBoundaryOptions {
                    SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
                });
            }
            catch { return spans; }
            if (loops == null) return spans;

            // Every non-empty loop is kept together with its signed area.
            var kept = new List<List<BoundarySegment>>();
            var areas = new List<double>();
            foreach (IList<BoundarySegment> loop in loops) {
                if (loop == null || loop.Count == 0) continue;
                var pts = new List<Vector2D>();
                foreach (BoundarySegment bs in loop) {
                    Curve curve; try { curve = bs.GetCurve(); } catch { continue; }
                    if (curve == null) continue;
                    XYZ e = curve.GetEndPoint(0); pts.Add(new Vector2D(e.X, e.Y));
                    if (curve is Line) continue;                              // a segment's end is every vertex a line needs
                    foreach (XYZ p in curve.Tessellate()) pts.Add(new Vector2D(p.X, p.Y));
                }
                kept.Add(loop.ToList());
                // A loop of fewer than three points gets area zero, so it can be the outer loop
                // only when no loop has a non-zero area.
                areas.Add(pts.Count > 2 ? PolygonGeometry.SignedArea(pts) : 0.0);
            }
            if (kept.Count == 0) return spans;

            // Ties keep the earlier loop, so among equal areas the first loop is the outer one.
            int external = 0;
            for (int i = 1; i < areas.Count; i++)
                if (Math.Abs(areas[i]) > Math.Abs(areas[external])) external = i;

            // The loop of the largest area is the outer one; every other loop is an island.
            for (int li = 0; li < kept.Count; li++) {
                // The sign of the loop's area decides on which side of its segments the room lies;
                // a zero area counts as not on the right.
                bool onRight = areas[li] > 0;
                foreach (BoundarySegment bs in kept[li]) {
                    // The clockWise flag only reaches OpeningOf, as its isHost argument, where it
                    // decides whether a door's leaf is looked for.
                    RoomEdge s = EdgeOf(bs, onRight, li != external, clockWise);
                    if (s != null) spans.Add(s);
                }
            }
            return spans;
        }

        // One boundary segment, resolved to its wall. Null when the segment is too short to say
        // anything about.
        RoomEdge EdgeOf(BoundarySegment bs, bool onRight, bool island, bool clockWise) {
            Curve seg; try { seg = bs.GetCurve(); } catch { return null; }
            // 10 mm is about 0.033 ft; shorter segments give no edge at all.
            if (seg == null || seg.Length < 10.0 * MmToFeet) return null;
            XYZ start = seg.GetEndPoint(0), end = seg.GetEndPoint(1);

            Vector2D outward = PolygonGeometry.PerpendicularUnit(new Vector2D(start.X, start.Y), new Vector2D(end.X, end.Y), onRight, island);
            var span = new RoomEdge {
                Start = new XYZ(start.X, start.Y, 0), End = new XYZ(end.X, end.Y, 0), Outward = new XYZ(-outward.X, -outward.Y, 0),
                Kind = EdgeKind.Other
            };

            // An arc carries its centre, radius and sweep; its outward direction is the radial one,
            // taken at its midpoint.
            if (!(seg is Line)) {
                var arc = seg as Arc;
                // A curve that is neither a line nor an arc, or an arc under 10 mm in radius,
                // yields no edge.
                if (arc == null || arc.Radius < 10.0 * MmToFeet) return null;
                XYZ c = arc.Center;
                // The start angle points from the centre to the start point. The sweep is length
                // over radius in radians, negative when the arc's normal points down. Example:
                // radius 2 ft and length 3.14 ft give a sweep of about ±1.57, a quarter turn.
                span.Arc = new Arc2(c.X, c.Y, arc.Radius, Math.Atan2(start.Y - c.Y, start.X - c.X),
                    (arc.Normal.Z >= 0 ? 1 : -1) * arc.Length / arc.Radius);
                // The room lies on the centre side exactly when a positive sweep coincides with
                // onRight differing from island.
                span.RoomOnCenterSide = span.Arc.Sweep > 0 == (onRight != island);
                // Normalized parameter 0.5 is the arc's midpoint.
                XYZ mid = arc.Evaluate(0.5, true);
                XYZ radial = new XYZ(mid.X - c.X, mid.Y - c.Y, 0).Normalize();
                span.Outward = span.RoomOnCenterSide ? radial : -radial;
            }

            // A segment whose element is a link instance is resolved in the linked document.
            Document geomDoc = _doc;
            Transform linkTransform = Transform.Identity;
            Element wallElement;
            try {
                wallElement = _doc.GetElement(bs.ElementId);
                if (wallElement is RevitLinkInstance link) {
                    geomDoc = link.GetLinkDocument();
                    // An unloaded link gives no document; the edge is kept with kind Other and no
                    // wall data.
                    if (geomDoc == null) return span;
                    linkTransform = link.GetTotalTransform();
                    // LinkElementId names the wall inside the linked document, while ElementId
                    // named the link instance.
                    wallElement = geomDoc.GetElement(bs.LinkElementId);
                }
            }
            catch { return span; }
            if (wallElement == null) return span;

            // A room separation line bounds the room without a wall; it is marked as such and
            // carries no openings.
            if (IsSeparator(wallElement)) {
                span.Kind = EdgeKind.Separator;
                return span;
            }

            var wall = wallElement as Wall;
            if (wall == null) return span;

            // A curtain wall is marked as such and its width and openings are not read.
            if (IsCurtain(wall)) {
                span.Kind = EdgeKind.Curtain;
                return span;
            }

            span.Kind = EdgeKind.Wall;
            // A width that cannot be read is left as the edge was built, and that value also
            // bounds the depth test for openings.
            try { span.Width = wall.Width; } catch { }
            // wall.Id belongs to geomDoc, which is why the hosted map is kept per document.
            foreach (FamilyInstance fi in HostedOf(geomDoc, wall.Id)) {
                Opening o = OpeningOf(span, fi, geomDoc, linkTransform, clockWise);
                if (o != null) span.Openings.Add(o);
            }
            return span;
        }

        // Whether the element is a room separation line.
        static bool IsSeparator(Element element) {
            // The category id is compared by its numeric value with the built-in category's enum
            // value.
            try { return element.Category != null && ElementIdExtensions.GetValue(element.Category.Id) == (long)BuiltInCategory.OST_RoomSeparationLines; }
            catch { return false; }
        }

        static bool IsCurtain(Wall wall) {
            try { return wall.WallType != null && wall.WallType.Kind == WallKind.Curtain; }
            catch { return false; }
        }

        // The doors and windows whose host is this element, in a document read once and looked up in
        // memory for every room and every boundary segment afterwards.
        List<FamilyInstance> HostedOf(Document doc, ElementId id) {
            if (!_hosted.TryGetValue(doc, out Dictionary<long, List<FamilyInstance>> byHost)) {
                byHost = new Dictionary<long, List<FamilyInstance>>();
                try {
                    var both = new LogicalOrFilter(
                        new ElementCategoryFilter(BuiltInCategory.OST_Doors),
                        new ElementCategoryFilter(BuiltInCategory.OST_Windows));
                    foreach (FamilyInstance fi in new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilyInstance)).WherePasses(both).Cast<FamilyInstance>()) {
                        Element host = fi.Host;
                        if (host == null) continue;
                        long key = ElementIdExtensions.GetValue(host.Id);
                        if (!byHost.TryGetValue(key, out var list)) byHost[key] = list = new List<FamilyInstance>();
                        list.Add(fi);
                    }
                }
                catch { }
                // The map is stored even when collection threw, so a document is collected only
                // once and keeps whatever was gathered before the error.
                _hosted[doc] = byHost;
            }
            return byHost.TryGetValue(ElementIdExtensions.GetValue(id), out var found) ? found : new List<FamilyInstance>();
        }

        // One door or window in the edge's wall, or null when it does not lie in it; `isHost` tells
        // whether a door's leaf is to be looked for, and a link's opening is read with its transform.
        static Opening OpeningOf(RoomEdge span, FamilyInstance fi, Document doc, Transform t, bool isHost) {
            BoundingBoxXYZ bb = null; try { bb = fi.get_BoundingBox(null); } catch { }
            XYZ ht = null; try { ht = (fi.Location as LocationPoint)?.Point; } catch { }
            // Without an insertion point the box centre is used; both are still in the opening's
            // own document here.
            if (ht == null && bb != null) ht = (bb.Min + bb.Max) / 2.0;
            if (ht == null) return null;
            ht = t.OfPoint(ht); // into the host's coordinates, where the centreline and the room are

            // The opening's position along the edge and its depth across the wall.
            var at = new XYZ(ht.X, ht.Y, 0);
            double along, across, width;
            XYZ direction;
            if (span.IsArc) {
                Arc2 c = span.Arc;
                double dy = Math.Sqrt((at.X - c.CenterX) * (at.X - c.CenterX) + (at.Y - c.CenterY) * (at.Y - c.CenterY));
                if (dy < 10.0 * MmToFeet) return null; // at the arc's centre, where no direction is defined
                along = c.ParameterOf(at.X, at.Y);
                // Depth is positive from the room side into the wall, as in the straight case
                // along Outward. Example: radius 3 ft, room on the centre side, point 3.5 ft from
                // the centre gives 0.5 ft.
                across = span.RoomOnCenterSide ? dy - c.Radius : c.Radius - dy;
                Vector2D d = c.DirectionAt(along); direction = new XYZ(d.X, d.Y, 0);
            }
            else {
                direction = span.Direction;
                along = (at - span.Start).DotProduct(direction);
                across = (at - span.Start).DotProduct(span.Outward);
            }
            // Example: a 200 mm wall (0.656 ft) accepts depths from −0.164 ft to 0.820 ft.
            if (across < -DepthSlack || across > span.Width + DepthSlack) return null;

            // The rough width is tried first, then generic, door and family width, and the
            // bounding box last; no width at all drops the opening.
            double w = WidthOf(fi, BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM);
            if (w <= 0) w = WidthOf(fi, BuiltInParameter.GENERIC_WIDTH);
            if (w <= 0) w = WidthOf(fi, BuiltInParameter.DOOR_WIDTH);
            if (w <= 0) w = WidthOf(fi, BuiltInParameter.FAMILY_WIDTH_PARAM);
            if (w <= 0 && bb != null) w = WidthAlong(bb, t, direction);
            if (w <= 0) return null;
            // The opening must overlap the edge by more than 5 mm at either end. Example: centre
            // at −1.4 ft with width 3 ft reaches 0.1 ft, about 30 mm, and is kept.
            if (along + w / 2.0 < 5.0 * MmToFeet ||
                along - w / 2.0 > span.Length - 5.0 * MmToFeet) return null;

            // Openings without a usable bottom and top, or under 5 mm tall, are dropped.
            if (!Levels(fi, doc, t, bb, out double bottom, out double top)) return null;

            bool isDoor = false;
            try { isDoor = fi.Category != null && ElementIdExtensions.GetValue(fi.Category.Id) == (long)BuiltInCategory.OST_Doors; } catch { }
            var op = new Opening {
                Center = along, Width = w, Bottom = bottom, Top = top, IsDoor = isDoor,
                Leaf = isDoor && isHost && !span.IsArc ? HingedLeaf(span, fi, t) : (double?)null
            };
            return op;
        }

        // An opening's bottom and top: from its level and sill height, with its height or else its
        // head height, where those are given, otherwise from its bounding box; both are then moved by
        // the link's vertical offset.
        static bool Levels(FamilyInstance fi, Document doc, Transform t, BoundingBoxXYZ bb,
            out double bottom, out double top) {
            bottom = top = 0;
            double? level = null;
            try {
                if (doc.GetElement(fi.LevelId) is Level lv) level = lv.Elevation;
            }
            catch { }

            double? sill = ParameterDouble(fi, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
            double? head = ParameterDouble(fi, BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM);
            double height = WidthOf(fi, BuiltInParameter.FAMILY_ROUGH_HEIGHT_PARAM);
            if (height <= 0) height = WidthOf(fi, BuiltInParameter.FAMILY_HEIGHT_PARAM);
            // Parameters are used only with a level and a sill plus a height or a head height; the
            // height takes precedence over the head.
            if (level != null && sill != null && (height > 0 || head != null)) {
                bottom = level.Value + sill.Value;
                top = height > 0 ? bottom + height : level.Value + head.Value;
            }
            else if (bb != null) { bottom = bb.Min.Z; top = bb.Max.Z; }
            else return false;
            double dz = t.Origin.Z; // the values are read in the link's own file; this moves them into the host's
            bottom += dz; top += dz;
            return top - bottom > 5.0 * MmToFeet;
        }

        // Where a door's leaf stands across the wall: the mean offset, along the edge's outward
        // direction, of the door's planar faces that face the wall's way and are at least 0.6 of the
        // largest of them.
        static double? HingedLeaf(RoomEdge span, FamilyInstance fi, Transform t) {
            var points = new List<Tuple<double, double>>();
            GeometryElement geometry;
            try {
                geometry = fi.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
                if (geometry == null) return null;
                Accumulate(geometry, t, span, points);
            }
            catch { return null; }
            if (points.Count == 0) return null;
            // The largest face always passes the 0.6 share, so n is at least one. Example: areas
            // 10, 7 and 5 at offsets 0.1, 0.2 and 0.3 ft give threshold 6 and a leaf at 0.15 ft.
            double largest = points.Max(p => p.Item1), sum = 0, n = 0;
            foreach (Tuple<double, double> p in points)
                if (p.Item1 >= largest * 0.6) { sum += p.Item2; n++; }
            return sum / n;
        }

        static void Accumulate(GeometryElement geometry, Transform t, RoomEdge span,
            List<Tuple<double, double>> points) {
            foreach (GeometryObject go in geometry) {
                if (go is GeometryInstance gi) {
                    // Nested instance geometry is walked with the same transform t.
                    Accumulate(gi.GetInstanceGeometry(), t, span, points);
                    continue;
                }
                if (!(go is Solid solid) || solid.Faces.Size == 0) continue;
                foreach (Face face in solid.Faces) {
                    // A cosine of at least 0.98 either way keeps faces whose normal is within
                    // about 11.5 degrees of the outward direction or its reverse.
                    if (!(face is PlanarFace f) || Math.Abs(t.OfVector(f.FaceNormal).DotProduct(span.Outward)) < 0.98) continue;
                    XYZ origin = t.OfPoint(f.Origin); // the face's plane, carried to the host's coordinates
                    // Measured in plan from the edge's start, the same origin as the opening's
                    // depth.
                    double d = (new XYZ(origin.X, origin.Y, 0) - span.Start).DotProduct(span.Outward);
                    points.Add(Tuple.Create(f.Area, d));
                }
            }
        }

        // The extent of an opening's bounding box along the given direction.
        static double WidthAlong(BoundingBoxXYZ bb, Transform t, XYZ direction) {
            // The four plan corners spanned by the transformed Min and Max are projected on the
            // direction. Example: direction (1, 0), corners from (0, 0) to (3, 1) give 3 ft.
            XYZ min = t.OfPoint(bb.Min), max = t.OfPoint(bb.Max);
            var extent = new[] {
                new XYZ(min.X, min.Y, 0), new XYZ(min.X, max.Y, 0),
                new XYZ(max.X, min.Y, 0), new XYZ(max.X, max.Y, 0)
            }.Select(p => p.DotProduct(direction)).ToList();
            return extent.Max() - extent.Min();
        }

        static double WidthOf(FamilyInstance fi, BuiltInParameter bip) => ParameterDouble(fi, bip).GetValueOrDefault();

        static double? ParameterDouble(FamilyInstance fi, BuiltInParameter bip) {
            // The instance is asked first, then its type; only a parameter stored as a number with a
            // value counts.
            Element[] candidates = { fi, fi.Symbol };
            foreach (Element e in candidates) {
                try {
                    Parameter p = e?.get_Parameter(bip);
                    // A parameter stored as text, integer or element id yields null, which WidthOf
                    // turns into zero.
                    if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                        return p.AsDouble();
                }
                catch { }
            }
            return null;
        }
    }
}
