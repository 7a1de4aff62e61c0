/*
 * Measures a family instance's cross-section in the instance's own coordinate frame. GetShapeInfo
 * takes the instance transform and the largest solid, found through GetLargestSolid and the
 * recursive EnumerateSolids. It maps that solid back through the inverse transform and reads its
 * bounding box. The member axis comes from GetAxisHint, or from the box sizes when the hint is
 * unclear. A volume-to-box ratio then separates rectangular from round sections. On failure it
 * returns null with a message in q.
 */
namespace App.Rebar
{
public static class FamilyShapeReader
{
/// <summary>
/// A unit direction counts as lying along an axis when its absolute component on that axis reaches
/// this cosine.
/// </summary>
private static readonly double AxisCos = System.Math.Cos(0.03490658503988659);
private const double MmToFeet = 0.0032808398950131233;
private const double RectangleTolerance = 0.06;
/// <summary>
/// π/4 is the fraction of its square bounding box that a circle fills, so a round bar's
/// solid-to-box volume ratio lands here.
/// </summary>
private const double RoundRatio = 0.7853981633974483;
private const double RoundTolerance = 0.05;
public static BarSection GetShapeInfo(Autodesk.Revit.DB.Element p, out string q)
{
q = null;
Autodesk.Revit.DB.FamilyInstance familyInstance = p as Autodesk.Revit.DB.FamilyInstance;
if (familyInstance == null)
{
q = Resources.StringTable.Text257();
return null;
}
Autodesk.Revit.DB.Transform transform;
try
{
transform = familyInstance.GetTransform();
}
catch
{
q = Resources.StringTable.Text258();
return null;
}
if (transform == null)
{
q = Resources.StringTable.Text258();
return null;
}
Autodesk.Revit.DB.Solid solid = GetLargestSolid(p);
if (solid == null)
{
q = Resources.StringTable.Text259();
return null;
}
Autodesk.Revit.DB.Solid localSolid;
try
{
// Undoing the instance transform aligns the solid with the family's own axes, so the box sizes are
// section and length dimensions rather than world-aligned extents.
localSolid = Autodesk.Revit.DB.SolidUtils.CreateTransformed(solid, transform.Inverse);
}
catch
{
q = Resources.StringTable.Text260();
return null;
}
Autodesk.Revit.DB.BoundingBoxXYZ localBox;
try
{
localBox = localSolid.GetBoundingBox();
}
catch
{
q = Resources.StringTable.Text261();
return null;
}
if (localBox == null)
{
q = Resources.StringTable.Text261();
return null;
}
Autodesk.Revit.DB.XYZ min = localBox.Transform.OfPoint(localBox.Min);
Autodesk.Revit.DB.XYZ max = localBox.Transform.OfPoint(localBox.Max);
double sizeX = localBox.Max.X - localBox.Min.X;
double sizeY = localBox.Max.Y - localBox.Min.Y;
double sizeZ = localBox.Max.Z - localBox.Min.Z;
if (sizeX < 1E-06 || sizeY < 1E-06 || sizeZ < 1E-06)
{
q = Resources.StringTable.Text262();
return null;
}
bool axisIsZ;
bool axisIsX;
switch (GetAxisHint(familyInstance, transform))
{
case 'Z':
{
axisIsZ = true;
axisIsX = false;
break;
}
case 'X':
{
axisIsZ = false;
axisIsX = true;
break;
}
default:
{
// The fallback takes the longest side as the axis, and Z wins ties. Sizes X=2, Y=2, Z=1 give X.
// Sizes X=1, Y=3, Z=2 leave both flags false and fail below, because a Y axis is not accepted.
axisIsZ = sizeZ >= sizeX && sizeZ >= sizeY;
axisIsX = !axisIsZ && sizeX >= sizeY && sizeX >= sizeZ;
break;
}
}
if (!axisIsZ && !axisIsX)
{
q = Resources.StringTable.Text263();
return null;
}
double width;
double height;
double length;
double hostAxisStart;
double centerU;
double centerV;
// Width and height are the two remaining sides in axis order: X,Y for a Z axis and Y,Z for an X
// axis.
if (axisIsZ)
{
width = sizeX;
height = sizeY;
length = sizeZ;
hostAxisStart = min.Z;
centerU = (min.X + max.X) / 2.0;
centerV = (min.Y + max.Y) / 2.0;
}
else
{
width = sizeY;
height = sizeZ;
length = sizeX;
hostAxisStart = min.X;
centerU = (min.Y + max.Y) / 2.0;
centerV = (min.Z + max.Z) / 2.0;
}
bool isRound = false;
try
{
double boxVolume = width * height * length;
if (boxVolume > 0.0)
{
// For example, a round bar of diameter 1 and length L has a box volume of L and a solid volume
// near 0.785L, so with near-equal sides it is round. A ratio of 0.9 matches neither case, and the
// section fails. An exception here leaves the section rectangular.
double volumeRatio = localSolid.Volume / boxVolume;
if (System.Math.Abs(volumeRatio - 1.0) <= RectangleTolerance)
{
isRound = false;
}
else if (System.Math.Abs(volumeRatio - RoundRatio) <= RoundTolerance && System.Math.Abs(width - height) / System.Math.Max(width, height) <= 0.05)
{
isRound = true;
}
else
{
q = Resources.StringTable.Text264();
}
}
}
catch
{
}
if (q != null)
{
return null;
}
return new BarSection
{
ToWorld = transform,
Width = width,
Height = height,
Length = length,
AxisStart = hostAxisStart,
CenterU = centerU,
CenterV = centerV,
AxisIsZ = axisIsZ,
IsRound = isRound,
LocalSolid = localSolid
};
}
/// <summary>
/// The direction comes from a straight location line, or from the transform's Z basis for columns.
/// Taken into local coordinates, it yields 'Z' or 'X' near that axis, and '?' otherwise, on missing
/// data or on any exception.
/// </summary>
private static char GetAxisHint(Autodesk.Revit.DB.FamilyInstance instance, Autodesk.Revit.DB.Transform transform)
{
try
{
Autodesk.Revit.DB.XYZ direction = null;
Autodesk.Revit.DB.Line line = (instance.Location as Autodesk.Revit.DB.LocationCurve)?.Curve as Autodesk.Revit.DB.Line;
if (line != null)
{
direction = line.Direction;
}
else if (instance.StructuralType == Autodesk.Revit.DB.Structure.StructuralType.Column)
{
direction = transform.BasisZ;
}
if (direction == null || direction.IsZeroLength())
{
return '?';
}
Autodesk.Revit.DB.XYZ localDirection = transform.Inverse.OfVector(direction).Normalize();
if (System.Math.Abs(localDirection.Z) >= AxisCos)
{
return 'Z';
}
if (System.Math.Abs(localDirection.X) >= AxisCos)
{
return 'X';
}
}
catch
{
}
return '?';
}
private static Autodesk.Revit.DB.Solid GetLargestSolid(Autodesk.Revit.DB.Element element)
{
Autodesk.Revit.DB.GeometryElement geometryElement;
try
{
geometryElement = element.get_Geometry(new Autodesk.Revit.DB.Options
{
DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine
});
}
catch
{
return null;
}
if (geometryElement == null)
{
return null;
}
Autodesk.Revit.DB.Solid largest = null;
foreach (Autodesk.Revit.DB.Solid item in EnumerateSolids(geometryElement))
{
// Near-zero solids are ignored, and the strict greater-than test keeps the first of any
// equal-volume solids.
if (!(item.Volume <= 1E-09) && (largest == null || item.Volume > largest.Volume))
{
largest = item;
}
}
return largest;
}
private static System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.Solid> EnumerateSolids(Autodesk.Revit.DB.GeometryElement geometry)
{
foreach (Autodesk.Revit.DB.GeometryObject item in geometry)
{
if (item is Autodesk.Revit.DB.Solid solid)
{
yield return solid;
continue;
}
if (!(item is Autodesk.Revit.DB.GeometryInstance geometryInstance))
{
continue;
}
Autodesk.Revit.DB.GeometryElement instanceGeometry;
try
{
// Nested geometry that throws or comes back null is skipped instead of ending the enumeration.
instanceGeometry = geometryInstance.GetInstanceGeometry();
}
catch
{
continue;
}
if (instanceGeometry == null)
{
continue;
}
foreach (Autodesk.Revit.DB.Solid nestedSolid in EnumerateSolids(instanceGeometry))
{
yield return nestedSolid;
}
}
}
}
}
