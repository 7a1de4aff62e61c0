using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Views;

namespace AlraDex.Graphics.Views
{
    /// <summary>
    /// Colorise by a qualitative property, drawn as the elements the colour lands
    /// on with its class's groups laid against them.
    /// </summary>
    /// <remarks>
    /// Groups read as a strip of swatches with a bar beside each; the swatch is
    /// the thing, the bar is the measure of it.
    /// </remarks>
    public sealed class ColorizeScheme : SchemeElement
    {
        public static readonly DependencyProperty ShapeProperty =
            Register(nameof(Shape), CategoryShape.Other, typeof(ColorizeScheme));
        public static readonly DependencyProperty GroupsProperty =
            Register<IList<SchemeGroup>>(nameof(Groups), null, typeof(ColorizeScheme));
        public static readonly DependencyProperty ForecastProperty =
            Register(nameof(Forecast), false, typeof(ColorizeScheme));
        public static readonly DependencyProperty HoverProperty =
            Register(nameof(Hover), -1, typeof(ColorizeScheme));
        public static readonly DependencyProperty ResetProperty =
            Register(nameof(Reset), ResetPreview.None, typeof(ColorizeScheme));
        public static readonly DependencyProperty StaleProperty =
            Register(nameof(Stale), false, typeof(ColorizeScheme));

        /// <summary>Where the groups are drawn: the model behind the strip.</summary>
        public static readonly Rect Frame = new Rect(4, 6, 172, 148);

        /// <summary>The reset: a corner of the frame whatever is drawn.</summary>
        public static readonly Rect Manual = new Rect(155, 134, 13, 13);

        /// <summary>The class drawn on these.</summary>
        public CategoryShape Shape
        {
            get => (CategoryShape)GetValue(ShapeProperty);
            set => SetValue(ShapeProperty, value);
        }

        /// <summary>The model's groups.</summary>
        public IList<SchemeGroup> Groups
        {
            get => (IList<SchemeGroup>)GetValue(GroupsProperty);
            set => SetValue(GroupsProperty, value);
        }

        /// <summary>Drawing as the groups are loaded: figures dashed, no hover.</summary>
        public bool Forecast
        {
            get => (bool)GetValue(ForecastProperty);
            set => SetValue(ForecastProperty, value);
        }

        /// <summary>The group under the cursor: its swatch is marked and the
        /// rest of the figures go quiet; -1 is between them.</summary>
        public int Hover
        {
            get => (int)GetValue(HoverProperty);
            set => SetValue(HoverProperty, value);
        }

        /// <summary>What the reset disc shows; None hides it.</summary>
        public ResetPreview Reset
        {
            get => (ResetPreview)GetValue(ResetProperty);
            set => SetValue(ResetProperty, value);
        }

        /// <summary>Rebuild pending: drawn with a ghost border.</summary>
        public bool Stale
        {
            get => (bool)GetValue(StaleProperty);
            set => SetValue(StaleProperty, value);
        }

        /// <summary>
        /// Where a slot's figure sits in a <paramref name="shape"/>'s frame:
        /// six to a frame, the frame given over to the shape's own proportions
        /// (a strip of walls, a grid of floors, a hatch of lines, a scatter of
        /// families, a spread of the rest).
        /// </summary>
        public static Rect Figure(CategoryShape shape, int slot)
        {
            switch (shape)
            {
                case CategoryShape.Walls:
                    switch (slot)
                    {
                        case 0: return new Rect(22, 30, 72, 6);
                        case 1: return new Rect(94, 30, 66, 6);
                        case 2: return new Rect(22, 36, 6, 88);
                        case 3: return new Rect(88, 36, 6, 88);
                        case 4: return new Rect(154, 36, 6, 88);
                        default: return new Rect(22, 124, 138, 6);
                    }
                case CategoryShape.Slabs:
                    // Three columns of 52 and rows of 50: slot 4 lands at column 1, row 1, at (66,
                    // 74).
                    return new Rect(14 + (slot % 3) * 52, 24 + (slot / 3) * 50, 46, 44);
                case CategoryShape.Lines:
                    if (slot == 0) return new Rect(18, 77, 146, 6);
                    // Slot 0 is the horizontal line; odd slots hang above it and even slots below,
                    // stepping 30 to the right.
                    double x = 34 + (slot - 1) * 30;
                    return slot % 2 == 1 ? new Rect(x, 34, 5, 43) : new Rect(x, 83, 5, 43);
                case CategoryShape.Families:
                    switch (slot)
                    {
                        case 0: return new Rect(40, 23, 14, 14);
                        case 1: return new Rect(112, 23, 14, 14);
                        case 2: return new Rect(15, 70, 14, 14);
                        case 3: return new Rect(153, 56, 14, 14);
                        case 4: return new Rect(56, 123, 14, 14);
                        default: return new Rect(118, 123, 14, 14);
                    }
                default:
                    // The same three-by-two layout as slabs, with smaller squares spaced 46 apart.
                    return new Rect(30 + (slot % 3) * 46, 42 + (slot / 3) * 46, 30, 30);
            }
        }

        /// <summary>One group's swatch square in the shared strip, the strip
        /// sized to the groups listed.</summary>
        public static Rect Swatch(int row, int rows)
        {
            // The strip is centred on the frame's middle (80): four rows of 18 start at 44, one
            // row starts at 71, and each swatch sits 4 below its row's top.
            double top = Frame.Top + Frame.Height / 2 - rows * RowStep / 2;
            return new Rect(StripLeft, top + row * RowStep + 4, 10, 10);
        }

        /// <summary>A group's bar: its share of the strip, out to 40 pixels.</summary>
        public static Rect Bar(int row, int rows, double share)
        {
            Rect swatch = Swatch(row, rows);
            // The share is clamped to 0..1, and the width never drops below 3, so an empty group
            // still shows a stub; a share of 0.25 gives 10 of the 40 pixels.
            return new Rect(BarLeft, swatch.Top + 2, Math.Max(3, BarMax * Math.Max(0, Math.Min(1, share))), 6);
        }

        private const double StripLeft = 182, BarLeft = 196, BarMax = 40, RowStep = 18;

        public ColorizeScheme()
        {
            Width = 240;
            Height = 160;
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            IList<SchemeGroup> groups = Groups ?? new List<SchemeGroup>();
            // The strip holds at most four groups; any beyond the fourth are neither drawn nor
            // used to pick figure colours.
            int shown = Math.Min(4, groups.Count);

            // The groups in the strip, and the group that owns each figure slot;
            // a slot without one is drawn plain.
            int[] owner = ColorizeSlots.Assign(groups.Take(shown).Select(group => group.Count).ToList());
            bool forecast = Forecast;
            // Hover is forced to -1 while loading or with no groups, so no figure dims and no
            // swatch is marked for an index that isn't there.
            int hover = shown > 0 && !forecast ? Hover : -1;
            ResetPreview reset = Reset;
            // Clearing dashes the colour like loading does, but only when not loading, so the two
            // states never stack.
            bool clearing = reset != ResetPreview.None && !forecast;

            // The model first, so the colour rides over it everywhere.
            if (Stale) dc.DrawRoundedRectangle(null, ink.Pen(SchemeRole.Hint, 1.5, SchemeDraw.GhostDash), Frame, 4, 4);
            else dc.DrawRoundedRectangle(null, ink.Pen(SchemeRole.Body, 1), Frame, 4, 4);

            // The cabinet is drawn before the figures so the family markers sit over it.
            if (Shape == CategoryShape.Families)
            {
                // An empty cabinet: case and centre rail.
                var pen = new Pen(ink.Fill, 4);
                // The pen is frozen before use, as with Solid and Dashed, so WPF need not track
                // changes to it.
                pen.Freeze();
                dc.DrawRectangle(null, pen, new Rect(22, 30, 138, 100));
                dc.DrawLine(pen, new Point(91, 30), new Point(91, 130));
            }

            for (int slot = 0; slot < 6; slot++)
            {
                int group = owner[slot];
                Rect box = Figure(Shape, slot);
                // The other groups fall quiet behind the hovered one, held where they
                // are: the group under the cursor is the one to look at.
                bool quiet = hover >= 0 && group != hover;
                // Each PushOpacity is paired with the Pop below under the same flag, so the
                // drawing stack stays balanced.
                if (quiet) dc.PushOpacity(0.4);
                if (group < 0)
                    Body(dc, ink, box);
                else
                {
                    Brush fill = groups[group].Swatch;
                    if (forecast || clearing) Paint(dc, ink.Fill, Dashed(fill, 1.5), box);
                    else Paint(dc, fill, Solid(fill, 1.5), box);
                    // The accent outline is grown by a pixel so it sits outside the figure's own
                    // stroke.
                    if (group == hover) Paint(dc, null, ink.Pen(SchemeRole.New, 2), Grow(box, 1));
                }
                if (quiet) dc.Pop();
            }

            // The reset disc is drawn after the figures so it stays on top in its corner; a View
            // reset is dashed and unfilled in tint, any other kind is tinted solid.
            if (reset != ResetPreview.None)
            {
                var centre = new Point(Manual.X + Manual.Width / 2, Manual.Y + Manual.Height / 2);
                double radius = Manual.Width / 2;
                if (reset == ResetPreview.View)
                    dc.DrawEllipse(ink.Fill, ink.Pen(SchemeRole.Hint, 1.5, SchemeDraw.GhostDash), centre, radius, radius);
                else dc.DrawEllipse(ink.Tint(SchemeRole.Hint, 0.35), ink.Pen(SchemeRole.Hint, 1.5), centre, radius, radius);
            }

            DrawStrip(dc, ink, groups, shown, forecast, clearing, hover);
        }

        // The groups as swatches with bars laid against them; a stack left
        // beside the model, never over it.
        private static void DrawStrip(DrawingContext dc, SchemeInk ink, IList<SchemeGroup> groups, int shown, bool forecast, bool clearing, int hover)
        {
            // With no groups, three dashed placeholder rows stand in for the strip, laid out as if
            // three groups were listed.
            if (shown == 0)
            {
                Pen faint = ink.Pen(SchemeRole.Muted, 1, SchemeDraw.GhostDash);
                for (int row = 0; row < 3; row++)
                {
                    Rect swatch = Swatch(row, 3);
                    dc.DrawRectangle(null, faint, swatch);
                    double mid = swatch.Top + swatch.Height / 2;
                    dc.DrawLine(faint, new Point(BarLeft, mid), new Point(220, mid));
                }
                return;
            }

            // The tallest bar is the largest count among the shown groups, floored at 1 so
            // all-zero counts divide by 1 rather than 0; counts of 8 and 2 give shares of 1 and
            // 0.25.
            int biggest = Math.Max(1, groups.Take(shown).Max(group => group.Count));
            for (int row = 0; row < shown; row++)
            {
                Brush fill = groups[row].Swatch;
                // The strip rows follow the same hover rule as the figures, since a row index is a
                // group index.
                bool quiet = hover >= 0 && row != hover;
                if (quiet) dc.PushOpacity(0.4);
                Rect swatch = Swatch(row, shown);
                Rect bar = Bar(row, shown, (double)groups[row].Count / biggest);
                // While clearing, the swatch is drawn hollow with a dashed edge and the bar is
                // left out.
                if (clearing)
                {
                    dc.DrawRectangle(ink.Fill, Dashed(fill, 1), swatch);
                }
                else
                {
                    dc.DrawRectangle(fill, Solid(fill, 1), swatch);
                    dc.DrawRectangle(fill, null, bar);
                }

                if (row == hover) dc.DrawRectangle(null, ink.Pen(SchemeRole.New, 2), Grow(swatch, 1));
                if (quiet) dc.Pop();
            }
        }

        private void Body(DrawingContext dc, SchemeInk ink, Rect r) => Paint(dc, ink.Fill, ink.Outline(1.5), r);

        private void Paint(DrawingContext dc, Brush fill, Pen pen, Rect r)
        {
            // Walls get rounded corners, and every other shape draws plain rectangles, for both
            // figures and hover outlines.
            if (Shape == CategoryShape.Walls) dc.DrawRoundedRectangle(fill, pen, r, 5, 5);
            else dc.DrawRectangle(fill, pen, r);
        }

        private static Rect Grow(Rect r, double by)
        {
            // Rect is a struct, so Inflate changes only this copy, and the caller's rectangle is
            // left as it was.
            r.Inflate(by, by);
            return r;
        }

        // A frozen stroke, solid or with the ghost's dash.
        private static Pen Solid(Brush brush, double thickness)
        {
            var pen = new Pen(brush, thickness);
            pen.Freeze();
            return pen;
        }

        private static Pen Dashed(Brush brush, double thickness)
        {
            // WPF dash lengths are multiples of the pen thickness, so each ghost unit is divided
            // by it; a 1.5 pen turns a unit of 3 into 2, and the dash keeps the same length in
            // pixels at any width.
            double[] on = SchemeDraw.GhostDash.Select(unit => unit / thickness).ToArray();
            var pen = new Pen(brush, thickness) { DashStyle = new DashStyle(on, 0) };
            pen.Freeze();
            return pen;
        }
    }
}
