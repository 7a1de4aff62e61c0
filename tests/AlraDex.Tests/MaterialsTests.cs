using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core;
using AlraDex.Materials;
using AlraDex.Materials.Services;
using AlraDex.Materials.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 011, «Материалы»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class MaterialsTests
    {
        /// <summary>
        /// Бетон: layer of «Стена 200» and so of its wall, the slab's, the beam's and the column's read-only
        /// parameter (5). Кирпич: the column's finish (1). Краска: painted on the wall (1). Сталь: the walls'
        /// category (1). Стекло: their subcategory (1). Гипс: only on a type without walls (1). Запас and
        /// Вложенный: none; Revit refuses to delete Вложенный.
        /// </summary>
        private sealed class Model
        {
            public readonly Document Doc = new Document("Корпус");
            public readonly Material Concrete, Brick, Paint, Steel, Glass, Gypsum, Spare, Nested;
            public readonly HostObjAttributes WallType;
            public readonly Element Wall, Slab, Beam, Column;

            public Model()
            {
                var walls = new Category(BuiltInCategory.OST_Walls, "Стены");
                var finish = new Category(BuiltInCategory.OST_Lines, "Отделка стен") { Parent = walls };
                walls.SubCategories.Add(finish);
                Concrete = Material("Бетон", "Бетон");
                Brick = Material("Кирпич", "");
                Paint = Material("Краска", "");
                Steel = Material("Сталь", "");
                Glass = Material("Стекло", "");
                Gypsum = Material("Гипс", "");
                Spare = Material("Запас", "");
                Nested = Material("Вложенный", "");
                walls.Material = Steel;
                finish.Material = Glass;
                Nested.CanBeDeleted = false;

                WallType = Doc.Add(new HostObjAttributes { Name = "Стена 200", Category = walls });
                WallType.SetCompoundStructure(Layers(Concrete));
                Doc.Add(new HostObjAttributes { Name = "Перегородка", Category = walls }).SetCompoundStructure(Layers(Gypsum));
                Wall = Doc.Add(new Wall { Name = "Стена", Category = walls, TypeId = WallType.Id });
                Wall.PaintedMaterialIds.Add(Paint.Id);
                Slab = Doc.Add(new Floor { Name = "Плита", Category = new Category(BuiltInCategory.OST_Floors, "Перекрытия") });
                Slab.SetParameter("Материал", Concrete.Id);
                Beam = Doc.Add(new FamilyInstance { Name = "Балка", Category = new Category(BuiltInCategory.OST_StructuralFraming, "Каркас") });
                Beam.SetParameter("Материал", Concrete.Id);
                Column = Doc.Add(new FamilyInstance { Name = "Колонна", Category = new Category(BuiltInCategory.OST_Columns, "Колонны") });
                Column.SetParameter("Материал", Concrete.Id).IsReadOnly = true;
                Column.SetParameter("Отделка", Brick.Id);
            }

            private Material Material(string name, string materialClass)
            {
                return Doc.Add(new Material { Name = name, MaterialClass = materialClass });
            }

            private static CompoundStructure Layers(Material material)
            {
                return CompoundStructure.CreateSimpleCompoundStructure(new[] { new CompoundStructureLayer { Width = 0.2, MaterialId = material.Id } });
            }

            public Dictionary<string, int> Uses(MaterialUsage usage)
            {
                return MaterialCatalog.Rows(Doc, usage).ToDictionary(r => r.Name, r => r.Uses);
            }
        }

        /// <summary>Runs an edit as the window's commands do: in a Revit turn of the work queue.</summary>
        private static MaterialOpResult InRevit(Document doc, Func<MaterialOpResult> edit) =>
            RevitTurn.Run(new UIApplication(doc), "materials", edit);

        [Fact]
        public void The_module_puts_a_button_on_the_ribbon_that_names_its_command()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new MaterialsModule().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Правка").GetItems().Single();
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(MaterialsModule).Assembly.GetType(button.ClassName, true)));
        }

        [Fact]
        public void Lists_materials_with_uses_of_elements_types_paint_categories_and_subcategories()
        {
            var model = new Model();

            List<MaterialRow> rows = MaterialCatalog.Rows(model.Doc, MaterialCatalog.Usage(model.Doc));

            Assert.Equal(new Dictionary<string, int>
            {
                ["Бетон"] = 5, ["Кирпич"] = 1, ["Краска"] = 1, ["Сталь"] = 1, ["Стекло"] = 1, ["Гипс"] = 1, ["Запас"] = 0, ["Вложенный"] = 0,
            }, rows.ToDictionary(r => r.Name, r => r.Uses));
            // The search matches the shown text, the class included.
            Assert.Equal(new[] { "Бетон (Бетон)", "Кирпич" }, rows.Where(r => r.Name == "Бетон" || r.Name == "Кирпич").Select(r => r.Display));
        }

        [Fact]
        public void Renames_and_duplicates_a_material_and_lists_a_name_revit_refuses()
        {
            var model = new Model();

            MaterialOpResult renamed = InRevit(model.Doc, () => MaterialCatalog.Rename(model.Doc, model.Brick.Id, "Кирпич М150"));
            MaterialOpResult copied = InRevit(model.Doc, () => MaterialCatalog.Duplicate(model.Doc, model.Concrete.Id, "Бетон B30"));
            MaterialOpResult taken = InRevit(model.Doc, () => MaterialCatalog.Rename(model.Doc, model.Brick.Id, "Бетон"));

            Assert.Equal(1, renamed.Done);
            Assert.Equal("Кирпич М150", model.Brick.Name);
            var copy = (Material)model.Doc.GetElement(copied.Created);
            Assert.Equal(new[] { "Бетон B30", "Бетон" }, new[] { copy.Name, copy.MaterialClass });
            Assert.Equal(0, taken.Done);
            Assert.StartsWith("«Бетон»: ", Assert.Single(taken.Failures));
            Assert.Equal("Кирпич М150", model.Brick.Name);
        }

        [Fact]
        public void Replaces_in_parameters_and_layers_skips_what_another_user_holds_and_leaves_paint()
        {
            var model = new Model();
            model.Doc.IsWorkshared = true;
            WorksharingUtils.TakeAsOtherUser(model.Doc, model.Beam.Id, "Петров");
            model.Wall.PaintedMaterialIds.Add(model.Concrete.Id);
            MaterialUsage usage = MaterialCatalog.Usage(model.Doc);

            MaterialOpResult result = InRevit(model.Doc, () => MaterialCatalog.Replace(model.Doc, model.Concrete.Id, model.Spare.Id));
            MaterialCatalog.Recount(model.Doc, usage, result.Affected, null);

            // Done: the type's layer and the slab; the wall changes with its type; the beam is held;
            // the column's parameter is read-only.
            Assert.Equal(new[] { 2, 1, 1, 1 }, new[] { result.Done, result.ViaType, result.Skipped, result.NotChanged });
            Assert.EndsWith("Петров", Assert.Single(result.Failures));
            Assert.Equal(model.Spare.Id, model.WallType.GetCompoundStructure().GetLayers()[0].MaterialId);
            Assert.Equal(model.Spare.Id, model.Slab.LookupParameter("Материал").AsElementId());
            Assert.Equal(model.Concrete.Id, model.Beam.LookupParameter("Материал").AsElementId());
            Assert.Contains(model.Concrete.Id, model.Wall.GetMaterialIds(true));
            // Beam, column and the paint keep the source; the type, its wall and the slab now count the target.
            Assert.Equal(3, usage.Count(model.Concrete.Id.Value));
            Assert.Equal(3, usage.Count(model.Spare.Id.Value));
        }

        [Fact]
        public void Shows_the_instances_that_use_a_material_and_none_for_one_only_on_types()
        {
            var model = new Model();

            Assert.Equal(new[] { model.Wall.Id, model.Slab.Id, model.Beam.Id, model.Column.Id }, MaterialCatalog.Users(model.Doc, model.Concrete.Id));
            Assert.Equal(new[] { model.Wall.Id }, MaterialCatalog.Users(model.Doc, model.Paint.Id));
            Assert.Empty(MaterialCatalog.Users(model.Doc, model.Gypsum.Id));
        }

        [Fact]
        public void Deletes_the_unused_materials_and_lists_those_revit_refuses()
        {
            var model = new Model();
            List<ElementId> unused = MaterialCatalog.Rows(model.Doc, MaterialCatalog.Usage(model.Doc)).Where(r => r.Uses == 0).Select(r => r.Id).ToList();

            MaterialOpResult result = InRevit(model.Doc, () => MaterialCatalog.DeleteUnused(model.Doc, unused));

            Assert.Equal(new[] { 1, 1 }, new[] { result.Done, result.Skipped });
            Assert.StartsWith("«Вложенный»: ", Assert.Single(result.Failures));
            Assert.Null(model.Doc.GetElement(model.Spare.Id));
            Assert.NotNull(model.Doc.GetElement(model.Nested.Id));
        }

        [Fact]
        public void Model_changes_recount_the_touched_elements_and_the_instances_of_changed_types()
        {
            var model = new Model();
            MaterialUsage usage = MaterialCatalog.Usage(model.Doc);

            // The slab now takes brick, the beam is deleted, the wall type's layer becomes glass.
            model.Slab.SetParameter("Материал", model.Brick.Id);
            model.Doc.Delete(model.Beam.Id);
            model.WallType.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new[] { new CompoundStructureLayer { MaterialId = model.Glass.Id } }));
            List<ElementId> instances = MaterialCatalog.InstancesOf(model.Doc, new ElementType[] { model.WallType });
            MaterialCatalog.Recount(model.Doc, usage, instances.Concat(new[] { model.Slab.Id, model.WallType.Id }), new[] { model.Beam.Id });

            Assert.Equal(new[] { model.Wall.Id }, instances);
            Assert.False(usage.Knows(model.Beam.Id.Value));
            Assert.Equal(model.Uses(MaterialCatalog.Usage(model.Doc)), model.Uses(usage));
            Assert.Equal(1, usage.Count(model.Concrete.Id.Value));
        }

        // The rules the jobs rest on.

        [Fact]
        public void An_edit_revit_rolls_back_counts_nothing_and_says_why()
        {
            var model = new Model();
            model.Doc.PostFailure("Ошибка", FailureSeverity.Error, false, model.Slab.Id);

            MaterialOpResult result = InRevit(model.Doc, () => MaterialCatalog.Replace(model.Doc, model.Concrete.Id, model.Spare.Id));

            Assert.Equal(0, result.Done + result.ViaType);
            Assert.Empty(result.Affected);
            Assert.StartsWith("Revit отменил правку, модель не изменена.", Assert.Single(result.Failures));
        }

        [Fact]
        public void Usage_counts_an_element_once_however_often_it_is_read_and_an_unread_one_gives_nothing()
        {
            var usage = new MaterialUsage();
            usage.SetElements(1, new long[] { 10, 11 });
            usage.SetElements(1, new long[] { 10 });
            usage.SetElements(2, new long[] { 10 });
            usage.MarkUnread(2);

            Assert.Equal(new[] { 1, 0 }, new[] { usage.Count(10), usage.Count(11) });
            Assert.True(usage.Knows(2));
            Assert.Equal(1, usage.Unread);
            usage.ClearElements(1);
            Assert.False(usage.Knows(1));
            Assert.Equal(0, usage.Count(10));
        }

        [Fact]
        public void The_status_line_tells_lost_choices_before_returned_ones_and_nothing_when_none()
        {
            Assert.Equal("Материал «А» удалён в модели. Материал для замены «Б» снова в модели.",
                ReturnNotes.Said(new[] { "Материал «А» удалён в модели." }, new[] { "Материал для замены «Б» снова в модели." }));
            Assert.Null(ReturnNotes.Said(null, new string[0]));
        }
    }
}
