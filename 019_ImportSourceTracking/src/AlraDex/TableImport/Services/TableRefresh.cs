using System;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.Core.Xlsx;
using AlraDex.TableImport.Models;
using ImportSourceTracking;
using TableLink = ImportSourceTracking.ImportRecord;
using TableLinkStore = Sheets.ImportRecordStore;

namespace AlraDex.TableImport.Services
{
    /// <summary>
    /// Builds a workbook's area into a view in one transaction and keeps the view's link to the file;
    /// refreshing a table builds it again from its link.
    /// </summary>
    public static class TableRefresh
    {
        /// <summary>Null when the table was rebuilt, else why not; <paramref name="warning"/> is what did not fit.</summary>
        public static string Refresh(Document doc, View view, TableLink link, out string warning)
        {
            warning = null;
            TableBuildResult built;
            string error = Import(doc, link.ToImportSettings(view.Name), view, out built);
            if (error == null) warning = built.Warning;
            return error;
        }

        /// <summary>
        /// Reads the sheet named by the settings and builds its area into <paramref name="existing"/>, or
        /// into a new view when it is null; the view gets the link with the file's size and write time.
        /// Null when done, else why not, and the model is left as it was.
        /// </summary>
        public static string Import(Document doc, ImportSettings s, View existing, out TableBuildResult built)
        {
            built = null;
            string error;
            XlsxSheet sheet = XlsxWorkbookReader.ReadSheet(s.LastFile, s.SheetName, out error);
            if (sheet == null) return error ?? "лист не прочитан";
            TableArea area = TableArea.Resolve(sheet, s, out error);
            if (area == null) return error;
            FileStamp stamp = FileStamp.Read(s.LastFile);
            try
            {
                using (Transaction tx = ApiContext.Begin(doc, "AlraDex: таблица из Excel"))
                {
                    TableBuildResult result = s.ViewKind == ImportViewKind.Schedule
                        ? ScheduleTableBuilder.Build(doc, sheet, area, s, existing as ViewSchedule)
                        : TableBuilder.Build(doc, sheet, area, s, existing);
                    if (!TableLinkStore.SaveRecord(result.View, TableLink.FromImportSettings(s, area.ToString(), stamp)))
                        return "не удалось записать связь вида с книгой";
                    string failure;
                    if (!ApiContext.Commit(tx, out failure)) return ApiContext.RolledBack("Revit отменил построение таблицы.", failure);
                    built = result;
                    return null;
                }
            }
            catch (Exception ex)
            {
                return RevitErrors.Explain(ex);
            }
        }
    }
}
