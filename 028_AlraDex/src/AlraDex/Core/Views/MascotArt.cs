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
            var area = Empty;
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

    /// <summary>
    /// The mascot picture at one of three widths, with optional text and hint below it.
    /// The picture fills its width when there is room and shrinks only when there is not.
    /// </summary>
    public sealed class MascotScene : System.Windows.Controls.StackPanel
    {
        /// <summary>
        /// AddOwner shares the identifier with MascotArt, so e.Property is the very property to
        /// copy onto Art. Each default given here must equal MascotArt's, because the callback
        /// fires only on a change and a differing default would never reach Art.
        /// </summary>
        static PropertyMetadata Forward(object fallback)
        {
            return new PropertyMetadata(fallback,
                (DependencyObject d, DependencyPropertyChangedEventArgs e) =>
                    ((MascotScene)d).Art.SetValue(e.Property, e.NewValue));
        }

        public static readonly DependencyProperty PoseProperty = MascotArt.PoseProperty.AddOwner(
            typeof(MascotScene), Forward(MascotPose.Sit));
        public MascotPose Pose { get { return (MascotPose)GetValue(PoseProperty); } set { SetValue(PoseProperty, value); } }

        public static readonly DependencyProperty PropProperty = MascotArt.PropProperty.AddOwner(
            typeof(MascotScene), Forward(MascotProp.None));
        public MascotProp Prop { get { return (MascotProp)GetValue(PropProperty); } set { SetValue(PropProperty, value); } }

        public static readonly DependencyProperty PropMarkProperty = MascotArt.PropMarkProperty.AddOwner(
            typeof(MascotScene), Forward(SchemeMark.New));
        public SchemeMark PropMark { get { return (SchemeMark)GetValue(PropMarkProperty); } set { SetValue(PropMarkProperty, value); } }

        public static readonly DependencyProperty PropCountProperty = MascotArt.PropCountProperty.AddOwner(
            typeof(MascotScene), Forward(1));
        public int PropCount { get { return (int)GetValue(PropCountProperty); } set { SetValue(PropCountProperty, value); } }

        public static readonly DependencyProperty PropTextProperty = MascotArt.PropTextProperty.AddOwner(
            typeof(MascotScene), Forward(null));
        public string PropText { get { return (string)GetValue(PropTextProperty); } set { SetValue(PropTextProperty, value); } }

        public static readonly DependencyProperty HoldProperty = MascotArt.HoldProperty.AddOwner(
            typeof(MascotScene), Forward(MascotHold.Auto));
        public MascotHold Hold { get { return (MascotHold)GetValue(HoldProperty); } set { SetValue(HoldProperty, value); } }

        public static readonly DependencyProperty BackdropProperty = MascotArt.BackdropProperty.AddOwner(
            typeof(MascotScene), Forward(MascotProp.None));
        public MascotProp Backdrop { get { return (MascotProp)GetValue(BackdropProperty); } set { SetValue(BackdropProperty, value); } }

        public static readonly DependencyProperty BackdropMarkProperty = MascotArt.BackdropMarkProperty.AddOwner(
            typeof(MascotScene), Forward(SchemeMark.Body));
        public SchemeMark BackdropMark { get { return (SchemeMark)GetValue(BackdropMarkProperty); } set { SetValue(BackdropMarkProperty, value); } }

        public static readonly DependencyProperty BackdropCountProperty = MascotArt.BackdropCountProperty.AddOwner(
            typeof(MascotScene), Forward(1));
        public int BackdropCount { get { return (int)GetValue(BackdropCountProperty); } set { SetValue(BackdropCountProperty, value); } }

        public static readonly DependencyProperty BackdropTextProperty = MascotArt.BackdropTextProperty.AddOwner(
            typeof(MascotScene), Forward(null));
        public string BackdropText { get { return (string)GetValue(BackdropTextProperty); } set { SetValue(BackdropTextProperty, value); } }

        public static readonly DependencyProperty FaceLeftProperty = MascotArt.FaceLeftProperty.AddOwner(
            typeof(MascotScene), Forward(false));
        public bool FaceLeft { get { return (bool)GetValue(FaceLeftProperty); } set { SetValue(FaceLeftProperty, value); } }

        public static readonly DependencyProperty SceneProperty = MascotArt.SceneProperty.AddOwner(
            typeof(MascotScene), Forward(null));
        public string Scene { get { return (string)GetValue(SceneProperty); } set { SetValue(SceneProperty, value); } }

        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
            "Size", typeof(MascotSize), typeof(MascotScene), new PropertyMetadata(MascotSize.Large,
                (DependencyObject d, DependencyPropertyChangedEventArgs e) => ((MascotScene)d).Refresh()));
        public MascotSize Size { get { return (MascotSize)GetValue(SizeProperty); } set { SetValue(SizeProperty, value); } }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(MascotScene), new PropertyMetadata(null,
                (DependencyObject d, DependencyPropertyChangedEventArgs e) => ((MascotScene)d).Refresh()));
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }

        public static readonly DependencyProperty HintProperty = DependencyProperty.Register(
            "Hint", typeof(string), typeof(MascotScene), new PropertyMetadata(null,
                (DependencyObject d, DependencyPropertyChangedEventArgs e) => ((MascotScene)d).Refresh()));
        public string Hint { get { return (string)GetValue(HintProperty); } set { SetValue(HintProperty, value); } }

        public static double WidthOf(MascotSize size)
        {
            switch (size)
            {
                case MascotSize.Medium: return 180;
                case MascotSize.Small: return 120;
                // Large and any other value get the full frame width.
                default: return 240;
            }
        }

        readonly System.Windows.Controls.Viewbox _frame;
        readonly System.Windows.Controls.TextBlock _text;
        readonly System.Windows.Controls.TextBlock _hint;

        public MascotArt Art { get; } = new MascotArt();

        public MascotScene()
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            VerticalAlignment = System.Windows.VerticalAlignment.Center;
            MaxWidth = 460;

            // DownOnly never enlarges the art past its 240×160. The MaxWidth and MaxHeight set in
            // Refresh are what shrink it for Medium and Small.
            _frame = new System.Windows.Controls.Viewbox
            {
                Child = Art,
                StretchDirection = System.Windows.Controls.StretchDirection.DownOnly,
            };
            _text = new System.Windows.Controls.TextBlock
            {
                FontSize = 13,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Center,
            };
            _text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MutedBrush");
            _hint = new System.Windows.Controls.TextBlock
            {
                Margin = new System.Windows.Thickness(0, 4, 0, 0),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Center,
            };
            _hint.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "HintBrush");

            Children.Add(_frame);
            Children.Add(_text);
            Children.Add(_hint);
            // Property callbacks fire only on a change, so the default Size, Text and Hint are
            // applied here.
            Refresh();
        }

        /// <summary>
        /// Measures the children itself instead of stacking them: the words get their full height
        /// first, and the picture gets only what is left.
        /// </summary>
        protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
        {
            double width = WidthOf(Size);
            // Picture height at the 240:160 frame: 240 gives 160, 180 gives 120, and 120 gives 80.
            double aspect = width * 160.0 / 240.0;

            // The words are measured with unbounded height so they report all the room they need.
            var inf = new System.Windows.Size(constraint.Width, double.PositiveInfinity);
            _text.Measure(inf);
            _hint.Measure(inf);
            double words = _text.DesiredSize.Height + _hint.DesiredSize.Height;

            // When the words need more height than there is, THE WORDS WIN and the
            // picture takes the room — it may be reduced to nothing.
            double ratio = Math.Min(1, constraint.Width / width);
            if (!double.IsInfinity(constraint.Height))
                ratio = Math.Min(ratio, (constraint.Height - words - _frame.Margin.Bottom) / aspect);
            // Below 56 tall the picture is dropped entirely. A Small picture, 80 tall at full
            // size, needs a ratio of at least 0.7 to stay.
            var show = ratio * aspect >= 56 ? Visibility.Visible : Visibility.Collapsed;
            // Set only on a change, since writing Visibility from inside measure invalidates
            // layout again.
            if (_frame.Visibility != show) _frame.Visibility = show;

            _frame.Measure(show == Visibility.Visible
                ? new System.Windows.Size(width * ratio, aspect * ratio + _frame.Margin.Bottom)
                : new System.Windows.Size(0, 0));

            var total = new System.Windows.Size(0, 0);
            foreach (System.Windows.UIElement child in Children)
            {
                if (child.Visibility == Visibility.Collapsed) continue;
                total.Width = Math.Max(total.Width, child.DesiredSize.Width);
                total.Height += child.DesiredSize.Height;
            }
            return total;
        }

        void Refresh()
        {
            double width = WidthOf(Size);
            double aspect = width * 160.0 / 240.0;
            _frame.MaxWidth = width;
            // Caps the art at the natural width and height for its size.
            _frame.MaxHeight = aspect;
            // The 10 gap under the picture appears only when words follow it.
            _frame.Margin = new System.Windows.Thickness(0, 0, 0, string.IsNullOrEmpty(Text) && string.IsNullOrEmpty(Hint) ? 0 : 10);

            _text.Text = Text;
            _text.Visibility = string.IsNullOrEmpty(Text) ? Visibility.Collapsed : Visibility.Visible;
            _hint.Text = Hint;
            _hint.Visibility = string.IsNullOrEmpty(Hint) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    #region The scheme files ------------------------------------------------

    /// <summary>
    /// The scheme frame size, and attached click actions that toggle or set a property
    /// by name on a zone's data context (or else its window).
    /// </summary>
    public static class Scheme
    {
        /// <summary>
        /// The fixed frame every mascot drawing is laid out in; MascotArt measures to the same
        /// numbers.
        /// </summary>
        public const double Width = 240, Height = 160;

        public static readonly DependencyProperty ToggleProperty = DependencyProperty.RegisterAttached(
            "Toggle", typeof(string), typeof(Scheme), new PropertyMetadata(null, OnActionChanged));
        public static readonly DependencyProperty SetProperty = DependencyProperty.RegisterAttached(
            "Set", typeof(string), typeof(Scheme), new PropertyMetadata(null, OnActionChanged));

        /// <summary>Flips a bool property on the surface's own object.</summary>
        public static bool Toggle(object target, string name)
        {
            var p = Find(target, name);
            // Only a writable plain bool qualifies; a bool? property returns false.
            if (p == null || p.PropertyType != typeof(bool) || !p.CanWrite) return false;
            p.SetValue(target, !(bool)p.GetValue(target, null), null);
            return true;
        }

        /// <summary>Sets a property from its TEXT — an enum by name, a number by
        /// digits — without the host knowing the type.</summary>
        public static bool Set(object target, string name, string value)
        {
            var p = Find(target, name);
            if (p == null || !p.CanWrite) return false;
            // A nullable property is parsed as its underlying type.
            var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            object parsed;
            // Only parse failures are turned into false, and the property is left untouched.
            try
            {
                // Strings are stored as given, spaces included, while other types are trimmed
                // first.
                if (type == typeof(string)) parsed = value;
                else if (type.IsEnum) parsed = Enum.Parse(type, value.Trim(), true);
                else parsed = Convert.ChangeType(value.Trim(), type,
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException
                || e is InvalidCastException || e is OverflowException)
            {
                return false;                            // an unknown scene name holds still
            }
            p.SetValue(target, parsed, null);
            return true;
        }

        /// <summary>Performs one named action: "FaceLeft" toggles, "Hold=Teeth" sets,
        /// "Scene=wall" sets the named scene.</summary>
        public static bool Apply(object target, string action)
        {
            if (string.IsNullOrWhiteSpace(action)) return false;
            int eq = action.IndexOf('=');
            // Splits at the first '=' only, so "Scene=a=b" sets Scene to "a=b". The name is
            // trimmed here, and the value is left to Set.
            return eq >= 0 ? Set(target, action.Substring(0, eq).Trim(), action.Substring(eq + 1))
                           : Toggle(target, action.Trim());
        }

        static System.Reflection.PropertyInfo Find(object target, string name)
        {
            return target == null || string.IsNullOrWhiteSpace(name) ? null
                : target.GetType().GetProperty(name.Trim());
        }

        public static string GetToggle(DependencyObject d) { return (string)d.GetValue(ToggleProperty); }
        public static void SetToggle(DependencyObject d, string value) { d.SetValue(ToggleProperty, value); }
        public static string GetSet(DependencyObject d) { return (string)d.GetValue(SetProperty); }
        public static void SetSet(DependencyObject d, string value) { d.SetValue(SetProperty, value); }

        static void OnActionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var el = d as System.Windows.UIElement; if (el == null) return;
            // Removing first keeps a single handler however often either property changes, and the
            // handler stays removed once both are null.
            el.MouseLeftButtonDown -= OnZoneDown;
            if (GetToggle(d) != null || GetSet(d) != null)
                el.MouseLeftButtonDown += OnZoneDown;
        }

        // A click on a zone performs its Toggle and Set actions on the zone's data
        // context, or on its window when there is none.
        static void OnZoneDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var zone = sender as FrameworkElement;
            if (zone == null || !zone.IsEnabled) return;
            // With neither a data context nor a window, the target is null and both actions return
            // false.
            object target = zone.DataContext ?? System.Windows.Window.GetWindow(zone);
            bool did = false;
            string toggle = GetToggle(zone);
            // |= rather than || so the Set action still runs after a successful toggle.
            if (toggle != null) did |= Toggle(target, toggle);
            string set = GetSet(zone);
            // A Set value without '=' is passed on as null and does nothing.
            if (set != null) did |= Apply(target, set.IndexOf('=') >= 0 ? set : null);
            // Handled only when something changed: a zone whose action does not name a
            // real property stays transparent to the click.
            if (did) e.Handled = true;
        }
    }

    public sealed class SchemeSectionLayout
    {
        public Rect Finish { get; internal set; }
        public Rect Core { get; internal set; }
        public Rect PlasterAbove { get; internal set; }
        public Rect PlasterBelow { get; internal set; }
        public Rect Screed { get; internal set; }
        public Rect Slab { get; internal set; }
    }

    #endregion
}
