using System.Windows;
using System.Windows.Media;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// Small line-art vignettes for the two "nothing to list" states.
    /// </summary>
    public sealed class EmptyArt : SchemeElement
    {
        public static readonly DependencyProperty PictureProperty = Register<EmptyPicture>("Picture", EmptyPicture.Mirror, typeof(EmptyArt));

        public EmptyPicture Picture
        {
            get { return (EmptyPicture)GetValue(PictureProperty); }
            set { SetValue(PictureProperty, value); }
        }

        // One 240×160 coordinate space; the caller sizes it.
        private const double Floor = 146;
        private const double Head = 100;
        private const double FrameLeft = 128, FrameRight = 212;
        private const double FrameTop = 14, FrameBottom = 138;
        private const double Glass = 5;
        private const double HouseLeft = 150, HouseRight = 214;
        private const double HouseTop = 50;

        protected override Size MeasureOverride(Size availableSize)
        {
            // Reports the full 240×160 space whatever is offered, so an enclosing Viewbox can
            // scale it; None measures as zero so the element takes no room.
            return Picture == EmptyPicture.None ? new Size(0, 0) : new Size(240, 160);
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            if (Picture == EmptyPicture.Mirror) Mirror(dc, ink);
            else if (Picture == EmptyPicture.Chain) Chain(dc, ink);
        }

        private static void Mirror(DrawingContext dc, SchemeInk ink)
        {
            // The half-pixel y centres the thin line on a device pixel so it stays crisp.
            dc.DrawLine(ink.Pen(SchemeRole.Thin), new Point(16, 146.5), new Point(224, 146.5));

            // The glass is the frame arch inset by Glass on every side, so the outline drawn later
            // covers its edge.
            var frame = MascotProps.Arch(FrameLeft + Glass, FrameRight - Glass, FrameTop + Glass, FrameBottom - Glass);
            dc.DrawGeometry(ink.AccentLight, null, frame);

            // A mirror image of the mascot, clipped to the glass.
            double left = 170;
            // The clip is pushed first so it stays in untransformed coordinates; both pushes are
            // popped in reverse order before anything else is drawn.
            dc.PushClip(frame);
            // Reflects about the vertical line x = left: a point at left + d lands at left − d, so
            // the copy faces the other way around the same spot.
            dc.PushTransform(new MatrixTransform(-1, 0, 0, 1, 2 * left, 0));
            Mascot.Draw(dc, ink, new Point(left, 44), Head, 1);
            dc.Pop();
            dc.Pop();

            var jag = ink.Pen(SchemeRole.New, 1.5);
            dc.DrawLine(jag, new Point(176, 34), new Point(185, 26));
            dc.DrawLine(jag, new Point(182, 40), new Point(193, 31));

            // The frame, with its legs down to the floor.
            var glass = ink.Outline(2.5);
            // Drawn after the reflection and cracks so the frame outline sits on top of them.
            dc.DrawGeometry(null, glass, MascotProps.Arch(FrameLeft, FrameRight, FrameTop, FrameBottom));
            dc.DrawLine(glass, new Point(140, FrameBottom), new Point(132, Floor));
            dc.DrawLine(glass, new Point(200, FrameBottom), new Point(208, Floor));

            // And the mascot itself, standing in front of it.
            Mascot.Draw(dc, ink, new Point(64, 44), Head, 1);
        }

        private static void Chain(DrawingContext dc, SchemeInk ink)
        {
            dc.DrawLine(ink.Pen(SchemeRole.Thin), new Point(16, 146.5), new Point(224, 146.5));

            // On the right: a building.
            var house = new Rect(HouseLeft, HouseTop, 64, 96);
            MascotProps.Building(dc, ink, house, SchemeMark.Other);

            // The mascot is tilted back a little, around its feet.
            var nose = new Point(62, 44);
            // Pivots about the point Head below the nose, so the feet stay put while the body
            // leans back 12 degrees.
            var turn = new RotateTransform(-12, nose.X, nose.Y + Head);
            // The link starts from where the mouth ends up after the tilt, keeping it attached to
            // the drawn mascot.
            var mouth = turn.Transform(new Point(nose.X + 30, nose.Y + 67));

            // The link ends just short of the house.
            var eye = new Point(145, mouth.Y + 6);
            // Stops 3.5 short of the ring centre so the chain meets the ring's edge, not its
            // middle.
            MascotProps.Links(dc, ink, mouth, new Point(eye.X - 3.5, eye.Y), SchemeRole.New);
            dc.DrawEllipse(null, ink.Pen(SchemeRole.Other, 1.5), eye, 3.5, 3.5);

            // A short line from the last link to the house.
            dc.DrawLine(ink.Pen(SchemeRole.Other, 2), new Point(eye.X + 3.5, eye.Y), new Point(HouseLeft, eye.Y));

            // The mascot goes on last, under the same rotation used to place the mouth.
            dc.PushTransform(turn);
            Mascot.Draw(dc, ink, nose, Head, 1);
            dc.Pop();
        }
    }
}
