/*
 * Plans how rooms that share one apartment ID split into separate parts. SplitPlanner.Plan groups
 * the SplitRoom inputs by level and clusters each level's boxes with RoomClusters.Spots; each
 * cluster becomes a SplitPart. All parts then claim the same key through KeyBook, which marks the
 * parts that keep the ID. HasConflict, LevelsOnly and LevelsToWrite read that finished plan, and
 * SplitResult carries a split's outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using AlraDex.Core;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Помещение, которое идёт в развилку: порядок создания, уровень, габарит и потолок уровней.
    /// </summary>
    public sealed class SplitRoom
    {
        /// <summary>
        /// levelLimit is clamped to at least 1, so 0 or a negative value becomes 1.
        /// </summary>
        public SplitRoom(long order, long level, RoomClusters.Box box, int levelLimit)
        {
            Order = order;
            Level = level;
            Box = box;
            LevelLimit = Math.Max(1, levelLimit);
        }
        public long Order { get; }
        public long Level { get; }
        public RoomClusters.Box Box { get; }
        public int LevelLimit { get; }
    }

    public sealed class SplitPart
    {
        public long Level { get; set; }
        /// <summary>
        /// Indexes into the list passed to Plan, not the rooms themselves.
        /// </summary>
        public List<int> Rooms { get; } = new List<int>();
        /// <summary>Наименьший порядок создания среди помещений части.</summary>
        public long Order { get; set; }
        public bool Keeps { get; set; }
        /// <summary>Наибольший потолок уровней среди помещений части.</summary>
        public int Recorded { get; set; } = 1;
    }

    public static class SplitPlanner
    {
        /// <summary>
        /// Every part claims this one key, so KeyBook decides among all parts at once.
        /// </summary>
        const string Key = "ID";

        public static List<SplitPart> Plan(IList<SplitRoom> rooms)
        {
            var parts = new List<SplitPart>();
            if (rooms == null || rooms.Count == 0) return parts;
            // Indexes keep their original positions even when null entries are skipped, so the
            // part room lists stay valid against the input list.
            List<int> all = Enumerable.Range(0, rooms.Count).Where(i => rooms[i] != null).ToList();
            if (all.Count == 0) return parts;
            // Части ищутся внутри каждого уровня отдельно.
            foreach (var group in all.GroupBy(i => rooms[i].Level))
            {
                List<int> idx = group.ToList();
                // Spots returns one group number per box, in idx order, and rooms that share a
                // number form one part.
                int[] groups = RoomClusters.Spots(idx.Select(i => rooms[i].Box).ToList());
                foreach (var comp in Enumerable.Range(0, idx.Count).GroupBy(j => groups[j]))
                {
                    var part = new SplitPart { Level = group.Key };
                    foreach (int j in comp) part.Rooms.Add(idx[j]);
                    part.Order = part.Rooms.Min(i => rooms[i].Order);
                    part.Recorded = part.Rooms.Max(i => rooms[i].LevelLimit);
                    parts.Add(part);
                }
            }
            // Потолок здания — максимум потолков помещений.
            int limit = all.Max(i => rooms[i].LevelLimit);
            var claims = parts.Select(p => new KeyClaim(Key, p.Order, new[] { p.Level }, false)).ToList();
            // The lambda ignores its argument and gives the building-wide limit for every key.
            new KeyBook(_ => limit).Resolve(claims);
            // Claims line up with parts by index, so Kept must be copied before the reordering
            // below.
            for (int i = 0; i < parts.Count; i++) parts[i].Keeps = claims[i].Kept;
            // Parts come back ordered by their earliest creation order.
            return parts.OrderBy(p => p.Order).ToList();
        }

        public static bool HasConflict(IList<SplitPart> parts)
        {
            // Null gives false; any part that lost the key counts as a conflict.
            return parts != null && parts.Any(p => !p.Keeps);
        }

        /// <summary>
        /// Все части лежат по одной на разных уровнях.
        /// </summary>
        public static bool LevelsOnly(IList<SplitPart> parts)
        {
            if (parts == null || parts.Count < 2) return false;
            var groups = parts.GroupBy(p => p.Level).ToList();
            // Example: parts on levels 1, 2 and 3, one per level, give true. Two parts on level 1
            // give false, and a single part always gives false.
            return groups.Count > 1 && groups.All(g => g.Count() == 1);
        }

        /// <summary>
        /// Сколько уровней записать части, не сохранившей ID (см. KeyBook.LevelsToWrite).
        /// Для части, сохраняющей ID, возвращает 0.
        /// </summary>
        public static int LevelsToWrite(SplitPart part)
        {
            // A null part also gives 0.
            return part != null && !part.Keeps ? KeyBook.LevelsToWrite(1, part.Recorded, true) : 0;
        }
    }

    public class SplitResult : AlraDex.Apartments.Models.OperationResult
    {
        public bool NoConflict { get; set; }
        public List<string> NewKeys { get; } = new List<string>();
        public List<AlraDex.Apartments.Models.ApartmentEntry> Entries { get; } = new List<AlraDex.Apartments.Models.ApartmentEntry>();
        public HashSet<string> Conflicts { get; } = new HashSet<string>(StringComparer.CurrentCulture);
    }
}
