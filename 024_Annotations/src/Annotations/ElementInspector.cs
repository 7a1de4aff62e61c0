/*
 * Builds text keys that describe an element's type and placement, and gathers further facts about
 * each element for the planner. GetElementKey joins type, location, phases, design option and
 * spatial data into one key. Summarize adds a finer signature, a blocking reason, the pin state,
 * and dependent and connection counts. GetDependentIds returns the dependents that Summarize
 * leaves uncounted. Many Revit reads sit in their own try block, so a property that throws drops
 * only that part instead of failing the whole element.
 */
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;

namespace Annotations
{
    public static class ElementInspector
    {
        /// <summary>
        /// One millimetre converted to Revit's internal length units, passed as the tolerance with
        /// lengths and coordinates.
        /// </summary>
        public static readonly double Tolerance = UnitUtils.ConvertToInternalUnits(1.0, UnitTypeId.Millimeters);
        /// <summary>
        /// Passed instead of Tolerance for unit-less values: orientation vectors and rotation.
        /// </summary>
        private const double Direction = 0.001;

        /// <summary>
        /// Returns null when there is no element or no location key, so such elements never get a
        /// key; kind reports which location form was used.
        /// </summary>
        public static string GetElementKey( Element element, out ShapeKinds kind )
        {
            kind = ShapeKinds.None;
            if ( element == null ) return null;

            var location = GetLocationKey( element, out kind );
            if ( location == null ) return null;

            return NumberFormatter.A( GetTypeKey( element ), location, GetPhaseKey( element, true ), GetPhaseKey( element, false ),
                GetDesignOptionKey( element ), GetSpatialKey( element ) );
        }

        /// <summary>
        /// element must be non-null, since its Id is read before any guard; a Pinned value that
        /// cannot be read stays at its default.
        /// </summary>
        public static ElementSummary Summarize( Document document, Element element )
        {
            var summary = new ElementSummary { Id = B.a.A( element.Id ) };
            ShapeKinds kind;
            summary.Key = GetElementKey( element, out kind );
            summary.Signature = GetSignature( element );
            summary.Blocker = GetBlocker( element );
            try { summary.Pinned = element.Pinned; } catch { }

            // Only model or annotation dependents are counted; Holds counts those that
            // HoldsElement accepts, plus connected MEP connectors below. For example, a duct with
            // two tags and both ends connected gets Dependents 2 and Holds 2, since tags are not
            // model elements.
            foreach ( var dependent in GetDependents( document, element ) )
            {
                if ( !IsCountedDependent( dependent ) ) continue;
                ++summary.Dependents;
                if ( HoldsElement( element, dependent ) ) ++summary.Holds;
            }

            summary.Holds += CountConnections( element );
            return summary;
        }


        /// <summary>
        /// Returns the complement of the dependents that Summarize counts, such as sketches, sketch
        /// planes, sketch lines and uncategorised elements; the dependents are enumerated again
        /// here rather than reused.
        /// </summary>
        public static List<ElementId> GetDependentIds( Document document, Element element )
        {
            return GetDependents( document, element )
                .Where( dependent => !IsCountedDependent( dependent ) )
                .Select( dependent => dependent.Id ).ToList();
        }

        /// <summary>
        /// The location's kind picks the branch: point, curve endpoints, or the bounding box for
        /// any other location; a failed read returns null rather than falling through, with kind
        /// left at None.
        /// </summary>
        private static string GetLocationKey( Element element, out ShapeKinds kind )
        {
            kind = ShapeKinds.None;
            Location location;
            try { location = element.Location; } catch { return null; }

            if ( location is LocationPoint locationPoint )
            {
                XYZ point;
                try { point = locationPoint.Point; } catch { return null; }
                if ( point == null ) return null;

                kind = ShapeKinds.Point;
                return ResourceStrings.GetString84() + FormatPoint( point );
            }

            if ( location is LocationCurve locationCurve )
            {
                Curve curve;
                try { curve = locationCurve.Curve; } catch { return null; }
                if ( curve == null )
                    return null;

                try
                {
                    // The start is formatted before the end, so the key follows the curve's
                    // direction.
                    var start = curve.GetEndPoint( 0 );
                    var end = curve.GetEndPoint( 1 );
                    kind = ShapeKinds.Line;
                    return ResourceStrings.GetString85() + FormatPoint( start ) + FormatPoint( end );
                }
                catch { return null; }
            }

            var box = GetBoundingBoxKey( element );
            if ( box == null ) return null;

            kind = ShapeKinds.Box;
            return ResourceStrings.GetString86() + box;
        }

        /// <summary>
        /// Typed elements key on their type id; untyped ones fall back to the category name, or to
        /// the shared placeholder when there is no category.
        /// </summary>
        public static string GetTypeKey( Element element )
        {
            var typeId = element.GetTypeId();
            if ( typeId == null || typeId == ElementId.InvalidElementId )
                return ResourceStrings.GetString85() + ( element.Category != null ? element.Category.Name : ResourceStrings.GetString87() );

            return ResourceStrings.GetString88() + B.a.a( typeId );
        }

        /// <summary>
        /// created picks the created phase, otherwise the demolished one; elements without phases,
        /// invalid ids and failures all give an empty string.
        /// </summary>
        private static string GetPhaseKey( Element element, bool created )
        {
            try
            {
                if ( !element.HasPhases() ) return string.Empty;

                var phaseId = created ? element.CreatedPhaseId : element.DemolishedPhaseId;
                return phaseId != null && phaseId != ElementId.InvalidElementId
                    ? B.a.a( phaseId ) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A null DesignOption, meaning the main model, gives an empty string.
        /// </summary>
        private static string GetDesignOptionKey( Element element )
        {
            try
            {
                var designOption = element.DesignOption;
                return designOption != null ? B.a.a( designOption.Id ) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns null for non-spatial elements but a possibly empty joined string for spatial
        /// ones; the level read and the area-scheme read each have their own try, so one failing
        /// keeps the other.
        /// </summary>
        private static string GetSpatialKey( Element element )
        {
            if ( !( element is SpatialElement ) ) return null;

            var parts = new List<string>();

            try
            {
                var levelParam = element.get_Parameter( BuiltInParameter.ROOM_LEVEL_ID );
                var levelId = levelParam != null ? levelParam.AsElementId() : null;
                if ( levelId != null && levelId != ElementId.InvalidElementId )
                    parts.Add( ResourceStrings.GetString89() + B.a.a( levelId ) );
            }
            catch
            {
            }

            try
            {
                if ( element is Area area && area.AreaScheme != null )
                    parts.Add( ResourceStrings.GetString90() + B.a.a( area.AreaScheme.Id ) );
            }
            catch
            {
            }

            return string.Join( ResourceStrings.GetString52(), parts );
        }

        /// <summary>
        /// Describes finer traits than the key: the full bounding box for elements without a
        /// location curve, only its Z range for curve-based ones, plus type-specific orientation,
        /// host, curve shape, wall and MEP size details.
        /// </summary>
        private static string GetSignature( Element element )
        {
            var parts = new List<string>();

            LocationCurve curve = null;
            try { curve = element.Location as LocationCurve; } catch { }

            BoundingBoxXYZ bb = null;
            try { bb = element.get_BoundingBox( null ); } catch { }
            var hasBb = bb != null && bb.Min != null && bb.Max != null;

            if ( curve == null )
            {
                parts.Add( ResourceStrings.GetString86() + ( hasBb ? FormatPoint( bb.Min ) + FormatPoint( bb.Max ) : ResourceStrings.GetString87() ) );
            }
            else
            {
                parts.Add( ResourceStrings.GetString91() + ( hasBb ? NumberFormatter.A( bb.Min.Z, Tolerance ) + ResourceStrings.GetString92() + NumberFormatter.A( bb.Max.Z, Tolerance ) : ResourceStrings.GetString87() ) );
            }

            if ( element is FamilyInstance fi )
            {
                try { parts.Add( ResourceStrings.GetString93() + FormatPoint( fi.FacingOrientation, Direction ) ); } catch { }
                try { parts.Add( ResourceStrings.GetString94() + FormatPoint( fi.HandOrientation, Direction ) ); } catch { }
                try { parts.Add( ResourceStrings.GetString95() + ( fi.Mirrored ? 1 : 0 ) ); } catch { }
                try { parts.Add( ResourceStrings.GetString96() + ( fi.Host != null ? B.a.a( fi.Host.Id ) : ResourceStrings.GetString87() ) ); } catch { }
            }
            else if ( curve == null )
            {
                try
                {
                    // Rotation is added only for point-located elements that are not family
                    // instances.
                    if ( element.Location is LocationPoint lp )
                        parts.Add( ResourceStrings.GetString97() + NumberFormatter.A( lp.Rotation, Direction ) );
                }
                catch { }
            }

            if ( curve != null )
            {
                try
                {
                    // The curve's class name and its midpoint at normalized parameter 0.5
                    // separate, for example, an arc from a line with the same endpoints.
                    var c = curve.Curve;
                    if ( c != null )
                        parts.Add( ResourceStrings.GetString98() + c.GetType().Name + FormatPoint( c.Evaluate( 0.5, true ) ) );
                }
                catch { }
            }

            if ( element is Wall wall )
            {
                try { parts.Add( ResourceStrings.GetString99() + ( wall.Flipped ? 1 : 0 ) ); } catch { }
                try
                {
                    var locationLine = wall.get_Parameter( BuiltInParameter.WALL_KEY_REF_PARAM );
                    if ( locationLine != null ) parts.Add( ResourceStrings.GetString100() + locationLine.AsInteger() );
                }
                catch { }
            }

            if ( element is MEPCurve mep )
            {
                // Each size read has its own try, so a size the element cannot report is left out
                // without losing the others.
                try { parts.Add( ResourceStrings.GetString101() + NumberFormatter.A( mep.Diameter, Tolerance ) ); } catch { }
                try { parts.Add( ResourceStrings.GetString102() + NumberFormatter.A( mep.Width, Tolerance ) ); } catch { }
                try { parts.Add( ResourceStrings.GetString103() + NumberFormatter.A( mep.Height, Tolerance ) ); } catch { }
            }

            return string.Join( ResourceStrings.GetString20(), parts );
        }

        /// <summary>
        /// Checks in a fixed order and returns the first reason found: group membership, nested
        /// family instance, stacked wall member, then any spatial element; null means nothing
        /// blocks.
        /// </summary>
        private static string GetBlocker( Element element )
        {
            try
            {
                var groupId = element.GroupId;
                if ( groupId != null && groupId != ElementId.InvalidElementId )
                    return ResourceStrings.GetString104();
            }
            catch
            {
            }

            try
            {
                if ( element is FamilyInstance fi && fi.SuperComponent != null )
                    return ResourceStrings.GetString105();
            }
            catch
            {
            }

            try
            {
                if ( element is Wall w && w.IsStackedWallMember )
                    return ResourceStrings.GetString106();
            }
            catch
            {
            }

            if ( element is SpatialElement )
                return ResourceStrings.GetString107();

            return null;
        }

        /// <summary>
        /// Lazily yields the resolved dependents of element, skipping the element itself and ids
        /// that fail or resolve to null; if the dependency query throws, nothing is yielded.
        /// </summary>
        private static IEnumerable<Element> GetDependents( Document document, Element element )
        {
            ICollection<ElementId> ids;
            try { ids = element.GetDependentElements( null ); } catch { yield break; }
            if ( ids == null ) yield break;

            foreach ( var id in ids )
            {
                if ( id == null || id == element.Id ) continue;

                Element dependent;
                try { dependent = document.GetElement( id ); } catch { continue; }
                if ( dependent != null ) yield return dependent;
            }
        }

        /// <summary>
        /// Sketch-related and uncategorised elements are excluded; anything else counts only when
        /// its category is model or annotation.
        /// </summary>
        private static bool IsCountedDependent( Element element )
        {
            if ( element is Sketch || element is SketchPlane ) return false;

            Category cat;
            try { cat = element.Category; } catch { return false; }
            if ( cat == null ) return false;

            if ( B.a.A( cat.Id ) == ( int )BuiltInCategory.OST_SketchLines )
                return false;

            return cat.CategoryType == CategoryType.Model
                || cat.CategoryType == CategoryType.Annotation;
        }

        /// <summary>
        /// Only model-category dependents hold the element, excluding curtain panels, mullions,
        /// grid lines, insulation or lining, and stacked wall members; a category that cannot be
        /// read counts as holding.
        /// </summary>
        private static bool HoldsElement( Element element, Element dependent )
        {
            Category cat;
            try { cat = dependent.Category; } catch { return true; }
            if ( cat == null || cat.CategoryType != CategoryType.Model ) return false;

            if ( dependent is Panel || dependent is Mullion || dependent is CurtainGridLine ) return false;
            if ( dependent is InsulationLiningBase ) return false;

            try
            {
                if ( dependent is Wall wall && wall.IsStackedWallMember )
                    return false;
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Counts connected connectors on MEP curves or on family instances with an MEP model;
        /// failing to get the manager gives 0, and an unreadable connector is skipped.
        /// </summary>
        private static int CountConnections( Element element )
        {
            ConnectorManager cm = null;
            try
            {
                if ( element is MEPCurve mep )
                    cm = mep.ConnectorManager;
                else if ( element is FamilyInstance fi && fi.MEPModel != null )
                    cm = fi.MEPModel.ConnectorManager;
            }
            catch { return 0; }

            if ( cm == null ) return 0;

            var count = 0;
            try
            {
                foreach ( Connector connector in cm.Connectors )
                {
                    try { if ( connector.IsConnected ) ++count; } catch { }
                }
            }
            catch
            {
            }

            return count;
        }

        private static string GetBoundingBoxKey( Element element )
        {
            BoundingBoxXYZ box;
            // A null view asks for the model bounding box; a missing box or corner gives null.
            try { box = element.get_BoundingBox( null ); } catch { return null; }
            if ( box == null || box.Min == null || box.Max == null ) return null;

            return FormatPoint( box.Min ) + FormatPoint( box.Max );
        }

        /// <summary>
        /// Coordinates use the millimetre Tolerance; the overload below takes its own tolerance, as
        /// it does with Direction.
        /// </summary>
        private static string FormatPoint( XYZ point )
        {
            return NumberFormatter.A( point.X, point.Y, point.Z, Tolerance );
        }

        private static string FormatPoint( XYZ point, double tolerance )
        {
            return NumberFormatter.A( point.X, point.Y, point.Z, tolerance );
        }
    }
}
