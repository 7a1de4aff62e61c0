/*
 * Names four load outcomes; Missing comes first, so an unset result reads as Missing.
 */
using System.Security.Policy;

namespace ClashReporting
{
    public enum LoadResult
    {
        Missing,
        Ok,
        Unreadable,
        Corrupt,
    }
}
