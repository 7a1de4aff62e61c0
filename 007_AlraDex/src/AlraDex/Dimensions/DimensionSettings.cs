using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using App.GridDimensioning;
using Resources;

namespace AlraDex.Dimensions
{
    /// <summary>
    /// One dialog's whole state: what the user last ticked and typed.
    ///
    /// It is plain data on purpose, so it can be serialized as it is.
    /// </summary>
    public class DimensionSettings
    {
        /// <summary>
        /// The distance of the grid dimensions, in millimetres.
        /// </summary>
        public double GridOffsetMm { get; set; } = 10.0;

        /// <summary>
        /// The type of the grid dimensions. Empty = the current type.
        /// </summary>
        public string GridDimensionType { get; set; } = string.Empty;

        /// <summary>
        /// The step a dimension line is moved by, in millimetres.
        /// </summary>
        public double MoveStepMm { get; set; } = 8.0;

        /// <summary>
        /// The length of the spot leader, in millimetres.
        /// </summary>
        public double SpotLeaderMm { get; set; } = 6.0;

        /// <summary>
        /// The grid offset is below the minimum when it is under 10 mm; exactly 10 passes, and
        /// negative values count as below.
        /// </summary>
        public static bool OffsetBelowGost(double mm)
        {
            return mm < 10.0;
        }

        /// <summary>
        /// Zero means no step and never warns; otherwise the sign is ignored, so -5 and 5 both warn
        /// and -7 does not.
        /// </summary>
        public static bool StepBelowGost(double mm)
        {
            return (mm != 0.0) && (Math.Abs(mm) < 7.0);
        }

        /// <summary>
        /// Returns null, not an empty string, when nothing is below the minimum, so callers can
        /// test for null to hide the warning.
        /// </summary>
        public string GostWarning()
        {
            var warnings = new List<string>();
            if (OffsetBelowGost(GridOffsetMm))
            {
                warnings.Add(StringTable.GetString51());
            }

            if (StepBelowGost(MoveStepMm))
            {
                warnings.Add(StringTable.GetString52());
            }

            // With both checks failing the two messages are joined by the separator string; with
            // one, that message alone is returned.
            return warnings.Count > 0 ? string.Join(StringTable.GetString53(), warnings) : null;
        }
    }

    /// <summary>
    /// Reads and writes <see cref="DimensionSettings"/>.
    /// </summary>
    public static partial class DimensionSettingsStore
    {
        /// <summary>
        /// Built once per type and reused for every load and save.
        /// </summary>
        private static readonly XmlSerializer Serializer
            = new XmlSerializer(typeof(DimensionSettings));

        /// <summary>
        /// Holds only the latest load problem; a later clean load leaves an earlier message in
        /// place until it is taken.
        /// </summary>
        private static string _problem;

        /// <summary>
        /// One-shot: take the message, so the same broken file is not reported twice.
        /// </summary>
        public static string TakeProblem()
        {
            var message = _problem;
            _problem = null;
            return message;
        }

        public static DimensionSettings Load()
        {
            string problem;
            var loaded = SettingsFile.LoadFile<DimensionSettings>(FilePath, Serializer, out problem);
            if (problem != null)
            {
                _problem = problem;
            }

            // A missing or unreadable file gives fresh defaults, so callers never get null.
            return loaded ?? new DimensionSettings();
        }

        public static bool Save(DimensionSettings settings)
        {
            string problem;
            return Save(settings, out problem);
        }

        public static bool Save(DimensionSettings settings, out string problem)
        {
            // A null argument writes the defaults instead of failing.
            return SettingsFile.SaveFile(FilePath, Serializer, settings ?? new DimensionSettings(), out problem);
        }
    }
}
