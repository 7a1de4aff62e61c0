using System;
using System.Windows;
using System.Windows.Media;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// Draws the mascot: a prerendered scene picture when one exists, otherwise the
    /// pose with its held props and backdrop.
    /// </summary>
    public sealed class MascotArt : SchemeElement
    {
        /// <summary>
        /// The y of the ground line; several hold areas end exactly here.
        /// </summary>
        public const double Floor = 146;
        const double Edge = 16;
        const double BackdropLeft = 164, BackdropTop = 34;

        public MascotArt()
        {
            // The art is usually shown shrunk inside a Viewbox, so pictures are resampled at the
            // higher quality.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        }

        #region Scene + held props --------------------------------------------

        public static readonly DependencyProperty PoseProperty = Register<MascotPose>(
            "Pose", MascotPose.Sit, typeof(MascotArt));
        public MascotPose Pose
        {
            get { return (MascotPose)GetValue(PoseProperty); }
            set { SetValue(PoseProperty, value); }
        }

        public static readonly DependencyProperty PropProperty = Register<MascotProp>(
            "Prop", MascotProp.None, typeof(MascotArt));
        public MascotProp Prop
        {
            get { return (MascotProp)GetValue(PropProperty); }
            set { SetValue(PropProperty, value); }
        }

        public static readonly DependencyProperty PropMarkProperty = Register<SchemeMark>(
            "PropMark", SchemeMark.New, typeof(MascotArt));
        public SchemeMark PropMark
        {
            get { return (SchemeMark)GetValue(PropMarkProperty); }
            set { SetValue(PropMarkProperty, value); }
        }

        public static readonly DependencyProperty PropCountProperty = Register<int>(
            "PropCount", 1, typeof(MascotArt));
        public int PropCount
        {
            get { return (int)GetValue(PropCountProperty); }
            set { SetValue(PropCountProperty, value); }
        }

        public static readonly DependencyProperty PropTextProperty = Register<string>(
            "PropText", null, typeof(MascotArt));
        public string PropText
        {
            get { return (string)GetValue(PropTextProperty); }
            set { SetValue(PropTextProperty, value); }
        }

        public static readonly DependencyProperty HoldProperty = Register<MascotHold>(
            "Hold", MascotHold.Auto, typeof(MascotArt));
        public MascotHold Hold
        {
            get { return (MascotHold)GetValue(HoldProperty); }
            set { SetValue(HoldProperty, value); }
        }

        public static readonly DependencyProperty BackdropProperty = Register<MascotProp>(
            "Backdrop", MascotProp.None, typeof(MascotArt));
        public MascotProp Backdrop
        {
            get { return (MascotProp)GetValue(BackdropProperty); }
            set { SetValue(BackdropProperty, value); }
        }

        public static readonly DependencyProperty BackdropMarkProperty = Register<SchemeMark>(
            "BackdropMark", SchemeMark.Body, typeof(MascotArt));
        public SchemeMark BackdropMark
        {
            get { return (SchemeMark)GetValue(BackdropMarkProperty); }
            set { SetValue(BackdropMarkProperty, value); }
        }

        public static readonly DependencyProperty BackdropCountProperty = Register<int>(
            "BackdropCount", 1, typeof(MascotArt));
        public int BackdropCount
        {
            get { return (int)GetValue(BackdropCountProperty); }
            set { SetValue(BackdropCountProperty, value); }
        }

        public static readonly DependencyProperty BackdropTextProperty = Register<string>(
            "BackdropText", null, typeof(MascotArt));
        public string BackdropText
        {
            get { return (string)GetValue(BackdropTextProperty); }
            set { SetValue(BackdropTextProperty, value); }
        }

        public static readonly DependencyProperty FaceLeftProperty = Register<bool>(
            "FaceLeft", false, typeof(MascotArt));
        public bool FaceLeft
        {
            get { return (bool)GetValue(FaceLeftProperty); }
            set { SetValue(FaceLeftProperty, value); }
        }

        /// <summary>
        /// A scene NAME. When its picture exists it replaces the whole drawing; otherwise
        /// the picture for the pose is tried, and Pose/Prop/Backdrop above are drawn live
        /// when neither is in this build.
        /// </summary>
        public static readonly DependencyProperty SceneProperty = Register<string>(
            "Scene", null, typeof(MascotArt));
        public string Scene
        {
            get { return (string)GetValue(SceneProperty); }
            set { SetValue(SceneProperty, value); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Always the frame size, whatever is offered; MascotScene's Viewbox does the scaling.
            return new Size(240, 160);
        }

        #endregion

        #region Drawing -------------------------------------------------------

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // Lookup order: the scene picture first, then the picture for the pose. Live drawing
            // happens only when both are null.
            var pic = MascotPictures.Get(Scene, ink.Dark) ?? MascotPictures.Get(MascotPictures.PoseKey(Pose), ink.Dark);
            if (pic != null)
            {
                // FaceLeft mirrors it — the pictures are authored facing right.
                if (FaceLeft) dc.PushTransform(new MatrixTransform(-1, 0, 0, 1, Scheme.Width, 0));
                // The picture fills the whole 240×160 frame, and under the mirror x maps to 240 -
                // x.
                dc.DrawImage(pic, new Rect(0, 0, Scheme.Width, Scheme.Height));
                // Pops only the transform pushed above, keeping pushes and pops paired.
                if (FaceLeft) dc.Pop();
                return;
            }

            // The ground line.
            dc.DrawLine(ink.Pen(SchemeRole.Thin, 1), new Point(Edge, Floor + 0.5), new Point(Scheme.Width - Edge, Floor + 0.5));

            var body = MascotBody.Of(Pose);

            // ONE transform decides where everything stands: the body is fed through
            // the same map as the props around it.
            var f = new MascotPlacement { left = FaceLeft,
                origin = new Point(18 - body.Bounds.Left, Floor) };
            // Facing left, the body stands at the mirror of the origin, so an origin x of 28
            // becomes 212.
            var bodyAt = f.left ? new Point(Scheme.Width - f.origin.X, Floor) : f.origin;

            var hold = Hold == MascotHold.Auto ? body.Hold : Hold;
            var held = Prop;
            // Held copies number 1 to 3: zero or a negative count draws one, and five draws three.
            int heldN = Math.Max(1, Math.Min(3, PropCount));

            // Every area below is worked out facing right, and FlipRect mirrors it only at the
            // moment of drawing. Feeding an already flipped rect back into this arithmetic would
            // mirror it twice.
            var teeth = f.PlaceLocal(body.Teeth);
            var bodyEdge = f.origin.X + body.Front;

            var backdrop = Backdrop;
            // Spans x 164 to 224, which is Width minus Edge, and y 34 to 146, so it stands on the
            // floor.
            var backTall = new Rect(BackdropLeft, BackdropTop, 60, 112);
            // Built before the hold switch because a spanning prop stops at the first backdrop
            // copy's left edge.
            var backRow = Row(backdrop, backTall, BackdropCount);

            // ---------------------------------------------------- the one zone
            var area = Rect.Empty;
            bool extends = true;    // does this prop keep growing past the box
            bool spans = false;     // runs from the teeth out to the backdrop
            bool before = false;    // drawn over the body instead of under it
            bool fitted = false;    // pull: a rope runs from the teeth to the prop

            switch (hold)
            {
                case MascotHold.Teeth:
                    // A prop that spans runs from the teeth out to the backdrop.
                    if (Pose == MascotPose.Pull && MascotProps.Spans(held))
                    {
                        spans = true;
                        // The strip is 16 tall, centred on the teeth, and runs to the first
                        // backdrop copy or else to 224. With the teeth at x 60 and no backdrop it
                        // is 164 wide, and it is never under 10.
                        area = new Rect(
                            teeth.X, teeth.Y - 8,
                            Math.Max(10, (backRow.Length > 0 ? backRow[0].Left : Scheme.Width - Edge) - teeth.X), Edge);
                        extends = false;
                    }
                    else if (Pose == MascotPose.Pull)
                    {
                        // The prop sits on the floor ahead, and the rope is drawn to it.
                        fitted = true;
                        // From 26 past the teeth to 224, and from y 90 down to the floor at 146.
                        area = new Rect(teeth.X + 26, 90, Scheme.Width - Edge - teeth.X - 26, 56);
                    }
                    else
                    {
                        // Right at the mouth, drawn over the body.
                        before = true;
                        area = new Rect(teeth.X - 6, teeth.Y - 4, 30, 32);
                        extends = false;
                    }
                    break;

                case MascotHold.Paw:
                    // The area the pose publishes for the paw.
                    area = MascotBody.Place(body.PawArea, f.origin);
                    break;

                case MascotHold.Nose:
                    var noseP = f.PlaceLocal(body.Nose);
                    // The bottom is at 146, so the prop rests on the floor below the nose.
                    area = new Rect(noseP.X + 2, 120, 40, 26);
                    break;

                case MascotHold.Overhead:
                    var headP = f.PlaceLocal(body.HeadCenter);
                    // A band from y 2, as tall as the space above the backdrop, starting just past
                    // the head centre.
                    area = new Rect(headP.X + 2, 2, 66, BackdropTop);
                    extends = false;
                    break;

                case MascotHold.Ground:
                    // A footprint on the floor ahead of the body; the shadow is drawn
                    // where Fit actually put it.
                    var reachP = f.PlaceLocal(new Point(30, 0));
                    // 32 by 16, centred on the point 30 ahead of the origin, straddling the floor
                    // line.
                    area = new Rect(reachP.X - 16, Floor - 8, 32, 16);
                    extends = false;
                    break;

                default:
                    // Beside a body, the gap IS the hold.
                    double sleeve = Backdrop == MascotProp.None ? 224 : 158;
                    area = new Rect(bodyEdge + 8, 12, Math.Max(20, sleeve - bodyEdge - 8), Floor - 12);
                    break;
            }

            // The fitted rect is still right-facing and may be empty, so every use below checks
            // IsEmpty first.
            var at = MascotProps.Fit(held, area, extends, spans);

            // When pulling, the backdrop row sits just above the fitted prop.
            if (fitted && Backdrop != MascotProp.None && !at.IsEmpty)
                backRow = Row(Backdrop, new Rect(at.X + 4, at.Top - 44, at.Width - 8, 44), BackdropCount);

            // Copy i takes text i, and extra copies repeat the last text, so "A,B" over three
            // copies gives A, B, B. With no text every copy gets null.
            var texts = string.IsNullOrEmpty(BackdropText) ? new string[0] : BackdropText.Split(',');
            for (int i = 0; i < backRow.Length; i++)
                MascotProps.Draw(dc, ink, backdrop, f.FlipRect(backRow[i]), BackdropMark,
                    texts.Length == 0 ? null : texts[Math.Min(i, texts.Length - 1)].Trim());

            // A prop on the ground casts a shadow on the floor.
            if (hold == MascotHold.Ground && !at.IsEmpty)
            {
                var p0 = f.FlipRect(at);
                double cx = p0.X + p0.Width / 2;
                // Centred under the flipped rect, reaching 4 past each side of the prop, and
                // resting 1 below the floor line.
                dc.DrawEllipse(ink.Edge, null, new Point(cx, Floor + 1), p0.Width / 2 + 4, 3.5);
            }

            // Drawn UNDER the body by default so the pet's own line reads "held".
            if (!before)
                Props(dc, ink, held, at, heldN, f.FlipRect);

            // A mirror shows the body's reflection, drawn behind the body itself.
            if (held == MascotProp.Mirror && !at.IsEmpty)
                Reflection(dc, ink, body, f.FlipRect(at), f.left);

            // The draw order is the layering: backdrop, shadow, props held under, reflection, the
            // body, props held over, and the rope last so it crosses everything.
            body.Draw(dc, ink, bodyAt, f.left);

            if (before)
                Props(dc, ink, held, at, heldN, f.FlipRect);

            // Pull: the rope runs from the teeth to near the prop's top-left corner.
            if (fitted && !at.IsEmpty)
            {
                // The rope ends 2 in from the prop's left edge and at most 6 down, or half the
                // height when the prop is shorter.
                var tip = new Point(at.Left + 2, at.Top + Math.Min(6, at.Height / 2));
                // A zero-size rect is not Rect.Empty, so FlipRect mirrors it, and its corner
                // becomes the flipped point with x turned into 240 - x.
                var top = f.FlipRect(new Rect(teeth, new Size(0, 0))).TopLeft;
                var tipS = f.FlipRect(new Rect(tip, new Size(0, 0))).TopLeft;
                dc.DrawLine(ink.Pen(SchemeRole.New, 1.5), top, tipS);
            }
        }

        /// <summary>Draws a held prop count times, each copy stepped 4 right and 4 up,
        /// the frontmost last.</summary>
        void Props(DrawingContext dc, SchemeInk ink, MascotProp prop, Rect r, int count,
            Func<Rect, Rect> flip)
        {
            if (r.IsEmpty) return;
            // Copies are drawn from the farthest offset back to zero, so the unshifted copy lands
            // on top. A count of 3 draws at (8,-8), then (4,-4), then (0,0). The offset is applied
            // before flipping, so facing left the steps run left.
            for (int i = count - 1; i >= 0; i--)
            {
                var seg = r;
                seg.Offset(i * 4, -i * 4);
                MascotProps.Draw(dc, ink, prop, flip(seg), PropMark, PropText);
            }
        }

        /// <summary>A backdrop's own row: count copies of the prop side by side across
        /// the area.</summary>
        static Rect[] Row(MascotProp prop, Rect area, int count)
        {
            // No backdrop gives no cells, which lets a spanning strip run on to the frame edge.
            if (prop == MascotProp.None) return new Rect[0];
            // Counts below 1 become 1, and counts above 3 become 3.
            count = Math.Max(1, Math.Min(3, count));
            var rs = new Rect[count];
            double gap = count > 1 ? 4 : 0;
            // Example: a 60 wide area with 3 copies gives cells of (60 - 8) / 3 ≈ 17.3 at x 164,
            // 185.3 and 206.7. Fit may then shrink each prop within its cell.
            double w0 = (area.Width - gap * (count - 1)) / count;
            for (int i = 0; i < count; i++)
                rs[i] = MascotProps.Fit(prop, new Rect(area.X + i * (w0 + gap), area.Y, w0, area.Height), true);
            return rs;
        }

        /// <summary>The body looking into its own reflection.</summary>
        static void Reflection(DrawingContext dc, SchemeInk ink, MascotBody body, Rect mirror, bool left)
        {
            // Clipped to the glass.
            dc.PushClip(MascotProps.MirrorGlass(mirror));
            double cx = mirror.X + mirror.Width / 2;
            var hc = body.HeadCenter;
            // The reflection faces the other way, and its origin is offset by HeadCenter.X from
            // the glass's centre.
            var rorigin = new Point(left ? cx - hc.X : cx + hc.X, Floor);
            body.Draw(dc, ink, rorigin, !left);
            // Popped before the glints so they are not clipped to the glass.
            dc.Pop();
            MascotProps.MirrorGlints(dc, ink, mirror);
        }

        #endregion

        /// <summary>One mapping a pose's local numbers become picture numbers through.</summary>
        sealed class MascotPlacement
        {
            public bool left;
            public Point origin;

            /// <summary>x mirrored in the 240 frame when facing left.</summary>
            internal Rect FlipRect(Rect r)
            {
                // Rect.Empty comes back unchanged, since its Right is not a finite number.
                if (!left || r.IsEmpty) return r;
                // Mirrors about the frame's centre, so x 20 with width 30 becomes x 190.
                return new Rect(Scheme.Width - r.Right, r.Top, r.Width, r.Height);
            }

            internal Point PlaceLocal(Point local)
            {
                // The false keeps the point right-facing; flipping is left to FlipRect.
                return MascotBody.Place(local, origin, false);
            }
        }
    }
}
