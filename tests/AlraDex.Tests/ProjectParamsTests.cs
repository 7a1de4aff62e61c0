using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraDex.Core;
using AlraDex.ProjectParams;
using AlraDex.ProjectParams.Services;
using AlraDex.ProjectParams.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace AlraDex.Tests
{
    /// <summary>Part 008, «Параметры в проект»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class ProjectParamsTests : IDisposable
    {
        private const string Header = "# This is a Revit shared parameter file.\n*META\tVERSION\tMINVERSION\nMETA\t2\t1\n"
            + "*GROUP\tID\tNAME\n*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\n";

        private readonly List<string> _files = new List<string>();
        private readonly Application _app = new Application { SharedParametersFilename = "own.txt" };
        private readonly Category _walls = new Category(BuiltInCategory.OST_Walls, "Стены");
        private readonly Category _doors = new Category(BuiltInCategory.OST_Doors, "Двери");
        private readonly Category _rooms = new Category(BuiltInCategory.OST_Rooms, "Помещения");

        public void Dispose()
        {
            foreach (string file in _files) File.Delete(file);
        }

        /// <summary>A shared-parameter file with groups «Общие» and «Отделка».</summary>
        private string SharedFile(string body = null)
        {
            string path = Path.GetTempFileName();
            _files.Add(path);
            File.WriteAllText(path, body ?? Header + "GROUP\t1\tОбщие\nGROUP\t2\tОтделка\n"
                + "PARAM\t" + Guid.NewGuid() + "\tМарка узла\tTEXT\t\t1\t1\t\t1\n"
                + "PARAM\t" + Guid.NewGuid() + "\tПлощадь отделки\tautodesk.spec.aec:area-2.0.0\t\t2\t1\t\t1\n");
            return path;
        }

        private List<SharedParamItem> Read(Document doc, string path)
        {
            List<SharedParamItem> items = SharedParamService.Read(_app, doc, path, out string failure);
            Assert.Null(failure);
            return items;
        }

        /// <summary>Adds as the window's add button does: in a Revit turn of the work queue.</summary>
        private AddResult AddInRevit(Document doc, IList<SharedParamItem> items, bool instance, params Category[] categories) =>
            RevitTurn.Run(new UIApplication(doc), "add", () => SharedParamService.Add(_app, doc, items, categories, instance));

        private static string Bound(Document doc, string name)
        {
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                if (it.Key.Name != name) continue;
                var binding = (ElementBinding)it.Current;
                return (binding is InstanceBinding ? "экземпляр: " : "тип: ") + string.Join(", ", binding.Categories.Select(c => c.Name));
            }
            return null;
        }

        [Fact]
        public void The_module_puts_a_button_on_the_ribbon_that_names_its_command()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new ProjectParamsModule().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Правка").GetItems().Single();
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(ProjectParamsModule).Assembly.GetType(button.ClassName, true)));
        }

        [Fact]
        public void Reads_the_file_marking_what_the_project_has_and_puts_the_sessions_file_back()
        {
            var doc = new Document("АР");
            AddInRevit(doc, Read(doc, SharedFile()).Take(1).ToList(), true, _walls);

            List<SharedParamItem> items = Read(doc, SharedFile());

            Assert.Equal(new[] { "Общие · Марка узла · spec.string · True", "Отделка · Площадь отделки · area · False" },
                items.Select(i => i.Group + " · " + i.Name + " · " + i.TypeName + " · " + i.InProject));
            Assert.Equal("own.txt", _app.SharedParametersFilename);
        }

        [Fact]
        public void A_missing_or_unreadable_file_gives_its_failure_and_the_sessions_file_stays()
        {
            string missing = Path.Combine(Path.GetTempPath(), "нет-" + Guid.NewGuid() + ".txt");
            string broken = SharedFile("это не файл общих параметров\n");

            var fromMissing = SharedParamService.Read(_app, null, missing, out string missingFailure);
            var fromBroken = SharedParamService.Read(_app, null, broken, out string brokenFailure);
            SharedParamService.Read(null, null, SharedFile(), out string noSession);

            Assert.Empty(fromMissing);
            Assert.StartsWith("Файл общих параметров не найден", missingFailure);
            Assert.Empty(fromBroken);
            Assert.StartsWith("Это не файл общих параметров", brokenFailure);
            Assert.NotNull(noSession);
            Assert.Equal("own.txt", _app.SharedParametersFilename);
        }

        [Fact]
        public void Bindable_categories_are_listed_by_name()
        {
            var doc = new Document("АР");
            foreach (Category category in new[] { _walls, _doors, _rooms, new Category(BuiltInCategory.OST_Grids, "Оси") { AllowsBoundParameters = false } })
                doc.Add(new Element { Category = category });

            Assert.Equal(new[] { "Двери", "Помещения", "Стены" }, SharedParamService.BindableCategories(doc).Select(c => c.Name));
            Assert.Empty(SharedParamService.BindableCategories(null));
        }

        [Fact]
        public void Adds_the_checked_parameters_to_the_checked_categories()
        {
            var doc = new Document("АР");
            List<SharedParamItem> items = Read(doc, SharedFile());

            AddResult result = AddInRevit(doc, items, false, _walls, _doors);

            Assert.Equal((2, 0, 0, 0), (result.Added, result.Updated, result.Skipped, result.KeptKind));
            Assert.Empty(result.Failures);
            Assert.Equal("тип: Стены, Двери", Bound(doc, "Площадь отделки"));
            Assert.Equal(new[] { "Марка узла", "Площадь отделки" }, SharedParamService.ExistingNames(doc).OrderBy(n => n));
            Assert.Null(doc.OpenTransaction);
        }

        [Fact]
        public void A_parameter_in_the_project_gets_the_new_categories_and_keeps_its_binding_kind()
        {
            var doc = new Document("АР");
            List<SharedParamItem> marks = Read(doc, SharedFile()).Take(1).ToList();
            AddInRevit(doc, marks, true, _walls);

            AddResult extended = AddInRevit(doc, Read(doc, SharedFile()).Take(1).ToList(), false, _walls, _doors);
            AddResult again = AddInRevit(doc, marks, true, _doors);

            Assert.Equal((0, 1, 0, 1), (extended.Added, extended.Updated, extended.Skipped, extended.KeptKind));
            Assert.Equal((0, 0, 1, 0), (again.Added, again.Updated, again.Skipped, again.KeptKind));
            Assert.Equal("экземпляр: Стены, Двери", Bound(doc, "Марка узла"));
        }

        [Fact]
        public void A_refused_binding_is_listed_and_a_rolled_back_add_counts_nothing()
        {
            var doc = new Document("АР");
            List<SharedParamItem> items = Read(doc, SharedFile());
            var grids = new Category(BuiltInCategory.OST_Grids, "Оси") { AllowsBoundParameters = false };
            var family = new Document("Семейство") { IsFamilyDocument = true };
            var failing = new Document("КР");
            failing.PostFailure("Ошибка", FailureSeverity.Error, false);

            AddResult refused = AddInRevit(doc, items.Take(1).ToList(), true, grids);
            AddResult rolledBack = AddInRevit(failing, items, true, _walls);

            Assert.Equal(0, refused.Added);
            Assert.Equal("«Марка узла»: Revit не принял привязку к отмеченным категориям", Assert.Single(refused.Failures));
            Assert.Equal(0, rolledBack.Added);
            Assert.StartsWith("Revit отменил добавление", Assert.Single(rolledBack.Failures));
            Assert.Single(AddInRevit(family, items, true, _walls).Failures);
        }

        [Fact]
        public void Rows_keep_their_keys_across_re_reads_and_update_in_place()
        {
            var doc = new Document("АР");
            string path = SharedFile();
            SharedParamItem first = Read(doc, path)[0];
            SharedParamItem again = Read(doc, path)[0];
            again.InProject = true;
            var row = new CheckRow { Param = first, Display = first.Display, Detail = first.Detail, SearchBlob = first.SearchBlob, IsChecked = true };
            var raised = new List<string>();
            row.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            row.Update(again);
            row.Update(null);

            Assert.Equal(first.Key, again.Key);
            Assert.Same(again, row.Param);
            Assert.True(row.IsChecked);
            Assert.Equal(new[] { "Detail" }, raised);
            Assert.Equal("Общие  ·  spec.string  ·  уже в проекте", row.Detail);
            Assert.Equal("Марка узла Общие spec.string", row.SearchBlob);
        }
    }
}
