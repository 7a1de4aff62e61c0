using System.Collections.Generic;

namespace App.Isometric
{
    /// <summary>
    /// Short texts that list a few names, the rest joined and cut off by <see cref="TextJoin"/>.
    /// </summary>
    public static class ListFormatter
    {
        /// <summary>One name on its own, or several joined.</summary>
        public static string FormatSummary(IList<string> tests)
        {
            // Null or empty input gives null, not an empty string.
            if (tests == null || tests.Count == 0)
            {
                return null;
            }

            // A single name bypasses TextJoin; two or more go through it with the same arguments
            // as FormatCompact.
            return tests.Count == 1
                ? UiText.o() + tests[0] + UiText.P()
                : UiText.n() + TextJoin.A(tests, 3, null) + UiText.O();
        }

        /// <summary>The names joined, however many there are.</summary>
        public static string FormatCompact(IList<string> sources)
        {
            if (sources == null || sources.Count == 0)
            {
                return null;
            }

            // Even a single name goes through TextJoin here.
            return UiText.p() + TextJoin.A(sources, 3, null) + UiText.O();
        }
    }
}
