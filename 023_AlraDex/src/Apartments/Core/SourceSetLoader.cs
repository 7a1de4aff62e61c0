/*
 * Loads the list of source sets from an XML file, trying a backup copy next, then a pipe-separated
 * legacy file, and finally falling back to one default set. A file that exists but cannot be
 * deserialized is marked, sets a localized note in LastLoadNote, and blocks the legacy migration.
 * Sets that are loaded have their names normalized, and any set whose new name would collide with
 * another is dropped. Helpers recover from an interrupted temp-file replacement by promoting the
 * temp or backup file and reporting the outcome, and choose a set name that does not collide with
 * existing ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using App.Localization;
using AlraDex.Apartments.Models;
using AlraDex.Core.Language;
using AlraDex.Core.Views;

namespace Apartments.Core
{
    public static partial class SourceSetLoader
    {
        static string TempPath { get { return FilePath + "_tmp"; } }
        static string BackupPath { get { return FilePath + ".bak"; } }

        /// <summary>
        /// Null after a clean load; otherwise it holds the rejection message plus a common suffix,
        /// and it is reset on every call.
        /// </summary>
        public static string LastLoadNote { get; private set; }

        public static List<SourceSet> LoadSourceSets()
        {
            // rejectedBak starts false because the backup is read only when the primary yields
            // nothing, so its out assignment may never run.
            bool rejected, rejectedBak = false;
            List<SourceSet> loaded = TryRead(FilePath, out rejected);
            if (loaded == null) loaded = TryRead(BackupPath, out rejectedBak);

            LastLoadNote = null;
            if (rejected || rejectedBak)
            {
                // The message differs by whether the backup rescued the load or both files failed.
                LastLoadNote = loaded != null
                    ? Language.GetText("SourceSismaMsg8")
                    : Language.GetText("SourceSismaMsg9");
				LastLoadNote += Language.GetText("SourceSismaMsg10"); 
            }
            if (loaded != null)
            {
                NormalizeNames(loaded);
                return loaded;
            }

            // Migration runs only when neither file was rejected, meaning both were absent or held
            // an empty list.
            List<SourceSet> migrated = (rejected || rejectedBak) ? null : TryMigrateLegacy();
            if (migrated == null) migrated = new List<SourceSet> { SourceSet.Default() };
            return migrated;
        }

        /// <summary>
        /// Renames sets through ApartmentsSettings.RenameOldCopy. A set whose new name already
        /// exists elsewhere (case-insensitive) is removed instead. Returns the number of renamed
        /// or removed sets.
        /// </summary>
        public static int NormalizeNames(IList<SourceSet> sets)
        {
            if (sets == null) return 0;
            int changed = 0;
            // Removing an entry shifts later ones down, so i is stepped back to examine the
            // element that moved into slot i; removals count toward the result like renames.
            for (int i = 0; i < sets.Count; i++)
            {
                SourceSet s = sets[i];
                if (s == null) continue;
                string renamed = ApartmentsSettings.RenameOldCopy(s.Name);
                // The ordinal check treats a case-only change as a rename, while the clash test
                // below ignores case, so "A" renamed to "a" clashes with another set named "A".
                if (string.Equals(renamed, s.Name, StringComparison.Ordinal)) continue;
                bool clash = false;
                for (int j = 0; j < sets.Count && !clash; j++)
                    clash = j != i && sets[j] != null && string.Equals(sets[j].Name, renamed, StringComparison.CurrentCultureIgnoreCase);
                if (clash) { sets.RemoveAt(i); i--; }
                else s.Name = renamed;
                changed++;
            }
            return changed;
        }

        static List<SourceSet> TryRead(string path, out bool rejected)
        {
            rejected = false;
            try
            {
                if (!File.Exists(path)) return null;
                using (FileStream fs = File.OpenRead(path))
                using (XmlReader reader = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    var serializer = new XmlSerializer(typeof(List<SourceSet>));
                    var sets = serializer.Deserialize(reader) as List<SourceSet>;
                    // An empty list is treated like a missing file and does not count as rejected.
                    return sets != null && sets.Count > 0 ? sets : null;
                }
            }
            catch
            {
                rejected = true;
                // Only deserialization or IO failures reach here and mark the file; a missing file
                // returns null earlier.
                FileMarkers.Mark(path);
                return null;
            }
        }

        static List<SourceSet> TryMigrateLegacy()
        {
            try
            {
                if (!File.Exists(LegacyPath)) return null;
                var set = new SourceSet { Name = Language.GetText("SourceSismaSource2") };
                foreach (string line in File.ReadAllLines(LegacyPath))
                {
                    string[] p = line.Split('|');
                    // Lines with fewer than three fields are skipped; a factor like "0,8" fails
                    // the invariant-culture parse and becomes 1.0.
                    if (p.Length < 3) continue;
                    double factor;
                    if (!double.TryParse(p[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out factor)) factor = 1.0;
                    set.Matrix.Add(new MatrixRow
                    {
                        Name = p[0].Trim(), Kind = KindFromText(p[1].Trim()),
                        Factor = factor, Priority = 100
                    });
                }
                // No usable rows means nothing to migrate, so the caller falls back to the default
                // set.
                if (set.Matrix.Count == 0) return null;
                // The migrated set gets the default set's types, and a separate default set is
                // returned after it.
                set.Types.AddRange(SourceSet.Default().Types);
                return new List<SourceSet> { set, SourceSet.Default() };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches against localized texts, so legacy files written in another language map every
        /// kind to Service.
        /// </summary>
        static SpaceKind KindFromText(string t)
        {
            if (t == Language.GetText("Living")) return SpaceKind.Living;
            if (t == Language.GetText("Unheated")) return SpaceKind.Unheated;
            if (t == Language.GetText("Outside")) return SpaceKind.Outside;
            return SpaceKind.Service;
        }

        /// <summary>
        /// Null means no recovery is needed. If the target exists, a leftover temp is deleted. If
        /// the target is missing, the temp is moved in, or else the backup is restored: Kept on
        /// success, InBackup if that move fails, Missing when there is no backup; NotCreated
        /// whenever no backup was requested.
        /// </summary>
        static BackupState? PromoteReplaceTemp(string path, string tempPath, string backupPath, bool withBackup)
        {
            if (File.Exists(path))
            {
                if (!File.Exists(tempPath)) return null;
                DeleteSilently(tempPath);
                return withBackup ? BackupState.Kept : BackupState.NotCreated;
            }
            // replacement in flight
            if (File.Exists(tempPath) && TryMove(tempPath, path)) return null;

            DeleteSilently(tempPath);
            if (withBackup && File.Exists(backupPath))
                return TryMove(backupPath, path) ? BackupState.Kept : BackupState.InBackup;
            return withBackup ? BackupState.Missing : BackupState.NotCreated;
        }

        static string ReportRecovery(string path, BackupState state)
        {
            string reason;
            switch (state)
            {
                case BackupState.NotCreated:
                    reason = StringTable.TempNotCreated();
                    break;
                case BackupState.InBackup:
                    reason = StringTable.TempInBackup();
                    break;
                case BackupState.Missing:
                    reason = StringTable.TempMissing();
                    break;
                default:
                    reason = StringTable.TempKept();
                    break;
            }
            // Shows the recovery reason and the path, then returns the path unchanged.
            TelretiaDialog.Message(null, StringTable.RecoveryMessage() + reason + Environment.NewLine + Environment.NewLine + path, StringTable.GetString123());
            return path;
        }

        static bool TryMove(string from, string to)
        {
            try { File.Move(from, to); return true; }
            catch { return false; }
        }

        static void DeleteSilently(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>Returns <paramref name="wanted"/> or a suffixed variant that does not collide.</summary>
        public static string GetUniqueName(IList<SourceSet> sets, string wanted)
        {
            string baseName = string.IsNullOrWhiteSpace(wanted) ? Language.GetText("Constsetc39Sismanewconstraints") : wanted;
            // Names are compared ignoring case under the current culture, matching the clash test
            // in NormalizeNames.
            if (sets.All(s => !string.Equals(s.Name, baseName, StringComparison.CurrentCultureIgnoreCase)))
                return baseName;

            // Tries suffixes 2 through 499, built as the base name, a localized separator, the
            // number and ")"; for example "Set" with a separator of " (" gives "Set (2)".
            for (int n = 2; n < 500; n++)
            {
                string candidate = baseName + Language.GetText("Settingsslbxa40Tasnameorohm") + n.ToString(CultureInfo.CurrentCulture) + ")";
                if (sets.All(s => !string.Equals(s.Name, candidate, StringComparison.CurrentCultureIgnoreCase)))
                    return candidate;
            }
            // After 498 taken candidates, four characters of a new GUID make the name distinct.
            return baseName + StringTable.GetString104() + Guid.NewGuid().ToString(StringTable.GuidFormat()).Substring(0, 4);
        }

        /// <summary>
        /// Kept is also the switch default in ReportRecovery, so any unlisted value is reported as
        /// Kept.
        /// </summary>
        enum BackupState
        {
            Kept = 0,
            NotCreated = 1,
            InBackup = 2,
            Missing = 3,
        }
    }
}
