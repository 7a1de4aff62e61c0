// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    /// <summary>A type of a loadable family.</summary>
    public class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
    }
}
