/*
 * Turns a request for room finish surfaces into a plan: which kinds to build, which existing
 * finishes to remove first, and which kinds have no available type. BuildPlan walks the requested
 * kinds in the fixed Order sequence and checks each one against the available and existing sets.
 * The conflict policy decides whether an existing finish is left alone or replaced. DescribeKind
 * maps a kind to a display string from the string table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RoomFinishes
{
    public sealed class FinishPlan
    {
        public List<SurfaceKind> Build { get; } = new List<SurfaceKind>();

        public List<SurfaceKind> Remove { get; } = new List<SurfaceKind>();

        public List<SurfaceKind> NoType { get; } = new List<SurfaceKind>();

        public bool AlreadyDone { get; private set; }

        /// <summary>
        /// This is the fixed processing sequence. Build, Remove and NoType all come out in this
        /// order, and a requested kind that is not listed here is never planned.
        /// </summary>
        public static readonly IReadOnlyList<SurfaceKind> Order = new[]
        {
            SurfaceKind.Walls,
            SurfaceKind.Floor,
            SurfaceKind.Base,
            SurfaceKind.Ceiling,
        };

        public static FinishPlan BuildPlan( IEnumerable<SurfaceKind> requested, IEnumerable<SurfaceKind> available, IEnumerable<SurfaceKind> existing, ConflictPolicy policy )
        {
            var plan = new FinishPlan();
            // Null inputs count as empty, and duplicate kinds collapse in the sets.
            var availableSet = new HashSet<SurfaceKind>( available ?? Enumerable.Empty<SurfaceKind>() );
            var existingSet = new HashSet<SurfaceKind>( existing ?? Enumerable.Empty<SurfaceKind>() );
            var requestedSet = new HashSet<SurfaceKind>( requested ?? Enumerable.Empty<SurfaceKind>() );

            foreach ( var kind in Order.Where( requestedSet.Contains ) )
            {
                if ( !availableSet.Contains( kind ) )
                {
                    plan.NoType.Add( kind );

                    continue;
                }

                if ( existingSet.Contains( kind ) )
                {
                    // Under Skip, a kind that already has a finish gets nothing planned. Under any
                    // other policy it is queued in Remove and still added to Build below.
                    if ( policy == ConflictPolicy.Skip )
                    {
                        continue;
                    }

                    plan.Remove.Add( kind );
                }

                plan.Build.Add( kind );
            }

            // True when Skip left nothing to build and NoType holds fewer kinds than were
            // requested. For example, with Walls and Floor requested, both available and both
            // existing, Build is empty and 0 < 2, so AlreadyDone is true. If every request lacked
            // a type, it stays false.
            plan.AlreadyDone = policy == ConflictPolicy.Skip
                             && plan.Build.Count == 0
                             && plan.NoType.Count < requestedSet.Count;

            return plan;
        }

        public static string DescribeKind( SurfaceKind kind )
        {
            switch ( kind )
            {
                case SurfaceKind.Walls:
                    return Resources.StringTable.GetString239();

                case SurfaceKind.Floor:
                    return Resources.StringTable.GetString267();

                case SurfaceKind.Ceiling:
                    return Resources.StringTable.GetString268();

                default:
                    return Resources.StringTable.GetString242();
            }
        }
    }
}
