using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AlraDex.BatchRename;
using AlraDex.CommandSearch;
using AlraDex.CommandSearch.Commands;
using AlraDex.Core;
using AlraDex.Core.Queue;
using AlraDex.Core.Ribbon;
using AlraDex.FindById;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Icons;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 015, «Поиск команд»: the palette over the tab's catalog on the Revit stand-in, then its rules.</summary>
    [Collection("profile")]
    public class CommandSearchTests
    {
        /// <summary>The tab with the palette's, the renaming's and the Id search's buttons, collected as the start does.</summary>
        private static UIControlledApplication Ribbon()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");
            new CommandSearchModule().Register(app, "AlraDex");
            new BatchRenameModule().Register(app, "AlraDex");
            new FindByIdModule().Register(app, "AlraDex");
            CommandCatalog.Collect(app, "AlraDex");
            return app;
        }

        private static CommandEntry Entry(string button)
        {
            return CommandCatalog.All.Single(e => e.ButtonName == button);
        }

        private static UIApplication NoModel()
        {
            return new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        }

        [Fact]
        public void ModulePutsAButtonOnTheRibbonThatNamesItsCommandAndNeedsNoModel()
        {
            var app = Ribbon();

            var panel = app.GetRibbonPanels("AlraDex").Single(p => p.GetItems().Any(b => b.Name == "CommandSearch"));
            Assert.Equal(RibbonSection.Common, RibbonLayout.SectionOf(panel));
            var button = (PushButton)panel.GetItems().Single(b => b.Name == "CommandSearch");
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(CommandSearchModule).Assembly.GetType(button.ClassName, true)));
            Assert.Equal(typeof(CommandSearch.Commands.AlwaysAvailable).FullName, button.AvailabilityClassName);
            Assert.Null(CommandLauncher.Unavailable(NoModel(), Entry("CommandSearch")));
            Assert.NotNull(CommandLauncher.Unavailable(NoModel(), Entry("BatchRename")));
        }

        [Fact]
        public void ExecuteFailsBeforeTheRibbonIsBuiltAndOtherwiseOpensThePaletteOnTheQuery()
        {
            CommandCatalog.Collect(null, "AlraDex");
            var data = new ExternalCommandData(NoModel());
            string message = null;
            Assert.Equal(Result.Failed, new CommandSearchCommand().Execute(data, ref message, new ElementSet()));
            Assert.Equal("Список команд пуст: лента ещё не собрана. Перезапустите Revit.", message);

            // With a catalog it goes on to the palette, where WPF (missing here) stops it.
            Ribbon();
            message = null;
            Assert.Equal(Result.Failed, new CommandSearchCommand().Execute(data, ref message, new ElementSet()));
            Assert.Contains("PresentationFramework", message);
            // The palette's view model takes the query as the window hands it on.
            var vm = new SearchViewModel(CommandCatalog.All) { Query = "ID" };
            Assert.Equal(new[] { "ID элементов" }, vm.Rows.Select(r => r.Title));
        }

        [Fact]
        public void SearchFindsEveryWordShowsThePlaceAndMovesTheSelectionWithinTheRows()
        {
            Ribbon();
            var vm = new SearchViewModel(CommandCatalog.All);
            Assert.Equal("All 3", vm.Summary);

            vm.Query = "Правка; общие, ИМЁН";
            Assert.Equal(new[] { "Переименование" }, vm.Rows.Select(r => r.Title));
            Assert.Equal("1 of 3", vm.Summary);
            Assert.Same(Entry("BatchRename"), vm.SelectedEntry);
            Assert.Equal("the Общие Tab, its Правка panel", vm.PlaceCaption);
            // The separators between tab and panel are hidden strings, blank here.
            Assert.Equal("ОбщиеПравка", vm.Selected.Place);

            vm.Query = "общие правка";
            Assert.Equal(new[] { "Переименование", "Поиск команд" }, vm.Rows.Select(r => r.Title));
            vm.MoveSelection(1);
            vm.MoveSelection(1);
            Assert.Equal("Поиск команд", vm.Selected.Title);
            vm.MoveSelection(-5);
            Assert.Equal("Переименование", vm.Selected.Title);
        }

        [Fact]
        public void ChosenCommandRunsThroughTheLauncherInRevitsTurnAndClosingWithoutAChoiceRunsNothing()
        {
            Ribbon();
            CommandEntry palette = Entry("CommandSearch"), rename = Entry("BatchRename");
            var app = NoModel();
            var data = new ExternalCommandData(null);

            // The launcher calls the chosen button's class and hands back its failure text to show.
            CommandCatalog.Collect(null, "AlraDex");
            Assert.Equal("Список команд пуст: лента ещё не собрана. Перезапустите Revit.", CommandLauncher.Launch(app, palette, data));
            Assert.Same(app, data.Application);
            Assert.Equal("Команда «Переименование» работает с открытой моделью. Откройте модель и повторите.",
                CommandLauncher.Launch(app, rename, data));

            // What the window's closing hands on: a choice is posted to Revit's turn, no choice posts nothing.
            MethodInfo launch = typeof(CommandSearchCommand).GetMethod("Launch", BindingFlags.NonPublic | BindingFlags.Static);
            RevitQueue.Start();
            try
            {
                launch.Invoke(null, new object[] { null, data });
                Assert.False(QueueState.Waiting);
                launch.Invoke(null, new object[] { palette, data });
                Assert.True(QueueState.Waiting);
            }
            finally { RevitQueue.Stop(); }
        }

        [Fact]
        public void WordsIgnoreCaseAnEmptyQueryRestoresAllAndNoMatchLeavesNoSelection()
        {
            Ribbon();
            var vm = new SearchViewModel(CommandCatalog.All) { Query = "  ,; " };
            Assert.Equal("All 3", vm.Summary);
            Assert.Equal("ID элементов", vm.Selected.Title);

            vm.Query = "ПОИСК склад";
            Assert.True(vm.Empty);
            Assert.Null(vm.Selected);
            Assert.Equal(string.Empty, vm.PlaceCaption);
            Assert.Equal("0 of 3", vm.Summary);
            vm.MoveSelection(1);
            Assert.Null(vm.Selected);

            vm.Query = "КОМАНД";
            Assert.Equal("Поиск команд", vm.Selected.Title);
        }

        [Fact]
        public void AHiddenCommandIsMarkedOffTheTabAndOneWithoutASectionShowsOnlyItsPanel()
        {
            using (var profile = new TestProfile())
            {
                Ribbon();
                File.WriteAllLines(profile.PathOf("ribbon-hidden.txt"), new[] { "CommandSearch" });
                // Reload lays the ribbon out again after reading the list, which needs WPF (missing here).
                Record.Exception(() => RibbonVisibility.Reload());
                try
                {
                    var vm = new SearchViewModel(CommandCatalog.All) { Query = "команд" };
                    Assert.Equal("the Общие Tab, its Правка panel, off any tab", vm.PlaceCaption);

                    var loose = new SearchViewModel(new[] { new CommandEntry { Title = "Раздел", Panel = "Раздел", Section = RibbonSection.Always, Haystack = "раздел" } });
                    Assert.Equal(" its Раздел panel", loose.PlaceCaption);
                    Assert.Equal("Раздел", loose.Selected.Place);
                }
                finally
                {
                    File.Delete(profile.PathOf("ribbon-hidden.txt"));
                    Record.Exception(() => RibbonVisibility.Reload());
                }
            }
        }
    }
}
