/*
 * Models one clash from a report with its two participating elements, display text for an element,
 * and a string Key that identifies the clash.
 */
using System.Collections.Generic;

using Strings;

namespace ClashReporting
{
    // Prvek účastnící se kolize.
    public class ClashElement
    {
        public long? ElementId;
        public string Name;
        public string Layer;
        public string SourceFile;

        public string Display
        {
            get
            {
                // A missing Name falls back to a fixed table text, and SourceFile is appended only
                // when present.
                var name = string.IsNullOrEmpty(Name) ? StringTable.GetString521() : Name;
                return string.IsNullOrEmpty(SourceFile) ? name : name + StringTable.GetString30() + SourceFile;
            }
        }
    }

    // Jedna kolize z reportu.
    public class ClashResult
    {
        // Identifikátor kolize; bez něj se klíč skládá z testu a jména.
        public string Guid;
        public string Name;
        public string Description;
        public string TestName;
        public string GroupName;
        public string SourceStatus;
        public double? DistanceMm;
        // Bod kolize.
        public bool HasPoint;
        public double PointX;
        public double PointY;
        public double PointZ;
        public string GridLocation;
        public System.DateTime? CreatedAt;
        // Dva prvky kolize.
        public ClashElement FirstParticipant = new ClashElement();
        public ClashElement SecondParticipant = new ClashElement();
        public bool HasGroup => !string.IsNullOrWhiteSpace(GroupName);

        public string Key
        {
            get
            {
                // Null parts count as empty, so two clashes without a Guid that share a test and a
                // name get the same key.
                return string.IsNullOrEmpty(Guid) ? (TestName ?? string.Empty) + StringTable.GetString285() + (Name ?? string.Empty) : Guid;
            }
        }

        /// <summary>
        /// Yields the first participant, then the second, lazily on each enumeration.
        /// </summary>
        public IEnumerable<ClashElement> Participants
        {
            get
            {
                yield return FirstParticipant;
                yield return SecondParticipant;
            }
        }
    }
}
