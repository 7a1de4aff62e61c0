/*
 * Decides which rooms a recalculation works on: the active view's level, the current selection, or
 * the whole project. Capture first takes a snapshot of the scope and the optional filter into a
 * ScopeArea. Collect then resolves that snapshot against the document. It keeps only placed rooms
 * that are visible in the current design option, applies the snapshot's filter, and reports the
 * counts before and after filtering in ScopeInfo. The nested OptionView decides design-option
 * visibility and caches each answer per option. The other helpers classify rooms as apartments by
 * a purpose parameter and read a room's level, returning fallback values instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Models;
using AlraDex.Core;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Как и какой набор помещений берёт пересчёт.
    /// </summary>
    public static class ApartmentScope
    {
        /// <summary>
        /// Источник настроек фильтра для пересчёта без явно переданных настроек.
        /// </summary>
        public static Func<ApartmentsSettings> FilterSource { get; set; }

        public const string NoLevelNote =
            "На текущем виде нет уровня. Откройте план или выберите «Во всём проекте».";

        public const string FilterEmptyNote =
            "Фильтр не оставил ни одного помещения. Измените условия или выключите фильтр.";

        /// <summary>
        /// Reads FilterSource once into a local, so a reassignment between the null check and the
        /// call cannot change which source runs. A source that throws is treated as no filter at
        /// all, and the resulting ScopeInfo is discarded.
        /// </summary>
        public static List<Room> Collect(UIDocument uidoc, WorkScope scope)
        {
            Func<ApartmentsSettings> source = FilterSource;
            ApartmentsSettings settings = null;
            if (source != null)
            {
                try { settings = source(); }
                catch { settings = null; }
            }

            ScopeInfo ignored;
            return Collect(uidoc, scope, settings, out ignored);
        }

        /// <summary>
        /// Captures and resolves in one step on the calling thread, so the selection and the view
        /// are read at the moment the rooms are collected.
        /// </summary>
        public static List<Room> Collect(UIDocument uidoc, WorkScope scope,
                                         ApartmentsSettings settings, out ScopeInfo info)
        {
            return Collect(uidoc, Capture(uidoc, scope, settings), out info);
        }

        /// <summary>Снимает область с главного потока: фильтр и выбор переживут очередь в фоне.</summary>
        public static ScopeArea Capture(UIDocument uidoc, WorkScope scope, ApartmentsSettings settings)
        {
            // When a filter snapshot exists, the parameter names of its usable rules are trimmed,
            // blanks are dropped and duplicates are merged ignoring case. For example, " Area" and
            // "area" become one entry, "Area".
            ScopeArea area = new ScopeArea { Scope = scope, Filter = RoomFilterService.Snapshot(settings) };
            // Имена параметров фильтра запоминаются вместе со снимком.
            if (area.Filter != null)
                area.FilterParameters = (RoomFilterService.Usable(settings.RoomFilter)
                        .Select(r => (r.ParameterName ?? string.Empty).Trim())
                        .Where(n => n.Length > 0)
                        .Distinct(StringComparer.CurrentCultureIgnoreCase))
                    .ToList();

            // Without a UIDocument the area carries only the scope and the filter; no level or
            // seeds are recorded.
            if (uidoc == null) return area;

            switch (scope)
            {
                // A view that is not a plan, or an ActiveView read that throws, leaves Level null.
                case WorkScope.ActiveView:
                    View view;
                    try { view = uidoc.ActiveView; }
                    catch { view = null; }
                    Level level = LevelOf(view);
                    area.Level = level != null ? level.Id : null;
                    break;
                case WorkScope.Selection:
                    // If reading the selection throws partway through, the ids added so far are
                    // kept.
                    try
                    {
                        foreach (ElementId id in uidoc.Selection.GetElementIds())
                            area.AddSeed(id);
                    }
                    catch { }
                    break;
            }
            return area;
        }

        /// <summary>
        /// Состав области по снимку вместо живого «UIDocument».
        /// </summary>
        public static List<Room> Collect(UIDocument uidoc, ScopeArea area, out ScopeInfo info)
        {
            // ScopeInfo is created before the early return, so a missing document or area gives an
            // empty list with a fresh info object, never a null one.
            info = new ScopeInfo();
            Document doc = uidoc != null ? uidoc.Document : null;
            if (doc == null || area == null) return new List<Room>();

            // Берутся только помещения, видимые в текущем варианте.
            OptionView options = new OptionView(doc);

            List<Room> rooms;
            switch (area.Scope)
            {
                case WorkScope.ActiveView:
                    // A missing level returns at once, with only the NoLevel flag set and Total
                    // and Count left at their defaults.
                    if (area.NoLevel)
                    {
                        info.NoLevel = true;
                        return new List<Room>();
                    }
                    rooms = Placed(doc, options).Where(area.Holds).ToList();
                    break;
                // The selection path reads the captured seeds rather than scanning all placed
                // rooms.
                case WorkScope.Selection:
                    rooms = Selected(doc, area, options);
                    break;
                // Any other scope value means the whole project.
                default:
                    rooms = Placed(doc, options).ToList();
                    break;
            }

            // Total is counted before the filter and Count after it. For example, 40 rooms in
            // scope with 12 passing the filter give Total 40, Count 12 and Filtered true.
            info.Total = rooms.Count;
            if (area.Filter != null)
            {
                rooms = rooms.Where(area.Filter).ToList();
                info.Filtered = true;
            }
            info.Count = rooms.Count;
            return rooms;
        }

        /// <summary>
        /// Видно ли помещение в текущем варианте: в обычном документе всегда, в варианте —
        /// только общие элементы и те, что относятся к варианту.
        /// </summary>
        public static bool InCurrentOption(Element element)
        {
            // A null element is not visible. An element whose Document read throws, or whose
            // document is null, counts as visible. Each call builds a new OptionView, so nothing
            // is cached between calls.
            if (element == null) return false;
            Document doc;
            try { doc = element.Document; }
            catch { return true; }
            return doc == null || new OptionView(doc).Visible(element);
        }

        /// <summary>
        /// Тот же отбор по текущему варианту в виде предиката.
        /// </summary>
        public static Func<Element, bool> CurrentOption(Document doc)
        {
            // The returned predicate keeps a single OptionView, so repeated calls reuse its
            // per-option cache; a null document lets everything through.
            return doc == null ? (Func<Element, bool>)(_ => true) : new OptionView(doc).Visible;
        }

        /// <summary>Номер активного варианта или null без него.</summary>
        public static ElementId ActiveOptionId(Document doc)
        {
            if (doc == null) return null;
            try
            {
                ElementId id = DesignOption.GetActiveDesignOptionId(doc);
                // InvalidElementId is normalised to null, so callers only need one check.
                return id != null && id != ElementId.InvalidElementId ? id : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Расположенные помещения, видимые в текущем варианте.
        /// </summary>
        public static IEnumerable<Room> PlacedInCurrentOption(Document doc)
        {
            return doc != null ? Placed(doc, new OptionView(doc)) : Enumerable.Empty<Room>();
        }

        /// <summary>Определён ли план уровнем у итогового вида.</summary>
        public static bool HasLevel(View view)
        {
            return LevelOf(view) != null;
        }

        /// <summary>
        /// Расположенные помещения того же варианта, что видны в эскизе.
        /// </summary>
        private static IEnumerable<Room> Placed(Document doc, OptionView options)
        {
            // Lazily filtered: the visibility test runs as the caller enumerates.
            return RoomGeometry.Placed(doc).Where(options.Visible);
        }

        /// <summary>Уровень плана. Любой вид не из их числа — без уровня.</summary>
        public static Level LevelOf(View view)
        {
            ViewPlan plan = view as ViewPlan;
            if (plan == null) return null;
            // GenLevel can throw on some plans; that case is treated as having no level.
            try { return plan.GenLevel; }
            catch { return null; }
        }

        private static List<Room> Selected(Document doc, ScopeArea area, OptionView options)
        {
            List<Room> result = new List<Room>();
            foreach (ElementId id in area.Seeds)
            {
                Room room = doc.GetElement(id) as Room;
                // Selected elements that are not rooms, are unplaced, have an area of zero or
                // less, or belong to a hidden option are skipped silently.
                if (room != null && room.Location != null && room.Area > 0 && options.Visible(room))
                    result.Add(room);
            }
            return result;
        }

        /// <summary>Помещения, образующие квартиры: ни одного явного признака — таковыми считаются все.</summary>
        public static List<Room> Apartments(IEnumerable<Room> rooms, ApartmentsSettings settings)
        {
            // An empty purpose list returns every room as a new list; settings must not be null.
            if (settings.Purposes.Count == 0) return rooms.ToList();
            return rooms.Where(r => IsApartment(r, settings)).ToList();
        }

        public static bool IsApartment(Room room, ApartmentsSettings settings)
        {
            List<string> purposes = settings.Purposes;
            if (purposes.Count == 0) return true;
            // The purpose value is trimmed and compared ignoring case, so " Квартира " matches
            // "квартира". A blank or missing value never matches.
            string value = ParamService.GetText(room, settings.ParamName("purpose"));
            return !string.IsNullOrWhiteSpace(value)
                   && purposes.Any(p => string.Equals(p, value.Trim(), StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Id уровня помещения; при ошибке — <see cref="ElementId.InvalidElementId"/>.
        /// </summary>
        public static ElementId LevelIdOf(Room room)
        {
            if (room == null) return ElementId.InvalidElementId;
            // Both a null LevelId and an exception give InvalidElementId.
            try { return room.LevelId ?? ElementId.InvalidElementId; }
            catch { return ElementId.InvalidElementId; }
        }

        // Уровень, если он ещё в документе.
        private static Level ResolveLevel(Document doc, Room room)
        {
            // An id that resolves to something other than a Level, or a lookup that throws, yields
            // null.
            try { return doc.GetElement(room.LevelId) as Level; }
            catch { return null; }
        }

        public static string LevelName(Document doc, Room room)
        {
            Level level = ResolveLevel(doc, room);
            return level != null ? level.Name : "(уровень утерян)";
        }

        public static double LevelElevation(Document doc, Room room)
        {
            Level level = ResolveLevel(doc, room);
            // Negative infinity places rooms with a lost level below every real elevation when
            // sorted.
            return level != null ? level.Elevation : double.NegativeInfinity;
        }

        /// <summary>
        /// Records the active design option and its option set once at construction, then answers
        /// visibility per option, with results cached by option id.
        /// </summary>
        private sealed class OptionView
        {
            /// <summary>
            /// Both ids stay InvalidElementId when there is no active option or the lookup fails.
            /// In that case only primary options and elements outside any option are visible.
            /// </summary>
            private readonly ElementId _active = ElementId.InvalidElementId;
            private readonly ElementId _activeSet = ElementId.InvalidElementId;
            private readonly Dictionary<ElementId, bool> _cache = new Dictionary<ElementId, bool>();

            public OptionView(Document doc)
            {
                try
                {
                    ElementId id = DesignOption.GetActiveDesignOptionId(doc);
                    if (id != null && id != ElementId.InvalidElementId)
                    {
                        _active = id;
                        _activeSet = SetOf(doc.GetElement(id) as DesignOption);
                    }
                }
                catch { }
            }

            public bool Visible(Element element)
            {
                DesignOption option;
                try { option = element.DesignOption; }
                catch { return true; }
                // Elements belonging to no option are always visible, and so are elements whose
                // DesignOption read throws.
                if (option == null) return true;

                bool visible;
                if (_cache.TryGetValue(option.Id, out visible)) return visible;
                visible = Decide(option);
                _cache[option.Id] = visible;
                return visible;
            }

            private bool Decide(DesignOption option)
            {
                // The order of checks matters. The active option is visible. Any other option in
                // the same set as the active one is hidden, even if it is primary. Options in
                // other sets are visible only when primary. For example, with B active in set S,
                // primary A in S is hidden, while a primary option in set T is shown.
                if (_active != ElementId.InvalidElementId && option.Id == _active) return true;
                if (_activeSet != ElementId.InvalidElementId && SetOf(option) == _activeSet) return false;
                try { return option.IsPrimary; }
                catch { return true; }
            }

            // Id набора, к которому относится вариант.
            private static ElementId SetOf(DesignOption option)
            {
                if (option == null) return ElementId.InvalidElementId;
                try
                {
                    // Reads the set id from the OPTION_SET_ID parameter. A missing parameter or
                    // any failure gives InvalidElementId, which never equals a real set.
                    Parameter p = option.get_Parameter(BuiltInParameter.OPTION_SET_ID);
                    ElementId id = p != null ? p.AsElementId() : null;
                    return id ?? ElementId.InvalidElementId;
                }
                catch { return ElementId.InvalidElementId; }
            }
        }
    }
}
