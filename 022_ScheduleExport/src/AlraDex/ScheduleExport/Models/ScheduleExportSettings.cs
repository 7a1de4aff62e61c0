using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ScheduleExport;

namespace AlraDex.ScheduleExport.Models
{
    /// <summary>A named group of Revit view schedules that will be exported together.</summary>
    public class ScheduleSet
    {
        public string Name { get; set; } = string.Empty;
        public List<string> ScheduleNames { get; set; } = new List<string>();
    }

    /// <summary>
    /// A named export configuration (output folder, file structure, content options).
    /// </summary>
    public class ExportConfig
    {
        public string Name { get; set; } = string.Empty;
        public string Folder { get; set; } = string.Empty;
        public bool SeparateFiles { get; set; }
        public string FilePrefix { get; set; } = string.Empty;
        public string FileName { get; set; } = Resources.Strings.All();
        public ExportFormat Format { get; set; }
        public bool ExportTitle { get; set; } = true;
        public bool KeepFormatting { get; set; } = true;

        /// <summary>
        /// Copies every property; any new property must be added here too, or clones will lose it.
        /// </summary>
        public ExportConfig Clone() => new ExportConfig
        {
            Name = Name, Folder = Folder, SeparateFiles = SeparateFiles, FilePrefix = FilePrefix,
            FileName = FileName, ExportTitle = ExportTitle, KeepFormatting = KeepFormatting, Format = Format
        };
    }

    public class ScheduleExportSettings
    {
        public List<ScheduleSet> Sets { get; set; } = new List<ScheduleSet>();
        public List<ExportConfig> Configs { get; set; } = new List<ExportConfig>();

        /// <summary>Name of the last used schedule set (matches <see cref="ScheduleSet.Name"/>).</summary>
        public string LastSetName { get; set; } = string.Empty;
        /// <summary>Name of the last used configuration (matches <see cref="ExportConfig.Name"/>).</summary>
        public string LastConfigName { get; set; } = string.Empty;

        public ExportConfig Current { get; set; } = new ExportConfig();
        public OpenFolderMode OpenFolder { get; set; }
    }

    /// <summary>
    /// Persists the settings to a small XML file,
    /// so configurations and schedule sets survive restarts.
    /// </summary>
    public static partial class ScheduleSettingsStore
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ScheduleExportSettings));

        /// <summary>
        /// Never throws: a missing, unreadable or corrupt file yields default settings.
        /// </summary>
        public static ScheduleExportSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    using (var stream = File.OpenRead(FilePath))
                    {
                        if (Serializer.Deserialize(stream) is ScheduleExportSettings settings)
                        {
                            // The deserializer can leave these properties null, so they are reset
                            // to empty defaults before use.
                            if (settings.Current == null) settings.Current = new ExportConfig();
                            if (settings.Sets == null) settings.Sets = new List<ScheduleSet>();
                            if (settings.Configs == null) settings.Configs = new List<ExportConfig>();

                            // Sanitize: drop null entries and make the names unique.
                            settings.Sets.RemoveAll(s => s == null);
                            settings.Configs.RemoveAll(c => c == null);
                            // Duplicate or empty names are made unique so name lookups such as
                            // LastSetName resolve to a single entry; the names are assigned back
                            // by index, which works because the null entries were already removed.
                            var sanitizedSets = NameRules.MakeUniqueNames(settings.Sets.Select(s => s.Name));
                            for (var i = 0; i < sanitizedSets.Count; i++) settings.Sets[i].Name = sanitizedSets[i];
                            var sanitizedConfigs = NameRules.MakeUniqueNames(settings.Configs.Select(c => c.Name));
                            for (var i = 0; i < sanitizedConfigs.Count; i++) settings.Configs[i].Name = sanitizedConfigs[i];
                            return settings;
                        }
                    }
                }
            }
            catch
            {
                // Corrupt or unreadable settings file - start fresh.
            }

            return new ScheduleExportSettings();
        }
    }
}
