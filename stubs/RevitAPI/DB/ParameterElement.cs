// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    /// <summary>A project or shared parameter's element.</summary>
    public class ParameterElement : Element
    {
    }
}
