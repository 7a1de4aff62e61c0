/*
 * Keeps a name-keyed snapshot of a document's bar, hook and area reinforcement types for lookups
 * while building. Name keys ignore case under the current culture. The resolve methods try an
 * element id first, then a name, and for area types fall back to the first known type. Static
 * helpers list types sorted by name for dropdowns, filter hooks by style and collect rebar shapes.
 * Collector failures are swallowed, leaving empty collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace App.Rebar
{
    /// <summary>Каталоги типов арматуры проекта для выбора в окнах и проверки при постройке.</summary>
    public partial class RebarCatalog
    {
        private readonly Document _doc;
        /// <summary>
        /// The dictionaries are filled once in the constructor, so types added to the document
        /// later are missed by name lookups.
        /// </summary>
        private readonly Dictionary<string, RebarBarType> _bars;
        private readonly Dictionary<string, RebarHookType> _hooks;
        private readonly Dictionary<string, ElementId> _areaTypes;

        public static List<ElementId> CollectShapes(Document doc)
        {
            var ids = new List<ElementId>();
            if (doc == null) return ids;
            // A failing collector leaves the list empty, which also makes HasShapes false.
            try { ids.AddRange(new FilteredElementCollector(doc).OfClass(typeof(RebarShape)).ToElementIds()); } catch { }
            return ids;
        }

        public static bool MatchesStyle(RebarHookType hook, RebarStyle style)
        {
            // No hook, or a Style that cannot be read, counts as a match, so such entries stay in
            // the list.
            if (hook == null) return true;
            try { return hook.Style == style; } catch { return true; }
        }

        /// <summary>
        /// Message shown when the project has no rebar shapes.
        /// </summary>
        public const string NoShapes = "В проекте нет форм арматуры, без них Revit стержни не строит. Загрузите формы (Вставка → Загрузить семейство → папка «Формы арматуры») или возьмите шаблон конструкций.";

        public RebarCatalog(Document doc)
        {
            _doc = doc;
            _bars = Collect<RebarBarType>(doc);
            _hooks = Collect<RebarHookType>(doc);
            _areaTypes = new Dictionary<string, ElementId>(StringComparer.CurrentCultureIgnoreCase);
            try
            {
                foreach (var t in new FilteredElementCollector(doc).OfClass(typeof(AreaReinforcementType)).Cast<ElementType>())
                    if (!string.IsNullOrEmpty(t.Name)) _areaTypes[t.Name] = t.Id;
            }
            catch { }
        }

        private static Dictionary<string, T> Collect<T>(Document doc) where T : ElementType
        {
            // Names equal except for case share one key, and the type met last wins.
            var d = new Dictionary<string, T>(StringComparer.CurrentCultureIgnoreCase);
            try
            {
                foreach (var t in new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>())
                    if (!string.IsNullOrEmpty(t.Name)) d[t.Name] = t;
            }
            catch { }
            return d;
        }

        /// <summary>Типы арматуры в проекте — для выпадающих списков в окнах.</summary>
        public static List<CatalogItem> BarTypeItems(Document doc) { return ListTypes<RebarBarType>(doc); }
        public static List<CatalogItem> HookTypeItems(Document doc) { return ListTypes<RebarHookType>(doc); }

        /// <summary>Загибы, подходящие для стиля арматуры.</summary>
        public static List<CatalogItem> HookTypeItemsByStyle(Document doc, RebarStyle style) { return ListTypes<RebarHookType>(doc, h => MatchesStyle(h, style)); }
        public static List<CatalogItem> AreaTypeItems(Document doc) { return ListTypes<AreaReinforcementType>(doc); }

        private static List<CatalogItem> ListTypes<T>(Document doc, Func<T, bool> filter = null) where T : ElementType
        {
            var list = new List<CatalogItem>();
            if (doc == null) return list;
            try
            {
                // Duplicates are removed with an ordinal comparer after a culture-aware sort.
                // Names that differ only in case therefore both appear here, although the instance
                // dictionaries merge them.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var t in new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().OrderBy(t => t.Name, StringComparer.CurrentCulture))
                {
                    var name = t.Name;
                    if (string.IsNullOrEmpty(name)) continue;
                    if (filter != null && !filter(t)) continue;
                    if (seen.Add(name)) list.Add(new CatalogItem { Id = t.Id, Name = name });
                }
            }
            catch { }
            return list;
        }

        /// <summary>Диаметр стержня модели; 0 — если тип не задан или диаметр недоступен.</summary>
        public static double GetBarDiameter(RebarBarType type) { try { return type == null ? 0 : type.BarModelDiameter; } catch { return 0; } }
        /// <summary>
        /// A blank name returns null without a lookup.
        /// </summary>
        public RebarBarType FindBarType(string name) { RebarBarType t; return !string.IsNullOrWhiteSpace(name) && _bars.TryGetValue(name, out t) ? t : null; }
        /// <summary>
        /// The id wins when it resolves to a bar type; a deleted or foreign id falls back to the
        /// name.
        /// </summary>
        public RebarBarType ResolveBarType(ElementId id, string nameFallback) { return FindById<RebarBarType>(id) ?? FindBarType(nameFallback); }
        public RebarHookType FindHookType(string name) { RebarHookType t; return !string.IsNullOrWhiteSpace(name) && _hooks.TryGetValue(name, out t) ? t : null; }
        public RebarHookType ResolveHookType(ElementId id, string nameFallback) { return FindById<RebarHookType>(id) ?? FindHookType(nameFallback); }

        /// <summary>
        /// Any known area type is better than none here: a blank or unknown name returns the first
        /// stored type, and InvalidElementId comes only when the project has no area types.
        /// </summary>
        public ElementId FindAreaType(string name)
        {
            ElementId id;
            if (!string.IsNullOrWhiteSpace(name) && _areaTypes.TryGetValue(name, out id)) return id;
            if (_areaTypes.Count > 0) return _areaTypes.Values.First();
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Tries the id, then the exact name, then the first stored type. usedName is set only when
        /// a name was given but not found and a substitute is returned. For example, name "X" with
        /// only type "A" present returns A's id and usedName "A". It stays null in every other
        /// case.
        /// </summary>
        public ElementId ResolveAreaType(ElementId preferredId, string nameFallback, out string usedName)
        {
            usedName = null;
            var byId = FindById<AreaReinforcementType>(preferredId);
            if (byId != null) return byId.Id;
            ElementId id;
            if (!string.IsNullOrWhiteSpace(nameFallback) && _areaTypes.TryGetValue(nameFallback, out id)) return id;
            if (_areaTypes.Count == 0) return ElementId.InvalidElementId;
            var first = _areaTypes.First();
            if (!string.IsNullOrWhiteSpace(nameFallback)) usedName = first.Key;
            return first.Value;
        }

        /// <summary>
        /// The type with this id when the project has it and it is of this class; otherwise null.
        /// </summary>
        private T FindById<T>(ElementId id) where T : ElementType
        {
            // The lookup reads the live document rather than the snapshot, and the as-cast turns
            // an id of another class into null.
            return id == null || id == ElementId.InvalidElementId ? null : _doc.GetElement(id) as T;
        }

        public bool HasBars { get { return _bars.Count > 0; } }
        public bool HasAreaTypes { get { return _areaTypes.Count > 0; } }
        /// <summary>
        /// Shapes are collected again on every read.
        /// </summary>
        public bool HasShapes { get { return CollectShapes(_doc).Count > 0; } }

        /// <summary>Пункт каталога: Id типа и имя для заголовка/выпадающего списка.</summary>
        public class CatalogItem
        {
            public ElementId Id { get; set; }
            public string Name { get; set; }
        }
    }
}
