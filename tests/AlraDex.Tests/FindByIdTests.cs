using System;
using System.IO;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.FindById;
using AlraDex.FindById.Models;
using AlraDex.FindById.ViewModels;
using App.Navigation;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Resources;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 021, «ID элементов»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class FindByIdTests
    {
        private static readonly Category Walls = new Category(BuiltInCategory.OST_Walls, "Стены");

        /// <summary>Host «Корпус» with two walls, a loaded link «АР» with one wall, an unloaded link «Снят».</summary>
        private sealed class Model
        {
            public readonly Document Host = new Document("Корпус");
            public readonly Document Linked = new Document("АР");
            public readonly Element First, Second, InLink;
            public readonly RevitLinkInstance Link;
            public readonly UIDocument UiDocument;

            public Model()
            {
                First = Host.Add(new Element { Name = "Наружная", Category = Walls, BoundingBox = Box(0, 1) });
                Second = Host.Add(new Element { Name = "Внутренняя", Category = Walls, BoundingBox = Box(2, 3) });
                InLink = Linked.Add(new Element { Name = "Связанная", Category = Walls, BoundingBox = Box(0, 1) });
                Link = Host.Add(new RevitLinkInstance(Linked, Transform.CreateTranslation(new XYZ(10, 0, 0))));
                var goneType = Host.Add(new RevitLinkType { Name = "Снят" });
                Host.Add(new RevitLinkInstance(null) { TypeId = goneType.Id });
                Host.Add(new ViewFamilyType(ViewFamily.ThreeDimensional));
                UiDocument = new UIApplication(Host).Open(Host);
            }

            private static BoundingBoxXYZ Box(double from, double to)
            {
                return new BoundingBoxXYZ { Min = new XYZ(from, from, from), Max = new XYZ(to, to, to) };
            }
        }

        [Fact]
        public void ModulePutsAButtonOnTheRibbonThatNamesItsCommand()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new FindByIdModule().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Правка").GetItems().Single();
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(FindByIdModule).Assembly.GetType(button.ClassName, true)));
        }

        [Fact]
        public void PickedSelectionGivesRowsAndSelectByIdText()
        {
            var model = new Model();
            model.UiDocument.Selection.SetReferences(new[]
            {
                new Reference(model.First), new Reference(model.Second),
                new Reference(model.InLink).CreateLinkReference(model.Link)
            });

            var rows = SelectionReader.Read(model.UiDocument, new ElementLocator(model.Host))
                .Select(ElementLookup.FromElement).ToList();

            Assert.Equal(new[] { false, false, true }, rows.Select(r => r.InLink));
            Assert.Equal("АР", rows[2].Source);
            Assert.Equal(ElementIds.Number(model.Link.Id), rows[2].LinkNumber);
            string first = ElementIds.Text(model.First.Id), second = ElementIds.Text(model.Second.Id);
            Assert.Equal(first + StringTable.Text99() + second + Environment.NewLine
                         + ElementIds.Text(model.InLink.Id) + StringTable.Text98() + "АР",
                         IdParser.FormatElements(rows.Select(r => r.Element)));
            Assert.Equal(first + StringTable.Text99() + second, IdParser.FormatIds(rows.Select(r => r.Element)));
        }

        [Fact]
        public void PastedIdsAreFoundInHostAndLinksThenCropped()
        {
            using (new TestProfile())
            {
                var model = new Model();
                // The link's wall has the same number as the host's first wall: the file decides.
                string number = ElementIds.Text(model.First.Id);
                var parsed = IdParser.ParseEntries(number + ", " + ElementIds.Text(model.Second.Id) + " 999 abc\n"
                                                   + number + "@АР.rvt\n5@Снят.rvt 6@Чужой.rvt");
                Assert.Equal(new[] { "abc" }, parsed.Unreadable);

                var locator = new ElementLocator(model.Host);
                var located = parsed.Entries.Select(e => locator.Locate(e.Number, e.File)).ToList();
                Assert.Same(model.First, located[0].Element);
                Assert.Same(model.Second, located[1].Element);
                Assert.Null(located[2]);
                Assert.Same(model.InLink, located[3].Element);
                Assert.True(located[3].InLink);
                Assert.Null(located[4]);
                Assert.Null(located[5]);
                Assert.True(locator.IsUnloadedFile(parsed.Entries[4].File));
                Assert.False(locator.KnowsFile(parsed.Entries[5].File));

                // The window's commands run in Revit's turn, through the work queue.
                var vm = new FindByIdViewModel(model.UiDocument);
                var found = located.Where(l => l != null).ToList();
                string problem = "not run";
                RevitQueue.Start();
                try
                {
                    RevitQueue.Post(app => problem = ElementViewService.Clip(model.UiDocument, vm.ViewName,
                        ElementViewService.BuildBox(found, vm.MarginMm), found), "crop");
                    ExternalEvent.RunPending(model.UiDocument.Application);
                }
                finally { RevitQueue.Stop(); }
                Assert.Null(problem);
                var view = (View3D)model.UiDocument.ActiveView;
                Assert.Equal(vm.ViewName, view.Name);
                // The link's wall sits 10 ft along X in the host, so the box reaches past it.
                double margin = UnitUtils.ConvertToInternalUnits(vm.MarginMm, UnitTypeId.Millimeters);
                Assert.Equal(11 + margin, view.GetSectionBox().Max.X, 6);
                Assert.Contains(model.Link.Id, view.TemporaryIsolated);
            }
        }

        [Fact]
        public void RowsTurnLostWhenDeletedAndBackWhenTheyReturn()
        {
            var model = new Model();
            var row = ElementLookup.FromElement(new ElementLocator(model.Host).Locate(ElementIds.Number(model.Second.Id)));
            model.Host.Delete(model.Second.Id);

            var again = new ElementLocator(model.Host).Locate(row.Number, model.Host.Title);
            bool wasFound = row.Found, wasGone = row.Gone;
            row.MarkMissing("удалён в модели");
            Assert.Null(again);
            Assert.Equal(NavigationState.Lost, LookupMessages.GetOutcome(wasFound, wasGone, row.Found));
            Assert.True(row.Gone);
            Assert.NotNull(LookupMessages.FormatLostList(new[] { row.IdText }));

            // The same model with the wall back under its number, as after an undo.
            var undone = new Model();
            wasFound = row.Found;
            wasGone = row.Gone;
            row.SetElement(new ElementLocator(undone.Host).Locate(row.Number, undone.Host.Title));
            Assert.Equal(NavigationState.Back, LookupMessages.GetOutcome(wasFound, wasGone, row.Found));
            Assert.False(row.Gone);
            Assert.Null(LookupMessages.FormatBackList(new string[0]));
        }

        [Fact]
        public void OptionsAreSavedAndReadBackAndABrokenFileGivesDefaults()
        {
            using (new TestProfile())
            {
                _ = new FindByIdViewModel(null) { DoClip = true, DoSelect = false, MarginText = "250" };
                var reopened = new FindByIdViewModel(null);
                Assert.True(reopened.DoClip);
                Assert.False(reopened.DoSelect);
                Assert.Equal(250, reopened.MarginMm);

                File.WriteAllText(FindByIdSettings.FilePath, "<FindByIdSettings><Clip>да");
                var defaults = FindByIdSettings.Load();
                Assert.True(defaults.Select);
                Assert.False(defaults.Clip);
                Assert.Equal(new FindByIdSettings().MarginMm, defaults.MarginMm);
            }
        }

        [Fact]
        public void ParserSplitsKeepsFileNamesAndReportsJunkOnce()
        {
            var parsed = IdParser.ParseEntries("1 2,3;4\r\n5@Корпус А.rvt, 6@Б.rvt\n7 7 7@a.rvt 7@A.RVT\n0 -3 x x 12a");

            Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6, 7, 7 }, parsed.Entries.Select(e => e.Number));
            Assert.Equal("Корпус А.rvt", parsed.Entries[4].File);
            Assert.Equal("Б.rvt", parsed.Entries[5].File);
            Assert.False(parsed.Entries[6].FromLink);
            Assert.True(parsed.Entries[7].FromLink);
            Assert.Equal(new[] { "0", "-3", "x", "12a" }, parsed.Unreadable);
            Assert.Empty(IdParser.ParseEntries("  \n ").Entries);
        }

        [Fact]
        public void OnlyARowThatWasFoundTurnsLostAndOnlyALostOneComesBack()
        {
            Assert.Equal(NavigationState.None, LookupMessages.GetOutcome(false, false, true));
            Assert.Equal(NavigationState.None, LookupMessages.GetOutcome(false, true, false));
            Assert.Equal(NavigationState.None, LookupMessages.GetOutcome(true, false, true));

            var never = ElementLookup.FromNumber(5, "АР.rvt", "нет");
            never.MarkMissing("нет");
            Assert.False(never.Gone);

            var model = new Model();
            var row = ElementLookup.FromElement(new ElementLocator(model.Host).Locate(ElementIds.Number(model.First.Id)));
            row.MarkMissing("удалён");
            row.MarkMissing("всё ещё нет");
            Assert.True(row.Gone);
            row.SetElement(null);
            Assert.True(row.Gone);
        }

        [Fact]
        public void MarginTextIsReadWithAPointAndKeptWithinBounds()
        {
            using (new TestProfile())
            {
                var vm = new FindByIdViewModel(null) { MarginText = "2.5" };
                Assert.Equal(2.5, vm.MarginMm);
                vm.MarginText = "2,5";
                Assert.Equal(2.5, vm.MarginMm);
                vm.MarginText = "-5";
                Assert.Equal(0, vm.MarginMm);
                vm.MarginText = "200000";
                Assert.Equal(100000, vm.MarginMm);
            }
        }
    }
}
