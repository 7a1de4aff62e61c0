/*
 * Groups rooms into apartments by the text of a chosen room parameter and keeps one floor plan per
 * apartment and level, cropped to the apartment outline. Find walks every visible room and builds
 * ApartmentViewTarget entries keyed by value and level, then sorts them and hands them to
 * ApplyMask. ApplyMask derives view names, links existing plans through ViewIndex and records name
 * clashes; Rebuild and Entry recompute a single apartment or room without a full scan. Apply then
 * takes the prepared targets and validates them outside any transaction. Inside one transaction it
 * frees names with temporary ones, creates missing plans and finishes every plan in its own
 * subtransaction. A NameBook tracks which plan holds which name as renames happen, and results are
 * copied back onto the targets only after the transaction commits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using AlraDex.Core;
using AlraDex.Core.Elements;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Планы квартир. Помещения с одним значением параметра квартиры сводятся
    /// в квартиру, и для неё создаётся или обновляется план этажа, подрезанный
    /// по контуру её помещений. Квартира на нескольких этажах даёт по плану на
    /// каждый уровень; помещения без уровня в планы не идут.
    /// </summary>
    public static class ApartmentViewService
    {
        /// <summary>Имя транзакции.</summary>
        public const string TransactionName = "AlraDex: виды квартир";
        // --- чтение проекта --------------------------------------------------

        private static IEnumerable<Room> Rooms(Autodesk.Revit.DB.Document doc)
        {
            // The predicate from ApartmentScope.CurrentOption decides which rooms count; rooms it
            // rejects never reach Find, RoomParameterNames or their counts.
            var visible = ApartmentScope.CurrentOption(doc);
            // Element types are excluded, so only room instances are enumerated; the sequence is
            // lazy and is evaluated again on each enumeration.
            var collector = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType();
            foreach (Autodesk.Revit.DB.Element element in collector)
            {
                // The as-cast drops any element in the rooms category that is not a Room object
                // instead of throwing.
                var room = element as Room;
                if (room != null && visible(room)) yield return room;
            }
        }

        /// <summary>Имена параметров помещения - для списка «Номер квартиры».</summary>
        public static List<string> RoomParameterNames(Autodesk.Revit.DB.Document doc)
        {
            // A set keeps one entry per name, so parameters sharing a name appear once; the same
            // culture comparer orders the result at the end.
            var names = new HashSet<string>(StringComparer.CurrentCulture);
            if (doc == null) return new List<string>();
            // Only the first visible room is inspected, so the list holds that room's parameters;
            // a project without visible rooms gives an empty list.
            Room sample = Rooms(doc).FirstOrDefault();
            if (sample == null) return new List<string>();
            foreach (Autodesk.Revit.DB.Parameter parameter in sample.Parameters)
            {
                try
                {
                    string name = parameter?.Definition?.Name;
                    if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
                }
                catch
                {
                    // Параметр с проблемой имени не попадает в список.
                }
            }
            return names.OrderBy(n => n, StringComparer.CurrentCulture).ToList();
        }

        /// <summary>
        /// Шаблоны видов для новых планов: виды-шаблоны типа «План этажа».
        /// </summary>
        public static List<Autodesk.Revit.DB.View> PlanTemplates(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null) return new List<Autodesk.Revit.DB.View>();
            // Only view templates of floor-plan type qualify; ordinary plans and other plan kinds,
            // such as ceiling plans, are filtered out after the class filter.
            return new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.ViewPlan))
                .Cast<Autodesk.Revit.DB.View>()
                .Where(v => v.IsTemplate
                    && v.ViewType == Autodesk.Revit.DB.ViewType.FloorPlan)
                .OrderBy(v => v.Name, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>Шаблон по имени среди <see cref="PlanTemplates"/>.</summary>
        public static Autodesk.Revit.DB.View FindTemplate(Autodesk.Revit.DB.Document doc, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // The requested name is trimmed but template names are not, and case is ignored, so "
            // plan A " finds a template named "Plan A"; the first match in name order wins.
            return PlanTemplates(doc).FirstOrDefault(v =>
                string.Equals(v.Name, name.Trim(), StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Шаблон управляет масштабом, если хотя бы один из параметров масштаба
        /// (сам масштаб и списки метрических и имперских масштабов) им
        /// контролируется.
        /// </summary>
        public static bool TemplateControlsScale(Autodesk.Revit.DB.View template)
        {
            if (template == null) return false;
            // Three built-in parameters together express the view scale: the scale value itself
            // and the metric and imperial scale pick lists.
            Autodesk.Revit.DB.ElementId[] ids =
            {
                new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInParameter.VIEW_SCALE_PULLDOWN_IMPERIAL),
                new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC),
                new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInParameter.VIEW_SCALE)
            };
            try
            {
                IList<Autodesk.Revit.DB.ElementId> controllable = template.GetTemplateParameterIds();
                ICollection<Autodesk.Revit.DB.ElementId> free =
                    template.GetNonControlledTemplateParameterIds();
                // A parameter counts as controlled when the template lists it as controllable and
                // it is absent from the non-controlled set; one such id is enough for true.
                return ids.Any(id =>
                    controllable != null && controllable.Contains(id)
                    && (free == null || !free.Contains(id)));
            }
            catch
            {
                // Any failure while reading the template settings is treated as the template not
                // controlling scale.
                return false;
            }
        }

        /// <summary>Тип вида «План этажа»: по умолчанию проекта, иначе любой имеющийся.</summary>
        public static Autodesk.Revit.DB.ViewFamilyType FloorPlanType(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null) return null;
            try
            {
                // The project default floor-plan type is tried first, and it is accepted only if
                // it still resolves to a ViewFamilyType of the floor-plan family.
                Autodesk.Revit.DB.ElementId defaultId =
                    doc.GetDefaultElementTypeId(Autodesk.Revit.DB.ElementTypeGroup.ViewTypeFloorPlan);
                Autodesk.Revit.DB.ViewFamilyType type =
                    defaultId != null && defaultId != Autodesk.Revit.DB.ElementId.InvalidElementId
                        ? doc.GetElement(defaultId) as Autodesk.Revit.DB.ViewFamilyType
                        : null;
                if (type != null && type.ViewFamily == Autodesk.Revit.DB.ViewFamily.FloorPlan)
                    return type;
            }
            catch
            {
                // Тип по умолчанию может быть удалён - берём любой другой.
            }
            // Fallback is the first floor-plan ViewFamilyType the collector yields. Null means the
            // project has none, which Find records as NoPlanType and Apply treats as a reason to
            // skip every target.
            return new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.ViewFamilyType))
                .Cast<Autodesk.Revit.DB.ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == Autodesk.Revit.DB.ViewFamily.FloorPlan);
        }

        /// <summary>
        /// Текст параметра помещения: строки как есть, числа и ссылки - так, как
        /// их показывает Revit. null - параметра нет, пустая строка - значение
        /// пусто или не прочиталось.
        /// </summary>
        public static string RoomValue(Room room, string name)
        {
            // A missing room or a blank name yields null, the same as a missing parameter, so
            // callers cannot tell these cases apart.
            if (room == null || string.IsNullOrWhiteSpace(name)) return null;
            Autodesk.Revit.DB.Parameter param;
            // The name is trimmed before the lookup; any exception from the lookup also reads as a
            // missing parameter.
            try { param = room.LookupParameter(name.Trim()); }
            catch { return null; }
            if (param == null) return null;
            try
            {
                switch (param.StorageType)
                {
                    case Autodesk.Revit.DB.StorageType.String:
                        // String parameters return their raw text. An unset value becomes an empty
                        // string rather than null, so it still counts as a present parameter in
                        // Find.
                        return param.AsString() ?? string.Empty;
                    case Autodesk.Revit.DB.StorageType.Integer:
                        // Integer parameters prefer the display text Revit formats and fall back
                        // to the plain number written in the current culture.
                        return param.AsValueString()
                            ?? param.AsInteger().ToString(CultureInfo.CurrentCulture);
                    case Autodesk.Revit.DB.StorageType.Double:
                    case Autodesk.Revit.DB.StorageType.ElementId:
                        // Double and ElementId values have no raw fallback: without display text
                        // they read as empty.
                        return param.AsValueString() ?? string.Empty;
                    default:
                        return string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>Состав помещений квартир и то, какие планы уже есть.</summary>
        public static ApartmentViewsFound Find(Autodesk.Revit.DB.Document doc, string idParameter, string mask)
        {
            // Same scan without a room book.
            return Find(doc, idParameter, mask, null);
        }

        /// <summary>
        /// Состав помещений квартир и то, какие планы уже есть; каждое помещение
        /// заодно записывается в книгу помещений, если она передана.
        /// </summary>
        public static ApartmentViewsFound Find(Autodesk.Revit.DB.Document doc, string idParameter, string mask, RoomBook book)
        {
            // The parameter name is trimmed and stored on the result; a null document or a blank
            // name returns a result with no targets and zero counts.
            var found = new ApartmentViewsFound { IdParameter = (idParameter ?? string.Empty).Trim() };
            if (doc == null || found.IdParameter.Length == 0) return found;
            // Computed once so that Finish can attach the same error to every target.
            found.NoPlanType = FloorPlanType(doc) == null;
            // Targets are keyed ordinally by value plus level; dictionary order does not matter
            // because the list is sorted afterwards.
            var byKey = new Dictionary<string, ApartmentViewTarget>(StringComparer.Ordinal);
            // One level cache serves the whole scan, so each level id is resolved from the
            // document at most once.
            var levelCache = new Dictionary<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.Level>();
            foreach (Room room in Rooms(doc))
            {
                found.RoomCount++;
                // raw keeps the null-versus-empty distinction from RoomValue, while value is the
                // trimmed form used for grouping.
                string raw = RoomValue(room, found.IdParameter);
                string value = raw != null ? raw.Trim() : string.Empty;
                // Levels are looked up only for rooms with a non-blank value, since only those
                // become targets or book groups.
                Autodesk.Revit.DB.Level level = value.Length > 0 ? LevelOf(doc, room, levelCache) : null;
                bool placed = Placed(room);
                // The book receives every visible room, including rooms without the parameter or
                // with a blank value, before those rooms are skipped below.
                if (book != null) book.Put(ElementIds.Number(room.Id), Entry(raw, level, placed));
                // Rooms lacking the parameter count only in RoomCount; rooms with a blank value
                // also count in WithParameter. Example: 10 rooms, 8 having the parameter and 6
                // filled, gives RoomCount 10, WithParameter 8 and 6 rooms spread over targets.
                if (raw == null) continue;
                found.WithParameter++;
                if (value.Length == 0) continue;
                Autodesk.Revit.DB.ElementId levelId = level != null ? level.Id : null;
                // One value found on two levels produces two keys and thus two targets; rooms
                // without a level pass a null level id.
                string key = ApartmentViewTarget.KeyOf(value, levelId);
                ApartmentViewTarget target;
                if (!byKey.TryGetValue(key, out target))
                {
                    target = NewTarget(value, level);
                    byKey[key] = target;
                }
                // Placed rooms drive the outline and the area; unplaced ones go to NoArea so they
                // still appear in room numbers and diagnostics.
                if (placed) target.Rooms.Add(room);
                else target.NoArea.Add(room);
            }
            foreach (ApartmentViewTarget target in byKey.Values)
            {
                // Finish sorts the rooms, computes the area and attaches errors before the target
                // is exposed.
                Finish(target, found.NoPlanType);
                found.Targets.Add(target);
            }
            // Sorted by natural comparison of apartment values, then by level elevation.
            found.Targets.Sort(CompareTargets);
            // The view index is read after the targets are complete because ApplyMask needs both.
            found.Views = ViewIndex.Read(doc);
            ApplyMask(found, mask);
            return found;
        }

        private static ApartmentViewTarget NewTarget(string value, Autodesk.Revit.DB.Level level)
        {
            // Targets without a level get a placeholder name and an elevation of negative
            // infinity, which puts them before leveled targets of the same value in
            // CompareTargets.
            return new ApartmentViewTarget
            {
                Value = value,
                LevelId = level != null ? level.Id : null,
                LevelName = level != null ? level.Name : "(нет уровня)",
                LevelElevation = level != null ? level.Elevation : double.NegativeInfinity
            };
        }

        private static void Finish(ApartmentViewTarget target, bool noPlanType)
        {
            // Both lists are ordered by numeric element id, so room numbers and id lists keep a
            // stable order.
            target.Rooms.Sort((a, b) => ElementIds.Number(a.Id).CompareTo(ElementIds.Number(b.Id)));
            target.NoArea.Sort((a, b) => ElementIds.Number(a.Id).CompareTo(ElementIds.Number(b.Id)));
            // Revit reports room area in square feet, and 0.09290304 converts it to square metres.
            // Only placed rooms count: 538.2 sq ft gives 50.00042, rounded to 50.00.
            target.AreaSqM = Math.Round(target.Rooms.Sum(r => SafeArea(r)) * 0.09290304, 2);
            target.RoomNumbers.Clear();
            // The list is cleared before refilling; ids of placed rooms precede ids of unplaced
            // rooms.
            target.RoomNumbers.AddRange(target.Rooms.Concat(target.NoArea).Select(r => ElementIds.Number(r.Id)));
            if (noPlanType)
                target.Errors.Add("В проекте нет типа вида «План этажа»: создать план не из чего.");
            // The count in the message covers placed and unplaced rooms alike.
            if (target.LevelId == null)
                target.Errors.Add("У помещений нет уровня: " + (target.Rooms.Count + target.NoArea.Count) + ". Такие помещения в вид не идут.");
            if (target.NoArea.Count > 0)
            {
                string note = "Помещения без площади: " + target.NoArea.Count + " (не размещены или не окружены)";
                // With no placed room at all there is nothing to outline, so the note becomes an
                // error; otherwise it stays a note.
                if (target.Rooms.Count == 0) target.Errors.Add(note + ". Строить вид не по чему.");
                else target.Notes.Add(note + ". Контур построится без них.");
            }
        }

        /// <summary>Пустая книга помещений: помещение попадает в группу своей квартиры и этажа.</summary>
        public static RoomBook NewBook()
        {
            // Groups compare ordinally, matching the ordinal keys Find uses for targets.
            return new RoomBook(GroupOf, StringComparer.Ordinal);
        }

        private static string GroupOf(RoomBook.Entry entry)
        {
            // Rooms without the parameter or with a blank value belong to no group.
            if (!entry.HasParameter || entry.Key.Length == 0) return null;
            // Group text is the value, a bar and the numeric level id, or a dash without a level:
            // value "12" on level id 311 gives "12|311", and with no level "12|-".
            return entry.Key + "|" + (entry.Level > 0 ? entry.Level.ToString(CultureInfo.InvariantCulture) : "-");
        }

        private static RoomBook.Entry Entry(string value, Autodesk.Revit.DB.Level level, bool placed)
        {
            // Key holds the trimmed value, HasParameter records whether the parameter exists at
            // all, and Level is 0 when there is no level.
            return new RoomBook.Entry
            {
                Key = value != null ? value.Trim() : string.Empty,
                HasParameter = value != null,
                Level = level != null ? ElementIds.Number(level.Id) : 0,
                Placed = placed
            };
        }

        /// <summary>Запись книги для помещения по id; помещения нет или оно не видно - null.</summary>
        public static RoomBook.Entry Entry(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ElementId id,
                                           string idParameter, Func<Autodesk.Revit.DB.Element, bool> visible)
        {
            Room room;
            // Any failure while fetching the element gives null instead of an exception.
            try { room = doc != null && id != null ? doc.GetElement(id) as Room : null; }
            catch { return null; }
            try
            {
                // Deleted or invalid objects, non-room elements and rooms that the optional
                // predicate rejects all give null.
                if (room == null || !room.IsValidObject) return null;
                if (visible != null && !visible(room)) return null;
            }
            catch { return null; }
            string value = RoomValue(room, idParameter);
            // A fresh cache is used because only one room is resolved, and the level is read only
            // for a non-blank value, as in Find.
            Autodesk.Revit.DB.Level level = value != null && value.Trim().Length > 0
                ? LevelOf(doc, room, new Dictionary<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.Level>())
                : null;
            return Entry(value, level, Placed(room));
        }

        /// <summary>
        /// Квартира по заданным помещениям, без обхода всей модели. Помещений
        /// нет - null.
        /// </summary>
        public static ApartmentViewTarget Rebuild(Autodesk.Revit.DB.Document doc, string value,
                                                  Autodesk.Revit.DB.ElementId levelId, IEnumerable<Room> rooms,
                                                  bool noPlanType)
        {
            // An empty value or a missing room list gives null. A level id that is missing or does
            // not resolve to a Level leaves the target without a level.
            if (doc == null || string.IsNullOrEmpty(value) || rooms == null) return null;
            Autodesk.Revit.DB.Level level = null;
            try { level = levelId != null ? doc.GetElement(levelId) as Autodesk.Revit.DB.Level : null; }
            catch { level = null; }
            ApartmentViewTarget target = NewTarget(value, level);
            foreach (Room room in rooms)
            {
                // Null entries are skipped, and the target is dropped when no room remains.
                if (room == null) continue;
                if (Placed(room)) target.Rooms.Add(room);
                else target.NoArea.Add(room);
            }
            if (target.Rooms.Count + target.NoArea.Count == 0) return null;
            // noPlanType comes from the caller, since Rebuild does not look up plan types itself.
            Finish(target, noPlanType);
            return target;
        }

        /// <summary>Пересортировка квартир: по имени квартиры, затем по высоте уровня.</summary>
        public static void Sort(ApartmentViewsFound found)
        {
            if (found != null) found.Targets.Sort(CompareTargets);
        }

        /// <summary>
        /// Перечитывает планы; при верной маске заново разбирает и имена видов.
        /// </summary>
        public static void RereadViews(Autodesk.Revit.DB.Document doc, ApartmentViewsFound found, string mask, bool maskValid)
        {
            if (doc == null || found == null) return;
            // With an invalid mask only the plan index is refreshed; view names, links and mask
            // errors from the previous ApplyMask stay as they were.
            if (maskValid) Reread(doc, found, mask);
            else found.Views = ViewIndex.Read(doc);
        }

        /// <summary>Id планов, известных по последнему чтению.</summary>
        public static IEnumerable<Autodesk.Revit.DB.ElementId> KnownViews(ApartmentViewsFound found)
        {
            if (found == null || found.Views == null) return Enumerable.Empty<Autodesk.Revit.DB.ElementId>();
            // The ids come straight from the index read during the last Find, Reread or
            // RereadViews.
            IEnumerable<Autodesk.Revit.DB.ElementId> ids = found.Views.Ids;
            return ids;
        }

        /// <summary>Помещение размещено: у него есть положение и площадь больше нуля.</summary>
        private static bool Placed(Room room)
        {
            // Both a location and a positive area are required, and any exception counts as not
            // placed.
            try { return room.Location != null && room.Area > 0; }
            catch { return false; }
        }

        private static double SafeArea(Room room)
        {
            // Used by the area sum, so one unreadable room contributes zero instead of aborting
            // Finish.
            try { return room.Area; }
            catch { return 0; }
        }

        private static Autodesk.Revit.DB.Level LevelOf(Autodesk.Revit.DB.Document doc, Room room,
                                                       Dictionary<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.Level> cache)
        {
            Autodesk.Revit.DB.ElementId id;
            // Reading the level id can throw; that case and an invalid id both mean no level.
            try { id = room.LevelId; }
            catch { return null; }
            if (id == null || id == Autodesk.Revit.DB.ElementId.InvalidElementId) return null;
            Autodesk.Revit.DB.Level level;
            // A cached null is returned too, so an id that did not resolve to a Level is not
            // looked up again.
            if (cache.TryGetValue(id, out level)) return level;
            try { level = doc.GetElement(id) as Autodesk.Revit.DB.Level; }
            catch { level = null; }
            cache[id] = level;
            return level;
        }

        private static int CompareTargets(ApartmentViewTarget a, ApartmentViewTarget b)
        {
            // Apartment values compare naturally first; equal values fall back to elevation, so
            // one apartment's levels run from bottom to top.
            int c = NaturalCompare(a.Value, b.Value);
            return c != 0 ? c : a.LevelElevation.CompareTo(b.LevelElevation);
        }

        /// <summary>Сравнение с учетом чисел внутри: «2» идет до «10».</summary>
        public static int NaturalCompare(string a, string b)
        {
            // Null strings compare as empty.
            a = a ?? string.Empty;
            b = b ?? string.Empty;
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                // When both positions start a digit run, the whole runs are compared as numbers.
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int startA = i, startB = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are stripped, so "007" and "7" compare equal and the scan
                    // continues after both runs.
                    string da = a.Substring(startA, i - startA).TrimStart('0');
                    string db = b.Substring(startB, j - startB).TrimStart('0');
                    // Without leading zeros a longer run is the larger number, so lengths decide
                    // first: "2" against "10" is length 1 against 2, so "2" comes first. Comparing
                    // lengths needs no parsing and so no overflow on long runs.
                    if (da.Length != db.Length) return da.Length.CompareTo(db.Length);
                    // Runs of equal length compare digit by digit, which matches numeric order.
                    int cmp = string.CompareOrdinal(da, db);
                    if (cmp != 0) return cmp;
                    continue;
                }
                // Other characters compare one at a time, ignoring case under the current culture.
                int c = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                if (c != 0) return c;
                i++;
                j++;
            }
            // Once one string is exhausted, the one with more characters left sorts later: "A1"
            // against "A1b" leaves 0 against 1, so "A1" comes first.
            return (a.Length - i).CompareTo(b.Length - j);
        }

        // --- маска имени вида ------------------------------------------------

        /// <summary>
        /// Имена видов квартир по маске и разбор: каждой квартире ищется её план
        /// (по метке, иначе по совпавшему имени), повторы имён и имена, занятые
        /// чужими планами, попадают в ошибки и заметки квартиры.
        /// </summary>
        public static void ApplyMask(ApartmentViewsFound found, string mask)
        {
            if (found == null) return;
            foreach (ApartmentViewTarget target in found.Targets)
            {
                // Every target is reset first, so ApplyMask can run again with a new mask or a new
                // view index without stale results.
                target.MaskErrors.Clear();
                target.MaskNotes.Clear();
                // The mask is filled from the apartment value and, for other parameters, from the
                // first non-blank value among the apartment's rooms.
                target.ViewName = ViewNameMask.Build(mask, target.Value,
                    parameter => FirstValue(target, parameter));
                // View and Adopt are cleared here and set again only for targets with a level, by
                // LinkView and CheckName.
                target.View = null;
                target.Adopt = false;
            }
            // Only targets with a level take part in the checks below; level-less targets keep
            // their built name but never get a linked view or mask errors.
            List<ApartmentViewTarget> placed = found.Targets.Where(t => t.LevelId != null).ToList();
            // Одна квартира на нескольких этажах с одинаковым именем вида:
            // к имени добавляется уровень.
            foreach (IGrouping<string, ApartmentViewTarget> group in placed
                .GroupBy(t => t.Value, StringComparer.Ordinal))
            {
                // A suffix is added only when one apartment value spans two or more levels and at
                // least two of those levels produce the same name, ignoring case. For example,
                // apartment "5" on levels L1 and L2, both named "Apt 5", becomes roughly "Apt 5
                // (L1)" and "Apt 5 (L2)", with the level name passed through ViewNameMask.Safe.
                var levels = group.ToList();
                if (levels.Count < 2) continue;
                foreach (IGrouping<string, ApartmentViewTarget> repeated in levels
                    .GroupBy(t => t.ViewName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase))
                {
                    if (repeated.Count() < 2) continue;
                    foreach (ApartmentViewTarget target in repeated)
                        target.ViewName = (target.ViewName + " (" + ViewNameMask.Safe(target.LevelName) + ")").Trim();
                }
            }
            // After suffixing, a name still shared by two or more targets is an error on each of
            // them; an empty name is skipped here because it gets its own error below.
            foreach (IGrouping<string, ApartmentViewTarget> group in placed
                .GroupBy(t => t.ViewName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase))
            {
                var sharing = group.ToList();
                if (sharing.Count < 2 || group.Key.Length == 0) continue;
                foreach (ApartmentViewTarget target in sharing)
                {
                    // The message names just one other sharer: the first one in group order that
                    // is not this target.
                    ApartmentViewTarget other = sharing.First(t => !ReferenceEquals(t, target));
                    target.MaskErrors.Add("Имя «" + target.ViewName + "» получается и у квартиры «" + other.Value +
                                          "». Добавьте в маску {Apartment} или другой параметр.");
                }
            }
            // owners maps a plan id to the target that links it. It is filled for all targets
            // before any CheckName call, so every check sees every linked plan.
            var owners = new Dictionary<Autodesk.Revit.DB.ElementId, ApartmentViewTarget>();
            foreach (ApartmentViewTarget target in placed)
            {
                LinkView(found, target);
                // If two targets link the same plan, the later one in sort order overwrites the
                // map entry.
                if (target.View != null) owners[target.View.Id] = target;
            }
            foreach (ApartmentViewTarget target in placed)
            {
                // Blank names get an error instead of a clash check.
                if (string.IsNullOrWhiteSpace(target.ViewName))
                    target.MaskErrors.Add("Имя вида пустое: у помещений не заполнены параметры маски.");
                else CheckName(found, target, owners);
            }
        }

        /// <summary>Перечитывает планы и заново разбирает имена видов по маске.</summary>
        public static void Reread(Autodesk.Revit.DB.Document doc, ApartmentViewsFound found, string mask)
        {
            if (doc == null || found == null) return;
            // The index is always rebuilt before the mask is applied, unlike ApplyMask alone,
            // which uses the index already stored.
            found.Views = ViewIndex.Read(doc);
            ApplyMask(found, mask);
        }

        private static string FirstValue(ApartmentViewTarget target, string parameter)
        {
            // Placed rooms are consulted before unplaced ones; the first non-blank value wins,
            // trimmed, and no match gives empty text.
            foreach (Room room in target.Rooms.Concat(target.NoArea))
            {
                string value = RoomValue(room, parameter);
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return string.Empty;
        }

        private static void LinkView(ApartmentViewsFound found, ApartmentViewTarget target)
        {
            ViewIndex views = found.Views;
            // Level-less targets and a missing index link nothing.
            if (views == null || target.LevelId == null) return;
            // ViewIndex.Linked returns the plans it associates with this parameter, value and
            // level.
            List<Autodesk.Revit.DB.ViewPlan> linked = views.Linked(found.IdParameter, target.Value, target.LevelId);
            if (linked.Count == 0) return;
            // Among several linked plans the one already carrying the target name is preferred,
            // otherwise the first returned; the rest are left alone and listed in a note.
            Autodesk.Revit.DB.ViewPlan view = linked.FirstOrDefault(v => SameName(v.Name, target.ViewName)) ?? linked[0];
            target.View = view;
            if (linked.Count > 1)
                target.MaskNotes.Add("Видов этой квартиры: " + linked.Count + " (" +
                                     string.Join(", ", linked.Select(v => "«" + v.Name + "»")) +
                                     "). Обновляется «" + view.Name + "», остальные не трогаются.");
        }

        private static void CheckName(ApartmentViewsFound found, ApartmentViewTarget target,
                                      Dictionary<Autodesk.Revit.DB.ElementId, ApartmentViewTarget> owners)
        {
            // Looks for another plan with the target name that will stay on that name; the first
            // such plan is the clash.
            ViewIndex views = found.Views;
            if (views == null) return;
            Autodesk.Revit.DB.ViewPlan clash = null;
            foreach (Autodesk.Revit.DB.ViewPlan view in views.Named(target.ViewName))
            {
                // The target's own plan is not a clash.
                if (target.View != null && view.Id == target.View.Id) continue;
                ApartmentViewTarget owner;
                // A plan linked to another target whose planned name differs will be renamed away
                // during Apply, so it does not block this name.
                if (owners.TryGetValue(view.Id, out owner) && !SameName(owner.ViewName, view.Name)) continue;
                clash = view;
                break;
            }
            if (clash == null) return;
            // A target with no linked plan can adopt the clashing plan or fails below. With a plan
            // already linked, a clash only means the rename will not happen, so it becomes a note
            // and not an error.
            if (target.View == null)
            {
                // Имя занято планом без своей квартиры: если он не помечен другой
                // квартирой и стоит на том же уровне, план берётся в работу.
                ViewMark.Data mark = views.MarkOf(clash);
                if ((mark == null || string.Equals(mark.Value, target.Value, StringComparison.Ordinal))
                    && SameLevel(clash, target.LevelId))
                {
                    // The adopted plan is registered in owners, so later checks treat it as
                    // belonging to this target; Adopt records that the plan was taken by name
                    // rather than through LinkView.
                    target.View = clash;
                    target.Adopt = true;
                    owners[clash.Id] = target;
                    return;
                }
                // Any other clash blocks creation for a target without a plan and is recorded as
                // an error.
                target.MaskErrors.Add("Имя «" + target.ViewName + "» уже занято планом «" + clash.Name + "»" + LevelTail(clash) + ". Измените маску или переименуйте тот план.");
            }
            else
                target.MaskNotes.Add("Имя «" + target.ViewName + "» уже занято другим планом" + LevelTail(clash) + ": вид останется с именем «" + target.View.Name + "».");
        }

        private static string LevelTail(Autodesk.Revit.DB.ViewPlan view)
        {
            try
            {
                // GenLevel is the plan's associated level; if reading it throws, the level part of
                // the message is dropped.
                Autodesk.Revit.DB.Level level = view.GenLevel;
                return level != null ? " уровня «" + level.Name + "»" : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool SameLevel(Autodesk.Revit.DB.ViewPlan view, Autodesk.Revit.DB.ElementId levelId)
        {
            try
            {
                Autodesk.Revit.DB.Level level = view.GenLevel;
                // A plan without a level, or one whose level cannot be read, never counts as the
                // same level.
                return level != null && level.Id == levelId;
            }
            catch
            {
                return false;
            }
        }

        private static bool SameName(string a, string b)
        {
            // Names match after trimming and ignoring case, the same way the clash grouping and
            // the name book compare names.
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.CurrentCultureIgnoreCase);
        }

        // --- создание и обновление планов квартир -----------------------------

        private sealed class Work
        {
            /// <summary>
            /// The apartment being processed; its View is the plan linked during ApplyMask, if any.
            /// </summary>
            public ApartmentViewTarget Target;
            /// <summary>
            /// Outline built before the transaction; SetCrop tries its candidates.
            /// </summary>
            public OutlineResult Outline;
            /// <summary>
            /// The plan being updated or created; it stays null when creation failed, which keeps
            /// the item out of FinishView.
            /// </summary>
            public Autodesk.Revit.DB.ViewPlan View;
            /// <summary>
            /// True only after CreateView has committed its subtransaction.
            /// </summary>
            public bool Created;
            /// <summary>
            /// The plan's name before ReleaseNames gave it a temporary one. Null means no temporary
            /// name was set; it is cleared after FinishView commits, so nothing restores it later.
            /// </summary>
            public string OriginalName;
            /// <summary>
            /// Notes are copied onto the target only after the whole transaction commits.
            /// </summary>
            public readonly List<string> Notes = new List<string>();
            /// <summary>
            /// Set when the plan could not be created or updated, and reported as an error after
            /// commit.
            /// </summary>
            public string Failure;
        }

        /// <summary>
        /// Имена планов этажа без учета регистра и их владельцы; книга ведётся
        /// по ходу переименований внутри транзакции.
        /// </summary>
        private sealed class NameBook
        {
            /// <summary>
            /// Maps a name to a plan id, comparing names while ignoring case under the current
            /// culture.
            /// </summary>
            private readonly Dictionary<string, Autodesk.Revit.DB.ElementId> _owners =
                new Dictionary<string, Autodesk.Revit.DB.ElementId>(StringComparer.CurrentCultureIgnoreCase);

            public static NameBook Read(Autodesk.Revit.DB.Document doc)
            {
                var book = new NameBook();
                foreach (Autodesk.Revit.DB.ViewPlan v in FloorPlans(doc))
                {
                    string name = v.Name ?? string.Empty;
                    // When several plans share a name ignoring case, the first one the collector
                    // returns is recorded as the owner.
                    if (!book._owners.ContainsKey(name)) book._owners[name] = v.Id;
                }
                return book;
            }

            public bool TakenByOther(string name, Autodesk.Revit.DB.ElementId self)
            {
                Autodesk.Revit.DB.ElementId owner;
                // The queried name is trimmed before the lookup; an unknown name is free.
                if (!_owners.TryGetValue((name ?? string.Empty).Trim(), out owner)) return false;
                // With no self id any owner counts as another plan, which is how CreateView checks
                // names for plans that do not exist yet.
                return self == null || !owner.Equals(self);
            }

            public void Move(string from, string to, Autodesk.Revit.DB.ElementId id)
            {
                // The old name is released only if this plan owns it, then the new name is
                // claimed; an empty new name only releases.
                Forget(from, id);
                if (!string.IsNullOrEmpty(to)) _owners[to] = id;
            }

            public void Forget(string name, Autodesk.Revit.DB.ElementId id)
            {
                Autodesk.Revit.DB.ElementId owner;
                // The entry is removed only when the recorded owner is this plan, so forgetting a
                // name never frees one held by another plan.
                if (!string.IsNullOrEmpty(name) && _owners.TryGetValue(name, out owner) && owner.Equals(id))
                    _owners.Remove(name);
            }
        }

        /// <summary>Планы этажей модели, без шаблонов.</summary>
        internal static IEnumerable<Autodesk.Revit.DB.ViewPlan> FloorPlans(Autodesk.Revit.DB.Document doc)
        {
            // Template plans and views other than floor plans are excluded; these are the plans
            // whose names the book tracks.
            return new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.ViewPlan))
                .Cast<Autodesk.Revit.DB.ViewPlan>()
                .Where(v => !v.IsTemplate && v.ViewType == Autodesk.Revit.DB.ViewType.FloorPlan);
        }

        /// <summary>
        /// Создание и обновление планов одной транзакцией; каждая квартира
        /// настраивается в своей подтранзакции, так что сбой одной не отменяет
        /// остальные.
        /// </summary>
        public static ApartmentViewsReport Apply(Autodesk.Revit.DB.Document doc, IList<ApartmentViewTarget> targets,
                                                 ApartmentViewsRun run)
        {
            var report = new ApartmentViewsReport();
            // When there is nothing to do, an empty report is returned without opening a
            // transaction.
            if (doc == null || targets == null || targets.Count == 0) return report;
            // The plan type is resolved once for all targets.
            Autodesk.Revit.DB.ViewFamilyType planType = FloorPlanType(doc);
            var work = new List<Work>();
            foreach (ApartmentViewTarget target in targets)
            {
                // Blocked targets, targets without a level or without placed rooms, and runs
                // without a plan type count as skipped rather than failed.
                if (target.Blocked || target.LevelId == null || target.Rooms.Count == 0 || planType == null)
                {
                    report.Skipped++;
                    continue;
                }
                // The worksharing status of the linked plan is checked before any change, so a
                // plan held elsewhere fails early.
                string busy = Busy(doc, target.View);
                if (busy != null)
                {
                    target.Errors.Add(busy);
                    report.Failures.Add(Title(target) + ": " + busy);
                    continue;
                }
                OutlineResult outline;
                // Outlines are built outside the transaction; an exception or an Error on the
                // result drops only that target.
                try { outline = ApartmentOutline.Build(doc, target.Rooms, run.OffsetMm); }
                catch (Exception ex)
                {
                    string reason = "Контур квартиры не построился: " + RevitErrors.Explain(ex);
                    target.Errors.Add(reason);
                    report.Failures.Add(Title(target) + ": " + reason);
                    continue;
                }
                // Outline notes are attached even when the outline then reports an error.
                target.Notes.AddRange(outline.Notes);
                if (outline.Error != null)
                {
                    target.Errors.Add(outline.Error);
                    report.Failures.Add(Title(target) + ": " + outline.Error);
                    continue;
                }
                work.Add(new Work { Target = target, Outline = outline });
            }
            // With no workable target, no transaction is opened at all.
            if (work.Count == 0) return report;
            // The name book is read before the transaction and is then kept current by every
            // rename inside it.
            NameBook names = NameBook.Read(doc);
            using (Autodesk.Revit.DB.Transaction tr = ApiContext.Begin(doc, TransactionName))
            {
                try
                {
                    // Names are released first, so creating plans and renaming existing ones do
                    // not collide with names that are about to move.
                    ReleaseNames(work, names);
                    // Plans are created only for targets without a linked plan; CreateView sets
                    // item.View on success.
                    foreach (Work item in work.Where(w => w.Target.View == null))
                        CreateView(doc, planType, item, run, names);
                    // One regeneration runs after all creations and before FinishView sets the
                    // crops.
                    if (work.Any(w => w.Created)) doc.Regenerate();
                    // Created and existing plans are both finished; items whose creation failed
                    // have no View and are skipped.
                    foreach (Work item in work.Where(w => w.View != null))
                        FinishView(doc, item, run, names);
                }
                catch (Exception ex)
                {
                    // An exception that escapes the per-item subtransactions undoes the whole
                    // transaction; report counts stay zero and the targets are not updated.
                    try { tr.RollBack(); } catch { }
                    report.RolledBack = "Виды не созданы: " + RevitErrors.Explain(ex);
                    return report;
                }
                string warning;
                // A failed commit is reported with the warning text from ApiContext.Commit, and
                // the targets are not updated.
                if (!ApiContext.Commit(tr, out warning))
                {
                    report.RolledBack = ApiContext.RolledBack("Revit отменил создание видов, модель не изменена.", warning);
                    return report;
                }
            }
            // Results go onto the targets only after a successful commit, so targets change only
            // when the model changes are kept.
            foreach (Work item in work)
            {
                ApartmentViewTarget target = item.Target;
                if (item.Failure != null)
                {
                    target.Errors.Add(item.Failure);
                    report.Failures.Add(Title(target) + ": " + item.Failure);
                    continue;
                }
                if (item.View == null) continue;
                target.View = item.View;
                target.Adopt = false;
                // A created plan whose finishing failed still counts as created; its failure
                // appears only as a note.
                target.State = item.Created ? ViewState.Created : ViewState.Updated;
                target.Notes.AddRange(item.Notes);
                if (item.Created) report.Created++;
                else report.Updated++;
            }
            // Notes counts every note across all targets passed in, not only the processed ones.
            report.Notes = targets.Sum(x => x.AllNotes.Count());
            return report;
        }

        private static string Busy(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View view)
        {
            // Only workshared documents with an existing plan are checked; otherwise nothing
            // blocks.
            if (doc == null || view == null || !doc.IsWorkshared) return null;
            try
            {
                string owner;
                // A plan checked out by another user cannot be edited, so the target fails with
                // that user's name.
                if (Autodesk.Revit.DB.WorksharingUtils.GetCheckoutStatus(doc, view.Id, out owner)
                    == Autodesk.Revit.DB.CheckoutStatus.OwnedByOtherUser)
                    return "Вид «" + view.Name + "» занят пользователем «" + owner +
                        "». Попросите освободить вид и повторите.";
                Autodesk.Revit.DB.ModelUpdatesStatus updates =
                    Autodesk.Revit.DB.WorksharingUtils.GetModelUpdatesStatus(doc, view.Id);
                // A plan that was changed or deleted in the central model must be reloaded locally
                // first.
                if (updates == Autodesk.Revit.DB.ModelUpdatesStatus.DeletedInCentral
                    || updates == Autodesk.Revit.DB.ModelUpdatesStatus.UpdatedInCentral)
                    return "Вид «" + view.Name + "» изменён в центральной модели. Получите изменения " +
                        "(синхронизация или «Обновить до последней версии») и повторите.";
            }
            catch
            {
                // статус не прочитался - попытка продолжится как есть
            }
            return null;
        }

        private static string Title(ApartmentViewTarget target)
        {
            // Prefix for report lines: the apartment value and the level name.
            return "Квартира «" + target.Value + "», " + target.LevelName;
        }

        /// <summary>
        /// Перед переименованием планы получают временные имена, чтобы обмен
        /// именами между планами одного прогона не упирался в дубли. Временное
        /// имя получают только планы, чьё новое имя свободно или занято планом
        /// этого же прогона.
        /// </summary>
        private static void ReleaseNames(List<Work> work, NameBook names)
        {
            // The last eight digits of the current tick count form a stamp; together with a
            // running counter they give temporary names such as "RX" + stamp + "1" that differ
            // within one run.
            string stamp = DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture);
            stamp = stamp.Substring(Math.Max(0, stamp.Length - 8));
            int n = 0;
            foreach (Work item in work)
            {
                Autodesk.Revit.DB.ViewPlan view = item.Target.View;
                if (view == null) continue;
                // item.View is set here for every item with a linked plan, including plans that
                // keep their name.
                item.View = view;
                string oldName = view.Name ?? string.Empty;
                // Plans already carrying the wanted name need no temporary name.
                if (SameName(oldName, item.Target.ViewName)) continue;
                // If the wanted name belongs to a plan outside this run, or to a run plan that
                // keeps it, the plan is left as is and FinishView will not rename it. Swap
                // example: plan A "Apt 1" wants "Apt 2" and plan B "Apt 2" wants "Apt 1"; B is
                // leaving "Apt 2", so A gets a temporary name, then "Apt 1" is free and B gets one
                // too.
                if (names.TakenByOther(item.Target.ViewName, view.Id) && !OwnedByRun(work, item.Target.ViewName)) continue;
                string temp = "RX" + stamp + (++n).ToString(CultureInfo.InvariantCulture);
                view.Name = temp;
                // The book moves the plan from its old name to the temporary one, freeing the old
                // name for others in the run.
                names.Move(oldName, temp, view.Id);
                item.OriginalName = oldName;
            }
        }

        /// <summary>
        /// Имя занято планом этого же прогона, который сам уходит на другое имя.
        /// </summary>
        private static bool OwnedByRun(List<Work> work, string name)
        {
            foreach (Work item in work)
            {
                Autodesk.Revit.DB.ViewPlan view = item.Target.View;
                // Current plan names are used, so plans already given temporary names earlier in
                // ReleaseNames no longer hold their old names here.
                if (view != null && SameName(view.Name, name) && !SameName(item.Target.ViewName, name)) return true;
            }
            return false;
        }

        private static void CreateView(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ViewFamilyType planType, Work item,
                                       ApartmentViewsRun run, NameBook names)
        {
            ApartmentViewTarget target = item.Target;
            // The new plan has no id yet, so any recorded owner of the name blocks it, and no
            // subtransaction is opened in that case.
            if (names.TakenByOther(target.ViewName, null))
            {
                item.Failure = "Имя «" + target.ViewName + "» уже занято другим планом этажа. Измените маску или переименуйте тот план.";
                return;
            }
            using (var sub = new Autodesk.Revit.DB.SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    // The plan is created on the apartment level with the chosen floor-plan type
                    // and named at once.
                    Autodesk.Revit.DB.ViewPlan view = Autodesk.Revit.DB.ViewPlan.Create(doc, planType.Id, target.LevelId);
                    view.Name = target.ViewName;
                    // Scale is set directly only when the run does not leave it to the template; a
                    // failure becomes a note and does not abort.
                    if (!run.ScaleByTemplate)
                    {
                        try { view.Scale = run.Scale; }
                        catch (Exception ex) { item.Notes.Add("Масштаб не задан: " + RevitErrors.Explain(ex)); }
                    }
                    ApplyTemplate(view, run, item);
                    Mark(view, run, target, item);
                    // The commit comes before the item is marked created, so an exception anywhere
                    // above leaves Created false and View null.
                    sub.Commit();
                    item.View = view;
                    item.Created = true;
                    // The book records the new name only after the commit.
                    names.Move(null, target.ViewName, view.Id);
                }
                catch (Exception ex)
                {
                    // Rolling back the subtransaction also removes the plan created in it.
                    try { sub.RollBack(); } catch { }
                    item.Failure = "План не создан: " + RevitErrors.Explain(ex);
                }
            }
        }

        private static void FinishView(Autodesk.Revit.DB.Document doc, Work item, ApartmentViewsRun run, NameBook names)
        {
            ApartmentViewTarget target = item.Target;
            Autodesk.Revit.DB.ViewPlan view = item.View;
            using (var sub = new Autodesk.Revit.DB.SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    // Created plans were already named, given their template and marked in
                    // CreateView; existing plans get those steps here.
                    if (!item.Created)
                    {
                        // Новое имя ставится только плану, получившему временное.
                        if (item.OriginalName != null) SetName(view, target.ViewName, item, names);
                        ApplyTemplate(view, run, item);
                        Mark(view, run, target, item);
                    }
                    // Every plan is cropped; SetCrop returns a note on partial success or failure
                    // instead of throwing.
                    string cropNote = SetCrop(view, item.Outline);
                    if (cropNote != null) item.Notes.Add(cropNote);
                    try { view.CropBoxVisible = run.ShowCropBox; }
                    catch (Exception ex) { item.Notes.Add("Рамка подрезки не переключилась: " + RevitErrors.Explain(ex)); }
                    sub.Commit();
                    // Cleared on success, so no later restore can undo the committed name.
                    item.OriginalName = null;
                }
                catch (Exception ex)
                {
                    try { sub.RollBack(); } catch { }
                    // Откат отменил переименование: книга забывает новое имя,
                    // плану возвращается прежнее.
                    names.Forget(target.ViewName, view.Id);
                    // RestoreName does nothing for plans that never got a temporary name.
                    RestoreName(view, item, names);
                    // A created plan is left in place unconfigured and only noted; for an existing
                    // plan the same failure marks the item as failed.
                    if (item.Created) item.Notes.Add("Вид создан, но не настроен: " + RevitErrors.Explain(ex));
                    else item.Failure = "Вид не обновлён: " + RevitErrors.Explain(ex);
                }
            }
        }

        private static void Mark(Autodesk.Revit.DB.ViewPlan view, ApartmentViewsRun run, ApartmentViewTarget target,
                                 Work item)
        {
            // A false result from ViewMark.Set only adds a note, because CheckName can still adopt
            // the plan by its name on a later run.
            if (!ViewMark.Set(view, run.IdParameter, target.Value, target.LevelName))
                item.Notes.Add("Вид не помечен как вид квартиры: повторный запуск найдёт его по имени.");
        }

        private static void SetName(Autodesk.Revit.DB.ViewPlan view, string name, Work item, NameBook names)
        {
            // Имя занято чужим планом: план возвращается к прежнему имени.
            if (names.TakenByOther(name, view.Id))
            {
                RestoreName(view, item, names);
                item.Notes.Add("Имя «" + name + "» занято другим планом: вид остался с прежним именем.");
                return;
            }
            try
            {
                // The book is updated only after Revit has accepted the new name.
                string oldName = view.Name;
                view.Name = name;
                names.Move(oldName, name, view.Id);
            }
            catch (Exception ex)
            {
                // A rejected rename returns the plan from its temporary name to the original one.
                RestoreName(view, item, names);
                item.Notes.Add("Имя не сменилось: " + RevitErrors.Explain(ex));
            }
        }

        private static void RestoreName(Autodesk.Revit.DB.ViewPlan view, Work item, NameBook names)
        {
            // Only plans that were given a temporary name have anything to restore.
            if (item.OriginalName == null) return;
            try
            {
                string oldName = view.Name;
                // A plan already back on its original name needs nothing more.
                if (SameName(oldName, item.OriginalName)) return;
                view.Name = item.OriginalName;
                names.Move(oldName, item.OriginalName, view.Id);
            }
            catch
            {
                // If even the original name cannot be set, the plan keeps its temporary name and a
                // note asks for a manual rename.
                item.Notes.Add("Вид остался с временным именем «" + view.Name + "»: переименуйте его вручную.");
            }
        }

        private static void ApplyTemplate(Autodesk.Revit.DB.ViewPlan view, ApartmentViewsRun run, Work item)
        {
            // With no template chosen or an invalid id, no template is applied.
            if (run.TemplateId == null || run.TemplateId == Autodesk.Revit.DB.ElementId.InvalidElementId) return;
            // A template that is already assigned is left unchanged.
            if (view.ViewTemplateId == run.TemplateId) return;
            try
            {
                // A template that does not fit the view becomes a note, and the view stays without
                // it.
                if (!view.IsValidViewTemplate(run.TemplateId))
                {
                    item.Notes.Add("Шаблон «" + run.TemplateName + "» к этому виду не подходит.");
                    return;
                }
                view.ViewTemplateId = run.TemplateId;
            }
            catch (Exception ex)
            {
                item.Notes.Add("Шаблон «" + run.TemplateName + "» не назначен: " + RevitErrors.Explain(ex));
            }
        }

        /// <summary>
        /// Подрезка по контуру квартиры: кандидаты контура пробуются по порядку;
        /// если Revit не принял ни один, бокс подрезки ставится по прямоугольнику.
        /// </summary>
        private static string SetCrop(Autodesk.Revit.DB.ViewPlan view, OutlineResult outline)
        {
            // Cropping must be active before a shape or a box takes effect; if it cannot be
            // switched on, nothing else is tried.
            try { view.CropBoxActive = true; }
            catch (Exception ex)
            {
                return "Подрезка вида не включилась: " + RevitErrors.Explain(ex);
            }
            Autodesk.Revit.DB.ViewCropRegionShapeManager shape = null;
            // If the shape manager cannot be read, only the rectangle fallback is tried.
            try { shape = view.GetCropRegionShapeManager(); }
            catch { }
            if (shape != null && shape.CanHaveShape)
            {
                // Candidates are tried in the order the outline built them; the first one Revit
                // both validates and accepts wins, and its note, which may be null, is returned.
                foreach (OutlineCandidate candidate in outline.Candidates)
                {
                    try
                    {
                        if (!shape.IsCropRegionShapeValid(candidate.Loop)) continue;
                        shape.SetCropShape(candidate.Loop);
                        return candidate.Note;
                    }
                    catch
                    {
                        // Контур не встал - пробуем следующий кандидат.
                    }
                }
            }
            // The fallback uses the last rectangular candidate; any shape set earlier is removed
            // so that the plain crop box takes effect.
            OutlineCandidate rect = outline.Candidates.LastOrDefault(c => c.IsRectangle);
            if (rect != null)
            {
                try
                {
                    if (shape != null && shape.ShapeSet) shape.RemoveCropRegionShape();
                    view.CropBox = BoxInView(view, rect.Points);
                    // A rectangle without its own note reports that the apartment outline could
                    // not be built.
                    return rect.Note ?? "Подрезка по габаритам квартиры: контур квартиры не построился.";
                }
                catch
                {
                    // прямоугольник тоже не встал.
                }
            }
            return "Подрезка не встала: Revit не принял ни контур квартиры, ни прямоугольник. Подрежьте вид вручную.";
        }

        private static Autodesk.Revit.DB.BoundingBoxXYZ BoxInView(Autodesk.Revit.DB.View view, IList<Autodesk.Revit.DB.XYZ> points)
        {
            // The current crop box supplies the frame and the Z range.
            Autodesk.Revit.DB.BoundingBoxXYZ current = view.CropBox;
            // Points are taken into the crop box's local frame through the inverse transform, so
            // the extremes are measured along the box axes. With an identity transform, points
            // (0,0), (10,0) and (10,5) give min (0,0) and max (10,5).
            Autodesk.Revit.DB.Transform inverse = current.Transform.Inverse;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (Autodesk.Revit.DB.XYZ point in points)
            {
                Autodesk.Revit.DB.XYZ local = inverse.OfPoint(point);
                minX = Math.Min(minX, local.X);
                minY = Math.Min(minY, local.Y);
                maxX = Math.Max(maxX, local.X);
                maxY = Math.Max(maxY, local.Y);
            }
            // Only X and Y change; the depth of the existing crop box is kept.
            return new Autodesk.Revit.DB.BoundingBoxXYZ
            {
                Min = new Autodesk.Revit.DB.XYZ(minX, minY, current.Min.Z),
                Max = new Autodesk.Revit.DB.XYZ(maxX, maxY, current.Max.Z)
            };
        }

        /// <summary>Id помещений квартиры через «;»: для экземпляра вида в спецификации.</summary>
        public static string RoomIds(ApartmentViewTarget target)
        {
            // Ids of placed rooms come first, then unplaced ones, each list in its current order,
            // joined with semicolons and no trailing separator.
            return string.Join(";", target.Rooms.Concat(target.NoArea).Select(r => ElementIds.Text(r.Id)));
        }
    }
}
