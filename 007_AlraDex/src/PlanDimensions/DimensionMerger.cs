/*
 * Collects linear dimensions (spot dimensions excluded) either from a rectangle pick or from the
 * current selection. RebuildDimensions then narrows them to the ones owned by the target view that
 * the labeler accepts, and records a message for each one left out. Private helpers split
 * dimensions into line segments, group the segments that lie on one line, and merge a group into a
 * single new dimension that carries every distinct reference before the old dimensions are
 * deleted. NumericRangeValidator parses user-typed numbers with either comma or dot as the decimal
 * mark and turns out-of-range values into error messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PlanDimensions
{
    public static class DimensionHelpers
    {
        private const double MmToFeet = 0.0032808398950131233;

        /// <summary>
        /// Returns null when there is no UI document or the user cancels the pick, so callers can
        /// tell a cancel apart from an empty pick. The selection filter already blocks spot
        /// dimensions, and the OfType/Where pass filters the returned elements again.
        /// </summary>
        public static List<Autodesk.Revit.DB.Dimension> PickDimensionsInRectangle(Autodesk.Revit.UI.UIDocument uiDocument, string prompt) //STATIC
        {
            if(uiDocument == null)
            {
                return null;
            }

            try
            {
                return (uiDocument.Selection.PickElementsByRectangle(new DimensionSelectionFilter(), prompt) ?? new List<Autodesk.Revit.DB.Element>())
                    .OfType<Autodesk.Revit.DB.Dimension>()
                    .Where(dimension => !(dimension is Autodesk.Revit.DB.SpotDimension))
                    .ToList();
            }
            catch(Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }
        /// <summary>
        /// Reads the existing selection instead of prompting. It never returns null, and
        /// non-dimension or spot elements are skipped. If reading the selection throws, the loop
        /// stops and whatever was collected so far is returned.
        /// </summary>
        public static List<Autodesk.Revit.DB.Dimension> GetSelectedDimensions(Autodesk.Revit.UI.UIDocument uiDocument) //STATIC - Selection dimensions
        {
            var result = new List<Autodesk.Revit.DB.Dimension>();
            if(uiDocument == null || uiDocument.Document == null)
            {
                return result;
            }

            var document = uiDocument.Document;
            try
            {
                foreach(Autodesk.Revit.DB.ElementId id in uiDocument.Selection.GetElementIds())
                {
                    var dimension = document.GetElement(id) as Autodesk.Revit.DB.Dimension;
                    if(dimension != null && !(dimension is Autodesk.Revit.DB.SpotDimension))
                    {
                        result.Add(dimension);
                    }
                }
            }
            catch
            {
            }

            return result;
        }
        /// <summary>
        /// Keeps only dimensions that are still valid, are owned by the given view and are accepted
        /// by the labeler, in input order. Invalid elements are dropped without a message. The
        /// messages list must be non-null whenever a dimension is rejected, because it is added to
        /// without a check.
        /// </summary>
        public static List<Autodesk.Revit.DB.Dimension> RebuildDimensions(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.View view, //STATIC
            IEnumerable<Autodesk.Revit.DB.Dimension> dimensions, List<string> messages)
        {
            var result = new List<Autodesk.Revit.DB.Dimension>();
            if(document == null || view == null || dimensions == null)
            {
                return result;
            }

            var otherViewNames = new List<string>();
            var inView = new List<Autodesk.Revit.DB.Dimension>();
            foreach(Autodesk.Revit.DB.Dimension dimension in dimensions)
            {
                if(!IsValidElement(dimension))
                {
                    continue;
                }

                Autodesk.Revit.DB.ElementId ownerViewId;
                // If OwnerViewId cannot be read, the id falls back to InvalidElementId, which
                // never equals a real view id, so the dimension is reported as belonging to
                // another view.
                try
                {
                    ownerViewId = dimension.OwnerViewId;
                }
                catch
                {
                    ownerViewId = Autodesk.Revit.DB.ElementId.InvalidElementId;
                }

                if(ownerViewId == view.Id)
                {
                    inView.Add(dimension);
                }
                else
                {
                    otherViewNames.Add(DimensionReporting.C(dimension));
                }
            }

            // All dimensions from other views are reported together in one message, joined by a
            // separator, rather than one message each.
            if(otherViewNames.Count > 0)
            {
                messages.Add(ea.MessageText.cF() + string.Join(ea.MessageText.BD(), otherViewNames) + ea.MessageText.ai());
            }

            var labeler = new B.ElementLabeler(document);
            foreach(Autodesk.Revit.DB.Dimension dimension in inView)
            {
                // A non-null result from labeler.A is treated as a reason to reject the dimension;
                // it is appended to that dimension's message and the dimension is not returned.
                string problem = labeler.A(dimension);
                if(problem != null)
                {
                    messages.Add(DimensionReporting.C(dimension) + ea.MessageText.cf() + problem + ea.MessageText.ai());
                    continue;
                }

                result.Add(dimension);
            }

            return result;
        }
        /// <summary>
        /// IsValidObject turns false once an element has been deleted. Any exception while checking
        /// is also treated as invalid.
        /// </summary>
        public static bool IsValidElement(Autodesk.Revit.DB.Element element) //STATIC
        {
            try
            {
                return element != null && element.IsValidObject;
            }
            catch
            {
                return false;
            }
        }
        // ---- internals --------------------------------------------------------------------

        private static bool MergeSegments(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.View view, IList<DimensionSegment> segments, List<string> messages)
        {
            // The document must be set before GetDimensionFragments and ElementExists are used,
            // and the direction must be set before any projection call below.
            var projector = new SegmentProjector();
            projector.doc = document;
            var references = new Autodesk.Revit.DB.ReferenceArray();
            // References are keyed by their stable representation with ordinal comparison, so a
            // reference shared by two adjacent dimensions is added only once. A reference whose
            // key cannot be produced is skipped, not failed.
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach(DimensionSegment segment in segments)
            {
                Autodesk.Revit.DB.ReferenceArray segmentReferences;
                try
                {
                    segmentReferences = segment.Dimension.References;
                }
                catch
                {
                    continue;
                }

                if(segmentReferences == null)
                {
                    continue;
                }

                foreach(Autodesk.Revit.DB.Reference reference in segmentReferences)
                {
                    string key;
                    if(reference == null)
                    {
                        continue;
                    }

                    try
                    {
                        key = reference.ConvertToStableRepresentation(projector.doc);
                    }
                    catch
                    {
                        continue;
                    }

                    if(seen.Add(key))
                    {
                        references.Append(reference);
                    }
                }
            }

            // A dimension needs at least two references; with fewer, nothing is created or
            // deleted.
            if(references.Size < 2)
            {
                return false;
            }

            projector.direction = segments[0].Direction;
            // ToList forces the fragments to be read now, while the old dimensions still exist. A
            // lazy query would only run after the Delete below.
            List<DimensionReporting.DimensionFragment> fragments = segments.SelectMany(new Func<DimensionSegment, IEnumerable<DimensionReporting.DimensionFragment>>(projector.GetDimensionFragments)).ToList();
            var points = segments.SelectMany(part => new[] { part.Start, part.End }).ToList();
            // Every endpoint is projected onto the first segment's direction. Example with
            // direction (1,0,0) and segments 0→2 and 3→5 on the x axis: the projections are 0, 2,
            // 3 and 5, so min is 0 and max is 5.
            double min = points.Min(new Func<XYZ, double>(projector.ProjectPointScalar));
            double max = points.Max(new Func<XYZ, double>(projector.ProjectVectorScalar));
            XYZ origin = segments[0].Start;
            // Start and end are placed along the line through the first segment's start, which
            // keeps its perpendicular offset. With origin (0,1,0) in the example above, the merged
            // line runs from (0,1,0) to (5,1,0).
            XYZ start = origin + projector.direction * (min - origin.DotProduct(projector.direction));
            XYZ end = origin + projector.direction * (max - origin.DotProduct(projector.direction));
            if(start.DistanceTo(end) < 0.000001)
            {
                return false;
            }

            // The first segment's dimension type is reused when it is available; otherwise
            // NewDimension picks its default type.
            DimensionType dimensionType = segments[0].Dimension.DimensionType;
            var merged = dimensionType != null
                ? projector.doc.Create.NewDimension(view, Autodesk.Revit.DB.Line.CreateBound(start, end), references, dimensionType)
                : projector.doc.Create.NewDimension(view, Autodesk.Revit.DB.Line.CreateBound(start, end), references);
            if(merged == null)
            {
                return false;
            }

            // The originals are deleted only after the merged dimension exists, so a failed
            // creation leaves them untouched. Creating and deleting elements in Revit requires the
            // caller to have an open transaction.
            List<ElementId> oldIds = segments.Select(part => part.Dimension.Id).ToList();
            projector.doc.Delete(oldIds);
            // If any old id still resolves to an element after Delete, an exception is thrown
            // rather than leaving duplicate dimensions in the view.
            if(oldIds.Any(new Func<ElementId, bool>(projector.ElementExists)))
            {
                throw new InvalidOperationException(ea.MessageText.ch());
            }

            DimensionReporting.A(projector.doc, fragments, new Autodesk.Revit.DB.Dimension[1] { merged }, projector.direction, messages);
            return true;
        }

        /// <summary>
        /// Greedy first-fit grouping: each segment joins the first existing group whose first
        /// member it is collinear with; otherwise it starts a new group. Segments are only compared
        /// with a group's first member, so the result can depend on input order.
        /// </summary>
        private static List<List<DimensionSegment>> GroupCollinear(IList<DimensionSegment> segments, double tolerance)
        {
            var context = new GroupingContext();
            context.tolerance = tolerance;
            var groups = new List<List<DimensionSegment>>();
            foreach(DimensionSegment item in segments)
            {
                var matcher = new SegmentGroupMatcher();
                matcher.context = context;
                matcher.item = item;
                List<DimensionSegment> group = groups.FirstOrDefault(new Func<List<DimensionSegment>, bool>(matcher.IsCollinearWithItem));
                if(group == null)
                {
                    group = new List<DimensionSegment>();
                    groups.Add(group);
                }

                group.Add(matcher.item);
            }

            return groups;
        }

        /// <summary>
        /// A cross-product length above 0.01 between unit directions means an angle of roughly more
        /// than half a degree. Opposite directions pass, because their cross product is zero.
        /// Example with tolerance 0.01: first starts at (0,0,0) along (1,0,0) and second starts at
        /// (4,0.002,0); the perpendicular part of the offset is 0.002, so they count as collinear.
        /// </summary>
        private static bool AreCollinear(DimensionSegment first, DimensionSegment second, double tolerance)
        {
            if(first.Direction.CrossProduct(second.Direction).GetLength() > 0.01)
            {
                return false;
            }

            var offset = second.Start - first.Start;
            return (offset - first.Direction * offset.DotProduct(first.Direction)).GetLength() < tolerance;
        }

        /// <summary>
        /// Holds counts and message lists for a batch run; the lists are created with the object
        /// and only exposed for adding to.
        /// </summary>
        public class BatchReport
        {
            public int Done { get; set; }

            public int Skipped { get; set; }

            public List<string> Failures { get; } = new List<string>();

            public List<string> Notes { get; } = new List<string>();
        }

        private sealed class DimensionSelectionFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
        {
            public bool AllowElement(Autodesk.Revit.DB.Element element)
            {
                return element is Autodesk.Revit.DB.Dimension && !(element is Autodesk.Revit.DB.SpotDimension);
            }

            /// <summary>
            /// Returning false stops sub-element references from being picked, so only whole
            /// dimension elements can be selected.
            /// </summary>
            public bool AllowReference(Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.XYZ position)
            {
                return false;
            }
        }

        private class DimensionSegment
        {
            public Autodesk.Revit.DB.Dimension Dimension { get; set; }

            public Autodesk.Revit.DB.XYZ Start { get; set; }

            public Autodesk.Revit.DB.XYZ End { get; set; }

            /// <summary>
            /// Computed on every access. It is never zero-length, because CreateSegment rejects
            /// segments shorter than 1e-9.
            /// </summary>
            public Autodesk.Revit.DB.XYZ Direction
            {
                get
                {
                    return (End - Start).Normalize();
                }
            }

            /// <summary>
            /// Returns null for a missing dimension, a curve that cannot be read or is not a line,
            /// or a segment of zero length. For an unbound line, a unit-length span starting at its
            /// origin is used.
            /// </summary>
            public static DimensionHelpers.DimensionSegment CreateSegment(Autodesk.Revit.DB.Dimension dimension)
            {
                if(dimension == null)
                {
                    return null;
                }

                Autodesk.Revit.DB.Curve curve;
                try
                {
                    curve = dimension.Curve;
                }
                catch
                {
                    return null;
                }

                var line = curve as Autodesk.Revit.DB.Line;
                if(line == null)
                {
                    return null;
                }

                Autodesk.Revit.DB.XYZ start;
                Autodesk.Revit.DB.XYZ end;
                try
                {
                    if(line.IsBound)
                    {
                        start = line.GetEndPoint(0);
                        end = line.GetEndPoint(1);
                    }
                    else
                    {
                        start = line.Origin;
                        end = start + line.Direction;
                    }
                }
                catch
                {
                    return null;
                }

                if(start.DistanceTo(end) < 0.000000001)
                {
                    return null;
                }

                return new DimensionHelpers.DimensionSegment
                {
                    Dimension = dimension,
                    Start = start,
                    End = end
                };
            }
        }

        /// <summary>
        /// Carries the document and direction as fields so its methods can be passed to LINQ as
        /// delegates; both must be set before use.
        /// </summary>
        private sealed class SegmentProjector
        {
            public Autodesk.Revit.DB.Document doc;

            public Autodesk.Revit.DB.XYZ direction;

            internal IEnumerable<DimensionReporting.DimensionFragment> GetDimensionFragments(DimensionHelpers.DimensionSegment segment)
            {
                return DimensionReporting.A(doc, segment.Dimension, direction);
            }

            internal double ProjectPointScalar(Autodesk.Revit.DB.XYZ point)
            {
                return point.DotProduct(direction);
            }

            /// <summary>
            /// Computes the same dot product as ProjectPointScalar; MergeSegments uses one for the
            /// minimum and the other for the maximum.
            /// </summary>
            internal double ProjectVectorScalar(Autodesk.Revit.DB.XYZ point)
            {
                return point.DotProduct(direction);
            }

            internal bool ElementExists(Autodesk.Revit.DB.ElementId id)
            {
                return doc.GetElement(id) != null;
            }
        }

        /// <summary>
        /// One instance is shared by every matcher in a grouping pass so they all use the same
        /// tolerance.
        /// </summary>
        private sealed class GroupingContext
        {
            public double tolerance;
        }

        /// <summary>
        /// A new matcher is created for each segment; item is the segment currently being placed.
        /// </summary>
        private sealed class SegmentGroupMatcher
        {
            public DimensionHelpers.DimensionSegment item;
            public GroupingContext context;

            internal bool IsCollinearWithItem(List<DimensionSegment> group)
            {
                return DimensionHelpers.AreCollinear(group[0], item, context.tolerance);
            }
        }
    }

    /// <summary>
    /// MaxSheetMm sets the default upper bound of 500 used by ValidateSheetValue; the lower bound
    /// there is 0.
    /// </summary>
    public static class NumericRangeValidator
    {
        public const double MaxSheetMm = 500;

        /// <summary>
        /// Commas become dots before parsing with the invariant culture, so "12,5" and "12.5" both
        /// give 12.5. Text that contains both marks, such as "1,234.5", becomes "1.234.5" and
        /// fails. On failure, value is 0.
        /// </summary>
        public static bool TryParseNumber(string input, out double value)
        {
            value = 0;
            var text = (input ?? string.Empty).Trim().Replace(',', '.');
            if(text.Length == 0)
            {
                return false;
            }

            double parsed;
            if(!double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out parsed))
            {
                return false;
            }

            // The invariant culture accepts words such as "NaN" and "Infinity", so these results
            // are rejected separately.
            if(double.IsNaN(parsed) || double.IsInfinity(parsed))
            {
                return false;
            }

            value = parsed;
            return true;
        }

        /// <summary>
        /// Validates a sheet-length field and returns the user-facing error, or null when the
        /// value is fine.
        /// </summary>
        public static string ValidateRange(string input, string label, double min, double max, out double value)
        {
            // Empty input and unparsable input get different messages; only the unparsable one
            // repeats the trimmed text back to the user.
            if(!TryParseNumber(input, out value))
            {
                var trimmed = (input ?? string.Empty).Trim();
                return trimmed.Length == 0
                    ? ea.MessageText.aT() + label + ea.MessageText.cj()
                    : ea.MessageText.aT() + label + ea.MessageText.ci() + trimmed + ea.MessageText.cJ();
            }

            // Both bounds are inclusive, so a value equal to min or max passes. A minimum of 0
            // uses a message without a number.
            if(value < min)
            {
                return min != 0
                    ? ea.MessageText.aT() + label + ea.MessageText.cK() + FormatNumber(min) + ea.MessageText.ck()
                    : ea.MessageText.aT() + label + ea.MessageText.cL();
            }

            return value > max ? ea.MessageText.aT() + label + ea.MessageText.cl() + FormatNumber(max) + ea.MessageText.ck() : null;
        }

        public static string ValidateSheetValue(string input, string label, out double value)
        {
            return ValidateRange(input, label, 0, MaxSheetMm, out value);
        }

        /// <summary>
        /// Formats with the current culture, so the shown decimal mark can differ from the dot that
        /// parsing produces internally.
        /// </summary>
        public static string FormatNumber(double value)
        {
            return value.ToString(ea.MessageText.cM(), System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
