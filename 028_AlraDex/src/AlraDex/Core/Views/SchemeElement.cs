/*
 * Draws non-interactive WPF ornament whose pictures come from subclasses through Draw, given ink
 * resolved for the element by SchemeInk.For. While loaded, each instance listens to
 * ThemeManager.ThemeChanged and invalidates its visual on every change, so it redraws in the new
 * colours. Properties made with Register carry AffectsRender, so setting any of them also causes a
 * redraw. SchemeLevel hands its width, text, mark side, role and dash flag to SchemeDraw.Level.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using AlraDex.Core.Themes;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// Revit's documentation conventions drawn as lightweight WPF ornament: level
    /// datums, tags, dimension strings, grid lines, sheets and the like, in the
    /// current theme's colours and redrawn whenever the theme changes.
    /// </summary>
    public abstract class SchemeElement : FrameworkElement
    {
        /// <summary>
        /// What the ornament is for, so the theme decides its tone.
        /// </summary>
        public static readonly DependencyProperty RoleProperty =
            Register("Role", SchemeRole.Body);

        public SchemeRole Role
        {
            get { return (SchemeRole)GetValue(RoleProperty); }
            set { SetValue(RoleProperty, value); }
        }

        protected SchemeElement()
        {
            // Not hit-testable, so pointer input falls through to whatever lies beneath the
            // ornament.
            IsHitTestVisible = false;
            SnapsToDevicePixels = true;
            Loaded += (s, e) =>
            {
                // Loaded can fire again when the element re-enters the tree; removing first keeps
                // exactly one subscription, so one theme change means one invalidation.
                ThemeManager.ThemeChanged -= OnThemeChanged;
                ThemeManager.ThemeChanged += OnThemeChanged;
            };
            // The static event would otherwise keep a reference to the element after it leaves the
            // tree.
            Unloaded += (s, e) => ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged(object sender, EventArgs e) { InvalidateVisual(); }

        /// <summary>
        /// Sealed so every subclass paints only through Draw, always with ink resolved for this
        /// element.
        /// </summary>
        protected sealed override void OnRender(DrawingContext dc)
        {
            Draw(dc, SchemeInk.For(this));
        }

        protected abstract void Draw(DrawingContext dc, SchemeInk ink);

        protected static DependencyProperty Register<T>(string name, T fallback, Type owner = null)
        {
            // Owner falls back to SchemeElement, as for Role; subclasses pass their own type so
            // their property names register under it.
            return DependencyProperty.Register(name, typeof(T), owner ?? typeof(SchemeElement),
                new FrameworkPropertyMetadata(fallback, FrameworkPropertyMetadataOptions.AffectsRender));
        }

        protected static IList<string> Split(string labels)
        {
            // Null or empty gives null, not an empty list; "a;b" gives two items, "a;" gives "a"
            // and an empty string.
            return string.IsNullOrEmpty(labels) ? null : labels.Split(';');
        }
    }

    /// <summary>A level datum: a line across the element carrying its name.</summary>
    public sealed class SchemeLevel : SchemeElement
    {
        public static readonly DependencyProperty TextProperty =
            Register("Text", (string)null, typeof(SchemeLevel));

        public static readonly DependencyProperty MarkRightProperty =
            Register("MarkRight", true, typeof(SchemeLevel));

        public static readonly DependencyProperty DashedProperty =
            Register("Dashed", false, typeof(SchemeLevel));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public bool MarkRight
        {
            get { return (bool)GetValue(MarkRightProperty); }
            set { SetValue(MarkRightProperty, value); }
        }

        public bool Dashed
        {
            get { return (bool)GetValue(DashedProperty); }
            set { SetValue(DashedProperty, value); }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // The datum runs along y 0 across the full rendered width.
            SchemeDraw.Level(dc, ink, 0, ActualWidth, 0, Text, MarkRight, Role, Dashed);
        }
    }
}
