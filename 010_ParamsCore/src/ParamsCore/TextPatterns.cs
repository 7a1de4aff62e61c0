using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ParamsCore;

/// <summary>
/// Turns a wildcard pattern into a regular expression and replaces matches in values.
/// Supported: <c>*</c> any run of characters, <c>?</c> one character, <c>#</c> one digit.
/// </summary>
public static partial class TextPatterns
{
    public const string TooComplex = "Слишком сложное выражение: замена не посчиталась за секунду. Упростите шаблон поиска.";

    /// <summary>The longest a single regular-expression replace may take.</summary>
    public static readonly TimeSpan PerValue = TimeSpan.FromMilliseconds(200);

    /// <summary>The most one replace pass may take.</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(1);

    public static string[] ReplaceMatches(IList<string> values, string find, string replace, bool matchCase, bool regex, out string error)
    {
        return ReplaceMatches(values, find, replace, matchCase, regex, PerValue, Budget, out error);
    }

    /// <summary>Replaces with the chosen kind of search: the whole text, a mask, or a regular expression.</summary>
    public static string[] ReplaceMatchesByMode(IList<string> values, string find, string replace, bool matchCase, MatchMode kind, out string error)
    {
        // Exact text and regular expression share one path; the flag only says whether find is a
        // pattern.
        if (kind != MatchMode.Mask)
        {
            return ReplaceMatches(values, find, replace, matchCase, kind == MatchMode.Regex, PerValue, Budget, out error);
        }

        if (string.IsNullOrEmpty(find))
        {
            // An empty mask takes the plain-text path, with no pattern built.
            return ReplaceMatches(values, find, replace, matchCase, false, out error);
        }

        // "$" is doubled so the replacement is inserted literally and never read as a group
        // reference.
        return ReplaceMatches(values, WildcardToRegex(find), (replace ?? string.Empty).Replace("$", "$$"), matchCase, true, PerValue, Budget, out error);
    }

    public static string WildcardToRegex(string mask)
    {
        var sb = new StringBuilder();
        var source = mask ?? string.Empty;
        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];
            switch (c)
            {
                case '*':
                    // A star is greedy, so it takes the longest run it can.
                    sb.Append(@"(.*)");
                    break;
                case '?':
                    // Without single-line mode "." does not match a newline.
                    sb.Append('.');
                    break;
                case '#':
                    sb.Append(@"(\d)");
                    break;
                default:
                    // Every other character is escaped, so regex symbols in a mask match as plain
                    // text.
                    sb.Append(Regex.Escape(c.ToString()));
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>Replaces every occurrence of the exact text, compared as the comparison argument sets.</summary>
    public static string ReplaceAllWith(string text, string find, string replace, StringComparison comparison)
    {
        // An empty find returns the text unchanged; IndexOf with an empty string would find a
        // match at every position.
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(find))
        {
            return text;
        }

        var sb = new StringBuilder(text.Length);
        var start = 0;
        while (true)
        {
            var at = text.IndexOf(find, start, comparison);
            if (at < 0)
            {
                sb.Append(text, start, text.Length - start);
                break;
            }

            sb.Append(text, start, at - start).Append(replace);
            // The scan resumes after the match, so matches never overlap and the inserted text is
            // not searched again: "aaa" with "aa" has one match.
            start = at + find.Length;
        }

        return sb.ToString();
    }
}
