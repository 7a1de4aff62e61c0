/*
 * These are helpers for copying sheets from one Revit document into another. A CopyRun carries the
 * source and destination documents, the copy options and a duplicate-type handler; its Aborted
 * flag is checked after each copy. TryResolveExisting looks in the destination for a view with the
 * same ViewType and name. CopyWholeView copies a view as an element, and CreatePlanLike rebuilds a
 * plan on the level with the same name. Schedule instances keep their segment where the API allows
 * it. CompareCounts then recounts the finished sheet and adds mismatch rows to the report, and
 * Safe turns most read failures into default values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using B;
using TextResources;

namespace App.Copying
{
    public static partial class SheetCopier
    {
        private const string EditName = "AlraDex: перенос листов из другой модели";

        // ---------------------------------------------------------------------
        // Разбиение копипаст экземпляров на вьюхах листа
        // ---------------------------------------------------------------------

        /// <summary>
        /// Только те экземпляры, что непосредственно лежат на данном листе
        /// (не сгруппированы и не расположены на вложенных видах).
        /// </summary>
        private static List<ElementId> OwnViewExecutionInstanceIds(Document doc, ViewSheet sheet)
        {
            var ids = new List<ElementId>();
            // Category ids are compared as long values through ElementIdHelper.IntegerValue, so
            // the set holds plain numbers rather than ElementIds.
            var skipCategories = new HashSet<long>
            {
                (long)BuiltInCategory.OST_TitleBlocks,           // основные надписи и штампы
                -2006060L,
                -2006080L,
                (long)BuiltInCategory.OST_Viewports,
            };

            // A collector scoped to the sheet can also return elements that the sheet does not
            // own, so the OwnerViewId check below drops them.
            foreach (Element e in new FilteredElementCollector(doc, sheet.Id).WhereElementIsNotElementType())
            {
                // Each element gets its own try, so an element that throws on a property read is
                // skipped and the scan goes on; such an element is left out of the count rather
                // than reported.
                try
                {
                    if (e == null || e.Category == null) continue;
                    if (e.OwnerViewId != sheet.Id) continue;                 // расположены на других (вложенных) видах
                    if (e is Viewport) continue;                             // координируется машиной видов
                    if (e is ScheduleSheetInstance) continue;                // координируется машиной спецификаций
                    if (e is PanelScheduleSheetInstance) continue;           // электроспеки - тоже
                    // Both null and InvalidElementId mean the element is not in a group; any other
                    // GroupId excludes it.
                    if (e.GroupId != null && e.GroupId != ElementId.InvalidElementId) continue; // состав группы перенесёт сама группа
                    if (skipCategories.Contains(ElementIdHelper.IntegerValue(e.Category.Id))) continue;
                    ids.Add(e.Id);
                }
                catch { }
            }
            // For a sheet with nothing of its own, the list is empty; CompareCounts uses its Count
            // as the annotation figure.
            return ids;
        }

        // ---------------------------------------------------------------------
        // Сверка состава листа и перенос обязательных видов
        // ---------------------------------------------------------------------

        /// <summary>Сведения о виде исходного файла и поиск уже имеющегося в проекте:
        /// тот же тип и то же имя.</summary>
        private static CopyItem TryResolveExisting(
            CopyRun run, View sourceView, ViewSheet target,
            out View existing)
        {
            ViewType type = sourceView.ViewType;
            var plan = sourceView as ViewPlan;
            Level level = null;
            // If reading GenLevel throws, or the view is not a ViewPlan, level stays null, which
            // later sends the view to ModelOther and skips the Level facts.
            try { level = plan != null ? plan.GenLevel : null; } catch { }

            var facts = new CopyItem
            {
                Name = Safe(() => sourceView.Name),
                Word = ViewWord(type),
            };
            // For example, a FloorPlan with a readable level becomes ModelPlan, a Section becomes
            // ModelOther, and a FloorPlan whose GenLevel failed also becomes ModelOther.
            if (type == ViewType.Legend) facts.Kind = ViewType2.Legend;
            else if (type == ViewType.DraftingView) facts.Kind = ViewType2.Drafting;
            else if (level != null && (type == ViewType.FloorPlan || type == ViewType.CeilingPlan || type == ViewType.EngineeringPlan))
                facts.Kind = ViewType2.ModelPlan;
            else facts.Kind = ViewType2.ModelOther;

            // Only non-template views of exactly the same ViewType qualify; if several share the
            // name, the first one in collector order is taken.
            existing = new FilteredElementCollector(run.Dest)
                .OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(v => !v.IsTemplate && v.ViewType == type &&
                    NameFormatter.Comparer.Equals(Safe(() => v.Name), facts.Name));

            facts.InDestination = existing != null;
            if (existing != null)
            {
                // The out parameter cannot be captured by the lambdas below, so it is copied into
                // a local first.
                View candidate = existing;
                // Safe returns false on an exception, so a failed check is treated the same as a
                // view that cannot be placed.
                facts.Free = Safe(() => Viewport.CanAddViewToSheet(run.Dest, target.Id, candidate.Id));
                if (!facts.Free)
                    facts.BusyOn = Safe(() => candidate.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER)?.AsString());
            }

            if (level != null)
            {
                facts.Level = Safe(() => level.Name);
                // FindLevel returns null for an empty name, so a level whose name could not be
                // read counts as absent from the destination.
                facts.LevelInDestination = FindLevel(run.Dest, facts.Level) != null;
            }
            return facts;
        }

        /// <summary>
        /// Each listed ViewType maps to its own display word; any other type gets the default
        /// entry.
        /// </summary>
        private static string ViewWord(ViewType type)
        {
            switch (type)
            {
                case ViewType.Legend: return StringTable.Text158();
                case ViewType.DraftingView: return StringTable.Text159();
                case ViewType.FloorPlan: return StringTable.Text160();
                case ViewType.CeilingPlan: return StringTable.Text161();
                case ViewType.EngineeringPlan: return StringTable.Text162();
                case ViewType.AreaPlan: return StringTable.Text163();
                case ViewType.Section: return StringTable.Text164();
                case ViewType.Elevation: return StringTable.Text165();
                case ViewType.ThreeD: return StringTable.Text166();
                case ViewType.Detail: return StringTable.Text167();
                case ViewType.Rendering: return StringTable.Text168();
                default: return StringTable.Text169();
            }
        }

        /// <summary>Вид — целиком, копированием элемента вида.</summary>
        private static View CopyWholeView(CopyRun run, View sourceView)
        {
            // The view is copied with the identity transform and the run's options, so duplicate
            // types go through run.Handler.
            ICollection<ElementId> copied = ElementTransformUtils.CopyElements(
                run.Source, new List<ElementId> { sourceView.Id }, run.Dest, Transform.Identity, run.Options);
            // The abort check runs right after the copy, so a cancellation raised by the handler
            // during the copy stops the run before the result is used.
            run.ThrowIfAborted();
            // The returned ids can include more than the view itself, so the first non-template
            // view of the source's ViewType is picked; null means none was found.
            foreach (ElementId id in copied)
            {
                var v = GetElement<View>(run.Dest, id);
                if (v != null && !v.IsTemplate && v.ViewType == sourceView.ViewType)
                    return v;
            }
            return null;
        }

        /// <summary>План этажа → новый план на одноимённом уровне. Шаблон, масштаб,
        /// детализация и границы — перенесённые.</summary>
        private static View CreatePlanLike(CopyRun run, ViewPlan sourceView)
        {
            // Precondition: the destination has a level with the same name as the source plan's
            // level; otherwise the run stops with a message that includes that name.
            Level level = FindLevel(run.Dest, sourceView.GenLevel.Name);
            if (level == null)
                throw new InvalidOperationException(StringTable.Text170() + sourceView.GenLevel.Name + StringTable.Text82());

            var sourceType = GetElement<ViewFamilyType>(run.Source, sourceView.GetTypeId());
            if (sourceType == null)
                throw new InvalidOperationException(StringTable.Text171());

            // Only types of the same ViewFamily are candidates, so a ceiling plan never gets a
            // floor-plan type.
            var planTypes = new FilteredElementCollector(run.Dest)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .Where(t => t.ViewFamily == sourceType.ViewFamily)
                .ToList();
            // A type with the same name is preferred; if the destination lacks it, the first type
            // of that family is used instead.
            ViewFamilyType destType =
                planTypes.FirstOrDefault(t => NameFormatter.Comparer.Equals(Safe(() => t.Name), sourceType.Name))
                ?? planTypes.FirstOrDefault();
            if (destType == null)
                throw new InvalidOperationException(StringTable.Text172());

            ViewPlan result = ViewPlan.Create(run.Dest, destType.Id, level.Id);

            // Each setter has its own guard, so a rejected name leaves Revit's default name while
            // scale and detail level are still applied.
            try { result.Name = sourceView.Name; } catch { }
            try { result.Scale = sourceView.Scale; } catch { }
            try { result.DetailLevel = sourceView.DetailLevel; } catch { }

            // The template is matched only by name in the destination; if none matches, the new
            // plan keeps no template.
            if (sourceView.ViewTemplateId != null && sourceView.ViewTemplateId != ElementId.InvalidElementId)
            {
                string templateName = Safe(() => run.Source.GetElement(sourceView.ViewTemplateId).Name);
                View dstTemplate = new FilteredElementCollector(run.Dest).OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(v => v.IsTemplate && NameFormatter.Comparer.Equals(Safe(() => v.Name), templateName));
                if (dstTemplate != null)
                    try { result.ViewTemplateId = dstTemplate.Id; } catch { }
            }

            // The crop settings are copied only when the source crop is active, and all three sit
            // in one try, so a failure on CropBox also skips CropBoxVisible.
            if (sourceView.CropBoxActive)
            {
                try
                {
                    result.CropBoxActive = true;
                    result.CropBox = sourceView.CropBox;
                    result.CropBoxVisible = sourceView.CropBoxVisible;
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Only the detail number is copied, and only when it is non-empty, writable and different;
        /// if Revit rejects the value, the destination keeps its own number.
        /// </summary>
        private static void CopyViewportSettings(Viewport src, Viewport dst)
        {
            try
            {
                string title = src.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString();
                var p = dst.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
                if (!string.IsNullOrEmpty(title) && p != null && !p.IsReadOnly && p.AsString() != title)
                    p.Set(title);
            }
            catch { }
        }

        // ---------------------------------------------------------------------
        // Спецификации и таблицы элементов
        // ---------------------------------------------------------------------

        /// <summary>
        /// Экземпляр спецификации с сохранением её места в ленте таблицы (сегмента строк):
        /// иначе родная спецификация, разрезанная на несколько таблиц на листе, слилась бы.
        /// </summary>
        private static ScheduleSheetInstance CreateScheduleInstance(
            Document destination, ElementId scheduleId, ElementId sheetId, ScheduleSheetInstance source)
        {
            // The segment-aware overload is tried first; a null result (negative segment) or any
            // exception falls through to the plain placement below.
            try
            {
                ScheduleSheetInstance created = CreateOnSegment(destination, scheduleId, sheetId, source);
                if (created != null) return created;
            }
            catch (MissingMethodException) { }
            catch (Exception) { }
            // The fallback uses the same point but no segment, and exceptions from it reach the
            // caller.
            return ScheduleSheetInstance.Create(destination, scheduleId, sheetId, source.Point);
        }

        /// <summary>
        /// Перегрузка с индексом сегмента есть не во всех версиях API; метод не встраивается,
        /// чтобы её отсутствие ловилось в вызывающем методе.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static ScheduleSheetInstance CreateOnSegment(
            Document destination, ElementId scheduleId, ElementId sheetId, ScheduleSheetInstance source)
        {
            int segment = source.SegmentIndex;
            // A negative index returns null, which makes the caller use the overload without a
            // segment.
            if (segment < 0) return null;
            return ScheduleSheetInstance.Create(destination, scheduleId, sheetId, source.Point, segment);
        }

        private static void AddRevisionPart(ViewSheet sheet, CopyOutcome2 report)
        {
            // If reading the revision ids fails, or the sheet has none, nothing is added to the
            // report.
            int count;
            try { count = sheet.GetAllRevisionIds().Count; }
            catch { return; }
            if (count == 0) return;

            // One row is added per sheet, with the revision count inside its text.
            report.Parts.Add(new CheckResult(
                StringTable.Text181() + count + StringTable.Text109(),
                false, null, StringTable.Text182()));
        }

        private static Element FindElementByName(Document document, string name)
        {
            // Only non-type elements of the OST_GuideGrid category are searched; the result is the
            // first match by name, or null.
            return new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_GuideGrid)
                .WhereElementIsNotElementType()
                .FirstOrDefault(e => NameFormatter.Comparer.Equals(Safe(() => e.Name), name));
        }

        /// <summary>Сверка состава перенесённого листа с составом исходного.</summary>
        private static void CompareCounts(Document doc, ElementId sheetId, SheetContentCounts expected, CopyOutcome2 report)
        {
            ViewSheet sheet = GetElement<ViewSheet>(doc, sheetId);
            // If the sheet is missing in the destination, the report is marked failed, earlier
            // parts are cleared and no count rows are added.
            if (sheet == null)
            {
                report.Failed = true;
                report.Reason = StringTable.Text185();
                report.Parts.Clear();
                return;
            }
            // Placeholder sheets return without any count rows.
            if (sheet.IsPlaceholder) return;

            int titleBlocks = 0;
            int views = 0;
            int schedules = 0;
            int annotations = 0;
            // All four counts share one try, so an exception partway through leaves the later
            // counts at zero, and those zeros then appear as mismatches.
            try
            {
                titleBlocks = new FilteredElementCollector(doc, sheetId).OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType().GetElementCount();
                views = sheet.GetAllViewports().Count;
                // Titleblock revision schedules are left out, and panel schedule instances are
                // added to the schedule total.
                schedules = new FilteredElementCollector(doc, sheetId).OfClass(typeof(ScheduleSheetInstance))
                                .Cast<ScheduleSheetInstance>().Count(s => !s.IsTitleblockRevisionSchedule)
                            + new FilteredElementCollector(doc, sheetId).OfClass(typeof(PanelScheduleSheetInstance)).GetElementCount();
                annotations = OwnViewExecutionInstanceIds(doc, sheet).Count;
            }
            catch { }

            // All four rows are always added in this order, including rows whose expected and
            // actual values are equal.
            report.Counts.Add(new CountMismatch(StringTable.Text186(), expected.TitleBlocks, titleBlocks));
            report.Counts.Add(new CountMismatch(StringTable.Text187(), expected.Views, views));
            report.Counts.Add(new CountMismatch(StringTable.Text188(), expected.Schedules, schedules));
            report.Counts.Add(new CountMismatch(StringTable.Text189(), expected.Annotations, annotations));
        }

        /// <summary>Переносит значения параметров одного элемента в одноимённые параметры другого.</summary>
        private static void AdoptTypesOfLabel(Element label, Element clone, params BuiltInParameter[] skip)
        {
            // Values flow from label into clone, one parameter at a time; each parameter has its
            // own try, so one failed Set does not stop the rest.
            foreach (Parameter target in label.Parameters)
            {
                try
                {
                    if (target == null || !target.HasValue || target.IsReadOnly) continue;
                    // Only string, integer and double parameters are copied; ElementId and other
                    // storage types are skipped.
                    if (target.StorageType != StorageType.String && target.StorageType != StorageType.Integer && target.StorageType != StorageType.Double) continue;
                    var bip = (target.Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;
                    if (bip == BuiltInParameter.ELEM_FAMILY_PARAM || skip.Contains(bip)) continue;

                    Parameter shadow;
                    // Lookup order: shared parameters by GUID, built-in ones by their enum value,
                    // and anything else by definition name.
                    if (target.IsShared) shadow = clone.get_Parameter(target.GUID);
                    else if (bip != BuiltInParameter.INVALID) shadow = clone.get_Parameter(bip);
                    else shadow = clone.LookupParameter(target.Definition.Name);
                    // The storage types must match, so a string parameter is never written into a
                    // numeric one with the same name.
                    if (shadow == null || shadow.IsReadOnly || shadow.StorageType != target.StorageType) continue;

                    switch (target.StorageType)
                    {
                        case StorageType.String:
                            // A null string is written as empty, and Set is called only when the
                            // value differs.
                            string text = target.AsString() ?? string.Empty;
                            if (shadow.AsString() != text) shadow.Set(text);
                            break;
                        case StorageType.Integer:
                            if (shadow.AsInteger() != target.AsInteger()) shadow.Set(target.AsInteger());
                            break;
                        default:
                            // Doubles are compared in internal units with a tolerance of 1e-9, so
                            // tiny rounding differences do not trigger a write.
                            if (Math.Abs(shadow.AsDouble() - target.AsDouble()) > 1e-9) shadow.Set(target.AsDouble());
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The sequence is lazy, so it reflects the document when it is enumerated; sheets with
        /// empty or unreadable numbers are skipped.
        /// </summary>
        private static IEnumerable<string> SheetNumbers(Document doc)
        {
            foreach (ViewSheet sheet in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                string number = Safe(() => sheet.SheetNumber);
                if (string.IsNullOrEmpty(number)) continue;
                yield return number;
            }
        }

        // ---------------------------------------------------------------------
        // Мелочи
        // ---------------------------------------------------------------------

        private static FamilySymbol FindTitleBlock(Document doc, string family, string type)
        {
            // Both the family name and the type name must match through NameFormatter.Comparer.
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType().OfType<FamilySymbol>()
                .FirstOrDefault(s => NameFormatter.Comparer.Equals(Safe(() => s.FamilyName), family) &&
                                     NameFormatter.Comparer.Equals(Safe(() => s.Name), type));
        }

        private static Level FindLevel(Document doc, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .FirstOrDefault(l => NameFormatter.Comparer.Equals(Safe(() => l.Name), name));
        }

        /// <summary>
        /// Any exception becomes default(T): null for references, false for bool and 0 for numbers.
        /// </summary>
        private static T Safe<T>(Func<T> action)
        {
            try { return action(); }
            catch { return default(T); }
        }

        private static void TryRollback(SubTransaction sub)
        {
            // A rollback happens only for a subtransaction that has started but not ended, and
            // errors are swallowed, so the call can sit in cleanup paths.
            try { if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack(); }
            catch { }
        }

        private static string Ucfirst(string value)
        {
            // Null and empty strings come back unchanged; otherwise only the first character is
            // upper-cased, with the current culture.
            return string.IsNullOrEmpty(value) ? value : char.ToUpper(value[0]) + value.Substring(1);
        }

        /// <summary>
        /// Holds the state shared by one copy run; Handler must be set before ThrowIfAborted is
        /// called.
        /// </summary>
        private sealed class CopyRun
        {
            public Document Source, Dest;
            public CopyPasteOptions Options;
            public SheetCopier2.DuplicateTypeHandler Handler;
            public bool CreatePlans;
            public readonly HashSet<long> Brought = new HashSet<long>();
            public void ThrowIfAborted(){ if (Handler.Aborted) throw new CopyAbortedException(); }
        }

        /// <summary>
        /// Carries no data; ThrowIfAborted throws it to unwind the run.
        /// </summary>
        private sealed class CopyAbortedException : Exception { }

        /// <summary>
        /// Holds the expected figures that CompareCounts sets against the actual counts on the
        /// destination sheet.
        /// </summary>
        private sealed class SheetContentCounts
        {
            public int TitleBlocks, Views, Schedules, Annotations;
        }
    }
}
