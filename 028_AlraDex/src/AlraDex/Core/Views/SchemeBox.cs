namespace AlraDex.Core.Views
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// A flat box: a ribbon tab or panel, a room label in a plan.
    /// </summary>
    public sealed class SchemeBox : SchemeElement
    {
        /// <summary>
        /// A box is drawn as a plain body unless marked otherwise.
        /// </summary>
        public static readonly DependencyProperty MarkProperty = Register<SchemeMark>("Mark", SchemeMark.Body, typeof(SchemeBox));
        public static readonly DependencyProperty PlannedProperty = Register<bool>("Planned", false, typeof(SchemeBox));

        /// <summary>The box's mark.</summary>
        public SchemeMark Mark
        {
            get { return (SchemeMark)GetValue(MarkProperty); }
            set { SetValue(MarkProperty, value); }
        }

        /// <summary>Marks the box as planned rather than existing.</summary>
        public bool Planned
        {
            get { return (bool)GetValue(PlannedProperty); }
            set { SetValue(PlannedProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // Unlike most elements, a box takes no role; its look comes from its mark and the
            // planned flag alone.
            SchemeDraw.Box(dc, ink, new Rect(0, 0, ActualWidth, ActualHeight), Mark, Planned);
        }
    }
}
