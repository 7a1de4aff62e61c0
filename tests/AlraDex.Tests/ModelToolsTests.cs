using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core;
using AlraDex.ModelTools;
using AlraDex.ModelTools.Services;
using App.Ribbon;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 018, «Инструменты модели»: cleanup, phase and join on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class ModelToolsTests
    {
        private static readonly Category Walls = new Category(BuiltInCategory.OST_Walls, "Стены");

        /// <summary>Runs the service as the window's buttons do: in a Revit turn of the work queue.</summary>
        private static T InRevit<T>(Document doc, Func<T> work) =>
            RevitTurn.Run(new UIApplication(doc), "model tools", work);

        private static CleanupTarget Of(List<CleanupTarget> scan, BrowserSection kind) => scan.Single(t => t.Kind == kind);

        private static BoundingBoxXYZ Box(double minX, double maxX) =>
            new BoundingBoxXYZ { Min = new XYZ(minX, 0, 0), Max = new XYZ(maxX, 1, 1) };

        [Fact]
        public void The_module_puts_three_buttons_that_name_their_commands()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new ModelToolsModule().Register(app, "AlraDex");

            var buttons = app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Координация").GetItems().Cast<PushButton>().ToList();
            Assert.Equal(new[] { "ModelToolsCleanup", "ModelToolsPhase", "ModelToolsJoin" }, buttons.Select(b => b.Name));
            Assert.All(buttons, b => Assert.True(typeof(ModelToolsCommandBase).IsAssignableFrom(typeof(ModelToolsModule).Assembly.GetType(b.ClassName, true))));
        }

        [Fact]
        public void Cleanup_finds_each_group_and_deletes_the_checked_ones()
        {
            var doc = new Document("model");
            var cadType = doc.Add(new ElementType { Name = "план.dwg" });
            var cad = doc.Add(new ImportInstance { TypeId = cadType.Id });
            var draft = doc.Add(new View { Name = "черновик", ViewType = ViewType.FloorPlan });
            var filter = doc.Add(new ParameterFilterElement { Name = "фильтр" });
            var template = doc.Add(new View { Name = "шаблон", ViewType = ViewType.FloorPlan, IsTemplate = true });
            var groupType = doc.Add(new GroupType { Name = "группа" });

            List<CleanupTarget> scan = ModelToolsService.Scan(doc);
            OpResult result = InRevit(doc, () => ModelToolsService.Clean(doc, scan.Where(t => t.Kind != BrowserSection.Groups)));

            Assert.Equal(new[] { BrowserSection.Cad, BrowserSection.Views, BrowserSection.Filters, BrowserSection.Templates, BrowserSection.Groups }, scan.Select(t => t.Kind));
            Assert.Equal(new[] { cad.Id, draft.Id, filter.Id, template.Id, groupType.Id }, scan.Select(t => t.Ids.Single()));
            Assert.Equal(4, result.Done);
            Assert.Empty(result.Failures);
            Assert.Null(doc.GetElement(cadType.Id));
            Assert.NotNull(doc.GetElement(groupType.Id));
        }

        [Fact]
        public void Views_on_no_sheet_leave_out_placed_open_templates_schedules_legends_and_parents_of_placed_dependents()
        {
            var doc = new Document("model");
            var sheet = doc.Add(new ViewSheet { Name = "Лист", SheetNumber = "1" });
            var placed = doc.Add(new View { Name = "на листе", ViewType = ViewType.FloorPlan });
            doc.Add(new Viewport { SheetId = sheet.Id, ViewId = placed.Id });
            var parent = doc.Add(new View { Name = "основной", ViewType = ViewType.FloorPlan });
            var dependent = doc.Add(new View { Name = "зависимый", ViewType = ViewType.FloorPlan, PrimaryViewId = parent.Id });
            doc.Add(new Viewport { SheetId = sheet.Id, ViewId = dependent.Id });
            doc.Add(new ViewSchedule { Name = "спецификация", ViewType = ViewType.Schedule });
            doc.Add(new View { Name = "легенда", ViewType = ViewType.Legend });
            doc.Add(new View { Name = "шаблон", ViewType = ViewType.FloorPlan, IsTemplate = true });
            var open = doc.Add(new View { Name = "открыт", ViewType = ViewType.FloorPlan });
            var draft = doc.Add(new View { Name = "черновик", ViewType = ViewType.FloorPlan });
            var uidoc = new UIApplication(doc).Open(doc);
            uidoc.ActiveView = open;

            var views = Of(ModelToolsService.Scan(doc, uidoc.GetOpenUIViews().Select(v => v.ViewId).ToList()), BrowserSection.Views);

            Assert.Equal(new[] { draft.Id }, views.Ids);
        }

        [Fact]
        public void A_filter_or_template_in_use_stays_and_a_group_type_with_an_instance_stays()
        {
            var doc = new Document("model");
            var inTemplate = doc.Add(new ParameterFilterElement { Name = "в шаблоне" });
            var inView = doc.Add(new ParameterFilterElement { Name = "на виде" });
            var unusedFilter = doc.Add(new ParameterFilterElement { Name = "ничей" });
            var template = doc.Add(new View { Name = "шаблон", IsTemplate = true });
            template.AddFilter(inTemplate.Id);
            var unusedTemplate = doc.Add(new View { Name = "лишний шаблон", IsTemplate = true });
            var view = doc.Add(new View { Name = "план", ViewTemplateId = template.Id });
            view.AddFilter(inView.Id);
            var usedType = doc.Add(new GroupType { Name = "с экземпляром" });
            doc.Add(new Group { TypeId = usedType.Id });
            var emptyType = doc.Add(new GroupType { Name = "пустая" });

            List<CleanupTarget> scan = ModelToolsService.Scan(doc);

            Assert.Equal(new[] { unusedFilter.Id }, Of(scan, BrowserSection.Filters).Ids);
            Assert.Equal(new[] { unusedTemplate.Id }, Of(scan, BrowserSection.Templates).Ids);
            Assert.Equal(new[] { emptyType.Id }, Of(scan, BrowserSection.Groups).Ids);
        }

        [Fact]
        public void A_refused_element_is_reported_by_name_while_the_rest_of_its_group_and_other_groups_go()
        {
            var doc = new Document("model");
            var first = doc.Add(new View { Name = "первый", ViewType = ViewType.FloorPlan });
            var stuck = doc.Add(new View { Name = "неудаляемый", ViewType = ViewType.FloorPlan, CanBeDeleted = false });
            var last = doc.Add(new View { Name = "последний", ViewType = ViewType.FloorPlan });
            var groupType = doc.Add(new GroupType { Name = "группа" });

            List<CleanupTarget> scan = ModelToolsService.Scan(doc);
            OpResult result = InRevit(doc, () => ModelToolsService.Clean(doc, scan));

            Assert.Equal(3, result.Done);
            Assert.StartsWith("Виды не на листах: «неудаляемый» (id " + stuck.Id + "): ", result.Failures.Single());
            Assert.Null(doc.GetElement(first.Id));
            Assert.Null(doc.GetElement(last.Id));
            Assert.Null(doc.GetElement(groupType.Id));
        }

        [Fact]
        public void A_cad_type_still_used_by_another_import_is_kept()
        {
            var doc = new Document("model");
            var sharedType = doc.Add(new ElementType { Name = "общий.dwg" });
            var ownType = doc.Add(new ElementType { Name = "свой.dwg" });
            var removed = doc.Add(new ImportInstance { TypeId = sharedType.Id });
            var own = doc.Add(new ImportInstance { TypeId = ownType.Id });
            var kept = doc.Add(new ImportInstance { TypeId = sharedType.Id });
            var target = new CleanupTarget { Kind = BrowserSection.Cad, Name = "CAD" };
            target.Ids.AddRange(new[] { removed.Id, own.Id });

            OpResult result = InRevit(doc, () => ModelToolsService.Clean(doc, new[] { target }));

            Assert.Equal(2, result.Done);
            Assert.NotNull(doc.GetElement(kept.Id));
            Assert.NotNull(doc.GetElement(sharedType.Id));
            Assert.Null(doc.GetElement(ownType.Id));
        }

        [Fact]
        public void Every_cleanup_candidate_is_among_the_ids_the_window_watches_for_deletion()
        {
            var doc = new Document("model");
            var sheet = doc.Add(new ViewSheet { Name = "Лист", SheetNumber = "1" });
            var view = doc.Add(new View { Name = "план", ViewType = ViewType.FloorPlan });
            doc.Add(new Viewport { SheetId = sheet.Id, ViewId = view.Id });
            doc.Add(new ImportInstance());
            doc.Add(new View { Name = "черновик", ViewType = ViewType.FloorPlan });
            doc.Add(new ParameterFilterElement());
            doc.Add(new View { Name = "шаблон", IsTemplate = true });
            doc.Add(new GroupType());
            doc.Add(new Element { Category = Walls });

            var watched = ModelToolsService.CleanupIds(doc);
            var candidates = ModelToolsService.Scan(doc).SelectMany(t => t.Ids).ToList();

            Assert.Equal(5, candidates.Count);
            Assert.Empty(candidates.Except(watched));
        }

        [Fact]
        public void Phase_created_is_written_to_the_selection_skipping_elements_without_it_or_locked()
        {
            var doc = new Document("model");
            doc.Add(new Phase { Name = "Существующие" });
            var built = doc.Add(new Phase { Name = "Новая конструкция" });
            var wall = doc.Add(new Element { Category = Walls });
            wall.SetParameter(BuiltInParameter.PHASE_CREATED, new ElementId(0L));
            var locked = doc.Add(new Element { Category = Walls });
            locked.SetParameter(BuiltInParameter.PHASE_CREATED, new ElementId(0L)).IsReadOnly = true;
            var without = doc.Add(new Element());

            List<Phase> phases = ModelToolsService.Phases(doc);
            OpResult result = InRevit(doc, () => ModelToolsService.SetPhase(doc, new[] { wall.Id, locked.Id, without.Id }, phases.Last().Id));

            Assert.Equal(new[] { "Существующие", "Новая конструкция" }, phases.Select(p => p.Name));
            Assert.Equal(1, result.Done);
            Assert.Empty(result.Failures);
            Assert.Equal(built.Id, wall.get_Parameter(BuiltInParameter.PHASE_CREATED).AsElementId());
            Assert.Equal(new ElementId(0L), locked.get_Parameter(BuiltInParameter.PHASE_CREATED).AsElementId());
        }

        [Fact]
        public void A_commit_that_Revit_rolls_back_counts_nothing_and_says_so()
        {
            var doc = new Document("model");
            var phase = doc.Add(new Phase { Name = "Новая конструкция" });
            var wall = doc.Add(new Element { Category = Walls });
            wall.SetParameter(BuiltInParameter.PHASE_CREATED, new ElementId(0L));
            doc.PostFailure("Стадия недопустима", FailureSeverity.Error, false, wall.Id);

            OpResult result = InRevit(doc, () => ModelToolsService.SetPhase(doc, new[] { wall.Id }, phase.Id));

            Assert.Equal(0, result.Done);
            Assert.StartsWith("Revit отменил изменение стадии, модель не изменена.", result.Failures.Single());
        }

        [Fact]
        public void Join_takes_pairs_whose_boxes_meet_within_a_millimetre_and_unjoin_the_joined_ones()
        {
            var doc = new Document("model");
            const double mm = 1 / 304.8;
            var a = doc.Add(new Element { Category = Walls, BoundingBox = Box(0, 1) });
            var near = doc.Add(new Element { Category = Walls, BoundingBox = Box(1 + 0.5 * mm, 2) });
            var apart = doc.Add(new Element { Category = Walls, BoundingBox = Box(2 + 2 * mm, 3) });
            var ids = new List<ElementId> { a.Id, near.Id, apart.Id };

            OpResult joined = InRevit(doc, () => ModelToolsService.Join(doc, ids, true));
            OpResult again = InRevit(doc, () => ModelToolsService.Join(doc, ids, true));
            OpResult unjoined = InRevit(doc, () => ModelToolsService.Join(doc, ids, false));

            Assert.Equal(1, joined.Done);
            Assert.Equal(0, again.Done);
            Assert.Equal(1, unjoined.Done);
            Assert.Empty(JoinGeometryUtils.GetJoinedElements(doc, a));
        }

        [Fact]
        public void Unjoin_leaves_joins_to_elements_outside_the_selection()
        {
            var doc = new Document("model");
            var a = doc.Add(new Element { Category = Walls, BoundingBox = Box(0, 1) });
            var b = doc.Add(new Element { Category = Walls, BoundingBox = Box(1, 2) });
            var outside = doc.Add(new Element { Category = Walls, BoundingBox = Box(0, 2) });
            InRevit(doc, () => ModelToolsService.Join(doc, new List<ElementId> { a.Id, b.Id, outside.Id }, true));

            OpResult result = InRevit(doc, () => ModelToolsService.Join(doc, new List<ElementId> { a.Id, b.Id }, false));

            Assert.Equal(1, result.Done);
            Assert.Equal(new[] { a.Id, b.Id }, JoinGeometryUtils.GetJoinedElements(doc, outside).OrderBy(id => id.Value));
        }
    }
}
