/*
 * Finds clutter in a Revit document and applies bulk edits to it. Scan builds one CleanupTarget
 * per kind of clutter. Clean deletes the chosen targets inside a transaction group, trying each
 * target as one batch and falling back to one element at a time, then removes CAD types that no
 * instance uses any more. SetPhase writes the created-phase parameter on given elements. Join
 * pairs elements, either by touching bounding boxes or by existing joins, and then joins or
 * unjoins each pair. Every model write runs in a transaction with WarningSwallower attached, and
 * results come back as an OpResult with a count and failure messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using CleanupKind = App.Ribbon.BrowserSection;

namespace AlraDex.ModelTools.Services
{
    /// <summary>
    /// Действия над моделью: очистка хвостов, смена стадии создания и
    /// соединение элементов. Всё, что меняет модель, идёт в транзакции.
    /// </summary>
    public static class ModelToolsService
    {
        /// <summary>Классы элементов для простой классовой выборки.</summary>
        public static readonly System.Type[] CleanupClasses =
        {
            typeof(ImportInstance),
            typeof(Viewport),
            typeof(View),
            typeof(ParameterFilterElement),
            typeof(Group),
            typeof(GroupType)
        };

        /// <summary>
        /// Элементы простых классов: CAD, виды, фильтры, шаблоны и группы.
        /// </summary>
        public static List<ElementId> CleanupIds(Document doc)
        {
            // Returns every element of the CleanupClasses, whether or not it is a cleanup
            // candidate; the view model keeps these numbers to tell whether a deleted id concerns
            // cleanup. A null document or any collector failure yields an empty list rather than
            // an exception.
            if (doc == null)
            {
                return new List<ElementId>();
            }
            try
            {
                // One ElementClassFilter per class, combined with LogicalOrFilter, lets a single
                // collector pass cover all six classes.
                return new FilteredElementCollector(doc)
                    .WherePasses(new LogicalOrFilter(CleanupClasses.Select(type => (ElementFilter)new ElementClassFilter(type)).ToList()))
                    .ToElementIds()
                    .ToList();
            }
            catch
            {
                return new List<ElementId>();
            }
        }

        /// <summary>
        /// Что можно убрать из модели и почему. Порядок групп фиксирован.
        /// </summary>
        /// <param name="openViews">
        /// Виды, открытые в Revit прямо сейчас: в список они не попадают.
        /// </param>
        public static List<CleanupTarget> Scan(Document doc, ICollection<ElementId> openViews = null)
        {
            // A null document gives an empty list, not null.
            var targets = new List<CleanupTarget>();
            if (doc == null)
            {
                return targets;
            }
            // Groups are appended in a fixed order: CAD, views, filters, templates, group types.
            // Each builder catches its own errors, so a failing query leaves only that group empty
            // or partial and the others still appear.
            targets.Add(CadImports(doc));
            targets.Add(UnplacedViews(doc, openViews));
            targets.Add(UnusedFilters(doc));
            targets.Add(UnusedTemplates(doc));
            targets.Add(UnusedGroupTypes(doc));
            return targets.Where(t => t != null).ToList();
        }

        private static CleanupTarget CadImports(Document doc)
        {
            var t = new CleanupTarget
            {
                Kind = CleanupKind.Cad,
                Name = "Вставки CAD (импорты и связи)",
                Hint = "Файлы DWG/DXF, вставленные в модель. Тянут за собой шрифты, слои и вес."
            };
            try
            {
                // Every ImportInstance in the document is listed; no further condition is applied.
                t.Ids.AddRange(new FilteredElementCollector(doc)
                    .OfClass(typeof(ImportInstance))
                    .Select(e => e.Id));
            }
            catch
            {
            }
            return t;
        }

        private static CleanupTarget UnplacedViews(Document doc, ICollection<ElementId> openViews)
        {
            var t = new CleanupTarget
            {
                Kind = CleanupKind.Views,
                Name = "Виды не на листах",
                Hint = "Рабочие виды, которые никуда не легли. Черновики копятся десятками и замедляют открытие модели. Спецификации и открытые сейчас виды в список не входят."
            };
            try
            {
                // Ids of views shown on some sheet, taken from the ViewId of each Viewport.
                var placed = new HashSet<ElementId>(new FilteredElementCollector(doc)
                    .OfClass(typeof(Viewport))
                    .Cast<Viewport>()
                    .Select(v => v.ViewId));
                // A null openViews is treated as no open views.
                var open = new HashSet<ElementId>(openViews ?? new List<ElementId>());
                // Templates, views that cannot be printed, schedules of any kind, sheets and
                // legends are never offered. For example, a floor plan that is on no sheet, is not
                // open, and has no dependent view on a sheet is listed; the same plan with a
                // dependent on a sheet is not.
                t.Ids.AddRange(new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate
                        && v.CanBePrinted
                        && !(v is ViewSchedule)
                        && v.ViewType != ViewType.Schedule
                        && v.ViewType != ViewType.ColumnSchedule
                        && v.ViewType != ViewType.PanelSchedule
                        && v.ViewType != ViewType.DrawingSheet
                        && v.ViewType != ViewType.Legend
                        && !placed.Contains(v.Id)
                        && !open.Contains(v.Id)
                        && !HasPlacedDependent(v, placed))
                    .Select(v => v.Id));
            }
            catch
            {
            }
            return t;
        }

        // Вид, у которого зависимый вид стоит на листе, тоже считается размещённым.
        private static bool HasPlacedDependent(View view, HashSet<ElementId> placed)
        {
            try
            {
                // If reading the dependents throws, the view is treated as having none placed, so
                // it can still be listed.
                return view.GetDependentViewIds().Any(placed.Contains);
            }
            catch
            {
                return false;
            }
        }

        private static CleanupTarget UnusedFilters(Document doc)
        {
            var t = new CleanupTarget
            {
                Kind = CleanupKind.Filters,
                Name = "Неиспользуемые фильтры видов",
                Hint = "Фильтры, не подключённые ни к одному виду и шаблону."
            };
            try
            {
                // Collects filters applied to any view. OfClass(View) also returns templates, so
                // filters used only by a template count as used.
                var used = new HashSet<ElementId>();
                foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)))
                {
                    ICollection<ElementId> filters;
                    // A view whose GetFilters throws is skipped, so filters used only by such a
                    // view end up listed as unused.
                    try { filters = v.GetFilters(); }
                    catch { continue; }
                    foreach (ElementId id in filters)
                    {
                        used.Add(id);
                    }
                }
                t.Ids.AddRange(new FilteredElementCollector(doc)
                    .OfClass(typeof(ParameterFilterElement))
                    .Where(f => !used.Contains(f.Id))
                    .Select(f => f.Id));
            }
            catch
            {
            }
            return t;
        }

        private static CleanupTarget UnusedTemplates(Document doc)
        {
            var t = new CleanupTarget
            {
                Kind = CleanupKind.Templates,
                Name = "Неиспользуемые шаблоны видов",
                Hint = "Шаблоны, не назначенные ни одному виду."
            };
            try
            {
                // Template ids assigned to ordinary views; InvalidElementId means the view has no
                // template and is dropped.
                var used = new HashSet<ElementId>(new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .Select(v => v.ViewTemplateId)
                    .Where(id => id != null && id != ElementId.InvalidElementId));
                // A template is unused when no non-template view points at it through
                // ViewTemplateId.
                t.Ids.AddRange(new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v.IsTemplate && !used.Contains(v.Id))
                    .Select(v => v.Id));
            }
            catch
            {
            }
            return t;
        }

        private static CleanupTarget UnusedGroupTypes(Document doc)
        {
            var t = new CleanupTarget
            {
                Kind = CleanupKind.Groups,
                Name = "Группы без экземпляров",
                Hint = "Типы групп, которых нет в модели ни одной штуки."
            };
            try
            {
                // Type ids of all placed Group instances; a GroupType whose id is missing from
                // this set has no instance in the model.
                var used = new HashSet<ElementId>(new FilteredElementCollector(doc)
                    .OfClass(typeof(Group))
                    .Cast<Group>()
                    .Select(g => g.GetTypeId()));
                t.Ids.AddRange(new FilteredElementCollector(doc)
                    .OfClass(typeof(GroupType))
                    .Where(g => !used.Contains(g.Id))
                    .Select(g => g.Id));
            }
            catch
            {
            }
            return t;
        }

        /// <summary>Удаляет выбранное в одной группе транзакций.</summary>
        public static OpResult Clean(Document doc, IEnumerable<CleanupTarget> targets)
        {
            // Null arguments return an empty result with Done at zero.
            var r = new OpResult();
            if (doc == null || targets == null)
            {
                return r;
            }
            // The whole cleanup lands in one group, and each TryDelete opens its own transaction
            // inside it; this is what lets one target fail while the others stay deleted.
            using (var group = ApiContext.BeginGroup(doc, "AlraDex: очистка модели"))
            {
                foreach (CleanupTarget t in targets)
                {
                    if (t.Ids.Count == 0)
                    {
                        continue;
                    }
                    // CAD type ids are read before deletion, because once the instances are gone
                    // their GetTypeId can no longer be read.
                    List<ElementId> typeIds = t.Kind == CleanupKind.Cad ? TypesOf(doc, t.Ids) : null;
                    string fault;
                    // Пачку целиком Revit отклоняет, если хотя бы один элемент
                    // удалить нельзя; тогда удаляем поштучно.
                    if (TryDelete(doc, t.Ids, out fault))
                    {
                        // Batch success counts the whole target at once, e.g. 12 ids add 12 to
                        // Done.
                        r.Done += t.Ids.Count;
                    }
                    else
                    {
                        DeleteOneByOne(doc, t, r);
                    }
                    // Типы удалённых вставок CAD, которыми больше никто не пользуется.
                    if (t.Kind == CleanupKind.Cad)
                    {
                        // Runs whether the instances went in one batch or one by one; types still
                        // used by surviving instances are filtered out inside.
                        DeleteUnusedCadTypes(doc, typeIds);
                    }
                }
                // Assimilate merges the inner transactions into a single undo entry; when nothing
                // was deleted the group is rolled back, and any CAD type removals inside it are
                // undone too.
                if (r.Done > 0)
                {
                    group.Assimilate();
                }
                else
                {
                    group.RollBack();
                }
            }
            return r;
        }

        // Пакет отклоняется целиком, стоит одному элементу оказаться
        // неудаляемым.
        private static bool TryDelete(Document doc, ICollection<ElementId> ids, out string failure)
        {
            // Returns true only after a successful commit, and failure stays null in that case. An
            // exception from Delete rolls back and is turned into text, and a commit that Revit
            // rejects reports the cause through RolledBack.
            failure = null;
            using (Transaction t = ApiContext.Begin(doc, "AlraDex: очистка модели"))
            {
                // Warnings are removed before commit so they cannot block the batch; errors are
                // left alone and still make Revit reject it.
                t.SetFailureHandlingOptions(t.GetFailureHandlingOptions()
                    .SetFailuresPreprocessor(new WarningSwallower()));
                try
                {
                    doc.Delete(ids);
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    failure = RevitErrors.Explain(ex);
                    return false;
                }
                string cause;
                if (!ApiContext.Commit(t, out cause))
                {
                    failure = ApiContext.RolledBack("Revit отменил удаление.", cause);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Collects distinct type ids of the given elements. Missing elements, elements without a
        /// type, and elements that throw are skipped.
        /// </summary>
        private static List<ElementId> TypesOf(Document doc, IEnumerable<ElementId> ids)
        {
            var types = new List<ElementId>();
            foreach (ElementId id in ids)
            {
                try
                {
                    ElementId typeId = doc.GetElement(id)?.GetTypeId();
                    if (typeId != null && typeId != ElementId.InvalidElementId && !types.Contains(typeId))
                    {
                        types.Add(typeId);
                    }
                }
                catch
                {
                }
            }
            return types;
        }

        // Типы, которыми пользуется другой сохранённый ImportInstance,
        // трогать нельзя: получится выкинуть типы из живого экземпляра.
        private static void DeleteUnusedCadTypes(Document doc, List<ElementId> candidates)
        {
            // Type ids of the ImportInstances still in the model after deletion, including
            // instances that failed to delete.
            List<ElementId> used;
            try
            {
                used = new FilteredElementCollector(doc)
                    .OfClass(typeof(ImportInstance))
                    .Select(i => i.GetTypeId())
                    .ToList();
            }
            catch
            {
                // If the surviving instances cannot be listed, no type is deleted, because a type
                // that is still used cannot be ruled out.
                return;
            }
            // Types that no remaining instance uses, minus those already gone from the document,
            // for example a type removed together with its last instance.
            List<ElementId> leftovers = candidates
                .Where(t => !used.Contains(t) && doc.GetElement(t) != null)
                .ToList();
            if (leftovers.Count == 0)
            {
                return;
            }
            string fault;
            if (TryDelete(doc, leftovers, out fault))
            {
                return;
            }
            // Per-type retries run after a batch rejection; their outcomes are not recorded and
            // never add to Done.
            foreach (ElementId id in leftovers)
            {
                TryDelete(doc, new List<ElementId> { id }, out fault);
            }
        }

        /// <summary>
        /// Each id gets its own transaction, so one undeletable element does not stop the rest.
        /// </summary>
        private static void DeleteOneByOne(Document doc, CleanupTarget target, OpResult result)
        {
            foreach (ElementId id in target.Ids)
            {
                // An element already absent counts as done, for example one removed as a dependent
                // of an element deleted earlier in this loop.
                if (doc.GetElement(id) == null)
                {
                    result.Done++;
                    continue;
                }
                // The description is taken before deletion is attempted; a failure is recorded as
                // "target name: description: reason".
                string who = DescribeElement(doc, id);
                string fault;
                if (TryDelete(doc, new List<ElementId> { id }, out fault))
                {
                    result.Done++;
                }
                else
                {
                    result.Failures.Add(target.Name + ": " + who + ": " + fault);
                }
            }
        }

        /// <summary>
        /// Gives «Name» (id 123) when the element has a name, and элемент (id 123) when the name is
        /// empty, the element is missing, or reading it throws.
        /// </summary>
        private static string DescribeElement(Document doc, ElementId id)
        {
            try
            {
                string name = doc.GetElement(id)?.Name;
                return (string.IsNullOrEmpty(name) ? "элемент" : "«" + name + "»") + " (id " + id + ")";
            }
            catch
            {
                return "элемент (id " + id + ")";
            }
        }

        /// <summary>
        /// Снимает предупреждения; ошибки оставляет Revit.
        /// </summary>
        private class WarningSwallower : IFailuresPreprocessor
        {
            /// <summary>
            /// Warnings are deleted; any other severity is left to Revit, and Continue lets the
            /// transaction proceed with them.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                foreach (FailureMessageAccessor m in accessor.GetFailureMessages())
                {
                    if (m.GetSeverity() == FailureSeverity.Warning)
                    {
                        accessor.DeleteWarning(m);
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Стадии документа.
        /// </summary>
        public static List<Phase> Phases(Document doc)
        {
            // Copies the document's phases in their collection order; an error stops the copy and
            // returns what was gathered so far.
            var phases = new List<Phase>();
            if (doc == null)
            {
                return phases;
            }
            try
            {
                foreach (Phase p in doc.Phases)
                {
                    phases.Add(p);
                }
            }
            catch
            {
            }
            return phases;
        }

        /// <summary>
        /// Выставляет стадию создания выбранным элементам. Элементы без свойства
        /// или с заблокированным (<c>IsReadOnly</c>) пропускаются молча.
        /// </summary>
        public static OpResult SetPhase(Document doc, ICollection<ElementId> ids, ElementId phaseId)
        {
            // All edits share one transaction, so they are committed or discarded together.
            var r = new OpResult();
            // A null document, null or empty ids, or a null phase returns an empty result without
            // opening a transaction.
            if (doc == null || ids == null || ids.Count == 0 || phaseId == null)
            {
                return r;
            }
            using (Transaction t = ApiContext.Begin(doc, "AlraDex: стадия создания"))
            {
                t.SetFailureHandlingOptions(t.GetFailureHandlingOptions()
                    .SetFailuresPreprocessor(new WarningSwallower()));
                foreach (ElementId id in ids)
                {
                    Element e = doc.GetElement(id);
                    if (e == null)
                    {
                        continue;
                    }
                    Parameter p;
                    try
                    {
                        p = e.get_Parameter(BuiltInParameter.PHASE_CREATED);
                    }
                    catch
                    {
                        continue;
                    }
                    // Missing elements, elements without a created phase, and read-only parameters
                    // are skipped without a failure entry; a Set that returns false adds to
                    // neither count.
                    if (p == null || p.IsReadOnly)
                    {
                        continue;
                    }
                    try
                    {
                        if (p.Set(phaseId))
                        {
                            r.Done++;
                        }
                    }
                    catch (Exception ex)
                    {
                        r.Failures.Add(id + ": " + RevitErrors.Explain(ex));
                    }
                }
                // A rejected commit resets Done to zero, because none of the edits stayed.
                // Per-element failure messages gathered earlier are kept, followed by the rollback
                // message.
                string cause;
                if (!ApiContext.Commit(t, out cause))
                {
                    r.Done = 0;
                    r.Failures.Add(ApiContext.RolledBack("Revit отменил изменение стадии, модель не изменена.", cause));
                }
            }
            return r;
        }

        /// <summary>
        /// Соединяет выбранные элементы между собой (join) или снимает соединение
        /// (unjoin).
        /// </summary>
        public static OpResult Join(Document doc, IList<ElementId> ids, bool join)
        {
            // Fewer than two ids, or a null document, returns an empty result; ids that no longer
            // resolve to elements are dropped before planning.
            var r = new OpResult();
            if (doc == null || ids == null || ids.Count < 2)
            {
                return r;
            }
            var elements = ids
                .Select(id => doc.GetElement(id))
                .Where(e => e != null)
                .ToList();
            // Joining considers pairs whose boxes touch, while unjoining considers pairs already
            // joined to each other inside the selection.
            List<Tuple<Element, Element>> plan = join
                ? OverlappingPairs(elements)
                : JoinedPairs(doc, elements);
            if (plan.Count == 0)
            {
                return r;
            }
            // Pair failures are only counted, and the first one is kept as an example, so the
            // report stays one line however many pairs fail.
            int fault = 0;
            string first = null;
            using (Transaction t = ApiContext.Begin(doc, join ? "AlraDex: соединить элементы" : "AlraDex: разъединить элементы"))
            {
                t.SetFailureHandlingOptions(t.GetFailureHandlingOptions()
                    .SetFailuresPreprocessor(new WarningSwallower()));
                foreach (Tuple<Element, Element> p in plan)
                {
                    try
                    {
                        // Checking the current join state first skips pairs that need no change,
                        // so Done counts only real changes.
                        bool already = JoinGeometryUtils.AreElementsJoined(doc, p.Item1, p.Item2);
                        if (join && !already)
                        {
                            JoinGeometryUtils.JoinGeometry(doc, p.Item1, p.Item2);
                            r.Done++;
                        }
                        else if (!join && already)
                        {
                            JoinGeometryUtils.UnjoinGeometry(doc, p.Item1, p.Item2);
                            r.Done++;
                        }
                    }
                    catch (Exception ex)
                    {
                        fault++;
                        if (first == null)
                        {
                            first = Name(p.Item1) + " и " + Name(p.Item2) + ": " + RevitErrors.Explain(ex);
                        }
                    }
                }
                // When the commit is rejected the method returns at once with Done reset to zero,
                // and the per-pair failure line is not added.
                string cause;
                if (!ApiContext.Commit(t, out cause))
                {
                    r.Done = 0;
                    r.Failures.Add(ApiContext.RolledBack("Revit отменил операцию, модель не изменена.", cause));
                    return r;
                }
            }
            if (fault > 0)
            {
                r.Failures.Add("Revit не " + (join ? "соединил" : "разъединил") + " пар: " + fault + ". Например, " + first);
            }
            return r;
        }

        /// <summary>
        /// Пары, чьи габаритные боксы пересекаются или отстоят друг от друга
        /// не более чем на 1 мм по каждой оси.
        /// </summary>
        private static List<Tuple<Element, Element>> OverlappingPairs(List<Element> elements)
        {
            // One millimetre expressed in feet, Revit's internal length unit; gaps up to this size
            // still count as touching.
            const double eps = 1.0 / 304.8;
            var boxes = new List<Tuple<Element, BoundingBoxXYZ>>();
            foreach (Element e in elements)
            {
                BoundingBoxXYZ b = null;
                try
                {
                    b = e.get_BoundingBox(null);
                }
                catch
                {
                }
                // Elements with no bounding box in model space take no part in any pair.
                if (b != null)
                {
                    boxes.Add(Tuple.Create(e, b));
                }
            }
            var pairs = new List<Tuple<Element, Element>>();
            for (int i = 0; i < boxes.Count; i++)
            {
                BoundingBoxXYZ a = boxes[i].Item2;
                // Each unordered pair is tested once: n boxes give n(n-1)/2 checks, e.g. 4 boxes
                // give 6.
                for (int k = i + 1; k < boxes.Count; k++)
                {
                    BoundingBoxXYZ b = boxes[k].Item2;
                    // On each axis the boxes are rejected only if one starts more than eps past
                    // the other's end. For example, with a.Max.X = 10 and b.Min.X = 10.002 ft (a
                    // gap of about 0.61 mm), 10.002 − 0.00328 is below 10, so the pair is kept.
                    if (a.Min.X - eps > b.Max.X || b.Min.X - eps > a.Max.X)
                    {
                        continue;
                    }
                    if (a.Min.Y - eps > b.Max.Y || b.Min.Y - eps > a.Max.Y)
                    {
                        continue;
                    }
                    if (a.Min.Z - eps > b.Max.Z || b.Min.Z - eps > a.Max.Z)
                    {
                        continue;
                    }
                    pairs.Add(Tuple.Create(boxes[i].Item1, boxes[k].Item1));
                }
            }
            return pairs;
        }

        /// <summary>
        /// Уже соединённые пары внутри выделения, каждая по одному разу.
        /// </summary>
        private static List<Tuple<Element, Element>> JoinedPairs(Document doc, List<Element> elements)
        {
            // Element ids must be distinct here, because ToDictionary rejects a repeated key.
            Dictionary<ElementId, Element> byId = elements.ToDictionary(e => e.Id);
            var pairs = new List<Tuple<Element, Element>>();
            // Each joined pair is met twice, once from each element, and the shared key keeps only
            // the first.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Element e in elements)
            {
                ICollection<ElementId> joined;
                try
                {
                    joined = JoinGeometryUtils.GetJoinedElements(doc, e);
                }
                catch
                {
                    continue;
                }
                foreach (ElementId otherId in joined)
                {
                    Element other;
                    if (byId.TryGetValue(otherId, out other))
                    {
                        // The two ids are ordered by ordinal string comparison, so ids 5 and 12
                        // give "12|5" whichever side finds the pair first.
                        string key = string.CompareOrdinal(e.Id.ToString(), otherId.ToString()) < 0
                            ? e.Id + "|" + otherId
                            : otherId + "|" + e.Id;
                        if (seen.Add(key))
                        {
                            pairs.Add(Tuple.Create(e, other));
                        }
                    }
                }
            }
            return pairs;
        }

        private static string Name(Element element)
        {
            try
            {
                // Gives the category name and id, or Элемент and the id when there is no category;
                // reading failures fall back to элемент.
                return (element.Category != null ? element.Category.Name : "Элемент") + " " + element.Id;
            }
            catch
            {
                return "элемент";
            }
        }
    }
}
