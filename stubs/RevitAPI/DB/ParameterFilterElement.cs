// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new ParameterFilterElement { Name = ..., Categories = { ... } })`.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A view filter.</summary>
    public class ParameterFilterElement : Element
    {
        private string _name = string.Empty;

        /// <summary>As in Revit, two filters of a document cannot share a name.</summary>
        public override string Name
        {
            get => _name;
            set
            {
                if (string.IsNullOrWhiteSpace(value) || Document != null && Document.Elements.OfType<ParameterFilterElement>().Any(f => f != this && f.Name == value))
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name " + value + " is empty or already in use.");
                }

                _name = value;
            }
        }

        /// <summary>Host-side set-up: the ids of the categories the filter applies to.</summary>
        public List<ElementId> Categories { get; } = new List<ElementId>();

        public ICollection<ElementId> GetCategories() => Categories.ToList();
    }
}
