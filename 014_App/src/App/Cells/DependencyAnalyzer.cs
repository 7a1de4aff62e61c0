/*
 * Decides which selected walls and columns can be cut into one piece per story band, and performs
 * that cut inside a caller's open transaction. GetBlockingReason filters candidates. ScanDelete
 * runs a trial delete of the host in a rolled-back sub-transaction and sorts everything Revit
 * would remove with it into the host's own parts, dimensions, capturable tags and harmful
 * elements. SplitElement copies the host once per segment from BuildSegments, re-constrains each
 * copy to its band's levels, checks the copy's measured extent, then deletes the original and
 * compares what actually went away with the scan. The level list from CollectLevels is shared by
 * every step, and segment keys index into it by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Elements;
using B;
using BusyChecks;
using Localization;

namespace App.Cells
{
    // ------------------------------------------------------------------
    // Splits walls and columns that span several levels into one piece per
    // story band. Before a split, every element Revit would delete together
    // with the host is sorted into the host's own sketch parts, dimensions,
    // independent tags and anything else. Anything else blocks the split.
    // ------------------------------------------------------------------
    public static partial class DependencyAnalyzer
    {
        private const string DependentReason = "с зависимыми элементами";

        /// <summary>
        /// Collects the current selection as elements. It returns an empty list when there is no
        /// document, skips ids that no longer resolve, and if reading the selection throws it
        /// returns whatever was gathered before the failure.
        /// </summary>
        public static List<Element> GetSelectedElements(UIDocument uiDocument)
        {
            List<Element> elements = new List<Element>();
            if (uiDocument == null || uiDocument.Document == null)
            {
                return elements;
            }

            Document document = uiDocument.Document;
            try
            {
                foreach (ElementId id in uiDocument.Selection.GetElementIds())
                {
                    Element element = document.GetElement(id);
                    if (element != null)
                    {
                        elements.Add(element);
                    }
                }
            }
            catch
            {
            }

            return elements;
        }

        /// <summary>
        /// Returns null when the element may be split, otherwise a localized reason text. The
        /// checks run in a fixed order, so an element failing several of them reports only the
        /// first. Group membership is tested before anything else, and only walls and columns can
        /// ever come back as null.
        /// </summary>
        public static string GetBlockingReason(Element element)
        {
            if (element == null)
            {
                return StringTable.StoredText106();
            }

            try
            {
                // An element counts as grouped only when its group id is both present and not the
                // invalid id.
                if (element.GroupId != null && element.GroupId != ElementId.InvalidElementId)
                {
                    return StringTable.StoredText107();
                }
            }
            catch
            {
            }

            Wall wall = element as Wall;
            if (wall != null)
            {
                // Each API probe has its own try block, so a call that throws just skips that one
                // check instead of blocking the element or aborting the rest.
                try
                {
                    if (wall.CurtainGrid != null)
                    {
                        return StringTable.StoredText108();
                    }
                }
                catch
                {
                }

                try
                {
                    // Both a wall that is a member of a stacked wall and a wall whose own type is
                    // stacked are refused, each with a separate reason.
                    if (wall.IsStackedWallMember)
                    {
                        return StringTable.StoredText109();
                    }

                    if (wall.WallType != null && wall.WallType.Kind == WallKind.Stacked)
                    {
                        return StringTable.StoredText110();
                    }
                }
                catch
                {
                }

                // Attachment is read as an integer flag through IsFlagSet; a missing or unreadable
                // parameter counts as not attached.
                if (IsFlagSet(element, BuiltInParameter.WALL_TOP_IS_ATTACHED))
                {
                    return StringTable.StoredText111();
                }

                if (IsFlagSet(element, BuiltInParameter.WALL_BOTTOM_IS_ATTACHED))
                {
                    return StringTable.StoredText112();
                }

                try
                {
                    // Any Sketch among the wall's dependent elements blocks the split, whatever
                    // the sketch is used for.
                    IList<ElementId> sketches = wall.GetDependentElements(new ElementClassFilter(typeof(Sketch)));
                    if (sketches != null && sketches.Count > 0)
                    {
                        return StringTable.StoredText113();
                    }
                }
                catch
                {
                }

                try
                {
                    // FindInserts is asked for rectangular openings, embedded walls and shared
                    // embedded inserts but not shadows; one insert of any of these kinds is enough
                    // to block.
                    IList<ElementId> inserts = wall.FindInserts(true, false, true, true);
                    if (inserts != null && inserts.Count > 0)
                    {
                        return StringTable.StoredText114();
                    }
                }
                catch
                {
                }

                return null;
            }

            // For columns, only the slanted flag is checked; vertical architectural and structural
            // columns pass.
            if (IsColumn(element))
            {
                try
                {
                    FamilyInstance instance = element as FamilyInstance;
                    if (instance != null && instance.IsSlantedColumn)
                    {
                        return StringTable.StoredText115();
                    }
                }
                catch
                {
                }

                return null;
            }

            // Any element that is neither a wall nor a column gets this reason.
            return StringTable.StoredText116();
        }

        // ------------------------------------------------------------
        // Host classification
        // ------------------------------------------------------------

        private static bool IsFlagSet(Element element, BuiltInParameter parameterId)
        {
            // True only for an integer-storage parameter with a nonzero value. A missing
            // parameter, another storage type or an exception all give false.
            try
            {
                Parameter parameter = element.get_Parameter(parameterId);
                return parameter != null
                    && parameter.StorageType == StorageType.Integer
                    && parameter.AsInteger() != 0;
            }
            catch
            {
                return false;
            }
        }

        // Architectural and structural columns.
        private static bool IsColumn(Element element)
        {
            try
            {
                // An element with no category is never treated as a column.
                ElementId categoryId = element.Category != null ? element.Category.Id : null;
                if (categoryId == null)
                {
                    return false;
                }
                // Matches either the architectural or the structural column category; the
                // ElementId equality operator compares the id values.
                return categoryId == new ElementId(BuiltInCategory.OST_Columns)
                    || categoryId == new ElementId(BuiltInCategory.OST_StructuralColumns);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Result of the dry run: the total count of dimensions that would be deleted, and how many
        /// hosts would lose at least one.
        /// </summary>
        public sealed class ResultSummary
        {
            public int Dimensions;

            public int Elements;
        }

        // Counts, for the elements that would be split, the dimensions a split
        // would delete. Everything runs in a transaction that is rolled back.
        public static ResultSummary SummarizeLevelSplit(Document document, IList<Element> elements)
        {
            ResultSummary summary = new ResultSummary();
            // Null or empty input gives a summary of zeros without touching the document.
            if (document == null || elements == null || elements.Count == 0)
            {
                return summary;
            }

            List<LevelEntry> levels = CollectLevels(document);
            // When the levels form fewer than two elevation groups, no element can span a band
            // boundary, so the zero summary is returned.
            if (LevelCalculator.GroupLevelsByElevation(levels.Select(entry => entry.Plan)).Count < 2)
            {
                return summary;
            }

            BusyChecker busy = new BusyChecker(document);
            // Only elements with no blocking reason that the busy checker reports as available are
            // scanned.
            List<ElementId> ids = elements
                .Where(element => GetBlockingReason(element) == null && busy.IsAvailable(element.Id))
                .Select(element => element.Id)
                .ToList();
            if (ids.Count == 0)
            {
                return summary;
            }

            // When no transaction can be started, the zero summary is returned.
            Transaction transaction = ApiContext.Start(document, StringTable.StoredText117());
            if (transaction == null)
            {
                return summary;
            }

            try
            {
                foreach (ElementId id in ids)
                {
                    Element element = document.GetElement(id);
                    // Elements are fetched again by id inside the transaction. Only those that
                    // BuildSegments would cut into at least two pieces are scanned.
                    if (element != null && BuildSegments(document, element, levels).Count >= 2)
                    {
                        // ScanDelete opens its own sub-transaction inside this outer transaction
                        // and rolls it back.
                        DeleteScanResult scan = ScanDelete(document, id);
                        // Example: hosts with 3 and 0 dimensions at risk give Dimensions 3 and
                        // Elements 1, because a host with none is not counted.
                        if (scan.Dimensions.Count != 0)
                        {
                            summary.Dimensions += scan.Dimensions.Count;
                            summary.Elements++;
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                try
                {
                    // The outer transaction is always rolled back, so the summary leaves no change
                    // in the document; failures in rollback and dispose are ignored.
                    if (transaction.HasStarted() && !transaction.HasEnded())
                    {
                        transaction.RollBack();
                    }
                }
                catch
                {
                }

                try
                {
                    transaction.Dispose();
                }
                catch
                {
                }
            }

            // If the loop threw part way through, the counts gathered up to that point are
            // returned.
            return summary;
        }

        // ------------------------------------------------------------
        // Levels and segments
        // ------------------------------------------------------------

        private static List<LevelEntry> CollectLevels(Document document)
        {
            // Levels are taken in the collector's order. Each LevelInfo gets the list's current
            // count as its index, so that index equals the entry's position and segment keys can
            // be used directly as indexes into this list.
            List<LevelEntry> entries = new List<LevelEntry>();
            foreach (Element item in new FilteredElementCollector(document).OfClass(typeof(Level)))
            {
                Level level = item as Level;
                if (!(level == null))
                {
                    // A level whose story parameter is missing or unreadable is treated as a
                    // building story.
                    bool isStory = true;
                    try
                    {
                        Parameter parameter = level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY);
                        if (parameter != null)
                        {
                            isStory = parameter.AsInteger() != 0;
                        }
                    }
                    catch
                    {
                    }

                    entries.Add(new LevelEntry
                    {
                        Level = level,
                        Plan = new LevelInfo(entries.Count, level.Elevation, isStory)
                    });
                }
            }

            return entries;
        }

        private static List<LevelSegment> BuildSegments(Document document, Element element, List<LevelEntry> levels)
        {
            double bottom;
            double top;
            // An element without a readable positive extent yields no segments, which callers
            // treat as nothing to split.
            if (!TryGetVerticalExtent(document, element, out bottom, out top))
            {
                return new List<LevelSegment>();
            }

            ElementId baseId = GetBaseLevelId(element);
            // baseIndex is -1 when the element's base level is not in the list; it is passed to
            // BuildStorySegments unchanged.
            int baseIndex = levels.FindIndex(entry => entry.Level.Id == baseId);
            return LevelCalculator.BuildStorySegments(levels.Select(entry => entry.Plan), bottom, top, baseIndex);
        }

        /// <summary>
        /// Must run inside an open transaction because it starts a sub-transaction and edits the
        /// document. It returns -1 when the element or its extent cannot be read, 1 when there are
        /// fewer than two segments and the element is left as it is, and otherwise the number of
        /// pieces made. It throws BlockedException with offenders set when harmful elements, or
        /// dimensions not allowed to be lost, would be deleted. It throws InvalidOperationException
        /// when a copy or its constraints fail.
        /// </summary>
        private static int SplitElement(Document document, ElementId id, List<LevelEntry> levels, bool allowDimensionLoss, TagLossReport report, out List<ElementId> offenders)
        {
            offenders = null;
            Element original = document.GetElement(id);
            if (original == null)
            {
                return -1;
            }

            double bottom;
            double top;
            if (!TryGetVerticalExtent(document, original, out bottom, out top))
            {
                return -1;
            }

            List<LevelSegment> segments = BuildSegments(document, original, levels);
            if (segments.Count < 2)
            {
                return 1;
            }

            // The trial delete runs before any copy is made, so a blocked element leaves no pieces
            // behind.
            DeleteScanResult found = ScanDelete(document, id);
            if (found.Harmful.Count > 0)
            {
                offenders = found.Harmful;
                throw new BlockedException(StringTable.StoredText125(), StringTable.StoredText126());
            }

            // Dimensions either block the split or, when their loss is allowed, are recorded in
            // the report and added to Allowed so the final delete does not treat them as
            // unexpected.
            if (found.Dimensions.Count > 0)
            {
                if (!allowDimensionLoss)
                {
                    offenders = found.Dimensions;
                    throw new BlockedException(StringTable.StoredText127(), StringTable.StoredText128());
                }

                report.Dimensions = found.Dimensions;
                foreach (ElementId item in found.Dimensions)
                {
                    found.Allowed.Add(ElementIds.Number(item));
                }
            }

            // Captured tags are always allowed to go with the host, because RestoreTags recreates
            // them on the pieces after the delete.
            foreach (TagInfo tag in found.Tags)
            {
                found.Allowed.Add(tag.Number);
            }

            // The element is fetched again after the trial delete's rollback; if it no longer
            // resolves, the split stops here.
            original = document.GetElement(id);
            if (original == null)
            {
                throw new InvalidOperationException(StringTable.StoredText129());
            }

            HashSet<long> pieceIds = new HashSet<long>();
            List<ElementId> pieces = new List<ElementId>();
            // Each segment gets its own copy of the original at zero offset. Its top is set first
            // and its base second, and then its measured extent is checked against the band.
            for (int i = 0; i < segments.Count; i++)
            {
                LevelSegment segment = segments[i];
                ICollection<ElementId> copied = ElementTransformUtils.CopyElement(document, id, XYZ.Zero);
                // Only the first id returned by the copy is treated as the piece, but every
                // returned id is recorded in pieceIds so that a piece removed by the final delete
                // can be told apart from other losses.
                ElementId copyId = copied != null ? copied.FirstOrDefault() : null;
                Element piece = copyId != null ? document.GetElement(copyId) : null;
                if (piece == null)
                {
                    throw new InvalidOperationException(StringTable.StoredText130() + (i + 1) + StringTable.StoredText123());
                }

                foreach (ElementId item in copied)
                {
                    pieceIds.Add(ElementIds.Number(item));
                }

                pieces.Add(piece.Id);
                // The last piece takes the original's top constraint back through
                // CopyTopConstraint, which acts only on walls. Lower pieces stop exactly at their
                // band's top level with zero offset.
                if (segment.IsLast)
                {
                    CopyTopConstraint(document, piece, original, segment.Top - segment.Bottom);
                }
                else
                {
                    SetTop(piece, levels[segment.TopKey].Level, 0.0);
                }

                SetBase(piece, levels[segment.BaseKey].Level, segment.BaseOffset);
                double pieceBottom;
                double pieceTop;
                // The piece must land on its band within LevelCalculator.Tolerance at both ends.
                // Example: for a band from 3.0 to 13.0, a measured 3.0 to 13.0 passes, while a top
                // of 12.0 is off by 1.0 and fails unless the tolerance is at least that large. A
                // constraint silently skipped by SetParam shows up here.
                if (!TryGetVerticalExtent(document, piece, out pieceBottom, out pieceTop)
                    || Math.Abs(pieceBottom - segment.Bottom) > LevelCalculator.Tolerance
                    || Math.Abs(pieceTop - segment.Top) > LevelCalculator.Tolerance)
                {
                    throw new InvalidOperationException(StringTable.StoredText131() + (i + 1) + StringTable.StoredText132());
                }
            }

            // Deleting the original should remove only itself and the ids gathered in Allowed;
            // anything else is treated as an unexpected loss.
            ICollection<ElementId> deleted = document.Delete(id);
            List<ElementId> unexpected = (deleted ?? new List<ElementId>())
                .Where(item => item != id && !found.Allowed.Contains(ElementIds.Number(item)))
                .ToList();
            if (unexpected.Count > 0)
            {
                // Offenders leave out the new pieces. The message used depends on whether one of
                // the pieces itself was among the deleted ids.
                offenders = unexpected
                    .Where(item => !pieceIds.Contains(ElementIds.Number(item)))
                    .ToList();
                throw new BlockedException(StringTable.StoredText125(), unexpected.Any(item => pieceIds.Contains(ElementIds.Number(item)))
                    ? StringTable.StoredText133()
                    : StringTable.StoredText126());
            }

            // Tags are rebuilt only after the original is gone and every piece has passed its
            // extent check.
            RestoreTags(document, found.Tags, segments, pieces, report);
            return segments.Count;
        }

        // ------------------------------------------------------------
        // Step 1 — inventory
        // ------------------------------------------------------------

        private static DeleteScanResult ScanDelete(Document document, ElementId id)
        {
            // Every id deleted with the host, apart from the host itself, lands in exactly one
            // bucket, tested in this order: own dependent, dimension, capturable tag, harmful. A
            // tag whose details cannot be captured, and an id that no longer resolves, both count
            // as harmful.
            DeleteScanResult scan = new DeleteScanResult();
            // Rolled back at once: only the list of what a delete would remove is kept.
            ICollection<ElementId> deleted;
            using (SubTransaction subTransaction = new SubTransaction(document))
            {
                subTransaction.Start();
                try
                {
                    deleted = document.Delete(id);
                }
                finally
                {
                    // The rollback sits in finally, so the document is restored even when Delete
                    // throws; that exception still reaches the caller.
                    subTransaction.RollBack();
                }
            }

            // The host's own id is put in Allowed, so comparisons against the real delete can rely
            // on this set alone.
            scan.Allowed.Add(ElementIds.Number(id));
            foreach (ElementId item in deleted ?? new List<ElementId>())
            {
                if (item == id)
                {
                    continue;
                }

                Element element = document.GetElement(item);
                if (IsOwnDependent(element, id))
                {
                    scan.Allowed.Add(ElementIds.Number(item));
                    continue;
                }

                if (element is Dimension)
                {
                    scan.Dimensions.Add(item);
                    continue;
                }

                IndependentTag independentTag = element as IndependentTag;
                TagInfo tag = independentTag != null ? CaptureTag(document, independentTag) : null;
                if (tag != null)
                {
                    scan.Tags.Add(tag);
                }
                else
                {
                    scan.Harmful.Add(item);
                }
            }

            return scan;
        }

        /// <summary>
        /// Records what is needed to recreate a tag later. It returns null, which ScanDelete treats
        /// as harmful, when the owner view is not a View, the head position is null, or any call
        /// throws. The label embeds the owner view's name.
        /// </summary>
        private static TagInfo CaptureTag(Document document, IndependentTag tag)
        {
            try
            {
                View view = document.GetElement(tag.OwnerViewId) as View;
                if (view == null)
                {
                    return null;
                }

                TagInfo info = new TagInfo();
                info.Number = ElementIds.Number(tag.Id);
                info.ViewId = tag.OwnerViewId;
                info.TypeId = tag.GetTypeId();
                info.Orientation = tag.TagOrientation;
                info.Head = tag.TagHeadPosition;
                info.HasLeader = tag.HasLeader;
                info.Label = StringTable.StoredText134() + view.Name + StringTable.StoredText67();
                if (info.Head == null)
                {
                    return null;
                }

                // Reading the end condition can throw; Attached is then assumed, which also means
                // RestoreLeader will not try to restore a free end.
                try
                {
                    info.EndCondition = tag.LeaderEndCondition;
                }
                catch
                {
                    info.EndCondition = LeaderEndCondition.Attached;
                }

                info.FreeEnd = GetFreeLeaderEnd(tag);
                // Only plan views record a cut elevation; for other views PlanView stays false and
                // CutZ stays null.
                ViewPlan plan = view as ViewPlan;
                if (plan != null)
                {
                    info.PlanView = true;
                    info.CutZ = GetCutElevation(document, plan);
                }

                return info;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a point only for a tag that has a leader with a free end and exactly one tagged
        /// reference; every other case, including an exception, gives null.
        /// </summary>
        private static XYZ GetFreeLeaderEnd(IndependentTag tag)
        {
            try
            {
                if (!tag.HasLeader || tag.LeaderEndCondition != LeaderEndCondition.Free)
                {
                    return null;
                }

                IList<Reference> references = tag.GetTaggedReferences();
                if (references == null || references.Count != 1)
                {
                    return null;
                }

                return tag.GetLeaderEnd(references[0]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Measured from the view range's top clip plane. Example: a clip plane on a level at
        /// elevation 10.0 with offset 4.0 gives 14.0. A null result means the level could not be
        /// resolved or a call failed.
        /// </summary>
        private static double? GetCutElevation(Document document, ViewPlan plan)
        {
            try
            {
                PlanViewRange viewRange = plan.GetViewRange();
                ElementId levelId = viewRange.GetLevelId(PlanViewPlane.TopClipPlane);
                // The Current marker means the plane is tied to the view's own level, so GenLevel
                // is used instead of looking up the id.
                Level level = levelId == PlanViewRange.Current ? plan.GenLevel : document.GetElement(levelId) as Level;
                if (level == null)
                {
                    return null;
                }

                return level.Elevation + viewRange.GetOffset(PlanViewPlane.TopClipPlane);
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------------------------------------
        // Step 2 — rebuilds
        // ------------------------------------------------------------

        private static void RestoreLeader(IndependentTag tag, TagInfo info, Reference reference)
        {
            // Acts only on tags that had a free leader end when captured. Free must be assignable
            // on the new tag, and the end point is set only when one was captured. Any failure
            // leaves the tag as it was created.
            try
            {
                if (!info.HasLeader || info.EndCondition != LeaderEndCondition.Free)
                {
                    return;
                }

                if (!tag.CanLeaderEndConditionBeAssigned(LeaderEndCondition.Free))
                {
                    return;
                }

                tag.LeaderEndCondition = LeaderEndCondition.Free;
                if (info.FreeEnd != null)
                {
                    tag.SetLeaderEnd(reference, info.FreeEnd);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decides whether an element deleted with the host is the host's own part. A null element
        /// is not; sketches, sketch planes, sketch lines and elements without a category are.
        /// </summary>
        private static bool IsOwnDependent(Element element, ElementId hostId)
        {
            if (element == null)
            {
                return false;
            }

            try
            {
                if (element is Sketch || element is SketchPlane)
                {
                    return true;
                }

                Category category = element.Category;
                if (category == null)
                {
                    return true;
                }

                if (category.Id == new ElementId(BuiltInCategory.OST_SketchLines))
                {
                    return true;
                }

                // Nested family instances whose owner chain reaches the host belong to it.
                FamilyInstance instance = element as FamilyInstance;
                int depth = 0;
                // The owner chain is walked at most 16 steps, and the walk also ends at an owner
                // that is not a FamilyInstance. The match is made against the host's id at any
                // depth.
                for (; instance != null && instance.SuperComponent != null && depth++ < 16; instance = instance.SuperComponent as FamilyInstance)
                {
                    if (instance.SuperComponent.Id == hostId)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Counts ids per category name in first-seen order and joins the name-and-count pairs with
        /// the table's separators. Example: two ids in category A and one in B give A with 2, then
        /// B with 1. An id whose element or category cannot be read is counted under the fallback
        /// name.
        /// </summary>
        private static string DescribeCategories(Document document, IEnumerable<ElementId> ids)
        {
            List<KeyValuePair<string, int>> counts = new List<KeyValuePair<string, int>>();
            foreach (ElementId id in ids)
            {
                string name;
                try
                {
                    Element element = document.GetElement(id);
                    name = element != null && element.Category != null ? element.Category.Name : StringTable.StoredText137();
                }
                catch
                {
                    name = StringTable.StoredText137();
                }

                int index = counts.FindIndex(pair => pair.Key == name);
                if (index < 0)
                {
                    counts.Add(new KeyValuePair<string, int>(name, 1));
                }
                else
                {
                    counts[index] = new KeyValuePair<string, int>(name, counts[index].Value + 1);
                }
            }

            return string.Join(StringTable.StoredText87(), counts.Select(pair => pair.Key + StringTable.StoredText84() + pair.Value));
        }

        // ------------------------------------------------------------
        // Level constraints
        // ------------------------------------------------------------

        private static ElementId GetBaseLevelId(Element element)
        {
            // Walls keep their base level in the wall base constraint; columns use the family base
            // level parameter.
            if (!(element is Wall))
            {
                return GetElementIdParam(element, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);
            }

            return GetElementIdParam(element, BuiltInParameter.WALL_BASE_CONSTRAINT);
        }

        /// <summary>
        /// Computes absolute bottom and top elevations. For a wall with no top level, the top is
        /// the bottom plus the unconnected height. Example: base level at 0 with offset 1, top
        /// level at 12 with offset -0.5 gives 1 to 11.5. It returns false for other element kinds,
        /// for a column missing either level, or when top is not above bottom.
        /// </summary>
        private static bool TryGetVerticalExtent(Document document, Element element, out double bottom, out double top)
        {
            bottom = top = 0.0;
            if (element is Wall)
            {
                Level baseLevel = document.GetElement(GetElementIdParam(element, BuiltInParameter.WALL_BASE_CONSTRAINT)) as Level;
                if (baseLevel == null)
                {
                    return false;
                }

                // A missing offset parameter reads as 0.0 through GetDoubleParam.
                bottom = baseLevel.Elevation + GetDoubleParam(element, BuiltInParameter.WALL_BASE_OFFSET);
                Level topLevel = document.GetElement(GetElementIdParam(element, BuiltInParameter.WALL_HEIGHT_TYPE)) as Level;
                top = topLevel != null
                    ? topLevel.Elevation + GetDoubleParam(element, BuiltInParameter.WALL_TOP_OFFSET)
                    : bottom + GetDoubleParam(element, BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                return top > bottom;
            }

            if (IsColumn(element))
            {
                Level baseLevel = document.GetElement(GetElementIdParam(element, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)) as Level;
                Level topLevel = document.GetElement(GetElementIdParam(element, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)) as Level;
                if (baseLevel == null || topLevel == null)
                {
                    return false;
                }

                bottom = baseLevel.Elevation + GetDoubleParam(element, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                top = topLevel.Elevation + GetDoubleParam(element, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
                return top > bottom;
            }

            return false;
        }

        /// <summary>
        /// Sets the base level and then the offset. Parameters that are missing or read-only are
        /// skipped without error, so a failure only shows up in SplitElement's extent check.
        /// </summary>
        private static void SetBase(Element element, Level level, double offset)
        {
            if (element is Wall)
            {
                SetParam(element, BuiltInParameter.WALL_BASE_CONSTRAINT, level.Id);
                SetParam(element, BuiltInParameter.WALL_BASE_OFFSET, offset);
                return;
            }

            SetParam(element, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, level.Id);
            SetParam(element, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, offset);
        }

        private static void SetTop(Element element, Level level, double offset)
        {
            if (element is Wall)
            {
                SetParam(element, BuiltInParameter.WALL_HEIGHT_TYPE, level.Id);
                SetParam(element, BuiltInParameter.WALL_TOP_OFFSET, offset);
                return;
            }

            SetParam(element, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, level.Id);
            SetParam(element, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, offset);
        }

        /// <summary>
        /// Gives the last wall piece the original's top: the same top level and offset when the
        /// original had one, otherwise no top constraint and an unconnected height equal to the
        /// band's height. For columns it does nothing.
        /// </summary>
        private static void CopyTopConstraint(Document document, Element piece, Element original, double height)
        {
            if (!(piece is Wall))
            {
                return;
            }

            Level topLevel = document.GetElement(GetElementIdParam(original, BuiltInParameter.WALL_HEIGHT_TYPE)) as Level;
            if (topLevel != null)
            {
                SetTop(piece, topLevel, GetDoubleParam(original, BuiltInParameter.WALL_TOP_OFFSET));
                return;
            }

            SetParam(piece, BuiltInParameter.WALL_HEIGHT_TYPE, ElementId.InvalidElementId);
            SetParam(piece, BuiltInParameter.WALL_USER_HEIGHT_PARAM, height);
        }

        /// <summary>
        /// A missing parameter yields the invalid id rather than null.
        /// </summary>
        private static ElementId GetElementIdParam(Element element, BuiltInParameter parameterId)
        {
            Parameter parameter = element.get_Parameter(parameterId);
            if (parameter == null)
            {
                return ElementId.InvalidElementId;
            }

            return parameter.AsElementId();
        }

        /// <summary>
        /// A missing parameter yields 0.0; values are in Revit's internal units.
        /// </summary>
        private static double GetDoubleParam(Element element, BuiltInParameter parameterId)
        {
            Parameter parameter = element.get_Parameter(parameterId);
            if (parameter == null)
            {
                return 0.0;
            }

            return parameter.AsDouble();
        }

        /// <summary>
        /// Writes only when the parameter exists and is writable; otherwise the call does nothing
        /// and reports nothing.
        /// </summary>
        private static void SetParam(Element element, BuiltInParameter parameterId, ElementId value)
        {
            Parameter parameter = element.get_Parameter(parameterId);
            if (parameter != null && !parameter.IsReadOnly)
            {
                parameter.Set(value);
            }
        }

        private static void SetParam(Element element, BuiltInParameter parameterId, double value)
        {
            Parameter parameter = element.get_Parameter(parameterId);
            if (parameter != null && !parameter.IsReadOnly)
            {
                parameter.Set(value);
            }
        }

        // ------------------------------------------------------------
        // Human-readable element label
        // ------------------------------------------------------------

        public static string DescribeElement(Element element)
        {
            // Builds the label from the category name, or a fallback when there is none, the
            // element's name and its id text. Any exception gives a fixed fallback label.
            try
            {
                string categoryName = element.Category != null ? element.Category.Name : StringTable.StoredText138();

                return categoryName + StringTable.StoredText139() + (element.Name ?? string.Empty) + StringTable.StoredText140() + ElementIds.Text(element.Id);
            }
            catch
            {
                return StringTable.StoredText141();
            }
        }

        /// <summary>
        /// Signals a refused split. Reason holds the short reason text and Message the detail.
        /// </summary>
        private sealed class BlockedException : Exception
        {
            public BlockedException(string reason, string message)
                : base(message)
            {
                this.Reason = reason;
            }

            public string Reason { get; }
        }

        /// <summary>
        /// Pairs a Level with the LevelInfo built for it, whose index is this entry's position in
        /// the level list.
        /// </summary>
        private sealed class LevelEntry
        {
            public Level Level;

            public LevelInfo Plan;
        }

        /// <summary>
        /// Collects, per split, the dimensions lost and the tag problems, and merges them into a
        /// PieceReport. SplitElement fills Dimensions only when the loss of dimensions was allowed.
        /// </summary>
        private sealed class TagLossReport
        {
            public readonly List<string> TagProblems = new List<string>();

            public List<ElementId> Dimensions = new List<ElementId>();

            public int TagsRestored;

            /// <summary>
            /// Adds this split's counts to the report's totals. It writes one note listing the lost
            /// dimension ids, if any, and one note per tag problem, each starting with the given
            /// prefix.
            /// </summary>
            public void AppendNotes(PieceReport report, string prefix)
            {
                report.TagsRestored += TagsRestored;
                report.TagsLost += TagProblems.Count;
                report.DimensionsLost += Dimensions.Count;
                if (Dimensions.Count > 0)
                {
                    report.Notes.Add(prefix + StringTable.StoredText148() + Dimensions.Count + StringTable.StoredText149()
                        + string.Join(StringTable.StoredText87(), Dimensions.Select(ElementIds.Text)) + StringTable.StoredText60());
                }

                foreach (string tagProblem in TagProblems)
                {
                    report.Notes.Add(prefix + StringTable.StoredText150() + tagProblem + StringTable.StoredText60());
                }
            }
        }

        private sealed class TagInfo
        {
            /// <summary>
            /// Id value of the captured tag, added to Allowed so the tag's deletion is expected.
            /// </summary>
            public long Number;

            public ElementId ViewId;

            public ElementId TypeId;

            public TagOrientation Orientation;

            /// <summary>
            /// Tag head position when captured; a tag without one is never captured.
            /// </summary>
            public XYZ Head;

            public bool HasLeader;

            public LeaderEndCondition EndCondition;

            public XYZ FreeEnd;

            public bool PlanView;

            /// <summary>
            /// Absolute elevation of the plan view's top clip plane; null for non-plan views or
            /// when it could not be resolved.
            /// </summary>
            public double? CutZ;

            public string Label;
        }

        private sealed class DeleteScanResult
        {
            /// <summary>
            /// Holds ids as long values from ElementIds, so deleted ids are compared by
            /// value.
            /// </summary>
            public readonly HashSet<long> Allowed = new HashSet<long>();

            /// <summary>
            /// Tags deleted with the host whose details were captured for recreation.
            /// </summary>
            public readonly List<TagInfo> Tags = new List<TagInfo>();

            /// <summary>
            /// Dimensions deleted with the host; these block the split unless their loss is
            /// allowed.
            /// </summary>
            public readonly List<ElementId> Dimensions = new List<ElementId>();

            /// <summary>
            /// Other deleted elements; any entry here blocks the split.
            /// </summary>
            public readonly List<ElementId> Harmful = new List<ElementId>();
        }
    }
}
