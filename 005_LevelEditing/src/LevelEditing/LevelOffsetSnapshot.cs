/*
 * Copies the level id and offset of each view range plane out of a PlanViewRange and can write
 * them back. Index i always matches PlanViewOption.All[i]. Capture also builds a text key from the
 * copied values. Apply writes one plane back and ApplyAll writes every plane.
 */
using System;
using System.Globalization;
using Autodesk.Revit.DB;
using AlraDex.Core.Localization;

namespace LevelEditing
{
    /// <summary>The four level/offset pairs, working copy between the dialog and Revit.</summary>
    public sealed class LevelOffsetSnapshot
    {
        private readonly ElementId[] _levels;
        private readonly double[] _offsets;
        public string Key { get; }

        /// <summary>
        /// The constructor keeps the given arrays as they are. It is private, so only Capture
        /// creates instances.
        /// </summary>
        private LevelOffsetSnapshot(ElementId[] levels, double[] offsets, string key) { _levels = levels; _offsets = offsets; Key = key; }

        public static LevelOffsetSnapshot Capture(PlanViewRange range)
        {
            // The array length comes from PlanViewOption.All, so index positions match its plane
            // order.
            int count = PlanViewOption.All.Length;
            ElementId[] levels = new ElementId[count];
            double[] offsets = new double[count];
            string[] parts = new string[count];
            for (int index = 0; index < count; index++)
            {
                PlanViewPlane plane = PlanViewOption.All[index].Plane;
                levels[index] = range.GetLevelId(plane);
                offsets[index] = range.GetOffset(plane);
                // Each key part is the level label. The offset, rounded to 6 decimals, is added
                // only when the level is not Unlimited. Planes that differ only in their offset
                // under Unlimited therefore produce the same key.
                parts[index] = RB.LevelReferenceLabel(levels[index]) + (levels[index] == PlanViewRange.Unlimited ? string.Empty : RB.Label("vr.key.part") + Math.Round(offsets[index], 6).ToString(RB.Label("vr.key.number"), CultureInfo.InvariantCulture));
            }
            return new LevelOffsetSnapshot(levels, offsets, string.Join(RB.Label("vr.key.separator"), parts));
        }

        /// <summary>Level id for the plane at that index.</summary>
        public ElementId GetLevel(int index) { return _levels[index]; }

        public double GetOffset(int index) { return _offsets[index]; }

        /// <summary>Write ONE plane into the range. For Unlimited the offset may not be settable, so a
        /// failure there is ignored.</summary>
        public void Apply(PlanViewRange range, int index)
        {
            PlanViewPlane plane = PlanViewOption.All[index].Plane;
            // The level is set before the offset.
            range.SetLevelId(plane, _levels[index]);
            if (_levels[index] == PlanViewRange.Unlimited)
            {
                // For Unlimited, any exception from SetOffset is swallowed and the level stays
                // set.
                try { range.SetOffset(plane, _offsets[index]); } catch { /* not adjustable for Unlimited */ }
            }
            else
            {
                // For a real level, a failure here propagates to the caller.
                range.SetOffset(plane, _offsets[index]);
            }
        }

        /// <summary>
        /// Planes are written in index order. If one plane throws, the planes after it are not
        /// written.
        /// </summary>
        public void ApplyAll(PlanViewRange range) { for (int index = 0; index < _levels.Length; index++) { Apply(range, index); } }
    }
}
