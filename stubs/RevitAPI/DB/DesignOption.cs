// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `element.DesignOption = doc.Add(new DesignOption())` puts the element in a design option.
namespace Autodesk.Revit.DB
{
    public class DesignOption : Element
    {
    }
}
