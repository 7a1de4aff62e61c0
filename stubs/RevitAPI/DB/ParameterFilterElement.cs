// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    /// <summary>A view filter.</summary>
    public class ParameterFilterElement : Element
    {
    }
}
