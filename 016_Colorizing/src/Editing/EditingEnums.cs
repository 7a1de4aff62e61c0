/*
 * Declares three enums for paint tools, history states and comparison operators; each member has
 * an explicit integer value, so reordering members leaves their numbers unchanged.
 */
namespace Editing
{
    public enum PaintTool
    {
        Colorize = 0,
        Select = 1,
        Hatch = 2,
    }
    public enum HistoryState
    {
        None = 0,
        Undone = 1,
        Back = 2,
        BackChanged = 3,
        Doubt = 4,
    }
    public enum CompareOperator
    {
        Equals = 0,
        Contains = 1,
        StartsWith = 2,
        NotEmpty = 3,
        Empty = 4,
        Greater = 5,
        Less = 6,
    }
}
