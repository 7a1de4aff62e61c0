/*
 * Splits room placements into clusters per level, first by nearby bounding boxes. When adjacency
 * links are given and a level of four or more rooms collapses into one group, that level is split
 * by connectivity instead. Each cluster takes the smallest Order and the largest LevelLimit of its
 * rooms. All clusters are then passed through CandidateSelector with the largest LevelLimit over
 * all rooms, and the resulting Kept values are copied to Keeps. Cluster room lists hold indices
 * into the input list, which skip null entries, and clusters are returned sorted by Order.
 */
using System.Collections.Generic;
using System.Linq;
using ApartmentRooms;
using Messages = LocalizedText.Messages;

namespace ApartmentCalc
{
    /// <summary>
    /// Делит пространства на группы по этажам и по расположению и отмечает, какие группы сохраняются.
    /// </summary>
    public static class RoomClusterBuilder
    {
        public static List<RoomCluster> Build(IList<RoomPlacement> rooms, IEnumerable<KeyValuePair<int, int>> adjacency = null)
        {
            var clusters = new List<RoomCluster>();
            if (rooms == null || rooms.Count == 0)
            {
                return clusters;
            }

            // Null entries are dropped, but the indices still point to positions in the original
            // list.
            List<int> indices = Enumerable.Range(0, rooms.Count).Where(index => rooms[index] != null).ToList();
            if (indices.Count == 0)
            {
                return clusters;
            }

            foreach (IGrouping<long, int> level in indices.GroupBy(index => rooms[index].Level))
            {
                List<int> members = level.ToList();
                List<Geometry.BoundingBox> boxes = members.Select(index => rooms[index].Box).ToList();
                int[] spots = Geometry.GroupNearby(boxes);
                // A level with fewer than four rooms keeps its single nearby-group as it is.
                if (adjacency != null && members.Count >= 4 && spots.Distinct().Count() == 1)
                {
                    // всё слилось в одну группу — делим по смежности внутри этажа
                    var local = new Dictionary<int, int>();
                    // Adjacency links use indices into the full list. The local map turns them
                    // into positions within this level, matching boxes. Links with an end on
                    // another level or on a null entry are dropped.
                    for (int position = 0; position < members.Count; position++)
                    {
                        local[members[position]] = position;
                    }

                    List<KeyValuePair<int, int>> links = adjacency
                        .Where(link => local.ContainsKey(link.Key) && local.ContainsKey(link.Value))
                        .Select(link => new KeyValuePair<int, int>(local[link.Key], local[link.Value]))
                        .ToList();
                    spots = Geometry.GroupConnected(boxes, links);
                }

                foreach (IGrouping<int, int> group in Enumerable.Range(0, members.Count).GroupBy(position => spots[position]))
                {
                    var cluster = new RoomCluster { Level = level.Key };
                    foreach (int position in group)
                    {
                        cluster.Rooms.Add(members[position]);
                    }

                    // Example: rooms on one level with Order 7 and 4 and LevelLimit 1 and 3 give a
                    // cluster with Order 4 and Recorded 3.
                    cluster.Order = cluster.Rooms.Min(index => rooms[index].Order);
                    cluster.Recorded = cluster.Rooms.Max(index => rooms[index].LevelLimit);
                    clusters.Add(cluster);
                }
            }

            int limit = indices.Max(index => rooms[index].LevelLimit);
            // Candidates are built in the same order as clusters so that Kept can be copied back
            // by position; that is why sorting waits until the end.
            List<Candidate> candidates = clusters
                .Select(cluster => new Candidate(Messages.ClusterCandidateName(), cluster.Order, new[] { cluster.Level }, false))
                .ToList();
            // The limit function ignores its argument and always returns the global maximum
            // LevelLimit.
            new CandidateSelector(_ => limit).MarkKept(candidates);
            for (int position = 0; position < clusters.Count; position++)
            {
                clusters[position].Keeps = candidates[position].Kept;
            }

            return clusters.OrderBy(cluster => cluster.Order).ToList();
        }

        public static bool AnyDropped(IList<RoomCluster> clusters)
        {
            if (clusters != null)
            {
                return clusters.Any(cluster => !cluster.Keeps);
            }

            return false;
        }

        /// <summary>Несколько этажей, и на каждом ровно одна группа.</summary>
        public static bool IsOnePerLevel(IList<RoomCluster> clusters)
        {
            // Needs at least two clusters on more than one level, with exactly one cluster on each
            // level.
            if (clusters == null || clusters.Count < 2)
            {
                return false;
            }

            List<IGrouping<long, RoomCluster>> levels = clusters.GroupBy(cluster => cluster.Level).ToList();
            if (levels.Count > 1)
            {
                return levels.All(level => level.Count() == 1);
            }

            return false;
        }

        public static int ExtraCount(RoomCluster cluster)
        {
            // Kept or null clusters add nothing; a dropped cluster's count comes from ClampCount
            // with 1 and its recorded limit.
            if (cluster != null && !cluster.Keeps)
            {
                return CandidateSelector.ClampCount(1, cluster.Recorded, true);
            }

            return 0;
        }
    }
}
