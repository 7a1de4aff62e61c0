/*
 * Three wait outcomes; Ready is value zero, so an unset result reads as Ready.
 */
namespace Export.Core
{
    public enum WaitResult
    {
        Ready,
        TimedOut,
        Cancelled
    }
}
