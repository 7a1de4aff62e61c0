namespace AlraDex.Core.Views
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// The sheet drawn as its own element.
    /// </summary>
    public sealed class SchemeSheet : SchemeElement
    {
        /// <summary>
        /// The stamp is drawn unless turned off.
        /// </summary>
        public static readonly DependencyProperty StampProperty = Register<bool>("Stamp", true, typeof(SchemeSheet));

        /// <summary>Whether to draw the sheet's stamp.</summary>
        public bool Stamp
        {
            get { return (bool)GetValue(StampProperty); }
            set { SetValue(StampProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // The sheet fills the element's laid-out size; before layout that size is zero.
            SchemeDraw.Sheet(dc, ink, new Rect(0, 0, ActualWidth, ActualHeight), Role, Stamp);
        }
    }
}
