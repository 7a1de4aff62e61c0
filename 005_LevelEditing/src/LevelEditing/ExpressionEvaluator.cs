using System;
using System.Globalization;
using AlraDex.Core.Localization;

namespace LevelEditing
{
    /// <summary>Tiny recursive-descent evaluator for the offset field. Accepts millimetre arithmetic
    /// with + - * / and parentheses: "1500", "2600 - 1500", "16000 + (3200-1600)/2", "-200 + 300".
    /// Scientific notation is not supported.</summary>
    public static class ExpressionEvaluator
    {
        /// <summary>
        /// Private to the evaluator, so it can only mean the depth limit. That lets TryEvaluate
        /// report this one case while every other failure stays unnamed.
        /// </summary>
        private sealed class DepthExceededException : Exception { }

        /// <summary>Upper bound on the cleaned expression's length.</summary>
        public const int MaxLength = 120;

        /// <summary>Maximum nested grouping depth.</summary>
        public const int MaxDepth = 20;

        public static bool TryEvaluate(string text, out double value)
        {
            string error;
            return TryEvaluate(text, out value, out error);
        }

        /// <summary>Outcome-reporting overload: true plus the value on success, false otherwise. <paramref name="error"/>
        /// names a specific reason ONLY when the input is one the evaluator deliberately rejects (too
        /// long, too deeply grouped) - every other malformed input returns false with <paramref name="error"/>
        /// null.</summary>
        public static bool TryEvaluate(string text, out double value, out string error)
        {
            // Both outs are set before any early return.
            value = 0;
            error = null;
            // Null, empty or whitespace input fails with no error text.
            if (string.IsNullOrWhiteSpace(text)) { return false; }
            // The raw input, before any cleanup, gets a looser limit than the cleaned expression.
            if (text.Length > 480) { error = TooLong; return false; }

            string expression = text.Trim();
            // A blank label (its text not at hand) marks nothing: no leading character is dropped and
            // no unit is removed.
            string lead = RB.Label("unit.minus"), unit = RB.Label("unit.mm");
            if (lead.Length > 0 && expression.StartsWith(lead, StringComparison.Ordinal)) { expression = expression.Substring(1); }
            // Commas are read as decimal points, so "1,5" parses as 1.5. The unit label is removed
            // wherever it occurs, not just at the end.
            // Spaces between numbers and signs, as in "2600 - 1500", are dropped.
            expression = expression.Replace(',', '.').Replace(" ", string.Empty);
            if (unit.Length > 0) { expression = expression.Replace(unit, string.Empty); }
            // Input that was only a sign or a unit label fails with no error text.
            if (expression.Length == 0) { return false; }
            // MaxLength applies to the cleaned text.
            if (expression.Length > MaxLength) { error = TooLong; return false; }

            Parser parser = new Parser(expression);
            double result;
            // Division by a near-zero divisor, an unbalanced group, a missing number or a
            // malformed number like "1.2.3" all land in the bare catch and fail with a null error.
            try { result = parser.ParseExpression(); }
            catch (DepthExceededException) { error = RB.Label("error.parentheses") + MaxDepth.ToString(CultureInfo.InvariantCulture) + RB.Label("error.parentheses.end"); return false; }
            catch { return false; }
            // Text the grammar did not consume, such as a stray ")", makes the whole input
            // invalid.
            if (parser.Pos != expression.Length) { return false; }
            // Overflow can still produce a non-finite value; nothing downstream may see one.
            if (double.IsNaN(result) || double.IsInfinity(result)) { return false; }
            value = result;
            return true;
        }

        private static string TooLong { get { return RB.Label("error.too.long") + MaxLength.ToString(CultureInfo.InvariantCulture) + RB.Label("error.too.long.end"); } }

        private sealed class Parser
        {
            /// <summary>
            /// The parser never skips characters; Pos only moves forward.
            /// </summary>
            private readonly string _s;
            public int Pos { get; private set; }
            /// <summary>Current grouping depth (the parser is single-use).</summary>
            private int _depth;
            public Parser(string text) { _s = text; }

            /// <summary>Expression := Term ((+|-) Term)*</summary>
            public double ParseExpression()
            {
                double left = ParseTerm();
                // Evaluated left to right, so "10-3-2" gives 5, not 9.
                while (Pos < _s.Length && (_s[Pos] == '+' || _s[Pos] == '-'))
                {
                    char op = _s[Pos++];
                    double right = ParseTerm();
                    left = op == '+' ? left + right : left - right;
                }
                return left;
            }

            /// <summary>Term := Factor ((*|/) Factor)*</summary>
            private double ParseTerm()
            {
                double left = ParseFactor();
                // Left to right here too, so "8/4/2" gives 1.
                while (Pos < _s.Length && (_s[Pos] == '*' || _s[Pos] == '/'))
                {
                    char op = _s[Pos++];
                    double right = ParseFactor();
                    // A divisor this small counts as zero.
                    if (op == '/' && Math.Abs(right) < 1e-12) { throw new InvalidOperationException(RB.Label("error.divide.zero")); }
                    left = op == '*' ? left * right : left / right;
                }
                return left;
            }

            /// <summary>Factor := [+|-]* Primary. Any number of leading signs, parity decides the result.</summary>
            private double ParseFactor()
            {
                bool negative = false;
                // Each minus flips the sign, so "--5" gives 5 and "3--2" gives 5.
                while (Pos < _s.Length && (_s[Pos] == '+' || _s[Pos] == '-'))
                {
                    if (_s[Pos] == '-') { negative = !negative; }
                    Pos++;
                }
                double value = ParsePrimary();
                return negative ? -value : value;
            }

            /// <summary>Primary := Number | ( Expression ). Groups deeper than MaxDepth are rejected.</summary>
            private double ParsePrimary()
            {
                if (Pos >= _s.Length) { throw new InvalidOperationException(RB.Label("error.unexpected.end")); }
                if (_s[Pos] == '(')
                {
                    // Depth rises before the "(" is consumed, so 21 nested groups fail with the
                    // depth error.
                    if (++_depth > MaxDepth) { throw new DepthExceededException(); }
                    Pos++;
                    double inner = ParseExpression();
                    if (Pos >= _s.Length || _s[Pos] != ')') { throw new InvalidOperationException(RB.Label("error.unbalanced")); }
                    Pos++;
                    // Depth is restored only on a closed group; a failed parse abandons the
                    // parser.
                    _depth--;
                    return inner;
                }
                int start = Pos;
                // Only digits and dots are read, so "1e3" stops at "e" and then fails the
                // end-of-input check.
                while (Pos < _s.Length && (char.IsDigit(_s[Pos]) || _s[Pos] == '.')) { Pos++; }
                if (Pos == start) { throw new InvalidOperationException(RB.Label("error.no.number")); }
                // Invariant culture matches the earlier comma-to-dot conversion.
                return double.Parse(_s.Substring(start, Pos - start), CultureInfo.InvariantCulture);
            }
        }
    }
}
