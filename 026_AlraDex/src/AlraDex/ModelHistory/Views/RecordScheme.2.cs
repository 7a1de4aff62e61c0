using System.Windows;
using System.Windows.Media;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.ModelHistory.Models;

namespace AlraDex.ModelHistory.Views
{
    /// <summary>
    /// Schematic of what the history recorder records, drawn in the current
    /// theme's ink: a wall and a column, active or ghosted, with a dimension
    /// and a tag linked to the column.
    /// </summary>
    public sealed class RecordScheme : SchemeElement
    {
        public static readonly DependencyProperty RecordingProperty =
            Register<bool>("Recording", true, typeof(RecordScheme));

        /// <summary>
        /// Whether only model elements are recorded. Only takes effect in the
        /// drawing while <see cref="Recording"/> is on.
        /// </summary>
        public static readonly DependencyProperty ModelOnlyProperty =
            Register<bool>("ModelOnly", true, typeof(RecordScheme));

        public static readonly Rect Wall = new Rect(24, 72, 136, 14);
        public static readonly Rect Column = new Rect(184, 66, 26, 26);
        public static readonly Point TagAt = new Point(197, 132);

        public RecordScheme()
        {
            Width = 240;
            Height = 160;
        }

        public bool Recording
        {
            get { return (bool)GetValue(RecordingProperty); }
            set { SetValue(RecordingProperty, value); }
        }

        public bool ModelOnly
        {
            get { return (bool)GetValue(ModelOnlyProperty); }
            set { SetValue(ModelOnlyProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            bool on = Recording;
            // The dimension and tag are drawn as recorded only when everything is recorded, so
            // model-only shows them silenced.
            bool branched = Recording && !ModelOnly;
            // With recording off, both elements are ghosted regardless of ModelOnly.
            SchemeMark mark = on ? SchemeMark.Active : SchemeMark.Ghosted;

            // Two elements: wall and column.
            SchemeDraw.Box(dc, ink, Wall, mark, false);
            SchemeDraw.Box(dc, ink, Column, mark, false);

            SchemeRole role = branched ? SchemeRole.Law : SchemeRole.Silence;
            SchemeDraw.Dimension(dc, ink, new[] { Wall.TopLeft, Wall.TopRight }, -28,
                new[] { Str.Message.HistorySettingsInterface }, role);

            // The returned tag bounds give the leader's start, so it meets the tag's top edge
            // whatever its text size.
            Rect plane = SchemeDraw.Tag(dc, ink, TagAt, Str.Message.HistorySettingsLink, role);

            Pen branch = branched ? ink.Pen(role, 1) : ink.Pen(role, 1, SchemeDraw.GhostDash);
            // The leader ends 2 units below the column's bottom centre, e.g. (197, 94) for the
            // column at 184,66 size 26.
            dc.DrawLine(branch, new Point(TagAt.X, plane.Top), new Point(Column.Left + Column.Width / 2, Column.Bottom + 2));
        }
    }
}
