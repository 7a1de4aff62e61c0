/*
 * Snapshots the text a user has changed on dimensions (value override, prefix, suffix, above and
 * below text) and the adjustable text positions, then writes them onto other dimensions.
 * BuildEntries turns each segment, or the whole dimension, into an AlignmentEntry. Its
 * AnnotationItem slot records the two bracketing reference keys, the distance along an axis and
 * the measured value. ApplyEntries builds the same kind of slots for the targets and lets
 * AnnotationMatcher pair them. It sets labels first, then regenerates the document and sets
 * positions, and it reports leftovers as one note. Failing Revit property reads become null or NaN
 * rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Resources;

namespace App.GridDimensioning
{
    // Captures the label overrides and text positions of a dimension (per segment
    // for multi-segment dimensions), keyed by stable reference representations,
    // and writes them back onto rebuilt dimensions.
    internal static class DimensionAligner
    {
        /// <summary>
        /// This value equals one millimetre in feet, Revit's internal length unit, and is passed to
        /// AnnotationMatcher as the matching tolerance.
        /// </summary>
        private const double Tolerance = 0.0032808398950131233;

        public static List<DimensionAligner.AlignmentEntry> BuildEntries(Document s, Dimension t, XYZ u)
        {
            List<DimensionAligner.AlignmentEntry> entries = new List<DimensionAligner.AlignmentEntry>();
            // A null dimension yields an empty list instead of an exception.
            if (t is null)
            {
                return entries;
            }
            string dimensionKey = GetDimensionKey(t);
            List<string> keys = GetReferenceKeys(s, t);
            DimensionSegmentArray segments = null;
            try
            {
                segments = t.Segments;
            }
            catch
            {
            }
            // A segment array with fewer than two segments is treated as a whole dimension.
            // Segment entries are numbered from 1, and a whole-dimension entry gets 0.
            if (segments is not null && segments.Size >= 2)
            {
                for (int i = 0; i < segments.Size; i++)
                {
                    DimensionSegment segment = segments[i];
                    entries.Add(new DimensionAligner.AlignmentEntry()
                    {
                        Slot = CreateItem(keys, i, GetOrigin(segment), GetValue(segment), ReadLabel(segment), u, dimensionKey, i + 1),
                        TextPosition = GetTextPosition(segment)
                    });
                }
                return entries;
            }
            // The saved slot carries the source dimension key as Owner, whereas target slots get a
            // null Owner and a null label.
            entries.Add(new DimensionAligner.AlignmentEntry()
            {
                Slot = CreateItem(keys, 0, GetOrigin(t), GetValue(t), ReadLabel(t), u, dimensionKey, 0),
                TextPosition = GetTextPosition(t)
            });
            return entries;
        }

        public static void ApplyEntries(
          Document s,
          IList<DimensionAligner.AlignmentEntry> t,
          IList<Dimension> u,
          XYZ v,
          List<string> w)
        {
            // When there is nothing to copy or nowhere to copy it, this returns without adding a
            // note.
            if (t == null || t.Count == 0 || u == null || u.Count == 0)
            {
                return;
            }
            // If no entry has a label or a text position, this returns before matching, so no note
            // about unmatched entries is produced either.
            if (System.Linq.Enumerable.All<DimensionAligner.AlignmentEntry>((IEnumerable<DimensionAligner.AlignmentEntry>)t, DimensionAligner.PredicateCache.UnlabeledFilter ?? (DimensionAligner.PredicateCache.UnlabeledFilter = new Func<DimensionAligner.AlignmentEntry, bool>(DimensionAligner.PredicateCache.Instance.IsUnlabeledAndUnpositioned))))
            {
                return;
            }
            List<AnnotationItem> savedSlots = System.Linq.Enumerable.ToList<AnnotationItem>(System.Linq.Enumerable.Select<DimensionAligner.AlignmentEntry, AnnotationItem>((IEnumerable<DimensionAligner.AlignmentEntry>)t, DimensionAligner.PredicateCache.SlotSelector ?? (DimensionAligner.PredicateCache.SlotSelector = new Func<DimensionAligner.AlignmentEntry, AnnotationItem>(DimensionAligner.PredicateCache.Instance.SlotOf))));
            // Targets use the same key, axis and numbering scheme as the saved entries, so the two
            // sides are comparable.
            List<DimensionAligner.AlignmentTarget> targets = BuildTargets(s, u, v);
            // matches has one slot per target, holding the index of the matched entry or a
            // negative value when no entry matched that target.
            int[] matches = AnnotationMatcher.MatchByPairAndTolerance(savedSlots, (IList<AnnotationItem>)System.Linq.Enumerable.ToList<AnnotationItem>(System.Linq.Enumerable.Select<DimensionAligner.AlignmentTarget, AnnotationItem>(targets, DimensionAligner.PredicateCache.TargetSlotSelector ?? (DimensionAligner.PredicateCache.TargetSlotSelector = new Func<DimensionAligner.AlignmentTarget, AnnotationItem>(DimensionAligner.PredicateCache.Instance.SlotOf)))), Tolerance);
            List<AnnotationItem> labelFailures = new List<AnnotationItem>();
            bool hasPositions = false;
            for (int index = 0; index < targets.Count; ++index)
            {
                // A target with no match is left untouched.
                if (matches[index] >= 0)
                {
                    DimensionAligner.AlignmentEntry entry = t[matches[index]];
                    if (entry.TextPosition != null)
                    {
                        hasPositions = true;
                    }
                    // Empty labels are skipped. ApplyLabel also writes only non-empty fields, so
                    // existing target text is kept wherever the saved label is blank.
                    if (entry.Slot.Label != null && !entry.Slot.Label.IsEmpty)
                    {
                        try
                        {
                            targets[index].SetLabel(entry.Slot.Label);
                        }
                        catch
                        {
                            // A failed label write is recorded so it is reported together with the
                            // unmatched entries.
                            labelFailures.Add(entry.Slot);
                        }
                    }
                }
            }
            if (hasPositions)
            {
                // Regenerate lets Revit update the dimensions after the label writes. Targets are
                // then rebuilt so that the position writers hold segment objects read after
                // regeneration, while the match indices from the first pass are reused.
                s.Regenerate();
                targets = BuildTargets(s, u, v);
                // The index bound also checks matches because the rebuilt target list could
                // differ in length from the first one.
                for (int index = 0; index < targets.Count && index < matches.Length; ++index)
                {
                    if (matches[index] >= 0)
                    {
                        XYZ position = t[matches[index]].TextPosition;
                        if (position != null)
                        {
                            try
                            {
                                // Position failures are ignored silently, unlike label failures,
                                // which are reported.
                                targets[index].SetPosition(position);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            // Unmatched saved slots and failed labels are described together; a null description
            // means there is nothing to report.
            List<AnnotationItem> unmatched = AnnotationMatcher.SelectUnmatched(savedSlots, matches);
            unmatched.AddRange(labelFailures);
            string description = AnnotationMatcher.DescribeAnnotations(unmatched);
            if (description == null)
            {
                return;
            }
            w.Add(description);
        }

        public static bool HasLabeledEntries(Document s, Dimension t, XYZ u)
        {
            // Only labels count here, so a dimension whose only change is a moved text position
            // returns false.
            List<DimensionAligner.AlignmentEntry> entries = BuildEntries(s, t, u);
            if (entries.Count == 0)
            {
                return false;
            }
            return entries.Any<DimensionAligner.AlignmentEntry>(DimensionAligner.PredicateCache.LabeledFilter ?? (DimensionAligner.PredicateCache.LabeledFilter = new Func<DimensionAligner.AlignmentEntry, bool>(DimensionAligner.PredicateCache.Instance.HasLabel)));
        }

        private static List<DimensionAligner.AlignmentTarget> BuildTargets(
          Document doc,
          IList<Dimension> dimensions,
          XYZ direction)
        {
            List<DimensionAligner.AlignmentTarget> targets = new List<DimensionAligner.AlignmentTarget>();
            foreach (Dimension dimension in dimensions)
            {
                // A fresh writer object is created per dimension and per segment, so each target's
                // delegates write to their own segment or dimension.
                DimensionAligner.WholeDimensionWriter wholeWriter = new DimensionAligner.WholeDimensionWriter();
                if (dimension is not null)
                {
                    List<string> keys = GetReferenceKeys(doc, dimension);
                    DimensionSegmentArray segments = null;
                    try
                    {
                        segments = dimension.Segments;
                    }
                    catch
                    {
                    }
                    // This applies the same two-segment rule as BuildEntries, so indices and
                    // numbers line up between the saved and target slots.
                    if (segments is not null && segments.Size >= 2)
                    {
                        for (int index = 0; index < segments.Size; ++index)
                        {
                            DimensionAligner.SegmentWriter segmentWriter = new DimensionAligner.SegmentWriter();
                            segmentWriter.segment = segments[index];
                            targets.Add(new DimensionAligner.AlignmentTarget()
                            {
                                Slot = CreateItem(keys, index, GetOrigin(segmentWriter.segment), GetValue(segmentWriter.segment), (DimensionLabel)null, direction, (string)null, index + 1),
                                SetLabel = new Action<DimensionLabel>(segmentWriter.ApplyLabel),
                                SetPosition = new Action<XYZ>(segmentWriter.ApplyPosition)
                            });
                        }
                    }
                    else
                    {
                        wholeWriter.whole = dimension;
                        targets.Add(new DimensionAligner.AlignmentTarget()
                        {
                            Slot = CreateItem(keys, 0, GetOrigin(wholeWriter.whole), GetValue(wholeWriter.whole), (DimensionLabel)null, direction, (string)null, 0),
                            SetLabel = new Action<DimensionLabel>(wholeWriter.ApplyLabel),
                            SetPosition = new Action<XYZ>(wholeWriter.ApplyPosition)
                        });
                    }
                }
            }
            return targets;
        }

        /// <summary>
        /// Only non-empty fields are written, so an empty saved field never clears text on the
        /// target. The early return for Below has the same effect as the checks above it.
        /// </summary>
        private static void ApplyLabel(DimensionLabel label, DimensionSegment segment)
        {
            if (!string.IsNullOrEmpty(label.ValueOverride))
            {
                segment.ValueOverride = label.ValueOverride;
            }
            if (!string.IsNullOrEmpty(label.Prefix))
            {
                segment.Prefix = label.Prefix;
            }
            if (!string.IsNullOrEmpty(label.Suffix))
            {
                segment.Suffix = label.Suffix;
            }
            if (!string.IsNullOrEmpty(label.Above))
            {
                segment.Above = label.Above;
            }
            if (string.IsNullOrEmpty(label.Below))
            {
                return;
            }
            segment.Below = label.Below;
        }

        /// <summary>
        /// This follows the same non-empty rule as the segment overload, applied to a whole
        /// dimension.
        /// </summary>
        private static void ApplyLabel(DimensionLabel label, Dimension dimension)
        {
            if (!string.IsNullOrEmpty(label.ValueOverride))
            {
                dimension.ValueOverride = label.ValueOverride;
            }
            if (!string.IsNullOrEmpty(label.Prefix))
            {
                dimension.Prefix = label.Prefix;
            }
            if (!string.IsNullOrEmpty(label.Suffix))
            {
                dimension.Suffix = label.Suffix;
            }
            if (!string.IsNullOrEmpty(label.Above))
            {
                dimension.Above = label.Above;
            }
            if (string.IsNullOrEmpty(label.Below))
            {
                return;
            }
            dimension.Below = label.Below;
        }

        /// <summary>
        /// The keys are the references on either side of segment index. A missing reference gets a
        /// random GUID so it can never match anything. At is the origin's distance along direction,
        /// or NaN when either the origin or direction is missing.
        /// </summary>
        private static AnnotationItem CreateItem(
          IList<string> keys,
          int index,
          XYZ origin,
          double value,
          DimensionLabel label,
          XYZ direction,
          string owner,
          int number)
        {
            // With keys [k0,k1,k2], index 1 gives KeyA = k1 and KeyB = k2, while index 2 gives
            // KeyA = k2 and a fresh GUID for KeyB. An origin (4,2,0) with direction (1,0,0) gives
            // At = 4.
            return new AnnotationItem()
            {
                KeyA = index < keys.Count ? keys[index] : Guid.NewGuid().ToString(),
                KeyB = index + 1 < keys.Count ? keys[index + 1] : Guid.NewGuid().ToString(),
                At = origin != null && direction != null ? origin.DotProduct(direction) : double.NaN,
                Value = value,
                Label = label,
                Owner = owner,
                Number = number
            };
        }

        /// <summary>
        /// Returns one key per reference, in order, so that index i and i+1 bracket segment i. A
        /// reference without a stable representation gets a unique GUID, which keeps the count and
        /// positions intact.
        /// </summary>
        private static List<string> GetReferenceKeys(Document doc, Dimension dimension)
        {
            List<string> keys = new List<string>();
            ReferenceArray references = null;
            // If References cannot be read, the list stays empty, and CreateItem then gives both
            // keys of every slot fresh GUIDs.
            try
            {
                references = dimension.References;
            }
            catch
            {
            }
            if (references == null)
            {
                return keys;
            }
            foreach (Reference reference in references)
            {
                string key = null;
                try
                {
                    if (reference is not null)
                    {
                        key = reference.ConvertToStableRepresentation(doc);
                    }
                }
                catch
                {
                }
                // An empty representation is treated like a failed conversion, so blank keys never
                // match each other.
                keys.Add(string.IsNullOrEmpty(key) ? Guid.NewGuid().ToString() : key);
            }
            return keys;
        }

        /// <summary>
        /// If any property read fails, the whole label is null rather than partly filled.
        /// </summary>
        private static DimensionLabel ReadLabel(DimensionSegment segment)
        {
            try
            {
                return new DimensionLabel()
                {
                    ValueOverride = segment.ValueOverride,
                    Prefix = segment.Prefix,
                    Suffix = segment.Suffix,
                    Above = segment.Above,
                    Below = segment.Below
                };
            }
            catch
            {
                return (DimensionLabel)null;
            }
        }

        private static DimensionLabel ReadLabel(Dimension dimension)
        {
            try
            {
                return new DimensionLabel()
                {
                    ValueOverride = dimension.ValueOverride,
                    Prefix = dimension.Prefix,
                    Suffix = dimension.Suffix,
                    Above = dimension.Above,
                    Below = dimension.Below
                };
            }
            catch
            {
                return (DimensionLabel)null;
            }
        }

        private static XYZ GetOrigin(DimensionSegment segment)
        {
            try
            {
                return segment.Origin;
            }
            catch
            {
                return (XYZ)null;
            }
        }

        private static XYZ GetOrigin(Dimension dimension)
        {
            try
            {
                return dimension.Origin;
            }
            catch
            {
                return (XYZ)null;
            }
        }

        private static double GetValue(DimensionSegment segment)
        {
            try
            {
                // Value is nullable; a missing value and a throwing read both become NaN.
                double? value = segment.Value;
                return !value.HasValue ? double.NaN : value.Value;
            }
            catch
            {
                return double.NaN;
            }
        }

        private static double GetValue(Dimension dimension)
        {
            try
            {
                double? value = dimension.Value;
                return !value.HasValue ? double.NaN : value.Value;
            }
            catch
            {
                return double.NaN;
            }
        }

        private static XYZ GetTextPosition(DimensionSegment segment)
        {
            try
            {
                // Only adjustable text yields a position. Null means there is nothing to restore,
                // which IsUnlabeledAndUnpositioned relies on.
                return !segment.IsTextPositionAdjustable() ? (XYZ)null : segment.TextPosition;
            }
            catch
            {
                return (XYZ)null;
            }
        }

        private static XYZ GetTextPosition(Dimension dimension)
        {
            try
            {
                return !dimension.IsTextPositionAdjustable() ? (XYZ)null : dimension.TextPosition;
            }
            catch
            {
                return (XYZ)null;
            }
        }

        internal static string GetDimensionKey(Dimension s)
        {
            try
            {
                // If the id cannot be read, a fixed fallback text is returned, so every failing
                // dimension gets the same key.
                return StringTable.GetString254() + global::B.ElementIdConverter.ToText(((Element)s).Id);
            }
            catch
            {
                return StringTable.GetString255();
            }
        }

        internal sealed class AlignmentEntry
        {
            public AnnotationItem Slot { get; set; }

            public XYZ TextPosition { get; set; }
        }

        /// <summary>
        /// Each target pairs a comparable slot with delegates bound to exactly one segment or whole
        /// dimension.
        /// </summary>
        private sealed class AlignmentTarget
        {
            public AnnotationItem Slot { get; set; }

            public Action<DimensionLabel> SetLabel { get; set; }

            public Action<XYZ> SetPosition { get; set; }
        }

        private sealed class WholeDimensionWriter
        {
            public Dimension whole;

            internal void ApplyLabel(DimensionLabel s) => DimensionAligner.ApplyLabel(s, this.whole);

            internal void ApplyPosition(XYZ s)
            {
                // Adjustability is checked again on the target, because the saved position may
                // come from a dimension whose text could be moved when the target's cannot.
                if (!this.whole.IsTextPositionAdjustable())
                {
                    return;
                }
                this.whole.TextPosition = s;
            }
        }

        private sealed class SegmentWriter
        {
            public DimensionSegment segment;

            internal void ApplyLabel(DimensionLabel s) => DimensionAligner.ApplyLabel(s, this.segment);

            internal void ApplyPosition(XYZ s)
            {
                if (!this.segment.IsTextPositionAdjustable())
                {
                    return;
                }
                this.segment.TextPosition = s;
            }
        }

        [Serializable]
        private sealed class PredicateCache
        {
            /// <summary>
            /// The static delegate fields are filled lazily on first use through the ?? assignments
            /// in the callers.
            /// </summary>
            public static readonly DimensionAligner.PredicateCache Instance = new DimensionAligner.PredicateCache();
            public static Func<DimensionAligner.AlignmentEntry, bool> UnlabeledFilter;
            public static Func<DimensionAligner.AlignmentEntry, AnnotationItem> SlotSelector;
            public static Func<DimensionAligner.AlignmentTarget, AnnotationItem> TargetSlotSelector;
            public static Func<DimensionAligner.AlignmentEntry, bool> LabeledFilter;

            public PredicateCache()
            {
            }

            internal bool IsUnlabeledAndUnpositioned(DimensionAligner.AlignmentEntry s)
            {
                // An entry counts as empty only when it has no usable label and also no text
                // position.
                return (s.Slot.Label == null || s.Slot.Label.IsEmpty) && s.TextPosition == null;
            }

            internal AnnotationItem SlotOf(DimensionAligner.AlignmentEntry s) => s.Slot;

            internal AnnotationItem SlotOf(DimensionAligner.AlignmentTarget s) => s.Slot;

            internal bool HasLabel(DimensionAligner.AlignmentEntry s)
            {
                return s.Slot.Label != null && !s.Slot.Label.IsEmpty;
            }
        }
    }
}
