using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraDex.CadManager;
using AlraDex.CadManager.Models;
using AlraDex.CadManager.Services;
using AlraDex.CadManager.ViewModels;
using AlraDex.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 002, «CAD Менеджер»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class CadManagerTests
    {
        /// <summary>A plan, a linked DWG placed in the model, an imported DWG on the plan, and a wall.</summary>
        private sealed class Model : IDisposable
        {
            public readonly Document Doc = new Document("Корпус");
            public readonly string File = Path.GetTempFileName();
            public readonly View Plan;
            public readonly ImportInstance Link, Import;
            public readonly Element Wall;
            public readonly UIDocument UiDocument;

            public Model()
            {
                Plan = Doc.Add(new View { Name = "План 1", ViewType = ViewType.FloorPlan });
                var linkType = Doc.Add(new CADLinkType { Name = "Подоснова.dwg", ExternalFile = new ExternalFileReference(File) });
                var importType = Doc.Add(new CADLinkType { Name = "Штамп.dwg" });
                Link = Doc.Add(new ImportInstance { TypeId = linkType.Id, IsLinked = true });
                Import = Doc.Add(new ImportInstance { TypeId = importType.Id, OwnerViewId = Plan.Id });
                Wall = Doc.Add(new Element { Name = "Стена" });
                UiDocument = new UIApplication(Doc).Open(Doc);
            }

            public CadLinkInfo Info(ImportInstance insert) => CadLinkService.Collect(Doc).Single(i => i.InstanceId == insert.Id);

            public void Dispose() => System.IO.File.Delete(File);
        }

        /// <summary>Deletes as the window does: in a Revit turn of the work queue.</summary>
        private static bool DeleteInRevit(Model model, IEnumerable<CadLinkInfo> infos, out string error)
        {
            bool done = false;
            string reason = "not run";
            RevitQueue.Start();
            try
            {
                RevitQueue.Post(app => done = CadLinkService.DeleteMany(model.Doc, infos, out reason), "delete");
                ExternalEvent.RunPending(model.UiDocument.Application);
            }
            finally { RevitQueue.Stop(); }
            error = reason;
            return done;
        }

        [Fact]
        public void ModulePutsAButtonOnTheRibbonThatNamesItsCommand()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new CadManagerModule().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Связи").GetItems().Single();
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(CadManagerModule).Assembly.GetType(button.ClassName, true)));
        }

        [Fact]
        public void ListsEachInsertWithKindOwnerAndPathThenAgainByIdsSkippingOthers()
        {
            using (var model = new Model())
            {
                var all = CadLinkService.Collect(model.Doc);

                Assert.Equal(new[] { model.Link.Id, model.Import.Id }, all.Select(i => i.InstanceId));
                var link = all[0];
                Assert.Equal("Подоснова.dwg", link.Name);
                Assert.True(link.IsLinked && link.CanReload && link.CanOpenFolder);
                Assert.Equal(model.File, link.ExternalPath);
                Assert.Equal(string.Empty, link.OwnerViewIdText);
                var import = all[1];
                Assert.Equal("Штамп.dwg", import.Name);
                Assert.False(import.IsLinked || import.CanReload || import.CanOpenFolder);
                Assert.Equal("План 1", import.OwnerViewLabel);
                Assert.Equal(model.Plan.Id.Value.ToString(), import.OwnerViewIdText);

                var gone = model.Doc.Add(new ImportInstance()).Id;
                model.Doc.Delete(gone);
                var again = CadLinkService.Of(model.Doc, new[] { model.Import.Id, model.Wall.Id, gone, ElementId.InvalidElementId });
                Assert.Equal(new[] { model.Import.Id }, again.Select(i => i.InstanceId));
            }
        }

        [Fact]
        public void ShowsAnInsertReloadsALinkAndDeletesSeveralInOneTransaction()
        {
            using (var model = new Model())
            {
                Assert.Null(CadLinkService.Locate(model.UiDocument, model.Import.Id));
                Assert.Equal(new[] { model.Import.Id }, model.UiDocument.Selection.GetElementIds());
                Assert.Equal(new[] { model.Import.Id }, model.UiDocument.ShownElementIds);

                Assert.True(CadLinkService.Reload(model.Doc, model.Link.GetTypeId(), out string error));
                Assert.Null(error);
                Assert.False(CadLinkService.Reload(model.Doc, model.Import.GetTypeId(), out error));
                Assert.Contains("импорт", error);

                Assert.True(DeleteInRevit(model, CadLinkService.Collect(model.Doc), out error));
                Assert.Null(error);
                Assert.False(model.Link.IsValidObject || model.Import.IsValidObject);
                Assert.Empty(CadLinkService.Collect(model.Doc));
            }
        }

        [Fact]
        public void ARefusedDeleteGivesRevitsReasonAfterTheLead()
        {
            using (var model = new Model())
            {
                model.Doc.PostFailure("Элемент занят другим пользователем", FailureSeverity.Error, false, model.Link.Id);

                Assert.False(DeleteInRevit(model, new[] { model.Info(model.Link) }, out string error));

                string message = ApiContext.RolledBack("Revit отменил удаление, модель не изменена.", error);
                Assert.StartsWith("Revit отменил удаление, модель не изменена.", message);
                Assert.Contains("Элемент занят другим пользователем", message);
            }
        }

        [Fact]
        public void RowTellsKindPlaceAndSearchTextAndWhetherAnUpdateMovesItInTheFilter()
        {
            using (var model = new Model())
            {
                var link = new CadLinkItemViewModel(model.Info(model.Link));
                var import = new CadLinkItemViewModel(model.Info(model.Import));

                Assert.Equal("Связь", link.KindLabel);
                Assert.True(link.IsInModel);
                Assert.Equal("Импорт", import.KindLabel);
                Assert.False(import.IsInModel);
                Assert.Contains("План 1", import.SearchBlob);
                Assert.Contains(model.Import.Id.Value.ToString(), import.SearchBlob);

                var raised = new List<string>();
                link.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
                var info = link.Info;
                var newPath = new CadLinkInfo(info.InstanceId, info.TypeId, info.Name, true, info.OwnerViewLabel, "D:\\другой.dwg", info.InstanceIdText, info.OwnerViewIdText);
                Assert.False(link.Update(newPath));
                Assert.Contains(nameof(CadLinkItemViewModel.ExternalPath), raised);
                var renamed = new CadLinkInfo(info.InstanceId, info.TypeId, "Обмеры.dwg", true, info.OwnerViewLabel, info.ExternalPath, info.InstanceIdText, info.OwnerViewIdText);
                Assert.True(link.Update(renamed));
                Assert.Equal("Обмеры.dwg", link.Name);
                Assert.False(link.Update(null));
            }
        }

        [Fact]
        public void NoticesQuoteOneNameAndCountSeveral()
        {
            Assert.Equal("Вставка удалена в модели: «Штамп.dwg»", ReturnNotes.Deleted(new[] { "Штамп.dwg" }));
            Assert.Equal("Отмеченные вставки удалены в модели: 2", ReturnNotes.Deleted(new[] { "А", "Б" }));
            Assert.Equal("Вставка снова в модели: «Штамп.dwg»", ReturnNotes.Returned(new[] { "Штамп.dwg" }));
            Assert.Equal("Отмеченные вставки снова в модели: 3", ReturnNotes.Returned(new[] { "А", "Б", "В" }));
            Assert.Null(ReturnNotes.Deleted(new string[0]));
            Assert.Null(ReturnNotes.Returned(null));
        }

        [Fact]
        public void AGoneInsertIsNotShownAndALinkWithoutItsFileIsNotReloaded()
        {
            using (var model = new Model())
            {
                model.Doc.Delete(model.Import.Id);
                Assert.NotNull(CadLinkService.Locate(model.UiDocument, model.Import.Id));
                Assert.Empty(model.UiDocument.Selection.GetElementIds());

                File.Delete(model.File);
                Assert.False(CadLinkService.Reload(model.Doc, model.Link.GetTypeId(), out string error));
                Assert.Contains("не найден", error);
                Assert.False(CadLinkService.Reload(model.Doc, model.Wall.Id, out error));
                Assert.NotNull(error);
            }
        }

        [Fact]
        public void AnInsertOnAViewThatIsGoneKeepsItsOwnerIdAndDeleteSkipsWhatIsAlreadyGone()
        {
            using (var model = new Model())
            {
                var onPlan = model.Info(model.Import);
                model.Doc.Delete(model.Plan.Id);
                var orphan = new CadLinkItemViewModel(model.Info(model.Import));
                Assert.Equal(onPlan.OwnerViewIdText, orphan.Info.OwnerViewIdText);
                Assert.False(orphan.IsInModel);

                model.Doc.Delete(model.Import.Id);
                Assert.True(DeleteInRevit(model, new[] { onPlan, model.Info(model.Link) }, out string error));
                Assert.False(model.Link.IsValidObject);
            }
        }
    }
}
