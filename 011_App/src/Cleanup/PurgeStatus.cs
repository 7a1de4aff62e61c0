/*
 * Defines six purge status codes with explicit values, Delete (0) through Busy (5).
 */
namespace Cleanup
{
    public enum PurgeStatus
    {
        Delete = 0,
        Used = 1,
        Family = 2,

        RevitKeeps = 3,

        Unknown = 4,
        Busy=5

    }
}
