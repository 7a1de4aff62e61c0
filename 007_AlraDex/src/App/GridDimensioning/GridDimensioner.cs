/*
 * Gathers straight grid lines for a Revit view and holds helpers for dimensioning parallel groups
 * of them. CollectGridsFromSelection takes grids from the current selection and falls back to
 * scanning the active view when none are found. The view scan also pulls grids from linked models
 * in plan views; these are projected into the host plane and skipped when they coincide with a
 * line already collected. Curved grids are counted but not turned into GridLine records. The
 * private helpers group lines by direction, place the dimension line beyond the perpendicular
 * grids, and create a Dimension unless the registry reports its position as taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Resources;

namespace App.GridDimensioning
{
    public static class GridDimensioner
    {
        /// <summary>
        /// Revit's internal length unit is the foot, so this is one millimetre in feet; SameLine
        /// uses it as the coincidence distance.
        /// </summary>
        private const double MmToFeet = 1.0 / 304.8;
        /// <summary>
        /// Compared with the cross-product length of unit vectors, that is, the sine of the angle
        /// between them, which is about 0.57 degrees.
        /// </summary>
        private const double AngleTolerance = 0.01;

        /// <summary>
        /// fromView reports whether the result came from the view scan rather than from the
        /// selection.
        /// </summary>
        public static GridSelection CollectGridsFromSelection(UIDocument uidoc, out bool fromView)
        {
            fromView = false;

            GridSelection data = new GridSelection();
            if (uidoc == null || uidoc.Document == null || uidoc.ActiveView == null)
            {
                return data;
            }

            Document doc = uidoc.Document;
            View view = uidoc.ActiveView;

            try
            {
                // Selected elements that are not grids become null through the as cast, and
                // AddGrid ignores them.
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    AddGrid(data, doc.GetElement(id) as Grid, view);
                }
            }
            catch
            {
                // Fall through to the active-view scan.
            }

            // Count includes curved grids, so a selection holding only curved grids still counts
            // as found, suppresses the view scan and returns no lines.
            if (data.Count > 0)
            {
                return data;
            }

            fromView = true;
            return CollectGridsInView(doc, view);
        }

        public static GridSelection CollectGridsInView(Document doc, View view)
        {
            GridSelection data = new GridSelection();
            if (doc == null || view == null)
            {
                return data;
            }

            try
            {
                // Restricting the collector to the view id limits it to grids visible in that
                // view.
                foreach (Grid grid in new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_Grids)
                    .WhereElementIsNotElementType()
                    .OfType<Grid>())
                {
                    AddGrid(data, grid, view);
                }
            }
            catch
            {
            }

            // Grids from linked models are added only for plan views.
            LinkSource(doc, view, data);
            return data;
        }

        private static void AddGrid(GridSelection data, Grid g, View view)
        {
            if (g == null)
            {
                return;
            }

            // A grid whose IsCurved throws is treated as straight, and FromGridInView then rejects
            // it if its curve is not a line.
            bool curved;
            try
            {
                curved = g.IsCurved;
            }
            catch
            {
                curved = false;
            }

            // Curved grids are not dimensioned; they are only counted.
            if (curved)
            {
                data.Curved++;
                return;
            }

            // FromGridInView can return null, for example when the grid has no curve in the view;
            // such grids are dropped without being counted.
            GridLine line = GridLine.FromGridInView(g, view);
            if (line != null)
            {
                data.Lines.Add(line);
            }
        }

        private static void LinkSource(Document doc, View view, GridSelection data)
        {
            // The view type's enum name goes to ViewNameRules; other view types get no linked
            // grids.
            if (!ViewNameRules.IsPlanName(view.ViewType.ToString()))
            {
                return;
            }

            List<RevitLinkInstance> links;
            try
            {
                links = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .ToList();
            }
            catch
            {
                return;
            }

            // Unit normal of the view plane; every linked endpoint is projected onto a plane with
            // this normal.
            XYZ across = view.ViewDirection.Normalize();
            // The plane height comes from the first host line's start point, or from the view
            // origin when no host grid was collected, so linked lines sit at the host grid
            // elevation.
            double offset = data.Lines.Count > 0 ? data.Lines[0].Start.DotProduct(across) : view.Origin.DotProduct(across);
            foreach (RevitLinkInstance ri in links)
            {
                Document linked;
                Transform transform;
                try
                {
                    linked = ri.GetLinkDocument();
                    transform = ri.GetTotalTransform();
                }
                catch
                {
                    continue; // link is unloaded or unsupported
                }

                if (linked == null || transform == null)
                {
                    continue;
                }

                List<Grid> linkedGrids;
                try
                {
                    linkedGrids = new FilteredElementCollector(linked)
                        .OfCategory(BuiltInCategory.OST_Grids)
                        .WhereElementIsNotElementType()
                        .OfType<Grid>()
                        .ToList();
                }
                catch
                {
                    continue;
                }

                foreach (Grid g in linkedGrids)
                {
                    bool curved;
                    try
                    {
                        curved = g.IsCurved;
                    }
                    catch
                    {
                        curved = false;
                    }

                    if (curved)
                    {
                        data.Curved++;
                        continue;
                    }

                    // data.Lines already holds the host lines and the linked lines accepted so
                    // far, so the duplicate check covers both.
                    GridLine line = GridLine.FromLinkedGrid(g, ri, transform, across, offset);
                    // Link geometry must not duplicate a host-model grid on
                    // the same orientation/origin.
                    if (line != null && !data.Lines.Any(x => SameLine(x, line)))
                    {
                        data.Lines.Add(line);
                        // Linked counts only the linked lines that were accepted, not those
                        // dropped as duplicates.
                        data.Linked++;
                    }
                }
            }
        }

        /// <summary>
        /// Lines match when they are parallel within AngleTolerance and b's start lies less than 1
        /// mm from the infinite line through a; their extents are not compared.
        /// </summary>
        private static bool SameLine(GridLine a, GridLine b)
        {
            if (!Same(a.Direction, b.Direction))
            {
                return false;
            }

            // Removing the component of d along a's direction leaves the perpendicular offset: d =
            // (3, 0.002, 0) on an X-direction line gives 0.002 ft, about 0.6 mm, so the lines
            // coincide.
            XYZ d = b.Start - a.Start;
            return (d - a.Direction * d.DotProduct(a.Direction)).GetLength() < MmToFeet;
        }

        /// <summary>Sequence label for a run: the names of at most five
        /// members, followed by an ellipsis when there are more.</summary>
        private static string Seq(IList<GridLine> run)
        {
            // Seven lines, for example, give the first five names joined by the separator plus the
            // ellipsis text.
            return string.Join(StringTable.GetString110(), run.Select(x => x.Name).Take(5))
                + (run.Count > 5 ? StringTable.GetString277() : string.Empty);
        }

        /// <summary>Groups the lines by direction; only groups of at least two
        /// lines are returned.</summary>
        private static List<List<GridLine>> Chains(IList<GridLine> members)
        {
            List<List<GridLine>> chains = new List<List<GridLine>>();
            foreach (GridLine g in members)
            {
                // Each line joins the first group whose first member is parallel to it; opposite
                // directions count as parallel because the cross product ignores sign.
                List<GridLine> chain = chains.FirstOrDefault(c =>
                    Same(c[0].Direction, g.Direction));
                if (chain == null)
                {
                    chain = new List<GridLine>();
                    chains.Add(chain);
                }

                chain.Add(g);
            }

            // Single lines are dropped because a dimension needs at least two references.
            return chains.Where(c => c.Count >= 2).ToList();
        }

        private static bool Same(XYZ a, XYZ b)
        {
            return a.CrossProduct(b).GetLength() < AngleTolerance;
        }

        /// <summary>Draw one dimension across a set of parallel grid lines.</summary>
        private static bool Dimension(Document doc, View view, IList<GridLine> set,
            IList<GridLine> other, double offset, DimensionType type, DimensionKeys.IKeyRegistry registry,
            IList<Dimension> made, out bool occupied)
        {
            occupied = false;
            // Axis flips the direction to a canonical sign, so grids drawn in opposite directions
            // give the same along vector.
            XYZ along = Axis(set[0].Direction);
            // across lies in the view plane, perpendicular to the grids; zero length means the
            // grids run along the view direction and cannot be dimensioned in this view.
            XYZ across = view.ViewDirection.CrossProduct(along);
            if (across.IsZeroLength())
            {
                return false;
            }

            across = across.Normalize();
            // Sorting by position across orders the references from one side to the other.
            List<GridLine> ordered = set.OrderBy(x => x.Origin.DotProduct(across)).ToList();
            double coordinate;
            if (!Coordinate(view, set, other, along, offset, out coordinate))
            {
                return false;
            }

            GridLine first = ordered.First();
            GridLine last = ordered.Last();
            // Both end points slide along their grids to the chosen coordinate, so the dimension
            // line runs perpendicular to the grids between the two outermost ones.
            XYZ origin1 = first.Origin + along * (coordinate - first.Origin.DotProduct(along));
            XYZ origin2 = last.Origin + along * (coordinate - last.Origin.DotProduct(along));
            // When the outer lines coincide there is no length to dimension.
            if (origin1.DistanceTo(origin2) < 1e-6)
            {
                return false;
            }

            ReferenceArray refs = new ReferenceArray();
            foreach (GridLine member in ordered)
            {
                refs.Append(member.Reference);
            }

            Line reference = Line.CreateBound(origin1, origin2);
            DimensionKeys.DimensionKey position = DimensionKeys.A(refs, origin1, origin2);
            // When the registry reports the position as taken, occupied lets the caller tell this
            // apart from a creation failure, and no dimension is created.
            if (registry.A(position))
            {
                occupied = true;
                return false;
            }

            // With no type given, the overload without a type argument is called.
            Dimension dim = type != null
                ? doc.Create.NewDimension(view, reference, refs, type)
                : doc.Create.NewDimension(view, reference, refs);
            if (dim == null)
            {
                return false;
            }

            made.Add(dim);
            return true;
        }

        private static bool Coordinate(View view, IList<GridLine> set, IList<GridLine> other,
            XYZ along, double offset, out double value)
        {
            value = 0d;
            // Only lines of the other set that lie nearly perpendicular to along contribute, each
            // by its origin's coordinate along the grids.
            List<double> outside = other
                .Where(x => Math.Abs(Axis(x.Direction).DotProduct(along)) < AngleTolerance)
                .Select(x => x.Origin.DotProduct(along))
                .ToList();
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            double acrossUp = along.DotProduct(up);
            double acrossRight = along.DotProduct(right);
            // positive chooses the side: when along is mostly vertical in the view it follows the
            // up direction, otherwise it is true when along points left; along equal to up gives
            // Max plus offset.
            bool positive = Math.Abs(acrossUp) >= Math.Abs(acrossRight)
                ? acrossUp > 0d
                : acrossRight < 0d;
            if (outside.Count > 0)
            {
                // With crossing origins at 0 and 30 and an offset of 5, positive gives 35 and
                // otherwise -5, so the dimension sits beyond the outermost crossing grid.
                value = positive ? outside.Max() + offset : outside.Min() - offset;
                return true;
            }

            // With no crossing grids, the set's own end points bound the position.
            List<double> local = set
                .SelectMany(x => new[] { x.Start.DotProduct(along), x.End.DotProduct(along) })
                .ToList();
            // Only an empty set leaves no end points, and then no coordinate can be chosen.
            if (local.Count == 0)
            {
                return false;
            }

            value = positive ? local.Max() + offset : local.Min() - offset;
            return true;
        }

        /// <summary>
        /// Makes the larger component of d non-negative, with Y winning ties: (1,-1,0) becomes
        /// (-1,1,0) and (-2,1,0) becomes (2,-1,0); null gives the X basis.
        /// </summary>
        private static XYZ Axis(XYZ d)
        {
            if (d == null)
            {
                return XYZ.BasisX;
            }

            if (Math.Abs(d.Y) >= Math.Abs(d.X))
            {
                return d.Y < 0d ? -d : d;
            }

            return d.X < 0d ? -d : d;
        }

        public static List<DimensionType> GetDimensionTypes(Document doc)
        {
            List<DimensionType> result = new List<DimensionType>();
            if (doc == null)
            {
                return result;
            }

            try
            {
                // Keeps only linear dimension styles, sorted by name in the current culture; if
                // the collector fails, the list stays empty.
                result = new FilteredElementCollector(doc)
                    .OfClass(typeof(DimensionType))
                    .Cast<DimensionType>()
                    .Where(IsLinearStyle)
                    .OrderBy(x => x.Name, StringComparer.CurrentCulture)
                    .ToList();
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// A style that cannot be read counts as non-linear.
        /// </summary>
        private static bool IsLinearStyle(DimensionType type)
        {
            try
            {
                return type.StyleType == DimensionStyleType.Linear;
            }
            catch
            {
                return false;
            }
        }

        public class GridReport
        {
            public int Chains { get; set; }
            public int Grids { get; set; }
            public int Duplicates { get; set; }
            public int Curved { get; set; }
            public List<string> Failures { get; } = new List<string>();
            public List<string> Notes { get; } = new List<string>();
        }

        public class GridSelection
        {
            public int Curved { get; set; }
            public int Linked { get; set; }

            public int Count
            {
                // Curved grids are counted here even though they have no entry in Lines.
                get { return Lines.Count + Curved; }
            }

            public List<GridLine> Lines { get; } = new List<GridLine>();
        }

        public class GridLine
        {
            public Grid Grid { get; set; }
            public XYZ Start { get; set; }
            public XYZ End { get; set; }
            public Reference Reference { get; set; }
            public string Name { get; set; }

            public XYZ Direction
            {
                get { return (End - Start).Normalize(); }
            }

            /// <summary>
            /// Origin is Start, so Dimension and Coordinate measure each line's position from its
            /// start point.
            /// </summary>
            public XYZ Origin
            {
                get { return Start; }
            }

            internal static GridLine FromLinkedGrid(Grid grid, RevitLinkInstance link,
                Transform transform, XYZ normal, double offset)
            {
                try
                {
                    Line line = grid.Curve as Line;
                    if (line == null || !line.IsBound)
                    {
                        return null;
                    }

                    // Both transformed end points are flattened onto the host plane so that linked
                    // geometry lines up with host lines.
                    XYZ start = Project(transform.OfPoint(line.GetEndPoint(0)), normal, offset);
                    XYZ end = Project(transform.OfPoint(line.GetEndPoint(1)), normal, offset);
                    if (start.DistanceTo(end) < 1e-6)
                    {
                        return null;
                    }

                    // A link reference lets the dimension in the host refer to a grid inside the
                    // linked document.
                    Reference reference = new Reference(grid).CreateLinkReference(link);
                    if (reference == null)
                    {
                        return null;
                    }

                    return new GridLine
                    {
                        Grid = grid,
                        Start = start,
                        End = end,
                        Reference = reference,
                        Name = grid.Name + StringTable.GetString381() + link.Name + StringTable.GetString382()
                    };
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Moves the point along the unit normal until its dot product with the normal equals
            /// offset: normal (0,0,1), offset 10 and point (2,3,4) give (2,3,10).
            /// </summary>
            private static XYZ Project(XYZ point, XYZ normal, double offset)
            {
                return point + normal * (offset - point.DotProduct(normal));
            }

            public static GridLine FromGridInView(Grid grid, View view)
            {
                if (grid == null || view == null)
                {
                    return null;
                }

                IList<Curve> curves;
                try
                {
                    // View-specific extents are tried first; model extents are used when that call
                    // fails or returns no curves.
                    curves = grid.GetCurvesInView(DatumExtentType.ViewSpecific, view);
                }
                catch
                {
                    curves = null;
                }

                if (curves == null || curves.Count == 0)
                {
                    try
                    {
                        curves = grid.GetCurvesInView(DatumExtentType.Model, view);
                    }
                    catch
                    {
                        return null;
                    }
                }

                if (curves == null || curves.Count == 0)
                {
                    return null;
                }

                // Only the first curve is used, and a curve that is not a line yields null.
                Line line = curves[0] as Line;
                if (line == null)
                {
                    return null;
                }

                return new GridLine
                {
                    Grid = grid,
                    Start = line.GetEndPoint(0),
                    End = line.GetEndPoint(1),
                    Reference = new Reference(grid),
                    Name = grid.Name
                };
            }
        }
    }
}
