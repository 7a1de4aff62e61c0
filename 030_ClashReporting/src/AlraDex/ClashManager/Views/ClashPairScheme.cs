/*
 * Draws the clash pair scheme on a fixed 240 by 160 canvas: a pipe along the bottom, two element
 * plates, their overlap and, while an action is hovered, a preview of that action. Draw reads the
 * dependency properties and combines them with fixed geometry. The static rects place the plates
 * and the pipe, SecondAt chooses where the second plate stands for a state, and FrameAt builds the
 * cut-away box from both plates. Shapes are drawn in sequence, so later boxes cover earlier ones
 * where they meet.
 */
using System.Windows;
using System.Windows.Media;
using AlraDex.ClashManager.Models;
using AlraDex.ClashManager.ViewModels;
using AlraDex.Core.Views;
using ClashState = ClashReporting.ClashState;

namespace AlraDex.ClashManager.Views;

/// <summary>
/// Одна схема из панели управления: две плашки коллизии и труба.
///
/// <para>
/// Схема показывает состояние выбранной коллизии, отсутствующие в модели элементы
/// и предварительный просмотр действий «Показать» и «Найти».
/// </para>
/// </summary>
public sealed class ClashPairScheme : SchemeElement
{
    /// <summary>Поля плашки вокруг бокса коллизии.</summary>
    public const double BoxMargin = 24;

    /// <summary>
    /// Second is a vertical plate crossing First. Its x range 110–132 lies inside First's 62–178,
    /// and its y range 36–114 covers First's 70–90.
    /// </summary>
    public static readonly Rect First = new(62, 70, 116, 20);
    public static readonly Rect Second = new(110, 36, 22, 78);
    /// <summary>
    /// Same size as Second but at x 196, clear of First, which ends at 178.
    /// </summary>
    public static readonly Rect SecondMoved = new(196, 36, 22, 78);
    /// <summary>
    /// Starts at y 118, below both plates, which end at y 114.
    /// </summary>
    public static readonly Rect Pipe = new(8, 118, 224, 7);

    /// <summary>Полоса вокруг трубы.</summary>
    public static readonly Rect PipeZone = new(4, 113, 232, 17);

    public static readonly DependencyProperty HasItemProperty =
        Register<bool>(nameof(HasItem), false, typeof(ClashPairScheme));

    public static readonly DependencyProperty StateProperty =
        Register<ClashState>(nameof(State), ClashState.Active, typeof(ClashPairScheme));

    public static readonly DependencyProperty GoneAProperty =
        Register<bool>(nameof(GoneA), false, typeof(ClashPairScheme));

    public static readonly DependencyProperty GoneBProperty =
        Register<bool>(nameof(GoneB), false, typeof(ClashPairScheme));

    public static readonly DependencyProperty ActionProperty =
        Register(nameof(Action), ClashAction.None, typeof(ClashPairScheme));

    /// <summary>
    /// HideOthers defaults to true, which matches the view model treating missing settings as
    /// HideOthers on.
    /// </summary>
    public static readonly DependencyProperty HideOthersProperty =
        Register(nameof(HideOthers), true, typeof(ClashPairScheme));

    public static readonly DependencyProperty MarginTextProperty =
        Register<string>(nameof(MarginText), null, typeof(ClashPairScheme));

    public ClashPairScheme()
    {
        // FrameAt clips to this size less a 1-unit inset.
        Width = 240;
        Height = 160;
    }

    public bool HasItem
    {
        get { return (bool)GetValue(HasItemProperty); }
        set { SetValue(HasItemProperty, value); }
    }

    public ClashState State
    {
        get { return (ClashState)GetValue(StateProperty); }
        set { SetValue(StateProperty, value); }
    }

    public bool GoneA
    {
        get { return (bool)GetValue(GoneAProperty); }
        set { SetValue(GoneAProperty, value); }
    }

    public bool GoneB
    {
        get { return (bool)GetValue(GoneBProperty); }
        set { SetValue(GoneBProperty, value); }
    }

    public ClashAction Action
    {
        get { return (ClashAction)GetValue(ActionProperty); }
        set { SetValue(ActionProperty, value); }
    }

    public bool HideOthers
    {
        get { return (bool)GetValue(HideOthersProperty); }
        set { SetValue(HideOthersProperty, value); }
    }

    /// <summary>Зазор 3D-бокса вокруг коллизии, в миллиметрах.</summary>
    public string MarginText
    {
        get { return (string)GetValue(MarginTextProperty); }
        set { SetValue(MarginTextProperty, value); }
    }

    /// <summary>
    /// Положение второй плашки: у исправленной коллизии она сдвинута, иначе стоит на месте.
    /// </summary>
    public static Rect SecondAt(ClashState state)
    {
        return state == ClashState.Fixed ? SecondMoved : Second;
    }

    /// <summary>
    /// Ограничивающий прямоугольник обеих плашек с полем, не выходящий за пределы схемы.
    /// </summary>
    public static Rect FrameAt(ClashState state)
    {
        // Rect is a struct, so changing frame leaves First untouched. Active: the union is x
        // 62–178, y 36–114, and inflating gives x 38–202, y 12–138, inside the bounds. Fixed: the
        // union reaches x 218, inflating gives 242, and clipping cuts it to 239.
        var frame = First;
        frame.Union(SecondAt(state));
        frame.Inflate(BoxMargin, BoxMargin);
        frame.Intersect(new Rect(1, 1, 238, 158));
        return frame;
    }

    protected override void Draw(DrawingContext dc, SchemeInk ink)
    {
        var text = ink.Of(SchemeRole.EmphasizedNonPrinting);
        bool hasItem = HasItem;
        var state = State;
        // With no item any action is ignored, so no preview marks are drawn.
        var action = hasItem ? Action : ClashAction.None;
        var second = SecondAt(state);
        var frame = FrameAt(state);

        // При «Найти» труба выводится приглушённой; если остальные элементы не скрываются,
        // её часть внутри бокса рисуется как обычно.
        if (action == ClashAction.Find)
        {
            // Under Find the whole pipe gets the Clash mark. When other elements stay, the strip
            // below the frame (x 38–202 when Active) is drawn again with Arch, the mark the pipe
            // has otherwise.
            SchemeDraw.Box(dc, ink, Pipe, SchemeMark.Clash);
            if (!HideOthers)
            {
                SchemeDraw.Box(dc, ink, new Rect(frame.Left, Pipe.Top, frame.Width, Pipe.Height), SchemeMark.Arch);
            }
        }
        else
        {
            SchemeDraw.Box(dc, ink, Pipe, SchemeMark.Arch);
        }

        // Без выбранной коллизии рисуются только пустые плашки.
        if (!hasItem)
        {
            // Empty plates always use Second's position, whatever State holds.
            SchemeDraw.Box(dc, ink, First, SchemeMark.Clash);
            SchemeDraw.Box(dc, ink, Second, SchemeMark.Clash);
            return;
        }

        if (action == ClashAction.Show)
        {
            // Метка «Показать»: контур вокруг обеих плашек.
            foreach (var rect in new[] { First, second })
            {
                // Each outline is a copy grown by 3 units on every side.
                var outline = rect;
                outline.Inflate(3, 3);
                SchemeDraw.Box(dc, ink, outline, SchemeMark.InView);
            }
        }

        // The move hint is drawn only while the second element exists. With GoneB set, only the
        // plate marked Clash remains.
        if (state == ClashState.InWork && !GoneB)
        {
            // «В работе»: намеченный сдвиг второй плашки.
            SchemeDraw.Box(dc, ink, SecondMoved, SchemeMark.Modified, true);
            // The arrow runs at y 50 (Second.Top + 14) from x 135 to x 193, across the gap between
            // the two positions.
            SchemeDraw.Arrow(dc, ink,
                new Point(Second.Right + 3, Second.Top + 14),
                new Point(SecondMoved.Left - 3, Second.Top + 14),
                SchemeRole.EmphasizedMeasure);
        }
        else if (state == ClashState.Fixed && !GoneB)
        {
            // «Исправлена»: прежнее место второй плашки и стрелка к новому.
            SchemeDraw.Box(dc, ink, Second, SchemeMark.Clash);
            // Same geometry as the in-work arrow, drawn with the Negative role.
            SchemeDraw.Arrow(dc, ink,
                new Point(Second.Right + 3, Second.Top + 14),
                new Point(SecondMoved.Left - 3, Second.Top + 14),
                SchemeRole.Negative);
        }

        // The plates are drawn after the move hints, so they cover them. A missing element is
        // drawn with the Clash mark.
        SchemeDraw.Box(dc, ink, First, GoneA ? SchemeMark.Clash : SchemeMark.Measure);
        SchemeDraw.Box(dc, ink, second, GoneB ? SchemeMark.Clash : SchemeMark.Modified);

        // Fixed skips the overlap because the second plate has moved. In other states the overlap
        // is x 110–132, y 70–90.
        if (state != ClashState.Fixed)
        {
            // место пересечения выделяется, только если оба элемента есть и коллизия не снята
            var overlap = Rect.Intersect(First, Second);
            // NotClash or any missing element draws the overlap with the plain Clash mark instead
            // of Overlap.
            bool live = !GoneA && !GoneB && !(state == ClashState.NotClash);
            SchemeDraw.Box(dc, ink, overlap, live ? SchemeMark.Overlap : SchemeMark.Clash);
        }

        // "1" sits 7 units left of First at its middle height, y 80. "2" sits 7 units above the
        // middle of the second plate.
        SchemeDraw.Text(dc, ink, "1", new Point(First.Left - 7, First.Top + First.Height / 2), text, 10);
        SchemeDraw.Text(dc, ink, "2", new Point(second.Left + second.Width / 2, second.Top - 7), text, 10);

        if (action == ClashAction.Find)
        {
            var box = frame;
            // Drawn last, so the cut-away box lies over everything else.
            SchemeDraw.Box(dc, ink, box, SchemeMark.CutAway, true);
            // The dimension spans from the frame's left edge to First's left edge, 38 to 62 when
            // Active, which equals BoxMargin. Its label is MarginText, not the scheme distance.
            SchemeDraw.Dimension(dc, ink, new[]
                {
                    new Point(box.Left, First.Top),
                    new Point(First.Left, First.Top)
                },
                -12, new[] { MarginText }, SchemeRole.Measure);
        }
    }
}
