/*
 * Draws a 240 by 160 illustration for the material swap panel and keeps a caption in step with it.
 * Five dependency properties feed the Scene getter, which picks one scene by fixed priority. Every
 * change to any of them recomputes the read-only Note through NoteFor. Draw switches on the same
 * Scene, so the picture and the caption always come from one decision. The stock scenes place a
 * centred column of swatches beside a section through DrawStock and SwatchAt.
 */
using System;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Views;
using AlraDex_Materials.Models;

namespace AlraDex.Materials.Views
{
    /// <summary>
    /// Illustration for the material swap panel. From the panel's state it
    /// picks one scene and sets a matching caption in <see cref="Note"/>:
    /// <see cref="Uses"/> of -1 means nothing is picked, 0 means a material
    /// without uses, and anything above that draws the swap (or, when
    /// <see cref="CanReplace"/> is off, the single section).
    /// <see cref="UnusedCount"/> sets how many unused swatches the stock scenes show.
    /// </summary>
    public sealed class MaterialSwapScheme : SchemeElement
    {
        /// <summary>
        /// Side length of a square swatch; with SwatchGap it sets the column pitch of 29 units per
        /// row.
        /// </summary>
        private const double Swatch = 22;
        private const double SwatchGap = 7;
        /// <summary>
        /// Left edge of every swatch, 6 units inside the Samples strip that starts at 186, so a
        /// 22-wide swatch ends at 214.
        /// </summary>
        private const double SwatchLeft = 192;
        private const double ConcreteStep = 4;
        /// <summary>
        /// Hatch step of the right-hand section in the swap scene, finer than the step of 4 used
        /// for the other sections.
        /// </summary>
        private const double TargetStep = 2.5;
        private const string EmptyNote = "Выберите материал в списке";

        /// <summary>
        /// -1 is the value passed to Register here, so a fresh control with no other settings falls
        /// into the Empty scene.
        /// </summary>
        public static readonly DependencyProperty UsesProperty =
            Register<int>(Param.Uses, -1, typeof(MaterialSwapScheme));
        public static readonly DependencyProperty CanReplaceProperty =
            Register<bool>(Param.CanReplace, false, typeof(MaterialSwapScheme));
        public static readonly DependencyProperty UnusedCountProperty =
            Register<int>(Param.UnusedCount, 0, typeof(MaterialSwapScheme));
        public static readonly DependencyProperty OnlyUnusedProperty =
            Register<bool>(Param.OnlyUnused, false, typeof(MaterialSwapScheme));
        public static readonly DependencyProperty PurgeHoverProperty =
            Register<bool>(Param.PurgeHover, false, typeof(MaterialSwapScheme));

        /// <summary>
        /// Note can only be set through this key, and only OnPropertyChanged does that. Its default
        /// caption equals the one NoteFor returns for the Empty scene, so the caption already
        /// matches before any property changes.
        /// </summary>
        private static readonly DependencyPropertyKey NoteKey =
            DependencyProperty.RegisterReadOnly(
                Param.Note,
                typeof(string),
                typeof(MaterialSwapScheme),
                new PropertyMetadata(AlraDex_Materials.Localization.Strings.SchemePick));

        public static readonly DependencyProperty NoteProperty = NoteKey.DependencyProperty;

        /// <summary>The section when it is drawn alone.</summary>
        public static readonly Rect Single = new Rect(56, 16, 128, 128);

        /// <summary>The left section of the swap scene.</summary>
        public static readonly Rect Before = new Rect(8, 26, 96, 108);

        /// <summary>The right section of the swap scene.</summary>
        public static readonly Rect After = new Rect(136, 26, 96, 108);

        /// <summary>The section beside the swatch column.</summary>
        public static readonly Rect Beside = new Rect(10, 16, 128, 128);

        /// <summary>The strip in which the swatch column is centred.</summary>
        public static readonly Rect Samples = new Rect(186, 8, 34, 144);

        /// <summary>
        /// Hatch steps of the unused swatches; their count caps how many are drawn.
        /// </summary>
        private static readonly double[] UnusedSteps = { 3.0, 6.0, 2.2 };

        /// <summary>
        /// The fixed size matches the scene rectangles, whose right edges reach at most 232.
        /// </summary>
        public MaterialSwapScheme()
        {
            Width = 240;
            Height = 160;
        }

        public int Uses
        {
            get => (int)GetValue(UsesProperty);
            set => SetValue(UsesProperty, value);
        }

        public bool CanReplace
        {
            get => (bool)GetValue(CanReplaceProperty);
            set => SetValue(CanReplaceProperty, value);
        }

        public int UnusedCount
        {
            get => (int)GetValue(UnusedCountProperty);
            set => SetValue(UnusedCountProperty, value);
        }

        public bool OnlyUnused
        {
            get => (bool)GetValue(OnlyUnusedProperty);
            set => SetValue(OnlyUnusedProperty, value);
        }

        public bool PurgeHover
        {
            get => (bool)GetValue(PurgeHoverProperty);
            set => SetValue(PurgeHoverProperty, value);
        }

        public string Note
        {
            get => (string)GetValue(NoteProperty);
        }

        /// <summary>Which of the picture's scenes the dependency properties describe.</summary>
        public SwapScene Scene
        {
            get
            {
                // PurgeHover comes first, so it overrides every other property, including Uses.
                if (PurgeHover) return SwapScene.Purge;
                // OnlyUnused is consulted only when nothing is picked; with a picked material it
                // has no effect on the scene.
                if (Uses < 0) return OnlyUnused ? SwapScene.OnlyUnused : SwapScene.Empty;
                if (Uses == 0) return SwapScene.Idle;
                if (!CanReplace) return SwapScene.Where;
                return SwapScene.Swap;
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // UnusedCount is included because it changes the Purge caption even when the scene
            // stays the same.
            if (ReferenceEquals(e.Property, UsesProperty) ||
                ReferenceEquals(e.Property, CanReplaceProperty) ||
                ReferenceEquals(e.Property, OnlyUnusedProperty) ||
                ReferenceEquals(e.Property, PurgeHoverProperty) ||
                ReferenceEquals(e.Property, UnusedCountProperty))
            {
                // Scene is re-read after the new value is stored, so the caption reflects all five
                // properties as they stand now.
                SetValue(NoteKey, NoteFor(Scene, UnusedCount));
            }
        }

        /// <summary>
        /// Maps a scene to its caption. unused matters only for Purge, and Empty or any unlisted
        /// scene falls to the pick prompt.
        /// </summary>
        private static string NoteFor(SwapScene scene, int unused)
        {
            switch (scene)
            {
                case SwapScene.Purge:
                    // Any count above zero selects the action caption; zero or a negative count
                    // gives the idle one.
                    return unused > 0 ? AlraDex_Materials.Localization.Strings.SchemePurgeAction : AlraDex_Materials.Localization.Strings.SchemePurgeIdle;
                case SwapScene.OnlyUnused:
                    return AlraDex_Materials.Localization.Strings.SchemeSampledUnused;
                case SwapScene.Idle:
                    return AlraDex_Materials.Localization.Strings.SchemeInspecting;
                case SwapScene.Where:
                    return AlraDex_Materials.Localization.Strings.SchemeReplaceRefused;
                case SwapScene.Swap:
                    return AlraDex_Materials.Localization.Strings.SchemeIsolateStep;
                default:
                    return AlraDex_Materials.Localization.Strings.SchemePick;
            }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            switch (Scene)
            {
                case SwapScene.Where:
                    SchemeDraw.Section(dc, ink, Single, SchemeRole.Was, 4);
                    break;
                case SwapScene.Swap:
                    SchemeDraw.Section(dc, ink, Before, SchemeRole.Was, 4);
                    // The arrow sits at 22% of the left section's height: 26 + 108 × 0.22 = 49.76.
                    // It runs 5 units clear of each section, from x 109 to x 131.
                    double y = Before.Top + Before.Height * 0.22;
                    SchemeDraw.Arrow(dc, ink,
                        new Point(Before.Right + 5, y),
                        new Point(After.Left - 5, y),
                        SchemeRole.New);
                    SchemeDraw.Section(dc, ink, After, SchemeRole.New, TargetStep);
                    break;
                case SwapScene.Idle:
                case SwapScene.OnlyUnused:
                case SwapScene.Purge:
                    DrawStock(dc, ink, Scene);
                    break;
                default:
                    // Covers Empty and any other scene with the single section in the muted role.
                    SchemeDraw.Section(dc, ink, Single, SchemeRole.Muted, 4);
                    break;
            }
        }

        /// <summary>
        /// The section beside a column of swatches: two for the section's own
        /// materials, joined to it by leaders, then one per unused material up
        /// to the number of hatch steps. Idle always shows at least one unused
        /// swatch and rings it; Purge marks every unused swatch instead of
        /// hatching it; OnlyUnused emphasises the two section swatches.
        /// </summary>
        private void DrawStock(DrawingContext dc, SchemeInk ink, SwapScene scene)
        {
            SchemeSectionLayout scene0 = SchemeDraw.Section(dc, ink, Beside, SchemeRole.Muted, 4);
            // Clamps the number of unused swatches to between 0 and the three hatch steps, with a
            // minimum of 1 for Idle. Idle with UnusedCount 0 gives 1, and Purge with 5 gives 3.
            int n = Math.Min(Math.Max(UnusedCount, scene == SwapScene.Idle ? 1 : 0), UnusedSteps.Length);

            int rows = 2 + n;
            // Centres the column vertically in Samples. For 3 rows the column is 3 × 22 + 2 × 7 =
            // 80 tall, so top = 8 + (144 − 80) / 2 = 40. For 5 rows it is 138 tall, so top = 11.
            double top = Samples.Top + (Samples.Height - (rows * Swatch + (rows - 1) * SwatchGap)) / 2;

            bool swatch0Sand = scene == SwapScene.OnlyUnused;
            // Leaders take the Kept role only in the OnlyUnused scene, in step with the selected
            // swatches below.
            SchemeRole toggle = scene == SwapScene.OnlyUnused ? SchemeRole.Kept : SchemeRole.Muted;

            // Rows 0 and 1 are always the section's own two materials, and unused swatches start
            // at row 2.
            Rect swatch1 = SwatchAt(0, ref top);
            Rect swatch2 = SwatchAt(1, ref top);
            if (swatch0Sand)
            {
                SchemeDraw.Box(dc, ink, swatch1, SchemeMark.Selected, false);
                SchemeDraw.Box(dc, ink, swatch2, SchemeMark.Selected, false);
            }
            else
            {
                SchemeDraw.Box(dc, ink, swatch1, SchemeMark.None, false);
                SchemeDraw.Hatch(dc, ink, swatch2, SchemeRole.Muted, 4);
            }
            // Leaders need the layout that Section returned, so they are drawn only when it is not
            // null.
            if (scene0 != null)
            {
                // The first leader runs from the left middle of the top swatch to a point 34 units
                // left of Screed's right edge, at Screed's vertical middle. The second does the
                // same for Slab, 14 units in.
                SchemeDraw.Leader(dc, ink,
                    new Point(swatch1.Left, swatch1.Top + swatch1.Height / 2),
                    new Point(scene0.Screed.Right - 34, scene0.Screed.Top + scene0.Screed.Height / 2),
                    toggle);
                SchemeDraw.Leader(dc, ink,
                    new Point(swatch2.Left, swatch2.Top + swatch2.Height / 2),
                    new Point(scene0.Slab.Right - 14, scene0.Slab.Top + scene0.Slab.Height / 2),
                    toggle);
            }

            // Row i uses hatch step UnusedSteps[i]. n never exceeds that array's length, so the
            // index stays in range.
            for (int i = 0; i < n; i++)
            {
                Rect swatch = SwatchAt(2 + i, ref top);
                if (scene == SwapScene.Purge)
                {
                    SchemeDraw.Box(dc, ink, swatch, SchemeMark.Removed, false);
                }
                else
                {
                    SchemeDraw.Hatch(dc, ink, swatch, SchemeRole.Muted, UnusedSteps[i]);
                    if (scene == SwapScene.Idle && i == 0)
                    {
                        // Rect is a value type, so inflating the copy leaves swatch unchanged. The
                        // ring grows the 22-unit square by 3 on each side to 28 units and is
                        // stroked with no fill.
                        Rect ring = swatch;
                        ring.Inflate(3, 3);
                        dc.DrawRectangle(null, ink.Pen(SchemeRole.Was, 2), ring);
                    }
                }
            }
        }

        private static Rect SwatchAt(int i, ref double top)
        {
            // The row's top is the column top plus i pitches of 29. With top 40, rows 0, 1 and 2
            // land at y 40, 69 and 98. top itself is only read here, so every row is measured from
            // the same column start.
            var r = new Rect(SwatchLeft, top + i * (Swatch + SwatchGap), Swatch, Swatch);
            return r;
        }
    }
}
