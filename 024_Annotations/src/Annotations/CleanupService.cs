/*
 * Turns duplicate-check issues into a Revit deletion plan and then carries it out.
 * ElementInspector reduces each element to text keys (type, location, phases, design option,
 * spatial data, owner view) and a geometric signature, and counts the dependents and connections
 * it has. CleanupService.BuildPlan reloads each issue's live elements and describes them as
 * candidates. It lets RemovalPlanner choose which to delete and filters those ids through
 * ElementNameLookup, producing one CleanupJob per issue. ExecutePlan must run after BuildPlan: it
 * runs the jobs in one transaction group and updates and returns the plan's own Outcome object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Localization;

namespace Annotations
{
    public static class ElementInspector
    {
        /// <summary>
        /// One millimetre in Revit internal length units (feet), about 0.00328; coordinates,
        /// elevations and MEP sizes are formatted against this step.
        /// </summary>
        public static readonly double Tolerance = UnitUtils.ConvertToInternalUnits(1, UnitTypeId.Millimeters);
        /// <summary>
        /// Passed to the formatter instead of Tolerance for unit vectors and rotation angles, which
        /// are not lengths.
        /// </summary>
        private const double Direction = 0.001;

        /// <summary>
        /// Returns null, with q left as None, when the element is null or has no readable point,
        /// curve or bounding box. Otherwise q reports which of the three gave the location key, and
        /// all the other keys are folded into one label.
        /// </summary>
        public static string BuildIdentity(Element p, out AnnotationShapes q)
        {
            q = AnnotationShapes.None;
            if (p == null) return null;
            string r = GetLocationKey(p, out q);
            if (r == null) return null;
            return MessageFormatter.BuildLabel(GetTypeKey(p), r, GetPhaseKey(p, true), GetPhaseKey(p, false), GetDesignOptionKey(p), GetSpatialKey(p), GetOwnerViewKey(p));
        }

        /// <summary>
        /// Gives the owner view id as invariant-culture text for view-specific elements, so the
        /// same element yields the same key under any locale; any failure yields null.
        /// </summary>
        private static string GetOwnerViewKey(Element p)
        {
            try
            {
                if (!p.ViewSpecific) return null;
                ElementId q = p.OwnerViewId;
                return q == null || q == ElementId.InvalidElementId ? null : ElementIds.ToValue(q).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        /// <summary>
        /// Dependents counts the element's model or annotation dependents, leaving out members of
        /// its own group. Holds adds the ones HoldsDependent accepts to the connected connectors.
        /// Example: three counted dependents, one of them a curtain panel, plus two connected
        /// connectors gives Dependents 3 and Holds 2 + 2 = 4.
        /// </summary>
        public static ElementCandidate Describe(Document p, Element q)
        {
            ElementCandidate r = new ElementCandidate { Id = ElementIds.ToValue(q.Id) };
            AnnotationShapes s;
            r.Key = BuildIdentity(q, out s);
            r.Signature = GetSignature(q);
            r.Blocker = GetBlocker(q);
            r.InGroup = GetGroupChain(p, q).Count > 0;
            // Pinned stays at its default if the property cannot be read.
            try { r.Pinned = q.Pinned; } catch { }
            foreach (Element u in EnumerateDependents(p, q))
            {
                if (!IsCountedDependent(u) || IsGroupMember(p, q, u)) continue;
                r.Dependents++;
                if (HoldsDependent(q, u)) r.Holds++;
            }
            r.Holds += CountConnections(q);
            return r;
        }

        /// <summary>
        /// Keeps the dependents that CountDependents leaves out, that is, those not counted or
        /// inside the group element itself. BuildPlan stores these ids in a job's Hidden set.
        /// </summary>
        public static List<ElementId> GetDependentIds(Document p, Element q)
        {
            return EnumerateDependents(p, q).Where(p2 => !IsCountedDependent(p2) || IsGroupMember(p, q, p2)).Select(p2 => p2.Id).ToList();
        }

        public static int CountDependents(Document p, Element q)
        {
            return EnumerateDependents(p, q).Count(p2 => IsCountedDependent(p2) && !IsGroupMember(p, q, p2));
        }

        /// <summary>
        /// Walks from the element up through its enclosing groups, innermost first. An element in
        /// group 10 that sits in group 20 gives [10, 20]. The walk stops at 16 levels, on a
        /// repeated id, or when a group id cannot be read or resolved.
        /// </summary>
        public static List<long> GetGroupChain(Document p, Element q)
        {
            List<long> r = new List<long>();
            Element s = q;
            for (int t = 0; s != null && t < 16; t++)
            {
                ElementId u;
                try { u = s.GroupId; }
                catch { break; }
                if (u == null || u == ElementId.InvalidElementId) break;
                long v = ElementIds.ToValue(u);
                if (r.Contains(v)) break; // cycle guard
                r.Add(v);
                try { s = p.GetElement(u); }
                catch { break; }
            }
            return r;
        }

        /// <summary>
        /// An element with a valid group id always gets the grouping label. Otherwise it gets the
        /// nested-family or stacked-wall label, or null.
        /// </summary>
        public static string GetGroupingLabel(Element p)
        {
            try
            {
                ElementId q = p.GroupId;
                if (q != null && q != ElementId.InvalidElementId) return StringTable.GetString97();
            }
            catch { }
            return GetNestedBlocker(p);
        }

        /// <summary>
        /// True only when q is a Group and r lies anywhere in its nesting chain, not just directly
        /// inside it.
        /// </summary>
        private static bool IsGroupMember(Document p, Element q, Element r)
        {
            if (!(q is Group)) return false;
            return GetGroupChain(p, r).Contains(ElementIds.ToValue(q.Id));
        }

        /// <summary>
        /// Tries LocationPoint, then LocationCurve, then the bounding box, and each kind gets its
        /// own prefix. A point or curve location that cannot be read returns null rather than
        /// falling back to the box.
        /// </summary>
        private static string GetLocationKey(Element p, out AnnotationShapes q)
        {
            q = AnnotationShapes.None;
            Location r;
            try { r = p.Location; }
            catch { return null; }
            LocationPoint s = r as LocationPoint;
            if (s != null)
            {
                XYZ w;
                try { w = s.Point; }
                catch { return null; }
                if (w == null) return null;
                q = AnnotationShapes.Point;
                return StringTable.GetString98() + FormatPoint(w);
            }
            LocationCurve t = r as LocationCurve;
            if (t != null)
            {
                Curve x;
                try { x = t.Curve; }
                catch { return null; }
                if (x == null) return null;
                try
                {
                    // Both end points are used, so the same curve drawn in the opposite direction
                    // yields a different key.
                    XYZ y = x.GetEndPoint(0);
                    XYZ z = x.GetEndPoint(1);
                    q = AnnotationShapes.Line;
                    return StringTable.GetString99() + FormatPoint(y) + FormatPoint(z);
                }
                catch { return null; }
            }
            string u = GetBoxKey(p);
            if (u == null) return null;
            q = AnnotationShapes.Box;
            return StringTable.GetString100() + u;
        }

        /// <summary>
        /// Uses the element's type id when it has one; otherwise falls back to the category name,
        /// or a fixed placeholder when there is no category.
        /// </summary>
        public static string GetTypeKey(Element p)
        {
            ElementId q = p.GetTypeId();
            if (q != null && q != ElementId.InvalidElementId) return StringTable.GetString102() + ElementIds.ToText(q);
            return StringTable.GetString99() + (p.Category is not null ? p.Category.Name : StringTable.GetString101());
        }

        /// <summary>
        /// q selects the created phase when true and the demolished phase when false. Elements
        /// without phases, and any failure, give an empty string.
        /// </summary>
        private static string GetPhaseKey(Element p, bool q)
        {
            try
            {
                if (!p.HasPhases()) return string.Empty;
                ElementId r = q ? p.CreatedPhaseId : p.DemolishedPhaseId;
                return r != null && r != ElementId.InvalidElementId ? ElementIds.ToText(r) : string.Empty;
            }
            catch { return string.Empty; }
        }

        private static string GetDesignOptionKey(Element p)
        {
            try
            {
                DesignOption q = p.DesignOption;
                return q != null ? ElementIds.ToText(q.Id) : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns null for anything that is not a SpatialElement. Otherwise it joins up to two
        /// parts, which may be none.
        /// </summary>
        private static string GetSpatialKey(Element p)
        {
            if (!(p is SpatialElement)) return null;
            List<string> q = new List<string>();
            try
            {
                // A built-in parameter given by its numeric value; its element id is added only
                // when valid.
                Parameter r = p.get_Parameter((BuiltInParameter)(-1012112));
                ElementId s = r != null ? r.AsElementId() : null;
                if (s != null && s != ElementId.InvalidElementId) q.Add(StringTable.GetString103() + ElementIds.ToText(s));
            }
            catch { }
            try
            {
                Area t = p as Area;
                if (t != null && t.AreaScheme != null) q.Add(StringTable.GetString104() + ElementIds.ToText(t.AreaScheme.Id));
            }
            catch { }
            return String.Join(StringTable.GetString59(), q);
        }

        /// <summary>
        /// Builds a looser comparison string than the identity. Curve-based elements contribute
        /// only their bounding-box Z range, plus the curve class name and its midpoint. Other
        /// elements contribute the full box, then either family-instance orientation, mirroring and
        /// host, or point rotation. Each part is tried on its own, so one unreadable property only
        /// drops that part.
        /// </summary>
        private static string GetSignature(Element p)
        {
            List<string> q = new List<string>();
            LocationCurve r = null;
            try { r = p.Location as LocationCurve; }
            catch { }
            BoundingBoxXYZ s = null;
            try { s = p.get_BoundingBox(null); }
            catch { }
            bool t = s != null && s.Min != null && s.Max != null;
            if (r == null) q.Add(StringTable.GetString100() + (t ? FormatPoint(s.Min) + FormatPoint(s.Max) : StringTable.GetString101()));
            else q.Add(StringTable.GetString105() + (t ? MessageFormatter.FormatRounded(s.Min.Z, Tolerance) + StringTable.GetString106() + MessageFormatter.FormatRounded(s.Max.Z, Tolerance) : StringTable.GetString101()));
            FamilyInstance u = p as FamilyInstance;
            if (u != null)
            {
                try { q.Add(StringTable.GetString107() + FormatDirection(u.FacingOrientation, Direction)); }
                catch { }
                try { q.Add(StringTable.GetString108() + FormatDirection(u.HandOrientation, Direction)); }
                catch { }
                try { q.Add(StringTable.GetString109() + (u.Mirrored ? "1" : "0")); }
                catch { }
                try { q.Add(StringTable.GetString110() + (u.Host != null ? ElementIds.ToText(u.Host.Id) : StringTable.GetString101())); }
                catch { }
            }
            else if (r == null)
            {
                try
                {
                    LocationPoint y = p.Location as LocationPoint;
                    if (y != null) q.Add(StringTable.GetString111() + MessageFormatter.FormatRounded(y.Rotation, Direction));
                }
                catch { }
            }
            if (r != null)
            {
                try
                {
                    Curve z = r.Curve;
                    // Evaluate with parameter 0.5 and normalized = true gives the curve's
                    // midpoint.
                    if (z != null) q.Add(StringTable.GetString112() + z.GetType().Name + FormatPoint(z.Evaluate(0.5, true)));
                }
                catch { }
            }
            Wall v = p as Wall;
            if (v != null)
            {
                try { q.Add(StringTable.GetString113() + (v.Flipped ? "1" : "0")); }
                catch { }
                try
                {
                    // Another built-in parameter referenced by numeric value, stored as its
                    // integer.
                    Parameter aa = v.get_Parameter((BuiltInParameter)(-1001122));
                    if (aa != null) q.Add(StringTable.GetString114() + aa.AsInteger().ToString());
                }
                catch { }
            }
            MEPCurve w = p as MEPCurve;
            if (w != null)
            {
                // Diameter, width and height are each attempted separately, because a given MEP
                // curve may expose only some of them without throwing.
                try { q.Add(StringTable.GetString115() + MessageFormatter.FormatRounded(w.Diameter, Tolerance)); }
                catch { }
                try { q.Add(StringTable.GetString116() + MessageFormatter.FormatRounded(w.Width, Tolerance)); }
                catch { }
                try { q.Add(StringTable.GetString117() + MessageFormatter.FormatRounded(w.Height, Tolerance)); }
                catch { }
            }
            return String.Join(StringTable.GetString23(), q);
        }

        /// <summary>
        /// Spatial elements are blocked even when they are not nested.
        /// </summary>
        private static string GetBlocker(Element p)
        {
            string q = GetNestedBlocker(p);
            if (q != null) return q;
            if (p is SpatialElement) return StringTable.GetString118();
            return null;
        }

        /// <summary>
        /// Flags family instances nested in another family (SuperComponent set) and members of
        /// stacked walls; null means neither applies.
        /// </summary>
        private static string GetNestedBlocker(Element p)
        {
            try {
                FamilyInstance q = p as FamilyInstance;
                if (q != null && q.SuperComponent != null) return StringTable.GetString119();
            } catch {}
            try {
                Wall s = p as Wall;
                if (s != null && s.IsStackedWallMember) return StringTable.GetString120();
            } catch {}
            return null;
        }

        /// <summary>
        /// Lazy sequence: GetDependentElements is called with no filter, the element's own id is
        /// skipped, and ids that fail to resolve or resolve to null are dropped. A failing call
        /// yields nothing.
        /// </summary>
        private static IEnumerable<Element> EnumerateDependents(Document p, Element q)
        {
            ICollection<ElementId> element;
            try { element = q.GetDependentElements(null); }
            catch (Exception) { yield break; }
            if (element == null) yield break;
            foreach (ElementId id in element)
            {
                if (id == null || id == q.Id) continue;
                Element element2;
                try { element2 = p.GetElement(id); }
                catch { continue; }
                if (element2 != null) yield return element2;
            }
        }

        /// <summary>
        /// Excludes sketches, sketch planes, elements without a category, one category identified
        /// by its numeric id, and any category that is neither Model nor Annotation.
        /// </summary>
        private static bool IsCountedDependent(Element p)
        {
            if (p is Sketch || p is SketchPlane) return false;
            Category category;
            try { category = p.Category; }
            catch (Exception) { return false; }
            if (category == null) return false;
            if (ElementIds.ToValue(category.Id) == -2000045L) return false;
            return category.CategoryType == CategoryType.Model || category.CategoryType == CategoryType.Annotation;
        }

        /// <summary>
        /// A dependent whose category cannot be read counts as held. Curtain panels, mullions, grid
        /// lines, insulation or lining and stacked-wall members never count.
        /// </summary>
        private static bool HoldsDependent(Element p, Element q)
        {
            Category category;
            try { category = q.Category; }
            catch (Exception) { return true; }
            if (category == null || category.CategoryType != CategoryType.Model) return false;
            if (q is Panel || q is Mullion || q is CurtainGridLine) return false;
            if (q is InsulationLiningBase) return false;
            try
            {
                Wall wall = q as Wall;
                if (wall != null && wall.IsStackedWallMember) return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Reads the connector manager from an MEP curve or from a family instance's MEP model and
        /// counts the connectors reporting IsConnected. Any failure before iteration gives 0, and a
        /// connector that throws is skipped.
        /// </summary>
        private static int CountConnections(Element p)
        {
            ConnectorManager q = null;
            try
            {
                MEPCurve r = p as MEPCurve;
                if (r != null) q = r.ConnectorManager;
                else
                {
                    FamilyInstance s = p as FamilyInstance;
                    if (s != null && s.MEPModel != null) q = s.MEPModel.ConnectorManager;
                }
            }
            catch { return 0; }
            if (q == null) return 0;
            int t = 0;
            try
            {
                foreach (Connector u in q.Connectors)
                {
                    try { if (u.IsConnected) t++; }
                    catch { }
                }
            }
            catch { }
            return t;
        }

        /// <summary>
        /// Null when the element has no model bounding box, which makes GetLocationKey and
        /// BuildIdentity return null too.
        /// </summary>
        private static string GetBoxKey(Element p)
        {
            BoundingBoxXYZ q;
            try { q = p.get_BoundingBox(null); }
            catch { return null; }
            if (q == null || q.Min == null || q.Max == null) return null;
            return FormatPoint(q.Min) + FormatPoint(q.Max);
        }

        private static string FormatPoint(XYZ p)
        {
            return MessageFormatter.FormatSize(p.X, p.Y, p.Z, Tolerance);
        }

        private static string FormatDirection(XYZ p, double q)
        {
            return MessageFormatter.FormatSize(p.X, p.Y, p.Z, q);
        }
    }

    /// <summary>
    /// Built by BuildPlan and consumed by ExecutePlan. Outcome is filled during planning and then
    /// returned and updated during execution.
    /// </summary>
    public sealed class CleanupPlan
    {
        internal readonly List<CleanupJob> Jobs = new List<CleanupJob>();

        public readonly RunSummary Outcome = new RunSummary();

        /// <summary>
        /// Sum of the Dependents counts of every candidate scheduled for deletion.
        /// </summary>
        public int Related;

        /// <summary>
        /// Total ids across all jobs; two jobs deleting 2 and 3 elements give 5.
        /// </summary>
        public int Copies
        {
            get { return Jobs.Sum(p => p.Delete.Count); }
        }
    }

    internal sealed class CleanupJob
    {
        public string Title;

        public List<ElementId> Delete = new List<ElementId>();

        /// <summary>
        /// Values of dependent ids of the elements in Delete, gathered through GetDependentIds.
        /// </summary>
        public HashSet<long> Hidden = new HashSet<long>();
    }

    public static partial class CleanupService
    {
        /// <summary>
        /// Each usable issue yields at most one job. Issues are skipped when null, when nothing is
        /// removable, or when they hold fewer than two ids.
        /// </summary>
        public static CleanupPlan BuildPlan(Document p, IEnumerable<CheckIssue> q)
        {
            CleanupPlan r = new CleanupPlan();
            if (p == null || q == null) return r;
            ElementNameLookup z = new ElementNameLookup(p);
            foreach (CheckIssue s in q)
            {
                if (s == null || s.RemovableCount <= 0 || s.Ids.Count < 2) continue;
                // Read back only the ones that still exist.
                Dictionary<long, Element> dictionary = new Dictionary<long, Element>();
                foreach (ElementId id in s.Ids)
                {
                    Element element = GetLiveElement(p, id);
                    // Keyed by the id's long value, so a repeated id collapses to one entry, and
                    // ids that no longer resolve drop out.
                    if (element != null) dictionary[ElementIds.ToValue(id)] = element;
                }
                List<ElementCandidate> x = dictionary.Values.Select(p2 => ElementInspector.Describe(p, p2)).ToList();
                RemovalPlan y = RemovalPlanner.BuildPlan(s.Shape, s.Key, x);
                r.Outcome.Moved += y.Moved.Count;
                // An issue the planner marks for manual handling is only counted; none of its
                // spared or deleted elements are processed.
                if (y.ManualReason != null) {r.Outcome.Manual++; continue;}
                foreach (KeyValuePair<long, string> v in y.Spared)
                {
                    // Spared entries whose reason equals that particular string are tallied as
                    // Grouped; every other reason counts as Spared.
                    if (v.Value == StringTable.GetString121()) r.Outcome.Grouped++; else r.Outcome.Spared++;
                }
                // The planner returns long ids, which are mapped back through the dictionary to
                // the live elements' ElementIds.
                List<ElementId> t = y.Delete.Select(p2 => dictionary[p2].Id).ToList();
                List<KeyValuePair<ElementId, string>> u = null;
                // Ids the lookup rejects come back in u with a reason and are recorded in Busy; t
                // keeps only the ids still eligible.
                t = z.FilterDeletable(t, ref u);
                foreach (KeyValuePair<ElementId, string> w in u) r.Outcome.Busy.Add(new KeyValuePair<long, string>(ElementIds.ToValue(w.Key), w.Value));
                if (t.Count == 0) continue;
                CleanupJob job = new CleanupJob { Title = s.Title, Delete = t };
                foreach (ElementId deleteId in t)
                {
                    Element z2 = dictionary[ElementIds.ToValue(deleteId)];
                    // Looks up the candidate built above by matching its numeric Id to the id
                    // being deleted.
                    r.Related += x.First(p2 => p2.Id == ElementIds.ToValue(deleteId)).Dependents;
                    foreach (ElementId r2 in ElementInspector.GetDependentIds(p, z2)) job.Hidden.Add(ElementIds.ToValue(r2));
                }
                r.Jobs.Add(job);
            }
            return r;
        }

        /// <summary>
        /// A null plan gives a fresh empty summary. A missing document or an empty job list returns
        /// the planning Outcome without opening a transaction group.
        /// </summary>
        public static RunSummary ExecutePlan(Document p, CleanupPlan q)
        {
            if (q == null) return new RunSummary();
            RunSummary r = q.Outcome;
            if (p == null || q.Jobs.Count == 0) return r;
            using (TransactionGroup u = TransactionGroups.Start(p, StringTable.GetString122()))
            {
                foreach (CleanupJob v in q.Jobs) ExecuteJob(p, v, r);
                // The group is kept only if the jobs recorded at least one deletion; otherwise
                // every change made by the jobs is rolled back together.
                if (r.Deleted > 0) u.Assimilate();
                else u.RollBack();
            }
            return r;
        }

        /// <summary>
        /// Returns null for missing ids, for elements that are no longer valid objects, and for
        /// lookups that throw.
        /// </summary>
        private static Element GetLiveElement(Document p, ElementId q)
        {
            try
            {
                Element r = p.GetElement(q);
                return r != null && r.IsValidObject ? r : null;
            }
            catch { return null; }
        }
    }

    public sealed class CleanupSummary
    {
        internal readonly List<CleanupJob> Jobs = new List<CleanupJob>();

        public readonly UnjoinResult Outcome = new UnjoinResult();

        public int Related;

        public int Count
        {
            // Counts jobs, not the element ids they hold.
            get { return Jobs.Count; }
        }
    }
}
