/*
 * Draws a fixed 240 by 160 vector diagram of one copy run from the CopyFlow set through Flow. Draw
 * lays out the source card and the trunk wire. It then draws either a dashed prompt box, when
 * there are no slots, or one target box with a branch lead per slot, and it draws the count badge
 * last. Positions come from static rectangles and TargetTop, icons from a frozen per-category
 * geometry table. Text is wrapped or shortened by TwoLines and Fit so it stays inside its boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CopyBetween.Core;
using AlraDex.Core.Views;
using Strings;

namespace AlraDex.CopyBetween.Views
{
    /// <summary>
    /// Vector scheme of one copy run: the source category on the left, a wire
    /// carrying the item count, then one target box per slot with its outcome tally.
    /// </summary>
    public sealed class CopyFlowScheme : SchemeElement
    {
        public static readonly DependencyProperty FlowProperty = Register(
            nameof(Flow), (CopyFlow)null, typeof(CopyFlowScheme));

        public CopyFlow Flow
        {
            get => (CopyFlow)GetValue(FlowProperty);
            set => SetValue(FlowProperty, value);
        }

        /// <summary>
        /// These constants share the control's 240 by 160 space: the source card (y 50 to 110) and
        /// the prompt box (y 56 to 104) are centred on TrunkY 80, and the badge (x 80 to 128) sits
        /// on the wire between the card's right edge at 72 and Fork at 136.
        /// </summary>
        public static readonly Rect Source = new Rect(6, 50, 66, 60);      // source card
        public static readonly Rect Badge = new Rect(80, 71, 48, 18);      // count badge on the wire
        public static readonly Rect Prompt = new Rect(154, 56, 80, 48);    // the pick lands here
        public const double TrunkY = 80;
        public const double Fork = 136;
        public const double TargetLeft = 154, TargetWidth = 80, TargetHeight = 40;
        public const double SourceScale = 1.2, BadgeScale = 0.75, RowScale = 0.7;

        // stroke style of one icon part
        private enum StrokeStyle { Solid, Dash, Axis, Faint }

        // Top of target i of n: one sits on the trunk, two spread apart,
        // any other count steps down tighter.
        public static double TargetTop(int index, int count)
            => count == 1 ? TrunkY - TargetHeight / 2
             : count == 2 ? 34 + 52 * index
             : 18 + 48 * index;

        /// <summary>
        /// For one slot TargetTop gives 80 - 20 = 60, so the 40-high box is centred on the trunk.
        /// Two slots get tops 34 and 86; three get 18, 66 and 114, with centres 38, 86 and 134, so
        /// every branch off the trunk needs a vertical run.
        /// </summary>
        public static Rect Target(int index, int count)
            => new Rect(TargetLeft, TargetTop(index, count), TargetWidth, TargetHeight);

        // Well inside a target box that holds its outcome tally.
        public static Rect Row(Rect target)
            => new Rect(target.Left + 2, target.Top + 20, target.Width - 4, 16);

        /// <summary>
        /// Each category maps to stroke parts in a small local space that DrawIcon scales; a
        /// category absent here is drawn with the Legends parts.
        /// </summary>
        private static readonly Dictionary<ElementCategory, KeyValuePair<StrokeStyle, Geometry>[]> Icons = new Dictionary<ElementCategory, KeyValuePair<StrokeStyle, Geometry>[]>
        {
            [ElementCategory.Legends] = Parts(StrokeStyle.Solid, "M0 16 V6 L4 2 H19 V16 Z", StrokeStyle.Solid, "M4 2 V6 H0", StrokeStyle.Solid, "M9 9 H15 M9 12.6 H15"),
            [ElementCategory.Schedules] = Parts(StrokeStyle.Solid, "M2.5 0.5 H15 V17.5 H2.5 Z", StrokeStyle.Dash, "M5.5 4 H12 M5.5 7 H12 M5.5 10 H12"),
            [ElementCategory.DraftingViews] = Parts(StrokeStyle.Solid, "M0 16 V6 L4 2 H19 V16 Z", StrokeStyle.Solid, "M7 9 H15 M7 12.6 H15", StrokeStyle.Solid, "M4.5 10 H8.5 M4.5 13 H8.5"),
            [ElementCategory.ViewTemplates] = Parts(StrokeStyle.Solid, "M1 2 H23 V14 H1 Z", StrokeStyle.Solid, "M6 6.5 H18 M6 9 H18"),
            [ElementCategory.ViewFilters] = Parts(StrokeStyle.Solid, "M5 3.5 H19 L13.5 10.5 V18 L10.5 16.5 V10.5 Z"),
            [ElementCategory.ScopeBoxes] = Parts(StrokeStyle.Axis, "M0 5 H19 V16 H0 Z", StrokeStyle.Dash, "M11 2 V16"),
            [ElementCategory.Materials] = Parts(StrokeStyle.Solid, "M7.5 0.5 A5 5 0 1 0 7.51 0.5 Z", StrokeStyle.Solid, "M16.5 11 A3.2 3.2 0 1 0 16.51 11 Z"),
            [ElementCategory.TitleBlocks] = Parts(StrokeStyle.Solid, "M0 1 H18 L11 9 H0 Z"),
            [ElementCategory.Sheets] = Parts(StrokeStyle.Solid, "M1 1.5 H15 V16 H1 Z", StrokeStyle.Faint, "M4.5 5.5 H11.5 M4.5 8 H11.5 M4.5 10.5 H11.5"),
        };

        /// <summary>
        /// Reads the arguments as alternating style and path-string pairs, so four arguments yield
        /// two parts and an odd trailing argument is dropped by the integer division. Each geometry
        /// is frozen, making the shared static instances read-only and usable from any thread.
        /// </summary>
        private static KeyValuePair<StrokeStyle, Geometry>[] Parts(params object[] pairs)
        {
            var parts = new KeyValuePair<StrokeStyle, Geometry>[pairs.Length / 2];
            for (int i = 0; i < parts.Length; i++)
            {
                var g = Geometry.Parse((string)pairs[2 * i + 1]);
                g.Freeze();
                parts[i] = new KeyValuePair<StrokeStyle, Geometry>((StrokeStyle)pairs[2 * i], g);
            }
            return parts;
        }

        public CopyFlowScheme()
        {
            // The fixed size matches the coordinate space of the layout constants.
            Width = 240;
            Height = 160;
        }

        /// <summary>
        /// New and Renamed counts get a prefix character before the number; Reused, Skipped and any
        /// other outcome show the bare number.
        /// </summary>
        private static string Label(CopyOutcome outcome, int n)
        {
            switch (outcome)
            {
                case CopyOutcome.New:
                case CopyOutcome.Renamed:
                    return "\u00D7" + n;
                default:
                    return n.ToString();
            }
        }

        /// <summary>
        /// Any outcome not listed here, New included, falls through to the New role.
        /// </summary>
        public static SchemeRole RoleOf(CopyOutcome outcome) =>
            outcome == CopyOutcome.Skipped ? SchemeRole.Hint
          : outcome == CopyOutcome.Renamed ? SchemeRole.Other
          : outcome == CopyOutcome.Reused ? SchemeRole.Kept
          : SchemeRole.New;

        /// <summary>
        /// Pushes a transform that scales by k and moves the origin to at; the final Pop removes
        /// it. The stroke width is divided by k so it stays near 1.2 device units, e.g. at RowScale
        /// 0.7 the local width is about 1.71. A skipped icon ignores the per-part styles and is
        /// struck through, and backed fills a card behind the icon.
        /// </summary>
        private static void DrawIcon(DrawingContext dc, SchemeInk ink, ElementCategory kind,
            Point at, double k, SchemeRole role, bool backed, bool skipped)
        {
            if (!Icons.TryGetValue(kind, out var parts)) parts = Icons[ElementCategory.Legends];
            dc.PushTransform(new MatrixTransform(k, 0, 0, k, at.X, at.Y));
            if (backed) dc.DrawRectangle(ink.Card, null, new Rect(-1, -1, 22, 18));
            double w = SourceScale / k; // ~1.2 device px at any scale
            foreach (var part in parts)
            {
                Pen pen;
                if (skipped) pen = ink.Pen(role, w, 1.4, 1.4);
                else switch (part.Key)
                {
                    case StrokeStyle.Dash: pen = ink.Pen(role, w, 1.3, 1.4); break;
                    case StrokeStyle.Axis: pen = ink.Pen(SchemeRole.Muted, w, 4, 1.4, 1, 1.4); break;
                    case StrokeStyle.Faint: pen = ink.Pen(SchemeRole.Hint, w, SourceScale, 1.3); break;
                    default: pen = ink.Pen(role, w); break;
                }
                dc.DrawGeometry(null, pen, part.Value);
            }
            // The strike joins the bottom-left and top-right corners of the backing card, and 1.4
            // / k keeps it 1.4 device units thick.
            if (skipped) dc.DrawLine(ink.Pen(SchemeRole.Muted, 1.4 / k), new Point(-1, 17), new Point(21, -1));
            dc.Pop();
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // A null Flow is replaced by a fallback so the scheme still renders. The carrying flag
            // decides whether the wire, branches and badge use the New role or the muted ghost
            // style.
            var flow = Flow ?? new CopyFlow(ElementCategory.Legends, null, 0, null, true);
            bool carrying = flow.Items > 0;

            // --- source, permanent: the wire is conditional, the source is not
            SchemeDraw.Text(dc, ink, UiStrings.DialogSchemeFromLabel,
                new Point(Source.Left + Source.Width / 2, Source.Top - 8), ink.Of(SchemeRole.Hint), 9);
            SchemeDraw.Box(dc, ink, Source, SchemeMark.None, false);
            {
                string source = string.IsNullOrEmpty(flow.Source) ? UiStrings.LabelCategoryNotSet : flow.Source;
                var lines = TwoLines(ink, source, Source.Width - 6, 9.5);
                for (int i = 0; i < lines.Length; i++)
                    SchemeDraw.Text(dc, ink, lines[i], new Point(Source.Left + Source.Width / 2, Source.Top + 11 + 12 * i), ink.Text, 9.5);
                var icon = new Size(24, 19.2);
                // When the name wraps onto two lines, the icon drops from 28 to 35 below the card
                // top and shrinks from scale 1.2 to 1 so it stays inside the card.
                DrawIcon(dc, ink, flow.Kind, new Point(Source.Left + (Source.Width - icon.Width) / 2,
                    Source.Top + (lines.Length > 1 ? 35 : 28)), lines.Length > 1 ? 1 : SourceScale,
                    SchemeRole.Muted, false, false);
            }

            // --- wire, carrying or ghost-dashed
            var wirePen = carrying ? ink.Pen(SchemeRole.New, 1.5) : ink.Pen(SchemeRole.Muted, 1.5, SchemeDraw.GhostDash);
            dc.DrawLine(wirePen, new Point(Source.Right, TrunkY), new Point(Fork, TrunkY));

            var slots = flow.Slots;
            if (slots.Count == 0)
            {
                // nothing picked yet: a ghost lead from the fork to the prompt box
                dc.DrawLine(ink.Pen(SchemeRole.Muted, 1.5, SchemeDraw.GhostDash),
                    new Point(Fork, TrunkY), new Point(Prompt.Left, TrunkY));
                SchemeDraw.Text(dc, ink, StringTable.GetString10(),
                    new Point(Prompt.Left + Prompt.Width / 2, Prompt.Top - 8), ink.Of(SchemeRole.Hint), 9);
                dc.DrawRectangle(ink.Card, ink.Pen(SchemeRole.Hint, 1, SchemeDraw.GhostDash), Prompt);
                // flow.Prompt must hold at least two strings, because its first two entries are
                // drawn without a length check.
                string[] lines = flow.Prompt;
                SchemeDraw.Text(dc, ink, lines[0], new Point(Prompt.Left + Prompt.Width / 2, Prompt.Top + 16), ink.Of(SchemeRole.Hint), 9.5);
                SchemeDraw.Text(dc, ink, lines[1], new Point(Prompt.Left + Prompt.Width / 2, Prompt.Top + 31), ink.Of(SchemeRole.Hint), 9.5);
            }
            else
            {
                // The heading is centred at x 194, the middle of the target column at 154 + 80 /
                // 2, and sits 8 units above the topmost box.
                SchemeDraw.Text(dc, ink, StringTable.GetString10(),
                    new Point(194, TargetTop(0, slots.Count) - 8), ink.Of(SchemeRole.Hint), 9);
                for (int i = 0; i < slots.Count; i++)
                {
                    var box = Target(i, slots.Count);
                    DrawBranch(dc, ink, box, carrying);
                    DrawTarget(dc, ink, box, slots[i], flow);
                }
            }
            // The badge is drawn last so it covers the wire between x 80 and 128.
            DrawBadge(dc, ink, flow, carrying);
        }

        // Badge on the wire: the kind and number of items; a two-line hint
        // below it while nothing is carried.
        private static void DrawBadge(DrawingContext dc, SchemeInk ink, CopyFlow flow, bool carrying)
        {
            var role = carrying ? SchemeRole.New : SchemeRole.Hint;
            var icon = new Size(15, 12);
            string n = flow.Items > 999 ? UiStrings.CopyConnectorOverflow : flow.Items.ToString();
            double numWidth = SchemeDraw.Measure(ink, n, 10).Width;
            // Counts above 999 show the overflow text. The width is padding 5, icon 15, gap 4, the
            // number and 6 more, capped at 48. A 12-wide number gives 42, so the badge is centred
            // with its left edge at 80 + (48 - 42) / 2 = 83.
            double w = Math.Min(Badge.Width, 5 + icon.Width + 4 + numWidth + 6);
            var re = new Rect(Badge.Left + (Badge.Width - w) / 2, Badge.Top, w, Badge.Height);
            dc.DrawRoundedRectangle(ink.Card, ink.Pen(role, 1.2), re, 4, 4);
            DrawIcon(dc, ink, flow.Kind, new Point(re.Left + 5, re.Top + (re.Height - icon.Height) / 2),
                BadgeScale, role, false, false);
            SchemeDraw.Text(dc, ink, n, new Point(re.Left + 5 + icon.Width + 4 + numWidth / 2, re.Top + re.Height / 2),
                ink.Of(role), 10);
            if (!carrying)
            {
                SchemeDraw.Text(dc, ink, StringTable.GetString12(),
                    new Point(Badge.Left + Badge.Width / 2, Badge.Bottom + 9), ink.Of(SchemeRole.Hint), 9);
                SchemeDraw.Text(dc, ink, UiStrings.CopyStageFewerParallel, new Point(Badge.Left + Badge.Width / 2, Badge.Bottom + 20), ink.Of(SchemeRole.Hint), 9);
            }
        }

        // Lead from the fork to the box's left edge; off the trunk it first
        // runs vertically from the fork to the box's height.
        private static void DrawBranch(DrawingContext dc, SchemeInk ink, Rect box, bool carrying)
        {
            // Leads join each box at its vertical centre. With a single slot that centre equals
            // TrunkY, so the vertical segment is skipped. The lead stops one unit short of the
            // box.
            double y = box.Top + box.Height / 2;
            var a = new Point(Fork, y);
            var b = new Point(box.Left - 1, y);
            if (carrying)
            {
                if (y != TrunkY) dc.DrawLine(ink.Pen(SchemeRole.New, 1.5), new Point(Fork, TrunkY), a);
                SchemeDraw.Arrow(dc, ink, a, b, SchemeRole.New);
            }
            else
            {
                var gp = ink.Pen(SchemeRole.Muted, 1.5, SchemeDraw.GhostDash);
                if (y != TrunkY) dc.DrawLine(gp, new Point(Fork, TrunkY), a);
                dc.DrawLine(gp, a, b);
            }
        }

        private static void DrawTarget(DrawingContext dc, SchemeInk ink, Rect box, FlowSlot slot, CopyFlow flow)
        {
            // a stacked plate when the slot holds more than one target
            if (slot.Count > 1)
                SchemeDraw.Box(dc, ink, new Rect(box.Left + 3, box.Top - 3, box.Width, box.Height), SchemeMark.None, false);
            // The plate is drawn first, 3 right and 3 up, so this box covers most of it and only
            // strips along the top and right show.
            SchemeDraw.Box(dc, ink, box, SchemeMark.None, false);
            SchemeDraw.Text(dc, ink, Fit(ink, slot.Title, box.Width - 6, 9.5), new Point(box.Left + box.Width / 2, box.Top + 11), ink.Text, 9.5);

            // outcome tally of this slot
            var tally = flow.Breakdown(slot);
            // A slot with no outcomes shows only its title.
            if (tally.Count == 0) return;

            var icon = new Size(14, 11.2);
            var texts = tally.Select(o => Label(o.Key, o.Value)).ToList();
            // Each entry's width is its glyph, a 2-unit gap and its label. Renamed glyphs are 4
            // wider and 3 taller because their second icon is offset by that much.
            var widths = tally.Select((o, i) => Glyph(o.Key, icon).Width + 2 + SchemeDraw.Measure(ink, texts[i], 9.5).Width).ToList();
            var well = Row(box);
            // Entries are centred as one row with 7-unit gaps. Row insets the well 2 units from
            // each side, 20 below the top and 16 high, so an 80-wide box gives 76. Two entries 30
            // and 24 wide then start at well.Left + (76 - 54 - 7) / 2 = well.Left + 7.5.
            double x = well.Left + (well.Width - widths.Sum() - 7 * (tally.Count - 1)) / 2;
            double mid = well.Top + well.Height / 2;
            for (int i = 0; i < tally.Count; i++)
            {
                var outcome = tally[i].Key;
                var size = Glyph(outcome, icon);
                var role = RoleOf(outcome);
                var at = new Point(x, mid - size.Height / 2);
                switch (outcome)
                {
                    case CopyOutcome.Skipped:
                        DrawIcon(dc, ink, flow.Kind, at, RowScale, SchemeRole.Hint, true, true);
                        break;
                    case CopyOutcome.Renamed: // the renamed copy stacked on the original
                        DrawIcon(dc, ink, flow.Kind, at, RowScale, SchemeRole.Muted, true, false);
                        DrawIcon(dc, ink, flow.Kind, new Point(at.X + 4, at.Y + 3), RowScale, SchemeRole.Other, true, false);
                        break;
                    default:
                        DrawIcon(dc, ink, flow.Kind, at, RowScale, role, true, false);
                        break;
                }
                double tw = SchemeDraw.Measure(ink, texts[i], 9.5).Width;
                SchemeDraw.Text(dc, ink, texts[i],
                    new Point(x + size.Width + 2 + tw / 2, mid), ink.Of(role), 9.5);
                // Advancing by the precomputed width keeps each entry in step with the centring
                // sum.
                x += widths[i] + 7;
            }
        }

        private static Size Glyph(CopyOutcome outcome, Size icon) =>
            outcome == CopyOutcome.Renamed
                ? new Size(icon.Width + 4, icon.Height + 3)
                : icon;

        /// <summary>
        /// Finds the longest prefix that fits, then looks through its back half for a space,
        /// underscore or hyphen and cuts just after it; without one it cuts mid-word. If 14
        /// characters fit and the tenth is an underscore, the first line is those ten characters,
        /// underscore kept; a trailing space would be trimmed. The rest goes through Fit. If not
        /// even one character fits, cut stays 0 and one ellipsised line is returned.
        /// </summary>
        private static string[] TwoLines(SchemeInk ink, string text, double width, double size)
        {
            if (SchemeDraw.Measure(ink, text, size).Width <= width) return new[] { text };
            // break at the last separator that fits — names are underscored and
            // hyphenated; the second line is then fitted as a whole
            int cut = 0;
            for (int i = text.Length - 1; i > 0; i--)
            {
                if (SchemeDraw.Measure(ink, text.Substring(0, i), size).Width > width) continue;
                cut = i;
                for (int j = i; j > i / 2; j--)
                    if (text[j - 1] == ' ' || text[j - 1] == '_' || text[j - 1] == '-') { cut = j; break; }
                break;
            }
            return cut == 0
                ? new[] { Fit(ink, text, width, size) }
                : new[] { text.Substring(0, cut).TrimEnd(), Fit(ink, text.Substring(cut).TrimStart(), width, size) };
        }

        /// <summary>
        /// Drops one character at a time, trims trailing spaces and appends the ellipsis, returning
        /// the first candidate that fits or else the ellipsis alone.
        /// </summary>
        private static string Fit(SchemeInk ink, string text, double width, double size)
        {
            if (SchemeDraw.Measure(ink, text, size).Width <= width) return text;
            for (int i = text.Length - 1; i > 0; i--)
            {
                string shortened = text.Substring(0, i).TrimEnd() + "…";
                if (SchemeDraw.Measure(ink, shortened, size).Width <= width) return shortened;
            }
            return "…";
        }
    }
}
