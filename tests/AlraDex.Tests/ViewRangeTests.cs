using System.Collections.Generic;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.ViewRange;
using AlraDex.ViewRange.Commands;
using AlraDex.ViewRange.Services;
using AlraDex.ViewRange.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LevelEditing;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 005, «Секущий диапазон»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class ViewRangeTests
    {
        private const double Ft = 304.8;

        /// <summary>
        /// Levels «Подвал» −3000, «Этаж 1» 0, «Этаж 2» 3000, «Этаж 3» 6000; «План 2» on «Этаж 2» with its own range;
        /// «План 1» on «Этаж 1» under a template that holds the range; a 3D view.
        /// </summary>
        private sealed class Model
        {
            public readonly Document Doc = new Document("Корпус");
            public readonly Level Basement, First, Second, Third;
            public readonly ViewPlan Plan2, Plan1, Template;
            public readonly View View3D;
            public readonly UIDocument UiDocument;

            public Model()
            {
                Basement = Level("Подвал", -3000);
                First = Level("Этаж 1", 0);
                Second = Level("Этаж 2", 3000);
                Third = Level("Этаж 3", 6000);
                Plan2 = Plan("План 2", Second, (PlanViewRange.LevelAbove, 0), (PlanViewRange.Current, 1200), (PlanViewRange.Current, 0), (PlanViewRange.LevelBelow, 0));
                Template = Plan("Шаблон", null, (PlanViewRange.Unlimited, 0), (PlanViewRange.Current, 1500), (PlanViewRange.Current, -100), (Basement.Id, 0));
                Template.IsTemplate = true;
                Template.TemplateParameterIds.Add(new ElementId(-1005162L));
                Plan1 = Plan("План 1", First, (PlanViewRange.Current, 2300), (PlanViewRange.Current, 1200), (PlanViewRange.Current, 0), (PlanViewRange.Current, 0));
                Plan1.ViewTemplateId = Template.Id;
                View3D = Doc.Add(new View { Name = "{3D}" });
                UiDocument = new UIApplication(Doc).Open(Doc);
                UiDocument.ActiveView = Plan2;
            }

            private Level Level(string name, double mm) => Doc.Add(new Level { Name = name, Elevation = mm / Ft });

            private ViewPlan Plan(string name, Level level, params (ElementId level, double mm)[] planes)
            {
                var plan = new ViewPlan { Name = name, GenLevel = level };
                var range = new PlanViewRange();
                for (int i = 0; i < planes.Length; i++)
                {
                    range.SetLevelId((PlanViewPlane)i, planes[i].level);
                    range.SetOffset((PlanViewPlane)i, planes[i].mm / Ft);
                }
                plan.SetViewRange(range);
                return Doc.Add(plan);
            }
        }

        /// <summary>Runs as the window does: in a Revit turn of the work queue.</summary>
        private static void InRevit(Model model, System.Action work)
        {
            RevitQueue.Start();
            try
            {
                RevitQueue.Post(app => work(), "range");
                ExternalEvent.RunPending(model.UiDocument.Application);
            }
            finally { RevitQueue.Stop(); }
        }

        private static (NeighborScope kind, double mm)[] Planes(RangeRead read)
            => read.Planes.Select(p => (p.Level.Kind, System.Math.Round(p.OffsetMm))).ToArray();

        private static List<PlaneSetting> Changed(RangeRead read, SectionPart kind, LevelOption level, double mm)
            => read.Planes.Select(p => p.Info.Kind == kind ? new PlaneSetting { Info = p.Info, Level = level, OffsetMm = mm } : p).ToList();

        [Fact]
        public void ModulePutsAButtonOnTheRibbonThatNamesItsCommand()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new ViewRangeModule().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Виды").GetItems().Single();
            Assert.Equal(typeof(ViewRangeCommand).FullName, button.ClassName);
        }

        [Fact]
        public void ReadsEachPlaneOfAPlanAndUnderATemplateTheTemplates()
        {
            var model = new Model();

            RangeRead own = ViewRangeService.Read(model.Doc, model.Plan2);
            Assert.False(own.Target.ByTemplate);
            Assert.Equal(new[] { (NeighborScope.Above, 0d), (NeighborScope.Current, 1200d), (NeighborScope.Current, 0d), (NeighborScope.Below, 0d) }, Planes(own));

            RangeRead templated = ViewRangeService.Read(model.Doc, model.Plan1);
            Assert.True(templated.Target.ByTemplate);
            Assert.Same(model.Template, templated.Target.Plan);
            Assert.Equal("Шаблон", templated.Target.TemplateName);
            Assert.Equal(new[] { (NeighborScope.Unlimited, 0d), (NeighborScope.Current, 1500d), (NeighborScope.Current, -100d), (NeighborScope.Explicit, 0d) }, Planes(templated));
            Assert.Equal("Подвал", templated.Planes[3].Level.Display);
        }

        [Fact]
        public void PreviewWritesTheViewAcceptKeepsItAndCancelPutsTheOriginalBack()
        {
            var model = new Model();
            RangeRead read = ViewRangeService.Read(model.Doc, model.Plan2);
            Assert.True(ExpressionEvaluator.TryEvaluate("2800-100", out double cut));
            var edit = Changed(read, SectionPart.CutLine, read.Planes[1].Level, cut);
            bool previewed = false, kept = false, restored = false;

            InRevit(model, () => previewed = ViewRangeService.Apply(model.Doc, model.Plan2, edit, ViewRangeService.PreviewName, out _));
            Assert.True(previewed);
            Assert.Equal(2700, model.Plan2.GetViewRange().GetOffset(PlanViewPlane.CutPlane) * Ft, 6);

            InRevit(model, () => restored = ViewRangeService.Apply(model.Doc, model.Plan2, read.Planes, ViewRangeService.RestoreName, out _));
            Assert.True(restored);
            Assert.Equal(1200, model.Plan2.GetViewRange().GetOffset(PlanViewPlane.CutPlane) * Ft, 6);

            InRevit(model, () => kept = ViewRangeService.Keep(model.Doc, model.Plan2, read.Planes, edit, out _));
            Assert.True(kept);
            Assert.Equal(2700, model.Plan2.GetViewRange().GetOffset(PlanViewPlane.CutPlane) * Ft, 6);
            Assert.Null(model.Doc.OpenTransaction);
        }

        [Fact]
        public void ARangeHeldByATemplateIsEditedInTheTemplate()
        {
            var model = new Model();
            RangeRead read = ViewRangeService.Read(model.Doc, model.Plan1);
            var edit = Changed(read, SectionPart.Top, read.Planes[0].Options.First(o => o.Kind == NeighborScope.Explicit && o.Display == "Этаж 3"), -500);

            InRevit(model, () => ViewRangeService.Keep(model.Doc, read.Target.Plan, read.Planes, edit, out _));

            Assert.Equal(model.Third.Id, model.Template.GetViewRange().GetLevelId(PlanViewPlane.TopClipPlane));
            Assert.Equal(-500, model.Template.GetViewRange().GetOffset(PlanViewPlane.TopClipPlane) * Ft, 6);
            Assert.Equal(2300, model.Plan1.GetViewRange().GetOffset(PlanViewPlane.TopClipPlane) * Ft, 6);
        }

        [Fact]
        public void WritingOutsideARevitTurnIsRefusedAndLeavesTheRange()
        {
            var model = new Model();
            RangeRead read = ViewRangeService.Read(model.Doc, model.Plan2);

            bool done = ViewRangeService.Apply(model.Doc, model.Plan2, Changed(read, SectionPart.CutLine, read.Planes[1].Level, 900), ViewRangeService.PreviewName, out _);

            Assert.False(done);
            Assert.Equal(1200, model.Plan2.GetViewRange().GetOffset(PlanViewPlane.CutPlane) * Ft, 6);
        }

        [Fact]
        public void AnotherPlanGetsItsOwnRangeAndANonPlanIsRefused()
        {
            var model = new Model();
            TaskDialog.Shown.Clear();

            Assert.Equal(1500, ViewRangeService.Read(model.Doc, model.Plan1).Planes[1].OffsetMm, 6);
            Assert.Null(ViewRangeService.Read(model.Doc, model.View3D));
            Assert.True(FilteredViewDetector.IsPlanPrintEdit(model.Doc, model.Plan1));
            Assert.False(FilteredViewDetector.IsPlanPrintEdit(model.Doc, model.Template));

            model.UiDocument.ActiveView = model.View3D;
            string message = null;
            Result result = new ViewRangeCommand().Execute(new ExternalCommandData(model.UiDocument.Application), ref message, new ElementSet());
            Assert.Equal(Result.Cancelled, result);
            Assert.Single(TaskDialog.Shown);
        }

        [Fact]
        public void PlaneHeightsComeFromTheNeighbourLevelsTheLevelOrTheView()
        {
            var model = new Model();
            RangeRead read = ViewRangeService.Read(model.Doc, model.Plan2);
            var levels = new[] { -3000d, 0, 3000.4, 6000 };

            Assert.Equal(3100, ViewRangeService.PlaneMm(LevelOption.Above(), 100, 3000, levels));
            Assert.Equal(-3000, ViewRangeService.PlaneMm(LevelOption.Below(), 0, 3000, levels));
            Assert.Equal(1200, ViewRangeService.PlaneMm(LevelOption.Current("Этаж 2"), 1200, 3000, levels));
            Assert.Equal(-6000, ViewRangeService.PlaneMm(LevelOption.Explicit(model.Basement), 0, 3000, levels));
            Assert.Null(ViewRangeService.PlaneMm(LevelOption.Above(), 0, 6000, levels));
            Assert.Null(ViewRangeService.PlaneMm(LevelOption.Unlimited(), 0, 3000, levels));

            SectionFrame frame = ViewRangeService.Frame(read, read.Planes, 176);
            Assert.Equal(new double?[] { 3000, 1200, 0, -3000 }, new[] { frame.Top, frame.Cut, frame.Bottom, frame.Depth });
            Assert.Single(frame.Levels, l => l.IsView && l.Mm == 0);
        }

        [Theory]
        [InlineData("1500", 1500)]
        [InlineData("2600 - 1500", 1100)]
        [InlineData("16000 + (3200-1600)/2", 16800)]
        [InlineData("10-3-2", 5)]
        [InlineData("8/4/2", 1)]
        [InlineData("-200 + 300", 100)]
        [InlineData("1,5*2", 3)]
        public void ExpressionsFollowPrecedenceSignsAndDecimalCommas(string text, double expected)
        {
            Assert.True(ExpressionEvaluator.TryEvaluate(text, out double value));
            Assert.Equal(expected, value, 9);
        }

        [Theory]
        [InlineData("")]
        [InlineData("1/0")]
        [InlineData("(1+2")]
        [InlineData("1+2)")]
        [InlineData("1.2.3")]
        [InlineData("1e3")]
        [InlineData("abc")]
        public void MalformedExpressionsAreRefusedWithoutAReason(string text)
        {
            Assert.False(ExpressionEvaluator.TryEvaluate(text, out double value, out string error));
            Assert.Equal(0, value);
            Assert.Null(error);
        }

        [Fact]
        public void TooLongOrTooDeepExpressionsAreRefusedWithAReason()
        {
            string deep = new string('(', 21) + "1" + new string(')', 21);
            Assert.False(ExpressionEvaluator.TryEvaluate(deep, out _, out string depthError));
            Assert.NotNull(depthError);
            Assert.True(ExpressionEvaluator.TryEvaluate(new string('(', 20) + "1" + new string(')', 20), out _));

            Assert.False(ExpressionEvaluator.TryEvaluate(string.Join("+", Enumerable.Repeat("1", 61)), out _, out string longError));
            Assert.NotNull(longError);
        }

        [Fact]
        public void FrameAlwaysHoldsTheViewLevelAndTheSlabPaddedAndFallsBackForATallStorey()
        {
            var levels = new[] { new SectionLevel(0, "Этаж 1", true, true), new SectionLevel(6000, "Этаж 2", true, false) };

            SectionFrame frame = SectionFrame.Fit(levels, 500, 300, 100, null, false, 0);
            // 6000 is above a tall storey: 2400 stands in; from −220 to 2400, 15 % each side.
            Assert.Equal(-220 - 0.15 * 2620, frame.MinMm, 6);
            Assert.Equal(2400 + 0.15 * 2620, frame.MaxMm, 6);

            SectionFrame marked = SectionFrame.Fit(new[] { new SectionLevel(0, "Этаж 1", true, true), new SectionLevel(3000, "Этаж 2", true, false) }, null, null, null, null, false, 176);
            Assert.True((marked.MaxMm - 3000) / (marked.MaxMm - marked.MinMm) >= SectionFrame.LevelMarkPixels / 176 - 1e-9);
            Assert.Equal(0, marked.Y(marked.MaxMm), 9);
            Assert.Equal(176, marked.Y(marked.MinMm), 9);
        }

        [Fact]
        public void FrameStoreysGetWindowsOnlyWithHeadroomAndTheCutMarksWhatItCrosses()
        {
            var levels = new[] { new SectionLevel(0, "Этаж 1", true, true), new SectionLevel(3000, "Этаж 2", true, false) };

            SectionFrame frame = SectionFrame.Fit(levels, 2300, 1200, 0, -100, false, 400);
            SectionStorey view = frame.ViewStorey;
            Assert.Single(frame.Storeys);
            Assert.True(view.HasWindow && view.HasDoor && view.WindowCut && view.DoorCut);
            Assert.False(frame.CutOnWall);
            // Pipes and tray hang under the ceiling (2780): only the lowest pipe reaches below the top (2300).
            Assert.Equal(new[] { SchemeSeen.Projection, SchemeSeen.Hidden, SchemeSeen.Hidden }, frame.Meps.Select(m => m.Seen));

            SectionFrame low = SectionFrame.Fit(new[] { new SectionLevel(0, "Этаж 1", true, true), new SectionLevel(2400, "Этаж 2", true, false) }, 2300, 500, 0, -100, false, 400);
            Assert.False(low.ViewStorey.HasWindow);
            Assert.Empty(low.Meps);
            Assert.True(low.CutOnWall);
            Assert.False(SectionFrame.Fit(levels, 2300, 1200, 0, -100, true, 400).ShowsSeen);
        }

        [Theory]
        [InlineData(1000, 1300, null, SchemeSeen.Hidden)]
        [InlineData(1100, 1300, 1200d, SchemeSeen.Cut)]
        [InlineData(1300, 1400, 1200d, SchemeSeen.Projection)]
        [InlineData(2400, 2500, 1200d, SchemeSeen.Hidden)]
        [InlineData(100, 200, 1200d, SchemeSeen.Projection)]
        [InlineData(-200, -50, 1200d, SchemeSeen.Beyond)]
        [InlineData(-400, -300, 1200d, SchemeSeen.Hidden)]
        public void SeenOfPlacesASectionAgainstTheRange(double bottomMm, double topMm, double? cut, SchemeSeen expected)
        {
            Assert.Equal(expected, SectionFrame.SeenOf(bottomMm, topMm, 2300, cut, 0, -250));
        }

        [Theory]
        [InlineData("Этаж +3.300", new[] { "Этаж +3.300", "Эт. +3.300", "+3.300" })]
        [InlineData("A-2", new[] { "A-2", "A 2", "2" })]
        [InlineData("-2", new[] { "-2" })]
        [InlineData("Кровля", new[] { "Кровля" })]
        [InlineData("  ", new string[0])]
        public void NameFormsShortenTheWordAndKeepTheSignedNumber(string name, string[] expected)
        {
            Assert.Equal(expected, SectionFrame.NameForms(name));
        }

        [Fact]
        public void LevelOptionsFollowOnlyWhatTheirKindShows()
        {
            var model = new Model();
            LevelOption current = LevelOption.Current("Этаж 2"), above = LevelOption.Above(), level = LevelOption.Explicit(model.Second);

            current.Rename("Этаж 5");
            above.Rename("Этаж 5");
            model.Second.Name = "Этаж 2а";
            model.Second.Elevation = 3300 / Ft;
            level.Update(model.Second);
            above.Update(model.Second);

            Assert.Equal("Связанный уровень (Этаж 5)", current.Display);
            Assert.Equal("Уровень выше", above.Display);
            Assert.Equal(("Этаж 2а", 3300d), (level.Display, System.Math.Round(level.AbsElevationMm, 6)));
            Assert.Equal(0, above.AbsElevationMm);
            Assert.Equal("Связанный уровень", LevelOption.Current(null).Display);
            Assert.True(LevelOption.Unlimited().IsUnlimited);
            Assert.Equal(new ElementId(99L), LevelOption.Unknown(new ElementId(99L)).Id);
        }
    }
}
