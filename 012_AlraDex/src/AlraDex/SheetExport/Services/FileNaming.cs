/*
 * Builds export file names. Make fills {number} and {name} in the template from the sheet, then
 * passes the result through Safe, which turns characters that are invalid in file names into
 * underscores. Unique appends " (2)", " (3)" and so on until the name is new to a shared set, and
 * records it there, so one set must span a whole export. Planned runs this chain over the selected
 * sheets with a case-insensitive set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraDex.SheetExport.Models;
using SheetItem = Export.Core.SheetItem;

namespace AlraDex.SheetExport.Services
{
    public static class FileNaming
    {
        public static string Make(string template, SheetItem item)
        {
            string name = (template ?? "{number} - {name}")
                .Replace("{number}", item.SheetNumber ?? "")
                .Replace("{name}", item.SheetName ?? "");
            return Safe(name);
        }

        public static string Safe(string name)
        {
            if (string.IsNullOrEmpty(name)) return "sheet";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        public static string Unique(string baseName, HashSet<string> used)
        {
            string candidate = baseName;
            int i = 2;
            while (used.Contains(candidate)) candidate = baseName + " (" + (i++) + ")";
            used.Add(candidate);
            return candidate;
        }

        public static string Combined(string docTitle) => Safe(docTitle) + "_sheets";

        /// <summary>Имена файлов, как они будут записаны при экспорте (с учётом уникальности). Только фактические выбранные листы.</summary>
        public static List<string> Planned(IEnumerable<SheetItem> selected, string template)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            foreach (var s in selected) list.Add(Unique(Make(template, s), used));
            return list;
        }
    }
}
