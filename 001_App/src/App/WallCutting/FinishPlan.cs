/*
 * Turns requested finish layers into a plan. CreatePlan checks each requested kind, in the fixed
 * Order, against the typed and existing kinds and the conflict action, and fills Build, Remove and
 * NoType; FinishLabel gives a kind's display text.
 */
using System.Collections.Generic;
using System.Linq;
using Lookup;
using Planning;

namespace App.WallCutting
{
    // Which finish layers to build, to remove first, or that lack a type.
    public sealed class FinishPlan
    {
        /// <summary>
        /// Build order: requested kinds follow it whatever order they arrive in, and a kind outside
        /// it is never planned.
        /// </summary>
        public static readonly IReadOnlyList<FinishKind> Order = new[] { FinishKind.Walls, FinishKind.Floor, FinishKind.Base, FinishKind.Ceiling };

        public bool AlreadyDone { get; private set; }

        public List<FinishKind> Build { get; } = new List<FinishKind>();

        public List<FinishKind> Remove { get; } = new List<FinishKind>();

        public List<FinishKind> NoType { get; } = new List<FinishKind>();

        public static FinishPlan CreatePlan(IEnumerable<FinishKind> requested, IEnumerable<FinishKind> typed, IEnumerable<FinishKind> existing, ConflictAction action)
        {
            var plan = new FinishPlan();
            // Null inputs count as empty, and the sets drop duplicate requests.
            var withType = new HashSet<FinishKind>(typed ?? Enumerable.Empty<FinishKind>());
            var present = new HashSet<FinishKind>(existing ?? Enumerable.Empty<FinishKind>());
            var wanted = new HashSet<FinishKind>(requested ?? Enumerable.Empty<FinishKind>());

            foreach (var kind in Order.Where(wanted.Contains))
            {
                if (!withType.Contains(kind))
                {
                    plan.NoType.Add(kind);
                    continue;
                }
                // Under Skip an existing layer is left alone; any other action queues it for
                // removal and then rebuilds it.
                if (present.Contains(kind))
                {
                    if (action == ConflictAction.Skip) continue;
                    plan.Remove.Add(kind);
                }
                plan.Build.Add(kind);
            }

            // True only under Skip when nothing is to be built and fewer kinds lacked a type than
            // were requested. For example, Walls and Floor requested, typed and present gives 0 <
            // 2, so true; an empty request gives 0 < 0, so false.
            plan.AlreadyDone = action == ConflictAction.Skip && plan.Build.Count == 0 && plan.NoType.Count < wanted.Count;
            return plan;
        }

        public static string FinishLabel(FinishKind kind)
        {
            switch (kind)
            {
                case FinishKind.Walls:
                    return StringTable.GetString379();
                case FinishKind.Floor:
                    return StringTable.GetString436();
                case FinishKind.Ceiling:
                    return StringTable.GetString459();
                // Base has no case of its own and shares this label with any other kind.
                default:
                    return StringTable.GetString381();
            }
        }
    }
}
