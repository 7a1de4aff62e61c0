// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: a room's area, number, boundary loops, location point and level are set directly.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A room: area in square feet, boundary loops and a location point given by the host set-up.</summary>
    public class Room : SpatialElement
    {
        public double UnboundedHeight { get; set; }
    }
}
