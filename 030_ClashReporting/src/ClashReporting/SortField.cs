/*
 * Holds two enums, five sort keys and four clash states; Report and Active are their zero
 * defaults.
 */
using System.Security.Policy;

namespace ClashReporting
{
    public enum SortField
    {
        Report,
        Depth,
        Date,
        Status,
        Floor
    }

    public enum ClashState
    {
        Active,
        InWork,
        Fixed,
        NotClash
    }
}
