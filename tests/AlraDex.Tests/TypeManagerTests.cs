using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Watch;
using AlraDex.TypeManager;
using AlraDex.TypeManager.Services;
using AlraDex.TypeManager.ViewModels;
using App.Sync;
using Xunit;
using TypeCatalog = App.Sync.FamilyPurger;

namespace AlraDex.Tests
{
    /// <summary>
    /// Part 033, «Типоразмеры»: its jobs through the catalog the view model calls, on the Revit stand-in
    /// (the view model itself needs WPF to load), then the rules they rest on.
    /// </summary>
    [Collection("profile")]
    public class TypeManagerTests
    {
        private static readonly Category Doors = new Category(BuiltInCategory.OST_Doors, "Двери");
        private static readonly Category Walls = new Category(BuiltInCategory.OST_Walls, "Стены");

        /// <summary>Doors «Дверь» 900 (two instances), 800 (one), 700 (none) and «Двустворчатая» 1600 (none, its family's only type); two wall types.</summary>
        private sealed class Model
        {
            public readonly Document Doc = new Document("Корпус");
            public readonly FamilySymbol D900, D800, D700, Double;
            public readonly Element First, Second, Third;
            public readonly ElementType Wall200;

            public Model()
            {
                D900 = Doc.Add(new FamilySymbol { Name = "900", FamilyName = "Дверь", Category = Doors });
                D800 = Doc.Add(new FamilySymbol { Name = "800", FamilyName = "Дверь", Category = Doors });
                D700 = Doc.Add(new FamilySymbol { Name = "700", FamilyName = "Дверь", Category = Doors });
                // Revit keeps the last type of a family.
                Double = Doc.Add(new FamilySymbol { Name = "1600", FamilyName = "Двустворчатая", Category = Doors, CanBeDeleted = false });
                Wall200 = Doc.Add(new ElementType { Name = "Стена 200", FamilyName = "Базовая стена", Category = Walls });
                Doc.Add(new ElementType { Name = "Стена 300", FamilyName = "Базовая стена", Category = Walls });
                Doc.Add(new ElementType { Name = "Без категории" });
                First = Doc.Add(new FamilyInstance { Category = Doors, TypeId = D900.Id });
                Second = Doc.Add(new FamilyInstance { Category = Doors, TypeId = D900.Id });
                Third = Doc.Add(new FamilyInstance { Category = Doors, TypeId = D800.Id });
                Doc.Add(new Element { Category = Walls, TypeId = Wall200.Id });
            }

            /// <summary>The category's index and sorted rows, as the view model loads them.</summary>
            public List<FamilyItem> Rows(out InstanceIndex index)
            {
                List<ElementType> holders = TypeCatalog.FindTypesOfCategory(Doc, Doors.Id);
                index = TypeCatalog.CountInstancesByType(Doc, holders);
                InstanceIndex counts = index;
                return TypeCatalog.SortFamilyItems(holders.Select(t => TypeCatalog.BuildFamilyItem(t, counts)));
            }

            /// <summary>An edit as the window's commands make it: in a Revit turn of the work queue.</summary>
            public PurgeSummary Turn(Func<Document, PurgeSummary> edit) =>
                RevitTurn.Run(new UIApplication(Doc), "типоразмеры", () => edit(Doc));
        }

        private static long N(Element element) => ElementIds.Number(element.Id);

        [Fact]
        public void The_module_puts_a_button_on_the_ribbon_that_names_its_command()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            AlraDexApplication.Modules().OfType<TypeManagerModule>().Single().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Правка").GetItems().Single();
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(TypeManagerModule).Assembly.GetType(button.ClassName, true)));
        }

        [Fact]
        public void Categories_with_types_then_a_categorys_types_sorted_with_instance_counts()
        {
            var model = new Model();
            var typeIds = new HashSet<long>();

            List<CategoryRow> categories = TypeCatalog.CollectCategories(model.Doc, typeIds);
            List<FamilyItem> rows = model.Rows(out _);

            Assert.Equal(new[] { "Двери", "Стены" }, categories.Select(c => c.Name));
            Assert.Equal(new[] { 4, 2 }, categories.Select(c => c.Types));
            // Every type is known to the watch, the one without a category too.
            Assert.Equal(7, typeIds.Count);
            Assert.Equal(new[] { "Дверь : 700", "Дверь : 800", "Дверь : 900", "Двустворчатая : 1600" }, rows.Select(r => r.Display));
            Assert.Equal(new[] { 0, 1, 2, 0 }, rows.Select(r => r.Instances));
            Assert.Equal(2, rows.Count(r => r.Instances == 0));
        }

        [Fact]
        public void A_type_is_renamed_and_duplicated_under_a_name()
        {
            var model = new Model();

            PurgeSummary renamed = model.Turn(doc => TypeCatalog.Rename(doc, model.D700.Id, "1000"));
            PurgeSummary copied = model.Turn(doc => TypeCatalog.Duplicate(doc, model.D800.Id, "800 (копия)"));

            Assert.Equal(1, renamed.Done);
            Assert.Equal("1000", model.D700.Name);
            Assert.Equal(1, copied.Done);
            Assert.Contains("Дверь : 800 (копия)", model.Rows(out _).Select(r => r.Display));
            Assert.IsType<FamilySymbol>(model.Doc.GetElement(copied.Created));
        }

        [Fact]
        public void Replace_moves_every_instance_to_the_other_type()
        {
            var model = new Model();
            model.Rows(out InstanceIndex index);

            PurgeSummary result = model.Turn(doc => TypeCatalog.Replace(doc, model.D900.Id, model.D800.Id));
            TypeCatalog.ApplyInstanceChanges(model.Doc, index, result.Affected, null);

            Assert.Equal(new[] { model.First.Id, model.Second.Id }, result.Affected);
            Assert.Equal(2, result.Done);
            Assert.Equal(0, index.Count(N(model.D900)));
            Assert.Equal(3, index.Count(N(model.D800)));
        }

        [Fact]
        public void The_instances_of_a_type_are_found_to_be_shown()
        {
            var model = new Model();

            Assert.Equal(new[] { model.First.Id, model.Second.Id }, TypeCatalog.FindInstanceIds(model.Doc, model.D900.Id));
        }

        [Fact]
        public void Unused_types_are_deleted_and_one_that_Revit_keeps_stays_and_is_reported()
        {
            var model = new Model();
            List<ElementId> unused = model.Rows(out _).Where(r => r.Instances == 0).Select(r => r.Id).ToList();

            PurgeSummary result = model.Turn(doc => TypeCatalog.DeleteUnused(doc, unused));

            Assert.Equal(1, result.Done);
            Assert.False(model.D700.IsValidObject);
            Assert.Same(model.Double, model.Doc.GetElement(model.Double.Id));
            Assert.StartsWith("Двустворчатая : 1600: Revit не даёт удалить", Assert.Single(result.Failures));
        }

        [Fact]
        public void Counts_and_rows_follow_model_changes_as_the_view_model_merges_them()
        {
            var model = new Model();
            model.Rows(out InstanceIndex index);
            // Instances: one added, one retyped, one deleted. Types: one added, one renamed, one deleted.
            Element added = model.Doc.Add(new FamilyInstance { Category = Doors, TypeId = model.D800.Id });
            model.First.TypeId = model.D800.Id;
            model.Doc.Delete(model.Second.Id);
            FamilySymbol fresh = model.Doc.Add(new FamilySymbol { Name = "600", FamilyName = "Дверь", Category = Doors });
            model.D800.Name = "800 мм";
            model.Doc.Delete(model.D700.Id);
            var set = new ChangeSet();
            set.Record(ChangeOps.Done, new[] { "правка" }, 6, new[] { N(added), N(fresh) }, new[] { N(model.First), N(model.D800) },
                new[] { N(model.Second), N(model.D700) });
            var change = new ModelChange(model.Doc, set);

            List<ElementType> changed = change.ChangedOf(typeof(ElementType)).Select(model.Doc.GetElement).OfType<ElementType>().ToList();
            foreach (ElementType t in changed.Where(t => TypeCatalog.IsOfCategory(t, Doors.Id))) index.AddType(N(t));
            foreach (ElementId id in change.DeletedOf(new[] { model.D700.Id, model.D800.Id, model.D900.Id })) index.RemoveType(ElementIds.Number(id));
            TypeCatalog.ApplyInstanceChanges(model.Doc, index, change.Added.Concat(change.Modified), change.Deleted);
            List<FamilyItem> rows = TypeCatalog.SortFamilyItems(TypeCatalog.FindTypesOfCategory(model.Doc, Doors.Id)
                .Select(t => TypeCatalog.BuildFamilyItem(t, index)));

            Assert.Equal(new[] { "Дверь : 600", "Дверь : 800 мм", "Дверь : 900", "Двустворчатая : 1600" }, rows.Select(r => r.Display));
            Assert.Equal(new[] { 0, 3, 0, 0 }, rows.Select(r => r.Instances));
        }

        [Fact]
        public void The_index_counts_only_listed_types_and_tells_which_changes_move_a_count()
        {
            var index = new InstanceIndex(new long[] { 1, 2 });
            index.Set(10, 1);
            index.Set(11, 1);
            index.Set(12, 9);

            // Unknown instance of a listed type, an instance leaving for an unlisted one: counts move.
            Assert.True(index.Changes(13, 2));
            Assert.True(index.Changes(10, 9));
            // The same type again, or an unknown instance of an unlisted type: nothing moves.
            Assert.False(index.Changes(10, 1));
            Assert.False(index.Changes(12, 9));
            Assert.False(index.Knows(12));

            index.Set(11, 2);
            index.AddType(2);
            Assert.Equal(new[] { 1, 1 }, new[] { index.Count(1), index.Count(2) });

            // A type dropped takes its instances along, and comes back empty.
            index.RemoveType(1);
            index.AddType(1);
            Assert.False(index.Knows(10));
            Assert.Equal(0, index.Count(1));
            index.Remove(11);
            Assert.Equal(0, index.Count(2));
        }

        [Fact]
        public void Recount_applies_deletions_before_changes_and_drops_what_has_no_readable_type()
        {
            var model = new Model();
            model.Rows(out InstanceIndex index);
            model.Doc.Delete(model.Third.Id);

            // The first instance reported deleted and changed stays counted under its current type;
            // the third is gone, so its type reads 0 and it is dropped.
            TypeCatalog.ApplyInstanceChanges(model.Doc, index, new[] { model.First.Id, model.Third.Id }, new[] { model.First.Id });

            Assert.Equal(2, index.Count(N(model.D900)));
            Assert.Equal(0, index.Count(N(model.D800)));
            Assert.Equal(0, TypeCatalog.GetTypeIdValue(model.Doc, model.D900.Id));
            Assert.False(TypeCatalog.IsOfCategory(model.D700, Walls.Id));
            model.Doc.Delete(model.D700.Id);
            Assert.False(TypeCatalog.IsOfCategory(model.D700, Doors.Id));
        }

        [Fact]
        public void Edits_report_refusals_per_element_and_a_refused_commit_leaves_nothing_done()
        {
            var model = new Model();

            PurgeSummary wrongCategory = model.Turn(doc => TypeCatalog.Replace(doc, model.D900.Id, model.Wall200.Id));
            PurgeSummary taken = model.Turn(doc => TypeCatalog.Duplicate(doc, model.D800.Id, "900"));
            PurgeSummary gone = model.Turn(doc => TypeCatalog.DeleteUnused(doc, new[] { new ElementId(7L) }));
            model.Doc.PostFailure("Ошибка", FailureSeverity.Error, false, model.First.Id);
            PurgeSummary rolledBack = model.Turn(doc => TypeCatalog.Replace(doc, model.D900.Id, model.D800.Id));

            Assert.Equal(2, wrongCategory.Failures.Count);
            Assert.Empty(wrongCategory.Affected);
            Assert.Equal(new[] { 0, 1 }, new[] { taken.Done, taken.Failures.Count });
            Assert.Null(taken.Created);
            Assert.Equal(new[] { 0, 1 }, new[] { gone.Done, gone.Skipped });
            Assert.Equal(0, rolledBack.Done);
            Assert.Empty(rolledBack.Affected);
            Assert.Single(rolledBack.Failures);
            Assert.Null(model.Doc.OpenTransaction);
        }

        [Fact]
        public void Status_notes_put_losses_before_returns_and_drop_blank_ones()
        {
            Assert.Equal(new[] { "удалён", "снова в модели" }, ReturnNotes.Said(new[] { "удалён", " " }, new[] { null, "снова в модели" }));
            Assert.Empty(ReturnNotes.Said(null, null));
        }
    }
}
