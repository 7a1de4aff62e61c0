using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.CadManager.Models;

namespace AlraDex.CadManager.Services
{
    // Действия над CAD-вставками: показать, перезагрузить связь, удалить.
    public static partial class CadLinkService
    {
        /// <summary>Выделяет вставку и показывает её; null, если получилось, иначе текст ошибки.</summary>
        public static string Locate(UIDocument uidoc, ElementId instanceId)
        {
            Element element = uidoc != null && instanceId != null ? uidoc.Document.GetElement(instanceId) : null;
            if (element == null || !element.IsValidObject)
            {
                return "Вставка не найдена в модели.";
            }
            try
            {
                uidoc.Selection.SetElementIds(new List<ElementId> { instanceId });
                uidoc.ShowElements(instanceId);
                return null;
            }
            catch (Exception ex)
            {
                return RevitErrors.Explain(ex);
            }
        }

        /// <summary>Перезагружает связь из её файла; у импорта файла нет, он не перезагружается.</summary>
        public static bool Reload(Document doc, ElementId typeId, out string error)
        {
            error = null;
            CADLinkType type = doc != null && typeId != null ? doc.GetElement(typeId) as CADLinkType : null;
            if (type == null)
            {
                error = "Тип CAD-вставки не найден.";
                return false;
            }
            if (!type.IsExternalFileReference())
            {
                error = "Это импорт: он хранится в модели без файла, перезагрузить его нельзя.";
                return false;
            }
            try
            {
                LinkLoadResult result = type.Reload();
                if (result != null && LinkLoadResult.IsCodeSuccess(result.LoadResult))
                {
                    return true;
                }
                error = result != null && result.LoadResult == LinkLoadResultType.LinkNotFound
                    ? "Файл связи не найден, проверьте путь и доступность сервера."
                    : "Revit не перезагрузил связь" + (result != null ? " (код: " + result.LoadResult + ")." : ".");
                return false;
            }
            catch (Exception ex)
            {
                error = RevitErrors.Explain(ex);
                return false;
            }
        }

        /// <summary>
        /// Удаляет вставки одной транзакцией. Уже удалённые пропускаются. При отказе Revit error
        /// держит его причину, а вызывающий дописывает к ней своё (ApiContext.RolledBack).
        /// </summary>
        public static bool DeleteMany(Document doc, IEnumerable<CadLinkInfo> infos, out string error)
        {
            error = null;
            try
            {
                using (Transaction t = ApiContext.Begin(doc, "AlraDex: удаление CAD-вставок"))
                {
                    foreach (CadLinkInfo info in infos)
                    {
                        if (doc.GetElement(info.InstanceId) != null)
                        {
                            doc.Delete(info.InstanceId);
                        }
                    }
                    return ApiContext.Commit(t, out error);
                }
            }
            catch (Exception ex)
            {
                error = RevitErrors.Explain(ex);
                return false;
            }
        }
    }
}
