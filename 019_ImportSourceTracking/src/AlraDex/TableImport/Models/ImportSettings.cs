/*
 * Holds the table-import options as a plain settings object and reads them back from an XML file.
 * ImportSettingsStore.Load deserializes the file at FilePath with one shared XmlSerializer, then
 * runs Normalize so that out-of-range numbers and null strings coming from the file are brought
 * into bounds before any caller sees them.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace AlraDex.TableImport.Models
{
    public class ImportSettings
    {
        public string LastFile { get; set; } = string.Empty;

        public string SheetName { get; set; } = string.Empty;

        public string Range { get; set; } = string.Empty;

        public string ViewName { get; set; } = string.Empty;

        public int ViewScale { get; set; } = 100;

        public bool UseViewScale { get; set; } = true;

        public bool KeepFormatting { get; set; } = true;

        public double SizeFactor { get; set; } = 1.0;

        public ImportArea Area { get; set; }

        public ImportTarget Target { get; set; }

        public ImportViewKind ViewKind { get; set; }

        public int ExistingViewId { get; set; }

        public bool DrawGrid { get; set; }

        public bool FitToSheet { get; set; }

        public double TargetWidthMm { get; set; }

        /// <summary>
        /// Clamps values in place: ViewScale to 1..20000 and SizeFactor to 0.1..5.0, so a stored
        /// SizeFactor of 7 becomes 5.0. A TargetWidthMm of exactly zero is left alone, while any
        /// other value, negative ones included, ends up within 50..5000 mm.
        /// </summary>
        public void Normalize()
        {
            if (ViewScale < 1) ViewScale = 1;
            if (ViewScale > 20000) ViewScale = 20000;
            if (SizeFactor < 0.1) SizeFactor = 0.1;
            if (SizeFactor > 5.0) SizeFactor = 5.0;
            if (TargetWidthMm != 0.0)
            {
                if (TargetWidthMm < 50.0) TargetWidthMm = 50.0;
                if (TargetWidthMm > 5000.0) TargetWidthMm = 5000.0;
            }
            LastFile = LastFile ?? string.Empty;
            SheetName = SheetName ?? string.Empty;
            Range = Range ?? string.Empty;
            ViewName = ViewName ?? string.Empty;
        }
    }

    public static partial class ImportSettingsStore
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ImportSettings));

        /// <summary>
        /// Returns fresh defaults when the file is absent, cannot be read or does not deserialize
        /// to ImportSettings, since every exception is swallowed; only a loaded object is
        /// normalized, and the defaults already lie inside the clamped ranges.
        /// </summary>
        public static ImportSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    using (FileStream fileStream = File.OpenRead(FilePath))
                    {
                        if (Serializer.Deserialize(fileStream) is ImportSettings importSettings)
                        {
                            importSettings.Normalize();
                            return importSettings;
                        }
                    }
                }
            }
            catch
            {
            }
            return new ImportSettings();
        }
    }
}
