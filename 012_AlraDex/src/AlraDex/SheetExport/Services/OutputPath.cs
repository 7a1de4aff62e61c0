/*
 * Builds the output folder under OutputFolder, adding each enabled subfolder in a fixed order: the
 * file-safe document title, then the date, then the format. A null OutputFolder yields a relative
 * path.
 */
using System;
using System.IO;
using AlraDex.SheetExport.Models;

namespace AlraDex.SheetExport.Services
{
    /// <summary>Папка вывода с учётом подпапок по документу, дате и формату.</summary>
    public static class OutputPath
    {
        public static string Resolve(ExportSettings s, string formatName, string docTitle, DateTime now)
        {
            string folder = s.OutputFolder ?? "";
            if (s.SubfolderByDocument && !string.IsNullOrEmpty(docTitle))
                folder = Path.Combine(folder, FileNaming.Safe(docTitle));
            if (s.SubfolderByDate)
                folder = Path.Combine(folder, now.ToString("yyyy-MM-dd"));
            if (s.SubfolderByFormat && !string.IsNullOrEmpty(formatName))
                folder = Path.Combine(folder, formatName);
            return folder;
        }
    }
}
