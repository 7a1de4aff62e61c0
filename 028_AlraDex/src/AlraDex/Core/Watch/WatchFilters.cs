using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlraDex.Core.Watch
{
    // Element filters for watching a document. Null when the document has nothing of the kind or its categories cannot be read, which leaves the filter off rather than excluding everything.
    public static class WatchFilters
    {
        // Element instances of model categories (tag categories excluded), with their subcategories.
        public static ElementFilter ModelInstances(Document document)
        {
            if (document == null) return null;
            var categories = new List<ElementId>();
            try
            {
                foreach (Category category in document.Settings.Categories)
                {
                    if (category == null || category.CategoryType != CategoryType.Model) continue;
                    bool tag;
                    // A category whose tag flag cannot be read is treated as not a tag.
                    try { tag = category.IsTagCategory; } catch { tag = false; }
                    if (tag) continue;
                    categories.Add(category.Id);
                    // If subcategories cannot be read, the parent category is still used.
                    try { foreach (Category sub in category.SubCategories) if (sub != null) categories.Add(sub.Id); }
                    catch { }
                }
            }
            catch { return null; }
            // With no categories, the result is null and the filter stays off.
            if (categories.Count == 0) return null;
            // Passing true inverts the type filter, so element types are excluded and instances
            // kept.
            return new LogicalAndFilter(new ElementMulticategoryFilter(categories), new ElementIsElementTypeFilter(true));
        }
    }
}
