// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
    }

    public static class PlumbingUtils
    {
        /// <summary>Breaks the pipe at the point; the new pipe runs from the point to the old end.</summary>
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak) => MEPCurve.Break(document, pipeId, ptBreak);
    }
}
