namespace AlraDex.Core.Views
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// A linked view, drawn where it has been placed.
    /// </summary>
    public sealed class SchemeLink : SchemeElement
    {
        public static readonly DependencyProperty BrokenProperty = Register<bool>("Broken", false, typeof(SchemeLink));

        /// <summary>
        /// A link defaults to the accent colour of new work, like an arrow.
        /// </summary>
        public SchemeLink()
        {
            Role = SchemeRole.New;
        }

        /// <summary>
        /// Whether the linked view is gone, drawn as a lost link rather than as a view.
        /// </summary>
        public bool Broken
        {
            get { return (bool)GetValue(BrokenProperty); }
            set { SetValue(BrokenProperty, value); }
        }

        /// <summary>Anchored at its top-left point.</summary>
        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // Only the origin is passed, so the link's size is fixed by SchemeDraw.Link, not by
            // the element's size.
            SchemeDraw.Link(dc, ink, new Point(0, 0), Broken, Role);
        }
    }
}
