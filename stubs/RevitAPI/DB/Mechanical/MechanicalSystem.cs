// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>A duct system; its elements carry its name in RBS_SYSTEM_NAME_PARAM.</summary>
    public class MechanicalSystem : MEPSystem
    {
    }
}
