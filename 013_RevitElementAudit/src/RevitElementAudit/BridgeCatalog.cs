/*
 * Groups the document's view-independent, non-type elements by category. Only elements whose
 * workset parameter exists and is writable get a bucket; those with a read-only parameter are only
 * tallied. A separate pass counts view-specific elements that have a category. Every API read is
 * wrapped, so an element that throws is skipped instead of ending the scan. Buckets come back
 * sorted by name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using Autodesk.Revit.DB;

namespace AlraDex.Worksets.Services
{
    public class CategoryBucket
    {
        public string Name;
        public ElementId CategoryId;
        /// <summary>
        /// Derived from Elements, so no separate counter has to be kept in step.
        /// </summary>
        public int Count
        {
            get { return Elements.Count; }
        }
        public List<ElementId> Elements = new List<ElementId>();
    }

    public static class CategoryScanner
    {
        public static List<CategoryBucket> Scan(Document doc, out int viewSpecific, out int readOnly)
        {
            Dictionary<int, CategoryBucket> buckets = new Dictionary<int, CategoryBucket>();
            viewSpecific = 0;
            readOnly = 0;

            try
            {
                // With the inverted filter on an invalid owner id, this pass counts elements that
                // have an owner view. If the collector throws, the count falls back to 0.
                viewSpecific = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(new ElementOwnerViewFilter(ElementId.InvalidElementId, true))
                    .Count(e => e.Category != null);
            }
            catch
            {
                viewSpecific = 0;
            }

            FilteredElementCollector all = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WhereElementIsViewIndependent();

            foreach (Element e in all)
            {
                Category category;
                try { category = e.Category; }
                catch { continue; }
                if (category == null) { continue; }

                Parameter p;
                try
                {
                    // This is the element's workset parameter. Elements without it are dropped
                    // uncounted, and read-only ones raise readOnly without being added to any
                    // bucket.
                    p = e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    if (p == null) { continue; }
                    if (p.IsReadOnly) { readOnly++; continue; }
                }
                catch { continue; }

                // Buckets are keyed by the category id's value narrowed to int, so elements of one
                // category share a bucket.
                int key = CategoryKey(category);
                CategoryBucket group;
                if (!buckets.TryGetValue(key, out group))
                {
                    // The bucket's name and id come from the first element seen in that category.
                    group = new CategoryBucket { Name = CategoryName(category), CategoryId = category.Id };
                    buckets[key] = group;
                }
                group.Elements.Add(e.Id);
            }

            return buckets.Values
                .Where(b => b.Count > 0)
                .OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private static int CategoryKey(Category category)
        {
            return (int)category.Id.Value;
        }

        private static string CategoryName(Category category)
        {
            // If reading Name throws, a fixed table string is used, so sorting still has a name.
            try { return category.Name; }
            catch { return StringTable.StringValue108(); }
        }
    }
}
