/*
 * Builds the lists of scheme targets, each a named group of element ids with a count and, for
 * systems and parameter values, a SchemeRule describing how members match. Systems groups duct or
 * pipe elements by system name. ByParameter groups electrical-category elements by the value of a
 * chosen parameter. Circuits groups electrical circuit members per circuit or per panel. All three
 * add members through Add and finish with Sorted, which drops empty groups, while
 * ElectricalParameters and FilterableCategories supply the parameter choices and categories that
 * ByParameter relies on.
 */
namespace AlraDex.SystemSchemes.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Mechanical;
    using Autodesk.Revit.DB.Plumbing;
    using AlraDex.Core.Elements;
    using AlraDex.SystemSchemes.Models;

    /// <summary>
    /// Каталог объектов, для которых строится схема, и сбор по ним элементов.
    /// </summary>
    public static class SchemeCatalog
    {
        /// <summary>
        /// Системы вентиляции или трубопроводов с элементами этих систем.
        /// </summary>
        public static List<SchemeTarget> Systems(Document doc, SchemeKind kind)
        {
            // Keyed by system name ignoring case, so systems whose names differ only in case share
            // one target; the first one seen defines its key and type detail.
            Dictionary<string, SchemeTarget> map = new Dictionary<string, SchemeTarget>(System.StringComparer.OrdinalIgnoreCase);
            Type type = kind == SchemeKind.Ventilation ? typeof(MechanicalSystem) : typeof(PipingSystem);
            // Every target's rule matches on the built-in system name parameter, the same one
            // SystemNameOf reads from elements.
            ElementId parameterId = new ElementId(BuiltInParameter.RBS_SYSTEM_NAME_PARAM);

            foreach (Autodesk.Revit.DB.MEPSystem system in new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(type).Cast<Autodesk.Revit.DB.MEPSystem>())
            {
                string name = system.Name;
                // Unnamed systems are skipped, and a repeated name keeps the first system found.
                if (string.IsNullOrWhiteSpace(name) || map.ContainsKey(name))
                {
                    continue;
                }

                string detail = null;
                // The system type name is only a detail; a failed lookup leaves it null.
                try { detail = doc.GetElement(system.GetTypeId())?.Name; } catch { }

                map[name] = new SchemeTarget
                    {
                        Key = "s:" + ElementIds.Text(system.Id),
                        Name = name,
                        Detail = detail,
                        Rule = new SchemeRule
                            {
                                ParameterId = parameterId,
                                IsSystemName = true,
                                Value = new ParamValue { Storage = StorageType.String, Text = name, Display = name }
                            }
                    };
            }

            // With no systems nothing could match, so the element scan is skipped.
            if (map.Count == 0)
            {
                return new List<SchemeTarget>();
            }

            foreach (Element element in Instances(doc, SchemeCategories.Of(kind)))
            {
                // SystemNames.Split can yield several names for one element; the element joins
                // each existing target with a matching name, and unknown names are ignored.
                List<string> names = SystemNames.Split(SystemNameOf(element));
                if (names.Count == 0)
                {
                    continue;
                }

                // Insulation and linings are added to the target's ids but not to its count.
                bool covering = IsCovering(element);
                foreach (string name in names)
                {
                    SchemeTarget target;
                    if (map.TryGetValue(name, out target))
                    {
                        Add(target, element, covering);
                    }
                }
            }

            // Systems that received no elements are dropped by Sorted.
            return Sorted(map.Values);
        }

        /// <summary>Имя системы, к которой относится элемент; null, если системы нет.</summary>
        public static string SystemNameOf(Element element)
        {
            try
            {
                // Returns null for a null element, a missing parameter or a failed read.
                return element?.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Параметры, по значениям которых можно собирать схемы дополнительного оборудования.
        /// </summary>
        public static List<ParameterChoice> ElectricalParameters(Document doc)
        {
            List<ParameterChoice> result = new List<ParameterChoice>();
            // Categories share many parameters, so ids are deduplicated by number before they are
            // described.
            HashSet<long> added = new HashSet<long>();

            foreach (BuiltInCategory category in SchemeCategories.Of(SchemeKind.Electrical))
            {
                foreach (ElementId id in Filterable(doc, category))
                {
                    if (!added.Add(ElementIds.Number(id)))
                    {
                        continue;
                    }

                    // Describe returns null for parameters with no label or name, and those are
                    // left out.
                    ParameterChoice choice = Describe(doc, id);
                    if (choice != null)
                    {
                        result.Add(choice);
                    }
                }
            }

            // Названия общих параметров в один список — категорию уже не показываем
            return result.OrderBy(c => c.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Категории схемы, где выбранный параметр можно задавать фильтром.
        /// </summary>
        public static List<BuiltInCategory> FilterableCategories(Document doc, SchemeKind kind, ElementId parameterId)
        {
            // Keeps only the categories of the kind whose common filterable parameters include
            // this id; an id filterable in none of them gives an empty list.
            return SchemeCategories.Of(kind)
                .Where(c => Filterable(doc, c).Any(id => id == parameterId))
                .ToList();
        }

        /// <summary>
        /// Разбивает элементы по значениям выбранного параметра.
        /// </summary>
        public static List<SchemeTarget> ByParameter(Document doc, ParameterChoice choice)
        {
            if (choice == null)
            {
                return new List<SchemeTarget>();
            }

            // The reader is built once and reused for every element.
            ParamReader reader = new ParamReader(doc, choice.Id);
            // Only categories where the parameter is filterable are scanned, so elements of other
            // categories never appear in these targets.
            List<BuiltInCategory> categories = FilterableCategories(doc, SchemeKind.Electrical, choice.Id);
            // Unlike Systems, grouping by value key is case-sensitive, so values differing only in
            // case form separate targets.
            Dictionary<string, SchemeTarget> map = new Dictionary<string, SchemeTarget>(System.StringComparer.Ordinal);

            foreach (Element element in Instances(doc, categories))
            {
                ParamValue value = reader.Read(element);
                if (value == null)
                {
                    continue;
                }

                SchemeTarget target;
                if (!map.TryGetValue(value.Key, out target))
                {
                    // The first element with a given value key fixes the target's name from its
                    // display text; the detail is the parameter name, and the rule stores the
                    // value for later matching.
                    target = new SchemeTarget
                        {
                            Key = "v:" + value.Key,
                            Name = value.Display,
                            Detail = choice.Name,
                            Rule = new SchemeRule { ParameterId = choice.Id, Value = value }
                        };
                    map[value.Key] = target;
                }

                // Every element is counted here; no covering check applies.
                Add(target, element, false);
            }

            return Sorted(map.Values);
        }

        /// <summary>
        /// Цепи электрических систем: либо одна цепь, либо сразу вся сеть щита.
        /// </summary>
        public static List<SchemeTarget> Circuits(Document doc, bool byPanel)
        {
            // The key is the panel id text in panel mode or the system id text in circuit mode;
            // counts tracks the number of circuits per panel.
            Dictionary<string, SchemeTarget> map = new Dictionary<string, SchemeTarget>(System.StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> counts = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

            foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem system in new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem)).Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>())
            {
                Element panel = null;
                string panelName = null;
                string circuitNumber = null;
                try
                {
                    // If any property read fails, the values not yet read stay null and the system
                    // is still processed.
                    panel = system.BaseEquipment;
                    panelName = system.PanelName;
                    circuitNumber = system.CircuitNumber;
                }
                catch { /* сеть без щита или в нестандартном состоянии */ }

                // A blank panel name is normalised to null so the ?? fallbacks below apply.
                if (string.IsNullOrWhiteSpace(panelName))
                {
                    panelName = null;
                }

                // Panel mode needs a panel; circuits without one are skipped there but still
                // listed in circuit mode.
                if (byPanel && panel == null)
                {
                    continue;
                }

                string key, name, detail;
                if (byPanel)
                {
                    key = ElementIds.Text(panel.Id);
                    name = panelName ?? panel.Name;
                    detail = null;
                }
                else
                {
                    key = ElementIds.Text(system.Id);
                    // The name is the panel name or a fixed placeholder, followed by the circuit
                    // number or, if that is blank, the system id text.
                    name = (panelName ?? "без щита") + " цепь " + (string.IsNullOrWhiteSpace(circuitNumber) ? ElementIds.Text(system.Id) : circuitNumber);
                    detail = system.Name;
                }

                SchemeTarget target;
                if (!map.TryGetValue(key, out target))
                {
                    target = new SchemeTarget { Key = (byPanel ? "p:" : "c:") + key, Name = name, Detail = detail };
                    map[key] = target;
                    // The panel itself is added once, when the target is created, and counts as
                    // one element.
                    if (panel != null)
                    {
                        Add(target, panel, false);
                    }
                }

                if (byPanel)
                {
                    int count;
                    counts.TryGetValue(key, out count);
                    counts[key] = ++count;
                    // Detail is rewritten on each circuit, so it ends with the total; a panel
                    // feeding three circuits ends with 3.
                    target.Detail = "цепей: " + count;
                }

                // Элементы цепи
                ElementSet elements = null;
                try { elements = system.Elements; } catch { }
                if (elements != null)
                {
                    foreach (Element element in elements)
                    {
                        // The Ids check skips elements already in the target, such as the panel or
                        // an element shared by several circuits of one panel.
                        if (element != null && !target.Ids.Contains(element.Id))
                        {
                            Add(target, element, false);
                        }
                    }
                }
            }

            return Sorted(map.Values);
        }

        /// <summary>Экземпляры элементов указанных категорий, без типов.</summary>
        public static IEnumerable<Element> Instances(Document doc, IEnumerable<BuiltInCategory> categories)
        {
            // Repeated categories are removed; an empty list returns no elements without building
            // a filter.
            List<BuiltInCategory> list = categories.Distinct().ToList();
            if (list.Count == 0)
            {
                return Enumerable.Empty<Element>();
            }

            return new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(list))
                .WhereElementIsNotElementType()
                .ToElements();
        }

        /// <summary>Общие параметры, которыми элементы категории можно фильтровать.</summary>
        private static IEnumerable<ElementId> Filterable(Document doc, BuiltInCategory category)
        {
            try
            {
                // Asks Revit for the parameters filterable for this single category; any failure
                // is treated as none.
                return ParameterFilterUtilities.GetFilterableParametersInCommon(doc, new List<ElementId> { new ElementId(category) });
            }
            catch
            {
                return Enumerable.Empty<ElementId>();
            }
        }

        /// <summary>Параметр по его идентификатору: встроенный либо общий.</summary>
        private static ParameterChoice Describe(Document doc, ElementId id)
        {
            long number = ElementIds.Number(id);
            // Negative numbers are built-in parameters; those with no user-facing label are not
            // offered.
            if (number < 0)
            {
                BuiltInParameter builtIn = (BuiltInParameter)(int)number;
                string label = null;
                try { label = LabelUtils.GetLabelFor(builtIn); } catch { }
                if (string.IsNullOrWhiteSpace(label))
                {
                    return null;
                }
                return new ParameterChoice { Id = id, Name = label, BuiltInName = builtIn.ToString() };
            }

            // Any other kind of element, or one with a blank name, is not offered.
            ParameterElement parameter = doc.GetElement(id) as ParameterElement;
            if (parameter == null || string.IsNullOrWhiteSpace(parameter.Name))
            {
                return null;
            }

            return new ParameterChoice { Id = id, Name = parameter.Name };
        }

        private static void Add(SchemeTarget target, Element element, bool covering)
        {
            // Ids always grows, but Count counts only non-covering elements, so it can be lower
            // than Ids.Count.
            target.Ids.Add(element.Id);
            if (!covering)
            {
                target.Count++;
            }
        }

        private static bool IsCovering(Element element)
        {
            // Elements without a category are not coverings.
            BuiltInCategory? category = SchemeCategories.Of(element);
            return category.HasValue && SchemeCategories.IsCovering(category.Value);
        }

        private static List<SchemeTarget> Sorted(IEnumerable<SchemeTarget> targets)
        {
            // Targets with no ids are dropped, and the rest are ordered by Name with
            // NaturalComparer.Instance.
            return targets.Where(t => t.Ids.Count > 0).OrderBy(t => t.Name, NaturalComparer.Instance).ToList();
        }
    }
}
