// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: walls, floors and parts are added like any element; a wall's line is its
// `Location` (a LocationCurve).
namespace Autodesk.Revit.DB
{
    /// <summary>A system family element that hosts others: wall, floor, roof ...</summary>
    public class HostObject : Element
    {
    }

    public class Wall : HostObject
    {
    }

    /// <summary>A floor, foundation slabs included.</summary>
    public class Floor : HostObject
    {
    }

    public class Part : Element
    {
    }
}
