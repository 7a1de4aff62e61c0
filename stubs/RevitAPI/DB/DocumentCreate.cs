// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);

        /// <summary>Throws, as Revit does, when a change is made outside a transaction.</summary>
        internal void CheckModifiable()
        {
            if (!IsModifiable)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not in a transaction.");
            }
        }

        /// <summary>Nothing is derived from anything here, so there is nothing to recompute.</summary>
        public void Regenerate()
        {
        }
    }
}
