using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using Text;

namespace App.Sync
{
    public class FamilyItem : INotifyPropertyChanged
    {
        private string _family;
        private string _name;
        private int _instances;

        public ElementId Id { get; set; }

        public string Family
        {
            get => _family;
            // Display is derived from Family and Name, so a change to either also raises a change
            // for Display.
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
        /// With no family name, only the type name is shown; otherwise "Family : Type", as in "Door
        /// : 900x2100".
        /// </summary>
        public string Display => string.IsNullOrEmpty(Family) ? Name : Family + " : " + Name;

        public override string ToString() => Display;

        /// <summary>
        /// Id is not copied, so the target keeps its own element id; a null source leaves it
        /// unchanged.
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

    public static class FamilyPurger
    {
        private static readonly BuiltInCategory[] DependentCategories;

        private static readonly Guid PurgeRuleGuid;

        public static List<E> CollectCategories(Document doc, HashSet<long> unused = null)
        {
            var result = new List<E>();
            if (doc == null) return result;

            var categories = new Dictionary<string, E>(StringComparer.Ordinal);

            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsElementType())
            {
                if (!(element is ElementType type)) continue;
                // Every element type is recorded in the optional set, including those skipped
                // below for lacking a category, so the set can hold more ids than the summed Types
                // counts.
                if (unused != null) unused.Add(Long(type.Id));
                Category category = type.Category;
                // Types without a category or with an empty category name are left out of the
                // category rows.
                if (category == null || string.IsNullOrEmpty(category.Name)) continue;

                // Rows are keyed by category name with ordinal comparison, so two categories
                // sharing a name merge into one row and the first id seen is kept.
                if (!categories.TryGetValue(category.Name, out E row))
                {
                    row = new E { Id = category.Id, Name = category.Name };
                    categories[category.Name] = row;
                }
                row.Types++;
            }

            // Ordering uses the current culture, so the listed order can differ between machines.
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

        public static bool IsOfCategory(ElementType type, ElementId categoryId)
        {
            try
            {
                // Any exception, such as one from an element already deleted, yields false instead
                // of reaching the caller.
                return type != null && categoryId != null && type.IsValidObject
                    && type.Category != null && type.Category.Id == categoryId;
            }
            catch { return false; }
        }

        public static FamilyItem BuildFamilyItem(ElementType type, D lookup) => new FamilyItem
        {
            Id = type.Id,
            Family = FamilyName(type),
            Name = type.Name,
            Instances = lookup != null ? lookup.b(Long(type.Id)) : 0,
            Loadable = type is FamilySymbol
        };

        public static List<FamilyItem> SortFamilyItems(IEnumerable<FamilyItem> rows) =>
            rows.OrderBy(i => i.Family, StringComparer.CurrentCulture)
                .ThenBy(i => i.Name, StringComparer.CurrentCulture).ToList();

        public static D CountInstancesByType(Document doc, IEnumerable<ElementType> types)
        {
            var lookup = new D(types.Select(i => Long(i.Id)));
            if (doc == null) return lookup;

            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                ElementId typeId;
                try { typeId = element.GetTypeId(); }
                catch { continue; }
                // Elements whose type id cannot be read, or that have no type, are not counted
                // under any type.
                if (typeId == null || typeId == ElementId.InvalidElementId) continue;

                lookup.a(Long(element.Id), Long(typeId));
            }
            return lookup;
        }

        public static void ApplyInstanceChanges(Document doc, D lookup, IEnumerable<ElementId> changedIds, IEnumerable<ElementId> deletedIds)
        {
            if (doc == null || lookup == null) return;

            // Deletions are applied before changes, so an id reported in both ends up counted
            // under its current type rather than removed.
            foreach (ElementId id in deletedIds ?? Enumerable.Empty<ElementId>())
            {
                lookup.c(Long(id));
            }

            foreach (ElementId id in changedIds ?? Enumerable.Empty<ElementId>())
            {
                // A changed element whose type cannot be read is passed on with type value 0.
                lookup.a(Long(id), GetTypeIdValue(doc, id));
            }
        }

        // The type id of whatever element `elementId` refers to, or 0.
        public static long GetTypeIdValue(Document doc, ElementId elementId)
        {
            try
            {
                Element element = doc?.GetElement(elementId);
                // Element types themselves map to 0, as do missing elements and any lookup error.
                if (element == null || element is ElementType) return 0;
                ElementId typeId = element.GetTypeId();
                return typeId != null && typeId != ElementId.InvalidElementId ? Long(typeId) : 0;
            }
            catch { return 0; }
        }

        static string FamilyName(ElementType type)
        {
            // A null or unreadable family name becomes empty, which drops the "Family : " prefix
            // in display text.
            try { return type.FamilyName ?? string.Empty; } catch { return string.Empty; }
        }

        public static List<ElementId> FindInstanceIds(Document doc, ElementId typeId)
        {
            var result = new List<ElementId>();
            if (doc == null || typeId == null) return result;

            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                try
                {
                    // Elements that throw while their type is read are skipped silently, so the
                    // list can be shorter than the true count.
                    if (element.GetTypeId() == typeId) result.Add(element.Id);
                }
                catch { }
            }
            return result;
        }

        public static bool IsDependentCategory(ElementId elementId)
        {
            if (elementId == null) return false;
            long id = Long(elementId);
            // The element id is compared with the numeric value of each built-in category, so this
            // expects a category id, not a type or instance id.
            return DependentCategories.Any(bic => (int)bic == id);
        }

        public static List<System.Collections.Generic.KeyValuePair<PurgeRow, ElementSyncState>> BuildPurgeRows(Document doc, ElementId sampleTypeId, IEnumerable<FamilyItem> types, out bool ranAdvisor)
        {
            ranAdvisor = false;
            // Null entries and entries without an id are dropped first; an empty result returns an
            // empty list without running the adviser.
            var selection = (types ?? Enumerable.Empty<FamilyItem>()).Where(i => i != null && i.Id != null).ToList();
            if (doc == null || selection.Count == 0) return new List<System.Collections.Generic.KeyValuePair<PurgeRow, ElementSyncState>>();

            // A null set means the adviser check did not run; rows then get RevitUnused = null
            // instead of false, and ranAdvisor reports the same.
            HashSet<long> unused = KeptNestedIds(doc);
            ranAdvisor = unused != null;

            // Dependency is decided once from the sample type's category and copied onto every
            // row, so all selected types are assumed to share that category.
            bool dependent = IsDependentCategory(sampleTypeId);
            global::B.A busy = new global::B.A(doc);

            return PurgeAnalyzer.DescribeVerdicts(selection.Select(i => new PurgeRow
            {
                Id = Long(i.Id),
                Name = i.Display,
                RevitUnused = unused != null ? (bool?)KeepsNestedType(doc, unused, i.Id) : null,
                Dependent = dependent,
                Busy = busy.A(i.Id)
            }).ToList());
        }

        static bool KeepsNestedType(Document doc, HashSet<long> unused, ElementId id)
        {
            // A type counts as reported when either its own id or, for a family symbol, its
            // family's id is among the failing elements, so a whole flagged family marks every
            // symbol in it.
            if (unused.Contains(Long(id))) return true;
            try
            {
                var symbol = doc.GetElement(id) as FamilySymbol;
                var family = symbol?.Family;
                return family != null && unused.Contains(Long(family.Id));
            }
            catch { return false; }
        }

        static HashSet<long> KeptNestedIds(Document doc)
        {
            try
            {
                PerformanceAdviser advisor = PerformanceAdviser.GetPerformanceAdviser();
                var ruleId = new PerformanceAdviserRuleId(PurgeRuleGuid);

                // When the adviser does not offer this rule, null is returned so callers can tell
                // "not run" apart from "ran and flagged nothing", which is an empty set.
                if (!advisor.GetAllRuleIds().Contains(ruleId)) return null;

                IList<FailureMessage> failures = advisor.ExecuteRules(doc, new List<PerformanceAdviserRuleId> { ruleId });

                var ids = new HashSet<long>();
                if (failures == null) return ids;

                foreach (FailureMessage failure in failures)
                {
                    ICollection<ElementId> failing = failure?.GetFailingElements();
                    if (failing == null) continue;
                    foreach (ElementId id in failing) ids.Add(Long(id));
                }
                return ids;
            }
            catch { return null; }
        }

        static void NearTypeFindings(Document doc, ElementId typeId, ICollection<ElementId> selected,
            out List<string> nested, out List<string> dependent)
        {
            nested = new List<string>();
            dependent = new List<string>();
            if (selected == null) return;

            ElementId ownerFamilyId = null;
            // The owning family is looked up only to skip it below; any failure leaves it null and
            // nothing is skipped on its account.
            try
            {
                if (doc.GetElement(typeId) is FamilySymbol owner && owner.Family != null)
                {
                    ownerFamilyId = owner.Family.Id;
                }
            }
            catch { }

            foreach (ElementId id in selected)
            {
                if (id == typeId) continue;                     // its own entry, not a dependant
                if (ownerFamilyId != null && id == ownerFamilyId) continue;

                Element element;
                try { element = doc.GetElement(id); }
                catch { element = null; }
                if (element == null) continue;

                // Any element type left in the selection is reported as a nested type by its
                // "Family : Type" text; every other element is counted only by its category name.
                if (element is ElementType nestedSymbol)
                {
                    nested.Add(DescribeType(nestedSymbol));
                    continue;
                }

                string category;
                try { category = element.Category != null ? element.Category.Name : null; }
                catch { category = null; }
                // Elements without a readable category are dropped, so the dependent list can be
                // shorter than the non-type elements selected.
                if (category != null) dependent.Add(category);
            }
        }

        // Same "Family : Type" shape a row's Display uses.
        static string DescribeType(ElementType type)
        {
            string name;
            // If the name cannot be read, the id text stands in for it.
            try { name = type.Name; } catch { name = global::B.a.a(type.Id); }

            string family = FamilyName(type);
            return !string.IsNullOrEmpty(family) ? family + " : " + name : name;
        }

        static string ResolveType(Document doc, ElementId typeId)
        {
            try
            {
                return doc.GetElement(typeId) is ElementType t
                    ? "Type: " + DescribeType(t) + StringTable.GetEntry84()
                    : "Type: Id " + global::B.a.a(typeId);
            }
            catch { return "Type: Id " + global::B.a.a(typeId); }
        }

        static string ResolveInstance(Document doc, ElementId elementId)
        {
            try
            {
                Element element = doc.GetElement(elementId);
                string category = element != null && element.Category != null ? element.Category.Name : null;
                // Elements without a category fall back to a fixed label before their id.
                if (category == null) category = StringTable.GetEntry85();
                return category + " Id " + global::B.a.a(elementId);
            }
            catch { return "Element Id " + global::B.a.a(elementId); }
        }

        static long Long(ElementId id) => id.IntegerValue;
    }
}
