/*
 * Declares two enums of named options.
 */
namespace App.Cells
{
    public enum CellFillMode
    {
        Fill = 1,

        /// <summary>
        /// Split is zero, so a default or unset CellFillMode is Split.
        /// </summary>
        Split = 0
    }

    public enum ValueKind
    {
        Text,

        Number,

        Integer
    }
}
