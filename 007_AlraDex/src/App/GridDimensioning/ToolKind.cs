/*
 * Names ten tool choices; Grids is zero and thus the default.
 */
namespace App.GridDimensioning
{
    public enum ToolKind
    {
        Grids,
        Merge,
        Move,
        Spot,
        Wall,
        Split,
        Openings,
        Outer,
        Plan,
        Settings
    }
}
