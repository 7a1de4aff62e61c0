/*
 * Builds, from the source's floor pairs, a map from document levels to the typical-floor levels
 * they repeat. The level and typical texts of each pair are matched against every level's name and
 * elevation in millimetres through FloorRef.Matches. Chains are then collapsed so each linked
 * level points straight at end levels. TypicalLevels collects those end levels, and IsRepeating
 * and LinkOf answer by a room's LevelId. A null document or source, no floor pairs, or a failed
 * level collection all give an empty map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Карта связей этажа с типовым. Каждый уровень, найденный по строке матрицы,
    /// указывает на уровни типового этажа; цепочки ссылок приводятся к своему концу.
    /// </summary>
    public sealed class FloorMap
    {
        /// <summary>
        /// Revit stores level elevations in feet, and one foot is 304.8 mm.
        /// </summary>
        private const double MmPerFoot = 304.8;

        /// <summary>
        /// Уровни, на которые ссылаются строки других уровней.
        /// </summary>
        public HashSet<ElementId> TypicalLevels { get; } = new HashSet<ElementId>();

        /// <summary>
        /// Key is a repeating level and value is its link. Only levels with at least one target
        /// other than themselves are stored.
        /// </summary>
        private readonly Dictionary<ElementId, Link> _links =
            new Dictionary<ElementId, Link>();

        /// <summary>
        /// Text keeps the trimmed typical text of the pair that created the link. Typical holds the
        /// target level ids.
        /// </summary>
        public sealed class Link
        {
            public string Text { get; set; }
            public HashSet<ElementId> Typical { get; } = new HashSet<ElementId>();
        }

        public static FloorMap Build(Document doc, SourceSet source)
        {
            var result = new FloorMap();
            if (doc == null || source == null || source.Floors.Count == 0) return result;

            List<Level> levels;
            try
            {
                // If collecting levels throws, an empty map is returned instead of a partial one.
                levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level)).Cast<Level>().ToList();
            }
            catch { return result; }

            // Each elevation is converted to millimetres once, before it is matched against every
            // pair.
            var levelRef = levels.Select(l => new
                {
                    Id = l.Id,
                    Name = l.Name,
                    Mm = l.Elevation * MmPerFoot
                }).ToList();

            foreach (var pair in source.Floors)
            {
                if (pair == null || string.IsNullOrWhiteSpace(pair.Level)
                    || string.IsNullOrWhiteSpace(pair.Typical)) continue;

                // One text can match several levels, and each of them receives a link.
                var fitsLevel = levelRef.Where(l => FloorRef.Matches(pair.Level, l.Name, l.Mm)).ToList();
                var fitsTypical = levelRef.Where(l => FloorRef.Matches(pair.Typical, l.Name, l.Mm))
                    .Select(l => l.Id).ToList();

                foreach (var level in fitsLevel)
                {
                    Link link;
                    // The first pair that produces a link for a level wins, and later pairs for
                    // that level are ignored.
                    if (!result._links.TryGetValue(level.Id, out link))
                    {
                        link = new Link { Text = pair.Typical.Trim() };
                        // A level never links to itself. If a pair yields no other target, nothing
                        // is stored, so a later pair can still set a link for that level.
                        foreach (var t in fitsTypical) if (t != level.Id) link.Typical.Add(t);
                        if (link.Typical.Count > 0) result._links[level.Id] = link;
                    }
                }
            }

            // Ряд не ограничен двумя уровнями: приводим все цепочки к своему концу.
            result.Flatten(levels.Count + 1);

            // Типовыми считаются уровни, на которые ссылаются другие.
            foreach (var link in result._links.Values)
                result.TypicalLevels.UnionWith(link.Typical);

            // TypicalLevels is filled after flattening, so it holds only chain ends, never
            // intermediate levels.
            return result;
        }

        /// <summary>
        /// For each link, targets that are themselves linked are replaced by their own targets, for
        /// up to `limit` rounds. For example, A→B and B→C turns A's set {B} into {C}. The round
        /// limit stops cycles from looping forever. Links are rewritten in place, so later links
        /// may read targets that are already flattened.
        /// </summary>
        private void Flatten(int limit)
        {
            // Кортеж: первый этаж -> его типовой. Если типовой сам ссылается на
            // другой, подставляем честный конец цепочки.
            foreach (var pair in _links.ToList())
            {
                // Works on a copy so the link's own set stays intact while its targets are being
                // resolved.
                var resolved = new HashSet<ElementId>(pair.Value.Typical);
                for (int i = 0; i < limit && resolved.Any(id => _links.ContainsKey(id)); i++)
                {
                    var next = new HashSet<ElementId>();
                    foreach (var id in resolved)
                    {
                        Link l;
                        // Targets without their own link are chain ends and are carried over
                        // unchanged.
                        if (_links.TryGetValue(id, out l)) next.UnionWith(l.Typical);
                        else next.Add(id);
                    }
                    resolved = next;
                }
                // The level itself and any still-linked ids are removed. A pure cycle such as A→B,
                // B→A therefore ends empty.
                resolved.Remove(pair.Key);
                resolved.RemoveWhere(id => _links.ContainsKey(id));
                pair.Value.Typical.Clear();
                pair.Value.Typical.UnionWith(resolved);
            }
            // Links left without targets are removed, so IsRepeating is false for those levels.
            foreach (var empty in _links.Where(p => p.Value.Typical.Count == 0).Select(p => p.Key).ToList())
                _links.Remove(empty);
        }

        /// <summary>Помещение на уровне, связанном с типовым этажом.</summary>
        public bool IsRepeating(Room room)
        {
            // A null room gives false.
            return room != null && _links.ContainsKey(room.LevelId);
        }

        public Link LinkOf(Room room)
        {
            Link link;
            // Returns the stored Link object itself, so a change to it changes the map. A null
            // room or an unlinked level gives null.
            return room != null && _links.TryGetValue(room.LevelId, out link) ? link : null;
        }
    }
}
