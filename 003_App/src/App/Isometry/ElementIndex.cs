/*
 * Caches lookups against one document for one trade, so each Revit query is made only once per
 * key. LoadInstances fills per-category id lists in one collector pass, and GetInstances later
 * reads them. Parameter lookups are keyed by a long taken from the parameter id. HasParameterValue
 * stores an answer per parameter and element and reuses one resolver per parameter. GetInstances
 * returns nothing for a category until LoadInstances has covered it.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using B;

namespace App.Isometry
{
    /// <summary>
    /// Per-document cache of category instances, filterable categories and parameter
    /// answers, so that repeated questions are answered once.
    /// </summary>
    internal sealed class ElementIndex
    {
        private readonly Document _doc;
        private List<ElementId> _categories;
        /// <summary>
        /// The presence of a key marks a category as loaded, even when its list is empty.
        /// </summary>
        private readonly Dictionary<BuiltInCategory, List<ElementId>> _instances = new Dictionary<BuiltInCategory, List<ElementId>>();
        private readonly Dictionary<long, List<BuiltInCategory>> _filterable = new Dictionary<long, List<BuiltInCategory>>();
        /// <summary>
        /// The outer key is the parameter and the inner key is the element. False answers are
        /// cached as well as true ones.
        /// </summary>
        private readonly Dictionary<long, Dictionary<ElementId, bool>> _hasValue = new Dictionary<long, Dictionary<ElementId, bool>>();
        /// <summary>
        /// One resolver per parameter, created on first need by Reader.
        /// </summary>
        private readonly Dictionary<long, ParameterValueResolver> _readers = new Dictionary<long, ParameterValueResolver>();

        public ElementIndex(Document doc, ServiceTrade kind)
        {
            _doc = doc;
            Kind = kind;
            Busy = new BusyTracker(doc);
        }

        public ServiceTrade Kind { get; }

        public BusyTracker Busy { get; }

        /// <summary>The instances one loaded category contains.</summary>
        public IEnumerable<ElementId> GetInstances(BuiltInCategory category)
        {
            List<ElementId> ids;
            // The stored list is handed out as it is. A category that was never loaded looks the
            // same as a loaded one with no elements.
            return _instances.TryGetValue(category, out ids) ? (IEnumerable<ElementId>)ids : Enumerable.Empty<ElementId>();
        }

        /// <summary>One pass over the given categories that are not loaded yet.</summary>
        public void LoadInstances(IEnumerable<BuiltInCategory> categories)
        {
            // For example, with piping already loaded, the input {piping, piping, flex pipe}
            // leaves only flex pipe, so repeated calls add no collector pass.
            var wanted = categories.Distinct().Where(c => !_instances.ContainsKey(c)).ToList();
            if (wanted.Count == 0) return;
            // Lists are created before collecting so that categories with no elements still count
            // as loaded and are not queried again.
            foreach (BuiltInCategory category in wanted) _instances[category] = new List<ElementId>();
            foreach (Element element in SystemCatalog.CollectElementsInCategories(_doc, wanted))
            {
                BuiltInCategory? category = CategoryLists.GetElementCategory(element);
                List<ElementId> ids;
                // Elements that have no category, or whose category is not in the wanted set, are
                // dropped.
                if (category != null && _instances.TryGetValue(category.Value, out ids)) ids.Add(element.Id);
            }
        }

        /// <summary>The categories a parameter can filter, answered once per parameter.</summary>
        public List<BuiltInCategory> GetFilterableCategories(ElementId parameterId)
        {
            long key = ElementIdConverter.A(parameterId);
            List<BuiltInCategory> hit;
            // Computed once per parameter; later calls return the same list instance.
            if (!_filterable.TryGetValue(key, out hit)) { hit = SystemCatalog.CategoriesMatchingParameter(_doc, Kind, parameterId); _filterable[key] = hit; }
            return hit;
        }

        /// <summary>The ids of the document's categories, read once.</summary>
        public List<ElementId> Categories
        {
            get
            {
                // Read lazily on first access; null entries in the document's category set are
                // skipped.
                if (_categories == null)
                {
                    _categories = new List<ElementId>();
                    foreach (Category category in _doc.Settings.Categories)
                        if (category != null) _categories.Add(category.Id);
                }
                return _categories;
            }
        }

        /// <summary>Whether an element has a value for the criterion's parameter, answered once per element and parameter.</summary>
        public bool HasParameterValue(ElementId elementId, FilterCriterion criterion)
        {
            // A missing criterion or parameter answers false, and the answer is not cached.
            if (criterion == null || criterion.ParameterId == null) return false;
            long key = ElementIdConverter.A(criterion.ParameterId);
            Dictionary<ElementId, bool> answers;
            if (!_hasValue.TryGetValue(key, out answers)) _hasValue[key] = answers = new Dictionary<ElementId, bool>();
            bool hit;
            if (answers.TryGetValue(elementId, out hit)) return hit;
            Element element = _doc.GetElement(elementId);
            // A missing element is cached as false and stays false for the life of this index.
            if (element == null) hit = false;
            else if (criterion.IsSystemName) hit = ListParser.SplitItems(SystemCatalog.ReadSystemName(element)).Count > 0;
            else hit = Reader(criterion.ParameterId, key).GetParameterValue(element) != null;
            answers[elementId] = hit;
            return hit;
        }

        private ParameterValueResolver Reader(ElementId parameterId, long key)
        {
            ParameterValueResolver reader;
            if (!_readers.TryGetValue(key, out reader)) { reader = new ParameterValueResolver(_doc, parameterId); _readers[key] = reader; }
            return reader;
        }
    }
}
