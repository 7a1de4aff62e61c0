// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.UI
{
    /// <summary>Revit's own commands that an add-in may post.</summary>
    public enum PostableCommand
    {
        Worksets,
    }
}
