using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.Watch;
using AlraDex.LevelTools;
using AlraDex.LevelTools.Commands;
using AlraDex.LevelTools.Core;
using AlraDex.LevelTools.Services;
using AlraDex.LevelTools.ViewModels;
using App.Cells;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusyChecks;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 014, «Этажи»: split by level and floor/section into parameters on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class LevelToolsTests
    {
        private static readonly Category Walls = new Category(BuiltInCategory.OST_Walls, "Стены") { HasMaterialQuantities = true };
        private static readonly Category Columns = new Category(BuiltInCategory.OST_StructuralColumns, "Колонны") { HasMaterialQuantities = true };
        private static readonly Category Tags = new Category(BuiltInCategory.OST_WallTags, "Марки стен", CategoryType.Annotation);
        private static readonly Category ScopeBoxes = new Category(BuiltInCategory.OST_VolumeOfInterest, "Области видимости", CategoryType.Annotation);

        /// <summary>Runs the work as the window's buttons do: in a Revit turn of the work queue.</summary>
        private static T InRevit<T>(Document doc, Func<T> work)
        {
            T result = default(T);
            RevitQueue.Start();
            try
            {
                RevitQueue.Post(app => result = work(), "level tools");
                ExternalEvent.RunPending(new UIApplication(doc));
            }
            finally { RevitQueue.Stop(); }
            return result;
        }

        private static Level Level(Document doc, string name, double elevation) => doc.Add(new Level { Name = name, Elevation = elevation });

        private static Wall Wall(Document doc, Level bottom, Level top, double topOffset = 0)
        {
            var wall = doc.Add(new Wall { Name = "Стена 200", Category = Walls });
            wall.SetParameter(BuiltInParameter.WALL_BASE_CONSTRAINT, bottom.Id);
            wall.SetParameter(BuiltInParameter.WALL_BASE_OFFSET, 0.0);
            wall.SetParameter(BuiltInParameter.WALL_HEIGHT_TYPE, top.Id);
            wall.SetParameter(BuiltInParameter.WALL_TOP_OFFSET, topOffset);
            return wall;
        }

        private static FamilyInstance Column(Document doc, Level bottom, Level top)
        {
            var column = doc.Add(new FamilyInstance { Name = "Колонна", Category = Columns });
            column.SetParameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, bottom.Id);
            column.SetParameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, 0.0);
            column.SetParameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, top.Id);
            column.SetParameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, 0.0);
            return column;
        }

        private static double Param(Element e, BuiltInParameter p) => e.get_Parameter(p).AsDouble();

        private static ElementId IdParam(Element e, BuiltInParameter p) => e.get_Parameter(p).AsElementId();

        private static UIDocument Selecting(Document doc, params Element[] selected)
        {
            UIDocument uidoc = new UIApplication(doc).ActiveUIDocument;
            uidoc.Selection.SetElementIds(selected.Select(e => e.Id).ToList());
            return uidoc;
        }

        private static ModelChange Change(Document doc, ChangeOps op, long[] added, long[] deleted)
        {
            var set = new ChangeSet();
            set.Record(op, new[] { "правка" }, 1, added, null, deleted);
            return new ModelChange(doc, set);
        }

        [Fact]
        public void The_module_puts_two_buttons_that_name_their_commands()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new LevelToolsModule().Register(app, "AlraDex");

            var buttons = app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Правка").GetItems().Cast<PushButton>().ToList();
            Assert.Equal(new[] { "LevelSplit", "LevelParam" }, buttons.Select(b => b.Name));
            Assert.All(buttons, b => Assert.True(typeof(LevelToolCommandBase).IsAssignableFrom(typeof(LevelToolsModule).Assembly.GetType(b.ClassName, true))));
        }

        [Fact]
        public void The_commands_refuse_a_Revit_older_than_2024_before_any_window()
        {
            var doc = new Document("model");
            var uiapp = new UIApplication(doc);
            uiapp.Application.VersionNumber = "2023";
            string message = null;

            Result result = new LevelSplitCommand().Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());

            Assert.Equal(Result.Failed, result);
            Assert.Contains(TaskDialog.Shown, s => s.Contains("Revit 2024"));
            Assert.False(ModelLevelSplitter.IsModernLevelApi(new Document("no application")));
            // On 2024 and later it goes on to the window, where WPF (missing here) stops it.
            uiapp.Application.VersionNumber = "2025";
            Assert.True(ModelLevelSplitter.IsModernLevelApi(doc));
            Assert.Throws<System.IO.FileNotFoundException>(() => new LevelParamCommand().Execute(new ExternalCommandData(uiapp), ref message, new ElementSet()));
        }

        [Fact]
        public void The_split_window_counts_the_selected_elements_that_fit()
        {
            var doc = new Document("model");
            Level l1 = Level(doc, "Этаж 1", 0), l2 = Level(doc, "Этаж 2", 10);
            Wall wall = Wall(doc, l1, l2);
            Wall grouped = Wall(doc, l1, l2);
            grouped.GroupId = new ElementId(7);
            Element floor = doc.Add(new Floor { Category = new Category(BuiltInCategory.OST_Floors, "Перекрытия") });

            var vm = new LevelToolsViewModel(Selecting(doc, wall, grouped, floor), CellFillMode.Split);
            vm.Load();

            Assert.Equal("Выделено: 3, подходит: 1", vm.ScopeText);
            Assert.True(vm.CanRun);
        }

        [Fact]
        public void Split_makes_one_piece_per_storey_keeping_type_values_and_workset_and_tags()
        {
            var doc = new Document("model");
            Level l1 = Level(doc, "Этаж 1", 0), l2 = Level(doc, "Этаж 2", 10), l3 = Level(doc, "Этаж 3", 20);
            Wall wall = Wall(doc, l1, l3, -0.5);
            wall.TypeId = new ElementId(55);
            wall.WorksetId = new WorksetId(3);
            wall.SetParameter("Марка", "С-1");
            var plan = doc.Add(new ViewPlan { Name = "План 2", GenLevel = l2 });
            plan.GetViewRange().SetOffset(PlanViewPlane.TopClipPlane, 4);
            doc.Add(new IndependentTag { Category = Tags, DependsOn = wall.Id, OwnerViewId = plan.Id, TagHeadPosition = new XYZ(1, 1, 10) });

            PieceReport report = InRevit(doc, () => DependencyAnalyzer.Split(doc, new List<Element> { wall }));

            Assert.Equal((1, 2, 1), (report.Split, report.Pieces, report.TagsRestored));
            Assert.Empty(report.Failures);
            Assert.False(wall.IsValidObject);
            List<Wall> pieces = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
            Assert.Equal(new[] { (l1.Id, 0.0, l2.Id, 0.0), (l2.Id, 0.0, l3.Id, -0.5) }, pieces.Select(p => (
                IdParam(p, BuiltInParameter.WALL_BASE_CONSTRAINT), Param(p, BuiltInParameter.WALL_BASE_OFFSET),
                IdParam(p, BuiltInParameter.WALL_HEIGHT_TYPE), Param(p, BuiltInParameter.WALL_TOP_OFFSET))));
            Assert.All(pieces, p => Assert.Equal((new ElementId(55), new WorksetId(3), "С-1"), (p.TypeId, p.WorksetId, p.LookupParameter("Марка").AsString())));
            var tag = new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().Single();
            Assert.Equal(pieces[1].Id, tag.DependsOn);
        }
    }
}
