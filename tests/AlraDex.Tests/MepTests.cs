using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.Watch;
using AlraDex.Mep;
using AlraDex.Mep.Commands;
using App.Layout;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Layout;
using Xunit;

namespace AlraDex.Tests
{
    // The tools edit the model, which the core allows only in a Revit turn: the work queue gives one, as the
    // window's buttons (RevitCommand) do. The queue is shared, so these run apart from the core's queue tests.
    [Collection("profile")]
    public class MepTests
    {
        private const double Ft = 1 / 304.8;

        private static XYZ P(double x, double y, double z) => new XYZ(x * Ft, y * Ft, z * Ft);

        private static T Curve<T>(Document doc, XYZ start, XYZ end) where T : MEPCurve, new()
        {
            BuiltInCategory category = typeof(T) == typeof(Pipe) ? BuiltInCategory.OST_PipeCurves
                : typeof(T) == typeof(Duct) ? BuiltInCategory.OST_DuctCurves : BuiltInCategory.OST_CableTray;
            return doc.Add(new T { Category = new Category(category, category.ToString()), Location = new LocationCurve(Line.CreateBound(start, end)) });
        }

        /// <summary>A fitting with an end connector at each point, facing away from the other.</summary>
        private static FamilyInstance Fitting(Document doc, XYZ a, XYZ b)
        {
            var fitting = doc.Add(new FamilyInstance { Category = new Category(BuiltInCategory.OST_PipeFitting, "Соединительные детали"), Location = new LocationPoint(a) });
            fitting.MEPModel = new MEPModel(new Connector(fitting, a, a - b), new Connector(fitting, b, b - a));
            return fitting;
        }

        private static Connector End(MEPCurve curve, int index) => curve.ConnectorManager.Connectors.ElementAt(index);

        private static Connector End(FamilyInstance instance, int index) => instance.MEPModel.ConnectorManager.Connectors.ElementAt(index);

        private static UIDocument Picked(Document doc, params Element[] elements)
        {
            UIDocument uidoc = new UIApplication(doc).ActiveUIDocument;
            uidoc.Selection.SetElementIds(elements.Select(e => e.Id).ToList());
            return uidoc;
        }

        private static OperationResult Turn(Document doc, Func<OperationResult> run) =>
            RevitTurn.Run(new UIApplication(doc), "сети", run);

        private static Line LineOf(Element element) => (Line)((LocationCurve)element.Location).Curve;

        [Fact]
        public void The_module_is_found_at_start_and_its_buttons_name_the_three_commands()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            AlraDexApplication.Modules().OfType<MepModule>().Single().Register(app, "AlraDex");

            var buttons = app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Сети").GetItems().Cast<PushButton>().ToList();
            Assert.Equal(new[] { "MepAlign", "MepSplit", "MepRotate" }, buttons.Select(b => b.Name));
            Assert.All(buttons, b => Assert.True(typeof(MepCommandBase).IsAssignableFrom(typeof(MepModule).Assembly.GetType(b.ClassName, true))));
        }

        // Job 1: level curves go to the elevation above the base point; a sloped one is skipped.
        [Fact]
        public void Align_puts_level_curves_at_the_elevation_above_the_base_point_and_skips_sloped()
        {
            var doc = new Document("ОВ");
            doc.Add(new BasePoint { Position = P(0, 0, 1000) });
            var pipe = Curve<Pipe>(doc, P(0, 0, 3000), P(5000, 0, 3000));
            var duct = Curve<Duct>(doc, P(0, 1000, 2000), P(0, 4000, 2000));
            var sloped = Curve<Pipe>(doc, P(0, 2000, 3000), P(5000, 2000, 3500));
            List<MEPCurve> curves = MepCurveUtils.GetSelectedMepCurves(Picked(doc, pipe, duct, sloped));

            OperationResult result = Turn(doc, () => MepCurveUtils.Align(doc, curves, 2500));

            Assert.Equal(2, result.Done);
            Assert.Equal(new Dictionary<string, int> { ["наклонные"] = 1 }, result.SkipReasons);
            Assert.Equal(2500, MepCurveUtils.GetMidElevationMm(pipe).Value, 6);
            Assert.Equal(3500 * Ft, LineOf(duct).GetEndPoint(1).Z, 9);
            Assert.Equal(3500 * Ft, LineOf(sloped).GetEndPoint(1).Z, 9);
        }

        // Job 2: full pieces from the start, the last shorter, a union at each cut, the far end still joined.
        [Fact]
        public void Split_cuts_a_pipe_into_pieces_with_unions_at_the_cuts()
        {
            var doc = new Document("ВК");
            var pipe = Curve<Pipe>(doc, P(0, 0, 0), P(16500, 0, 0));
            var elbow = Fitting(doc, P(16500, 0, 0), P(16500, 300, 0));
            End(pipe, 1).ConnectTo(End(elbow, 0));
            List<MEPCurve> curves = MepCurveUtils.GetSelectedMepCurves(Picked(doc, pipe));

            OperationResult result = Turn(doc, () => MepCurveUtils.Split(doc, curves, 6000));

            Assert.Equal((1, 2, 0), (result.Done, result.Cuts, result.Unjoined));
            var pieces = new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>().OrderBy(p => LineOf(p).GetEndPoint(0).X).ToList();
            Assert.Equal(new[] { 6000.0, 6000, 4500 }, pieces.Select(p => Math.Round(MepCurveUtils.GetLengthMm(p).Value, 6)));
            var unions = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(f => f != elbow).ToList();
            Assert.Equal(2, unions.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.True(End(pieces[i], 1).IsConnectedTo(End(unions[i], 0)));
                Assert.True(End(pieces[i + 1], 0).IsConnectedTo(End(unions[i], 1)));
            }
            Assert.True(End(pieces[2], 1).IsConnectedTo(End(elbow, 0)));
        }

        // Job 3: a curve turns about its line, a point element about the vertical through it; others are not taken.
        [Fact]
        public void Rotate_turns_elements_about_their_own_axis()
        {
            var doc = new Document("ОВ");
            var pipe = Curve<Pipe>(doc, P(0, 0, 3000), P(5000, 0, 3000));
            var valve = doc.Add(new FamilyInstance { Category = new Category(BuiltInCategory.OST_PipeAccessory, "Арматура"), Location = new LocationPoint(P(1000, 1000, 3000)) });
            var wall = doc.Add(new Element { Category = new Category(BuiltInCategory.OST_Walls, "Стены") });
            List<Element> elements = MepCurveUtils.GetSelectedElements(Picked(doc, pipe, valve, wall), out int skipped);
            Assert.Equal((2, 1), (elements.Count, skipped));
            Assert.Equal(new[] { false, true }, elements.Select(MepCurveUtils.IsPointElement));

            OperationResult result = Turn(doc, () => MepCurveUtils.Rotate(doc, elements, 90));

            Assert.Equal(2, result.Done);
            Assert.True(valve.GetTransform().BasisX.IsAlmostEqualTo(XYZ.BasisY, 1e-9));
            Assert.True(((LocationPoint)valve.Location).Point.IsAlmostEqualTo(P(1000, 1000, 3000), 1e-9));
            Assert.True(LineOf(pipe).GetEndPoint(1).IsAlmostEqualTo(P(5000, 0, 3000), 1e-9));
        }

        [Fact]
        public void Align_skips_vertical_curves_and_those_already_at_the_elevation()
        {
            var doc = new Document("ВК");
            var riser = Curve<Pipe>(doc, P(0, 0, 0), P(0, 0, 3000));
            var placed = Curve<Pipe>(doc, P(0, 1000, 2500.05), P(3000, 1000, 2500.05));

            OperationResult result = Turn(doc, () => MepCurveUtils.Align(doc, new List<MEPCurve> { riser, placed }, 2500));

            Assert.Equal(0, result.Done);
            Assert.Equal(new[] { "вертикальные", "уже на отметке" }, result.SkipReasons.Keys);
        }

        // The axis runs through two opposed end connectors; a tee has none such and turns about the vertical.
        [Fact]
        public void A_coupling_turns_about_its_connector_axis_and_a_tee_about_the_vertical()
        {
            var doc = new Document("ВК");
            var coupling = Fitting(doc, P(0, 0, 0), P(300, 0, 0));
            var tee = doc.Add(new FamilyInstance { Category = new Category(BuiltInCategory.OST_PipeFitting, "Тройники"), Location = new LocationPoint(P(0, 1000, 0)) });
            tee.MEPModel = new MEPModel(new Connector(tee, P(-100, 1000, 0), -XYZ.BasisX), new Connector(tee, P(100, 1000, 0), XYZ.BasisX),
                new Connector(tee, P(0, 1100, 0), XYZ.BasisY));
            Assert.Equal((false, true), (MepCurveUtils.IsPointElement(coupling), MepCurveUtils.IsPointElement(tee)));

            OperationResult result = Turn(doc, () => MepCurveUtils.Rotate(doc, new List<Element> { coupling, tee }, 90));

            Assert.Equal(2, result.Done);
            Assert.True(coupling.GetTransform().BasisZ.IsAlmostEqualTo(-XYZ.BasisY, 1e-9));
            Assert.True(End(coupling, 1).Origin.IsAlmostEqualTo(P(300, 0, 0), 1e-9));
            Assert.True(tee.GetTransform().BasisZ.IsAlmostEqualTo(XYZ.BasisZ, 1e-9));
            Assert.True(End(tee, 2).Origin.IsAlmostEqualTo(P(-100, 1000, 0), 1e-9));
        }

        [Fact]
        public void Split_skips_trays_and_curves_no_longer_than_a_piece()
        {
            var doc = new Document("ЭО");
            var tray = Curve<CableTray>(doc, P(0, 0, 0), P(20000, 0, 0));
            var shortPipe = Curve<Pipe>(doc, P(0, 1000, 0), P(6003, 1000, 0));
            List<MEPCurve> curves = MepCurveUtils.GetSelectedMepCurves(Picked(doc, tray, shortPipe));

            OperationResult result = Turn(doc, () => MepCurveUtils.Split(doc, curves, 6000));

            Assert.Equal(0, result.Done);
            Assert.Equal(new[] { "лотки и короба", "не длиннее куска" }, result.SkipReasons.Keys);
            Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(MEPCurve)).Count());
        }

        // Moving a curve drags the fitting and the curve beyond it, so Align looks two rings out; a cut only
        // touches the curve's own neighbours.
        [Fact]
        public void Elements_held_by_another_user_are_refused_as_far_out_as_the_edit_reaches()
        {
            var doc = new Document("ОВ") { IsWorkshared = true };
            var held = Curve<Pipe>(doc, P(0, -1000, 0), P(9000, -1000, 0));
            var pipe = Curve<Pipe>(doc, P(0, 0, 0), P(9000, 0, 0));
            var tee = Fitting(doc, P(9000, 0, 0), P(9300, 0, 0));
            var beyond = Curve<Pipe>(doc, P(9300, 0, 0), P(12000, 0, 0));
            End(pipe, 1).ConnectTo(End(tee, 0));
            End(tee, 1).ConnectTo(End(beyond, 0));
            WorksharingUtils.TakeAsOtherUser(doc, held.Id, "Иванов");
            WorksharingUtils.TakeAsOtherUser(doc, beyond.Id, "Петрова");

            OperationResult align = Turn(doc, () => MepCurveUtils.Align(doc, new List<MEPCurve> { held, pipe }, 500));
            Assert.Equal((0, 2, 2), (align.Done, align.Skipped, align.BusyLines.Count));
            Assert.Equal(0, LineOf(pipe).GetEndPoint(0).Z, 9);

            OperationResult split = Turn(doc, () => MepCurveUtils.Split(doc, new List<MEPCurve> { held, pipe }, 6000));
            Assert.Equal((1, 1), (split.Done, split.BusyLines.Count));
            Assert.Equal(9000 * Ft, LineOf(held).Length, 9);
        }

        [Fact]
        public void Curve_measures_are_read_from_the_straight_axis_against_the_base_point()
        {
            var doc = new Document("ВК");
            doc.Add(new BasePoint { Position = P(0, 0, -500) });
            doc.Add(new BasePoint { Position = P(0, 0, 9000), IsShared = true });
            var pipe = Curve<Pipe>(doc, P(0, 0, 1000), P(3000, 4000, 2000));
            var arc = doc.Add(new Pipe { Location = new LocationCurve(Arc.Create(P(0, 0, 0), P(2000, 0, 0), P(1000, 1000, 0))) });

            Assert.Equal(5099.0195, MepCurveUtils.GetLengthMm(pipe).Value, 4);
            Assert.Equal(2000, MepCurveUtils.GetMidElevationMm(pipe).Value, 6);
            Assert.Null(MepCurveUtils.GetLengthMm(arc));
            Assert.Null(MepCurveUtils.GetMidElevationMm(arc));
            Assert.False(MepCurveUtils.IsPipeOrDuct(Curve<CableTray>(doc, P(0, 0, 0), P(1, 0, 0))));
        }

        [Fact]
        public void LayoutMath_tells_slopes_axes_and_which_input_stops_the_tool()
        {
            Assert.Equal(App.Layout.SlopeKind.Level, LayoutMath.ClassifySlope(10, 10 + 0.9 * Ft, 5));
            Assert.Equal(App.Layout.SlopeKind.Sloped, LayoutMath.ClassifySlope(10, 10 + 2 * Ft, 5));
            Assert.Equal(App.Layout.SlopeKind.Vertical, LayoutMath.ClassifySlope(10, 12, 0.5 * Ft));

            var east = new Vector3D(1, 0, 0);
            Assert.True(LayoutMath.IsAligned(new Vector3D(0, 0, 0), east, new Vector3D(1, 0, 0), east.Negated()));
            Assert.False(LayoutMath.IsAligned(new Vector3D(0, 0, 0), east, new Vector3D(1, 0, 0), east));
            Assert.False(LayoutMath.IsAligned(new Vector3D(0, 0, 0), east, new Vector3D(0, 1, 0), east.Negated()));
            Assert.False(LayoutMath.IsAligned(new Vector3D(0, 0, 0), new Vector3D(0, 0, 0), new Vector3D(1, 0, 0), east));
            Assert.Equal(1, LayoutMath.Orient(new Vector3D(0, -2, 0)).Y);
            Assert.Equal(1, LayoutMath.Orient(new Vector3D(0, 0, -1)).Z);

            Assert.Null(LayoutMath.ValidationMessage(TileOperation.Split, false, true, false));
            Assert.NotNull(LayoutMath.ValidationMessage(TileOperation.Split, true, false, true));
            Assert.Null(LayoutMath.ValidationMessage(TileOperation.Rotate, false, false, true));
            Assert.NotNull(LayoutMath.ValidationMessage(TileOperation.Align, false, true, true));
        }

        [Fact]
        public void OperationResult_counts_skips_by_reason_keeps_ten_failures_and_the_busy_lines()
        {
            var result = new OperationResult { Done = 3 };
            Assert.EndsWith("3", result.Summary);
            result.Cuts = 5;
            Assert.EndsWith("5", result.Summary);

            result.CountSkip("наклонные");
            result.CountSkip("лотки и короба");
            result.CountSkip("наклонные");
            for (int i = 0; i < 12; i++) result.RecordBusy("Труба " + i);

            Assert.Equal((2, 1), (result.SkipReasons["наклонные"], result.SkipReasons["лотки и короба"]));
            Assert.Equal(15, result.Skipped);
            Assert.Equal(10, result.Failures.Count);
            Assert.Equal(12, result.BusyLines.Count);
        }

        // Job 5: a picked curve deleted by someone else leaves the set and is told once; the notice then empties.
        [Fact]
        public void A_picked_curve_deleted_in_the_model_leaves_the_set_and_is_told_once()
        {
            var doc = new Document("ОВ");
            var kept = Curve<Pipe>(doc, P(0, 0, 0), P(1000, 0, 0));
            var gone = Curve<Pipe>(doc, P(0, 1000, 0), P(1000, 1000, 0));
            var picked = new HeldElements<MEPCurve>();
            picked.Set(MepCurveUtils.GetSelectedMepCurves(Picked(doc, kept, gone)));
            GoneNotice<long> untold = ChangeMessages.CreateChangeLog();

            doc.Delete(gone.Id);
            var set = new ChangeSet();
            set.Record(ChangeOps.Done, new[] { "Удалить" }, 1, null, null, new[] { gone.Id.Value });
            HeldChange change = picked.Sync(new ModelChange(doc, set));
            untold.Gone(string.Empty, change.Deleted);

            Assert.Equal(new[] { kept }, picked.Items);
            Assert.Equal(new[] { gone.Id.Value }, change.Deleted);
            Assert.Equal(Glue.Sentences(ChangeMessages.ElevationCountMessage(1), "Выполнено"), untold.Tell("Выполнено"));
            Assert.Equal("Выполнено", untold.Tell("Выполнено"));
            Assert.Null(ChangeMessages.PieceCountMessage(0));
        }
    }
}
