/*
 * Turns audit figures and status texts into CheckStatus grades. Each method maps one kind of input
 * through fixed thresholds or text matches, and WorseOf combines two grades.
 */
using System;
using App.Strings;

namespace ExportCore
{
    /// <summary>
    ///     Оценка результатов проверки.
    /// </summary>
    public static class Grading
    {
        /// <summary>
        /// Grades -1 as None, 0 as Good, 1 to 499 as Warn, and 500 or more as Bad.
        /// </summary>
        public static CheckStatus RateErrorCount(int count)
        {
            if (count < 0) return CheckStatus.None;
            if (count == 0) return CheckStatus.Good;
            return count >= 500 ? CheckStatus.Bad : CheckStatus.Warn;
        }

        /// <summary>
        /// Grades 99.95 and above as Good, 50 up to 99.95 as Warn, below 50 as Bad, and negative
        /// values as None. For example, 99.9 is Warn and 49.9 is Bad.
        /// </summary>
        public static CheckStatus RatePercent(double percent)
        {
            if (percent < 0) return CheckStatus.None;
            if (percent >= 99.95) return CheckStatus.Good;
            return percent >= 50 ? CheckStatus.Warn : CheckStatus.Bad;
        }

        /// <summary>
        /// Unlike RateErrorCount, zero or negative counts are Good here. For example, 3 is Warn and
        /// 6 is Bad.
        /// </summary>
        public static CheckStatus RateWarnCount(int count)
        {
            if (count <= 0) return CheckStatus.Good;
            return count > 5 ? CheckStatus.Bad : CheckStatus.Warn;
        }

        public static CheckStatus RateStatusText(string status)
        {
            // A null or blank status grades None. The exact Good and None texts are checked before
            // the substrings, so they win even if they also contain one.
            var text = (status ?? string.Empty).Trim();
            if (text.Length == 0) return CheckStatus.None;
            if (string.Equals(text, StringTable.TextEntry249(), StringComparison.OrdinalIgnoreCase)) return CheckStatus.Good;
            if (string.Equals(text, StringTable.TextEntry250(), StringComparison.OrdinalIgnoreCase)) return CheckStatus.None;
            // Any of the four substrings, matched case-insensitively anywhere in the text, makes
            // the status Bad. Any other non-empty text falls through to Warn.
            if (text.IndexOf(StringTable.LoadString683(), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(StringTable.LoadString673(), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(StringTable.LoadString682(), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(StringTable.LoadString699(), StringComparison.OrdinalIgnoreCase) >= 0)
                return CheckStatus.Bad;
            return CheckStatus.Warn;
        }

        public static CheckStatus WorseOf(CheckStatus first, CheckStatus second)
        {
            // Returns the status with the larger underlying enum value. When both are equal it
            // returns first.
            return first < second ? second : first;
        }
    }
}
