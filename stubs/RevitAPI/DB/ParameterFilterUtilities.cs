// Stand-in for Revit's API: a plain in-memory model, not Revit.
// A parameter counts as filterable for a category when an element of that category carries it:
// a built-in parameter by its number, a project parameter by its ParameterElement.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class ParameterFilterUtilities
    {
        /// <summary>The parameters that elements of every given category carry.</summary>
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document document, ICollection<ElementId> categories)
        {
            HashSet<ElementId> common = null;
            foreach (ElementId category in categories)
            {
                var ids = new HashSet<ElementId>(new FilteredElementCollector(document).OfCategoryId(category)
                    .SelectMany(e => e.Parameters).Select(p => IdOf(document, p)).Where(id => id != null));
                if (common == null)
                {
                    common = ids;
                }
                else
                {
                    common.IntersectWith(ids);
                }
            }

            return common?.ToList() ?? new List<ElementId>();
        }

        private static ElementId IdOf(Document document, Parameter parameter) =>
            parameter.BuiltIn != BuiltInParameter.INVALID
                ? new ElementId(parameter.BuiltIn)
                : document.Elements.OfType<ParameterElement>().FirstOrDefault(p => p.Name == parameter.Definition.Name)?.Id;
    }
}
