using System.Windows;
using System.Windows.Media;
using App.Localization;
using AlraDex.Core.Views;

namespace AlraDex.ModelHistory.Views;

/// <summary>
/// A small diagram of what the recorder picks up: a wall and a column, each
/// marked while recording is on, with a tag whose leader to the column is
/// solid only when more than the open model is recorded.
/// </summary>
public sealed class RecordScheme : SchemeElement
{
    /// <summary>The tiny wall, left of centre.</summary>
    public static readonly Rect Wall = new Rect(24, 72, 136, 14);

    /// <summary>The column to the right of the wall.</summary>
    public static readonly Rect Column = new Rect(184, 66, 26, 26);

    /// <summary>Where the changed-element tag sits, below the column.</summary>
    public static readonly Point TagAt = new Point(197, 132);

    /// <summary>Whether recording is on.</summary>
    public static readonly DependencyProperty RecordingProperty = Register(
        StringTable.Text015(), true, typeof(RecordScheme));

    /// <summary>Whether only the open model is recorded.</summary>
    public static readonly DependencyProperty ModelOnlyProperty = Register(
        StringTable.Text016(), true, typeof(RecordScheme));

    public RecordScheme()
    {
        // The size holds every shape: the wall ends at x 160 (24 + 136), the column at x 210 (184
        // + 26), and the tag sits at y 132.
        Width = 240;
        Height = 160;
    }

    /// <summary>Gets or sets whether recording is on.</summary>
    public bool Recording
    {
        get { return (bool)GetValue(RecordingProperty); }
        set { SetValue(RecordingProperty, value); }
    }

    /// <summary>Gets or sets whether the link is left unrecorded.</summary>
    public bool ModelOnly
    {
        get { return (bool)GetValue(ModelOnlyProperty); }
        set { SetValue(ModelOnlyProperty, value); }
    }

    protected override void Draw(DrawingContext dc, SchemeInk ink)
    {
        bool recording = Recording;
        // keepLink is true only when recording is on and ModelOnly is off. It sets the role of the
        // dimension and the tag, and whether the leader is solid.
        bool keepLink = recording && !ModelOnly;
        // Both boxes share one mark, so they always switch on and off together.
        SchemeMark on = recording ? SchemeMark.Body : SchemeMark.Ghost;

        // Both elements carry the recording mark.
        SchemeDraw.Box(dc, ink, Wall, on);
        SchemeDraw.Box(dc, ink, Column, on);

        // The wall's dimension above it.
        SchemeRole line = keepLink ? SchemeRole.Kept : SchemeRole.Muted;
        SchemeDraw.Dimension(
            dc, ink, new[] { Wall.TopLeft, Wall.TopRight }, -28, new[] { StringTable.Text013() }, line);

        // The tag below the column; its leader is dashed unless the link is recorded.
        Rect tag = SchemeDraw.Tag(dc, ink, TagAt, StringTable.Text014(), line);
        Pen run = keepLink
            ? ink.Pen(line, 1)
            : ink.Pen(line, 1, SchemeDraw.GhostDash);
        // The end point is the column's bottom centre plus 2: x = 184 + 26 / 2 = 197, which equals
        // TagAt.X, so the leader is vertical. y = 66 + 26 + 2 = 94.
        dc.DrawLine(
            run,
            new Point(TagAt.X, tag.Top),
            new Point(Column.Left + (Column.Width / 2.0), Column.Bottom + 2));
    }
}
