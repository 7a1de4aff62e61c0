/*
 * Draws a door across the element's whole laid-out area, passing that rectangle, the hinge side
 * and the view kind to SchemeDraw.Door; the element's Role is not passed on.
 */
namespace AlraDex.Core.Views
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// A door as it comes in schemes, with the hinge on one side.
    /// </summary>
    public sealed class SchemeDoor : SchemeElement
    {
        public static readonly DependencyProperty SeenProperty = Register("Seen", SchemeSeen.Projection, typeof(SchemeDoor));
        public static readonly DependencyProperty HingeLeftProperty = Register<bool>("HingeLeft", true, typeof(SchemeDoor));

        public SchemeSeen Seen
        {
            get { return (SchemeSeen)GetValue(SeenProperty); }
            set { SetValue(SeenProperty, value); }
        }

        public bool HingeLeft
        {
            get { return (bool)GetValue(HingeLeftProperty); }
            set { SetValue(HingeLeftProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // ActualWidth and ActualHeight are sizes after layout, so a door that has not yet been
            // arranged draws into a zero-size rectangle.
            SchemeDraw.Door(dc, ink, new Rect(0, 0, ActualWidth, ActualHeight), HingeLeft, Seen);
        }
    }
}
