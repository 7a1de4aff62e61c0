// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new FamilyInstance { Transform = ..., StructuralType = ... }`; the transform places
// the family's own axes in the model.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance : Element
    {
        public FamilySymbol Symbol => Document?.GetElement(TypeId) as FamilySymbol;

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
