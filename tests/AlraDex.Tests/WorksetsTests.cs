using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core;
using AlraDex.Worksets;
using AlraDex.Worksets.Services;
using AlraDex.Worksets.ViewModels;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitElementAudit;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 013, «Рабочие наборы»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class WorksetsTests
    {
        private static readonly Category Walls = new Category(BuiltInCategory.OST_Walls, "Стены");
        private static readonly Category Doors = new Category(BuiltInCategory.OST_Doors, "Двери");
        private static readonly Category Dimensions = new Category(BuiltInCategory.OST_Dimensions, "Размеры", CategoryType.Annotation);

        /// <summary>Runs the service as the window's buttons do: in a Revit turn of the work queue.</summary>
        private static WorksetOpResult InRevit(Document doc, Func<WorksetOpResult> work) =>
            RevitTurn.Run(new UIApplication(doc), "worksets", work);

        /// <summary>A workshared model of user «я» with the worksets named; the first is active.</summary>
        private static Document Model(params string[] names)
        {
            var doc = new Document("АР") { IsWorkshared = true, Application = new Application { Username = "я" } };
            for (int i = 0; i < names.Length; i++) doc.GetWorksetTable().Add(new Workset(new WorksetId(i + 1), names[i]));
            doc.GetWorksetTable().SetActiveWorksetId(new WorksetId(1));
            return doc;
        }

        private static Element Put(Document doc, Category category, int workset, bool fixedWorkset = false)
        {
            Element e = doc.Add(new Element { Category = category, WorksetId = new WorksetId(workset) });
            e.SetParameter(BuiltInParameter.ELEM_PARTITION_PARAM, workset).IsReadOnly = fixedWorkset;
            return e;
        }

        private static Workset Set(Document doc, string name) => new FilteredWorksetCollector(doc).Single(w => w.Name == name);

        private static WorksetInfo Info(string name, bool open = true, int count = 0, bool counted = true) =>
            new WorksetInfo { Id = new WorksetId(7), Name = name, IsOpen = open, ElementCount = count, Counted = counted, VisibleInNewViews = true };

        [Fact]
        public void The_module_puts_a_button_on_the_ribbon_that_names_its_command()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new WorksetsModule().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Координация").GetItems().Single();
            Assert.Equal("Worksets", button.Name);
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(WorksetsModule).Assembly.GetType(button.ClassName, true)));
        }

        [Fact]
        public void Lists_user_worksets_with_count_state_owner_and_visibility_and_says_when_the_model_is_not_workshared()
        {
            Document doc = Model("Общий", "Фасад", "Связи");
            Set(doc, "Фасад").IsOpen = false;
            Workset links = Set(doc, "Связи");
            links.Owner = "коллега";
            WorksetDefaultVisibilitySettings.GetWorksetDefaultVisibilitySettings(doc).SetWorksetVisibility(links.Id, false);
            doc.GetWorksetTable().Add(new Workset(new WorksetId(9), "Виды") { Kind = WorksetKind.OtherWorkset });
            Put(doc, Walls, 1);
            Put(doc, Walls, 1);
            doc.Add(new ElementType { Name = "тип", WorksetId = new WorksetId(1) });

            List<WorksetInfo> rows = WorksetService.Collect(doc);

            Assert.Equal(new[] { "Общий", "Связи", "Фасад" }, rows.Select(r => r.Name));
            Assert.Equal(new[] { 2, 0, -1 }, rows.Select(r => r.ElementCount));
            Assert.Equal(new[] { true, false, false }, rows.Select(r => r.IsActive));
            Assert.Equal(new[] { true, false, true }, rows.Select(r => r.VisibleInNewViews));
            Assert.Equal(new[] { false, true, false }, rows.Select(r => r.HeldByOther));
            Assert.Equal(new[] { "элементов: 2", "элементов: 0", "набор закрыт, элементы не загружены" },
                rows.Select(r => new WorksetItemViewModel(r).CountText));
            Assert.Equal("занят: коллега", new WorksetItemViewModel(rows[1]).OwnerText);

            var single = new Document("КР");
            Assert.False(WorksetService.IsWorkshared(single));
            Assert.Empty(WorksetService.Collect(single));
        }

        [Fact]
        public void Creates_renames_shows_in_new_views_and_activates_listing_what_failed()
        {
            Document doc = Model("Общий", "Фасад");
            WorksetId facade = Set(doc, "Фасад").Id;

            WorksetOpResult created = InRevit(doc, () => WorksetService.Create(doc, new[] { "Кровля", "Общий", "Кровля" }));
            WorksetOpResult renamed = InRevit(doc, () => WorksetService.Rename(doc, facade, "Фасады"));
            WorksetOpResult taken = InRevit(doc, () => WorksetService.Rename(doc, facade, "Общий"));
            WorksetOpResult hidden = InRevit(doc, () => WorksetService.SetVisibleInNewViews(doc,
                new[] { new KeyValuePair<WorksetId, bool>(facade, false) }));
            WorksetOpResult active = InRevit(doc, () => WorksetService.SetActive(doc, facade));

            Assert.Equal(1, created.Done);
            Assert.Equal(new[] { "«Общий»: набор с таким именем уже есть", "«Кровля»: набор с таким именем уже есть" }, created.Failures);
            Assert.Equal(new[] { "Кровля", "Общий", "Фасады" }, WorksetService.Collect(doc).Select(r => r.Name));
            Assert.True(Set(doc, "Кровля").IsEditable);
            Assert.Equal(1, renamed.Done);
            Assert.Equal(0, taken.Done);
            Assert.Single(taken.Failures);
            Assert.Equal(1, hidden.Done);
            Assert.Equal(1, active.Done);
            WorksetInfo row = WorksetService.Collect(doc).Single(r => r.Name == "Фасады");
            Assert.False(row.VisibleInNewViews);
            Assert.True(row.IsActive);
        }

        [Fact]
        public void Deletes_a_workset_taking_it_first_and_moving_its_elements_but_refuses_one_another_user_holds_or_the_only_one()
        {
            Document doc = Model("Общий", "Фасад", "Связи");
            Element wall = Put(doc, Walls, 2);
            Set(doc, "Связи").Owner = "коллега";

            WorksetOpResult deleted = InRevit(doc, () => WorksetService.Delete(doc, new WorksetId(2), new WorksetId(1)));
            WorksetOpResult held = InRevit(doc, () => WorksetService.Delete(doc, new WorksetId(3), new WorksetId(1)));

            Assert.Equal(1, deleted.Done);
            Assert.Empty(deleted.Failures);
            Assert.Equal(new[] { "Общий", "Связи" }, WorksetService.Collect(doc).Select(r => r.Name));
            Assert.Equal(new WorksetId(1), doc.GetWorksetId(wall.Id));
            Assert.Equal(0, held.Done);
            Assert.Single(held.Failures);
            Assert.NotNull(doc.GetWorksetTable().GetWorkset(new WorksetId(3)));

            Document alone = Model("Общий");
            Assert.False(WorksetService.CanDeleteWorkset(alone, new WorksetId(1), new WorksetId(1)));
            var rows = WorksetService.Collect(alone).Select(i => new WorksetItemViewModel(i)).ToList();
            Assert.Null(WorksetFocus.DeleteTarget(rows, rows[0]));
        }

        [Fact]
        public void Moves_the_checked_categories_into_a_workset_counting_view_elements_and_fixed_worksets_apart()
        {
            Document doc = Model("Общий", "Фасад");
            Element wall = Put(doc, Walls, 1);
            Element there = Put(doc, Walls, 2);
            Element door = Put(doc, Doors, 1);
            Put(doc, Doors, 1, fixedWorkset: true);
            doc.Add(new Element { Category = Dimensions, OwnerViewId = new ElementId(5L) });

            int views, fixedSets;
            List<CategoryBucket> buckets = CategoryScanner.Scan(doc, out views, out fixedSets);
            CategoryBucket walls = buckets.Single(b => b.Name == "Стены");
            WorksetOpResult moved = InRevit(doc, () => WorksetService.MoveElements(doc, walls.Elements, new WorksetId(2)));

            Assert.Equal(new[] { "Двери", "Стены" }, buckets.Select(b => b.Name));
            Assert.Equal(new[] { 1, 2 }, buckets.Select(b => b.Count));
            Assert.Equal(1, views);
            Assert.Equal(1, fixedSets);
            Assert.Equal(1, moved.Done);
            Assert.Equal(1, moved.Already);
            Assert.Equal(new WorksetId(2), doc.GetWorksetId(wall.Id));
            Assert.Equal(new WorksetId(1), doc.GetWorksetId(door.Id));
            Assert.Equal(2, WorksetService.Count(doc, new WorksetId(2)));
        }

        [Fact]
        public void Moving_a_selection_lists_the_elements_whose_workset_is_fixed()
        {
            Document doc = Model("Общий", "Фасад");
            Element wall = Put(doc, Walls, 1);
            Element locked = Put(doc, Walls, 1, fixedWorkset: true);

            WorksetOpResult moved = InRevit(doc, () => WorksetService.MoveElements(doc, new[] { wall.Id, locked.Id }, new WorksetId(2)));

            Assert.Equal(1, moved.Done);
            Assert.Equal(new[] { "элемент " + locked.Id.Value + ": его набор не меняется" }, moved.Failures);
        }

        [Fact]
        public void After_a_model_change_rows_follow_the_table()
        {
            Document doc = Model("Общий", "Фасад");
            var row = new WorksetItemViewModel(WorksetService.Collect(doc).Single(r => r.Name == "Фасад")) { VisibleInNewViews = false };
            WorksetTable.RenameWorkset(doc, row.Id, "Фасады");
            Set(doc, "Фасады").Owner = "коллега";

            row.Update(WorksetService.Collect(doc, false).Single(r => r.Id == row.Id), keepVisibility: true);

            Assert.Equal("Фасады", row.Name);
            Assert.Equal("Фасады", row.EditName);
            Assert.Equal(0, row.ElementCount);
            Assert.False(row.VisibleInNewViews);
            Assert.True(row.HeldByOther);
        }

        [Fact]
        public void A_row_keeps_a_name_being_typed_and_counts_only_a_real_rename()
        {
            var row = new WorksetItemViewModel(Info("Фасад", count: 4));

            row.EditName = "  Фасад ";
            bool spaces = row.IsRenamed;
            row.EditName = "   ";
            bool blank = row.IsRenamed;
            row.EditName = "Фасады";
            row.Update(Info("Фасад-2", count: -1, counted: false), keepVisibility: false);

            Assert.False(spaces);
            Assert.False(blank);
            Assert.Equal("Фасады", row.EditName);
            Assert.True(row.IsRenamed);
            Assert.Equal(4, row.ElementCount);
            Assert.Equal("элементов: не удалось посчитать", new WorksetItemViewModel(Info("А", count: -1)).CountText);
            Assert.Equal("закрыт", new WorksetItemViewModel(Info("А", open: false)).StateText);
        }

        [Fact]
        public void Access_is_refused_when_another_user_holds_the_set_asked_when_not_editable_and_the_wait_gives_up_after_its_patience()
        {
            DateTime now = new DateTime(2026, 1, 1);
            var timer = new AccessPolicy.WaitTimer(() => now, AccessPolicy.Patience);

            bool early = timer.ShouldWait();
            now = now.AddSeconds(30);

            Assert.Equal(ConflictChoice.Refuse, AccessPolicy.EvaluateAccess("Связи", true, true, "коллега").Step);
            Assert.Equal(ConflictChoice.Ask, AccessPolicy.EvaluateAccess("Связи", false, false, null).Step);
            Assert.Equal(ConflictChoice.Proceed, AccessPolicy.EvaluateAccess("Связи", true, false, null).Step);
            Assert.Null(AccessPolicy.BuildMessage("Связи", true, true, "коллега"));
            Assert.True(early);
            Assert.False(timer.ShouldWait());
            Assert.True(timer.GaveUp);
        }

        [Fact]
        public void Deleting_sends_the_elements_to_the_active_set_else_the_first_other_and_the_caption_says_where()
        {
            var rows = new[] { Info("А"), Info("Б"), Info("В") }.Select(i => new WorksetItemViewModel(i)).ToList();
            var active = new WorksetInfo { Id = new WorksetId(8), Name = "Г", IsOpen = true, IsActive = true };
            var withActive = rows.Concat(new[] { new WorksetItemViewModel(active) }).ToList();

            Assert.Same(rows[1], WorksetFocus.DeleteTarget(rows, rows[0]));
            Assert.Same(withActive[3], WorksetFocus.DeleteTarget(withActive, rows[0]));
            Assert.Equal("Если удалить «А», его элементы переедут в «Г».",
                WorksetFocus.CaptionOf("А", null, false, true, true, false, null, null, true, "Г"));
            Assert.Equal("«А» единственный набор, удалить его нельзя.",
                WorksetFocus.CaptionOf("А", null, false, true, true, false, null, null, true, null));
            Assert.Equal("«А» закрыт: элементы не загружены в модель, на видах их нет. Занят: коллега.",
                WorksetFocus.CaptionOf("А", null, false, false, true, false, "коллега", "Г", false, null));
        }

        [Fact]
        public void The_move_preview_asks_for_a_choice_before_a_target_and_marks_the_moved_kinds()
        {
            MoveLook look = MoveLook.Of(true, 3, true, MoveKinds.Walls | MoveKinds.Other);

            Assert.Equal(MoveKinds.Columns, MovePreview.KindOf(-2001330L));
            Assert.Equal(MoveKinds.Walls, MovePreview.KindOf(-2000011L));
            Assert.Equal(MoveKinds.Other, MovePreview.KindOf(-2000023L));
            Assert.Equal("Выделите элементы в модели: в набор переедут только они.", MovePreview.CaptionOf(false, 0, null));
            Assert.Equal("Выберите, в какой набор переносить.", MovePreview.CaptionOf(true, 2, null));
            Assert.StartsWith("В «Фасад» переедут выделенные элементы: 2.", MovePreview.CaptionOf(false, 2, "Фасад"));
            Assert.Equal(Core.Views.SchemeMark.New, look.After.Walls);
            Assert.Equal(Core.Views.SchemeMark.New, look.After.Other);
            Assert.Equal(Core.Views.SchemeMark.Body, look.After.Columns);
            Assert.Equal(Core.Views.SchemeMark.Body, MoveLook.Of(true, 3, false, MoveKinds.Walls).After.Walls);
        }
    }
}
