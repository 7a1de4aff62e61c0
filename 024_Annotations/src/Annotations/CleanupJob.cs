/*
 * Holds one deletion job: a group's title, the element ids to delete and the numeric ids to hide
 * with them.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Annotations
{
    internal sealed class CleanupJob
    {
        public string Title;
        public List<ElementId> Delete = new List<ElementId>();
        public HashSet<long> Hidden = new HashSet<long>();
    }
}
