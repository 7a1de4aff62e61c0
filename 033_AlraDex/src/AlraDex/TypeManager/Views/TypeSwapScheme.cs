using System;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Views;

namespace AlraDex.TypeManager.Views
{
    /// <summary>
    /// Before/after scheme for swapping a type: a row of fragments on each side,
    /// an arrow between them, and a panel of type cards below.
    /// </summary>
    public sealed class TypeSwapScheme : SchemeElement
    {
        /// <summary>
        /// The default of -1 means no count is known; Draw then mutes the Before row and never
        /// outlines an unused card.
        /// </summary>
        public static readonly DependencyProperty InstancesProperty =
            Register<int>(nameof(Instances), -1, typeof(TypeSwapScheme));

        public static readonly DependencyProperty CanReplaceProperty =
            Register<bool>(nameof(CanReplace), false, typeof(TypeSwapScheme));

        public static readonly DependencyProperty UnusedCountProperty =
            Register<int>(nameof(UnusedCount), 0, typeof(TypeSwapScheme));

        public int Instances
        {
            get { return (int)GetValue(InstancesProperty); }
            set { SetValue(InstancesProperty, value); }
        }

        public bool CanReplace
        {
            get { return (bool)GetValue(CanReplaceProperty); }
            set { SetValue(CanReplaceProperty, value); }
        }

        public int UnusedCount
        {
            get { return (int)GetValue(UnusedCountProperty); }
            set { SetValue(UnusedCountProperty, value); }
        }

        public TypeSwapScheme() { Width = 240; Height = 160; }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // Zero counts as live, so a count of 0 can mark the selected type as unused.
            var live = Instances >= 0;
            // Clamped to 0..Fragments-1, so at least one fragment stays plain. For example, 7
            // gives 3 and -1 gives 0.
            var hatched = Math.Min(Math.Max(Instances, 0), Fragments - 1);

            // Before: the first fragments are hatched (already this type),
            // the rest are plain.
            Fragment(dc, ink, Before, live, i => i < hatched ? Mark.Already : Mark.None);
            // After: the fragments that were hatched come out replaced; the rest
            // stay plain.
            Fragment(dc, ink, After, CanReplace, i => i < hatched ? Mark.Replaced : Mark.None);

            // The arrow runs along the vertical middle of Before, across the 32-unit gap between
            // the rows, inset 6 on each side.
            var y = Before.Top + Before.Height / 2;
            SchemeDraw.Arrow(dc, ink, new Point(Before.Right + 6, y), new Point(After.Left - 6, y),
                CanReplace ? SchemeRole.New : SchemeRole.Hint);

            // Only an exact count of 0 outlines a card. -1 means unknown, not unused.
            DrawCards(dc, ink, selectedUnused: live && Instances == 0);
        }

        private static void Fragment(DrawingContext dc, SchemeInk ink, Rect frame, bool shown,
            Func<int, Mark> placeOf)
        {
            // Centres a bar of height V in the frame. The fragments stand 6 above its top.
            var top = frame.Top + frame.Height / 2 - V / 2;
            SchemeDraw.Box(dc, ink, new Rect(frame.Left, top, frame.Width, V),
                shown ? SchemeMark.None : SchemeMark.Ghost, planned: false);

            for (var i = 0; i < Fragments; i++)
            {
                // The pitch is 23 and the width 16, so the fourth fragment ends at 6 + 3·23 + 16 =
                // 91, inside the 96-wide frame.
                var rect = new Rect(frame.Left + 6 + i * 23, top - 6, 16, CardWidth);
                if (!shown) { SchemeDraw.Box(dc, ink, rect, SchemeMark.Ghost, false); continue; }

                // The last fragment is always plain, whatever placeOf returns.
                var place = i < Fragments - 1 ? placeOf(i) : Mark.None;
                if (place == Mark.Already) SchemeDraw.Hatch(dc, ink, rect, SchemeRole.Was, step: 3.5);
                else SchemeDraw.Box(dc, ink, rect,
                    place == Mark.Replaced ? SchemeMark.New : SchemeMark.None, false);
            }
        }

        /// <summary>
        /// Five type cards. The last slots, one per unused type, are marked; the
        /// first of them is outlined when the selected type is unused. The other
        /// slots show a type glyph over a row of dots.
        /// </summary>
        private void DrawCards(DrawingContext dc, SchemeInk ink, bool selectedUnused)
        {
            // Clamped to 0..Cards. Larger counts are shown by the overflow dots instead.
            var unused = Math.Min(Math.Max(UnusedCount, 0), Cards);
            for (var i = 0; i < Cards; i++)
            {
                // The unused slots fill from the right. For example, 2 unused occupies slots 3 and
                // 4.
                var occupied = i >= Cards - unused;
                var rect = new Rect(CardsLeft + i * (CardWidth + CardGap), CardsTop, CardWidth, CardHeight);
                SchemeDraw.Box(dc, ink, rect, occupied ? SchemeMark.Removed : SchemeMark.None, planned: false);

                if (!occupied)
                {
                    dc.DrawRectangle(null, ink.Pen(SchemeRole.Hint, 1),
                        new Rect(rect.Left + 7, rect.Top + 5, 8, 10));
                    // Dots needs one entry per card, so its length must match Cards.
                    var dots = Dots[i];
                    const double pitch = 4.5;
                    // Centres the dot row in the card. For example, 3 dots give x0 = centre − 4.5.
                    var x0 = rect.Left + rect.Width / 2 - (dots - 1) * pitch / 2;
                    for (var d = 0; d < dots; d++)
                        dc.DrawEllipse(ink.Of(SchemeRole.Hint), null, new Point(x0 + d * pitch, rect.Bottom - 5), 1.4, 1.4);
                }
                else if (selectedUnused && i == Cards - unused)
                    dc.DrawRectangle(null, ink.Pen(SchemeRole.Was, 1.5), Rect.Inflate(rect, 3, 3));
            }

            // Past five unused types, the panel overflows; three dots stand for
            // the rest.
            if (UnusedCount > Cards)
            {
                // These fixed coordinates lie just right of the last card, which ends at 32 + 4·34
                // + 22 = 190.
                const double left = 198, top = 118, pitch = 5;
                for (var d = 0; d < 3; d++)
                    dc.DrawEllipse(ink.Of(SchemeRole.Muted), null, new Point(left + d * pitch, top), 1.4, 1.4);
            }
        }

        // Five type cards across the panel.
        private const int Cards = 5;
        private const double CardWidth = 22, CardHeight = 28, CardGap = 12, CardsLeft = 32, CardsTop = 104;

        private enum Mark { None, Already, Replaced }

        // Fragments per side.
        private const int Fragments = 4;
        private const double V = 10;

        public static readonly Rect Before = new Rect(8, 16, 96, 60);
        public static readonly Rect After = new Rect(136, 16, 96, 60);

        /// <summary>
        /// The dot count for each plain card slot, in slot order.
        /// </summary>
        private static readonly int[] Dots = { 3, 1, 4, 2, 2 };
    }
}
