using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.ViewRange.ViewModels;
using LevelEditing;

namespace AlraDex.ViewRange.Services
{
    /// <summary>One plane of a range: its row, the levels it may take, its level and its offset in mm.</summary>
    public sealed class PlaneSetting
    {
        public PlanViewOption Info;
        public List<LevelOption> Options;
        public LevelOption Level;
        public double OffsetMm;
    }

    /// <summary>
    /// A plan's range as the window edits it: the plan and the plan that holds the range (its
    /// template when the template controls it), the plan's level, the model's levels and the four
    /// planes.
    /// </summary>
    public sealed class RangeRead
    {
        public PlanViewState Target;
        public Level BaseLevel;
        public List<Level> Levels;
        public List<PlaneSetting> Planes;

        public bool Ceiling => Target.ActivePlan.ViewType == ViewType.CeilingPlan;

        public double BaseMm => BaseLevel == null ? 0 : PlanViewHelpers.FromInternalUnits(BaseLevel.Elevation);
    }

    /// <summary>The Revit side of the range window: read a plan's range, write it, and its picture.</summary>
    public static class ViewRangeService
    {
        public const string PreviewName = "Секущий диапазон: предпросмотр";
        public const string RestoreName = "Секущий диапазон: возврат исходного";
        public const string KeepName = "Секущий диапазон";

        /// <summary>The range of the view, or null when the view is not a plan.</summary>
        public static RangeRead Read(Document doc, View view)
        {
            PlanViewState target = PlanViewHelpers.BuildPlanState(doc, view);
            if (target == null) return null;

            var read = new RangeRead
            {
                Target = target,
                BaseLevel = target.ActivePlan.GenLevel,
                Levels = PlanViewHelpers.GetLevelsByElevation(doc),
                Planes = new List<PlaneSetting>(),
            };
            PlanViewRange range = target.Plan.GetViewRange();
            foreach (PlanViewOption info in PlanViewOption.All)
            {
                var options = new List<LevelOption> { LevelOption.Current(read.BaseLevel?.Name), LevelOption.Above(), LevelOption.Below() };
                if (info.AllowsUnlimited) options.Add(LevelOption.Unlimited());
                options.AddRange(read.Levels.Select(LevelOption.Explicit));

                ElementId id = range.GetLevelId(info.Plane);
                LevelOption level = options.FirstOrDefault(o => o.Id == id);
                // A level the list can't resolve is kept at the top, so the view's setting shows.
                if (level == null)
                {
                    level = LevelOption.Unknown(id);
                    options.Insert(0, level);
                }
                read.Planes.Add(new PlaneSetting { Info = info, Options = options, Level = level, OffsetMm = PlanViewHelpers.FromInternalUnits(range.GetOffset(info.Plane)) });
            }
            return read;
        }

        /// <summary>Puts the planes into the range of the plan; needs an open transaction.</summary>
        public static void Write(ViewPlan plan, IEnumerable<PlaneSetting> planes)
        {
            PlanViewRange range = plan.GetViewRange();
            foreach (PlaneSetting plane in planes)
            {
                range.SetLevelId(plane.Info.Plane, plane.Level.Id);
                // An unlimited plane has no offset.
                if (!plane.Level.IsUnlimited) range.SetOffset(plane.Info.Plane, PlanViewHelpers.ToInternalUnits(plane.OffsetMm));
            }
            plan.SetViewRange(range);
        }

        /// <summary>Writes the planes in one transaction: a preview, or the original put back.</summary>
        public static bool Apply(Document doc, ViewPlan plan, IEnumerable<PlaneSetting> planes, string name, out string error)
        {
            Transaction transaction = ApiContext.Start(doc, name);
            if (transaction == null)
            {
                error = ApiContext.Refusal;
                return false;
            }
            try
            {
                Write(plan, planes);
            }
            catch (Exception e)
            {
                transaction.RollBack();
                error = RevitErrors.Explain(e);
                Diagnostics.AbortInstrumentation.Note(name + ": " + error);
                return false;
            }
            if (ApiContext.Commit(transaction, out error)) return true;
            Diagnostics.AbortInstrumentation.Note(name + ": " + error);
            return false;
        }

        /// <summary>
        /// Accepts: the original put back and the new range written in one group, kept as one undo
        /// step whatever previews came before.
        /// </summary>
        public static bool Keep(Document doc, ViewPlan plan, IEnumerable<PlaneSetting> original, IEnumerable<PlaneSetting> planes, out string error)
        {
            TransactionGroup group = ApiContext.StartGroup(doc, KeepName);
            if (group == null)
            {
                error = ApiContext.Refusal;
                return false;
            }
            if (Apply(doc, plan, original, RestoreName, out error) && Apply(doc, plan, planes, KeepName, out error))
            {
                group.Assimilate();
                return true;
            }
            group.RollBack();
            return false;
        }

        /// <summary>
        /// Height of a plane above the plan's level, mm; null where it has none (unlimited, a level
        /// not found, no level above or below). Levels within 1 mm of the plan's count as its own.
        /// </summary>
        public static double? PlaneMm(LevelOption level, double offsetMm, double baseMm, IEnumerable<double> levelsMm)
        {
            if (level == null) return null;
            var relative = levelsMm.Select(mm => mm - baseMm).ToList();
            double? at;
            switch (level.Kind)
            {
                case NeighborScope.Current: at = 0; break;
                case NeighborScope.Above: at = relative.Where(mm => mm > 1).Select(mm => (double?)mm).Min(); break;
                case NeighborScope.Below: at = relative.Where(mm => mm < -1).Select(mm => (double?)mm).Max(); break;
                case NeighborScope.Explicit: at = level.AbsElevationMm - baseMm; break;
                default: return null;
            }
            return at + offsetMm;
        }

        /// <summary>The section sketch of the planes, drawn height pixels high.</summary>
        public static SectionFrame Frame(RangeRead read, IList<PlaneSetting> planes, double height)
        {
            double baseMm = read.BaseMm;
            var levelsMm = read.Levels.Select(l => PlanViewHelpers.FromInternalUnits(l.Elevation)).ToList();
            var levels = read.Levels.Select((l, i) => new SectionLevel(levelsMm[i] - baseMm, l.Name, true, read.BaseLevel != null && l.Id == read.BaseLevel.Id)).ToList();
            // The plan's level is the sketch's zero, even where the list lacks it.
            if (!levels.Any(l => l.IsView)) levels.Add(new SectionLevel(0, read.BaseLevel?.Name, true, true));

            double? Of(SectionPart kind)
            {
                PlaneSetting plane = planes.FirstOrDefault(p => p.Info.Kind == kind);
                return plane == null ? null : PlaneMm(plane.Level, plane.OffsetMm, baseMm, levelsMm);
            }
            return SectionFrame.Fit(levels, Of(SectionPart.Top), Of(SectionPart.CutLine), Of(SectionPart.Bottom), Of(SectionPart.Depth), read.Ceiling, height);
        }
    }
}
