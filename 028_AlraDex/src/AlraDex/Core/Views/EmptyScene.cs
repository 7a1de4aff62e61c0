/*
 * A centred vertical panel builds its picture frame and two text blocks once, then keeps them in
 * step with four dependency properties. The constructor and every property-change callback go
 * through the same Refresh, which rewrites all three children at once. Each child is collapsed on
 * its own when its value is absent.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlraDex.Core.Views
{
    /// <summary>An empty state: a small picture, a sentence, an optional hint. Parts that are not given
    /// are collapsed. The picture is an <see cref="EmptyArt"/> scaled to <see cref="PictureWidth"/>.</summary>
    public sealed class EmptyScene : StackPanel
    {
        /// <summary>
        /// The callback casts the sender back to EmptyScene and re-runs the whole Refresh, not just
        /// the part this property affects.
        /// </summary>
        public static readonly DependencyProperty PictureProperty =
            DependencyProperty.Register(nameof(Picture), typeof(EmptyPicture), typeof(EmptyScene),
                new PropertyMetadata(EmptyPicture.None, (d, e) => ((EmptyScene)d).Refresh()));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(nameof(Text), typeof(string), typeof(EmptyScene),
                new PropertyMetadata(null, (d, e) => ((EmptyScene)d).Refresh()));

        public static readonly DependencyProperty HintProperty =
            DependencyProperty.Register(nameof(Hint), typeof(string), typeof(EmptyScene),
                new PropertyMetadata(null, (d, e) => ((EmptyScene)d).Refresh()));

        /// <summary>
        /// The default of 240 matches the divisor in Refresh, so an unset width gives a 240 by 160
        /// frame.
        /// </summary>
        public static readonly DependencyProperty PictureWidthProperty =
            DependencyProperty.Register(nameof(PictureWidth), typeof(double), typeof(EmptyScene),
                new PropertyMetadata(240d, (d, e) => ((EmptyScene)d).Refresh()));

        private readonly Viewbox _frame;
        private readonly EmptyArt _art = new EmptyArt { Picture = EmptyPicture.None };
        private readonly TextBlock _text;
        private readonly TextBlock _hint;

        public EmptyPicture Picture { get => (EmptyPicture)GetValue(PictureProperty); set => SetValue(PictureProperty, value); }
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string Hint { get => (string)GetValue(HintProperty); set => SetValue(HintProperty, value); }
        public double PictureWidth { get => (double)GetValue(PictureWidthProperty); set => SetValue(PictureWidthProperty, value); }

        public EmptyScene()
        {
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
            MaxWidth = 460;

            // DownOnly lets the Viewbox shrink the art when the panel, capped at 460 wide, has
            // less room, but never enlarge it.
            _frame = new Viewbox
            {
                Child = _art,
                StretchDirection = StretchDirection.DownOnly,
                Margin = new Thickness(0, 0, 0, 10)
            };

            _text = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            // A resource reference rather than a fixed brush lets the foreground follow later
            // changes to the MutedBrush resource.
            _text.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");

            _hint = new TextBlock { Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            _hint.SetResourceReference(TextBlock.ForegroundProperty, "HintBrush");

            Children.Add(_frame);
            Children.Add(_text);
            Children.Add(_hint);
            // Change callbacks fire only when a value changes, not for defaults, so this first
            // call is what collapses the unused children and sizes the frame.
            Refresh();
        }

        private void Refresh()
        {
            _art.Picture = Picture;
            _frame.Width = PictureWidth;
            // The height keeps a 3:2 ratio: a PictureWidth of 300 gives 300 * 160 / 240 = 200.
            _frame.Height = PictureWidth * 160d / 240d;
            _frame.Visibility = Picture == EmptyPicture.None ? Visibility.Collapsed : Visibility.Visible;

            _text.Text = Text;
            // An empty string counts as absent, just like null.
            _text.Visibility = string.IsNullOrEmpty(Text) ? Visibility.Collapsed : Visibility.Visible;
            _hint.Text = Hint;
            _hint.Visibility = string.IsNullOrEmpty(Hint) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
