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
        /// Revit stores lengths in feet, so this is one millimetre expressed in feet (1 / 304.8),
        /// used as the distance tolerance when matching saved entries to rebuilt slots.
        /// </summary>
        private const double Tolerance = 0.0032808398950131233;

        /// <summary>
        /// Returns one entry per segment for a dimension with two or more segments, otherwise one
        /// entry for the whole dimension. A null dimension gives an empty list. Positions along the
        /// line are measured by projecting onto u.
        /// </summary>
        public static List<DimensionAligner.AlignmentEntry> BuildEntries(Document s, Dimension t, XYZ u)
        {
            List<DimensionAligner.AlignmentEntry> v = new List<DimensionAligner.AlignmentEntry>();
            if (t is null)
            {
                return v;
            }
            string w = GetDimensionKey(t);
            List<string> x = GetReferenceKeys(s, t);
            // Segments can throw on some dimensions; that case is treated the same as a
            // single-segment dimension.
            DimensionSegmentArray y = (DimensionSegmentArray)null;
            try
            {
                y = t.Segments;
            }
            catch
            {
            }
            if (y is not null && y.Size >= 2)
            {
                for (int z = 0; z < y.Size; z++)
                {
                    DimensionSegment aa = y[z];
                    // Segment numbers start at 1 so that they differ from 0, which marks a whole
                    // single-segment dimension.
                    v.Add(new DimensionAligner.AlignmentEntry()
                    {
                        Slot = CreateItem((IList<string>)x, z, GetOrigin(aa), GetValue(aa), ReadLabel(aa), u, w, z + 1),
                        TextPosition = GetTextPosition(aa)
                    });
                }
                return v;
            }
            v.Add(new DimensionAligner.AlignmentEntry()
            {
                Slot = CreateItem((IList<string>)x, 0, GetOrigin(t), GetValue(t), ReadLabel(t), u, w, 0),
                TextPosition = GetTextPosition(t)
            });
            return v;
        }

        /// <summary>
        /// Copies saved labels and text positions onto the matching parts of the rebuilt
        /// dimensions, then adds one note to w describing entries that found no match or whose
        /// label could not be set.
        /// </summary>
        public static void ApplyEntries(
          Document s,
          IList<DimensionAligner.AlignmentEntry> t,
          IList<Dimension> u,
          XYZ v,
          List<string> w)
        {
            if (t == null || t.Count == 0 || u == null || u.Count == 0)
            {
                return;
            }
            // With nothing to restore, matching is skipped entirely and no note is added.
            if (System.Linq.Enumerable.All<DimensionAligner.AlignmentEntry>((IEnumerable<DimensionAligner.AlignmentEntry>)t, DimensionAligner.PredicateCache.UnlabeledFilter ?? (DimensionAligner.PredicateCache.UnlabeledFilter = new Func<DimensionAligner.AlignmentEntry, bool>(DimensionAligner.PredicateCache.Instance.IsUnlabeledAndUnpositioned))))
            {
                return;
            }
            List<AnnotationItem> list1 = System.Linq.Enumerable.ToList<AnnotationItem>(System.Linq.Enumerable.Select<DimensionAligner.AlignmentEntry, AnnotationItem>((IEnumerable<DimensionAligner.AlignmentEntry>)t, DimensionAligner.PredicateCache.SlotSelector ?? (DimensionAligner.PredicateCache.SlotSelector = new Func<DimensionAligner.AlignmentEntry, AnnotationItem>(DimensionAligner.PredicateCache.Instance.SlotOf))));
            List<DimensionAligner.AlignmentTarget> list2 = BuildTargets(s, u, v);
            // numArray has one slot per target, holding the index of the matched entry or a
            // negative value when no entry matched that target.
            int[] numArray = AnnotationMatcher.MatchByPairAndTolerance((IList<AnnotationItem>)list1, (IList<AnnotationItem>)System.Linq.Enumerable.ToList<AnnotationItem>(System.Linq.Enumerable.Select<DimensionAligner.AlignmentTarget, AnnotationItem>((IEnumerable<DimensionAligner.AlignmentTarget>)list2, DimensionAligner.PredicateCache.TargetSlotSelector ?? (DimensionAligner.PredicateCache.TargetSlotSelector = new Func<DimensionAligner.AlignmentTarget, AnnotationItem>(DimensionAligner.PredicateCache.Instance.SlotOf)))), Tolerance);
            List<AnnotationItem> mList = new List<AnnotationItem>();
            bool flag = false;
            for (int index = 0; index < list2.Count; ++index)
            {
                if (numArray[index] >= 0)
                {
                    DimensionAligner.AlignmentEntry en = t[numArray[index]];
                    if (en.TextPosition != null)
                    {
                        flag = true;
                    }
                    // Label failures are collected so they are reported with the unmatched entries
                    // rather than aborting the remaining targets.
                    if (en.Slot.Label != null && !en.Slot.Label.IsEmpty)
                    {
                        try
                        {
                            list2[index].SetLabel(en.Slot.Label);
                        }
                        catch
                        {
                            mList.Add(en.Slot);
                        }
                    }
                }
            }
            // Text positions are written only after a regenerate, because the label changes above
            // may move the text. Targets are rebuilt so the writers hold fresh segments from the
            // regenerated dimension.
            if (flag)
            {
                s.Regenerate();
                list2 = BuildTargets(s, u, v);
                // The index bound also checks numArray because the rebuilt target list could
                // differ in length from the first one.
                for (int index = 0; index < list2.Count && index < numArray.Length; ++index)
                {
                    if (numArray[index] >= 0)
                    {
                        XYZ position = t[numArray[index]].TextPosition;
                        if (position != null)
                        {
                            try
                            {
                                // A position that cannot be set is ignored on purpose and is not
                                // reported.
                                list2[index].SetPosition(position);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            List<AnnotationItem> m1 = AnnotationMatcher.SelectUnmatched((IList<AnnotationItem>)list1, numArray);
            m1.AddRange((IEnumerable<AnnotationItem>)mList);
            // A null description means there is nothing to report, and w is left untouched.
            string str = AnnotationMatcher.DescribeAnnotations((IList<AnnotationItem>)m1);
            if (str == null)
            {
                return;
            }
            w.Add(str);
        }

        /// <summary>
        /// True when at least one segment or whole dimension carries a non-empty label.
        /// </summary>
        public static bool HasLabeledEntries(Document s, Dimension t, XYZ u)
        {
            List<DimensionAligner.AlignmentEntry> en = BuildEntries(s, t, u);
            if (en.Count == 0)
            {
                return false;
            }
            return en.Any<DimensionAligner.AlignmentEntry>(DimensionAligner.PredicateCache.LabeledFilter ?? (DimensionAligner.PredicateCache.LabeledFilter = new Func<DimensionAligner.AlignmentEntry, bool>(DimensionAligner.PredicateCache.Instance.HasLabel)));
        }

        /// <summary>
        /// Mirrors the entry layout of BuildEntries so that keys and positions line up for
        /// matching. Targets carry no label or owner, only writers that act on the live segment or
        /// dimension. Null dimensions are skipped.
        /// </summary>
        private static List<DimensionAligner.AlignmentTarget> BuildTargets(
          Document s,
          IList<Dimension> t,
          XYZ u)
        {
            List<DimensionAligner.AlignmentTarget> eoList = new List<DimensionAligner.AlignmentTarget>();
            foreach (Dimension dimension in (IEnumerable<Dimension>)t)
            {
                DimensionAligner.WholeDimensionWriter eq = new DimensionAligner.WholeDimensionWriter();
                if (dimension is not null)
                {
                    List<string> a = GetReferenceKeys(s, dimension);
                    DimensionSegmentArray dimensionSegmentArray = (DimensionSegmentArray)null;
                    try
                    {
                        dimensionSegmentArray = dimension.Segments;
                    }
                    catch
                    {
                    }
                    if (dimensionSegmentArray is not null && dimensionSegmentArray.Size >= 2)
                    {
                        for (int index = 0; index < dimensionSegmentArray.Size; ++index)
                        {
                            // A new writer is created for each segment so that every closure holds
                            // its own segment and does not share the loop variable.
                            DimensionAligner.SegmentWriter er = new DimensionAligner.SegmentWriter();
                            er.segment = dimensionSegmentArray[index];
                            eoList.Add(new DimensionAligner.AlignmentTarget()
                            {
                                Slot = CreateItem((IList<string>)a, index, GetOrigin(er.segment), GetValue(er.segment), (DimensionLabel)null, u, (string)null, index + 1),
                                SetLabel = new Action<DimensionLabel>(er.ApplyLabel),
                                SetPosition = new Action<XYZ>(er.ApplyPosition)
                            });
                        }
                    }
                    else
                    {
                        eq.whole = dimension;
                        eoList.Add(new DimensionAligner.AlignmentTarget()
                        {
                            Slot = CreateItem((IList<string>)a, 0, GetOrigin(eq.whole), GetValue(eq.whole), (DimensionLabel)null, u, (string)null, 0),
                            SetLabel = new Action<DimensionLabel>(eq.ApplyLabel),
                            SetPosition = new Action<XYZ>(eq.ApplyPosition)
                        });
                    }
                }
            }
            return eoList;
        }

        /// <summary>
        /// Only non-empty parts are copied, so an empty saved part never clears text the rebuilt
        /// segment already has.
        /// </summary>
        private static void ApplyLabel(DimensionLabel s, DimensionSegment t)
        {
            if (!string.IsNullOrEmpty(s.ValueOverride))
            {
                t.ValueOverride = s.ValueOverride;
            }
            if (!string.IsNullOrEmpty(s.Prefix))
            {
                t.Prefix = s.Prefix;
            }
            if (!string.IsNullOrEmpty(s.Suffix))
            {
                t.Suffix = s.Suffix;
            }
            if (!string.IsNullOrEmpty(s.Above))
            {
                t.Above = s.Above;
            }
            if (string.IsNullOrEmpty(s.Below))
            {
                return;
            }
            t.Below = s.Below;
        }

        private static void ApplyLabel(DimensionLabel s, Dimension t)
        {
            if (!string.IsNullOrEmpty(s.ValueOverride))
            {
                t.ValueOverride = s.ValueOverride;
            }
            if (!string.IsNullOrEmpty(s.Prefix))
            {
                t.Prefix = s.Prefix;
            }
            if (!string.IsNullOrEmpty(s.Suffix))
            {
                t.Suffix = s.Suffix;
            }
            if (!string.IsNullOrEmpty(s.Above))
            {
                t.Above = s.Above;
            }
            if (string.IsNullOrEmpty(s.Below))
            {
                return;
            }
            t.Below = s.Below;
        }

        /// <summary>
        /// The keys are the references on either side of segment t. A missing reference gets a
        /// random GUID so it can never match anything. At is the origin's distance along x, or NaN
        /// when either the origin or x is missing.
        /// </summary>
        private static AnnotationItem CreateItem(
          IList<string> s,
          int t,
          XYZ u,
          double v,
          DimensionLabel w,
          XYZ x,
          string y,
          int z)
        {
            return new AnnotationItem()
            {
                KeyA = t < s.Count ? s[t] : Guid.NewGuid().ToString(),
                KeyB = t + 1 < s.Count ? s[t + 1] : Guid.NewGuid().ToString(),
                At = u != null && x != null ? u.DotProduct(x) : double.NaN,
                Value = v,
                Label = w,
                Owner = y,
                Number = z
            };
        }

        /// <summary>
        /// Returns one key per reference, in order, so that index t and t+1 bracket segment t. A
        /// reference without a stable representation gets a unique GUID, which keeps the count and
        /// positions intact.
        /// </summary>
        private static List<string> GetReferenceKeys(Document s, Dimension t)
        {
            List<string> stringList = new List<string>();
            ReferenceArray referenceArray = (ReferenceArray)null;
            try
            {
                referenceArray = t.References;
            }
            catch
            {
            }
            if (referenceArray == null)
            {
                return stringList;
            }
            foreach (Reference reference in referenceArray)
            {
                string str = (string)null;
                try
                {
                    if (reference is not null)
                    {
                        str = reference.ConvertToStableRepresentation(s);
                    }
                }
                catch
                {
                }
                stringList.Add(string.IsNullOrEmpty(str) ? Guid.NewGuid().ToString() : str);
            }
            return stringList;
        }

        /// <summary>
        /// Returns null when the label properties cannot be read.
        /// </summary>
        private static DimensionLabel ReadLabel(DimensionSegment s)
        {
            try
            {
                return new DimensionLabel()
                {
                    ValueOverride = s.ValueOverride,
                    Prefix = s.Prefix,
                    Suffix = s.Suffix,
                    Above = s.Above,
                    Below = s.Below
                };
            }
            catch
            {
                return (DimensionLabel)null;
            }
        }

        private static DimensionLabel ReadLabel(Dimension s)
        {
            try
            {
                return new DimensionLabel()
                {
                    ValueOverride = s.ValueOverride,
                    Prefix = s.Prefix,
                    Suffix = s.Suffix,
                    Above = s.Above,
                    Below = s.Below
                };
            }
            catch
            {
                return (DimensionLabel)null;
            }
        }

        private static XYZ GetOrigin(DimensionSegment s)
        {
            try
            {
                return s.Origin;
            }
            catch
            {
                return (XYZ)null;
            }
        }

        private static XYZ GetOrigin(Dimension s)
        {
            try
            {
                return s.Origin;
            }
            catch
            {
                return (XYZ)null;
            }
        }

        private static double GetValue(DimensionSegment s)
        {
            try
            {
                double? nullable = s.Value;
                return !nullable.HasValue ? double.NaN : nullable.Value;
            }
            catch
            {
                return double.NaN;
            }
        }

        private static double GetValue(Dimension s)
        {
            try
            {
                double? nullable = s.Value;
                return !nullable.HasValue ? double.NaN : nullable.Value;
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Returns null when the text cannot be moved, which is how an entry signals that it has no
        /// position to restore.
        /// </summary>
        private static XYZ GetTextPosition(DimensionSegment s)
        {
            try
            {
                return !s.IsTextPositionAdjustable() ? (XYZ)null : s.TextPosition;
            }
            catch
            {
                return (XYZ)null;
            }
        }

        private static XYZ GetTextPosition(Dimension s)
        {
            try
            {
                return !s.IsTextPositionAdjustable() ? (XYZ)null : s.TextPosition;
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
                // The note key is built from the element id, and a fixed text is used when the id
                // cannot be read.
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

            /// <summary>
            /// Writing is skipped when the text is not adjustable.
            /// </summary>
            internal void ApplyPosition(XYZ s)
            {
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
