/*
 * Reads the Revit links of a document into RvtLinkInfo rows and carries out the link actions:
 * unload, reload, repath (one at a time or in bulk from a folder), add, delete, open the worksets
 * dialog, select an instance and show a file in Explorer. The actions do not throw. They return
 * success as a bool or a result object and put a fixed Russian message in an error string. Both
 * LoadResultLabel (for result codes) and Localize (for exception text) map failures onto the same
 * message constants. AddLink and deletion open their own transactions through ApiContext.Begin,
 * while unload, reload and repath call the link type without opening one here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.LinkManager.Models;
using RvtLinkStatus = Autodesk.Revit.DB.LinkedFileStatus;

namespace AlraDex.LinkManager.Services
{
    // Чтение состояния и действия над связями Revit (RVT).
    public static class RvtLinkService
    {
        /// <summary>
        /// RepathLink returns this when the link's status is InClosedWorkset. Localize returns it
        /// when the exception text mentions "closed workset".
        /// </summary>
        private const string ClosedWorksetMsg = "Связь в закрытом рабочем наборе. Откройте его: Совместная работа → Рабочие наборы → выберите набор → Открыть, и повторите.";
        /// <summary>
        /// ReloadLink sets fileMissing by comparing the final error to this exact constant.
        /// LoadResultLabel and Localize must both return this same string for missing files, or the
        /// flag stops being set on one of the two paths.
        /// </summary>
        private const string FileNotFoundMsg = "Файл модели не найден, проверьте путь и доступность сервера.";

        // ---------- чтение ----------
        public static List<RvtLinkInfo> Collect(Document doc)
        {
            // The result is never null: a null document gives an empty list.
            List<RvtLinkInfo> result = new List<RvtLinkInfo>();
            if (doc == null)
            {
                return result;
            }
            // All link types and all link instances are read once. The instances are then grouped
            // by type id, so each type finds its instances without scanning the document again.
            List<RevitLinkType> types = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>().ToList<RevitLinkType>();
            List<RevitLinkInstance> instances = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList<RevitLinkInstance>();
            Dictionary<ElementId, List<RevitLinkInstance>> instancesByType = new Dictionary<ElementId, List<RevitLinkInstance>>();
            foreach (RevitLinkInstance inst in instances)
            {
                if (inst == null)
                {
                    continue;
                }
                ElementId typeId = inst.GetTypeId();
                // An instance without a valid type id is dropped and is counted under no type.
                if (typeId == null || typeId == ElementId.InvalidElementId)
                {
                    continue;
                }
                if (!instancesByType.TryGetValue(typeId, out List<RevitLinkInstance> bucket))
                {
                    bucket = new List<RevitLinkInstance>();
                    instancesByType[typeId] = bucket;
                }
                bucket.Add(inst);
            }
            foreach (RevitLinkType lt in types)
            {
                if (lt == null || lt.IsNestedLink)
                {
                    continue; // вложенные пропускаем
                }
                // A type with no placed instances still produces a row: TryGetValue leaves insts
                // null, and Describe treats null as zero instances.
                instancesByType.TryGetValue(lt.Id, out List<RevitLinkInstance> insts);
                result.Add(Describe(doc, lt, insts));
            }
            return result;
        }

        /// <summary>
        /// Rebuilds one row from the ids stored in it, without collecting the whole document. It
        /// returns null when the type is gone or invalid. Only info.InstanceIds are looked up, so
        /// instances placed since the row was read are not added, and deleted ones are dropped,
        /// which lowers the count.
        /// </summary>
        public static RvtLinkInfo Reread(Document doc, RvtLinkInfo info)
        {
            if (doc == null || info == null || info.TypeId == null)
            {
                return null;
            }
            RevitLinkType lt;
            try
            {
                // Any exception from the lookup is treated the same as a vanished link.
                lt = doc.GetElement(info.TypeId) as RevitLinkType;
            }
            catch
            {
                return null;
            }
            if (lt == null || !lt.IsValidObject)
            {
                return null;
            }
            List<RevitLinkInstance> insts = new List<RevitLinkInstance>();
            foreach (ElementId iid in info.InstanceIds)
            {
                RevitLinkInstance ri;
                try
                {
                    // An instance that cannot be fetched or is no longer valid is skipped, not
                    // reported.
                    ri = doc.GetElement(iid) as RevitLinkInstance;
                }
                catch
                {
                    continue;
                }
                if (ri != null && ri.IsValidObject)
                {
                    insts.Add(ri);
                }
            }
            return Describe(doc, lt, insts);
        }

        private static RvtLinkInfo Describe(Document doc, RevitLinkType lt, List<RevitLinkInstance> insts)
        {
            // Name fallback for types whose Name is empty or whitespace.
            string typeName = !string.IsNullOrWhiteSpace(lt.Name) ? lt.Name : "(без имени)";
            RvtLinkStatus st = lt.GetLinkedFileStatus();
            string statusLabel = StatusLabel(st);
            int n = insts != null ? insts.Count : 0;
            // With no instances the id is InvalidElementId, so Locate does nothing for such a row.
            ElementId firstInstanceId = insts != null && insts.Count > 0 ? insts[0].Id : ElementId.InvalidElementId;
            string typeWorkset = GetWorksetName(doc, lt);
            // The instance workset is read from the first instance only. With three instances in
            // sets A, B and C the row shows "A (неск.)". The suffix is added only when the first
            // name is non-empty.
            string instanceWorkset = insts != null && insts.Count > 0 ? GetWorksetName(doc, insts[0]) : string.Empty;
            if (insts != null && insts.Count > 1 && !string.IsNullOrEmpty(instanceWorkset))
            {
                instanceWorkset = instanceWorkset + " (неск.)";
            }
            string path;
            bool isLocal;
            GetLinkPath(lt, out path, out isLocal);
            List<ElementId> allInstanceIds = new List<ElementId>();
            if (insts != null)
            {
                foreach (RevitLinkInstance i in insts)
                {
                    allInstanceIds.Add(i.Id);
                }
            }
            // File existence always starts as NotChecked here; this method never probes the disk.
            return new RvtLinkInfo(lt.Id, firstInstanceId, typeName, st, statusLabel, typeWorkset, instanceWorkset, path, isLocal, n, IdToString(lt.Id), allInstanceIds, LinkFile.NotChecked);
        }

        /// <summary>
        /// Status values not listed here fall back to the enum's own name.
        /// </summary>
        private static string StatusLabel(RvtLinkStatus st)
        {
            switch (st)
            {
                case RvtLinkStatus.Loaded: return "Загружена";
                case RvtLinkStatus.Unloaded: return "Выгружена";
                case RvtLinkStatus.NotFound: return "Не найдена";
                case RvtLinkStatus.LocallyUnloaded: return "Выгружена локально";
                case RvtLinkStatus.InClosedWorkset: return "Рабочий набор закрыт";
                default: return st.ToString();
            }
        }

        // Рабочий набор для любого элемента проекта (для Type, не только для Instance)
        public static string GetWorksetName(Document doc, Element e)
        {
            // A document that is not workshared has no worksets, so every element gets an empty
            // name.
            if (doc == null || e == null || !doc.IsWorkshared)
            {
                return string.Empty;
            }
            WorksetId wid = e.WorksetId;
            if (wid == null || wid == WorksetId.InvalidWorksetId)
            {
                return string.Empty;
            }
            // Any failure while looking up the workset gives an empty name, not an exception.
            try
            {
                Workset ws = doc.GetWorksetTable().GetWorkset(wid);
                return ws != null && ws.IsValidObject && !string.IsNullOrEmpty(ws.Name) ? ws.Name : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // читаемый видимый путь к внешней (RVT) связи и признак локальности (диск/сеть = true; облако/Revit Server = false)
        private static void GetLinkPath(RevitLinkType type, out string path, out bool isLocal)
        {
            // The defaults are set first, so every early return and the final catch leave an empty
            // path and isLocal false.
            path = string.Empty;
            isLocal = false;
            if (type == null)
            {
                return;
            }
            try
            {
                if (!type.IsExternalFileReference())
                {
                    return;
                }
                ExternalFileReference efr = type.GetExternalFileReference();
                if (efr == null)
                {
                    return;
                }
                ModelPath mp = efr.GetAbsolutePath();
                if (mp == null)
                {
                    return;
                }
                string visible = null;
                try
                {
                    // If conversion to the user-visible path fails, the link gets an empty path,
                    // which also makes it non-local.
                    visible = Autodesk.Revit.DB.ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
                }
                catch
                {
                    visible = null;
                }
                if (string.IsNullOrEmpty(visible))
                {
                    return;
                }
                path = visible;
                // Locality is judged from the text alone. A drive letter at index 1 ("D:\m.rvt")
                // or a UNC prefix ("\\srv\share\m.rvt") counts as local, and any other form does
                // not. The Length > 2 guard keeps visible[1] in range.
                isLocal = visible.Length > 2 && (visible[1] == ':' || visible.StartsWith("\\\\"));
            }
            catch
            {
                path = string.Empty;
                isLocal = false;
            }
        }

        // ---------- действия ----------
        public static bool UnloadLink(Document doc, ElementId typeId, out string error)
        {
            error = null;
            // Resolve fills error with a message for a missing or wrong-kind id, so the caller
            // only has to return false.
            if (Resolve(doc, typeId, ref error) is not RevitLinkType lt)
            {
                return false;
            }
            try
            {
                // Called directly; no transaction is opened in this method.
                lt.Unload(null);
                return true;
            }
            catch (Exception ex)
            {
                // The exception is first turned into text by RevitErrors.Explain, then mapped onto
                // the fixed messages by Localize.
                error = Localize(AlraDex.Core.RevitErrors.Explain(ex));
                return false;
            }
        }

        /// <summary>
        /// Returns true only on a success code. fileMissing is true only when the final error
        /// equals FileNotFoundMsg. That can come from a NotFound-like result code or from exception
        /// text containing "not found".
        /// </summary>
        public static bool ReloadLink(Document doc, ElementId typeId, out string error, out bool fileMissing)
        {
            error = null;
            fileMissing = false;
            if (Resolve(doc, typeId, ref error) is not RevitLinkType lt)
            {
                return false;
            }
            try
            {
                using LinkLoadResult res = lt.Reload();
                // A failed result code leaves error set by CheckResult and falls through to the
                // fileMissing check below.
                if (CheckResult(res, "Не удалось перезагрузить связь.", ref error))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = Localize(AlraDex.Core.RevitErrors.Explain(ex));
            }
            // Reached both after a failed result code and after an exception. Both paths settle
            // fileMissing from the final error text.
            fileMissing = error == FileNotFoundMsg;
            return false;
        }

        public static bool RepathLink(Document doc, ElementId typeId, string newVisiblePath, out string error)
        {
            error = null;
            // An empty path is rejected before the link type is even resolved.
            if (string.IsNullOrEmpty(newVisiblePath))
            {
                error = "Путь не задан.";
                return false;
            }
            if (Resolve(doc, typeId, ref error) is not RevitLinkType lt)
            {
                return false;
            }
            try
            {
                // A link in a closed workset is refused before LoadFrom, with the instruction
                // message. If reading the status itself throws, the check is skipped and the load
                // is still tried.
                if (lt.GetLinkedFileStatus() == RvtLinkStatus.InClosedWorkset)
                {
                    error = ClosedWorksetMsg;
                    return false;
                }
            }
            catch
            {
            }
            try
            {
                // The conversion sits inside the try, so unusable path text ends as a localized
                // error, not an exception.
                ModelPath newPath = Autodesk.Revit.DB.ModelPathUtils.ConvertUserVisiblePathToModelPath(newVisiblePath);
                // The linked model opens with the worksets that were last open, which keeps the
                // user's open-workset choices for the link.
                WorksetConfiguration wsOpts = new WorksetConfiguration(WorksetConfigurationOption.OpenLastViewed);
                using LinkLoadResult res = lt.LoadFrom(newPath, wsOpts);
                if (CheckResult(res, "Не удалось переписать путь.", ref error))
                {
                    return true;
                }
                // After a failed load the current status is appended when it is not Loaded, for
                // example "… (статус: Выгружена)". A failure while reading the status leaves the
                // message unchanged.
                try
                {
                    RvtLinkStatus st = lt.GetLinkedFileStatus();
                    if (st != RvtLinkStatus.Loaded)
                    {
                        error = error + " (статус: " + StatusLabel(st) + ")";
                    }
                }
                catch
                {
                }
                return false;
            }
            catch (Exception ex)
            {
                error = Localize(AlraDex.Core.RevitErrors.Explain(ex));
                return false;
            }
        }

        // Массово переписать путь: для каждой отмеченной связи берёт только имя файла
        // и указывает на такой же файл в выбранной папке.
        public static BatchRepathResult RepathFromFolder(Document doc, IEnumerable<RvtLinkInfo> items, string folder)
        {
            // Each non-null item ends in exactly one of Skipped, Ok or Failed; null items are
            // counted nowhere. For example, take links A on "\\srv\a\A.rvt", B on "C:\x\B.rvt" and
            // a cloud link, with folder "D:\new" holding only A.rvt. A is repathed to
            // "D:\new\A.rvt" (Ok 1). B goes to NotFound and the cloud link to SkippedDetails
            // (Skipped 2).
            BatchRepathResult r = new BatchRepathResult();
            if (doc == null || items == null || string.IsNullOrEmpty(folder))
            {
                return r;
            }
            foreach (RvtLinkInfo info in items)
            {
                if (info == null)
                {
                    continue;
                }
                // Only rows with a drive or UNC path are handled here, because only those have a
                // file name to carry over.
                if (!info.IsLocalFile)
                {
                    r.Skipped++;
                    r.SkippedDetails.Add(info.Name + ": связь не с диска (Revit Server или облако), путь переписывается по одной");
                    continue;
                }
                string fileName;
                try
                {
                    // Any exception while taking the file name is treated like an empty name.
                    fileName = Path.GetFileName(info.Path);
                }
                catch
                {
                    fileName = null;
                }
                if (string.IsNullOrEmpty(fileName))
                {
                    r.Skipped++;
                    r.SkippedDetails.Add(info.Name + ": у связи не читается имя файла");
                    continue;
                }
                string target = Path.Combine(folder, fileName);
                // The target is checked on disk before calling Revit. A missing file is listed in
                // NotFound and also counted in Skipped.
                if (!File.Exists(target))
                {
                    r.Skipped++;
                    r.NotFound.Add(info.Name);
                    continue;
                }
                // Each link is repathed on its own, so one failure does not stop the rest. Every
                // failure keeps its own line in FailureDetails.
                if (RepathLink(doc, info.TypeId, target, out string err))
                {
                    r.Ok++;
                }
                else
                {
                    r.Failed++;
                    r.FailureDetails.Add(info.Name + ": " + err);
                }
            }
            return r;
        }

        // ---------- добавление связи ----------

        // Добавляет новую RVT-связь и размещает её.
        // Размещение "По координатной сетке" требует связанную модель в координатной иерархии
        // (Manage Links → Positioning), иначе RevitLinkInstance.Create бросает
        // InvalidOperationException.
        // Тогда падает в перемещение начало-в-начало.
        public static bool AddLink(Document doc, string visiblePath, ImportPlacement placement, out string error, out bool fellBackToOrigin)
        {
            error = null;
            fellBackToOrigin = false;
            if (doc == null || string.IsNullOrEmpty(visiblePath))
            {
                error = "Путь не задан.";
                return false;
            }
            try
            {
                ModelPath newPath = Autodesk.Revit.DB.ModelPathUtils.ConvertUserVisiblePathToModelPath(visiblePath);
                // false asks for an absolute, not relative, path to the linked file.
                RevitLinkOptions opts = new RevitLinkOptions(false);
                using Autodesk.Revit.DB.Transaction t = AlraDex.Core.ApiContext.Begin(doc, "AlraDex: добавление RVT-связи");
                LinkLoadResult res = RevitLinkType.Create(doc, newPath, opts);
                // On a failed code the result is disposed and the transaction rolled back, so no
                // half-created type is left in the model.
                if (res == null || !LinkLoadResult.IsCodeSuccess(res.LoadResult))
                {
                    error = res != null ? LoadResultLabel(res.LoadResult, "Не удалось создать связь.") : "Не удалось создать связь.";
                    res?.Dispose();
                    t.RollBack();
                    return false;
                }
                // The type id is read before Dispose, and the result is not used after it.
                ElementId typeId = res.ElementId;
                res.Dispose();
                try
                {
                    // The catch below applies only when the requested placement was not Origin. If
                    // placing at Origin throws, the exception reaches the outer catch.
                    RevitLinkInstance.Create(doc, typeId, placement);
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) when (placement != ImportPlacement.Origin)
                {
                    // Координатная иерархия связи не настроена, ставим начало на начало.
                    RevitLinkInstance.Create(doc, typeId, ImportPlacement.Origin);
                    // Reports the silent change of placement to the caller.
                    fellBackToOrigin = true;
                }
                // If the commit fails, the link was not added, so the fallback flag is cleared
                // again.
                if (!AlraDex.Core.ApiContext.Commit(t, out string perr))
                {
                    error = AlraDex.Core.ApiContext.RolledBack("Revit отменил создание связи, модель не изменена.", perr);
                    fellBackToOrigin = false;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = Localize(AlraDex.Core.RevitErrors.Explain(ex));
                return false;
            }
        }

        // ---------- удаление ----------
        public static DeleteResult DeleteMany(Document doc, IEnumerable<RvtLinkInfo> items)
        {
            // Deleted counts link types, not rows. Types already gone from the document are
            // skipped without being counted, and Error keeps the message of the first failed type
            // only.
            DeleteResult r = new DeleteResult();
            if (doc == null || items == null)
            {
                return r;
            }
            // список уникальных TypeId
            List<ElementId> typeIds = new List<ElementId>();
            foreach (RvtLinkInfo it in items)
            {
                if (it == null || it.TypeId == null || it.TypeId == ElementId.InvalidElementId)
                {
                    continue;
                }
                // Rows sharing a type id give a single delete attempt.
                if (!typeIds.Any(x => x == it.TypeId))
                {
                    typeIds.Add(it.TypeId);
                }
            }
            if (typeIds.Count == 0)
            {
                return r;
            }
            foreach (ElementId tid in typeIds)
            {
                if (doc.GetElement(tid) == null)
                {
                    continue;
                }
                // If the first attempt fails, the type is unloaded and the delete is tried once
                // more.
                if (TryDeleteInTransaction(doc, tid, out string firstErr))
                {
                    r.Deleted++;
                    continue;
                }
                try
                {
                    // выгружаем тип и пробуем удалить ещё раз
                    (doc.GetElement(tid) as RevitLinkType)?.Unload(null);
                }
                catch
                {
                }
                if (TryDeleteInTransaction(doc, tid, out string secondErr))
                {
                    r.Deleted++;
                    continue;
                }
                r.Failed++;
                if (string.IsNullOrEmpty(r.Error))
                {
                    // The second attempt's error is preferred because it is the latest. The first
                    // one is used only when the second gave no text.
                    r.Error = !string.IsNullOrEmpty(secondErr) ? secondErr : firstErr;
                }
                try
                {
                    // Marks that at least one type that could not be deleted sits in a closed
                    // workset. A failure while reading its status is ignored.
                    if (doc.GetElement(tid) is RevitLinkType failedLt && failedLt.GetLinkedFileStatus() == RvtLinkStatus.InClosedWorkset)
                    {
                        r.AnyClosedWorksetFailed = true;
                    }
                }
                catch
                {
                }
            }
            return r;

        }

        /// <summary>
        /// Deletes every placed instance of the type and then the type, in one transaction. Returns
        /// false with a message when the commit is refused or anything throws.
        /// </summary>
        private static bool TryDeleteInTransaction(Document doc, ElementId typeId, out string error)
        {
            error = null;
            try
            {
                using Autodesk.Revit.DB.Transaction t = AlraDex.Core.ApiContext.Begin(doc, "AlraDex: удаление RVT-связи");
                // Failures during this transaction go to WarningSwallower.
                // SetClearAfterRollback(true) discards any failures left after a rollback.
                Autodesk.Revit.DB.FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new WarningSwallower());
                fho.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(fho);
                List<ElementId> idsToDelete = new List<ElementId>();
                // Instances are collected fresh from the document rather than from the stored row,
                // so instances placed after the row was read are deleted too.
                foreach (RevitLinkInstance ri in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    if (ri.GetTypeId() == typeId)
                    {
                        idsToDelete.Add(ri.Id);
                    }
                }
                idsToDelete.Add(typeId); // тип удаляем последним, после экземпляров
                foreach (ElementId id in idsToDelete)
                {
                    // Ids that no longer resolve are skipped, so an element already removed along
                    // with an earlier deletion is not deleted twice.
                    if (doc.GetElement(id) != null)
                    {
                        doc.Delete(id);
                    }
                }
                if (!AlraDex.Core.ApiContext.Commit(t, out string perr))
                {
                    error = AlraDex.Core.ApiContext.RolledBack("Revit отменил удаление связи, модель не изменена.", perr);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = Localize(AlraDex.Core.RevitErrors.Explain(ex));
                return false;
            }
        }

        // ---------- открыть рабочие наборы ----------
        public static bool PostOpenWorksetsDialog(UIDocument uidoc)
        {
            try
            {
                if (uidoc == null || uidoc.Document == null || !uidoc.Document.IsWorkshared)
                {
                    return false;
                }
                UIApplication app = uidoc.Application;
                RevitCommandId cid = RevitCommandId.LookupPostableCommandId(PostableCommand.Worksets);
                if (cid == null || !app.CanPostCommand(cid))
                {
                    return false;
                }
                app.PostCommand(cid);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Selects and shows one instance. Invalid ids and any exception leave the view unchanged.
        /// </summary>
        public static void Locate(UIDocument uidoc, ElementId instanceId)
        {
            if (uidoc == null || instanceId == null || instanceId == ElementId.InvalidElementId)
            {
                return;
            }
            try
            {
                uidoc.Selection.SetElementIds(new List<ElementId> { instanceId });
                uidoc.ShowElements(instanceId);
            }
            catch
            {
            }
        }

        public static void OpenContainingFolder(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                // For an existing file, Explorer opens its folder with the file selected. The path
                // is quoted so spaces survive.
                if (File.Exists(path))
                {
                    Process.Start("explorer.exe", "/select,\"" + path + "\"");
                    return;
                }
                // For a missing file, the parent folder is opened if it exists. For "C:\m\a.rvt"
                // with a.rvt gone but C:\m present, C:\m opens. Otherwise nothing happens.
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    Process.Start("explorer.exe", "\"" + dir + "\"");
                }
            }
            catch
            {
            }
        }

        // ---------- внутреннее ----------
        private static RevitLinkType Resolve(Document doc, ElementId typeId, ref string error)
        {
            // Two different messages: one for a null or invalid id, one for an id that does not
            // resolve to a link type.
            if (doc == null || typeId == null || typeId == ElementId.InvalidElementId)
            {
                error = "Связь не найдена.";
                return null;
            }
            if (doc.GetElement(typeId) is not RevitLinkType lt)
            {
                error = "Тип связи не найден.";
                return null;
            }
            return lt;
        }

        /// <summary>
        /// A null result is a failure and gets the plain failMessage.
        /// </summary>
        private static bool CheckResult(LinkLoadResult res, string failMessage, ref string error)
        {
            if (res != null && LinkLoadResult.IsCodeSuccess(res.LoadResult))
            {
                return true;
            }
            error = res != null ? LoadResultLabel(res.LoadResult, failMessage) : failMessage;
            return false;
        }

        /// <summary>
        /// Result codes are matched by substrings of the enum name, checked in this order, and the
        /// first match wins. Unmatched codes give the fallback plus the code name, for example "Не
        /// удалось переписать путь. (код: X)".
        /// </summary>
        private static string LoadResultLabel(LinkLoadResultType code, string fallback)
        {
            string name = code.ToString();
            if (name.IndexOf("NotFound", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return FileNotFoundMsg;
            }
            if (name.IndexOf("NotOpenable", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Не удалось открыть модель (неверный тип файла или повреждение).";
            }
            if (name.IndexOf("Exists", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Эта модель уже загружена как связь в проекте, переписывать путь на неё не нужно.";
            }
            if (name.IndexOf("SameModel", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("SameCentral", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Это тот же файл, что и текущий проект, связать модель саму с собой нельзя.";
            }
            if (name.IndexOf("OpenAsHost", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Эта модель сейчас открыта как отдельный проект, закройте её и повторите.";
            }
            if (name.IndexOf("ExternalServerMissing", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Недоступен сервер или источник связи, проверьте подключение.";
            }
            if (name.IndexOf("OtherError", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Не удалось загрузить связь (прочая ошибка Revit).";
            }
            return fallback + " (код: " + name + ")";
        }

        /// <summary>
        /// The text is lowercased with the invariant culture before matching. "closed workset" is
        /// checked first, so a message that also says "not found" still gets the workset
        /// instruction. Unmatched text is returned unchanged.
        /// </summary>
        private static string Localize(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return "Неизвестная ошибка.";
            }
            string lower = msg.ToLowerInvariant();
            if (lower.Contains("closed workset"))
            {
                return ClosedWorksetMsg;
            }
            if (lower.Contains("not found") || lower.Contains("cannot be found") || lower.Contains("could not be found"))
            {
                return FileNotFoundMsg;
            }
            return msg;
        }

        /// <summary>
        /// ElementId.Value is formatted with the invariant culture so the text does not depend on
        /// regional settings. A null id gives an empty string.
        /// </summary>
        private static string IdToString(ElementId id)
        {
            if (id == null)
            {
                return string.Empty;
            }
            return id.Value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
