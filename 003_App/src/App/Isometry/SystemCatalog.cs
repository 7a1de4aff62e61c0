using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using B;

namespace App.Isometry
{
    /// <summary>
    /// Finds the MEP systems of a document and groups their elements, either by system
    /// name, by panel or circuit, or by the value of a filterable parameter.
    /// </summary>
    public static class SystemCatalog
    {
        /// <summary>The built-in parameter that holds an element's system name.</summary>
        private const int SystemNameParameterId = -1140324;

        public static List<CategoryGroup> CollectSystems(Document doc, ServiceTrade kind)
        {
            // Names are matched case-insensitively, so systems whose names differ only in case
            // share one group.
            var object_map = new Dictionary<string, CategoryGroup>(StringComparer.OrdinalIgnoreCase);
            // Every trade other than ventilation, electrical included, is looked up as piping
            // systems.
            Type system_type = kind == ServiceTrade.Ventilation
                ? typeof(MechanicalSystem)
                : (Type)typeof(PipingSystem);
            ElementId system_name = new ElementId((BuiltInParameter)SystemNameParameterId);

            // One group per system name. Two systems may share a name, so the first one
            // found gives the group.
            foreach (MEPSystem system in new FilteredElementCollector(doc).OfClass(system_type).Cast<MEPSystem>())
            {
                string name = system.Name;
                // Blank names never get a group, and a repeated name keeps the group of the first
                // system found.
                if (string.IsNullOrWhiteSpace(name) || object_map.ContainsKey(name)) continue;
                string detail = null;
                // The type name is only shown as detail, so a failure to read it leaves the detail
                // null and still keeps the system.
                try { detail = doc.GetElement(system.GetTypeId())?.Name; } catch { /* keep the system anyway */ }

                object_map[name] = new CategoryGroup
                {
                    Key = StringTable.GetString89() + ElementIdConverter.a(system.Id),
                    Name = name,
                    Detail = detail,
                    Rule = new FilterCriterion
                    {
                        ParameterId = system_name,
                        IsSystemName = true,
                        Value = new FilterValue { Storage = StorageType.String, Text = name, Display = name }
                    }
                };
            }

            // Without any named system no element can match, so the category scan is skipped.
            if (object_map.Count == 0) return new List<CategoryGroup>();

            foreach (Element element in CollectElementsInCategories(doc, CategoryLists.GetCategories(kind)))
            {
                // One element may carry several system names in one value; only the names that
                // already have a group are kept, and the element joins each of them.
                var names = ListParser.FilterItems(ReadSystemName(element), object_map.ContainsKey);
                if (names.Count == 0) continue;
                // This is worked out once per element, not once per group it joins.
                bool special_category = IsInSpecialCategory(element);
                foreach (string name in names) Merge(object_map[name], element, special_category);
            }

            // Groups that no element joined are dropped while sorting.
            return Sorted(object_map.Values);
        }

        /// <summary>
        /// The raw value of the system name parameter of an element, or null when it has
        /// none or cannot be read.
        /// </summary>
        public static string ReadSystemName(Element element)
        {
            // Null when the element is null, lacks the parameter or reading it throws.
            try { return element?.get_Parameter((BuiltInParameter)SystemNameParameterId)?.AsString(); }
            catch { return null; }
        }

        /// <summary>
        /// The named parameters the electrical categories can be filtered by, each once,
        /// ordered by name.
        /// </summary>
        public static List<NamedElementOption> CollectFilterableParameters(Document doc)
        {
            var options = new List<NamedElementOption>();
            // Several categories can offer the same parameter; the id value makes sure each
            // parameter is listed once.
            var seen = new HashSet<long>();
            foreach (BuiltInCategory category in CategoryLists.GetCategories(ServiceTrade.Electrical))
            {
                foreach (ElementId id in FilterableParametersOf(doc, category))
                {
                    if (!seen.Add(ElementIdConverter.A(id))) continue;
                    NamedElementOption option = FilterableParameter(doc, id);
                    if (option != null) options.Add(option);
                }
            }
            // Sorted by the current culture so the list reads in the user's alphabet.
            return options.OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>The categories of a trade that can be filtered by the given parameter.</summary>
        public static List<BuiltInCategory> CategoriesMatchingParameter(Document doc, ServiceTrade kind, ElementId parameterId)
        {
            // Ids are compared with ==, so the match depends on how ElementId defines that
            // operator.
            return CategoryLists.GetCategories(kind)
                .Where(category => FilterableParametersOf(doc, category).Any(id => id == parameterId))
                .ToList();
        }

        /// <summary>
        /// Electrical elements grouped by their value of one parameter, one group per
        /// distinct value.
        /// </summary>
        public static List<CategoryGroup> CollectParameterGroups(Document doc, NamedElementOption option)
        {
            // A null option gives an empty list rather than an error.
            if (option == null) return new List<CategoryGroup>();
            ParameterValueResolver resolver = new ParameterValueResolver(doc, option.Id);
            List<BuiltInCategory> categories = CategoriesMatchingParameter(doc, ServiceTrade.Electrical, option.Id);
            // Value keys are compared ordinally, so values that differ only in case form separate
            // groups.
            var object_map = new Dictionary<string, CategoryGroup>(StringComparer.Ordinal);
            foreach (Element element in CollectElementsInCategories(doc, categories))
            {
                FilterValue value = resolver.GetParameterValue(element);
                // Elements without a value for the parameter join no group.
                if (value == null) continue;
                CategoryGroup group;
                if (!object_map.TryGetValue(value.Key, out group))
                {
                    group = new CategoryGroup
                    {
                        Key = StringTable.GetString90() + value.Key,
                        Name = value.Display,
                        Detail = option.Name,
                        Rule = new FilterCriterion { ParameterId = option.Id, Value = value }
                    };
                    object_map[value.Key] = group;
                }
                // Every element passes false, so each one raises the count.
                Merge(group, element, isViewElementParameter: false);
            }
            return Sorted(object_map.Values);
        }

        /// <summary>
        /// Electrical systems grouped either by their panel (with a device count) or one
        /// group per circuit. Grouping by panel skips systems without base equipment.
        /// </summary>
        public static List<CategoryGroup> CollectElectricalSystems(Document doc, bool byPanel)
        {
            // Panel keys are equipment ids and circuit keys are system ids, both as text.
            var object_map = new Dictionary<string, CategoryGroup>(StringComparer.OrdinalIgnoreCase);
            var device_count = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (ElectricalSystem system in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>())
            {
                Element equipment = null;
                string panel = null, circuit = null;
                try
                {
                    equipment = system.BaseEquipment;
                    panel = system.PanelName;
                    circuit = system.CircuitNumber;
                }
                catch { /* an imported system can miss either datum */ }
                // Blank panel names count as missing, so the fallbacks below take over.
                if (string.IsNullOrWhiteSpace(panel)) panel = null;

                if (byPanel && equipment == null) continue;

                string key, name, detail;
                if (byPanel)
                {
                    key = ElementIdConverter.a(equipment.Id);
                    // Without a panel name the equipment's own name labels the group.
                    name = panel ?? equipment.Name;
                    detail = null;
                }
                else
                {
                    key = ElementIdConverter.a(system.Id);
                    name = (panel ?? StringTable.GetString91()) + StringTable.GetString92() +
                        (string.IsNullOrWhiteSpace(circuit) ? ElementIdConverter.a(system.Id) : circuit);
                    detail = system.Name;
                }

                CategoryGroup group;
                if (!object_map.TryGetValue(key, out group))
                {
                    group = new CategoryGroup
                    {
                        Key = (byPanel ? StringTable.GetString94() : StringTable.GetString93()) + key,
                        Name = name,
                        Detail = detail
                    };
                    object_map[key] = group;
                    // The equipment is added once, when its group is made, and not again for later
                    // circuits on the same panel.
                    if (equipment != null) Merge(group, equipment, isViewElementParameter: false);
                }

                // Counts circuits per panel: a panel that feeds three systems ends with 3.
                if (byPanel) device_count[key] = (device_count.TryGetValue(key, out int previous) ? previous : 0) + 1;

                ElementSet members = null;
                try { members = system.Elements; } catch { /* an otherwise intact system */ }
                if (members == null) continue;
                foreach (Element element in members)
                {
                    // Skips elements already in the group, such as an element shared by two
                    // circuits of one panel.
                    if (element == null || group.Ids.Contains(element.Id)) continue;
                    Merge(group, element, isViewElementParameter: false);
                }
            }
            // For panel groups the circuit count replaces the detail once all systems are seen.
            foreach (var pair in device_count) object_map[pair.Key].Detail = StringTable.GetString95() + pair.Value;
            return Sorted(object_map.Values);
        }

        /// <summary>
        /// Elements, not types, in any of the given categories, as one collector call.
        /// </summary>
        public static IEnumerable<Element> CollectElementsInCategories(Document doc, IEnumerable<BuiltInCategory> categories)
        {
            // Duplicate categories are removed, and an empty list returns early rather than
            // building a filter.
            List<BuiltInCategory> collected = categories.Distinct().ToList();
            if (collected.Count == 0) return Enumerable.Empty<Element>();
            return new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(collected))
                .WhereElementIsNotElementType()
                .ToElements();
        }

        /// <summary>
        /// The parameters one category can be filtered by, or none when Revit cannot tell.
        /// </summary>
        private static IEnumerable<ElementId> FilterableParametersOf(Document doc, BuiltInCategory category)
        {
            try
            {
                return ParameterFilterUtilities.GetFilterableParametersInCommon(
                    doc, new List<ElementId> { new ElementId(category) });
            }
            catch
            {
                // A category Revit cannot answer for offers no parameters, so callers go on with
                // the rest.
                return Enumerable.Empty<ElementId>();
            }
        }

        /// <summary>A named option for one filterable parameter, or null when it has no name.</summary>
        private static NamedElementOption FilterableParameter(Document doc, ElementId id)
        {
            long id_value = ElementIdConverter.A(id);
            // Negative ids are built-in parameters, which are named by their label; others are
            // parameter elements named in the document.
            if (id_value < 0)
            {
                BuiltInParameter built_in = (BuiltInParameter)(int)id_value;
                string name = null;
                // Some built-ins have no Revit label.
                try { name = LabelUtils.GetLabelFor(built_in); } catch { /* unlabelled */ }
                // Parameters without a usable name are left out of the options.
                if (string.IsNullOrWhiteSpace(name)) return null;
                return new NamedElementOption { Id = id, Name = name, BuiltInName = built_in.ToString() };
            }
            ParameterElement parameter = doc.GetElement(id) as ParameterElement;
            if (parameter == null || string.IsNullOrWhiteSpace(parameter.Name)) return null;
            return new NamedElementOption { Id = id, Name = parameter.Name };
        }

        private static void Merge(CategoryGroup group, Element element, bool isViewElementParameter)
        {
            group.Ids.Add(element.Id);
            // When the flag is set the element is stored but not counted.
            if (!isViewElementParameter) group.Count++;
        }

        private static bool IsInSpecialCategory(Element element)
        {
            BuiltInCategory? category = CategoryLists.GetElementCategory(element);
            return category.HasValue && CategoryLists.IsSpecialCategory(category.Value);
        }

        private static List<CategoryGroup> Sorted(IEnumerable<CategoryGroup> groups)
        {
            // Groups with no elements are removed before natural ordering, so "Pipe 2" sorts
            // before "Pipe 10".
            return groups
                .Where(g => g.Ids.Count > 0)
                .OrderBy(g => g.Name, NaturalStringComparer.Instance)
                .ToList();
        }
    }
}
