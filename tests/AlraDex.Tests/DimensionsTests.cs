using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Ribbon;
using AlraDex.Dimensions;
using AlraDex.Dimensions.Commands;
using AlraDex.Dimensions.Services;
using App.GridDimensioning;
using Xunit;

namespace AlraDex.Tests
{
    [Collection("profile")]
    public class DimensionsTests
    {
        private const double Mm = 1 / 304.8;

        /// <summary>A plan at 1:100 in a model open in Revit, with the shapes the tests put on it.</summary>
        private sealed class Model
        {
            public readonly Document Doc = new Document("model");
            public readonly UIDocument UiDoc;
            public readonly ViewPlan Plan;

            public Model()
            {
                Plan = Doc.Add(new ViewPlan { Name = "План 1" });
                UiDoc = new UIApplication(Doc).ActiveUIDocument;
                UiDoc.ActiveView = Plan;
            }

            public Grid Grid(string name, double x0, double y0, double x1, double y1) =>
                Doc.Add(new Grid { Name = name, Category = new Category(BuiltInCategory.OST_Grids, "Оси"), Curve = Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)) });

            /// <summary>A straight wall along its line, its box as geometry, exterior to the given side.</summary>
            public Wall Wall(XYZ start, XYZ end, double width, XYZ exterior)
            {
                XYZ half = exterior.Normalize() * (width / 2);
                List<XYZ> corners = new[] { start - half, start + half, end - half, end + half }.ToList();
                var wall = new Wall { Category = new Category(BuiltInCategory.OST_Walls, "Стены"), Location = new LocationCurve(Line.CreateBound(start, end)), TypeId = Doc.Add(new WallType { Width = width }).Id, Orientation = exterior };
                wall.Geometry = Box(new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), 0), new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), 10));
                return Doc.Add(wall);
            }

            public FamilyInstance Instance(BuiltInCategory category, XYZ min, XYZ max, Element host = null) =>
                Doc.Add(new FamilyInstance
                {
                    Category = new Category(category, category.ToString()),
                    Geometry = Box(min, max),
                    Location = new LocationPoint((min + max) / 2),
                    DependsOn = host?.Id ?? ElementId.InvalidElementId,
                });

            /// <summary>Dimensions as a user placed them: in a transaction of their own.</summary>
            public Dimension Dimension(XYZ from, XYZ to, params Element[] elements)
            {
                using (var tx = new Transaction(Doc, "user"))
                {
                    tx.Start();
                    var references = new ReferenceArray();
                    foreach (Element element in elements) references.Append(new Reference(element));
                    Dimension dimension = Doc.Create.NewDimension(Plan, Line.CreateBound(from, to), references);
                    tx.Commit();
                    return dimension;
                }
            }

            public List<Dimension> Dimensions() => new FilteredElementCollector(Doc, Plan.Id).OfType<Dimension>().Where(d => !(d is SpotDimension)).ToList();

            public List<SpotDimension> Spots() => new FilteredElementCollector(Doc, Plan.Id).OfType<SpotDimension>().ToList();

            public Result Run(IExternalCommand command, params Element[] selected)
            {
                UiDoc.Selection.SetElementIds(selected.Select(e => e.Id).ToList());
                string message = null;
                return command.Execute(new ExternalCommandData(UiDoc.Application), ref message, new ElementSet());
            }

            /// <summary>A service call as a window makes it: in a Revit turn of the work queue.</summary>
            public T InRevit<T>(Func<T> work) =>
                RevitTurn.Run(UiDoc.Application, "dimensions", work);
        }

        /// <summary>A box between two corners, with its six faces.</summary>
        private static GeometryElement Box(XYZ min, XYZ max)
        {
            XYZ P(double x, double y, double z) => new XYZ(x, y, z);
            double x0 = min.X, y0 = min.Y, z0 = min.Z, x1 = max.X, y1 = max.Y, z1 = max.Z;
            var faces = new Face[]
            {
                new PlanarFace(-XYZ.BasisX, new[] { P(x0, y0, z0), P(x0, y1, z0), P(x0, y1, z1), P(x0, y0, z1) }),
                new PlanarFace(XYZ.BasisX, new[] { P(x1, y0, z0), P(x1, y1, z0), P(x1, y1, z1), P(x1, y0, z1) }),
                new PlanarFace(-XYZ.BasisY, new[] { P(x0, y0, z0), P(x1, y0, z0), P(x1, y0, z1), P(x0, y0, z1) }),
                new PlanarFace(XYZ.BasisY, new[] { P(x0, y1, z0), P(x1, y1, z0), P(x1, y1, z1), P(x0, y1, z1) }),
                new PlanarFace(-XYZ.BasisZ, new[] { P(x0, y0, z0), P(x1, y0, z0), P(x1, y1, z0), P(x0, y1, z0) }),
                new PlanarFace(XYZ.BasisZ, new[] { P(x0, y0, z1), P(x1, y0, z1), P(x1, y1, z1), P(x0, y1, z1) }),
            };
            return new GeometryElement(new GeometryObject[] { new Solid((x1 - x0) * (y1 - y0) * (z1 - z0), new[] { min, max }, faces) });
        }

        private static double At(Reference reference, Document doc, XYZ along) =>
            ((PlanarFace)doc.GetElement(reference).GetGeometryObjectFromReference(reference)).Origin.DotProduct(along);

        // ------------------------------ the panel ------------------------------

        [Fact]
        public void The_module_stacks_nine_buttons_and_puts_the_settings_in_the_slide_out_each_naming_its_command()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new DimensionsModule().Register(app, "AlraDex");
            RibbonHelper.FlushPendingButtons();

            RibbonPanel panel = app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Размеры");
            List<PushButton> buttons = panel.GetItems().Cast<PushButton>().ToList();
            Assert.Equal(new[] { "DimGrids", "DimWall", "DimPlan", "DimOuter", "DimMerge", "DimSplit", "DimMove", "DimSpot", "DimOpenings", "DimSettings" }, buttons.Select(b => b.Name));
            Assert.Equal(9, panel.SlideOutStart);
            Assert.All(buttons, b => Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(DimensionsModule).Assembly.GetType(b.ClassName, true))));
        }

        // ------------------------------ the jobs ------------------------------

        [Fact]
        public void Grid_chains_one_per_parallel_group_beyond_the_last_cross_grid_and_none_repeated()
        {
            using (new TestProfile())
            {
                var model = new Model();
                Grid a1 = model.Grid("1", 0, 0, 0, 30), a2 = model.Grid("2", 20, 0, 20, 30), a3 = model.Grid("3", 45, 0, 45, 30);
                model.Grid("А", -5, 0, 50, 0);
                model.Grid("Б", -5, 25, 50, 25);

                model.Run(new GridDimensionsCommand());

                List<Dimension> chains = model.Dimensions();
                Assert.Equal(2, chains.Count);
                Dimension numbered = chains.Single(d => d.References.Size == 3);
                Assert.Equal(new[] { a1.Id, a2.Id, a3.Id }, numbered.References.Select(r => r.ElementId).OrderBy(id => id.Value));
                // Above the last lettered grid by the default 10 mm of sheet at 1:100.
                Assert.Equal(25 + 1000 * Mm, numbered.Curve.GetEndPoint(0).Y, 6);
                Assert.Equal(new[] { 20.0, 25.0 }, numbered.Segments.Select(s => s.Value.Value).OrderBy(v => v));

                // Again, and with two grids selected: the whole view's chains are there already, the selection's is new.
                model.Run(new GridDimensionsCommand());
                Assert.Equal(2, model.Dimensions().Count);
                model.Run(new GridDimensionsCommand(), a1, a3);
                Assert.Equal(3, model.Dimensions().Count);
            }
        }

        [Fact]
        public void Wall_chain_runs_over_the_ends_openings_and_abutting_walls_on_the_chosen_face_and_skips_curved_walls()
        {
            var model = new Model();
            Wall wall = model.Wall(new XYZ(0, 0, 0), new XYZ(20, 0, 0), 1, -XYZ.BasisY);
            model.Instance(BuiltInCategory.OST_Doors, new XYZ(5, -0.5, 0), new XYZ(8, 0.5, 7), wall);
            model.Wall(new XYZ(12, 0.5, 0), new XYZ(12, 10, 0), 1, XYZ.BasisX);
            var curved = model.Doc.Add(new Wall { Location = new LocationCurve(Arc.Create(new XYZ(0, 5, 0), new XYZ(10, 5, 0), new XYZ(5, 8, 0))) });

            WallDimensioner2.DimensionSummary summary = model.InRevit(() =>
                WallDimensioner2.CreateDimensions(model.Doc, model.Plan, new[] { wall, curved }, WallSide.Exterior, true, 10, null, true));

            Assert.Equal((1, 1, 0), (summary.Chains, summary.Curved, summary.Duplicates));
            Dimension chain = model.Dimensions().Single();
            Assert.Equal(new[] { 0.0, 5, 8, 11.5, 12.5, 20 }, chain.References.Select(r => At(r, model.Doc, XYZ.BasisX)).OrderBy(x => x));
            // Outside the exterior face by 10 mm of sheet at 1:100.
            Assert.Equal(-(0.5 + 1000 * Mm), chain.Curve.GetEndPoint(0).Y, 6);
            Assert.NotNull(WallDimensioner2.DescribeWallIssue(curved));

            // The interior side is another chain; the exterior one is not built twice.
            summary = model.InRevit(() => WallDimensioner2.CreateDimensions(model.Doc, model.Plan, new[] { wall }, WallSide.Interior, false, 10, null, false));
            Assert.Equal(1, summary.Chains);
            Assert.Equal(0.5 + 1000 * Mm, model.Dimensions().Max(d => d.Curve.GetEndPoint(0).Y), 6);
            summary = model.InRevit(() => WallDimensioner2.CreateDimensions(model.Doc, model.Plan, new[] { wall }, WallSide.Exterior, true, 10, null, true));
            Assert.Equal((0, 1), (summary.Chains, summary.Duplicates));
        }

        [Fact]
        public void Plan_tabs_dimension_columns_to_the_grids_piles_by_their_centres_and_area_zones_by_their_boundary()
        {
            var model = new Model();
            model.Grid("1", 0, -10, 0, 30);
            model.Grid("2", 20, -10, 20, 30);
            model.Grid("А", -10, 0, 30, 0);
            model.Grid("Б", -10, 20, 30, 20);
            FamilyInstance column = model.Instance(BuiltInCategory.OST_StructuralColumns, new XYZ(9, 9, 0), new XYZ(11, 11, 10));
            var settings = new PlanDimSettings();
            settings.Columns.ToGrids = true;

            PlanDimService.Result columns = model.InRevit(() => PlanDimService.Columns(model.Doc, model.Plan, new[] { column }, settings.Columns, null));

            Assert.Equal(2, columns.Chains);
            Assert.All(model.Dimensions(), d => Assert.Equal(4, d.References.Size));
            Assert.Equal(new[] { 9.0, 2, 9 }, model.Dimensions()[0].Segments.Select(s => s.Value.Value));

            FamilyInstance pile1 = model.Instance(BuiltInCategory.OST_StructuralFoundation, new XYZ(3, 3, -5), new XYZ(4, 4, 0));
            FamilyInstance pile2 = model.Instance(BuiltInCategory.OST_StructuralFoundation, new XYZ(6, 3, -5), new XYZ(7, 4, 0));
            PlanDimService.Result piles = model.InRevit(() => PlanDimService.Piles(model.Doc, model.Plan, new[] { pile1, pile2 }, settings.Piles, null));
            Assert.True(piles.Chains > 0, piles.Summary + string.Join("; ", piles.Failures));
            Assert.Contains(model.Dimensions(), d => d.References.Any(r => r.ElementId == pile1.Id) && d.References.Any(r => r.ElementId == pile2.Id));

            var area = model.Doc.Add(new AreaReinforcement { Name = "Зона" });
            foreach (double x in new[] { 2.0, 14.0 })
            {
                area.BoundaryCurveIds.Add(model.Doc.Add(new CurveElement { GeometryCurve = Line.CreateBound(new XYZ(x, 2, 0), new XYZ(x, 8, 0)) }).Id);
            }
            foreach (double y in new[] { 2.0, 8.0 })
            {
                area.BoundaryCurveIds.Add(model.Doc.Add(new CurveElement { GeometryCurve = Line.CreateBound(new XYZ(2, y, 0), new XYZ(14, y, 0)) }).Id);
            }
            PlanDimService.Result areas = model.InRevit(() => PlanDimService.Areas(model.Doc, model.Plan, new[] { area }, settings.Areas, null));
            Assert.Equal(2, areas.Chains);
        }

        [Fact]
        public void Walls_tab_measures_across_and_along_each_wall_to_the_nearest_grids_and_floors_tab_over_the_openings_and_grids()
        {
            var model = new Model();
            Grid across = model.Grid("А", -10, 3, 30, 3), along = model.Grid("1", -2, -10, -2, 30);
            Wall wall = model.Wall(new XYZ(0, 0, 0), new XYZ(20, 0, 0), 1, -XYZ.BasisY);
            model.Instance(BuiltInCategory.OST_Doors, new XYZ(5, -0.5, 0), new XYZ(8, 0.5, 7), wall);
            var settings = new PlanDimSettings();

            PlanDimService.Result walls = model.InRevit(() => PlanDimService.Walls(model.Doc, model.Plan, new[] { wall }, settings.Walls, null));

            Assert.Equal(2, walls.Chains);
            Dimension crossChain = model.Dimensions().Single(d => d.References.Size == 3);
            Assert.Contains(crossChain.References, r => r.ElementId == across.Id);
            Dimension alongChain = model.Dimensions().Single(d => d.References.Size == 5);
            Assert.Contains(alongChain.References, r => r.ElementId == along.Id);
            // Below the wall, as the tab's default asks, by half its width and 8 mm of sheet.
            Assert.Equal(-(0.5 + 800 * Mm), alongChain.Curve.GetEndPoint(0).Y, 6);

            GeometryElement box = Box(new XYZ(30, 0, 0), new XYZ(50, 10, 0.5));
            var hole = new Solid(0, null, new PlanarFace(XYZ.BasisX, new[] { new XYZ(38, 4, 0), new XYZ(38, 6, 0), new XYZ(38, 6, 0.5) }),
                new PlanarFace(-XYZ.BasisX, new[] { new XYZ(42, 4, 0), new XYZ(42, 6, 0), new XYZ(42, 6, 0.5) }));
            var floor = model.Doc.Add(new Floor { Geometry = new GeometryElement(box.Concat(new[] { hole })) });
            model.Grid("2", 35, -10, 35, 30);

            PlanDimService.Result floors = model.InRevit(() => PlanDimService.Floors(model.Doc, model.Plan, new[] { floor }, settings.Floors, null));

            Assert.Equal(2, floors.Chains);
            Assert.Contains(model.Dimensions(), d => d.References.Count(r => r.ElementId == floor.Id) == 4 && d.References.Size == 5);
        }

        [Fact]
        public void Floor_plan_tab_leaves_out_thin_walls_and_excluded_types_and_adds_the_grid_chains()
        {
            var model = new Model();
            model.Grid("1", 0, -10, 0, 30);
            model.Grid("2", 20, -10, 20, 30);
            Wall thick = model.Wall(new XYZ(0, 0, 0), new XYZ(20, 0, 0), 1, -XYZ.BasisY);
            Wall thin = model.Wall(new XYZ(0, 10, 0), new XYZ(20, 10, 0), 0.2, XYZ.BasisY);
            Wall excluded = model.Wall(new XYZ(0, 20, 0), new XYZ(20, 20, 0), 1, XYZ.BasisY);
            excluded.TypeId = model.Doc.Add(new WallType { Name = "Перегородка" }).Id;
            var tab = new PlanDimSettings.FloorPlanTab { DimGrids = true, MinThicknessMm = 150, ExcludeTypeText = "перегородка" };

            PlanDimService.Result result = model.InRevit(() => PlanDimService.FloorPlan(model.Doc, model.Plan, new[] { thick, thin, excluded }, tab, null));

            Assert.Equal(2, result.Chains);
            Assert.Equal(2, result.Skipped);
            Assert.Single(model.Dimensions(), d => d.References.All(r => r.ElementId == thick.Id));
        }

        [Fact]
        public void Outer_chains_follow_the_profile_on_its_sides_one_per_chain()
        {
            var model = new Model();
            model.Grid("1", 0, -10, 0, 30);
            model.Grid("2", 20, -10, 20, 30);
            Wall top = model.Wall(new XYZ(0, 20, 0), new XYZ(20, 20, 0), 1, XYZ.BasisY);
            model.Instance(BuiltInCategory.OST_Windows, new XYZ(8, 19.5, 3), new XYZ(11, 20.5, 6), top);
            Wall bottom = model.Wall(new XYZ(0, 0, 0), new XYZ(20, 0, 0), 1, -XYZ.BasisY);
            OuterDimConfig profile = OuterDimConfig.Default("Профиль");
            profile.SideLeft = false;

            OuterDimService.Result result = model.InRevit(() => OuterDimService.Build(model.Doc, model.Plan, new[] { top, bottom }, profile, 100, 0, null));

            Assert.Equal(3, result.Chains);
            List<Dimension> chains = model.Dimensions().OrderBy(d => d.Curve.GetEndPoint(0).Y).ToList();
            // Walls and openings, then the grids, then the outer grids with the overall size, each 10, 8, 8 mm of sheet further out.
            Assert.Equal(new[] { 4, 2, 4 }, chains.Select(d => d.References.Size));
            Assert.Equal(new[] { 20.5 + 1000 * Mm, 20.5 + 1800 * Mm, 20.5 + 2600 * Mm }, chains.Select(d => Math.Round(d.Curve.GetEndPoint(0).Y, 6)), new ToleranceComparer());
            Assert.All(chains, d => Assert.DoesNotContain(d.References, r => r.ElementId == bottom.Id));
        }

        private sealed class ToleranceComparer : IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-5;

            public int GetHashCode(double value) => 0;
        }

        [Fact]
        public void Merge_joins_the_selected_dimensions_on_one_line_into_one_chain_and_leaves_the_others()
        {
            var model = new Model();
            Grid g1 = model.Grid("1", 0, 0, 0, 30), g2 = model.Grid("2", 10, 0, 10, 30), g3 = model.Grid("3", 25, 0, 25, 30);
            Dimension left = model.Dimension(new XYZ(0, 35, 0), new XYZ(10, 35, 0), g1, g2);
            Dimension right = model.Dimension(new XYZ(10, 35, 0), new XYZ(25, 35, 0), g2, g3);
            Dimension apart = model.Dimension(new XYZ(0, 40, 0), new XYZ(25, 40, 0), g1, g3);

            model.Run(new MergeDimensionsCommand(), left, right, apart);

            Assert.False(left.IsValidObject || right.IsValidObject);
            Dimension merged = model.Dimensions().Single(d => d != apart);
            Assert.Equal(new[] { g1.Id, g2.Id, g3.Id }, merged.References.Select(r => r.ElementId));
            Assert.Equal(0, merged.Curve.GetEndPoint(0).X, 6);
            Assert.Equal(25, merged.Curve.GetEndPoint(1).X, 6);

            // A group whose old dimensions Revit refuses to delete is put back as it was.
            Dimension kept = model.Dimension(new XYZ(0, 50, 0), new XYZ(10, 50, 0), g1, g2);
            Dimension other = model.Dimension(new XYZ(10, 50, 0), new XYZ(25, 50, 0), g2, g3);
            kept.CanBeDeleted = false;
            model.Run(new MergeDimensionsCommand(), kept, other);
            Assert.True(other.IsValidObject);
            Assert.Equal(2, model.Dimensions().Count(d => Math.Abs(d.Curve.GetEndPoint(0).Y - 50) < 1e-9));
        }

        [Fact]
        public void Split_makes_a_dimension_per_segment_with_the_segment_texts_and_removes_the_chain()
        {
            var model = new Model();
            Grid g1 = model.Grid("1", 0, 0, 0, 30), g2 = model.Grid("2", 10, 0, 10, 30), g3 = model.Grid("3", 25, 0, 25, 30);
            Dimension chain = model.Dimension(new XYZ(0, 35, 0), new XYZ(25, 35, 0), g1, g2, g3);
            chain.Segments[1].ValueOverride = "L";
            chain.Segments[1].Prefix = "~";

            model.Run(new SplitDimensionsCommand(), chain);

            Assert.False(chain.IsValidObject);
            List<Dimension> parts = model.Dimensions().OrderBy(d => d.Value).ToList();
            Assert.Equal(new double?[] { 10, 15 }, parts.Select(d => d.Value));
            Assert.Equal(("", ""), (parts[0].ValueOverride, parts[0].Prefix));
            Assert.Equal(("L", "~"), (parts[1].ValueOverride, parts[1].Prefix));
        }

        [Fact]
        public void Move_shifts_each_selected_dimension_across_itself_by_the_step_times_the_scale()
        {
            using (new TestProfile())
            {
                var model = new Model();
                Grid g1 = model.Grid("1", 0, 0, 0, 30), g2 = model.Grid("2", 10, 0, 10, 30);
                Dimension dimension = model.Dimension(new XYZ(0, 35, 0), new XYZ(10, 35, 0), g1, g2);
                model.Plan.Scale = 50;

                model.Run(new MoveDimensionsCommand(), dimension);

                // The default step, 8 mm of sheet, at 1:50.
                Assert.Equal(35 + 400 * Mm, dimension.Curve.GetEndPoint(0).Y, 6);
                Assert.Equal(0, dimension.Curve.GetEndPoint(0).X, 6);
            }
        }

        [Fact]
        public void Spots_go_on_the_top_face_of_each_selected_element_once()
        {
            using (new TestProfile())
            {
                var model = new Model();
                Element floor = model.Doc.Add(new Floor { Category = new Category(BuiltInCategory.OST_Floors, "Перекрытия"), Geometry = Box(new XYZ(0, 0, 2), new XYZ(10, 6, 2.5)) });

                model.Run(new SpotElevationsCommand(), floor);
                model.Run(new SpotElevationsCommand(), floor);

                SpotDimension spot = model.Spots().Single();
                Assert.True(new XYZ(5, 3, 2.5).IsAlmostEqualTo(spot.Origin, 1e-9));
                Assert.Equal(floor.Id, spot.References.Single().ElementId);
            }
        }

        [Fact]
        public void Opening_spots_put_a_bottom_and_a_top_mark_on_each_selected_door_or_window()
        {
            using (new TestProfile())
            {
                var model = new Model();
                Wall wall = model.Wall(new XYZ(0, 0, 0), new XYZ(20, 0, 0), 1, -XYZ.BasisY);
                FamilyInstance window = model.Instance(BuiltInCategory.OST_Windows, new XYZ(5, -0.5, 3), new XYZ(8, 0.5, 6), wall);

                model.Run(new OpeningElevationsCommand(), window, wall);

                Assert.Equal(new[] { 3.0, 6.0 }, model.Spots().Select(s => s.Origin.Z).OrderBy(z => z));
                Assert.Equal(new List<Element> { window }, SpotElevationService.Openings(model.UiDoc, out bool wholeView));
                model.UiDoc.Selection.SetElementIds(new List<ElementId>());
                Assert.Single(SpotElevationService.Openings(model.UiDoc, out wholeView));
                Assert.True(wholeView);
            }
        }

        [Fact]
        public void Settings_are_saved_and_read_back_and_an_unreadable_file_is_set_aside_for_the_defaults()
        {
            using (new TestProfile())
            {
                Assert.True(DimensionSettingsStore.Save(new DimensionSettings { GridOffsetMm = 12, MoveStepMm = -9, GridDimensionType = "Диагональ 2.5" }));
                DimensionSettings read = DimensionSettingsStore.Load();
                Assert.Equal((12.0, -9.0, "Диагональ 2.5"), (read.GridOffsetMm, read.MoveStepMm, read.GridDimensionType));

                var outer = new OuterDimSettings();
                outer.Configs.Add(OuterDimConfig.Default("А"));
                outer.Configs.Add(OuterDimConfig.Default("а "));
                Assert.True(OuterDimSettingsStore.Save(outer));
                Assert.Equal(new[] { "А", "а2" }, OuterDimSettingsStore.Load().Configs.Select(c => c.Name));

                // The name it is set aside under is stamped by a hidden format, blank here: it stays where it is.
                File.WriteAllText(PlanDimSettingsStore.FilePath, "<PlanDimSettings><oops");
                Assert.Equal(new PlanDimSettings().Walls.OffsetMm, PlanDimSettingsStore.Load().Walls.OffsetMm);
                Assert.NotNull(PlanDimSettingsStore.TakeProblem());
                Assert.Null(PlanDimSettingsStore.TakeProblem());
            }
        }

        // ------------------------------ the rules under them ------------------------------

        [Fact]
        public void Gost_checks_warn_below_ten_millimetres_of_offset_and_below_seven_of_step_either_way_but_not_at_zero()
        {
            Assert.True(DimensionSettings.OffsetBelowGost(9.9));
            Assert.False(DimensionSettings.OffsetBelowGost(10));
            Assert.True(DimensionSettings.StepBelowGost(-6.5));
            Assert.False(DimensionSettings.StepBelowGost(0));
            Assert.False(DimensionSettings.StepBelowGost(-7));
            Assert.Null(new DimensionSettings().GostWarning());
            Assert.NotNull(new DimensionSettings { GridOffsetMm = 5 }.GostWarning());
        }

        [Fact]
        public void Profile_names_are_made_unique_ignoring_case_and_spaces_and_an_empty_one_gets_the_next_free_number()
        {
            var configs = new List<OuterDimConfig> { OuterDimConfig.Default("Фасад"), OuterDimConfig.Default(" фасад "), null, OuterDimConfig.Default("Фасад2"), OuterDimConfig.Default("  ") };

            ConfigNames.EnsureUniqueNames(configs);

            Assert.Equal(new[] { "Фасад", "фасад2", null, "Фасад22", "1" }, configs.Select(c => c?.Name));
            Assert.True(ConfigNames.ContainsName(new[] { " ФАСАД" }, "фасад "));
        }

        [Fact]
        public void A_signature_matches_the_same_references_on_the_same_line_whatever_its_direction_or_ends()
        {
            var doc = new Document("model");
            Element a = doc.Add(new Grid()), b = doc.Add(new Grid());
            var ab = new ReferenceArray();
            ab.Append(new Reference(a));
            ab.Append(new Reference(b));
            var ba = new ReferenceArray();
            ba.Append(new Reference(b));
            ba.Append(new Reference(a));
            var known = new DimensionDuplicates.Set();
            known.Add(DimensionDuplicates.Of(ab, new XYZ(0, 5, 0), new XYZ(10, 5, 0)));

            Assert.True(known.Contains(DimensionDuplicates.Of(ba, new XYZ(30, 5, 0), new XYZ(-4, 5, 0))));
            Assert.False(known.Contains(DimensionDuplicates.Of(ab, new XYZ(0, 5.01, 0), new XYZ(10, 5.01, 0))));
            Assert.False(known.Contains(DimensionDuplicates.Of(ab, new XYZ(0, 5, 0), new XYZ(10, 6, 0))));
            Assert.False(known.Contains(DimensionDuplicates.Of(ab, XYZ.Zero, XYZ.Zero)));
        }

        [Fact]
        public void A_chain_keeps_the_first_of_close_stations_drops_repeated_references_and_needs_two()
        {
            var model = new Model();
            Grid g1 = model.Grid("1", 0, 0, 0, 30), g2 = model.Grid("2", 3, 0, 3, 30), g3 = model.Grid("3", 6, 0, 6, 30);
            ChainBuilder.Station S(Grid g, double at) => new ChainBuilder.Station { Reference = new Reference(g), At = at };
            var built = new List<Dimension>();
            ChainBuilder.Outcome Build(double merge, params ChainBuilder.Station[] stations) => model.InRevit(() =>
            {
                using (var tx = ApiContext.Begin(model.Doc, "test"))
                {
                    ChainBuilder.Outcome outcome = ChainBuilder.Build(model.Doc, model.Plan, stations.ToList(), new XYZ(0, 40, 0), new XYZ(6, 40, 0), null, merge, new DimensionDuplicates.Set(), built);
                    ApiContext.Commit(tx, out _);
                    return outcome;
                }
            });

            Assert.Equal(ChainBuilder.Outcome.Built, Build(5, S(g2, 3), S(g1, 0), S(g3, 6)));
            Assert.Equal(new[] { g1.Id, g3.Id }, built.Single().References.Select(r => r.ElementId));
            Assert.Equal(ChainBuilder.Outcome.Nothing, Build(0, S(g1, 0), S(g1, 2)));
        }

        [Fact]
        public void Sheet_values_parse_with_either_decimal_mark_and_are_checked_against_their_limits()
        {
            Assert.True(SheetValueValidator.TryParseSheetValue("7,5", out double comma));
            Assert.True(SheetValueValidator.TryParseSheetValue("7.5", out double dot));
            Assert.Equal((7.5, 7.5), (comma, dot));
            Assert.False(SheetValueValidator.TryParseSheetValue("семь", out _));
            Assert.Null(SheetValueValidator.ValidateSheetValue("12", "Отступ", 10, SheetValueValidator.MaxSheetMm, out double value));
            Assert.Equal(12, value);
            Assert.NotNull(SheetValueValidator.ValidateSheetValue("600", "Отступ", 10, SheetValueValidator.MaxSheetMm, out _));
            Assert.NotNull(SheetValueValidator.ValidateSheetValue("5", "Отступ", 10, SheetValueValidator.MaxSheetMm, out _));
        }
    }
}
