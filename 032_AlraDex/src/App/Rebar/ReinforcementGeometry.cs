/*
 * Supports area reinforcement on walls, floors and parts. It finds or creates a cover type for a
 * given distance and writes the layout, layer and spacing parameters of an area reinforcement,
 * reporting which kinds of setting could not be written. It works out a horizontal bar direction
 * from a wall's location line; for other hosts it uses the downhill direction of the largest
 * sloped top face, or else the longest straight edge of the largest flat face. All geometry
 * lookups catch exceptions and return null instead of throwing. ValidateRebarHost decides up front
 * whether a host is accepted at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace App.Rebar
{
    using Options = Autodesk.Revit.DB.Options;

    /// <summary>
    /// Geometry helpers and host checks used when reinforcing host elements.
    /// </summary>
    public static class ReinforcementGeometry
    {
        private const double MmToFeet = 0.0032808398950131233;
        public const double FlatSlopeDegrees = 3.0;
        /// <summary>
        /// A planar face counts as flat when its normal is within 3 degrees of vertical, that is
        /// when the absolute value of its Z is at least about 0.99863.
        /// </summary>
        private static readonly double FlatCos = Math.Cos(FlatSlopeDegrees * Math.PI / 180.0);

        /// <summary>
        /// Each group of four ids below is written as a unit in CollectAreaProblems. A group counts
        /// as set when any one of its four writes succeeds.
        /// </summary>
        private const BuiltInParameter LayoutParameter1 = (BuiltInParameter)(-1018103);
        private const BuiltInParameter LayoutParameter2 = (BuiltInParameter)(-1018104);
        private const BuiltInParameter LayoutParameter3 = (BuiltInParameter)(-1018200);
        private const BuiltInParameter LayoutParameter4 = (BuiltInParameter)(-1018203);
        private const BuiltInParameter LayerParameter1 = (BuiltInParameter)(-1018100);
        private const BuiltInParameter LayerParameter2 = (BuiltInParameter)(-1018102);
        private const BuiltInParameter LayerParameter3 = (BuiltInParameter)(-1018204);
        private const BuiltInParameter LayerParameter4 = (BuiltInParameter)(-1018205);
        private const BuiltInParameter MajorSpacingParameter1 = (BuiltInParameter)(-1018123);
        private const BuiltInParameter MajorSpacingParameter2 = (BuiltInParameter)(-1018121);
        private const BuiltInParameter MajorSpacingParameter3 = (BuiltInParameter)(-1018222);
        private const BuiltInParameter MajorSpacingParameter4 = (BuiltInParameter)(-1018224);
        private const BuiltInParameter MinorSpacingParameter1 = (BuiltInParameter)(-1018124);
        private const BuiltInParameter MinorSpacingParameter2 = (BuiltInParameter)(-1018122);
        private const BuiltInParameter MinorSpacingParameter3 = (BuiltInParameter)(-1018223);
        private const BuiltInParameter MinorSpacingParameter4 = (BuiltInParameter)(-1018225);

        /// <summary>
        /// Returns the rebar cover type whose cover distance matches <paramref name="distanceMm"/>,
        /// creating one if the document does not have it yet.
        /// </summary>
        private static RebarCoverType GetOrCreateCoverType(Document document, double distanceMm)
        {
            double feet = distanceMm * MmToFeet;
            var existingNames = new HashSet<string>();

            foreach (RebarCoverType coverType in new FilteredElementCollector(document).OfClass(typeof(RebarCoverType)))
            {
                // A tolerance of 0.1 mm turns the first type within that distance into a match.
                // Names are gathered only for types checked before a match, but that is enough
                // because a match returns at once.
                if (Math.Abs(coverType.CoverDistance - feet) < (0.1 * MmToFeet))
                {
                    return coverType;
                }
                existingNames.Add(coverType.Name);
            }

            // Invariant culture keeps the number format in the name the same under any regional
            // setting.
            string baseName = Resources.StringTable.Text196() + distanceMm.ToString(Resources.StringTable.Text195(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringTable.Text13();
            string name = baseName;
            int index = 2;
            // The counter starts at 2 and rises until the name is free. If both the base name and
            // its variant with 2 exist, the new type gets 3.
            while (existingNames.Contains(name))
            {
                name = baseName + Resources.StringTable.Text197() + index.ToString() + Resources.StringTable.Text198();
                index++;
            }
            return RebarCoverType.Create(document, name, feet);
        }

        /// <summary>
        /// Collects readable problems reported by one area's setting attempts into a single, distinct list.
        /// </summary>
        private static List<string> CollectAreaProblems(AreaReinforcement areaReinforcement, MeshRebarSettings settings)
        {
            var issues = new List<string>();
            // Spacings are raised to at least 10 mm and converted to feet. Because they are
            // doubles, they go to the length overload of TrySet, while the literal 1 and layers go
            // to the integer overload.
            double majorSpacing = Math.Max(settings.MajorSpacingMm, 10.0) * MmToFeet;
            double minorSpacing = Math.Max(settings.MinorSpacingMm, 10.0) * MmToFeet;
            int layers = settings.BothLayers ? 1 : 0;

            var existingProblems = new List<string>();
            int layoutSet = TrySet(areaReinforcement, LayoutParameter1, 1, existingProblems, string.Empty)
                          + TrySet(areaReinforcement, LayoutParameter2, 1, existingProblems, string.Empty)
                          + TrySet(areaReinforcement, LayoutParameter3, 1, existingProblems, string.Empty)
                          + TrySet(areaReinforcement, LayoutParameter4, 1, existingProblems, string.Empty);

            int layerSet = TrySet(areaReinforcement, LayerParameter1, layers, existingProblems, string.Empty)
                         + TrySet(areaReinforcement, LayerParameter2, layers, existingProblems, string.Empty)
                         + TrySet(areaReinforcement, LayerParameter3, layers, existingProblems, string.Empty)
                         + TrySet(areaReinforcement, LayerParameter4, layers, existingProblems, string.Empty);

            // A missing layout write is always reported. A missing layer write is reported only
            // when both layers were requested, because otherwise the layer value 0 matters less.
            if (layoutSet == 0 || (settings.BothLayers && layerSet == 0))
            {
                issues.Add(Resources.StringTable.Text199());
            }

            int majorSpacingSet = TrySet(areaReinforcement, MajorSpacingParameter1, majorSpacing, existingProblems, Resources.StringTable.Text200())
                                + TrySet(areaReinforcement, MajorSpacingParameter2, majorSpacing, existingProblems, Resources.StringTable.Text200())
                                + TrySet(areaReinforcement, MajorSpacingParameter3, majorSpacing, existingProblems, Resources.StringTable.Text200())
                                + TrySet(areaReinforcement, MajorSpacingParameter4, majorSpacing, existingProblems, Resources.StringTable.Text200());

            int minorSpacingSet = TrySet(areaReinforcement, MinorSpacingParameter1, minorSpacing, existingProblems, Resources.StringTable.Text201())
                                + TrySet(areaReinforcement, MinorSpacingParameter2, minorSpacing, existingProblems, Resources.StringTable.Text201())
                                + TrySet(areaReinforcement, MinorSpacingParameter3, minorSpacing, existingProblems, Resources.StringTable.Text201())
                                + TrySet(areaReinforcement, MinorSpacingParameter4, minorSpacing, existingProblems, Resources.StringTable.Text201());

            if (majorSpacingSet == 0) { issues.Add(Resources.StringTable.Text200()); }
            if (minorSpacingSet == 0) { issues.Add(Resources.StringTable.Text201()); }

            // Distinct keeps each message once, so at most three remain.
            return issues.Distinct().ToList();
        }

        /// <summary>
        /// Sets a length-type parameter on an element. Mirrors <see cref="TrySet(Element, BuiltInParameter, int, List{string}, string)"/>.
        /// </summary>
        private static int TrySet(Element element, BuiltInParameter parameter, double feetValue, List<string> problems, string message)
        {
            // A missing or read-only parameter returns 0 without adding a message. Only a failed
            // Set or an exception records the message.
            try
            {
                Parameter p = element.get_Parameter(parameter);
                if (p == null || p.IsReadOnly)
                {
                    return 0;
                }
                if (p.Set(feetValue))
                {
                    return 1;
                }
            }
            catch (Exception)
            {
                // Parameter may not exist for this element type or version
            }
            problems.Add(message);
            return 0;
        }

        /// <summary>
        /// Sets an integer parameter on an element and records a problem when it is not available.
        /// </summary>
        private static int TrySet(Element element, BuiltInParameter parameter, int value, List<string> problems, string message)
        {
            // Behaves like the length overload: 1 on success, 0 otherwise, with a message recorded
            // only after a failed Set or an exception.
            try
            {
                Parameter p = element.get_Parameter(parameter);
                if (p == null || p.IsReadOnly)
                {
                    return 0;
                }
                if (p.Set(value))
                {
                    return 1;
                }
            }
            catch (Exception)
            {
                // Parameter may not be available for this element version
            }
            problems.Add(message);
            return 0;
        }

        /// <summary>
        /// Direction the bars run along (unit vector): the location line for a wall, otherwise
        /// the slope direction of the host or the longest edge of its largest flat face.
        /// </summary>
        public static XYZ GetWallDirection(Element host)
        {
            Wall wall = host as Wall;
            if (wall != null)
            {
                LocationCurve location = wall.Location as LocationCurve;
                if (location == null || location.Curve == null)
                {
                    return null;
                }

                try
                {
                    Curve curve = location.Curve;
                    // An arc or other curve uses the tangent at its midpoint, normalized parameter
                    // 0.5. Dropping Z keeps the result horizontal, and a vertical or zero result
                    // yields null.
                    XYZ direction = curve is Line
                        ? curve.GetEndPoint(1) - curve.GetEndPoint(0)
                        : curve.ComputeDerivatives(0.5, true).BasisX;
                    direction = new XYZ(direction.X, direction.Y, 0.0);
                    return direction.IsZeroLength() ? null : direction.Normalize();
                }
                catch
                {
                    return null;
                }
            }

            // For non-wall hosts, a sloped top face wins over the flat-face edge.
            XYZ slopeDirection = GetSlopeDirection(host);
            if (slopeDirection != null)
            {
                return slopeDirection;
            }

            return GetPlanarFaceDirection(host);
        }

        public static XYZ GetPlanarFaceDirection(Element host)
        {
            PlanarFace best = null;

            try
            {
                GeometryElement geometry = host.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Medium });
                if (geometry == null)
                {
                    return null;
                }

                foreach (Solid solid in GetSolids(geometry))
                {
                    foreach (Face face in solid.Faces)
                    {
                        PlanarFace pf = face as PlanarFace;
                        // The absolute value lets both upward and downward flat faces compete. The
                        // one with the largest area is kept.
                        if (pf == null || Math.Abs(pf.FaceNormal.Z) < FlatCos)
                        {
                            continue;
                        }

                        if (best == null || pf.Area > best.Area)
                        {
                            best = pf;
                        }
                    }
                }

                if (best == null)
                {
                    return null;
                }

                EdgeArray bestLoop = null;
                double bestArea = -1.0;
                foreach (EdgeArray loop in best.EdgeLoops)
                {
                    // The loop with the largest projected area is taken as the outer boundary,
                    // since inner loops such as openings enclose less.
                    double area = LoopArea(loop);
                    if (area > bestArea)
                    {
                        bestLoop = loop;
                        bestArea = area;
                    }
                }

                if (bestLoop == null)
                {
                    return null;
                }

                XYZ direction = null;
                double longestDirectionEdge = 0.0;
                foreach (Edge edge in bestLoop)
                {
                    Line line = edge.AsCurve() as Line;
                    // Only straight edges strictly longer than the current best are considered, so
                    // the first of equally long edges wins.
                    if (line == null || line.Length <= longestDirectionEdge)
                    {
                        continue;
                    }

                    XYZ d = line.Direction;
                    XYZ horizontalDirection = new XYZ(d.X, d.Y, 0.0);
                    // Vertical edges have no horizontal part and are skipped.
                    if (horizontalDirection.GetLength() < 1e-6)
                    {
                        continue;
                    }

                    direction = horizontalDirection.Normalize();
                    longestDirectionEdge = line.Length;
                }

                if (direction == null)
                {
                    return null;
                }

                // Fixes the sign so the same edge always gives the same direction: X becomes
                // positive, or Y becomes non-negative when X is about zero. For example, (-1,0,0)
                // becomes (1,0,0) and (0,-1,0) becomes (0,1,0).
                if (direction.X < -1e-9 || (Math.Abs(direction.X) <= 1e-9 && direction.Y < 0.0))
                {
                    direction = direction.Negate();
                }

                return direction;
            }
            catch
            {
                return null;
            }
        }

        private static double LoopArea(EdgeArray loop)
        {
            // Points from all edges are joined in loop order. Shared endpoints repeat, but a
            // repeated point adds zero to the sum.
            var points = new List<XYZ>();
            foreach (Edge edge in loop)
            {
                IList<XYZ> tessellated = edge.Tessellate();
                if (tessellated != null)
                {
                    points.AddRange(tessellated);
                }
            }

            if (points.Count < 3)
            {
                return 0.0;
            }

            // Shoelace formula on the XY projection. For the square (0,0),(1,0),(1,1),(0,1) the
            // terms are 0, 1, 1 and 0, so the sum is 2 and the area is 1.
            double sum = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                XYZ current = points[i];
                XYZ next = points[(i + 1) % points.Count];
                sum += current.X * next.Y - next.X * current.Y;
            }
            return Math.Abs(sum) / 2.0;
        }

        private static IEnumerable<Solid> GetSolids(GeometryElement geometry)
        {
            foreach (GeometryObject geometryObject in geometry)
            {
                Solid solid = geometryObject as Solid;
                if (solid != null)
                {
                    // Solids without faces are skipped.
                    if (solid.Faces.Size > 0)
                    {
                        yield return solid;
                    }
                    continue;
                }

                GeometryInstance instance = geometryObject as GeometryInstance;
                if (instance == null)
                {
                    continue;
                }

                GeometryElement instanceGeometry;
                try
                {
                    // Instance geometry is expanded recursively, so solids nested in families are
                    // found as well. An instance that fails to expand is skipped.
                    instanceGeometry = instance.GetInstanceGeometry();
                }
                catch
                {
                    continue;
                }

                if (instanceGeometry == null)
                {
                    continue;
                }

                foreach (Solid nested in GetSolids(instanceGeometry))
                {
                    yield return nested;
                }
            }
        }

        private static XYZ GetSlopeDirection(Element host)
        {
            PlanarFace best = null;

            try
            {
                GeometryElement geometry = host.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Medium });
                if (geometry == null)
                {
                    return null;
                }

                foreach (Solid solid in GetSolids(geometry))
                {
                    foreach (Face face in solid.Faces)
                    {
                        PlanarFace pf = face as PlanarFace;
                        // Only upward-facing faces count, with a small margin so vertical side
                        // faces are excluded.
                        if (pf == null || pf.FaceNormal.Z <= 0.01)
                        {
                            continue;
                        }

                        if (best == null || pf.Area > best.Area)
                        {
                            best = pf;
                        }
                    }
                }
            }
            catch
            {
                return null;
            }

            if (best == null)
            {
                return null;
            }

            XYZ normal = best.FaceNormal;
            // A top face within 3 degrees of level returns null, so GetWallDirection falls back to
            // the flat-face edge.
            if (normal.Z >= FlatCos)
            {
                return null;
            }

            XYZ horizontal = XYZ.BasisZ.Negate();
            // Projects straight down onto the face plane, which gives the downhill direction and
            // keeps its Z part. For a normal of (0.6,0,0.8), the result is (0.48,0,-0.36),
            // normalized to (0.8,0,-0.6).
            XYZ direction = horizontal - normal * horizontal.DotProduct(normal);
            return direction.GetLength() < 1e-6 ? null : direction.Normalize();
        }

        /// <summary>
        /// Checks whether a host element supports this tool at all.
        /// </summary>
        public static bool ValidateRebarHost(Element host, out string why)
        {
            why = null;
            if (host == null)
            {
                why = Resources.StringTable.Text202();
                return false;
            }

            // A null error from the helper means the host passed its checks. Even then only walls,
            // floors and parts are accepted.
            why = RebarHostHelper.GetHostValidationError(host);
            if (why == null)
            {
                if (host is Wall || host is Floor || host is Part)
                {
                    return true;
                }
                why = Resources.StringTable.Text203();
                return false;
            }

            // When the helper rejects a host, stairs get their own message in place of the
            // helper's. Any other host keeps the helper's message.
            if (host is Autodesk.Revit.DB.Architecture.Stairs)
            {
                why = Resources.StringTable.Text204();
                return false;
            }

            return false;
        }

        /// <summary>
        /// Groups a host with its bar direction, a list of element ids named Existing and an
        /// integer named Foreign.
        /// </summary>
        private sealed class HostContext
        {
            public Element Host;
            public XYZ Direction;
            public IList<ElementId> Existing;
            public int Foreign;
        }
    }
}
