/*
 * Resolves the reinforcement types of a document by name or by element id. The constructor reads
 * bar types, hook types and area reinforcement types once into name-keyed dictionaries that ignore
 * case under the current culture, so name lookups see a snapshot while id lookups read the
 * document live through ById. The overloads that take an id and a name try the id first and fall
 * back to the name; the area-type lookups then fall back to the first stored type. Static list
 * methods read the types afresh and sort them by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace AlraDex.Reinforcement.Services
{
    /// <summary>
    /// Типы арматуры в проекте, с поиском по имени без учёта регистра и по id.
    /// </summary>
    public partial class RebarCatalog
    {
        /// <summary>
        /// The document is kept only for ById lookups after construction.
        /// </summary>
        private readonly Document _doc;
        private readonly Dictionary<string, RebarBarType> _bars;
        private readonly Dictionary<string, RebarHookType> _hooks;
        /// <summary>
        /// This stores ids rather than type objects; each name maps to the last type read with that
        /// name.
        /// </summary>
        private readonly Dictionary<string, ElementId> _areaTypes;

        public RebarCatalog(Document doc)
        {
            _doc = doc;
            _bars = Load<RebarBarType>(doc);
            _hooks = Load<RebarHookType>(doc);
            _areaTypes = new Dictionary<string, ElementId>(StringComparer.CurrentCultureIgnoreCase);
            // If collecting area types fails, whatever was gathered stays, and the catalog is
            // still constructed.
            try
            {
                foreach (var type in new FilteredElementCollector(doc).OfClass(typeof(AreaReinforcementType))
                             .Cast<ElementType>())
                    if (!string.IsNullOrEmpty(type.Name)) _areaTypes[type.Name] = type.Id;
            }
            catch { }
        }

        private static Dictionary<string, T> Load<T>(Document doc) where T : ElementType
        {
            // Keys ignore case, so "D12" and "d12" share one entry and the type read later
            // overwrites the earlier one. Unnamed types are skipped, and an exception leaves a
            // partial dictionary.
            var result = new Dictionary<string, T>(StringComparer.CurrentCultureIgnoreCase);
            try
            {
                foreach (var type in new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>())
                    if (!string.IsNullOrEmpty(type.Name)) result[type.Name] = type;
            }
            catch { }
            return result;
        }

        public RebarBarType Bar(string name)
        {
            RebarBarType type;
            // A blank name or no match gives null; LinearRebarBuilder.Build reports that as a
            // missing type.
            return !string.IsNullOrWhiteSpace(name) && _bars.TryGetValue(name, out type) ? type : null;
        }

        /// <summary>
        /// Сначала по id выбранного типа, если по id не нашлось, то по имени.
        /// </summary>
        public RebarBarType Bar(ElementId id, string name)
        {
            // The id is used only if it names an existing RebarBarType; an id of another class, or
            // one with no element, falls back to the name.
            return ById<RebarBarType>(id) ?? Bar(name);
        }

        public RebarHookType Hook(string name)
        {
            RebarHookType type;
            return !string.IsNullOrWhiteSpace(name) && _hooks.TryGetValue(name, out type) ? type : null;
        }

        public RebarHookType Hook(ElementId id, string name)
        {
            return ById<RebarHookType>(id) ?? Hook(name);
        }

        /// <summary>
        /// Тип армирования по площади по имени; если такого нет, первый попавшийся.
        /// </summary>
        public ElementId AreaType(string name)
        {
            ElementId id;
            if (!string.IsNullOrWhiteSpace(name) && _areaTypes.TryGetValue(name, out id)) return id;
            // With no match, this returns whichever entry the dictionary enumerates first, or
            // InvalidElementId if there are no area types.
            return _areaTypes.Count > 0 ? _areaTypes.Values.First() : ElementId.InvalidElementId;
        }

        /// <summary>То же, только сначала по id, кроме того возвращает имя, на которое заменили.</summary>
        public ElementId AreaType(ElementId chosen, string name, out string substitute)
        {
            substitute = null;
            var byId = ById<AreaReinforcementType>(chosen);
            if (byId != null) return byId.Id;
            ElementId id;
            if (!string.IsNullOrWhiteSpace(name) && _areaTypes.TryGetValue(name, out id)) return id;
            if (_areaTypes.Count == 0) return ElementId.InvalidElementId;
            var first = _areaTypes.First();
            // substitute is set only when a non-blank name was requested and not found; a blank
            // name falls back without any message and leaves substitute null.
            if (!string.IsNullOrWhiteSpace(name)) substitute = first.Key;
            return first.Value;
        }

        /// <summary>Тип по id, если он есть в проекте и того же класса; иначе null.</summary>
        private T ById<T>(ElementId id) where T : ElementType
        {
            // A null or invalid id gives null without touching the document.
            return id == null || id == ElementId.InvalidElementId ? null : _doc.GetElement(id) as T;
        }

        public bool HasBars { get { return _bars.Count > 0; } }
        public bool HasAreaTypes { get { return _areaTypes.Count > 0; } }

        public static List<NamedType> BarTypeList(Document doc) { return Named<RebarBarType>(doc); }
        public static List<NamedType> HookTypeList(Document doc) { return Named<RebarHookType>(doc); }
        public static List<NamedType> AreaTypeList(Document doc) { return Named<AreaReinforcementType>(doc); }

        private static List<NamedType> Named<T>(Document doc) where T : ElementType
        {
            var result = new List<NamedType>();
            if (doc == null) return result;
            try
            {
                // The duplicate check here is ordinal, so names that differ only in case both
                // appear in the lists, while the dictionaries above keep only one of them.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var type in new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>()
                             .OrderBy(t => t.Name, StringComparer.CurrentCulture))
                {
                    var name = type.Name;
                    if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;
                    result.Add(new NamedType { Id = type.Id, Name = name });
                }
            }
            catch { }
            return result;
        }

        /// <summary>Модельный диаметр стержня, 0 если тип не задан или диаметр не читается.</summary>
        public static double Diameter(RebarBarType type)
        {
            if (type == null) return 0;
            // BarModelDiameter is in Revit internal feet. A read failure gives 0, which callers
            // then use as a bar of zero width.
            try { return type.BarModelDiameter; } catch { return 0; }
        }

        public class NamedType
        {
            public ElementId Id { get; set; }
            public string Name { get; set; }
        }
    }
}
