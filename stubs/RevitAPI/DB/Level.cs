// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        public double ProjectElevation { get; set; }

        /// <summary>Height above the project's origin, in feet; host-side set-up sets it.</summary>
        public double Elevation { get; set; }
    }

    public class Grid : Element
    {
    }
}
