/*
 * Holds the rename options in a form XmlSerializer can write, saves them to FilePath and loads
 * them back, and turns them into a RenameRules object for the matching code. Load returns default
 * settings when the file is missing or unreadable, or when deserialization gives null. Save
 * ignores every error, so neither method throws.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using AlraDex.BatchRename.Matching;

namespace AlraDex.BatchRename.Models
{
    [Serializable]
    public partial class RenameSettings
    {
        public TargetKind Target { get; set; }

        public int TrimStart { get; set; }

        public int TrimEnd { get; set; }

        public string FindText { get; set; } = string.Empty;

        public string ReplaceText { get; set; } = string.Empty;

        public bool MatchCase { get; set; }

        public bool UseRegex { get; set; }

        public MatchMode Match { get; set; }

        /// <summary>
        /// Treats the UseRegex flag together with Contains as Regex; with any other Match value the
        /// mode wins over the flag.
        /// </summary>
        public MatchMode EffectiveMatch
        {
            get
            {
                if (UseRegex && Match == MatchMode.Contains)
                    return MatchMode.Regex;
                return Match;
            }
        }

        /// <summary>
        /// Sets the mode and the flag together so that they agree after a change made from code.
        /// </summary>
        public void SetMatch(MatchMode mode)
        {
            Match = mode;
            UseRegex = mode == MatchMode.Regex;
        }

        public CaseStyle Case { get; set; }

        public string Prefix { get; set; } = string.Empty;

        public string Suffix { get; set; } = string.Empty;

        public bool Numbering { get; set; }

        public int NumberStart { get; set; } = 1;

        public int NumberStep { get; set; } = 1;

        public int NumberDigits { get; set; } = 2;

        public NumberPlacement NumberAt { get; set; }

        public string NumberSeparator { get; set; } = "-";

        public static RenameSettings Load()
        {
            try
            {
                string filePath = FilePath;
                if (!File.Exists(filePath))
                    return new RenameSettings();
                using (FileStream stream = File.OpenRead(filePath))
                {
                    return (RenameSettings)new XmlSerializer(typeof(RenameSettings)).Deserialize(stream)
                        ?? new RenameSettings();
                }
            }
            catch
            {
                return new RenameSettings();
            }
        }

        public void Save()
        {
            try
            {
                using (FileStream stream = File.Create(FilePath))
                    new XmlSerializer(typeof(RenameSettings)).Serialize(stream, this);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies each setting one to one except Match, which becomes EffectiveMatch; RegexTimeout
        /// is not stored here and keeps the RenameRules default.
        /// </summary>
        public RenameRules ToRules()
        {
            return new RenameRules
            {
                TrimStart = TrimStart,
                TrimEnd = TrimEnd,
                FindText = FindText,
                ReplaceText = ReplaceText,
                MatchCase = MatchCase,
                Match = EffectiveMatch,
                Case = Case,
                Prefix = Prefix,
                Suffix = Suffix,
                Numbering = Numbering,
                NumberStart = NumberStart,
                NumberStep = NumberStep,
                NumberDigits = NumberDigits,
                NumberAt = NumberAt,
                NumberSeparator = NumberSeparator
            };
        }
    }
}
