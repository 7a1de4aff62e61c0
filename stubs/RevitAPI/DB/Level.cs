// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    public class Level : DatumPlane
    {
        /// <summary>Height above the project's origin, in feet; host-side set-up sets it.</summary>
        public double Elevation { get; set; }

        /// <summary>The level's height in the project: with no base points here, its Elevation.</summary>
        public double ProjectElevation { get => Elevation; set => Elevation = value; }
    }

    public partial class Grid : DatumPlane
    {
    }
}
