/*
 * Vector arithmetic and geometric sizing routines for a straight element (axis plus optional round
 * or rectangular section) that passes through a planar element (normal plus thickness).
 * BuildMember is the main entry point: it chooses a horizontal yaw frame, measures the element's
 * extent across that frame with CrossSpan (which uses ProjectedWidth and BuildSectionAxes), adds
 * clearance, applies a minimum size and rounds up to a step, then solves the size along the run
 * with SolveRunLength. Axis-aligned and oriented boxes, level lookup, a placement comparison and
 * point renumbering by level and plan position are independent helpers. No state is shared: the
 * static methods are pure functions, and the classes are plain mutable data holders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Model
{
    /// <summary>
    /// Immutable 3D vector. Every operator returns a new value, so instances never change after
    /// construction.
    /// </summary>
    public struct Vector3
    {
        public readonly double X, Y, Z;

        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>
        /// Длина горизонтальной проекции (в плоскости XY).
        /// </summary>
        public double Flat => Math.Sqrt(X * X + Y * Y);

        /// <summary>
        /// Returns a unit vector by dividing each component by Length, so (3,0,4) gives
        /// (0.6,0,0.8). Below a length of 1e-12 the vector is returned unchanged rather than
        /// divided by nearly zero, so callers can get a zero vector back instead of a unit one.
        /// </summary>
        public Vector3 Normalized()
        {
            double len = Length;
            if (len < 1e-12)
                return this;
            return new Vector3(X / len, Y / len, Z / len);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) =>
            new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vector3 operator -(Vector3 a, Vector3 b) =>
            new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Vector3 operator -(Vector3 a) =>
            new Vector3(-a.X, -a.Y, -a.Z);

        public static Vector3 operator *(Vector3 a, double v) =>
            new Vector3(a.X * v, a.Y * v, a.Z * v);

        public static double Dot(Vector3 a, Vector3 b) =>
            a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>
        /// Right-handed cross product. For example Cross(AxisZ,(1,0,0)) = (0,1,0); BuildSectionAxes
        /// relies on this to get a horizontal direction perpendicular to a sloped axis.
        /// </summary>
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);

        public static readonly Vector3 AxisZ = new Vector3(0, 0, 1);
    }

    /// <summary>
    /// Cross-section of the crossing element. When Round is set, only Diameter is read; otherwise
    /// Width and Height are read, laid out along an optional WidthAxis.
    /// </summary>
    public sealed class SectionProfile
    {
        public bool Round;
        public double Diameter;
        public double Width;
        public double Height;
        /// <summary>
        /// Preferred direction for the Width side. Null, or a direction within 30 degrees of the
        /// element axis, makes BuildSectionAxes choose a horizontal perpendicular instead.
        /// </summary>
        public Vector3? WidthAxis;
    }

    /// <summary>
    /// Output of BuildMember. For a horizontal axis, Width and Height lie across the passage and
    /// Depth lies along it. For a vertical axis, Width and Depth are the plan sizes and Height is
    /// the run. Diameter is set only when Round is true, and Angle is the yaw in radians used to
    /// build the local axes.
    /// </summary>
    public sealed class MemberSizing
    {
        public double Width;
        public double Height;
        public double Depth;
        public double Diameter;
        public double Angle;
        public bool Vertical;
        public bool Round;
        public bool Aligned;
        public double Skew;

        /// <summary>
        /// Size along the run: Height for a vertical axis and Depth otherwise. This matches the
        /// field that BuildMember fills from SolveRunLength.
        /// </summary>
        public double Thickness => Vertical ? Height : Depth;
    }

    public static class GeometryMath
    {
        public const double MinDepthMm = 10;

        /// <summary>
        /// Lower bound on the cosine between axis and normal. Divisions by that cosine are clamped
        /// to it, so a grazing crossing yields at most ten times the straight value instead of an
        /// unbounded one.
        /// </summary>
        public const double MinCrossCos = 0.1;

        /// <summary>
        /// True when the vertical component exceeds the horizontal magnitude, i.e. the axis is
        /// steeper than 45 degrees. An axis at exactly 45 degrees counts as not vertical.
        /// </summary>
        public static bool IsVertical(Vector3 axis)
        {
            return Math.Abs(axis.Z) > axis.Flat;
        }

        /// <summary>
        /// Unit plan direction of the axis, so (3,4,1) gives (0.6,0.8,0). When the axis is steeper
        /// than 45 degrees, or has almost no horizontal part, AxisZ is returned instead, so the
        /// result is not always horizontal.
        /// </summary>
        public static Vector3 FlatDirection(Vector3 axis)
        {
            double flat = axis.Flat;
            if (flat < Math.Abs(axis.Z) || flat <= 1e-9)
                return Vector3.AxisZ;
            return new Vector3(axis.X / flat, axis.Y / flat, 0);
        }

        /// <summary>
        /// Chooses a reference direction for an axis. When the preferred vector has a plan part and
        /// is not steeper than 45 degrees, its plan perpendicular is the candidate; AxisZ replaces
        /// the candidate when the unit axis has a larger Z part than its projection on the
        /// candidate. If the preferred vector does not qualify, FlatDirection is used.
        /// </summary>
        public static Vector3 OrientAxis(Vector3 axis, Vector3? preferred)
        {
            if (preferred.HasValue && preferred.Value.Flat >= 1e-06 &&
                Math.Abs(preferred.Value.Z) <= preferred.Value.Flat)
            {
                var pr = preferred.Value;
                double k = pr.Flat;
                // Preferred vector rotated +90 degrees in plan and scaled by its plan length. For
                // example, (1,0,0) gives (0,1,0).
                var candidate = new Vector3(-pr.Y / k, pr.X / k, 0);
                var axisU = axis.Normalized();
                var direction = Math.Abs(Vector3.Dot(candidate, axisU)) < Math.Abs(axisU.Z)
                    ? Vector3.AxisZ
                    : candidate;
                // Flipped so the result never points against the axis; two opposite axes on the
                // same line therefore get opposite directions.
                if (Vector3.Dot(direction, axisU) < 0)
                    direction = -direction;
                return direction;
            }
            return FlatDirection(axis);
        }

        /// <summary>
        /// Plan-only unit direction from start to end. Returns null when the points coincide in
        /// plan within 1e-9, which includes points stacked vertically.
        /// </summary>
        public static Vector3? DirectionBetween(Vector3 start, Vector3 end)
        {
            var delta = new Vector3(end.X - start.X, end.Y - start.Y, 0);
            if (delta.Length < 1e-9)
                return null;
            return delta.Normalized();
        }

        /// <summary>
        /// Plan angle measured from +Y, turning counter-clockwise toward -X, wrapped to (-pi, pi].
        /// Passing this angle to BuildAxes makes its y axis equal to the axis's plan direction: for
        /// (x,y) with plan length r, sin = -x/r and cos = y/r, so y = (x/r, y/r, 0).
        /// </summary>
        public static double CompassAngle(Vector3 axis)
        {
            return WrapAngle(Math.Atan2(-axis.X, axis.Y));
        }

        /// <summary>
        /// Yaw for the vertical branch of BuildMember, measured from +X so BuildAxes turns its x
        /// axis onto the chosen direction. It uses the preferred vector's plan angle when that
        /// vector has a plan part, else the axis's plan angle, else 0.
        /// </summary>
        public static double ResolveAngle(Vector3 axis, Vector3? preferred)
        {
            if (preferred.HasValue && preferred.Value.Flat > 1e-06)
            {
                var width = preferred.Value;
                return WrapAngle(Math.Atan2(width.Y, width.X));
            }
            if (axis.Flat > 1e-06)
                return WrapAngle(Math.Atan2(axis.Y, axis.X));
            return 0.0;
        }

        /// <summary>
        /// Right-handed horizontal frame turned by yaw about Z: x = (cos, sin, 0), y is x turned
        /// +90 degrees, and z is up. For example, yaw pi/2 gives x = (0,1,0) and y = (-1,0,0).
        /// </summary>
        public static void BuildAxes(double yaw, out Vector3 x, out Vector3 y, out Vector3 z)
        {
            double c = Math.Cos(yaw);
            double s = Math.Sin(yaw);
            x = new Vector3(c, s, 0);
            y = new Vector3(-s, c, 0);
            z = Vector3.AxisZ;
        }

        public static bool IsMostlyVertical(Vector3 axis)
        {
            return axis.Flat < Math.Abs(axis.Z);
        }

        /// <summary>
        /// Builds a right-handed section frame perpendicular to the axis.
        /// </summary>
        public static void BuildSectionAxes(
            Vector3 axis,
            SectionProfile template,
            out Vector3 widthAxis,
            out Vector3 heightAxis)
        {
            var axisUnit = axis.Normalized();
            widthAxis = new Vector3(0, 0, 0);
            if (template?.WidthAxis != null)
            {
                var preferred = template.WidthAxis.Value.Normalized();
                // Removes from the template's WidthAxis its component along the axis
                // (Gram–Schmidt). A unit vector keeps length sin(angle to the axis), so a
                // remainder under 0.5 means it lay within 30 degrees of the axis, and it is
                // dropped.
                widthAxis = preferred - axisUnit * Vector3.Dot(axisUnit, preferred);
                if (widthAxis.Length < 5e-01)
                    widthAxis = new Vector3(0, 0, 0);
            }
            if (widthAxis.Length < 1e-06)
            {
                // Fallback width is Cross(Z, axis), a horizontal perpendicular, or +X for a
                // vertical axis. For axis (0,0,1) this gives width (1,0,0) and height (0,1,0).
                widthAxis = axisUnit.Flat > 1e-06
                    ? Vector3.Cross(Vector3.AxisZ, axisUnit)
                    : new Vector3(1, 0, 0);
            }
            widthAxis = widthAxis.Normalized();
            // Height is axis × width, which completes the frame. A zero axis normalizes to zero
            // here, so it yields a zero heightAxis.
            heightAxis = Vector3.Cross(axisUnit, widthAxis).Normalized();
        }

        /// <summary>
        /// Extent of the template section measured along transverse; a null template contributes 0.
        /// </summary>
        public static double ProjectedWidth(Vector3 axis, SectionProfile template, Vector3 transverse)
        {
            var axisUnit = axis.Normalized();
            if (template == null)
                return 0;
            // Round section: Diameter times the length of the part of transverse perpendicular to
            // the axis, sqrt(|t|² − (a·t)²). The Max guards against tiny negative values from
            // rounding.
            if (template.Round)
                return template.Diameter * Math.Sqrt(Math.Max(
                    0, Vector3.Dot(transverse, transverse) -
                    Vector3.Dot(axisUnit, transverse) * Vector3.Dot(axisUnit, transverse)));

            BuildSectionAxes(axisUnit, template, out var sizeWidth, out var sizeHeight);
            // Rectangular support width. For example, 200 x 100 with a unit transverse at 45
            // degrees to both section axes gives 200·0.707 + 100·0.707 ≈ 212.
            return template.Width * Math.Abs(Vector3.Dot(sizeWidth, transverse)) +
                   template.Height * Math.Abs(Vector3.Dot(sizeHeight, transverse));
        }

        /// <summary>
        /// Extent along direction of a straight piece of the given length plus its section. With
        /// the axis parallel to direction, both section axes are perpendicular to it, so the result
        /// is exactly the length.
        /// </summary>
        public static double OffsetProjection(Vector3 axis, double length, SectionProfile template, Vector3 direction)
        {
            return length * Math.Abs(Vector3.Dot(axis.Normalized(), direction)) +
                   ProjectedWidth(axis, template, direction);
        }

        /// <summary>
        /// Extent along direction of the element where it passes through a planar element. The run
        /// along the axis is length divided by the clamped cosine, and the section term is
        /// evaluated with the normal as its axis.
        /// </summary>
        public static double CrossSpan(
            Vector3 axis,
            Vector3 normal,
            double length,
            double minLength,
            SectionProfile template,
            Vector3 direction)
        {
            var axisUnit = axis.Normalized();
            var normalUnit = normal.Normalized();
            double cos = Vector3.Dot(axisUnit, normalUnit);
            // Flipping the normal makes the cosine non-negative, so the result does not depend on
            // the normal's sign.
            if (cos < 0)
            {
                normalUnit = -normalUnit;
                cos = -cos;
            }
            double clampedCos = Math.Max(cos, MinCrossCos);
            double run = Math.Max(0, length) / clampedCos;
            // Below MinCrossCos the clamped division no longer grows, so the run is raised to at
            // least minLength, which BuildMember passes as the full thickness.
            if (cos < MinCrossCos)
                run = Math.Max(run, minLength);
            double along = Vector3.Dot(direction, normalUnit);
            // Removes from direction the part carried by the run, leaving the vector that is
            // measured against the section. Example: axis = normal = Z, length 200 and direction X
            // give along 0, run 200, and the rectangle's Width from ProjectedWidth(Z, template,
            // X).
            var inPlane = direction - axisUnit * (along / clampedCos);
            return run * Math.Abs(along) + ProjectedWidth(normalUnit, template, inPlane);
        }

        /// <summary>
        /// Length along the run needed to cover length plus the parts of two cross sizes that lie
        /// along the axis, divided by the clamped cosine between depthAxis and the axis. For
        /// example, an axis 60 degrees off depthAxis and perpendicular to both cross axes doubles
        /// the length.
        /// </summary>
        public static double SolveRunLength(
            double length,
            Vector3 axis,
            Vector3 depthAxis,
            Vector3 firstAxis,
            double firstSize,
            Vector3 secondAxis,
            double secondSize)
        {
            var axisUnit = axis.Normalized();
            double cos = Math.Max(MinCrossCos, Math.Abs(Vector3.Dot(depthAxis.Normalized(), axisUnit)));
            double extra = firstSize * Math.Abs(Vector3.Dot(firstAxis.Normalized(), axisUnit)) +
                           secondSize * Math.Abs(Vector3.Dot(secondAxis.Normalized(), axisUnit));
            double run = (Math.Max(0, length) + extra) / cos;
            // A result within a relative 1e-9 of length returns length itself, so an aligned
            // member keeps its exact input without floating-point drift.
            if (Math.Abs(run - length) < 1e-09 * Math.Max(1, length))
                return length;
            return run;
        }

        /// <summary>
        /// Moves point along direction until its offset along the normal equals distance, dividing
        /// by the cosine; a negative cosine reverses the step so the normal component still equals
        /// distance. When direction is nearly perpendicular to the normal (|cos| &lt; 0.1), the
        /// point is moved straight along the normal instead.
        /// </summary>
        public static Vector3 OffsetAlongDirection(Vector3 point, Vector3 direction, Vector3 normal, double distance)
        {
            var normalUnit = normal.Normalized();
            var directionUnit = direction.Normalized();
            double cos = Vector3.Dot(normalUnit, directionUnit);
            if (Math.Abs(cos) < MinCrossCos)
                return point + normalUnit * distance;
            return point + directionUnit * (distance / cos);
        }

        /// <summary>
        /// Unsigned angle between two lines, in degrees from 0 to 90, so (1,0,0) and (-1,0,0) give
        /// 0. Min keeps Acos in range, and a zero vector gives 90.
        /// </summary>
        public static double AngleBetweenDegrees(Vector3 a, Vector3 b)
        {
            double cos = Math.Abs(Vector3.Dot(a.Normalized(), b.Normalized()));
            return Math.Acos(Math.Min(1, cos)) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Rounds up to a multiple of step. The 1e-6 subtracted in step units keeps values just
        /// above a multiple from jumping a step: 300.0000001 with step 50 stays 300. A step of at
        /// most 1e-12, or a value of at most 0, returns the value unchanged.
        /// </summary>
        public static double RoundUpToStep(double value, double step)
        {
            if (step <= 1e-12 || value <= 0)
                return value;
            return Math.Ceiling(value / step - 1e-06) * step;
        }

        /// <summary>
        /// Cosine taken from |axisZ| clamped to [0.1, 1], then crossSize·tan + length/cos. For
        /// example, axisZ 0.5, crossSize 100 and length 200 give 100·1.732 + 400 ≈ 573.2.
        /// </summary>
        public static double SlopeOffset(double length, double crossSize, double axisZ)
        {
            double cos = Math.Max(MinCrossCos, Math.Min(1, Math.Abs(axisZ)));
            double tan = Math.Sqrt(Math.Max(0, 1 - cos * cos)) / cos;
            return crossSize * tan + length / cos;
        }

        /// <summary>
        /// Sizes a rectangular or round member around the element where it crosses a planar element
        /// of given normal and thickness. A horizontal axis is sized across x (width) and z
        /// (height), with depth solved along y; a vertical axis is sized in plan along x and y,
        /// with height solved along z. Clearance is added on both sides, minSize is a floor and
        /// step rounds the sizes up, but the solved run size is not rounded.
        /// </summary>
        public static MemberSizing BuildMember(
            Vector3 axis,
            Vector3 normal,
            double thickness,
            SectionProfile template,
            double clearance,
            double minSize,
            bool round,
            double step = 0,
            double maxRoundSkew = 90,
            bool alignToNormal = false,
            double depthOverride = 0)
        {
            var axisUnit = axis.Normalized();
            var normalUnit = normal.Normalized();
            // Turns the normal toward the axis so the cosine is non-negative; without this, length
            // and Skew would be measured on the opposite side.
            if (Vector3.Dot(normalUnit, axisUnit) < 0)
                normalUnit = -normalUnit;
            // For example, thickness 200 at 60 degrees between normal and axis gives length 100. A
            // positive depthOverride replaces this product.
            double length = depthOverride > 1e-12 ? depthOverride : thickness * Vector3.Dot(normalUnit, axisUnit);
            var sizing = new MemberSizing
            {
                Vertical = IsVertical(axisUnit),
                Skew = AngleBetweenDegrees(normalUnit, axisUnit)
            };
            Vector3 xAxis, yAxis, zAxis;
            if (!sizing.Vertical)
            {
                // Aligned uses the normal's plan direction for the yaw. This works only when the
                // normal has a plan part; otherwise the axis's direction is used.
                sizing.Aligned = alignToNormal && normalUnit.Flat > 1e-06;
                sizing.Angle = sizing.Aligned
                    ? CompassAngle(new Vector3(normalUnit.X, normalUnit.Y, 0))
                    : CompassAngle(axisUnit);
                BuildAxes(sizing.Angle, out xAxis, out yAxis, out zAxis);
                // Round is dropped when the normal is more than maxRoundSkew from the run
                // direction. With the default of 90 this never happens, because
                // AngleBetweenDegrees returns at most 90.
                if (round && AngleBetweenDegrees(normalUnit, yAxis) > maxRoundSkew + 1e-06)
                    round = false;
                double spanX = CrossSpan(axisUnit, normalUnit, length, thickness, template, xAxis);
                double spanZ = CrossSpan(axisUnit, normalUnit, length, thickness, template, zAxis);
                if (round)
                {
                    sizing.Round = true;
                    // For example, spanX 180, spanZ 150, clearance 25, minSize 100 and step 50
                    // give max(100, 230) = 230, rounded up to 250.
                    sizing.Diameter = RoundUpToStep(Math.Max(minSize, Math.Max(spanX, spanZ) + 2 * clearance), step);
                }
                else
                {
                    sizing.Width = RoundUpToStep(Math.Max(minSize, spanX + 2 * clearance), step);
                    sizing.Height = RoundUpToStep(Math.Max(minSize, spanZ + 2 * clearance), step);
                }
                double width = sizing.Round ? sizing.Diameter : sizing.Width;
                double height = sizing.Round ? sizing.Diameter : sizing.Height;
                // Depth along yAxis includes the parts of the opening's width (on x) and height
                // (on z) that lie along the axis.
                sizing.Depth = SolveRunLength(length, axisUnit, yAxis, xAxis, width, zAxis, height);
                return sizing;
            }

            if (round && sizing.Skew > maxRoundSkew + 1e-06)
                round = false;
            // The template's WidthAxis steers the plan orientation only when the normal is mostly
            // vertical and the section is rectangular.
            Vector3? preferred = !IsMostlyVertical(normalUnit) || template == null || template.Round
                ? null
                : template.WidthAxis;
            sizing.Angle = ResolveAngle(normalUnit, preferred);
            BuildAxes(sizing.Angle, out xAxis, out yAxis, out zAxis);
            sizing.Width = RoundUpToStep(Math.Max(minSize, CrossSpan(axisUnit, normalUnit, length, thickness, template, xAxis) + 2 * clearance), step);
            sizing.Depth = RoundUpToStep(Math.Max(minSize, CrossSpan(axisUnit, normalUnit, length, thickness, template, yAxis) + 2 * clearance), step);
            if (round)
            {
                sizing.Round = true;
                // Diameter is the larger of the two plan sizes, which are already rounded, so it
                // needs no further step rounding.
                sizing.Diameter = Math.Max(sizing.Width, sizing.Depth);
            }
            double planWidth = sizing.Round ? sizing.Diameter : sizing.Width;
            double planDepth = sizing.Round ? sizing.Diameter : sizing.Depth;
            // Height along Z comes from the run and the plan sizes projected onto the axis.
            sizing.Height = SolveRunLength(length, axisUnit, zAxis, xAxis, planWidth, yAxis, planDepth);
            return sizing;
        }

        /// <summary>
        /// Up to four points at plus and minus half width and half height along the section frame,
        /// relative to the origin, so callers must add a position. A side of 1e-9 or less adds no
        /// points, and a null template gives an empty list.
        /// </summary>
        public static List<Vector3> SectionEdgePoints(Vector3 axis, SectionProfile template)
        {
            var points = new List<Vector3>();
            if (template == null)
                return points;
            BuildSectionAxes(axis, template, out var widthAxis, out var heightAxis);
            double halfWidth = (template.Round ? template.Diameter : template.Width) / 2;
            double halfHeight = (template.Round ? template.Diameter : template.Height) / 2;
            if (halfWidth > 1e-09)
            {
                points.Add(widthAxis * halfWidth);
                points.Add(widthAxis * -halfWidth);
            }
            if (halfHeight > 1e-09)
            {
                points.Add(heightAxis * halfHeight);
                points.Add(heightAxis * -halfHeight);
            }
            return points;
        }

        public static bool IsNearlyAligned(Vector3 a, Vector3 b)
        {
            // Compares |cos| of the two directions with the cosine of a fixed angle, so parallel
            // and antiparallel lines both pass.
            return Math.Abs(Vector3.Dot(a.Normalized(), b.Normalized())) >= Math.Cos(0.17453292519943295);
        }

        /// <summary>
        /// IEEERemainder gives [-pi, pi], and -pi is moved to pi, so the result lies in (-pi, pi].
        /// For example, 3pi/2 gives -pi/2.
        /// </summary>
        public static double WrapAngle(double angle)
        {
            double wrapped = Math.IEEERemainder(angle, 2 * Math.PI);
            if (wrapped <= -Math.PI)
                return wrapped + 2 * Math.PI;
            return wrapped;
        }

        public static double WrapAngleDelta(double from, double to)
        {
            // Remainder modulo pi, so directions differing by 180 degrees count as equal; the
            // result lies in (-pi/2, pi/2]. For example, 0 to 3pi/4 gives -pi/4.
            double delta = Math.IEEERemainder(to - from, Math.PI);
            if (delta <= -Math.PI / 2)
                return delta + Math.PI;
            return delta;
        }

        /// <summary>
        /// Compares undirected lines. For example, 0 and pi give a delta of 0 and pass any
        /// non-negative tolerance.
        /// </summary>
        public static bool IsAngleWithin(double from, double to, double tolerance)
        {
            return Math.Abs(WrapAngleDelta(from, to)) <= tolerance;
        }
    }

    public struct BoundingBox
    {
        public readonly double MinX;
        public readonly double MinY;
        public readonly double MinZ;
        public readonly double MaxX;
        public readonly double MaxY;
        public readonly double MaxZ;

        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            MinX = minX;
            MinY = minY;
            MinZ = minZ;
            MaxX = maxX;
            MaxY = maxY;
            MaxZ = maxZ;
        }

        /// <summary>
        /// Returns null for null or empty input. The first point seeds both min and max, so no
        /// sentinel values remain, and the sequence is enumerated once.
        /// </summary>
        public static BoundingBox? FromPoints(IEnumerable<Vector3> points)
        {
            if (points == null)
                return null;
            bool any = false;
            double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
            foreach (var point in points)
            {
                if (!any)
                {
                    minX = maxX = point.X;
                    minY = maxY = point.Y;
                    minZ = maxZ = point.Z;
                    any = true;
                }
                else
                {
                    minX = Math.Min(minX, point.X);
                    minY = Math.Min(minY, point.Y);
                    minZ = Math.Min(minZ, point.Z);
                    maxX = Math.Max(maxX, point.X);
                    maxY = Math.Max(maxY, point.Y);
                    maxZ = Math.Max(maxZ, point.Z);
                }
            }
            if (!any)
                return null;
            return new BoundingBox(minX, minY, minZ, maxX, maxY, maxZ);
        }

        /// <summary>
        /// Grows every side by amount; a negative amount shrinks every side.
        /// </summary>
        public BoundingBox Inflate(double amount)
        {
            return new BoundingBox(MinX - amount, MinY - amount, MinZ - amount, MaxX + amount, MaxY + amount, MaxZ + amount);
        }

        /// <summary>
        /// Closed intervals on each axis, so boxes that only touch at a face, edge or corner count
        /// as intersecting.
        /// </summary>
        public bool Intersects(BoundingBox other)
        {
            return MinX <= other.MaxX && other.MinX <= MaxX &&
                   MinY <= other.MaxY && other.MinY <= MaxY &&
                   MinZ <= other.MaxZ && other.MinZ <= MaxZ;
        }

        /// <summary>
        /// Corners are produced lazily from a copy of the box, with X changing fastest, then Y,
        /// then Z.
        /// </summary>
        public IEnumerable<Vector3> Corners()
        {
            var box = this;
            return CornersOf(box);
        }

        private static IEnumerable<Vector3> CornersOf(BoundingBox box)
        {
            yield return new Vector3(box.MinX, box.MinY, box.MinZ);
            yield return new Vector3(box.MaxX, box.MinY, box.MinZ);
            yield return new Vector3(box.MinX, box.MaxY, box.MinZ);
            yield return new Vector3(box.MaxX, box.MaxY, box.MinZ);
            yield return new Vector3(box.MinX, box.MinY, box.MaxZ);
            yield return new Vector3(box.MaxX, box.MinY, box.MaxZ);
            yield return new Vector3(box.MinX, box.MaxY, box.MaxZ);
            yield return new Vector3(box.MaxX, box.MaxY, box.MaxZ);
        }
    }

    /// <summary>
    /// Box with a center, three axes and full edge lengths along them. Corners use the axes as
    /// given, so non-unit axes scale the corners.
    /// </summary>
    public sealed class OrientedBox
    {
        public Vector3 Center;
        public Vector3 AxisX;
        public Vector3 AxisY;
        public Vector3 AxisZ;
        public double SizeX;
        public double SizeY;
        public double SizeZ;

        public IEnumerable<Vector3> Corners()
        {
            for (int i = -1; i <= 1; i += 2)
            {
                for (int j = -1; j <= 1; j += 2)
                {
                    for (int k = -1; k <= 1; k += 2)
                    {
                        yield return Center +
                                     AxisX * (i * SizeX / 2) +
                                     AxisY * (j * SizeY / 2) +
                                     AxisZ * (k * SizeZ / 2);
                    }
                }
            }
        }
    }

    public static class OrientedBoxes
    {
        /// <summary>
        /// Encloses box and the others in box's own frame. Every corner is projected onto box's
        /// axes by dot products, the min and max are taken per axis, and the center and sizes are
        /// rebuilt from them. The projection gives true frame coordinates only when box's axes are
        /// orthonormal. Box itself is always included, so the extremes never stay at their initial
        /// sentinel values; a null box returns null.
        /// </summary>
        public static OrientedBox EnclosingBox(OrientedBox box, IEnumerable<OrientedBox> others)
        {
            if (box == null)
                return null;
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;
            foreach (var item in BoxesToEnclose(box, others))
            {
                foreach (var corner in item.Corners())
                {
                    var offset = corner - box.Center;
                    double x = Vector3.Dot(offset, box.AxisX);
                    double y = Vector3.Dot(offset, box.AxisY);
                    double z = Vector3.Dot(offset, box.AxisZ);
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                    minZ = Math.Min(minZ, z);
                    maxZ = Math.Max(maxZ, z);
                }
            }
            var center = box.Center +
                         box.AxisX * ((minX + maxX) / 2) +
                         box.AxisY * ((minY + maxY) / 2) +
                         box.AxisZ * ((minZ + maxZ) / 2);
            return new OrientedBox
            {
                Center = center,
                AxisX = box.AxisX,
                AxisY = box.AxisY,
                AxisZ = box.AxisZ,
                SizeX = maxX - minX,
                SizeY = maxY - minY,
                SizeZ = maxZ - minZ
            };
        }

        private static IEnumerable<OrientedBox> BoxesToEnclose(OrientedBox box, IEnumerable<OrientedBox> others)
        {
            yield return box;
            if (others == null)
                yield break;
            foreach (var other in others)
            {
                // Skips null entries and box itself by reference, so it is not counted twice.
                if (other == null || ReferenceEquals(other, box))
                    continue;
                yield return other;
            }
        }
    }

    public static class LevelSearch
    {
        /// <summary>
        /// Returns -1 for null or empty levels. With nearest set, it returns the index closest to
        /// target, and ties keep the lower index. Otherwise it returns the last index whose level
        /// is at most height + 1e-6, or 0 if there is none: levels [0, 3000, 6000] give 1 for
        /// height 4000 and 0 for height -500.
        /// </summary>
        public static int FindNearestLevel(IList<double> levels, double height, double target, bool nearest)
        {
            if (levels == null || levels.Count == 0)
                return -1;
            if (nearest)
            {
                int best = 0;
                for (int i = 1; i < levels.Count; i++)
                {
                    if (Math.Abs(levels[i] - target) < Math.Abs(levels[best] - target))
                        best = i;
                }
                return best;
            }
            int below = -1;
            for (int i = 0; i < levels.Count; i++)
            {
                if (levels[i] <= height + 1e-06)
                    below = i;
            }
            if (below < 0)
                return 0;
            return below;
        }
    }

    public static class PlacementCheck
    {
        public const double OriginTolerance = 0.0032808398950131233;
        public const double AxisTolerance = 0.9999996;

        /// <summary>
        /// Adds the plan angles of both directions, wraps the sum to [-pi, pi] and reports it in
        /// degrees. It also rotates localOrigin by the first angle, negates it, and measures the
        /// distance from origin to that point, leaving Z unrotated. It passes only when both the
        /// distance and |sum| are within the tolerances; for example, directions (1,0,0) and
        /// (0,-1,0) give -90.
        /// </summary>
        public static bool CheckPlacement(
            Vector3 origin,
            Vector3 direction,
            Vector3 localOrigin,
            Vector3 otherDirection,
            out double distance,
            out double angle)
        {
            double first = Math.Atan2(direction.Y, direction.X);
            double second = Math.Atan2(otherDirection.Y, otherDirection.X);
            double sum = first + second;
            while (sum > Math.PI)
                sum -= 2 * Math.PI;
            while (sum < -Math.PI)
                sum += 2 * Math.PI;
            angle = sum * 180.0 / Math.PI;
            double c = Math.Cos(first);
            double s = Math.Sin(first);
            double x = -(c * localOrigin.X - s * localOrigin.Y);
            double y = -(s * localOrigin.X + c * localOrigin.Y);
            double z = -localOrigin.Z;
            double dx = origin.X - x;
            double dy = origin.Y - y;
            double dz = origin.Z - z;
            distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            return distance <= OriginTolerance && Math.Abs(sum) <= Math.Acos(AxisTolerance);
        }
    }

    public sealed class LevelPoint
    {
        public int Index;
        public double Level;
        public double X;
        public double Y;
    }

    public static class PlanOrdering
    {
        public const double PlanStep = 0.03280839895013123;

        /// <summary>
        /// Gives points consecutive numbers starting after the largest value in existing (so from 1
        /// when none exist). Points are ordered by level rounded to 3 decimals, then by X and Y
        /// snapped to PlanStep cells, then by Index. For example, existing {3, 7} and three points
        /// give 8, 9 and 10. A repeated Index keeps the later number, and the earlier number stays
        /// unused.
        /// </summary>
        public static Dictionary<int, int> MapIndices(IEnumerable<int> existing, IList<LevelPoint> points)
        {
            var result = new Dictionary<int, int>();
            if (points == null || points.Count == 0)
                return result;
            int next = (existing ?? Enumerable.Empty<int>()).DefaultIfEmpty(0).Max() + 1;
            var ordered = points
                .OrderBy(p => Math.Round(p.Level, 3))
                .ThenBy(p => Math.Round(p.X / PlanStep))
                .ThenBy(p => Math.Round(p.Y / PlanStep))
                .ThenBy(p => p.Index);
            foreach (var point in ordered)
                result[point.Index] = next++;
            return result;
        }
    }

    public sealed class GridLine
    {
        /// <summary>
        /// Immutable line given by a point and a direction; a null name is stored as an empty
        /// string.
        /// </summary>
        public GridLine(Vector3 point, Vector3 direction, string name = "")
        {
            Point = point;
            Direction = direction;
            Name = name ?? string.Empty;
        }

        public Vector3 Point { get; }

        public Vector3 Direction { get; }

        public string Name { get; }
    }

    public sealed class GridSettings
    {
        public double AxisStep;
        public bool AxisGrow;
        public double LevelStep;
        public bool LevelGrow;
        public double ProjectZero;
        public IList<GridLine> Grids;
    }

    public sealed class BoxGrowth
    {
        public Vector3 Center;
        public double GrowX;
        public double GrowY;
        public double GrowZ;
        public double GrowD;
    }
}
