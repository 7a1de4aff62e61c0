/*
 * Draws a fixed 240 by 160 sketch of how elevation viewports land on sheets, picked by Placement:
 * one existing sheet, one new sheet, two room sheets side by side, or, for any other value, a
 * loose column of views inside a ghost-marked box. Missing only matters together with Existing,
 * where the sketch shrinks to the paper outline drawn with the ghost dash pen. Setting either
 * property redraws the element, and while it is loaded a theme change does too. The static Slot,
 * Loose and SmallSlot helpers compute the rectangles that OnRender hands to View, which draws each
 * viewport.
 */
using System.Windows;
using System.Windows.Media;
using App.WallCutting;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;

namespace AlraDex.RoomFinish.Views;

/// <summary>
/// A placement in miniature: bound sheets, room sheets and loose viewports.
/// A missing bound sheet keeps its paper as a dashed ghost so the choice stays visible.
/// </summary>
public sealed class ElevationSheetScheme : FrameworkElement
{
    /// <summary>Paper on a single sheet.</summary>
    public static readonly Rect Paper = new(22, 11, 196, 138);

    /// <summary>Two room sheets, shown side by side.</summary>
    public static readonly Rect PaperFirst = new(6, 41, 110, 78);

    /// <summary>
    /// Same size as PaperFirst, starting 8 units past its right edge (6 + 110 = 116, then 124).
    /// </summary>
    public static readonly Rect PaperSecond = new(124, 41, 110, 78);

    /// <summary>
    /// AffectsRender makes any new value run OnRender again; the default None falls through to the
    /// loose-views branch.
    /// </summary>
    public static readonly DependencyProperty PlacementProperty =
        DependencyProperty.Register(nameof(Placement), typeof(BoundaryMode), typeof(ElevationSheetScheme),
            new FrameworkPropertyMetadata(BoundaryMode.None,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Also AffectsRender; it has no visible effect unless Placement is Existing.
    /// </summary>
    public static readonly DependencyProperty MissingProperty =
        DependencyProperty.Register(nameof(Missing), typeof(bool), typeof(ElevationSheetScheme),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Size of one view box on the grid.</summary>
    private const double ViewWidth = 36;

    private const double ViewHeight = 26;

    /// <summary>With no paper at all the views go loose as a column of boxes.</summary>
    public static readonly Rect NoPaper = new(88, 30, 138, 97);

    public BoundaryMode Placement
    {
        get => (BoundaryMode)GetValue(PlacementProperty);
        set => SetValue(PlacementProperty, value);
    }

    public bool Missing
    {
        get => (bool)GetValue(MissingProperty);
        set => SetValue(MissingProperty, value);
    }

    public ElevationSheetScheme()
    {
        Width = 240;
        Height = 160;
        // Not hit-testable, so mouse input passes through to whatever lies beneath the sketch.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;

        // Redraw when the theme changes.
        Loaded += (s, e) =>
        {
            // Loaded can fire more than once, so removing first keeps a single subscription;
            // Unloaded removes it so the static event stops referencing this element.
            ThemeManager.ThemeChanged -= OnTheme;
            ThemeManager.ThemeChanged += OnTheme;
        };
        Unloaded += (s, e) => ThemeManager.ThemeChanged -= OnTheme;
    }

    private void OnTheme(object sender, System.EventArgs e)
    {
        InvalidateVisual();
    }

    /// <summary>
    /// Grid steps are 42 across and 36 down; for example Slot(1, 2) gives (124, 56, 36, 26).
    /// </summary>
    public static Rect Slot(int row, int column) =>
        new(40 + column * 42, 20 + row * 36, ViewWidth, ViewHeight);

    /// <summary>
    /// Boxes step 44 down one column; Loose(2) gives (20, 108, 44, 30).
    /// </summary>
    public static Rect Loose(int index) => new(20, 20 + index * 44, 44, 30);

    /// <summary>
    /// Placed relative to the given paper; SmallSlot(PaperFirst, 2) gives (60, 48, 18, 13).
    /// </summary>
    public static Rect SmallSlot(Rect paper, int column) =>
        new(paper.Left + 10 + column * 22, paper.Top + 7, 18, 13);

    protected override void OnRender(DrawingContext dc)
    {
        SchemeInk ink = SchemeInk.For(this);

        switch (Placement)
        {
            // The guarded case has to stay above the plain Existing case, which would otherwise
            // take every Existing value.
            case BoundaryMode.Existing when Missing:
                dc.DrawRectangle(null, ink.Pen(SchemeRole.Muted, 1.5, SchemeDraw.GhostDash), Paper);
                break;
            case BoundaryMode.Existing:
                SchemeDraw.Sheet(dc, ink, Paper, SchemeRole.Body, true);
                View(dc, ink, Slot(0, 0));
                View(dc, ink, Slot(0, 1));
                for (int column = 0; column < 3; column++)
                {
                    View(dc, ink, Slot(1, column), SchemeMark.New);
                }

                break;
            case BoundaryMode.OneNew:
                SchemeDraw.Sheet(dc, ink, Paper, SchemeRole.New, true);
                for (int column = 0; column < 4; column++)
                {
                    View(dc, ink, Slot(0, column), SchemeMark.New);
                }

                View(dc, ink, Slot(1, 0), SchemeMark.New);
                break;
            case BoundaryMode.PerRoom:
                SchemeDraw.Sheet(dc, ink, PaperFirst, SchemeRole.New, true);
                SchemeDraw.Sheet(dc, ink, PaperSecond, SchemeRole.New, true);
                for (int column = 0; column < 3; column++)
                {
                    View(dc, ink, SmallSlot(PaperFirst, column), SchemeMark.New);
                }

                for (int column = 0; column < 4; column++)
                {
                    View(dc, ink, SmallSlot(PaperSecond, column), SchemeMark.New);
                }

                break;
            default:
                SchemeDraw.Box(dc, ink, NoPaper, SchemeMark.Ghost, false);
                for (int index = 0; index < 3; index++)
                {
                    View(dc, ink, Loose(index), SchemeMark.New);
                }

                break;
        }
    }

    /// <summary>One viewport on the sketch.</summary>
    private static void View(DrawingContext dc, SchemeInk ink, Rect r, SchemeMark mark = SchemeMark.None)
    {
        SchemeDraw.Box(dc, ink, r, mark, false);

        // A base line near the bottom of the box.
        SchemeRole accent = mark == SchemeMark.New ? SchemeRole.New : SchemeRole.Thin;
        // An empty dash array gives a solid line.
        Pen pen = ink.Pen(accent, 1, System.Array.Empty<double>());
        // The base line sits at 80% of the height, inset 12% on each side; for Slot(0, 0) = (40,
        // 20, 36, 26) it runs at y 40.8 from x 44.32 to 71.68, and the opening becomes (50.8,
        // 27.8, 7.2, 13).
        double bottom = r.Bottom - r.Height * 0.2;
        dc.DrawLine(pen, new Point(r.Left + r.Width * 0.12, bottom),
            new Point(r.Right - r.Width * 0.12, bottom));

        // An opening standing on the base line.
        Rect opening = new(r.Left + r.Width * 0.3, r.Top + r.Height * 0.3, r.Width * 0.2,
            bottom - (r.Top + r.Height * 0.3));
        dc.DrawRectangle(null, pen, opening);
    }
}
