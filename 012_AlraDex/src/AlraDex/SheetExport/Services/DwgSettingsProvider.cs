/*
 * Lists the DWG export setups of a document and builds DWG or DXF export options from one of them.
 * Options come from the named setup, else from the active predefined setup, else from a fresh
 * options object. A requested file version replaces the setup's own version only when it is not
 * R2018. Revit calls are wrapped so that a failing lookup falls back instead of throwing.
 * ListSetups pairs each name from ListSetupNames with the element id found for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlraDex.SheetExport.Services
{
    public static class DwgSettingsProvider
    {
        /// <summary>Имена существующих настроек экспорта DWG документа.</summary>
        public static IList<string> ListSetupNames(Document doc)
        {
            // A null document gives an empty list.
            if (doc == null)
                return new List<string>();
            try
            {
                return ExportDWGSettings.ListNames(doc) ?? new List<string>();
            }
            catch
            {
                // Used only when ListNames throws; this path drops setups whose name is null or
                // empty.
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(ExportDWGSettings))
                    .Cast<ExportDWGSettings>()
                    .Select(s => s.Name)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .ToList();
            }
        }

        /// <summary>
        /// Настройки вместе с их ElementId, в том же порядке, что и ListSetupNames.
        /// Если элемент настройки не найден, Id остается null.
        /// </summary>
        public static List<KeyValuePair<ElementId, string>> ListSetups(Document doc)
        {
            var result = new List<KeyValuePair<ElementId, string>>();
            if (doc == null)
                return result;

            // Ordinal, so names must match case exactly; with duplicate names, the first element's
            // id is kept.
            var byName = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            try
            {
                foreach (ExportDWGSettings s in new FilteredElementCollector(doc).OfClass(typeof(ExportDWGSettings)).Cast<ExportDWGSettings>())
                {
                    string n = s.Name;
                    if (!string.IsNullOrEmpty(n) && !byName.ContainsKey(n)) byName[n] = s.Id;
                }
            }
            catch { }

            foreach (string name in ListSetupNames(doc))
            {
                // A name with no matching element leaves id null.
                byName.TryGetValue(name, out ElementId id);
                result.Add(new KeyValuePair<ElementId, string>(id, name));
            }
            return result;
        }

        public static ACADVersion ParseVersion(string version)
        {
            // The text is trimmed and upper-cased, so " r2013 " gives R2013; null, empty or
            // unknown text gives R2018.
            switch ((version ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "R2007": return ACADVersion.R2007;
                case "R2010": return ACADVersion.R2010;
                case "R2013": return ACADVersion.R2013;
                case "R2018": return ACADVersion.R2018;
                default:      return ACADVersion.R2018;
            }
        }

        /// <summary>
        /// Параметры DWG берутся из выбранной настройки экспорта DWG документа; если ее нет
        /// или она не читается — из активной предопределенной, иначе остаются параметры по
        /// умолчанию. Версия файла задается, только если она отличается от R2018.
        /// </summary>
        public static DWGExportOptions BuildDwgOptions(Document doc, string setupName, string version)
        {
            DWGExportOptions options = ResolveDwgOptions(doc, setupName);
            ACADVersion v = ParseVersion(version);
            // Example: a setup saved with R2013 keeps R2013 for version "R2018" or "R2000",
            // because R2018 is never written.
            if (v != ACADVersion.R2018) options.FileVersion = v;
            return options;
        }

        /// <summary>DXF берет ту же настройку, что и DWG.</summary>
        public static DXFExportOptions BuildDxfOptions(Document doc, string setupName, string version)
        {
            DXFExportOptions options = ResolveDxfOptions(doc, setupName);
            ACADVersion v = ParseVersion(version);
            if (v != ACADVersion.R2018) options.FileVersion = v;
            return options;
        }

        private static DWGExportOptions ResolveDwgOptions(Document doc, string setupName)
        {
            // If the named setup is missing, FindSetup falls back to the active predefined one, so
            // this may not be the setup that was asked for.
            ExportDWGSettings setup = FindSetup(doc, setupName);
            if (setup != null)
            {
                try
                {
                    DWGExportOptions o = setup.GetDWGExportOptions();
                    // Null options or an exception fall through to a default options object.
                    if (o != null) return o;
                }
                catch { }
            }
            return new DWGExportOptions();
        }

        private static DXFExportOptions ResolveDxfOptions(Document doc, string setupName)
        {
            ExportDWGSettings setup = FindSetup(doc, setupName);
            if (setup != null)
            {
                try
                {
                    DXFExportOptions o = setup.GetDXFExportOptions();
                    if (o != null) return o;
                }
                catch { }
            }
            return new DXFExportOptions();
        }

        private static ExportDWGSettings FindSetup(Document doc, string setupName)
        {
            if (doc == null) return null;
            // A blank name goes straight to the active predefined setup.
            if (!string.IsNullOrWhiteSpace(setupName))
            {
                try
                {
                    ExportDWGSettings named = ExportDWGSettings.FindByName(doc, setupName);
                    if (named != null) return named;
                }
                catch { }
            }
            try
            {
                // May end as null, in which case callers use default options.
                return ExportDWGSettings.GetActivePredefinedSettings(doc);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Удаление PCP-файлов конвертера в указанной папке (без вложенных папок).
        /// </summary>
        public static void DeletePcpFiles(string folder)
        {
            try
            {
                // Only the folder itself is searched; a missing folder means there is nothing to
                // do.
                if (!Directory.Exists(folder)) return;
                foreach (string p in Directory.GetFiles(folder, "*.pcp"))
                {
                    // Each failed deletion is ignored on its own, so the remaining files are still
                    // tried.
                    try { File.Delete(p); } catch { /* best effort */ }
                }
            }
            catch { /* best effort */ }
        }
    }
}
