using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.RevitServer;
using AlraDex.LinkManager;
using AlraDex.LinkManager.Models;
using AlraDex.LinkManager.Services;
using AlraDex.LinkManager.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitServerStandIn;
using Xunit;

namespace AlraDex.Tests
{
    /// <summary>Part 031, «Менеджер связей»: its jobs on the Revit stand-in, then the rules they rest on.</summary>
    [Collection("profile")]
    public class LinkManagerTests
    {
        /// <summary>
        /// A workshared model with RVT links in every status: АР loaded from a file on disk (two
        /// placements), КР unloaded from a drive path, ОВ not found on a server, ВК unloaded locally,
        /// ЭО in a closed workset, and a nested link.
        /// </summary>
        private sealed class Model : IDisposable
        {
            public readonly string Folder = Directory.CreateTempSubdirectory("alradex-links-").FullName;
            public readonly Document Doc = new Document("Корпус") { IsWorkshared = true };
            public readonly RevitLinkType Ar, Kr, Ov, Vk, Eo;
            public readonly RevitLinkInstance ArFirst, ArSecond, KrOnly;
            public readonly UIDocument UiDocument;

            public Model()
            {
                Doc.GetWorksetTable().Add(new Workset(new WorksetId(1), "Связи"));
                Doc.GetWorksetTable().Add(new Workset(new WorksetId(2), "Общие"));
                Ar = Link("АР.rvt", File("АР.rvt"), LinkedFileStatus.Loaded);
                Ar.WorksetId = new WorksetId(1);
                Kr = Link("КР.rvt", "C:/Проект/КР.rvt", LinkedFileStatus.Unloaded);
                Ov = Link("ОВ.rvt", "RSN://srv/Проект/ОВ.rvt", LinkedFileStatus.NotFound);
                Vk = Link("ВК.rvt", "D:/Проект/ВК.rvt", LinkedFileStatus.LocallyUnloaded);
                Eo = Link("ЭО.rvt", "D:/Проект/ЭО.rvt", LinkedFileStatus.InClosedWorkset);
                Link("Вложенная.rvt", "D:/Проект/Вложенная.rvt", LinkedFileStatus.Loaded).IsNestedLink = true;
                ArFirst = Doc.Add(new RevitLinkInstance(null) { TypeId = Ar.Id, WorksetId = new WorksetId(2) });
                ArSecond = Doc.Add(new RevitLinkInstance(null) { TypeId = Ar.Id, WorksetId = new WorksetId(1) });
                KrOnly = Doc.Add(new RevitLinkInstance(null) { TypeId = Kr.Id });
                UiDocument = new UIApplication(Doc).Open(Doc);
            }

            public RevitLinkType Link(string name, string path, LinkedFileStatus status) =>
                Doc.Add(new RevitLinkType { Name = name, ExternalFile = new ExternalFileReference(path), FileStatus = status });

            /// <summary>A model file on disk, in the given folder under the model's own.</summary>
            public string File(string name, string folder = "")
            {
                string path = Path.Combine(Folder, folder, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, "rvt");
                return path;
            }

            public RvtLinkInfo Info(RevitLinkType type) => RvtLinkService.Collect(Doc).Single(i => i.TypeId == type.Id);

            public void Dispose() => Directory.Delete(Folder, true);
        }

        /// <summary>Runs the work as the window does: in a Revit turn of the work queue.</summary>
        private static T InRevit<T>(Model model, Func<T> work) =>
            RevitTurn.Run(model.UiDocument.Application, "links", work);

        [Fact]
        public void ModulePutsAButtonOnTheRibbonThatNamesItsCommand()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new LinkManagerModule().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Связи").GetItems().Single();
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(LinkManagerModule).Assembly.GetType(button.ClassName, true)));
        }

        [Fact]
        public void ListsEachLinkWithStatusWorksetsPathAndPlacementsForSearchAndFilter()
        {
            using (var model = new Model())
            {
                var rows = RvtLinkService.Collect(model.Doc).Select(i => new RvtLinkItemViewModel(i)).ToList();

                Assert.Equal(new[] { "АР.rvt", "КР.rvt", "ОВ.rvt", "ВК.rvt", "ЭО.rvt" }, rows.Select(r => r.Name));
                Assert.Equal(new[] { "Загружена", "Выгружена", "Не найдена", "Выгружена локально", "Рабочий набор закрыт" }, rows.Select(r => r.StatusLabel));
                Assert.Equal(new[] { "loaded", "unloaded", "notfound", "unloaded", "other" }, rows.Select(r => r.StatusCategory));
                var ar = rows[0];
                Assert.Equal("Связи", ar.TypeWorksetName);
                Assert.Equal("Общие (неск.)", ar.InstanceWorksetName);
                Assert.Equal(2, ar.PlacementCount);
                Assert.Equal(new[] { model.ArFirst.Id, model.ArSecond.Id }, ar.Info.InstanceIds);
                Assert.Equal("C:/Проект/КР.rvt", rows[1].Path);
                Assert.True(rows[1].CanRepath && rows[1].CanOpenFolder);
                Assert.False(rows[2].CanRepath || rows[2].CanLocate);
                Assert.Contains("Общие", ar.SearchBlob);
                Assert.Contains(model.Ar.Id.Value.ToString(), ar.SearchBlob);
            }
        }

        [Fact]
        public void UnloadsAndReloadsALinkAndTellsAMissingFileAsNotFound()
        {
            using (var model = new Model())
            {
                Assert.True(RvtLinkService.UnloadLink(model.Doc, model.Ar.Id, out string error));
                Assert.Equal("Выгружена", model.Info(model.Ar).StatusLabel);

                Assert.True(RvtLinkService.ReloadLink(model.Doc, model.Ar.Id, out error, out bool missing));
                Assert.False(missing);
                Assert.Equal("Загружена", model.Info(model.Ar).StatusLabel);

                Assert.False(RvtLinkService.ReloadLink(model.Doc, model.Kr.Id, out error, out missing));
                Assert.True(missing);
                Assert.StartsWith("Файл модели не найден", error);
                Assert.Equal("notfound", new RvtLinkItemViewModel(model.Info(model.Kr)).StatusCategory);
            }
        }

        [Fact]
        public void RepathsALinkToAFileOrAServerPathAndCheckedLinksFromAFolderByName()
        {
            using (var model = new Model())
            {
                string newKr = model.File("КР.rvt", "новые");
                Assert.True(RvtLinkService.RepathLink(model.Doc, model.Kr.Id, newKr, out string error));
                Assert.Equal(newKr, model.Info(model.Kr).Path);
                Assert.Equal("Загружена", model.Info(model.Kr).StatusLabel);
                model.Doc.Application.ModelFiles["RSN://srv2/Проект/ОВ.rvt"] = new Document("ОВ");
                Assert.True(RvtLinkService.RepathLink(model.Doc, model.Ov.Id, "RSN://srv2/Проект/ОВ.rvt", out error));
                Assert.Equal("RSN://srv2/Проект/ОВ.rvt", model.Info(model.Ov).Path);

                string folder = Path.Combine(model.Folder, "папка");
                model.File("ВК.rvt", "папка");
                model.File("ЭО.rvt", "папка");
                var kr = model.Link("КР-2.rvt", "C:/Проект/КР-2.rvt", LinkedFileStatus.Unloaded);
                var checkedLinks = new[] { model.Vk, model.Eo, kr, model.Ov }.Select(model.Info).ToList();

                BatchRepathResult result = RvtLinkService.RepathFromFolder(model.Doc, checkedLinks, folder);

                Assert.Equal(1, result.Ok);
                Assert.Equal(Path.Combine(folder, "ВК.rvt"), model.Info(model.Vk).Path);
                Assert.Equal(1, result.Failed);
                Assert.StartsWith("ЭО.rvt: Связь в закрытом рабочем наборе", result.FailureDetails.Single());
                Assert.Equal(new[] { "КР-2.rvt" }, result.NotFound);
                Assert.Equal(2, result.Skipped);
                Assert.StartsWith("ОВ.rvt: связь не с диска", result.SkippedDetails.Single());
            }
        }

        [Fact]
        public void AddsLinksFromFilesAndServerPathsBySharedCoordinatesOrOrigin()
        {
            using (var model = new Model())
            using (var server = new RevitServer(model.Folder))
            {
                model.File("ИОС.rvt", "Проект");
                model.File("задание.txt", "Проект");
                string shared = model.File("Генплан.rvt"), other = model.File("Соседи.rvt");
                model.Doc.SharesCoordinatesWith.Add(shared);
                model.UiDocument.Application.Application.RevitServerNetworkHosts.Add(server.Host);
                string host = model.Doc.Application.GetRevitServerNetworkHosts().Single();

                Assert.True(RevitServerClient.GetContents(host, "2024", RevitServerClient.BuildFolderPath(new[] { "Проект" }),
                    out List<string> folders, out List<string> models, out string error), error);
                Assert.Equal(new[] { "задание.txt", "ИОС.rvt" }, models);
                string rsn = RevitServerClient.BuildModelRsn(host, new[] { "Проект" }, "ИОС.rvt");
                model.Doc.Application.ModelFiles[rsn] = new Document("ИОС");

                bool fellBack = true;
                Assert.True(InRevit(model, () => RvtLinkService.AddLink(model.Doc, rsn, ImportPlacement.Origin, out error, out fellBack)), error);
                Assert.False(fellBack);
                Assert.True(InRevit(model, () => RvtLinkService.AddLink(model.Doc, shared, ImportPlacement.Shared, out error, out fellBack)), error);
                Assert.False(fellBack);
                Assert.True(InRevit(model, () => RvtLinkService.AddLink(model.Doc, other, ImportPlacement.Shared, out error, out fellBack)), error);
                Assert.True(fellBack);

                var added = RvtLinkService.Collect(model.Doc).Skip(5).ToList();
                Assert.Equal(new[] { "ИОС.rvt", "Генплан.rvt", "Соседи.rvt" }, added.Select(i => i.Name));
                Assert.Equal(rsn, added[0].Path);
                Assert.All(added, i => Assert.Equal(1, i.PlacementCount));
            }
        }

        [Fact]
        public void DeletesLinksWithTheirInstancesAndReportsWhatStayed()
        {
            using (var model = new Model())
            {
                var ar = model.Info(model.Ar);
                DeleteResult result = InRevit(model, () => RvtLinkService.DeleteMany(model.Doc, new[] { ar, ar, model.Info(model.Kr) }));

                Assert.Equal(2, result.Deleted);
                Assert.Equal(0, result.Failed);
                Assert.False(model.ArFirst.IsValidObject || model.ArSecond.IsValidObject || model.KrOnly.IsValidObject);
                Assert.Equal(new[] { "ОВ.rvt", "ВК.rvt", "ЭО.rvt" }, RvtLinkService.Collect(model.Doc).Select(i => i.Name));

                model.Eo.CanBeDeleted = false;
                result = InRevit(model, () => RvtLinkService.DeleteMany(model.Doc, new[] { model.Info(model.Eo), model.Info(model.Ov) }));

                Assert.Equal(1, result.Deleted);
                Assert.Equal(1, result.Failed);
                Assert.StartsWith("Revit не даёт удалить этот элемент", result.Error);
                Assert.True(result.AnyClosedWorksetFailed);
            }
        }

        [Fact]
        public void LocatesAnInstanceAndPostsTheWorksetsDialogOfASharedModelOnly()
        {
            using (var model = new Model())
            {
                RvtLinkService.Locate(model.UiDocument, model.Info(model.Ar).FirstInstanceId);
                Assert.Equal(new[] { model.ArFirst.Id }, model.UiDocument.Selection.GetElementIds());
                Assert.Equal(new[] { model.ArFirst.Id }, model.UiDocument.ShownElementIds);

                Assert.True(RvtLinkService.PostOpenWorksetsDialog(model.UiDocument));
                Assert.Equal("Worksets", model.UiDocument.Application.PostedCommand.Name);

                var single = new UIApplication(new Document("Один файл")).ActiveUIDocument;
                Assert.False(RvtLinkService.PostOpenWorksetsDialog(single));
                Assert.Null(single.Application.PostedCommand);
            }
        }

        [Fact]
        public void RowsFollowTheModelAndAFileMissingOnDiskShowsAsNotFound()
        {
            using (var model = new Model())
            {
                var row = new RvtLinkItemViewModel(model.Info(model.Ar));
                var raised = new List<string>();
                row.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

                Assert.False(row.Update(RvtLinkService.Reread(model.Doc, row.Info)));
                model.Ar.Unload(null);
                Assert.True(row.Update(RvtLinkService.Reread(model.Doc, row.Info)));
                Assert.Equal(new[] { string.Empty }, raised);
                Assert.Equal("Выгружена", row.StatusLabel);

                Assert.True(row.Update(row.Info.WithFile(LinkFile.Unknown)));
                Assert.Equal(LinkFiles.CheckingLabel, row.StatusLabel);
                Assert.True(row.Update(row.Info.WithFile(LinkFile.Missing)));
                Assert.Equal(LinkFiles.NotFoundLabel, row.StatusLabel);
                Assert.Equal("notfound", row.StatusCategory);

                model.Doc.Delete(model.ArSecond.Id);
                Assert.Equal(new[] { model.ArFirst.Id }, RvtLinkService.Reread(model.Doc, row.Info).InstanceIds);
                model.Doc.Delete(model.Ar.Id);
                Assert.Null(RvtLinkService.Reread(model.Doc, row.Info));
            }
        }
        [Fact]
        public void PreviewShowsWhatTheHoveredOrFocusedLinkWouldGetAndLeavesOutWhatCannotTakeIt()
        {
            using (var model = new Model())
            {
                var rows = RvtLinkService.Collect(model.Doc).Select(i => new RvtLinkItemViewModel(i)).ToList();
                var shown = rows.Skip(1).ToList();
                var preview = new LinkPreview(() => shown, () => rows);

                preview.Focus(rows[0]);
                Assert.Same(rows[1], preview.Item);
                Assert.Equal(LinkAction.None, preview.Action);
                Assert.StartsWith("Связь выгружена", preview.Caption);

                preview.Hover(rows[1], LinkAction.Unload);
                Assert.Equal(LinkAction.None, preview.Action);
                preview.Hover(null, LinkAction.Repath);
                Assert.Equal(LinkAction.Repath, preview.Action);
                Assert.StartsWith("«Переписать пути»", preview.Caption);
                rows[0].IsChecked = true;
                Assert.Equal(LinkAction.None, preview.Action);
                Assert.StartsWith("Кнопки сверху работают по отмеченным связям", preview.Caption);
                preview.Hover(null, LinkAction.Add);
                Assert.Equal(LinkAction.Add, preview.Action);

                shown.Clear();
                preview.Hover(null, LinkAction.None);
                Assert.Null(preview.Item);
                Assert.Equal("Связей в списке нет.", preview.Caption);
            }
        }

        [Fact]
        public void LinkInfoCountsNotFoundAsUnloadedLocatesOnlyPlacedLinksAndComparesInstancesInOrder()
        {
            using (var model = new Model())
            {
                Assert.True(model.Info(model.Ov).Unloaded);
                Assert.False(model.Info(model.Vk).Unloaded);
                Assert.True(model.Info(model.Kr).CanLocate);
                Assert.False(model.Info(model.Ov).CanLocate);

                var ar = model.Info(model.Ar);
                Assert.Same(ar, ar.WithFile(LinkFile.NotChecked));
                Assert.True(ar.SameAs(model.Info(model.Ar)));
                var swapped = new RvtLinkInfo(ar.TypeId, ar.FirstInstanceId, ar.Name, ar.Status, ar.StatusLabel, ar.TypeWorksetName,
                    ar.InstanceWorksetName, ar.Path, ar.IsLocalFile, ar.PlacementCount, ar.TypeIdText, ar.InstanceIds.Reverse().ToList());
                Assert.False(ar.SameAs(swapped));
                Assert.False(ar.SameAs(null));
            }
        }

        [Fact]
        public void ActionsOnAWrongIdABlankOrMissingPathOrAClosedWorksetSayWhyAndChangeNothing()
        {
            using (var model = new Model())
            {
                Assert.False(RvtLinkService.UnloadLink(model.Doc, ElementId.InvalidElementId, out string error));
                Assert.Equal("Связь не найдена.", error);
                Assert.False(RvtLinkService.ReloadLink(model.Doc, model.ArFirst.Id, out error, out bool missing));
                Assert.Equal("Тип связи не найден.", error);
                Assert.False(RvtLinkService.RepathLink(model.Doc, model.Kr.Id, "", out error));
                Assert.Equal("Путь не задан.", error);

                string file = model.File("ЭО.rvt");
                Assert.False(RvtLinkService.RepathLink(model.Doc, model.Eo.Id, file, out error));
                Assert.StartsWith("Связь в закрытом рабочем наборе", error);
                Assert.False(RvtLinkService.RepathLink(model.Doc, model.Kr.Id, "C:/Нет/КР.rvt", out error));
                Assert.EndsWith("(статус: Выгружена)", error);
                Assert.False(RvtLinkService.RepathLink(model.Doc, model.Ar.Id, "C:/Нет/АР.rvt", out error));
                Assert.Equal("Файл модели не найден, проверьте путь и доступность сервера.", error);
                Assert.Equal("C:/Проект/КР.rvt", model.Info(model.Kr).Path);

                bool fellBack = true;
                Assert.False(InRevit(model, () => RvtLinkService.AddLink(model.Doc, "C:/Нет/Новая.rvt", ImportPlacement.Shared, out error, out fellBack)));
                Assert.StartsWith("Файл модели не найден", error);
                Assert.False(fellBack);
                Assert.Equal(5, RvtLinkService.Collect(model.Doc).Count);
            }
        }

        [Fact]
        public void ALinkWithoutANameOrWorksharingIsStillListed()
        {
            var doc = new Document("Один файл");
            var type = doc.Add(new RevitLinkType { Name = " ", WorksetId = new WorksetId(1) });
            doc.Add(new RevitLinkInstance(null) { TypeId = type.Id });

            var info = RvtLinkService.Collect(doc).Single();

            Assert.Equal("(без имени)", info.Name);
            Assert.Equal(string.Empty, info.TypeWorksetName + info.InstanceWorksetName + info.Path);
            Assert.False(info.IsLocalFile);
        }

        [Fact]
        public void NoticesNameTheLinksGoneOrBackAndSayNothingWithoutThem()
        {
            Assert.StartsWith("Связь удалена в модели: ", ReturnNotes.Deleted(new[] { "АР.rvt" }));
            Assert.StartsWith("Связи снова в модели: ", ReturnNotes.Returned(new[] { "АР.rvt", "КР.rvt" }));
            Assert.Null(ReturnNotes.Deleted(new string[0]));
            Assert.Null(ReturnNotes.Returned(null));
        }
    }
}
