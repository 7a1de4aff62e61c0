// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A cable tray run: an MEP curve that Revit does not break.</summary>
    public class CableTray : MEPCurve
    {
    }
}
