using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Openings;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 017, «Задание на отверстия»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    public class OpeningsTests
    {
        [Fact]
        public void ModulePutsFourButtonsOnTheRibbonEachNamingItsCommand()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new OpeningsModule().Register(app, "AlraDex");

            var buttons = app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Отверстия").GetItems().Cast<PushButton>().ToList();
            Assert.Equal(new[] { "Openings", "OpeningsMerge", "OpeningsCopy", "OpeningsCut" }, buttons.Select(b => b.Name));
            Assert.All(buttons, b => Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(OpeningsModule).Assembly.GetType(b.ClassName, true))));
        }
    }
}
