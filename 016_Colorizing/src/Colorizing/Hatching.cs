/*
 * Holds fill descriptions as immutable data. A HatchStyle pairs a foreground and a background
 * HatchLayer, each layer is either solid or a set of HatchPattern line families, and LineSegment
 * is a plain two-point line. Constructors normalise their input: null layers become None, null
 * dash lists become empty, and families that cannot be drawn are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Colorizing
{
    /// <summary>One family of parallel hatch lines.</summary>
    public sealed class HatchPattern
    {
        public HatchPattern(double angle, double originU, double originV, double offset, double shift, IList<double> segments)
        {
            Angle = angle;
            OriginU = originU;
            OriginV = originV;
            Offset = offset;
            Shift = shift;
            // Dash lengths are stored as absolute values, so Period is their plain sum, and 0 when
            // there are no segments.
            Segments = segments == null ? new double[0] : segments.Select(Math.Abs).ToArray();
        }

        public double Angle { get; }

        public double OriginU { get; }

        public double OriginV { get; }

        public double Offset { get; }

        public double Shift { get; }

        public double[] Segments { get; }

        /// <summary>The length of one repeat of the dashes.</summary>
        public double Period
        {
            get { return Segments.Sum(); }
        }
    }

    /// <summary>A solid fill or a set of hatch line families.</summary>
    public sealed class HatchLayer
    {
        /// <summary>
        /// Shared empty layer that the HatchStyle constructor puts in place of a null one.
        /// </summary>
        public static readonly HatchLayer None = new HatchLayer(false, null);

        public HatchLayer(bool solid, IEnumerable<HatchPattern> grids)
        {
            Solid = solid;
            // A solid layer keeps no line families, even if some are passed.
            Grids = solid || grids == null ? new HatchPattern[0] : grids.Where(IsUsable).ToArray();
        }

        public bool Solid { get; }

        public IList<HatchPattern> Grids { get; }

        public bool IsEmpty
        {
            get { return !Solid && Grids.Count == 0; }
        }

        private static bool IsUsable(HatchPattern grid)
        {
            // Families with an offset of about zero, a NaN angle or an infinite offset are
            // dropped. A layer left with none that is not solid reports IsEmpty.
            return grid != null && Math.Abs(grid.Offset) > 1e-09 && !double.IsNaN(grid.Angle) && !double.IsInfinity(grid.Offset);
        }
    }

    /// <summary>The foreground and background layers of a fill.</summary>
    public sealed class HatchStyle
    {
        public HatchStyle(HatchLayer foreground, HatchLayer background)
        {
            Foreground = foreground ?? HatchLayer.None;
            Background = background ?? HatchLayer.None;
        }

        public HatchLayer Foreground { get; }

        public HatchLayer Background { get; }

        public bool IsEmpty
        {
            get { return Foreground.IsEmpty && Background.IsEmpty; }
        }

        /// <summary>Diagonal lines at 45 degrees.</summary>
        public static HatchStyle Default { get; } = new HatchStyle(
            new HatchLayer(false, new[] { new HatchPattern(Math.PI / 4, 0, 0, 1, 0, null) }), null);
    }

    /// <summary>A straight line between two points.</summary>
    public struct LineSegment
    {
        public LineSegment(Point from, Point to)
        {
            From = from;
            To = to;
        }

        public Point From { get; }

        public Point To { get; }

        /// <summary>True if the segment is too short to be more than a dot.</summary>
        public bool IsDot
        {
            // Point subtraction gives a Vector, whose length is measured in the same units as the
            // points.
            get { return (To - From).Length < 1e-06; }
        }
    }
}
