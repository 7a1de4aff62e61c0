/*
 * Replaces large empty-state icon glyphs with an illustrated mascot scene, or falls back to the
 * glyph or to nothing when space is short. A glyph's first character picks a default scene through
 * SceneOf. Inherited attached properties on the mascot, or on the TextBlock it stands in for, then
 * override parts of that scene in Refresh. Adopt finds qualifying TextBlocks as they load (after
 * Hook) or on demand (Apply) and inserts a mascot before each one, hiding the glyph. While loaded,
 * each mascot re-measures itself on layout passes, using the height its enclosing vertical stacks
 * leave over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// A panel with two children, a Viewbox holding the scene art and a fallback TextBlock;
    /// measuring picks which one, if either, is visible.
    /// </summary>
    public sealed class EmptyMascot : Panel
    {
        /// <summary>
        /// These resource key names are public constants; nothing in this class reads them.
        /// </summary>
        public const string TemplateKey = "TelretiaEmptyArt";
        public const string GlyphVisibilityKey = "TelretiaEmptyGlyphVisibility";
        public const double ArtWidth = 180d;
        public const double ArtHeight = 120d;
        /// <summary>
        /// Below this rendered art height the scene is dropped in favour of the glyph or nothing.
        /// </summary>
        public const double MinArtHeight = 56d;

        private readonly Viewbox _frame;
        private readonly TextBlock _glyph;
        /// <summary>
        /// The adopted TextBlock, if any. Its inherited attached values drive Refresh, and Refit
        /// copies its text into Glyph.
        /// </summary>
        private TextBlock _source;
        /// <summary>
        /// True when the last measure had unbounded height, the case where Refit substitutes a
        /// computed budget for the height.
        /// </summary>
        private bool _measuredInStack;
        private bool _hasScene;
        /// <summary>
        /// Process-wide guard so Hook registers its class handler at most once.
        /// </summary>
        private static bool _hooked;

        public EmptyMascot()
        {
            HorizontalAlignment = HorizontalAlignment.Center;

            // Art is a property initializer, so it already exists here and the Viewbox always
            // wraps that same instance; Refresh mutates it in place rather than replacing it.
            _frame = new Viewbox { Child = Art, Stretch = Stretch.Uniform };
            _glyph = new TextBlock
            {
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 34,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // A resource reference rather than a fixed brush, so the glyph follows later changes
            // to that brush resource.
            _glyph.SetResourceReference(TextBlock.ForegroundProperty, "LineStrongBrush");
            Children.Add(_frame);
            Children.Add(_glyph);

            // Layout listening is tied to being loaded, so an unloaded mascot stops refitting and
            // is not kept reachable through the event.
            Loaded += (s, e) => LayoutUpdated += OnLayoutUpdated;
            Unloaded += (s, e) => LayoutUpdated -= OnLayoutUpdated;
            // Runs before any Glyph is set, so the first pass has an empty glyph text, SceneOf
            // yields the default scene and a measure is requested.
            Refresh();
        }

        //  icons that keep their own glyph and never get a scene :
        private static readonly HashSet<int> Warnings = new HashSet<int> { 0xE7BA, 0xE783, 0xEA39, 0xE814, 0xE711, 0xE8C9 };

        //  the scene an icon stands for, and the mark its prop shows  :
        public static MascotArt SceneOf(string glyph)
        {
            // A null or empty glyph becomes 0, which is not in Warnings and falls to the default
            // case, so it still gets a scene.
            int ch = string.IsNullOrEmpty(glyph) ? 0 : glyph[0];
            if (Warnings.Contains(ch)) return null;
            // A fresh instance per call, so callers can read the defaults without touching the
            // shared Art.
            var art = new MascotArt();
            switch (ch)
            {
                case 0xE7C3: Set(art, MascotPose.Sniff, MascotProp.Sheet, SchemeMark.Ghost); break;
                case 0xE721: Set(art, MascotPose.Sniff, MascotProp.Paws, SchemeMark.New); break;
                case 0xE73E: Set(art, MascotPose.Lie, MascotProp.None, SchemeMark.New); break;
                case 0xE80F: Set(art, MascotPose.Sit, MascotProp.Building, SchemeMark.Body); break;
                case 0xE8A5: Set(art, MascotPose.Walk, MascotProp.Sheet, SchemeMark.New); break;
                case 0xE72E: Set(art, MascotPose.Paw, MascotProp.Crate, SchemeMark.Body); break;
                case 0xE71B: Set(art, MascotPose.LookUp, MascotProp.Box, SchemeMark.Selected); break;
                case 0xE8B7: Set(art, MascotPose.Dig, MascotProp.Box, SchemeMark.New); break;
                case 0xE80A: Set(art, MascotPose.Pull, MascotProp.Table, SchemeMark.New); break;
                case 0xE896: Set(art, MascotPose.Sit, MascotProp.Table, SchemeMark.Ghost); break;
                default: Set(art, MascotPose.Sit, MascotProp.None, SchemeMark.New); break;
            }
            return art;
        }

        //  the illustrated scene behind an icon :
        public static string PictureOf(string glyph)
        {
            // This glyph is checked before SceneOf and gets its own picture key instead of the key
            // for its pose.
            if ((string.IsNullOrEmpty(glyph) ? 0 : glyph[0]) == 0xE721) return "search";
            var art = SceneOf(glyph);
            // Null for the glyphs SceneOf refuses, so those never get a picture.
            return art != null ? MascotPictures.PoseKey(art.Pose) : null;
        }

        private static void Set(MascotArt art, MascotPose pose, MascotProp prop,
            SchemeMark mark = SchemeMark.New)
        {
            art.Pose = pose;
            art.Prop = prop;
            art.PropMark = mark;
        }

        /// <summary>
        /// Changing the glyph both re-derives the scene through Refresh and invalidates measure,
        /// since the chosen look can change size.
        /// </summary>
        public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
            "Glyph", typeof(string), typeof(EmptyMascot),
            new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.AffectsMeasure,
                (d, e) => ((EmptyMascot)d).Refresh()));

        /// <summary>
        /// Each attached property below is inheritable and defaults to null, where null means keep
        /// the scene default from SceneOf. One set on a container reaches every mascot or adopted
        /// glyph beneath it.
        /// </summary>
        public static readonly DependencyProperty PoseProperty = DependencyProperty.RegisterAttached(
            "Pose", typeof(MascotPose?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty PropProperty = DependencyProperty.RegisterAttached(
            "Prop", typeof(MascotProp?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        /// <summary>
        /// Show is the one non-nullable flag and defaults to true; false suppresses the scene, so
        /// only the glyph or nothing can appear.
        /// </summary>
        public static readonly DependencyProperty ShowProperty = DependencyProperty.RegisterAttached(
            "Show", typeof(bool), typeof(EmptyMascot),
            new FrameworkPropertyMetadata((object)true, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty PropMarkProperty = DependencyProperty.RegisterAttached(
            "PropMark", typeof(SchemeMark?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty PropCountProperty = DependencyProperty.RegisterAttached(
            "PropCount", typeof(int?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty PropTextProperty = DependencyProperty.RegisterAttached(
            "PropText", typeof(string), typeof(EmptyMascot),
            new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty HoldProperty = DependencyProperty.RegisterAttached(
            "Hold", typeof(MascotHold?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty BackdropProperty = DependencyProperty.RegisterAttached(
            "Backdrop", typeof(MascotProp?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty BackdropMarkProperty = DependencyProperty.RegisterAttached(
            "BackdropMark", typeof(SchemeMark?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty BackdropCountProperty = DependencyProperty.RegisterAttached(
            "BackdropCount", typeof(int?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty FaceLeftProperty = DependencyProperty.RegisterAttached(
            "FaceLeft", typeof(bool?), typeof(EmptyMascot),
            new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.Inherits, Changed));
        public static readonly DependencyProperty SceneProperty = DependencyProperty.RegisterAttached(
            "Scene", typeof(string), typeof(EmptyMascot),
            new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.Inherits, Changed));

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

        //  a change on an adopted glyph refreshes the mascot standing in for it :
        private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A value that lands on a TextBlock is forwarded to the mascot recorded on it by
            // Adopt; elements with neither are ignored.
            if (d is EmptyMascot mine) mine.Refresh();
            else if (d.GetValue(AdoptedProperty) is EmptyMascot adopted) adopted.Refresh();
        }

        public string Glyph
        {
            get => (string)GetValue(GlyphProperty);
            set => SetValue(GlyphProperty, value);
        }

        /// <summary>
        /// Set by Show during each measure, so it reflects the most recent layout rather than the
        /// current properties.
        /// </summary>
        public EmptyLook Look { get; private set; }

        public MascotArt Art { get; } = new MascotArt();

        /// <summary>
        /// Height used in place of an infinite measure height; stays infinite until Refit finds a
        /// finite value from the enclosing stacks.
        /// </summary>
        private double _budget = double.PositiveInfinity;

        private void Refresh()
        {
            // Overrides are read from the adopted TextBlock when there is one, so values set
            // around the original glyph keep applying after it is hidden.
            var origin = _source ?? (DependencyObject)this;
            // Glyph is read from this mascot, not the origin, so Refit must copy source text into
            // Glyph first.
            var art = GetShow(origin) ? SceneOf(Glyph) : null;
            _glyph.Text = Glyph;
            // With no scene, Art keeps whatever it held before; MeasureOverride relies on
            // _hasScene, not on Art, to decide.
            _hasScene = art != null;
            if (art != null)
            {
                Art.Pose = GetPose(origin) ?? art.Pose;
                Art.Prop = GetProp(origin) ?? art.Prop;
                //  a prop given without a mark shows the plain one :
                Art.PropMark = GetPropMark(origin) ?? (GetProp(origin) != null ? SchemeMark.New : art.PropMark);
                Art.PropCount = GetPropCount(origin) ?? art.PropCount;
                Art.PropText = GetPropText(origin) ?? art.PropText;
                Art.Hold = GetHold(origin) ?? art.Hold;
                Art.Backdrop = GetBackdrop(origin) ?? art.Backdrop;
                Art.BackdropMark = GetBackdropMark(origin) ?? art.BackdropMark;
                Art.BackdropCount = GetBackdropCount(origin) ?? art.BackdropCount;
                Art.FaceLeft = GetFaceLeft(origin) ?? art.FaceLeft;
                // An explicit Pose drops the default picture, since that picture matched the
                // scene's own pose; an explicit Scene still wins over both.
                Art.Scene = GetScene(origin) ?? (GetPose(origin) is null ? PictureOf(Glyph) : null);
            }
            InvalidateMeasure();
        }

        protected override Size MeasureOverride(Size available)
        {
            // Unbounded height means the panel sits in something like a vertical StackPanel, which
            // is what makes Refit start tracking a budget.
            _measuredInStack = double.IsInfinity(available.Height);
            var height = _measuredInStack ? _budget : available.Height;
            var artWidth = double.IsInfinity(available.Width) ? ArtWidth : available.Width;
            // Scale never exceeds 1, so the art never grows past 180 by 120. Example: width 90
            // with infinite budget gives scale 0.5 and 60 of height, above 56, so Scene at 90 by
            // 60; width 80 gives about 53, so the glyph is tried.
            var scale = Math.Min(1.0, Math.Min(artWidth / ArtWidth, height / ArtHeight));
            // Fallback order is scene, then glyph if its line height fits the height and there is
            // text, then nothing at zero size.
            var look = _hasScene && ArtHeight * scale >= MinArtHeight ? EmptyLook.Scene
                : GlyphHeight <= height && !string.IsNullOrEmpty(Glyph) ? EmptyLook.Glyph
                : EmptyLook.None;
            Show(look);
            // Measured even when hidden, because GlyphHeight does not depend on it but the Glyph
            // case returns its desired size.
            _glyph.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            switch (look)
            {
                case EmptyLook.Scene:
                    var size = new Size(ArtWidth * scale, ArtHeight * scale);
                    // The Viewbox gets exactly the scaled size, so Uniform stretch fills it
                    // without distortion.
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
                if (child.Visibility != Visibility.Visible) continue;
                //  a scene sits on a fixed rectangle, not the flow's slack :
                var size = ReferenceEquals(child, _frame) ? DesiredSize : child.DesiredSize;
                var width = Math.Min(size.Width, final.Width);
                var height = Math.Min(size.Height, final.Height);
                // Each visible child is clipped to the final size and centred in it.
                child.Arrange(new Rect((final.Width - width) / 2, (final.Height - height) / 2, width, height));
            }
            return final;
        }

        /// <summary>
        /// One line of the glyph's font at its size, the height the glyph needs to be shown at all.
        /// </summary>
        private double GlyphHeight => _glyph.FontSize * _glyph.FontFamily.LineSpacing;

        private void Show(EmptyLook look)
        {
            // Exactly one of the two children becomes visible for Scene or Glyph, and neither for
            // None.
            Look = look;
            var scene = look == EmptyLook.Scene ? Visibility.Visible : Visibility.Collapsed;
            var word = look == EmptyLook.Glyph ? Visibility.Visible : Visibility.Collapsed;
            if (_frame.Visibility != scene) _frame.Visibility = scene;
            if (_glyph.Visibility != word) _glyph.Visibility = word;
        }

        //  the height the enclosing vertical stacks leave for this block; unbounded outside one
        private double Budget()
        {
            var spare = 0.0;
            var drift = 0.0;
            var counted = false;
            var node = (DependencyObject)this;
            // Walks up the visual tree through nested vertical StackPanels and other non-panel
            // elements, stopping at the first other panel.
            while ((node = VisualTreeHelper.GetParent(node)) != null)
            {
                // Inside a scroller or directly under a window there is no height limit to honour.
                if (node is ScrollViewer or ScrollContentPresenter or Window) return double.PositiveInfinity;

                var stack = node as StackPanel;
                if (node is Panel && (stack == null || stack.Orientation != Orientation.Vertical)) break;

                // Hidden ancestors are skipped but the walk goes on past them.
                if (node is not FrameworkElement element || element.Visibility != Visibility.Visible)
                    continue;

                //  skip an element that has not been laid out yet :
                var slot = LayoutInformation.GetLayoutSlot(element);
                if (slot.Height <= 0 || double.IsInfinity(slot.Height)) continue;

                // For a stack, room is its slot minus margins minus its visible children's
                // heights; for other elements, slot minus desired height. Negative room means
                // overflow.
                var room = stack != null
                    ? slot.Height - stack.Margin.Top - stack.Margin.Bottom - Need(stack)
                    : slot.Height - element.DesiredSize.Height;

                counted = true;
                // spare starts at 0 so it only records the worst overflow; drift records the
                // largest leftover.
                spare = Math.Min(spare, room);
                drift = Math.Max(drift, room);
            }

            if (!counted) return double.PositiveInfinity;

            //  what was left over, or what overflowed :
            return Math.Max(0, RenderSize.Height + (spare < -0.5 ? spare : drift));
        }

        private static double Need(StackPanel stack)
        {
            var need = 0.0;
            foreach (UIElement child in stack.Children)
                if (child.Visibility != Visibility.Collapsed) need += child.DesiredSize.Height;
            return need;
        }

        private bool Refit()
        {
            // Keeps Glyph in step with the hidden source text, which can change after adoption.
            if (_source != null && _source.Text != Glyph) Glyph = _source.Text;
            if (!_measuredInStack) return false;

            var budget = Budget();
            // Returns true only when a new budget was stored and a measure requested; two
            // infinities, or a change under one pixel, count as no change so layout passes settle.
            if (double.IsInfinity(budget) && double.IsInfinity(_budget)) return false;
            if (!double.IsInfinity(budget) && !double.IsInfinity(_budget)
                && Math.Abs(budget - _budget) < 1) return false;

            _budget = budget;
            InvalidateMeasure();
            return true;
        }

        private void OnLayoutUpdated(object sender, EventArgs e) => Refit();

        //  adopts stock empty glyphs as they load; registered once :
        public static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            try
            {
                // Fires for every TextBlock in the process as it loads; Adopt filters almost all
                // of them out cheaply.
                EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent,
                    new RoutedEventHandler((sender, args) => Adopt(sender as TextBlock)));
            }
            catch
            {
            }
        }

        //  adopt whatever is on already, and heal an icon that resized on a later pass :
        public static bool Apply(DependencyObject root)
        {
            var changed = false;
            // Matches are collected before any adoption, because Adopt inserts into panels and
            // Tree reads children lazily while it walks.
            var found = new List<DependencyObject>();
            Walk(root, found);
            foreach (var target in found)
            {
                // Adopt runs first-come for new glyphs; existing mascots are refitted. The result
                // is true if any of either changed.
                if (target is TextBlock glyph) changed = Adopt(glyph) || changed;
                else if (target is EmptyMascot shown) changed = shown.Refit() || changed;
            }
            return changed;
        }

        //  the text blocks and mascots under an element :
        private static void Walk(DependencyObject root, List<DependencyObject> found)
        {
            foreach (var node in Tree(root))
                if (node is TextBlock || node is EmptyMascot) found.Add(node);
        }

        //  every element a walk reaches, logical children included :
        public static IEnumerable<DependencyObject> Tree(DependencyObject root)
        {
            // Visual and logical children overlap, so the seen set keeps each node to a single
            // visit even when reached twice.
            var seen = new HashSet<DependencyObject>();
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node == null || !seen.Add(node)) continue;
                yield return node;

                if (node is Visual)
                    for (var i = VisualTreeHelper.GetChildrenCount(node) - 1; i >= 0; i--)
                        stack.Push(VisualTreeHelper.GetChild(node, i));

                // Logical children are added for nodes, such as content not yet in the visual
                // tree, that the visual walk would miss.
                foreach (var child in LogicalTreeHelper.GetChildren(node))
                    if (child is DependencyObject element) stack.Push(element);
            }
        }

        /// <summary>
        /// Marks a TextBlock as adopted and points it at its mascot; Changed uses it to forward
        /// property changes.
        /// </summary>
        private static readonly DependencyProperty AdoptedProperty = DependencyProperty.RegisterAttached(
            "Adopted", typeof(EmptyMascot), typeof(EmptyMascot), new PropertyMetadata(null));

        //  the stock form and nothing else :  its size, family, style and colour
        //  are how an empty icon is told apart from any other :
        private static bool Adopt(TextBlock glyph)
        {
            try
            {
                // An already-adopted glyph is refused, so repeated Apply calls and Loaded events
                // never add a second mascot.
                if (glyph == null || glyph.GetValue(AdoptedProperty) != null) return false;
                if (glyph.FontSize != 34 || glyph.FontFamily?.Source != "Segoe MDL2 Assets") return false;
                if (glyph.Style == null || glyph.Style != glyph.TryFindResource("EmptyGlyph")) return false;
                // A locally set foreground means the icon was coloured by hand and is not treated
                // as the stock form.
                if (glyph.ReadLocalValue(TextBlock.ForegroundProperty) != DependencyProperty.UnsetValue) return false;

                var parent = glyph.Parent as Panel;
                // Items hosts are left alone, since their children are generated, and a mascot's
                // own glyph is never adopted.
                if (parent == null || parent.IsItemsHost || parent is EmptyMascot) return false;
                // Glyphs SceneOf refuses stay as they are.
                if (SceneOf(glyph.Text) == null) return false;

                // The mascot copies the glyph's margin and alignment so it lands where the glyph
                // sat.
                var mine = new EmptyMascot { _source = glyph, Glyph = glyph.Text, Margin = glyph.Margin };
                mine.HorizontalAlignment = glyph.HorizontalAlignment;
                // Only locally set placement values are copied, so inherited or default ones are
                // not pinned onto the mascot.
                foreach (var place in new[] { Grid.RowProperty, Grid.ColumnProperty, Grid.RowSpanProperty,
                    Grid.ColumnSpanProperty, DockPanel.DockProperty })
                {
                    var value = glyph.ReadLocalValue(place);
                    if (value != DependencyProperty.UnsetValue) mine.SetValue(place, value);
                }

                glyph.SetValue(AdoptedProperty, mine);
                // Inserting at the glyph's index puts the mascot directly before it in the same
                // panel slot.
                parent.Children.Insert(parent.Children.IndexOf(glyph), mine);
                glyph.Visibility = Visibility.Collapsed;
                mine.Refresh();
                return true;
            }
            catch
            {
                // Any failure leaves the glyph untouched apart from steps already done and reports
                // no change.
                return false;
            }
        }

        //  a template that reads the owner's Tag as the glyph, for an icon placed by hand
        private static ControlTemplate _template;
        public static ControlTemplate Template
        {
            get
            {
                // Built on first use and then shared; sealing is what lets one template instance
                // be reused across controls.
                if (_template != null) return _template;
                var tree = new FrameworkElementFactory(typeof(EmptyMascot));
                // The owning ContentControl's Tag flows into Glyph, so changing Tag changes the
                // scene.
                tree.SetValue(GlyphProperty, new TemplateBindingExtension(FrameworkElement.TagProperty));
                _template = new ControlTemplate(typeof(ContentControl)) { VisualTree = tree };
                _template.Seal();
                return _template;
            }
        }
    }
}
