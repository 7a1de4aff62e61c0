using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.Watch;
using AlraDex.ViewFilters;
using AlraDex.ViewFilters.Services;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 034, «Фильтры и переопределения»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class ViewFiltersTests
    {
        /// <summary>
        /// A template that controls filters, a plan under it, a free plan and a schedule; filters for
        /// walls (on the template and the free plan), pipes (on the free plan) and one used nowhere;
        /// a wall, a pipe and a note on the free plan.
        /// </summary>
        private sealed class Model
        {
            public readonly Document Doc = new Document("Корпус");
            public readonly View Template, Governed, Plan, Schedule;
            public readonly ParameterFilterElement Walls, Pipes, Unused;
            public readonly Element Wall, Pipe, Note;

            public Model()
            {
                Wall = Doc.Add(new Element { Name = "Наружная", Category = new Category(BuiltInCategory.OST_Walls, "Стены") });
                Pipe = Doc.Add(new Element { Name = "Ст 50", Category = new Category(BuiltInCategory.OST_PipeCurves, "Трубы") });
                Template = Doc.Add(new View { Name = "Шаблон АР", IsTemplate = true, ViewType = ViewType.FloorPlan, TemplateParameterIds = { new ElementId(BuiltInParameter.VIS_GRAPHICS_FILTERS) } });
                Governed = Doc.Add(new View { Name = "План 2", ViewType = ViewType.FloorPlan, ViewTemplateId = Template.Id });
                Plan = Doc.Add(new View { Name = "План 1", ViewType = ViewType.FloorPlan });
                Schedule = Doc.Add(new View { Name = "Спецификация", ViewType = ViewType.Schedule });
                Note = Doc.Add(new Element { Name = "Текст", Category = new Category(BuiltInCategory.OST_GenericModel, "Текст", CategoryType.Annotation), OwnerViewId = Plan.Id });
                Walls = Doc.Add(new ParameterFilterElement { Name = "Стены", Categories = { Wall.Category.Id } });
                Pipes = Doc.Add(new ParameterFilterElement { Name = "Трубы", Categories = { Pipe.Category.Id } });
                Unused = Doc.Add(new ParameterFilterElement { Name = "Пустой" });
                Template.AddFilter(Walls.Id);
                Template.SetFilterOverrides(Walls.Id, new OverrideGraphicSettings().SetProjectionLineWeight(5));
                Template.SetFilterVisibility(Walls.Id, false);
                Plan.AddFilter(Walls.Id);
                Plan.AddFilter(Pipes.Id);
            }

            public FilterSnapshot Snapshot() => FilterCatalog.Snapshot(Doc);
        }

        /// <summary>Runs an edit as the window does: in a Revit turn of the work queue.</summary>
        private static T InRevit<T>(Document doc, Func<T> edit) =>
            RevitTurn.Run(new UIApplication(doc), "edit", edit);

        private static ModelChange Change(Document doc, long[] modified, long[] deleted)
        {
            var set = new ChangeSet();
            set.Record(ChangeOps.Done, new[] { "edit" }, 1, null, modified, deleted);
            return new ModelChange(doc, set);
        }

        [Fact]
        public void The_module_puts_two_buttons_on_the_views_panel_and_one_on_the_check_panel_each_naming_its_command()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new ViewFiltersModule().Register(app, "AlraDex");

            var panels = app.GetRibbonPanels("AlraDex");
            var buttons = panels.Single(p => p.Title == "Виды").GetItems().Concat(panels.Single(p => p.Title == "Проверка").GetItems()).Cast<PushButton>().ToList();
            Assert.Equal(new[] { "ViewFilters", "GraphicOverrides", "HiddenElements" }, buttons.Select(b => b.Name));
            Assert.All(buttons, b => Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(ViewFiltersModule).Assembly.GetType(b.ClassName, true))));
        }

        [Fact]
        public void Lists_the_filters_with_their_categories_and_the_views_using_each_and_counts_the_unused()
        {
            var model = new Model();

            List<FilterRow> rows = FilterCatalog.Filters(model.Doc, model.Snapshot());

            Assert.Equal(new[] { "Пустой", "Стены", "Трубы" }, rows.Select(r => r.Name));
            Assert.Equal(new[] { 0, 2, 1 }, rows.Select(r => r.Views));
            Assert.Equal(new[] { "не применён", "видов: 2", "видов: 1" }, rows.Select(r => r.ViewsText));
            Assert.Equal(new[] { "", "Стены", "Трубы" }, rows.Select(r => r.Categories));
            Assert.Equal(new[] { SampleShape.Wall, SampleShape.Wall, SampleShape.Linear }, rows.Select(r => r.Shape));
            Assert.Equal(1, rows.Count(r => r.Views == 0));
        }

        [Fact]
        public void Lists_a_filters_views_and_templates_marked_applied_leaving_out_those_whose_template_rules_filters()
        {
            var model = new Model();

            List<ViewRow> rows = FilterCatalog.ViewsFor(model.Snapshot(), model.Pipes.Id);

            Assert.Equal(new[] { "[шаблон] Шаблон АР", "План 1" }, rows.Select(r => r.Display));
            Assert.Equal(new[] { false, true }, rows.Select(r => r.Applied));
        }

        [Fact]
        public void Applies_a_filter_with_its_sources_settings_skipping_views_already_so_and_counting_one_that_fails()
        {
            var model = new Model();
            var other = model.Doc.Add(new View { Name = "План 3", ViewType = ViewType.FloorPlan });

            FilterOpResult result = InRevit(model.Doc, () => FilterCatalog.Apply(model.Doc, model.Walls.Id, new[] { other.Id, model.Plan.Id, model.Schedule.Id }, true, model.Snapshot()));

            Assert.Equal(1, result.Done);
            Assert.Equal(2, result.Skipped);
            Assert.Contains("Спецификация", Assert.Single(result.Failures));
            Assert.Equal("Настройки фильтра взяты с шаблона «Шаблон АР».", result.Note);
            Assert.Equal(5, other.GetFilterOverrides(model.Walls.Id).ProjectionLineWeight);
            Assert.False(other.GetFilterVisibility(model.Walls.Id));

            result = InRevit(model.Doc, () => FilterCatalog.Apply(model.Doc, model.Walls.Id, new[] { other.Id, model.Plan.Id }, false, model.Snapshot()));
            Assert.Equal(2, result.Done);
            Assert.DoesNotContain(model.Walls.Id, model.Plan.GetFilters());
        }

        [Fact]
        public void Renames_a_filter_and_deletes_the_unused()
        {
            var model = new Model();

            Assert.Equal(1, InRevit(model.Doc, () => FilterCatalog.Rename(model.Doc, model.Pipes.Id, "  Трубопроводы ")).Done);
            Assert.Equal("Трубопроводы", model.Pipes.Name);

            List<ElementId> unused = FilterCatalog.Filters(model.Doc, model.Snapshot()).Where(r => r.Views == 0).Select(r => r.Id).ToList();
            Assert.Equal(1, InRevit(model.Doc, () => FilterCatalog.DeleteUnused(model.Doc, unused)).Done);
            Assert.False(model.Unused.IsValidObject);
        }

        /// <summary>
        /// The look's brushes are WPF's, which does not run here, so Look stops at reading the
        /// overrides; the source it reads them from and the note on the sample are the part's own.
        /// </summary>
        [Fact]
        public void Takes_the_filters_look_from_a_template_first_and_tells_what_the_sample_shows()
        {
            var model = new Model();

            Assert.Equal(model.Template.Id, FilterCatalog.SourceId(model.Snapshot(), model.Walls.Id));
            Assert.Equal(model.Plan.Id, FilterCatalog.SourceId(model.Snapshot(), model.Pipes.Id));
            Assert.Null(FilterCatalog.SourceId(model.Snapshot(), model.Unused.Id));

            var look = new FilterLook { HasSource = true, SourceIsTemplate = true, SourceName = "Шаблон АР", Visible = false };
            Assert.True(look.Hides);
            Assert.Equal("Настройки возьмутся с шаблона «Шаблон АР»: фильтр скроет элементы.", FilterLook.Note(look, SampleHover.None));
            Assert.Equal("На отмеченных видах элементы станут как справа.", FilterLook.Note(look, SampleHover.Apply));
            Assert.Equal("Фильтр не выбран.", FilterLook.Note(null, SampleHover.Remove));
        }

        [Fact]
        public void Lists_the_elements_with_their_own_overrides_on_the_view_and_resets_the_checked()
        {
            var model = new Model();
            model.Plan.SetElementOverrides(model.Wall.Id, new OverrideGraphicSettings().SetProjectionLineColor(new Color(255, 0, 0)).SetHalftone(true));
            model.Plan.SetElementOverrides(model.Note.Id, new OverrideGraphicSettings().SetSurfaceTransparency(50));

            List<OverrideRow> rows = OverrideCatalog.OnView(model.Doc, model.Plan);

            Assert.Equal(new[] { "Стены · Наружная", "Текст · Текст" }, rows.Select(r => r.Display));
            Assert.Equal(new[] { "цвет линий, полутон", "прозрачность" }, rows.Select(r => r.What));

            OverrideOpResult result = InRevit(model.Doc, () => OverrideCatalog.Reset(model.Doc, model.Plan, new[] { model.Wall.Id, model.Pipe.Id }));
            Assert.Equal(1, result.Done);
            Assert.Equal(1, result.Skipped);
            Assert.Equal(new[] { model.Note.Id }, OverrideCatalog.OnView(model.Doc, model.Plan).Select(r => r.Id));
        }

        [Fact]
        public void Lists_the_elements_hidden_one_by_one_on_the_view_and_shows_the_checked_again()
        {
            var model = new Model();
            model.Plan.HideElements(new[] { model.Pipe.Id, model.Note.Id });

            List<HiddenRow> rows = HiddenCatalog.OnView(model.Doc, model.Plan);

            Assert.Equal(new[] { "Текст · Текст", "Трубы · Ст 50" }, rows.Select(r => r.Display));
            Assert.Equal(new[] { true, false }, rows.Select(r => r.Annotation));
            Assert.Empty(HiddenCatalog.OnView(model.Doc, model.Governed));

            HiddenOpResult result = InRevit(model.Doc, () => HiddenCatalog.Unhide(model.Doc, model.Plan, new[] { model.Pipe.Id, model.Wall.Id }));
            Assert.Equal(1, result.Done);
            Assert.Equal(1, result.Skipped);
            Assert.False(model.Pipe.IsHidden(model.Plan));
            Assert.Equal(new[] { model.Note.Id }, HiddenCatalog.OnView(model.Doc, model.Plan).Select(r => r.Id));
        }

        [Fact]
        public void A_template_change_reaches_the_views_under_it_in_the_snapshot()
        {
            var model = new Model();
            FilterSnapshot snapshot = model.Snapshot();
            Assert.False(snapshot.Views[model.Governed.Id.Value].Supports);

            model.Template.SetNonControlledTemplateParameterIds(new[] { new ElementId(BuiltInParameter.VIS_GRAPHICS_FILTERS) });
            ModelChange change = Change(model.Doc, new[] { model.Template.Id.Value }, null);

            Assert.True(FilterCatalog.Refresh(model.Doc, snapshot, change.Changed<View>(), change.DeletedOf(snapshot.Views.Values.Select(v => v.Id))));
            Assert.Contains("План 2", FilterCatalog.ViewsFor(snapshot, model.Walls.Id).Select(r => r.Name));
        }

        [Fact]
        public void A_filters_sketch_follows_its_first_category_and_its_category_text_names_three_at_most()
        {
            Assert.Equal(SampleShape.Wall, SampleShapes.Of(null));
            Assert.Equal(SampleShape.Wall, SampleShapes.Of((long)BuiltInCategory.OST_Walls));
            Assert.Equal(SampleShape.Linear, SampleShapes.Of((long)BuiltInCategory.OST_DuctCurves));
            Assert.Equal(SampleShape.Slab, SampleShapes.Of((long)BuiltInCategory.OST_Floors));
            Assert.Equal(SampleShape.Family, SampleShapes.Of((long)BuiltInCategory.OST_GenericModel));

            var model = new Model();
            var many = model.Doc.Add(new ParameterFilterElement { Name = "Всё" });
            foreach (var (category, name) in new[] { (BuiltInCategory.OST_Floors, "Перекрытия"), (BuiltInCategory.OST_Roofs, "Крыши"), (BuiltInCategory.OST_Walls, "Стены") })
            {
                many.Categories.Add(model.Doc.Add(new Element { Category = new Category(category, name) }).Category.Id);
            }
            many.Categories.Add(model.Pipe.Category.Id);
            many.Categories.Add(new ElementId(-1));

            FilterRow row = FilterCatalog.RowOf(model.Doc, many, model.Snapshot());
            Assert.Equal("Крыши, Перекрытия, Стены и ещё 1", row.Categories);
            Assert.Equal(SampleShape.Slab, row.Shape);
        }

        /// <summary>What a look changes is read from WPF brushes, which do not run here; a switched-off
        /// filter is decided before them.</summary>
        [Fact]
        public void A_look_hides_only_when_its_filter_is_on_and_a_switched_off_one_is_plain()
        {
            var off = new FilterLook { HasSource = true, SourceName = "План 1", Enabled = false, Visible = false, Halftone = true };
            Assert.False(off.Hides);
            Assert.True(off.Plain);
            Assert.Equal("Настройки возьмутся с вида «План 1», там фильтр выключен.", FilterLook.Note(off, SampleHover.None));

            Assert.Equal("На видах фильтр встанет без переопределений.", FilterLook.Note(new FilterLook(), SampleHover.None));
            Assert.Equal("На отмеченных видах элементы станут как слева.", FilterLook.Note(off, SampleHover.Remove));
        }

        [Fact]
        public void A_filter_used_nowhere_goes_on_without_overrides_and_removing_it_where_it_is_not_skips()
        {
            var model = new Model();

            FilterOpResult added = InRevit(model.Doc, () => FilterCatalog.Apply(model.Doc, model.Unused.Id, new[] { model.Plan.Id }, true, model.Snapshot()));
            Assert.Equal(1, added.Done);
            Assert.StartsWith("Фильтр ещё нигде не применён", added.Note);
            Assert.True(model.Plan.GetFilterVisibility(model.Unused.Id));

            FilterOpResult removed = InRevit(model.Doc, () => FilterCatalog.Apply(model.Doc, model.Pipes.Id, new[] { model.Template.Id }, false, model.Snapshot()));
            Assert.Equal(0, removed.Done);
            Assert.Equal(1, removed.Skipped);
            Assert.Empty(removed.Failures);
            Assert.Null(removed.Note);
        }

        [Fact]
        public void A_blank_name_renames_nothing_and_a_taken_one_is_refused_with_revits_reason()
        {
            var model = new Model();

            FilterOpResult blank = FilterCatalog.Rename(model.Doc, model.Pipes.Id, "  ");
            Assert.Equal(0, blank.Done);
            Assert.Empty(blank.Failures);

            FilterOpResult taken = InRevit(model.Doc, () => FilterCatalog.Rename(model.Doc, model.Pipes.Id, "Стены"));
            Assert.Equal(0, taken.Done);
            Assert.Single(taken.Failures);
            Assert.Equal("Трубы", model.Pipes.Name);

            Assert.Equal("Фильтр не найден.", Assert.Single(InRevit(model.Doc, () => FilterCatalog.Rename(model.Doc, model.Wall.Id, "Новое")).Failures));
        }

        [Fact]
        public void Overrides_are_named_in_a_fixed_order_and_a_list_by_ids_leaves_out_other_views_elements()
        {
            var overrides = new OverrideGraphicSettings().SetDetailLevel(ViewDetailLevel.Fine).SetSurfaceTransparency(10)
                .SetCutForegroundPatternVisible(false).SetProjectionLineWeight(3).SetProjectionLinePatternId(new ElementId(9));
            Assert.Equal("образец линий, вес линий, штриховка, прозрачность, детализация", OverrideCatalog.What(overrides));
            Assert.Equal(string.Empty, OverrideCatalog.What(new OverrideGraphicSettings()));

            var model = new Model();
            model.Governed.SetElementOverrides(model.Note.Id, overrides);
            model.Governed.SetElementOverrides(model.Pipe.Id, overrides);
            model.Governed.SetElementOverrides(model.Wall.Id, overrides);
            model.Governed.HideElements(new[] { model.Note.Id, model.Pipe.Id });

            Assert.Equal(new[] { model.Pipe.Id }, OverrideCatalog.ForIds(model.Doc, model.Governed, new[] { model.Note.Id, model.Pipe.Id }).Select(r => r.Id));
            Assert.Equal(new[] { model.Pipe.Id }, HiddenCatalog.ForIds(model.Doc, model.Governed, new[] { model.Note.Id, model.Pipe.Id, model.Wall.Id }).Select(r => r.Id));
        }

        [Fact]
        public void A_reset_that_revit_refuses_changes_nothing_and_gives_the_reason()
        {
            var model = new Model();
            model.Plan.SetElementOverrides(model.Wall.Id, new OverrideGraphicSettings().SetHalftone(true));
            model.Doc.PostFailure("Вид занят другим пользователем", FailureSeverity.Error, false, model.Plan.Id);

            OverrideOpResult result = InRevit(model.Doc, () => OverrideCatalog.Reset(model.Doc, model.Plan, new[] { model.Wall.Id }));

            Assert.Equal(0, result.Done);
            string failure = Assert.Single(result.Failures);
            Assert.StartsWith("Revit отменил сброс, вид не изменён.", failure);
            Assert.Contains("Вид занят другим пользователем", failure);
        }

        [Fact]
        public void The_snapshot_drops_deleted_views_and_reports_no_change_for_a_view_that_stayed_the_same()
        {
            var model = new Model();
            FilterSnapshot snapshot = model.Snapshot();
            model.Doc.Delete(model.Plan.Id);
            ModelChange change = Change(model.Doc, new[] { model.Governed.Id.Value }, new[] { model.Plan.Id.Value });

            Assert.True(FilterCatalog.Refresh(model.Doc, snapshot, change.Changed<View>(), change.DeletedOf(snapshot.Views.Values.Select(v => v.Id))));
            Assert.False(snapshot.Views.ContainsKey(model.Plan.Id.Value));
            Assert.Equal(1, snapshot.Uses(model.Walls.Id));
            Assert.False(FilterCatalog.Refresh(model.Doc, snapshot, change.Changed<View>(), null));
        }

        [Fact]
        public void A_filter_row_takes_fresh_data_and_tells_whether_anything_changed()
        {
            var row = new FilterRow { Name = "Стены", Views = 2 };
            var raised = new List<string>();
            row.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            Assert.False(row.Update(new FilterRow { Name = "Стены", Views = 2 }));
            Assert.Empty(raised);
            Assert.True(row.Update(new FilterRow { Name = "Стены", Views = 0 }));
            Assert.Equal(new[] { "Views", "ViewsText" }, raised);
            Assert.Equal("не применён", row.ViewsText);
        }
    }
}
