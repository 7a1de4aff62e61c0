/*
 * Stores the model history options in an XML file at PathFor(), while the database connection is
 * loaded and saved separately through DbSettings. LastPurgeTicks is shared with the purge code:
 * MarkPurge rewrites only that field on disk, and Save keeps the larger of the in-memory and
 * on-disk values. A purge recorded after Load therefore survives a later Save. Every file error is
 * swallowed: reads fall back to defaults or 0, and failed writes leave the file unchanged.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using AlraDex.Core;
using AlraDex.Core.Db;

namespace AlraDex.ModelHistory.Models
{
    [Serializable]
    public partial class HistorySettings
    {
        private const string FileName = "model-history-settings.xml";

        public bool Enabled { get; set; }
        /// <summary>
        /// XmlSerializer only assigns elements present in the file, so these defaults still apply
        /// when an older file lacks them.
        /// </summary>
        public bool OnlyModelElements { get; set; } = true;
        public int RetentionDays { get; set; } = 180;
        /// <summary>
        /// Time of the last purge in DateTime ticks, or 0 when no purge has been recorded.
        /// </summary>
        public long LastPurgeTicks { get; set; }

        /// <summary>
        /// Kept out of the XML file; DbSettings persists it itself under Constants.ProductInstall.
        /// </summary>
        [XmlIgnore]
        public DbSettings Connection { get; set; } = new DbSettings();

        public static HistorySettings Load()
        {
            var s = new HistorySettings();
            try
            {
                var path = PathFor();
                if (File.Exists(path))
                {
                    using (var f = File.OpenRead(path))
                        s = (HistorySettings)new XmlSerializer(typeof(HistorySettings)).Deserialize(f) ?? new HistorySettings();
                }
            }
            catch { s = new HistorySettings(); }
            // The connection is loaded whether or not the XML read succeeded.
            s.Connection = DbSettings.Load(Constants.ProductInstall);
            return s;
        }

        public void Save()
        {
            // never write back a stale purge mark: keep whatever the last purge recorded on disk
            LastPurgeTicks = Math.Max(LastPurgeTicks, ReadPurgeMark());
            // For example, with 500 on disk and 300 in memory, 500 is written; with no file or an
            // unreadable one, ReadPurgeMark gives 0 and the in-memory value stands.
            try
            {
                using (var f = File.Create(PathFor()))
                    new XmlSerializer(typeof(HistorySettings)).Serialize(f, this);
            }
            catch { }
            // The connection is saved even if the XML write above failed.
            try { if (Connection != null) Connection.Save(Constants.ProductInstall); } catch { }
        }

        /// <summary>
        /// Returns 0 when the file is missing, unreadable, or deserializes to null.
        /// </summary>
        public static long ReadPurgeMark()
        {
            try
            {
                var path = PathFor();
                if (!File.Exists(path)) return 0;
                using (var f = File.OpenRead(path))
                    return ((HistorySettings)new XmlSerializer(typeof(HistorySettings)).Deserialize(f))?.LastPurgeTicks ?? 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Read-modify-write: the other settings keep their on-disk values, or defaults if no file
        /// exists. The ticks are written as given, not merged with the stored value.
        /// </summary>
        public static void MarkPurge(long ticks)
        {
            try
            {
                var path = PathFor();
                HistorySettings cur = new HistorySettings();
                if (File.Exists(path))
                {
                    using (var f = File.OpenRead(path))
                        cur = (HistorySettings)new XmlSerializer(typeof(HistorySettings)).Deserialize(f) ?? cur;
                }
                cur.LastPurgeTicks = ticks;
                using (var f = File.Create(path)) new XmlSerializer(typeof(HistorySettings)).Serialize(f, cur);
            }
            catch { }
        }
    }
}
