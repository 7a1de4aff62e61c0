/*
 * Helpers for a Revit add-in that read project parameters, turn room geometry into convex
 * outlines, find which room holds an element, check and write parameter values, group levels and
 * cut a vertical range into story segments, and build localized report texts. Room outlines come
 * from curve endpoints in each room's geometry, or from its bounding box when those points give no
 * area, and are matched against an element's centre point with the smallest containing outline
 * winning. Parameter writes are checked in one step (kind, storage type, parse, equality) and
 * applied in another, with the value parsed by the number parser kept in between. Level work is
 * pure arithmetic on elevations and keys. The report classes only count and format; every visible
 * text comes from the shared string table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace App.Cells;
using Localization = global::Localization;
using Options = Autodesk.Revit.DB.Options;

/// <summary>
/// Static Revit helpers for parameter discovery, room lookup and parameter writes; none of them
/// throws for a null document or a failing Revit call, they return empty or null results instead.
/// </summary>
public static class ProjectParameters
{
    /// <summary>
    /// Lists instance-bound project parameters of a supported kind plus the labels of two built-in
    /// parameters, sorted by current culture. A null document gives an empty list without the
    /// built-ins. A failure while reading bindings keeps the names found so far and still adds the
    /// built-ins. <paramref name="only"/> keeps the parameters of that kind alone.
    /// </summary>
    public static List<string> GetBoundParameterNames(Document document, ValueKind? only = null)
    {
        // Names compare under the current culture, so a bound parameter whose name equals a
        // built-in label appears only once in the result.
        HashSet<string> names = new HashSet<string>(global::System.StringComparer.CurrentCulture);
        if (document is null)
        {
            return new List<string>();
        }
        try
        {
            global::Autodesk.Revit.DB.DefinitionBindingMapIterator iterator = ((global::Autodesk.Revit.DB.DefinitionBindingMap)document.ParameterBindings).ForwardIterator();
            while (iterator.MoveNext())
            {
                Definition definition = iterator.Key;
                // Only instance bindings with a non-empty name and a kind that GetValueKind
                // recognises are kept; type bindings are skipped.
                if (definition is not null && !string.IsNullOrEmpty(definition.Name) && iterator.Current is InstanceBinding && GetValueKind(definition).HasValue
                    && (only == null || GetValueKind(definition) == only))
                {
                    names.Add(definition.Name);
                }
            }
        }
        catch
        {
        }
        // These two labels are added whatever `only` is set to, so a filtered call still returns
        // them.
        BuiltInParameter[] builtIns = new BuiltInParameter[2]
        {
            BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
            BuiltInParameter.ALL_MODEL_MARK
        };
        foreach (BuiltInParameter builtIn in builtIns)
        {
            try
            {
                string label = LabelUtils.GetLabelFor(builtIn);
                if (!string.IsNullOrEmpty(label))
                {
                    names.Add(label);
                }
            }
            catch
            {
            }
        }
        // The set has no order of its own, so the list is sorted here under the same culture used
        // for duplicate checks.
        return names.OrderBy(name => name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// Maps a definition to the kind of value the add-in can write, or null when it cannot handle
    /// it. The text check runs first, then the integer check, then a number spec test.
    /// </summary>
    private static ValueKind? GetValueKind(Definition definition)
    {
        if (definition is null)
        {
            return null;
        }
        if (global::B.DefinitionKinds.IsText(definition))
        {
            return ValueKind.Text;
        }
        if (global::B.DefinitionKinds.IsInteger(definition))
        {
            return ValueKind.Integer;
        }
        try
        {
            // GetDataType can throw for some definitions; that case and any non-number spec fall
            // through to null.
            if (definition.GetDataType() == SpecTypeId.Number)
            {
                return ValueKind.Number;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Builds every room outline just to test the count, so it is true when at least one room gives
    /// a hull or a usable bounding box.
    /// </summary>
    public static bool HasRoomShapes(Document document)
    {
        return CollectRoomShapes(document).Count > 0;
    }

    /// <summary>
    /// Returns ids of room instances, not room types; a null document or any collector failure
    /// gives an empty list.
    /// </summary>
    public static List<ElementId> GetRoomElementIds(Document document)
    {
        if (document is null)
        {
            return new List<ElementId>();
        }
        try
        {
            return new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                .ToElementIds()
                .ToList();
        }
        catch
        {
            return new List<ElementId>();
        }
    }

    /// <summary>
    /// Each room becomes a convex outline in plan (X and Y only), named after the room; rooms that
    /// yield neither a hull nor a non-degenerate box are left out.
    /// </summary>
    private static List<RoomShape> CollectRoomShapes(Document document)
    {
        List<RoomShape> shapes = new List<RoomShape>();
        if (document is null)
        {
            return shapes;
        }
        foreach (Element element in new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
        {
            string name = element.Name ?? string.Empty;
            // CreateFromPoints returns null when the endpoints give fewer than three distinct
            // points or no area, which sends the room to the bounding-box fallback.
            RoomShape shape = RoomShape.CreateFromPoints(name, GetCurveEndpoints(element));
            if (shape == null)
            {
                BoundingBoxXYZ box;
                try
                {
                    box = element.get_BoundingBox(null);
                }
                catch
                {
                    continue;
                }
                if (box is null)
                {
                    continue;
                }
                // Min and Max are taken per axis so the rectangle corners are ordered even if the
                // box corners are not; a flat box still gives null and the room is skipped.
                shape = RoomShape.CreateRectangle(name, Math.Min(box.Min.X, box.Max.X), Math.Min(box.Min.Y, box.Max.Y), Math.Max(box.Min.X, box.Max.X), Math.Max(box.Min.Y, box.Max.Y));
            }
            if (shape != null)
            {
                shapes.Add(shape);
            }
        }
        return shapes;
    }

    /// <summary>
    /// Collects the start and end points of each bounded curve found directly in the element's
    /// geometry, in plan coordinates; other geometry objects are ignored.
    /// </summary>
    private static List<double[]> GetCurveEndpoints(Element element)
    {
        List<double[]> points = new List<double[]>();
        try
        {
            global::Autodesk.Revit.DB.GeometryElement geometry = element.get_Geometry(new Options());
            if ((geometry == null))
            {
                return points;
            }
            foreach (global::Autodesk.Revit.DB.GeometryObject geometryObject in geometry)
            {
                Curve curve = geometryObject as Curve;
                // Unbound curves have no endpoints, so they are skipped.
                if (!((curve == null)) && curve.IsBound)
                {
                    global::Autodesk.Revit.DB.XYZ start = curve.GetEndPoint(0);
                    global::Autodesk.Revit.DB.XYZ end = curve.GetEndPoint(1);
                    points.Add(new[]
                    {
                        start.X,
                        start.Y
                    });
                    points.Add(new[]
                    {
                        end.X,
                        end.Y
                    });
                }
            }
        }
        catch
        {
            // Any failure drops all points gathered so far, so the caller falls back to the
            // bounding box instead of using a partial outline.
            points.Clear();
        }
        return points;
    }

    /// <summary>
    /// Checks one parameter write and reports the outcome through the ref flags or the list: a
    /// missing, read-only or mismatched parameter sets unsupported, an equal current value sets
    /// unchanged, a parse failure sets error, and only a real change is added to writes.
    /// </summary>
    private static void PrepareWrite(Element element, string name, string value, List<ParameterWrite> writes, ref bool unsupported, ref bool unchanged, ref string error)
    {
        global::Autodesk.Revit.DB.Parameter parameter = element.LookupParameter(name);
        // A null or read-only parameter yields no kind, which the checks below turn into
        // unsupported.
        ValueKind? kind = parameter is null || parameter.IsReadOnly ? null : GetValueKind(parameter.Definition);
        // The definition kind must match the storage type, so a text definition stored as anything
        // but a string is not written.
        if (kind == ValueKind.Text && parameter.StorageType != StorageType.String)
        {
            kind = null;
        }
        if (kind == ValueKind.Number && parameter.StorageType != StorageType.Double)
        {
            kind = null;
        }
        if (kind == ValueKind.Integer && parameter.StorageType != StorageType.Integer)
        {
            kind = null;
        }
        if (!kind.HasValue)
        {
            unsupported = true;
            return;
        }
        ParameterWrite write = new ParameterWrite
        {
            Element = element,
            Parameter = parameter,
            Name = name,
            Value = value,
            Kind = kind.Value
        };
        if (kind == ValueKind.Text)
        {
            // Text is compared ordinally, so a change of letter case counts as a new value.
            if (string.Equals(parameter.AsString(), value, StringComparison.Ordinal))
            {
                unchanged = true;
                return;
            }
        }
        else
        {
            double number;
            if (!NumberParser.TryParseValue(value, kind.Value, out number, out string parseError))
            {
                // Only the first parse error is kept; later failures leave the earlier message in
                // place.
                error = error ?? NumberParser.FormatValueMessage(name, parseError);
                return;
            }
            write.Number = number;
            // Integer parameters are read through AsInteger and widened to double so both numeric
            // kinds share one comparison.
            double current = ((kind == ValueKind.Integer) ? ((double)parameter.AsInteger()) : parameter.AsDouble());
            // A parameter without a value is always written, even when its stored number matches;
            // otherwise values within 1E-09 count as already set.
            if (parameter.HasValue && Math.Abs(current - number) < 1E-09)
            {
                unchanged = true;
                return;
            }
        }
        writes.Add(write);
    }

    /// <summary>
    /// Writes the prepared value using the setter that matches its kind and returns the bool from
    /// Revit's Set.
    /// </summary>
    private static bool ApplyWrite(ParameterWrite write)
    {
        ValueKind kind = write.Kind;
        if (kind == ValueKind.Number)
        {
            return write.Parameter.Set(write.Number);
        }
        if (kind != ValueKind.Integer)
        {
            return write.Parameter.Set(write.Value);
        }
        // The number was rounded and range-checked by the parser for integer kinds, so the cast
        // keeps its value.
        return write.Parameter.Set((int)write.Number);
    }

    /// <summary>
    /// Returns the name of the smallest room outline that contains the element's plan point, or
    /// null when there are no outlines, no point or no containing outline.
    /// </summary>
    private static string FindRoomName(Element element, List<RoomShape> shapes)
    {
        if (shapes.Count == 0)
        {
            return null;
        }
        global::Autodesk.Revit.DB.XYZ point = GetElementPoint(element);
        if (point is null)
        {
            return null;
        }
        RoomShape shape = RoomShape.FindContainingShape(shapes, point.X, point.Y);
        if ((shape == null))
        {
            return null;
        }
        return shape.Name;
    }

    /// <summary>
    /// Prefers the centre of the bounding box, then a location point, then the midpoint of a
    /// location curve; returns null when all three fail.
    /// </summary>
    internal static global::Autodesk.Revit.DB.XYZ GetElementPoint(Element element)
    {
        try
        {
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            if ((box != null))
            {
                // The centre is in three dimensions, but room matching uses only its X and Y.
                return (box.Min + box.Max) / 2.0;
            }
        }
        catch
        {
        }
        try
        {
            LocationPoint locationPoint = element.Location as LocationPoint;
            if (locationPoint is not null)
            {
                return locationPoint.Point;
            }
            LocationCurve locationCurve = element.Location as LocationCurve;
            if ((locationCurve != null)&&(locationCurve.Curve != null))
            {
                // Parameter 0.5 on the normalized range is the middle of the curve whatever its
                // length.
                return locationCurve.Curve.Evaluate(0.5, normalized: true);
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Holds one checked write between PrepareWrite and ApplyWrite.
    /// </summary>
    private sealed class ParameterWrite
    {
        public Element Element;

        public global::Autodesk.Revit.DB.Parameter Parameter;

        public string Name;

        public string Value;

        public ValueKind Kind;

        /// <summary>
        /// Parsed value for number and integer kinds; stays 0 for text writes, which use Value.
        /// </summary>
        public double Number;
    }
}
/// <summary>
/// Level data reduced to a key, an elevation and whether the level is a story, which makes it
/// preferred when levels share an elevation.
/// </summary>
public sealed class LevelInfo
{
    public LevelInfo(int key, double elevation, bool story)
    {
        Key = key;
        Elevation = elevation;
        Story = story;
    }

    public int Key { get; }

    public double Elevation { get; }

    public bool Story { get; }
}
/// <summary>
/// One piece of a vertical range: its base level key and offset, its bottom and top elevations, and
/// the key of the level at its top.
/// </summary>
public sealed class LevelSegment
{
    public int BaseKey { get; set; }

    public double BaseOffset { get; set; }

    public double Bottom { get; set; }

    public double Top { get; set; }

    /// <summary>
    /// TopKey starts at -1, so a new segment counts as last until a top level key is assigned.
    /// </summary>
    public bool IsLast => TopKey < 0;

    public int TopKey { get; set; } = -1;
}
/// <summary>
/// Pure elevation arithmetic for grouping levels and splitting a vertical range at the levels
/// inside it.
/// </summary>
public static class LevelCalculator
{
    /// <summary>
    /// Elevations closer than this are treated as the same height, both for grouping levels and for
    /// rejecting an empty range.
    /// </summary>
    public const double Tolerance = 0.0032808398950131233;

    /// <summary>
    /// A level must be more than this above the bottom and below the top to split the range, so no
    /// piece is thinner than it.
    /// </summary>
    public const double MinPiece = 0.16404199475065617;

    /// <summary>
    /// Returns one level per group of near-equal elevations, in rising elevation order; null input
    /// or null items are ignored.
    /// </summary>
    public static List<LevelInfo> GroupLevelsByElevation(IEnumerable<LevelInfo> levels)
    {
        // The original position is the tie-break, so levels at the same elevation keep their input
        // order.
        List<LevelInfo> ordered = (levels ?? Enumerable.Empty<LevelInfo>()).Where(level => level != null).Select((LevelInfo level, int order) => new
        {
            Level = level,
            Order = order
        }).OrderBy(pair => pair.Level.Elevation)
            .ThenBy(pair => pair.Order)
            .Select(pair => pair.Level)
            .ToList();
        List<LevelInfo> result = new List<LevelInfo>();
        List<LevelInfo> group = new List<LevelInfo>();
        foreach (LevelInfo level in ordered)
        {
            // Distance is measured from the first level of the group, not the previous one.
            // Example with Tolerance about 0.00328: elevations 0, 0.002 and 0.004 give groups {0,
            // 0.002} and {0.004}.
            if (group.Count > 0 && level.Elevation - group[0].Elevation > Tolerance)
            {
                result.Add(PickRepresentative(group));
                group = new List<LevelInfo>();
            }
            group.Add(level);
        }
        if (group.Count > 0)
        {
            result.Add(PickRepresentative(group));
        }
        return result;
    }

    /// <summary>
    /// The first story level in the group wins; if there is none, the lowest (first) level does.
    /// </summary>
    private static LevelInfo PickRepresentative(List<LevelInfo> group)
    {
        return group.FirstOrDefault(level => level.Story) ?? group[0];
    }

    /// <summary>
    /// Splits the range from bottom to top at each grouped level that lies inside it and returns
    /// the pieces from lowest to highest; it returns an empty list when there are no levels, the
    /// range is not taller than Tolerance, or no level lies inside.
    /// </summary>
    public static List<LevelSegment> BuildStorySegments(IEnumerable<LevelInfo> levels, double bottom, double top, int baseKey)
    {
        List<LevelSegment> segments = new List<LevelSegment>();
        List<LevelInfo> present = (levels ?? Enumerable.Empty<LevelInfo>()).Where(level => level != null).ToList();
        List<LevelInfo> grouped = GroupLevelsByElevation(present);
        if ((grouped.Count == 0) || (top - bottom <= Tolerance))
        {
            return segments;
        }
        // Levels within MinPiece of either end do not cut the range, so the end pieces are never
        // thinner than MinPiece.
        List<LevelInfo> inner = (from level in grouped
            where level.Elevation > bottom + MinPiece && level.Elevation < top - MinPiece
            select level).ToList();
        if (inner.Count == 0)
        {
            return segments;
        }
        // The base is the highest grouped level at or just above the bottom; if every level is
        // higher, the lowest one is used.
        LevelInfo baseLevel = grouped.LastOrDefault(level => level.Elevation <= bottom + MinPiece) ?? grouped[0];
        // The requested key is looked up among all levels, not just the group representatives, so
        // a non-representative level at the same elevation can still be the base.
        LevelInfo requested = present.FirstOrDefault(level => level.Key == baseKey);
        if ((requested != null) && (Math.Abs(requested.Elevation - baseLevel.Elevation) <= Tolerance))
        {
            baseLevel = requested;
        }
        LevelInfo current = baseLevel;
        // Only the first piece carries an offset from its base level; every later piece starts
        // exactly on its level.
        double offset = bottom - baseLevel.Elevation;
        double start = bottom;
        // Runs one step more than the inner count to add the top piece. Example: levels 0 (key 1),
        // 3 (key 2), 6 (key 3), bottom 0.5, top 8 give pieces 0.5–3 on key 1 with offset 0.5, 3–6
        // on key 2, and 6–8 on key 3 with TopKey -1.
        for (int index = 0; index <= inner.Count; index++)
        {
            LevelSegment segment = new LevelSegment
            {
                BaseKey = current.Key,
                BaseOffset = offset,
                Bottom = start
            };
            if (index < inner.Count)
            {
                segment.TopKey = inner[index].Key;
                segment.Top = inner[index].Elevation;
                current = inner[index];
                offset = 0.0;
                start = inner[index].Elevation;
            }
            else
            {
                segment.TopKey = -1;
                segment.Top = top;
            }
            segments.Add(segment);
        }
        return segments;
    }
}
public static class NumericHelpers
{
    /// <summary>
    /// Returns the fallback unless the value is both wanted and present.
    /// </summary>
    public static double ChooseValue(bool useValue, double? value, double fallback)
    {
        if (!useValue || !value.HasValue)
        {
            return fallback;
        }
        return value.Value;
    }

    /// <summary>
    /// Returns the index of the segment that holds the value, or else the nearest one, or -1 for no
    /// segments; each item holds a start and an end.
    /// </summary>
    public static int FindNearestSegment(IList<double[]> segments, double value)
    {
        if (segments == null || segments.Count == 0)
        {
            return -1;
        }
        int nearest = -1;
        double nearestDistance = double.MaxValue;
        for (int index = 0; index < segments.Count; index++)
        {
            double start = segments[index][0];
            double end = segments[index][1];
            bool isLast = index == segments.Count - 1;
            if (value >= start)
            {
                // Segments are half-open except the last, which also takes its end. Example with
                // [0,3] and [3,6]: 3 gives index 1 and 6 gives index 1.
                if (value < end || (isLast && value <= end))
                {
                    return index;
                }
            }
            // Distance to the closer end of a segment the value lies outside. Example: 7 against
            // [0,3] and [3,6] gives 4 and 1, so index 1.
            double distance = ((value < start) ? (start - value) : (value - end));
            // The 1E-09 margin keeps the earlier segment when two distances tie.
            if (distance < nearestDistance - 1E-09)
            {
                nearest = index;
                nearestDistance = distance;
            }
        }
        return nearest;
    }
}
public static class DimensionMessages
{
    public const string LoseDimensions = "Разделить без размеров";

    public const string KeepDimensions = "Оставить эти целыми";

    private static readonly string NL = Environment.NewLine;

    /// <summary>
    /// Builds the message from string-table pieces with the formatted count and the total, followed
    /// by a blank line and two more lines.
    /// </summary>
    public static string BuildDimensionMessage(int total, int count)
    {
        return Localization.StringTable.StoredText69() + FormatCount(count) +
               Localization.StringTable.StoredText70() + total +
               Localization.StringTable.StoredText71() + NL + NL +
               Localization.StringTable.StoredText72() + NL +
               Localization.StringTable.StoredText73();
    }

    /// <summary>
    /// Picks the text appended to the count from its last digits: counts ending in 11 to 14 use one
    /// text, other counts ending in 1 use another, and everything else uses the first. Example: 11
    /// and 5 share a text, 21 gets the other.
    /// </summary>
    private static string FormatCount(int count)
    {
        int lastTwo = count % 100;
        int last = count % 10;
        if (lastTwo >= 11 && lastTwo <= 14)
        {
            return count + Localization.StringTable.StoredText74();
        }
        if (last == 1)
        {
            return count + Localization.StringTable.StoredText75();
        }

        return count + Localization.StringTable.StoredText74();
    }
}
/// <summary>
/// Convex outline of a room in plan, built only through the factory methods, which return null when
/// no shape with area can be made.
/// </summary>
public sealed class RoomShape
{
    /// <summary>
    /// Hull vertices in counter-clockwise order without repeating the first point; ContainsPoint
    /// relies on this orientation.
    /// </summary>
    private readonly List<double[]> _hull;

    private RoomShape(string name, List<double[]> hull)
    {
        Name = name ?? string.Empty;
        _hull = hull;
        Area = Math.Abs(SignedArea(hull));
    }

    public string Name { get; }

    public double Area { get; }

    /// <summary>
    /// Computes the convex hull of the points; fewer than three hull points or an area under 1E-09
    /// (for example all points on one line) give null.
    /// </summary>
    public static RoomShape CreateFromPoints(string name, IEnumerable<double[]> points)
    {
        List<double[]> hull = ComputeConvexHull(points);
        if (hull.Count < 3 || Math.Abs(SignedArea(hull)) < 1E-09)
        {
            return null;
        }
        return new RoomShape(name, hull);
    }

    /// <summary>
    /// Rectangle from its corner values, passed through the same hull code, so a zero-width or
    /// zero-height box gives null.
    /// </summary>
    public static RoomShape CreateRectangle(string name, double minX, double minY, double maxX, double maxY)
    {
        return CreateFromPoints(name, new double[4][]
        {
            new double[2]
            {
                minX,
                minY
            },
            new double[2]
            {
                maxX,
                minY
            },
            new double[2]
            {
                maxX,
                maxY
            },
            new double[2]
            {
                minX,
                maxY
            }
        });
    }

    /// <summary>
    /// A point is inside unless it lies more than about 0.00328 to the right of any edge, measured
    /// as signed distance from the edge line; points just outside the outline therefore still count
    /// as inside.
    /// </summary>
    public bool ContainsPoint(double x, double y)
    {
        for (int index = 0; index < _hull.Count; index++)
        {
            double[] start = _hull[index];
            double[] end = _hull[(index + 1) % _hull.Count];
            double dx = end[0] - start[0];
            double dy = end[1] - start[1];
            double length = Math.Sqrt(dx * dx + dy * dy);
            // Edges shorter than 1E-12 are skipped to avoid dividing by a near-zero length.
            if (!(length < 1E-12) && (dx * (y - start[1]) - dy * (x - start[0])) / length < -0.0032808398950131233)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Among the outlines holding the point, the smallest area wins, so a room nested in a larger
    /// one is chosen; equal areas are decided by name, and no match gives null.
    /// </summary>
    public static RoomShape FindContainingShape(IEnumerable<RoomShape> shapes, double x, double y)
    {
        return (shapes ?? Enumerable.Empty<RoomShape>()).Where(shape => shape != null && shape.ContainsPoint(x, y)).OrderBy(shape => shape.Area)
            .ThenBy(shape => shape.Name, StringComparer.CurrentCulture)
            .FirstOrDefault();
    }

    /// <summary>
    /// Monotone-chain convex hull: points are sorted by X then Y, near-duplicates dropped, then the
    /// lower and upper chains are built in turn.
    /// </summary>
    private static List<double[]> ComputeConvexHull(IEnumerable<double[]> points)
    {
        // Points with fewer than two values or a NaN coordinate are dropped, and each kept point
        // is copied to its first two values.
        List<double[]> sorted = (points ?? Enumerable.Empty<double[]>()).Where(point =>
            point != null && point.Length >= 2 && !double.IsNaN(point[0]) && !double.IsNaN(point[1])).Select(point => new[]
        {
            point[0],
            point[1]
        }).OrderBy(point => point[0])
                .ThenBy(point => point[1])
            .ToList();
        List<double[]> unique = new List<double[]>();
        foreach (double[] point in sorted)
        {
            // Only a point equal within 1E-09 on both axes to the previous kept point is dropped;
            // the sort puts such points next to each other.
            if (unique.Count <= 0 || !(Math.Abs(unique[unique.Count - 1][0] - point[0]) < 1E-09) ||
                !(Math.Abs(unique[unique.Count - 1][1] - point[1]) < 1E-09))
            {
                unique.Add(point);
            }
        }
        // Too few points for a hull go back unchanged, and CreateFromPoints then rejects them.
        if (unique.Count < 3)
        {
            return unique;
        }
        List<double[]> hull = new List<double[]>();
        foreach (double[] point in unique)
        {
            // A cross product of zero or less removes the middle point, so collinear points never
            // become vertices and the turn stays counter-clockwise.
            while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0.0)
            {
                hull.RemoveAt(hull.Count - 1);
            }
            hull.Add(point);
        }
        // Upper-chain pops stop at this count, so the finished lower chain is never undone.
        int lowerCount = hull.Count + 1;
        for (int index = unique.Count - 2; index >= 0; index--)
        {
            double[] point = unique[index];
            while (hull.Count >= lowerCount && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0.0)
            {
                hull.RemoveAt(hull.Count - 1);
            }
            hull.Add(point);
        }
        // The upper chain ends on the first sorted point, which already starts the hull, so that
        // copy is removed.
        hull.RemoveAt(hull.Count - 1);
        return hull;
    }

    /// <summary>
    /// Twice the signed area of the triangle; positive when the second point lies to the left of
    /// the line from origin through first.
    /// </summary>
    private static double Cross(double[] origin, double[] first, double[] second)
    {
        return (first[0] - origin[0]) * (second[1] - origin[1]) - (first[1] - origin[1]) * (second[0] - origin[0]);
    }

    /// <summary>
    /// Shoelace formula; positive for counter-clockwise vertices.
    /// </summary>
    private static double SignedArea(List<double[]> polygon)
    {
        double sum = 0.0;
        for (int index = 0; index < polygon.Count; index++)
        {
            double[] current = polygon[index];
            double[] next = polygon[(index + 1) % polygon.Count];
            sum += current[0] * next[1] - next[0] * current[1];
        }
        return sum / 2.0;
    }
}
/// <summary>
/// Counters and notes for a split run, turned into a single line of text by Summary.
/// </summary>
public class PieceReport
{
    public int Split { get; set; }

    public int Pieces { get; set; }

    public int Single { get; set; }

    public int Unreadable { get; set; }

    public int TagsRestored { get; set; }

    public int TagsLost { get; set; }

    public int DimensionsLost { get; set; }

    public int Failed { get; set; }

    public List<string> Notes { get; } = new List<string>();

    public List<KeyValuePair<string, int>> Skipped { get; } = new List<KeyValuePair<string, int>>();

    public List<string> Failures { get; } = new List<string>();

    /// <summary>
    /// Counts one skip per reason; a null or empty reason uses a default string-table text, and
    /// reasons keep the order they were first seen.
    /// </summary>
    public void AddSkipped(string reason)
    {
        if (string.IsNullOrEmpty(reason))
        {
            reason = Localization.StringTable.StoredText76();
        }
        for (int index = 0; index < Skipped.Count; index++)
        {
            if (!(Skipped[index].Key != reason))
            {
                // KeyValuePair is immutable, so the entry is replaced with the count raised by
                // one.
                Skipped[index] = new KeyValuePair<string, int>(reason, Skipped[index].Value + 1);
                return;
            }
        }
        Skipped.Add(new KeyValuePair<string, int>(reason, 1));
    }

    /// <summary>
    /// Split and piece counts always appear; tag and dimension counts appear only when above zero,
    /// and other counts go into a detail list appended only when it has entries.
    /// </summary>
    public string Summary
    {
        get
        {
            string text = Localization.StringTable.StoredText77() + Split + Localization.StringTable.StoredText78() + Pieces;
            if (TagsRestored > 0)
            {
                text = text + Localization.StringTable.StoredText79() + TagsRestored;
            }
            if (TagsLost > 0)
            {
                text = text + Localization.StringTable.StoredText80() + TagsLost;
            }
            if (DimensionsLost > 0)
            {
                text = text + Localization.StringTable.StoredText81() + DimensionsLost;
            }
            List<string> details = new List<string>();
            if (Single > 0)
            {
                details.Add(Localization.StringTable.StoredText82() + Single);
            }
            if (Unreadable > 0)
            {
                details.Add(Localization.StringTable.StoredText83() + Unreadable);
            }
            foreach (KeyValuePair<string, int> skipped in Skipped)
            {
                details.Add(skipped.Key + Localization.StringTable.StoredText84() + skipped.Value);
            }
            if (Failed > 0)
            {
                details.Add(Localization.StringTable.StoredText85() + Failed);
            }
            if (details.Count > 0)
            {
                text = text + Localization.StringTable.StoredText86() + string.Join(Localization.StringTable.StoredText87(), details);
            }
            return text;
        }
    }
}
/// <summary>
/// Parses user-entered numbers, accepting either comma or dot as decimal mark, and builds the
/// matching error texts.
/// </summary>
public static class NumberParser
{
    /// <summary>
    /// The pattern text comes from the string table and is used only when the whole input does not
    /// parse as a number.
    /// </summary>
    private static readonly Regex Numbers = new Regex(Localization.StringTable.StoredText95(),
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Trims the text, parses it whole or else from the single regex match in it, and for integer
    /// kinds also requires a whole number in range; errors echo the trimmed input.
    /// </summary>
    public static bool TryParseValue(string text, ValueKind kind, out double value, out string error)
    {
        value = 0.0;
        error = null;
        string trimmed = (text ?? string.Empty).Trim();
        if (!TryParseInvariant(trimmed, out var parsed))
        {
            MatchCollection matches = Numbers.Matches(trimmed);
            if (matches.Count == 0)
            {
                error = Localization.StringTable.StoredText88() + trimmed + Localization.StringTable.StoredText89();
                return false;
            }
            // More than one match is treated as ambiguous and rejected, not parsed from the first
            // match.
            if (matches.Count > 1)
            {
                error = Localization.StringTable.StoredText88() + trimmed + Localization.StringTable.StoredText90();
                return false;
            }
            TryParseInvariant(matches[0].Value, out parsed);
        }
        if (kind == ValueKind.Integer)
        {
            double rounded = Math.Round(parsed);
            // Values within 1E-09 of a whole number are accepted and rounded; the magnitude check
            // allows -2147483647 to 2147483647.
            if (Math.Abs(parsed - rounded) > 1E-09 || Math.Abs(rounded) > 2147483647.0)
            {
                error = Localization.StringTable.StoredText88() + trimmed + Localization.StringTable.StoredText91();
                return false;
            }
            parsed = rounded;
        }
        value = parsed;
        return true;
    }

    /// <summary>
    /// Commas become dots before an invariant parse that allows only a leading sign and a decimal
    /// point, so "1,5" gives 1.5 while thousands separators and exponents fail.
    /// </summary>
    private static bool TryParseInvariant(string text, out double value)
    {
        return double.TryParse((text ?? string.Empty).Replace(',', '.'),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Wraps a parse error with the parameter name for use in a report.
    /// </summary>
    public static string FormatValueMessage(string name, string error)
    {
        return Localization.StringTable.StoredText92() + name + Localization.StringTable.StoredText93() + error + Localization.StringTable.StoredText94();
    }
}
/// <summary>
/// Counters for a parameter-writing run, turned into a single line of text by Summary.
/// </summary>
public class WriteReport
{
    public int Written { get; set; }

    public int NoLevel { get; set; }

    public int NoParameter { get; set; }

    public int AlreadySet { get; set; }

    public int NoSection { get; set; }

    public int Busy { get; set; }

    public int Failed { get; set; }

    public int NotNumber { get; set; }

    public List<string> Failures { get; } = new List<string>();

    /// <summary>
    /// Written always appears; the other counts appear only when above zero, and detail entries
    /// follow a fixed order.
    /// </summary>
    public string Summary
    {
        get
        {
            string text = Localization.StringTable.StoredText96() + Written;
            List<string> details = new List<string>();
            if (NoLevel > 0)
            {
                details.Add(Localization.StringTable.StoredText97() + NoLevel);
            }
            if (NoSection > 0)
            {
                details.Add(Localization.StringTable.StoredText98() + NoSection + Localization.StringTable.StoredText99());
            }
            if (NoParameter > 0)
            {
                details.Add(Localization.StringTable.StoredText100() + NoParameter);
            }
            if (NotNumber > 0)
            {
                details.Add(Localization.StringTable.StoredText101() + NotNumber);
            }
            if (Busy > 0)
            {
                details.Add(Localization.StringTable.StoredText102() + Busy);
            }
            if (Failed > 0)
            {
                details.Add(Localization.StringTable.StoredText103() + Failed);
            }
            // AlreadySet is added to the main text, not the detail list, so it comes before the
            // details in the output.
            if (AlreadySet > 0)
            {
                text = text + Localization.StringTable.StoredText104() + AlreadySet;
            }
            if (details.Count > 0)
            {
                text = text + Localization.StringTable.StoredText86() + string.Join(Localization.StringTable.StoredText87(), details);
            }
            return text;
        }
    }
}
/// <summary>
/// Cuts a list of texts to a short preview for display.
/// </summary>
public static class ListPreview
{
    public const int Shown = 10;

    public static List<string> LimitPreview(IList<string> items)
    {
        List<string> preview = new List<string>();
        if (items == null)
        {
            return preview;
        }
        preview.AddRange(items.Take(Shown));
        // A last line reports how many items were left out. Example: 13 items give the first 10
        // plus a line with 3.
        if (items.Count > Shown)
        {
            preview.Add(Localization.StringTable.StoredText105() + (items.Count - Shown) + Localization.StringTable.StoredText60());
        }
        return preview;
    }
}
