// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    public class Level : DatumPlane
    {
        /// <summary>Height above the project's origin, in feet; host-side set-up sets it.</summary>
        public double Elevation { get; set; }

        /// <summary>The same height: the stand-in's levels are measured from the project's origin.</summary>
        public double ProjectElevation => Elevation;
    }

    public partial class Grid : DatumPlane
    {
    }
}
