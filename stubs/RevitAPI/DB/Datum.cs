// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new Grid { Name, Curve = Line.CreateBound(a, b) })`; a grid shows the same line in
// every view. A view's scale and axes are set host-side (1:100, looking down, X right and Y up by default).
namespace Autodesk.Revit.DB
{
    public enum DatumExtentType
    {
        Model,
        ViewSpecific,
    }

    public partial class Grid
    {
        public Curve Curve { get; set; }

        public System.Collections.Generic.IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view) =>
            Curve == null ? new System.Collections.Generic.List<Curve>() : new System.Collections.Generic.List<Curve> { Curve };
    }

    public partial class View
    {
        public int Scale { get; set; } = 100;

        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;

        public XYZ RightDirection { get; set; } = XYZ.BasisX;

        public XYZ UpDirection { get; set; } = XYZ.BasisY;
    }
}
