using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.Watch;
using AlraDex.Params;
using AlraDex.Params.Models;
using AlraDex.Params.Services;
using AlraDex.Params.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ParamsCore;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 010, «Параметры»: its jobs through ParamService on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class ParamsTests
    {
        private static readonly ForgeTypeId Length = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");

        /// <summary>A plan with walls and doors; the active view hides nothing until a test says so.</summary>
        private sealed class Model
        {
            public readonly Document Doc = new Document("АР");
            public readonly Category Walls = new Category(BuiltInCategory.OST_Walls, "Стены");
            public readonly Category Doors = new Category(BuiltInCategory.OST_Doors, "Двери");
            public readonly UIDocument UiDoc;
            public readonly View Plan;

            public Model()
            {
                Plan = Doc.Add(new View { Name = "План 1" });
                UiDoc = new UIApplication(Doc).ActiveUIDocument;
                UiDoc.ActiveView = Plan;
                Doc.GetUnits().SetFormatOptions(Length, new FormatOptions(UnitTypeId.Millimeters));
            }

            public Element Wall(double x, double y, double z = 0)
            {
                Element wall = Doc.Add(new Element { Category = Walls, Name = "Стена " + x + "," + y, Location = new LocationPoint(new XYZ(x, y, z)) });
                return wall;
            }

            public List<Element> Select(params Element[] elements)
            {
                UiDoc.Selection.SetElementIds(elements.Select(e => e.Id).ToList());
                return ParamService.Collect(UiDoc, SelectionSource.Selection, null);
            }
        }

        private static double Mm(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);

        private static void LengthOf(Element element, double mm) => element.SetParameter("Длина", Mm(mm)).Definition.DataType = Length;

        /// <summary>Runs an edit as the window's commands do (RevitCommand): in a Revit turn of the work queue.</summary>
        private static ChangeCounts InRevit(Document doc, Func<ChangeCounts> edit) =>
            RevitTurn.Run(new UIApplication(doc), "params", edit);

        [Fact]
        public void The_module_puts_a_button_per_tool_each_naming_its_command()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new ParamsModule().Register(app, "AlraDex");

            var buttons = app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Правка").GetItems().Cast<PushButton>().ToList();
            Assert.Equal(new[] { "ParamsSum", "ParamsCopy", "ParamsReplace", "ParamsNumbering" }, buttons.Select(b => b.Name));
            Assert.Equal(new[] { "SumCommand", "CopyValuesCommand", "ReplaceCommand", "NumberingCommand" },
                buttons.Select(b => typeof(ParamsModule).Assembly.GetType(b.ClassName, true)).Where(typeof(IExternalCommand).IsAssignableFrom).Select(t => t.Name));
        }

        // Job 1: sum per numeric parameter over the selection, the category on the view and in the model.
        [Fact]
        public void Sums_count_and_total_each_numeric_parameter_in_project_units_over_the_chosen_source()
        {
            var model = new Model();
            Element a = model.Wall(0, 0), b = model.Wall(10, 0), hidden = model.Wall(20, 0);
            foreach (var (wall, mm) in new[] { (a, 1500.0), (b, 2500.0), (hidden, 1000.0) })
            {
                LengthOf(wall, mm);
                wall.SetParameter("Слоёв", 2);
                wall.SetParameter("Марка", "С-1");
            }
            model.Doc.Add(new Element { Category = model.Doors, Name = "Дверь" }).SetParameter("Слоёв", 1);
            model.Plan.HideElements(new[] { hidden.Id });

            List<ParamService.SumRow> selected = ParamService.Sums(model.Doc, model.Select(a, b));
            List<ParamService.SumRow> onView = ParamService.Sums(model.Doc, ParamService.Collect(model.UiDoc, SelectionSource.CategoryOnView, model.Walls.Id));
            List<ParamService.SumRow> inModel = ParamService.Sums(model.Doc, ParamService.Collect(model.UiDoc, SelectionSource.CategoryInModel, model.Walls.Id));

            Assert.Equal(new[] { "Длина: 4000 · 2", "Слоёв: 4 · 2" }, selected.Select(r => r.Name + ": " + r.Total + " · " + r.Count));
            Assert.Equal(new[] { "Длина: 4000 · 2", "Слоёв: 4 · 2" }, onView.Select(r => r.Name + ": " + r.Total + " · " + r.Count));
            Assert.Equal(new[] { "Длина: 5000 · 3", "Слоёв: 6 · 3" }, inModel.Select(r => r.Name + ": " + r.Total + " · " + r.Count));
        }

        // Job 2: copy the checked parameters from the first element onto the others, each target's reason told.
        [Fact]
        public void Copy_writes_the_references_values_in_one_transaction_and_tells_each_refused_target_why()
        {
            var model = new Model();
            Element reference = model.Wall(0, 0), plain = model.Wall(1, 0), bare = model.Wall(2, 0), locked = model.Wall(3, 0), other = model.Wall(4, 0);
            reference.SetParameter("Марка", "С-1");
            reference.SetParameter("Комментарий", "несущая");
            plain.SetParameter("Марка", "");
            plain.SetParameter("Комментарий", "");
            bare.SetParameter("Марка", "");
            locked.SetParameter("Марка", "").IsReadOnly = true;
            locked.SetParameter("Комментарий", "");
            other.SetParameter("Марка", 7);
            other.SetParameter("Комментарий", "");
            List<Element> targets = model.Select(reference, plain, bare, locked, other);

            ChangeCounts result = InRevit(model.Doc, () => ParamService.Copy(model.Doc, targets[0], targets, new[] { "Марка", "Комментарий" }));

            Assert.Equal(5, result.Changed);
            Assert.Equal(new[] { "С-1", "несущая" }, new[] { plain.LookupParameter("Марка").AsString(), plain.LookupParameter("Комментарий").AsString() });
            Assert.Equal(new[]
            {
                "Комментарий → " + ParamService.DescribeWithId(bare) + ": у элемента нет такого параметра",
                "Марка → " + ParamService.DescribeWithId(locked) + ": параметр только для чтения",
                "Марка → " + ParamService.DescribeWithId(other) + ": у параметра другой тип значения, чем у эталона",
            }, result.Failures);
        }

        // Job 3: replace text in a text parameter; only changed rows; apply tells of elements that are gone.
        [Fact]
        public void Replace_previews_only_changed_rows_and_apply_reports_an_element_gone_since()
        {
            var model = new Model();
            Element a = model.Wall(0, 0), b = model.Wall(1, 0), c = model.Wall(2, 0);
            a.SetParameter("Марка", "Ст-1а");
            b.SetParameter("Марка", "ст-2");
            c.SetParameter("Марка", "Кл-3");
            List<Element> walls = model.Select(a, b, c);

            List<ChangeRow> rows = ParamService.ReplaceIn(ParamService.ReadValues(walls, "Марка"), "ст", "Стена", false, false, out string error);
            model.Doc.Delete(b.Id);
            ChangeCounts result = InRevit(model.Doc, () => ParamService.Apply(model.Doc, rows, "Марка"));

            Assert.Null(error);
            Assert.Equal(new[] { "Ст-1а → Стена-1а", "ст-2 → Стена-2" }, rows.Select(r => r.OldValue + " → " + r.NewValue));
            Assert.Equal(1, result.Changed);
            Assert.Equal("Стена-1а", a.LookupParameter("Марка").AsString());
            Assert.Equal(new[] { ParamService.Describe(b) + ": параметра больше нет" }, result.Failures);
        }

        // Job 4: numbering in rows of 1000 mm per floor, with prefix, suffix, start, step and digits.
        [Fact]
        public void Numbering_goes_floor_by_floor_along_rows_and_gives_an_integer_parameter_the_bare_number()
        {
            var model = new Model();
            Level upper = model.Doc.Add(new Level { Name = "Этаж 2", ProjectElevation = Mm(3000) });
            model.Doc.Add(new Level { Name = "Этаж 1", ProjectElevation = 0 });
            Element far = model.Wall(Mm(5000), Mm(300)), near = model.Wall(Mm(1000), Mm(900)), back = model.Wall(0, Mm(2500));
            Element above = model.Wall(0, 0, Mm(3200));
            above.LevelId = upper.Id;
            foreach (Element wall in new[] { far, near, back }) wall.SetParameter("Номер", "");
            above.SetParameter("Номер", 0);
            List<Element> walls = model.Select(above, back, far, near);

            List<ChangeRow> rows = ParamService.PreviewNumbering(model.Doc, walls, "Номер", "К-", "а", 5, 2, 3, ArrangeOrder.LeftToRight);
            ChangeCounts result = InRevit(model.Doc, () => ParamService.Apply(model.Doc, rows, "Номер"));

            Assert.Equal(new[] { "К-005а", "К-007а", "К-009а", "11" }, new[] { near, far, back, above }.Select(w => rows.Single(r => r.Id == w.Id).NewValue));
            Assert.Equal(new[] { near.Id, far.Id, back.Id, above.Id }, rows.Select(r => r.Id));
            Assert.True(rows.Last().IntegerTarget);
            Assert.Equal(4, result.Changed);
            Assert.Equal(11, above.LookupParameter("Номер").AsInteger());
            Assert.Equal("К-009а", back.LookupParameter("Номер").AsString());
        }

        // Job 5: deleted elements leave the set and are told; undone ones come back; a new one on the view is seen.
        [Fact]
        public void A_model_change_drops_deleted_targets_takes_back_undone_ones_and_sees_new_ones_of_the_category()
        {
            var model = new Model();
            Element a = model.Wall(0, 0), b = model.Wall(1, 0), c = model.Wall(2, 0);
            var held = new HeldElements<Element>();
            held.Set(ParamService.Collect(model.UiDoc, SelectionSource.CategoryOnView, model.Walls.Id));
            GoneNotice<long> gone = ReturnNotes.Notice();

            model.Doc.Delete(a.Id);
            var deleted = new ChangeSet();
            deleted.Record(ChangeOps.Done, new[] { "Удалить" }, 2, null, null, new[] { a.Id.Value, b.Id.Value });
            HeldChange first = held.Sync(new ModelChange(model.Doc, deleted));
            gone.Gone(string.Empty, first.Deleted);
            int left = held.Count;
            var undone = new ChangeSet();
            Element added = model.Wall(3, 0);
            undone.Record(ChangeOps.Undone, new[] { "Удалить" }, 2, new[] { b.Id.Value, added.Id.Value }, null, null);
            var change = new ModelChange(model.Doc, undone);
            HeldChange back = held.Sync(change);
            gone.Back(back.Restored);

            Assert.Equal("Удалено в модели элементов из состава: 2. Осталось: 1.", ReturnNotes.Deleted(first.Deleted.Count, left));
            Assert.Equal("Отмена вернула в состав элементов: 1. Всего: 2.", ReturnNotes.Returned(back.Restored.Count, held.Count));
            Assert.Equal(new[] { b, c }, held.Items.OrderBy(e => e.Id.Value));
            Assert.Equal(Glue.Sentences(ReturnNotes.Deleted(1), "Записано значений: 0"), gone.Tell("Записано значений: 0"));
            Assert.Equal(new[] { added.Id }, change.ChangedOf(BuiltInCategory.OST_Walls).Where(id => change.IsAdded(id) && !held.Ids.Contains(id)));
        }

        // The rules the jobs rest on.

        [Fact]
        public void Replace_makes_one_pass_honours_case_and_regex_groups_and_gives_a_bad_patterns_error()
        {
            var values = new List<ChangeRow> { new ChangeRow { OldValue = "aXa" }, new ChangeRow { OldValue = "AxA" } };

            List<ChangeRow> grown = ParamService.ReplaceIn(values, "a", "aa", true, false, out string plainError);
            List<ChangeRow> swapped = ParamService.ReplaceIn(values, "(a)x(a)", "$2-$1", false, true, out string regexError);
            List<ChangeRow> bad = ParamService.ReplaceIn(values, "(", "", false, true, out string badError);

            Assert.Equal(new[] { "aaXaa" }, grown.Select(r => r.NewValue));
            Assert.Equal(new[] { "a-a", "A-A" }, swapped.Select(r => r.NewValue));
            Assert.Null(plainError ?? regexError);
            Assert.Empty(bad);
            Assert.StartsWith("Неверное регулярное выражение: ", badError);
            Assert.Empty(ParamService.ReplaceIn(values, "", "b", false, false, out _));
        }

        [Theory]
        [InlineData(ArrangeOrder.LeftToRight, 1.0, "0 1 3 2")]
        [InlineData(ArrangeOrder.BottomToTop, 1.0, "1 0 3 2")]
        [InlineData(ArrangeOrder.ByHeight, 1.0, "2 3 1 0")]
        [InlineData(ArrangeOrder.ByName, 1.0, "3 2 0 1")]
        [InlineData(ArrangeOrder.LeftToRight, 0.0, "0 1 3 2")]
        public void The_order_walks_floors_then_rows_of_a_band_or_goes_by_height_or_name(ArrangeOrder order, double band, string expected)
        {
            var points = new List<NumberingPoint>
            {
                new NumberingPoint(1.5, 0.2, 3, 0, "Б"),
                new NumberingPoint(0.2, 1.5, 2, 0, "В"),
                new NumberingPoint(1.5, 0.1, 0, 3, "А2"),
                new NumberingPoint(0.3, 0.4, 1, 3, "А1"),
            };

            Assert.Equal(expected, string.Join(" ", NumberingOrder.Arrange(points, order, band)));
        }

        [Fact]
        public void An_element_without_a_level_falls_on_the_last_level_below_it_and_under_all_levels_on_the_lowest()
        {
            var model = new Model();
            model.Doc.Add(new Level { ProjectElevation = Mm(3000) });
            model.Doc.Add(new Level { ProjectElevation = 0 });
            Element low = model.Wall(0, 0, Mm(-500)), first = model.Wall(Mm(9000), 0, Mm(2000)), second = model.Wall(0, Mm(5000), Mm(3000));
            foreach (Element wall in new[] { low, first, second }) wall.SetParameter("Номер", "");

            List<ChangeRow> rows = ParamService.PreviewNumbering(model.Doc, new[] { second, first, low }, "Номер", "", "", 1, 1, 1, ArrangeOrder.BottomToTop);

            Assert.Equal(new[] { low.Id, first.Id, second.Id }, rows.Select(r => r.Id));
        }

        [Fact]
        public void Numbering_skips_read_only_and_non_text_targets_and_a_step_down_counts_down()
        {
            var model = new Model();
            Element a = model.Wall(0, 0), locked = model.Wall(1, 0), real = model.Wall(2, 0), b = model.Wall(3, 0);
            a.SetParameter("Номер", "");
            locked.SetParameter("Номер", "").IsReadOnly = true;
            real.SetParameter("Номер", 1.5);
            b.SetParameter("Номер", "");

            List<ChangeRow> rows = ParamService.PreviewNumbering(model.Doc, new[] { a, locked, real, b }, "Номер", "", "", 10, -3, 0, ArrangeOrder.LeftToRight);

            Assert.Equal(new[] { "10", "7" }, rows.Select(r => r.NewValue));
        }

        [Fact]
        public void Parameters_are_merged_by_name_counted_and_read_only_only_where_every_element_says_so()
        {
            var model = new Model();
            Element a = model.Wall(0, 0), b = model.Wall(1, 0);
            a.SetParameter("Марка", "1").IsReadOnly = true;
            b.SetParameter("Марка", "2");
            a.SetParameter("Площадь", 1.0).IsReadOnly = true;
            b.SetParameter("Площадь", 2.0).IsReadOnly = true;
            b.SetParameter("Этаж", 2);

            List<ParamRow> all = ParamService.Parameters(new[] { a, b });
            List<ParamRow> texts = ParamService.Parameters(new[] { a, b }, StorageType.String);

            Assert.Equal(new[] { "Марка 2 False", "Площадь 2 True", "Этаж 1 False" }, all.Select(o => o.Name + " " + o.Count + " " + o.ReadOnly));
            Assert.Equal(new[] { "Марка" }, texts.Select(o => o.Name));
        }

        [Fact]
        public void A_category_source_without_a_category_gives_nothing_and_types_are_never_collected()
        {
            var model = new Model();
            Element wall = model.Wall(0, 0);
            model.Doc.Add(new ElementType { Category = model.Walls, Name = "Тип" });

            Assert.Empty(ParamService.Collect(model.UiDoc, SelectionSource.CategoryInModel, null));
            Assert.Equal(new[] { wall }, ParamService.Collect(model.UiDoc, SelectionSource.CategoryInModel, model.Walls.Id));
            Assert.Empty(ParamService.Collect(null, SelectionSource.Selection, null));
        }

        [Fact]
        public void A_sum_without_a_measurable_spec_is_a_plain_number_and_integers_are_whole()
        {
            var model = new Model();
            Element a = model.Wall(0, 0), b = model.Wall(1, 0);
            a.SetParameter("Коэффициент", 0.1234);
            b.SetParameter("Коэффициент", 1.0);
            a.SetParameter("Шт", 3);
            b.SetParameter("Шт", 4);

            List<ParamService.SumRow> rows = ParamService.Sums(model.Doc, new[] { a, b });

            Assert.Equal(new[] { (1.123).ToString(System.Globalization.CultureInfo.CurrentCulture), "7" }, rows.Select(r => r.Total));
            Assert.Empty(ParamService.Sums(model.Doc, new Element[0]));
        }

        [Fact]
        public void A_write_that_revit_rolls_back_counts_nothing_and_says_so()
        {
            var model = new Model();
            Element a = model.Wall(0, 0), b = model.Wall(1, 0);
            a.SetParameter("Марка", "1");
            b.SetParameter("Марка", "2");
            model.Doc.PostFailure("Ошибка", FailureSeverity.Error, false, b.Id);

            ChangeCounts result = InRevit(model.Doc, () => ParamService.Copy(model.Doc, a, new[] { a, b }, new[] { "Марка" }));

            Assert.Equal(0, result.Changed);
            Assert.StartsWith("Revit отменил изменение, модель не изменена.", Assert.Single(result.Failures));
        }

        [Fact]
        public void Apply_refuses_text_for_an_integer_and_a_read_only_parameter()
        {
            var model = new Model();
            Element a = model.Wall(0, 0), b = model.Wall(1, 0);
            a.SetParameter("Номер", 1);
            b.SetParameter("Номер", "").IsReadOnly = true;
            var rows = new List<ChangeRow>
            {
                new ChangeRow { Id = a.Id, Element = "А", NewValue = "К-1" },
                new ChangeRow { Id = b.Id, Element = "Б", NewValue = "2" },
            };

            ChangeCounts result = InRevit(model.Doc, () => ParamService.Apply(model.Doc, rows, "Номер"));

            Assert.Equal(0, result.Changed);
            Assert.Equal(new[] { "А: «К-1» не целое число, а параметр целочисленный", "Б: параметр только для чтения" }, result.Failures);
        }

        [Fact]
        public void Notes_of_losses_and_returns_say_nothing_when_nothing_happened()
        {
            Assert.Null(ReturnNotes.Deleted(0, 3));
            Assert.Null(ReturnNotes.Returned(0, 3));
            Assert.Equal("Удалено в модели элементов из состава: 1.", ReturnNotes.Deleted(1));
        }
    }
}
