// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new ImportInstance { TypeId = cadType.Id })`, the type an ElementType added before.
namespace Autodesk.Revit.DB
{
    /// <summary>An imported or linked CAD file placed in the model.</summary>
    public class ImportInstance : Element
    {
    }
}
