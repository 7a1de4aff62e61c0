using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.CopyBetween;
using AlraDex.CopyBetween.Models;
using AlraDex.CopyBetween.Services;
using AlraDex.CopyBetween.ViewModels;
using AlraDex.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CopyBetween.Core;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 006, «Перенос между моделями»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class CopyBetweenTests
    {
        private static CopyKind Kind(ElementCategory id) => CopyKind.All.Single(k => k.Id == id);

        private static List<ElementId> Ids(params Element[] elements) => elements.Select(e => e.Id).ToList();

        private static List<string> Names(Document doc, CopyKind kind) => kind.Collect(doc).Select(e => e.Name).OrderBy(n => n).ToList();

        /// <summary>Copies as the window's copy button does: in a Revit turn of the work queue.</summary>
        private static CopyReport CopyInRevit(Document source, Document target, CopyKind kind, List<ElementId> ids, bool skip, ConflictAction policy) =>
            RevitTurn.Run(new UIApplication(target), "copy", () => CopyService.CopyTo(source, target, kind, ids, skip, policy));

        private static ElementType TitleBlock(Document doc, string name, string family)
        {
            return doc.Add(new ElementType { Name = name, FamilyName = family, Category = new Category(BuiltInCategory.OST_TitleBlocks, "Основные надписи") });
        }

        [Fact]
        public void The_module_puts_a_button_on_the_ribbon_that_names_its_command()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new CopyBetweenModule().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Координация").GetItems().Single();
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(CopyBetweenModule).Assembly.GetType(button.ClassName, true)));
        }

        [Fact]
        public void Lists_the_items_of_each_kind_and_the_names_a_target_already_has()
        {
            var doc = new Document("АР");
            doc.Add(new View { Name = "Легенда", ViewType = ViewType.Legend });
            doc.Add(new View { Name = "Узел", ViewType = ViewType.DraftingView });
            doc.Add(new View { Name = "План", ViewType = ViewType.FloorPlan });
            doc.Add(new View { Name = "Шаблон плана", ViewType = ViewType.FloorPlan, IsTemplate = true });
            doc.Add(new ViewSchedule { Name = "Двери" });
            doc.Add(new ViewSchedule { Name = "Шаблон спецификации", IsTemplate = true });
            doc.Add(new ViewSheet { Name = "Обложка", SheetNumber = "1" });
            doc.Add(new ParameterFilterElement { Name = "Несущие" });
            doc.Add(new Element { Name = "Секция 1", Category = new Category(BuiltInCategory.OST_VolumeOfInterest, "Области") });
            doc.Add(new Material { Name = "Бетон" });
            TitleBlock(doc, "А3", "Штамп");
            var target = new Document("КР");
            target.Add(new View { Name = "Узел", ViewType = ViewType.DraftingView });
            target.Add(new View { Name = "Легенда", ViewType = ViewType.Legend });

            var listed = CopyKind.All.ToDictionary(k => k.Id, k => string.Join(", ", Names(doc, k)));

            Assert.Equal("Легенда", listed[ElementCategory.Legends]);
            Assert.Equal("Двери", listed[ElementCategory.Schedules]);
            Assert.Equal("Узел", listed[ElementCategory.DraftingViews]);
            Assert.Equal("Шаблон плана, Шаблон спецификации", listed[ElementCategory.ViewTemplates]);
            Assert.Equal("Несущие", listed[ElementCategory.ViewFilters]);
            Assert.Equal("Секция 1", listed[ElementCategory.ScopeBoxes]);
            Assert.Equal("Бетон", listed[ElementCategory.Materials]);
            Assert.Equal("А3", listed[ElementCategory.TitleBlocks]);
            Assert.Equal("Обложка", listed[ElementCategory.Sheets]);
            Assert.Equal(new[] { "Узел" }, CopyService.ExistingNames(target, Kind(ElementCategory.DraftingViews)));
        }

        [Fact]
        public void Copies_into_a_target_skipping_the_names_it_already_has()
        {
            var source = new Document("АР");
            View plan = source.Add(new View { Name = "Узел 1", ViewType = ViewType.DraftingView });
            View other = source.Add(new View { Name = "Узел 2", ViewType = ViewType.DraftingView });
            var target = new Document("КР");
            target.Add(new View { Name = "УЗЕЛ 1", ViewType = ViewType.DraftingView });
            CopyKind kind = Kind(ElementCategory.DraftingViews);

            CopyReport report = CopyInRevit(source, target, kind, Ids(plan, other), true, ConflictAction.UseDestination);

            Assert.Equal(("КР", 1, 1), (report.DocumentTitle, report.Copied, report.Skipped));
            Assert.Empty(report.Failures);
            Assert.Equal(new[] { "УЗЕЛ 1", "Узел 2" }, Names(target, kind));
            Assert.Null(target.OpenTransaction);
        }

        [Fact]
        public void Without_skipping_a_taken_view_name_gets_a_renamed_copy()
        {
            var source = new Document("АР");
            View legend = source.Add(new View { Name = "Условные", ViewType = ViewType.Legend });
            var target = new Document("КР");
            target.Add(new View { Name = "Условные", ViewType = ViewType.Legend });

            CopyReport report = CopyInRevit(source, target, Kind(ElementCategory.Legends), Ids(legend), false, ConflictAction.UseDestination);

            Assert.Equal((1, 0), (report.Copied, report.Skipped));
            Assert.Equal(new[] { "Условные", "Условные 1" }, Names(target, Kind(ElementCategory.Legends)));
        }

        [Fact]
        public void Types_of_taken_names_are_taken_from_the_target_or_abort_the_copy()
        {
            var source = new Document("АР");
            ElementType a3 = TitleBlock(source, "А3", "Штамп");
            ElementType a4 = TitleBlock(source, "А4", "Штамп");
            var kept = new Document("Принимает");
            var refused = new Document("Отказывает");
            foreach (Document target in new[] { kept, refused }) TitleBlock(target, "А3", "Свой штамп");
            CopyKind kind = Kind(ElementCategory.TitleBlocks);

            CopyReport reused = CopyInRevit(source, kept, kind, Ids(a3, a4), false, ConflictAction.UseDestination);
            CopyReport aborted = CopyInRevit(source, refused, kind, Ids(a3, a4), false, ConflictAction.Abort);

            Assert.Equal(2, reused.Copied);
            Assert.Equal(new[] { "Свой штамп", "Штамп" }, kind.Collect(kept).Cast<ElementType>().OrderBy(t => t.Name).Select(t => t.FamilyName));
            Assert.Equal(0, aborted.Copied);
            Assert.Contains("прерван", Assert.Single(aborted.Failures));
            Assert.Equal(new[] { "А3" }, Names(refused, kind));
            Assert.Null(refused.OpenTransaction);
        }

        [Fact]
        public void A_rolled_back_copy_counts_nothing_copied()
        {
            var source = new Document("АР");
            Material concrete = source.Add(new Material { Name = "Бетон" });
            var target = new Document("КР");
            target.PostFailure("Ошибка", FailureSeverity.Error, false);

            CopyReport report = CopyInRevit(source, target, Kind(ElementCategory.Materials), Ids(concrete), true, ConflictAction.UseDestination);

            Assert.Equal(0, report.Copied);
            Assert.StartsWith("Revit отменил перенос", Assert.Single(report.Failures));
        }

        [Fact]
        public void Matching_keeps_only_the_ids_still_of_the_kind()
        {
            var doc = new Document("АР");
            View legend = doc.Add(new View { Name = "Легенда", ViewType = ViewType.Legend });
            View drafting = doc.Add(new View { Name = "Узел", ViewType = ViewType.DraftingView });
            View gone = doc.Add(new View { Name = "Удалённая", ViewType = ViewType.Legend });
            doc.Delete(gone.Id);

            List<Element> matching = Kind(ElementCategory.Legends).Matching(doc, Ids(legend, drafting, gone));

            Assert.Equal(new Element[] { legend }, matching);
            Assert.True(Kind(ElementCategory.TitleBlocks).ShowsFamily);
            Assert.False(Kind(ElementCategory.Sheets).ShowsFamily);
        }

        [Theory]
        [InlineData(ElementCategory.Legends, 0, true, false, "New 4")]
        [InlineData(ElementCategory.Legends, 1, true, false, "New 3, Skipped 1")]
        [InlineData(ElementCategory.Legends, 3, false, true, "New 1, Renamed 3")]
        [InlineData(ElementCategory.Materials, 4, false, false, "Reused 4")]
        [InlineData(ElementCategory.TitleBlocks, 1, false, true, "Skipped 4")]
        public void The_flow_tells_what_the_items_become_in_each_target(ElementCategory kind, int existing, bool skip, bool abort, string expected)
        {
            var targets = new List<CopyFlowTarget> { new CopyFlowTarget("КР", true, true, null) };

            // as the view model builds it (it needs WPF here): HasExisting, SkipExisting, AbortOnTypes, ExistingCount
            var flow = new CopyFlow(kind, "АР", 4, targets, existing > 0, skip, abort, existing);

            Assert.Equal(expected, string.Join(", ", flow.Breakdown(flow.Slots.Single()).Select(o => o.Key + " " + o.Value)));
        }

        [Fact]
        public void The_flow_stacks_the_targets_past_its_room_and_prompts_while_none_is_checked()
        {
            var checkedTargets = Enumerable.Range(1, 5).Select(i => new CopyFlowTarget("М" + i, i != 2, true, null)).ToList();
            var flow = new CopyFlow(ElementCategory.Sheets, "АР", 2, checkedTargets, false);
            var none = new CopyFlow(ElementCategory.Sheets, "АР", 2, new List<CopyFlowTarget> { new CopyFlowTarget("М1", false, true, null) }, false);
            var readOnly = new CopyFlow(ElementCategory.Sheets, "АР", 2, new List<CopyFlowTarget> { new CopyFlowTarget("М1", false, false, null) }, false);

            Assert.Equal(new[] { "М1 1", "М3 1", "и ещё 2 2" }, flow.Slots.Select(s => s.Title + " " + s.Count));
            Assert.Equal(new[] { "Отметьте", "приёмники" }, none.Prompt);
            Assert.Equal(new[] { "Модели только", "для чтения" }, readOnly.Prompt);
            Assert.Equal(new[] { "Откройте", "вторую модель" }, new CopyFlow(ElementCategory.Legends, null, 0, null, true).Prompt);
            Assert.Empty(new CopyFlow(ElementCategory.Legends, "АР", 0, checkedTargets, false).Breakdown(flow.Slots[0]));
            Assert.True(flow.SameAs(new CopyFlow(ElementCategory.Sheets, "АР", 2, checkedTargets, false)));
            Assert.False(flow.SameAs(new CopyFlow(ElementCategory.Sheets, "АР", 3, checkedTargets, false)));
            Assert.False(flow.SameAs(null));
        }

        [Fact]
        public void An_item_update_tells_whether_the_name_or_description_changed()
        {
            var item = new CopyItemViewModel(new ElementId(7L), "Узел", "DraftingView");
            var raised = new List<string>();
            item.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            Assert.False(item.Update("Узел", "DraftingView"));
            Assert.True(item.Update("Узел 2", "DraftingView"));

            Assert.Equal(new[] { "Name", "SearchBlob" }, raised);
            Assert.Equal("Узел 2 DraftingView", item.SearchBlob);
            Assert.False(item.IsChecked);
        }

        [Fact]
        public void A_read_only_or_closed_model_is_no_target()
        {
            var doc = new Document("Архив") { IsReadOnly = true };
            var target = new TargetDocViewModel(doc, "Архив", "не сохранён", true);

            target.IsChecked = true;
            doc.Close();

            Assert.False(target.IsChecked);
            Assert.True(target.Is(doc));
            Assert.False(target.IsOpen());
        }
    }
}
