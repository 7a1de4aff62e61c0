// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>The element whose UniqueId is given, or null.</summary>
        public Element GetElement(string uniqueId) => Elements.FirstOrDefault(e => e.UniqueId == uniqueId);
    }
}
