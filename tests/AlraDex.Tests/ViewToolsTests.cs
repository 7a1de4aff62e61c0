using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.ViewTools;
using AlraDex.ViewTools.Commands;
using AlraDex.ViewTools.Models;
using AlraDex.ViewTools.Services;
using App.FieldEditor;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Xunit;
using SheetRow = AlraDex.ViewTools.Services.SheetRow;

namespace AlraDex.Tests
{
    /// <summary>Part 020, «Виды»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class ViewToolsTests
    {
        private static readonly Category TitleBlocks = new Category(BuiltInCategory.OST_TitleBlocks, "Основные надписи");

        private static UIDocument Open(Document doc) => new UIApplication(doc).Open(doc);

        /// <summary>Runs the work in Revit's turn, as the window's queue does.</summary>
        private static T InRevit<T>(Document doc, Func<T> work) =>
            RevitTurn.Run(new UIApplication(doc), "виды", work);

        private static Result Run(IExternalCommand command, UIDocument uidoc, out string message)
        {
            message = null;
            return command.Execute(new ExternalCommandData(uidoc.Application), ref message, new ElementSet());
        }

        private static List<ViewSheet> Sheets(Document doc, params string[] numbers) =>
            numbers.Select(n => doc.Add(new ViewSheet { Name = "Лист " + n, SheetNumber = n })).ToList();

        private static List<SheetRow> Rows(IList<ViewSheet> sheets, IList<string> numbers) =>
            sheets.Select((s, i) => new SheetRow { Id = s.Id, Name = s.Name, OldNumber = s.SheetNumber, NewNumber = numbers[i] }).ToList();

        [Fact]
        public void ModulePutsAButtonPerToolEachNamingItsCommand()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new ViewToolsModule().Register(app, "AlraDex");

            var buttons = app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Виды").GetItems().Cast<PushButton>().ToList();
            Assert.Equal(7, buttons.Select(b => b.Name).Distinct().Count());
            Assert.All(buttons, b => Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(ViewToolsModule).Assembly.GetType(b.ClassName, true))));
        }

        // Job 1: checked sheets get prefix, number from start by step with its digits, and suffix; one sheet takes
        // another's old number, which the temporary numbers allow.
        [Fact]
        public void SheetNumberingRenumbersCheckedSheets()
        {
            var doc = new Document("Проект");
            var sheets = Sheets(doc, "2", "1", "5");

            var numbers = SheetNumberService.Numbers(3, "А-", "", 1, 1, 1);
            NumberResult result = InRevit(doc, () => SheetNumberService.Apply(doc, Rows(sheets, new[] { numbers[0], numbers[1], "2" })));

            Assert.Empty(result.Failures);
            Assert.Equal(3, result.Changed);
            Assert.Equal(new[] { "А-1", "А-2", "2" }, sheets.Select(s => s.SheetNumber));
            Assert.Equal(new[] { "01-Р", "04-Р" }, SheetNumberService.Numbers(2, null, "-Р", 1, 3, 2));
        }

        [Fact]
        public void NumberingRefusesRepeatsAndNumbersOfUncheckedSheets()
        {
            var doc = new Document("Проект");
            var sheets = Sheets(doc, "1", "2", "3");

            Assert.StartsWith("Номера повторяются: 7", SheetNumberService.Validate(Rows(sheets, new[] { "7", "7", "8" }), null));
            NumberResult clash = InRevit(doc, () => SheetNumberService.Apply(doc, Rows(sheets.Take(2).ToList(), new[] { "3", "4" })));

            Assert.StartsWith("Номера уже заняты листами, которые не отмечены: 3", Assert.Single(clash.Failures));
            Assert.Equal(new[] { "1", "2", "3" }, sheets.Select(s => s.SheetNumber));
        }

        [Fact]
        public void NumberingThatFailsOnOneSheetIsRolledBackWhole()
        {
            var doc = new Document("Проект");
            var sheets = Sheets(doc, "1", "2");
            var rows = Rows(sheets, new[] { "10", "20" });
            using (var t = new Transaction(doc, "удалить"))
            {
                t.Start();
                doc.Delete(sheets[1].Id);
                t.Commit();
            }

            NumberResult result = InRevit(doc, () => SheetNumberService.Apply(doc, rows));

            Assert.Equal(0, result.Changed);
            Assert.Equal("Нумерация отменена целиком, номера листов остались прежними.", result.Failures.Last());
            Assert.Equal("1", sheets[0].SheetNumber);
        }

        // Job 2: stars are kept per project key and read back from the file. Save's temporary file is named by a
        // hidden string (blank here, so Save can't replace the file): the file is written as Save serialises it.
        [Fact]
        public void FavouritesAreKeptPerProjectAndReadBack()
        {
            using (new TestProfile())
            {
                var doc = new Document("Корпус") { PathName = "/проекты/корпус.rvt" };
                var store = FavoriteViews.Load();
                store.For(FavoriteViews.KeyOf(doc)).AddRange(new[] { "вид-1", "вид-2" });
                Directory.CreateDirectory(Path.GetDirectoryName(FavoriteViews.SettingsPath));
                using (var file = File.Create(FavoriteViews.SettingsPath))
                    new System.Xml.Serialization.XmlSerializer(typeof(FavoriteViews)).Serialize(file, store);

                var again = FavoriteViews.Load();

                Assert.Equal(new[] { "вид-1", "вид-2" }, again.For("/ПРОЕКТЫ/корпус.rvt"));
                Assert.Empty(again.For("другой"));
            }
        }

        [Fact]
        public void ProjectKeyIsCentralPathElsePathElseTitle()
        {
            var central = new Document("Локальная") { PathName = "/локально/а.rvt", IsWorkshared = true, CentralPath = "/сервер/а.rvt" };
            var saved = new Document("Сохранённая") { PathName = "/локально/б.rvt" };

            Assert.Equal("/сервер/а.rvt", FavoriteViews.KeyOf(central));
            Assert.Equal("/локально/б.rvt", FavoriteViews.KeyOf(saved));
            Assert.Equal("Новая", FavoriteViews.KeyOf(new Document("Новая")));
        }

        [Fact]
        public void StarsUnderAnOldKeyMoveToTheNewOne()
        {
            var store = new FavoriteViews();
            store.For("Корпус").Add("вид-1");

            Assert.Equal(new[] { "вид-1" }, store.For("/сервер/корпус.rvt", "/локально/корпус.rvt", "Корпус"));
            Assert.Equal("/сервер/корпус.rvt", Assert.Single(store.Documents).Document);
        }

        [Fact]
        public void BrokenFavouritesFileIsNotOverwritten()
        {
            using (new TestProfile())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FavoriteViews.SettingsPath));
                File.WriteAllText(FavoriteViews.SettingsPath, "<не xml");

                var store = FavoriteViews.Load();
                store.For("Корпус").Add("вид-1");
                store.Save();

                Assert.Contains("<не xml", Directory.GetFiles(Path.GetDirectoryName(FavoriteViews.SettingsPath)).Select(File.ReadAllText));
            }
        }

        /// <summary>Two sheets, each with a frame of the family «Штамп»: «Стадия» (text), «Лист» (integer), «Масштаб» (number).</summary>
        private static (Document doc, UIDocument uidoc, List<FamilyInstance> frames) TitleBlockModel(string secondStage)
        {
            var doc = new Document("Проект");
            var type = doc.Add(new FamilySymbol { FamilyName = "Штамп", Name = "А3", Category = TitleBlocks });
            var frames = new List<FamilyInstance>();
            foreach (var (sheet, stage) in Sheets(doc, "1", "2").Zip(new[] { "П", secondStage }))
            {
                var frame = doc.Add(new FamilyInstance { Name = "А3", Category = TitleBlocks, TypeId = type.Id, OwnerViewId = sheet.Id });
                frame.SetParameter("Стадия", stage);
                frame.SetParameter("Лист", 1);
                frame.SetParameter("Масштаб", 1.0);
                frames.Add(frame);
            }
            return (doc, Open(doc), frames);
        }

        // Job 3: the frames' fields are read, the edited values written back to every frame.
        [Fact]
        public void TitleBlockFieldsAreReadAndWrittenBack()
        {
            var (doc, uidoc, frames) = TitleBlockModel("П");
            var editor = new TitleBlockEditor(null, uidoc);

            var snapshot = editor.GetSnapshot();
            var rows = ParameterReports.SharedParameterRows(snapshot.Blocks);
            Assert.Equal(2, snapshot.Sheets.Count);
            Assert.Equal(new[] { "П", "1" }, rows.Where(r => r.Name != "Масштаб").OrderBy(r => r.Name).Select(r => r.Raw).Reverse());

            var report = InRevit(doc, () => editor.MatchItems(snapshot.Blocks.Select(b => b.Key).ToList(), new List<ParameterValue>
            {
                new ParameterValue { Key = "Стадия", Name = "Стадия", Kind = FieldKind.Text, Text = "Р" },
                new ParameterValue { Key = "Лист", Name = "Лист", Kind = FieldKind.Integer, Integer = 4 },
            }));

            Assert.Equal(2, report.Changed);
            Assert.All(frames, f => Assert.Equal("Р", f.LookupParameter("Стадия").AsString()));
            Assert.All(frames, f => Assert.Equal(4, f.LookupParameter("Лист").AsInteger()));
            Assert.Equal("Р", ParameterReports.SharedParameterRows(report.Fresh.Blocks).Single(r => r.Key == "Стадия").Raw);
        }

        [Fact]
        public void DifferingValuesAreMixedAndReadOnlyFieldsAreLeftOut()
        {
            var (doc, uidoc, frames) = TitleBlockModel("Р");
            foreach (var frame in frames) frame.LookupParameter("Лист").IsReadOnly = true;

            var rows = ParameterReports.SharedParameterRows(new TitleBlockEditor(null, uidoc).GetSnapshot().Blocks);

            var stage = rows.Single(r => r.Key == "Стадия");
            Assert.True(stage.Mixed);
            Assert.Equal(string.Empty, stage.Raw);
            Assert.DoesNotContain(rows, r => r.Key == "Лист");
        }

        [Fact]
        public void NumberThatDoesNotParseIsMarkedAndNotWritten()
        {
            var (doc, uidoc, frames) = TitleBlockModel("П");

            var report = InRevit(doc, () => new TitleBlockEditor(null, uidoc).MatchItems(frames.Select(f => ElementIds.Number(f.Id)).ToList(),
                new List<ParameterValue> { new ParameterValue { Key = "Масштаб", Name = "Масштаб", Kind = FieldKind.Number, Text = "один" } }));

            Assert.Equal(0, report.Changed);
            Assert.True(report.InputErrors.ContainsKey("Масштаб"));
            Assert.All(frames, f => Assert.Equal(1.0, f.LookupParameter("Масштаб").AsDouble()));
        }

        private static (UIDocument uidoc, View view) ViewModel(View view)
        {
            var doc = new Document("Проект");
            doc.Add(view);
            var uidoc = Open(doc);
            uidoc.ActiveView = view;
            return (uidoc, view);
        }

        private static View Plan() => new View
        {
            Name = "План 1", ViewType = ViewType.FloorPlan,
            CropBox = new BoundingBoxXYZ { Min = new XYZ(-100, -100, -10), Max = new XYZ(100, 100, 10) },
        };

        // Job 4: the active plan is cropped to the picked rectangle, its height kept and the frame hidden.
        [Fact]
        public void ActiveViewIsCroppedByPickedRectangle()
        {
            var (uidoc, view) = ViewModel(Plan());
            uidoc.Selection.Boxes.Add(new PickedBox { Min = new XYZ(10, 5, 0), Max = new XYZ(2, 1, 0) });

            Assert.Equal(Result.Succeeded, Run(new CropByBoxCommand(), uidoc, out string message));

            Assert.Equal("Вид обрезан по рамке.", message);
            Assert.True(view.CropBoxActive);
            Assert.False(view.CropBoxVisible);
            Assert.Equal((2.0, 1.0, -10.0), (view.CropBox.Min.X, view.CropBox.Min.Y, view.CropBox.Min.Z));
            Assert.Equal((10.0, 5.0, 10.0), (view.CropBox.Max.X, view.CropBox.Max.Y, view.CropBox.Max.Z));
        }

        [Fact]
        public void CropRefuses3DSheetsSchedulesAndEmptyOrCancelledPicks()
        {
            Assert.False(ViewCropService.CropByBox(ViewModel(new View3D { Name = "3D" }).uidoc).Ok);
            Assert.False(ViewCropService.CropByBox(ViewModel(new ViewSheet { Name = "Лист", SheetNumber = "1" }).uidoc).Ok);
            Assert.Equal("У спецификации нет области обрезки.",
                ViewCropService.CropByBox(ViewModel(new ViewSchedule { Name = "Спецификация", CanBePrinted = false }).uidoc).Message);

            var (uidoc, view) = ViewModel(Plan());
            Assert.Null(ViewCropService.CropByBox(uidoc));
            uidoc.Selection.Boxes.Add(new PickedBox { Min = new XYZ(1, 1, 0), Max = new XYZ(1, 5, 0) });
            Assert.Equal("Рамка получилась пустой, обведите область побольше.", InRevit(uidoc.Document, () => ViewCropService.CropByBox(uidoc)).Message);
            Assert.False(view.CropBoxActive);
        }

        private static (UIDocument uidoc, View3D view) SectionBoxModel(View active)
        {
            var doc = new Document("Проект");
            var wall = doc.Add(new Element { Name = "Стена", BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(10, 1, 3) } });
            var column = doc.Add(new Element { Name = "Колонна", BoundingBox = new BoundingBoxXYZ { Min = new XYZ(-2, 4, 0), Max = new XYZ(-1, 5, 6) } });
            doc.Add(new ViewFamilyType(ViewFamily.ThreeDimensional));
            doc.Add(active);
            var uidoc = Open(doc);
            uidoc.ActiveView = active;
            uidoc.Selection.SetElementIds(new List<ElementId> { wall.Id, column.Id });
            return (uidoc, active as View3D);
        }

        // Job 5: the section box surrounds the selection plus the margin, 500 mm when none is saved.
        [Fact]
        public void SectionBoxSurroundsSelectionWithDefaultMargin()
        {
            using (new TestProfile())
            {
                var (uidoc, view) = SectionBoxModel(new View3D { Name = "3D" });

                Assert.Equal(Result.Succeeded, Run(new SectionBoxCommand(), uidoc, out string message));

                double margin = 500 / 304.8;
                Assert.True(view.IsSectionBoxActive);
                Assert.Equal(-2 - margin, view.GetSectionBox().Min.X, 9);
                Assert.Equal(6 + margin, view.GetSectionBox().Max.Z, 9);
            }
        }

        [Fact]
        public void SectionBoxUsesSavedMarginAndMakesItsOwnViewFromAPlan()
        {
            using (new TestProfile())
            {
                Assert.True(MillimetreInput.SaveMillimetres(100));
                var (uidoc, _) = SectionBoxModel(new View { Name = "План", ViewType = ViewType.FloorPlan });

                var result = InRevit(uidoc.Document, () => ViewCropService.SectionBoxBySelection(uidoc));

                var own = Assert.IsType<View3D>(uidoc.ActiveView);
                Assert.True(result.Notify);
                Assert.Equal("AlraDex — 3D подрезка", own.Name);
                Assert.Equal(-0.1 / 0.3048, own.GetSectionBox().Min.Z, 9);
            }
        }

        [Fact]
        public void MarginTextMustBeANumberFromZeroToTenMetres()
        {
            Assert.Equal(12.5, MillimetreInput.ParseMillimetres(" 12,5 "));
            Assert.Null(MillimetreInput.ParseMillimetres("10000.1"));
            Assert.Null(MillimetreInput.ParseMillimetres("1e3"));
            Assert.Null(MillimetreInput.ParseMillimetres("-1"));
        }

        /// <summary>Grids А and Б, level «Этаж 1», and a floor plan that is active.</summary>
        private static (UIDocument uidoc, View plan, Grid a, Grid b, Level level) DatumModel()
        {
            var doc = new Document("Проект");
            var grids = new Category(BuiltInCategory.OST_Grids, "Оси");
            var a = doc.Add(new Grid { Name = "А", Category = grids });
            var b = doc.Add(new Grid { Name = "Б", Category = grids });
            var level = doc.Add(new Level { Name = "Этаж 1", Category = new Category(BuiltInCategory.OST_Levels, "Уровни") });
            var plan = doc.Add(new View { Name = "План 1", ViewType = ViewType.FloorPlan });
            var uidoc = Open(doc);
            uidoc.ActiveView = plan;
            return (uidoc, plan, a, b, level);
        }

        // Job 6: with nothing selected, every grid and level of the view goes to 2D at both ends.
        [Fact]
        public void DatumsOfTheActiveViewAreSetTo2D()
        {
            var (uidoc, plan, a, b, level) = DatumModel();

            var datums = DatumExtentService.Collect(uidoc, true, true, out bool wholeView);
            var result = InRevit(uidoc.Document, () => DatumExtentService.Apply(uidoc.Document, plan, datums, false));

            Assert.True(wholeView);
            Assert.Equal(3, result.Changed);
            Assert.All(new DatumPlane[] { a, b, level }, d =>
                Assert.Equal(DatumExtentType.ViewSpecific, d.GetDatumExtentTypeInView(DatumEnds.End1, plan)));
        }

        [Fact]
        public void SelectionWinsAndKindsFilterTheDatums()
        {
            var (uidoc, plan, a, b, level) = DatumModel();
            uidoc.Selection.SetElementIds(new List<ElementId> { b.Id, level.Id });

            Assert.Equal(new DatumPlane[] { b }, DatumExtentService.Collect(uidoc, true, false, out bool wholeView));
            Assert.False(wholeView);
            uidoc.Selection.SetElementIds(new List<ElementId> { level.Id });
            Assert.Equal(new DatumPlane[] { a, b }, DatumExtentService.Collect(uidoc, true, false, out wholeView));
            Assert.True(wholeView);
        }

        [Fact]
        public void DatumsAlreadySetOrNotShownInTheViewAreSkipped()
        {
            var (uidoc, plan, a, b, level) = DatumModel();
            b.HiddenIn.Add(plan.Id);

            var first = InRevit(uidoc.Document, () => DatumExtentService.Apply(uidoc.Document, plan, new List<DatumPlane> { a, b }, true));
            var again = InRevit(uidoc.Document, () => DatumExtentService.Apply(uidoc.Document, plan, new List<DatumPlane> { a }, false));
            var twice = InRevit(uidoc.Document, () => DatumExtentService.Apply(uidoc.Document, plan, new List<DatumPlane> { a }, false));

            Assert.Equal((0, 2), (first.Changed, first.Skipped));
            Assert.Equal(1, again.Changed);
            Assert.Equal((0, 1), (twice.Changed, twice.Skipped));
        }
    }
}
