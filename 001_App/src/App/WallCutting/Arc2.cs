/*
 * Models a circular arc by centre, radius, signed start angle and signed sweep. It maps an arc
 * length s, measured from the start along the traversal direction, to an angle, a point, a radial
 * direction and a tangent, and maps a point back to s. ClampAngle and NormalizeToPi are the
 * angle-wrapping helpers. SubArcBetween projects a span centred on this arc onto another arc's
 * length scale.
 */
using System;

namespace App.WallCutting
{
    /// Дуга окружности. StartAngle/Sweep знаковы: знак Sweep задаёт направление обхода.
    public sealed class Arc2
    {
        public Arc2(double centerX, double centerY, double radius, double startAngle, double sweep)
        {
            CenterX = centerX;
            CenterY = centerY;
            Radius = radius;
            StartAngle = startAngle;
            Sweep = sweep;
        }

        public double CenterX { get; }

        public double CenterY { get; }

        public double Radius { get; }

        public double StartAngle { get; }

        /// Знаковый центральный угол.
        public double Sweep { get; }

        public int Turn
        {
            // A zero sweep counts as the positive direction (+1).
            get { return Sweep >= 0 ? 1 : -1; }
        }

        public double Length
        {
            get { return Math.Abs(Sweep) * Radius; }
        }

        public double AngleAt(double s)
        {
            // s is a length, so it is divided by the radius. With StartAngle 0, Radius 2, Turn -1
            // and s = π, the angle is -π/2.
            return StartAngle + Turn * s / Radius;
        }

        public Vector2D PointAt(double s)
        {
            double angle = AngleAt(s);
            return new Vector2D(CenterX + Radius * Math.Cos(angle), CenterY + Radius * Math.Sin(angle));
        }

        public Vector2D DirectionAt(double s)
        {
            // This is the outward radial unit vector, pointing from the centre to PointAt(s).
            double angle = AngleAt(s);
            return new Vector2D(Math.Cos(angle), Math.Sin(angle));
        }

        /// Единичная касательная по ходу обхода.
        public Vector2D NormalAt(double s)
        {
            double angle = AngleAt(s);
            // This is the radial direction rotated by 90° toward the side given by Turn.
            return new Vector2D(-Math.Sin(angle) * Turn, Math.Cos(angle) * Turn);
        }

        /// Дуга точки: смещение от точки старта ходом обхода.
        public double ParameterOf(double x, double y)
        {
            // A point just before the start, nearer to it than to the end, gets a negative s;
            // other angles past the sweep are returned unclamped.
            return ClampAngle(Turn * (Math.Atan2(y - CenterY, x - CenterX) - StartAngle), Math.Abs(Sweep)) * Radius;
        }

        /// Развёртка угла в охватываемую дугу: от старта вдоль обхода; угол за концом дуги,
        /// который ближе к старту, берётся отрицательным.
        public static double ClampAngle(double angle, double sweep)
        {
            double period = 2 * Math.PI;
            // The double modulo maps negative angles into [0, 2π). With sweep π/2, angle -0.1
            // wraps to about 6.18, so gap is 4.61 and back is 0.1, and -0.1 is returned. Angle 2.0
            // gives gap 0.43 and back 4.28, so 2.0 is returned unchanged.
            double wrapped = (angle % period + period) % period;
            if (wrapped <= sweep)
            {
                return wrapped;
            }
            double gap = wrapped - sweep;
            double back = period - wrapped;
            return back < gap ? -back : wrapped;
        }

        /// Угол к диапазону (-pi, pi].
        public static double NormalizeToPi(double angle)
        {
            double period = 2 * Math.PI;
            // For example, 3π/2 becomes -π/2, and -π maps to π.
            angle = (angle % period + period) % period;
            if (angle <= Math.PI)
            {
                return angle;
            }
            return angle - period;
        }

        public PanelBox SubArcBetween(Arc2 other, double s, double width, double bottom, double top)
        {
            // The half width in radians uses this arc's radius, the centre angle is re-expressed
            // from other's start along other's turn, and the span is scaled back to length with
            // other's radius. Width 1, this radius 2 and other radius 4 give ±0.25 rad, which is a
            // span of 2 on other.
            double half = width / 2 / Radius;
            double angle = AngleAt(s);
            double mid = ClampAngle(other.Turn * (angle - other.StartAngle), Math.Abs(other.Sweep));
            return new PanelBox((mid - half) * other.Radius, (mid + half) * other.Radius, bottom, top);
        }
    }
}
