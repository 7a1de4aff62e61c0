namespace AlraDex.Core.Views
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// A boxed piece of text on a plan: revision flags, clash numbers, a checked
    /// room number.
    /// </summary>
    public sealed class SchemeTag : SchemeElement
    {
        /// <summary>
        /// Null by default, so a fresh tag draws nothing until its text is set.
        /// </summary>
        public static readonly DependencyProperty TextProperty = Register<string>("Text", null, typeof(SchemeTag));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>Drawn from the element's origin; nothing is drawn without text.</summary>
        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            if (string.IsNullOrEmpty(Text))
                return;

            // Drawn at the element's own origin, so the tag sits wherever its layout puts it.
            SchemeDraw.Tag(dc, ink, new Point(0, 0), Text, Role);
        }
    }
}
