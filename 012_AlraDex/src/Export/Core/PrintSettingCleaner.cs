/*
 * Removes print settings from a Revit document by name. DeleteTempPrintSettings targets the same
 * pooled name that PrintManagerSnapshot records as no saved setting, and reports whether every
 * match was deleted.
 */
using System.Linq;
using Autodesk.Revit.DB;
using StringResources;

namespace Export.Core
{
    public static class PrintSettingCleaner
    {
        public const string TempName = "RSE_Temp";

        /// <summary>
        /// Must run inside an open transaction, as Document.Delete requires.
        /// </summary>
        internal static bool DeleteTempPrintSettings(Document document)
        {
            return DeletePrintSettings(document, StringPool.GetString356());
        }

        private static PrintSetting FindPrintSetting(Document document, string name)
        {
            return new FilteredElementCollector(document).OfClass(typeof(PrintSetting)).Cast<PrintSetting>()
                .FirstOrDefault(setting => setting.Name == name);
        }

        private static bool DeletePrintSettings(Document document, string name)
        {
            // Ids are copied into a list before any delete, so the collector isn't read while the
            // document changes; every setting with the name is removed, not just the first.
            var ids = new FilteredElementCollector(document).OfClass(typeof(PrintSetting)).Cast<PrintSetting>()
                .Where(setting => setting.Name == name).Select(setting => setting.Id).ToList();
            bool allDeleted = true;
            foreach (var id in ids)
            {
                // A failed delete doesn't stop the loop and only turns the result false; with no
                // matches the result is true.
                try { document.Delete(id); } catch { allDeleted = false; }
            }
            return allDeleted;
        }
    }
}
