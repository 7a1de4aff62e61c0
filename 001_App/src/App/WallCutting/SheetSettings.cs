/*
 * Holds one user's sheet options and converts them to and from key=value text kept in a per-user
 * file. Save writes what Serialize produces, and Load reads the file and passes it to Parse. Parse
 * starts from the defaults and overwrites only the fields whose line is present and acceptable.
 * Enum values are written by name and text fields go through Sanitize. Numbers go through
 * NumberParser, which formats them on write and checks them on read. Any failure while loading
 * gives the defaults, and any failure while saving is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lookup;

namespace App.WallCutting
{
    /// <summary>
    /// One user's sheet settings, persisted as key=value lines in a per-user file.
    /// </summary>
    public sealed partial class SheetSettings
    {
        public ViewKind Kind { get; set; }

        public BoundaryMode Placement { get; set; }

        public string Sheet { get; set; } = string.Empty;

        public string TitleBlock { get; set; } = string.Empty;

        public string Side { get; set; } = StringTable.N();

        public string Height { get; set; } = StringTable.n();

        public string Depth { get; set; } = StringTable.O();

        public string MinSegment { get; set; } = StringTable.o();

        public string NamePattern { get; set; } = StringTable.P();

        /// <summary>
        /// The settings as key=value lines: the enums by name, the texts cleaned of line
        /// breaks, and each number only when it can be formatted.
        /// </summary>
        public string Serialize()
        {
            // The enum and text entries are always written, whatever their values.
            var lines = new List<string>
            {
                StringTable.Dn() + Kind.ToString(),
                StringTable.DO() + Placement.ToString(),
                StringTable.Do() + Sanitize(Sheet),
                StringTable.DP() + Sanitize(TitleBlock),
                StringTable.Dp() + Sanitize(NamePattern)
            };
            // Each number goes through AddNumber, so a field that NumberParser cannot format is
            // left out of the output, and Parse then keeps that field's default.
            AddNumber(lines, StringTable.DQ(), Side);
            AddNumber(lines, StringTable.Dq(), Height);
            AddNumber(lines, StringTable.DR(), Depth);
            AddNumber(lines, StringTable.Dr(), MinSegment);
            return string.Join(StringTable.DS(), lines);
        }

        /// <summary>
        /// Parses the stored text, ignoring anything missing or unparseable: each field
        /// that makes no sense keeps its default rather than throwing.
        /// </summary>
        public static SheetSettings Parse(string? text)
        {
            SheetSettings settings = new SheetSettings();
            string content = text ?? string.Empty;
            // Splitting on '\n' and then trimming a trailing '\r' accepts both LF and CRLF line
            // endings.
            foreach (string rawLine in content.Split('\n'))
            {
                string line = rawLine.TrimEnd('\r');
                int separator = line.IndexOf('=');
                // A line with no '=' gives -1 and a line starting with '=' gives 0, and both are
                // skipped because they have no key. Only the first '=' splits the line, so "a=b=c"
                // gives the key "a" and the value "b=c".
                if (separator <= 0)
                {
                    continue;
                }
                string value = line.Substring(separator + 1);
                // The keys are compared in case guards because the StringTable values are not
                // constants. A key that matches no case is ignored, and when a key repeats, the
                // last line wins.
                switch (line.Substring(0, separator))
                {
                    case var key when key == StringTable.Ds():
                        // TryParse also accepts numeric text such as "42" that names no member.
                        // IsDefined rejects such values, so Kind keeps only declared values.
                        if (Enum.TryParse<ViewKind>(value, out var kind) && Enum.IsDefined(typeof(ViewKind), kind))
                        {
                            settings.Kind = kind;
                        }
                        break;
                    case var key when key == StringTable.Dt():
                        if (Enum.TryParse<BoundaryMode>(value, out var placement) && Enum.IsDefined(typeof(BoundaryMode), placement))
                        {
                            settings.Placement = placement;
                        }
                        break;
                    case var key when key == StringTable.DU():
                        // Sheet and TitleBlock take any value, including an empty one.
                        settings.Sheet = value;
                        break;
                    case var key when key == StringTable.Du():
                        settings.TitleBlock = value;
                        break;
                    case var key when key == StringTable.DT():
                        // A blank pattern is rejected, so the default pattern stays.
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            settings.NamePattern = value;
                        }
                        break;
                    case var key when key == StringTable.DQ():
                        // IsValidNumber accepts an empty value, so an empty entry clears the field
                        // instead of keeping its default.
                        if (IsValidNumber(value))
                        {
                            settings.Side = value;
                        }
                        break;
                    case var key when key == StringTable.Dq():
                        if (IsValidNumber(value))
                        {
                            settings.Height = value;
                        }
                        break;
                    case var key when key == StringTable.DR():
                        if (IsValidNumber(value))
                        {
                            settings.Depth = value;
                        }
                        break;
                    case var key when key == StringTable.Dr():
                        if (IsValidNumber(value))
                        {
                            settings.MinSegment = value;
                        }
                        break;
                }
            }
            return settings;
        }

        /// <summary>The per-user settings file, in the add-in's profile folder.</summary>
        private static string FilePath => AlraDex.Core.ProfileFolder.PathOf("room-elevations.txt");

        /// <summary>
        /// Reads the settings file; a missing or unreadable file gives the defaults.
        /// </summary>
        public static SheetSettings Load()
        {
            try
            {
                string path = FilePath;
                if (!File.Exists(path))
                {
                    return new SheetSettings();
                }
                return Parse(File.ReadAllText(path, Encoding.UTF8));
            }
            catch
            {
                return new SheetSettings();
            }
        }

        /// <summary>
        /// Writes the settings file, creating its folder if needed. Failures are ignored.
        /// </summary>
        public void Save()
        {
            try
            {
                string path = FilePath;
                string? folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder))
                {
                    // CreateDirectory does nothing when the folder already exists.
                    Directory.CreateDirectory(folder!);
                }
                // UTF8Encoding(false) writes no byte-order mark, and Load reads the file back as
                // UTF-8.
                File.WriteAllText(path, Serialize(), new UTF8Encoding(false));
            }
            catch
            {
                // Settings are a convenience.
            }
        }

        private static string Sanitize(string? text)
        {
            // Replaces the separator that Serialize joins lines with, and one other StringTable
            // string, so a text value cannot split into extra lines that Parse would read as keys.
            return (text ?? string.Empty).Replace(StringTable.cs(), StringTable.aJ()).Replace(StringTable.DS(), StringTable.aJ());
        }

        private static bool IsValidNumber(string text)
        {
            // An empty value counts as valid, so a cleared field is kept on Parse.
            return string.IsNullOrEmpty(text) || NumberParser.TryParseNumber(text, out double _);
        }

        private static void AddNumber(List<string> lines, string key, string text)
        {
            // A null result means the text could not be formatted, and the entry is then omitted.
            string? formatted = NumberParser.FormatNumber(text);
            if (formatted != null)
            {
                lines.Add(key + StringTable.ct() + formatted);
            }
        }
    }
}
