using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using AlraDex.Apartments.Models;
using AlraDex.Core.Presets;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Общая папка организации: профили квартирографии (*.xml) и наборы исходных данных
    /// («apartments-sources.xml») из неё обновляют свои копии у пользователя.
    /// </summary>
    public static class OrgSync
    {
        public const string SetsFile = "apartments-sources.xml";
        public const string PresetKey = "apartments";
        /// <summary>Пометка профиля из общей папки в списке профилей.</summary>
        public const string OrgMark = " [общий]";

        /// <summary>Имя профиля без пометки общей папки.</summary>
        public static string BaseName(string name)
        {
            string value = name ?? string.Empty;
            return value.EndsWith(OrgMark, StringComparison.Ordinal) ? value.Substring(0, value.Length - OrgMark.Length) : value;
        }

        /// <summary>
        /// Обновляет наборы (в списке sets) и профили из папки. Чтение ждёт не дольше timeoutMs:
        /// недоступная сетевая папка не задерживает окно.
        /// </summary>
        public static OrgSyncResult Run(string folder, IList<SourceSet> sets, IntPtr owner, int timeoutMs)
        {
            var result = new OrgSyncResult { Folder = folder ?? string.Empty };
            if (string.IsNullOrWhiteSpace(folder)) { result.NoFolder = true; return result; }

            Task<Read> reading = Task.Run(() => ReadFolder(folder));
            if (!reading.Wait(Math.Max(0, timeoutMs)) || reading.Result == null)
            {
                result.Unavailable = true;
                result.Problems.Add("Общая папка недоступна: " + folder);
                return result;
            }
            Read read = reading.Result;
            result.Problems.AddRange(read.Problems);

            foreach (SourceSet set in read.Sets.Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name)))
            {
                int at = sets.ToList().FindIndex(s => s != null && string.Equals(s.Name, set.Name, StringComparison.CurrentCultureIgnoreCase));
                if (at >= 0 && SettingsFile.ToXml(sets[at]) == SettingsFile.ToXml(set)) continue;
                if (at >= 0) sets[at] = set;
                else sets.Add(set);
                result.Sets++;
                result.ChangedSets.Add(set.Name);
            }

            List<KeyValuePair<string, string>> presets = PresetStore.Load(PresetKey);
            foreach (KeyValuePair<string, string> profile in read.Profiles)
            {
                string name = profile.Key + OrgMark;
                if (presets.Any(p => p.Key == name && p.Value == profile.Value)) continue;
                PresetStore.Save(PresetKey, name, profile.Value);
                result.Profiles++;
                result.ChangedProfiles.Add(name);
            }
            return result;
        }

        private sealed class Read
        {
            public List<SourceSet> Sets = new List<SourceSet>();
            public List<KeyValuePair<string, string>> Profiles = new List<KeyValuePair<string, string>>();
            public List<string> Problems = new List<string>();
        }

        private static Read ReadFolder(string folder)
        {
            if (!Directory.Exists(folder)) return null;
            var read = new Read();
            string setsPath = Path.Combine(folder, SetsFile);
            if (File.Exists(setsPath))
            {
                try
                {
                    using (var stream = File.OpenRead(setsPath))
                        read.Sets = (List<SourceSet>)new XmlSerializer(typeof(List<SourceSet>)).Deserialize(stream) ?? new List<SourceSet>();
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
                {
                    read.Problems.Add("«" + SetsFile + "»: " + ex.Message);
                }
            }
            foreach (string path in Directory.GetFiles(folder, "*.xml").Where(p => !string.Equals(Path.GetFileName(p), SetsFile, StringComparison.OrdinalIgnoreCase)))
            {
                string body;
                try { body = File.ReadAllText(path); }
                catch (IOException ex) { read.Problems.Add("«" + Path.GetFileName(path) + "»: " + ex.Message); continue; }
                if (ApartmentsSettings.TryFromXml(body, out _)) read.Profiles.Add(new KeyValuePair<string, string>(Path.GetFileNameWithoutExtension(path), body));
                else read.Problems.Add("«" + Path.GetFileName(path) + "» не профиль квартирографии");
            }
            return read;
        }
    }
}
