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
        private static T InRevit<T>(Document doc, Func<T> work) =>
            RevitTurn.Run(new UIApplication(doc), "level tools", work);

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
            var plan = new ViewPlan { Name = "План 2", GenLevel = l2 };
            PlanViewRange range = plan.GetViewRange();
            range.SetOffset(PlanViewPlane.TopClipPlane, 4);
            plan.SetViewRange(range);
            doc.Add(plan);
            var original = doc.Add(new IndependentTag { Category = Tags, DependsOn = wall.Id, OwnerViewId = plan.Id, TagHeadPosition = new XYZ(1, 1, 10),
                HasLeader = true, LeaderEndCondition = LeaderEndCondition.Free });
            original.SetLeaderEnd(new Reference(wall), new XYZ(3, 2, 10));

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
            Assert.Equal((LeaderEndCondition.Free, 3.0), (tag.LeaderEndCondition, tag.GetLeaderEnd(tag.GetTaggedReferences()[0]).X));
        }

        private static Element Boxed(Document doc, Category category, double x, double y, double z, string name = "Элемент")
        {
            return doc.Add(new Element
            {
                Name = name,
                Category = category,
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x - 0.5, y - 0.5, z - 0.5), Max = new XYZ(x + 0.5, y + 0.5, z + 0.5) }
            });
        }

        private static Element ScopeBox(Document doc, string name, double minX, double maxX, double maxY = 10) =>
            doc.Add(new Element { Name = name, Category = ScopeBoxes, BoundingBox = new BoundingBoxXYZ { Min = new XYZ(minX, 0, 0), Max = new XYZ(maxX, maxY, 30) } });

        private static void Bind(Document doc, string name, ForgeTypeId kind, bool type = false)
        {
            var categories = new CategorySet();
            categories.Insert(Walls);
            using (var t = new Transaction(doc, "bind"))
            {
                t.Start();
                doc.ParameterBindings.Insert(new Definition(name) { DataType = kind }, type ? new TypeBinding(categories) : (Binding)new InstanceBinding(categories));
                t.Commit();
            }
        }

        [Fact]
        public void Fill_writes_the_floor_and_the_section_of_each_element_of_the_whole_model()
        {
            var doc = new Document("model");
            Level l1 = Level(doc, "Этаж 1", 0), l2 = Level(doc, "Этаж 2", 10);
            ScopeBox(doc, "Секция А", 0, 10);
            ScopeBox(doc, "Секция Б", 10, 20);
            Bind(doc, "Этаж", SpecTypeId.String.Text);
            Bind(doc, "Секция", SpecTypeId.String.Text);
            Element low = Boxed(doc, Walls, 15, 5, 1), high = Boxed(doc, Columns, 5, 5, 12);
            foreach (Element e in new[] { low, high })
            {
                e.SetParameter("Этаж", "");
                e.SetParameter("Секция", "");
            }

            var vm = new LevelToolsViewModel(Selecting(doc), CellFillMode.Fill);
            vm.Load();
            vm.LevelParameter = "Этаж";
            vm.SectionParameter = "Секция";
            ParamFillResult result = InRevit(doc, () => LevelParamService.Fill(doc, new List<Element> { low, high }, vm.LevelParameter, vm.SectionParameter));

            Assert.Equal("Вся модель: элементов 2", vm.ScopeText);
            Assert.True(vm.WritesSection && vm.CanRun);
            Assert.Contains("Этаж", vm.Parameters);
            Assert.Equal(2, result.Written);
            Assert.Equal(("Этаж 1", "Секция Б"), (low.LookupParameter("Этаж").AsString(), low.LookupParameter("Секция").AsString()));
            Assert.Equal(("Этаж 2", "Секция А"), (high.LookupParameter("Этаж").AsString(), high.LookupParameter("Секция").AsString()));
        }

        [Fact]
        public void The_floor_is_the_level_then_a_level_parameter_then_the_nearest_level_below_the_box_centre()
        {
            var doc = new Document("model");
            Level l1 = Level(doc, "Этаж 1", 0), l2 = Level(doc, "Этаж 2", 10), l3 = Level(doc, "Этаж 3", 20);
            Element own = Boxed(doc, Walls, 0, 0, 25), byParameter = Boxed(doc, Walls, 0, 0, 25), byBox = Boxed(doc, Walls, 0, 0, 19.9);
            Element below = Boxed(doc, Walls, 0, 0, -3), noParameter = Boxed(doc, Walls, 0, 0, 5), alreadySet = Boxed(doc, Walls, 0, 0, 5);
            own.LevelId = l1.Id;
            own.SetParameter(BuiltInParameter.FAMILY_LEVEL_PARAM, l3.Id);
            byParameter.SetParameter(BuiltInParameter.WALL_BASE_CONSTRAINT, l1.Id);
            foreach (Element e in new[] { own, byParameter, byBox, below })
            {
                e.SetParameter("Этаж", "старое");
            }
            alreadySet.SetParameter("Этаж", "Этаж 1");

            ParamFillResult result = InRevit(doc, () => LevelParamService.Fill(doc, new List<Element> { own, byParameter, byBox, below, noParameter, alreadySet }, " Этаж ", ""));

            Assert.Equal(new[] { "Этаж 1", "Этаж 1", "Этаж 2", "старое" }, new[] { own, byParameter, byBox, below }.Select(e => e.LookupParameter("Этаж").AsString()));
            Assert.Equal((3, 1, 1, 1), (result.Written, result.NoLevel, result.NoParameter, result.AlreadySet));
            Assert.Equal("Заполнено элементов: 3, уже стояло верное значение: 1. Пропущено: без этажа 1, без такого параметра 1", result.Summary);
        }

        [Fact]
        public void The_section_is_the_smallest_scope_box_around_the_element_and_only_text_parameters_are_offered()
        {
            var doc = new Document("model");
            Level(doc, "Этаж 1", 0);
            ScopeBox(doc, "Корпус", 0, 40, 40);
            ScopeBox(doc, "Секция 2", 20, 40);
            Element inner = Boxed(doc, Walls, 30, 5, 1), outer = Boxed(doc, Walls, 5, 30, 1), outside = Boxed(doc, Walls, 50, 5, 1);
            foreach (Element e in new[] { inner, outer, outside })
            {
                e.SetParameter("Секция", "");
            }
            Bind(doc, "Секция", SpecTypeId.String.Text);
            Bind(doc, "Номер", SpecTypeId.Int.Integer);
            Bind(doc, "Тип секции", SpecTypeId.String.Text, true);

            InRevit(doc, () => LevelParamService.Fill(doc, new List<Element> { inner, outer, outside }, "", "Секция"));

            Assert.Equal(new[] { "Секция 2", "Корпус", "" }, new[] { inner, outer, outside }.Select(e => e.LookupParameter("Секция").AsString()));
            Assert.Equal(new[] { "ALL_MODEL_INSTANCE_COMMENTS", "ALL_MODEL_MARK", "Секция" }, LevelParamService.TextParameters(doc));
            Assert.True(LevelParamService.HasSections(doc));
            Assert.False(LevelParamService.HasSections(new Document("empty")));
        }

        [Fact]
        public void The_split_window_drops_a_deleted_element_and_takes_it_back_on_undo_and_follows_the_selection()
        {
            var doc = new Document("model");
            Level l1 = Level(doc, "Этаж 1", 0), l2 = Level(doc, "Этаж 2", 10);
            Wall first = Wall(doc, l1, l2), second = Wall(doc, l1, l2);
            UIDocument uidoc = Selecting(doc, first);
            var vm = new LevelToolsViewModel(uidoc, CellFillMode.Split);
            vm.Load();

            var edit = new Transaction(doc, "удаление");
            edit.Start();
            doc.Delete(first.Id);
            vm.ModelChanged(Change(doc, ChangeOps.Done, null, new[] { first.Id.Value }));
            string dropped = vm.StatusText;
            bool nothing = vm.CanRun;
            edit.RollBack();
            vm.ModelChanged(Change(doc, ChangeOps.Undone, new[] { first.Id.Value }, null));

            Assert.Equal("Один из выбранных элементов удалён в модели и убран из состава.", dropped);
            Assert.False(nothing);
            Assert.Equal("Отмена вернула в состав выбранных элементов: 1.", vm.StatusText);
            Assert.Equal("Выделено: 1, подходит: 1", vm.ScopeText);

            uidoc.Selection.SetElementIds(new List<ElementId> { first.Id, second.Id });
            vm.RevitChanged(new RevitChange(uidoc.Application, doc, true, false, true));
            Assert.Equal("Выделено: 2, подходит: 2", vm.ScopeText);
        }

        [Fact]
        public void The_fill_window_reads_again_the_parameters_and_sections_a_change_adds()
        {
            var doc = new Document("model");
            Boxed(doc, Walls, 0, 0, 0);
            var vm = new LevelToolsViewModel(Selecting(doc), CellFillMode.Fill);
            vm.Load();
            vm.LevelParameter = "набрано";
            Assert.False(vm.HasSections);

            Bind(doc, "Этаж", SpecTypeId.String.Text);
            Element parameter = doc.Add(new ParameterElement(new Definition("Этаж")));
            Element box = ScopeBox(doc, "Секция 1", 0, 10);
            vm.ModelChanged(Change(doc, ChangeOps.Done, new[] { parameter.Id.Value, box.Id.Value }, null));

            Assert.Contains("Этаж", vm.Parameters);
            Assert.True(vm.HasSections);
            Assert.Equal("набрано", vm.LevelParameter);
        }

        [Fact]
        public void Storey_bands_cut_at_the_levels_inside_the_span()
        {
            var levels = new[] { new LevelInfo(0, 0, true), new LevelInfo(1, 10, true), new LevelInfo(2, 20, true) };

            List<LevelSegment> segments = LevelCalculator.BuildStorySegments(levels, 0, 25, 0);

            Assert.Equal(new[] { (0, 0.0, 10.0, 1), (1, 10.0, 20.0, 2), (2, 20.0, 25.0, -1) },
                segments.Select(s => (s.BaseKey, s.Bottom, s.Top, s.TopKey)));
            Assert.True(segments[2].IsLast);
        }

        [Fact]
        public void Levels_group_within_tolerance_from_the_first_and_a_storey_level_stands_for_its_group()
        {
            double t = LevelCalculator.Tolerance;
            var levels = new[] { new LevelInfo(0, 0, false), new LevelInfo(1, 0.6 * t, true), new LevelInfo(2, 1.2 * t, false), null };

            Assert.Equal(new[] { 1, 2 }, LevelCalculator.GroupLevelsByElevation(levels).Select(l => l.Key));
            Assert.Equal(new[] { 0 }, LevelCalculator.GroupLevelsByElevation(new[] { new LevelInfo(0, 5, false), new LevelInfo(1, 5, false) }).Select(l => l.Key));
        }

        [Fact]
        public void A_level_near_an_end_does_not_cut_and_the_base_may_lie_below_or_be_the_requested_one()
        {
            double near = LevelCalculator.MinPiece / 2;
            var levels = new[] { new LevelInfo(0, 0, true), new LevelInfo(1, 10, true), new LevelInfo(2, 20 - near, true) };

            Assert.Empty(LevelCalculator.BuildStorySegments(levels, 0, 10 + near, 0));
            Assert.Equal(2, LevelCalculator.BuildStorySegments(levels, 0, 20, 0).Count);
            LevelSegment first = LevelCalculator.BuildStorySegments(levels, -2, 15, 0)[0];
            Assert.Equal((0, -2.0), (first.BaseKey, first.BaseOffset));
            // A level the element names, within tolerance of the chosen base, is kept as its base.
            var twins = new[] { new LevelInfo(0, 0, true), new LevelInfo(1, 0, false), new LevelInfo(2, 10, true) };
            Assert.Equal(1, LevelCalculator.BuildStorySegments(twins, 0, 20, 1)[0].BaseKey);
            Assert.Empty(LevelCalculator.BuildStorySegments(twins, 5, 5, 0));
        }

        [Fact]
        public void Grouped_curtain_stacked_attached_inserted_sketched_slanted_and_other_elements_are_refused()
        {
            var doc = new Document("model");
            Level l1 = Level(doc, "Этаж 1", 0), l2 = Level(doc, "Этаж 2", 10);
            var stackedType = doc.Add(new WallType { Kind = WallKind.Stacked });
            Wall plain = Wall(doc, l1, l2), grouped = Wall(doc, l1, l2), curtain = Wall(doc, l1, l2), member = Wall(doc, l1, l2);
            Wall stacked = Wall(doc, l1, l2), attached = Wall(doc, l1, l2), inserted = Wall(doc, l1, l2), sketched = Wall(doc, l1, l2);
            grouped.GroupId = new ElementId(9);
            curtain.CurtainGrid = new CurtainGrid();
            member.IsStackedWallMember = true;
            stacked.TypeId = stackedType.Id;
            attached.SetParameter(BuiltInParameter.WALL_TOP_IS_ATTACHED, 1);
            doc.Add(new FamilyInstance { Category = new Category(BuiltInCategory.OST_Doors, "Двери"), DependsOn = inserted.Id });
            doc.Add(new Sketch { DependsOn = sketched.Id });
            FamilyInstance column = Column(doc, l1, l2), slanted = Column(doc, l1, l2);
            slanted.IsSlantedColumn = true;

            Assert.Null(DependencyAnalyzer.GetBlockingReason(plain));
            Assert.Null(DependencyAnalyzer.GetBlockingReason(column));
            Assert.All(new Element[] { grouped, curtain, member, stacked, attached, inserted, sketched, slanted, l1, null },
                e => Assert.NotNull(DependencyAnalyzer.GetBlockingReason(e)));
        }

        [Fact]
        public void A_split_that_would_lose_a_dimension_is_undone_and_listed_and_one_storey_or_a_held_element_is_left()
        {
            var doc = new Document("model") { IsWorkshared = true };
            Level l1 = Level(doc, "Этаж 1", 0), l2 = Level(doc, "Этаж 2", 10), l3 = Level(doc, "Этаж 3", 20);
            Wall measured = Wall(doc, l1, l3), low = Wall(doc, l1, l2), held = Wall(doc, l1, l3);
            Dimension dimension = doc.Add(new Dimension { Category = new Category(BuiltInCategory.OST_Dimensions, "Размеры", CategoryType.Annotation), DependsOn = measured.Id });
            WorksharingUtils.TakeAsOtherUser(doc, held.Id, "коллега");
            FamilyInstance column = Column(doc, l1, l3);
            int before = new FilteredElementCollector(doc).GetElementCount();

            PieceReport report = InRevit(doc, () => DependencyAnalyzer.Split(doc, new List<Element> { measured, low, held, column }));

            Assert.Equal((1, 2, 1, 1), (report.Split, report.Pieces, report.Single, report.Failed));
            Assert.StartsWith(DependencyAnalyzer.DescribeElement(measured) + ":", report.Failures.Single());
            Assert.Equal(new[] { new KeyValuePair<string, int>("коллега", 1) }, report.Skipped);
            Assert.True(measured.IsValidObject && dimension.IsValidObject && low.IsValidObject && held.IsValidObject);
            Assert.Equal(before + 1, new FilteredElementCollector(doc).GetElementCount());
        }

        [Fact]
        public void A_tag_goes_to_the_band_of_its_plan_cut_and_a_value_outside_every_band_to_the_nearest()
        {
            var bands = new List<double[]> { new[] { 0.0, 10.0 }, new[] { 10.0, 20.0 } };

            Assert.Equal(new[] { 0, 1, 1, 0, 1 }, new[] { 0.0, 10.0, 20.0, -5.0, 26.0 }.Select(v => NumericHelpers.FindNearestSegment(bands, v)));
            Assert.Equal(-1, NumericHelpers.FindNearestSegment(new List<double[]>(), 3));
            Assert.Equal(14.0, NumericHelpers.ChooseValue(true, 14.0, 10.0));
            Assert.Equal(10.0, NumericHelpers.ChooseValue(true, null, 10.0));
            Assert.Equal(10.0, NumericHelpers.ChooseValue(false, 14.0, 10.0));
        }
    }
}
