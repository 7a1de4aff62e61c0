/*
 * Reads Revit family instances and linked models into plain geometry, sizes a rectangular or round
 * cover around an element crossing a host, and holds the records and counts a run produces.
 * GetOrientedBox turns an instance's transform and length parameters into an OrientedBox,
 * BoxUnion.EnclosingBox grows one box to hold others along its own axes, and ApplySize writes a
 * box's sizes back into the same parameters. ComputeCoverSize builds local axes with AxesFromAngle
 * and BuildFrame and measures the crossing with ExtentWithCover and ProjectedExtent. The link
 * helpers find the transform between two documents by walking link instances, matching first by
 * the loaded document and then by file path. Many Revit calls are wrapped so that a failure yields
 * null, false or zero instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Resources;

namespace ClearanceSizing
{
    /// <summary>
    /// Stateless Revit helpers. Several methods that call the API catch their own exceptions and
    /// report failure as null, false or zero, so callers must check those results.
    /// </summary>
    public static class RevitElementHelper
    {
        // -----------------------------------------------------------------
        // Links
        // -----------------------------------------------------------------

        /// <summary>A <see cref="Transform"/> from one model's coordinates into the other's.</summary>
        private static Transform Between(Document of, Document to)
        {
            // A link placed in `to` that points at `of` carries the transform from of's
            // coordinates into to's, so it is tried first.
            Transform direct = FindLinkTransform(to, of);
            if (direct != null)
            {
                return direct;
            }

            // Otherwise a link in `of` that points at `to` maps to's coordinates into of's, and
            // its inverse gives the wanted direction. Inverse can throw for a transform that
            // cannot be inverted, which becomes null; null also comes back when neither model
            // links the other.
            Transform reverse = FindLinkTransform(of, to);
            try
            {
                return reverse?.Inverse;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The transform of the first link in <paramref name="of"/> that points to <paramref name="to"/>.</summary>
        private static Transform FindLinkTransform(Document of, Document to)
        {
            // The paths are gathered once here and reused for every link instance tested below.
            List<string> paths = GetDocumentPaths(to);
            try
            {
                // Every link instance in `of` is considered in collector order, and the first
                // match whose transform can be read wins. A failure of the collector itself ends
                // the search with null.
                List<RevitLinkInstance> linkers = new FilteredElementCollector(of).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
                foreach (RevitLinkInstance linker in linkers)
                {
                    if (IsLinkOf(of, linker, to, paths))
                    {
                        try
                        {
                            return linker.GetTransform();
                        }
                        catch
                        {
                            // try the next link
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
        /// Matches a link instance to a target document in two steps: by the loaded link document
        /// when there is one, then by comparing the link type's external file path with the
        /// target's known paths, which also covers links that are not loaded.
        /// </summary>
        private static bool IsLinkOf(Document from, RevitLinkInstance link, Document to, List<string> paths)
        {
            try
            {
                // GetLinkDocument gives null for an unloaded link, so the reference comparison
                // only succeeds for loaded links; an exception here falls through to the path
                // test.
                Document linked = link.GetLinkDocument();
                if (linked != null && linked == to)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                // The external file reference belongs to the link type rather than the instance,
                // so the type is fetched from the document that holds the instance.
                Element type = from.GetElement(link.GetTypeId());
                if (type == null || !type.IsExternalFileReference())
                {
                    return false;
                }

                // The absolute model path is converted to the same user-visible form that
                // GetDocumentPaths produces, so PathComparer.SamePath compares like with like.
                // With an empty path list this gives false.
                string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(type.GetExternalFileReference().GetAbsolutePath());
                return paths.Any(candidate => PathComparer.SamePath(path, candidate));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects the document's own file path and, for a workshared model, its central model
        /// path, because a link may reference either one. A document with no path name that is not
        /// workshared gives an empty list.
        /// </summary>
        private static List<string> GetDocumentPaths(Document document)
        {
            List<string> list = new List<string>();
            try
            {
                if (!string.IsNullOrEmpty(document.PathName))
                {
                    list.Add(document.PathName);
                }
            }
            catch
            {
            }

            try
            {
                if (document.IsWorkshared)
                {
                    ModelPath central = document.GetWorksharingCentralModelPath();
                    if (central != null)
                    {
                        list.Add(ModelPathUtils.ConvertModelPathToUserVisiblePath(central));
                    }
                }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>
        /// Counts the instances whose host key, from GetHostKey, finds a FamilyInstance in
        /// `current` through the string overload of GetElement. Null arguments give zero, and an
        /// instance whose lookup throws is not counted. Example: three instances, where one key is
        /// null and one key finds a wall, give a count of one.
        /// </summary>
        public static int CountResolvedInstances(Document current, IEnumerable<FamilyInstance> instances)
        {
            int count = 0;
            if (current == null || instances == null)
            {
                return 0;
            }

            foreach (FamilyInstance opening in instances)
            {
                string id = GetHostKey(opening);
                try
                {
                    if (id != null && current.GetElement(id) is FamilyInstance)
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

        // -----------------------------------------------------------------
        // Geometry helpers
        // -----------------------------------------------------------------

        private static CurveArray Quad(XYZ center, XYZ across, XYZ up)
        {
            // Corners a, b, c, d go round the rectangle in one turn. `across` and `up` are
            // half-extent vectors, so each full side is twice their length. Example: centre
            // (0,0,0), across (1,0,0) and up (0,0,2) give a 2 by 4 rectangle in the XZ plane.
            XYZ a = center - across - up;
            XYZ b = center + across - up;
            XYZ c = center + across + up;
            XYZ d = center - across + up;

            CurveArray curves = new CurveArray();
            // Each edge starts where the previous one ends, and the last edge returns to a, so the
            // four lines form a closed loop.
            curves.Append(Line.CreateBound(a, b));
            curves.Append(Line.CreateBound(b, c));
            curves.Append(Line.CreateBound(c, d));
            curves.Append(Line.CreateBound(d, a));
            return curves;
        }

        private static CurveArray Circle(XYZ center, XYZ xAxis, XYZ yAxis, double diameter)
        {
            CurveArray curves = new CurveArray();
            // The circle is made of two half arcs, 0 to pi and pi to 2 pi, in the plane of xAxis
            // and yAxis. They meet end to end to close the loop, and the radius is half of
            // `diameter`.
            curves.Append(Arc.Create(center, diameter / 2, 0, Math.PI, xAxis, yAxis));
            curves.Append(Arc.Create(center, diameter / 2, Math.PI, 2 * Math.PI, xAxis, yAxis));
            return curves;
        }

        /// <summary>
        /// The kind of cover is read from a text parameter and compared without regard to case
        /// against a fixed string; see Tag.
        /// </summary>
        public static bool IsThermalCover(Element element)
        {
            return Tag(element, StringTable.GetString250());
        }

        public static bool IsAcousticCover(Element element)
        {
            return Tag(element, StringTable.GetString246());
        }

        public static bool IsAnyCover(Element element)
        {
            // The thermal test runs first, and matching either of the two strings is enough.
            return IsThermalCover(element) || IsAcousticCover(element);
        }

        private static bool Tag(Element element, string value)
        {
            // Compares ignoring case under the current culture. Any other text, including text
            // that differs only by surrounding spaces, gives false.
            return string.Equals(FamilyMatcher.GetTextParameter(element, StringTable.GetString199()), value, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Builds an axis-aligned candidate from the instance's model-space bounding box
        /// (get_BoundingBox with a null view). It is tagged with its host key, its cover status and
        /// the caller's index `i`, so results can be matched back to the input list. Returns null
        /// when the instance is null, has no box, or the box call throws.
        /// </summary>
        public static ElementBounds ToBoxCandidate(FamilyInstance inst, int i)
        {
            BoundingBoxXYZ shape = null;
            try
            {
                if (inst != null)
                {
                    shape = inst.get_BoundingBox(null);
                }
            }
            catch
            {
            }

            if (shape == null)
            {
                return null;
            }

            return new ElementBounds
            {
                MinX = shape.Min.X,
                MinY = shape.Min.Y,
                MinZ = shape.Min.Z,
                MaxX = shape.Max.X,
                MaxY = shape.Max.Y,
                MaxZ = shape.Max.Z,
                Host = GetHostKey(inst),
                Approved = IsAnyCover(inst),
                Index = i
            };
        }

        private static string GetHostKey(Element el)
        {
            // The key is the second part of a text parameter, split out by KeyList.GetSecondPart.
            // Host on ElementBounds and the count in CountResolvedInstances both use this same
            // value.
            return KeyList.GetSecondPart(FamilyMatcher.GetTextParameter(el, StringTable.GetString120()));
        }

        /// <summary>A round family has a diameter parameter and no width parameter.</summary>
        private static bool IsRound(Element el)
        {
            try
            {
                // A lookup that throws counts as not round, which sends the element down the
                // rectangular path in GetOrientedBox and ApplySize.
                return el.LookupParameter(StringTable.GetString121()) != null && el.LookupParameter(StringTable.GetString122()) == null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads an instance as an OrientedBox laid along the instance transform's basis. X comes
        /// from the width (or the diameter), Y from the depth parameter, and Z from the second
        /// rectangular size (or the diameter again). ApplySize writes the same three parameters
        /// back with the same mapping.
        /// </summary>
        public static OrientedBox GetOrientedBox(FamilyInstance inst)
        {
            Transform transform;
            try
            {
                transform = inst.GetTransform();
            }
            catch
            {
                return null;
            }

            // A null transform is treated the same as a failed call.
            if (transform == null)
            {
                return null;
            }

            double depth = FamilyMatcher.GetLengthParameter(inst, StringTable.GetString220());

            double x;
            double z;
            // A round opening is square in section here, because the diameter fills both X and Z.
            if (IsRound(inst))
            {
                x = z = FamilyMatcher.GetLengthParameter(inst, StringTable.GetString121());
            }
            else
            {
                x = FamilyMatcher.GetLengthParameter(inst, StringTable.GetString122());
                z = FamilyMatcher.GetLengthParameter(inst, StringTable.GetString219());
            }

            // A size at or below 1e-9 means a missing or zero parameter, and a box built from it
            // would be flat, so no box is returned.
            if (x <= 1e-9 || z <= 1e-9 || depth <= 1e-9)
            {
                return null;
            }

            // The location point is preferred as the centre; the transform origin is used only
            // when there is no location point.
            XYZ centre = FamilyMatcher.GetLocationPoint(inst) ?? transform.Origin;
            // The basis vectors are normalized so that EnclosingBox can project onto them
            // directly. The sizes are full lengths, not halves.
            return new OrientedBox
            {
                Center = ClashFinder.ToVector3(centre),
                AxisX = ClashFinder.ToVector3(transform.BasisX).Normalized(),
                AxisY = ClashFinder.ToVector3(transform.BasisY).Normalized(),
                AxisZ = ClashFinder.ToVector3(transform.BasisZ).Normalized(),
                SizeX = x,
                SizeY = depth,
                SizeZ = z
            };
        }

        /// <summary>
        /// Writes a box back into the parameters that GetOrientedBox reads. A round opening takes
        /// the larger of SizeX and SizeZ as its diameter so the circle covers both; for example, a
        /// 300 by 200 box becomes diameter 300. Depth is set the same way for both shapes.
        /// </summary>
        private static void ApplySize(FamilyInstance opening, OrientedBox box)
        {
            if (IsRound(opening))
            {
                FamilyMatcher.SetLengthParameter(opening, StringTable.GetString121(), Math.Max(box.SizeX, box.SizeZ));
            }
            else
            {
                FamilyMatcher.SetLengthParameter(opening, StringTable.GetString122(), box.SizeX);
                FamilyMatcher.SetLengthParameter(opening, StringTable.GetString219(), box.SizeZ);
            }

            FamilyMatcher.SetLengthParameter(opening, StringTable.GetString220(), box.SizeY);
        }
    }

    /// <summary>
    /// An immutable vector used for all the cover geometry, separate from Revit's XYZ.
    /// </summary>
    public struct Vector3
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>
        /// The length of the horizontal part only, ignoring Z. The vertical tests in GeometryMath
        /// compare this value with |Z|.
        /// </summary>
        public double Flat => Math.Sqrt(X * X + Y * Y);

        public Vector3 Normalized()
        {
            double n = Length;
            // A vector shorter than 1e-12 is returned unchanged instead of being divided, so a
            // zero vector stays zero; callers check Length to detect that case.
            return n < 1e-12 ? this : new Vector3(X / n, Y / n, Z / n);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);

        public static Vector3 operator *(Vector3 a, double k) => new Vector3(a.X * k, a.Y * k, a.Z * k);

        public static double Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>
        /// A right-handed cross product, so Cross(X, Y) is Z.
        /// </summary>
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static readonly Vector3 AxisZ = new Vector3(0, 0, 1);
    }

    /// <summary>
    /// The cross-section of a crossing element. Diameter applies when Round is true; Width and
    /// Height apply otherwise.
    /// </summary>
    public sealed class SectionSpec
    {
        public bool Round;
        public double Diameter;

        public double Width;

        public double Height;

        /// <summary>Preferred direction of <see cref="Width"/>; <c>null</c> when there is none.</summary>
        public Vector3? WidthAxis;
    }

    /// <summary>
    /// The result of ComputeCoverSize. Horizontal crossings set Angle, Depth, and either Diameter
    /// or Width and Height. Vertical crossings set Angle, Width, Depth and Height.
    /// </summary>
    public sealed class CoverSize
    {
        public double Width;

        public double Height;

        public double Depth;

        public double Diameter;

        public double Angle;

        public bool Vertical;

        public bool Round;

        /// <summary>
        /// The size along the crossing run: Height for a vertical cover and Depth otherwise. In
        /// each case this is the field that ComputeCoverSize fills from the run length, without
        /// clearance.
        /// </summary>
        public double Thickness => Vertical ? Height : Depth;
    }

    public static class GeometryMath
    {
        public const double MinDepthMm = 10.0;

        public static bool IsVertical(Vector3 direction)
        {
            // Vertical only when |Z| is strictly greater than the horizontal length, so a
            // direction at exactly 45 degrees counts as horizontal.
            return Math.Abs(direction.Z) > direction.Flat;
        }

        /// <summary>
        /// Returns the unit horizontal part of `direction`, or the Z axis when the direction is
        /// mostly vertical or has no horizontal part. Example: (3,4,1) has a flat length of 5 and
        /// gives (0.6,0.8,0), while (0,0,5) gives AxisZ.
        /// </summary>
        public static Vector3 FlatDirection(Vector3 direction)
        {
            double flat = direction.Flat;
            return flat < Math.Abs(direction.Z) || flat <= 1e-9
                ? Vector3.AxisZ
                : new Vector3(direction.X / flat, direction.Y / flat, 0);
        }

        /// <summary>
        /// The unit horizontal vector from start toward centre, with heights ignored. Returns null
        /// when the two points are within 1e-9 of each other in plan.
        /// </summary>
        public static Vector3? HorizontalDirectionTo(Vector3 start, Vector3 centre)
        {
            Vector3 delta = new Vector3(centre.X - start.X, centre.Y - start.Y, 0);
            return delta.Length < 1e-9 ? null : (Vector3?)delta.Normalized();
        }

        /// <summary>
        /// The angle that turns +Y onto the horizontal part of `direction`, counterclockwise seen
        /// from above, so AxesFromAngle with this angle puts its second axis along that part.
        /// Example: (0,1,0) gives 0, (1,0,0) gives -pi/2 and (-1,0,0) gives pi/2.
        /// </summary>
        public static double HeadingOf(Vector3 direction)
        {
            return NormalizeAngle(Math.Atan2(-direction.X, direction.Y));
        }

        /// <summary>
        /// Unlike HeadingOf, this angle is measured from +X, so AxesFromAngle with it puts its
        /// first axis along the chosen direction. A preferred axis with a horizontal part wins;
        /// otherwise `along` is used. If neither has a horizontal part longer than 1e-6, the angle
        /// is 0.
        /// </summary>
        public static double ResolveAngle(Vector3 along, Vector3? preferred)
        {
            if (preferred.HasValue)
            {
                if (preferred.Value.Flat > 1e-6)
                {
                    return NormalizeAngle(Math.Atan2(preferred.Value.Y, preferred.Value.X));
                }
            }

            if (along.Flat > 1e-6)
            {
                return NormalizeAngle(Math.Atan2(along.Y, along.X));
            }

            return 0;
        }

        /// <summary>
        /// Rotates the X and Y axes by `angle` about Z. The three outputs are unit length, mutually
        /// perpendicular and right-handed, and Up is always Z.
        /// </summary>
        public static void AxesFromAngle(double angle, out Vector3 AlongX, out Vector3 AlongY, out Vector3 Up)
        {
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            AlongX = new Vector3(c, s, 0);
            AlongY = new Vector3(-s, c, 0);
            Up = Vector3.AxisZ;
        }

        /// <summary>True when the element runs mostly vertically (for example a riser) and not sideways.</summary>
        public static bool IsVerticalDominant(Vector3 direction)
        {
            return direction.Flat < Math.Abs(direction.Z);
        }

        /// <summary>
        /// Two axes across <paramref name="along"/>: the section's width axis when <paramref name="along"/> is
        /// mostly vertical and one is given, otherwise a horizontal one.
        /// </summary>
        public static void BuildFrame(Vector3 along, SectionSpec geometry, out Vector3 u, out Vector3 v)
        {
            Vector3 direction = along.Normalized();
            u = new Vector3(0, 0, 0);

            if (IsVerticalDominant(direction) && geometry != null && geometry.WidthAxis.HasValue)
            {
                Vector3 suggested = geometry.WidthAxis.Value;
                // The suggested width axis has its component along the run removed, which leaves
                // only the part that lies across the run.
                u = suggested - direction * Vector3.Dot(direction, suggested);
            }

            // When there is no usable suggestion (none given, the run not mostly vertical, or the
            // suggestion parallel to the run), the fallback is Z cross the run, which is
            // horizontal; a purely vertical run falls back to +X. Example: run (1,0,0) gives u
            // (0,1,0) and v (0,0,1).
            if (u.Length < 1e-6)
            {
                u = direction.Flat > 1e-6 ? Vector3.Cross(Vector3.AxisZ, direction) : new Vector3(1, 0, 0);
            }

            u = u.Normalized();
            // v is taken from the run and u, so u, v and the run form a right-handed frame.
            v = Vector3.Cross(direction, u).Normalized();
        }

        /// <summary>The extent of the cross-section of <paramref name="geometry"/> measured along <paramref name="direction"/>.</summary>
        public static double ProjectedExtent(Vector3 along, SectionSpec geometry, Vector3 direction)
        {
            Vector3 forward = along.Normalized();
            if (geometry == null)
            {
                return 0;
            }

            // A circle of diameter D across the run projects onto a unit direction with length D
            // times the sine of the angle between the run and that direction. Math.Max keeps 1
            // minus dot squared from dipping below zero through rounding.
            if (geometry.Round)
            {
                double along_direction = Vector3.Dot(forward, direction);
                return geometry.Diameter * Math.Sqrt(Math.Max(0, 1 - along_direction * along_direction));
            }

            Vector3 width;
            Vector3 height;
            BuildFrame(forward, geometry, out width, out height);
            // A rectangle projects as the sum of each side times the absolute cosine of its angle
            // to the direction. Example: a run along X with Width 0.5 and Height 0.3, measured
            // along Z, gives 0.3, because u is horizontal and v is Z.
            return geometry.Width * Math.Abs(Vector3.Dot(width, direction)) + geometry.Height * Math.Abs(Vector3.Dot(height, direction));
        }

        /// <summary>The cross-section extent plus <paramref name="size"/> along <paramref name="along"/>, both measured along <paramref name="direction"/>.</summary>
        public static double ExtentWithCover(Vector3 along, double size, SectionSpec geometry, Vector3 direction)
        {
            // Adds how far a run segment of length `size` reaches sideways along `direction`.
            // Example: along (0.6,0.8,0), size 1, a round section of diameter 0.2 and direction
            // (1,0,0) give 0.6 plus 0.2 times 0.8, which is 0.76.
            return size * Math.Abs(Vector3.Dot(along.Normalized(), direction)) + ProjectedExtent(along, geometry, direction);
        }

        /// <summary>
        /// Sizes the cover for one crossing, widened by the clearance on each side and never below the
        /// minimum size.
        /// </summary>
        public static CoverSize ComputeCoverSize(Vector3 along, Vector3 direction, double length, SectionSpec geometry, double clearance, double minSize, bool round)
        {
            Vector3 forward = along.Normalized();
            Vector3 toward = direction.Normalized();
            // The crossing direction is flipped to point the same way as `along`, so all
            // projections use one consistent sense. Whether the cover is vertical is decided from
            // `along`, not from this direction.
            if (Vector3.Dot(toward, forward) < 0)
            {
                toward = -toward;
            }

            CoverSize result = new CoverSize { Vertical = IsVertical(forward) };

            if (!result.Vertical)
            {
                // For a horizontal crossing the frame turns with the heading: depth runs along the
                // plan direction of `along`, width lies across it in plan, and height is Z.
                result.Angle = HeadingOf(forward);

                Vector3 width;
                Vector3 depth;
                Vector3 height;
                AxesFromAngle(result.Angle, out width, out depth, out height);

                double reach_width = ExtentWithCover(toward, length, geometry, width);
                double reach_height = ExtentWithCover(toward, length, geometry, height);
                // Depth is only the run's projection on the depth axis; it gets no clearance and
                // no minimum.
                result.Depth = length * Math.Abs(Vector3.Dot(toward, depth));

                // Example: along and direction both (0,1,0), length 0.8, a rectangular Width 0.5
                // and Height 0.3 without WidthAxis, clearance 0.05 and minSize 0.1. These give
                // heading 0, Width 0.6, Height 0.4 and Depth 0.8. A round cover would take the
                // larger reach, 0.5, plus 0.1, giving Diameter 0.6.
                if (round)
                {
                    result.Round = true;
                    result.Diameter = Math.Max(minSize, Math.Max(reach_width, reach_height) + 2 * clearance);
                }
                else
                {
                    result.Width = Math.Max(minSize, reach_width + 2 * clearance);
                    result.Height = Math.Max(minSize, reach_height + 2 * clearance);
                }

                return result;
            }

            Vector3? preferred;
            // A vertical cover takes the section's width axis only when the run itself is mostly
            // vertical and the section is rectangular, so the cover turns with that section.
            // Otherwise the angle comes from the run's plan direction, or is 0.
            if (IsVerticalDominant(toward) && geometry != null && !geometry.Round)
            {
                preferred = geometry.WidthAxis;
            }
            else
            {
                preferred = null;
            }

            result.Angle = ResolveAngle(toward, preferred);

            Vector3 u;
            Vector3 v;
            Vector3 w;
            AxesFromAngle(result.Angle, out u, out v, out w);

            // Width and Depth get clearance on both sides and are held at the minimum or above.
            // Height is the run's vertical projection and gets neither.
            result.Width = Math.Max(minSize, ExtentWithCover(toward, length, geometry, u) + 2 * clearance);
            result.Depth = Math.Max(minSize, ExtentWithCover(toward, length, geometry, v) + 2 * clearance);
            result.Height = length * Math.Abs(Vector3.Dot(toward, w));
            return result;
        }

        /// <summary>
        /// Offsets from the axis to the middle of each side of the section.
        /// </summary>
        public static List<Vector3> GetSurfaceOffsets(Vector3 along, SectionSpec section)
        {
            List<Vector3> offsets = new List<Vector3>();
            if (section == null)
            {
                return offsets;
            }

            Vector3 w;
            Vector3 v;
            BuildFrame(along, section, out w, out v);

            // A round section uses its diameter for both halves. Each pair is added only when its
            // half size exceeds 1e-9, so the list holds four, two or no offsets, following
            // BuildFrame's axes.
            double halfWidth = (section.Round ? section.Diameter : section.Width) / 2;
            double halfHeight = (section.Round ? section.Diameter : section.Height) / 2;

            if (halfWidth > 1e-9)
            {
                offsets.Add(w * halfWidth);
                offsets.Add(w * -halfWidth);
            }

            if (halfHeight > 1e-9)
            {
                offsets.Add(v * halfHeight);
                offsets.Add(v * -halfHeight);
            }

            return offsets;
        }

        public static bool IsAligned(Vector3 first, Vector3 second)
        {
            // The dot product of unit vectors is compared with cos(10 degrees), about 0.985. This
            // is true when the vectors are within about 10 degrees of each other, and either sign
            // counts, so reversed directions still match.
            return Math.Abs(Vector3.Dot(first.Normalized(), second.Normalized())) >= Math.Cos(10 * Math.PI / 180);
        }

        public static double NormalizeAngle(double angle)
        {
            double twopi = 2 * Math.PI;
            // Math.IEEERemainder brings the angle into [-pi, pi], and -pi is then moved to pi, so
            // the result lies in (-pi, pi]. Example: 3 pi / 2 gives -pi / 2.
            double normalized = Math.IEEERemainder(angle, twopi);
            return normalized <= -Math.PI ? normalized + twopi : normalized;
        }

        public static double AngleDifference(double a, double b)
        {
            // The difference from a to b, with angles pi apart treated as the same orientation, in
            // the range (-pi/2, pi/2]. Example: a = 0 and b = 3 pi / 4 give -pi / 4, and a = 0 and
            // b = pi give 0.
            double difference = Math.IEEERemainder(b - a, Math.PI);
            return difference <= -Math.PI / 2 ? difference + Math.PI : difference;
        }

        public static bool IsAngleWithin(double first, double second, double tolerance)
        {
            // Because the difference is taken modulo a half turn, opposite headings always match;
            // for example, 0 and 170 degrees are within 10 degrees of each other.
            return Math.Abs(AngleDifference(first, second)) <= tolerance;
        }
    }

    /// <summary>Axis-aligned bounds.</summary>
    public struct BoundingBox
    {
        public readonly double MinX;
        public readonly double MinY;
        public readonly double MinZ;
        public readonly double MaxX;
        public readonly double MaxY;
        public readonly double MaxZ;

        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            MinX = minX;
            MinY = minY;
            MinZ = minZ;
            MaxX = maxX;
            MaxY = maxY;
            MaxZ = maxZ;
        }

        public static BoundingBox? FromPoints(IEnumerable<Vector3> points)
        {
            // Null or empty input gives null. Otherwise the first point seeds all six bounds, so
            // the zero starting values never reach the result.
            if (points == null)
            {
                return null;
            }

            bool first = false;
            double minX = 0;
            double minY = 0;
            double minZ = 0;
            double maxX = 0;
            double maxY = 0;
            double maxZ = 0;

            foreach (Vector3 p in points)
            {
                if (!first)
                {
                    minX = maxX = p.X;
                    minY = maxY = p.Y;
                    minZ = maxZ = p.Z;
                    first = true;
                    continue;
                }

                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
                maxZ = Math.Max(maxZ, p.Z);
            }

            return first ? new BoundingBox(minX, minY, minZ, maxX, maxY, maxZ) : (BoundingBox?)null;
        }

        public BoundingBox Inflate(double pad)
        {
            return new BoundingBox(MinX - pad, MinY - pad, MinZ - pad, MaxX + pad, MaxY + pad, MaxZ + pad);
        }

        public bool Intersects(BoundingBox other)
        {
            // The comparisons are inclusive, so boxes that only touch at a face, edge or corner
            // count as intersecting.
            return MinX <= other.MaxX && other.MinX <= MaxX &&
                   MinY <= other.MaxY && other.MinY <= MaxY &&
                   MinZ <= other.MaxZ && other.MinZ <= MaxZ;
        }

        /// <summary>The eight corners.</summary>
        public IEnumerable<Vector3> GetCorners()
        {
            // X changes fastest, then Y, then Z.
            yield return new Vector3(MinX, MinY, MinZ);
            yield return new Vector3(MaxX, MinY, MinZ);
            yield return new Vector3(MinX, MaxY, MinZ);
            yield return new Vector3(MaxX, MaxY, MinZ);
            yield return new Vector3(MinX, MinY, MaxZ);
            yield return new Vector3(MaxX, MinY, MaxZ);
            yield return new Vector3(MinX, MaxY, MaxZ);
            yield return new Vector3(MaxX, MaxY, MaxZ);
        }
    }

    /// <summary>
    /// A box with its own axes.
    /// </summary>
    public sealed class OrientedBox
    {
        /// <summary>
        /// The sizes are full edge lengths along the matching axes, and GetCorners places the
        /// corners at plus and minus half of each.
        /// </summary>
        public Vector3 Center;

        public Vector3 AxisX;

        public Vector3 AxisY;

        public Vector3 AxisZ;

        public double SizeX;

        public double SizeY;

        public double SizeZ;

        public IEnumerable<Vector3> GetCorners()
        {
            for (int x = -1; x <= 1; x += 2)
            {
                for (int y = -1; y <= 1; y += 2)
                {
                    for (int z = -1; z <= 1; z += 2)
                    {
                        // X is the outer loop and Z the inner loop, giving all eight sign
                        // combinations.
                        yield return Center + AxisX * (x * SizeX / 2) + AxisY * (y * SizeY / 2) + AxisZ * (z * SizeZ / 2);
                    }
                }
            }
        }
    }

    public static class BoxUnion
    {
        /// <summary>
        /// The smallest box along the axes of <paramref name="keep"/> that holds it and every other box.
        /// </summary>
        public static OrientedBox EnclosingBox(OrientedBox keep, IEnumerable<OrientedBox> cubes)
        {
            if (keep == null)
            {
                return null;
            }

            // keep is always enumerated first, so these seeds are always replaced by real
            // projections.
            double minA = double.MaxValue;
            double minB = double.MaxValue;
            double minC = double.MaxValue;
            double maxA = double.MinValue;
            double maxB = double.MinValue;
            double maxC = double.MinValue;

            foreach (OrientedBox cube in BoxesToEnclose(keep, cubes))
            {
                foreach (Vector3 corner in cube.GetCorners())
                {
                    // Each corner is projected onto keep's axes. These projections are true
                    // coordinates only when the axes are unit length and mutually perpendicular.
                    Vector3 relative = corner - keep.Center;
                    double a = Vector3.Dot(relative, keep.AxisX);
                    double b = Vector3.Dot(relative, keep.AxisY);
                    double c = Vector3.Dot(relative, keep.AxisZ);

                    minA = Math.Min(minA, a);
                    maxA = Math.Max(maxA, a);
                    minB = Math.Min(minB, b);
                    maxB = Math.Max(maxB, b);
                    minC = Math.Min(minC, c);
                    maxC = Math.Max(maxC, c);
                }
            }

            // The centre moves to the middle of each projected range. Example: keep at the origin
            // with SizeX 2, plus a box reaching from 0 to 4 along AxisX, gives a range of -1 to 4,
            // so SizeX is 5 and the centre shifts 1.5 along AxisX.
            Vector3 center = keep.Center + keep.AxisX * ((minA + maxA) / 2) + keep.AxisY * ((minB + maxB) / 2) + keep.AxisZ * ((minC + maxC) / 2);
            return new OrientedBox
            {
                Center = center,
                AxisX = keep.AxisX,
                AxisY = keep.AxisY,
                AxisZ = keep.AxisZ,
                SizeX = maxA - minA,
                SizeY = maxB - minB,
                SizeZ = maxC - minC
            };
        }

        /// <summary>
        /// Yields keep first, then each non-null box that is not the same object as keep. A null
        /// sequence yields keep alone.
        /// </summary>
        private static IEnumerable<OrientedBox> BoxesToEnclose(OrientedBox keep, IEnumerable<OrientedBox> cubes)
        {
            yield return keep;

            if (cubes == null)
            {
                yield break;
            }

            foreach (OrientedBox cube in cubes)
            {
                if (cube != null && cube != keep)
                {
                    yield return cube;
                }
            }
        }
    }

    /// <summary>
    /// One crossing of an element through a host, with ids and names for both, its location and
    /// direction, its cover sizes and several status flags.
    /// </summary>
    public class DuctRecord
    {
        public ElementId MepId;

        public string MepName = string.Empty;

        public ElementId HostId;

        public string HostName = string.Empty;

        public ElementId LinkId;

        public ElementId LinkTypeId;

        public bool HostInLink;

        public XYZ Center;

        public XYZ Direction;

        public double Width;

        public double Height;

        public double Diameter;

        public double Depth;

        public double Angle;

        public bool Vertical;

        public DuctShape Shape;

        public string Key;

        public bool HasTask;

        public bool Stale;

        public bool Approved;

        public bool Merged;

        /// <summary>
        /// The same rule as CoverSize.Thickness: Height when Vertical, Depth otherwise.
        /// </summary>
        public double Thickness => Vertical ? Height : Depth;

        public string Display => MepName + StringTable.GetString251() + HostName;

        public string SizeText
        {
            get
            {
                if (Shape == DuctShape.Round)
                {
                    return StringTable.GetString253() + Millimetres(Diameter);
                }

                // For a rectangular shape the second size is Depth when Vertical and Height
                // otherwise, so a vertical record never shows its Height.
                return Millimetres(Width) + StringTable.GetString252() + Millimetres(Vertical ? Depth : Height);
            }
        }

        private static string Millimetres(double value)
        {
            // Converts from Revit's internal length unit to millimetres and rounds with
            // Math.Round, which sends exact halves to the nearest even number, then formats with
            // the StringTable pattern.
            return Math.Round(UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Millimeters)).ToString(StringTable.GetString254());
        }
    }

    /// <summary>
    /// Counts and messages from one run.
    /// </summary>
    public class SyncResult
    {
        /// <summary>
        /// The counters are plain fields that the caller increments. The three message lists start
        /// empty.
        /// </summary>
        public int Created;

        public int Updated;

        public int Skipped;

        public int Unchanged;

        public List<string> Failures = new List<string>();

        public List<string> Busy = new List<string>();

        public List<string> Notes = new List<string>();
    }
}
