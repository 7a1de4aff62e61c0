// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: walls, floors and parts are added like any element; a wall's line is its
// `Location` (a LocationCurve).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A system family element that hosts others: wall, floor, roof ...</summary>
    public class HostObject : Element
    {
    }

    public partial class Wall : HostObject
    {
        /// <summary>A curtain wall's grid; null for other walls. Host-side set-up sets it.</summary>
        public CurtainGrid CurtainGrid { get; set; }

        public bool IsStackedWallMember { get; set; }

        public WallType WallType => Document?.GetElement(TypeId) as WallType;

        /// <summary>The family instances that go with the wall (doors, windows ...), whatever the flags ask.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            GetDependentElements(new ElementClassFilter(typeof(FamilyInstance)));
    }

    public enum WallKind
    {
        Basic,
        Curtain,
        Stacked,
    }

    public partial class WallType : HostObjAttributes
    {
        public WallKind Kind { get; set; } = WallKind.Basic;
    }

    public class CurtainGrid
    {
    }

    /// <summary>A floor, foundation slabs included.</summary>
    public partial class Floor : HostObject
    {
    }

    public class Part : Element
    {
    }
}
