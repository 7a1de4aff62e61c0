/*
 * Gathers straight dimensions from the Revit selection, keeps those owned by the active view that
 * pass an eligibility check, and can rebuild parallel dimensions as one chained dimension.
 * GetSelectedDimensions and FilterDimensionsForView produce the working list, and
 * FilterDimensionsForView writes rejected items as text notes into a caller's list. GroupCollinear
 * buckets DimensionLine wrappers using AreCollinear. MergeIntoChain snapshots labels and text
 * positions through DimensionAligner, creates the new dimension, deletes the originals and then
 * hands the snapshot to DimensionAligner.ApplyEntries. Small nested holder classes carry the
 * document, direction and tolerance into the LINQ delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Resources;

namespace App.GridDimensioning
{
    /// <summary>
    /// Dimension selection helpers for the label editing tools.
    /// </summary>
    public static class AlignmentService
    {
        private const double MmToFeet = 0.0032808398950131233;

        /// <summary>
        /// Collect dimension elements from the current selection.
        /// </summary>
        public static List<Dimension> GetSelectedDimensions(UIDocument s)
        {
            // The caller always gets a list, which is empty when there is no UIDocument or no
            // document.
            List<Dimension> t = new List<Dimension>();
            if (s == null || s.Document == null)
            {
                return t;
            }
            var u = s.Document;
            // Any exception while reading the selection is swallowed, so the caller gets whatever
            // was collected before the failure, possibly nothing.
            try
            {
                ICollection<ElementId> v = s.Selection.GetElementIds();
                foreach (var w in v)
                {
                    var x = u.GetElement(w) as Dimension;
                    // SpotDimension derives from Dimension in the Revit API, so the cast alone
                    // would let spot dimensions through; they are skipped here.
                    if (x == null || x is SpotDimension)
                    {
                        continue;
                    }
                    t.Add(x);
                }
            }
            catch
            {
            }
            return t;
        }

        /// <summary>
        /// Keep only valid dimensions owned by the active view that can be chained.
        /// Dimensions owned by other views or rejected by the check are reported back as notes.
        /// </summary>
        public static List<Dimension> FilterDimensionsForView(Document s, View t, IEnumerable<Dimension> u, List<string> v)
        {
            // A null document, view or input returns an empty list; v is only written when there
            // is something to report.
            List<Dimension> w = new List<Dimension>();
            if (s == null || t == null || u == null)
            {
                return w;
            }
            // x gathers keys of dimensions owned by other views, and y gathers those owned by the
            // active view, which then go on to the eligibility check.
            List<string> x = new List<string>();
            List<Dimension> y = new List<Dimension>();
            foreach (var z in u)
            {
                if (!AlignmentService.IsValidElement(z))
                {
                    continue;
                }
                ElementId aa;
                // If OwnerViewId throws, the invalid id cannot equal the id of an existing view,
                // so the dimension is reported as off-view rather than kept.
                try
                {
                    aa = z.OwnerViewId;
                }
                catch
                {
                    aa = ElementId.InvalidElementId;
                }
                if (aa == t.Id)
                {
                    y.Add(z);
                }
                else
                {
                    x.Add(DimensionAligner.GetDimensionKey(z));
                }
            }
            // All off-view dimensions are reported together in one joined note, not one note each.
            if (x.Count > 0)
            {
                v.Add(StringTable.GetString256() + string.Join(StringTable.GetString110(), x) + StringTable.GetString69());
            }
            // Eligibility is only checked for dimensions that passed the view test; a null reason
            // means the dimension is kept.
            var ab = new global::B.DimensionEligibility(s);
            foreach (var ac in y)
            {
                string ad = ab.GetRejectionReason(ac);
                if (ad != null)
                {
                    v.Add(DimensionAligner.GetDimensionKey(ac) + StringTable.GetString257() + ad + StringTable.GetString69());
                }
                else
                {
                    w.Add(ac);
                }
            }
            return w;
        }

        /// <summary>
        /// Validates whether an element is a valid Revit element.
        /// </summary>
        public static bool IsValidElement(Element s)
        {
            // Reading IsValidObject is wrapped so that any exception counts as invalid instead of
            // reaching the caller.
            try
            {
                return s != null && s.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        // Rebuild the supplied parallel dimensions as one chain. Remaining original
        // dimensions are removed last, so a failed creation cannot delete the user’s
        // original set.
        private static bool MergeIntoChain(Document s, View t, IList<AlignmentService.DimensionLine> u, List<string> v)
        {
            // The context object carries the document and the chain direction into the delegates
            // used below.
            var reference = new AlignmentContext();
            reference.doc = s;
            ReferenceArray w = new ReferenceArray();
            // References are deduplicated by stable representation, so a reference shared by
            // neighbouring dimensions appears once in the chain. For example, A(g1,g2) and
            // B(g2,g3) give g1,g2,g3. References that fail to convert are dropped.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var x in u)
            {
                ReferenceArray y;
                try
                {
                    y = x.Dimension.References;
                }
                catch
                {
                    continue;
                }
                if (y == null)
                {
                    continue;
                }
                foreach (Reference z in y)
                {
                    if (z == null)
                    {
                        continue;
                    }
                    string key;
                    try
                    {
                        key = z.ConvertToStableRepresentation(reference.doc);
                    }
                    catch
                    {
                        continue;
                    }
                    if (seen.Add(key))
                    {
                        w.Append(z);
                    }
                }
            }
            // Fewer than two unique references cannot define a dimension, so this returns before
            // anything is created or deleted.
            if (w.Size < 2)
            {
                return false;
            }
            // The chain axis is taken from the first line only.
            reference.direction = u[0].Direction;
            // The snapshot must be built before the deletion further down, because BuildEntries
            // reads labels and text positions from the original dimensions.
            List<DimensionAligner.AlignmentEntry> snapshot = System.Linq.Enumerable.ToList(System.Linq.Enumerable.SelectMany(u, new Func<AlignmentService.DimensionLine, IEnumerable<DimensionAligner.AlignmentEntry>>(reference.GetEntries)));
            List<XYZ> endpoints = System.Linq.Enumerable.ToList(System.Linq.Enumerable.SelectMany(u, EndpointSelectors.EndpointsSelector ?? (EndpointSelectors.EndpointsSelector = new Func<AlignmentService.DimensionLine, IEnumerable<XYZ>>(EndpointSelectors.Instance.GetEndpoints))));
            // The span is the smallest and largest projection of all end points onto the axis.
            // With axis (1,0,0) and end points at x = 2, 5, 4 and 9, aa = 2 and ab = 9.
            double aa = System.Linq.Enumerable.Min(endpoints, new Func<XYZ, double>(reference.ProjectOntoDirection));
            double ab = System.Linq.Enumerable.Max(endpoints, new Func<XYZ, double>(reference.ProjectOntoDirection2));
            XYZ ac = u[0].Start;
            // The first line's start is slid along the axis until its projection equals aa or ab,
            // which keeps its perpendicular offset. With ac = (3,1,0), aa = 2 and ab = 9, ad =
            // (2,1,0) and ae = (9,1,0).
            XYZ ad = ac + reference.direction * (aa - ac.DotProduct(reference.direction));
            XYZ ae = ac + reference.direction * (ab - ac.DotProduct(reference.direction));
            // A zero-length span cannot form a bound line, so the merge is abandoned before
            // creation.
            if (ad.DistanceTo(ae) < 1E-06)
            {
                return false;
            }
            // The first dimension's type is reused when it has one; otherwise the overload without
            // a type is used.
            DimensionType af = u[0].Dimension.DimensionType;
            Dimension ag = af != null
                ? reference.doc.Create.NewDimension(t, Line.CreateBound(ad, ae), w, af)
                : reference.doc.Create.NewDimension(t, Line.CreateBound(ad, ae), w);
            if (ag == null)
            {
                return false;
            }
            // The originals are deleted only after the new dimension exists.
            List<ElementId> ids = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(u, EndpointSelectors.IdSelector ?? (EndpointSelectors.IdSelector = new Func<AlignmentService.DimensionLine, ElementId>(EndpointSelectors.Instance.GetId))));
            reference.doc.Delete(ids);
            // If any original id still resolves after Delete, an exception is thrown and labels
            // are not reapplied.
            if (System.Linq.Enumerable.Any(ids, new Func<ElementId, bool>(reference.ElementExists)))
            {
                throw new InvalidOperationException(StringTable.GetString261());
            }
            // Saved labels and positions are written onto the new chain by matching reference
            // keys; anything that cannot be placed becomes a note in v.
            DimensionAligner.ApplyEntries(reference.doc, snapshot, new[] { ag }, reference.direction, v);
            return true;
        }

        // Groups dimension lines that lie on a common straight line within the
        // tolerance; each group is compared against its first member.
        private static List<List<AlignmentService.DimensionLine>> GroupCollinear(IList<AlignmentService.DimensionLine> s, double t)
        {
            // ToleranceHolder and CollinearMatcher carry the tolerance and the current line into
            // the FirstOrDefault predicate.
            var reference = new ToleranceHolder();
            reference.tolerance = t;
            var list = new List<List<AlignmentService.DimensionLine>>();
            foreach (var a in s)
            {
                var cluster = new CollinearMatcher();
                cluster.iq = reference;
                cluster.item = a;
                // Placement is first-fit and order dependent. A line joins the first group whose
                // first member is collinear with it; otherwise it starts a new group.
                List<AlignmentService.DimensionLine> firstOrDefault = System.Linq.Enumerable.FirstOrDefault(list, new Func<List<AlignmentService.DimensionLine>, bool>(cluster.MatchesGroup));
                if (firstOrDefault == null)
                {
                    firstOrDefault = new List<AlignmentService.DimensionLine>();
                    list.Add(firstOrDefault);
                }
                firstOrDefault.Add(cluster.item);
            }
            return list;
        }

        // Two lines are collinear when they are parallel and the offset of the
        // second start point from the first line is below the tolerance.
        private static bool AreCollinear(AlignmentService.DimensionLine s, AlignmentService.DimensionLine t, double u)
        {
            // For unit vectors, the cross product length is the sine of the angle, so 0.01 allows
            // about 0.57 degrees. Opposite directions also pass.
            if (s.Direction.CrossProduct(t.Direction).GetLength() > 0.01)
            {
                return false;
            }
            // This removes the part of v along s.Direction and leaves the perpendicular offset.
            // With s starting at the origin along (1,0,0) and t starting at (5,0.002,0), the
            // offset is 0.002.
            XYZ v = t.Start - s.Start;
            return (v - s.Direction * v.DotProduct(s.Direction)).GetLength() < u;
        }

        // One straight dimension with its line end points. Direction drives the
        // grouping and the axis of the rebuilt chain.
        private class DimensionLine
        {
            public Dimension Dimension { get; set; }

            public XYZ Start { get; set; }

            public XYZ End { get; set; }

            /// <summary>
            /// Direction is recomputed on each access; Create rejects near-zero lengths, so
            /// Normalize always gets a non-zero vector.
            /// </summary>
            public XYZ Direction => (End - Start).Normalize();

            public static AlignmentService.DimensionLine Create(Dimension s)
            {
                if (s == null)
                {
                    return null;
                }
                Curve curve;
                // A Curve read that throws makes the dimension unusable here, and null is
                // returned.
                try { curve = s.Curve; } catch { return null; }
                // Arc dimensions are geometrically valid, but a collinear line chain
                // is the only safe target for this tool.
                var line = curve as Line;
                if (line == null)
                {
                    return null;
                }
                XYZ start, end;
                try
                {
                    // For an unbound line, an end one unit along its direction is synthesised so
                    // that Direction and the span still work.
                    if (line.IsBound)
                    {
                        start = line.GetEndPoint(0);
                        end = line.GetEndPoint(1);
                    }
                    else
                    {
                        start = line.Origin;
                        end = line.Origin + line.Direction;
                    }
                }
                catch
                {
                    return null;
                }
                // Lengths under 1E-09 feet are rejected so that Direction cannot normalise a zero
                // vector.
                if (start.DistanceTo(end) < 1E-09)
                {
                    return null;
                }
                return new AlignmentService.DimensionLine { Dimension = s, Start = start, End = end };
            }
        }

        /// <summary>Outcome counts and messages of an alignment run.</summary>
        public class AlignmentReport
        {
            public int Done { get; set; }

            public int Skipped { get; set; }

            /// <summary>
            /// Both lists are get-only and initialised with the report, so callers append to them
            /// rather than replace them.
            /// </summary>
            public List<string> Failures { get; } = new List<string>();

            public List<string> Notes { get; } = new List<string>();
        }

        [Serializable]
        private sealed class EndpointSelectors
        {
            /// <summary>
            /// The static delegate fields are filled lazily on first use in MergeIntoChain through
            /// the ?? assignments.
            /// </summary>
            public static readonly EndpointSelectors Instance = new EndpointSelectors();
            public static Func<AlignmentService.DimensionLine, IEnumerable<XYZ>> EndpointsSelector;
            public static Func<AlignmentService.DimensionLine, ElementId> IdSelector;

            public EndpointSelectors()
            {
            }

            /// <summary>
            /// Each line contributes both end points, so the minimum and maximum projections see
            /// every end.
            /// </summary>
            internal IEnumerable<XYZ> GetEndpoints(AlignmentService.DimensionLine s) => new XYZ[2]
            {
                s.Start,
                s.End
            };

            internal ElementId GetId(AlignmentService.DimensionLine s) => s.Dimension.Id;
        }

        private sealed class AlignmentContext
        {
            public XYZ direction;
            public Document doc;

            internal IEnumerable<DimensionAligner.AlignmentEntry> GetEntries(AlignmentService.DimensionLine s)
            {
                return DimensionAligner.BuildEntries(this.doc, s.Dimension, this.direction);
            }

            /// <summary>
            /// This and ProjectOntoDirection2 both give the signed distance along the current chain
            /// direction; they feed Min and Max.
            /// </summary>
            internal double ProjectOntoDirection(XYZ s) => s.DotProduct(this.direction);

            internal double ProjectOntoDirection2(XYZ s) => s.DotProduct(this.direction);

            /// <summary>
            /// This is called after Delete, where a non-null result means the element survived.
            /// </summary>
            internal bool ElementExists(ElementId s) => this.doc.GetElement(s) != null;
        }

        private sealed class ToleranceHolder
        {
            public double tolerance;
        }

        private sealed class CollinearMatcher
        {
            public AlignmentService.DimensionLine item;
            public AlignmentService.ToleranceHolder iq;

            /// <summary>
            /// Only the group's first member is compared, so later members do not widen what the
            /// group accepts.
            /// </summary>
            internal bool MatchesGroup(List<AlignmentService.DimensionLine> s) => AreCollinear(s[0], this.item, this.iq.tolerance);
        }
    }
}
