using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.Watch;
using AlraDex.Graphics;
using AlraDex.Graphics.Services;
using AlraDex.Graphics.Views;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Colorizing;
using HatchPattern = AlraDex.Graphics.Services.HatchPattern;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 016, «Графика»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class GraphicsTests
    {
        /// <summary>
        /// A plan of «Этаж 1» with a solid fill: walls marked A, A and B, one with no mark, one marked C hidden on the
        /// plan; a door; hatch types «Сплошная» (solid) and «Диагональ» (lines at 45°).
        /// </summary>
        private sealed class Model
        {
            public readonly Document Doc = new Document("Корпус");
            public readonly UIDocument UiDoc;
            public readonly Level First, Second;
            public readonly ViewPlan Plan;
            public readonly FillPatternElement Solid;
            public readonly Category Walls = new Category(BuiltInCategory.OST_Walls, "Стены");
            public readonly Element A1, A2, B, Blank, Hidden, Door;
            public readonly FilledRegionType SolidType, Diagonal;

            public Model()
            {
                First = Doc.Add(new Level { Name = "Этаж 1" });
                Second = Doc.Add(new Level { Name = "Этаж 2", Elevation = 10 });
                Plan = Doc.Add(new ViewPlan { Name = "План 1", GenLevel = First });
                UiDoc = new UIApplication(Doc).ActiveUIDocument;
                UiDoc.ActiveView = Plan;
                Solid = Doc.Add(new FillPatternElement(new FillPattern(true)));
                var lines = Doc.Add(new FillPatternElement(new FillPattern(new FillGrid { Angle = Math.PI / 4, Offset = 1 })));
                SolidType = Doc.Add(new FilledRegionType { Name = "Сплошная", ForegroundPatternId = Solid.Id });
                Diagonal = Doc.Add(new FilledRegionType { Name = "Диагональ", ForegroundPatternId = lines.Id });
                A1 = Wall("A");
                A2 = Wall("A");
                B = Wall("B");
                Blank = Doc.Add(new Wall { Category = Walls });
                Hidden = Wall("C");
                Plan.HideElements(new[] { Hidden.Id });
                Door = Doc.Add(new FamilyInstance { Category = new Category(BuiltInCategory.OST_Doors, "Двери") });
                Door.SetParameter("Марка", "A");
            }

            private Element Wall(string mark)
            {
                Element wall = Doc.Add(new Wall { Category = Walls });
                wall.SetParameter("Марка", mark);
                return wall;
            }

            public Room Room(Level level, double x)
            {
                Room room = Doc.Add(new Room { LevelId = level.Id, Location = new LocationPoint(new XYZ(x + 1, 1, 0)) });
                XYZ a = new XYZ(x, 0, 3), b = new XYZ(x + 4, 0, 3), c = new XYZ(x + 4, 3, 3), d = new XYZ(x, 3, 3);
                room.Boundary.Add(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, d), Line.CreateBound(d, a) });
                return room;
            }
        }

        /// <summary>Runs an edit as the window's commands do: in a Revit turn of the work queue.</summary>
        private static T InRevit<T>(Document doc, Func<T> edit) =>
            RevitTurn.Run(new UIApplication(doc), "graphics", edit);

        private static ModelChange Steps(Document doc, params (ChangeOps Op, string Name)[] steps)
        {
            var set = new ChangeSet();
            foreach (var step in steps) set.Record(step.Op, new[] { step.Name }, 1, null, null, null);
            return new ModelChange(doc, set);
        }

        [Fact]
        public void The_module_puts_three_buttons_on_the_views_panel_whose_commands_open_their_windows()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new GraphicsModule().Register(app, "AlraDex");

            var buttons = app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Виды").GetItems().Cast<PushButton>().ToList();
            Assert.Equal(new[] { "GraphicsColorize", "GraphicsSelect", "GraphicsHatch" }, buttons.Select(b => b.Name));
            Assert.All(buttons, b => Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(GraphicsModule).Assembly.GetType(b.ClassName, true))));
            string message = null;
            Assert.Equal(Result.Cancelled, new ColorizeCommand().Execute(new ExternalCommandData(new UIApplication(new Autodesk.Revit.ApplicationServices.Application())), ref message, new ElementSet()));
            // With a model it goes on to the window, where WPF (missing here) stops it.
            Assert.Throws<System.IO.FileNotFoundException>(() => new HatchCommand().Execute(new ExternalCommandData(new UIApplication(new Document("м"))), ref message, new ElementSet()));
        }

        [Fact]
        public void Colours_the_categorys_elements_on_the_view_a_solid_fill_per_value_with_its_count_as_forecast()
        {
            var model = new Model();

            List<ColorGroup> forecast = GraphicsService.Forecast(model.Doc, model.Plan, model.Walls.Id, "Марка", null);
            GraphicsResult result = InRevit(model.Doc, () => GraphicsService.Colorize(model.Doc, model.Plan, model.Walls.Id, "Марка"));

            Assert.Null(result.Error);
            Assert.Equal(4, result.Elements);
            Assert.Equal(new[] { ("A", 2), ("B", 1), ("", 1) }, result.Groups.Select(g => (g.Value, g.Count)));
            Assert.Equal(forecast.Select(g => (g.Value, g.Count)), result.Groups.Select(g => (g.Value, g.Count)));
            // The legend's group selects its own elements.
            Assert.Equal(new[] { model.A1.Id, model.A2.Id }, result.Groups[0].Ids);
            OverrideGraphicSettings painted = model.Plan.GetElementOverrides(model.B.Id);
            Assert.Equal(model.Solid.Id, painted.SurfaceForegroundPatternId);
            Assert.Equal((result.Groups[1].R, result.Groups[1].G, result.Groups[1].B),
                (painted.SurfaceForegroundPatternColor.Red, painted.SurfaceForegroundPatternColor.Green, painted.SurfaceForegroundPatternColor.Blue));
            Assert.False(model.Plan.GetElementOverrides(model.Hidden.Id).SurfaceForegroundPatternColor.IsValid);
            Assert.False(model.Plan.GetElementOverrides(model.Door.Id).SurfaceForegroundPatternColor.IsValid);
        }

        [Fact]
        public void Resets_the_categorys_colours_keeping_other_overrides_and_all_overrides_of_the_view()
        {
            var model = new Model();
            InRevit(model.Doc, () => GraphicsService.Colorize(model.Doc, model.Plan, model.Walls.Id, "Марка"));
            model.Plan.SetElementOverrides(model.A1.Id, model.Plan.GetElementOverrides(model.A1.Id).SetHalftone(true));
            model.Plan.SetElementOverrides(model.Door.Id, new OverrideGraphicSettings().SetHalftone(true));

            GraphicsResult reset = InRevit(model.Doc, () => GraphicsService.Reset(model.Doc, model.Plan, model.Walls.Id));

            Assert.Equal(4, reset.Elements);
            Assert.False(model.Plan.GetElementOverrides(model.A1.Id).SurfaceForegroundPatternColor.IsValid);
            Assert.True(model.Plan.GetElementOverrides(model.A1.Id).Halftone);
            Assert.True(model.Plan.GetElementOverrides(model.Door.Id).Halftone);

            GraphicsResult all = InRevit(model.Doc, () => GraphicsService.ResetAll(model.Doc, model.Plan));

            Assert.Equal(2, all.Elements);
            Assert.False(model.Plan.GetElementOverrides(model.A1.Id).Halftone);
            Assert.False(model.Plan.GetElementOverrides(model.Door.Id).Halftone);
        }

        [Fact]
        public void Selects_by_each_condition_on_the_view_or_the_whole_model_and_reports_a_bad_value()
        {
            var model = new Model();
            model.A1.SetParameter("Длина", "1,250");
            model.B.SetParameter("Длина", "950");
            List<ElementId> Select(FilterOperator op, string value, bool whole = false) =>
                GraphicsService.Select(model.Doc, model.Plan, model.Walls.Id, "Марка", op, value, whole);

            Assert.Equal(new[] { model.A1.Id, model.A2.Id }, Select(FilterOperator.Equals, "a"));
            Assert.Equal(new[] { model.A1.Id, model.A2.Id, model.Hidden.Id }, Select(FilterOperator.Equals, "A", true).Concat(Select(FilterOperator.Equals, "C", true)));
            Assert.Equal(new[] { model.B.Id }, Select(FilterOperator.Contains, "b"));
            Assert.Equal(new[] { model.B.Id }, Select(FilterOperator.StartsWith, "B"));
            Assert.Equal(3, Select(FilterOperator.NotEmpty, null).Count);
            Assert.Equal(new[] { model.Blank.Id }, Select(FilterOperator.Empty, null));
            // The document groups thousands with a comma: 1,250 is 1250, in a value and in the reference.
            Assert.Equal(new[] { model.A1.Id }, GraphicsService.Select(model.Doc, model.Plan, model.Walls.Id, "Длина", FilterOperator.Greater, "1000", false));
            Assert.Equal(new[] { model.B.Id }, GraphicsService.Select(model.Doc, model.Plan, model.Walls.Id, "Длина", FilterOperator.Less, "1,000", false));
            model.Doc.GetUnits().DigitGroupingSymbol = DigitGroupingSymbol.Dot;
            Assert.Equal(new[] { model.A1.Id, model.B.Id }, GraphicsService.Select(model.Doc, model.Plan, model.Walls.Id, "Длина", FilterOperator.Less, "1000", false));
            Assert.NotNull(FilterEvaluator.ValidationError(FilterOperator.Greater, "много", GraphicsService.GetDigitSeparator(model.Doc)));
            Assert.NotNull(FilterEvaluator.ValidationError(FilterOperator.Contains, " "));
            Assert.Null(FilterEvaluator.ValidationError(FilterOperator.Less, "1 200,5"));
        }

        [Fact]
        public void Hatches_each_room_of_the_plans_level_once_in_the_chosen_type_skipping_other_levels_and_hatched_outlines()
        {
            var model = new Model();
            Room near = model.Room(model.First, 0), far = model.Room(model.First, 10), above = model.Room(model.Second, 20);
            model.Plan.Origin = new XYZ(0, 0, 0.5);
            model.UiDoc.Selection.SetElementIds(new[] { near.Id, far.Id, above.Id, model.Door.Id });

            List<Room> rooms = HatchService.Rooms(model.UiDoc);
            HatchService.ImportSummary first = InRevit(model.Doc, () => HatchService.ByRooms(model.Doc, model.Plan, rooms.Take(1), model.Diagonal.Id, "Диагональ"));
            HatchService.ImportSummary second = InRevit(model.Doc, () => HatchService.ByRooms(model.Doc, model.Plan, rooms, model.Diagonal.Id, "Диагональ"));

            Assert.Equal(new[] { near, far, above }, rooms);
            Assert.Equal((1, 1, 1, 1), (first.Created, second.Created, second.OtherLevel, second.Already));
            List<FilledRegion> regions = new FilteredElementCollector(model.Doc, model.Plan.Id).OfClass(typeof(FilledRegion)).Cast<FilledRegion>().ToList();
            Assert.Equal(2, regions.Count);
            Assert.All(regions, r => Assert.Equal((model.Diagonal.Id, model.Plan.Id), (r.GetTypeId(), r.OwnerViewId)));
            Assert.All(regions[1].GetBoundaries().Single(), c => Assert.Equal(0.5, c.GetEndPoint(0).Z));
            Assert.Equal(new[] { ("Диагональ", HatchPattern.Lines, 45.0), ("Сплошная", HatchPattern.Solid, 0.0) },
                HatchService.Types(model.Doc).Select(t => (t.Name, t.Look.Pattern, t.Look.Angle)));
        }

        [Fact]
        public void The_colouring_is_told_undone_back_or_changed_after_by_its_steps_in_the_model()
        {
            var doc = new Document("м");
            const string name = GraphicsService.ColorizeName;
            var undo = new ColorizeUndo(name);
            ColorizeTurn Turn(ModelChange change) => undo.Apply(change.Steps.Select(s => (s.Op, (IEnumerable<string>)s.Names)), change.Events, false);

            Assert.Equal(ColorizeTurn.Undone, Turn(Steps(doc, (ChangeOps.Undone, "Стена"), (ChangeOps.Undone, name))));
            Assert.Equal(ColorizeTurn.Back, Turn(Steps(doc, (ChangeOps.Redone, name))));
            Assert.Equal(ColorizeTurn.None, Turn(Steps(doc, (ChangeOps.Done, "Стена"))));
            Turn(Steps(doc, (ChangeOps.Undone, name)));
            Assert.Equal(ColorizeTurn.BackChanged, Turn(Steps(doc, (ChangeOps.Redone, name), (ChangeOps.Done, "Стена"))));
            // Back out of more steps than went in: the count no longer holds.
            Assert.Equal(ColorizeTurn.Doubt, Turn(Steps(doc, (ChangeOps.Redone, name))));
            undo.Reset();
            Assert.Equal(ColorizeTurn.Doubt, undo.Apply(new (ChangeOps, IEnumerable<string>)[0], 3, true));
        }

        [Fact]
        public void A_view_that_takes_no_overrides_or_that_another_user_holds_is_refused_untouched()
        {
            var model = new Model();
            View template = model.Doc.Add(new ViewPlan { Name = "Шаблон", IsTemplate = true });
            model.Doc.IsWorkshared = true;
            WorksharingUtils.TakeAsOtherUser(model.Doc, model.Plan.Id, "Иванов");

            GraphicsResult onTemplate = InRevit(model.Doc, () => GraphicsService.Colorize(model.Doc, template, model.Walls.Id, "Марка"));
            GraphicsResult held = InRevit(model.Doc, () => GraphicsService.Reset(model.Doc, model.Plan, model.Walls.Id));

            Assert.NotNull(onTemplate.Error);
            Assert.Contains("Иванов", held.Error);
            Assert.Empty(onTemplate.Groups);
        }

        [Fact]
        public void A_room_with_an_open_outline_is_skipped_and_a_missing_type_falls_to_its_name_then_the_first()
        {
            var model = new Model();
            Room open = model.Doc.Add(new Room { LevelId = model.First.Id });
            open.Boundary.Add(new List<Curve> { Line.CreateBound(XYZ.Zero, new XYZ(4, 0, 0)), Line.CreateBound(new XYZ(4, 0, 0), new XYZ(4, 3, 0)) });
            Room room = model.Room(model.First, 0);
            var gone = new ElementId(999L);

            HatchService.ImportSummary skipped = InRevit(model.Doc, () => HatchService.ByRooms(model.Doc, model.Plan, new[] { open }, gone, "сплошная"));
            HatchService.ImportSummary fallen = InRevit(model.Doc, () => HatchService.ByRooms(model.Doc, model.Plan, new[] { room }, gone, "Нет такого"));
            View section = model.Doc.Add(new View { Name = "Разрез" });
            HatchService.ImportSummary refused = InRevit(model.Doc, () => HatchService.ByRooms(model.Doc, section, new[] { room }, model.Diagonal.Id, "Диагональ"));

            Assert.Equal((0, 1), (skipped.Created, skipped.Skipped));
            Assert.Equal(model.SolidType.Id, new FilteredElementCollector(model.Doc).OfClass(typeof(FilledRegion)).Single().GetTypeId());
            Assert.Contains("«Сплошная»", fallen.Note);
            Assert.Equal(0, refused.Created);
            Assert.Equal(refused.Error, refused.Failures.Single());
        }

        [Fact]
        public void Values_read_from_the_element_then_its_type_and_the_largest_group_takes_the_first_colour()
        {
            var doc = new Document("м");
            var type = doc.Add(new ElementType { Name = "Тип" });
            type.SetParameter("Отделка", "Штукатурка");
            var own = doc.Add(new Wall { TypeId = type.Id });
            own.SetParameter("Отделка", "");
            var inherited = doc.Add(new Wall { TypeId = type.Id });
            var other = doc.Add(new Wall { TypeId = type.Id });

            Assert.Equal("", GraphicsService.ReadParameterText(own, "Отделка"));
            Assert.Equal("Штукатурка", GraphicsService.ReadParameterText(inherited, "Отделка"));
            List<ColorGroup> groups = GraphicsService.GroupByParameter(new Element[] { own, inherited, other }, "Отделка");
            Assert.Equal(new[] { ("Штукатурка", 2), ("", 1) }, groups.Select(g => (g.Value, g.Count)));
            Assert.Equal(ColorPalette.GetColor(0), new[] { groups[0].R, groups[0].G, groups[0].B });
            Assert.NotEqual(ColorPalette.GetColor(12), ColorPalette.GetColor(24));
        }

        [Fact]
        public void Numbers_are_read_past_decorations_with_their_sign_and_grouping()
        {
            double Number(string text, char? separator = null) => FilterEvaluator.TryParseNumber(text, separator, out double value) ? value : double.NaN;

            Assert.Equal(100, Number("Ø100"));
            Assert.Equal(5, Number("A-5"));
            Assert.Equal(-5, Number("-5 мм"));
            Assert.Equal(0.5, Number("=.5"));
            Assert.Equal(1234.5, Number("1 234,5"));
            Assert.Equal(1234.5, Number("1.234,5"));
            Assert.Equal(1234, Number("1,234", ','));
            Assert.Equal(1.234, Number("1,234", '.'));
            Assert.Equal(1234567, Number("1,234,567"));
            Assert.True(double.IsNaN(Number("1,2.3,4")));
            Assert.True(double.IsNaN(Number("нет")));
        }

        [Fact]
        public void Outlines_match_whatever_their_start_and_direction_and_only_within_the_tolerance()
        {
            IList<IList<(double, double)>> Square(double x, params int[] order)
            {
                var corners = new[] { (x, 0.0), (x + 4, 0.0), (x + 4, 3.0), (x, 3.0) };
                return new List<IList<(double, double)>> { order.Select(i => corners[i]).ToList() };
            }

            Assert.True(LoopComparer.LoopSetsMatch(Square(0, 0, 1, 2, 3), Square(0, 2, 1, 0, 3)));
            Assert.True(LoopComparer.LoopSetsMatch(Square(0, 0, 1, 2, 3), Square(0.004, 0, 1, 2, 3)));
            Assert.False(LoopComparer.LoopSetsMatch(Square(0, 0, 1, 2, 3), Square(0.1, 0, 1, 2, 3)));
            Assert.False(LoopComparer.LoopSetsMatch(Square(0, 0, 1, 2, 3), new List<IList<(double, double)>> { Square(0, 0, 1, 2, 3)[0], Square(0, 0, 1, 2, 3)[0] }));
            Assert.False(LoopComparer.LoopSetsMatch(Square(0, 0, 1), Square(0, 0, 1)));
        }

        [Fact]
        public void The_scheme_shares_its_six_tones_by_count_and_knows_the_categorys_shape()
        {
            Assert.Equal(new[] { 0, 0, 0, 1, 1, 2 }, ColorizeSlots.Assign(new[] { 10, 5, 3 }));
            Assert.Equal(new[] { 0, 0, 0, 1, 2, 3 }, ColorizeSlots.Assign(new[] { 100, 1, 1, 1, 1 }));
            Assert.Equal(new[] { 0, 0, 0, 1, 1, 1 }, ColorizeSlots.Assign(new[] { 0, 0 }));
            Assert.All(ColorizeSlots.Assign(null), slot => Assert.Equal(-1, slot));
            Assert.Equal(CategoryShape.Walls, CategoryShapes.Of((long)BuiltInCategory.OST_Walls));
            Assert.Equal(CategoryShape.Lines, CategoryShapes.Of((long)BuiltInCategory.OST_PipeCurves));
            Assert.Equal(CategoryShape.Other, CategoryShapes.Of(null));
        }
    }
}
