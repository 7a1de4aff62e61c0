using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.ScheduleExport.Models;
using AlraDex.ScheduleExport.Services;

namespace ScheduleExport
{
    public partial class ScheduleExportViewModel
    {
        /// <summary>The texts of <see cref="OutputMode"/>, as the window's output preview names them.</summary>
        public const string ModeExcelBook = "Один файл XLSX";
        public const string ModeExcelSheets = "Отдельные файлы XLSX";
        public const string ModeCsvFiles = "Отдельные файлы CSV";

        /// <summary>
        /// Reads the schedules and writes them to the folder: one book with a sheet each, or a file each
        /// named prefix + schedule name; then reports and opens the folder as the setting says.
        /// </summary>
        private void ExportViews(List<ScheduleEntry> entries, string carryNote)
        {
            if (string.IsNullOrWhiteSpace(Config.Folder))
            {
                TelretiaDialog.Message(OwnerWindow, carryNote + "Выберите папку для выгрузки.", Title);
                return;
            }
            var used = FileNames.CreateNameSet();
            int renamed = 0;
            int written = 0;
            try
            {
                List<ScheduleTable> tables = entries
                    .Select(e => ScheduleReader.Read(e.Schedule, Config.ExportTitle, Config.KeepFormatting)).ToList();
                if (IsSingleFile)
                {
                    // The book takes no prefix, as the preview shows it.
                    string book = FileNames.MakeUniquePath(Config.Folder, FileNames.SanitizeFileName(Config.FileName), FileExtension, used);
                    SpreadsheetWriter.SaveWorkbook(tables, book, Config.KeepFormatting);
                    written = 1;
                }
                else
                {
                    for (int i = 0; i < tables.Count; i++)
                    {
                        string path = BuildOutputPath(entries[i].Name, FileExtension, used, ref renamed);
                        if (IsCsv) CsvWriter.WriteCsvFile(tables[i], path);
                        else SpreadsheetWriter.SaveWorkbook(new[] { tables[i] }, path, Config.KeepFormatting);
                        written++;
                    }
                }
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, carryNote + "Выгрузка прервана (файлов записано: " + written + "): "
                                                    + RevitErrors.Explain(ex), Title);
                return;
            }
            string sheets = IsSingleFile ? ", листов: " + entries.Count : string.Empty;
            string names = renamed > 0 ? ", имён изменено, чтобы не совпадали: " + renamed : string.Empty;
            ReportAndOpenFolder(carryNote + "Выгружено файлов: " + written + sheets + names + ".", Config.Folder);
        }
    }
}
