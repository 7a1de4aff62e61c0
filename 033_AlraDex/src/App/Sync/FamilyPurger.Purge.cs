using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Text;

namespace App.Sync
{
    // Purge analysis of FamilyPurger: it rests on the missing PurgeAnalyzer and hidden or obfuscated
    // helpers and nothing calls it, so this file is left out of the build (README, part 033).
    public static partial class FamilyPurger
    {
        private static readonly BuiltInCategory[] DependentCategories;

        private static readonly Guid PurgeRuleGuid;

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
    }
}
