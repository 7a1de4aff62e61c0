/*
 * Collects the counts and messages of one build run and turns them into text for the user. Partial
 * results are merged with Accumulate, which sums the element counters and appends failures and
 * notes. The room count, skip count, stop flag, remaining count and parameter counts are not
 * merged, so whoever owns the merged object must set them. Summary and ParamsSummary read the
 * counters and add a piece of text only for nonzero values.
 */
using System.Collections.Generic;
using App.WallCutting;
using Lookup;

namespace Planning
{
    /// <summary>Итог прогона: счётчики построенного, отказы и заметки.</summary>
    public class BuildStats
    {
        public int Rooms { get; set; }
        public int Walls { get; set; }
        public int Floors { get; set; }
        public int Ceilings { get; set; }
        public int Bases { get; set; }
        public int Removed { get; set; }
        public int Skipped { get; set; }
        public int SkippedSegments { get; set; }
        public int Openings { get; set; }
        public int FloorDoors { get; set; }
        public int Bare { get; set; }
        public int Reseated { get; set; }
        public bool Stopped { get; set; }
        public int Left { get; set; }
        public int Params { get; set; }
        public int Elements { get; set; }
        /// <summary>
        /// Only the four element kinds count toward the total; removals, openings and door floors
        /// are left out.
        /// </summary>
        public int Total => Walls + Floors + Ceilings + Bases;
        public List<string> Failures { get; } = new List<string>();
        public List<string> Notes { get; } = new List<string>();
        /// <summary>
        /// Keeps the largest count reported rather than adding, so reporting 3 and then 2 leaves 3.
        /// </summary>
        public void UpdateOpenings(int count) { if (count > Openings) Openings = count; }
        public void Accumulate(BuildStats other)
        {
            if (other == null) return;
            Walls += other.Walls; Floors += other.Floors; Ceilings += other.Ceilings; Bases += other.Bases;
            Removed += other.Removed; SkippedSegments += other.SkippedSegments; Openings += other.Openings; FloorDoors += other.FloorDoors;
            Bare += other.Bare;
            Reseated += other.Reseated;
            Failures.AddRange(other.Failures);
            Notes.AddRange(other.Notes);
        }
        public string Summary
        {
            get
            {
                var parts = new List<string>();
                if (Walls > 0) parts.Add(StringTable.GetString584() + Walls);
                if (Floors > 0) parts.Add(StringTable.GetString585() + Floors);
                if (Ceilings > 0) parts.Add(StringTable.GetString586() + Ceilings);
                if (Bases > 0) parts.Add(StringTable.GetString587() + Bases);
                // When no walls, floors, ceilings or bases were built, one fixed text replaces the
                // whole sentence, so the room and removal counts are not shown in that case.
                string summary = parts.Count == 0 ? StringTable.GetString591() : StringTable.GetString588() + Rooms + StringTable.GetString589() + string.Join(StringTable.GetListSeparator(), parts) + (Removed > 0 ? StringTable.GetString590() + Removed : string.Empty);
                if (Skipped > 0) summary += StringTable.GetString592() + Skipped;
                if (Reseated > 0) summary += StringTable.GetString593() + LabelFormatter.FormatCount(Reseated);
                if (Openings > 0) summary += StringTable.GetString594() + Openings;
                if (FloorDoors > 0) summary += StringTable.GetString595() + FloorDoors;
                if (Bare > 0) summary += StringTable.GetString596() + Bare;
                if (SkippedSegments > 0) summary += StringTable.GetString597() + SkippedSegments;
                // The number of rooms left is reported only when the run was stopped.
                if (Stopped) summary += StringTable.GetString598() + Left;
                return summary;
            }
        }
        /// <summary>
        /// Falls back to a fixed text when no elements were touched; otherwise it reports rooms,
        /// elements and parameters.
        /// </summary>
        public string ParamsSummary => Elements == 0 ? StringTable.GetString601()
            : StringTable.GetString588() + Rooms + StringTable.GetString599() + Elements + StringTable.GetString600() + Params;
    }
}
