// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        /// <summary>Height above the project's origin, in feet; host-side set-up sets it.</summary>
        public double Elevation { get; set; }

        /// <summary>The level's height in the project; host-side set-up sets it.</summary>
        public double ProjectElevation { get; set; }
    }

    public partial class Grid : Element
    {
    }
}
