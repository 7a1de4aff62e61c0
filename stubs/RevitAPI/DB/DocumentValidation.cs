// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    public static class DocumentValidation
    {
        public static bool CanDeleteElement(Document document, ElementId elementId) =>
            document.GetElement(elementId) is Element element && element.CanBeDeleted;
    }
}
