/*
 * Saves, loads, lists and deletes named ExportSettings profiles as XML files in one profile
 * folder. Every path goes through ProfilesDir, whose getter also copies XML files from an older
 * folder the first time the new folder is created. Profile names become file names through
 * Sanitize, so Save, Load and Delete all resolve a given name to the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using AlraDex.Core;
using AlraDex.SheetExport.Models;

namespace AlraDex.SheetExport.Services
{
    /// <summary>Профили настроек печати: всегда XML в папке пользователя, версия Revit в имени не ставится.</summary>
    public static class ProfileManager
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ExportSettings));

        public static string ProfilesDir
        {
            get
            {
                // Each access runs the migration check, which returns at once when the folder
                // already exists.
                string dir = ProfileFolder.PathOf(new[] { "sheet-export-profiles" });
                MigrateLegacyProfiles(dir, LegacyProfilesDir());
                return dir;
            }
        }

        /// <summary>Старая папка профилей: AlraDex.SheetExport\profiles рядом с корнем профилей.</summary>
        private static string LegacyProfilesDir()
        {
            string parent = Path.GetDirectoryName(ProfileFolder.Root);
            // Returns null when the root has no parent directory; migration then only creates the
            // new folder.
            return string.IsNullOrEmpty(parent) ? null : Path.Combine(parent, "AlraDex.SheetExport", "profiles");
        }

        /// <summary>
        /// При первом создании новой папки копируем в неё профили из старой.
        /// </summary>
        internal static void MigrateLegacyProfiles(string newDir, string legacyDir)
        {
            if (Directory.Exists(newDir)) return;
            // The folder is created before the legacy folder is checked, so migration is attempted
            // only once, even when there is nothing to copy.
            Directory.CreateDirectory(newDir);
            string[] files;
            try
            {
                if (legacyDir == null || !Directory.Exists(legacyDir)) return;
                files = Directory.GetFiles(legacyDir, "*.xml");
            }
            catch { return; }
            foreach (string src in files)
            {
                // Existing files are not overwritten, and a failed copy is skipped without
                // stopping the rest.
                try { File.Copy(src, Path.Combine(newDir, Path.GetFileName(src)), false); } catch { }
            }
        }

        public static List<string> List()
        {
            try
            {
                // Returns profile names without their extension, sorted ignoring case; any failure
                // gives an empty list.
                return Directory.GetFiles(ProfilesDir, "*.xml").Select(Path.GetFileNameWithoutExtension)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch { return new List<string>(); }
        }

        public static void Save(string name, ExportSettings settings)
        {
            string path = Path.Combine(ProfilesDir, Sanitize(name) + ".xml");
            // File.Create replaces any existing profile with the same sanitized name.
            using (FileStream fs = File.Create(path)) Serializer.Serialize(fs, settings);
        }

        public static ExportSettings Load(string name)
        {
            string path = Path.Combine(ProfilesDir, Sanitize(name) + ".xml");
            // A missing profile gives null; a file that fails to deserialize throws.
            if (!File.Exists(path)) return null;
            using (FileStream fs = File.OpenRead(path)) return (ExportSettings)Serializer.Deserialize(fs);
        }

        public static void Delete(string name)
        {
            string path = Path.Combine(ProfilesDir, Sanitize(name) + ".xml");
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private static string Sanitize(string name)
        {
            // Blank names map to "profile"; invalid file-name characters become underscores and
            // the result is trimmed, so "a/b " and "a:b" both become "a_b".
            if (string.IsNullOrWhiteSpace(name)) return "profile";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }
    }
}
