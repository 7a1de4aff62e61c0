/*
 * Names four plan view states; Grids is zero, so an unset value is Grids.
 */
namespace App.GridDimensioning
{
    public enum PlanViewMode
    {
        Grids,
        Plan,
        Edit,
        Spots
    }
}
