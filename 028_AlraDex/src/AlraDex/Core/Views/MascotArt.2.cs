/*
 * Draws the mascot scene on a fixed 240x160 canvas. If a bundled picture exists for Scene or for
 * the pose, that picture is drawn instead of the scene, mirrored when FaceLeft is set. Otherwise
 * Draw works out every rectangle as if the mascot faces right. The prop area depends on the hold,
 * and the backdrop row sits against the right wall. Only when drawing does MirrorRect flip each
 * rectangle across the canvas. Drawing order sets the layering: backdrops, ground shadow, props
 * behind, mirror reflection, body, props held in front, then the tether.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

namespace AlraDex.Core.Views
{
    // The mascot on the 240x160 scheme canvas: a body in one of several
    // poses, an optional prop (held, at the mouth, on the ground or in front)
    // and an optional row of backdrop shapes on the wall, all mirrored when
    // FaceLeft is set.
    public sealed class MascotArt : SchemeElement
    {
        /// <summary>
        /// Y of the ground line; floor-based areas below end here, e.g. the backdrop area spans 34
        /// + 112 = 146.
        /// </summary>
        public const double Floor = 146;
        /// <summary>
        /// Margin kept clear at both sides of the canvas, so the usable width ends at 240 - 16 =
        /// 224. It is also used as the height of the mouth-to-wall strip and the ground area.
        /// </summary>
        private const double Edge = 16;
        /// <summary>
        /// The backdrop area spans x 164 to 224 (width 60), ending exactly at the right margin.
        /// </summary>
        private const double BackdropLeft = 164;
        private const double BackdropTop = 34;

        // PropCount (1-3) stacks copies of the prop with an offset; PropText
        // is what the prop reads.
        public static readonly DependencyProperty PoseProperty =
            SchemeElement.Register<MascotPose>("Pose", MascotPose.Sit,
                typeof(MascotArt));
        public static readonly DependencyProperty PropProperty =
            SchemeElement.Register<MascotProp>("Prop", MascotProp.None,
                typeof(MascotArt));
        public static readonly DependencyProperty PropMarkProperty =
            SchemeElement.Register<SchemeMark>("PropMark", SchemeMark.New,
                typeof(MascotArt));
        public static readonly DependencyProperty PropCountProperty =
            SchemeElement.Register("PropCount", 1, typeof(MascotArt));
        public static readonly DependencyProperty PropTextProperty =
            SchemeElement.Register<string>("PropText", null, typeof(MascotArt));
        public static readonly DependencyProperty HoldProperty =
            SchemeElement.Register<MascotHold>("Hold", MascotHold.Auto,
                typeof(MascotArt));

        // An optional backdrop on the wall at the right: BackdropCount shapes
        // (1-3) side by side, each reading its entry of the comma-separated
        // BackdropText.
        public static readonly DependencyProperty BackdropProperty =
            SchemeElement.Register<MascotProp>("Backdrop", MascotProp.None,
                typeof(MascotArt));
        public static readonly DependencyProperty BackdropMarkProperty =
            SchemeElement.Register("BackdropMark", SchemeMark.Body,
                typeof(MascotArt));
        public static readonly DependencyProperty BackdropCountProperty =
            SchemeElement.Register("BackdropCount", 1, typeof(MascotArt));
        public static readonly DependencyProperty BackdropTextProperty =
            SchemeElement.Register<string>("BackdropText", null,
                typeof(MascotArt));

        // Pointing left, for an observer on the far side of the scene.
        public static readonly DependencyProperty FaceLeftProperty =
            SchemeElement.Register("FaceLeft", false, typeof(MascotArt));

        // A bundled scene picture (see MascotPictures), else the pose's own
        // picture: when present, it replaces the drawn scene, and only
        // FaceLeft applies.
        public static readonly DependencyProperty SceneProperty =
            SchemeElement.Register<string>("Scene", null, typeof(MascotArt));

        /// <summary>
        /// Nearest-neighbour scaling keeps the bundled pictures pixel-sharp when the Viewbox in
        /// MascotScene shrinks the canvas.
        /// </summary>
        public MascotArt()
        {
            RenderOptions.SetBitmapScalingMode(this,
                BitmapScalingMode.NearestNeighbor);
        }

        public string Scene { get => (string)GetValue(SceneProperty); set => SetValue(SceneProperty, value); }
        public MascotPose Pose { get => (MascotPose)GetValue(PoseProperty); set => SetValue(PoseProperty, value); }
        public MascotProp Prop { get => (MascotProp)GetValue(PropProperty); set => SetValue(PropProperty, value); }
        public SchemeMark PropMark { get => (SchemeMark)GetValue(PropMarkProperty); set => SetValue(PropMarkProperty, value); }
        public int PropCount { get => (int)GetValue(PropCountProperty); set => SetValue(PropCountProperty, value); }
        public string PropText { get => (string)GetValue(PropTextProperty); set => SetValue(PropTextProperty, value); }
        public MascotHold Hold { get => (MascotHold)GetValue(HoldProperty); set => SetValue(HoldProperty, value); }
        public MascotProp Backdrop { get => (MascotProp)GetValue(BackdropProperty); set => SetValue(BackdropProperty, value); }
        public SchemeMark BackdropMark { get => (SchemeMark)GetValue(BackdropMarkProperty); set => SetValue(BackdropMarkProperty, value); }
        public int BackdropCount { get => (int)GetValue(BackdropCountProperty); set => SetValue(BackdropCountProperty, value); }
        public string BackdropText { get => (string)GetValue(BackdropTextProperty); set => SetValue(BackdropTextProperty, value); }
        public bool FaceLeft { get => (bool)GetValue(FaceLeftProperty); set => SetValue(FaceLeftProperty, value); }

        /// <summary>
        /// Always asks for the full 240x160, whatever space is offered; any scaling is left to the
        /// container.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
            => new Size(240, 160);

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // The Scene key is tried first and the pose's key second, each in the ink's dark or
            // light variant. A hit skips all the drawn scene below.
            if ((MascotPictures.Get(Scene, ink.Dark)
                ?? MascotPictures.Get(MascotPictures.PoseKey(Pose), ink.Dark)) is ImageSource picture)
            {
                if (FaceLeft)
                {
                    // Maps x to 240 - x, so the picture flips in place within the canvas. It is
                    // popped after drawing so the flip does not leak into later drawing.
                    dc.PushTransform(new MatrixTransform(-1, 0, 0, 1, 240, 0));
                }
                dc.DrawImage(picture, new Rect(0, 0, 240, 160));
                if (FaceLeft)
                {
                    dc.Pop();
                }
                return;
            }

            // At y 146.5, a 1 px pen covers exactly one pixel row rather than blurring across two.
            dc.DrawLine(ink.Pen(SchemeRole.Thin, 1),
                new Point(Edge, 146.5), new Point(240 - Edge, 146.5));

            MascotBody body = MascotBody.Of(Pose);
            MascotHold hold = Hold == MascotHold.Auto ? body.Hold : Hold;
            bool left = FaceLeft;
            // Anchor of the unmirrored body: its X puts the body's local Bounds.Left at x 18, e.g.
            // Bounds.Left = -20 gives 38.
            Point origin = new Point(18 - body.Bounds.Left, Floor);
            // The body draws itself mirrored, so when facing left it gets the anchor reflected
            // across the canvas.
            Point paw = left ? new Point(240 - origin.X, Floor) : origin;
            MascotProp prop = Prop;
            // PropCount is clamped to 1..3 here; 0 or 7 become 1 and 3.
            int count = Math.Max(1, Math.Min(3, PropCount));
            double frontOn = origin.X + body.Front;
            // Mouth position in canvas coordinates, still unmirrored like every layout point
            // below.
            Point open = PlaceLocalPoint(body.Teeth);

            MascotProp backdrop = Backdrop;
            Rect backArea = new Rect(
                BackdropLeft, BackdropTop, 60, 112);
            Rect[] backdrops = Row(backdrop, backArea, BackdropCount);
            // Where a mouth-held span must stop: the first backdrop shape's left edge, or the
            // right margin (224) when there is no backdrop.
            double backLeft = backdrops.Length > 0 ? backdrops[0].Left : 240 - Edge;

            Rect area;
            bool allowClip = true, flatSpan = false, inFront = false,
                 pullScene = false;
            switch (hold)
            {
                case MascotHold.Teeth:
                    if (Pose == MascotPose.Pull && MascotProps.Spans(prop))
                    {
                        // The piece runs from the mouth to the backdrop wall.
                        flatSpan = true;
                        // A strip 16 high, centred on the mouth's Y, from the mouth to the wall.
                        // It is at least 10 wide even when the wall is at or left of the mouth.
                        area = new Rect(open.X, open.Y - Edge / 2,
                            Math.Max(10, backLeft - open.X),
                            Edge);
                        allowClip = false;
                    }
                    else if (Pose == MascotPose.Pull)
                    {
                        // The prop hangs in front of the mouth on a tether.
                        pullScene = true;
                        // The hanging area starts 26 px ahead of the mouth and spans y 90 to 146,
                        // so it stands on the floor.
                        area = new Rect(open.X + 26, 90,
                            (240 - Edge) - open.X - 26, 56);
                    }
                    else
                    {
                        // Held at the mouth, drawn over the body.
                        inFront = true;
                        // A 30x32 box around the mouth. It is unclipped because it is drawn over
                        // the body, not beside it.
                        area = new Rect(open.X - 6, open.Y - 4, 30, 32);
                        allowClip = false;
                    }
                    break;
                case MascotHold.Paw:
                    area = MascotBody.Place(body.PawArea, origin, false);
                    break;
                case MascotHold.Nose:
                    Point nose = PlaceLocalPoint(body.Nose);
                    // Bottom edge is 120 + 26 = 146, so a nosed prop rests on the floor just past
                    // the nose.
                    area = new Rect(nose.X + 2, 120, 40, 26);
                    break;
                case MascotHold.Overhead:
                    Point head = PlaceLocalPoint(body.HeadCenter);
                    // Above the head, from y 2 down to the top of the backdrop area (34 high).
                    area = new Rect(head.X + 2, 2, 66, BackdropTop);
                    allowClip = false;
                    break;
                case MascotHold.Ground:
                    Point tail = PlaceLocalPoint(new Point(30, 0));
                    // Local point (30, 0) placed on the canvas; the 32x16 area is centred on its
                    // X.
                    area = new Rect(tail.X - Edge, 138, 32, Edge);
                    allowClip = false;
                    break;
                default:
                    // With a backdrop the area stops at 158, leaving a gap before the backdrop at
                    // 164.
                    double limit = backdrop == MascotProp.None ? 240 - Edge
                        : 158;
                    area = new Rect(frontOn + 8, 12,
                        Math.Max(20, limit - frontOn - 8),
                        134);
                    break;
            }

            // Fit turns the hold's area into the prop's actual rectangle. A pose that comes back
            // empty suppresses every prop-dependent drawing step below.
            Rect pose = MascotProps.Fit(prop, area, allowClip, flatSpan);
            // A hanging prop takes the backdrop row just above it.
            if (pullScene && backdrop != MascotProp.None && !pose.IsEmpty)
            {
                // The row is rebuilt in a 44-high strip sitting on the prop's top edge, inset 4 px
                // on each side.
                backdrops = Row(backdrop, new Rect(
                    pose.X + 4, pose.Top - 44,
                    pose.Width - 8, 44),
                    BackdropCount);
            }
            // Empty entries are kept. Each shape takes its own entry and extra shapes reuse the
            // last one, e.g. "A,B" over three shapes gives A, B, B. With no text every shape gets
            // null.
            string[] values = string.IsNullOrEmpty(BackdropText)
                ? new string[0]
                : BackdropText.Split(new[] { ',' },
                    StringSplitOptions.None);
            for (int i = 0; i < backdrops.Length; i++)
            {
                MascotProps.Draw(dc, ink, backdrop,
                    MirrorRect(backdrops[i]), BackdropMark,
                    values.Length == 0 ? null : values[Math.Min(i, values.Length - 1)].Trim());
            }
            // A prop on the ground gets a shadow ellipse under it.
            if (hold == MascotHold.Ground && !pose.IsEmpty)
            {
                // Mirrored first, so the shadow lands under the prop as drawn.
                Rect seat = MirrorRect(pose);
                dc.DrawEllipse(ink.Edge, null,
                    new Point(seat.X + seat.Width / 2, Floor + 1),
                    seat.Width / 2 + 4, 3.5);
            }

            // Props not held in front go down before the body, so the body covers them.
            if (!inFront)
            {
                Props(dc, ink, prop, pose, count, MirrorRect);
            }
            if (prop == MascotProp.Mirror && !pose.IsEmpty)
            {
                // The reflection is drawn before the body so the body stays on top of the mirror's
                // frame area.
                Reflection(dc, ink, body, MirrorRect(pose), left);
            }
            body.Draw(dc, ink, paw, left);
            if (inFront)
            {
                Props(dc, ink, prop, pose, count, MirrorRect);
            }
            if (pullScene && !pose.IsEmpty)
            {
                // The tether from the mouth to the hanging prop.
                Point reach = new Point(pose.Left + 2,
                    pose.Top + Math.Min(6, pose.Height / 2));
                // A zero-size Rect mirrors a single point: its Right equals its X, so X becomes
                // 240 - X.
                Point from = MirrorRect(new Rect(open, new Size())).TopLeft;
                Point to = MirrorRect(new Rect(reach, new Size())).TopLeft;
                dc.DrawLine(ink.Pen(SchemeRole.New, 1.5),
                    from, to);
            }

            // Reflects a rectangle across the vertical centre line when facing left, e.g. Left 10,
            // width 30 becomes Left 200. Empty rectangles pass through unchanged.
            Rect MirrorRect(Rect r)
            {
                if (!left || r.IsEmpty)
                {
                    return r;
                }
                return new Rect(240 - r.Right, r.Top, r.Width, r.Height);
            }

            Point PlaceLocalPoint(Point local)
            {
                // Always placed unmirrored; mirroring happens only through MirrorRect at draw
                // time.
                return MascotBody.Place(local, origin, false);
            }
        }

        /// <summary>
        /// Draws count copies of the prop, each flipped through the caller's mirror function. An
        /// empty rectangle draws nothing.
        /// </summary>
        private void Props(DrawingContext dc, SchemeInk ink, MascotProp prop,
            Rect r, int count, Func<Rect, Rect> flip)
        {
            if (r.IsEmpty)
            {
                return;
            }
            // The copies stack back-to-front, rearmost first, each offset up
            // and to the right.
            for (int copy = count - 1; copy >= 0; copy--)
            {
                Rect offset = r;
                // Copy 2 moves (8, -8), copy 1 (4, -4) and copy 0 stays put, so the front copy is
                // drawn last.
                offset.Offset(copy * 4, -copy * 4);
                MascotProps.Draw(dc, ink, prop, flip(offset), PropMark, PropText);
            }
        }

        // The backdrop's shapes: none for no backdrop, else 1-3 fitted
        // shapes side by side across the area.
        private static Rect[] Row(MascotProp prop, Rect area, int count)
        {
            if (prop == MascotProp.None)
            {
                return new Rect[0];
            }
            // With a 60-wide area: one shape gets all 60; two get 28 each at x 164 and 196; three
            // get 17.33 each, 4 px apart.
            count = Math.Max(1, Math.Min(3, count));
            Rect[] rects = new Rect[count];
            // The gap exists only between shapes, so a single shape uses the whole width.
            double gap = count > 1 ? 4 : 0;
            double side = (area.Width - gap * (count - 1)) / count;
            for (int i = 0; i < count; i++) {
                rects[i] = MascotProps.Fit(prop, new Rect(area.X + i * (side + gap), area.Y,
                    side, area.Height), true, false);
            }
            return rects;
        }

        // The body mirrored in the mirror prop, clipped to its glass, with
        // the glints drawn over it.
        private static void Reflection(DrawingContext dc, SchemeInk ink,
            MascotBody body, Rect mirror, bool left)
        {
            // The mirror's vertical centre line serves as the plane the body is reflected across.
            Geometry glass = MascotProps.MirrorGlass(mirror);
            double wall = mirror.X + mirror.Width / 2;
            Point head = body.HeadCenter;
            // The reflected body's anchor is offset from that centre line by the head's local X,
            // on the side set by the facing.
            Point paw = new Point(left ? wall - head.X : wall + head.X, Floor);
            dc.PushClip(glass);
            // The reflected body faces the other way, and the clip keeps it inside the glass; the
            // glints are drawn after the clip is popped so they lie on top.
            body.Draw(dc, ink, paw, !left);
            dc.Pop();
            MascotProps.MirrorGlints(dc, ink, mirror);
        }
    }
}
