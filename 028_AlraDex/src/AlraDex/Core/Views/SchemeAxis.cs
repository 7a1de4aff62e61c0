/*
 * Draws a reference line from (X1, Y1) to (X2, Y2) with an optional text mark. It passes the
 * points, Mark, Bubble placement and role to SchemeDraw.Axis on each draw. All six properties are
 * dependency properties read only inside Draw, so a draw uses their values at that moment.
 */
namespace AlraDex.Core.Views
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// A named reference line with its mark: a grid axis or any other centre
    /// line. Muted unless it says otherwise.
    /// </summary>
    public sealed class SchemeAxis : SchemeElement
    {
        public static readonly DependencyProperty X1Property = Register<double>("X1", 0.0, typeof(SchemeAxis));
        public static readonly DependencyProperty Y1Property = Register<double>("Y1", 0.0, typeof(SchemeAxis));
        public static readonly DependencyProperty X2Property = Register<double>("X2", 0.0, typeof(SchemeAxis));
        public static readonly DependencyProperty Y2Property = Register<double>("Y2", 0.0, typeof(SchemeAxis));
        /// <summary>
        /// Mark defaults to null and is passed on unchanged; nothing here checks it for null or
        /// empty text.
        /// </summary>
        public static readonly DependencyProperty MarkProperty = Register<string>("Mark", null, typeof(SchemeAxis));
        /// <summary>
        /// The mark's place on the line defaults to SchemeBubble.End.
        /// </summary>
        public static readonly DependencyProperty BubbleProperty = Register<SchemeBubble>("Bubble", SchemeBubble.End, typeof(SchemeAxis));

        public SchemeAxis()
        {
            // Role Muted maps through SchemeInk.Of to the MutedBrush key, which is the same key as
            // the ink's Edge colour, so an axis draws in the outline colour by default.
            Role = SchemeRole.Muted;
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

        /// <summary>The mark read in the bubble.</summary>
        public string Mark
        {
            get { return (string)GetValue(MarkProperty); }
            set { SetValue(MarkProperty, value); }
        }

        /// <summary>Where the mark sits on the line.</summary>
        public SchemeBubble Bubble
        {
            get { return (SchemeBubble)GetValue(BubbleProperty); }
            set { SetValue(BubbleProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Axis(dc, ink, new Point(X1, Y1), new Point(X2, Y2), Mark, Bubble, Role);
        }
    }
}
