// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);

        /// <summary>Nothing is derived from anything here, so there is nothing to recompute.</summary>
        public void Regenerate()
        {
        }
    }
}
