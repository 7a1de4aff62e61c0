/*
 * Lays out the mascot canvas with an optional text and hint stacked beneath it. MascotScene
 * re-owns every MascotArt property and copies each change onto its own Art, so styles and bindings
 * can target the scene. Size picks the art's width, and measuring shrinks the picture to the space
 * left after the labels, or hides it when too small. Scheme is a static helper for click zones.
 * Its attached Toggle or Set value hooks a left-click handler that flips a bool or assigns a
 * parsed value, by reflection, on the zone's DataContext or its window.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlraDex.Core.Views
{
    // The mascot picture with an optional text and hint below it.
    public sealed class MascotScene : StackPanel
    {
        // Forwarding properties: the scene mirrors each value onto its Art,
        // so bindings and triggers work at the MascotScene level.
        private static PropertyMetadata Forward(object fallback)
        {
            // AddOwner shares the same DependencyProperty with MascotArt, so e.Property can be set
            // directly on Art. Only changes are forwarded, so each fallback here matches Art's own
            // default.
            return new PropertyMetadata(fallback, (d, e) =>
                ((MascotScene)d).Art.SetValue(e.Property, e.NewValue));
        }

        public static readonly DependencyProperty PoseProperty =
            MascotArt.PoseProperty.AddOwner(typeof(MascotScene), Forward(MascotPose.Sit));
        public static readonly DependencyProperty PropProperty =
            MascotArt.PropProperty.AddOwner(typeof(MascotScene), Forward(MascotProp.None));
        public static readonly DependencyProperty PropMarkProperty =
            MascotArt.PropMarkProperty.AddOwner(typeof(MascotScene), Forward(SchemeMark.New));
        public static readonly DependencyProperty PropCountProperty =
            MascotArt.PropCountProperty.AddOwner(typeof(MascotScene), Forward(1));
        public static readonly DependencyProperty PropTextProperty =
            MascotArt.PropTextProperty.AddOwner(typeof(MascotScene), Forward(null));
        public static readonly DependencyProperty HoldProperty =
            MascotArt.HoldProperty.AddOwner(typeof(MascotScene), Forward(MascotHold.Auto));
        public static readonly DependencyProperty BackdropProperty =
            MascotArt.BackdropProperty.AddOwner(typeof(MascotScene), Forward(MascotProp.None));
        public static readonly DependencyProperty BackdropMarkProperty =
            MascotArt.BackdropMarkProperty.AddOwner(typeof(MascotScene), Forward(SchemeMark.Body));
        public static readonly DependencyProperty BackdropCountProperty =
            MascotArt.BackdropCountProperty.AddOwner(typeof(MascotScene), Forward(1));
        public static readonly DependencyProperty BackdropTextProperty =
            MascotArt.BackdropTextProperty.AddOwner(typeof(MascotScene), Forward(null));
        public static readonly DependencyProperty FaceLeftProperty =
            MascotArt.FaceLeftProperty.AddOwner(typeof(MascotScene), Forward(false));
        public static readonly DependencyProperty SceneProperty =
            MascotArt.SceneProperty.AddOwner(typeof(MascotScene), Forward(null));

        /// <summary>
        /// Size, Text and Hint only affect layout and labels, so each change re-runs Refresh.
        /// </summary>
        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register("Size", typeof(MascotSize), typeof(MascotScene),
                new PropertyMetadata(MascotSize.Large, (d, e) => ((MascotScene)d).Refresh()));
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(MascotScene),
                new PropertyMetadata(null, (d, e) => ((MascotScene)d).Refresh()));
        public static readonly DependencyProperty HintProperty =
            DependencyProperty.Register("Hint", typeof(string), typeof(MascotScene),
                new PropertyMetadata(null, (d, e) => ((MascotScene)d).Refresh()));

        public MascotPose Pose { get => (MascotPose)GetValue(PoseProperty); set => SetValue(PoseProperty, value); }
        public MascotProp Prop { get => (MascotProp)GetValue(PropProperty); set => SetValue(PropProperty, value); }
        public SchemeMark PropMark { get => (SchemeMark)GetValue(PropMarkProperty); set => SetValue(PropMarkProperty, value); }
        public int PropCount { get => (int)GetValue(PropCountProperty); set => SetValue(PropCountProperty, value); }
        public string PropText { get => (string)GetValue(PropTextProperty); set => SetValue(PropTextProperty, value); }
        public MascotHold Hold { get => (MascotHold)GetValue(HoldProperty); set => SetValue(HoldProperty, value); }
        public MascotProp Backdrop { get => (MascotProp)GetValue(BackdropProperty); set => SetValue(BackdropProperty, value); }
        public SchemeMark BackdropMark { get => (SchemeMark)GetValue(BackdropMarkProperty); set => SetValue(BackdropMarkProperty, value); }
        public int BackdropCount { get => (int)GetValue(BackdropCountProperty); set => SetValue(BackdropCountProperty, value); }
        public string BackdropText { get => (string)GetValue(BackdropTextProperty); set => SetValue(BackdropTextProperty, value); }
        public bool FaceLeft { get => (bool)GetValue(FaceLeftProperty); set => SetValue(FaceLeftProperty, value); }
        public string Scene { get => (string)GetValue(SceneProperty); set => SetValue(SceneProperty, value); }
        public MascotSize Size { get => (MascotSize)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string Hint { get => (string)GetValue(HintProperty); set => SetValue(HintProperty, value); }

        /// <summary>
        /// Created by the initializer before the constructor body runs, so the Viewbox can take it
        /// as its child.
        /// </summary>
        public MascotArt Art { get; } = new MascotArt();

        private readonly Viewbox _frame;
        private readonly TextBlock _text;
        private readonly TextBlock _hint;

        public MascotScene()
        {
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
            MaxWidth = 460;

            // The mascot in a Viewbox, so it can shrink below its preferred size.
            _frame = new Viewbox { Child = Art, StretchDirection = StretchDirection.DownOnly };
            _text = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center };
            // A resource reference rather than a fixed brush, so the colour follows later changes
            // to the resource.
            _text.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            _hint = new TextBlock { Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center };
            _hint.SetResourceReference(TextBlock.ForegroundProperty, "HintBrush");
            Children.Add(_frame);
            Children.Add(_text);
            Children.Add(_hint);
            // Property-changed callbacks do not fire for defaults, so the initial state is applied
            // here.
            Refresh();
        }

        /// <summary>
        /// Any value other than Medium or Small, including Large, gives the full 240.
        /// </summary>
        public static double WidthOf(MascotSize size)
        {
            switch (size)
            {
                case MascotSize.Medium: return 180;
                case MascotSize.Small: return 120;
                default: return 240;
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            double art = WidthOf(Size);
            double artHeight = art * 160 / 240;   // the 3:2 picture
            // Labels are measured with unbounded height so they report their full wrapped height
            // before the picture gets its share.
            Size loose = new Size(constraint.Width, double.PositiveInfinity);
            _text.Measure(loose);
            _hint.Measure(loose);
            double labels = _text.DesiredSize.Height + _hint.DesiredSize.Height;

            // Shrink the picture to the available width and to the height
            // left after the labels; below 56 px it is hidden.
            double share = Math.Min(1, constraint.Width / art);
            // An infinite height, as in a scrolling or auto-sized parent, leaves only the width
            // limit.
            if (!double.IsInfinity(constraint.Height))
            {
                share = Math.Min(share,
                    (constraint.Height - labels - _frame.Margin.Bottom) / artHeight);
            }
            bool readable = share * artHeight >= 56;
            Visibility shown = readable ? Visibility.Visible : Visibility.Collapsed;
            // Visibility is assigned only when it differs, so a measure pass does not re-set an
            // unchanged value.
            if (_frame.Visibility != shown)
            {
                _frame.Visibility = shown;
            }
            // The margin below the picture is added to the frame's requested height, because the
            // frame's desired size includes its margin.
            _frame.Measure(readable
                ? new Size(art * share, artHeight * share + _frame.Margin.Bottom)
                : new Size(0, 0));

            Size total = new Size(0, 0);
            // Stack-style total: widest child and summed heights, skipping collapsed children so a
            // hidden picture or empty label adds nothing.
            foreach (UIElement child in Children)
            {
                if (child.Visibility == Visibility.Collapsed)
                {
                    continue;
                }
                total.Width = Math.Max(total.Width, child.DesiredSize.Width);
                total.Height += child.DesiredSize.Height;
            }
            return total;
        }

        private void Refresh()
        {
            double size = WidthOf(Size);

            _frame.MaxWidth = size;
            _frame.MaxHeight = size * 160 / 240;
            // The 10 px gap under the picture appears only when there is a text or a hint to
            // separate it from.
            _frame.Margin = new Thickness(0, 0, 0,
                string.IsNullOrEmpty(Text) && string.IsNullOrEmpty(Hint) ? 0 : 10);
            _text.Text = Text;
            _text.Visibility = string.IsNullOrEmpty(Text) ? Visibility.Collapsed : Visibility.Visible;
            _hint.Text = Hint;
            _hint.Visibility = string.IsNullOrEmpty(Hint) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    // Scheme canvas size, and click zones that toggle or set a property of
    // the clicked element's data context (or its window) by name.
    public static class Scheme
    {
        /// <summary>
        /// The canvas size in scheme units, the same 240x160 MascotArt measures and draws in.
        /// </summary>
        public const double Width = 240;
        public const double Height = 160;

        public static readonly DependencyProperty ToggleProperty =
            DependencyProperty.RegisterAttached("Toggle", typeof(string), typeof(Scheme),
                new PropertyMetadata(null, OnActionChanged));
        public static readonly DependencyProperty SetProperty =
            DependencyProperty.RegisterAttached("Set", typeof(string), typeof(Scheme),
                new PropertyMetadata(null, OnActionChanged));

        /// <summary>
        /// Only a writable property of exact type bool qualifies; a nullable bool, a missing name
        /// or a null target returns false without changing anything.
        /// </summary>
        public static bool Toggle(object target, string name)
        {
            PropertyInfo property = Find(target, name);
            if (property == null || property.PropertyType != typeof(bool) || !property.CanWrite)
            {
                return false;
            }
            property.SetValue(target, !(bool)property.GetValue(target, null), null);
            return true;
        }

        public static bool Set(object target, string name, string value)
        {
            PropertyInfo property = Find(target, name);
            if (property == null || !property.CanWrite)
            {
                return false;
            }
            // A nullable property converts to its underlying type, e.g. int? parses as int.
            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            object converted;
            try
            {
                if (type == typeof(string))
                {
                    // Strings are assigned as given, untrimmed, so surrounding spaces are kept.
                    converted = value;
                }
                else if (type.IsEnum)
                {
                    // Enum names match case-insensitively after trimming, e.g. " dark" matches
                    // Dark.
                    converted = Enum.Parse(type, value.Trim(), true);
                }
                else
                {
                    // Invariant culture makes "1.5" parse the same whatever the user's regional
                    // settings.
                    converted = Convert.ChangeType(value.Trim(), type, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException
                || ex is InvalidCastException || ex is OverflowException)
            {
                // A value that cannot be converted returns false instead of throwing; the property
                // is left unchanged.
                return false;
            }
            property.SetValue(target, converted, null);
            return true;
        }

        // "Name=value" sets, a bare name toggles.
        public static bool Apply(object target, string action)
        {
            if (string.IsNullOrWhiteSpace(action))
            {
                return false;
            }
            // Splits at the first '=', so "Mode = Dark" gives name "Mode" and value " Dark", and
            // "a=b=c" gives value "b=c".
            int equals = action.IndexOf('=');
            if (equals >= 0)
            {
                return Set(target, action.Substring(0, equals).Trim(), action.Substring(equals + 1));
            }
            return Toggle(target, action.Trim());
        }

        private static PropertyInfo Find(object target, string name)
        {
            if (target != null && !string.IsNullOrWhiteSpace(name))
            {
                // Name lookup runs on the runtime type, so properties of derived types are found.
                return target.GetType().GetProperty(name.Trim());
            }
            return null;
        }

        public static string GetToggle(DependencyObject d) => (string)d.GetValue(ToggleProperty);
        public static void SetToggle(DependencyObject d, string value) => d.SetValue(ToggleProperty, value);
        public static string GetSet(DependencyObject d) => (string)d.GetValue(SetProperty);
        public static void SetSet(DependencyObject d, string value) => d.SetValue(SetProperty, value);

        private static void OnActionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is UIElement element))
            {
                return;
            }
            // Removing first and re-adding only when a value is set keeps at most one handler
            // attached. When both values become null the element stops responding to clicks.
            element.MouseLeftButtonDown -= OnZoneDown;
            if (GetToggle(d) != null || GetSet(d) != null)
            {
                element.MouseLeftButtonDown += OnZoneDown;
            }
        }

        private static void OnZoneDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement zone) || !zone.IsEnabled)
            {
                return;
            }
            // DataContext is inherited, so a zone usually acts on the nearest data context. Only
            // without one does it act on the hosting window.
            object target = zone.DataContext ?? Window.GetWindow(zone);
            bool handled = false;
            string toggle = GetToggle(zone);
            if (toggle != null)
            {
                handled |= Toggle(target, toggle);
            }
            string set = GetSet(zone);
            if (set != null)
            {
                // Only a "Name=value" form acts here; a Set value without '=' goes through as
                // null, which Apply rejects.
                handled |= Apply(target, set.IndexOf('=') < 0 ? null : set);
            }
            // The click is marked handled only when a property actually changed, so failed actions
            // let the event keep bubbling.
            if (handled)
            {
                e.Handled = true;
            }
        }
    }
}
