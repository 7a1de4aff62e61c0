/*
 * Three enums listing the choices for a data operation, sort order and target scope.
 */
namespace Formatting
{
    public enum DataOperation
    {
        /// <summary>
        /// Members number from zero in order, so reordering changes their integer values.
        /// </summary>
        Sum, Copy, Replace, Numbering
    }

    public enum SortOrder
    {
        LeftToRight, BottomToTop, ByHeight, ByName
    }

    public enum TargetScope
    {
        Selection, CategoryOnView, CategoryInModel
    }
}
