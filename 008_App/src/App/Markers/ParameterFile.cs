/*
 * Reads and writes a plain-text record of a parameter set, one name=value pair per line, holding a
 * file, an instance/type flag, parameter keys, parameter names and categories. Parse splits the
 * text on newlines and sorts each line into a property by comparing its name with string-table
 * entries. Serialize writes the header values, then one or two lines per given key/name pair, then
 * the categories. FindMatchingKeys and CountMissingCategories check a parsed record against what a
 * project currently holds, and BuildRangeText formats two counts into one optional message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;

namespace App.Markers
{
    public sealed class ParameterFile
    {
        public string File { get; set; }
        /// <summary>Null until a source has been read; true=instance, false=type.</summary>
        public bool? Instance { get; set; }
        public List<string> Categories { get; } = new List<string>();
        /// <summary>Source parameter Keys.</summary>
        public List<string> Keys { get; } = new List<string>();
        /// <summary>Source parameter names, used only to find what the project already has.</summary>
        public List<string> Names { get; } = new List<string>();

        /// <summary>
        /// Parse and Serialize both use this single separator; Parse also strips a trailing '\r',
        /// so text with CRLF line endings reads the same.
        /// </summary>
        private const char Nl = '\n';

        public static ParameterFile Parse(string text)
        {
            ParameterFile result = new ParameterFile();
            // Null text becomes one empty line, which is skipped, so the result keeps all
            // defaults: File null, Instance null, empty lists.
            foreach (string rawLine in (text ?? string.Empty).Split(Nl))
            {
                string line = rawLine.TrimEnd('\r');
                int separator = line.IndexOf('=');
                // Lines with no '=' are skipped, and so are lines starting with '=' because their
                // name would be empty.
                if (separator <= 0)
                {
                    continue;
                }
                // The split is at the first '=', so the value may itself hold '='; "a=b=c" gives
                // name "a" and value "b=c".
                string value = line.Substring(separator + 1);
                string name = line.Substring(0, separator);
                if (name == StringTable.GetText142())
                {
                    // A repeated file line overwrites the earlier one, so the last one wins.
                    result.File = value;
                }
                else if (name == StringTable.GetText143())
                {
                    // Reading this line always makes Instance non-null; it is true only for an
                    // exact ordinal match with "True", so "true" or "1" give false.
                    result.Instance = value == bool.TrueString;
                }
                else if (name == StringTable.GetText144())
                {
                    // Empty values are dropped, but duplicates are kept in the order read; the
                    // same applies to names and categories below.
                    if (value.Length > 0) { result.Keys.Add(value); }
                }
                else if (name == StringTable.GetText145())
                {
                    if (value.Length > 0) { result.Names.Add(value); }
                }
                else if (name == StringTable.GetText146())
                {
                    if (value.Length > 0) { result.Categories.Add(value); }
                }
            }
            return result;
        }

        public string Serialize(IEnumerable<KeyValuePair<string, string>> parameters)
        {
            // The two header lines are always written first; a null Instance is written as True,
            // and bool concatenation yields "True"/"False", which Parse reads back.
            List<string> lines = new List<string>
            {
                StringTable.GetText147() + (File ?? string.Empty),
                StringTable.GetText148() + Instance.GetValueOrDefault(true)
            };
            foreach (KeyValuePair<string, string> parameter in parameters ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                // A pair's key and value are written independently, so a pair with an empty key
                // still writes its value line and the reverse.
                if (!string.IsNullOrEmpty(parameter.Key))
                {
                    lines.Add(StringTable.GetText149() + parameter.Key);
                }
                if (!string.IsNullOrEmpty(parameter.Value))
                {
                    lines.Add(StringTable.GetText150() + parameter.Value);
                }
            }
            lines.AddRange(Categories.Select(delegate (string category) { return StringTable.GetText205() + category; }));
            // Lines are joined with '\n' only, with no trailing newline.
            return string.Join(Nl.ToString(), lines);
        }

        /// <summary>
        /// Which source parameters the project already holds, by Key when the file
        /// records one (exact), else by name (a rename or hand-made param can miss).
        /// missing = how many recorded parameters are not among the given ones.
        /// </summary>
        public HashSet<string> FindMatchingKeys(IEnumerable<KeyValuePair<string, string>> parameters, out int missing)
        {
            List<KeyValuePair<string, string>> pairs = (parameters ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
            HashSet<string> matched = new HashSet<string>(StringComparer.Ordinal);
            // If any key was recorded the check goes by key alone and the recorded names are
            // ignored; names are used only when no key exists.
            if (Keys.Count > 0)
            {
                // Keys compare case-insensitively, but matched returns the caller's spelling;
                // recorded {"A","b"} against given keys {"a"} gives matched {"a"} and missing 1.
                HashSet<string> recordedKeys = new HashSet<string>(Keys, StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string> pair in pairs)
                {
                    if (pair.Key != null && recordedKeys.Contains(pair.Key))
                    {
                        matched.Add(pair.Key);
                    }
                }
                HashSet<string> foundKeys = new HashSet<string>(pairs.Where(delegate(KeyValuePair<string, string> item) { return item.Key != null; }).Select(delegate(KeyValuePair<string, string> item) { return item.Key; }), StringComparer.OrdinalIgnoreCase);
                // Missing counts distinct recorded keys, because case-only duplicates such as "A"
                // and "a" collapse into one set entry.
                missing = recordedKeys.Count(delegate (string key) { return !foundKeys.Contains(key); });
            }
            else
            {
                // In name mode the comparison is ordinal and case-sensitive, and matched holds the
                // keys of the given pairs whose value (the name) was recorded.
                HashSet<string> recordedNames = new HashSet<string>(Names, StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> pair in pairs)
                {
                    if (pair.Key != null && pair.Value != null && recordedNames.Contains(pair.Value))
                    {
                        matched.Add(pair.Key);
                    }
                }
                HashSet<string> presentNames = new HashSet<string>(pairs.Where(delegate(KeyValuePair<string, string> item) { return item.Value != null; }).Select(delegate(KeyValuePair<string, string> item) { return item.Value; }), StringComparer.Ordinal);
                missing = recordedNames.Count(delegate (string name) { return !presentNames.Contains(name); });
            }
            return matched;
        }

        /// <summary>How many of the recorded categories are missing from the given ones.</summary>
        public int CountMissingCategories(IEnumerable<string> categories)
        {
            HashSet<string> present = new HashSet<string>(categories ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            HashSet<string> recorded = new HashSet<string>(Categories, StringComparer.Ordinal);
            // The comparison is ordinal, and duplicate recorded categories count once; recorded
            // {"Walls","Walls","Doors"} against {"Doors"} gives 1.
            return recorded.Count(delegate(string category) { return !present.Contains(category); });
        }

        public static string BuildRangeText(int first, int second)
        {
            List<string> parts = new List<string>();
            // Counts of zero or below add no part; if both are zero or below the result is null
            // and not an empty wrapper.
            if (first > 0)
            {
                parts.Add(StringTable.GetText151() + first);
            }
            if (second > 0)
            {
                parts.Add(StringTable.GetText152() + second);
            }
            return parts.Count > 0 ? StringTable.GetText153() + string.Join(StringTable.GetText107(), parts) + StringTable.GetText118() : null;
        }
    }
}
