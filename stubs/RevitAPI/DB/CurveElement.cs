// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new CurveElement { GeometryCurve = line })` (a sketch or boundary line), an area
// reinforcement's boundary with `area.BoundaryCurveIds.Add(id)`, a layer's `Function`. A curve element's curve
// carries a reference to the element.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum MaterialFunctionAssignment
    {
        Structure,
    }

    public partial class CompoundStructureLayer
    {
        public MaterialFunctionAssignment Function { get; set; } = MaterialFunctionAssignment.Structure;
    }

    public class CurveElement : Element
    {
        private Curve _curve;

        public Curve GeometryCurve
        {
            get
            {
                if (_curve != null) _curve.Reference = new Reference(this);
                return _curve;
            }
            set => _curve = value;
        }
    }

    public abstract partial class Curve
    {
        public Reference Reference { get; internal set; }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public partial class AreaReinforcement
    {
        public List<ElementId> BoundaryCurveIds { get; } = new List<ElementId>();

        public IList<ElementId> GetBoundaryCurveIds() => BoundaryCurveIds;
    }
}
