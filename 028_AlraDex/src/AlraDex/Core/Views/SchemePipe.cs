namespace AlraDex.Core.Views
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// A round pipe as it comes in schemes, drawn centred in the element.
    /// </summary>
    public sealed class SchemePipe : SchemeElement
    {
        /// <summary>
        /// Pipes default to being seen in projection.
        /// </summary>
        public static readonly DependencyProperty SeenProperty = Register("Seen", SchemeSeen.Projection, typeof(SchemePipe));

        public SchemeSeen Seen
        {
            get { return (SchemeSeen)GetValue(SeenProperty); }
            set { SetValue(SeenProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // The body, less a pixel so its stroke is not clipped at the edge.
            double d = System.Math.Min(ActualWidth, ActualHeight);
            // The radius follows the shorter side, so a non-square element still gets a round
            // pipe: a 40 by 30 element gives a radius of 14.
            SchemeDraw.Pipe(dc, ink, new Point(ActualWidth / 2, ActualHeight / 2), d / 2 - 1, Seen);
        }
    }
}
