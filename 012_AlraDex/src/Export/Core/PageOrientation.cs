/*
 * Two page orientations; Portrait, value zero, is the default value.
 */
namespace Export.Core
{
    public enum PageOrientation
    {
        Portrait,
        Landscape
    }
}
