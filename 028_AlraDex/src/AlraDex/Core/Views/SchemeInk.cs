namespace AlraDex.Core.Views
{
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Media;
    using AlraDex.Core.Themes;

    /// <summary>
    /// The colours and pens a scheme is drawn in: the palette of the present
    /// theme, resolved once per draw. Brushes that are not in the element's
    /// resources fall back to the palette of the theme in force, and a key found
    /// nowhere draws transparent, so a draw never fails for want of a resource.
    /// </summary>
    public sealed class SchemeInk
    {
        private readonly FrameworkElement _owner;

        /// <summary>
        /// Private: an ink is only made through For, which settles the scale and typeface first.
        /// </summary>
        private SchemeInk(FrameworkElement owner, double pixelsPerDip, Typeface typeface)
        {
            _owner = owner;
            PixelsPerDip = pixelsPerDip;
            Typeface = typeface;
        }

        /// <summary>The ink of an element that is about to be drawn: its own
        /// resources outrank the application's.</summary>
        public static SchemeInk For(FrameworkElement owner)
        {
            // Falls back to one pixel per DIP when there is no owner or its scale cannot be read.
            double dpi = 1.0;
            try
            {
                if (owner != null)
                    dpi = VisualTreeHelper.GetDpi(owner).PixelsPerDip;
            }
            catch
            {
                // Not attached: keep one pixel per DIP.
            }

            // An element with no font family of its own borrows the system message font.
            FontFamily family = owner != null ? TextElement.GetFontFamily(owner) : null;
            if (family == null)
                family = SystemFonts.MessageFontFamily;

            Typeface typeface = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            return new SchemeInk(owner, dpi, typeface);
        }

        /// <summary>The owner's pixels per device-independent pixel.</summary>
        public double PixelsPerDip { get; }

        /// <summary>The typeface a scheme's labels are drawn in: the owner's own
        /// font family, or the system message font.</summary>
        public Typeface Typeface { get; }

        /// <summary>A theme brush by resource key, resolved against the owner's own
        /// resources first and the theme's palette after; a transparent brush if it
        /// is nowhere.</summary>
        public Brush Key(string key)
        {
            // The owner's lookup also walks up to the application's resources.
            Brush brush = _owner != null ? _owner.TryFindResource(key) as Brush : null;
            if (brush == null)
            {
                // An element outside the theme's tree still colours from the theme
                // in force. A key absent from the palette draws transparent.
                brush = ThemeManager.Swatch(key);
                if (brush == null)
                    brush = Brushes.Transparent;
            }

            return brush;
        }

        /// <summary>The card: a room tile, a tab.</summary>
        public Brush Card { get { return Key("CardBrush"); } }

        /// <summary>Whether the card is dark, by its luma against 128; the theme
        /// decides when the card is not a solid colour.</summary>
        public bool Dark
        {
            get
            {
                // Only a solid card has a single colour whose brightness can be weighed.
                SolidColorBrush solid = Card as SolidColorBrush;
                if (solid == null)
                    return ThemeManager.IsDark;

                Color colour = solid.Color;
                // Rec. 601 luma weights; a mid grey of 127 on every channel counts as dark, 128
                // does not.
                return 0.299 * colour.R + 0.587 * colour.G + 0.114 * colour.B < 128;
            }
        }

        /// <summary>The line fill.</summary>
        public Brush Fill { get { return Key("LineBrush"); } }

        /// <summary>A card while the pointer is over it.</summary>
        public Brush Hover { get { return Key("HoverBrush"); } }

        /// <summary>The light accent tint.</summary>
        public Brush AccentLight { get { return Key("AccentLightBrush"); } }

        /// <summary>The ink of text.</summary>
        public Brush Text { get { return Key("TextBrush"); } }

        /// <summary>An edge: an outline.</summary>
        public Brush Edge { get { return Key("MutedBrush"); } }

        /// <summary>The ink for a role.</summary>
        public Brush Of(SchemeRole role)
        {
            // Both a clash's first side and danger share one colour, and the thin and any unlisted
            // role fall to the strong line colour.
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
                case SchemeRole.Text: return Key("TextBrush");
                default: return Key("LineStrongBrush");
            }
        }

        /// <summary>A frozen, flat-capped stroke pen of a given brush, with dash
        /// lengths given in absolute units.</summary>
        private static Pen Stroke(Brush brush, double thickness, double[] dashes = null)
        {
            Pen pen = new Pen(brush, thickness)
            {
                StartLineCap = PenLineCap.Flat,
                EndLineCap = PenLineCap.Flat
            };

            // With no dashes the pen stays solid.
            if (dashes != null && dashes.Length > 0)
            {
                // Pen.DashStyle takes multiples of the thickness, so the lengths are
                // divided by it here.
                double[] divided = new double[dashes.Length];
                // For example, a 4-unit dash on a 2-unit pen becomes a dash of 2.
                for (int i = 0; i < dashes.Length; i++)
                    divided[i] = dashes[i] / thickness;
                pen.DashStyle = new DashStyle(divided, 0);
            }

            // Frozen so the pen can be shared and drawn without change tracking.
            pen.Freeze();
            return pen;
        }

        /// <summary>A solid pen one unit wide in a role's colour.</summary>
        public Pen Pen(SchemeRole role)
        {
            return Pen(role, 1);
        }

        /// <summary>A pen in a role's colour.</summary>
        public Pen Pen(SchemeRole role, double thickness, params double[] dashes)
        {
            return Stroke(Of(role), thickness, dashes);
        }

        /// <summary>A role's brush at partial opacity. The brush is cloned before
        /// the opacity is set, since the theme's own resource may be frozen.</summary>
        public Brush Tint(SchemeRole role, double opacity)
        {
            // A clone, so the opacity never changes the shared theme brush.
            Brush brush = Of(role).CloneCurrentValue();
            brush.Opacity = opacity;
            brush.Freeze();
            return brush;
        }

        /// <summary>An outline pen of the edge colour.</summary>
        public Pen Outline(double thickness)
        {
            return Stroke(Edge, thickness);
        }
    }
}
