using System;
using System.Collections.Generic;
using System.Linq;
using App.Rebar;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.Reinforcement.Models;
using AlraDex.Reinforcement.Services;
using AlraDex.Reinforcement.ViewModels;
using Xunit;

namespace AlraDex.Tests
{
    // Builders edit the model, which the core allows only in a Revit turn: the work queue gives one, as
    // the window's commands do. The queue is shared, so these run apart from the core's queue tests.
    [Collection("profile")]
    public class ReinforcementTests
    {
        private const double Ft = 1 / 304.8;

        private static Document Model()
        {
            var doc = new Document("КР");
            doc.Add(new RebarBarType { Name = "16", BarModelDiameter = 16 * Ft });
            doc.Add(new RebarBarType { Name = "8", BarModelDiameter = 8 * Ft });
            doc.Add(new RebarBarType { Name = "16", BarModelDiameter = 16 * Ft });
            doc.Add(new RebarHookType { Name = "Стандартный 90", Style = RebarStyle.Standard });
            doc.Add(new RebarHookType { Name = "Хомут 135", Style = RebarStyle.StirrupTie });
            doc.Add(new AreaReinforcementType { Name = "Сетка" });
            return doc;
        }

        private static RebarResult Turn(Document doc, Func<RebarResult> build)
        {
            RebarResult result = null;
            RevitQueue.Start();
            try
            {
                RevitQueue.Post(app => result = build(), "армирование");
                ExternalEvent.RunPending(new UIApplication(doc));
            }
            finally { RevitQueue.Stop(); }
            return result;
        }

        private static Transform Place(double degrees, XYZ origin)
        {
            double a = degrees * Math.PI / 180;
            return new Transform(Transform.Identity) { Origin = origin, BasisX = new XYZ(Math.Cos(a), Math.Sin(a), 0), BasisY = new XYZ(-Math.Sin(a), Math.Cos(a), 0) };
        }

        /// <summary>A structural member whose solid is a box (or the round that fills the share of it) in its own axes, mm.</summary>
        private static FamilyInstance Member(Document doc, Transform place, double x, double y, double z, double fill = 1,
            StructuralType type = StructuralType.Column)
        {
            var corners = from u in new[] { -x / 2, x / 2 } from v in new[] { -y / 2, y / 2 } from w in new[] { 0, z }
                          select place.OfPoint(new XYZ(u * Ft, v * Ft, w * Ft));
            return doc.Add(new FamilyInstance
            {
                Name = "К-" + x, Category = new Category(BuiltInCategory.OST_StructuralColumns, "Несущие колонны"),
                StructuralType = type, Transform = place,
                Geometry = new GeometryElement(new[] { new Solid(x * y * z * fill * Ft * Ft * Ft, corners) }),
            });
        }

        private static LinearRebarSettings Linear(ConflictPolicy existing = ConflictPolicy.Replace) => new LinearRebarSettings
        {
            CoverMm = 25, MainBarType = "16", BarsAlongWidth = 3, BarsAlongHeight = 3, StirrupBarType = "8",
            StirrupHookType = "Хомут 135", Existing = existing,
        };

        private static List<Rebar> Bars(Document doc, RebarStyle style) =>
            new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().Where(r => r.Style == style).ToList();

        private static Floor Slab(Document doc, XYZ normal, params XYZ[] outline) =>
            doc.Add(new Floor { Geometry = new GeometryElement(new[] { new Solid(1, null, new PlanarFace(normal, outline)) }) });

        [Fact]
        public void TheModulePutsBothButtonsOnTheKrPanelNamingTheirCommands()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new AlraDex.Reinforcement.ReinforcementModule().Register(app, "AlraDex");

            RibbonPanel panel = app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Армирование");
            Assert.Equal(RibbonSection.Kr, RibbonLayout.SectionOf(panel));
            Assert.Equal(new[] { "RebarLinear", "RebarArea" }, panel.GetItems().Select(i => i.Name));
            Assert.All(panel.GetItems().Cast<PushButton>(), b => Assert.True(typeof(IExternalCommand).IsAssignableFrom(
                typeof(AlraDex.Reinforcement.ReinforcementModule).Assembly.GetType(b.ClassName, true))));
        }

        [Fact]
        public void LinearRebarIsPlacedInTheMembersOwnAxesWithDenseEndZones()
        {
            var doc = Model();
            var column = Member(doc, Place(30, new XYZ(10, 5, 0)), 400, 400, 3000);
            var beam = Member(doc, Transform.Identity, 3050, 300, 500, 1, StructuralType.Beam);

            RebarResult result = Turn(doc, () => LinearRebarBuilder.Build(doc, new List<Element> { column, beam }, Linear()));

            Assert.Empty(result.Failures);
            Assert.Equal((2, 16, 52), (result.Hosts, result.MainBars, result.Stirrups));
            Assert.Equal("Элементов: 2. Создано: продольных 16, хомутов 52", result.Summary);
            // Column bars: on the stirrup's inner line, 200 - 25 - 8 - 8 = 159 mm from the axis, in the column's own axes.
            var inverse = column.Transform.Inverse;
            foreach (var bar in Bars(doc, RebarStyle.Standard).Where(b => b.GetHostId() == column.Id))
            {
                XYZ start = inverse.OfPoint(bar.Curves[0].GetEndPoint(0)), end = inverse.OfPoint(bar.Curves[0].GetEndPoint(1));
                Assert.Equal(159, Math.Max(Math.Abs(start.X), Math.Abs(start.Y)) / Ft, 6);
                Assert.Equal((0.0, 3000.0), (Math.Round(start.Z / Ft, 6), Math.Round(end.Z / Ft, 6)));
            }

            // Beam bars run along the beam; stirrups: 11 at 100 mm in each 1000 mm end zone, 4 at 200 mm strictly between.
            Assert.All(Bars(doc, RebarStyle.Standard).Where(b => b.GetHostId() == beam.Id), b => Assert.True(((Line)b.Curves[0]).Direction.IsAlmostEqualTo(XYZ.BasisX)));
            var sets = Bars(doc, RebarStyle.StirrupTie).Where(b => b.GetHostId() == column.Id).ToList();
            Assert.Equal(new[] { (11, 100.0), (4, 200.0), (11, 100.0) }, sets.Select(s => (s.Quantity, Math.Round(s.MaxSpacing / Ft, 6))));
            Assert.Equal("Хомут 135", doc.GetElement(sets[0].Terminations.HookTypeIdAtStart).Name);
            // Each stirrup stands once, where the zones meet the middle set: the column's middle (950 mm) leaves 150 mm
            // before the far zone, the beam's (1000 mm) divides evenly by 200.
            foreach (var (host, along, middle) in new[] { (column, (Func<XYZ, double>)(p => inverse.OfPoint(p).Z), new[] { 200.0, 200, 200, 200, 150 }),
                (beam, p => p.X, new[] { 200.0, 200, 200, 200, 200 }) })
            {
                var places = Bars(doc, RebarStyle.StirrupTie).Where(b => b.GetHostId() == host.Id).SelectMany(b => Enumerable.Range(0, b.Quantity)
                    .Select(k => (along(b.Curves[0].GetEndPoint(0)) + k * b.MaxSpacing) / Ft)).OrderBy(p => p).ToList();
                Assert.Equal(Enumerable.Repeat(100.0, 10).Concat(middle).Concat(Enumerable.Repeat(100.0, 10)),
                    places.Skip(1).Select((p, i) => Math.Round(p - places[i], 6)));
            }
        }

        [Fact]
        public void RoundSectionsGetBarsEquallySpacedOnTheRingAndUnsuitableHostsAReason()
        {
            var doc = Model();
            var round = Member(doc, Place(15, XYZ.Zero), 400, 400, 3000, Math.PI / 4);
            var thin = Member(doc, Transform.Identity, 60, 60, 3000);
            var wall = doc.Add(new Wall { Name = "Стена" });

            RebarResult result = Turn(doc, () => LinearRebarBuilder.Build(doc, new List<Element> { round, thin, wall }, Linear()));

            Assert.Equal((2, 6), (result.Hosts, result.MainBars));
            var inverse = round.Transform.Inverse;
            var ring = Bars(doc, RebarStyle.Standard).Select(b => inverse.OfPoint(b.Curves[0].GetEndPoint(0))).ToList();
            Assert.All(ring, p => Assert.Equal(159, Math.Sqrt(p.X * p.X + p.Y * p.Y) / Ft, 6));
            Assert.All(ring, p => Assert.Equal(159, p.DistanceTo(ring[(ring.IndexOf(p) + 1) % 6]) / Ft, 6));
            Assert.All(Bars(doc, RebarStyle.StirrupTie), s => Assert.All(s.Curves, c => Assert.IsType<Arc>(c)));
            Assert.Contains(result.Failures, f => f.Contains("К-60") && f.Contains("сечение меньше, чем защитный слой"));
            Assert.Contains(result.Failures, f => f.Contains("Стена") && f.Contains("не семейство"));
        }

        [Fact]
        public void ExistingRebarIsSkippedOrReplaced()
        {
            var doc = Model();
            var column = Member(doc, Transform.Identity, 400, 400, 3000);
            var hosts = new List<Element> { column };
            Turn(doc, () => LinearRebarBuilder.Build(doc, hosts, Linear()));

            RebarResult skipped = Turn(doc, () => LinearRebarBuilder.Build(doc, hosts, Linear(ConflictPolicy.Skip)));
            Assert.Equal((1, 0, 11), (skipped.Skipped, skipped.MainBars, LinearRebarBuilder.ExistingRebar(doc, column).Count));
            Assert.StartsWith("Ничего не создано. Пропущено уже армированных: 1", skipped.Summary);

            RebarResult replaced = Turn(doc, () => LinearRebarBuilder.Build(doc, hosts, Linear()));
            Assert.Equal((11, 8, 11), (replaced.Removed, replaced.MainBars, LinearRebarBuilder.ExistingRebar(doc, column).Count));
        }

        [Fact]
        public void AreaReinforcementRunsAlongTheWallTheLongSideOrDownTheSlope()
        {
            var doc = Model();
            var wall = doc.Add(new Wall { Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(3, 4, 0))) });
            var flat = Slab(doc, XYZ.BasisZ, XYZ.Zero, new XYZ(2, 0, 0), new XYZ(2, 6, 0), new XYZ(0, 6, 0));
            var inclined = Slab(doc, new XYZ(0, 0.6, 0.8), XYZ.Zero, new XYZ(4, 0, 0), new XYZ(4, 4, -3), new XYZ(0, 4, -3));
            var stair = doc.Add(new Stairs { Name = "Марш" });
            var settings = new AreaRebarSettings { CoverMm = 30, BarType = "16" };

            RebarResult result = Turn(doc, () => AreaRebarBuilder.Build(doc, new List<Element> { wall, flat, inclined, stair }, settings, "Нет такого"));

            Assert.Equal(3, result.Meshes);
            Assert.Equal("Типа армирования по площади «Нет такого» в проекте нет, взят «Сетка»", result.Note);
            var directions = new FilteredElementCollector(doc).OfClass(typeof(AreaReinforcement)).Cast<AreaReinforcement>().Select(a => a.Direction).ToList();
            Assert.True(directions[0].IsAlmostEqualTo(new XYZ(0.6, 0.8, 0)) && directions[1].IsAlmostEqualTo(XYZ.BasisY)
                && directions[2].IsAlmostEqualTo(new XYZ(0, 0.8, -0.6)));
            Assert.Equal(30, RebarHostData.GetRebarHostData(flat).GetCommonCoverType().CoverDistance / Ft, 6);
            Assert.Contains(result.Failures, f => f.Contains("Марш") && f.Contains("сетка не строилась"));
        }

        [Fact]
        public void HostChecksGiveTheirReasonAndTypeListsComeFromTheModel()
        {
            var doc = Model();
            string why;
            Assert.True(AreaRebarBuilder.Suits(doc.Add(new Floor()), out why) && why == null);
            Assert.False(AreaRebarBuilder.Suits(doc.Add(new Stairs()), out why));
            Assert.Contains("«Лестница» основанием для арматуры быть не может", why);
            Assert.False(AreaRebarBuilder.Suits(doc.Add(new Element()), out why));
            Assert.Equal("сетками армируются только плиты, фундаментные плиты и стены", why);

            Assert.Null(SectionAnalyzer.Analyze(doc.Add(new FamilyInstance()), out why));
            Assert.Equal("у элемента нет геометрии", why);
            Assert.Null(SectionAnalyzer.Analyze(Member(doc, Transform.Identity, 300, 3000, 400), out why));
            Assert.Equal("ось элемента идёт вдоль Y, такое семейство не поддерживается", why);
            Assert.Null(SectionAnalyzer.Analyze(Member(doc, Transform.Identity, 400, 400, 3000, 0.6), out why));
            Assert.Equal("сечение не прямоугольное и не круглое, такое армирование не поддерживается", why);

            Assert.Equal(new[] { "16", "8" }, App.Rebar.RebarCatalog.BarTypeItems(doc).Select(t => t.Name));
            Assert.Equal(new[] { "Сетка" }, App.Rebar.RebarCatalog.AreaTypeItems(doc).Select(t => t.Name));
            Assert.Equal(new[] { "Хомут 135" }, App.Rebar.RebarCatalog.HookTypeItemsByStyle(doc, RebarStyle.StirrupTie).Select(t => t.Name));
        }

        [Fact]
        public void SpacingRunsPutDenseZonesAtBothEnds()
        {
            var runs = SpacingCalculator.BuildRuns(3000, 200, 100, 1000);
            Assert.Equal(new[] { (0.0, 11, 100.0), (1200.0, 4, 200.0), (2000.0, 11, 100.0) }, runs.Select(r => (r.Offset, r.Count, r.Spacing)));
            Assert.Equal(26, SpacingCalculator.CountBars(runs));
            Assert.Equal(new[] { 1800.0, 2000.0 }, SpacingCalculator.ExpandOffsets(runs).Skip(14).Take(2));
            // Zones that meet take the whole length at the end spacing; without zones one run at the middle spacing.
            Assert.Equal((1, 16), (SpacingCalculator.BuildRuns(1500, 200, 100, 800).Count, SpacingCalculator.CountBars(SpacingCalculator.BuildRuns(1500, 200, 100, 800))));
            Assert.Equal(6, SpacingCalculator.CountBars(SpacingCalculator.BuildRuns(1000, 200, 0, 1000)));
            Assert.Empty(SpacingCalculator.BuildRuns(-1, 200, 100, 1000));
            // The mesh diagram: steps and cover scaled to pixels within their limits.
            Assert.Equal((16.0, 6.0, 40.0), (MeshScheme.StepPx(200), MeshScheme.StepPx(0), MeshScheme.StepPx(1000)));
            Assert.Equal((7.5, 14.0), (MeshScheme.CoverPx(0), MeshScheme.CoverPx(100)));
        }

        [Fact]
        public void FormFieldsAreValidatedBeforeBuilding()
        {
            double value;
            int count;
            Assert.Null(RebarValidation.ValidateRange("", "25,5", 0, 150, out value));
            Assert.Equal(25.5, value);
            Assert.NotNull(RebarValidation.ValidateRange("", "151", 0, 150, out value));
            Assert.Null(RebarValidation.ValidateSpacing("", "0", out value));
            Assert.NotNull(RebarValidation.ValidateSpacing("", "20", out value));
            Assert.Null(RebarValidation.ValidateInteger("", "3.0", 2, 20, out count));
            Assert.NotNull(RebarValidation.ValidateInteger("", "3.5", 2, 20, out count));
        }
    }
}
