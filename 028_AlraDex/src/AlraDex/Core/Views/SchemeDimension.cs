namespace AlraDex.Core.Views
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// A chain of dimensions between points, offset off the line they measure.
    /// </summary>
    public sealed class SchemeDimension : SchemeElement
    {
        /// <summary>
        /// Null by default; what an empty or missing point set draws is decided in
        /// SchemeDraw.Dimension.
        /// </summary>
        public static readonly DependencyProperty PointsProperty = Register<PointCollection>("Points", null, typeof(SchemeDimension));
        /// <summary>
        /// The default offset is twelve units off the measured points.
        /// </summary>
        public static readonly DependencyProperty OffsetProperty = Register<double>("Offset", 12.0, typeof(SchemeDimension));
        public static readonly DependencyProperty LabelsProperty = Register<string>("Labels", null, typeof(SchemeDimension));

        /// <summary>The dimension points.</summary>
        public PointCollection Points
        {
            get { return (PointCollection)GetValue(PointsProperty); }
            set { SetValue(PointsProperty, value); }
        }

        /// <summary>How far the dimension line runs off the points.</summary>
        public double Offset
        {
            get { return (double)GetValue(OffsetProperty); }
            set { SetValue(OffsetProperty, value); }
        }

        /// <summary>The segment labels, joined in one string.</summary>
        public string Labels
        {
            get { return (string)GetValue(LabelsProperty); }
            set { SetValue(LabelsProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // The joined label string is split here, once per draw, into one label per segment.
            SchemeDraw.Dimension(dc, ink, Points, Offset, Split(Labels), Role);
        }
    }
}
