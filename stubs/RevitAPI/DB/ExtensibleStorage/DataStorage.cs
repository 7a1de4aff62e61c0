// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>An element that holds only entities.</summary>
    public class DataStorage : Element
    {
        public static DataStorage Create(Document document)
        {
            var storage = new DataStorage();
            document.Add(storage);
            return storage;
        }
    }
}
