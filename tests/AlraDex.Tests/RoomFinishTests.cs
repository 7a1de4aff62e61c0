using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using AlraDex.RoomFinish;
using AlraDex.RoomFinish.Models;
using AlraDex.RoomFinish.Services;
using AlraDex.RoomFinish.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Planning;
using Xunit;
using ElevationKind = App.WallCutting.ViewKind;
using SheetPlacement = App.WallCutting.BoundaryMode;

namespace AlraDex.Tests
{
    /// <summary>Part 001, «Помещения»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class RoomFinishTests
    {
        private const double Mm = 1 / 304.8;

        /// <summary>
        /// Two levels 3300 mm apart; rooms are squares on the first one, 2700 mm high, numbered and named, with the
        /// key parameter «Отделка». Finish types: walls «Штукатурка» (20 mm) and «Плинтус» (10 mm), floor «Линолеум»,
        /// ceiling «Армстронг»; the shared «ADSK_Номер помещения» and «ADSK_Наименование помещения» are bound to walls.
        /// </summary>
        private sealed class Model
        {
            public readonly Document Doc = new Document("Отделка");
            public readonly Level Level1, Level2;
            public readonly WallType Plaster, Plinth;
            public readonly FloorType Linoleum;
            public readonly CeilingType Armstrong;

            public Model()
            {
                Level1 = Doc.Add(new Level { Name = "Этаж 1", Elevation = 0 });
                Level2 = Doc.Add(new Level { Name = "Этаж 2", Elevation = 3300 * Mm });
                Plaster = Doc.Add(new WallType { Name = "Штукатурка", Width = 20 * Mm });
                Plinth = Doc.Add(new WallType { Name = "Плинтус", Width = 10 * Mm });
                Linoleum = Doc.Add(new FloorType { Name = "Линолеум" });
                Armstrong = Doc.Add(new CeilingType { Name = "Армстронг", Category = new Category(BuiltInCategory.OST_Ceilings, "Потолки") });
                var walls = new CategorySet();
                walls.Insert(new Category(BuiltInCategory.OST_Walls, "Стены"));
                using var bind = new Transaction(Doc, "bind");
                bind.Start();
                Doc.ParameterBindings.Insert(new Definition("ADSK_Номер помещения"), new InstanceBinding(walls));
                Doc.ParameterBindings.Insert(new Definition("ADSK_Наименование помещения"), new InstanceBinding(walls));
                bind.Commit();
            }

            public Room Room(string number, string name, string finish, double x = 0, double size = 4000)
            {
                var room = Doc.Add(new Room { LevelId = Level1.Id, Area = size * size * Mm * Mm, Location = new LocationPoint(new XYZ((x + size / 2) * Mm, size / 2 * Mm, 0)) });
                XYZ[] corners = { new XYZ(x * Mm, 0, 0), new XYZ((x + size) * Mm, 0, 0), new XYZ((x + size) * Mm, size * Mm, 0), new XYZ(x * Mm, size * Mm, 0) };
                room.Boundary.Add(corners.Select((c, i) => (Curve)Line.CreateBound(c, corners[(i + 1) % 4])).ToList());
                room.SetParameter(BuiltInParameter.ROOM_NUMBER, number);
                room.SetParameter(BuiltInParameter.ROOM_NAME, name);
                room.SetParameter(BuiltInParameter.ROOM_HEIGHT, 2700 * Mm);
                room.SetParameter(BuiltInParameter.ROOM_LOWER_OFFSET, 0.0);
                room.SetParameter(BuiltInParameter.ROOM_UPPER_OFFSET, 2700 * Mm);
                room.SetParameter(BuiltInParameter.ROOM_UPPER_LEVEL, Level1.Id);
                room.SetParameter("Отделка", finish);
                return room;
            }

            public Room Unplaced(string number)
            {
                var room = Doc.Add(new Room { LevelId = Level1.Id });
                room.SetParameter(BuiltInParameter.ROOM_NUMBER, number);
                return room;
            }

            public Element Slab(BuiltInCategory category, double bottomMm, double topMm) =>
                Doc.Add(new Element
                {
                    Category = new Category(category, category.ToString()),
                    BoundingBox = new BoundingBoxXYZ { Min = new XYZ(-1, -1, bottomMm * Mm), Max = new XYZ(20, 20, topMm * Mm) },
                });
        }

        /// <summary>Runs the work as Revit's own turn (an external command on the stack), where the model may be edited.</summary>
        private sealed class RevitTurn : IExternalCommand
        {
            private readonly Action _work;

            private RevitTurn(Action work)
            {
                _work = work;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            {
                _work();
                return Result.Succeeded;
            }

            public static T Run<T>(Func<T> work)
            {
                T result = default;
                string message = null;
                new RevitTurn(() => result = work()).Execute(null, ref message, null);
                return result;
            }
        }

        private static FinishSettings Settings(ConflictAction existing = ConflictAction.Replace) => new FinishSettings
        {
            KeyParameter = "Отделка",
            MakeCeiling = true,
            MakeBase = true,
            FloorOffsetMm = 50,
            WallTopOffsetMm = 100,
            Existing = existing,
            Rules =
            {
                new FinishRule { Key = "мокрая", WallType = "Штукатурка" },
                new FinishRule { WallType = "Штукатурка", FloorType = "Линолеум", CeilingType = "Армстронг", BaseType = "Плинтус", BaseHeightMm = 100 },
            },
        };

        private static IEnumerable<T> Made<T>(Model model) where T : Element =>
            new FilteredElementCollector(model.Doc).OfClass(typeof(T)).Cast<T>().Where(e => !(e is ElementType));

        [Fact]
        public void The_module_puts_four_buttons_each_naming_its_command()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new RoomFinishModule().Register(app, "AlraDex");

            var buttons = app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Помещения").GetItems().Cast<PushButton>().ToList();
            Assert.Equal(new[] { "RoomFinish", "RoomsDeleteUnplaced", "RoomsStretch", "RoomElevations" }, buttons.Select(b => b.Name));
            Assert.All(buttons, b => Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(RoomFinishModule).Assembly.GetType(b.ClassName, true))));
        }

        [Fact]
        public void Rooms_are_taken_by_selection_level_or_model_and_each_tells_why_it_cannot_be_finished()
        {
            var model = new Model();
            Room good = model.Room("101", "Кухня", "сухая");
            Room unplaced = model.Unplaced("102");
            Room open = model.Room("103", "Холл", "сухая", 5000);
            open.Location = new LocationPoint(XYZ.Zero);
            open.Area = 0;
            Room noContour = model.Room("104", "Ниша", "сухая", 10000);
            noContour.Boundary.Clear();
            Room upstairs = model.Doc.Add(new Room { LevelId = model.Level2.Id });
            var uidoc = new UIDocument(model.Doc, new UIApplication(model.Doc));
            uidoc.Selection.SetElementIds(new[] { good.Id, model.Level1.Id });

            Assert.Equal(new[] { good }, RoomCollector.Collect(uidoc, SourceScope.Selection, null));
            Assert.DoesNotContain(upstairs, RoomCollector.Collect(uidoc, SourceScope.Level, model.Level1.Id));
            Assert.Equal(5, RoomCollector.Collect(uidoc, SourceScope.Model, null).Count);

            RoomItem item = RoomCollector.Describe(model.Doc, good, "Отделка", new Dictionary<string, List<ElementId>> { [good.UniqueId] = new List<ElementId> { good.Id } });
            Assert.True(item.CanBuild);
            Assert.Equal(("101", "Кухня", "Этаж 1", "сухая", 1), (item.Number, item.Name, item.LevelName, item.KeyValue, item.ExistingCount));
            Assert.Equal(16, item.AreaM2, 6);
            Assert.Equal(2700, item.HeightMm, 6);
            Assert.Equal("не размещено в модели", RoomCollector.Describe(model.Doc, unplaced, "Отделка", null).Problem);
            Assert.Equal("границы не замкнуты, площадь 0", RoomCollector.Describe(model.Doc, open, "Отделка", null).Problem);
            Assert.Equal("не удалось прочитать контур", RoomCollector.Describe(model.Doc, noContour, "Отделка", null).Problem);
            noContour.LevelId = ElementId.InvalidElementId;
            Assert.Equal("не привязано к уровню", RoomCollector.Describe(model.Doc, noContour, "Отделка", null).Problem);
        }

        [Fact]
        public void Finish_builds_walls_inside_the_contour_floor_skirting_and_ceiling_by_the_rooms_rule_and_marks_them()
        {
            var model = new Model();
            Room bath = model.Room("101", "Санузел", "мокрая");
            Room hall = model.Room("102", "Коридор", "сухая", 5000);

            BuildStats result = RevitTurn.Run(() => FinishBuilder.Build(model.Doc, new[] { bath, hall }, Settings(), null));

            Assert.Empty(result.Failures);
            Assert.Equal((2, 8, 1, 4, 1), (result.Rooms, result.Walls, result.Floors, result.Bases, result.Ceilings));
            // The bath's rule names walls only; the hall falls to the default rule.
            List<Wall> walls = Made<Wall>(model).ToList();
            Wall first = walls[0];
            Line line = (Line)((LocationCurve)first.Location).Curve;
            Assert.True(line.GetEndPoint(0).IsAlmostEqualTo(new XYZ(10 * Mm, 10 * Mm, 0), 1e-9));
            Assert.True(line.GetEndPoint(1).IsAlmostEqualTo(new XYZ(3990 * Mm, 10 * Mm, 0), 1e-9));
            Assert.Equal(0, first.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING).AsInteger());
            Assert.Equal(2600 * Mm, first.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble(), 9);
            Assert.Equal("101", first.LookupParameter("ADSK_Номер помещения").AsString());
            Assert.Equal("Санузел", first.LookupParameter("ADSK_Наименование помещения").AsString());
            // Skirting stands on the floor made under it, 50 mm up; the floor and ceiling take their offsets.
            Wall skirting = walls.First(w => w.TypeId == model.Plinth.Id);
            Assert.Equal(50 * Mm, skirting.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble(), 9);
            Assert.Equal(100 * Mm, skirting.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble(), 9);
            Assert.Equal(50 * Mm, Made<Floor>(model).Single().get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble(), 9);
            Assert.Equal(2700 * Mm, Made<Ceiling>(model).Single().get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).AsDouble(), 9);

            Dictionary<string, List<ElementId>> marked = FinishMark.ByRoom(model.Doc);
            Assert.Equal((4, 10), (marked[bath.UniqueId].Count, marked[hall.UniqueId].Count));
            Assert.Equal(FinishKind.Base, FinishMark.KindOf(skirting));
        }

        [Fact]
        public void Finish_reports_a_room_without_level_replaces_or_skips_what_was_made_and_a_refused_commit_leaves_the_model_unchanged()
        {
            var model = new Model();
            Room hall = model.Room("102", "Коридор", "сухая");
            Room loose = model.Room("103", "Ниша", "сухая", 5000);
            loose.LevelId = ElementId.InvalidElementId;
            BuildStats first = RevitTurn.Run(() => FinishBuilder.Build(model.Doc, new[] { hall, loose }, Settings(), null));
            Assert.Equal("Помещение 103 «Ниша»: нет уровня.", first.Failures.Single());
            int made = Made<Element>(model).Count(e => FinishMark.RoomOf(e) != null);

            BuildStats skipped = RevitTurn.Run(() => FinishBuilder.Build(model.Doc, new[] { hall }, Settings(ConflictAction.Skip), FinishMark.ByRoom(model.Doc)));
            BuildStats replaced = RevitTurn.Run(() => FinishBuilder.Build(model.Doc, new[] { hall }, Settings(), FinishMark.ByRoom(model.Doc)));

            Assert.Equal((0, 0), (skipped.Rooms, skipped.Total));
            Assert.Equal((made, made), (replaced.Removed, replaced.Total));
            Assert.Equal(made, FinishMark.ByRoom(model.Doc)[hall.UniqueId].Count);

            model.Doc.PostFailure("Стены перекрываются", FailureSeverity.Error, false);
            BuildStats refused = RevitTurn.Run(() => FinishBuilder.Build(model.Doc, new[] { hall }, Settings(), FinishMark.ByRoom(model.Doc)));

            Assert.Equal(0, refused.Total);
            Assert.StartsWith("Revit отменил построение целиком, модель не изменена.", refused.Failures.Single());
            Assert.Equal(made, FinishMark.ByRoom(model.Doc)[hall.UniqueId].Count);
        }

        [Fact]
        public void Finish_report_lists_placed_rooms_by_level_and_number_with_their_finish_and_saves_xlsx()
        {
            var model = new Model();
            Room second = model.Room("10", "Комната", "сухая", 5000);
            Room first = model.Room("9", "Кухня", "сухая");
            model.Unplaced("1");
            RevitTurn.Run(() => FinishBuilder.Build(model.Doc, new[] { first }, Settings(), null));

            List<RoomFinishInfo> rows = FinishReport.Build(model.Doc, Made<Room>(model).ToList(), "Отделка");

            Assert.Equal(new[] { "9", "10" }, rows.Select(r => r.Number));
            Assert.Equal(("Штукатурка", "Линолеум", "Армстронг", "Плинтус"), (rows[0].WallFinish, rows[0].FloorFinish, rows[0].CeilingFinish, rows[0].BaseFinish));
            // Without finish the key value stands for the walls.
            Assert.Equal("сухая", rows[1].WallFinish);
            Assert.Equal((16.0, 16.0, 43.2, 16.0), (Math.Round(rows[0].AreaM2, 6), Math.Round(rows[0].CeilingAreaM2, 6), Math.Round(rows[0].WallAreaM2, 6), Math.Round(rows[0].BaseLengthM, 6)));

            string path = Path.Combine(Path.GetTempPath(), "roomfinish-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                FinishReport.Save(rows, path);
                using ZipArchive xlsx = ZipFile.OpenRead(path);
                string text = string.Concat(xlsx.Entries.Where(e => e.FullName.EndsWith(".xml")).Select(e => new StreamReader(e.Open()).ReadToEnd()));
                Assert.Contains("Отделка потолка", text);
                Assert.Contains("Армстронг", text);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Unplaced_rooms_are_found_and_deleted_and_one_that_Revit_refuses_is_reported_alone()
        {
            var model = new Model();
            Room placed = model.Room("101", "Кухня", "сухая");
            Room gone = model.Unplaced("102");
            Room held = model.Unplaced("103");
            held.CanBeDeleted = false;

            List<Room> unplaced = RoomTools.Unplaced(model.Doc);
            RoomTools.Result result = RevitTurn.Run(() => RoomTools.DeleteUnplaced(model.Doc, unplaced));

            Assert.Equal(new[] { gone, held }, unplaced);
            Assert.Equal(1, result.Done);
            Assert.Equal(2, result.Failures.Count);
            Assert.StartsWith("103", result.Failures[1]);
            Assert.False(gone.IsValidObject);
            Assert.True(placed.IsValidObject && held.IsValidObject);
        }

        [Fact]
        public void Stretch_takes_the_surface_above_and_below_else_the_level_above_else_the_rooms_own_height()
        {
            var model = new Model();
            model.Doc.Add(new ViewFamilyType(ViewFamily.ThreeDimensional));
            Room under = model.Room("101", "Кухня", "сухая");
            Room high = model.Room("102", "Холл", "сухая", 30000);
            model.Slab(BuiltInCategory.OST_Floors, 3000, 3300);
            model.Slab(BuiltInCategory.OST_Floors, -300, -20);
            model.Slab(BuiltInCategory.OST_Walls, 2000, 2100);

            RoomTools.Result result = RevitTurn.Run(() => RoomTools.Stretch(model.Doc, new[] { under, high }, 0, 0));

            Assert.Equal((2, 1), (result.Done, result.TopByLevel));
            Assert.Equal(3000 * Mm, under.LimitOffset, 9);
            Assert.Equal(-20 * Mm, under.BaseOffset, 9);
            Assert.Equal(model.Level1.Id, under.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL).AsElementId());
            Assert.Equal(3300 * Mm, high.LimitOffset, 9);
            // The temporary 3D view is gone.
            Assert.Empty(Made<View3D>(model));

            model.Doc.Delete(model.Level2.Id);
            RevitTurn.Run(() => RoomTools.Stretch(model.Doc, new[] { high }, 0, 0));
            Assert.Equal(2700 * Mm, high.LimitOffset, 9);
        }

        [Fact]
        public void Elevations_make_a_section_per_straight_wall_or_four_by_a_marker_named_by_the_pattern_and_placed_on_sheets()
        {
            var model = new Model();
            model.Doc.Add(new ViewFamilyType(ViewFamily.Section));
            model.Doc.Add(new ViewFamilyType(ViewFamily.Elevation));
            var plan = model.Doc.Add(new ViewPlan { Name = "План 1" });
            Room kitchen = model.Room("101", "Кухня", "сухая");
            Room hall = model.Room("102", "Холл", "сухая", 5000);
            var settings = new ElevationSettings { Placement = SheetPlacement.PerRoom };

            RoomElevationService.Result result = RevitTurn.Run(() => RoomElevationService.Build(model.Doc, plan, new[] { kitchen, hall }, settings));

            Assert.Equal((2, 8, 2, 8), (result.Rooms, result.Views, result.Sheets, result.Placed));
            List<ViewSection> sections = Made<ViewSection>(model).ToList();
            Assert.Equal(new[] { "Развёртка 1, 101 Кухня", "Развёртка 2, 101 Кухня", "Развёртка 3, 101 Кухня", "Развёртка 4, 101 Кухня" }, sections.Take(4).Select(s => s.Name));
            // The first wall runs along x at y = 0: its section looks at it from inside the room (towards -y).
            Assert.True(sections[0].CropBox.Transform.BasisZ.IsAlmostEqualTo(XYZ.BasisY));
            Assert.Equal(new[] { "Развёртки 101 Кухня", "Развёртки 102 Холл" }, Made<ViewSheet>(model).Select(s => s.Name));

            settings = new ElevationSettings { Kind = ElevationKind.Elevation, Placement = SheetPlacement.OneNew, NamePattern = "{номер}-{n}" };
            result = RevitTurn.Run(() => RoomElevationService.Build(model.Doc, plan, new[] { kitchen, hall }, settings));

            Assert.Equal((2, 8, 1, 8), (result.Rooms, result.Views, result.Sheets, result.Placed));
            Assert.Contains(Made<ViewSection>(model), v => v.Name == "102-4" && v.ViewType == ViewType.Elevation);
            ViewSheet shared = Made<ViewSheet>(model).Single(s => s.Name == "Развёртки помещений");
            Assert.Equal(8, shared.GetAllViewports().Count);

            // Placed views go on an existing sheet below what it holds; none are placed twice.
            settings = new ElevationSettings { Placement = SheetPlacement.Existing, SheetId = shared.Id };
            result = RevitTurn.Run(() => RoomElevationService.Build(model.Doc, plan, new[] { kitchen }, settings));
            Assert.Equal((0, 4, 12), (result.Sheets, result.Placed, shared.GetAllViewports().Count));
        }

        [Fact]
        public void Each_section_of_an_L_shaped_room_looks_at_its_own_wall_from_inside()
        {
            var model = new Model();
            model.Doc.Add(new ViewFamilyType(ViewFamily.Section));
            var plan = model.Doc.Add(new ViewPlan { Name = "План 1" });
            Room corridor = model.Room("103", "Коридор", "сухая");
            // A corridor 1 m wide: its vertex average (22333, 2333) lies outside it.
            XYZ[] corners = { new XYZ(20000, 0, 0), new XYZ(26000, 0, 0), new XYZ(26000, 1000, 0), new XYZ(21000, 1000, 0), new XYZ(21000, 6000, 0), new XYZ(20000, 6000, 0) };
            corridor.Boundary[0] = corners.Select((c, i) => (Curve)Line.CreateBound(c * Mm, corners[(i + 1) % 6] * Mm)).ToList();

            RevitTurn.Run(() => RoomElevationService.Build(model.Doc, plan, new[] { corridor }, new ElevationSettings()));

            // Each section's depth axis points back into the room, the left of each counter-clockwise segment.
            XYZ[] eyes = { XYZ.BasisY, -XYZ.BasisX, -XYZ.BasisY, -XYZ.BasisX, -XYZ.BasisY, XYZ.BasisX };
            Assert.Equal(eyes, Made<ViewSection>(model).Select(s => s.CropBox.Transform.BasisZ), new XyzComparer());
        }

        private sealed class XyzComparer : IEqualityComparer<XYZ>
        {
            public bool Equals(XYZ a, XYZ b) => a.IsAlmostEqualTo(b);

            public int GetHashCode(XYZ point) => 0;
        }

        [Fact]
        public void A_rule_is_matched_by_the_rooms_key_regardless_of_case_else_the_default_and_the_key_reads_any_storage()
        {
            var settings = new FinishSettings { Rules = { new FinishRule { Key = "Мокрая" }, new FinishRule { Key = " " } } };
            var model = new Model();
            Room room = model.Room("101", "Кухня", "сухая");
            room.SetParameter("Класс", 3);
            room.SetParameter("Высота", 2.5);

            Assert.Same(settings.Rules[0], FinishBuilder.Match(settings, "мокрая"));
            Assert.Same(settings.Rules[1], FinishBuilder.Match(settings, "сухая"));
            Assert.Same(settings.Rules[1], FinishBuilder.Match(settings, null));
            Assert.Null(FinishBuilder.Match(new FinishSettings { Rules = { new FinishRule { Key = "Мокрая" } } }, "сухая"));
            Assert.Equal(("сухая", "3", "2.5", "", ""), (FinishBuilder.RoomKey(room, "Отделка"), FinishBuilder.RoomKey(room, "Класс"),
                FinishBuilder.RoomKey(room, "Высота"), FinishBuilder.RoomKey(room, "Нет такого"), FinishBuilder.RoomKey(room, " ")));
        }

        [Fact]
        public void Finish_index_follows_deleted_added_and_modified_finish_and_names_the_rooms_touched()
        {
            var index = new FinishIndex<long>(n => n);
            index.Reset(new Dictionary<string, List<long>> { ["A"] = new List<long> { 1, 2 }, ["B"] = new List<long> { 3 } });
            var owners = new Dictionary<long, string> { [4] = "B", [2] = "B", [5] = "C" };
            Func<long, string> ownerOf = n => owners.TryGetValue(n, out string room) ? room : throw new KeyNotFoundException();

            HashSet<string> touched = index.Apply(new long[] { 3, 9 }, new long[] { 4, 2, 7 }, new long[] { 5, 1 }, ownerOf);

            // 3 gone from B; 4 new in B; 2 moved from A to B; 7 has no owner (its lookup throws); 5 newly marked for C.
            Assert.Equal(new[] { "A", "B", "C" }, touched.OrderBy(r => r));
            Assert.Equal((1, 2, 1), (index.CountOf("A"), index.CountOf("B"), index.CountOf("C")));
            Assert.Equal(("B", null), (index.OwnerOf(2), index.OwnerOf(3)));
            Assert.Equal(4, index.Count);
            Assert.Empty(index.Apply(null, new long[] { 4 }, null, null));
        }

        [Fact]
        public void Room_scope_tells_which_parts_of_the_window_a_change_touches()
        {
            var scope = new RoomScope();
            scope.Remember(new Dictionary<long, long> { [10] = 1, [11] = 2, [12] = 2, [13] = 3 });
            var view = new RoomView
            {
                Source = SourceScope.Level, Chosen = 1, Rows = new HashSet<long> { 10 }, RowRooms = new HashSet<string> { "uid10" },
                RowLevels = new HashSet<long> { 1 }, Listed = new HashSet<long> { 1, 2, 3 }, Lost = 7,
            };

            // Deleting the last room on level 3 empties it; level 2 keeps room 12 while it is alive.
            RoomHit lastOnLevel = scope.Inspect(view, new RoomEdit { Deleted = new HashSet<long> { 13 }, RoomAlive = _ => true });
            RoomHit oneOfTwo = scope.Inspect(view, new RoomEdit { Deleted = new HashSet<long> { 11 }, RoomAlive = _ => true });
            RoomHit bothGone = scope.Inspect(view, new RoomEdit { Deleted = new HashSet<long> { 11 }, RoomAlive = _ => false });
            Assert.Equal((false, true), (lastOnLevel.Rows, lastOnLevel.Levels));
            Assert.False(oneOfTwo.Any);
            Assert.True(bothGone.Levels);

            // A deleted row and its finish; a new room on the chosen level; a room on an unlisted level; edits on levels.
            RoomHit hit = scope.Inspect(view, new RoomEdit
            {
                Deleted = new HashSet<long> { 10, 50 },
                FinishOwner = n => n == 50 ? "uid10" : null,
                Rooms = new[] { new EditedRoom(20, true, 1), new EditedRoom(21, true, 8), new EditedRoom(22, false, 1) },
                Levels = new long[] { 1, 7 },
                NewTypeName = true,
            });
            Assert.Equal((true, true, true, true, false), (hit.Rows, hit.Finish, hit.Levels, hit.Types, hit.Parameters));
            Assert.Equal(new long[] { 1 }, hit.RowLevels);

            // By selection only the rooms kept in reserve come back; by model every room belongs.
            Assert.True(RoomScope.Belongs(SourceScope.Selection, 5, 1, 0, new[] { 5L }));
            Assert.False(RoomScope.Belongs(SourceScope.Selection, 6, 1, 0, new[] { 5L }));
            Assert.True(RoomScope.Belongs(SourceScope.Model, 6, 9, 0, null));
            Assert.False(RoomScope.Belongs(SourceScope.Level, 6, 1, 0, null));
        }

        [Fact]
        public void The_scheme_lifts_the_skirting_with_the_floor_only_when_a_floor_is_made_and_clamps_offsets()
        {
            Assert.Equal(FinishSchemeLayout.LevelY - 5, FinishSchemeLayout.PlinthBottomY(100, true));
            Assert.Equal(FinishSchemeLayout.LevelY, FinishSchemeLayout.PlinthBottomY(100, false));
            Assert.Equal(FinishSchemeLayout.LevelY - 5 - FinishSchemeLayout.PlinthHeight, FinishSchemeLayout.PlinthTopY(100, true));
            Assert.Equal(FinishSchemeLayout.LevelY + FinishSchemeLayout.MaxOffsetPx, FinishSchemeLayout.FloorTopY(-5000));
        }
    }
}
