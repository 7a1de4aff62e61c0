using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using App.GridDimensioning;
using Resources;

namespace AlraDex.Dimensions
{
    /// <summary>
    /// One running size chain of the outer dimensions, and what it measures.
    ///
    /// <c>OffsetMm</c> is where the chain sits: in the default preset the first
    /// chain is 10 mm off, and every next one is 8 mm further.
    /// </summary>
    public class OuterChain
    {
        /// <summary>
        /// The distance of this chain, in millimetres.
        /// </summary>
        public double OffsetMm { get; set; } = 10.0;

        /// <summary>
        /// Each wall's edges.
        /// </summary>
        public bool Walls { get; set; } = true;

        /// <summary>
        /// The openings' axes and widths.
        /// </summary>
        public bool Openings { get; set; }

        /// <summary>
        /// Grids that cross the contour.
        /// </summary>
        public bool Intersecting { get; set; }

        /// <summary>
        /// The grids' axes.
        /// </summary>
        public bool Grids { get; set; }

        /// <summary>
        /// One size line from the first outer grid to the last one.
        /// </summary>
        public bool OuterGrids { get; set; }

        /// <summary>
        /// One overall size line.
        /// </summary>
        public bool Overall { get; set; }

        /// <summary>
        /// Is there anything to measure on this chain.
        /// </summary>
        [XmlIgnore]
        public bool HasContent => Walls || Openings || Intersecting || Grids || OuterGrids || Overall;

        /// <summary>
        /// A shallow copy is enough here because every member is a bool or a double.
        /// </summary>
        public OuterChain Clone()
        {
            return (OuterChain)MemberwiseClone();
        }
    }

    /// <summary>
    /// All presets of the outer dimensions, and what was used last.
    /// </summary>
    public class OuterDimSettings
    {
        /// <summary>
        /// The stored presets.
        /// </summary>
        public List<OuterDimConfig> Configs { get; set; } = new List<OuterDimConfig>();

        /// <summary>
        /// The last preset applied.
        /// </summary>
        public string LastConfig { get; set; } = string.Empty;

        /// <summary>
        /// The thinnest wall that counts, in millimetres.
        /// </summary>
        public double MinWallThicknessMm { get; set; } = 50.0;

        /// <summary>
        /// Two readings closer than this are one tick, in millimetres.
        /// </summary>
        public double MergeCloserThanMm { get; set; } = 100.0;

        /// <summary>
        /// The last dimension type used on the outer dimensions. Empty = the type
        /// that was current.
        /// </summary>
        public string DimensionType { get; set; } = string.Empty;

        /// <summary>
        /// Property initializers already create the list; this keeps it non-null even if the
        /// initializer is removed.
        /// </summary>
        public OuterDimSettings()
        {
            Configs = new List<OuterDimConfig>();
        }
    }

    /// <summary>
    /// Reads and writes <see cref="OuterDimSettings"/>.
    /// </summary>
    public static partial class OuterDimSettingsStore
    {
        private static readonly XmlSerializer Serializer
            = new XmlSerializer(typeof(OuterDimSettings));

        private static string _problem;

        /// <summary>
        /// One-shot, like the other stores: the message is taken once, so the
        /// same corrupt file is not reported again on every open of the dialog.
        /// </summary>
        public static string TakeProblem()
        {
            var message = _problem;
            _problem = null;
            return message;
        }

        public static OuterDimSettings Load()
        {
            string problem;
            // Null when the file is missing or was set aside; the problem text is only set in the
            // second case.
            var settings = SettingsFile.LoadFile<OuterDimSettings>(FilePath, Serializer, out problem);
            if (problem != null)
            {
                _problem = problem;
            }
            // Defaults are taken before the checks below, which read settings.Configs.
            settings = settings ?? new OuterDimSettings();

            // A first run with nothing of its own still gets the default preset.
            if (settings.Configs.Count == 0)
            {
                // After this the list is never empty, so callers may rely on at least one preset.
                settings.Configs.Add(OuterDimConfig.Default(StringTable.GetString55()));
            }

            // A file filled in by hand, or left from an older version, may repeat
            // a name; the names in the list are made unique.
            ConfigNames.EnsureUniqueNames(settings.Configs);

            // Names are made unique in memory only; the file changes only on the next Save.
            return settings;
        }

        public static bool Save(OuterDimSettings settings)
        {
            string problem;
            return Save(settings, out problem);
        }

        public static bool Save(OuterDimSettings settings, out string problem)
        {
            // A null argument writes the defaults instead of failing.
            return SettingsFile.SaveFile(FilePath, Serializer, settings ?? new OuterDimSettings(), out problem);
        }
    }

    /// <summary>
    /// One preset of the outer dimensions: which sides are dimensioned and which
    /// chains are on them.
    /// </summary>
    public class OuterDimConfig
    {
        /// <summary>The top side.</summary>
        public bool SideTop { get; set; } = true;

        /// <summary>The bottom side.</summary>
        public bool SideBottom { get; set; }

        /// <summary>The left side.</summary>
        public bool SideLeft { get; set; } = true;

        /// <summary>The right side.</summary>
        public bool SideRight { get; set; }

        /// <summary>
        /// What the preset is called in the list.
        /// </summary>
        public string Name { get; set; } = StringTable.GetString55();

        /// <summary>
        /// Chain order matters: in the default preset each chain's OffsetMm is read as its distance
        /// from the chain before it, 10 then 8 and 8.
        /// </summary>
        public List<OuterChain> Chains { get; set; } = new List<OuterChain>();

        /// <summary>
        /// The default preset: walls and openings first, then the grids, then the
        /// outer grids and the overall size.
        /// </summary>
        public static OuterDimConfig Default(string name)
        {
            // Only the first chain measures walls; the other two switch Walls off because a new
            // chain measures walls by default.
            return new OuterDimConfig
            {
                Name = name,
                Chains = new List<OuterChain>
                {
                    new OuterChain { OffsetMm = 10.0, Walls = true, Openings = true },
                    new OuterChain { OffsetMm = 8.0, Grids = true, Walls = false },
                    new OuterChain { OffsetMm = 8.0, OuterGrids = true, Overall = true, Walls = false },
                },
            };
        }

        public override string ToString()
        {
            // The list shows the name, and a null name shows as empty text rather than failing.
            return Name ?? string.Empty;
        }

        public OuterDimConfig Clone()
        {
            var copy = (OuterDimConfig)MemberwiseClone();
            // Chains are copied one by one so that editing the copy's chains leaves this preset's
            // chains untouched.
            copy.Chains = Chains.Select(c => c.Clone()).ToList();
            return copy;
        }
    }
}
