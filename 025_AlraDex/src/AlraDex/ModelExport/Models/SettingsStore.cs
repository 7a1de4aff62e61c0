using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using App;
using App.Strings;

namespace AlraDex.ModelExport.Models
{
    public static partial class SettingsStore
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ExportSettings));
        private static readonly XmlSerializer ProfilesSerializer = new XmlSerializer(typeof(ExportProfiles));

        /// <summary>
        /// The backup sits beside the file; the atomic writes below refresh it on each save.
        /// </summary>
        private static string Backup(string path) { return path + StringTable.GetString802(); }

        // A missing file is treated as no file at all, defaults and all. Anything else
        // that will not read is reported through failed.
        private static T Read<T>(string path, XmlSerializer serializer, out bool failed) where T : class
        {
            failed = false;

            try
            {
                if (!File.Exists(path)) return null;

                // Shared read so another open window writing the file does not make this read
                // fail.
                using (FileStream input = FileIO.OpenReadShared(path))
                {
                    T read = serializer.Deserialize(input) as T;
                    if (read != null) return read;
                }
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch
            {
            }

            // Reached on a parse error, an unreadable file, or content that is not a T.
            failed = true;
            return null;
        }
        public static ExportSettings Load()
        {
            // A current file that will not read is no reason to forget everything:
            // the backup is read instead.
            bool torn;
            ExportSettings read = Read<ExportSettings>(FilePath, Serializer, out torn);
            // Non-short-circuit & is harmless here since both sides are plain bools. A missing
            // file skips the backup and yields defaults.
            if (read == null & torn)
            {
                bool tornToo;
                // If the backup also fails, read stays null and Migrate returns defaults.
                read = Read<ExportSettings>(Backup(FilePath), Serializer, out tornToo);
            }

            return Migrate(read);
        }
        // Turns whatever was read into a settings object on which every later step may
        // assume what its constructor promises.
        public static ExportSettings Migrate(ExportSettings s)
        {
            if (s == null) return new ExportSettings();

            // A file written before a section existed leaves it null.
            if (s.Rvt == null) s.Rvt = new RvtSettings();
            if (s.Nwc == null) s.Nwc = new NwcSettings();
            if (s.Ifc == null) s.Ifc = new IfcSettings();
            if (s.Cleanup == null) s.Cleanup = new CleanupSettings();
            if (s.Report == null) s.Report = new ReportSettings();

            // Older files carry the view names at this level; they move into the NWC
            // and IFC sections.
            if (!string.IsNullOrWhiteSpace(s.ExportViewName))
            {
                s.NwcViewName = s.ExportViewName;
                s.IfcViewName = s.ExportViewName;
                s.ExportViewName = string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(s.NwcViewName))
            {
                s.Nwc.ViewName = s.NwcViewName;
                s.NwcViewName = string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(s.IfcViewName))
            {
                s.Ifc.ViewName = s.IfcViewName;
                s.IfcViewName = string.Empty;
            }

            if (s.Schedule == null) s.Schedule = new ScheduleSettings();
            if (s.Schedule.ProfileNames == null) s.Schedule.ProfileNames = new List<string>();
            if (string.IsNullOrWhiteSpace(s.Schedule.Days)) s.Schedule.Days = "1,2,3,4,5";

            // Blank names and repeats are removed, first occurrence wins.
            s.Schedule.ProfileNames = s.Schedule.ProfileNames
                .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            if (s.Schedule.Daily)
            {
                // Only if Mode still has its default value.
                if (s.Schedule.Mode == ScheduleMode.Once) s.Schedule.Mode = ScheduleMode.Daily;
                s.Schedule.Daily = false;
            }

            // Older files kept this once, shared by every model.
            if (!string.IsNullOrWhiteSpace(s.LinkWorksetMasks))
            {
                // A value already in Cleanup wins over the old top-level one.
                if (string.IsNullOrWhiteSpace(s.Cleanup.LinkWorksetMasks))
                    s.Cleanup.LinkWorksetMasks = s.LinkWorksetMasks;

                s.LinkWorksetMasks = string.Empty;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Paths compare trimmed and ignoring case, so "C:\m.rvt " repeats "c:\M.rvt". The path
            // itself stays untrimmed.
            s.Models = (s.Models ?? new List<ExportTask>())
                .Where(t => t != null && !string.IsNullOrWhiteSpace(t.SourcePath) && seen.Add(t.SourcePath.Trim()))
                .ToList();

            return s;
        }

        public static bool Save(ExportSettings settings)
        {
            // Null settings save as defaults rather than an empty file.
            return FileIO.TryWriteFileAtomic(FilePath,
                stream => Serializer.Serialize(stream, settings ?? new ExportSettings()),
                Backup(FilePath));
        }

        /// <summary>
        /// A deep copy by round trip, so only serialized members survive; the
        /// ShouldSerialize-hidden fields come back at defaults. Any failure returns defaults.
        /// </summary>
        public static ExportSettings Clone(ExportSettings s)
        {
            // Through the same serializer Load and Save use.
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    Serializer.Serialize(stream, s ?? new ExportSettings());
                    stream.Position = 0;
                    return (ExportSettings)Serializer.Deserialize(stream);
                }
            }
            catch
            {
                return new ExportSettings();
            }
        }

        public static List<ExportProfile> LoadProfiles()
        {
            return ReadProfiles().Items;
        }

        /// <summary>Profiles as they are on disk — which may be none, or none readable.</summary>
        public static ProfilesRead ReadProfiles()
        {
            bool bad;
            ExportProfiles saved = Read<ExportProfiles>(ProfilesPath, ProfilesSerializer, out bad);
            // A missing file counts as read, giving an empty list with state Ok.
            if (!bad) return new ProfilesRead { Items = Tidy(saved) };

            // The backup is used only when it read cleanly and held something.
            ExportProfiles backup = Read<ExportProfiles>(Backup(ProfilesPath), ProfilesSerializer, out bad);
            if (backup != null && !bad)
                return new ProfilesRead { Items = Tidy(backup), State = ProfilesState.FromBackup };

            return new ProfilesRead { State = ProfilesState.Unreadable };
        }

        public static bool SaveProfiles(List<ExportProfile> profiles)
        {
            return FileIO.TryWriteFileAtomic(ProfilesPath,
                stream => ProfilesSerializer.Serialize(stream, new ExportProfiles { Items = profiles ?? new List<ExportProfile>() }),
                Backup(ProfilesPath));
        }

        /// <summary>Apply a change to the profiles as they are on disk now, not to the copy
        /// the window opened with.</summary>
        public static ProfilesWrite UpdateProfiles(List<ExportProfile> current, Func<List<ExportProfile>, bool> change)
        {
            ProfilesWrite r = new ProfilesWrite();
            ProfilesRead read = ReadProfiles();

            // What is on disk goes first; the caller's copy only when the disk had nothing readable.
            List<ExportProfile> list = read.State != ProfilesState.Unreadable
                ? read.Items
                : (current ?? new List<ExportProfile>()).Select(c => new ExportProfile { Name = c.Name, Settings = Clone(c.Settings) }).ToList();

            // A file that would not read back is copied aside before it is overwritten.
            if (read.State != ProfilesState.Ok && File.Exists(ProfilesPath))
            {
                // The timestamp to the second keeps each set-aside copy distinct; overwrite covers
                // two in the same second.
                string aside = ProfilesPath + ".saved-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
                try { File.Copy(ProfilesPath, aside, true); r.SetAside = aside; }
                catch { r.Items = list; r.Blocked = true; return r; }
            }

            r.Items = list;
            // The change returns false to skip saving; Items still shows what was read.
            if (change != null && !change(list)) return r;
            r.Saved = SaveProfiles(list);
            return r;
        }

        private static List<ExportProfile> Tidy(ExportProfiles p)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<ExportProfile> keep = new List<ExportProfile>();

            foreach (ExportProfile profile in p?.Items ?? new List<ExportProfile>())
            {
                // Names compare trimmed and ignoring case; the first wins.
                if (profile == null || string.IsNullOrWhiteSpace(profile.Name) || !seen.Add(profile.Name.Trim())) continue;

                profile.Settings = Migrate(profile.Settings);
                keep.Add(profile);
            }

            return keep;
        }
    }
}
