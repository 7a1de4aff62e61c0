/*
 * Works out the millimetre span, pixel scale and contents of a small section drawing of a plan's
 * view range. Build chooses the span from the view-range planes, the ground datum and the first
 * storey above, pads it, then raises its top so the highest level mark fits. The constructor
 * derives storeys through FilterLevels and, from the view storey, the pipe and tray swatches.
 * ClassifySeen relates any height span to the cut, top, bottom and depth planes. SplitLevelLabels
 * separately turns a reason text into candidate labels.
 */
namespace LevelEditing
{
    using System; using System.Collections.Generic; using System.Linq; using System.Text.RegularExpressions; using global::AlraDex.Core.Views;
    // One pipe / cable-tray swatch. Bottom/Top are absolute elevations.
    public sealed class MepRun
    {
        public FeedSource Kind { get; }
        public double BottomMm { get; }
        public double TopMm { get; }
        public double CenterMm => (BottomMm + TopMm) / 2;
        public SchemeSeen Seen { get; }
        internal MepRun(FeedSource kind, double bottomMm, double topMm, SchemeSeen seen) { Kind = kind; BottomMm = bottomMm; TopMm = topMm; Seen = seen; }
    }
    public sealed class SectionScale
    {
        public const double SlabMm = 220;
        public const double SillMm = 900;
        public const double HeadMm = 2100;
        public const double TallStoreyMm = 4500;
        public const double MinStoreyPixels = 40;
        public const double MinHeadroomMm = 100;
        public const double LevelMarkPixels = 28;
        public const double TrayGapMm = 150;
        public const double TrayHeightMm = 100;

        /// <summary>
        /// Entries pair by index: the pipe at 450 mm below the ceiling is 150 mm across, and the
        /// one at 350 mm is 100 mm across.
        /// </summary>
        public static readonly double[] PipeAxisMm = { 450, 350 };
        public static readonly double[] PipeSizeMm = { 150, 100 };

        public double MinMm { get; }
        public double MaxMm { get; }                 // MaxMm - MinMm = Height in mm
        public double Height { get; }                // drawn pixels
        public IReadOnlyList<LevelInfo> Levels { get; }
        public double? Top { get; }
        public double? Cut { get; }
        public double? Bottom { get; }
        public double? Depth { get; }
        public bool Ceiling { get; }
        public bool ShowsSeen => !Ceiling;
        public IReadOnlyList<StoreyInfo> Storeys { get; }
        public IReadOnlyList<MepRun> Meps { get; }
        public double MmPerPixel => (MaxMm - MinMm) / Height;
        /// <summary>
        /// Pixels count down from the top edge, so higher elevations get smaller values. For
        /// example, with MinMm -1000, MaxMm 4000 and Height 500, elevation 0 maps to 4000/5000*500
        /// = 400 px.
        /// </summary>
        public double MmToPixel(double mm) => (MaxMm - mm) / (MaxMm - MinMm) * Height;
        public StoreyInfo ViewStorey => Storeys.FirstOrDefault(s => s.IsView);
        /// <summary>
        /// True when the cut plane lies strictly inside the drawn span and no storey's window is
        /// cut.
        /// </summary>
        public bool CutOnWall => Cut.HasValue && Cut.Value > MinMm && Cut.Value < MaxMm && !Storeys.Any(s => s.WindowCut);

        private SectionScale(double minMm, double maxMm, double height, IReadOnlyList<LevelInfo> levels, double? top, double? cut, double? bottom, double? depth, bool ceiling)
        {
            MinMm = minMm; MaxMm = maxMm; Height = height; Levels = levels;
            Top = top; Cut = cut; Bottom = bottom; Depth = depth; Ceiling = ceiling;
            // Storeys must be built before Meps, because BuildMeps reads ViewStorey from them.
            Storeys = BuildStoreys(); Meps = BuildMeps();
        }

        public static SectionScale Build(IEnumerable<LevelInfo> levels, double? top, double? cut, double? bottom, double? depth, bool ceiling, double height)
        {
            // reach is the lower of Bottom and Depth, or 0 when neither is set. Levels below
            // ground are kept only if they are view levels or no lower than about reach.
            double reach = new[] { bottom, depth }.Where(v => v.HasValue).Select(v => v.Value).DefaultIfEmpty(0).Min();
            List<LevelInfo> all = (levels ?? Enumerable.Empty<LevelInfo>()).Where(l => l.IsView || l.Mm > -1
                || reach <= l.Mm + 1).OrderBy(l => l.Mm).ToList();
            var shown = new List<double>(new[] { 0, -SlabMm });    // always show the ground datum, a slab's thickness below it
            foreach (double? v in new[] { top, cut, bottom, depth })
                if (v.HasValue) shown.Add(v.Value);
            // The first level above ground sets the storey shown. If none exists, or it is taller
            // than TallStoreyMm, 2400 is used instead.
            double? storey = all.Where(l => l.Mm > 1).Select(l => (double?)l.Mm).FirstOrDefault();
            shown.Add(storey.HasValue && storey.Value <= TallStoreyMm ? storey.Value : 2400);
            double lo = shown.Min(), hi = shown.Max();
            // A span under 100 mm is widened by 500 on each side before the 15% padding.
            if (hi - lo < 100) { lo -= 500; hi += 500; }
            // Never reach the canvas edge.
            double pad = (hi - lo) * 0.15;
            lo -= pad; hi += pad;
            // Lifts hi until the highest level inside the span sits at least LevelMarkPixels below
            // the top edge. The formula solves (hi - level)/(hi - lo) = need. The loop repeats up
            // to five times, because raising hi can bring a higher level into range. Example: lo
            // -703, hi 3483, level 3000, height 300 gives 483/4186 = 0.115, which is at least need
            // 0.093, so it stops.
            if (height > LevelMarkPixels * 2)
            {
                double need = LevelMarkPixels / height;
                for (int step = 0; step < 5; step++)
                {
                    double? nearest = all.Where(l => l.Mm >= lo && l.Mm <= hi).Select(l => (double?)l.Mm).LastOrDefault();
                    if (!nearest.HasValue || (hi - nearest.Value) / (hi - lo) >= need - 1e-9) break;
                    hi = (nearest.Value - need * lo) / (1 - need);
                }
            }
            return new SectionScale(lo, hi, height, all, top, cut, bottom, depth, ceiling);
        }

        /// <summary>
        /// Checks a span [viewMmLo, viewMmHi] in order. A cut strictly inside gives Cut. A span at
        /// or above the cut is Hidden if it starts at or above Top, and Beyond otherwise. A span
        /// below the cut is Beyond if there is no Bottom or it starts at or above Bottom. Otherwise
        /// it is Half when its top reaches Depth (or no Depth is set), and Hidden when it does not.
        /// Example: cut 1200, bottom 0, depth -500 and span -300..-100 give Half.
        /// </summary>
        public static SchemeSeen ClassifySeen(double viewMmLo, double viewMmHi, double? top, double? cut, double? bottom, double? depth)
        {
            if (!cut.HasValue) return SchemeSeen.Hidden;
            if (cut.Value > viewMmLo && cut.Value < viewMmHi) return SchemeSeen.Cut;   // cut line falls inside our span
            if (viewMmHi > cut.Value)
                return top.HasValue && viewMmLo >= top.Value ? SchemeSeen.Hidden : SchemeSeen.Beyond;
            if (!bottom.HasValue || viewMmLo >= bottom.Value) return SchemeSeen.Beyond;
            return viewMmHi >= (depth ?? double.NegativeInfinity) ? SchemeSeen.Half : SchemeSeen.Hidden;   // but depth kicks in below
        }

        private IReadOnlyList<MepRun> BuildMeps()
        {
            StoreyInfo v = ViewStorey;
            var items = new List<MepRun>();
            // Swatches exist only for non-ceiling plans whose view storey shows a window and has a
            // level above it.
            if (!ShowsSeen || v == null || !v.HasWindow || !v.CeilingMm.HasValue) return items;
            double ceiling = v.CeilingMm.Value;
            for (int k = 0; k < PipeAxisMm.Length; k++)
            {
                // Example: next level 3000 gives ceiling 2780. The pipes span 2255..2405 and
                // 2380..2480, and the tray spans 2530..2630.
                double axis = ceiling - PipeAxisMm[k], half = PipeSizeMm[k] / 2;
                items.Add(new MepRun(FeedSource.Pipe, axis - half, axis + half, ClassifySeen(axis - half, axis + half, Top, Cut, Bottom, Depth)));
            }
            double tray = ceiling - TrayGapMm;
            items.Add(new MepRun(FeedSource.Tray, tray - TrayHeightMm, tray, ClassifySeen(tray - TrayHeightMm, tray, Top, Cut, Bottom, Depth)));
            return items;
        }

        /// <summary>
        /// Returns the trimmed text first, then, when a millimetre measure is found, a
        /// datum-plus-measure label if a datum precedes it, then the bare measure. Duplicates are
        /// skipped. Blank input gives an empty list.
        /// </summary>
        public static IReadOnlyList<string> SplitLevelLabels(string rawReason)
        {
            var marks = new List<string>();
            if (string.IsNullOrWhiteSpace(rawReason)) return marks;
            string reason = rawReason.Trim();
            marks.Add(reason);
            Match mm = Regex.Match(reason, UiStrings.MillimetresPattern());
            if (!mm.Success) return marks;
            string measure = mm.Value;
            int cut = mm.Index;
            // A sign character just before the measure is kept only at the start of the text or
            // after a non-alphanumeric character, so a sign attached to a word is not taken.
            if (cut > 0 && UiStrings.SignChars().IndexOf(reason[cut - 1]) >= 0
                        && (cut == 1 || !char.IsLetterOrDigit(reason[cut - 2])))
            { char signCharacter = reason[cut - 1]; measure = signCharacter + measure; } // restore the signed cut
            Match lead = Regex.Match(reason, UiStrings.DatumPattern());
            if (lead.Success && lead.Index + lead.Length <= mm.Index)
            {
                // A datum match longer than two characters is shortened to its first two
                // characters followed by "0 m".
                string short_ = lead.Value.Length > 2 ? lead.Value.Substring(0, 2) + "0 m" : lead.Value;
                string duration = short_ + UiStrings.MeasureJoiner() + measure;
                if (!marks.Contains(duration)) marks.Add(duration);
            }
            if (!marks.Contains(measure)) marks.Add(measure);
            return marks;
        }
        /// <summary>
        /// Each filtered level starts a storey reaching to the next one. The topmost level becomes
        /// a storey only if it is the view's level, with no next level.
        /// </summary>
        private IReadOnlyList<StoreyInfo> BuildStoreys()
        {
            List<LevelInfo> stories = FilterLevels();
            var result = new List<StoreyInfo>();
            for (int k = 0; k < stories.Count; k++)
            {
                LevelInfo level = stories[k]; double? next = k + 1 < stories.Count ? stories[k + 1].Mm : (double?)null;
                if (!next.HasValue && !level.IsView) continue;   // top level isn't a storey
                var storey = new StoreyInfo { FloorMm = level.Mm, NextMm = next, IsView = level.IsView };
                // A window needs the storey to be at least MinStoreyPixels tall on the drawing and
                // to leave MinHeadroomMm above the head under the slab. Example: floor 0 and next
                // 2400 give 2400-220-2100 = 80 mm of headroom, so there is no window.
                bool wide = !next.HasValue || (MmToPixel(level.Mm) - MmToPixel(next.Value)) >= MinStoreyPixels;
                storey.HasWindow = wide && (!next.HasValue || (next.Value - SlabMm - storey.HeadMm) >= MinHeadroomMm);
                storey.HasDoor = storey.IsView && storey.HasWindow;
                if (Cut.HasValue)
                {
                    double cut = Cut.Value;
                    // Both tests are strict: a cut exactly at sill, floor or head does not count
                    // as cut.
                    storey.WindowCut = storey.HasWindow && cut > storey.SillMm && cut < storey.HeadMm;
                    storey.DoorCut = storey.HasDoor && cut > level.Mm && cut < storey.HeadMm;
                }
                result.Add(storey);
            }
            return result;
        }
        // The view's own levels, the first story level above ground at or above Top and,
        // for a plan reaching below ground, the story level it reaches. Levels within a
        // millimetre of each other collapse to one, the view's level being kept.
        public List<LevelInfo> FilterLevels()
        {
            var stories = Levels.Where(l => l.Story && !l.IsView).OrderBy(l => l.Mm).ToList();
            var chosen = Levels.Where(l => l.IsView).ToList();
            // With no Top set this falls back to 0, so the first story level above ground is
            // taken.
            LevelInfo above = stories.FirstOrDefault(l => l.Mm > 1 && l.Mm >= Top.GetValueOrDefault() - 1);
            if (above != null) chosen.Add(above);
            double reach = new[] { Bottom, Depth }.Where(v => v.HasValue).Select(v => v.Value).DefaultIfEmpty(0).Min();
            if (reach < -1)
            {
                // Levels are sorted upward, so this picks the lowest below-ground story level
                // still within reach of the plan's Bottom or Depth.
                LevelInfo below = stories.FirstOrDefault(l => l.Mm < -1 && l.Mm >= reach - 1);
                if (below != null) chosen.Add(below);
            }
            var upper = new List<LevelInfo>();
            foreach (LevelInfo level in chosen)
            {
                // The first level within 1 mm is kept, unless a later one is a view level, which
                // replaces it.
                int clash = upper.FindIndex(l => Math.Abs(l.Mm - level.Mm) < 1);
                if (clash < 0) upper.Add(level); else if (level.IsView) upper[clash] = level;
            }
            return upper.OrderBy(l => l.Mm).ToList();
        }
    }
}
