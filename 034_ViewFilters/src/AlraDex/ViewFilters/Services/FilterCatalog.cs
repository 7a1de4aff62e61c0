/*
 * Builds and maintains the data behind a Revit view-filter panel. A FilterSnapshot maps each view
 * or template that can carry filters to its filter ids, its template and whether its own filters
 * take effect. The filter list, view counts, per-filter view list and settings source are all read
 * from that snapshot, so views are not queried again for each filter. Snapshot builds it once from
 * every View, and Refresh patches it from deleted ids and changed views. Look and Apply both pick
 * a source with SourceId, which prefers a template, then confirm in the model that the filter is
 * still there. Apply, Rename and DeleteUnused edit the model inside one transaction, with each
 * view or filter in its own subtransaction so that a single failure is rolled back and counted
 * without undoing the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;

namespace AlraDex.ViewFilters.Services
{
    /// <summary>Список фильтров с числом видов, где они стоят, и снимок видов
    /// (какие фильтры есть у какого вида), чтобы список не считал фильтры по
    /// одному.</summary>
    public static class FilterCatalog
    {
        /// <summary>
        /// Needs a snapshot already built by Snapshot, because view counts come from it. With a
        /// null document or snapshot the result is an empty list, not null.
        /// </summary>
        public static List<FilterRow> Filters(Document doc, FilterSnapshot snapshot)
        {
            List<FilterRow> rows = new List<FilterRow>();
            if (doc == null || snapshot == null) return rows;
            FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement));
            foreach (Element element in collector)
            {
                // A filter whose row cannot be built is left out, because RowOf returns null on
                // any exception, so one bad filter does not fail the whole scan.
                FilterRow row = RowOf(doc, element as ParameterFilterElement, snapshot);
                if (row != null) rows.Add(row);
            }
            // Sorted by name with the current culture, so the order follows the user's locale
            // rather than ordinal character codes.
            return rows.OrderBy(f => f.Name, StringComparer.CurrentCulture).ToList();
        }
        /// <summary>Строка списка по одному фильтру.</summary>
        public static FilterRow RowOf(Document doc, ParameterFilterElement filter, FilterSnapshot snapshot)
        {
            if (filter == null || snapshot == null) return null;
            try
            {
                List<Category> categories = CategoriesOf(doc, filter);
                // CategoriesOf has already sorted the categories by name, so the sketch shape
                // comes from the alphabetically first category. A filter with no known category
                // passes null, and SampleShapes.Of then falls back to Wall.
                return new FilterRow
                {
                    Id = filter.Id,
                    Name = filter.Name,
                    Views = snapshot.Uses(filter.Id),
                    Categories = CategoryNames(categories),
                    Shape = SampleShapes.Of(categories.Count > 0 ? Key(categories[0].Id) : (long?)null)
                };
            }
            catch
            {
                return null;
            }
        }
        /// <summary>Снимок всех видов и шаблонов, к которым применимы фильтры.</summary>
        public static FilterSnapshot Snapshot(Document doc)
        {
            FilterSnapshot snapshot = new FilterSnapshot();
            if (doc == null) return snapshot;
            FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(typeof(View));
            foreach (Element element in collector)
            {
                ViewState state = StateOf(element as View);
                // StateOf returns null for invalid views and for kinds that take no filters, and
                // those are not stored, so every entry is a view or template that can carry
                // filters. Entries are keyed by Key(Id).
                if (state != null) snapshot.Views[Key(state.Id)] = state;
            }
            return snapshot;
        }
        /// <summary>Переносит изменения модели на снимок видов. <paramref name="deleted"/>
        /// это Id удалённых элементов, <paramref name="touched"/> это изменённые виды.
        /// Возвращает, изменился ли снимок.</summary>
        public static bool Refresh(Document doc, FilterSnapshot snapshot, IEnumerable<View> touched, IEnumerable<ElementId> deleted)
        {
            // Returns true only when an entry was removed, or an entry was added or differs by
            // SameState, so a caller can skip rebuilding the list when nothing relevant changed.
            if (doc == null || snapshot == null) return false;
            bool changed = false;
            if (deleted != null)
            {
                // Deleted ids of any element kind are tried; ids that are not stored views simply
                // miss the dictionary and leave changed alone.
                foreach (ElementId id in deleted)
                {
                    if (id == null) continue;
                    if (snapshot.Views.Remove(Key(id))) changed = true;
                }
            }
            // Keys of changed templates are collected here so that the views under them can be
            // re-read after this loop.
            HashSet<long> templates = new HashSet<long>();
            if (touched != null)
            {
                foreach (View view in touched)
                {
                    ViewState state = StateOf(view);
                    long key;
                    // A view whose Id cannot be read is skipped without touching the snapshot.
                    try { key = Key(view.Id); }
                    catch { continue; }
                    if (state == null)
                    {
                        // A touched view that StateOf now rejects is dropped, so it stops counting
                        // for any filter.
                        if (snapshot.Views.Remove(key)) changed = true;
                        continue;
                    }
                    if (state.IsTemplate) templates.Add(key);
                    ViewState known;
                    // The entry is overwritten every time, but changed is raised only for a new
                    // key or a differing state. For example, the same name and filters under a new
                    // template still count as a change.
                    if (!snapshot.Views.TryGetValue(key, out known) || !SameState(known, state)) changed = true;
                    snapshot.Views[key] = state;
                }
            }
            // Изменился шаблон: виды с ним Revit изменёнными не присылает,
            // поэтому их состояние пересчитывается здесь.
            if (templates.Count > 0)
            {
                // The list is materialised first so the loop can write into the dictionary without
                // modifying the collection it is enumerating.
                List<ViewState> dependent = snapshot.Views.Values.Where(v => templates.Contains(v.TemplateId)).ToList();
                foreach (ViewState old in dependent)
                {
                    // A dependent view that can no longer be read is left as it was rather than
                    // removed.
                    ViewState fresh = StateOf(doc.GetElement(old.Id) as View);
                    if (fresh == null) continue;
                    if (SameState(old, fresh)) continue;
                    snapshot.Views[Key(old.Id)] = fresh;
                    changed = true;
                }
            }
            return changed;
        }
        /// <summary>Состояние вида, относящееся к фильтрам: действует ли на нём фильтр,
        /// на каком шаблоне он и какие фильтры на нём уже есть.</summary>
        public static ViewState StateOf(View view)
        {
            if (view == null) return null;
            try
            {
                if (!view.IsValidObject) return null;
                // Шаблон берётся всегда, иной вид только если вид такого типа
                // вообще принимает фильтры.
                if (!view.IsTemplate && !KindSupports(view)) return null;
                ViewState state = new ViewState { Id = view.Id, Name = view.Name, IsTemplate = view.IsTemplate };
                if (!view.IsTemplate)
                {
                    ElementId templateId = view.ViewTemplateId;
                    bool hasTemplate = templateId != null && templateId != ElementId.InvalidElementId;
                    // 0 stands for "no template" and is the value Refresh matches against template
                    // keys.
                    state.TemplateId = hasTemplate ? Key(templateId) : 0;
                    View template = hasTemplate ? view.Document.GetElement(templateId) as View : null;
                    // A view's own filters count only if it has no template, or its template does
                    // not control the filters parameter. A template id that resolves to no View is
                    // passed as null and counts as not controlling.
                    state.Supports = !hasTemplate || !TemplateControlsFilters(template);
                }
                else state.Supports = true;
                ICollection<ElementId> filters = null;
                // A failure while reading filters leaves the set empty instead of dropping the
                // whole view.
                try { filters = view.GetFilters(); }
                catch { }
                if (filters != null) foreach (ElementId id in filters) state.Filters.Add(Key(id));
                return state;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Compares every field except Id, which is already the lookup key. Filter sets are
        /// compared as sets, so their order does not matter.
        /// </summary>
        private static bool SameState(ViewState first, ViewState second)
        {
            return first.Name == second.Name
                && first.IsTemplate == second.IsTemplate
                && first.TemplateId == second.TemplateId
                && first.Supports == second.Supports
                && first.Filters.SetEquals(second.Filters);
        }
        // Категории фильтра по имени. Категории, которых этот Revit не знает
        // (null), пропускаются.
        private static List<Category> CategoriesOf(Document doc, ParameterFilterElement filter)
        {
            // Any API failure gives an empty list, which leaves the category text blank and the
            // shape at Wall.
            try
            {
                return filter.GetCategories()
                    .Select(id => Category.GetCategory(doc, id))
                    .Where(c => c != null)
                    .OrderBy(c => c.Name, StringComparer.CurrentCulture)
                    .ToList();
            }
            catch { return new List<Category>(); }
        }
        // Не больше трёх названий, остальные числом.
        private static string CategoryNames(List<Category> categories)
        {
            List<string> names = categories.Select(c => c.Name).ToList();
            if (names.Count == 0) return string.Empty;
            // For example, three names give "A, B, C", while five names give "A, B, C и ещё 2".
            if (names.Count <= 3) return string.Join(", ", names);
            return string.Join(", ", names.Take(3)) + " и ещё " + (names.Count - 3);
        }
        // Легенды, спецификации, листы и браузеры фильтров не принимают.
        private static bool KindSupports(View view)
        {
            // If ViewType cannot be read, the view is treated as one that takes no filters.
            try
            {
                return view.ViewType != ViewType.Legend
                    && view.ViewType != ViewType.Schedule
                    && view.ViewType != ViewType.DrawingSheet
                    && view.ViewType != ViewType.ProjectBrowser
                    && view.ViewType != ViewType.SystemBrowser;
            }
            catch { return false; }
        }
        // Управляет ли шаблон фильтрами: параметр фильтров среди управляемых
        // и не исключён из управления.
        private static bool TemplateControlsFilters(View template)
        {
            if (template == null) return false;
            ElementId filtersParam = new ElementId(BuiltInParameter.VIS_GRAPHICS_FILTERS);
            // Controlled means listed among template parameters and not excluded, and a null
            // exclusion list counts as no exclusions. If any call throws, the template is assumed
            // to control filters, which marks its views as not supporting them.
            try
            {
                IList<ElementId> controlled = template.GetTemplateParameterIds();
                if (controlled == null || !controlled.Any(id => id == filtersParam)) return false;
                ICollection<ElementId> exceptions = template.GetNonControlledTemplateParameterIds();
                return exceptions == null || !exceptions.Any(id => id == filtersParam);
            }
            catch { return true; }
        }
        // Вид или шаблон, с которого берутся настройки фильтра.
        public static ElementId SourceId(FilterSnapshot snapshot, ElementId filterId)
        {
            // Only entries where the filter takes effect qualify. For example, a filter on view
            // 500 and template 900 gives 900, and a filter on views 500 and 300 only gives 300.
            if (snapshot == null || filterId == null) return null;
            long key = Key(filterId);
            ViewState best = null;
            foreach (ViewState state in snapshot.Views.Values)
            {
                if (!state.Supports || !state.Filters.Contains(key)) continue;
                if (best == null || Before(state, best)) best = state;
            }
            return best == null ? null : best.Id;
        }
        // Шаблон предпочтительнее вида: он задаёт фильтры на всех своих видах.
        // Дальше меньший Id.
        private static bool Before(ViewState first, ViewState second)
        {
            if (first.IsTemplate != second.IsTemplate) return first.IsTemplate;
            return Key(first.Id) < Key(second.Id);
        }
        // Источник годится, только если фильтр на нём всё ещё стоит.
        private static View SettingsSource(Document doc, FilterSnapshot snapshot, ElementId filterId)
        {
            // The snapshot may lag the model, so the chosen view is checked again here, and any
            // exception means there is no source.
            ElementId sourceId = SourceId(snapshot, filterId);
            if (doc == null || sourceId == null) return null;
            try
            {
                View view = doc.GetElement(sourceId) as View;
                return view != null && view.IsValidObject && view.GetFilters().Contains(filterId) ? view : null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>Настройки графики фильтра на одном из видов, где он назначен,
        /// сведённые к тому, что видно на наброске.</summary>
        public static FilterLook Look(Document doc, FilterSnapshot snapshot, ElementId filterId, SampleShape shape)
        {
            // Starts as a look without a source. The same empty look is returned on any failure,
            // so a partly filled look is never returned.
            FilterLook look = new FilterLook { Shape = shape };
            View source = SettingsSource(doc, snapshot, filterId);
            if (source == null) return look;
            try
            {
                OverrideGraphicSettings overrides = source.GetFilterOverrides(filterId);
                look.HasSource = true;
                look.SourceName = source.Name;
                look.SourceIsTemplate = source.IsTemplate;
                look.Visible = source.GetFilterVisibility(filterId);
                look.Enabled = source.GetIsFilterEnabled(filterId);
                look.Halftone = overrides.Halftone;
                // Clamped to 0..100; for example, a reported 120 becomes 100.
                look.Transparency = Math.Max(0, Math.Min(100, overrides.Transparency));
                // Для стены сначала берётся разрез, для остального проекция; если
                // там ничего не переопределено, берётся другая сторона.
                bool cut = shape == SampleShape.Wall;
                // The second side is read only if the first had no line, weight, line pattern or
                // fill pattern override.
                if (!Side(doc, look, overrides, cut)) Side(doc, look, overrides, !cut);
                return look;
            }
            catch
            {
                return new FilterLook { Shape = shape };
            }
        }
        // Одна сторона (разрез или проекция) со своей парой «линия и штриховка».
        private static bool Side(Document doc, FilterLook look, OverrideGraphicSettings overrides, bool cut)
        {
            // Returns whether this side overrides the line colour, the weight, the line pattern or
            // a visible fill pattern. When it returns false, nothing in look has been written, so
            // the other side fills it cleanly.
            Color line = cut ? overrides.CutLineColor : overrides.ProjectionLineColor;
            int weight = cut ? overrides.CutLineWeight : overrides.ProjectionLineWeight;
            bool dashed = Valid(cut ? overrides.CutLinePatternId : overrides.ProjectionLinePatternId);
            ElementId pattern = cut ? overrides.CutForegroundPatternId : overrides.SurfaceForegroundPatternId;
            bool visible = cut ? overrides.IsCutForegroundPatternVisible : overrides.IsSurfaceForegroundPatternVisible;
            Color pattern_color = cut ? overrides.CutForegroundPatternColor : overrides.SurfaceForegroundPatternColor;
            // Если узор переднего плана не задан или скрыт, берётся задний план.
            if (!Valid(pattern) || !visible)
            {
                pattern = cut ? overrides.CutBackgroundPatternId : overrides.SurfaceBackgroundPatternId;
                visible = cut ? overrides.IsCutBackgroundPatternVisible : overrides.IsSurfaceBackgroundPatternVisible;
                pattern_color = cut ? overrides.CutBackgroundPatternColor : overrides.SurfaceBackgroundPatternColor;
            }
            // IsValid separates a colour that is set from the unset colour the settings hold when
            // nothing is overridden.
            bool has_line = line != null && line.IsValid;
            // InvalidPenNumber marks a weight that is not overridden.
            bool has_weight = weight != OverrideGraphicSettings.InvalidPenNumber;
            bool has_pattern = Valid(pattern) && visible;
            if (!has_line && !has_weight && !dashed && !has_pattern) return false;
            // Line, Thick and Dashed are always written once the side qualifies, so a side that
            // qualifies by fill alone leaves Line null and both flags false.
            look.Line = has_line ? FilterLook.Paint(line.Red, line.Green, line.Blue) : null;
            // Толщина линии в модели задаётся номером пера, а не цветом.
            look.Thick = has_weight;
            look.Dashed = dashed;
            // Сплошной узор рисуется заливкой, любой другой штриховкой.
            if (has_pattern)
            {
                look.Fill = Solid(doc, pattern) ? SampleFill.Solid : SampleFill.Pattern;
                // An unset or invalid pattern colour leaves FillBrush null while Fill is still
                // set.
                look.FillBrush = pattern_color != null && pattern_color.IsValid ? FilterLook.Paint(pattern_color.Red, pattern_color.Green, pattern_color.Blue) : null;
            }
            return true;
        }
        private static bool Valid(ElementId id)
        {
            return id != null && id != ElementId.InvalidElementId;
        }
        private static bool Solid(Document doc, ElementId pattern)
        {
            try
            {
                // A pattern id that is not a FillPatternElement, or any exception, counts as not
                // solid, so it is drawn as hatching.
                FillPatternElement element = doc.GetElement(pattern) as FillPatternElement;
                FillPattern fill = element == null ? null : element.GetFillPattern();
                return fill != null && fill.IsSolidFill;
            }
            catch { return false; }
        }
        /// <summary>Все подходящие виды и шаблоны с отметкой, стоит ли на них фильтр
        /// (при <c>null</c> отметок нет).</summary>
        public static List<ViewRow> ViewsFor(FilterSnapshot snapshot, ElementId filterId)
        {
            List<ViewRow> rows = new List<ViewRow>();
            if (snapshot == null) return rows;
            // long.MinValue stands for the missing filter, so Applied comes out false on every
            // row.
            long key = filterId == null ? long.MinValue : Key(filterId);
            foreach (ViewState state in snapshot.Views.Values)
            {
                // Views whose filters are governed by their template are left out, by the same
                // rule that Uses and SourceId apply.
                if (!state.Supports) continue;
                rows.Add(new ViewRow
                {
                    Id = state.Id,
                    Name = state.Name,
                    IsTemplate = state.IsTemplate,
                    Applied = state.Filters.Contains(key)
                });
            }
            rows.Sort(ViewRow.Order);
            return rows;
        }
        public static FilterOpResult Apply(Document doc, ElementId filterId, IList<ElementId> viewIds, bool add, FilterSnapshot snapshot)
        {
            FilterOpResult result = new FilterOpResult();
            // Nothing to do gives a result with zero Done, zero Skipped and no Note.
            if (doc == null || filterId == null || viewIds == null || viewIds.Count == 0) return result;
            // При добавлении переопределения, видимость и включение берутся с
            // вида, где фильтр уже стоит.
            View source = null;
            OverrideGraphicSettings overrides = null;
            bool visible = true;
            bool enabled = true;
            if (add)
            {
                source = SettingsSource(doc, snapshot, filterId);
                if (source != null)
                {
                    try
                    {
                        overrides = source.GetFilterOverrides(filterId);
                        visible = source.GetFilterVisibility(filterId);
                        enabled = source.GetIsFilterEnabled(filterId);
                    }
                    catch
                    {
                        // A source that fails to read is dropped entirely. The views then get the
                        // filter with default settings, and the note says no source was found.
                        source = null;
                        overrides = null;
                    }
                }
                result.Note = source == null
                    ? "Фильтр ещё нигде не применён, поэтому на видах он без переопределений: задайте их в «Видимость/Графика»."
                    : "Настройки фильтра взяты с " + (source.IsTemplate ? "шаблона" : "вида") + " «" + source.Name + "».";
            }
            // One outer transaction covers the batch, and each view gets a subtransaction so that
            // a failing view is rolled back alone.
            using (Autodesk.Revit.DB.Transaction trans = ApiContext.Begin(doc, add ? "AlraDex: применение фильтра" : "AlraDex: снятие фильтра"))
            {
                foreach (ElementId viewId in viewIds)
                {
                    using (SubTransaction sub = new SubTransaction(doc))
                    {
                        sub.Start();
                        try
                        {
                            View view = doc.GetElement(viewId) as View;
                            // An id that no longer resolves to a View counts as skipped, not as a
                            // failure.
                            if (view == null) { sub.RollBack(); result.Skipped++; continue; }
                            // Вид уже в нужном состоянии, его настройки не трогаются.
                            if (view.GetFilters().Contains(filterId) == add) { sub.RollBack(); result.Skipped++; continue; }
                            if (add)
                            {
                                view.AddFilter(filterId);
                                // Переопределения, видимость и вкл/выкл переносятся
                                // с источника вместе.
                                if (overrides != null)
                                {
                                    view.SetFilterOverrides(filterId, overrides);
                                    view.SetFilterVisibility(filterId, visible);
                                    view.SetIsFilterEnabled(filterId, enabled);
                                }
                            }
                            else view.RemoveFilter(filterId);
                            sub.Commit();
                            result.Done++;
                        }
                        catch (Exception ex)
                        {
                            try { sub.RollBack(); } catch { }
                            result.Skipped++;
                            // Only the first ten failure messages are kept, while Skipped still
                            // counts every failure.
                            if (result.Failures.Count < 10) result.Failures.Add(RevitErrors.Line(Name(doc, viewId), ex));
                        }
                    }
                }
                string failed;
                // If the outer commit fails, the per-view counts are discarded and a single
                // rollback message is returned, because the subtransactions' work does not survive
                // without it.
                if (!ApiContext.Commit(trans, out failed)) return new FilterOpResult { Failures = { ApiContext.RolledBack("Revit отменил правку, виды не изменены.", failed) } };
            }
            return result;
        }
        public static FilterOpResult Rename(Document doc, ElementId filterId, string name)
        {
            FilterOpResult result = new FilterOpResult();
            // A blank name is ignored without any message, and a valid name is trimmed before it
            // is set.
            if (doc == null || filterId == null || string.IsNullOrWhiteSpace(name)) return result;
            using (Autodesk.Revit.DB.Transaction trans = ApiContext.Begin(doc, "AlraDex: переименование фильтра"))
            {
                try
                {
                    ParameterFilterElement filter = doc.GetElement(filterId) as ParameterFilterElement;
                    // Returning here leaves the transaction uncommitted, and the result carries
                    // the message.
                    if (filter == null) { result.Failures.Add("Фильтр не найден."); return result; }
                    filter.Name = name.Trim();
                    result.Done = 1;
                }
                catch (Exception ex)
                {
                    result.Failures.Add(RevitErrors.Explain(ex));
                    return result;
                }
                string failed;
                if (!ApiContext.Commit(trans, out failed)) return new FilterOpResult { Failures = { ApiContext.RolledBack("Revit отменил переименование.", failed) } };
            }
            return result;
        }
        public static FilterOpResult DeleteUnused(Document doc, IList<ElementId> filterIds)
        {
            FilterOpResult result = new FilterOpResult();
            if (doc == null || filterIds == null || filterIds.Count == 0) return result;
            // Each id is deleted in its own subtransaction, so a failed deletion is rolled back
            // and counted as skipped while the remaining ids go on.
            using (Autodesk.Revit.DB.Transaction trans = ApiContext.Begin(doc, "AlraDex: удаление неиспользуемых фильтров"))
            {
                foreach (ElementId id in filterIds)
                {
                    using (SubTransaction sub = new SubTransaction(doc))
                    {
                        sub.Start();
                        try
                        {
                            doc.Delete(id);
                            sub.Commit();
                            result.Done++;
                        }
                        catch (Exception ex)
                        {
                            try { sub.RollBack(); } catch { }
                            result.Skipped++;
                            // The label uses the raw id, since a filter that failed to delete may
                            // not be readable by name.
                            if (result.Failures.Count < 10) result.Failures.Add(RevitErrors.Line("Фильтр " + id, ex));
                        }
                    }
                }
                string failed;
                if (!ApiContext.Commit(trans, out failed)) return new FilterOpResult { Failures = { ApiContext.RolledBack("Revit отменил удаление, модель не изменена.", failed) } };
            }
            return result;
        }
        /// <summary>
        /// Builds the label for failure messages and falls back to the raw id when the element is
        /// missing or cannot be read.
        /// </summary>
        private static string Name(Document doc, ElementId id)
        {
            try
            {
                Element element = doc.GetElement(id);
                return element == null ? "Вид " + id : "Вид «" + element.Name + "»";
            }
            catch
            {
                return "Вид " + id;
            }
        }
        /// <summary>
        /// The single conversion behind every snapshot key, so view, template and filter ids are
        /// all compared as the same long values.
        /// </summary>
        internal static long Key(ElementId id)
        {
#pragma warning disable CS0618 // IntegerValue устарел в новых версиях Revit
            return id.IntegerValue;
#pragma warning restore CS0618
        }
    }
}
