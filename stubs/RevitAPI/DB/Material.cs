// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
    }
}
