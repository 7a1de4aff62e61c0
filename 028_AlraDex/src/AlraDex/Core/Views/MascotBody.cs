using System.Windows;
using System.Windows.Media;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// The mascot, a small dog, in one pose: where its head, nose, teeth and front paw are and how
    /// it is drawn. Numbers are local: x runs forward from the origin between the feet (facing
    /// right), y runs down, so the floor is y 0 and the body stands at negative y.
    /// </summary>
    public sealed class MascotBody
    {
        /// <summary>The body's trunk, a rounded box above the legs.</summary>
        private Rect _trunk;
        /// <summary>How far the front legs reach forward and up off the floor (a raised paw).</summary>
        private Vector _frontLeg;
        private double _headRadius = 11;

        /// <summary>The whole figure, head and tail included.</summary>
        public Rect Bounds { get; private set; }
        public Point HeadCenter { get; private set; }
        public Point Nose { get; private set; }
        public Point Teeth { get; private set; }
        /// <summary>The local x of the figure's front edge.</summary>
        public double Front { get; private set; }
        /// <summary>The area before the chest where a paw holds a prop.</summary>
        public Rect PawArea { get; private set; }
        /// <summary>Where the pose holds a prop when the hold is Auto.</summary>
        public MascotHold Hold { get; private set; }

        /// <summary>The body of a pose; an unknown pose stands.</summary>
        public static MascotBody Of(MascotPose pose)
        {
            switch (pose)
            {
                case MascotPose.Walk: return Make(new Rect(-30, -50, 50, 22), new Point(30, -62), new Vector(6, 0), MascotHold.Teeth);
                case MascotPose.Pull: return Make(new Rect(-34, -46, 50, 22), new Point(24, -54), new Vector(8, 0), MascotHold.Teeth);
                case MascotPose.Sit: return Make(new Rect(-24, -52, 36, 30), new Point(22, -72), new Vector(0, 0), MascotHold.Front);
                case MascotPose.Paw: return Make(new Rect(-30, -50, 50, 22), new Point(30, -64), new Vector(14, -22), MascotHold.Paw);
                case MascotPose.Sniff: return Make(new Rect(-30, -48, 50, 22), new Point(34, -30), new Vector(0, 0), MascotHold.Nose);
                case MascotPose.LookUp: return Make(new Rect(-30, -50, 50, 22), new Point(26, -76), new Vector(0, 0), MascotHold.Overhead);
                case MascotPose.Dig: return Make(new Rect(-30, -46, 50, 22), new Point(32, -34), new Vector(10, -4), MascotHold.Ground);
                case MascotPose.Lie: return Make(new Rect(-30, -20, 52, 18), new Point(32, -26), new Vector(12, 0), MascotHold.Front);
                default: return Make(new Rect(-30, -50, 50, 22), new Point(30, -62), new Vector(0, 0), MascotHold.Front);
            }
        }

        private static MascotBody Make(Rect trunk, Point head, Vector frontLeg, MascotHold hold)
        {
            var body = new MascotBody { _trunk = trunk, _frontLeg = frontLeg, HeadCenter = head, Hold = hold };
            body.Nose = new Point(head.X + body._headRadius + 2, head.Y + 3);
            body.Teeth = new Point(head.X + body._headRadius, head.Y + 8);
            body.Front = body.Nose.X;
            double top = System.Math.Min(head.Y - body._headRadius - 6, trunk.Top - 14);
            // The tail reaches 10 behind the trunk.
            body.Bounds = new Rect(trunk.Left - 10, top, body.Front - trunk.Left + 10, -top);
            body.PawArea = new Rect(trunk.Right + 4, trunk.Top + 6, 40, -trunk.Top - 6);
            return body;
        }

        /// <summary>A local point in the picture, for a body standing at <paramref name="origin"/>;
        /// facing left mirrors x about the origin.</summary>
        public static Point Place(Point local, Point origin, bool left)
        {
            return new Point(left ? origin.X - local.X : origin.X + local.X, origin.Y + local.Y);
        }

        /// <summary>A local area in the picture, for a body standing at <paramref name="origin"/>.</summary>
        public static Rect Place(Rect local, Point origin, bool left = false)
        {
            if (local.IsEmpty) return local;
            return new Rect(Place(local.TopLeft, origin, left), Place(local.BottomRight, origin, left));
        }

        /// <summary>Draws the dog standing at <paramref name="origin"/> on the floor, facing left or right.</summary>
        public void Draw(DrawingContext dc, SchemeInk ink, Point origin, bool left)
        {
            dc.PushTransform(new MatrixTransform(left ? -1 : 1, 0, 0, 1, origin.X, origin.Y));
            Pen line = ink.Outline(2);
            Brush fill = ink.Card;
            // The tail, then the legs, so the trunk covers their tops.
            dc.DrawLine(line, new Point(_trunk.Left + 2, _trunk.Top + 4), new Point(_trunk.Left - 8, _trunk.Top - 10));
            double bottom = _trunk.Bottom - 2;
            dc.DrawLine(line, new Point(_trunk.Left + 6, bottom), new Point(_trunk.Left + 4, 0));
            dc.DrawLine(line, new Point(_trunk.Left + 14, bottom), new Point(_trunk.Left + 14, 0));
            dc.DrawLine(line, new Point(_trunk.Right - 12, bottom), new Point(_trunk.Right - 12, 0));
            dc.DrawLine(line, new Point(_trunk.Right - 4, bottom), new Point(_trunk.Right - 4 + _frontLeg.X, _frontLeg.Y));
            dc.DrawRoundedRectangle(fill, line, _trunk, 9, 9);
            // The neck joins the trunk's front to the head.
            dc.DrawLine(line, new Point(_trunk.Right - 6, _trunk.Top + 4), HeadCenter);
            dc.DrawEllipse(fill, line, HeadCenter, _headRadius, _headRadius);
            // The ear, the eye and the nose.
            var ear = new StreamGeometry();
            using (StreamGeometryContext context = ear.Open())
            {
                context.BeginFigure(new Point(HeadCenter.X - 8, HeadCenter.Y - 6), true, true);
                context.LineTo(new Point(HeadCenter.X - 4, HeadCenter.Y - _headRadius - 6), true, false);
                context.LineTo(new Point(HeadCenter.X + 1, HeadCenter.Y - _headRadius + 1), true, false);
            }
            ear.Freeze();
            dc.DrawGeometry(fill, line, ear);
            dc.DrawEllipse(ink.Text, null, new Point(HeadCenter.X + 4, HeadCenter.Y - 3), 1.6, 1.6);
            dc.DrawEllipse(ink.Text, null, Nose, 2.2, 2.2);
            dc.Pop();
        }
    }
}
