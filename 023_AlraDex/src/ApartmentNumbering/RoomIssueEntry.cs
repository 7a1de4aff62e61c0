/*
 * Holds one read-only problem record for a row of a classification table, normalizing its inputs
 * when it is constructed.
 */
using System;
using Apartments.Core;

namespace ApartmentNumbering
{
    /// <summary>Запись о проблеме, найденной в строке таблицы классификации.</summary>
    public sealed class RoomIssueEntry
    {
        public RoomIssueEntry(ErrorCategory k, string text, ClassificationTable table, int row, string key, ConditionCell condition = null)
        {
            Kind = k;
            Text = text ?? string.Empty;
            Table = table;
            // Negative rows are clamped, so -3 becomes 0. A null text becomes empty, and the key
            // is stored in normalized form.
            Row = Math.Max(0, row);
            Key = KeyText.Normalize(key);
            Condition = condition;
        }

        public ErrorCategory Kind { get; }

        public string Text { get; }

        public ClassificationTable Table { get; }

        public int Row { get; }

        public string Key { get; }

        public ConditionCell Condition { get; }

        public override string ToString() { return Text; }
    }
}
