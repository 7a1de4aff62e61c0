namespace AlraDex.Core.Views
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// A cable tray as it comes in schemes.
    /// </summary>
    public sealed class SchemeTray : SchemeElement
    {
        /// <summary>
        /// Trays default to being seen in projection.
        /// </summary>
        public static readonly DependencyProperty SeenProperty = Register("Seen", SchemeSeen.Projection, typeof(SchemeTray));

        public SchemeSeen Seen
        {
            get { return (SchemeSeen)GetValue(SeenProperty); }
            set { SetValue(SeenProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // Inset by a pixel on every side so the stroke is not clipped at the edges.
            Rect box = new Rect(0, 0, ActualWidth, ActualHeight);
            // A box smaller than two pixels on a side shrinks to zero rather than going negative.
            box.Inflate(-1, -1);
            SchemeDraw.Tray(dc, ink, box, Seen);
        }
    }
}
