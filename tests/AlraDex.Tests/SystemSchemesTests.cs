using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.SystemSchemes;
using AlraDex.SystemSchemes.Models;
using AlraDex.SystemSchemes.Services;
using AlraDex.SystemSchemes.ViewModels;
using AlraDex.SystemSchemes.Views;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 003, «Схемы систем»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class SystemSchemesTests
    {
        /// <summary>
        /// Ventilation П2 (a duct with its insulation), П10 (a duct) and empty В1; a tee in both П2 and П10; piping К1;
        /// panel ЩР1 with circuits 1 (two lamps) and 2 (a socket), circuit 7 with no panel (a lamp); a wall.
        /// Lamps and the tray carry the project parameter «Назначение» (Свет, Розетки).
        /// </summary>
        private sealed class Model
        {
            public readonly Document Doc = new Document("ОВ");
            public readonly Element Duct1, Duct2, Tee, Insulation, Pipe, Wall, Tray;
            public readonly FamilyInstance Panel, Lamp1, Lamp2, Socket, Lonely;

            public Model()
            {
                Doc.Add(new ViewFamilyType(ViewFamily.ThreeDimensional));
                Doc.Add(new ParameterElement(new Definition("Назначение")));
                foreach (string name in new[] { "П10", "В1", "П2" })
                {
                    Doc.Add(new MechanicalSystem { Name = name });
                }
                Doc.Add(new PipingSystem { Name = "К1" });
                var ducts = new Category(BuiltInCategory.OST_DuctCurves, "Воздуховоды");
                Duct1 = Add(new Duct { Category = ducts }, 0, 1, "П2");
                Duct2 = Add(new Duct { Category = ducts }, 10, 11, "П10");
                Tee = Add(new FamilyInstance { Category = new Category(BuiltInCategory.OST_DuctFitting, "Соединительные детали") }, 1, 2, "П2, П10");
                Insulation = Add(new Element { Category = new Category(BuiltInCategory.OST_DuctInsulations, "Изоляция") }, 0, 1, "П2");
                Pipe = Add(new Pipe { Category = new Category(BuiltInCategory.OST_PipeCurves, "Трубы") }, 0, 1, "К1");
                Wall = Add(new Element { Category = new Category(BuiltInCategory.OST_Walls, "Стены") }, -5, 5, null);

                var fixtures = new Category(BuiltInCategory.OST_ElectricalFixtures, "Электроприборы");
                Panel = Add(new FamilyInstance { Name = "ЩР1", Category = new Category(BuiltInCategory.OST_ElectricalEquipment, "Щиты") }, 0, 1, null);
                Lamp1 = Add(new FamilyInstance { Category = fixtures }, 2, 3, null);
                Lamp2 = Add(new FamilyInstance { Category = fixtures }, 3, 4, null);
                Socket = Add(new FamilyInstance { Category = fixtures }, 4, 5, null);
                Lonely = Add(new FamilyInstance { Category = fixtures }, 5, 6, null);
                Tray = Add(new CableTray { Category = new Category(BuiltInCategory.OST_CableTray, "Лотки") }, 0, 6, null);
                foreach (Element lit in new Element[] { Lamp1, Lamp2, Lonely, Tray })
                {
                    lit.SetParameter("Назначение", "Свет");
                }
                Socket.SetParameter("Назначение", "Розетки");
                Circuit(Panel, "1", Lamp1, Lamp2);
                Circuit(Panel, "2", Socket);
                Circuit(null, "7", Lonely);
            }

            private T Add<T>(T element, double from, double to, string system) where T : Element
            {
                element.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(from, from, from), Max = new XYZ(to, to, to) };
                if (system != null)
                {
                    element.SetParameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM, system);
                }
                return Doc.Add(element);
            }

            private void Circuit(FamilyInstance panel, string number, params Element[] on)
            {
                var circuit = Doc.Add(new ElectricalSystem { Name = "Цепь " + number, BaseEquipment = panel, CircuitNumber = number });
                foreach (Element element in on)
                {
                    circuit.Elements.Insert(element);
                }
            }
        }

        /// <summary>Runs the work as the window's commands do: in a Revit turn of the work queue.</summary>
        private static T InRevit<T>(Document doc, Func<T> work) =>
            RevitTurn.Run(new UIApplication(doc), "schemes", work);

        [Fact]
        public void The_module_puts_a_button_on_the_ribbon_that_names_its_command()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new SystemSchemesModule().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Сети").GetItems().Single();
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(SystemSchemesModule).Assembly.GetType(button.ClassName, true)));
        }

        [Fact]
        public void Lists_ventilation_and_piping_systems_with_their_elements_in_natural_order()
        {
            var model = new Model();

            List<SchemeTarget> vent = SchemeCatalog.Systems(model.Doc, SchemeKind.Ventilation);

            Assert.Equal(new[] { "П2", "П10" }, vent.Select(t => t.Name));
            Assert.Equal(new[] { model.Duct1.Id, model.Tee.Id, model.Insulation.Id }, vent[0].Ids);
            Assert.Equal(2, vent[0].Count);
            Assert.Equal(new[] { model.Duct2.Id, model.Tee.Id }, vent[1].Ids);
            Assert.True(vent[0].Rule.IsSystemName);
            Assert.Equal(new ElementId(BuiltInParameter.RBS_SYSTEM_NAME_PARAM), vent[0].Rule.ParameterId);
            Assert.Equal(new[] { model.Pipe.Id }, SchemeCatalog.Systems(model.Doc, SchemeKind.Piping).Single(t => t.Name == "К1").Ids);
        }

        [Fact]
        public void Lists_electrical_by_a_parameters_values_by_panels_and_by_circuits()
        {
            var model = new Model();

            ParameterChoice purpose = SchemeCatalog.ElectricalParameters(model.Doc).Single(p => p.Name == "Назначение");
            List<SchemeTarget> byValue = SchemeCatalog.ByParameter(model.Doc, purpose);
            List<SchemeTarget> panels = SchemeCatalog.Circuits(model.Doc, true);
            List<SchemeTarget> circuits = SchemeCatalog.Circuits(model.Doc, false);

            Assert.Equal(new[] { "Розетки", "Свет" }, byValue.Select(t => t.Name));
            Assert.Equal(new[] { model.Lamp1.Id, model.Lamp2.Id, model.Lonely.Id, model.Tray.Id }, byValue[1].Ids.OrderBy(id => id.Value));
            Assert.Equal("v:s:Свет", byValue[1].Key);
            Assert.Equal("ЩР1", panels.Single().Name);
            Assert.Equal("цепей: 2", panels.Single().Detail);
            Assert.Equal(4, panels.Single().Count);
            Assert.Equal(new[] { "без щита цепь 7", "ЩР1 цепь 1", "ЩР1 цепь 2" }, circuits.Select(t => t.Name));
            Assert.Equal(new[] { model.Panel.Id, model.Lamp1.Id, model.Lamp2.Id }, circuits[1].Ids);
        }

        [Fact]
        public void Creates_a_boxed_view_per_system_showing_only_it_and_updates_it_the_next_time()
        {
            var model = new Model();
            List<SchemeTarget> vent = SchemeCatalog.Systems(model.Doc, SchemeKind.Ventilation);

            SchemeReport first = InRevit(model.Doc, () => SchemeViewBuilder.Build(model.Doc, SchemeKind.Ventilation, vent, 304.8));

            Assert.Equal(new[] { "П2", "П10" }, first.Created);
            Assert.Empty(first.Updated);
            Assert.Empty(first.Failures);
            View3D view = ElementViewService.FindView3D(model.Doc, "П2");
            Assert.True(view.IsSectionBoxActive);
            Assert.Equal(-1, view.GetSectionBox().Min.X, 6);
            Assert.Equal(3, view.GetSectionBox().Max.Z, 6);
            Assert.All(new[] { model.Duct1, model.Tee, model.Insulation }, e => Assert.False(e.IsHidden(view)));
            Assert.All(new[] { model.Duct2, model.Pipe, model.Wall, model.Panel }, e => Assert.True(e.IsHidden(view)));

            // Duct2 joins П2: the view is updated, not doubled, and shows the duct again.
            model.Duct2.SetParameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM, "П10,П2");
            SchemeReport second = InRevit(model.Doc, () => SchemeViewBuilder.Build(model.Doc, SchemeKind.Ventilation,
                SchemeCatalog.Systems(model.Doc, SchemeKind.Ventilation), 0));

            Assert.Equal(new[] { "П2", "П10" }, second.Updated);
            Assert.Empty(second.Created);
            Assert.Equal(2, new FilteredElementCollector(model.Doc).OfClass(typeof(View3D)).GetElementCount());
            Assert.False(model.Duct2.IsHidden(view));
            Assert.Equal(11, view.GetSectionBox().Max.X, 6);
        }

        [Fact]
        public void Settings_are_saved_and_read_back_and_a_broken_file_gives_defaults()
        {
            using (new TestProfile())
            {
                new SystemSchemesSettings { Tab = 2, Mode = ElectricalMode.Circuits, ParameterName = "Назначение", MarginMm = 250 }.Save();

                SystemSchemesSettings loaded = SystemSchemesSettings.Load();
                Assert.Equal(2, loaded.Tab);
                Assert.Equal(ElectricalMode.Circuits, loaded.Mode);
                Assert.Equal("Назначение", loaded.ParameterName);
                Assert.Equal(250, loaded.MarginMm);

                File.WriteAllText(SystemSchemesSettings.FilePath, "<SystemSchemesSettings><Tab>два");
                Assert.Equal(new SystemSchemesSettings().MarginMm, SystemSchemesSettings.Load().MarginMm);
            }
        }

        [Fact]
        public void A_system_that_fails_is_reported_and_the_others_are_built()
        {
            var model = new Model();
            model.Doc.Add(new View { Name = "П10" });
            var bare = new SchemeTarget { Name = "Без габаритов" };
            bare.Ids.Add(model.Doc.Add(new Element()).Id);
            List<SchemeTarget> targets = SchemeCatalog.Systems(model.Doc, SchemeKind.Ventilation).Concat(new[] { bare }).ToList();

            SchemeReport report = InRevit(model.Doc, () => SchemeViewBuilder.Build(model.Doc, SchemeKind.Ventilation, targets, 100));

            Assert.Equal(new[] { "П2" }, report.Created);
            Assert.Equal(2, report.Failures.Count);
            Assert.StartsWith("П10: ", report.Failures[0]);
            Assert.StartsWith("Без габаритов: ", report.Failures[1]);

            var empty = new Document("Пусто");
            Assert.Single(SchemeViewBuilder.Build(empty, SchemeKind.Piping, targets, 0).Failures);
        }

        [Fact]
        public void ParamReader_reads_the_instance_then_its_type_and_blank_or_unset_values_count_as_empty()
        {
            var doc = new Document("Параметры");
            var purpose = doc.Add(new ParameterElement(new Definition("Назначение")));
            var type = doc.Add(new ElementType { Name = "Светильник" });
            type.SetParameter("Назначение", "Свет");
            type.SetParameter(BuiltInParameter.ALL_MODEL_MARK, 7);
            var blank = doc.Add(new Element { TypeId = type.Id });
            blank.SetParameter("Назначение", "  ");
            blank.SetParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, ElementId.InvalidElementId);
            var own = doc.Add(new Element { TypeId = type.Id });
            own.SetParameter("Назначение", "Розетки");
            own.SetParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, type.Id);
            own.SetParameter(BuiltInParameter.ALL_MODEL_MARK, 2.5);

            var byName = new ParamReader(doc, purpose.Id);
            var comment = new ParamReader(doc, new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS));
            var mark = new ParamReader(doc, new ElementId(BuiltInParameter.ALL_MODEL_MARK));

            Assert.Equal("Свет", byName.Read(blank).Text);
            Assert.Equal("Розетки", byName.Read(own).Display);
            Assert.Null(comment.Read(blank));
            Assert.Equal("Светильник", comment.Read(own).Display);
            Assert.Equal("e:" + type.Id, comment.Read(own).Key);
            Assert.Equal("i:7", mark.Read(blank).Key);
            Assert.Equal("d:2.5", mark.Read(own).Key);
            Assert.Null(new ParamReader(doc, type.Id).Read(own));
            Assert.Null(byName.Read(null));
        }

        [Fact]
        public void Categories_by_kind_and_coverings_that_join_a_system_without_counting()
        {
            Assert.Contains(BuiltInCategory.OST_DuctLinings, SchemeCategories.Of(SchemeKind.Ventilation));
            Assert.Contains(BuiltInCategory.OST_PipeInsulations, SchemeCategories.Of(SchemeKind.Piping));
            Assert.Contains(BuiltInCategory.OST_CableTray, SchemeCategories.Of(SchemeKind.Electrical));
            Assert.DoesNotContain(BuiltInCategory.OST_DuctCurves, SchemeCategories.Of(SchemeKind.Piping));
            Assert.True(SchemeCategories.IsCovering(BuiltInCategory.OST_DuctInsulations));
            Assert.True(SchemeCategories.IsCovering(BuiltInCategory.OST_PipeInsulations));
            Assert.False(SchemeCategories.IsCovering(BuiltInCategory.OST_DuctCurves));
            Assert.Null(SchemeCategories.Of(new Element()));
            Assert.Equal("трубопроводы", SchemeCategories.Word(SchemeKind.Piping));
        }

        [Fact]
        public void A_row_matches_a_search_in_its_name_or_detail_and_keeps_its_tick_when_updated()
        {
            int changed = 0;
            var row = new SchemeItemViewModel(new SchemeTarget { Name = "ЩР1", Detail = "цепей: 2" }, () => changed++);

            Assert.True(row.Matches("  "));
            Assert.True(row.Matches(" щр "));
            Assert.True(row.Matches("ЦЕПЕЙ"));
            Assert.False(row.Matches("П1"));
            row.SetQuietly(true);
            Assert.Equal(0, changed);
            row.IsChecked = false;
            Assert.Equal(1, changed);
            row.IsChecked = true;
            row.Update(new SchemeTarget { Name = "ЩР1", Detail = "цепей: 3" });
            Assert.True(row.IsChecked);
            Assert.Equal("цепей: 3", row.Detail);
        }

        /// <summary>Only Gap runs here: MarginAt and Grip go through WPF's Point, which needs WindowsBase.</summary>
        [Fact]
        public void The_frame_gap_grows_with_the_root_of_the_margin_up_to_its_limit()
        {
            Assert.Equal(10, SystemSchemeLayout.Gap(375), 9);
            Assert.Equal(0, SystemSchemeLayout.Gap(-5));
            Assert.Equal(0, SystemSchemeLayout.Gap(double.NaN));
            Assert.Equal(SystemSchemeLayout.MaxGap, SystemSchemeLayout.Gap(4000));
        }
    }
}
