/*
 * Sorts references into Host, Link or Other, each stored in a single byte.
 */
using Autodesk.Revit.DB;

namespace ClashReporting
{
    public enum ReferenceKind : byte
    {
        Host,
        Link,
        Other,
    }
}
