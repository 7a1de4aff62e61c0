/*
 * Lists six report columns; declaration order sets each member's integer value, starting from
 * zero.
 */
using Autodesk.Revit.DB;

namespace ClashReporting
{
    public enum ReportColumn
    {
        TestAndGroup,
        Floor,
        ModelPair,
        Assignee,
        State,
        Grid,
    }
}
