/*
 * Adjusts an opening's center and size to line up with plan grids at AxisStep spacing and with
 * levels at LevelStep spacing above ProjectZero. For each direction, ComputeGrowth either grows
 * the opening so its faces land on step multiples or moves its center to snap it. ApplyGrowth
 * later adds the per-side growth to the sizes. Plan distances are measured along the opening's own
 * axes to the nearest grid line that crosses that axis at a steep enough angle.
 */
using System;
using System.Collections.Generic;
using Strings;

namespace App.Model
{
    /// <summary>Центр и прибавки проёма по шагу осей и уровней.</summary>
    public static class OpeningGeometry
    {
        /// <summary>
        /// Minimum sine between an axis and a grid direction. Grids within 30 degrees of parallel
        /// are skipped, because the distance along the axis divides by this sine.
        /// </summary>
        public const double MinSin = 0.5;

        /// <summary>
        /// Passes zero width and depth and builds settings from only the steps, project zero and
        /// grids, keeping just the center.
        /// </summary>
        public static Vector3 ComputeCenter(Vector3 center, double angle, bool vertical, double height, double projectZero, double axisStep, double levelStep, IList<GridLine> grids)
        {
            return ComputeGrowth(center, angle, vertical, false, 0, 0, height, new GridSettings { AxisStep = axisStep, LevelStep = levelStep, ProjectZero = projectZero, Grids = grids }).Center;
        }

        public static BoxGrowth ComputeGrowth(Vector3 center, double angle, bool vertical, bool round, double width, double depth, double height, GridSettings settings)
        {
            var result = new BoxGrowth { Center = center };
            if (settings == null) return result;
            // Steps at or below 1e-9 disable that direction, and levels never apply to vertical
            // openings.
            bool useAxes = settings.AxisStep > 1e-9;
            bool useLevels = settings.LevelStep > 1e-9 && !vertical;
            if (!useAxes && !useLevels) return result;

            GeometryMath.BuildAxes(angle, out Vector3 axisX, out Vector3 axisY, out Vector3 _);
            Vector3 point = center;
            // A round opening gets one growth for its diameter, taken from levels when LevelGrow
            // is on and otherwise from axes (the larger of both axes if vertical). For a
            // non-vertical round opening, height becomes the grown diameter, so the level snap
            // below uses its real vertical extent.
            if (round)
            {
                double grow = 0;
                if (useLevels && settings.LevelGrow)
                {
                    grow = GetPaddedGrowth(point.Z, settings.ProjectZero, width, settings.LevelStep);
                }
                else if (useAxes && settings.AxisGrow)
                {
                    grow = GetAxisGrowth(point, axisX, width / 2, settings.AxisStep, settings.Grids);
                    if (vertical)
                        grow = Math.Max(grow, GetAxisGrowth(point, axisY, width / 2, settings.AxisStep, settings.Grids));
                }
                result.GrowD = grow;
                width += 2 * grow;
                height = vertical ? height : width;
            }
            else
            {
                // A rectangular opening grows per axis: X from half the width, Y from half the
                // depth only when vertical, and Z from the height against the levels.
                if (useAxes && settings.AxisGrow)
                {
                    result.GrowX = GetAxisGrowth(point, axisX, width / 2, settings.AxisStep, settings.Grids);
                    if (vertical)
                        result.GrowY = GetAxisGrowth(point, axisY, depth / 2, settings.AxisStep, settings.Grids);
                }
                if (useLevels && settings.LevelGrow)
                    result.GrowZ = GetPaddedGrowth(point.Z, settings.ProjectZero, height, settings.LevelStep);
            }

            // Snapping runs after growth and only where that direction is not set to grow, so no
            // direction is both grown and moved.
            if (useAxes && !settings.AxisGrow)
                point = vertical
                    ? SnapToGridIntersection(point, axisX, axisY, settings.AxisStep, settings.Grids)
                    : SnapToGridLine(point, axisX, settings.AxisStep, settings.Grids);

            // Shifts Z so the bottom, measured from ProjectZero, sits on a level step. Z 1.37 with
            // zero 0, height 0.5 and step 0.1 gives bottom 1.12, rounded 1.1, new Z 1.35.
            if (useLevels && !settings.LevelGrow)
            {
                double bottom = point.Z - settings.ProjectZero - height / 2;
                point = new Vector3(point.X, point.Y, point.Z + RoundToStep(bottom, settings.LevelStep) - bottom);
            }
            result.Center = point;
            return result;
        }

        /// <summary>
        /// Growth values are per side, so each size increases by twice its growth. Round sizing
        /// uses only GrowD.
        /// </summary>
        public static void ApplyGrowth(MemberSizing sizing, BoxGrowth growth)
        {
            if (sizing == null || growth == null) return;
            if (sizing.Round)
            {
                sizing.Diameter += 2 * growth.GrowD;
                return;
            }
            sizing.Width += 2 * growth.GrowX;
            sizing.Depth += 2 * growth.GrowY;
            sizing.Height += 2 * growth.GrowZ;
        }

        /// <summary>
        /// Moves the near face outward until its distance from the grid is a step multiple.
        /// Distance 1.23, half size 0.2 and step 0.5 give edge 1.03 and growth 0.03. A face on or
        /// past the grid gets no growth.
        /// </summary>
        public static double GetAxisGrowth(Vector3 point, Vector3 axis, double halfSize, double step, IList<GridLine> grids)
        {
            double edge = Math.Abs(GetDistanceToGrid(point, axis, grids)) - halfSize;
            if (edge <= 1e-9) return 0;
            return Remainder(edge, step);
        }

        /// <summary>
        /// Z 1.37 minus half of size 0.5 leaves 1.12, whose remainder with step 0.1 is 0.02. That
        /// growth lowers the bottom to 1.10.
        /// </summary>
        public static double GetPaddedGrowth(double z, double projectZero, double size, double step)
        {
            return Remainder(z - projectZero - size / 2, step);
        }

        /// <summary>
        /// Returns the remainder in [0, step), and also wraps negatives: -0.3 with step 0.5 gives
        /// 0.2. The 1e-9 added before Floor and the 1e-9 bands at both ends make near-exact
        /// multiples count as 0.
        /// </summary>
        static double Remainder(double value, double step)
        {
            double rest = value - Math.Floor(value / step + 1e-9) * step;
            if (rest < 1e-9 || rest > step - 1e-9) return 0;
            return rest;
        }

        /// <summary>
        /// Moves the point along the axis so its signed grid distance becomes that distance rounded
        /// to the step; Z is kept.
        /// </summary>
        public static Vector3 SnapToGridLine(Vector3 point, Vector3 axis, double step, IList<GridLine> grids)
        {
            double distance = GetDistanceToGrid(point, axis, grids);
            double shift = distance - RoundToStep(distance, step);
            return new Vector3(point.X + axis.X * shift, point.Y + axis.Y * shift, point.Z);
        }

        public static double GetDistanceToGrid(Vector3 point, Vector3 axis, IList<GridLine> grids)
        {
            return DistanceTo(point, axis, FindNearestGrid(point, axis, grids, null));
        }

        /// <summary>
        /// When the grids are not perpendicular to the axes, moving along one axis also changes the
        /// distance along the other. kx and ky are these couplings, and the two moves are solved
        /// together. A near-zero determinant falls back to snapping along X only.
        /// </summary>
        public static Vector3 SnapToGridIntersection(Vector3 point, Vector3 axisX, Vector3 axisY, double step, IList<GridLine> grids)
        {
            GridLine gridX = FindNearestGrid(point, axisX, grids, null);
            GridLine gridY = FindNearestGrid(point, axisY, grids, gridX.Direction);
            double distX = DistanceTo(point, axisX, gridX);
            double distY = DistanceTo(point, axisY, gridY);
            double shiftX = distX - RoundToStep(distX, step);
            double shiftY = distY - RoundToStep(distY, step);
            double kx = Cross(axisY, gridX.Direction) / Cross(axisX, gridX.Direction);
            double ky = Cross(axisX, gridY.Direction) / Cross(axisY, gridY.Direction);
            double det = 1 - kx * ky;
            if (Math.Abs(det) < 1e-6)
                return SnapToGridLine(point, axisX, step, grids);
            double moveX = (shiftX - kx * shiftY) / det;
            double moveY = (shiftY - ky * shiftX) / det;
            return new Vector3(point.X + axisX.X * moveX + axisY.X * moveY, point.Y + axisX.Y * moveX + axisY.Y * moveY, point.Z);
        }

        /// <summary>
        /// Ties keep the earlier grid. With no usable grid, a line through the origin perpendicular
        /// to the axis is used instead.
        /// </summary>
        static GridLine FindNearestGrid(Vector3 point, Vector3 axis, IList<GridLine> grids, Vector3? exclude)
        {
            GridLine nearest = null;
            double nearestDistance = 0;
            if (grids != null)
            {
                foreach (GridLine grid in grids)
                {
                    if (Math.Abs(Cross(axis, grid.Direction)) < MinSin) continue;
                    if (exclude.HasValue && Math.Abs(Cross(exclude.Value, grid.Direction)) < MinSin) continue;
                    double distance = DistanceTo(point, axis, grid);
                    if (nearest == null || Math.Abs(distance) < Math.Abs(nearestDistance))
                    {
                        nearest = grid;
                        nearestDistance = distance;
                    }
                }
            }
            return nearest ?? new GridLine(new Vector3(0, 0, 0), new Vector3(-axis.Y, axis.X, 0), StringTable.GetString42());
        }

        /// <summary>
        /// Signed t such that point + t·axis lies on the grid line.
        /// </summary>
        static double DistanceTo(Vector3 point, Vector3 axis, GridLine grid)
        {
            double denominator = Cross(axis, grid.Direction);
            double dx = grid.Point.X - point.X;
            double dy = grid.Point.Y - point.Y;
            return (dx * grid.Direction.Y - dy * grid.Direction.X) / denominator;
        }

        static double Cross(Vector3 first, Vector3 second)
        {
            return first.X * second.Y - first.Y * second.X;
        }

        /// <summary>
        /// Midpoints round away from zero, so 1.25 with step 0.5 gives 1.5. Step must be non-zero.
        /// </summary>
        public static double RoundToStep(double value, double step)
        {
            return Math.Round(value / step, MidpointRounding.AwayFromZero) * step;
        }
    }
}
