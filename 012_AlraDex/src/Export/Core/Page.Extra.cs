/*
 * Computes the geometry of a small page preview: the paper scaled into a fixed box, a margin
 * inset, stacked outlines for combined pages, the exported sheet sized and placed on the paper,
 * where it spills past the paper, and the positions of drag handles. Calculate does all the work
 * in one pass from a SketchSettings and fills the read-only properties. BuildCutTicks and AddTick
 * draw the overflow marks, while TryGetPaperSize and Normalize turn a printer paper name into
 * millimetre dimensions. All values are preview units, and the sheet position is stored relative
 * to the paper's top-left corner.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Views;
using AlraDex.SheetExport.Models;
using StringResources;
using PaperSize2 = AlraDex.SheetExport.Models.PaperFormat;

namespace Export.Core
{
    public sealed class SheetLayout
    {
        /// <summary>
        /// The paper is scaled uniformly to fit a BoxW by BoxH box centred on CenterX, CenterY;
        /// twice the centre gives a 240 by 160 area, and the overflow and zoom-handle clamps stay
        /// Edge inside it.
        /// </summary>
        private const double BoxW = 180.0;
        private const double BoxH = 113.0;
        private const double CenterX = 120.0;
        private const double CenterY = 80.0;
        /// <summary>
        /// Fixed inset of the margin box from each paper edge, in preview units, whatever the real
        /// paper size.
        /// </summary>
        private const double MarginPx = 4.0;
        /// <summary>
        /// Handle hit zones are HandleZone squares; the corner zone is centred HandleInset in from
        /// the paper's top-left, and the zoom handle is a ZoomHandle square.
        /// </summary>
        private const double HandleZone = 16.0;
        private const double HandleInset = 9.0;
        private const double ZoomHandle = 7.0;
        private const double Edge = 2.0;
        /// <summary>
        /// Fallback sheet size, used when either sheet dimension in the settings is not positive.
        /// </summary>
        private const double DefaultW = 420.0;
        private const double DefaultH = 297.0;
        /// <summary>
        /// Built once and shared; TryGetPaperSize reads groups 1 and 2 as the two side lengths and
        /// group 3 as unit text.
        /// </summary>
        private static readonly Regex SizeInName = new Regex(StringPool.GetString401(),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public double PaperL { get; private set; }
        public double PaperT { get; private set; }
        public double PaperW { get; private set; }
        public double PaperH { get; private set; }
        public Visibility PaperVisibility { get; private set; }
        public Visibility PaperGuessVisibility { get; private set; }

        public double MarginL { get; private set; }
        public double MarginT { get; private set; }
        public double MarginW { get; private set; }
        public double MarginH { get; private set; }
        public Visibility MarginVisibility { get; private set; }

        public double Page2L { get; private set; }
        public double Page2T { get; private set; }
        public double Page3L { get; private set; }
        public double Page3T { get; private set; }
        public Visibility PagesVisibility { get; private set; }

        public double SheetL { get; private set; }
        public double SheetT { get; private set; }
        public double SheetW { get; private set; }
        public double SheetH { get; private set; }
        public SchemeRole SheetRole { get; private set; }
        public bool SheetStamp { get; private set; }

        public bool Overflows { get; private set; }
        public Visibility OverflowVisibility { get; private set; }
        public double OverL { get; private set; }
        public double OverT { get; private set; }
        public double OverW { get; private set; }
        public double OverH { get; private set; }
        public Geometry CutTicks { get; private set; }

        public double CenterZoneL { get; private set; }
        public double CenterZoneT { get; private set; }
        public double CornerZoneL { get; private set; }
        public double CornerZoneT { get; private set; }
        public Visibility HandlesVisibility { get; private set; }
        public Visibility CenterDotVisibility { get; private set; }
        public Visibility CornerDotVisibility { get; private set; }
        public Visibility LockVisibility { get; private set; }

        public double ZoomHandleL { get; private set; }
        public double ZoomHandleT { get; private set; }
        public Visibility ZoomVisibility { get; private set; }

        /// <summary>
        /// Example with the default sheet and no printer: scale = min(180/420, 113/297) ≈ 0.3805,
        /// so the paper is about 159.8 by 113 at left ≈ 40.1, top 23.5; in fit mode the sheet fills
        /// that rectangle exactly and nothing overflows.
        /// </summary>
        public static SheetLayout Calculate(SketchSettings settings)
        {
            // Both dimensions must be positive to be used; a single zero or negative value brings
            // in the whole 420 by 297 default pair.
            double sheetW = settings.SheetW > 0 && settings.SheetH > 0 ? settings.SheetW : DefaultW;
            double sheetH = settings.SheetW > 0 && settings.SheetH > 0 ? settings.SheetH : DefaultH;

            double paperW = sheetW, paperH = sheetH;
            // Only with a printer can the paper differ from the sheet; if the name yields no size,
            // the paper stays equal to the sheet. The paper takes the sheet's orientation, and a
            // square sheet counts as landscape.
            if (settings.Printer && TryGetPaperSize(settings.PaperName, out double shortSide, out double longSide))
            {
                bool landscape = sheetW >= sheetH;
                paperW = landscape ? longSide : shortSide;
                paperH = landscape ? shortSide : longSide;
            }

            // One scale for both axes keeps the paper's aspect ratio; the tighter of the two box
            // ratios wins.
            double scale = Math.Min(BoxW / paperW, BoxH / paperH);

            var layout = new SheetLayout();
            layout.PaperW = paperW * scale;
            layout.PaperH = paperH * scale;
            layout.PaperL = CenterX - layout.PaperW / 2.0;
            layout.PaperT = CenterY - layout.PaperH / 2.0;
            layout.PaperVisibility = ToVisibility(!settings.NoStamp);
            layout.PaperGuessVisibility = ToVisibility(settings.NoStamp);

            layout.MarginL = layout.PaperL + MarginPx;
            layout.MarginT = layout.PaperT + MarginPx;
            // Clamped to at least 1, so a tiny paper still gives a positive margin box and the fit
            // scale below stays positive.
            layout.MarginW = Math.Max(1.0, layout.PaperW - 2.0 * MarginPx);
            layout.MarginH = Math.Max(1.0, layout.PaperH - 2.0 * MarginPx);
            layout.MarginVisibility = ToVisibility(settings.Printer);

            // Two outlines offset 4 and 8 units right and up stand for further pages; they show
            // only for combined printer output.
            layout.Page2L = layout.PaperL + 4.0;
            layout.Page2T = layout.PaperT - 4.0;
            layout.Page3L = layout.PaperL + 8.0;
            layout.Page3T = layout.PaperT - 8.0;
            layout.PagesVisibility = ToVisibility(settings.Printer && settings.Combined);

            bool zoom = settings.Fit == FitMode.Zoom;
            // Without a printer, placement is forced to centre and the sheet is fitted to the
            // whole paper instead of the margin box.
            Placement place = settings.Printer ? settings.Placement : Placement.Center;
            double mL = settings.Printer ? layout.MarginL : layout.PaperL;
            double mT = settings.Printer ? layout.MarginT : layout.PaperT;
            double mW = settings.Printer ? layout.MarginW : layout.PaperW;
            double mH = settings.Printer ? layout.MarginH : layout.PaperH;

            double s, sh;
            if (zoom)
            {
                // The zoom percent is clamped to 1–1000 and applied to the paper's preview scale,
                // so the margin box is ignored; 150 on the default sheet gives 420 × 0.3805 × 1.5
                // ≈ 239.7 wide, wider than the paper.
                double pct = Math.Max(1, Math.Min(1000, settings.Zoom)) / 100.0;
                s = sheetW * scale * pct;
                sh = sheetH * scale * pct;
            }
            else
            {
                // Fit mode scales the sheet to the largest size inside the target box that keeps
                // its aspect ratio.
                double fit = Math.Min(mW / sheetW, mH / sheetH);
                s = sheetW * fit;
                sh = sheetH * fit;
            }

            double sx, sy;
            // Any placement other than Center pins the sheet to the target box's top-left corner.
            if (place == Placement.Center)
                { sx = mL + (mW - s) / 2.0; sy = mT + (mH - sh) / 2.0; }
            else
                { sx = mL;                  sy = mT; }
            // Stored relative to the paper's top-left, while sx and sy stay absolute for the
            // overflow checks below.
            layout.SheetL = sx - layout.PaperL;
            layout.SheetT = sy - layout.PaperT;
            layout.SheetW = s;
            layout.SheetH = sh;
            // NoStamp gives a muted role and no stamp, and the paper outline switches to its guess
            // variant the same way.
            layout.SheetRole = settings.NoStamp ? SchemeRole.Muted : SchemeRole.New;
            layout.SheetStamp = !settings.NoStamp;

            // A side counts as overflowing only beyond a half-unit tolerance, so rounding does not
            // flag a sheet that exactly fits.
            bool l = sx < layout.PaperL - 0.5, top = sy < layout.PaperT - 0.5;
            bool r = sx + s > layout.PaperL + layout.PaperW + 0.5;
            bool b = sy + sh > layout.PaperT + layout.PaperH + 0.5;
            layout.Overflows = l || top || r || b;
            layout.OverflowVisibility = ToVisibility(layout.Overflows);
            // The overflow rectangle is the sheet clipped to the span from Edge to 240 − Edge by
            // 160 − Edge; width and height floor at zero when the sheet lies wholly outside.
            layout.OverL = Math.Max(Edge, sx);
            layout.OverT = Math.Max(Edge, sy);
            layout.OverW = Math.Max(0.0, Math.Min(2.0 * CenterX - Edge, sx + s) - layout.OverL);
            layout.OverH = Math.Max(0.0, Math.Min(2.0 * CenterY - Edge, sy + sh) - layout.OverT);
            layout.CutTicks = BuildCutTicks(layout, sx, sy, s, sh, l, top, r, b);

            // The centre zone is centred on the paper; its dot shows for Center placement and the
            // corner dot for OffsetMargin, so any other placement shows neither dot.
            double pcx = layout.PaperL + layout.PaperW / 2.0;
            double pcy = layout.PaperT + layout.PaperH / 2.0;
            layout.CenterZoneL = pcx - HandleZone / 2.0;
            layout.CenterZoneT = pcy - HandleZone / 2.0;
            layout.CornerZoneL = layout.PaperL + HandleInset - HandleZone / 2.0;
            layout.CornerZoneT = layout.PaperT + HandleInset - HandleZone / 2.0;
            layout.HandlesVisibility = ToVisibility(settings.Printer);
            layout.CenterDotVisibility = ToVisibility(place == Placement.Center);
            layout.CornerDotVisibility = ToVisibility(place == Placement.OffsetMargin);
            // Without a printer the handles hide and a lock shows instead, matching the forced
            // centre placement above.
            layout.LockVisibility = ToVisibility(!settings.Printer);

            // The zoom handle is centred on the sheet's bottom-right corner, clamped like the
            // overflow rectangle so it stays inside the area when the sheet runs off.
            layout.ZoomHandleL = Math.Min(2.0 * CenterX - Edge, sx + s) - ZoomHandle / 2.0;
            layout.ZoomHandleT = Math.Min(2.0 * CenterY - Edge, sy + sh) - ZoomHandle / 2.0;
            layout.ZoomVisibility = ToVisibility(zoom);

            return layout;
        }

        private static Visibility ToVisibility(bool visible)
        {
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Draws short diagonal ticks along each paper edge the sheet crosses, only over the span
        /// where sheet and paper overlap, starting 3 units in and repeating every 6. Each tick
        /// moves 4 units on each axis, outward from the paper: up-left on top, down-right on
        /// bottom, down-left on left, up-right on right. An edge whose overlap is 3 units or less
        /// gets no ticks.
        /// </summary>
        private static Geometry BuildCutTicks(SheetLayout layout, double sheetX, double sheetY, double sheetW, double sheetH, bool left, bool top, bool right, bool bottom)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                double fromX = Math.Max(layout.PaperL, sheetX);
                double toX = Math.Min(layout.PaperL + layout.PaperW, sheetX + sheetW);
                double fromY = Math.Max(layout.PaperT, sheetY);
                double toY = Math.Min(layout.PaperT + layout.PaperH, sheetY + sheetH);
                if (top)
                    for (double x = fromX + 3.0; x < toX; x += 3.0 + 3.0)
                        AddTick(context, x, layout.PaperT, -4.0, -4.0);
                if (bottom)
                    for (double x = fromX + 3.0; x < toX; x += 3.0 + 3.0)
                        AddTick(context, x, layout.PaperT + layout.PaperH, 4.0, 4.0);
                if (left)
                    for (double y = fromY + 3.0; y < toY; y += 3.0 + 3.0)
                        AddTick(context, layout.PaperL, y, -4.0, 4.0);
                if (right)
                    for (double y = fromY + 3.0; y < toY; y += 3.0 + 3.0)
                        AddTick(context, layout.PaperL + layout.PaperW, y, 4.0, -4.0);
            }
            // Freezing makes the finished geometry read-only, so it can be used from other
            // threads.
            geometry.Freeze();
            return geometry;
        }

        private static void AddTick(StreamGeometryContext context, double x, double y, double dx, double dy)
        {
            // Each tick is its own open, unfilled figure with one stroked segment.
            context.BeginFigure(new Point(x, y), false, false);
            context.LineTo(new Point(x + dx, y + dy), true, false);
        }

        /// <summary>
        /// When the name carries explicit dimensions, width is the shorter side and height the
        /// longer; otherwise a standard format is looked up by name. A blank name or no match
        /// returns false with both outputs zero.
        /// </summary>
        public static bool TryGetPaperSize(string paperName, out double width, out double height)
        {
            width = height = 0.0;
            if (string.IsNullOrWhiteSpace(paperName))
                return false;
            Match match = SizeInName.Match(paperName);
            double k, l;
            // Commas become dots so decimal commas parse under the invariant culture; both numbers
            // must be positive.
            if (match.Success
                && double.TryParse(match.Groups[1].Value.Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out k)
                && double.TryParse(match.Groups[2].Value.Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out l)
                && k > 0 && l > 0)
            {
                // If the unit text starts with either pooled prefix, the values are kept as
                // written; any other unit text, including none, is multiplied by 25.4, the
                // millimetres in an inch, so 8.5 and 11 become 215.9 and 279.4.
                double f = match.Groups[3].Value.StartsWith(StringPool.GetString398(), StringComparison.OrdinalIgnoreCase)
                        || match.Groups[3].Value.StartsWith(StringPool.GetString399(), StringComparison.OrdinalIgnoreCase)
                    ? 1.0 : 25.4;
                width = Math.Min(k, l) * f;
                height = Math.Max(k, l) * f;
                return true;
            }

            // In the fallback, normalised names are compared after a three-character prefix is
            // dropped whenever the normalised name starts with the pooled marker.
            string name = Normalize(paperName);
            if (name.StartsWith(StringPool.GetString400(), StringComparison.Ordinal))
                name = name.Substring(3);

            PaperSize2 best = null;
            foreach (PaperSize2 size in PaperSize2.Standard)
            {
                string key = Normalize(size.Name);
                // A key matches only as a whole prefix, ending at the name's end or at a
                // non-digit character, so "A1" would not match "A10". The longest key wins,
                // and on a tie the earlier entry stays.
                if (name.StartsWith(key, StringComparison.Ordinal)
                    && (name.Length <= key.Length || !char.IsDigit(name[key.Length]))
                    && (best == null || key.Length > Normalize(best.Name).Length))
                    best = size;
            }
            if (best == null)
                return false;
            // These come straight from the matched format, without the short-then-long reordering
            // used above.
            width = best.WidthMm;
            height = best.HeightMm;
            return true;
        }

        /// <summary>
        /// Upper-cases with the invariant culture and removes spaces, underscores and hyphens, so
        /// differently written names compare equal; text must not be null.
        /// </summary>
        private static string Normalize(string text)
        {
            var stringBuilder = new StringBuilder(text.Length);
            string upper = text.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                switch (c)
                {
                    case ' ':
                    case '_':
                    case '-':
                        continue;
                }
                stringBuilder.Append(c);
            }
            return stringBuilder.ToString();
        }
    }
}
