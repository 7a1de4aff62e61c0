// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    /// <summary>A model or detail line, or a room separator: its curve is given by the host set-up.</summary>
    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; set; }
    }
}
