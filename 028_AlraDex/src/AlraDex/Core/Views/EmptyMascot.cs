using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// Draws an empty-state scene for a glyph, inside the stack that holds it.
    /// The scene is fitted to the height the stack leaves it and scales as a
    /// whole. When even the smallest scene does not fit, the plain glyph is
    /// shown instead, or nothing at all.
    /// </summary>
    public sealed class EmptyMascot : Panel
    {
        public const string TemplateKey = "TelretiaEmptyArt";
        public const string GlyphVisibilityKey = "TelretiaEmptyGlyphVisibility";
        public const double ArtWidth = 180;
        public const double ArtHeight = 120;
        /// <summary>
        /// Below this height the scene gives way to the glyph.
        /// </summary>
        public const double MinArtHeight = 56;

        readonly Viewbox _frame;
        readonly TextBlock _glyph;
        TextBlock _source;
        bool _hasScene;

        public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
            "Glyph", typeof(string), typeof(EmptyMascot),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure,
                (d, e) => ((EmptyMascot)d).Refresh()));

        /// <summary>
        /// Null in these settings means the scene's own value is kept. All of them inherit, so an
        /// ancestor can set them for every mascot below it.
        /// </summary>
        public static readonly DependencyProperty PoseProperty = DependencyProperty.RegisterAttached(
            "Pose", typeof(MascotPose?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty PropProperty = DependencyProperty.RegisterAttached(
            "Prop", typeof(MascotProp?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty ShowProperty = DependencyProperty.RegisterAttached(
            "Show", typeof(bool), typeof(EmptyMascot),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty PropMarkProperty = DependencyProperty.RegisterAttached(
            "PropMark", typeof(SchemeMark?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty PropCountProperty = DependencyProperty.RegisterAttached(
            "PropCount", typeof(int?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty PropTextProperty = DependencyProperty.RegisterAttached(
            "PropText", typeof(string), typeof(EmptyMascot),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty HoldProperty = DependencyProperty.RegisterAttached(
            "Hold", typeof(MascotHold?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty BackdropProperty = DependencyProperty.RegisterAttached(
            "Backdrop", typeof(MascotProp?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty BackdropMarkProperty = DependencyProperty.RegisterAttached(
            "BackdropMark", typeof(SchemeMark?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty BackdropCountProperty = DependencyProperty.RegisterAttached(
            "BackdropCount", typeof(int?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty FaceLeftProperty = DependencyProperty.RegisterAttached(
            "FaceLeft", typeof(bool?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, Changed));

        /// <summary>
        /// The picture key the scene draws, overriding the one its glyph
        /// would pick.
        /// </summary>
        public static readonly DependencyProperty SceneProperty = DependencyProperty.RegisterAttached(
            "Scene", typeof(string), typeof(EmptyMascot),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, Changed));

        private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is EmptyMascot m) { m.Refresh(); return; }
            // The settings are inherited, so a value set on an ancestor also reaches an adopted
            // text. The text's Adopted mark names the mascot that has to redraw.
            if (d.GetValue(AdoptedProperty) is EmptyMascot owner) owner.Refresh();
        }

        public static MascotPose? GetPose(DependencyObject d) => (MascotPose?)d.GetValue(PoseProperty);
        public static void SetPose(DependencyObject d, MascotPose? value) => d.SetValue(PoseProperty, value);
        public static MascotProp? GetProp(DependencyObject d) => (MascotProp?)d.GetValue(PropProperty);
        public static void SetProp(DependencyObject d, MascotProp? value) => d.SetValue(PropProperty, value);
        public static bool GetShow(DependencyObject d) => (bool)d.GetValue(ShowProperty);
        public static void SetShow(DependencyObject d, bool value) => d.SetValue(ShowProperty, value);
        public static SchemeMark? GetPropMark(DependencyObject d) => (SchemeMark?)d.GetValue(PropMarkProperty);
        public static void SetPropMark(DependencyObject d, SchemeMark? value) => d.SetValue(PropMarkProperty, value);
        public static int? GetPropCount(DependencyObject d) => (int?)d.GetValue(PropCountProperty);
        public static void SetPropCount(DependencyObject d, int? value) => d.SetValue(PropCountProperty, value);
        public static string GetPropText(DependencyObject d) => (string)d.GetValue(PropTextProperty);
        public static void SetPropText(DependencyObject d, string value) => d.SetValue(PropTextProperty, value);
        public static MascotHold? GetHold(DependencyObject d) => (MascotHold?)d.GetValue(HoldProperty);
        public static void SetHold(DependencyObject d, MascotHold? value) => d.SetValue(HoldProperty, value);
        public static MascotProp? GetBackdrop(DependencyObject d) => (MascotProp?)d.GetValue(BackdropProperty);
        public static void SetBackdrop(DependencyObject d, MascotProp? value) => d.SetValue(BackdropProperty, value);
        public static SchemeMark? GetBackdropMark(DependencyObject d) => (SchemeMark?)d.GetValue(BackdropMarkProperty);
        public static void SetBackdropMark(DependencyObject d, SchemeMark? value) => d.SetValue(BackdropMarkProperty, value);
        public static int? GetBackdropCount(DependencyObject d) => (int?)d.GetValue(BackdropCountProperty);
        public static void SetBackdropCount(DependencyObject d, int? value) => d.SetValue(BackdropCountProperty, value);
        public static string GetScene(DependencyObject d) => (string)d.GetValue(SceneProperty);
        public static void SetScene(DependencyObject d, string value) => d.SetValue(SceneProperty, value);
        public static bool? GetFaceLeft(DependencyObject d) => (bool?)d.GetValue(FaceLeftProperty);
        public static void SetFaceLeft(DependencyObject d, bool? value) => d.SetValue(FaceLeftProperty, value);

        public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }

        /// <summary>
        /// Whether the scene, the glyph or nothing was shown on the last
        /// measure.
        /// </summary>
        public EmptyLook Look { get; private set; }

        /// <summary>
        /// The scene drawn while <see cref="Look"/> is the scene.
        /// </summary>
        public MascotArt Art { get; } = new MascotArt();

        /// <summary>
        /// The height the enclosing stacks left it when last checked, or
        /// infinite where nothing has given it a limit yet.
        /// </summary>
        double _budget = double.PositiveInfinity;

        public EmptyMascot()
        {
            HorizontalAlignment = HorizontalAlignment.Center;
            _frame = new Viewbox { Child = Art, Stretch = Stretch.Uniform };
            _glyph = new TextBlock
            {
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 34,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // A resource reference follows later changes to the brush.
            _glyph.SetResourceReference(TextBlock.ForegroundProperty, "LineStrongBrush");
            Children.Add(_frame);
            Children.Add(_glyph);
            // A stack measures its children without a height limit, so the
            // room left is read after each layout pass while loaded.
            Loaded += (s, e) => LayoutUpdated += OnLayoutUpdated;
            Unloaded += (s, e) => LayoutUpdated -= OnLayoutUpdated;
            Refresh();
        }

        /// <summary>
        /// The scene a glyph stands for, or null for the warning glyphs,
        /// which keep their plain icon.
        /// </summary>
        public static MascotArt SceneOf(string glyph)
        {
            // Only the first character counts. A null or empty glyph reads as 0, which is no
            // warning, so it gets the default sitting scene.
            int icon = string.IsNullOrEmpty(glyph) ? 0 : glyph[0];
            if (Warnings.Contains(icon)) return null;
            var art = new MascotArt();
            switch (icon)
            {
                case 0xE7C3:
                    Set(art, MascotPose.Sniff, MascotProp.Sheet, SchemeMark.Ghost);
                    break;
                case 0xE721:
                    Set(art, MascotPose.Sniff, MascotProp.Paws, SchemeMark.New);
                    break;
                case 0xE73E:
                    Set(art, MascotPose.Lie, MascotProp.None, SchemeMark.New);
                    break;
                case 0xE80F:
                    Set(art, MascotPose.Sit, MascotProp.Building, SchemeMark.Body);
                    break;
                case 0xE8A5:
                    Set(art, MascotPose.Walk, MascotProp.Sheet, SchemeMark.New);
                    break;
                case 0xE72E:
                    Set(art, MascotPose.Paw, MascotProp.Crate, SchemeMark.Body);
                    break;
                case 0xE71B:
                    Set(art, MascotPose.LookUp, MascotProp.Box, SchemeMark.Selected);
                    break;
                case 0xE8B7:
                    Set(art, MascotPose.Dig, MascotProp.Box, SchemeMark.New);
                    break;
                case 0xE80A:
                    Set(art, MascotPose.Pull, MascotProp.Table, SchemeMark.New);
                    break;
                case 0xE896:
                    Set(art, MascotPose.Sit, MascotProp.Table, SchemeMark.Ghost);
                    break;
                default:
                    Set(art, MascotPose.Sit, MascotProp.None);
                    break;
            }
            return art;
        }

        /// <summary>
        /// The picture key for a glyph: the search picture for the search
        /// glyph, otherwise the one for its scene's pose, or null where the
        /// glyph has no scene.
        /// </summary>
        public static string PictureOf(string glyph)
        {
            int icon = string.IsNullOrEmpty(glyph) ? 0 : glyph[0];
            // The search glyph gets its own picture, whatever pose its scene uses.
            if (icon == 0xE721) return "search";
            MascotArt art = SceneOf(glyph);
            return art == null ? null : MascotPictures.PoseKey(art.Pose);
        }

        static void Set(MascotArt art, MascotPose pose, MascotProp prop,
            SchemeMark mark = SchemeMark.New)
        {
            art.Pose = pose;
            art.Prop = prop;
            art.PropMark = mark;
        }

        void Refresh()
        {
            // Settings are read from the adopted text when there is one,
            // otherwise from this panel itself.
            DependencyObject host = _source ?? (DependencyObject)this;
            // With Show false there is no scene, but the glyph can still be shown.
            MascotArt scene = GetShow(host) ? SceneOf(Glyph) : null;
            _glyph.Text = Glyph;
            _hasScene = scene != null;
            if (scene != null)
            {
                Art.Pose = GetPose(host) ?? scene.Pose;
                Art.Prop = GetProp(host) ?? scene.Prop;
                // A prop set by hand without a mark gets New rather than the scene's own mark,
                // since that mark belongs to the scene's prop. Example: the 0xE80F scene is
                // Building with Body; setting Prop to Table gives Table with New.
                Art.PropMark = GetPropMark(host) ?? (GetProp(host) != null ? SchemeMark.New : scene.PropMark);
                Art.PropCount = GetPropCount(host) ?? scene.PropCount;
                Art.PropText = GetPropText(host) ?? scene.PropText;
                Art.Hold = GetHold(host) ?? scene.Hold;
                Art.Backdrop = GetBackdrop(host) ?? scene.Backdrop;
                Art.BackdropMark = GetBackdropMark(host) ?? scene.BackdropMark;
                Art.BackdropCount = GetBackdropCount(host) ?? scene.BackdropCount;
                Art.FaceLeft = GetFaceLeft(host) ?? scene.FaceLeft;
                // An explicit Scene key wins. A hand-set pose clears the key so the picture cannot
                // contradict the pose. Otherwise the glyph picks the picture.
                Art.Scene = GetScene(host) ?? (GetPose(host) != null ? null : PictureOf(Glyph));
            }
            // The look is only decided in MeasureOverride, so every change has to re-measure.
            InvalidateMeasure(); // the scene cannot draw until it is sized
        }

        protected override Size MeasureOverride(Size available)
        {
            // Under a real limit the art is fitted to it; without one it is
            // fitted to the budget read after the last layout pass.
            _measuredInStack = double.IsInfinity(available.Height);
            double budget = _measuredInStack ? _budget : available.Height;
            // Without a width limit the scene gets its full width.
            double width = double.IsInfinity(available.Width) ? ArtWidth : available.Width;
            // The whole scene scales together, never above its full size.
            double fit = Math.Min(1, Math.Min(width / ArtWidth, budget / ArtHeight));
            // An infinite budget always fits the glyph, and an empty glyph always gives None.
            EmptyLook look = _hasScene && ArtHeight * fit >= MinArtHeight ? EmptyLook.Scene
                : GlyphHeight <= budget && !string.IsNullOrEmpty(Glyph) ? EmptyLook.Glyph
                : EmptyLook.None;
            Show(look);
            // The glyph is always measured, so switching between the scene
            // and the glyph never leaves it with a stale size.
            _glyph.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            switch (look)
            {
                case EmptyLook.Scene:
                    var size = new Size(ArtWidth * fit, ArtHeight * fit);
                    _frame.Measure(size);
                    return size;
                case EmptyLook.Glyph:
                    return _glyph.DesiredSize;
                default:
                    return new Size(0, 0);
            }
        }

        protected override Size ArrangeOverride(Size final)
        {
            foreach (UIElement child in Children)
            {
                if (child.Visibility == Visibility.Visible)
                {
                    // The frame is arranged at the size this panel asked for. Every child is
                    // capped at the final size and centred in it.
                    Size size = ReferenceEquals(child, _frame) ? DesiredSize : child.DesiredSize;
                    double w = Math.Min(size.Width, final.Width);
                    double h = Math.Min(size.Height, final.Height);
                    child.Arrange(new Rect((final.Width - w) / 2, (final.Height - h) / 2, w, h));
                }
            }
            return final;
        }

        /// <summary>
        /// Example: a 34 font at a line spacing of 1.5 needs 51.
        /// </summary>
        double GlyphHeight => _glyph.FontSize * _glyph.FontFamily.LineSpacing;

        void Show(EmptyLook look)
        {
            Look = look;
            Visibility scene = look == EmptyLook.Scene ? Visibility.Visible : Visibility.Collapsed;
            Visibility glyph = look == EmptyLook.Glyph ? Visibility.Visible : Visibility.Collapsed;
            // Visibility is only written when it changes, since every write invalidates layout.
            if (_frame.Visibility != scene) _frame.Visibility = scene;
            if (_glyph.Visibility != glyph) _glyph.Visibility = glyph;
        }

        /// <summary>
        /// The height this panel may take, judged from the vertical stacks
        /// above it: its current height plus what they left free, or minus
        /// what they lacked. Infinity when nothing above it is such a stack
        /// with a real limit, or when a ScrollViewer or window comes first.
        /// </summary>
        double Budget()
        {
            // Starting both at zero means only negative values count as a shortfall and only
            // positive ones as spare room.
            double deficit = 0, stretch = 0;
            bool stacked = false;
            DependencyObject at = this;
            while ((at = VisualTreeHelper.GetParent(at)) != null)
            {
                // A scroller lets its content take any height, so no limit applies from there up.
                if (at is ScrollViewer || at is ScrollContentPresenter || at is Window)
                    return double.PositiveInfinity;
                var stack = at as StackPanel;
                // Any panel other than a vertical stack ends the search.
                if (at is Panel && (stack == null || stack.Orientation != Orientation.Vertical))
                    break;
                if (at is FrameworkElement element && element.Visibility == Visibility.Visible)
                {
                    Rect slot = LayoutInformation.GetLayoutSlot(element);
                    // A slot of zero or infinite height says nothing about room, so that element
                    // adds nothing.
                    if (slot.Height > 0 && !double.IsInfinity(slot.Height))
                    {
                        // A stack's own slot includes its margins, which are taken off before its
                        // children's needs.
                        double freed = stack != null
                            ? slot.Height - stack.Margin.Top - stack.Margin.Bottom - Need(stack)
                            : slot.Height - element.DesiredSize.Height;
                        stacked = true;
                        deficit = Math.Min(deficit, freed);
                        stretch = Math.Max(stretch, freed);
                    }
                }
            }
            if (!stacked) return double.PositiveInfinity;
            // Shrink by the worst shortfall if there is one, else grow by the
            // most room left free.
            return Math.Max(0, RenderSize.Height + (deficit < -0.5 ? deficit : stretch));
        }

        /// <summary>
        /// The height a stack's children that take up space asked for.
        /// </summary>
        static double Need(StackPanel stack)
        {
            double need = 0;
            // Hidden children still take up space, so only collapsed ones are left out.
            foreach (UIElement child in stack.Children)
                if (child.Visibility != Visibility.Collapsed)
                    need += child.DesiredSize.Height;
            return need;
        }

        bool _measuredInStack;

        /// <summary>
        /// Takes over the adopted text's glyph, and re-measures when the
        /// budget has changed, saying whether it did. Does nothing while the
        /// last measure came with a real height limit.
        /// </summary>
        bool Refit()
        {
            // Setting Glyph runs Refresh through the property callback, so the scene follows later
            // changes to the text.
            if (_source != null && _source.Text != Glyph) Glyph = _source.Text;
            // Under a real height limit the budget comes from the measure itself, so no walk is
            // needed.
            if (!_measuredInStack) return false;
            double budget = Budget();
            // Invalidating the measure here sets off another layout pass, which raises
            // LayoutUpdated again. Ignoring changes under one pixel, or two infinite budgets in a
            // row, is what lets that cycle stop.
            if (double.IsInfinity(budget) && double.IsInfinity(_budget)) return false;
            if (!double.IsInfinity(budget) && !double.IsInfinity(_budget)
                && Math.Abs(budget - _budget) < 1) return false;
            _budget = budget;
            InvalidateMeasure();
            return true;
        }

        void OnLayoutUpdated(object sender, EventArgs e) => Refit();

        static readonly DependencyProperty AdoptedProperty = DependencyProperty.RegisterAttached(
            "Adopted", typeof(EmptyMascot), typeof(EmptyMascot), new PropertyMetadata(null));

        static readonly HashSet<int> Warnings = new HashSet<int>
        {
            0xE7BA, 0xE783, 0xEA39, 0xE814, 0xE711, 0xE8C9
        };

        static bool _hooked;

        /// <summary>
        /// Once per process, adopts every text block as it loads.
        /// </summary>
        public static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            try
            {
                // Failures are swallowed. _hooked is already set, so a failed registration is not
                // retried.
                EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent,
                    new RoutedEventHandler((sender, args) => Adopt(sender as TextBlock)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adopts every empty-state glyph under <paramref name="root"/> and
        /// re-fits every scene there, returning whether anything changed.
        /// </summary>
        public static bool Apply(DependencyObject root)
        {
            // Matches are collected before any are adopted, because adopting inserts into panels
            // while Tree enumerates lazily. Mascots inserted during this call are not refitted
            // until the next one.
            bool pending = false;
            var texts = new List<DependencyObject>();
            Walk(root, texts);
            foreach (DependencyObject found in texts)
                if (found is TextBlock text) pending |= Adopt(text);
                else if (found is EmptyMascot mascot) pending |= mascot.Refit();
            return pending;
        }

        static void Walk(DependencyObject root, List<DependencyObject> found)
        {
            foreach (DependencyObject item in Tree(root))
                if (item is TextBlock || item is EmptyMascot) found.Add(item);
        }

        /// <summary>
        /// Everything under <paramref name="root"/>, along the logical tree as
        /// well as the visual one, since a popup lives under no window until
        /// it opens.
        /// </summary>
        public static IEnumerable<DependencyObject> Tree(DependencyObject root)
        {
            var seen = new HashSet<DependencyObject>();
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                DependencyObject node = stack.Pop();
                if (node == null || !seen.Add(node)) continue;
                yield return node;
                if (node is Visual)
                    for (int i = VisualTreeHelper.GetChildrenCount(node) - 1; i >= 0; i--)
                        stack.Push(VisualTreeHelper.GetChild(node, i));
                foreach (object child in LogicalTreeHelper.GetChildren(node))
                    if (child is DependencyObject d) stack.Push(d);
            }
        }

        /// <summary>
        /// Puts a scene in front of an empty-state glyph and collapses the
        /// glyph, reporting whether it did. Anything that does not match an
        /// unaltered empty-state glyph in a plain panel is left alone.
        /// </summary>
        static bool Adopt(TextBlock glyph)
        {
            try
            {
                if (glyph == null || glyph.GetValue(AdoptedProperty) != null) return false;
                // These match the size and font the mascot gives its own glyph.
                if (glyph.FontSize != 34
                    || glyph.FontFamily?.Source != "Segoe MDL2 Assets") return false;
                // Only text using the shared empty-glyph style itself.
                if (glyph.Style == null
                    || !ReferenceEquals(glyph.Style, glyph.TryFindResource("EmptyGlyph")))
                    return false;
                // A foreground set on the text itself marks it as hand-styled.
                if (glyph.ReadLocalValue(TextBlock.ForegroundProperty)
                    != DependencyProperty.UnsetValue) return false;
                // The mascot's own inner glyph is a text block whose parent is an EmptyMascot, so
                // it is never adopted. An items host's children belong to its items control and
                // cannot be inserted into.
                if (!(glyph.Parent is Panel stack) || stack.IsItemsHost
                    || stack is EmptyMascot) return false;
                if (SceneOf(glyph.Text) == null) return false;

                var mascot = new EmptyMascot { _source = glyph, Glyph = glyph.Text,
                    Margin = glyph.Margin, HorizontalAlignment = glyph.HorizontalAlignment };
                // The scene takes the text's place in a grid or dock panel.
                DependencyProperty[] layout = new[] { Grid.RowProperty, Grid.ColumnProperty,
                    Grid.RowSpanProperty, Grid.ColumnSpanProperty, DockPanel.DockProperty };
                foreach (DependencyProperty property in layout)
                {
                    object value = glyph.ReadLocalValue(property);
                    // Only values set on the text itself are copied; styled or default values are
                    // not.
                    if (!ReferenceEquals(value, DependencyProperty.UnsetValue))
                        mascot.SetValue(property, value);
                }
                // The mark stops a second adoption. It also lets Changed send inherited settings
                // from the text to the mascot.
                glyph.SetValue(AdoptedProperty, mascot);
                // Inserting before the text puts the mascot in the text's place within a stack.
                stack.Children.Insert(stack.Children.IndexOf(glyph), mascot);
                // The text is collapsed rather than removed, so it stays the source of the glyph
                // and of the settings.
                glyph.Visibility = Visibility.Collapsed;
                mascot.Refresh();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A template for a ContentControl that shows the scene for the glyph
        /// in its Tag. Built once, in code.
        /// </summary>
        public static ControlTemplate Template => _template ?? (_template = BuildTemplate());
        static ControlTemplate _template;

        static ControlTemplate BuildTemplate()
        {
            var factory = new FrameworkElementFactory(typeof(EmptyMascot));
            // Tag has to hold the glyph string for the binding to give a scene.
            factory.SetValue(GlyphProperty,
                new TemplateBindingExtension(FrameworkElement.TagProperty));
            var template = new ControlTemplate(typeof(ContentControl)) { VisualTree = factory };
            // Sealing lets the one cached template be shared by every control that uses it.
            template.Seal();
            return template;
        }
    }
}
