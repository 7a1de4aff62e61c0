/*
 * Gives each enabled side of a view (top, bottom, left, right) the walls that lie outermost in
 * that side's outward direction, and turns wall faces, inserts, neighbouring walls and grids into
 * dimension-chain entries. Each wall gets one extent along the outward direction. The largest
 * extent sets the side line, and parallel walls close to it are kept. Every entry stores a
 * reference and its position projected onto the side's measuring axis. ChainReport counts the
 * results and formats them as a summary.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Dimensions;
namespace App.GridDimensioning { public static class WallDimensioner {
/// <summary>
/// Conversion factor, equal to 1/304.8.
/// </summary>
private const double MmToFeet = 0.0032808398950131233;
/// <summary>
/// Tolerance in feet for deciding that a wall still lies on the outer side line.
/// </summary>
private static readonly double SideBand = 0.984251968503937;
/// <summary>
/// A failing Width read returns 0, so the extent uses only the wall's location line.
/// </summary>
private static double GetWallWidth(Wall wall) {
try {
return wall.Width;
} catch {
return 0;
}
}
/// <summary>
/// Along is the axis a side's chain measures along. Outward points away from the plan on that side.
/// </summary>
private class SideFrame {
public XYZ Along;
public XYZ Outward;
public string Title;
}
/// <summary>
/// Yields lazily, in the order top, bottom, left, right, and only for the sides the config enables.
/// Left and right chains measure along the view's up direction.
/// </summary>
private static IEnumerable<SideFrame> GetSideFrames(View view, OuterDimConfig config) {
XYZ right = view.RightDirection.Normalize();
XYZ up = view.UpDirection.Normalize();
if (config.SideTop) yield return new SideFrame { Along = right, Outward = up, Title = Resources.StringTable.GetString105() };
if (config.SideBottom) yield return new SideFrame { Along = right, Outward = -up, Title = Resources.StringTable.GetString106() };
if (config.SideLeft) yield return new SideFrame { Along = up, Outward = -right, Title = Resources.StringTable.GetString107() };
if (config.SideRight) yield return new SideFrame { Along = up, Outward = right, Title = Resources.StringTable.GetString108() };
}
/// <summary>
/// Returns double.MinValue for walls without a straight location line, which marks them as skipped.
/// A face offset that is not NaN takes precedence. Otherwise the farther endpoint is used plus half
/// the width, so endpoints at 10 and 12 with width 0.5 give 12.25.
/// </summary>
private static double GetOuterExtent(Wall wall, View view, XYZ outward) {
Line line =
((wall.Location as LocationCurve)?.Curve as Line);
if (line == null) return double.MinValue;
XYZ start = line.GetEndPoint(0);
XYZ end = line.GetEndPoint(1);
double halfWidth = GetWallWidth(wall) / 2.0;
double axisExtent = Math.Max(start.DotProduct(outward), end.DotProduct(outward)) + halfWidth;
double faceExtent = WallDimensioner2.GetFaceOffset(wall, view, outward, XYZ.Zero, double.NaN);
if (!double.IsNaN(faceExtent)) return faceExtent;
return axisExtent;
}
/// <summary>
/// Walls that are missing from the dictionary or marked MinValue are ignored. Returns false when no
/// wall has a usable extent.
/// </summary>
private static bool TryGetMaxExtent(IList<Wall> walls, IDictionary<ElementId, double> extents, out double maxExtent) {
maxExtent = double.MinValue;
foreach (var wall in walls) {
double extent;
if (extents.TryGetValue(wall.Id, out extent) && extent != double.MinValue && extent > maxExtent) maxExtent = extent;
}
return maxExtent > double.MinValue;
}
private static List<Wall> SelectSideWalls(IList<Wall> walls, SideFrame frame, double maxExtent, IDictionary<ElementId, double> extents) {
List<Wall> result = new List<Wall>();
foreach (var wall in walls) {
Line line =
((wall.Location as LocationCurve)?.Curve as Line);
if (line == null) continue;
if (!DirectionMatch.IsParallel(line.Direction.Normalize().DotProduct(frame.Along))) continue;
double extent;
if (!extents.TryGetValue(wall.Id, out extent) || extent == double.MinValue) continue;
// With a maximum of 20, a wall at 19.5 is kept (gap 0.5) and a wall at 18.9 is dropped (gap 1.1).
// The negated form also drops NaN extents.
if (!(maxExtent - extent <= SideBand)) continue;
result.Add(wall);
}
return result;
}
/// <summary>
/// Reads walls[0], so the list must not be empty.
/// </summary>
private static XYZ GetChainOrigin(IList<Wall> walls) {
Line line =
((walls[0].Location as LocationCurve)?.Curve as Line);
return line == null ? XYZ.Zero : line.GetEndPoint(0);
}
private static List<DimensionChain.Entry> CollectFaceEntries(Document doc, View view, IList<Wall> walls, XYZ direction) {
List<DimensionChain.Entry> entries = new List<DimensionChain.Entry>();
foreach (var wall in walls) {
var references = WallDimensioner2.GetFaceReferences(WallDimensioner2.GetViewGeometry(wall, view), direction);
AddFaceEntries(doc, entries, references, direction);
}
return entries;
}
private static List<DimensionChain.Entry> CollectInsertEntries(Document doc, View view, IList<Wall> walls, XYZ direction) {
List<DimensionChain.Entry> entries = new List<DimensionChain.Entry>();
foreach (var wall in walls) {
var references = WallDimensioner2.GetInsertReferences(doc, view, wall, direction);
AddFaceEntries(doc, entries, references, direction);
}
return entries;
}
private static List<DimensionChain.Entry> CollectNearbyEntries(Document doc, View view, IList<Wall> walls, XYZ direction, WallDimensioner2.WallIndex index) {
List<DimensionChain.Entry> entries = new List<DimensionChain.Entry>();
foreach (var wall in walls) {
Line line =
((wall.Location as LocationCurve)?.Curve as Line);
if (line == null) continue;
var references = WallDimensioner2.GetNearbyWallReferences(doc, view, wall, line, direction, index);
AddFaceEntries(doc, entries, references, direction);
}
return entries;
}
private static List<DimensionChain.Entry> CollectGridEntries(Document doc, View view, SideFrame frame) {
List<DimensionChain.Entry> entries = new List<DimensionChain.Entry>();
foreach (var gridLine in GridDimensioner.CollectGridsInView(doc, view).Lines) {
// Keeps only grids perpendicular to the measuring axis, within 0.01 of zero dot product. Parallel
// and oblique grids are skipped.
if (Math.Abs(gridLine.Direction.DotProduct(frame.Along)) > 0.01) continue;
entries.Add(new DimensionChain.Entry { Reference = gridLine.Reference, At = gridLine.Origin.DotProduct(frame.Along) });
}
// Grid entries are sorted by position, while face entries keep their collection order.
return entries.OrderBy(entry => entry.At).ToList();
}
/// <summary>
/// Skips null references, references whose lookup throws, and faces that are not planar. Position
/// is the face origin projected on the direction.
/// </summary>
private static void AddFaceEntries(Document doc, List<DimensionChain.Entry> entries, IEnumerable<Reference> references, XYZ direction) {
foreach (var reference in references) {
if (reference == null) continue;
PlanarFace face;
try {
face = doc.GetElement(reference)?.GetGeometryObjectFromReference(reference) as PlanarFace;
} catch {
continue;
}
if (face == null) continue;
entries.Add(new DimensionChain.Entry { Reference = reference, At = face.Origin.DotProduct(direction) });
}
}
public class ChainReport {
public int Chains { get; set; }
public int Duplicates { get; set; }
public int Empty { get; set; }
public int Oblique { get; set; }
public List<string> Failures { get; } = new List<string>();
public string Summary {
get {
// The chain count always appears. Each other count is appended only when nonzero, and the parts
// are joined with a separator. Failures are not included.
string summary = Resources.StringTable.GetString384() + Chains;
List<string> details = new List<string>();
if (Duplicates > 0) details.Add(Resources.StringTable.GetString385() + Duplicates);
if (Empty > 0) details.Add(Resources.StringTable.GetString386() + Empty);
if (Oblique > 0) details.Add(Resources.StringTable.GetString387() + Oblique);
if (details.Count > 0) summary += Resources.StringTable.GetString388() + string.Join(Resources.StringTable.GetString110(), details);
return summary;
}
}
}
}}
