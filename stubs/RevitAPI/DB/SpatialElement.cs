// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A room, space or area: area, number, perimeter and the boundary loops the host set-up gives.</summary>
    public class SpatialElement : Element
    {
        public double Area { get; set; }

        public string Number { get; set; } = string.Empty;

        public double Perimeter { get; set; }

        /// <summary>Host-side set-up: the closed boundary loops, outer first.</summary>
        public List<IList<BoundarySegment>> Boundary { get; } = new List<IList<BoundarySegment>>();

        public Level Level => Document?.GetElement(LevelId) as Level;

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            new List<IList<BoundarySegment>>(Boundary);
    }

    public enum SpatialElementBoundaryLocation
    {
        Finish,
        Center,
        CoreBoundary,
        CoreCenter
    }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }

        public bool StoreFreeBoundaryFaces { get; set; }
    }

    /// <summary>One piece of a room's boundary: its curve and the element that bounds it.</summary>
    public class BoundarySegment
    {
        public ElementId LinkElementId { get; set; } = ElementId.InvalidElementId;

        private readonly Curve _curve;

        public BoundarySegment(Curve curve, ElementId elementId)
        {
            _curve = curve;
            ElementId = elementId ?? ElementId.InvalidElementId;
        }

        public ElementId ElementId { get; }

        public Curve GetCurve() => _curve;
    }
}
