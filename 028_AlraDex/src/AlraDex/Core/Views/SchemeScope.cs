/*
 * Draws an area over the element's full laid-out rectangle, passing it with the Reach kind to
 * SchemeDraw.Reach. Reach defaults to SchemeReach.View, and the element's Role is not passed on.
 */
namespace AlraDex.Core.Views
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// An area describing what can be seen there, and how far.
    /// </summary>
    public sealed class SchemeScope : SchemeElement
    {
        public static readonly DependencyProperty ReachProperty = Register("Reach", SchemeReach.View, typeof(SchemeScope));

        public SchemeReach Reach
        {
            get { return (SchemeReach)GetValue(ReachProperty); }
            set { SetValue(ReachProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Reach(dc, ink, new Rect(0, 0, ActualWidth, ActualHeight), Reach);
        }
    }
}
