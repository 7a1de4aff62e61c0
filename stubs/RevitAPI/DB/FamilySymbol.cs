// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    /// <summary>A type of a loadable family.</summary>
    public class FamilySymbol : ElementType
    {
        /// <summary>Host-side set-up: the family the type belongs to.</summary>
        public Family Family { get; set; }

        public bool IsActive { get; private set; }

        public void Activate() => IsActive = true;
    }
}
