/*
 * Names two wall sides; an unset WallSide is Exterior, its zero value.
 */
namespace App.GridDimensioning
{
    public enum WallSide
    {
        Exterior,
        Interior
    }
}
