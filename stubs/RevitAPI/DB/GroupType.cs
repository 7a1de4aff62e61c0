// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    /// <summary>The type of a model or detail group.</summary>
    public class GroupType : ElementType
    {
    }
}
