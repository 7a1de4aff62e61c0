// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB.Plumbing
{
    /// <summary>A piping system; its elements carry its name in RBS_SYSTEM_NAME_PARAM.</summary>
    public class PipingSystem : MEPSystem
    {
    }
}
