// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB.Architecture
{
    public class Stairs : Element
    {
    }
}
