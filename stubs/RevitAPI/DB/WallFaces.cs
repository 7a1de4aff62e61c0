// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: a wall's `Orientation` (its exterior side; its width is its type's `Width`), a door's or window's
// wall as its `DependsOn`; a family's centre planes are references to the instance itself. The side
// faces of a wall are the faces of its geometry that look to that side.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ShellLayerType
    {
        Interior,
        Exterior,
    }

    public partial class Wall
    {
        /// <summary>The width of the wall's type, 0 without one.</summary>
        public double Width => WallType?.Width ?? 0;

        public XYZ Orientation { get; set; }
    }

    public enum FamilyInstanceReferenceType
    {
        CenterLeftRight,
        CenterFrontBack,
    }

    public partial class FamilyInstance
    {
        /// <summary>The element the instance goes with (`DependsOn`): a door's or window's wall.</summary>
        public Element Host => Document?.GetElement(DependsOn);

        /// <summary>A family's centre planes pass through the instance's point: one reference to each.</summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType) =>
            new List<Reference> { new Reference(this) { Index = (int)referenceType } };
    }

    public static class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType)
        {
            XYZ outward = (hostObject as Wall)?.Orientation;
            if (outward == null) return new List<Reference>();
            if (shellLayerType == ShellLayerType.Interior) outward = outward.Negate();
            return hostObject.get_Geometry(new Options { ComputeReferences = true }).OfType<Solid>().SelectMany(s => s.Faces)
                .OfType<PlanarFace>().Where(f => f.FaceNormal.DotProduct(outward) > 0.9999).Select(f => f.Reference).ToList();
        }
    }
}
