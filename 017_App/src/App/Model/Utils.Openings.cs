/*
 * Writes descriptive text parameters onto placed sleeve family instances: a size text, a host
 * label, anchor dimension text, route and model texts, and a level name. ApplySleeveParameters
 * fills them from an OpeningData request. ApplyPlacementParameters rebuilds them from the
 * instance's own box geometry, its host element and the grids. Both end with AssignLevelParameter,
 * which searches for a level across the instance's vertical extent. The remaining methods look up
 * levels, the host (by the key stored on the instance), type labels and wall direction for these
 * writers. Every write goes through SleeveMatcher.TrySetText, so a missing or read-only parameter
 * is skipped and nothing is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Relations;
using Strings;

namespace App.Model {
    internal static partial class SleevePlacement {

        /// <summary>
        /// Tolerance in millimetres passed to dimension text building, converted to internal feet
        /// at the call site; 150 mm becomes about 0.492 ft.
        /// </summary>
        internal const double OnAxisMm = 150.0;

        /// <summary>
        /// Null instance or opening makes this a no-op. All lengths are converted from feet to
        /// millimetres before formatting. For a vertical opening the second size comes from Depth
        /// instead of Height.
        /// </summary>
        internal static void ApplySleeveParameters(LevelFinder bridgeFrameAction, FamilyInstance instance, OpeningData opening) {
            if (instance == null || opening == null) {
                return;
            }

            var round = opening.Shape == ProfileShape.Round;
            SleeveMatcher.TrySetText(instance, StringTable.GetString680(), PositionText.FormatPosition(round,
                ToMillimetres(opening.Width),
                ToMillimetres(opening.Vertical ? opening.Depth : opening.Height),
                ToMillimetres(opening.Diameter)));
            SleeveMatcher.TrySetText(instance, StringTable.GetString681(), PositionText.FormatLabel(opening.HostKind, opening.HostType,
                ToMillimetres(opening.Thickness)));
            // The fallback to string.Empty matters because TrySetText treats null as nothing to
            // write, so without it any value already on the instance would be kept instead of
            // cleared.
            SleeveMatcher.TrySetText(instance, StringTable.GetString682(), opening.Anchor ?? string.Empty);
            SleeveMatcher.TrySetText(instance, StringTable.GetString683(), opening.RouteText ?? string.Empty);
            SleeveMatcher.TrySetText(instance, StringTable.GetString684(), opening.ModelFrom ?? string.Empty);
            SleeveMatcher.TrySetText(instance, StringTable.GetString685(), opening.ModelTo ?? string.Empty);
            AssignLevelParameter(bridgeFrameAction, instance);
        }

        /// <summary>
        /// Rebuilds the texts from the instance itself rather than from a request. A missing box
        /// shape skips only the size text, and the level is assigned either way. The host label,
        /// path and anchor texts need the host to resolve from the instance's stored key, otherwise
        /// the method returns early.
        /// </summary>
        internal static void ApplyPlacementParameters(LevelFinder bridgeFrameAction, FamilyInstance instance) {
            if (bridgeFrameAction == null || instance == null) {
                return;
            }

            var model = OpeningUtilities.GetBoxShape(instance);
            var sizes = SleeveMatcher.ReadProfile(instance);

            if (model != null) {
                // Slab profiles take the second size from SizeY, others from SizeZ. A round
                // profile writes the larger of SizeX and that span as its diameter: SizeX 0.5 ft
                // and span 0.6 ft give 0.6 ft, about 183 mm. A rectangular profile writes width
                // and span with diameter 0.
                var span = sizes.Slab ? model.SizeY : model.SizeZ;
                SleeveMatcher.TrySetText(instance, StringTable.GetString680(), sizes.Round
                    ? PositionText.FormatPosition(true, 0, 0, ToMillimetres(Math.Max(model.SizeX, span)))
                    : PositionText.FormatPosition(false, ToMillimetres(model.SizeX), ToMillimetres(span), 0));
            }
            AssignLevelParameter(bridgeFrameAction, instance);

            var host = FindElementByKey(bridgeFrameAction.Doc, instance);
            if (host == null) {
                return;
            }
            // Thickness is read from a separate double parameter on the instance and converted to
            // millimetres; a missing parameter reads as 0.
            SleeveMatcher.TrySetText(instance, StringTable.GetString681(), PositionText.FormatLabel(GetHostKind(host), GetTypeLabel(host),
                ToMillimetres(SleeveMatcher.GetDouble(instance, StringTable.GetString686()))));
            // Writes into the same parameter that ApplySleeveParameters fills from ModelTo.
            SleeveMatcher.TrySetText(instance, StringTable.GetString685(), OpeningUtilities.GetDocumentPath(bridgeFrameAction.Doc));
            var location = SleeveMatcher.GetLocation(instance);
            if (location != null) {
                // The location is flattened to Z = 0 so the text is built in plan against the
                // grids; the direction is null for non-wall hosts when no fallback applies.
                SleeveMatcher.TrySetText(instance, StringTable.GetString682(), DimensionBuilder.BuildDimensionText(
                    new Vector3(location.X, location.Y, 0),
                    GetWallDirection(host, instance, location),
                    bridgeFrameAction.Grids,
                    UnitUtils.ConvertToInternalUnits(OnAxisMm, UnitTypeId.Millimeters)));
            }
        }

        /// <summary>
        /// Searches for a level between the instance's bottom and top, taken as location Z minus
        /// and plus half the Z-dimension parameter named by the profile: Z 10 ft with height 2 ft
        /// searches 9 to 11 ft. Without a location point nothing happens, and if no level is found
        /// the parameter is left untouched.
        /// </summary>
        internal static void AssignLevelParameter(LevelFinder bridgeFrameAction, FamilyInstance instance) {
            var location = SleeveMatcher.GetLocation(instance);
            if (location == null) {
                return;
            }

            var model = SleeveMatcher.ReadProfile(instance);
            var shaftZ = SleeveMatcher.GetDouble(instance, model.DimensionZ);
            var level = bridgeFrameAction.FindLevelWithin(location.Z - shaftZ / 2.0, location.Z + shaftZ / 2.0, model.Slab);
            if (level != null) {
                SleeveMatcher.TrySetText(instance, StringTable.GetString687(), level.Name);
            }
        }

        /// <summary>
        /// Levels are sorted by ascending project elevation, and an empty list is returned if
        /// collection throws. FindLevelByRange depends on this order to map LevelSearch's index
        /// back to a Level.
        /// </summary>
        internal static List<Level> GetLevels(Document doc) {
            try {
                var levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.ProjectElevation)
                    .ToList();
                return levels;
            } catch {
                return new List<Level>();
            }
        }

        internal static Level FindLevelByRange(Document doc, double spanStart, double spanEnd, bool slab) {
            var levels = GetLevels(doc);
            // The elevation list is built from the same sorted list that is then indexed, so
            // positions line up; a negative index means no match and yields null.
            var index = LevelSearch.FindNearestLevel(levels.Select(l => l.ProjectElevation).ToList(), spanStart, spanEnd, slab);
            return index >= 0 ? levels[index] : null;
        }

        internal static Element FindElementByKey(Document doc, Element element) {
            // The host key is the part of the packed key text returned by
            // PackedValues.GetHeadSecond and is looked up with Document.GetElement by unique id;
            // an empty key or a lookup exception gives null.
            var text = PackedValues.GetHeadSecond(SleeveMatcher.GetText(element, StringTable.GetString15()));
            if (string.IsNullOrEmpty(text)) {
                return null;
            }
            try {
                var host = doc.GetElement(text);
                return host;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// A FamilySymbol type gives the family name, a separator string and the type name. Any
        /// other resolved type gives just its name, and an unresolved type falls back to the
        /// element name. Any exception gives an empty string.
        /// </summary>
        internal static string GetTypeLabel(Element element) {
            try {
                var type = element.Document.GetElement(element.GetTypeId());
                var name = type != null ? type.Name : element.Name;
                var family = (type as FamilySymbol)?.FamilyName;
                return !string.IsNullOrEmpty(family) ? family + StringTable.GetString20() + name : name;
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Plan direction of a wall host. A straight wall uses its line direction. A curved wall
        /// uses the tangent at the point's projection, with the raw parameter converted to a
        /// normalised one because ComputeDerivatives is called with normalized set to true. Z is
        /// dropped in both cases, and non-wall hosts give null.
        /// </summary>
        internal static Vector3? GetWallDirection(Element host, FamilyInstance opening, XYZ at) {
            if (!(host is Wall wall)) {
                return null;
            }
            try {
                var curve = (wall.Location as LocationCurve)?.Curve;
                if (curve is Line line) {
                    return new Vector3(line.Direction.X, line.Direction.Y, 0);
                }
                if (curve != null) {
                    var result = curve.Project(at);
                    if (result != null) {
                        var tangent = curve.ComputeDerivatives(
                            curve.ComputeNormalizedParameter(result.Parameter), true).BasisX;
                        // Skips a near-zero tangent so a degenerate direction is not returned;
                        // that case falls through to the opening's own axis.
                        if (tangent.GetLength() > 1e-9) {
                            return new Vector3(tangent.X, tangent.Y, 0);
                        }
                    }
                }
            } catch {
                // нет курвы — лучевой фолбэк ниже
            }

            try {
                // Fallback when the wall has no usable curve: the opening's X axis projected to
                // plan.
                var ray = opening.GetTransform().BasisX;
                return new Vector3(ray.X, ray.Y, 0);
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Internal feet to millimetres; 1 ft becomes 304.8.
        /// </summary>
        static double ToMillimetres(double feet) {
            return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
        }

    }
}
