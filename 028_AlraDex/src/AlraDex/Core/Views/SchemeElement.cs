using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using AlraDex.Core.Themes;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// Revit's documentation conventions drawn as lightweight WPF ornament: level
    /// datums, tags, dimension strings, grid lines, sheets and the like, in the
    /// current theme's colours and redrawn whenever the theme changes.
    /// </summary>
    public abstract class SchemeElement : FrameworkElement
    {
        /// <summary>
        /// What the ornament is for, so the theme decides its tone.
        /// </summary>
        public static readonly DependencyProperty RoleProperty =
            Register("Role", SchemeRole.Body);

        public SchemeRole Role
        {
            get { return (SchemeRole)GetValue(RoleProperty); }
            set { SetValue(RoleProperty, value); }
        }

        protected SchemeElement()
        {
            // Ornament only: pointer input passes through to whatever lies beneath.
            IsHitTestVisible = false;
            // Keeps the thin rules crisp instead of smeared across two device pixels.
            SnapsToDevicePixels = true;
            Loaded += (s, e) =>
            {
                // Loaded can fire again each time the element re-enters the tree. Dropping the
                // handler first keeps it attached once, so one theme change means one redraw.
                ThemeManager.ThemeChanged -= OnThemeChanged;
                ThemeManager.ThemeChanged += OnThemeChanged;
            };
            // ThemeManager.ThemeChanged is static, so an element left subscribed after leaving the
            // tree would stay reachable and keep being invalidated.
            Unloaded += (s, e) => ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged(object sender, EventArgs e) { InvalidateVisual(); }

        /// <summary>
        /// Sealed so every subclass draws through Draw with an ink resolved afresh on each render.
        /// That is what picks up palette and DPI changes.
        /// </summary>
        protected sealed override void OnRender(DrawingContext dc)
        {
            Draw(dc, SchemeInk.For(this));
        }

        protected abstract void Draw(DrawingContext dc, SchemeInk ink);

        /// <summary>
        /// Every property registered here is AffectsRender, so setting one redraws. Owner defaults
        /// to SchemeElement. Subclasses pass their own type because registering a name twice on one
        /// owner throws, and several subclasses share names such as Text or X1.
        /// </summary>
        protected static DependencyProperty Register<T>(string name, T fallback, Type owner = null)
        {
            return DependencyProperty.Register(name, typeof(T), owner ?? typeof(SchemeElement),
                new FrameworkPropertyMetadata(fallback, FrameworkPropertyMetadataOptions.AffectsRender));
        }

        /// <summary>
        /// Null or empty gives null, not an empty list. "3000;1500" gives two labels. "a;;b" keeps
        /// an empty middle entry rather than shifting the later labels.
        /// </summary>
        protected static IList<string> Split(string labels)
        {
            return string.IsNullOrEmpty(labels) ? null : labels.Split(';');
        }
    }

    /// <summary>A level datum: a line across the element carrying its name.</summary>
    public sealed class SchemeLevel : SchemeElement
    {
        public static readonly DependencyProperty TextProperty =
            Register("Text", (string)null, typeof(SchemeLevel));

        public static readonly DependencyProperty MarkRightProperty =
            Register("MarkRight", true, typeof(SchemeLevel));

        public static readonly DependencyProperty DashedProperty =
            Register("Dashed", false, typeof(SchemeLevel));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public bool MarkRight
        {
            get { return (bool)GetValue(MarkRightProperty); }
            set { SetValue(MarkRightProperty, value); }
        }

        public bool Dashed
        {
            get { return (bool)GetValue(DashedProperty); }
            set { SetValue(DashedProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Level(dc, ink, 0, ActualWidth, 0, Text, MarkRight, Role, Dashed);
        }
    }

    /// <summary>
    /// A tag: a short framed label, for a swatch, a level letter, a fire rating
    /// or any mark that should read as "this is a designation".
    /// </summary>
    public sealed class SchemeTag : SchemeElement
    {
        public static readonly DependencyProperty TextProperty =
            Register("Text", (string)null, typeof(SchemeTag));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // A tag with no text draws nothing at all, frame included.
            if (!string.IsNullOrEmpty(Text))
            {
                SchemeDraw.Tag(dc, ink, new Point(0, 0), Text, Role);
            }
        }
    }

    /// <summary>
    /// A dimension string along a chain of points. Offset is the distance from
    /// the points to the dimension line; Labels holds one string per gap.
    /// </summary>
    public sealed class SchemeDimension : SchemeElement
    {
        public static readonly DependencyProperty PointsProperty =
            Register("Points", (PointCollection)null, typeof(SchemeDimension));

        public static readonly DependencyProperty OffsetProperty =
            Register("Offset", 12.0, typeof(SchemeDimension));

        public static readonly DependencyProperty LabelsProperty =
            Register("Labels", (string)null, typeof(SchemeDimension));

        /// <summary>The points of the chain, in element coordinates.</summary>
        public PointCollection Points
        {
            get { return (PointCollection)GetValue(PointsProperty); }
            set { SetValue(PointsProperty, value); }
        }

        /// <summary>Distance from the points to the dimension line.</summary>
        public double Offset
        {
            get { return (double)GetValue(OffsetProperty); }
            set { SetValue(OffsetProperty, value); }
        }

        /// <summary>One label per gap, split on ';'.</summary>
        public string Labels
        {
            get { return (string)GetValue(LabelsProperty); }
            set { SetValue(LabelsProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Dimension(dc, ink, Points, Offset, Split(Labels), Role);
        }
    }

    /// <summary>A grid line from (X1, Y1) to (X2, Y2), its mark in a bubble where Bubble says.</summary>
    public sealed class SchemeAxis : SchemeElement
    {
        /// <summary>
        /// This sets a local value, which outranks a style setter. Only an explicit assignment or
        /// binding replaces Muted.
        /// </summary>
        public SchemeAxis() { Role = SchemeRole.Muted; }

        public static readonly DependencyProperty X1Property =
            Register("X1", 0.0, typeof(SchemeAxis));

        public static readonly DependencyProperty Y1Property =
            Register("Y1", 0.0, typeof(SchemeAxis));

        public static readonly DependencyProperty X2Property =
            Register("X2", 0.0, typeof(SchemeAxis));

        public static readonly DependencyProperty Y2Property =
            Register("Y2", 0.0, typeof(SchemeAxis));

        public static readonly DependencyProperty MarkProperty =
            Register("Mark", (string)null, typeof(SchemeAxis));

        public static readonly DependencyProperty BubbleProperty =
            Register("Bubble", SchemeBubble.End, typeof(SchemeAxis));

        public double X1
        {
            get { return (double)GetValue(X1Property); }
            set { SetValue(X1Property, value); }
        }

        public double Y1
        {
            get { return (double)GetValue(Y1Property); }
            set { SetValue(Y1Property, value); }
        }

        public double X2
        {
            get { return (double)GetValue(X2Property); }
            set { SetValue(X2Property, value); }
        }

        public double Y2
        {
            get { return (double)GetValue(Y2Property); }
            set { SetValue(Y2Property, value); }
        }

        public string Mark
        {
            get { return (string)GetValue(MarkProperty); }
            set { SetValue(MarkProperty, value); }
        }

        public SchemeBubble Bubble
        {
            get { return (SchemeBubble)GetValue(BubbleProperty); }
            set { SetValue(BubbleProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Axis(dc, ink, new Point(X1, Y1), new Point(X2, Y2), Mark, Bubble, Role);
        }
    }

    /// <summary>An arrow from (X1, Y1) to (X2, Y2). Role styles it.</summary>
    public sealed class SchemeArrow : SchemeElement
    {
        /// <summary>
        /// Defaults to New as a local value, as SchemeAxis does with Muted.
        /// </summary>
        public SchemeArrow() { Role = SchemeRole.New; }

        public static readonly DependencyProperty X1Property =
            Register("X1", 0.0, typeof(SchemeArrow));

        public static readonly DependencyProperty Y1Property =
            Register("Y1", 0.0, typeof(SchemeArrow));

        public static readonly DependencyProperty X2Property =
            Register("X2", 0.0, typeof(SchemeArrow));

        public static readonly DependencyProperty Y2Property =
            Register("Y2", 0.0, typeof(SchemeArrow));

        public double X1
        {
            get { return (double)GetValue(X1Property); }
            set { SetValue(X1Property, value); }
        }

        public double Y1
        {
            get { return (double)GetValue(Y1Property); }
            set { SetValue(Y1Property, value); }
        }

        public double X2
        {
            get { return (double)GetValue(X2Property); }
            set { SetValue(X2Property, value); }
        }

        public double Y2
        {
            get { return (double)GetValue(Y2Property); }
            set { SetValue(Y2Property, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Arrow(dc, ink, new Point(X1, Y1), new Point(X2, Y2), Role);
        }
    }

    /// <summary>
    /// A link mark at the element's origin. Broken draws the link as broken.
    /// </summary>
    public sealed class SchemeLink : SchemeElement
    {
        public SchemeLink() { Role = SchemeRole.New; }

        public static readonly DependencyProperty BrokenProperty =
            Register("Broken", false, typeof(SchemeLink));

        public bool Broken
        {
            get { return (bool)GetValue(BrokenProperty); }
            set { SetValue(BrokenProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Link(dc, ink, new Point(0, 0), Broken, Role);
        }
    }

    /// <summary>
    /// A drawing sheet filling the element. Stamp says whether it carries its stamp.
    /// </summary>
    public sealed class SchemeSheet : SchemeElement
    {
        public static readonly DependencyProperty StampProperty =
            Register("Stamp", true, typeof(SchemeSheet));

        public bool Stamp
        {
            get { return (bool)GetValue(StampProperty); }
            set { SetValue(StampProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Sheet(dc, ink, new Rect(0, 0, ActualWidth, ActualHeight), Role, Stamp);
        }
    }

    /// <summary>
    /// A hatch over the element's bounds, its line spacing given by Step.
    /// </summary>
    public sealed class SchemeHatch : SchemeElement
    {
        public static readonly DependencyProperty StepProperty =
            Register("Step", 5.0, typeof(SchemeHatch));

        public double Step
        {
            get { return (double)GetValue(StepProperty); }
            set { SetValue(StepProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Hatch(dc, ink, new Rect(0, 0, ActualWidth, ActualHeight), Role, Step);
        }
    }

    /// <summary>
    /// A box filling the element, drawn in the convention its mark names. Planned
    /// draws it as planned.
    /// </summary>
    public sealed class SchemeBox : SchemeElement
    {
        public static readonly DependencyProperty MarkProperty =
            Register("Mark", SchemeMark.Body, typeof(SchemeBox));

        public static readonly DependencyProperty PlannedProperty =
            Register("Planned", false, typeof(SchemeBox));

        public SchemeMark Mark
        {
            get { return (SchemeMark)GetValue(MarkProperty); }
            set { SetValue(MarkProperty, value); }
        }

        public bool Planned
        {
            get { return (bool)GetValue(PlannedProperty); }
            set { SetValue(PlannedProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Box(dc, ink, new Rect(0, 0, ActualWidth, ActualHeight), Mark, Planned);
        }
    }

    /// <summary>A mark for the reach of a command, drawn over the element's bounds.</summary>
    public sealed class SchemeScope : SchemeElement
    {
        public static readonly DependencyProperty ReachProperty =
            Register("Reach", SchemeReach.View, typeof(SchemeScope));

        public SchemeReach Reach
        {
            get { return (SchemeReach)GetValue(ReachProperty); }
            set { SetValue(ReachProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Reach(dc, ink, new Rect(0, 0, ActualWidth, ActualHeight), Reach);
        }
    }

    /// <summary>A door opening filling the element. The hinge side and how it is seen are given, not inferred.</summary>
    public sealed class SchemeDoor : SchemeElement
    {
        public static readonly DependencyProperty SeenProperty =
            Register("Seen", SchemeSeen.Projection, typeof(SchemeDoor));

        public static readonly DependencyProperty HingeLeftProperty =
            Register("HingeLeft", true, typeof(SchemeDoor));

        public SchemeSeen Seen
        {
            get { return (SchemeSeen)GetValue(SeenProperty); }
            set { SetValue(SeenProperty, value); }
        }

        public bool HingeLeft
        {
            get { return (bool)GetValue(HingeLeftProperty); }
            set { SetValue(HingeLeftProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Door(dc, ink, new Rect(0, 0, ActualWidth, ActualHeight), HingeLeft, Seen);
        }
    }

    /// <summary>A pipe centred in the element, sized to its shorter side, drawn as Seen says.</summary>
    public sealed class SchemePipe : SchemeElement
    {
        public static readonly DependencyProperty SeenProperty =
            Register("Seen", SchemeSeen.Projection, typeof(SchemePipe));

        public SchemeSeen Seen
        {
            get { return (SchemeSeen)GetValue(SeenProperty); }
            set { SetValue(SeenProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // Sized to the shorter side so the circle fits either orientation. A 20×14 element
            // gives centre (10, 7) and radius 6, one unit inside the short edge.
            double diameter = Math.Min(ActualWidth, ActualHeight);
            SchemeDraw.Pipe(dc, ink, new Point(ActualWidth / 2, ActualHeight / 2),
                diameter / 2 - 1, Seen);
        }
    }

    /// <summary>A cable tray filling the element, inset by one pixel, drawn as Seen says.</summary>
    public sealed class SchemeTray : SchemeElement
    {
        public static readonly DependencyProperty SeenProperty =
            Register("Seen", SchemeSeen.Projection, typeof(SchemeTray));

        public SchemeSeen Seen
        {
            get { return (SchemeSeen)GetValue(SeenProperty); }
            set { SetValue(SeenProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // Inset one unit on every side: a 30×10 element gives the rect (1, 1, 28, 8).
            Rect bounds = new Rect(0, 0, ActualWidth, ActualHeight);
            bounds.Inflate(-1, -1);
            SchemeDraw.Tray(dc, ink, bounds, Seen);
        }
    }

    /// <summary>
    /// The palette the ornament is drawn in, looked up in the host's resources.
    /// Every role is a brush resource; pens and tints are handed out frozen.
    /// </summary>
    public sealed class SchemeInk
    {
        private SchemeInk(FrameworkElement owner, double pixelsPerDip, Typeface typeface)
        {
            _owner = owner;
            PixelsPerDip = pixelsPerDip;
            Typeface = typeface;
        }

        /// <summary>The scheme's ink as seen from `owner`: resolved against its resource scope, so a palette set unevenly across the tree still shows what the element is actually under.</summary>
        public static SchemeInk For(FrameworkElement owner)
        {
            // Stays at 1.0 when there is no owner or the lookup fails.
            double dpi = 1.0;
            try
            {
                if (owner != null)
                {
                    dpi = VisualTreeHelper.GetDpi(owner).PixelsPerDip;
                }
            }
            catch
            {
                // Not yet attached to a presentation source: one device unit is right.
            }

            // Labels follow the font family the element inherits. Weight and style are always
            // normal, whatever the element inherits.
            FontFamily family = owner != null ? TextElement.GetFontFamily(owner) : null;
            if (family == null)
            {
                family = SystemFonts.MessageFontFamily;
            }

            Typeface typeface = new Typeface(family, FontStyles.Normal, FontWeights.Normal,
                FontStretches.Normal);
            return new SchemeInk(owner, dpi, typeface);
        }

        /// <summary>Device pixels per device-independent pixel, for snapping geometry.</summary>
        public double PixelsPerDip { get; private set; }

        /// <summary>The face the labels are set in.</summary>
        public Typeface Typeface { get; private set; }

        private readonly FrameworkElement _owner;

        /// <summary>A brush the host keeps in its resources, else the theme's swatch, else transparent.</summary>
        public Brush Key(string key)
        {
            // TryFindResource walks up from the owner and returns null when the key is missing. A
            // resource under the key that is not a Brush counts as missing. The result is never
            // null, so callers draw without checking.
            Brush brush = _owner != null ? _owner.TryFindResource(key) as Brush : null;
            return brush ?? ThemeManager.Swatch(key) ?? Brushes.Transparent;
        }

        /// <summary>The surface the ornament is posed on.</summary>
        public Brush Card { get { return Key("CardBrush"); } }

        /// <summary>Whether that surface is a dark one.</summary>
        public bool Dark
        {
            get
            {
                // Only a solid card can be measured. A gradient or image card defers to the
                // theme's own flag.
                SolidColorBrush brush = Card as SolidColorBrush;
                if (brush == null)
                {
                    return ThemeManager.IsDark;
                }
                Color c = brush.Color;
                // Perceived luminance with 0.299/0.587/0.114 weights, against a threshold of 128
                // out of 255. Mid grey (128, 128, 128) scores exactly 128 and counts as light.
                // (40, 44, 52) scores about 44 and counts as dark.
                return 0.299 * c.R + 0.587 * c.G + 0.114 * c.B < 128;
            }
        }

        /// <summary>The ornament's own line colour.</summary>
        public Brush Fill { get { return Key("LineBrush"); } }

        /// <summary>A tinted surface: a hover, or the last thing the user touched.</summary>
        public Brush Hover { get { return Key("HoverBrush"); } }

        /// <summary>The light accent.</summary>
        public Brush AccentLight { get { return Key("AccentLightBrush"); } }

        /// <summary>The text colour.</summary>
        public Brush Text { get { return Key("TextBrush"); } }

        /// <summary>Everything that frames the note but does not carry its message.</summary>
        public Brush Edge { get { return Key("MutedBrush"); } }

        /// <summary>The brush of a role.</summary>
        public Brush Of(SchemeRole role)
        {
            // ClashFirst shares DangerBrush with Danger. Body, Thin and any other role fall to
            // LineStrongBrush.
            switch (role)
            {
                case SchemeRole.Muted: return Key("MutedBrush");
                case SchemeRole.Hint: return Key("HintBrush");
                case SchemeRole.New: return Key("AccentBrush");
                case SchemeRole.Was: return Key("AmberBrush");
                case SchemeRole.Other: return Key("VioletBrush");
                case SchemeRole.Kept: return Key("SuccessBrush");
                case SchemeRole.Danger: return Key("DangerBrush");
                case SchemeRole.ClashFirst: return Key("DangerBrush");
                case SchemeRole.ClashSecond: return Key("GreenBrush");
                case SchemeRole.ClashOverlap: return Key("OrangeBrush");
                default: return Key("LineStrongBrush");
            }
        }

        /// <summary>A frozen pen of one of the roles, its dash pattern scaled to the thickness.</summary>
        public Pen Pen(SchemeRole role, double thickness, params double[] dashes)
        {
            return Stroke(Of(role), thickness, dashes);
        }

        /// <summary>A frozen brush of one of the roles at the given opacity.</summary>
        public Brush Tint(SchemeRole role, double opacity)
        {
            // Cloned so the shared resource brush, which may be frozen, stays untouched. The
            // opacity replaces the brush's own opacity rather than multiplying it.
            Brush brush = Of(role).CloneCurrentValue();
            brush.Opacity = opacity;
            brush.Freeze();
            return brush;
        }

        public Pen Outline(double thickness)
        {
            return Stroke(Edge, thickness);
        }

        private static Pen Stroke(Brush brush, double thickness, double[] dashes = null)
        {
            // Flat caps: a line ends exactly at its end points, and dashes do not grow past their
            // lengths.
            Pen pen = new Pen(brush, thickness)
            {
                StartLineCap = PenLineCap.Flat,
                EndLineCap = PenLineCap.Flat
            };

            if (dashes != null && dashes.Length > 0)
            {
                // WPF measures dashes in multiples of the pen thickness, so dividing by it makes
                // the given lengths absolute. At thickness 2, {4, 2} becomes {2, 1}, which is
                // drawn as 4 on and 2 off.
                double[] scaled = new double[dashes.Length];
                for (int i = 0; i < dashes.Length; i++)
                {
                    scaled[i] = dashes[i] / thickness;
                }
                pen.DashStyle = new DashStyle(scaled, 0);
            }

            // A frozen pen can be shared between renders and needs no change tracking.
            pen.Freeze();
            return pen;
        }
    }
}
