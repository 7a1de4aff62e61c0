// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: a room's contour is `room.Boundary` (loops of curves, the outer one first); a
// placed room has a `Location` (a LocationPoint) and an `Area`, an unplaced one neither.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SpatialElementBoundaryLocation
    {
        Finish,
        Center,
    }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
    }

    public class BoundarySegment
    {
        /// <summary>The element that bounds the room along this piece; host-side set-up gives none.</summary>
        public ElementId ElementId { get; } = ElementId.InvalidElementId;

        public ElementId LinkElementId { get; } = ElementId.InvalidElementId;

        private readonly Curve _curve;

        internal BoundarySegment(Curve curve)
        {
            _curve = curve;
        }

        public Curve GetCurve() => _curve;
    }

    /// <summary>A room or a space: its contour, area and height limits.</summary>
    public class SpatialElement : Element
    {
        /// <summary>Its ROOM_NUMBER parameter.</summary>
        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? string.Empty;
            set => SetParameter(BuiltInParameter.ROOM_NUMBER, value);
        }

        /// <summary>Its ROOM_NAME parameter.</summary>
        public override string Name
        {
            get => get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? string.Empty;
            set => SetParameter(BuiltInParameter.ROOM_NAME, value);
        }

        /// <summary>The length of the contour's curves.</summary>
        public double Perimeter => Boundary.Sum(loop => loop.Sum(c => c.Length));

        public Level Level => Document?.GetElement(LevelId) as Level;

        /// <summary>Host-side set-up: the contour's loops; empty for an unplaced or unbounded room.</summary>
        public List<List<Curve>> Boundary { get; } = new List<List<Curve>>();

        /// <summary>Square feet; host-side set-up sets it (0 for an unplaced or open room).</summary>
        public double Area { get; set; }

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            Boundary.Select(loop => (IList<BoundarySegment>)loop.Select(c => new BoundarySegment(c)).ToList()).ToList();
    }
}
