/*
 * Removes content from a Revit document in a fixed order set by CleanupSettings: RVT links, then
 * linked DWG imports, then unplaced rooms, then views and sheets, and last the unused-element
 * purge. Each step opens its own transaction or transactions through ApiContext.Begin and checks
 * ApiContext.Commit. A rolled-back step is logged and ends only that step, so later steps still
 * run on the unchanged model. Progress and results go to the optional log callback, and a null log
 * silences every message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using AlraDex.Core;
using AlraDex.ModelExport.Models;
using App;

namespace AlraDex.ModelExport.Services
{
    public static class CleanupService
    {
        /// <summary>
        /// Identifies the performance adviser rule that PurgeUnused runs; when the adviser does not
        /// list this id, the purge step is skipped.
        /// </summary>
        private static readonly Guid PurgeRuleGuid = new Guid("e8c63650-70b7-435a-9010-ec97660c1bda");

        /// <summary>
        /// A null document or settings does nothing. skipRvtLinks overrides DeleteRvtLinks, and
        /// keepViewNames is used only by the view cleanup.
        /// </summary>
        public static void Run(Document doc, CleanupSettings s, ICollection<string> keepViewNames, Action<string> log, bool skipRvtLinks = false)
        {
            if (doc == null || s == null) return;

            if (s.DeleteRvtLinks && !skipRvtLinks) DeleteRvtLinks(doc, log);
            if (s.DeleteDwgLinks) DeleteDwgLinks(doc, log);
            if (s.DeleteUnplacedRooms) DeleteUnplacedRooms(doc, log);
            // The view cleanup runs only when at least one view group parses from the settings or
            // a sheet option is on.
            if (ViewTypes.ParseKeys(s.DeleteViewGroups).Count > 0 || s.DeleteAllSheets || s.DeleteEmptySheets)
                CleanupViews(doc, s, keepViewNames, log);
            if (s.PurgeUnused) PurgeUnused(doc, log);
        }

        /// <summary>
        /// Deletes each top-level link type in its own transaction, so one type that Revit refuses
        /// does not roll back the others. The return value is the number of top-level link types
        /// still in the model, not the number removed: with 3 types of which 2 go, it returns 1.
        /// </summary>
        public static int DeleteRvtLinks(Document doc, Action<string> log)
        {
            var types = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType))
                .Cast<RevitLinkType>().Where(t => !t.IsNestedLink).Select(t => t.Id).ToList();
            if (types.Count == 0) return 0;

            int removed = 0;
            string lastError = null;
            foreach (var typeId in types)
            {
                using (var tx = ApiContext.Begin(doc, "AlraDex: удаление RVT-связи"))
                {
                    var ids = new List<ElementId>();
                    // Instances are collected again for every type, inside that type's
                    // transaction.
                    foreach (Element inst in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<Element>())
                        if (inst.GetTypeId() == typeId) ids.Add(inst.Id);
                    // экземпляры первыми, затем тип
                    ids.Add(typeId);

                    string failure = null;
                    foreach (var id in ids)
                    {
                        // Skips ids that are already gone, such as elements removed by an earlier
                        // delete.
                        if (doc.GetElement(id) == null) continue;
                        // Only the first exception text is kept, and the loop goes on with the
                        // remaining ids.
                        try { doc.Delete(id); }
                        catch (Exception ex) { if (failure == null) failure = RevitErrors.Explain(ex); }
                    }

                    string error;
                    if (ApiContext.Commit(tx, out error))
                    {
                        // A successful commit counts only if the type is really gone afterwards;
                        // otherwise the kept failure text, or a generic note, becomes the reported
                        // reason.
                        if (doc.GetElement(typeId) == null) removed++;
                        else if (lastError == null) lastError = failure ?? "связь осталась в модели";
                    }
                    else if (lastError == null) lastError = error;
                }
            }

            if (log != null) log("  очистка: удалено RVT-связей " + removed + " из " + types.Count);
            if (removed < types.Count && log != null)
                log("  " + ApiContext.RolledBack("Часть RVT-связей удалить не удалось.", lastError));
            // Recounts after all transactions, so the result reflects the committed state.
            return new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType))
                .Cast<RevitLinkType>().Count(t => !t.IsNestedLink);
        }

        /// <summary>
        /// Deletes all linked imports in one transaction, instances first and then their types, and
        /// reports success by counting surviving instances. With 4 links of which 1 survives, the
        /// log reads 3 of 4 with 1 failed, plus the first error text if there was one.
        /// </summary>
        private static void DeleteDwgLinks(Document doc, Action<string> log)
        {
            var links = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance))
                .Cast<ImportInstance>().Where(i => i.IsLinked).ToList();
            if (links.Count == 0) return;

            var instanceIds = links.Select(i => i.Id).ToList();
            // Several instances can share a type, so this list may repeat ids; after the first
            // delete, the GetElement check skips the repeats.
            var importIds = links.Select(i => i.GetTypeId()).ToList();

            string failure = null;
            using (var tx = ApiContext.Begin(doc, "AlraDex: удаление DWG-связей"))
            {
                // Invalid type ids are filtered out so that only real import types are deleted.
                foreach (var id in instanceIds.Concat(importIds.Where(id => id != null && id != ElementId.InvalidElementId)))
                {
                    if (doc.GetElement(id) == null) continue;
                    try { doc.Delete(id); }
                    catch (Exception ex) { if (failure == null) failure = RevitErrors.Explain(ex); }
                }

                string error;
                if (!ApiContext.Commit(tx, out error))
                {
                    if (log != null) log("  " + ApiContext.RolledBack("Revit отменил удаление DWG-связей, модель не изменена.", error));
                    return;
                }
            }

            int left = instanceIds.Count(id => doc.GetElement(id) != null);
            if (log != null) log("  очистка: удалено DWG-связей " + (instanceIds.Count - left) + " из " + instanceIds.Count +
                (left > 0 ? ", не удалось: " + left + (failure != null ? " (" + failure + ")" : string.Empty) : string.Empty));
        }

        /// <summary>
        /// Treats rooms with a null Location as unplaced and deletes them in one transaction.
        /// </summary>
        private static void DeleteUnplacedRooms(Document doc, Action<string> log)
        {
            var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().Cast<Room>()
                .Where(r => r.Location == null)
                .Select(r => r.Id).ToList();
            if (rooms.Count == 0) return;

            int left;
            using (var tx = ApiContext.Begin(doc, "AlraDex: удаление неразмещённых помещений"))
            {
                string failure = null;
                // Tries one batch delete first and falls back to deleting room by room inside the
                // same transaction if the batch throws.
                try { doc.Delete(rooms); }
                catch
                {
                    foreach (var id in rooms)
                    {
                        try { doc.Delete(id); }
                        catch (Exception ex) { if (failure == null) failure = RevitErrors.Explain(ex); }
                    }
                }

                string error;
                if (!ApiContext.Commit(tx, out error))
                {
                    if (log != null) log("  " + ApiContext.RolledBack("Revit отменил удаление неразмещённых помещений, модель не изменена.", error));
                    return;
                }
            }
            // Survivors are counted after the commit, so the log reports what actually stayed.
            left = rooms.Count(id => doc.GetElement(id) != null);
            if (log != null) log("  очистка: удалено неразмещённых помещений " + (rooms.Count - left) + " из " + rooms.Count + (left > 0 ? ", не удалось: " + left : string.Empty));
        }

        /// <summary>
        /// Builds a protected set of views (shown on sheets, their primary views, the active view
        /// and the kept names), selects views of the requested groups outside that set, and keeps
        /// at least one graphical view. It adds the sheets to delete and removes everything in one
        /// transaction, deleting sheets first.
        /// </summary>
        private static void CleanupViews(Document doc, CleanupSettings s, ICollection<string> keepViewNames, Action<string> log)
        {
            var groups = ViewTypes.ParseKeys(s.DeleteViewGroups);
            bool allSheets = s.DeleteAllSheets;
            // Deleting all sheets already covers the empty ones, so the empty-sheet check is
            // turned off in that case.
            bool emptySheets = s.DeleteEmptySheets && !allSheets;
            // Kept names are trimmed and compared ignoring case; blank names are dropped, and a
            // null list means nothing is kept by name.
            var keep = new HashSet<string>((keepViewNames ?? new List<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);

            var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();

            // вид, показанный на листе: физически удалить такой вид нельзя ни в одной группе
            var referenced = new HashSet<ElementId>();
            // Every view placed on any sheet is protected, including views on sheets that will
            // themselves be deleted.
            foreach (var sheet in sheets)
                foreach (var viewId in sheet.GetAllPlacedViews()) referenced.Add(viewId);
            // Schedules and panel schedules placed on sheets are protected through their sheet
            // instances, by their schedule ids.
            foreach (ScheduleSheetInstance inst in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
                if (inst.ScheduleId != null && inst.ScheduleId != ElementId.InvalidElementId) referenced.Add(inst.ScheduleId);
            foreach (PanelScheduleSheetInstance inst in new FilteredElementCollector(doc).OfClass(typeof(PanelScheduleSheetInstance)).Cast<PanelScheduleSheetInstance>())
                if (inst.ScheduleId != null && inst.ScheduleId != ElementId.InvalidElementId) referenced.Add(inst.ScheduleId);

            // первичные виды для зависимых видов, выведенных на лист
            foreach (var viewId in referenced.ToList())
            {
                // Iterates over a copy of the set because primary ids are added to it during the
                // loop. A dependent view on a sheet thus also protects its primary view.
                var host = doc.GetElement(viewId) as View;
                ElementId primary = null;
                // Any exception leaves primary null, and the view is simply not expanded.
                try { primary = host?.GetPrimaryViewId(); } catch { }
                if (primary != null && primary != ElementId.InvalidElementId) referenced.Add(primary);
            }

            ElementId activeViewId = null;
            // Protects the active view; if it cannot be read, no view is protected on that ground.
            try { activeViewId = doc.ActiveView?.Id; } catch { }

            // Candidates exclude sheets, templates, browser and internal view types, the zero
            // ViewType value, and titleblock-revision and internal-keynote schedules.
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !(v is ViewSheet))
                .Where(v => !v.IsTemplate)
                .Where(v => v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser && v.ViewType.ToString() != "Internal" && (uint)v.ViewType != 0)
                .Where(v => { var sc = v as ViewSchedule; return sc == null || (!sc.IsTitleblockRevisionSchedule && !sc.IsInternalKeynoteSchedule); })
                .ToList();

            var viewsGoing = new List<View>();
            // Views are considered only when groups were requested; otherwise only sheets can be
            // deleted.
            if (groups.Count > 0)
            {
                foreach (var v in views)
                {
                    // A view is deleted only if its group was requested and it is not referenced,
                    // not kept by name and not active.
                    if (!groups.Contains(ViewTypes.KeyForViewType(v.ViewType.ToString()))) continue;
                    if (referenced.Contains(v.Id)) continue;
                    if (keep.Contains((v.Name ?? string.Empty).Trim())) continue;
                    if (activeViewId != null && v.Id == activeViewId) continue;
                    viewsGoing.Add(v);
                }

                // В модели обязательно должен остаться хотя бы один обычный (графический, не спецификация) вид,
                // иначе Revit при сохранении оставит только «Обзор проекта» и модель становится непригодной.
                // Проверяем по фактическому составу удалений: если графических видов больше не останется, вернуть один обратно.
                var goingSet = new HashSet<ElementId>(viewsGoing.Select(v => v.Id));
                // Schedules and views in the Other group do not count as graphical. If every
                // graphical view would go, one goes back: a 3D view if one is slated, otherwise
                // the first graphical one. When none of the doomed views is graphical, nothing is
                // put back.
                if (viewsGoing.Count > 0 && !views.Any(v => IsGraphical(v) && !goingSet.Contains(v.Id)))
                {
                    var survivor = viewsGoing.FirstOrDefault(v => v.ViewType == ViewType.ThreeD) ?? viewsGoing.FirstOrDefault(IsGraphical);
                    if (survivor != null)
                    {
                        viewsGoing.Remove(survivor);
                        if (log != null) log("  очистка: вид «" + survivor.Name + "» оставлен, без него в модели не останется ни одного вида");
                    }
                }
            }

            // спецификации удаляются отдельно
            var viewIds = viewsGoing.Where(v => ViewTypes.KeyForViewType(v.ViewType.ToString()) != "Schedules").Select(v => v.Id).ToList();
            // Schedules are kept apart only so the log can count them separately; they are deleted
            // in the same transaction.
            var scheduleIds = viewsGoing.Where(v => ViewTypes.KeyForViewType(v.ViewType.ToString()) == "Schedules").Select(v => v.Id).ToList();

            var sheetIds = new List<ElementId>();
            if (allSheets) sheetIds.AddRange(sheets.Select(sh => sh.Id));
            else if (emptySheets) foreach (var sheet in sheets) if (IsSheetEmpty(doc, sheet)) sheetIds.Add(sheet.Id);
            // The active view is never deleted, even when it is a sheet.
            if (activeViewId != null) sheetIds.Remove(activeViewId);

            // Returns without opening a transaction when there is nothing to delete.
            if (sheetIds.Count == 0 && viewIds.Count == 0 && scheduleIds.Count == 0) return;

            // листы удаляются первыми: они ссылаются на виды, которые потом предстоит удалить
            using (var tx = ApiContext.Begin(doc, "AlraDex: очистка листов/видов"))
            {
                // These counts are taken before the commit; they are logged only if the commit
                // succeeds.
                int sheetsRemoved = DeleteAll(doc, sheetIds);
                int viewsRemoved = DeleteAll(doc, viewIds);
                int schedulesRemoved = DeleteAll(doc, scheduleIds);

                string error;
                if (!ApiContext.Commit(tx, out error))
                {
                    if (log != null) log("  " + ApiContext.RolledBack("Revit отменил очистку листов и видов, модель не изменена.", error));
                    return;
                }

                var parts = new List<string>();
                if (sheetsRemoved > 0) parts.Add("листов " + sheetsRemoved);
                if (viewsRemoved > 0) parts.Add("видов " + viewsRemoved);
                if (schedulesRemoved > 0) parts.Add("спецификаций " + schedulesRemoved);
                if (log != null) log("  очистка: удалено " + (parts.Count > 0 ? string.Join(", ", parts) : "ничего"));
            }
        }

        /// <summary>
        /// Graphical means any group key other than Schedules and Other.
        /// </summary>
        private static bool IsGraphical(View v)
        {
            var g = ViewTypes.KeyForViewType(v.ViewType.ToString());
            return g != "Schedules" && g != "Other";
        }

        /// <summary>
        /// Counts only successful deletes. Absent ids, ids rejected by
        /// DocumentValidation.CanDeleteElement and ids whose delete throws are skipped silently.
        /// </summary>
        private static int DeleteAll(Document doc, ICollection<ElementId> ids)
        {
            int removed = 0;
            foreach (var id in ids)
            {
                if (doc.GetElement(id) == null) continue;
                if (!DocumentValidation.CanDeleteElement(doc, id)) continue;
                try { doc.Delete(id); removed++; }
                catch { }
            }
            return removed;
        }

        /// <summary>
        /// A sheet is empty when it has no placed views and every element visible in it has either
        /// no category or the title-block category. Any exception counts as not empty, so the sheet
        /// is kept.
        /// </summary>
        private static bool IsSheetEmpty(Document doc, ViewSheet sheet)
        {
            try
            {
                if (sheet.GetAllPlacedViews().Count > 0) return false;
                foreach (var e in new FilteredElementCollector(doc, sheet.Id).WhereElementIsNotElementType())
                {
                    var cat = e.Category;
                    if (cat != null && cat.Id != new ElementId(BuiltInCategory.OST_TitleBlocks)) return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs the purge rule up to 10 times, each pass in its own transaction, stopping when the
        /// rule reports nothing or a commit fails. The total counts only committed passes: if pass
        /// 1 deletes 12, pass 2 deletes 3 and pass 3 finds nothing, the log shows 15.
        /// </summary>
        private static void PurgeUnused(Document doc, Action<string> log)
        {
            int total = 0;
            var adviser = PerformanceAdviser.GetPerformanceAdviser();
            var ruleId = new PerformanceAdviserRuleId(PurgeRuleGuid);
            if (!adviser.GetAllRuleIds().Contains(ruleId))
            {
                if (log != null) log("  очистка: правило purge недоступно, пропущено");
                return;
            }

            for (int pass = 0; pass < 10; pass++)
            {
                var failures = adviser.ExecuteRules(doc, new List<PerformanceAdviserRuleId> { ruleId });
                if (failures == null || failures.Count == 0) break;
                // Only the failing elements of the first result are used.
                var ids = failures[0].GetFailingElements();
                if (ids == null || ids.Count == 0) break;

                using (var tx = ApiContext.Begin(doc, "AlraDex: purge"))
                {
                    int before;
                    // If the batch succeeds, the count is the number of ids requested. If it
                    // throws, each id is tried on its own and only successful deletes are counted.
                    try { doc.Delete(ids); before = ids.Count; }
                    catch
                    {
                        before = 0;
                        foreach (var id in ids) { try { doc.Delete(id); before++; } catch { } }
                    }

                    string error;
                    if (!ApiContext.Commit(tx, out error))
                    {
                        if (log != null) log("  " + ApiContext.RolledBack("Revit отменил часть очистки неиспользуемого, модель не изменена.", error));
                        break;
                    }
                    total += before;
                }
            }
            if (log != null) log("  очистка: purge удалил элементов " + total);
        }
    }
}
