/*
 * Shows a "nothing to list" view: an EmptyArt vignette inside a Viewbox, stacked above a main text
 * line and a hint line, all centered and capped at 460 wide. Each dependency property's change
 * callback calls Refresh, which copies the current values into the three children and collapses
 * any part that has nothing to show.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// An <see cref="EmptyArt"/> plus a line of text under it — what a view shows when there is
    /// nothing to list.
    /// </summary>
    public sealed class EmptyScene : StackPanel
    {
        /// <summary>
        /// The default None keeps the picture collapsed until a caller chooses one.
        /// </summary>
        public static readonly DependencyProperty PictureProperty = DependencyProperty.Register(
            "Picture", typeof(EmptyPicture), typeof(EmptyScene),
            new PropertyMetadata(EmptyPicture.None, (d, e) => ((EmptyScene)d).Refresh()));

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(EmptyScene),
            new PropertyMetadata(null, (d, e) => ((EmptyScene)d).Refresh()));

        public static readonly DependencyProperty HintProperty = DependencyProperty.Register(
            "Hint", typeof(string), typeof(EmptyScene),
            new PropertyMetadata(null, (d, e) => ((EmptyScene)d).Refresh()));

        /// <summary>
        /// Only the width is set from outside; Refresh derives the height from it.
        /// </summary>
        public static readonly DependencyProperty PictureWidthProperty = DependencyProperty.Register(
            "PictureWidth", typeof(double), typeof(EmptyScene),
            new PropertyMetadata(240.0, (d, e) => ((EmptyScene)d).Refresh()));

        public EmptyPicture Picture
        {
            get { return (EmptyPicture)GetValue(PictureProperty); }
            set { SetValue(PictureProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public string Hint
        {
            get { return (string)GetValue(HintProperty); }
            set { SetValue(HintProperty, value); }
        }

        public double PictureWidth
        {
            get { return (double)GetValue(PictureWidthProperty); }
            set { SetValue(PictureWidthProperty, value); }
        }

        private readonly Viewbox _frame;
        private readonly TextBlock _text;
        private readonly TextBlock _hint;
        /// <summary>
        /// EmptyArt's own default is Mirror, so it is forced to None here to match this control's
        /// default before the first Refresh.
        /// </summary>
        private readonly EmptyArt _art = new EmptyArt { Picture = EmptyPicture.None };

        public EmptyScene()
        {
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
            MaxWidth = 460;

            // DownOnly lets the Viewbox shrink the 240×160 drawing to fit the frame but never
            // scale it above its drawn size.
            _frame = new Viewbox
            {
                Child = _art,
                StretchDirection = StretchDirection.DownOnly,
                Margin = new Thickness(0, 0, 0, 10)
            };
            _text = new TextBlock
            {
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            };
            // A resource reference, unlike a one-time lookup, follows later changes to the
            // MutedBrush resource.
            _text.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            _hint = new TextBlock
            {
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            };
            _hint.SetResourceReference(TextBlock.ForegroundProperty, "HintBrush");

            Children.Add(_frame);
            Children.Add(_text);
            Children.Add(_hint);
            // Change callbacks do not run for default values, so this call applies the initial
            // state.
            Refresh();
        }

        private void Refresh()
        {
            _art.Picture = Picture;
            _frame.Width = PictureWidth;
            // Keeps EmptyArt's 240:160 proportions; for example, PictureWidth 180 gives a height
            // of 180 × 160 / 240 = 120.
            _frame.Height = PictureWidth * 160 / 240;
            _frame.Visibility = Picture == EmptyPicture.None ? Visibility.Collapsed : Visibility.Visible;

            _text.Text = Text;
            // Null or empty text collapses the block so it adds no gap to the stack.
            _text.Visibility = string.IsNullOrEmpty(Text) ? Visibility.Collapsed : Visibility.Visible;
            _hint.Text = Hint;
            _hint.Visibility = string.IsNullOrEmpty(Hint) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
