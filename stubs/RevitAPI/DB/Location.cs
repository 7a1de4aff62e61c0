// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `element.Location = new LocationCurve(curve)` (or `new LocationPoint(point)`).
namespace Autodesk.Revit.DB
{
    public class Location
    {
    }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve)
        {
            Curve = curve;
        }

        public Curve Curve { get; set; }
    }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point)
        {
            Point = point;
        }

        public XYZ Point { get; set; }
    }
}
