using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Dialogs;

namespace AlraDex.Core.Elements
{
    /// <summary>
    /// Работа с тем, что нашли в вебе: показать в 3D, создать вид, подрезать и спрятать остальное.
    ///
    /// По номеру элемента его можно сразу увидеть: приблизиться, выделить, а по кнопке - подрезать и изолировать.
    ///
    /// Подрезка и изоляция меняют модель, поэтому делаются отдельной транзакцией и только по отдельному действию,
    /// и обязательно разбирают ответ Revit: изоляцию на неподходящий вид он отказывается включать.
    /// </summary>
    public static class ElementViewService
    {
        /// <summary>
        /// Какой-то минимальный запас вокруг найденного. Без него вокруг одного элемента получается коробка
        /// нулевой толщины, и Revit отказывается создавать подрезку.
        /// </summary>
        private const double MinimumHalfMm = 50d;

        /// <summary>
        /// Показать найденное и выделить. Пока Revit показывает элементы, его диалоги заглушены.
        /// </summary>
        public static string ShowAndSelect(UIDocument uidoc, IList<LocatedElement> found)
        {
            if (uidoc == null)
            {
                return "Нет открытой модели.";
            }

            if (found == null || found.Count == 0)
            {
                return "Нечего показывать.";
            }

            // Наружу Revit элемент связи не отдаёт: ShowElements ждёт id элемента текущей модели, и id-то у него свои.
            // Поэтому показываем то, что на своей модели, а до того, что в связи, дотягиваемся выделением - оно без id.
            var hostIds = found.Where(f => !f.InLink).Select(f => f.Element.Id).Distinct().ToList();
            try
            {
                if (hostIds.Count > 0)
                {
                    // The suppression is active only while ShowElements runs. With a null log,
                    // dialog answers go unrecorded.
                    using (var suppression = new DialogSuppression(uidoc.Application, null))
                    {
                        suppression.Start();
                        uidoc.ShowElements(hostIds);
                    }
                }
                // Selection runs after ShowElements, so it is applied in the view that
                // ShowElements may have switched to.
                Select(uidoc, found, hostIds);
            }
            catch (Exception e)
            {
                return RevitErrors.Explain(e);
            }

            return null;
        }

        /// <summary>Только выделить, без переключения вида.</summary>
        public static string Select(UIDocument uidoc, IList<LocatedElement> found)
        {
            if (uidoc == null)
            {
                return "Нет открытой модели.";
            }

            if (found == null || found.Count == 0)
            {
                return "Нечего выделять.";
            }

            try
            {
                var hostIds = found.Where(f => !f.InLink).Select(f => f.Element.Id).Distinct().ToList();
                Select(uidoc, found, hostIds);
            }
            catch (Exception e)
            {
                return RevitErrors.Explain(e);
            }

            return null;
        }

        /// <summary>
        /// Shared by ShowAndSelect and Select. Link elements can only be selected through a
        /// Reference made into a link reference; hostIds is the fallback when SetReferences throws
        /// or no reference could be built.
        /// </summary>
        private static void Select(UIDocument uidoc, IList<LocatedElement> found, IList<ElementId> hostIds)
        {
            var references = new List<Reference>();
            foreach (var item in found)
            {
                try
                {
                    // A failure on one element skips only that element, so the rest of the
                    // selection still goes through.
                    var reference = new Reference(item.Element);
                    references.Add(item.InLink ? reference.CreateLinkReference(item.Link) : reference);
                }
                catch
                {
                    // элемент, который ссылкой не выделить, тихо опускаем
                }
            }

            try
            {
                if (references.Count > 0)
                {
                    uidoc.Selection.SetReferences(references);
                    // Once references are set, hostIds is not used; the id-based set would replace
                    // this selection.
                    return;
                }
            }
            catch
            {
                // выделение ссылкой не вышло - пробуем просто по id
            }

            // In this fallback, elements from links drop out of the selection, because hostIds
            // holds only host ids.
            uidoc.Selection.SetElementIds(hostIds.ToList());
        }

        /// <summary>
        /// Изолировать найденное во <em>временном</em> режиме на текущем виде. Отменить можно без транзакции: выключить
        /// изоляцию или кнопкой на панели вида. На виде без геометрии Revit такое отказывается принять, и это честно
        /// сказать, а не делать вид, что скрыл.
        /// </summary>
        public static string IsolateInActiveView(UIDocument uidoc, IList<LocatedElement> found)
        {
            if (uidoc == null || uidoc.Document == null)
            {
                return "Нет открытой модели.";
            }

            if (found == null || found.Count == 0)
            {
                return "Нечего изолировать.";
            }

            var view = uidoc.ActiveView;
            if (view == null)
            {
                return "Нет активного вида.";
            }

            // Link elements become the id of their link instance, so isolation hides or shows
            // whole links rather than single link elements.
            var ids = IsolationIds(found);
            if (ids.Count == 0)
            {
                return "Нечего изолировать.";
            }

            // A temporary isolation still changes the view, so it needs an open transaction.
            using (var tx = ApiContext.Begin(uidoc.Document, "AlraDex: изоляция найденного"))
            {
                try
                {
                    view.IsolateElementsTemporary(ids);
                }
                catch (Exception e)
                {
                    // Roll back before returning, so the using block does not dispose a
                    // transaction that is still open.
                    tx.RollBack();
                    return "На этом виде изоляция не работает: " + RevitErrors.Explain(e);
                }

                if (!ApiContext.Commit(tx, out var cause))
                {
                    return ApiContext.RolledBack("Revit отменил изоляцию, вид остался как был.", cause);
                }
            }

            try
            {
                // Runs only after the commit, so the screen shows the committed state.
                uidoc.RefreshActiveView();
            }
            catch
            {
                // освежить экран не вышло - не страшно, режим всё равно включён
            }

            return null;
        }

        /// <summary>
        /// Подрезать отдельный 3D-вид по элементу и оставить в нём только его. Вид находится по имени или создаётся.
        /// </summary>
        public static string Clip(UIDocument uidoc, string viewName, BoundingBoxXYZ box, IList<LocatedElement> isolate)
        {
            if (uidoc == null || uidoc.Document == null)
            {
                return "Нет открытой модели.";
            }

            if (box == null)
            {
                return "Не от чего строить подрезку.";
            }

            var doc = uidoc.Document;

            View3D view;
            try
            {
                // Свою транзакцию вид получает внутри: иначе делать его активным пришлось бы чужой, открытой транзакцией,
                // а её отмена вид не убрала бы - получился бы мусор в модели.
                view = FindOrCreateView(doc, viewName);
            }
            catch (Exception e)
            {
                return "Не удалось создать вид: " + RevitErrors.Explain(e);
            }

            if (view == null)
            {
                return "В проекте нет типа 3D-вида: создать вид не из чего.";
            }

            // The view is activated before the transaction starts. Switching the active view is
            // not allowed while a transaction is open in the document.
            if (!Activate(uidoc, view))
            {
                return "Не удалось переключиться на вид «" + view.Name + "»: откройте его вручную.";
            }

            // A null isolate list means clipping only, with no isolation.
            var ids = isolate == null ? new List<ElementId>() : IsolationIds(isolate);

            using (var tx = ApiContext.Begin(doc, "AlraDex: подрезка вида по найденному"))
            {
                try
                {
                    // The view is reset first, so an isolation left from an earlier run, or a
                    // template, cannot override the new section box and isolation.
                    ResetView(view);
                    // The section box is turned on before its bounds are set.
                    view.IsSectionBoxActive = true;
                    view.SetSectionBox(box);
                    if (ids.Count > 0)
                    {
                        view.IsolateElementsTemporary(ids);
                    }
                }
                catch (Exception e)
                {
                    tx.RollBack();
                    return "Не удалось настроить вид: " + RevitErrors.Explain(e);
                }

                if (!ApiContext.Commit(tx, out var cause))
                {
                    return ApiContext.RolledBack("Revit отменил настройку вида, подрезка не применена.", cause);
                }
            }

            try
            {
                uidoc.RefreshActiveView();
            }
            catch
            {
                // освежить экран не вышло - не страшно, подрезка уже стоит
            }

            return null;
        }

        /// <summary>
        /// Коробка, в которую надо вписать найденное, с небольшим запасом вокруг: ровно по габаритам получаются
        /// элементы на самом краю кадра.
        ///
        /// Коробки передаются готовыми, в координатах того вида, где подрезка будет стоять. Если готовых
        /// коробок нет, то граница берётся по точкам с той же поправкой.
        /// </summary>
        public static BoundingBoxXYZ BuildBox(IEnumerable<BoundingBoxXYZ> boxes, IEnumerable<XYZ> points, double marginMm)
        {
            // The extremes start from the opposite ends, so the first box or point overwrites
            // them. "any" tracks whether anything was seen, so these sentinel values are never
            // returned.
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var minZ = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            var maxZ = double.MinValue;
            var any = false;

            foreach (var box in boxes ?? Enumerable.Empty<BoundingBoxXYZ>())
            {
                if (box == null)
                {
                    continue;
                }

                any = true;
                minX = Math.Min(minX, box.Min.X);
                maxX = Math.Max(maxX, box.Max.X);
                minY = Math.Min(minY, box.Min.Y);
                maxY = Math.Max(maxY, box.Max.Y);
                minZ = Math.Min(minZ, box.Min.Z);
                maxZ = Math.Max(maxZ, box.Max.Z);
            }

            // Points are used only when no non-null box came in. Boxes and points are never mixed.
            if (!any)
            {
                foreach (var point in points ?? Enumerable.Empty<XYZ>())
                {
                    if (point == null)
                    {
                        continue;
                    }

                    any = true;
                    minX = Math.Min(minX, point.X);
                    maxX = Math.Max(maxX, point.X);
                    minY = Math.Min(minY, point.Y);
                    maxY = Math.Max(maxY, point.Y);
                    minZ = Math.Min(minZ, point.Z);
                    maxZ = Math.Max(maxZ, point.Z);
                }

                if (!any)
                {
                    return null;
                }
            }

            // A negative margin counts as zero. Both values are in millimetres and converted to
            // Revit internal units (feet).
            var margin = UnitUtils.ConvertToInternalUnits(Math.Max(marginMm, 0d), UnitTypeId.Millimeters);
            var floor = UnitUtils.ConvertToInternalUnits(MinimumHalfMm, UnitTypeId.Millimeters);

            // Each half-extent is padded to at least MinimumHalfMm. For example, with a 20 mm
            // margin and a wall 40 mm thick, the padding is max(20, 50 - 20) = 30 mm on each side,
            // giving a 100 mm thickness. With a 2 m extent, only the 20 mm margin is used.
            var dx = Math.Max(margin, floor - (maxX - minX) / 2d);
            var dy = Math.Max(margin, floor - (maxY - minY) / 2d);
            var dz = Math.Max(margin, floor - (maxZ - minZ) / 2d);

            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX - dx, minY - dy, minZ - dz),
                Max = new XYZ(maxX + dx, maxY + dy, maxZ + dz)
            };
        }

        /// <summary>Тот же подсчёт на найденном, когда своих коробок под рукой нет.</summary>
        public static BoundingBoxXYZ BuildBox(IEnumerable<LocatedElement> found, double marginMm)
        {
            // HostBox is expected in host coordinates, so boxes of link elements come already
            // transformed.
            return BuildBox(found == null ? null : found.Select(f => f.HostBox), null, marginMm);
        }

        /// <summary>
        /// Id элементов для изоляции - только те, что лежат в <em>этой</em> модели. Элемент связи наружу id не отдаёт,
        /// поэтому вместо него берётся сама связь.
        /// </summary>
        public static List<ElementId> IsolationIds(IEnumerable<LocatedElement> found)
        {
            var ids = new List<ElementId>();
            var seen = new HashSet<ElementId>();
            foreach (var item in found ?? Enumerable.Empty<LocatedElement>())
            {
                if (item == null || item.Element == null)
                {
                    continue;
                }

                // Deduplication runs after the mapping, so several found elements from one link
                // produce that link's id only once.
                var id = item.InLink ? item.Link.Id : item.Element.Id;
                if (id != null && seen.Add(id))
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        /// <summary>
        /// Символы, которые в имени вида заменяются на «_».
        /// </summary>
        public static readonly char[] ForbiddenNameChars = { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };

        /// <summary>
        /// Привести имя к тому виду, который Revit принимает: запрещённые символы и управляющие заменить на «_» и
        /// обрезать края. Пустое имя заменяется запасным.
        /// </summary>
        public static string SafeViewName(string text, string fallback)
        {
            var result = (text ?? string.Empty).ToCharArray();
            for (var i = 0; i < result.Length; i++)
            {
                // Control characters are replaced as well as the listed characters.
                if (Array.IndexOf(ForbiddenNameChars, result[i]) >= 0 || char.IsControl(result[i]))
                {
                    result[i] = '_';
                }
            }

            var name = new string(result).Trim();
            // fallback is returned as given, without being cleaned.
            return name.Length == 0 ? fallback : name;
        }

        public static View3D FindOrCreateView(Document doc, string name)
        {
            if (doc == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // An existing view with the same name, compared case-insensitively, is reused, so
            // repeated runs do not create duplicates.
            var existing = FindView3D(doc, name);
            if (existing != null)
            {
                return existing;
            }

            // The type is checked before the transaction opens, so a project without a 3D view
            // type returns null without starting one.
            if (FindView3DType(doc) == null)
            {
                return null;
            }

            using (var tx = ApiContext.Begin(doc, "AlraDex: вид для подрезки"))
            {
                // nameRequired is false: a name clash does not abort creation, and the view keeps
                // its default name.
                var view = CreateIsometric(doc, name, nameRequired: false);
                try
                {
                    view.DetailLevel = ViewDetailLevel.Fine;
                }
                catch
                {
                    // чужой вид может не уметь детализацию - вид создан, и этого достаточно
                }

                if (!ApiContext.Commit(tx, out var cause))
                {
                    // A throw here lets Clip report the cause through its own catch.
                    throw new InvalidOperationException(ApiContext.RolledBack("Revit отменил создание вида.", cause));
                }

                return view;
            }
        }

        /// <summary>3D-вид в этой модели с таким именем.</summary>
        public static View3D FindView3D(Document doc, string name)
        {
            if (doc == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            return new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Тип 3D-вида, в котором можно создавать новые виды.</summary>
        public static ViewFamilyType FindView3DType(Document doc)
        {
            if (doc == null)
            {
                return null;
            }

            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
        }

        /// <summary>
        /// Создать изометрический 3D-вид. Вызывать внутри транзакции: новый вид - изменение модели. Имя ставится
        /// отдельной попыткой, потому что занятое имя и лишние символы Revit отвергает, и вид остался бы с
        /// именем по умолчанию.
        /// </summary>
        public static View3D CreateIsometric(Document doc, string name, bool nameRequired)
        {
            var type = FindView3DType(doc);
            if (type == null)
            {
                throw new InvalidOperationException("В проекте нет типа 3D-вида: создать вид не из чего.");
            }

            var view = View3D.CreateIsometric(doc, type.Id);

            if (nameRequired)
            {
                // имя занято - честно падаем: транзакция откатится, полувид не останется
                view.Name = name;
            }
            else
            {
                try
                {
                    view.Name = name;
                }
                catch
                {
                    // не получилось: у вида будет имя по умолчанию ("{3D}" и подобное)
                }
            }

            try
            {
                // тонирование с кромками
                view.DisplayStyle = DisplayStyle.ShadingWithEdges;
            }
            catch
            {
                // чужие виды могут не уметь такой стиль - вид создан, и этого достаточно
            }

            return view;
        }

        /// <summary>
        /// Снять со вида то, что мешало бы: временные режимы и применённый шаблон.
        /// Вызывать внутри транзакции.
        /// </summary>
        public static void ResetView(View view)
        {
            if (view == null)
            {
                return;
            }

            try
            {
                view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
            }
            catch
            {
                // именно на этом виде изоляции не стояло - нечего снимать
            }

            try
            {
                view.DisableTemporaryViewMode(TemporaryViewMode.RevealHiddenElements);
            }
            catch
            {
                // не было
            }

            try
            {
                view.DisableTemporaryViewMode(TemporaryViewMode.RevealConstraints);
            }
            catch
            {
                // не было
            }

            try
            {
                // A template would override the section box and display settings, so it is
                // detached.
                if (view.ViewTemplateId != ElementId.InvalidElementId)
                {
                    view.ViewTemplateId = ElementId.InvalidElementId;
                }
            }
            catch
            {
                // чужой вид может не позволить снять шаблон: тогда часть элементов могут не показаться
            }
        }

        /// <summary>
        /// Сделать вид активным. Если прямой установкой не вышло, просим Revit переключиться сам - так бывает, когда
        /// вид временно неактивен. Если и так не вышло - false.
        /// </summary>
        public static bool Activate(UIDocument uidoc, View view)
        {
            if (uidoc == null || view == null)
            {
                return false;
            }

            try
            {
                if (uidoc.ActiveView != null && uidoc.ActiveView.Id == view.Id)
                {
                    return true;
                }

                // If setting ActiveView directly throws, RequestViewChange is tried. That request
                // only queues the switch, so true here does not mean the view is already active.
                uidoc.ActiveView = view;
                return true;
            }
            catch
            {
                try
                {
                    uidoc.RequestViewChange(view);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
