/*
 * Lists a Revit document's element types, grouped by category or as display items for family
 * types, with a count of each type's placed instances. CountInstancesByType scans every non-type
 * element once to build an InstanceIndex mapping instance ids to type ids. BuildFamilyItem reads a
 * type's count from that index, and ApplyInstanceChanges keeps it current from lists of changed
 * and deleted element ids. Revit queries are wrapped in try/catch, so an element whose lookup
 * throws is skipped or treated as type 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.TypeManager.Services;

namespace App.Sync
{
    /// <summary>
    /// Bindable row for one element type; Family and Name setters also raise Display so a bound
    /// label refreshes when either part changes.
    /// </summary>
    public class FamilyItem : INotifyPropertyChanged
    {
        private string _family;
        private string _name;
        private int _instances;

        public ElementId Id { get; set; }

        public string Family
        {
            get => _family;
            set { if (_family == value) return; _family = value; OnChanged(nameof(Family)); OnChanged(nameof(Display)); }
        }

        public string Name
        {
            get => _name;
            set { if (_name == value) return; _name = value; OnChanged(nameof(Name)); OnChanged(nameof(Display)); }
        }

        public int Instances
        {
            get => _instances;
            set { if (_instances == value) return; _instances = value; OnChanged(nameof(Instances)); }
        }

        public bool Loadable { get; set; }

        /// <summary>
        /// Example: Family "Door", Name "900" gives "Door : 900"; an empty or null Family gives
        /// just "900".
        /// </summary>
        public string Display => string.IsNullOrEmpty(Family) ? Name : Family + " : " + Name;

        public override string ToString() => Display;

        /// <summary>
        /// Copies values but leaves Id unchanged, so the item keeps its identity while taking
        /// another row's data; setters only raise events for values that actually differ.
        /// </summary>
        public void CopyFrom(FamilyItem other)
        {
            if (other == null) return;
            Family = other.Family;
            Name = other.Name;
            Instances = other.Instances;
            Loadable = other.Loadable;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Tally of a purge run: counters, failure messages, and the element ids created or touched.
    /// </summary>
    public class PurgeSummary
    {
        public int Done { get; set; }
        public int Skipped { get; set; }
        public int Busy { get; set; }
        public List<string> Failures { get; } = new List<string>();

        public ElementId Created { get; set; }

        public List<ElementId> Affected { get; } = new List<ElementId>();
    }

    public sealed class PurgeRow
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool? RevitUnused { get; set; }
        public bool Dependent { get; set; }
        public string Busy { get; set; }
    }

    public static partial class FamilyPurger
    {
        /// <summary>
        /// Counts element types per category name, sorted by name in the current culture; e.g. two
        /// door types and one wall type give Doors(Types=2) then Walls(Types=1).
        /// </summary>
        public static List<CategoryRow> CollectCategories(Document doc, HashSet<long> unused = null)
        {
            var result = new List<CategoryRow>();
            if (doc == null) return result;

            var categories = new Dictionary<string, CategoryRow>(StringComparer.Ordinal);

            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsElementType())
            {
                if (!(element is ElementType type)) continue;
                // Every ElementType id goes into the caller's set, including types skipped below
                // for having no category or an empty category name.
                if (unused != null) unused.Add(Long(type.Id));
                Category category = type.Category;
                if (category == null || string.IsNullOrEmpty(category.Name)) continue;

                // Rows are keyed by category name with ordinal comparison, so two categories
                // sharing a name merge into one row holding the first one's Id.
                if (!categories.TryGetValue(category.Name, out CategoryRow row))
                {
                    row = new CategoryRow { Id = category.Id, Name = category.Name };
                    categories[category.Name] = row;
                }
                row.Types++;
            }

            result = categories.Values.OrderBy(i => i.Name, StringComparer.CurrentCulture).ToList();
            return result;
        }

        public static List<ElementType> FindTypesOfCategory(Document doc, ElementId categoryId)
        {
            var result = new List<ElementType>();
            if (doc == null || categoryId == null) return result;

            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsElementType())
            {
                if (!(element is ElementType type)) continue;
                if (IsOfCategory(type, categoryId)) result.Add(type);
            }
            return result;
        }

        /// <summary>
        /// Any exception from reading a type's category, for example on an invalidated element,
        /// yields false rather than propagating.
        /// </summary>
        public static bool IsOfCategory(ElementType type, ElementId categoryId)
        {
            try
            {
                return type != null && categoryId != null && type.IsValidObject
                    && type.Category != null && type.Category.Id == categoryId;
            }
            catch { return false; }
        }

        /// <summary>
        /// A null index gives Instances 0; only FamilySymbol types are flagged as Loadable.
        /// </summary>
        public static FamilyItem BuildFamilyItem(ElementType type, InstanceIndex lookup) => new FamilyItem
        {
            Id = type.Id,
            Family = FamilyName(type),
            Name = type.Name,
            Instances = lookup != null ? lookup.Count(Long(type.Id)) : 0,
            Loadable = type is FamilySymbol
        };

        public static List<FamilyItem> SortFamilyItems(IEnumerable<FamilyItem> rows) =>
            rows.OrderBy(i => i.Family, StringComparer.CurrentCulture)
                .ThenBy(i => i.Name, StringComparer.CurrentCulture).ToList();

        public static InstanceIndex CountInstancesByType(Document doc, IEnumerable<ElementType> types)
        {
            // The index is seeded with the given type ids before scanning, so it is returned
            // seeded even when doc is null.
            var lookup = new InstanceIndex(types.Select(i => Long(i.Id)));
            if (doc == null) return lookup;

            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                ElementId typeId;
                try { typeId = element.GetTypeId(); }
                catch { continue; }
                // Elements without a type report InvalidElementId and are not recorded.
                if (typeId == null || typeId == ElementId.InvalidElementId) continue;

                lookup.Set(Long(element.Id), Long(typeId));
            }
            return lookup;
        }

        /// <summary>
        /// Deletions are removed first, then every changed id is re-read from the document; an id
        /// in both lists ends up set with type value 0, because GetTypeIdValue finds no element for
        /// it.
        /// </summary>
        public static void ApplyInstanceChanges(Document doc, InstanceIndex lookup, IEnumerable<ElementId> changedIds, IEnumerable<ElementId> deletedIds)
        {
            if (doc == null || lookup == null) return;

            foreach (ElementId id in deletedIds ?? Enumerable.Empty<ElementId>())
            {
                lookup.Remove(Long(id));
            }

            foreach (ElementId id in changedIds ?? Enumerable.Empty<ElementId>())
            {
                lookup.Set(Long(id), GetTypeIdValue(doc, id));
            }
        }

        // The type id of whatever element `elementId` refers to, or 0.
        public static long GetTypeIdValue(Document doc, ElementId elementId)
        {
            try
            {
                Element element = doc?.GetElement(elementId);
                // Element types themselves count as having no type, so a changed type id never
                // registers as an instance.
                if (element == null || element is ElementType) return 0;
                ElementId typeId = element.GetTypeId();
                return typeId != null && typeId != ElementId.InvalidElementId ? Long(typeId) : 0;
            }
            catch { return 0; }
        }

        static string FamilyName(ElementType type)
        {
            try { return type.FamilyName ?? string.Empty; } catch { return string.Empty; }
        }

        /// <summary>
        /// Scans all non-type elements on every call; elements whose GetTypeId throws are silently
        /// left out.
        /// </summary>
        public static List<ElementId> FindInstanceIds(Document doc, ElementId typeId)
        {
            var result = new List<ElementId>();
            if (doc == null || typeId == null) return result;

            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                try
                {
                    if (element.GetTypeId() == typeId) result.Add(element.Id);
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Index keys are the 32-bit IntegerValue widened to long.
        /// </summary>
        static long Long(ElementId id) => id.IntegerValue;
    }
}
