/*
 * Reads the Revit link types and instances of a document into LinkItem rows, and runs bulk actions
 * on those rows. CollectLinks and RefreshLink both build rows through BuildItem, which gathers the
 * name, load status, workset names, resolved path and locality, instance ids and overlay flag.
 * RelinkFromFolder repoints local links to same-named files in a folder. UnloadAndDeleteLinks
 * tries to remove each link and records the outcome in an UnloadReport. Both actions first consult
 * an ElementResolver built over the document, and a non-null read skips the item or reports it as
 * busy. Most Revit API failures are caught and turned into empty strings, null or report entries
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using B;

namespace App.Caching
{
    public static partial class LinkManager2
    {
        private const string ClosedWorksetMsg =
            "Связь в закрытом рабочем наборе. Откройте его: Совместная работа → Рабочие наборы → выберите набор → Открыть, и повторите.";
        private const string FileNotFoundMsg =
            "Файл модели не найден, проверьте путь и доступность сервера.";

        /// <summary>
        /// Groups every instance by type id in a single pass, so each type then finds its instances
        /// with a dictionary lookup instead of a rescan. Rows follow the collector's order of
        /// types.
        /// </summary>
        public static List<LinkItem> CollectLinks(Document doc)
        {
            var list = new List<LinkItem>();
            if (doc == null) return list;
            var types = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>().ToList();
            var allInstances = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
            var byType = new Dictionary<ElementId, List<RevitLinkInstance>>();
            foreach (var inst in allInstances)
            {
                if (inst == null) continue;
                var tId = inst.GetTypeId();
                // Instances without a valid type id are dropped here and never attach to any row.
                if (tId == null || tId == ElementId.InvalidElementId) continue;
                List<RevitLinkInstance> bucket;
                if (!byType.TryGetValue(tId, out bucket))
                {
                    bucket = new List<RevitLinkInstance>();
                    byType[tId] = bucket;
                }
                bucket.Add(inst);
            }
            foreach (var t in types)
            {
                // Nested link types get no row. When a type has no placed instance, TryGetValue
                // leaves insts null, and BuildItem treats that as zero instances.
                if (t == null || t.IsNestedLink) continue;
                List<RevitLinkInstance> insts;
                byType.TryGetValue(t.Id, out insts);
                list.Add(BuildItem(doc, t, insts));
            }
            return list;
        }

        /// <summary>
        /// Rebuilds one row from its stored ids and returns null if the type can no longer be read
        /// or is invalid. Instances deleted since collection are left out. Instances added since
        /// are not picked up, because only row.InstanceIds is consulted.
        /// </summary>
        public static LinkItem RefreshLink(Document doc, LinkItem row)
        {
            if (doc == null || row == null || row.TypeId == null) return null;
            RevitLinkType t;
            try { t = doc.GetElement(row.TypeId) as RevitLinkType; }
            catch { return null; }
            if (t == null || !t.IsValidObject) return null;
            var instances = new List<RevitLinkInstance>();
            foreach (var iid in row.InstanceIds)
            {
                RevitLinkInstance inst;
                try { inst = doc.GetElement(iid) as RevitLinkInstance; }
                catch { continue; }
                if (inst != null && inst.IsValidObject) instances.Add(inst);
            }
            return BuildItem(doc, t, instances);
        }

        /// <summary>
        /// The instance id and instance workset come from the first instance only. For example,
        /// three instances whose first one is on workset "A" give count 3, wsInst "A" plus a
        /// string-table suffix, and the first instance's id. File status always starts as
        /// NotChecked.
        /// </summary>
        private static LinkItem BuildItem(Document doc, RevitLinkType t, List<RevitLinkInstance> insts)
        {
            var name = !string.IsNullOrWhiteSpace(t.Name) ? t.Name : StringTable.GetString164();
            var status = t.GetLinkedFileStatus();
            var statusText = StatusText(status);
            var count = insts != null ? insts.Count : 0;
            var instId = insts != null && insts.Count > 0 ? insts[0].Id : ElementId.InvalidElementId;
            var wsType = GetWorksetName(doc, t);
            var wsInst = insts != null && insts.Count > 0 ? GetWorksetName(doc, insts[0]) : string.Empty;
            // The suffix is added only when the first instance has a workset name, so
            // non-workshared documents keep an empty value.
            if (insts != null && insts.Count > 1 && !string.IsNullOrEmpty(wsInst)) wsInst += StringTable.GetString165();
            string path; bool local;
            ResolveLinkedPath(t, out path, out local);
            var ids = new List<ElementId>();
            if (insts != null) foreach (var i in insts) ids.Add(i.Id);
            bool det = false;
            // If the attachment type cannot be read, the row is treated as not an overlay.
            try { det = t.AttachmentType == AttachmentType.Overlay; } catch { }
            return new LinkItem(t.Id, instId, name, status, statusText, wsType, wsInst,
                path, local, count, ElementIdToString(t.Id), ids, FileStatus.NotChecked, det);
        }

        /// <summary>
        /// Any status not listed falls back to the enum member's name.
        /// </summary>
        private static string StatusText(LinkedFileStatus status)
        {
            switch (status)
            {
                case LinkedFileStatus.Loaded: return StringTable.GetString12();
                case LinkedFileStatus.Unloaded: return StringTable.GetString13();
                case LinkedFileStatus.NotFound: return StringTable.GetString14();
                case LinkedFileStatus.LocallyUnloaded: return StringTable.GetString166();
                case LinkedFileStatus.InClosedWorkset: return StringTable.GetString167();
                default: return status.ToString();
            }
        }

        /// <summary>
        /// Returns an empty string for non-workshared documents, invalid workset ids, unnamed
        /// worksets or any API failure. Callers can therefore treat an empty value as "no workset".
        /// </summary>
        public static string GetWorksetName(Document doc, Element el)
        {
            if (doc == null || el == null || !doc.IsWorkshared) return string.Empty;
            var wsId = el.WorksetId;
            if (wsId == null || wsId == WorksetId.InvalidWorksetId) return string.Empty;
            try
            {
                var ws = doc.GetWorksetTable().GetWorkset(wsId);
                return (ws != null && ws.IsValidObject && !string.IsNullOrEmpty(ws.Name)) ? ws.Name : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Only external file references yield a path. isLocal is true when the user-visible path
        /// has a drive colon at index 1 ("C:\m.rvt" gives true) or starts with a prefix taken from
        /// the string table. Any exception resets both outputs to empty and false.
        /// </summary>
        private static void ResolveLinkedPath(RevitLinkType t, out string path, out bool isLocal)
        {
            path = string.Empty; isLocal = false;
            if (t == null) return;
            try
            {
                if (!t.IsExternalFileReference()) return;
                var ef = t.GetExternalFileReference();
                if (ef == null) return;
                var mp = ef.GetAbsolutePath();
                if (mp == null) return;
                string p = null;
                try { p = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp); } catch { p = null; }
                if (string.IsNullOrEmpty(p)) return;
                path = p;
                isLocal = p.Length > 2 && (p[1] == ':' || p.StartsWith(StringTable.GetString168()));
            }
            catch { path = string.Empty; isLocal = false; }
        }

        /// <summary>
        /// Single for non-workshared or detached documents. Central when the central path cannot be
        /// resolved or equals the document's own path, compared case-insensitively. LocalCopy
        /// otherwise; for example, central "X:\c\m.rvt" with PathName "C:\w\m.rvt" gives LocalCopy.
        /// Unexpected errors default to Central.
        /// </summary>
        public static CacheMode GetSharingMode(Document doc)
        {
            if (doc == null) return CacheMode.Single;
            try
            {
                if (!doc.IsWorkshared || doc.IsDetached) return CacheMode.Single;
                var central = doc.GetWorksharingCentralModelPath();
                string cp = null;
                try { cp = central != null ? ModelPathUtils.ConvertModelPathToUserVisiblePath(central) : null; }
                catch { cp = null; }
                if (string.IsNullOrEmpty(cp)
                    || string.Equals(cp, doc.PathName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    return CacheMode.Central;
                return CacheMode.LocalCopy;
            }
            catch { return CacheMode.Central; }
        }

        /// <summary>
        /// Links in a closed workset return null without consulting the store, so they are never
        /// reported as blocked by it.
        /// </summary>
        public static string ResolveLinkName(ElementResolver store, LinkItem it)
        {
            if (store == null || it == null || it.Status == LinkedFileStatus.InClosedWorkset) return null;
            return store.Read(it.TypeId);
        }
        /// <summary>
        /// When loading with no workset configuration throws a null-argument exception, either the
        /// Revit or the .NET kind, the load is retried once with the worksets that were last open.
        /// </summary>
        private static LinkLoadResult DoLoadFrom(RevitLinkType t, ModelPath mp)
        {
            // An exception thrown by the retry is not caught and reaches the caller.
            try { return t.LoadFrom(mp, null); }
            catch (Autodesk.Revit.Exceptions.ArgumentNullException)
            { return t.LoadFrom(mp, new WorksetConfiguration(WorksetConfigurationOption.OpenLastViewed)); }
            catch (System.ArgumentNullException)
            { return t.LoadFrom(mp, new WorksetConfiguration(WorksetConfigurationOption.OpenLastViewed)); }
        }

        /// <summary>
        /// Keys are bare file names compared case-insensitively, matching the Path.GetFileName
        /// lookup in RelinkFromFolder. Subfolders are not scanned, and Directory.EnumerateFiles
        /// throws for a missing or inaccessible folder.
        /// </summary>
        public static HashSet<string> GetFileNamesInFolder(string folder)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in Directory.EnumerateFiles(folder))
            {
                var f2 = Path.GetFileName(f);
                if (!string.IsNullOrEmpty(f2)) set.Add(f2);
            }
            return set;
        }

        /// <summary>
        /// Checks each item in a fixed order. A non-local item is skipped with a detail, an item
        /// without a file name is skipped, and a name absent from folderFiles goes to NotFound. A
        /// non-null store read is skipped with that value. Only then does ReplaceToCopy run,
        /// counting Ok or Failed with its reason. Null or empty inputs return an empty result.
        /// </summary>
        public static SyncResult RelinkFromFolder(Document doc, IEnumerable<LinkItem> items,
            string folder, ICollection<string> folderFiles)
        {
            var res = new SyncResult();
            if (doc == null || items == null || string.IsNullOrEmpty(folder) || folderFiles == null) return res;
            var store = new ElementResolver(doc);
            foreach (var it in items)
            {
                if (it == null) continue;
                if (!it.IsLocalFile) { res.Skipped++; res.SkippedDetails.Add(it.Name + StringTable.GetString176()); continue; }
                string fn;
                try { fn = Path.GetFileName(it.Path); } catch { fn = null; }
                if (string.IsNullOrEmpty(fn)) { res.Skipped++; res.SkippedDetails.Add(it.Name + StringTable.GetString177()); continue; }
                // Contains follows folderFiles' own comparer, so a set from GetFileNamesInFolder
                // ignores case but a plain list does not.
                if (!folderFiles.Contains(fn)) { res.Skipped++; res.NotFound.Add(it.Name); continue; }
                // The original file name is kept; for example, folder "D:\new" and path
                // "C:\old\A.rvt" give "D:\new\A.rvt".
                var newPath = Path.Combine(folder, fn);
                var wsFolder = ResolveLinkName(store, it);
                if (wsFolder != null) { res.Skipped++; res.SkippedDetails.Add(it.Name + StringTable.GetString51() + wsFolder); continue; }
                string fail;
                if (ReplaceToCopy(doc, it.TypeId, newPath, out fail)) res.Ok++;
                else { res.Failed++; res.FailureDetails.Add(it.Name + StringTable.GetString51() + fail); }
            }
            return res;
        }
        /// <summary>
        /// System.ArgumentNullException derives from ArgumentException, so the last test also
        /// matches null-argument errors.
        /// </summary>
        private static bool IsTransientException(Exception ex)
        {
            return ex is Autodesk.Revit.Exceptions.InvalidOperationException
                || ex is Autodesk.Revit.Exceptions.ArgumentException
                || ex is ArgumentException;
        }

        /// <summary>
        /// Each link type is handled once. The link is first tried as-is with TryEmbed. If that
        /// fails and the link was loaded, it is unloaded and tried again. On final failure the
        /// reason is taken from the second attempt, then the first, then a generic text, and a link
        /// this loop unloaded is reloaded.
        /// </summary>
        public static UnloadReport UnloadAndDeleteLinks(Document doc, IEnumerable<LinkItem> items)
        {
            var res = new UnloadReport();
            if (doc == null || items == null) return res;
            var store = new ElementResolver(doc);
            var processed = new HashSet<long>();
            foreach (var it in items)
            {
                if (it == null) continue;
                if (it.TypeId == null || it.TypeId == ElementId.InvalidElementId) continue;
                // The processed set is keyed on the id's numeric value, so several items sharing a
                // type do not repeat the work or double-count it.
                if (!processed.Add(ElementIdConverter.GetValue(it.TypeId))) continue;
                var t = LiveElement(doc, it.TypeId) as RevitLinkType;
                if (t == null) continue;
                var busy = BusyReason(doc, store, it);
                if (busy != null) { res.Busy.Add(it.Name + StringTable.GetString51() + busy); continue; }
                string firstWhy;
                if (TryEmbed(doc, it.TypeId, res, out firstWhy)) { res.Deleted++; continue; }
                var unloadedInIt = false;
                // unloadedInIt stays false for links that were already unloaded on entry, so only
                // links this loop unloaded are reloaded afterwards.
                try
                {
                    if (t.GetLinkedFileStatus() == LinkedFileStatus.Loaded)
                    { t.Unload(null); unloadedInIt = true; }
                }
                catch { }
                string secondWhy = null;
                if (unloadedInIt && TryEmbed(doc, it.TypeId, res, out secondWhy)) { res.Deleted++; continue; }
                var reasonText = !string.IsNullOrEmpty(secondWhy) ? secondWhy
                               : !string.IsNullOrEmpty(firstWhy) ? firstWhy
                               : StringTable.GetString181();
                res.Failures.Add(it.Name + StringTable.GetString51() + reasonText);
                // If the restoring reload fails, the name is recorded so the caller can report the
                // link as left unloaded.
                if (unloadedInIt && !ReloadType(t)) res.LeftUnloaded.Add(it.Name);
                try
                {
                    // Raised after a failure so the caller can tell that at least one failed link
                    // sits in a closed workset.
                    if (t.IsValidObject && t.GetLinkedFileStatus() == LinkedFileStatus.InClosedWorkset)
                        res.AnyClosedWorksetFailed = true;
                }
                catch { }
            }
            return res;
        }

        /// <summary>
        /// Links in a closed workset are never busy. A store hit on the type is returned as-is, and
        /// a hit on any current instance is returned behind a string-table prefix. Instances are
        /// gathered live, not from the item's stored ids.
        /// </summary>
        private static string BusyReason(Document doc, ElementResolver store, LinkItem it)
        {
            if (it.Status == LinkedFileStatus.InClosedWorkset) return null;
            var wsType = store.Read(it.TypeId);
            if (wsType != null) return wsType;
            foreach (var key in LiveInstanceIds(doc, it.TypeId))
            {
                var wsDep = store.Read(key);
                if (wsDep != null) return StringTable.GetString182() + wsDep;
            }
            return null;
        }
        /// <summary>
        /// The reload result is disposed. Returns false when the type is invalid, the reload
        /// throws, or the result code is not a success.
        /// </summary>
        private static bool ReloadType(RevitLinkType t)
        {
            try
            {
                if (!t.IsValidObject) return false;
                using (var r = t.Reload())
                    return r != null && LinkLoadResult.IsCodeSuccess(r.LoadResult);
            }
            catch { return false; }
        }
        /// <summary>
        /// Scans every link instance in the document on each call, so the cost grows with the
        /// number of instances.
        /// </summary>
        private static List<ElementId> LiveInstanceIds(Document doc, ElementId typeId)
        {
            var ids = new List<ElementId>();
            foreach (var inst in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
                     .Cast<RevitLinkInstance>())
                if (inst.GetTypeId() == typeId) ids.Add(inst.Id);
            return ids;
        }

        /// <summary>
        /// Maps the numeric id of each dependent element of the given instances to the reason it
        /// blocks embedding. The first reason found for an id wins, and ids in typeIds are
        /// excluded. Instances that cannot be read, or whose dependents cannot be listed, are
        /// skipped. The null filter asks for all dependents.
        /// </summary>
        private static Dictionary<long, string> DependantOriginIndex(Document doc, IEnumerable<ElementId> instanceIds,
            HashSet<long> typeIds)
        {
            var dep = new Dictionary<long, string>();
            foreach (var iid in instanceIds)
            {
                ICollection<ElementId> ids;
                try
                {
                    var el = doc.GetElement(iid);
                    if (el == null) continue;
                    ids = el.GetDependentElements(null);
                }
                catch { continue; }
                if (ids == null) continue;
                foreach (var depId in ids)
                {
                    long key = ElementIdConverter.GetValue(depId);
                    if (typeIds.Contains(key) || dep.ContainsKey(key)) continue;
                    string reason = NotEmbeddableReason(LiveElement(doc, depId));
                    if (reason != null) dep[key] = reason;
                }
            }
            return dep;
        }

        /// <summary>
        /// A null result means the element does not block. Nested link types return a fixed text,
        /// and model or annotation elements return their category name. Link instances, sketches,
        /// sketch planes, elements without a category, one specific category id and other category
        /// types all return null.
        /// </summary>
        private static string NotEmbeddableReason(Element e)
        {
            if (e == null) return null;
            if (e is RevitLinkType) return StringTable.GetString185();
            if (e is RevitLinkInstance || e is Sketch || e is SketchPlane) return null;
            Category cat;
            try { cat = e.Category; } catch { return null; }
            if (cat == null) return null;
            if (ElementIdConverter.GetValue(cat.Id) == -2000045L) return null;
            if (cat.CategoryType != CategoryType.Model && cat.CategoryType != CategoryType.Annotation) return null;
            return !string.IsNullOrWhiteSpace(cat.Name) ? cat.Name : null;
        }

        private static Element LiveElement(Document doc, ElementId id)
        {
            try
            {
                var e = doc.GetElement(id);
                return (e != null && e.IsValidObject) ? e : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Opens the Worksets command only for workshared documents and returns whether posting
        /// succeeded. A posted command runs after the current API call returns, not inside it.
        /// </summary>
        public static bool TryPostWorksetCommand(UIDocument uidoc)
        {
            try
            {
                if (uidoc == null || uidoc.Document == null || !uidoc.Document.IsWorkshared) return false;
                var app = uidoc.Application;
                var cmd = RevitCommandId.LookupPostableCommandId(PostableCommand.Worksets);
                if (cmd == null || !app.CanPostCommand(cmd)) return false;
                app.PostCommand(cmd);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Selects the element and brings it into view. Any failure is swallowed, leaving the
        /// selection possibly changed.
        /// </summary>
        public static void ShowLinkInstance(UIDocument uidoc, ElementId elementId)
        {
            if (uidoc == null || elementId == null || elementId == ElementId.InvalidElementId) return;
            try { uidoc.Selection.SetElementIds(new List<ElementId> { elementId }); uidoc.ShowElements(elementId); }
            catch { }
        }

        /// <summary>
        /// Runs on a thread-pool task so the caller is not blocked. When the file exists, a process
        /// is started with arguments built around the path; otherwise the same is done for the
        /// containing folder if it exists. All failures are swallowed.
        /// </summary>
        public static void RevealPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            Task.Run(() =>
            {
                try
                {
                    if (File.Exists(path))
                        Process.Start(StringTable.GetString215(), StringTable.GetString216() + path + StringTable.GetString217());
                    else
                    {
                        var dir = Path.GetDirectoryName(path);
                        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                            Process.Start(StringTable.GetString215(), StringTable.GetString217() + dir + StringTable.GetString217());
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// reason is written only on failure and is left unchanged when a link type is found.
        /// </summary>
        private static RevitLinkType ResolveData(Document doc, ElementId id, ref string reason)
        {
            if (doc == null || id == null || id == ElementId.InvalidElementId)
            { reason = StringTable.GetString186(); return null; }
            var t = doc.GetElement(id) as RevitLinkType;
            if (t == null) reason = StringTable.GetString187();
            return t;
        }

        /// <summary>
        /// A null result puts the caller's text itself into reason. A non-null failure is described
        /// from its result code.
        /// </summary>
        private static bool LoadSucceeded(LinkLoadResult r, string what, ref string reason)
        {
            if (r != null && LinkLoadResult.IsCodeSuccess(r.LoadResult)) return true;
            reason = (r != null) ? DescribeLoadFailure(r.LoadResult, what) : what;
            return false;
        }

        /// <summary>
        /// Matches substrings of the result enum's name against string-table texts, and the first
        /// match in listed order wins. Otherwise the text combines the file name, the raw enum name
        /// and further string-table text.
        /// </summary>
        private static string DescribeLoadFailure(LinkLoadResultType result, string fileName)
        {
            var r = result.ToString();
            if (r.IndexOf(StringTable.GetString188(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.GetString171();
            if (r.IndexOf(StringTable.GetString189(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.GetString190();
            if (r.IndexOf(StringTable.GetString191(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.GetString192();
            if (r.IndexOf(StringTable.GetString193(), StringComparison.OrdinalIgnoreCase) >= 0
                || r.IndexOf(StringTable.GetString194(), StringComparison.OrdinalIgnoreCase) >= 0)
                return StringTable.GetString195();
            if (r.IndexOf(StringTable.GetString196(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.GetString197();
            if (r.IndexOf(StringTable.GetString198(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.GetString199();
            if (r.IndexOf(StringTable.GetString200(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.GetString201();
            return fileName + StringTable.GetString202() + r + StringTable.GetString121();
        }

        /// <summary>
        /// The input is lowercased only for matching. When nothing matches, the original raw text
        /// is returned unchanged, and empty input gives a fixed text.
        /// </summary>
        private static string WorksetReason(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return StringTable.GetString203();
            var s = raw.ToLowerInvariant();
            if (s.Contains(StringTable.GetString204())) return StringTable.GetString173();
            if (s.Contains(StringTable.GetString205())
                || s.Contains(StringTable.GetString206())
                || s.Contains(StringTable.GetString207())) return StringTable.GetString171();
            return raw;
        }

        /// <summary>
        /// Uses the invariant culture so the text does not depend on locale; for example, id 123456
        /// becomes "123456".
        /// </summary>
        private static string ElementIdToString(ElementId id)
        {
            if (id == null) return string.Empty;
            return id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
