// Stand-in for Revit's API: a plain in-memory model, not Revit.
// As in Revit, a material's name is unique in its document: setting a taken one throws.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        private string _name = string.Empty;

        public override string Name
        {
            get => _name;
            set
            {
                if (Document != null && Document.Elements.OfType<Material>().Any(m => m != this && m.Name == value))
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name " + value + " is already in use.");
                }

                _name = value;
            }
        }

        public string MaterialClass { get; set; } = string.Empty;

        /// <summary>A copy of the material under a new name, added to its document.</summary>
        public Material Duplicate(string name)
        {
            var copy = new Material { MaterialClass = MaterialClass, Category = Category };
            Document.Add(copy);
            try
            {
                copy.Name = name;
            }
            catch
            {
                Document.Delete(copy.Id);
                throw;
            }

            return copy;
        }
    }
}
