/*
 * Gathers the straight grid lines of a plan view, either from the selection or from every grid in
 * the view plus grids from link instances, and places chain dimensions across groups of parallel
 * grids. Curved grids are only counted and get no GridLine. Linked grid ends are moved into host
 * coordinates and flattened to the height of the first host grid (or the view origin). A linked
 * line is dropped when it lies within 1 mm of a line already collected. TryCreateChain sorts a
 * parallel group across its direction, puts the dimension line past the perpendicular grids or the
 * chain ends, and creates nothing when the conflict checker reports a clash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PlanDimensions
{
	public static class GridDimensioner
	{
		public class GridReport
		{
			public int Chains { get; set; }

			public int Grids { get; set; }

			public int Duplicates { get; set; }

			public int Curved { get; set; }

			public List<string> Failures { get; } = new List<string>();

			public List<string> Notes { get; } = new List<string>();

		}

		/// <summary>
		/// Count includes curved grids, which have no entry in Lines, so Count can be above zero
		/// while Lines is empty.
		/// </summary>
		public class GridSet
		{
			public int Curved { get; set; }

			public List<GridLine> Lines { get; } = new List<GridLine>();

			/// <summary>
			/// Counts only the linked lines that survived the duplicate check.
			/// </summary>
			public int Linked { get; set; }

			public int Count
			{
				get
				{
					return Lines.Count + Curved;
				}
			}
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
				get
				{
					return (End - Start).Normalize();
				}
			}

			public XYZ Origin
			{
				get
				{
					return Start;
				}
			}

			/// <summary>
			/// Maps the link grid's bound line through the link's total transform into host
			/// coordinates, then flattens both ends onto the plane normal to dir at dirOrigin so
			/// linked grids line up with host grids drawn at another elevation. Returns null for a
			/// non-line or unbound curve, for ends closer than 1e-6 ft (a grid running along dir),
			/// for a failed link reference, or on any exception.
			/// </summary>
			internal static GridLine CreateLinkedGridLine(Grid g, RevitLinkInstance inst, Transform t, XYZ dir, double dirOrigin)
			{
				try
				{
					Line line = g.Curve as Line;
					if (line == null || !line.IsBound)
					{
						return null;
					}
					XYZ startPoint = ProjectToPlane(t.OfPoint(line.GetEndPoint(0)), dir, dirOrigin);
					XYZ endPoint = ProjectToPlane(t.OfPoint(line.GetEndPoint(1)), dir, dirOrigin);
					if (startPoint.DistanceTo(endPoint) < 1E-06)
					{
						return null;
					}
					// The host view's dimension can only point into the linked document through a
					// link reference, not the plain element reference.
					Reference obj = new Reference(g).CreateLinkReference(inst);
					if (obj == null)
					{
						return null;
					}
					return new GridLine
					{
						Grid = g,
						Start = startPoint,
						End = endPoint,
						Reference = obj,
						Name = g.Name + MessageText.Ec() + inst.Name + MessageText.cO()
					};
				}
				catch
				{
					return null;
				}
			}

			/// <summary>
			/// Slides p along dir until its dot product with dir equals dirOrigin. Example: dir
			/// (0,0,1), dirOrigin 10, p (3,4,2) has dot 2, so the result is p + (0,0,8) = (3,4,10).
			/// </summary>
			private static XYZ ProjectToPlane(XYZ p, XYZ dir, double dirOrigin)
			{
				return p + dir * (dirOrigin - p.DotProduct(dir));
			}

			/// <summary>
			/// Prefers the view-specific extents, which are the grid as drawn in this view, and
			/// falls back to the model extents when those are empty or throw. Only the first curve
			/// is used, and it must be a Line. The reference points at the host grid itself.
			/// </summary>
			public static GridLine CreateGridLine(Grid g, View v)
			{
				if (g == null || v == null)
				{
					return null;
				}
				IList<Curve> curvesInView;
				try
				{
					curvesInView = g.GetCurvesInView(DatumExtentType.ViewSpecific, v);
				}
				catch
				{
					curvesInView = null;
				}
				if (curvesInView == null || curvesInView.Count == 0)
				{
					try
					{
						curvesInView = g.GetCurvesInView(DatumExtentType.Model, v);
					}
					catch
					{
						return null;
					}
				}
				if (curvesInView == null || curvesInView.Count == 0)
				{
					return null;
				}
				if (!(curvesInView[0] is Line line))
				{
					return null;
				}
				return new GridLine
				{
					Grid = g,
					Start = line.GetEndPoint(0),
					End = line.GetEndPoint(1),
					Reference = new Reference(g),
					Name = g.Name
				};
			}
		}

		/// <summary>
		/// One millimetre in Revit's internal feet (1/304.8). IsDuplicate uses the same value as a
		/// literal.
		/// </summary>
		private const double MmToFeet = 0.0032808398950131233;

		private const double AngleTolerance = 0.01;

		/// <summary>
		/// When no selected element yields a grid, the whole view is used and usedAllGrids turns
		/// true. Because Count includes curved grids, a selection of only curved grids returns a
		/// set with no lines and leaves usedAllGrids false. A failing selection read is swallowed
		/// and leads to the fallback.
		/// </summary>
		public static GridSet CollectGridsFromSelection(UIDocument uiDocument, out bool usedAllGrids)
		{
			usedAllGrids = false;
			GridSet result = new GridSet();
			if (uiDocument == null || uiDocument.Document == null || uiDocument.ActiveView == null)
			{
				return result;
			}
			Document document = uiDocument.Document;
			View activeView = uiDocument.ActiveView;
			try
			{
				ICollection<ElementId> selectedElementIds = uiDocument.Selection.GetElementIds();
				foreach (ElementId item in selectedElementIds)
				{
					AddGrid(result, document.GetElement(item) as Grid, activeView);
				}
			}
			catch
			{
			}
			if (result.Count > 0)
			{
				return result;
			}
			usedAllGrids = true;
			return CollectGridsInView(document, activeView);
		}

		/// <summary>
		/// Host grids are added before linked ones because AddLinkedGrids takes its flattening
		/// height from the first host line. A failing host collector leaves the set partial, but
		/// links are still added.
		/// </summary>
		public static GridSet CollectGridsInView(Document document, View view)
		{
			GridSet result = new GridSet();
			if (document == null || view == null)
			{
				return result;
			}
			try
			{
				FilteredElementCollector filteredElementCollector = new FilteredElementCollector(document, view.Id);
				IList<Grid> grids = filteredElementCollector.OfCategory(BuiltInCategory.OST_Grids).WhereElementIsNotElementType().OfType<Grid>().ToList();
				foreach (Grid g in grids)
				{
					AddGrid(result, g, view);
				}
			}
			catch
			{
			}
			AddLinkedGrids(document, view, result);
			return result;
		}

		/// <summary>
		/// If IsCurved cannot be read, the grid is treated as straight, and CreateGridLine still
		/// rejects it when its curve is not a Line.
		/// </summary>
		private static void AddGrid(GridSet gridSet, Grid grid, View view)
		{
			if (grid == null)
			{
				return;
			}
			bool isCurved;
			try
			{
				isCurved = grid.IsCurved;
			}
			catch
			{
				isCurved = false;
			}
			if (isCurved)
			{
				gridSet.Curved++;
				return;
			}
			GridLine gridLine = GridLine.CreateGridLine(grid, view);
			if (gridLine != null)
			{
				gridSet.Lines.Add(gridLine);
			}
		}

		private static void AddLinkedGrids(Document document, View view, GridSet gridSet)
		{
			// No linked grids are added unless DimensionNamer.A returns true for the view type's
			// name.
			if (!DimensionNamer.A(view.ViewType.ToString()))
			{
				return;
			}
			IList<RevitLinkInstance> list;
			try
			{
				list = (from e in new FilteredElementCollector(document, view.Id).OfClass(typeof(RevitLinkInstance))
					select e).Cast<RevitLinkInstance>().ToList();
			}
			catch
			{
				return;
			}
			XYZ viewDirection = view.ViewDirection.Normalize();
			// This is the level along the view direction that every linked end point is flattened
			// to.
			double dirOrigin = ((gridSet.Lines.Count > 0) ? gridSet.Lines[0].Start.DotProduct(viewDirection) : view.Origin.DotProduct(viewDirection));
			foreach (RevitLinkInstance item in list)
			{
				Document linkDocument;
				Transform totalTransform;
				try
				{
					linkDocument = item.GetLinkDocument();
					totalTransform = item.GetTotalTransform();
				}
				catch
				{
					continue;
				}
				if (linkDocument == null || totalTransform == null)
				{
					continue;
				}
				IList<Grid> linkedGrids;
				try
				{
					// This collector has no view filter, so every grid of the linked document is
					// taken, not only the ones visible in the view.
					FilteredElementCollector filteredElementCollector = new FilteredElementCollector(linkDocument);
					linkedGrids = filteredElementCollector.OfCategory(BuiltInCategory.OST_Grids).WhereElementIsNotElementType().OfType<Grid>().ToList();
				}
				catch
				{
					continue;
				}
				foreach (Grid linkedGrid in linkedGrids)
				{
					bool isCurved;
					try
					{
						isCurved = linkedGrid.IsCurved;
					}
					catch
					{
						isCurved = false;
					}
					if (isCurved)
					{
						gridSet.Curved++;
						continue;
					}
					GridLine b = GridLine.CreateLinkedGridLine(linkedGrid, item, totalTransform, viewDirection, dirOrigin);
					// A linked line is compared with every line already in the set, including
					// earlier linked ones, so overlapping grids from several links are kept once.
					if (b != null && !gridSet.Lines.Any((GridLine l) => IsDuplicate(l, b)))
					{
						gridSet.Lines.Add(b);
						gridSet.Linked++;
					}
				}
			}
		}

		/// <summary>
		/// Treats two lines as one when they are parallel and their perpendicular gap is under 1
		/// mm; position along the line is ignored. Example: first runs along X from the origin and
		/// second starts at (5, 0.002, 0); the perpendicular part is (0, 0.002, 0), and 0.002 &lt;
		/// 0.00328, so it is a duplicate.
		/// </summary>
		private static bool IsDuplicate(GridLine first, GridLine second)
		{
			if (!AreParallel(first.Direction, second.Direction))
			{
				return false;
			}
			XYZ offset = second.Start - first.Start;
			XYZ perpendicular = offset - first.Direction * offset.DotProduct(first.Direction);
			return perpendicular.GetLength() < 0.0032808398950131233;
		}

		/// <summary>
		/// Lists at most five names and adds the MessageText.cS text when there are more.
		/// </summary>
		private static string FormatNames(IList<GridLine> lines)
		{
			return string.Join(MessageText.BD(), (from l in lines
				select l.Name).Take(5)) + ((lines.Count > 5) ? MessageText.cS() : string.Empty);
		}

		/// <summary>
		/// Groups greedily: each line joins the first group whose seed line is parallel to it, so
		/// membership is tested against the seed only. Single-line groups are dropped because a
		/// chain needs two references.
		/// </summary>
		private static List<List<GridLine>> GroupParallel(IList<GridLine> lines)
		{
			List<List<GridLine>> list = new List<List<GridLine>>();
			foreach (GridLine line in lines)
			{
				List<GridLine> group = list.FirstOrDefault((List<GridLine> ch) => AreParallel(ch[0].Direction, line.Direction));
				if (group == null)
				{
					group = new List<GridLine>();
					list.Add(group);
				}
				group.Add(line);
			}
			return list.Where((List<GridLine> c) => c.Count >= 2).ToList();
		}

		/// <summary>
		/// For unit vectors the cross product length is the sine of the angle between them, so 0.01
		/// allows about 0.57 degrees. Opposite directions also count as parallel.
		/// </summary>
		private static bool AreParallel(XYZ first, XYZ second)
		{
			return first.CrossProduct(second).GetLength() < 0.01;
		}

		/// <summary>
		/// A false return with conflict false means geometry or creation failed. Conflict is set
		/// only when the checker rejects the placement. A new dimension is appended to created.
		/// </summary>
		private static bool TryCreateChain(Document document, View view, IList<GridLine> chain, IList<GridLine> allLines, double offset, bool horizontalSide, bool verticalSide, DimensionType dimensionType, DimensionFactory.ConflictChecker conflictChecker, IList<Dimension> created, out bool conflict)
		{
			conflict = false;
			// Fixes the sign so positions along the chain compare the same way however the grids
			// were drawn.
			XYZ direction = NormalizeDirection(chain[0].Direction);
			// Gives the in-view direction across the grids. It is zero when the grids run along
			// the view direction.
			XYZ across = view.ViewDirection.CrossProduct(direction);
			if (across.IsZeroLength())
			{
				return false;
			}
			across = across.Normalize();
			// Sorting across the grids puts the outermost grids first and last, and appends the
			// references in order.
			List<GridLine> list = chain.OrderBy((GridLine l) => l.Origin.DotProduct(across)).ToList();
			if (!TryGetDimensionLineOffset(view, chain, allLines, direction, offset, horizontalSide, verticalSide, out var dimLineOffset))
			{
				return false;
			}
			GridLine firstLine = list.First();
			GridLine lastLine = list.Last();
			// Slides each end grid's origin along the grid direction to the offset, so the
			// dimension line crosses the chain at right angles. Example: direction (0,1,0), offset
			// 50, origin (0,10,0) gives (0,50,0).
			XYZ start = firstLine.Origin + direction * (dimLineOffset - firstLine.Origin.DotProduct(direction));
			XYZ end = lastLine.Origin + direction * (dimLineOffset - lastLine.Origin.DotProduct(direction));
			// The length is zero when all grids sit at the same position across.
			if (start.DistanceTo(end) < 1E-06)
			{
				return false;
			}
			ReferenceArray referenceArray = new ReferenceArray();
			foreach (GridLine item in list)
			{
				referenceArray.Append(item.Reference);
			}
			Line line = Line.CreateBound(start, end);
			DimensionFactory.DimensionPlacement placement = DimensionFactory.A(referenceArray, start, end);
			if (conflictChecker.A(placement))
			{
				conflict = true;
				return false;
			}
			// A null dimension type means the document's default type is used.
			Dimension dimension = ((dimensionType != null) ? document.Create.NewDimension(view, line, referenceArray, dimensionType) : document.Create.NewDimension(view, line, referenceArray));
			if (dimension == null)
			{
				return false;
			}
			created.Add(dimension);
			return true;
		}

		/// <summary>
		/// Finds where the dimension line sits along the grid direction. Grids perpendicular to the
		/// chain (|dot| &lt; 0.01) mark the extent, and the line goes offset past the largest or
		/// smallest of their positions, as GeometryMath.A chooses from the view right and up
		/// components and the side flags. Example: perpendicular grids at 0 and 30, offset 5: max
		/// side gives 35, min side gives -5. With no perpendicular grids, the chain's own end
		/// points are used.
		/// </summary>
		private static bool TryGetDimensionLineOffset(View view, IList<GridLine> chain, IList<GridLine> allLines, XYZ direction, double offset, bool horizontalSide, bool verticalSide, out double lineOffset)
		{
			lineOffset = 0.0;
			List<double> list = (from l in allLines.Where((GridLine d) => Math.Abs(NormalizeDirection(d.Direction).DotProduct(direction)) < 0.01)
				select l.Origin.DotProduct(direction)).ToList();
			XYZ rightDirection = view.RightDirection.Normalize();
			bool useMax = GeometryMath.A(direction.DotProduct(rightDirection), direction.DotProduct(view.UpDirection.Normalize()), horizontalSide, verticalSide);
			if (list.Count > 0)
			{
				lineOffset = (useMax ? (list.Max() + offset) : (list.Min() - offset));
				return true;
			}
			List<double> endValues = (from pt in chain.SelectMany((GridLine end) => new double[2]
				{
					end.Start.DotProduct(direction),
					end.End.DotProduct(direction)
				})
				select pt).ToList();
			// The list is empty only when the chain is empty.
			if (endValues.Count == 0)
			{
				return false;
			}
			lineOffset = (useMax ? (endValues.Max() + offset) : (endValues.Min() - offset));
			return true;
		}

		/// <summary>
		/// Flips the vector so its larger component is non-negative; a tie goes to Y. Example: (-1,
		/// 0.2, 0) becomes (1, -0.2, 0), and (0.7, -0.7, 0) becomes (-0.7, 0.7, 0). Null gives
		/// BasisX.
		/// </summary>
		private static XYZ NormalizeDirection(XYZ direction)
		{
			if (direction == null)
			{
				return XYZ.BasisX;
			}
			if (Math.Abs(direction.Y) >= Math.Abs(direction.X))
			{
				if (!(direction.Y < 0.0))
				{
					return direction;
				}
				return -direction;
			}
			if (!(direction.X < 0.0))
			{
				return direction;
			}
			return -direction;
		}

		/// <summary>
		/// Returns linear-style types sorted by name in the current culture. A collector failure
		/// returns an empty list.
		/// </summary>
		public static List<DimensionType> GetDimensionTypes(Document document)
		{
			List<DimensionType> result = new List<DimensionType>();
			if (document == null)
			{
				return result;
			}
			try
			{
				FilteredElementCollector source = new FilteredElementCollector(document);
				result = source.OfClass(typeof(DimensionType)).Cast<DimensionType>()
					.Where(IsLinearStyleType)
					.OrderBy((DimensionType t) => t.Name, StringComparer.CurrentCulture)
					.ToList();
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// A type whose style cannot be read is treated as not linear.
		/// </summary>
		private static bool IsLinearStyleType(DimensionType type)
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
	}
}
