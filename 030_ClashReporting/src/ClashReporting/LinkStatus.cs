/*
 * Names five link states stored in one byte; Unknown is zero, so it is the default.
 */
using Autodesk.Revit.DB;

namespace ClashReporting
{
    public enum LinkStatus : byte
    {
        Unknown,
        Present,
        Deleted,
        GoneFromLink,
        DeletedOrClosed,
    }
}
