/*
 * Names three view axis cases; LeftRight is zero, the default value.
 */
namespace App.GridDimensioning
{
    public enum ViewAxis
    {
        LeftRight,
        FrontBack,
        Oblique
    }
}
