/*
 * Turns pasted text into lookup entries and turns found elements back into copyable text.
 * ParseEntries splits the text into lines. Text with no '@' is cut at commas, semicolons, spaces
 * and tabs into plain numbers. Text from a "number@file" token onward is cut only where a new
 * all-digit token followed by '@' begins, so file names may contain spaces and separators. Entries
 * are deduplicated across the whole text by number plus file base name, ignoring case, and pieces
 * that fail to parse go to Unreadable. The formatters put host numbers, each listed once, on one
 * line and give each linked element its own "number, separator, title" line.
 */
namespace App.Navigation
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using AlraDex.Core.Elements;
    using App.Returns;
    using Resources;

    public static class IdParser
    {
        public const char LinkMark = '@';

        public static string FormatElements(IEnumerable<LocatedElement> found)
        {
            // Null records are dropped. Host numbers go into the joined first line, while linked
            // records each get a line with their source title.
            List<LocatedElement> resolved = (found ?? Enumerable.Empty<LocatedElement>()).Where(r => r != null).ToList();
            return FormatReport(
                resolved.Where(r => !r.InLink).Select(r => r.Number),
                resolved.Where(r => r.InLink).Select(r => new KeyValuePair<long, string>(r.Number, r.SourceTitle)));
        }

        /// <summary>
        /// The first line holds the deduplicated numbers and appears only if there are any. Cause
        /// lines follow in the given order, without deduplication.
        /// </summary>
        public static string FormatReport(IEnumerable<long> lostSeries, IEnumerable<KeyValuePair<long, string>> causes)
        {
            StringBuilder result = new StringBuilder();
            string numbers = FormatElements(lostSeries);
            if (numbers.Length > 0)
            {
                result.AppendLine(numbers);
            }
            foreach (KeyValuePair<long, string> cause in causes ?? Enumerable.Empty<KeyValuePair<long, string>>())
            {
                result.AppendLine(cause.Key.ToString(CultureInfo.InvariantCulture) + StringTable.Text98() + cause.Value);
            }
            // TrimEnd with an empty array trims whitespace, which removes the last AppendLine's
            // line break.
            return result.ToString().TrimEnd(Array.Empty<char>());
        }

        /// <summary>
        /// Only host numbers are kept; linked records are left out entirely.
        /// </summary>
        public static string FormatIds(IEnumerable<LocatedElement> found)
        {
            return FormatElements((found ?? Enumerable.Empty<LocatedElement>())
                .Where(r => r != null && !r.InLink)
                .Select(r => r.Number));
        }

        /// <summary>
        /// The numbers joined in one line, each only once.
        /// </summary>
        public static string FormatElements(IEnumerable<long> series)
        {
            // The first occurrence keeps its position. For example, 5, 3, 5 gives "5" and "3"
            // joined by the separator, and an empty or null series gives an empty string.
            List<string> list = new List<string>();
            HashSet<long> seen = new HashSet<long>();
            foreach (long item in series ?? Enumerable.Empty<long>())
            {
                if (seen.Add(item))
                {
                    list.Add(item.ToString(CultureInfo.InvariantCulture));
                }
            }
            return string.Join(StringTable.Text99(), list);
        }

        public static LookupResult ParseEntries(string text)
        {
            LookupResult result = new LookupResult();
            // Null, empty or whitespace text gives a result with both lists empty.
            if (string.IsNullOrWhiteSpace(text))
            {
                return result;
            }
            // One set is shared by all lines, so a number repeated on a later line is dropped too.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in text.Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries))
            {
                ParseLine(result, seen, line);
            }
            return result;
        }

        private static void ParseLine(LookupResult result, HashSet<string> seen, string line)
        {
            // The part before the token holding the first '@' is read as plain numbers. From that
            // token on, each entry runs up to the next all-digit token followed by '@'. Example:
            // "12 15@Site A, 20@B" gives the plain 12, then "15@Site A" with its trailing ", "
            // trimmed, then "20@B".
            int mark = line.IndexOf(LinkMark);
            if (mark < 0)
            {
                AddPlainPieces(result, seen, line);
                return;
            }
            int start = FindTokenStart(line, mark);
            AddPlainPieces(result, seen, line.Substring(0, start));
            int next;
            for (; start < line.Length; start = next)
            {
                int at = line.IndexOf(LinkMark, start);
                // The search starts just after the current entry's '@', so the current entry is
                // never found again as the next one.
                next = FindNextEntryStart(line, at + 1);
                int end = next < 0 ? line.Length : next;
                // EntryTail removes the comma, semicolon or spaces that separated this entry from
                // the next one.
                AddEntry(result, seen, line.Substring(start, end - start).TrimEnd(EntryTail));
                if (next < 0)
                {
                    break;
                }
            }
        }

        private static void AddPlainPieces(LookupResult result, HashSet<string> seen, string text)
        {
            foreach (string piece in text.Split(PieceBreaks, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (string word in piece.Split(Spaces, StringSplitOptions.RemoveEmptyEntries))
                {
                    AddEntry(result, seen, word);
                }
            }
        }

        private static int FindNextEntryStart(string text, int from)
        {
            for (int at = text.IndexOf(LinkMark, from); at >= 0; at = text.IndexOf(LinkMark, at + 1))
            {
                int start = FindTokenStart(text, at);
                // A later '@' starts a new entry only if its token begins after the current mark,
                // is not empty and is all digits. A '@' inside a file name such as "a@b" therefore
                // stays part of the file.
                if (start >= from && start < at && IsDigits(text.Substring(start, at - start)))
                {
                    return start;
                }
            }
            return -1;
        }

        /// <summary>
        /// Walks left from index until a space, tab, comma or semicolon, or the line start. It
        /// returns the first character of the token that contains index.
        /// </summary>
        private static int FindTokenStart(string text, int index)
        {
            int start = index;
            while (start > 0
                && Array.IndexOf(Spaces, text[start - 1]) < 0
                && Array.IndexOf(PieceBreaks, text[start - 1]) < 0)
            {
                start--;
            }
            return start;
        }

        private static bool IsDigits(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            foreach (char c in text)
            {
                // Only ASCII 0–9 pass, so signs, spaces and other digit scripts make the token
                // non-numeric.
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }

        private static void AddEntry(LookupResult result, HashSet<string> seen, string piece)
        {
            string text = piece.Trim();
            if (text.Length == 0)
            {
                return;
            }
            string numberText = text;
            string file = string.Empty;
            // Only the first '@' splits the text. Anything after it, including further '@' signs,
            // becomes the file.
            int mark = text.IndexOf(LinkMark);
            if (mark >= 0)
            {
                numberText = text.Substring(0, mark).Trim();
                file = text.Substring(mark + 1).Trim();
            }
            long number;
            // A failed parse, or a number of zero or less, sends the whole trimmed text to
            // Unreadable, once per exact text. For example, "0", "-4" and "x@F" all land there.
            if (!ElementIds.TryParse(numberText, out number) || number <= 0L)
            {
                if (!result.Unreadable.Contains(text))
                {
                    result.Unreadable.Add(text);
                }
                return;
            }
            // The key joins the number and the file path through ElementLocator.BaseName, so the same number in
            // different files gives separate entries.
            string key = number.ToString(CultureInfo.InvariantCulture) + StringTable.Text100() + ElementLocator.BaseName(file);
            // The first entry with a key wins. Later duplicates are dropped silently and do not go
            // to Unreadable.
            if (!seen.Add(key))
            {
                return;
            }
            // Raw keeps the trimmed text, including the '@' and file part.
            result.Entries.Add(new ElementEntry { Number = number, File = file, Raw = text });
        }

        private static readonly char[] LineBreaks = new char[] { '\r', '\n' };
        private static readonly char[] PieceBreaks = new char[] { ',', ';' };
        private static readonly char[] Spaces = new char[] { ' ', '\t' };
        /// <summary>
        /// Combines the piece separators and the spaces, so the tail left between two entries can
        /// be trimmed.
        /// </summary>
        private static readonly char[] EntryTail = new char[] { ',', ';', ' ', '\t' };
    }
}
