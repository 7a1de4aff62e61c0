using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using StringResources;

namespace Export.Core
{
    /// <summary>
    /// File name template: built-in tags and source tags of the sheet, title block and project.
    /// </summary>
    public static class TagTemplate
    {
        /// <summary>Built-in tag formatted with sheet number.</summary>
        public const string Number = "{number}";
        /// <summary>Built-in tag formatted with sheet name.</summary>
        public const string Name = "{name}";
        /// <summary>Built-in tag formatted with current date.</summary>
        public const string Date = "{date}";
        /// <summary>Built-in tag formatted with document name.</summary>
        public const string Doc = "{doc}";

        /// <summary>Catalog key for <c>{date}</c>.</summary>
        public const string DateKey = "date";
        /// <summary>Catalog key for <c>{doc}</c>.</summary>
        public const string DocKey = "doc";

        private const string SheetPrefix = "sheet";
        private const string TitleBlockPrefix = "titleblock";
        private const string ProjectPrefix = "project";

        /// <summary>Canonical date format argument (.NET custom pattern).</summary>
        public const string DefaultDateFormat = "yyyy-MM-dd";

        /// <summary>
        /// These names are both the start of every key and what ParseTag matches. Changing one
        /// changes which templates parse and which stored keys match.
        /// </summary>
        public static string GetSourceName(ExportScope source)
        {
            switch (source)
            {
                case ExportScope.TitleBlock: return StringPool.GetString292();
                case ExportScope.Sheet: return StringPool.GetString257();
                // Any other value maps to the project name.
                default: return StringPool.GetString291();
            }
        }

        public static string GetSourcePrefix(ExportScope source)
        {
            switch (source)
            {
                case ExportScope.TitleBlock: return StringPool.GetString294();
                case ExportScope.Sheet: return StringPool.GetString295();
                default: return StringPool.GetString293();
            }
        }

        /// <summary>Tag text for a source and a parameter name.</summary>
        public static string BuildTag(ExportScope source, string param)
        {
            // The parameter is trimmed here the same way as in BuildKey and ParseTag.
            return StringPool.GetString296() + GetSourceName(source) + StringPool.GetString297() + (param ?? string.Empty).Trim() + StringPool.GetString298();
        }

        /// <summary>Catalog key for a source and a parameter name.</summary>
        public static string BuildKey(ExportScope source, string param)
        {
            return GetSourceName(source) + StringPool.GetString297() + (param ?? string.Empty).Trim();
        }

        /// <summary>
        /// Catalog keys are case-insensitive.
        /// </summary>
        public static StringComparer KeyComparer { get { return StringComparer.OrdinalIgnoreCase; } }

        /// <summary>
        /// Tags in order of appearance, including unrecognized ones.
        /// </summary>
        public static List<NameToken> ParseTags(string template)
        {
            var result = new List<NameToken>();
            // A null template gives no tags.
            foreach (Match m in Tag.Matches(template ?? string.Empty))
                result.Add(ParseTag(m.Value));
            return result;
        }

        private static NameToken ParseTag(string text)
        {
            var parsed = new NameToken { Text = text };
            // The first and last characters are dropped as delimiters and the rest is trimmed, so
            // "{ name }" gives "name".
            var inner = text.Substring(1, text.Length - 2).Trim();

            // Built-in tags are compared on their full text, ignoring case.
            if (Eq(text, StringPool.GetString63()) || Eq(text, StringPool.GetString65()))
                parsed.Key = inner.ToLowerInvariant();
            else if (Eq(text, StringPool.GetString67()))
                parsed.Key = StringPool.GetString76();
            else if (Eq(text, StringPool.GetString69()))
                parsed.Key = StringPool.GetString77();
            else
            {
                var colon = inner.IndexOf(':');
                // A colon that is missing or comes first means there is no source, so "{:x}" stays
                // unknown.
                if (colon <= 0) return parsed; // unknown tag: leave as is

                var tagSource = inner.Substring(0, colon).Trim();
                // Only the first colon splits, so a parameter text of "A:B" stays "A:B".
                var param = inner.Substring(colon + 1).Trim();
                if (param.Length == 0) return parsed;   // source without a field name stays unresolved

                ExportScope origin;
                if (Eq(tagSource, StringPool.GetString257())) origin = ExportScope.Sheet;
                else if (Eq(tagSource, StringPool.GetString292())) origin = ExportScope.TitleBlock;
                else if (Eq(tagSource, StringPool.GetString291())) origin = ExportScope.Project;
                else return parsed;   // not one of our sources

                parsed.Source = origin;
                parsed.Param = param;
                // The key is rebuilt from the canonical source name, so tags that differ only in
                // case or spacing share one key.
                parsed.Key = BuildKey(origin, param);
            }
            return parsed;
        }

        /// <summary>Source tags of the template, deduplicated by key.</summary>
        public static List<NameToken> ParseDistinctTags(string template)
        {
            // The first occurrence per key, ignoring case, is kept.
            return ParseTags(template)
                .Where(t => t.Source.HasValue)
                .GroupBy(t => t.Key, KeyComparer)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Whether the template contains the sheet number tag.
        /// </summary>
        public static bool HasTags(string template)
        {
            return ParseTags(template).Any(t => t.Key == StringPool.GetString76());
        }

        /// <summary>Unrecognized tags, in order, without duplicates.</summary>
        public static List<string> GetUnknownTags(string template)
        {
            var result = new List<string>();
            foreach (var tag in ParseTags(template))
            {
                // Duplicates are judged by exact, case-sensitive text, unlike keys.
                if (!tag.Known && !result.Contains(tag.Text))
                    result.Add(tag.Text);
            }
            return result;
        }

        /// <summary>
        /// Source tags of the template whose parameter is missing from the catalog.
        /// </summary>
        public static List<NameToken> GetUncataloguedTags(string template, ParameterCatalog catalog)
        {
            if (catalog == null) return new List<NameToken>();

            return ParseDistinctTags(template)
                .Where(t => !catalog.ContainsName(t.Source.Value, t.Param))
                .ToList();
        }

        /// <summary>
        /// Replaces the recognized tags: number, name, and the rest through <paramref name="value"/>.
        /// Unrecognized tags stay as they are.
        /// </summary>
        public static string ReplaceTags(string template, string number, string name, Func<string, string> value)
        {
            return Tag.Replace(template ?? string.Empty, match =>
            {
                var tag = ParseTag(match.Value);
                // Unknown tags are left verbatim in the file name.
                if (!tag.Known) return match.Value;
                if (tag.Key == StringPool.GetString416()) return number ?? string.Empty;
                if (tag.Key == StringPool.GetString417()) return name ?? string.Empty;
                // A null callback or a null result becomes empty text.
                return value?.Invoke(tag.Key) ?? string.Empty;
            });
        }

        /// <summary>
        /// Inserts <paramref name="search"/> into <paramref name="text"/> at <paramref name="start"/>.
        /// </summary>
        /// <param name="found">Position right after the inserted text.</param>
        public static string InsertText(string text, string search, int start, out int found)
        {
            string source = text ?? string.Empty;
            // Start is clamped to the text: text "ab" with start 5 appends at the end, and found
            // becomes 2 plus the length of search.
            int begin = Math.Max(0, Math.Min(start, source.Length));
            found = begin + (search ?? string.Empty).Length;

            // A null search is concatenated as empty text.
            return source.Substring(0, begin) + search + source.Substring(begin);
        }

        /// <summary>
        /// Date text: the given format if it is allowed, otherwise the default one.
        /// </summary>
        public static string FormatDate(string format, DateTime now)
        {
            // Only listed patterns pass, compared exactly; any other format falls back. The
            // invariant culture makes the output independent of the user's locale.
            var pattern = DateFormats.Contains(format) ? format : StringPool.GetString72();
            return now.ToString(pattern, CultureInfo.InvariantCulture);
        }

        private static bool Eq(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The regex is built once and shared by all parsing and replacing.
        /// </summary>
        private static readonly Regex Tag = new Regex(StringPool.GetString299(),
            RegexOptions.CultureInvariant);
        public static readonly IReadOnlyList<string> DateFormats = new[]
        {
            StringPool.GetString72(),
            StringPool.GetString300(),
            StringPool.GetString301(),
            StringPool.GetString302(),
            StringPool.GetString303()
        };
    }
}
