using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraDex.ModelExport.Models;

namespace ExportCore
{
    /// <summary>
    /// Where each format's files go and what they are called, and the checks that stop a run
    /// before anything is written: no format chosen, an own folder left blank, an RVT copy that
    /// would land on one of the models being exported.
    /// </summary>
    public static class ExportNaming
    {
        /// <summary>The model's name without folder and extension, for local and server paths alike.</summary>
        public static string FileName(string path)
        {
            string name = (path ?? string.Empty).Split('\\', '/').LastOrDefault() ?? string.Empty;
            return Path.GetFileNameWithoutExtension(name);
        }

        /// <summary>The format's folder: its own one or the output folder, then its subfolder when asked.</summary>
        public static string FolderFor(ExportSettings s, ModelFormat format)
        {
            bool own; string ownFolder; bool sub;
            switch (format)
            {
                case ModelFormat.Nwc: own = s.Nwc.UseOwnFolder; ownFolder = s.Nwc.OwnFolder; sub = s.Nwc.CreateSubfolder; break;
                case ModelFormat.Ifc: own = s.Ifc.UseOwnFolder; ownFolder = s.Ifc.OwnFolder; sub = s.Ifc.CreateSubfolder; break;
                default: own = s.Rvt.UseOwnFolder; ownFolder = s.Rvt.OwnFolder; sub = s.Rvt.CreateSubfolder; break;
            }
            string folder = own && !string.IsNullOrWhiteSpace(ownFolder) ? ownFolder : s.OutputFolder ?? string.Empty;
            return sub ? Path.Combine(folder, format.ToString().ToUpperInvariant()) : folder;
        }

        /// <summary>
        /// Null when the settings can run; else what stops them. <paramref name="common"/> names the
        /// one folder that every chosen format writes to, when they share it.
        /// </summary>
        public static string Validate(ExportSettings s, out string common)
        {
            common = null;
            var chosen = Chosen(s).ToList();
            if (chosen.Count == 0) return "не выбран ни один формат: RVT, NWC или IFC";
            if (s.ExportRvt && s.Rvt.UseOwnFolder && string.IsNullOrWhiteSpace(s.Rvt.OwnFolder)) return "для RVT выбрана своя папка, но она не указана";
            if (s.ExportNwc && s.Nwc.UseOwnFolder && string.IsNullOrWhiteSpace(s.Nwc.OwnFolder)) return "для NWC выбрана своя папка, но она не указана";
            if (s.ExportIfc && s.Ifc.UseOwnFolder && string.IsNullOrWhiteSpace(s.Ifc.OwnFolder)) return "для IFC выбрана своя папка, но она не указана";
            var folders = chosen.Select(f => FolderFor(s, f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (chosen.Count > 1 && folders.Count == 1) common = "все форматы в одной папке: " + folders[0];
            return null;
        }

        /// <summary>
        /// Null when the model's RVT copy can be written; else why not: the copy would replace one
        /// of the models of the run.
        /// </summary>
        public static string Validate(ExportSettings s, string path, string name, IEnumerable<string> paths)
        {
            string target = Path.Combine(FolderFor(s, ModelFormat.Rvt), name + ".rvt");
            string clash = (paths ?? Enumerable.Empty<string>()).FirstOrDefault(p => SamePath(p, target));
            return clash == null ? null : "копия «" + FileName(path) + "» легла бы на исходную модель " + clash;
        }

        private static IEnumerable<ModelFormat> Chosen(ExportSettings s)
        {
            if (s.ExportRvt) yield return ModelFormat.Rvt;
            if (s.ExportNwc) yield return ModelFormat.Nwc;
            if (s.ExportIfc) yield return ModelFormat.Ifc;
        }

        private static bool SamePath(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }
}
