// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new Group { TypeId = groupType.Id })`.
namespace Autodesk.Revit.DB
{
    /// <summary>An instance of a model or detail group; its type is a GroupType.</summary>
    public class Group : Element
    {
    }
}
