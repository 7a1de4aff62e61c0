/*
 * Declares four enums naming choices for Revit code, plus an internal struct that groups a Revit
 * Reference with two XYZ values.
 */
using Autodesk.Revit.DB;

namespace PlanDimensions
{
    public enum LayoutOrientation
    {
        LeftRight,
        FrontBack,
        Oblique
    }
}
namespace PlanDimensions
{
    /// <summary>
    /// A default FaceAnchor holds null in all three fields, because Reference and XYZ are classes.
    /// </summary>
    internal struct FaceAnchor
    {
        public Reference Reference;
        public XYZ Origin;
        public XYZ Normal;
    }
}
namespace PlanDimensions
{
    public enum ToolScope
    {
        Grids,
        Plan,
        Edit,
        Spots
    }
}
namespace PlanDimensions
{
    public enum WallSide
    {
        Exterior,
        Interior
    }
}
namespace PlanDimensions
{
    public enum EditCommand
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
