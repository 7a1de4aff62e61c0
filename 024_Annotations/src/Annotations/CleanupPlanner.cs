/*
 * Turns each issue group into a deletion job: live elements are summarized, MoveCalculator.A
 * splits them into moved, spared and deleted keys, and the delete ids pass through the A instance,
 * whose returned list becomes the job while its busy entries are reported. Counts from every group
 * accumulate in one CleanupResult.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using B;

namespace Annotations
{
    public static class CleanupPlanner
    {
        public static CleanupResult PlanCleanup( Document document, IEnumerable<Issue> groups )
        {
            var doc = document;
            var result = new CleanupResult();
            if ( doc == null || groups == null ) return result;

            var gone = new A( doc );

            foreach ( var group in groups )
            {
                // Groups with nothing removable or with fewer than two ids are skipped without
                // touching any count.
                if ( group == null || group.RemovableCount <= 0 || group.Ids.Count < 2 ) continue;

                var alive = new Dictionary<long, Element>();
                foreach ( var id in group.Ids )
                {
                    var element = GetLiveElement( doc, id );
                    // Ids that no longer resolve are dropped, and duplicate ids collapse onto one
                    // dictionary entry.
                    if ( element != null ) alive[B.a.A( id )] = element;
                }

                var snaps = alive.Values
                    .Select( element => ElementInspector.Summarize( doc, element ) )
                    .ToList();

                var plan = MoveCalculator.A( group.Shape, group.Key, snaps );

                // Moved counts are added before the manual check, so a group sent to manual
                // handling still reports its moves.
                result.Outcome.Moved += plan.Moved.Count;

                if ( plan.ManualReason != null )
                {
                    result.Outcome.Manual++;
                    continue;
                }

                result.Outcome.Spared += plan.Spared.Count;

                // Each key in plan.Delete must be a key of alive, which uses the same form as the
                // summaries' Id.
                var ids = plan.Delete.Select( key => alive[key].Id ).ToList();
                var kept = gone.A( ids, out var busy );
                foreach ( var kv in busy )
                    result.Outcome.Busy.Add( new KeyValuePair<long, string>( B.a.A( kv.Key ), kv.Value ) );
                if ( kept.Count == 0 ) continue;

                var job = new CleanupJob { Title = group.Title, Delete = kept };
                foreach ( var id in kept )
                {
                    var element = alive[B.a.A( id )];
                    result.Related += snaps.First( snap => snap.Id == B.a.A( id ) ).Dependents;

                    // Dependents that Summarize does not count, such as sketch elements, are
                    // collected for hiding along with the deleted element.
                    foreach ( var d in ElementInspector.GetDependentIds( doc, element ) )
                        job.Hidden.Add( B.a.A( d ) );
                }

                result.Jobs.Add( job );
            }

            return result;
        }

        private static Element GetLiveElement( Document document, ElementId id )
        {
            try
            {
                var element = document.GetElement( id );
                return element != null && element.IsValidObject ? element : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
