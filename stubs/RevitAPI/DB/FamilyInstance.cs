// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new FamilyInstance { Transform = ..., StructuralType = ... }`; the transform places
// the family's own axes in the model.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance : Element
    {
        /// <summary>Host-side set-up: the rooms on either side of a door or window, its host and facing.</summary>
        public Architecture.Room FromRoom { get; set; }

        public Architecture.Room ToRoom { get; set; }

        public Architecture.Room get_FromRoom(Phase phase) => FromRoom;

        public Architecture.Room get_ToRoom(Phase phase) => ToRoom;

        public FamilySymbol Symbol => Document?.GetElement(TypeId) as FamilySymbol;

        public XYZ FacingOrientation { get; set; } = XYZ.BasisY;

        public Transform Transform { get; set; } = Transform.Identity;

        public StructuralType StructuralType { get; set; }

        public MEPModel MEPModel { get; set; }

        public Transform GetTransform() => Transform;

        public bool IsSlantedColumn { get; set; }

        /// <summary>The instance this nested one belongs to; host-side set-up sets it.</summary>
        public Element SuperComponent { get; set; }

        /// <summary>True when the transform turns the family's axes left-handed (a mirror image).</summary>
        public bool Mirrored => Transform.BasisX.CrossProduct(Transform.BasisY).DotProduct(Transform.BasisZ) < 0;
    }
}
