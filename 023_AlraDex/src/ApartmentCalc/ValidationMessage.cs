/*
 * Holds one condition-table problem as an immutable record. The constructor replaces null text
 * with an empty string, raises a negative row to 0 and passes the key through
 * ProblemActionFactory.KeyForProblem, so every property is fixed from then on.
 */
namespace ApartmentCalc
{
    using System;
    using ApartmentImport;

    /// <summary>
    /// One problem found while checking rooms against a condition table: its kind, its text, and the table row
    /// it comes from.
    /// </summary>
    public sealed class ValidationMessage
    {
        public ValidationMessage(
            ValidationMessageKind kind, string text, ConditionTable table, int row, string key, ConditionModel condition = null)
        {
            Kind = kind;
            Text = text ?? string.Empty;
            Table = table;
            // For example, a row of -3 is stored as 0.
            Row = Math.Max(0, row);
            Key = ProblemActionFactory.KeyForProblem(key);
            Condition = condition;
        }

        public ValidationMessageKind Kind { get; }

        public string Text { get; }

        public ConditionTable Table { get; }

        public int Row { get; }

        public string Key { get; }

        public ConditionModel Condition { get; }

        public override string ToString() => Text;
    }
}
