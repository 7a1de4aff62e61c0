using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.SheetExport;
using AlraDex.SheetExport.Models;
using AlraDex.SheetExport.Services;
using AlraDex.SheetExport.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using PageOrientation = Export.Core.PageOrientation;
using ReportWindow = Export.Core.DialogKind;
using SheetItem = Export.Core.SheetItem;

namespace AlraDex.Tests
{
    /// <summary>Part 012, «Экспорт листов»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class SheetExportTests
    {
        private const double Foot = 304.8;
        private static readonly Category TitleBlocks = new Category(BuiltInCategory.OST_TitleBlocks, "Основные надписи", CategoryType.Annotation);
        private static readonly Category Walls = new Category(BuiltInCategory.OST_Walls, "Стены");
        private static readonly Category Doors = new Category(BuiltInCategory.OST_Doors, "Двери");
        private static readonly Category Rasters = new Category(BuiltInCategory.OST_RasterImages, "Растровые изображения");

        /// <summary>
        /// «Корпус»: sheets A-101 (A3 landscape title block), A-102 (A3 portrait), КР-01 (no title block) and a
        /// placeholder; the title blocks are of family «Штамп ГОСТ», type «A3».
        /// </summary>
        private sealed class Model
        {
            public readonly Document Doc = new Document("Корпус");
            public readonly FamilySymbol Stamp;
            public readonly ViewSheet Plan, Section, Foundation;

            public Model()
            {
                var family = Doc.Add(new Family { Name = "Штамп ГОСТ" });
                Stamp = Doc.Add(new FamilySymbol { Name = "A3", FamilyName = "Штамп ГОСТ", Family = family, Category = TitleBlocks });
                Plan = Sheet("A-101", "План", 420, 297);
                Section = Sheet("A-102", "Разрез", 297, 420);
                Foundation = Sheet("КР-01", "Фундамент", 0, 0);
                Doc.Add(new ViewSheet { SheetNumber = "Z-1", Name = "Заготовка", IsPlaceholder = true });
            }

            public ViewSheet Sheet(string number, string name, double widthMm, double heightMm)
            {
                var sheet = Doc.Add(new ViewSheet { SheetNumber = number, Name = name });
                if (widthMm > 0) TitleBlock(sheet, widthMm, heightMm);
                return sheet;
            }

            public FamilyInstance TitleBlock(ViewSheet sheet, double widthMm, double heightMm)
            {
                var block = Doc.Add(new FamilyInstance { Category = TitleBlocks, TypeId = Stamp.Id, OwnerViewId = sheet.Id });
                block.SetParameter(BuiltInParameter.SHEET_WIDTH, widthMm / Foot);
                block.SetParameter(BuiltInParameter.SHEET_HEIGHT, heightMm / Foot);
                return block;
            }

            /// <summary>The rows as the window lists them, formats detected, the given numbers ticked.</summary>
            public List<SheetItem> Rows(params string[] selected)
            {
                var rows = SheetCollector.Collect(Doc);
                var blocks = FormatDetector.CollectTitleBlocks(Doc);
                foreach (var row in rows)
                {
                    FormatDetector.Detect(row, blocks, null, 5.0);
                    row.IsSelected = selected.Contains(row.SheetNumber);
                }
                return rows;
            }
        }

        /// <summary>The settings with the folder that the window resolves for the format, as before each format's run.</summary>
        private static ExportSettings For(ExportSettings settings, string format, string docTitle)
        {
            settings.OutputFolder = OutputPath.Resolve(settings, format, docTitle, new DateTime(2026, 12, 15));
            return settings;
        }

        /// <summary>Runs the work as the window's export runs: in a Revit turn of the work queue.</summary>
        private static T InRevit<T>(Document doc, Func<T> work) =>
            RevitTurn.Run(new UIApplication(doc), "экспорт листов", work);

        private static string Names(IEnumerable<string> files) => string.Join("|", files.Select(Path.GetFileName));

        [Fact]
        public void ModulePutsAButtonOnTheRibbonThatNamesItsCommand()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new SheetExportModule().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Экспорт").GetItems().Single();
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(SheetExportModule).Assembly.GetType(button.ClassName, true)));
        }

        // ---------------- 1. PDF ----------------

        [Fact]
        public void NativePdfWritesEachSelectedSheetUnderItsTemplateNameInTheDocumentAndFormatSubfolders()
        {
            using (var profile = new TestProfile())
            {
                var model = new Model();
                var settings = For(new ExportSettings { OutputFolder = profile.PathOf("out"), SubfolderByDocument = true, SubfolderByFormat = true }, "PDF", model.Doc.Title);

                var result = new PdfNativeExportService(model.Doc).Export(model.Rows("A-101", "A-102"), settings);

                Assert.True(result.Success, result.Message);
                Assert.Equal(profile.PathOf("out", "Корпус", "PDF"), Path.GetDirectoryName(result.Files[0]));
                Assert.Equal("A-101 - План.pdf|A-102 - Разрез.pdf", Names(result.Files));
                Assert.StartsWith("%PDF", File.ReadAllText(result.Files[0]));
            }
        }

        [Fact]
        public void CombinedPdfIsOneFileNamedAfterTheDocumentWithTheSheetsInListOrder()
        {
            using (var profile = new TestProfile())
            {
                var model = new Model();
                var settings = For(new ExportSettings { OutputFolder = profile.PathOf("out"), OutputMode = OutputMode.CombinedPdf }, "PDF", model.Doc.Title);

                var result = new PdfNativeExportService(model.Doc).Export(model.Rows("A-102", "КР-01", "A-101"), settings);

                Assert.Equal(3, result.SheetsExported);
                Assert.Equal("Корпус_sheets.pdf", Names(result.Files));
                Assert.Equal(new[] { "A-101 План", "A-102 Разрез", "КР-01 Фундамент" }, File.ReadAllLines(result.Files[0]).Skip(1));
            }
        }

        [Fact]
        public void PrinterPdfPrintsEachSheetOnThePaperMatchedToItsFormatAndOrientation()
        {
            using (var profile = new TestProfile())
            {
                var model = new Model();
                model.Doc.PrintManager.Printers["PDF24"] = new[] { "A4", "A3 (297 x 420 mm)" };
                model.Doc.PrintManager.SelectNewPrintDriver("PDF24");
                var resolver = new PaperSizeResolver(model.Doc.PrintManager);
                var rows = model.Rows("A-101", "A-102");
                foreach (var row in rows) row.SelectedPaperName = resolver.Resolve(row.IsoFormat)?.Name;
                var settings = For(new ExportSettings { OutputFolder = profile.PathOf("out"), Method = ExportMethod.Printer, PrinterName = "PDF24" }, "PDF", model.Doc.Title);

                var result = InRevit(model.Doc, () => new PdfPrintExportService(model.Doc).Export(rows, settings));

                Assert.True(result.Success, result.Message);
                Assert.Equal("A-101 - План.pdf|A-102 - Разрез.pdf", Names(result.Files));
                Assert.Equal(new[] { "%PDF-1.4", "A3 (297 x 420 mm) Landscape", "A-101 План" }, File.ReadAllLines(result.Files[0]));
                Assert.Equal("A3 (297 x 420 mm) Portrait", File.ReadAllLines(result.Files[1])[1]);
                // One temporary print setting, replaced for each sheet, not one per sheet.
                Assert.Single(new FilteredElementCollector(model.Doc).OfClass(typeof(PrintSetting)));
            }
        }

        [Fact]
        public void PrinterCombinedPdfPrintsTheSheetSetIntoOneFile()
        {
            using (var profile = new TestProfile())
            {
                var model = new Model();
                model.Doc.PrintManager.Printers["PDF24"] = new[] { "A3" };
                var rows = model.Rows("A-101", "A-102");
                rows.ForEach(r => r.SelectedPaperName = "A3");
                var settings = For(new ExportSettings { OutputFolder = profile.PathOf("out"), PrinterName = "PDF24", OutputMode = OutputMode.CombinedPdf }, "PDF", model.Doc.Title);

                var result = InRevit(model.Doc, () => new PdfPrintExportService(model.Doc).Export(rows, settings));

                Assert.Equal(2, result.SheetsExported);
                Assert.Equal(new[] { "%PDF-1.4", "A3 Landscape", "A-101 План", "A-102 Разрез" }, File.ReadAllLines(Assert.Single(result.Files)));
            }
        }

        [Fact]
        public void LockedTargetIsReportedAndSkippedWhileTheOtherSheetsAreWritten()
        {
            using (var profile = new TestProfile())
            {
                var model = new Model();
                var settings = For(new ExportSettings { OutputFolder = profile.PathOf("out") }, "PDF", model.Doc.Title);
                Directory.CreateDirectory(settings.OutputFolder);
                string locked = Path.Combine(settings.OutputFolder, "A-101 - План.pdf");

                ExportResult result;
                using (new FileStream(locked, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    result = new PdfNativeExportService(model.Doc).Export(model.Rows("A-101", "A-102"), settings);
                }

                Assert.False(result.Success);
                Assert.Equal("A-102 - Разрез.pdf", Names(result.Files));
                Assert.Equal("A-101: " + FileGuard.LockedMessage(locked), Assert.Single(result.Errors));
                Assert.Equal("Завершено. Успешно: 1, ошибок: 1.", result.Message);
            }
        }

        [Fact]
        public void PdfRulesNamesMadeUniqueColourPerSheetAndNothingSelected()
        {
            using (var profile = new TestProfile())
            {
                var model = new Model();
                var rows = model.Rows("A-101", "A-102");
                rows[1].ColorOverride = ColorMode.GrayScale;
                var settings = For(new ExportSettings { OutputFolder = profile.PathOf("out"), FileNameTemplate = "Лист: {name}?", Color = ColorMode.BlackWhite, Fit = FitMode.Zoom, ZoomPercent = 5000 }, "PDF", model.Doc.Title);

                var result = new PdfNativeExportService(model.Doc).Export(rows, settings);

                // Invalid characters become '_' on each platform's list; the planned names are the written ones.
                Assert.Equal(FileNaming.Planned(rows.Where(r => r.IsSelected), settings.FileNameTemplate).Select(n => n + ".pdf"), result.Files.Select(Path.GetFileName));
                var options = model.Doc.Exports.Select(e => (PDFExportOptions)e.Options).ToList();
                Assert.Equal(new[] { ColorDepthType.BlackLine, ColorDepthType.GrayScale }, options.Select(o => o.ColorDepth));
                Assert.Equal(1000, options[0].ZoomPercentage);

                var none = new PdfNativeExportService(model.Doc).Export(model.Rows(), settings);
                Assert.Equal("Не выбрано ни одного листа.", none.Message);
                Assert.Empty(none.Files);
            }
        }

        [Fact]
        public void FileNamingRules()
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Assert.Equal(new[] { "A", "a (2)", "A (3)" }, new[] { "A", "a", "A" }.Select(n => FileNaming.Unique(n, used)));
            Assert.Equal("sheet", FileNaming.Safe(""));
            Assert.Equal("a_b", FileNaming.Safe(" a/b "));
            var row = new SheetItem(1, null, "План");
            Assert.Equal("- План", FileNaming.Make(null, row));
            Assert.Equal("Корпус_sheets", FileNaming.Combined("Корпус"));
            var settings = new ExportSettings { OutputFolder = "out", SubfolderByDocument = true, SubfolderByDate = true, SubfolderByFormat = true };
            Assert.Equal(Path.Combine("out", "Дом_1", "2026-12-15", "DWG"), OutputPath.Resolve(settings, "DWG", "Дом/1", new DateTime(2026, 12, 15)));
            Assert.Equal(Path.Combine("out", "DWG"), OutputPath.Resolve(new ExportSettings { OutputFolder = "out", SubfolderByDocument = true, SubfolderByFormat = true }, "DWG", null, DateTime.Now));
        }

        [Fact]
        public void PrinterRouteRefusesAMissingPrinterAndPaperBeforePrintingAnything()
        {
            using (var profile = new TestProfile())
            {
                var model = new Model();
                model.Doc.PrintManager.Printers["PDF24"] = new[] { "A3" };
                var rows = model.Rows("A-101", "КР-01");
                rows.Single(r => r.SheetNumber == "A-101").SelectedPaperName = "A3";
                var settings = new ExportSettings { OutputFolder = profile.PathOf("out"), PrinterName = "Нет такого" };

                Assert.StartsWith("Принтер недоступен: Нет такого.", new PdfPrintExportService(model.Doc).Export(rows, settings).Message);
                settings.PrinterName = "PDF24";
                var result = InRevit(model.Doc, () => new PdfPrintExportService(model.Doc).Export(rows, settings));

                Assert.StartsWith("Не задан/не найден формат бумаги принтера для листов: КР-01.", result.Message);
                Assert.Empty(Directory.GetFiles(settings.OutputFolder));
                Assert.Equal("Не выбран принтер.", new PdfPrintExportService(model.Doc).Export(rows, new ExportSettings()).Message);
            }
        }

        // ---------------- 2. DWG and DXF ----------------

        [Fact]
        public void DwgTakesTheNamedSetupItsVersionAndWritesViewsAsReferencesThenCleansPcpFiles()
        {
            using (var profile = new TestProfile())
            {
                var model = new Model();
                model.Doc.Add(new ExportDWGSettings { Name = "Подложка", Dwg = new DWGExportOptions { FileVersion = ACADVersion.R2013, MergedViews = true } });
                var settings = For(new ExportSettings { OutputFolder = profile.PathOf("out"), DwgSetupName = "Подложка", DwgExportViewsAsExternalRefs = true, DeletePcpFiles = true }, "DWG", model.Doc.Title);
                Directory.CreateDirectory(settings.OutputFolder);
                File.WriteAllText(Path.Combine(settings.OutputFolder, "old.pcp"), "pcp");

                var result = new DwgExportService(model.Doc).Export(model.Rows("A-101"), settings);

                Assert.True(result.Success, result.Message);
                Assert.Equal("DWG R2013", File.ReadLines(Assert.Single(result.Files)).First());
                Assert.False(((DWGExportOptions)model.Doc.Exports.Single().Options).MergedViews);
                Assert.Equal("A-101 - План.dwg", Names(Directory.GetFiles(settings.OutputFolder)));
            }
        }

        [Fact]
        public void DxfTakesTheActiveSetupWhenNoneIsNamedAndTheChosenVersion()
        {
            using (var profile = new TestProfile())
            {
                var model = new Model();
                model.Doc.ActiveExportDWGSettings = model.Doc.Add(new ExportDWGSettings { Name = "Стандарт", Dxf = new DXFExportOptions { FileVersion = ACADVersion.R2010 } });
                var settings = For(new ExportSettings { OutputFolder = profile.PathOf("out"), DwgVersion = "r2007" }, "DXF", model.Doc.Title);

                var result = new DxfExportService(model.Doc).Export(model.Rows("A-101", "A-102"), settings);

                Assert.Equal("A-101 - План.dxf|A-102 - Разрез.dxf", Names(result.Files));
                Assert.Equal("DXF R2007", File.ReadLines(result.Files[0]).First());
                Assert.Equal("DXF готово: 2.", result.Message);
            }
        }

        [Fact]
        public void DwgSetupRules()
        {
            var doc = new Document("Корпус");
            var setup = doc.Add(new ExportDWGSettings { Name = "Подложка", Dwg = new DWGExportOptions { FileVersion = ACADVersion.R2010 } });
            doc.ActiveExportDWGSettings = doc.Add(new ExportDWGSettings { Name = "Стандарт" });

            // "Default" and unknown text read as R2018, which leaves the setup's own version.
            Assert.Equal(ACADVersion.R2018, DwgSettingsProvider.ParseVersion("Default"));
            Assert.Equal(ACADVersion.R2010, DwgSettingsProvider.BuildDwgOptions(doc, "Подложка", "Default").FileVersion);
            Assert.Equal(ACADVersion.R2013, DwgSettingsProvider.BuildDwgOptions(doc, "Подложка", " r2013 ").FileVersion);
            // A name that is not in the model falls back to the active setup, then to plain options.
            Assert.Equal(ACADVersion.Default, DwgSettingsProvider.BuildDwgOptions(doc, "Нет", "Default").FileVersion);
            doc.ActiveExportDWGSettings = null;
            Assert.Equal(ACADVersion.Default, DwgSettingsProvider.BuildDxfOptions(doc, "Нет", null).FileVersion);
            Assert.Equal(new[] { "Подложка", "Стандарт" }, DwgSettingsProvider.ListSetups(doc).Select(p => p.Value));
            Assert.Equal(setup.Id, DwgSettingsProvider.ListSetups(doc)[0].Key);
        }

        // ---------------- 3. Formats ----------------

        [Fact]
        public void SheetFormatsComeFromTheTitleBlockSizeWithOrientationAndExclusions()
        {
            var model = new Model();
            var blocks = FormatDetector.CollectTitleBlocks(model.Doc);
            var rows = SheetCollector.Collect(model.Doc);

            foreach (var row in rows) FormatDetector.Detect(row, blocks, null, 5.0);

            Assert.Equal(new[] { "A-101", "A-102", "КР-01" }, rows.Select(r => r.SheetNumber));
            Assert.Equal(new[] { "A3", "A3", null }, rows.Select(r => r.IsoFormat));
            Assert.Equal(new[] { PageOrientation.Landscape, PageOrientation.Portrait, PageOrientation.Portrait }, rows.Select(r => r.Orientation));
            Assert.Equal(new[] { 420.0, 297.0, 0.0 }, rows.Select(r => r.WidthMm));
            Assert.Equal("нет штампа", rows[2].DetectedFormat);
            Assert.True(rows[2].NeedsManual);

            FormatDetector.Detect(rows[0], blocks, FormatDetector.ParseExclusions("рамка; гост"), 5.0);

            Assert.Equal("штамп исключён", rows[0].DetectedFormat);
            Assert.Null(rows[0].IsoFormat);
            Assert.True(rows[0].NeedsManual);
        }

        [Fact]
        public void FormatRulesToleranceStandardsAndTheFirstLiveTitleBlock()
        {
            PageOrientation orientation;
            Assert.Equal("A3", PaperFormat.Match(424.9, 292, out orientation, 5.0).Name);
            Assert.Equal(PageOrientation.Landscape, orientation);
            Assert.Null(PaperFormat.Match(426, 297, out orientation, 5.0));
            Assert.Equal("ANSI B", PaperFormat.Match(17 * 25.4, 11 * 25.4, out orientation, 5.0).Name);
            Assert.Equal("ARCH E1", PaperFormat.Match(30 * 25.4, 42 * 25.4, out orientation, 5.0).Name);
            Assert.Equal(new[] { "a", "b c" }, FormatDetector.ParseExclusions(" a,, ;b c;"));

            var model = new Model();
            var odd = model.Sheet("A-103", "Узлы", 500, 300);
            model.TitleBlock(model.Plan, 841, 594);
            var blocks = FormatDetector.CollectTitleBlocks(model.Doc);
            var row = new SheetItem(model.Plan);
            FormatDetector.Detect(row, blocks, null, 5.0);
            // The sheet's first title block decides; one deleted since the blocks were read no longer counts.
            Assert.Equal("A3", row.IsoFormat);
            model.Doc.Delete(blocks[model.Plan.Id][0].Id);
            FormatDetector.Detect(row, blocks, null, 5.0);
            Assert.Equal("A1", row.IsoFormat);

            var oddRow = new SheetItem(odd);
            FormatDetector.Detect(oddRow, FormatDetector.CollectTitleBlocks(model.Doc), null, 5.0);
            Assert.Null(oddRow.IsoFormat);
            Assert.True(oddRow.NeedsManual);
            Assert.Equal(500.0, oddRow.WidthMm);
        }

        [Fact]
        public void PrinterPaperIsMatchedByAliasAndByPrefixOnlyAtAWordBoundary()
        {
            var doc = new Document("Корпус");
            doc.PrintManager.Printers["Plotter"] = new[] { "A21", "ISO_A2_Landscape", "Tabloid", "ARCH C landscape", "A3" };
            doc.PrintManager.SelectNewPrintDriver("Plotter");
            var resolver = new PaperSizeResolver(doc.PrintManager);

            Assert.Equal("ISO_A2_Landscape", resolver.Resolve("A2").Name);
            Assert.Equal("Tabloid", resolver.Resolve("ANSI B").Name);
            Assert.Equal("ARCH C landscape", resolver.Resolve("ARCH C").Name);
            Assert.Equal("A3", resolver.Resolve("a3").Name);
            Assert.Null(resolver.Resolve("A1"));
            Assert.Null(resolver.Resolve(" "));
            Assert.Equal(new[] { "A21", "A3", "ARCH C landscape", "ISO_A2_Landscape", "Tabloid" }, resolver.AvailableNames);
        }

        // ---------------- 4. Black and white with exceptions ----------------

        [Fact]
        public void BlackAndWhiteOverridesTheSheetsViewsExceptTheNamedAndRastersAndIsUndoneAfter()
        {
            var model = new Model();
            var view = model.Doc.Add(new View { Name = "План 1 этажа", ViewType = ViewType.FloorPlan });
            model.Doc.Add(new Viewport { SheetId = model.Plan.Id, ViewId = view.Id });
            var wall = model.Doc.Add(new Element { Name = "Стена", Category = Walls });
            var door = model.Doc.Add(new Element { Name = "Дверь", Category = Doors, TypeId = model.Doc.Add(new FamilySymbol { Name = "Красная", Category = Doors }).Id });
            var raster = model.Doc.Add(new Element { Name = "Подложка", Category = Rasters });
            var settings = new ExportSettings { BwColorExceptions = true, BwColorExceptionNames = "красн, ", BwKeepRasterColor = true };

            using (var scope = InRevit(model.Doc, () => BwColorExceptionScope.Apply(model.Doc, model.Rows("A-101").Where(r => r.IsSelected), settings)))
            {
                // The stand-in's sheets take no overrides: the sheet itself is named and the views on it are recoloured.
                Assert.Equal("A-101: вид «План» запрещает переопределение графики, он останется цветным.", Assert.Single(scope.Warnings));
                var black = view.GetElementOverrides(wall.Id);
                Assert.Equal((true, 0), (black.ProjectionLineColor.IsValid, black.ProjectionLineColor.Red + black.ProjectionLineColor.Green + black.ProjectionLineColor.Blue));
                Assert.Equal((true, 0), (black.CutLineColor.IsValid, black.CutLineColor.Red + black.CutLineColor.Green + black.CutLineColor.Blue));
                Assert.False(view.GetElementOverrides(door.Id).ProjectionLineColor.IsValid);
                Assert.False(view.GetElementOverrides(raster.Id).ProjectionLineColor.IsValid);
            }

            Assert.False(view.GetElementOverrides(wall.Id).ProjectionLineColor.IsValid);
            Assert.False(model.Doc.IsModifiable);
        }

        [Fact]
        public void BlackAndWhiteExportPrintsInColourLeavesTheModelUnchangedAndWarnsOfViewsWithoutOverrides()
        {
            using (var profile = new TestProfile())
            {
                var model = new Model();
                var view = model.Doc.Add(new View { Name = "План 1 этажа", ViewType = ViewType.FloorPlan });
                var schedule = model.Doc.Add(new ViewSchedule { Name = "Ведомость" });
                model.Doc.Add(new Viewport { SheetId = model.Plan.Id, ViewId = view.Id });
                model.Doc.Add(new Viewport { SheetId = model.Plan.Id, ViewId = schedule.Id });
                var wall = model.Doc.Add(new Element { Name = "Стена", Category = Walls });
                var rows = model.Rows("A-101");
                rows[0].ColorOverride = ColorMode.GrayScale;
                var settings = For(new ExportSettings { OutputFolder = profile.PathOf("out"), Color = ColorMode.BlackWhite, BwColorExceptions = true }, "PDF", model.Doc.Title);

                var result = InRevit(model.Doc, () => new PdfNativeExportService(model.Doc).Export(rows, settings));

                Assert.Equal(ColorDepthType.Color, ((PDFExportOptions)model.Doc.Exports.Single().Options).ColorDepth);
                Assert.Equal("A-101: вид «Ведомость» запрещает переопределение графики, он останется цветным.", result.Warnings.Last());
                Assert.Equal(2, result.Warnings.Count);
                Assert.False(view.GetElementOverrides(wall.Id).ProjectionLineColor.IsValid);
            }
        }

        // ---------------- 5. Overwrite check and report ----------------

        [Fact]
        public void OverwriteCheckFindsTheExistingTargetsOfTheNextExport()
        {
            using (var profile = new TestProfile())
            {
                var model = new Model();
                var settings = new ExportSettings { OutputFolder = profile.PathOf("out"), SubfolderByFormat = true };
                var rows = model.Rows("A-101", "A-102");
                new PdfNativeExportService(model.Doc).Export(rows, For(new ExportSettings { OutputFolder = settings.OutputFolder, SubfolderByFormat = true }, "PDF", model.Doc.Title));

                var folder = OutputPath.Resolve(settings, "PDF", model.Doc.Title, DateTime.Now);
                var existing = FileNaming.Planned(rows.Where(r => r.IsSelected), settings.FileNameTemplate)
                    .Select(n => Path.Combine(folder, n + ".pdf")).Where(File.Exists);

                Assert.Equal("A-101 - План.pdf|A-102 - Разрез.pdf", Names(existing));
                Assert.False(File.Exists(Path.Combine(OutputPath.Resolve(settings, "DWG", model.Doc.Title, DateTime.Now), "A-101 - План.dwg")));
            }
        }

        [Fact]
        public void ReportAsksWhereToGoUntilAChoiceIsRememberedAndListsErrorsAndNotes()
        {
            var clean = ExportReport.Of(null, 2, null, null);
            Assert.Equal("Готово. Файлов: 2", clean.Line);
            Assert.Equal(ReportWindow.Ask, clean.Window(true, OpenFolderMode.Ask));
            // A remembered choice asks no more; with nothing to say there is no window at all.
            Assert.Equal(ReportWindow.None, clean.Window(true, OpenFolderMode.Always));
            Assert.Equal(ReportWindow.None, clean.Window(true, OpenFolderMode.Never));

            var notes = Enumerable.Range(1, 14).Select(i => "заметка " + i).ToList();
            var full = ExportReport.Of("Лист «A-1» удалён в модели и пропущен.", 0, new[] { "A-2: PDF не создан." }, notes);
            Assert.Equal(ReportWindow.Message, full.Window(false, OpenFolderMode.Ask));
            Assert.Contains("Готово. Файлов: 0, ошибок: 1, замечаний: 14", full.Line);
            Assert.EndsWith("заметка 12\nи ещё 2", full.Text);
            Assert.Contains("\nA-2: PDF не создан.\n", full.Text);
        }

        // ---------------- 6. Profiles, settings files and session ----------------

        [Fact]
        public void ProfilesAreSavedListedLoadedAndDeletedInTheProfileFolder()
        {
            using (var profile = new TestProfile())
            {
                var settings = new ExportSettings { OutputFolder = "D:\\Выдача", ExportDwg = true, Color = ColorMode.GrayScale, HasSessionSnapshot = true };
                settings.SheetStates.Add(new SheetSession { Number = "A-101", Selected = true, Color = ColorMode.BlackWhite, Paper = "A3" });
                settings.SheetStates.Add(new SheetSession { Number = "A-102" });

                ProfileManager.Save("Выдача/ГИП", settings);
                ProfileManager.Save("Черновик", new ExportSettings());

                Assert.Equal(new[] { "Выдача_ГИП", "Черновик" }, ProfileManager.List());
                Assert.True(File.Exists(profile.PathOf("sheet-export-profiles", "Черновик.xml")));
                var loaded = ProfileManager.Load("Выдача/ГИП");
                Assert.Equal("D:\\Выдача", loaded.OutputFolder);
                Assert.True(loaded.ExportDwg);
                Assert.Equal(ColorMode.GrayScale, loaded.Color);
                Assert.Equal(new ColorMode?[] { ColorMode.BlackWhite, null }, loaded.SheetStates.Select(s => s.Color));
                Assert.Equal("A3", loaded.SheetStates[0].Paper);

                ProfileManager.Delete("Черновик");
                Assert.Equal(new[] { "Выдача_ГИП" }, ProfileManager.List());
                Assert.Null(ProfileManager.Load("Черновик"));
            }
        }

        [Fact]
        public void LegacyProfilesAreCopiedOnceWhenTheNewFolderIsMade()
        {
            using (var profile = new TestProfile())
            {
                string legacy = profile.PathOf("AlraDex.SheetExport", "profiles"), fresh = profile.PathOf("new");
                Directory.CreateDirectory(legacy);
                File.WriteAllText(Path.Combine(legacy, "Старый.xml"), "<ExportSettings/>");
                File.WriteAllText(Path.Combine(legacy, "readme.txt"), "-");

                ProfileManager.MigrateLegacyProfiles(fresh, legacy);
                File.WriteAllText(Path.Combine(legacy, "Новый.xml"), "<ExportSettings/>");
                ProfileManager.MigrateLegacyProfiles(fresh, legacy);

                Assert.Equal("Старый.xml", Names(Directory.GetFiles(fresh)));
                ProfileManager.MigrateLegacyProfiles(profile.PathOf("other"), profile.PathOf("none"));
                Assert.True(Directory.Exists(profile.PathOf("other")));
            }
        }

        [Fact]
        public void SettingsFileRoundTripsWithTheSessionAndABadFileIsRefused()
        {
            using (var profile = new TestProfile())
            {
                var settings = new ExportSettings { FileNameTemplate = "{name}", Fit = FitMode.Zoom, ZoomPercent = 80, TitleBlockExclusions = "рамка", OpenFolder = OpenFolderMode.Always, HasSessionSnapshot = true };
                settings.SheetStates.Add(new SheetSession { Number = "A-101", Selected = true });
                string path = profile.PathOf("settings.xml");

                SettingsIO.Save(settings, path);
                var copy = new ExportSettings();
                copy.CopyFrom(SettingsIO.Load(path));

                Assert.Equal("{name}", copy.FileNameTemplate);
                Assert.Equal(80, copy.ZoomPercent);
                Assert.Equal(OpenFolderMode.Always, copy.OpenFolder);
                Assert.True(copy.HasSessionSnapshot);
                Assert.Equal("A-101", copy.SheetStates.Single().Number);

                Assert.Throws<InvalidOperationException>(() => SettingsIO.Load(WriteText(profile.PathOf("bad.xml"), "<x/>")));
            }
        }

        private static string WriteText(string path, string text)
        {
            File.WriteAllText(path, text);
            return path;
        }

        // ---------------- 7. Model changes ----------------

        [Fact]
        public void RowsFollowSheetsAddedRenamedAndDeletedAndTheirTitleBlocks()
        {
            var model = new Model();
            var rows = model.Rows();
            var plan = rows[0];

            model.Plan.Name = "План 1 этажа";
            var added = model.Sheet("A-100", "Обложка", 297, 210);
            model.Doc.Delete(model.Section.Id);
            var block = FormatDetector.CollectTitleBlocks(model.Doc)[model.Plan.Id][0];
            block.SetParameter(BuiltInParameter.SHEET_WIDTH, 594 / Foot);
            block.SetParameter(BuiltInParameter.SHEET_HEIGHT, 420 / Foot);

            Assert.True(plan.Refresh(model.Plan));
            Assert.Equal("A-101План 1 этажа", plan.Label);
            Assert.False(plan.Update());
            Assert.Null(rows[1].FindIn(model.Doc));
            Assert.Same(model.Plan, plan.FindIn(model.Doc));
            Assert.Equal(new[] { "A-100", "A-101", "КР-01" }, SheetCollector.Sheets(model.Doc).Select(s => s.SheetNumber));
            FormatDetector.Detect(plan, FormatDetector.CollectTitleBlocks(model.Doc), null, 5.0);
            Assert.Equal("A2", plan.IsoFormat);
            Assert.Equal(ElementIds.Number(added.Id), new SheetItem(added).Key);
            Assert.Equal("A", plan.Discipline);
            Assert.Equal("КР", rows[2].Discipline);
        }

        [Fact]
        public void ReturnNotesNameOneSheetOrListThreeAndCountTheRest()
        {
            Assert.Null(ReturnNotes.Deleted(new List<string>()));
            Assert.Equal("Лист «A-1» удалён в модели и убран из выгрузки.", ReturnNotes.Deleted(new[] { "A-1" }));
            Assert.Equal("Снова в модели листы: «1», «2», «3» и ещё 2.", ReturnNotes.Present(new[] { "1", "2", "3", "4", "5" }));
            Assert.Equal(new[] { "", "A", "b", "C" }, SheetRows.Ordered(new[] { "C", null, "b", "A" }.Select(n => new SheetItem(0, n, n))).Select(r => r.SheetNumber ?? ""));
        }
    }
}
