/*
 * Packs opening marks into strings and reads them back. A record is a set of parts joined by a
 * string-table separator, and several records are joined with ';'. The split and join helpers trim
 * the records, drop empty ones and remove duplicates while keeping the first-seen order. The read
 * helpers split a record on '|' and return null for any missing or empty field.
 */
using Strings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Model
{
    public static class PackedValues
    {
        public const char Separator = ';';
        public const char Part = '|';

        /// <summary>
        /// Null axes become empty parts, and the MEP id is appended only when it is non-empty, so a
        /// mark has three or four parts.
        /// </summary>
        public static string JoinParts(string axis1, string axis2, int positionNumber, string mepId)
        {
            string baseMark = (axis1 ?? string.Empty) + StringTable.GetString644() + (axis2 ?? string.Empty) + StringTable.GetString644() +
                              positionNumber.ToString();
            return !string.IsNullOrEmpty(mepId) ? baseMark + StringTable.GetString644() + mepId : baseMark;
        }

        public static string JoinPartsWithSuffix(string axis1, string axis2, int positionNumber, string mepId, string taskId)
        {
            // With a task id there are always five parts; an empty MEP slot is kept so the task id
            // stays in the fifth position.
            if (string.IsNullOrEmpty(taskId)) return JoinParts(axis1, axis2, positionNumber, mepId);
            return (axis1 ?? string.Empty) + StringTable.GetString644() + (axis2 ?? string.Empty) + StringTable.GetString644() +
                   positionNumber.ToString() + StringTable.GetString644() + (mepId ?? string.Empty) + StringTable.GetString644() + taskId;
        }

        /// <summary>
        /// The indexes are zero-based, so these read the fourth and fifth '|' fields.
        /// </summary>
        public static string GetDetailPart(string mark) { return GetPart(mark, 3); }
        public static string GetNotePart(string mark) { return GetPart(mark, 4); }

        private static string GetPart(string mark, int index)
        {
            if (string.IsNullOrEmpty(mark)) return null;
            string[] parts = mark.Split(Part);
            return parts.Length > index && parts[index].Length > 0 ? parts[index] : null;
        }

        public static List<string> SplitDistinct(string hostMark)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(hostMark)) return result;
            // Example: " A; B;A;;" gives [A, B]. Duplicates are checked ordinally, so "a" and "A"
            // are both kept.
            foreach (string recordRaw in hostMark.Split(Separator))
            {
                string record = recordRaw.Trim();
                if (record.Length > 0 && !result.Contains(record, StringComparer.Ordinal))
                    result.Add(record);
            }
            return result;
        }

        public static string JoinDistinct(IEnumerable<string> hostMarks)
        {
            var records = new List<string>();
            // A null input yields an empty string.
            foreach (var mark in hostMarks ?? Enumerable.Empty<string>())
                foreach (var record in SplitDistinct(mark))
                    if (!records.Contains(record, StringComparer.Ordinal)) records.Add(record);
            return string.Join(Separator.ToString(), records);
        }

        public static string GetHeadName(string hostMark)
        {
            var records = SplitDistinct(hostMark);
            if (records.Count == 0) return null;
            string[] parts = records[0].Split(Part);
            // Only the first record is read; for "X|Y|3;Z|W" this returns "X".
            return parts.Length >= 1 && parts[0].Length > 0 ? parts[0] : null;
        }

        public static string GetHeadSecond(string hostMark)
        {
            var records = SplitDistinct(hostMark);
            if (records.Count == 0) return null;
            string[] parts = records[0].Split(Part);
            // For "X|Y|3;Z|W" this returns "Y", and for a record with no '|' it returns null.
            return parts.Length >= 2 && parts[1].Length > 0 ? parts[1] : null;
        }
    }
}
