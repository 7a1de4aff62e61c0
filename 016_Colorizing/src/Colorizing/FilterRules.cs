using Strings;
using CompareOperator = AlraDex.Graphics.Services.FilterOperator;

namespace Colorizing
{
    /// <summary>
    /// Marks of the element tiles in the filter scheme and whether they match an operator.
    /// </summary>
    public static class FilterRules
    {
        /// <summary>
        /// Number of tiles that lie inside the current view.
        /// </summary>
        public const int OnView = 6;
        /// <summary>
        /// Number of tiles in all.
        /// </summary>
        public const int Count = 10;

        /// <summary>
        /// Gets the mark shown on the tile at the given index for the operator.
        /// </summary>
        public static string PickMark(CompareOperator op, int index)
        {
            // Each operator family reads its own mark table, so a tile shows values that fit the
            // comparison being made.
            switch (op)
            {
                case CompareOperator.Contains:
                case CompareOperator.StartsWith:
                    // Marks and the other tables hold Count entries, so index must be in 0 to 9.
                    return Marks[index];
                case CompareOperator.NotEmpty:
                case CompareOperator.Empty:
                    return Filled[index];
                case CompareOperator.Greater:
                case CompareOperator.Less:
                    return Numbers[index];
                default:
                    return Letters[index];
            }
        }

        /// <summary>
        /// Gets the value the operator compares against.
        /// </summary>
        public static string GetOperatorLabel(CompareOperator op)
        {
            // Only Greater and Less compare against a second value; every other operator uses the
            // first one.
            if (op != CompareOperator.Greater && op != CompareOperator.Less)
            {
                return StringTable.StringEntry17();
            }
            return StringTable.StringEntry18();
        }

        /// <summary>
        /// Gets the text shown for the operator.
        /// </summary>
        public static string GetOperatorName(CompareOperator op)
        {
            switch (op)
            {
                case CompareOperator.Contains:
                    return StringTable.StringEntry19();
                case CompareOperator.StartsWith:
                    return StringTable.StringEntry20();
                case CompareOperator.NotEmpty:
                    return StringTable.StringEntry21();
                case CompareOperator.Empty:
                    return StringTable.StringEntry22();
                case CompareOperator.Greater:
                    return StringTable.StringEntry23();
                case CompareOperator.Less:
                    return StringTable.StringEntry24();
                default:
                    return StringTable.StringEntry25();
            }
        }

        /// <summary>
        /// Whether the mark of the tile at the given index matches the operator.
        /// </summary>
        public static bool IsMatch(CompareOperator op, int index)
        {
            // The comparison value is passed only when the evaluator says the operator needs one,
            // otherwise null.
            return FilterEvaluator.Matches(PickMark(op, index), op, FilterEvaluator.NeedsValue(op) ? GetOperatorLabel(op) : null, null);
        }

        /// <summary>
        /// Whether the tile at the given index lies inside the current view.
        /// </summary>
        public static bool IsInsideView(int index)
        {
            // Tiles 0 to 5 are inside the view and 6 to 9 lie outside it, so the order of the mark
            // tables follows that split.
            return index < OnView;
        }

        /// <summary>
        /// Whether the tile at the given index is in scope and matches the operator.
        /// </summary>
        public static bool IsHighlighted(CompareOperator op, bool wholeModel, int index)
        {
            // Outside the whole-model scope a tile can match yet stay unhighlighted when it lies
            // outside the view.
            return (wholeModel || IsInsideView(index)) && IsMatch(op, index);
        }

        /// <summary>
        /// Each table lists tiles in index order: the six view tiles first, then the four outside
        /// tiles.
        /// </summary>
        private static readonly string[] Letters =
        {
            StringTable.StringEntry17(), StringTable.StringEntry26(), StringTable.StringEntry17(), StringTable.StringEntry27(), StringTable.StringEntry17(),
            StringTable.StringEntry26(), StringTable.StringEntry17(), StringTable.StringEntry26(), StringTable.StringEntry17(), StringTable.StringEntry27(),
        };
        private static readonly string[] Marks =
        {
            StringTable.StringEntry28(), StringTable.StringEntry29(), StringTable.StringEntry30(), StringTable.StringEntry31(), StringTable.StringEntry32(),
            StringTable.StringEntry33(), StringTable.StringEntry34(), StringTable.StringEntry33(), StringTable.StringEntry32(), StringTable.StringEntry35(),
        };
        private static readonly string[] Filled =
        {
            StringTable.StringEntry17(), StringTable.StringEntry36(), StringTable.StringEntry26(), StringTable.StringEntry27(), StringTable.StringEntry36(),
            StringTable.StringEntry17(), StringTable.StringEntry36(), StringTable.StringEntry26(), StringTable.StringEntry17(), StringTable.StringEntry36(),
        };
        private static readonly string[] Numbers =
        {
            StringTable.StringEntry37(), StringTable.StringEntry38(), StringTable.StringEntry39(), StringTable.StringEntry40(), StringTable.StringEntry41(),
            StringTable.StringEntry42(), StringTable.StringEntry43(), StringTable.StringEntry44(), StringTable.StringEntry45(), StringTable.StringEntry46(),
        };
    }
}
