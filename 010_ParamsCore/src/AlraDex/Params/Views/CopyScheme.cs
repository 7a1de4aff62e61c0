/*
 * Draws a fixed 240 by 160 diagram of one value copied from a reference element onto the other
 * elements the chosen source takes. Every dependency property re-renders on change, and a static
 * theme event, hooked on Load and dropped on Unload, also redraws. OnRender lays down the view,
 * the walls and the sample boxes, then connectors from the reference to each receiver, then
 * stacked-row cards whose lit rows show how many values travel. ReferenceCard, Reference and
 * ReferenceZone expose the same geometry to callers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using AlraDex.Params.Columns;

namespace AlraDex.Params.Views
{
    public sealed class CopyScheme : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty =
            Register(Strings.Source(), ElementSource.Selection);

        /// <summary>
        /// OnRender compares this only with 0 and 1: above 0 a reference is drawn, and above 1
        /// every other taken sample receives. The number of receivers comes from the source's
        /// samples, not from this value.
        /// </summary>
        public static readonly DependencyProperty TargetCountProperty =
            Register(Strings.TargetCount(), 3);

        public static readonly DependencyProperty CheckedCountProperty =
            Register(Strings.CheckedCount(), 0);

        public static readonly DependencyProperty MissingProperty =
            Register(Strings.Missing(), false);

        public ElementSource Source {
            get => (ElementSource) GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public int TargetCount {
            get => (int) GetValue(TargetCountProperty);
            set => SetValue(TargetCountProperty, value);
        }

        public int CheckedCount {
            get => (int) GetValue(CheckedCountProperty);
            set => SetValue(CheckedCountProperty, value);
        }

        /// <summary>The source parameter doesn't exist here – the last target is empty.</summary>
        public bool Missing {
            get => (bool) GetValue(MissingProperty);
            set => SetValue(MissingProperty, value);
        }

        static DependencyProperty Register<T>(string name, T fallback) =>
            DependencyProperty.Register(name, typeof(T), typeof(CopyScheme),
                new FrameworkPropertyMetadata(fallback,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public CopyScheme()
        {
            IsHitTestVisible = false;
            SnapsToDevicePixels = true;
            Width = 240;
            Height = 160;
            Loaded += (s, e) => {
                // Unhooking first keeps a single subscription if Loaded fires again, and Unloaded
                // drops it so the static event no longer holds the element.
                ThemeManager.ThemeChanged -= OnThemeChanged;
                ThemeManager.ThemeChanged += OnThemeChanged;
            };
            Unloaded += (s, e) => ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        void OnThemeChanged(object sender, EventArgs e) => InvalidateVisual();

        /// <summary>
        /// The source parameter's card: to the left of the reference button when
        /// the source is the selection, beneath it otherwise.
        /// </summary>
        public static Rect ReferenceCard(ElementSource source)
        {
            // With Selection, the 26 by 20 card ends 6 px left of the button and rises 4 px above
            // it. For any other source it hangs 4 px below the button, shifted 4 px left.
            Rect button = SchemeSamples.Box(Reference(source));
            return source == ElementSource.Selection
                ? new Rect(button.Left - 32d, button.Top - 4d, 26d, 20d)
                : new Rect(button.Left - 4d, button.Bottom + 4d, 26d, 20d);
        }

        /// <summary>The one button the source parameter holds.</summary>
        public static int Reference(ElementSource source) => SchemeSamples.Taken(source)[0];

        /// <summary>
        /// The zone where a parameter is picked: the reference button with a small
        /// margin around it.
        /// </summary>
        public static Rect ReferenceZone(ElementSource source)
        {
            Rect zone = SchemeSamples.Box(Reference(source));
            // The box grows by 3 px on each side, so a box w wide becomes w + 6.
            zone.Inflate(3d, 3d);
            return zone;
        }

        protected override void OnRender(DrawingContext dc)
        {
            SchemeInk ink = SchemeInk.For(this);
            ElementSource source = Source;
            int count = TargetCount;
            // Clamped to 0..4, so 7 draws as 4 and -2 draws as 0.
            int at = Math.Min(4, Math.Max(0, CheckedCount));

            SchemeSamples.DrawView(dc, ink, source);
            SchemeSamples.DrawWalls(dc, ink);

            List<int> targets = SchemeSamples.Taken(source);
            // -1 matches no sample index, so nothing is marked Held and drawing stops after the
            // selection.
            int reference = count > 0 ? targets[0] : -1;
            var written = new List<int>();
            if (count > 1) {
                for (int i = 1; i < targets.Count; i++) written.Add(targets[i]);
            }
            // Receivers get solid arrows, Filled boxes and cards only when a row is checked and a
            // receiver exists. Otherwise they get Ghost boxes with dashed guides.
            bool filled = at > 0 && written.Count > 0;

            for (int i = 0; i < SchemeSamples.Items.Length; i++) {
                SchemeMark mark = i == reference ? SchemeMark.Held
                    : !written.Contains(i) ? SchemeMark.Blank
                    : filled ? SchemeMark.Filled : SchemeMark.Ghost;
                SchemeDraw.Box(dc, ink, SchemeSamples.Box(i), mark, false);
            }

            SchemeSamples.DrawSelection(dc, ink, source);
            if (reference < 0) return;

            Point from = Center(reference);
            foreach (int to in written) {
                Point end = Center(to);
                Vector pull = end - from;
                // Receivers within 20 px get no connector, since 7 px is trimmed from each end to
                // clear the boxes.
                if (pull.Length < 20d) continue;
                pull.Normalize();
                Point start = from + pull * 7d, finish = end - pull * 7d;
                if (filled) SchemeDraw.Arrow(dc, ink, start, finish, SchemeRole.Accent);
                else dc.DrawLine(ink.Pen(SchemeRole.Guide, 1d, SchemeDraw.GhostDash), start, finish);
            }

            DrawCard(dc, ink, ReferenceCard(source), 4, at, SchemeRole.Reference, false);
            if (!filled) return;
            for (int t = 0; t < written.Count; t++) {
                Rect button = SchemeSamples.Box(written[t]);
                // A 14 by 10 card sits at the button's top-right with at rows, all of them lit. at
                // is positive here because filled required it, so rows is never zero.
                Rect card = new Rect(button.Right + 1d, button.Top - 9d, 14d, 10d);
                DrawCard(dc, ink, card, at, at, SchemeRole.Accent,
                    Missing && t == written.Count - 1);
            }
        }

        static Point Center(int i)
        {
            Rect r = SchemeSamples.Box(i);
            return new Point(r.X + r.Width / 2d, r.Y + r.Height / 2d);
        }

        /// <summary>
        /// A card of stacked rows; the first <paramref name="lit"/> rows are filled
        /// in the role's colour, the rest in the plain fill.
        /// </summary>
        static void DrawCard(DrawingContext dc, SchemeInk ink, Rect card, int rows,
            int lit, SchemeRole role, bool missing)
        {
            // Cards wider than 20 px get a 3 px pad and 1.5 px gaps, and smaller ones get 2 and
            // 0.8. The 26 by 20 reference card with 4 rows gives (20 - 6 - 4.5) / 4 = 2.375 px per
            // row, while a receiver card with 4 rows gives (10 - 4 - 2.4) / 4 = 0.9 px.
            double pad = card.Width > 20d ? 3d : 2d;
            double gap = card.Width > 20d ? 1.5d : 0.8d;
            double row = (card.Height - pad * 2d - gap * (rows - 1)) / rows;
            Pen frame = ink.Pen(role == SchemeRole.Reference ? SchemeRole.Outline : SchemeRole.Accent);
            dc.DrawRoundedRectangle(ink.Card, frame, card, 2d, 2d);

            for (int i = 0; i < rows; i++) {
                Rect r = new Rect(card.Left + pad, card.Top + pad + i * (row + gap),
                    card.Width - pad * 2d, Math.Max(0.8d, row));
                // On a missing card the bottom row becomes an empty dashed Focus outline instead
                // of a fill.
                if (missing && i == rows - 1) {
                    dc.DrawRectangle(null, ink.Pen(SchemeRole.Focus, 1d, new[] { 1.5d, 1.0d }), r);
                } else {
                    dc.DrawRectangle(i < lit ? ink.Of(role) : ink.Fill, null, r);
                }
            }
        }
    }
}
