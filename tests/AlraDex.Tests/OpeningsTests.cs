using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core;
using AlraDex.Openings;
using AlraDex.Openings.Commands;
using AlraDex.Openings.Models;
using AlraDex.Openings.Services;
using AlraDex.Openings.ViewModels;
using App.Model;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>
    /// Part 017, «Задание на отверстия»: its jobs through its services on the Revit stand-in (the windows' view
    /// models need WPF, missing here), then the rules they rest on.
    /// </summary>
    [Collection("profile")]
    public class OpeningsTests
    {
        private static readonly Category Walls = new Category(BuiltInCategory.OST_Walls, "Стены");
        private static readonly Category Floors = new Category(BuiltInCategory.OST_Floors, "Перекрытия");
        private static readonly Category Pipes = new Category(BuiltInCategory.OST_PipeCurves, "Трубы");
        private static readonly Category Ducts = new Category(BuiltInCategory.OST_DuctCurves, "Воздуховоды");
        private static readonly Category Generic = new Category(BuiltInCategory.OST_GenericModel, "Обобщённые модели");

        private static double Mm(double mm) => mm / 304.8;

        /// <summary>Runs the work in a Revit turn of the work queue, as the windows' buttons do.</summary>
        private static T InRevit<T>(Document doc, Func<T> work) =>
            RevitTurn.Run(new UIApplication(doc), "openings", work);

        private static T Structure<T>(Document doc, T element, XYZ min, XYZ max) where T : Element
        {
            element.Geometry = new GeometryElement(new GeometryObject[] { new Solid(1, new[] { min, max }) });
            return doc.Add(element);
        }

        private static Wall Wall(Document doc) => Structure(doc, new Wall { Name = "Стена 300", Category = Walls }, new XYZ(10, -5, 0), new XYZ(11, 5, 10));

        private static Pipe Pipe(Document doc, XYZ from, XYZ to, double diameterMm) =>
            doc.Add(new Pipe { Name = "Труба", Category = Pipes, Location = new LocationCurve(Line.CreateBound(from, to)), Diameter = Mm(diameterMm) });

        /// <summary>A cube family type with the parameters the placer writes.</summary>
        private static FamilySymbol Symbol(Document doc, bool round)
        {
            var symbol = new FamilySymbol { Name = round ? "Круглый" : "Прямоугольный", Category = Generic, Family = doc.Add(new Family { Name = "Кубик" }) };
            foreach (string text in new[] { ParameterNames.Key, ParameterNames.Status, ParameterNames.SectionFrom, ParameterNames.Author }) symbol.SetParameter(text, string.Empty);
            foreach (string size in round ? new[] { ParameterNames.Diameter, ParameterNames.Depth } : new[] { ParameterNames.Width, ParameterNames.Height, ParameterNames.Depth }) symbol.SetParameter(size, 0.0);
            symbol.SetParameter(ParameterNames.Cut, 0);
            return doc.Add(symbol);
        }

        /// <summary>A placed cube as Revit would hold it: key, status, its model box.</summary>
        private static FamilyInstance Cube(Document doc, FamilySymbol symbol, string key, XYZ min, XYZ max, string status = ParameterNames.StatusNew)
        {
            var cube = new FamilyInstance { Category = Generic, TypeId = symbol.Id, Location = new LocationPoint((min + max) / 2), BoundingBox = new BoundingBoxXYZ { Min = min, Max = max } };
            cube.SetParameter(ParameterNames.Key, key);
            cube.SetParameter(ParameterNames.Status, status);
            foreach (string size in new[] { ParameterNames.Width, ParameterNames.Height, ParameterNames.Depth }) cube.SetParameter(size, 0.0);
            cube.SetParameter(ParameterNames.Cut, 0);
            symbol.Activate();
            return doc.Add(cube);
        }

        /// <summary>The services model: a Ø100 pipe through a wall, a 300×200 duct up through a floor of a raised link.</summary>
        private sealed class Model
        {
            public readonly Document Doc = new Document("ОВ");
            public readonly Document Link = new Document("КР");
            public readonly Wall Wall;
            public readonly Floor Floor;
            public readonly Pipe Pipe;
            public readonly Duct Duct;
            public readonly RevitLinkInstance Instance;

            public Model()
            {
                Wall = Wall(Doc);
                Pipe = Pipe(Doc, new XYZ(0, 0, 5), new XYZ(20, 0, 5), 100);
                Duct = Doc.Add(new Duct { Name = "Воздуховод", Category = Ducts, Location = new LocationCurve(Line.CreateBound(new XYZ(30, 0, 0), new XYZ(30, 0, 20))), Width = Mm(300), Height = Mm(200) });
                Floor = Structure(Link, new Floor { Name = "Плита 300", Category = Floors }, new XYZ(25, -5, 9), new XYZ(35, 5, 10));
                Instance = Doc.Add(new RevitLinkInstance(Link, Transform.CreateTranslation(new XYZ(0, 0, 2))));
            }

            public List<OpeningCandidate> Find(OpeningSettings settings = null) => IntersectionFinder.Find(Doc, settings ?? new OpeningSettings());
        }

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

        [Fact]
        public void FindsRouteCrossingsWithStructuresHereAndInLinksSizedWithClearance()
        {
            var model = new Model();

            List<OpeningCandidate> found = model.Find();

            Assert.Equal(2, found.Count);
            OpeningCandidate pipe = found.Single(c => c.MepId == model.Pipe.Id);
            Assert.Equal(ProfileShape.Round, pipe.Shape);
            Assert.Equal(Mm(200), pipe.Diameter, 9);
            Assert.Equal(1.0, pipe.Depth, 9);
            Assert.True(pipe.Center.IsAlmostEqualTo(new XYZ(10.5, 0, 5)));
            Assert.Equal(model.Pipe.UniqueId + "|" + model.Wall.UniqueId + "|0", pipe.Key);
            Assert.False(pipe.HostInLink);
            OpeningCandidate duct = found.Single(c => c.MepId == model.Duct.Id);
            Assert.Equal(ProfileShape.Rectangular, duct.Shape);
            Assert.Equal(Mm(400), duct.Width, 9);
            Assert.Equal(Mm(300), duct.Height, 9);
            Assert.True(duct.HostInLink);
            Assert.Equal(model.Instance.Id, duct.LinkId);
            Assert.True(duct.Center.IsAlmostEqualTo(new XYZ(30, 0, 11.5)));
            Assert.Contains("(связь)", duct.HostName);
        }

        [Fact]
        public void WithSolidsOnRoutesAndOnItsCubesTheSearchGivesOneRowPerCrossingWithAStructure()
        {
            var model = new Model();
            GeometryElement Box(XYZ min, XYZ max) => new GeometryElement(new GeometryObject[] { new Solid(1, new[] { min, max }) });
            // As in Revit, routes carry their solids: a tray meets the pipe on its way through a column.
            model.Pipe.Geometry = Box(new XYZ(0, -0.2, 4.8), new XYZ(20, 0.2, 5.2));
            model.Duct.Geometry = Box(new XYZ(29.5, -0.3, 0), new XYZ(30.5, 0.3, 20));
            Element tray = Structure(model.Doc, new Element { Name = "Лоток", Category = new Category(BuiltInCategory.OST_CableTray, "Кабельные лотки"),
                Location = new LocationCurve(Line.CreateBound(new XYZ(5, -5, 5), new XYZ(5, 5, 5))) }, new XYZ(4.8, -5, 4.9), new XYZ(5.2, 5, 5.1));
            Element column = Structure(model.Doc, new Element { Name = "Колонна", Category = new Category(BuiltInCategory.OST_StructuralColumns, "Несущие колонны") }, new XYZ(4.5, 3, 0), new XYZ(5.5, 4, 10));
            Element block = Structure(model.Doc, new Element { Name = "Блок", Category = Generic }, new XYZ(15, -1, 0), new XYZ(16, 1, 10));
            var crossings = new[] { (model.Pipe.Id, model.Wall.Id), (model.Pipe.Id, block.Id), (model.Duct.Id, model.Floor.Id), (tray.Id, column.Id) }.OrderBy(p => p.ToString());

            Assert.Equal(crossings, model.Find().Select(c => (c.MepId, c.HostId)).OrderBy(p => p.ToString()));

            // Placed, each cube holds its solid across its route; the next search sees no structure in it.
            InRevit(model.Doc, () => OpeningPlacer.Place(model.Doc, model.Find(), Symbol(model.Doc, false), Symbol(model.Doc, true), new OpeningSettings()));
            foreach (FamilyInstance cube in OpeningPlacer.ExistingTasks(model.Doc).Values)
            {
                XYZ at = ((LocationPoint)cube.Location).Point;
                cube.Geometry = Box(at - new XYZ(0.4, 0.4, 0.4), at + new XYZ(0.4, 0.4, 0.4));
            }
            List<OpeningCandidate> again = model.Find();
            OpeningPlacer.MarkExisting(OpeningPlacer.ExistingTasks(model.Doc), again);
            Assert.Equal(crossings, again.Select(c => (c.MepId, c.HostId)).OrderBy(p => p.ToString()));
            Assert.All(again, c => Assert.True(c.HasTask));
        }

        [Fact]
        public void PlacesTasksForCrossingsThenSkipsApprovedRewritesStaleAndRemovesOrphans()
        {
            var model = new Model();
            FamilySymbol rect = Symbol(model.Doc, false), round = Symbol(model.Doc, true);
            List<OpeningCandidate> found = model.Find();

            Imaging.SyncReport placed = InRevit(model.Doc, () => OpeningPlacer.Place(model.Doc, found, rect, round, new OpeningSettings { Section = "ОВ", Author = "Инженер" }));

            Assert.Equal(2, placed.Created);
            Assert.Empty(placed.Failures);
            Dictionary<string, FamilyInstance> tasks = OpeningPlacer.ExistingTasks(model.Doc);
            FamilyInstance pipeCube = tasks[found.Single(c => c.MepId == model.Pipe.Id).Key];
            Assert.Equal(round.Id, pipeCube.TypeId);
            Assert.Equal(Mm(200), pipeCube.LookupParameter(ParameterNames.Diameter).AsDouble(), 9);
            Assert.Equal(ParameterNames.StatusNew, pipeCube.LookupParameter(ParameterNames.Status).AsString());
            Assert.Equal("ОВ", pipeCube.LookupParameter(ParameterNames.SectionFrom).AsString());
            FamilyInstance ductCube = tasks[found.Single(c => c.MepId == model.Duct.Id).Key];
            // Up through a floor: the floor's thickness is the height, the duct's height the depth.
            Assert.Equal(1.0, ductCube.LookupParameter(ParameterNames.Height).AsDouble(), 9);
            Assert.Equal(Mm(300), ductCube.LookupParameter(ParameterNames.Depth).AsDouble(), 9);

            // Searched again: both have tasks; the pipe's is approved, the duct's grows with a larger clearance.
            pipeCube.LookupParameter(ParameterNames.Status).Set(ParameterNames.StatusApproved);
            found = model.Find(new OpeningSettings { ClearanceMm = 100 });
            OpeningPlacer.MarkExisting(OpeningPlacer.ExistingTasks(model.Doc), found);
            Assert.All(found, c => Assert.True(c.HasTask && c.Stale));
            Imaging.SyncReport again = InRevit(model.Doc, () => OpeningPlacer.Place(model.Doc, found, rect, round, new OpeningSettings()));
            Assert.Equal((0, 1, 1), (again.Created, again.Updated, again.Skipped));
            Assert.Equal(Mm(500), OpeningPlacer.ExistingTasks(model.Doc)[found.Single(c => c.MepId == model.Duct.Id).Key].LookupParameter(ParameterNames.Width).AsDouble(), 9);

            // The duct is gone: its cube is an orphan, the approved pipe cube is not.
            using (var t = new Transaction(model.Doc, "удалить")) { t.Start(); model.Doc.Delete(model.Duct.Id); t.Commit(); }
            found = model.Find();
            List<FamilyInstance> orphans = OpeningPlacer.Orphans(model.Doc, found);
            Assert.Single(orphans);
            Assert.Equal(1, InRevit(model.Doc, () => OpeningPlacer.Remove(model.Doc, orphans)).Created);
            Assert.Equal(new[] { pipeCube.Id }, OpeningPlacer.ExistingTasks(model.Doc).Values.Select(c => c.Id));
        }

        [Fact]
        public void MergesNeighbouringCubesOfOneStructureLeavingApprovedOnesAndOthers()
        {
            var doc = new Document("ОВ");
            FamilySymbol rect = Symbol(doc, false);
            FamilyInstance a = Cube(doc, rect, "p1|W1|0", new XYZ(0, 0, 0), new XYZ(1, 1, 1));
            FamilyInstance b = Cube(doc, rect, "p2|W1|0", new XYZ(1 + Mm(50), 0, 0), new XYZ(2, 1, 1));
            FamilyInstance far = Cube(doc, rect, "p3|W1|0", new XYZ(5, 0, 0), new XYZ(6, 1, 1));
            FamilyInstance other = Cube(doc, rect, "p4|W2|0", new XYZ(0, 0, 0), new XYZ(1, 1, 1));
            FamilyInstance approved = Cube(doc, rect, "p5|W1|0", new XYZ(-1, 0, 0), new XYZ(-Mm(10), 1, 1), ParameterNames.StatusApproved);
            List<FamilyInstance> cubes = OpeningPlacer.ExistingTasks(doc).Values.ToList();

            // The preview's count, as the merge window makes it.
            Assert.Single(MergePlan.Groups(cubes.Select(OpeningTools.MergeBoxOf), Mm(100)));
            Imaging.SyncReport merged = InRevit(doc, () => OpeningTools.Merge(doc, cubes, 100));

            Assert.Equal(1, merged.Created);
            Assert.Null(doc.GetElement(a.Id));
            Assert.Null(doc.GetElement(b.Id));
            Dictionary<string, FamilyInstance> tasks = OpeningPlacer.ExistingTasks(doc);
            FamilyInstance one = tasks["p1|W1|0;p2|W1|0"];
            Assert.Equal(2.0, one.LookupParameter(ParameterNames.Depth).AsDouble(), 9);
            Assert.True(((LocationPoint)one.Location).Point.IsAlmostEqualTo(new XYZ(1, 0.5, 0.5)));
            Assert.Equal(new[] { far.Id, other.Id, approved.Id, one.Id }, tasks.Values.Select(c => c.Id).OrderBy(id => id.Value));
        }

        /// <summary>The structural model with a wall, linking the services model moved 100 ft along X with two cubes in the wall.</summary>
        private static (Document structural, Wall wall, FamilyInstance approved) Structural()
        {
            var services = new Document("ОВ");
            var structural = new Document("КР");
            Wall wall = Wall(structural);
            FamilySymbol rect = Symbol(services, false);
            FamilyInstance approved = Cube(services, rect, "труба|" + wall.UniqueId + "|0", new XYZ(10, 0, 4), new XYZ(11, 1, 5), ParameterNames.StatusApproved);
            Cube(services, rect, "другая|" + wall.UniqueId + "|0", new XYZ(10, 2, 4), new XYZ(11, 3, 5));
            structural.Add(new RevitLinkInstance(services, Transform.CreateTranslation(new XYZ(100, 0, 0))));
            return (structural, wall, approved);
        }

        private static Result Run(IExternalCommand command, Document doc, out string message)
        {
            var uiapp = new UIApplication(doc);
            uiapp.Open(doc);
            message = null;
            return command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
        }

        [Fact]
        public void CopiesApprovedCubesIntoTheStructuralModelOnceThenCutsThem()
        {
            var (structural, wall, approved) = Structural();

            // The commands do their work, then WPF (missing here) stops their report.
            Assert.Equal(Result.Failed, Run(new CopyApprovedCommand(), structural, out string message));

            FamilyInstance copy = OpeningPlacer.ExistingTasks(structural).Values.Single();
            Assert.Equal(approved.LookupParameter(ParameterNames.Key).AsString(), copy.LookupParameter(ParameterNames.Key).AsString());
            Assert.True(((LocationPoint)copy.Location).Point.IsAlmostEqualTo(new XYZ(110.5, 0.5, 4.5)));
            Imaging.SyncReport copied = InRevit(structural, () => OpeningTools.CopyApproved(structural));
            Assert.Equal((0, 1), (copied.Created, copied.Skipped));

            Run(new CutOpeningsCommand(), structural, out message);

            Assert.Contains(wall.Id, InstanceVoidCutUtils.GetElementsBeingCut(copy));
            Assert.Equal(ParameterNames.StatusCut, copy.LookupParameter(ParameterNames.Status).AsString());
            Assert.Equal(1, copy.LookupParameter(ParameterNames.Cut).AsInteger());
            Imaging.SyncReport again = InRevit(structural, () => OpeningTools.Cut(structural));
            Assert.Equal((0, 1), (again.Created, again.Skipped));
        }

        [Fact]
        public void RouteFilterDialogKeepsTheSavedRulesAndListsAndMatchesTheRoutesTheyFind()
        {
            var records = new List<OpeningRecord> { new OpeningRecord { Kind = "Труба", Type = "Ø100", Diameter = 100 }, new OpeningRecord { Kind = "Труба", Type = "Ø20", Diameter = 20 }, new OpeningRecord { Kind = "Воздуховод", Width = 300 } };
            var saved = new FilterSet { Rules = { new App.Model.FilterRule { Field = ElementField.Diameter, Op = FilterOperator.Greater, Value = "50" } } };

            var dialog = new App.Relations.FilterViewModel(records, saved);

            Assert.Equal(ElementField.Diameter, dialog.Rules.Single().Field.Value);
            Assert.Equal(new[] { records[0].Line }, dialog.Found);
            Assert.Equal(new[] { true, false, false }, records.Select(dialog.Result.IsMatch));
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void RouteSizesComeFromTheCurveThenItsParametersThenItsBoxNeverBelowTheMinimum()
        {
            var doc = new Document("ОВ");
            Wall(doc);
            Pipe(doc, new XYZ(0, 1, 5), new XYZ(20, 1, 5), 10);
            Element byParameters = doc.Add(new Element { Name = "Лоток", Category = new Category(BuiltInCategory.OST_CableTray, "Кабельные лотки"), Location = new LocationCurve(Line.CreateBound(new XYZ(0, 2, 5), new XYZ(20, 2, 5))) });
            byParameters.SetParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, Mm(200));
            byParameters.SetParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, Mm(100));
            byParameters.SetParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, Mm(999));
            doc.Add(new Element { Name = "Короб", Category = new Category(BuiltInCategory.OST_Conduit, "Короба"), Location = new LocationCurve(Line.CreateBound(new XYZ(0, 3, 5), new XYZ(20, 3, 5))),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 3, 5), Max = new XYZ(Mm(300), 3, 5 + Mm(150)) } });

            List<OpeningCandidate> found = IntersectionFinder.Find(doc, new OpeningSettings { ClearanceMm = 20, MinSizeMm = 100, RoundForRound = false });

            // A 10 mm pipe with 2×20 mm is 50 mm, raised to the 100 mm minimum; round routes give squares here.
            OpeningCandidate pipe = found.Single(c => c.Center.Y == 1);
            Assert.Equal(ProfileShape.Rectangular, pipe.Shape);
            Assert.Equal(Mm(100), pipe.Width, 9);
            Assert.Equal(Mm(100), pipe.Height, 9);
            OpeningCandidate tray = found.Single(c => c.Center.Y == 2);
            Assert.Equal(Mm(240), tray.Width, 9);
            Assert.Equal(Mm(140), tray.Height, 9);
            OpeningCandidate conduit = found.Single(c => c.Center.Y == 3);
            Assert.Equal(Mm(340), conduit.Width, 9);
            Assert.Equal(Mm(190), conduit.Height, 9);
        }

        [Fact]
        public void SearchReachFollowsTheSettingsSkipsUnloadedLinksAndReadsNestedSolids()
        {
            var model = new Model();
            model.Doc.Add(new RevitLinkInstance(null));
            Element column = new Element { Name = "Колонна", Category = new Category(BuiltInCategory.OST_StructuralColumns, "Несущие колонны") };
            column.Geometry = new GeometryElement(new GeometryObject[] { new GeometryInstance(new GeometryElement(new GeometryObject[] { new Solid(1, new[] { new XYZ(4, -1, 0), new XYZ(5, 1, 10) }) })) });
            model.Doc.Add(column);

            Assert.Equal(new[] { model.Wall.Id, column.Id }, model.Find(new OpeningSettings { SearchInLinks = false }).Select(c => c.HostId).OrderBy(id => id.Value));
            Assert.Equal(new[] { model.Floor.Id }, model.Find(new OpeningSettings { SearchInHost = false }).Select(c => c.HostId));
            Assert.Empty(model.Find(new OpeningSettings { SearchInHost = false, SearchInLinks = false }));
        }

        [Fact]
        public void CubesAreStaleBeyondOneMillimetreOrFiveAndMergedOnesNeverAreNorOrphansWhileOneKeyLives()
        {
            var doc = new Document("ОВ");
            FamilySymbol rect = Symbol(doc, false);
            FamilyInstance cube = Cube(doc, rect, "k1", new XYZ(0, 0, 0), new XYZ(1, 1, 1));
            cube.SetParameter(ParameterNames.Width, 1.0);
            cube.SetParameter(ParameterNames.Height, 1.0);
            cube.SetParameter(ParameterNames.Depth, 1.0);
            FamilyInstance joined = Cube(doc, rect, "k2;k3", new XYZ(5, 0, 0), new XYZ(6, 1, 1));
            Func<double, XYZ, OpeningCandidate> candidate = (width, center) => new OpeningCandidate { Key = "k1", Width = width, Height = 1, Depth = 1, Center = center, Direction = XYZ.BasisX };
            var within = candidate(1 + Mm(0.9), new XYZ(0.5, 0.5, 0.5 + Mm(4.9)));
            var wider = candidate(1 + Mm(1.1), new XYZ(0.5, 0.5, 0.5));
            var moved = candidate(1, new XYZ(0.5, 0.5, 0.5 + Mm(5.1)));
            var merged = new OpeningCandidate { Key = "k3", Width = 9, Center = XYZ.Zero, Direction = XYZ.BasisX };
            Dictionary<string, FamilyInstance> tasks = OpeningPlacer.ExistingTasks(doc);

            OpeningPlacer.MarkExisting(tasks, new[] { within, wider, moved, merged });

            Assert.Equal(new[] { false, true, true, false }, new[] { within, wider, moved, merged }.Select(c => c.Stale));
            Assert.True(merged.HasTask && merged.Merged);
            Assert.Equal(new[] { cube.Id }, OpeningPlacer.Orphans(tasks, new[] { merged }).Select(c => c.Id));
            // Placing again leaves a merged cube as it is.
            Assert.Equal(1, InRevit(doc, () => OpeningPlacer.Place(doc, new[] { merged }, rect, null, new OpeningSettings())).Unchanged);
            Assert.NotNull(doc.GetElement(joined.Id));
        }

        [Fact]
        public void OneFamilyServesBothShapesAndARefusedCommitLeavesNothingCounted()
        {
            var model = new Model();
            FamilySymbol rect = Symbol(model.Doc, false), round = Symbol(model.Doc, true);
            List<OpeningCandidate> found = model.Find();

            InRevit(model.Doc, () => OpeningPlacer.Place(model.Doc, found, rect, null, new OpeningSettings()));
            FamilyInstance square = OpeningPlacer.ExistingTasks(model.Doc)[found.Single(c => c.MepId == model.Pipe.Id).Key];
            Assert.Equal(rect.Id, square.TypeId);
            Assert.Equal(Mm(200), square.LookupParameter(ParameterNames.Width).AsDouble(), 9);
            Assert.Equal(Mm(200), square.LookupParameter(ParameterNames.Height).AsDouble(), 9);

            var other = new Model();
            FamilySymbol onlyRound = Symbol(other.Doc, true);
            found = other.Find();
            InRevit(other.Doc, () => OpeningPlacer.Place(other.Doc, found, null, onlyRound, new OpeningSettings()));
            Assert.Equal(Mm(400), OpeningPlacer.ExistingTasks(other.Doc)[found.Single(c => c.MepId == other.Duct.Id).Key].LookupParameter(ParameterNames.Diameter).AsDouble(), 9);

            var refused = new Model();
            FamilySymbol symbol = Symbol(refused.Doc, false);
            refused.Doc.PostFailure("Экземпляры пересекаются", FailureSeverity.Error, false);
            Imaging.SyncReport result = InRevit(refused.Doc, () => OpeningPlacer.Place(refused.Doc, refused.Find(), symbol, null, new OpeningSettings()));
            Assert.Equal(0, result.Created);
            Assert.Single(result.Failures);
            Assert.Empty(OpeningPlacer.ExistingTasks(refused.Doc));
        }

        [Fact]
        public void MergeGroupsChainWithinOneStructureAndNeedsARectangularCube()
        {
            Func<double, string, MergeBox> box = (x, host) => new MergeBox { MinX = x, MaxX = x + 1, MaxY = 1, MaxZ = 1, Host = host };
            // 0–1 and 2–3 are apart by 1 ft, but 1.1–2.1 bridges them; a box with no host or approved never joins.
            var boxes = new[] { box(0, "W"), box(2, "W"), box(1.1, "W"), box(1.05, null), box(0.5, "V"), box(3.05, "W") };
            boxes[5].Approved = true;
            for (int i = 0; i < boxes.Length; i++) boxes[i].Index = i;
            Assert.Equal(new[] { 0, 2, 1 }, MergePlan.Groups(boxes, Mm(50)).Single());
            Assert.Empty(MergePlan.Groups(boxes.Take(2), 0));

            var doc = new Document("ОВ");
            FamilySymbol round = Symbol(doc, true);
            var cubes = new List<FamilyInstance> { Cube(doc, round, "a|W|0", XYZ.Zero, new XYZ(1, 1, 1)), Cube(doc, round, "b|W|0", new XYZ(1, 0, 0), new XYZ(2, 1, 1)), Cube(doc, round, "c", new XYZ(1, 0, 0), new XYZ(2, 1, 1)) };
            Assert.Null(OpeningTools.MergeBoxOf(cubes[2], 2).Host);
            Imaging.SyncReport result = InRevit(doc, () => OpeningTools.Merge(doc, cubes, 0));
            Assert.Equal(0, result.Created);
            Assert.Contains("прямоугольного", result.Failures.Single());
            Assert.All(cubes, c => Assert.NotNull(doc.GetElement(c.Id)));
        }

        [Fact]
        public void CuttingNeedsTheStructureHereAndOneThatACubeCanCut()
        {
            var doc = new Document("КР");
            FamilySymbol rect = Symbol(doc, false);
            Element beam = doc.Add(new Element { Name = "Балка", Category = Generic });
            Cube(doc, rect, "a|КР-999|0", XYZ.Zero, new XYZ(1, 1, 1), ParameterNames.StatusApproved);
            Cube(doc, rect, "b|" + beam.UniqueId + "|0", XYZ.Zero, new XYZ(1, 1, 1), ParameterNames.StatusApproved);
            Cube(doc, rect, "c|" + beam.UniqueId + "|0", XYZ.Zero, new XYZ(1, 1, 1));

            Imaging.SyncReport result = InRevit(doc, () => OpeningTools.Cut(doc));

            Assert.Equal((0, 0), (result.Created, result.Skipped));
            Assert.Equal(2, result.Failures.Count);
            Assert.Contains("«Балка» не режется", result.Failures[1]);
        }

        [Fact]
        public void MergeGapIsReadWithEitherDecimalMarkAndTheHandleSnapsToFiveMillimetres()
        {
            Assert.Equal(12.5, MergeScheme.ParseGap(" 12,5 "));
            Assert.Null(MergeScheme.ParseGap("-1"));
            Assert.Null(MergeScheme.ParseGap("NaN"));
            Assert.Null(MergeScheme.ParseGap("10001"));
            Assert.Equal(60, MergeScheme.GapAt(55));
            Assert.Equal(240, MergeScheme.GapAt(500));
            Assert.Equal(0, MergeScheme.GapAt(0));
        }

        [Fact]
        public void RowsKeepTheUsersTickUntilTheirStateChangesAndSayWhenTheModelDiffers()
        {
            var fresh = new OpeningCandidate { Key = "k", MepName = "Труба", HostName = "Стена" };
            var row = new CandidateRow(fresh);
            Assert.True(row.IsChecked);
            row.IsChecked = false;

            row.Update(new OpeningCandidate { Key = "k" });
            Assert.False(row.IsChecked);
            row.Update(new OpeningCandidate { Key = "k", HasTask = true });
            Assert.False(row.IsChecked);
            Assert.Equal("задание уже есть", row.StateText);
            row.Update(new OpeningCandidate { Key = "k", HasTask = true, Stale = true });
            Assert.True(row.IsChecked);

            row.MarkChanged();
            Assert.Equal("Changed", row.StateKey);
            Assert.Contains("найдите пересечения заново", row.Detail);
        }
    }
}
