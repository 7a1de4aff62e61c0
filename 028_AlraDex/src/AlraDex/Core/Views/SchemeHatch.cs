namespace AlraDex.Core.Views
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// A hatched area across the scheme.
    /// </summary>
    public sealed class SchemeHatch : SchemeElement
    {
        /// <summary>
        /// Five units between strokes by default.
        /// </summary>
        public static readonly DependencyProperty StepProperty = Register<double>("Step", 5.0, typeof(SchemeHatch));

        /// <summary>The spacing of the hatch strokes.</summary>
        public double Step
        {
            get { return (double)GetValue(StepProperty); }
            set { SetValue(StepProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // The hatch covers the element's laid-out bounds at the given step.
            SchemeDraw.Hatch(dc, ink, new Rect(0, 0, ActualWidth, ActualHeight), Role, Step);
        }
    }
}
