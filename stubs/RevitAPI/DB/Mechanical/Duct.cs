// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve
    {
    }

    public static class MechanicalUtils
    {
        /// <summary>Breaks the duct at the point; the new duct runs from the point to the old end.</summary>
        public static ElementId BreakCurve(Document document, ElementId ductId, XYZ ptBreak) => MEPCurve.Break(document, ductId, ptBreak);
    }
}
