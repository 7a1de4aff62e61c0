/*
 * Draws an arrow from (X1, Y1) to (X2, Y2) in the element's own coordinates. It hands both points
 * and the element's role to SchemeDraw.Arrow, along with the ink it is given.
 */
namespace AlraDex.Core.Views
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// A line with a head: the editor points at something here.
    /// </summary>
    public sealed class SchemeArrow : SchemeElement
    {
        /// <summary>
        /// All four ends default to 0.0, so an arrow whose coordinates are never set has both ends
        /// at the origin.
        /// </summary>
        public static readonly DependencyProperty X1Property = Register<double>("X1", 0.0, typeof(SchemeArrow));
        public static readonly DependencyProperty Y1Property = Register<double>("Y1", 0.0, typeof(SchemeArrow));
        public static readonly DependencyProperty X2Property = Register<double>("X2", 0.0, typeof(SchemeArrow));
        public static readonly DependencyProperty Y2Property = Register<double>("Y2", 0.0, typeof(SchemeArrow));

        public SchemeArrow()
        {
            // Role New resolves through SchemeInk.Of to the AccentBrush key, so the arrow draws in
            // the accent colour unless a role is set later.
            Role = SchemeRole.New;
        }

        public double X1
        {
            get { return (double)GetValue(X1Property); }
            set { SetValue(X1Property, value); }
        }

        public double Y1
        {
            get { return (double)GetValue(Y1Property); }
            set { SetValue(Y1Property, value); }
        }

        public double X2
        {
            get { return (double)GetValue(X2Property); }
            set { SetValue(X2Property, value); }
        }

        public double Y2
        {
            get { return (double)GetValue(Y2Property); }
            set { SetValue(Y2Property, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Arrow(dc, ink, new Point(X1, Y1), new Point(X2, Y2), Role);
        }
    }
}
