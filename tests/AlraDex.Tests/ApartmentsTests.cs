using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraDex.Apartments;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Revit;
using AlraDex.Apartments.Services;
using AlraDex.Core.Export;
using Apartments.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 023, «Квартирография»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class ApartmentsTests
    {
        private const double SqFt = 0.09290304;
        private static readonly Category RoomCategory = new Category(BuiltInCategory.OST_Rooms, "Помещения");

        /// <summary>
        /// Two levels; on «Этаж 1» apartment «А» (a living room and a kitchen) and apartment «Б»
        /// (one living room); every room carries the apartment parameters of the default map.
        /// </summary>
        private sealed class Model
        {
            public readonly Document Doc = new Document("Дом");
            public readonly ApartmentsSettings Settings = new ApartmentsSettings();
            public readonly SourceSet Source = new SourceSet
            {
                Name = "Основной",
                Matrix =
                {
                    new MatrixRow { Name = "Жилая комната", Kind = RoomKind.Living, Factor = 1 },
                    new MatrixRow { Name = "Кухня", Kind = RoomKind.Service, Factor = 1 },
                    new MatrixRow { Name = "Лоджия", Kind = RoomKind.Unheated, Factor = 0.5 }
                },
                Types = { new ApartmentTypeRow { Name = "1к", LivingRooms = 1 }, new ApartmentTypeRow { Name = "2к", LivingRooms = 2 } }
            };
            public readonly Level First, Second;
            public readonly Phase Phase;
            public readonly List<Room> Rooms = new List<Room>();

            public Model()
            {
                First = Doc.Add(new Level { Name = "Этаж 1", Elevation = 0 });
                Second = Doc.Add(new Level { Name = "Этаж 2", Elevation = 10 });
                Phase = Doc.Add(new Phase { Name = "Новая конструкция" });
            }

            public Room Room(string name, double squareMetres, string key, Level level = null, double x = 0, double y = 0)
            {
                var room = Doc.Add(new Room { Category = RoomCategory, Name = name, Area = squareMetres / SqFt, LevelId = (level ?? First).Id, Location = new LocationPoint(new XYZ(x, y, 0)) });
                double side = Math.Sqrt(room.Area);
                var corners = new[] { new XYZ(x, y, 0), new XYZ(x + side, y, 0), new XYZ(x + side, y + side, 0), new XYZ(x, y + side, 0) };
                if (side > 0)
                    room.Boundary.Add(corners.Select((c, i) => (Curve)Line.CreateBound(c, corners[(i + 1) % 4])).ToList());
                room.Number = room.Id.Value.ToString();
                foreach (ParamDef def in ApartmentParams.All)
                    room.SetParameter(Settings.ParamName(def.Key), def.Kind == ParamKind.Text ? (object)string.Empty : def.Kind == ParamKind.Integer || def.Kind == ParamKind.YesNo ? (object)0 : 0.0);
                room.SetParameter(Settings.ParamName(ApartmentParams.Purpose), "Квартира");
                room.SetParameter(BuiltInParameter.ROOM_PHASE, Phase.Id);
                room.SetParameter(Settings.ParamName(ApartmentParams.Id), key).Id = new ElementId(9001L);
                Rooms.Add(room);
                return room;
            }

            public string Text(Element room, string key) => ParamService.GetText(room, Settings.ParamName(key));

            /// <summary>Runs as the window does: in a Revit turn of the work queue.</summary>
            public T InRevit<T>(Func<T> work) =>
                RevitTurn.Run(new UIApplication(Doc), "apartments", work);
        }

        [Fact]
        public void ModulePutsThreeButtonsOnThePanelNamingTheirCommands()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new ApartmentsModule().Register(app, "AlraDex");
            AlraDex.Core.RibbonHelper.FlushPendingButtons();

            var items = app.GetRibbonPanels("AlraDex").SelectMany(p => p.GetItems()).OfType<PushButton>()
                .Where(b => b.ClassName.StartsWith("AlraDex.Apartments.", StringComparison.Ordinal)).ToList();
            Assert.Equal(new[] { "Apartments", "ApartmentViews", "SelectApartment" }, items.Select(b => b.Name));
            Assert.All(items, b => Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(ApartmentsModule).Assembly.GetType(b.ClassName, true))));
        }

        /// <summary>«А»: a living room and a kitchen on the first level, a loggia on the second; «Б»: one living room.</summary>
        private static (Model Model, Room[] A, Room B) TwoApartments()
        {
            var m = new Model();
            var a = new[]
            {
                m.Room("Жилая комната", 20, "А"),
                m.Room("Кухня", 10, "А"),
                m.Room("Лоджия", 4, "А", m.Second)
            };
            Room b = m.Room("Жилая комната", 15, "Б", x: 100);
            return (m, a, b);
        }

        private static List<ApartmentEntry> Calculated(Model m)
        {
            List<Room> rooms = m.Rooms;
            return CalcService.Build(m.Doc, rooms, m.Settings, m.Source);
        }

        [Fact]
        public void CalculationSumsAreasByKindAndFindsTheTypeAndWritesThem()
        {
            var (m, a, _) = TwoApartments();

            List<ApartmentEntry> apartments = Calculated(m);
            OperationResult written = m.InRevit(() => CalcService.Write(m.Doc, apartments, m.Settings, m.Source, null));

            ApartmentEntry first = apartments.Single(x => x.Key == "А");
            Assert.Equal(20, first.Living, 3);
            Assert.Equal(30, first.Inner, 3);
            Assert.Equal(32, first.Total, 3);
            Assert.Equal(1, first.LivingRooms);
            Assert.Equal("1к", first.TypeName);
            Assert.True(written.Ok, string.Join("; ", written.Failures));
            Assert.Equal("1к", m.Text(a[1], ApartmentParams.ApartmentType));
        }

        [Fact]
        public void NumberingGivesNumbersInRowOrderAndWritesThemToTheRooms()
        {
            var (m, a, b) = TwoApartments();
            List<ApartmentEntry> apartments = Calculated(m);

            List<NumberingService.NumberPlan> plans = NumberingService.Plan(m.Doc, apartments, m.Settings, null);
            OperationResult result = m.InRevit(() => NumberingService.Apply(m.Doc, plans, m.Settings));

            Assert.Equal(new[] { "А", "Б" }, plans.Select(p => p.Key));
            Assert.Equal(new[] { "1", "2" }, plans.Select(p => p.Now));
            Assert.Equal(2, result.Apartments);
            Assert.Equal("1", m.Text(a[2], ApartmentParams.ApartmentNumber));
            Assert.Equal("2", m.Text(b, ApartmentParams.ApartmentNumber));
        }

        [Fact]
        public void ClassificationWritesTheLastMatchingRowOfTheTable()
        {
            var (m, a, b) = TwoApartments();
            foreach (Room room in m.Rooms) room.SetParameter("Класс", string.Empty);
            var table = new ClassificationTable { Name = "Класс", TargetParameter = "Класс" };
            table.Rows.Add(new ClassificationRow { Result = "малая", Conditions = { new ConditionCell { Kind = ConditionKinds.LivingRooms, Value = "1" } } });
            table.Rows.Add(new ClassificationRow { Result = "большая", Conditions = { new ConditionCell { Kind = ConditionKinds.MinArea, Value = "25", AreaSource = string.Empty } } });
            m.Source.Tables.Add(table);

            var problems = new List<ClassifyIssue>();
            List<ClassifyService.ClassifyPlan> plan = ClassifyService.Plan(m.Doc, Calculated(m), m.Source, m.Settings, false, problems);
            OperationResult result = m.InRevit(() => ClassifyService.Apply(m.Doc, plan));

            Assert.Empty(problems);
            Assert.Equal(2, result.Apartments);
            Assert.Equal("большая", ParamService.GetText(a[0], "Класс"));
            Assert.Equal("малая", ParamService.GetText(b, "Класс"));
        }

        /// <summary>The classify section's «Новая таблица» and «Открыть таблицу» act on these problems of the plan.</summary>
        [Fact]
        public void ClassificationWithoutTablesAsksForOneAndATableWithoutTargetIsOpenedOnItself()
        {
            var (m, _, _) = TwoApartments();
            var none = new List<ClassifyIssue>();
            ClassifyService.Plan(m.Doc, Calculated(m), m.Source, m.Settings, false, none);
            var table = new ClassificationTable { Name = "Класс" };
            m.Source.Tables.Add(table);
            var noTarget = new List<ClassifyIssue>();
            List<ClassifyService.ClassifyPlan> plan = ClassifyService.Plan(m.Doc, Calculated(m), m.Source, m.Settings, false, noTarget);

            Assert.Equal(ClassifyIssueKind.NoTables, Assert.Single(none).Kind);
            ClassifyIssue issue = Assert.Single(noTarget);
            Assert.Equal(ClassifyIssueKind.NoTarget, issue.Kind);
            Assert.Same(table, issue.Table);
            Assert.Equal(0, issue.Row);
            Assert.Empty(plan);
        }

        /// <summary>The numbering stage's «По корпусам», «Сквозная нумерация» off and «Корпус в номере».</summary>
        [Fact]
        public void NumberingByBuildingStartsAgainInEachBuildingWithItsPrefix()
        {
            var (m, a, b) = TwoApartments();
            foreach (Room room in a) room.SetParameter("Корпус", "1");
            b.SetParameter("Корпус", "2");
            m.Settings.BuildingParameter = "Корпус";
            m.Settings.GroupByBuilding = true;
            m.Settings.ContinuousNumbering = false;
            m.Settings.AddBuildingToNumber = true;
            m.Settings.Separator = "-";

            List<NumberingService.NumberPlan> plans = NumberingService.Plan(m.Doc, Calculated(m), m.Settings, null);
            OperationResult result = m.InRevit(() => NumberingService.Apply(m.Doc, plans, m.Settings));

            Assert.Equal("1-1", plans.Single(p => p.Key == "А").Now);
            Assert.Equal("2-1", plans.Single(p => p.Key == "Б").Now);
            Assert.Equal("2-1", m.Text(b, ApartmentParams.ApartmentNumber));
            Assert.Equal(2, result.Apartments);
        }

        [Fact]
        public void SelectApartmentFindsEveryRoomWithTheIdsOfThePickedRooms()
        {
            var (m, a, _) = TwoApartments();

            List<SelectedApartment> found = SelectedApartment.Of(m.Doc, new[] { a[0] }, Store.Load(m.Doc).Settings);

            Assert.Equal("А", found.Single().Key);
            Assert.Equal(a.Select(r => r.Id), found.Single().Rooms.Select(r => r.Id).OrderBy(id => id.Value));
        }

        [Fact]
        public void CheckReportsUnplacedAndUnnamedRoomsAndDuplicateIds()
        {
            var (m, _, _) = TwoApartments();
            Room unplaced = m.Room("Кладовая", 0, string.Empty);
            unplaced.Location = null;
            Room unnamed = m.Room(string.Empty, 5, string.Empty);

            List<CheckIssue> issues = CheckService.Run(m.Doc, m.Rooms, m.Settings, m.Source);

            Assert.Contains(issues, i => i.Kind == IssueKind.Unplaced && i.Id == unplaced.Id);
            Assert.Contains(issues, i => i.Kind == IssueKind.NoName && i.Id == unnamed.Id);
            Assert.Contains(issues, i => i.Kind == IssueKind.IdConflict);
        }

        [Fact]
        public void ReportHasAnApartmentSheetAndARoomSheetWrittenAsCsv()
        {
            var (m, _, _) = TwoApartments();
            List<TableWriter.Table> tables = ReportService.Build(Calculated(m));
            string path = Path.Combine(Path.GetTempPath(), "alradex-apartments-" + Guid.NewGuid().ToString("N") + ".csv");

            List<string> paths = ReportService.CsvPaths(path, tables);
            for (int i = 0; i < tables.Count; i++) TableWriter.WriteCsv(tables[i].Header, tables[i].Rows, paths[i]);

            Assert.Equal(2, tables.Count);
            Assert.Equal(2, tables[0].Rows.Count);
            Assert.Equal(4, tables[1].Rows.Count);
            Assert.Contains("Кухня", File.ReadAllText(paths[1]));
            foreach (string written in paths) File.Delete(written);
        }

        [Fact]
        public void SourcesAreKeptInTheProfileAndReadBack()
        {
            using (var profile = new TestProfile())
            {
                var set = new Model().Source;
                set.Floors.Add(new TypicalFloorRow { Level = "Этаж 3", Typical = "Этаж 2" });

                SourceStore.Save(new List<SourceSet> { set });
                SourceSet back = SourceStore.Load().Single();

                Assert.Equal("Основной", back.Name);
                Assert.Equal(set.Matrix.Select(r => r.Name + r.Factor), back.Matrix.Select(r => r.Name + r.Factor));
                Assert.Equal("Этаж 2", back.Floors.Single().Typical);
            }
        }

        [Fact]
        public void SourcesGoToAWorkbookAndComeBack()
        {
            var set = new Model().Source;
            string path = Path.Combine(Path.GetTempPath(), "alradex-sources-" + Guid.NewGuid().ToString("N") + ".xlsx");

            SourceExcel.Export(set, path);
            var back = new SourceSet { Name = "Импорт" };
            var result = SourceExcel.Import(back, path, SourceExcel.ImportMode.Replace);

            Assert.Equal(set.Matrix.Select(r => r.Name), back.Matrix.Select(r => r.Name));
            Assert.Equal(0.5, back.Matrix.Single(r => r.Name == "Лоджия").Factor, 3);
            Assert.Equal(set.Types.Select(t => t.Name), back.Types.Select(t => t.Name));
            File.Delete(path);
        }

        [Fact]
        public void SetsWhoseNamesStartAlikeGoToOneWorkbookAndEachComesBack()
        {
            var first = new Model().Source;
            first.Name = "Корпус 1, секция А";
            var second = new Model().Source;
            second.Name = "Корпус 1, секция Б";
            second.Matrix.RemoveAt(0);
            string path = Path.Combine(Path.GetTempPath(), "alradex-sources-" + Guid.NewGuid().ToString("N") + ".xlsx");

            SourceExcel.ExportAll(new List<SourceSet> { first, second }, path);
            List<string> names = SourceExcel.DetectSetNames(path);
            var back = new SourceSet();
            SourceExcel.ImportNamed(back, path, names.Last(), SourceExcel.ImportMode.Replace);

            Assert.Equal(2, names.Count);
            Assert.Equal(second.Matrix.Select(r => r.Name), back.Matrix.Select(r => r.Name));
            File.Delete(path);
        }

        [Fact]
        public void ParameterMapIsSavedInTheModelAndReadBack()
        {
            var m = new Model();
            var map = new Dictionary<string, string> { [ApartmentParams.Id] = "ID квартиры" };

            string error = null;
            Assert.True(m.InRevit(() => DocumentMapping.Save(m.Doc, map, out error)), error);
            var settings = new ApartmentsSettings();
            ParamService.Resolve(m.Doc, settings);

            Assert.Equal("ID квартиры", DocumentMapping.Read(m.Doc)[ApartmentParams.Id]);
            Assert.Equal("ID квартиры", settings.IdParameter);
            Assert.Equal(ParamSource.Model, settings.ParamSourceOf(ApartmentParams.Id));
        }

        [Fact]
        public void AssemblyGivesRoomsJoinedByADoorOneNewIdAndReportsARoomWithoutOpenings()
        {
            var m = new Model();
            Room living = m.Room("Жилая комната", 20, string.Empty);
            Room kitchen = m.Room("Кухня", 10, string.Empty, x: 5);
            Room alone = m.Room("Жилая комната", 15, string.Empty, x: 50);
            m.Doc.Add(new FamilyInstance { Category = new Category(BuiltInCategory.OST_Doors, "Двери"), FromRoom = living, ToRoom = kitchen, LevelId = m.First.Id, Location = new LocationPoint(new XYZ(2.5, 0, 0)) });

            AssemblyResult result = m.InRevit(() => AssemblyService.Assemble(m.Doc, m.Rooms, m.Settings));

            string key = m.Text(living, ApartmentParams.Id);
            Assert.True(result.Ok && key.Length > 0, result.Report() + string.Join("; ", result.Problems.Select(p => p.Issue + " " + p.Reason)));
            Assert.NotEqual(string.Empty, key);
            Assert.Equal(key, m.Text(kitchen, ApartmentParams.Id));
            Assert.Equal(string.Empty, m.Text(alone, ApartmentParams.Id));
            Assert.Equal(AssemblyIssue.NoOpenings, result.Problems.Single().Issue);
        }

        [Fact]
        public void ViewsGetOnePlanPerApartmentAndLevelNamedByTheMaskAndARerunAddsNone()
        {
            var (m, _, _) = TwoApartments();
            m.Doc.Add(new ViewFamilyType(ViewFamily.FloorPlan) { Name = "План этажа" });
            var run = new ApartmentViewsRun { IdParameter = m.Settings.IdParameter, Scale = 50, OffsetMm = 300 };

            ApartmentViewsFound found = ApartmentViewService.Find(m.Doc, run.IdParameter, "Кв. {" + run.IdParameter + "}");
            ApartmentViewsReport first = m.InRevit(() => ApartmentViewService.Apply(m.Doc, found.Targets, run));
            ApartmentViewsFound again = ApartmentViewService.Find(m.Doc, run.IdParameter, "Кв. {" + run.IdParameter + "}");
            ApartmentViewsReport second = m.InRevit(() => ApartmentViewService.Apply(m.Doc, again.Targets, run));

            Assert.True(first.Created == 3, string.Join("; ", first.Failures) + " / " + first.Skipped);
            Assert.Equal(0, second.Created);
            Assert.Contains(found.Targets, t => t.ViewName == "Кв. Б");
            Assert.All(again.Targets, t => Assert.NotNull(t.View));
        }

        [Fact]
        public void CopyIdsOfAFoundRowGivesItsRoomsIdsJoinedBySemicolons()
        {
            var (m, a, _) = TwoApartments();
            string id = m.Settings.IdParameter;

            ApartmentViewsFound found = ApartmentViewService.Find(m.Doc, id, "Кв. {" + id + "}");
            ApartmentViewTarget row = found.Targets.Single(t => t.Value == "А" && t.LevelId == m.First.Id);

            Assert.Equal(a[0].Id.Value + ";" + a[1].Id.Value, ApartmentViewService.RoomIds(row));
        }

        [Fact]
        public void ColourSchemeIsMadeOnThePlanKeyedByTheApartmentId()
        {
            var (m, _, _) = TwoApartments();
            var plan = m.Doc.Add(new ViewPlan { Name = "Этаж 1", GenLevel = m.First, LevelId = m.First.Id });
            plan.ColorFillCategoryIds.Add(new ElementId(BuiltInCategory.OST_Rooms));
            m.Doc.Add(new ColorFillScheme { Name = "Схема 1", CategoryId = new ElementId(BuiltInCategory.OST_Rooms) });

            ColorSchemeResult result = m.InRevit(() => ColorSchemeService.Apply(m.Doc, plan, m.Settings));

            Assert.True(result.Done, result.Message);
            var scheme = (ColorFillScheme)m.Doc.GetElement(plan.GetColorFillSchemeId(new ElementId(BuiltInCategory.OST_Rooms)));
            Assert.Equal(new[] { "А", "Б" }, scheme.GetEntries().Select(e => e.GetStringValue()).OrderBy(v => v));
        }

        [Fact]
        public void LockedApartmentsKeepTheirNumbers()
        {
            var (m, a, b) = TwoApartments();
            OperationResult locked = m.InRevit(() => ApartmentEdits.SetLock(m.Doc, a, true, m.Settings));
            b.SetParameter(m.Settings.ParamName(ApartmentParams.ApartmentNumber), "7");
            a[0].SetParameter(m.Settings.ParamName(ApartmentParams.ApartmentNumber), "9");

            List<NumberingService.NumberPlan> plans = NumberingService.Plan(m.Doc, Calculated(m), m.Settings, null);

            Assert.True(locked.Ok, string.Join("; ", locked.Failures));
            Assert.True(plans.Single(p => p.Key == "А").Held);
            Assert.Equal("9", plans.Single(p => p.Key == "А").Now);
            Assert.Equal("1", plans.Single(p => p.Key == "Б").Now);
        }

        [Fact]
        public void CopiedRoomGetsANewIdFromTheUpdater()
        {
            using (new TestProfile())
            {
                var (m, a, _) = TwoApartments();
                new ApartmentsSettings { NewIdForCopies = true }.Save();
                ApartmentUpdaters.Reset();
                Room copy = m.Room("Жилая комната", 20, "А", x: 300);
                var updater = new ApartmentUpdaters.NewIdUpdater(new AddInId(Guid.NewGuid()));

                updater.Execute(new UpdaterData(m.Doc, new[] { copy.Id }, null, null));

                Assert.NotEqual("А", m.Text(copy, ApartmentParams.Id));
                Assert.NotEqual(string.Empty, m.Text(copy, ApartmentParams.Id));
                Assert.Equal("А", m.Text(a[0], ApartmentParams.Id));
            }
        }

        [Fact]
        public void EditedRoomGetsItsApartmentRecalculatedByTheUpdater()
        {
            using (new TestProfile())
            {
                var (m, _, b) = TwoApartments();
                new ApartmentsSettings { AutoCalcEnabled = true }.Save();
                SourceStore.Save(new List<SourceSet> { m.Source });
                ApartmentUpdaters.Reset();
                var updater = new ApartmentUpdaters.AutoCalcUpdater(new AddInId(Guid.NewGuid()));

                updater.Execute(new UpdaterData(m.Doc, null, new[] { b.Id }, null));

                Assert.Equal("1к", m.Text(b, ApartmentParams.ApartmentType));
            }
        }

        private static readonly Guid AutoCalcUpdater = new Guid("62EDCBEE-CEF0-4712-BB52-57D59C1B4450");
        private static readonly Guid NewIdUpdater = new Guid("8F730694-659F-46F2-AC99-3C672B1606C8");

        [Fact]
        public void SessionRegistersTheAutoCalcAndNewIdUpdatersWithTheirTriggers()
        {
            var app = new UIControlledApplication();

            ApartmentsSession.Start(app);
            try
            {
                Assert.True(UpdaterRegistry.IsUpdaterRegistered(new UpdaterId(app.ActiveAddInId, AutoCalcUpdater)), ApartmentsSession.Problem);
                Assert.True(UpdaterRegistry.IsUpdaterRegistered(new UpdaterId(app.ActiveAddInId, NewIdUpdater)));
                Assert.Equal(4, UpdaterRegistry.TriggerCount(new UpdaterId(app.ActiveAddInId, AutoCalcUpdater)));
            }
            finally { ApartmentsSession.Stop(); }
            Assert.False(UpdaterRegistry.IsUpdaterRegistered(new UpdaterId(app.ActiveAddInId, AutoCalcUpdater)));
        }

        [Fact]
        public void MergeGivesTheRoomsOfBothApartmentsOneId()
        {
            var (m, a, b) = TwoApartments();

            EditResult result = m.InRevit(() => ApartmentEdits.MergeGroups(m.Doc, new List<IList<Room>> { a.Concat(new[] { b }).ToList() }, m.Settings, m.Source));

            Assert.True(result.Ok, string.Join("; ", result.Failures));
            Assert.Equal(m.Text(a[0], ApartmentParams.Id), m.Text(b, ApartmentParams.Id));
            Assert.Equal("2", m.Text(b, ApartmentParams.LevelCount));
        }

        [Fact]
        public void CheckFixesWritePurposeAndNameAndSkipLockedRooms()
        {
            var (m, a, b) = TwoApartments();
            Room unnamed = m.Room(string.Empty, 5, string.Empty, x: 200);
            m.InRevit(() => ApartmentEdits.SetLock(m.Doc, new[] { b }, true, m.Settings));

            OperationResult purpose = m.InRevit(() => QuickFix.WritePurpose(m.Doc, new[] { a[0], b }, " МОП ", m.Settings));
            OperationResult name = m.InRevit(() => QuickFix.WriteName(m.Doc, new[] { unnamed }, "Кладовая", m.Settings));

            Assert.Equal((1, 1), (purpose.Rooms, purpose.Skipped));
            Assert.Equal("МОП", m.Text(a[0], ApartmentParams.Purpose));
            Assert.Equal("Квартира", m.Text(b, ApartmentParams.Purpose));
            Assert.Equal(1, name.Rooms);
            Assert.Equal("Кладовая", unnamed.Name);
        }

        [Fact]
        public void ApartmentsOverEachOtherOnTwoLevelsPairIntoOneMultiLevelAndDeleteClearsThem()
        {
            var m = new Model();
            Room lower = m.Room("Жилая комната", 20, "Н");
            Room upper = m.Room("Жилая комната", 15, "В", m.Second);
            Room apart = m.Room("Кухня", 10, "Д", m.Second, x: 500);
            var sets = new List<IList<Room>> { new[] { lower }, new[] { upper }, new[] { apart } };

            MultiLevelPlan plan = MultiLevelPairing.Plan(sets.Select((r, i) => ApartmentEdits.Candidate(m.Doc, m.Text(r[0], ApartmentParams.Id), null, r, m.Settings, i)).ToList());
            EditResult merged = m.InRevit(() => ApartmentEdits.MergeGroups(m.Doc, plan.Groups.Select(g => (IList<Room>)g.Members.SelectMany(c => sets[(int)c.Tag]).ToList()).ToList(), m.Settings, m.Source));
            EditResult deleted = m.InRevit(() => ApartmentEdits.Delete(m.Doc, new List<IList<Room>> { new[] { apart } }, m.Settings));

            Assert.True(merged.Ok, string.Join("; ", merged.Failures));
            Assert.Equal(new[] { "В", "Н" }, plan.Groups.Single().Members.Select(c => c.Key).OrderBy(k => k));
            Assert.Equal(m.Text(lower, ApartmentParams.Id), m.Text(upper, ApartmentParams.Id));
            Assert.Equal("2", m.Text(upper, ApartmentParams.LevelCount));
            Assert.Equal((1, 1), (deleted.Apartments, deleted.Rooms));
            Assert.Equal(string.Empty, m.Text(apart, ApartmentParams.Id));
            Assert.Equal("Кухня", apart.Name);
        }

        [Fact]
        public void SharedParametersAreAddedToTheRoomsAndTheUsersFileIsPutBack()
        {
            var m = new Model();
            m.Doc.Application = new Autodesk.Revit.ApplicationServices.Application { SharedParametersFilename = "own.txt" };
            m.Doc.Settings.Categories.Add(RoomCategory);

            ParamService.CreateResult result = m.InRevit(() => ParamService.CreateMissing(m.Doc, m.Settings, ApartmentParams.All));

            Assert.True(result.Created == ApartmentParams.All.Count && m.Doc.ParameterBindings.Size == result.Created, string.Join("; ", result.Failures));
            Assert.Equal("own.txt", m.Doc.Application.SharedParametersFilename);
        }

        // ---------------------------------------------------------------- rules under the jobs

        [Fact]
        public void ParameterNamesComeFromTheWindowThenTheModelThenTheProfileThenTheDefault()
        {
            var settings = new ApartmentsSettings { ProfileMap = { new ParamMapEntry { Key = ApartmentParams.Purpose, Name = "Назначение" } } };
            string byDefault = ApartmentParams.Find(ApartmentParams.Purpose).Name;

            Assert.Equal("Назначение", settings.ParamName(ApartmentParams.Purpose));
            settings.ApplyModelMap(null, new[] { "Другое" });
            Assert.Equal(byDefault, settings.ParamName(ApartmentParams.Purpose));
            Assert.Equal("Назначение", settings.AbsentProfileName(ApartmentParams.Purpose));
            settings.ApplyModelMap(new Dictionary<string, string> { [ApartmentParams.Purpose] = "Функция" }, null);
            Assert.Equal("Функция", settings.ParamName(ApartmentParams.Purpose));
            settings.SetParamName(ApartmentParams.Purpose, "Правка");
            Assert.Equal(ParamSource.Edited, settings.ParamSourceOf(ApartmentParams.Purpose));
            settings.KeepAsModelMap(settings.EffectiveParamMap());
            Assert.Equal(0, settings.EditedParamCount);
            Assert.Equal("Правка", settings.ParamName(ApartmentParams.Purpose));
        }

        [Fact]
        public void SettingsSurviveAProfileRoundTripAndABadProfileIsRefused()
        {
            var settings = new ApartmentsSettings { StartNumber = "001", NumberingCorner = StartCorner.BottomRight };
            settings.RoomFilter.Add(new RoomFilterRule { ParameterName = "Секция", Op = FilterOp.Equal, Value = "1" });

            Assert.True(ApartmentsSettings.TryFromXml(settings.ToXml(), out ApartmentsSettings back));
            Assert.Equal("001", back.StartNumber);
            Assert.Equal(StartCorner.BottomRight, back.NumberingCorner);
            Assert.Equal("Секция", back.RoomFilter.Single().ParameterName);
            Assert.False(ApartmentsSettings.TryFromXml("<ApartmentViewsSettings />", out _));
        }

        [Fact]
        public void StartNumberGivesTheFirstNumberAndTheWidthOfEveryNumber()
        {
            Assert.Equal((7, 3), (NumberingService.Start("007"), NumberingService.Width("007")));
            Assert.Equal((1, 1), (NumberingService.Start("0"), NumberingService.Width("x1")));
            var (m, _, _) = TwoApartments();
            m.Settings.StartNumber = "01";
            m.Settings.AddBuildingToNumber = true;
            m.Settings.Separator = "-";
            foreach (Room room in m.Rooms) room.SetParameter("Корпус", "К2");
            m.Settings.BuildingParameter = "Корпус";

            List<NumberingService.NumberPlan> plans = NumberingService.Plan(m.Doc, Calculated(m), m.Settings, null);

            Assert.Equal(new[] { "К2-01", "К2-02" }, plans.Select(p => p.Now));
        }

        [Fact]
        public void ViewNameMaskChecksBracesAndBuildsNamesWithoutForbiddenSigns()
        {
            Assert.Null(ViewNameMask.Validate("Кв. {Номер} эт. {Этаж}"));
            Assert.NotNull(ViewNameMask.Validate("Кв. {Номер"));
            Assert.NotNull(ViewNameMask.Validate("Кв. {}"));
            Assert.NotNull(ViewNameMask.Validate("Кв: {Номер}"));
            Assert.Equal(new[] { "Номер", "Этаж" }, ViewNameMask.Parameters("{Номер}/{Этаж}/{Номер}"));
            Assert.Equal("Кв. 12 эт. 3", ViewNameMask.Build("Кв. {Номер} эт. {Этаж}", "А", p => p == "Номер" ? "1:2" : "3"));
            Assert.Equal("А", ViewNameMask.Build(string.Empty, "А", p => "x"));
            Assert.Equal("Кв. {Номер}", ViewNameMask.Insert("Кв. ", 99, "Номер", out int after));
            Assert.Equal(11, after);
        }

        [Fact]
        public void OldCopyNamesTakeTheNewFormAndOtherNamesStay()
        {
            Assert.Equal("Основной (копия)", ApartmentsSettings.RenameOldCopy("Основной - копия"));
            Assert.Equal("Основной", ApartmentsSettings.RenameOldCopy("Основной"));
            var sets = new List<SourceSet> { new SourceSet { Name = "А (копия)" }, new SourceSet { Name = "А - копия" }, new SourceSet { Name = "Б - копия" } };

            Assert.Equal(2, SourceStore.RenameOldCopies(sets));
            Assert.Equal(new[] { "А (копия)", "Б (копия)" }, sets.Select(x => x.Name));
        }

        [Fact]
        public void CompanyFolderReplacesChangedSetsAndBringsProfiles()
        {
            using (var profile = new TestProfile())
            {
                string folder = profile.PathOf("org");
                Directory.CreateDirectory(folder);
                var shared = new SourceSet { Name = "Основной", Matrix = { new MatrixRow { Name = "Холл" } } };
                using (FileStream file = File.Create(Path.Combine(folder, OrgSync.SetsFile)))
                    new System.Xml.Serialization.XmlSerializer(typeof(List<SourceSet>)).Serialize(file, new List<SourceSet> { shared });
                File.WriteAllText(Path.Combine(folder, "Жилой дом.xml"), new ApartmentsSettings { StartNumber = "100" }.ToXml());
                var sets = new List<SourceSet> { new SourceSet { Name = "основной" }, new SourceSet { Name = "Свой" } };

                OrgSyncResult result = OrgSync.Run(folder, sets, IntPtr.Zero, 5000);
                OrgSyncResult again = OrgSync.Run(folder, sets, IntPtr.Zero, 5000);

                Assert.Equal((1, 1), (result.Sets, result.Profiles));
                Assert.Equal("Холл", sets[0].Matrix.Single().Name);
                Assert.Equal("Свой", sets[1].Name);
                Assert.False(again.Changed);
                Assert.Equal("Жилой дом", OrgSync.BaseName(result.ChangedProfiles.Single()));
                Assert.True(OrgSync.Run(profile.PathOf("нет"), sets, IntPtr.Zero, 5000).Unavailable);
                Assert.True(OrgSync.Run(" ", sets, IntPtr.Zero, 5000).NoFolder);
            }
        }

        [Fact]
        public void SharedParameterFileHoldsEveryParameterWithItsGuidAndType()
        {
            string text = SharedParamFile.AlraDex(false);

            List<SharedParamEntry> rows = SharedParamFile.Parse(text.Split('\n').Select(l => l.TrimEnd('\r')));

            Assert.Equal(ApartmentParams.All.Select(d => d.Guid).OrderBy(g => g), rows.Select(r => r.Guid).OrderBy(g => g));
            Assert.Equal("AREA", rows.Single(r => r.Guid == ApartmentParams.Find(ApartmentParams.AreaTotal).Guid).DataType);
        }
    }
}
