// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    /// <summary>A type of a loadable family.</summary>
    public class FamilySymbol : ElementType
    {
        /// <summary>The family of the type; host-side set-up sets it.</summary>
        public Family Family { get; set; }
    }
}
