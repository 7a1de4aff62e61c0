// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: a room with no Location is one that is not placed.
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : Element
    {
    }
}
