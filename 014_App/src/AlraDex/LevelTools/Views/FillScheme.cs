/*
 * Draws a 240 by 160 pictogram whose left half is a section with three level lines, a wall and a
 * block, and whose right half is a plan with two labelled areas, each holding a small element.
 * Draw reads five boolean dependency properties on every call and draws each part either
 * highlighted or muted and dashed. WritesLevel drives the section side, and the plan side needs
 * both WritesSection and HasSections. Element marks, tags and the block pointer appear only when
 * HasComposition is also set, and WholeModel chooses between a New and a Ghost mark.
 */
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Views;
using App.Strings;

namespace AlraDex.LevelTools.Views
{
    /// <summary>
    /// Pictogram of this tool: a section with three levels and two elements beside a plan with two areas.
    /// </summary>
    public sealed class FillScheme : SchemeElement
    {
        public static readonly DependencyProperty WholeModelProperty = Register(StringTable.GetText20(), true, typeof(FillScheme));
        public bool WholeModel
        {
            get
            {
                return (bool)GetValue(WholeModelProperty);
            }
            set
            {
                SetValue(WholeModelProperty, value);
            }
        }
        public static readonly DependencyProperty HasCompositionProperty = Register(StringTable.GetText21(), true, typeof(FillScheme));
        public bool HasComposition
        {
            get
            {
                return (bool)GetValue(HasCompositionProperty);
            }
            set
            {
                SetValue(HasCompositionProperty, value);
            }
        }
        public static readonly DependencyProperty WritesLevelProperty = Register(StringTable.GetText22(), false, typeof(FillScheme));
        public bool WritesLevel
        {
            get
            {
                return (bool)GetValue(WritesLevelProperty);
            }
            set
            {
                SetValue(WritesLevelProperty, value);
            }
        }
        public static readonly DependencyProperty WritesSectionProperty = Register(StringTable.GetText23(), false, typeof(FillScheme));
        public bool WritesSection
        {
            get
            {
                return (bool)GetValue(WritesSectionProperty);
            }
            set
            {
                SetValue(WritesSectionProperty, value);
            }
        }
        public static readonly DependencyProperty HasSectionsProperty = Register(StringTable.GetText24(), true, typeof(FillScheme));
        public bool HasSections
        {
            get
            {
                return (bool)GetValue(HasSectionsProperty);
            }
            set
            {
                SetValue(HasSectionsProperty, value);
            }
        }
        /// <summary>
        /// Rectangles are in the control's own units with y growing downward: Section covers x 2 to
        /// 142 and Plan covers x 146 to 238, leaving a 4-unit gap between them.
        /// </summary>
        public static readonly Rect Section = new Rect(2.0, 20.0, 140.0, 138.0);
        public static readonly Rect Plan = new Rect(146.0, 20.0, 92.0, 138.0);
        /// <summary>
        /// Wall runs from y 122 to 150, so its bottom rests on Level1; Block covers y 68 to 82,
        /// between Level3 and Level2.
        /// </summary>
        public static readonly Rect Wall = new Rect(66.0, 122.0, 14.0, 28.0);
        public static readonly Rect Block = new Rect(66.0, 68.0, 14.0, 14.0);
        public static readonly Rect AreaA = new Rect(150.0, 24.0, 86.0, 58.0);
        public static readonly Rect AreaB = new Rect(150.0, 92.0, 86.0, 60.0);
        public static readonly Rect PlanA = new Rect(158.0, 58.0, 12.0, 12.0);
        public static readonly Rect PlanB = new Rect(158.0, 128.0, 12.0, 12.0);
        public static readonly Point WallTag = new Point(110.0, 136.0);
        public static readonly Point BlockTag = new Point(110.0, 75.0);
        public static readonly Point PlanATag = new Point(204.0, 64.0);
        public static readonly Point PlanBTag = new Point(204.0, 134.0);
        /// <summary>
        /// These are y values, so Level3 at 58 is drawn highest and Level1 at 150 lowest.
        /// </summary>
        private const double Level1 = 150.0;
        private const double Level2 = 104.0;
        private const double Level3 = 58.0;
        public FillScheme()
        {
            Width = 240.0;
            Height = 160.0;
        }
        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // The section side depends on WritesLevel alone, while the plan side lights up only
            // when WritesSection and HasSections are both true.
            bool sectionOn = WritesLevel;
            bool planOn = WritesSection && HasSections;
            SchemeDraw.Text(dc, ink, StringTable.GetText13(), new Point(72.0, 9.0), ink.Of(SchemeRole.Muted), 10.0);
            SchemeDraw.Text(dc, ink, StringTable.GetText14(), new Point(193.0, 9.0), ink.Of(SchemeRole.Muted), 10.0);
            SchemeRole levelRole = sectionOn ? SchemeRole.Body : SchemeRole.Muted;
            // When WritesLevel is off, all three lines turn muted and dashed; each spans x 6 to
            // 138.
            SchemeDraw.Level(dc, ink, 6.0, 138.0, Level1, StringTable.GetText15(), markRight: false, levelRole, dashed: !sectionOn);
            SchemeDraw.Level(dc, ink, 6.0, 138.0, Level2, StringTable.GetText16(), markRight: false, levelRole, dashed: !sectionOn);
            SchemeDraw.Level(dc, ink, 6.0, 138.0, Level3, StringTable.GetText17(), markRight: false, levelRole, dashed: !sectionOn);
            // The wall and block labels reuse the texts of the first and second levels.
            Element(dc, ink, Wall, sectionOn, StringTable.GetText15(), WallTag, SchemeRole.New);
            Element(dc, ink, Block, sectionOn, StringTable.GetText16(), BlockTag, SchemeRole.New);
            // The pointer runs as a dashed line from the block centre (73, 75) down to y 98, then
            // as an arrow from 98 to Level2 at 104; it is highlighted only when WritesLevel and
            // HasComposition are both set.
            SchemeRole pointerRole = ((sectionOn && HasComposition) ? SchemeRole.New : SchemeRole.Muted);
            double blockCentreX = Block.Left + Block.Width / 2.0;
            Point lineEnd = new Point(blockCentreX, 98.0);
            dc.DrawLine(ink.Pen(pointerRole, 1.0, SchemeDraw.GhostDash), new Point(blockCentreX, Block.Top + Block.Height / 2.0), lineEnd);
            dc.DrawEllipse(ink.Of(pointerRole), null, new Point(blockCentreX, Block.Top + Block.Height / 2.0), 1.8, 1.8);
            SchemeDraw.Arrow(dc, ink, lineEnd, new Point(blockCentreX, Level2), pointerRole);
            // Both area outlines and labels share this pen and brush, and the stroke is 1.2 wide
            // when planOn holds.
            Pen stroke = ink.Pen(planOn ? SchemeRole.New : SchemeRole.Muted, planOn ? 1.2 : 1.0, SchemeDraw.GhostDash);
            Brush fg = ink.Of(planOn ? SchemeRole.New : SchemeRole.Muted);
            (Rect, string)[] areas = new (Rect, string)[2]
            {
                (AreaA, StringTable.GetText18()),
                (AreaB, StringTable.GetText19())
            };
            foreach ((Rect rect, string text) in areas)
            {
                dc.DrawRectangle(null, stroke, rect);
                Size size = SchemeDraw.Measure(ink, text, 10.0);
                // Half the measured size is added to an inset of 5 and 4 from the area's top-left
                // corner; for AreaA with a label 30 wide, x = 150 + 5 + 15 = 170.
                SchemeDraw.Text(dc, ink, text, new Point(rect.Left + 5.0 + size.Width / 2.0, rect.Top + 4.0 + size.Height / 2.0), fg, 10.0);
            }
            Element(dc, ink, PlanA, planOn, StringTable.GetText18(), PlanATag, SchemeRole.New);
            Element(dc, ink, PlanB, planOn, StringTable.GetText19(), PlanBTag, SchemeRole.New);
        }
        /// <summary>
        /// If on or HasComposition is false, the box gets no mark, and no leader or tag is drawn,
        /// whatever WholeModel says.
        /// </summary>
        private void Element(DrawingContext dc, SchemeInk ink, Rect box, bool on, string text, Point tagAt, SchemeRole role)
        {
            if (!on || !HasComposition)
            {
                SchemeDraw.Box(dc, ink, box, SchemeMark.None);
                return;
            }
            SchemeDraw.Box(dc, ink, box, WholeModel ? SchemeMark.New : SchemeMark.Ghost);
            Size size = SchemeDraw.Measure(ink, text, 10.0);
            // The leader stops 4 units before the label's left edge; for the wall tag at x 110
            // with text 20 wide, it runs from x 80 to 96.
            double leaderEndX = tagAt.X - size.Width / 2.0 - 4.0;
            dc.DrawLine(ink.Pen(SchemeRole.Muted, 1.0), new Point(box.Right, tagAt.Y), new Point(leaderEndX, tagAt.Y));
            SchemeDraw.Tag(dc, ink, tagAt, text, role);
        }
    }
}
