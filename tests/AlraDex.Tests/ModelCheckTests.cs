using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.Watch;
using AlraDex.ModelCheck;
using AlraDex.ModelCheck.Models;
using AlraDex.ModelCheck.Services;
using AlraDex.ModelCheck.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 024, «Проверки модели»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class ModelCheckTests
    {
        /// <summary>A model with one level, a wall type and a door type; elements are placed by the tests (feet).</summary>
        private sealed class Model
        {
            public readonly Document Doc = new Document("Корпус");
            public readonly Category Walls = new Category(BuiltInCategory.OST_Walls, "Стены");
            public readonly Category Doors = new Category(BuiltInCategory.OST_Doors, "Двери");
            public readonly Level Level;
            public readonly ElementType WallType, DoorType;

            public Model()
            {
                Level = Doc.Add(new Level { Name = "Этаж 1" });
                WallType = Doc.Add(new ElementType { Name = "Стена 200", Category = Walls });
                DoorType = Doc.Add(new ElementType { Name = "Дверь 900", Category = Doors });
            }

            public Wall Wall(double x0, double y0, double x1, double y1)
            {
                var line = Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0));
                return Doc.Add(new Wall { Name = "Стена 200", Category = Walls, TypeId = WallType.Id, LevelId = Level.Id, Location = new LocationCurve(line) });
            }

            public FamilyInstance Door(double x, double y, bool mirrored = false, Category category = null)
            {
                return Doc.Add(new FamilyInstance
                {
                    Name = "Дверь 900", Category = category ?? Doors, TypeId = DoorType.Id, LevelId = Level.Id,
                    Location = new LocationPoint(new XYZ(x, y, 0)), Transform = mirrored ? Mirror : Transform.Identity
                });
            }
        }

        /// <summary>The family's X axis turned back: a mirror image.</summary>
        private static Transform Mirror => new Transform(Transform.Identity) { BasisX = new XYZ(-1, 0, 0) };

        private static RemoveResult InRevit(Document doc, Func<RemoveResult> edit) =>
            RevitTurn.Run(new UIApplication(doc), "modelcheck", edit);

        [Fact]
        public void ModulePutsTheFourChecksOnTwoProverkaPanelsWithMirroredApart()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new ModelCheckModule().Register(app, "AlraDex");

            var panels = app.GetRibbonPanels("AlraDex").Where(p => p.Title == "Проверка").ToList();
            Assert.Equal(2, panels.Count);
            var buttons = panels.Select(p => p.GetItems().Cast<PushButton>().Select(b => b.Name).ToArray()).ToList();
            Assert.Equal(new[] { "ModelCheckWarnings", "ModelCheckDuplicates", "ModelCheckNoMark" }, buttons[0]);
            Assert.Equal(new[] { "ModelCheckMirrored" }, buttons[1]);
            foreach (PushButton button in panels.SelectMany(p => p.GetItems()).Cast<PushButton>())
                Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(ModelCheckModule).Assembly.GetType(button.ClassName, true)));
        }

        [Fact]
        public void WarningsAreGroupedByTextWithTheirElementsAndLevel()
        {
            var model = new Model();
            Wall a = model.Wall(0, 0, 10, 0), b = model.Wall(0, 0, 0, 10), c = model.Wall(0, 10, 10, 10), d = model.Wall(10, 0, 10, 10);
            model.Doc.AddWarning(new FailureMessage("Стены перекрываются.", a.Id, b.Id));
            model.Doc.AddWarning(new FailureMessage("Помещение не окружено."));
            model.Doc.AddWarning(new FailureMessage(" Стены перекрываются. ", c.Id) { AdditionalElements = { d.Id, c.Id } });

            CheckResult result = ModelCheckService.Run(model.Doc, CheckKind.Warnings);

            Assert.Equal(new[] { "Стены перекрываются.", "Стены перекрываются.", "Помещение не окружено." }, result.Issues.Select(i => i.Group));
            CheckIssue first = result.Issues[0];
            Assert.Equal("Стены: Стена 200  ↔  Стены: Стена 200", first.Title);
            Assert.Equal("элементов: 2 · Этаж 1 · id " + a.Id.Value + ", " + b.Id.Value, first.Detail);
            Assert.Equal(new[] { c.Id, d.Id }, result.Issues[1].Ids);
            Assert.Equal(("элементы не указаны", "Без категории"), (result.Issues[2].Title, result.Issues[2].Category));
            Assert.Equal((3, 4), (result.Scanned, result.ElementCount));
        }

        [Fact]
        public void DuplicatesAtOnePlaceAreGroupedAndDeletingKeepsTheFirstOfEachGroupApart()
        {
            var model = new Model();
            Wall wall = model.Wall(0, 0, 10, 0);
            // 0.3 mm off: the same place at 1 mm.
            Wall copy = model.Wall(0, 0.001, 10, 0);
            model.Wall(0, 0, 10, 0).DesignOption = model.Doc.Add(new DesignOption());
            FamilyInstance door = model.Door(5, 5), second = model.Door(5, 5), third = model.Door(5, 5);
            third.CanBeDeleted = false;

            CheckResult result = ModelCheckService.Run(model.Doc, CheckKind.Duplicates);

            Assert.Equal(new[] { new[] { wall.Id, copy.Id }, new[] { door.Id, second.Id, third.Id } }, result.Issues.Select(i => i.Ids.ToArray()));
            Assert.Equal(new[] { DuplicateShape.Line, DuplicateShape.Point }, result.Issues.Select(i => i.Shape));
            Assert.Equal(new[] { 1, 2 }, result.Issues.Select(i => i.RemovableCount));
            Assert.Equal("на одном месте: 3 шт. · Этаж 1", result.Issues[1].Detail);

            // Revit refuses one door: that group's transaction is rolled back and reported, the walls' still go.
            RemoveResult removed = InRevit(model.Doc, () => DuplicateRemover.RemoveExtras(model.Doc, result.Issues));

            Assert.Equal(1, removed.Deleted);
            Assert.StartsWith("Двери: Дверь 900: ", removed.Failures.Single());
            Assert.False(copy.IsValidObject);
            Assert.True(wall.IsValidObject && door.IsValidObject);
        }

        [Fact]
        public void MirroredFamilyInstancesAreListedByCategory()
        {
            var model = new Model();
            FamilyInstance door = model.Door(1, 1, true);
            model.Door(2, 2);
            FamilyInstance window = model.Door(3, 3, true, new Category(BuiltInCategory.OST_Windows, "Окна"));
            model.Wall(0, 0, 10, 0);

            CheckResult result = ModelCheckService.Run(model.Doc, CheckKind.Mirrored);

            Assert.Equal(new[] { "Двери", "Окна" }, result.Issues.Select(i => i.Group));
            Assert.Equal(new[] { door.Id, window.Id }, result.Issues.SelectMany(i => i.Ids));
            Assert.Equal((3, 2), (result.Scanned, result.ElementCount));
        }

        [Fact]
        public void ElementsWithoutAMarkByTheBuiltInOrAChosenTextParameterListedFromTheModel()
        {
            var model = new Model();
            Wall blank = model.Wall(0, 0, 10, 0), marked = model.Wall(0, 0, 0, 10), spaces = model.Wall(0, 10, 10, 10);
            blank.SetParameter(BuiltInParameter.ALL_MODEL_MARK, "");
            marked.SetParameter(BuiltInParameter.ALL_MODEL_MARK, "С-1");
            spaces.SetParameter(BuiltInParameter.ALL_MODEL_MARK, "  ");
            FamilyInstance door = model.Door(5, 5);
            door.SetParameter("Марка отделки", "");
            door.SetParameter("Ширина", 3.0);

            CheckResult builtIn = ModelCheckService.Run(model.Doc, CheckKind.NoMark);
            Assert.Equal(new[] { blank.Id, spaces.Id }, builtIn.Issues.SelectMany(i => i.Ids));
            Assert.Equal(3, builtIn.Scanned);

            Assert.Equal(new[] { door.Id }, ModelCheckService.Run(model.Doc, CheckKind.NoMark, "Марка отделки").Issues.SelectMany(i => i.Ids));

            // The choice is listed from the text parameters of the model's elements, and of its bindings.
            Assert.Contains("Марка отделки", ModelCheckService.TextParameterNames(model.Doc));
            Assert.DoesNotContain("Ширина", ModelCheckService.TextParameterNames(model.Doc));
            var categories = new CategorySet();
            categories.Insert(model.Doors);
            using (var t = new Transaction(model.Doc, "привязки"))
            {
                t.Start();
                model.Doc.ParameterBindings.Insert(new Definition("Код") { DataType = SpecTypeId.String.Text }, new InstanceBinding(categories));
                model.Doc.ParameterBindings.Insert(new Definition("Площадь"), new InstanceBinding(categories));
                t.Commit();
            }
            Assert.Equal(new[] { "Код" }, ModelCheckService.TextBindingNames(model.Doc));
        }

        [Fact]
        public void AfterAnEditDeletedElementsDropOutAndChangedOnesAreRecheckedOnTheirOwn()
        {
            var model = new Model();
            FamilyInstance turned = model.Door(1, 1, true), straight = model.Door(2, 2);
            Wall wall = model.Wall(0, 0, 10, 0), copy = model.Wall(0, 0, 10, 0), third = model.Wall(0, 0, 10, 0);
            wall.SetParameter(BuiltInParameter.ALL_MODEL_MARK, "");
            CheckIssue duplicates = ModelCheckService.Run(model.Doc, CheckKind.Duplicates).Issues.Single();

            turned.Transform = Transform.Identity;
            straight.Transform = Mirror;
            wall.SetParameter(BuiltInParameter.ALL_MODEL_MARK, "С-1");
            model.Doc.Delete(third.Id);
            var set = new ChangeSet();
            set.Record(ChangeOps.Done, new[] { "Правка" }, 4, new long[0], new[] { turned.Id.Value, straight.Id.Value, wall.Id.Value }, new[] { third.Id.Value });
            var change = new ModelChange(model.Doc, set);

            // Mirrored and no-mark rows are rebuilt from the changed elements alone.
            Assert.Equal(new[] { turned.Id, straight.Id }, change.ChangedOf(typeof(FamilyInstance)));
            Assert.Null(ModelCheckService.MirroredIssue(model.Doc, turned));
            Assert.Equal(new[] { straight.Id }, ModelCheckService.MirroredIssue(model.Doc, straight).Ids);
            Assert.Null(ModelCheckService.NoMarkIssue(model.Doc, wall, null, out bool scanned));
            Assert.True(scanned);

            // The deleted copy leaves its duplicate row, which counts again.
            List<ElementId> gone = change.DeletedOf(duplicates.Ids);
            duplicates.Ids.RemoveAll(gone.Contains);
            ModelCheckService.Retitle(model.Doc, duplicates);
            Assert.Equal(("Стены: Стена 200", "на одном месте: 2 шт. · Этаж 1", 1), (duplicates.Title, duplicates.Detail, duplicates.RemovableCount));

            // Duplicates go stale only for elements the check looks at.
            Assert.True(ModelCheckService.ConcernsDuplicates(wall));
            copy.DesignOption = model.Doc.Add(new DesignOption());
            Assert.False(ModelCheckService.ConcernsDuplicates(copy));
            Assert.False(ModelCheckService.ConcernsDuplicates(model.WallType));
        }
        [Fact]
        public void ADuplicateIsTheSameTypeAtTheSamePlaceToTheMillimetreWithLinesTakenInTheirDirection()
        {
            var model = new Model();
            model.Wall(0, 0, 10, 0);
            model.Wall(10, 0, 0, 0);
            // 1.6 mm off rounds to another millimetre.
            model.Wall(0, 0.00525, 10, 0);
            model.Door(0, 0);
            var floors = new Category(BuiltInCategory.OST_Floors, "Перекрытия");
            var box = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(10, 10, 1) };
            Element floor = model.Doc.Add(new Floor { Name = "Плита", Category = floors, BoundingBox = box });
            Element slab = model.Doc.Add(new Floor { Name = "Плита", Category = floors, BoundingBox = box });
            var tags = new Category(BuiltInCategory.OST_GenericModel, "Марки дверей") { IsTagCategory = true };
            model.Doc.Add(new Element { Category = tags, Location = new LocationPoint(XYZ.Zero) });
            model.Doc.Add(new Element { Category = tags, Location = new LocationPoint(XYZ.Zero) });
            model.Doc.Add(new Element { Category = model.Walls });

            CheckResult result = ModelCheckService.Run(model.Doc, CheckKind.Duplicates);

            // Floors without a type are compared by category and box; tags and elements with no place are not looked at.
            CheckIssue issue = result.Issues.Single();
            Assert.Equal((DuplicateShape.Box, "Перекрытия"), (issue.Shape, issue.Group));
            Assert.Equal(new[] { floor.Id, slab.Id }, issue.Ids);
            Assert.Equal(6, result.Scanned);
        }

        [Fact]
        public void AWarningNamesTwoParticipantsAndFourIdsAndCountsTheRest()
        {
            var model = new Model();
            var walls = Enumerable.Range(0, 6).Select(i => model.Wall(i, 0, i, 10)).ToList();
            model.Doc.AddWarning(new FailureMessage("   ", walls.Select(w => w.Id).Append(ElementId.InvalidElementId).ToArray()));
            model.Doc.AddWarning(new FailureMessage("Удалено.", new ElementId(7L), new ElementId(8L)));

            CheckResult result = ModelCheckService.Run(model.Doc, CheckKind.Warnings);

            CheckIssue many = result.Issues[0];
            Assert.Equal("Предупреждение без текста", many.Group);
            Assert.Equal("Стены: Стена 200  ↔  Стены: Стена 200  и ещё 4", many.Title);
            Assert.EndsWith(" · id " + string.Join(", ", walls.Take(4).Select(w => w.Id.Value)) + " и ещё 2", many.Detail);
            Assert.Equal(6, many.Ids.Count);
            // Ids that are no longer in the model are only counted.
            Assert.Equal(("элементов: 2", "элементов: 2 · id 7, 8"), (result.Issues[1].Title, result.Issues[1].Detail));
        }

        [Fact]
        public void OnlyModelInstancesWithATextMarkAreCheckedForOne()
        {
            var model = new Model();
            model.WallType.SetParameter(BuiltInParameter.ALL_MODEL_MARK, "");
            model.Wall(0, 0, 10, 0).SetParameter(BuiltInParameter.ALL_MODEL_MARK, 5);
            var tags = new Category(BuiltInCategory.OST_GenericModel, "Марки дверей") { IsTagCategory = true };
            model.Doc.Add(new Element { Category = tags, Location = new LocationPoint(XYZ.Zero) }).SetParameter(BuiltInParameter.ALL_MODEL_MARK, "");
            var note = model.Doc.Add(new Element { Category = new Category(BuiltInCategory.OST_Dimensions, "Размеры", CategoryType.Annotation), Location = new LocationPoint(XYZ.Zero) });
            note.SetParameter(BuiltInParameter.ALL_MODEL_MARK, "");
            model.Door(1, 1);

            CheckResult result = ModelCheckService.Run(model.Doc, CheckKind.NoMark);

            Assert.Empty(result.Issues);
            Assert.Equal(0, result.Scanned);
        }

        [Fact]
        public void ExtrasAlreadyGoneAreSkippedAndACommitRevitRefusesIsReported()
        {
            var model = new Model();
            FamilyInstance door = model.Door(5, 5), copy = model.Door(5, 5);
            Wall wall = model.Wall(0, 0, 10, 0), twin = model.Wall(0, 0, 10, 0);
            List<CheckIssue> issues = ModelCheckService.Run(model.Doc, CheckKind.Duplicates).Issues;
            model.Doc.Delete(copy.Id);
            // An error the deletion meets: Revit rolls the transaction back.
            model.Doc.PostFailure("Нельзя удалить.", FailureSeverity.Error, false, twin.Id);

            RemoveResult result = InRevit(model.Doc, () => DuplicateRemover.RemoveExtras(model.Doc, issues));

            Assert.Equal(0, result.Deleted);
            Assert.StartsWith("Стены: Стена 200: Revit отменил удаление, модель не изменена.", result.Failures.Single());
            Assert.True(door.IsValidObject);
            Assert.Empty(DuplicateRemover.RemoveExtras(null, issues).Failures);
        }

        [Fact]
        public void ARowTellsWhetherItsSearchTextOrItsGroupChanged()
        {
            var row = new IssueViewModel(new CheckIssue { Title = "Дверь", Group = "Двери", Category = "Двери", Ids = { new ElementId(1L) } });
            Assert.Equal((string.Empty, false), (row.CountText, row.HasCount));

            Assert.False(row.Update(new CheckIssue { Title = "Дверь", Group = "Двери", Category = "Двери" }, out bool regroup));
            Assert.False(regroup);
            Assert.True(row.Update(new CheckIssue { Title = "Дверь", Group = "Окна", Category = "Окна", Ids = { new ElementId(1L), new ElementId(2L) } }, out regroup));
            Assert.True(regroup);
            Assert.Equal(("2", true), (row.CountText, row.HasCount));
            Assert.False(row.Update(null, out regroup));
        }

        [Fact]
        public void WithoutADocumentEachCheckGivesAnEmptyResultOfItsKindAndAnUnknownKindIsWarnings()
        {
            foreach (CheckKind kind in Enum.GetValues(typeof(CheckKind)))
                Assert.Equal((kind, 0), (ModelCheckService.Run(null, kind).Kind, ModelCheckService.Run(null, kind).Issues.Count));
            Assert.Equal(CheckKind.Warnings, ModelCheckService.Run(null, (CheckKind)9).Kind);
            Assert.Equal(CheckKind.Warnings, CheckInfo.Get((CheckKind)9).Kind);
        }
    }
}
