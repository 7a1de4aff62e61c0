using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace AlraDex.Core.Themes
{
    /// <summary>
    /// The add-in's light and dark palettes: one resource dictionary of brushes (TextBrush,
    /// MutedBrush, CardBrush, AccentBrush, ...) and the EmptyGlyph style, shared by the
    /// application's resources and by every element that attaches it. The theme follows the
    /// Windows app theme (light or dark); when it changes the brushes are swapped in place and
    /// ThemeChanged is raised.
    /// </summary>
    public static class ThemeManager
    {
        private static readonly object Sync = new object();
        private static ResourceDictionary _palette;

        /// <summary>Raised on the UI thread after the palette switched between light and dark.</summary>
        public static event EventHandler ThemeChanged;

        /// <summary>Whether the dark palette is in force.</summary>
        public static bool IsDark { get; private set; }

        // Key, light colour, dark colour.
        private static readonly string[,] Colours =
        {
            { "TextBrush", "#1F1F1F", "#E8EAED" },
            { "MutedBrush", "#5F6368", "#A8ADB4" },
            { "HintBrush", "#8A8F98", "#7D838C" },
            { "LineBrush", "#D9DCE1", "#3A3F47" },
            { "LineStrongBrush", "#9AA0A6", "#6B717A" },
            { "CardBrush", "#FFFFFF", "#25282D" },
            { "HoverBrush", "#EEF1F5", "#30343A" },
            { "InputBrush", "#F7F8FA", "#2C3036" },
            { "AccentBrush", "#2F6FEB", "#5B9BFF" },
            { "AccentLightBrush", "#DCE7FD", "#24364F" },
            { "AmberBrush", "#C98A00", "#E0A82E" },
            { "VioletBrush", "#7B5CC4", "#A48BE8" },
            { "SuccessBrush", "#2E8B57", "#4CC38A" },
            { "DangerBrush", "#D23B3B", "#F06262" },
            { "GreenBrush", "#3A9D5D", "#5CC27F" },
            { "OrangeBrush", "#E07B24", "#F0964A" },
        };

        /// <summary>
        /// Builds the palette once and merges it into the application's resources, creating the
        /// WPF application object when the host has none, so XAML parsed afterwards finds the
        /// theme's keys.
        /// </summary>
        public static void EnsureInitialized()
        {
            lock (Sync)
            {
                if (_palette != null)
                    return;
                IsDark = ReadDark();
                _palette = new ResourceDictionary();
                Fill(_palette, IsDark);
                _palette["EmptyGlyph"] = EmptyGlyph();
            }

            Application app = Application.Current;
            if (app == null)
            {
                try { app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown }; }
                catch (InvalidOperationException) { app = Application.Current; }
            }
            if (app != null && !app.Resources.MergedDictionaries.Contains(_palette))
                app.Resources.MergedDictionaries.Add(_palette);

            SystemEvents.UserPreferenceChanged += (s, e) =>
            {
                if (e.Category == UserPreferenceCategory.General)
                    Switch(ReadDark());
            };
        }

        /// <summary>The palette's brush for a key; null when the palette has no such key.</summary>
        public static Brush Swatch(string key)
        {
            EnsureInitialized();
            return key != null && _palette.Contains(key) ? _palette[key] as Brush : null;
        }

        /// <summary>Makes the theme's keys resolvable inside an element that lives outside any
        /// window of the application, such as a popup's child.</summary>
        public static void Attach(FrameworkElement element)
        {
            if (element == null)
                return;
            EnsureInitialized();
            if (!element.Resources.MergedDictionaries.Contains(_palette))
                element.Resources.MergedDictionaries.Add(_palette);
        }

        /// <summary>Gives the window's title bar the theme's light or dark frame (DWM attribute
        /// 20). Needs the window's handle, so it is called from OnSourceInitialized.</summary>
        public static void TitleBar(Window window)
        {
            if (window == null)
                return;
            EnsureInitialized();
            try
            {
                IntPtr handle = new WindowInteropHelper(window).Handle;
                int dark = IsDark ? 1 : 0;
                if (handle != IntPtr.Zero)
                    DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
            }
            catch (Exception)
            {
                // An older Windows without the attribute keeps its own frame.
            }
        }

        private static void Switch(bool dark)
        {
            Application app = Application.Current;
            if (app != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(new Action(() => Switch(dark)));
                return;
            }
            if (_palette == null || dark == IsDark)
                return;
            IsDark = dark;
            Fill(_palette, dark);
            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }

        private static void Fill(ResourceDictionary palette, bool dark)
        {
            for (int row = 0; row < Colours.GetLength(0); row++)
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Colours[row, dark ? 2 : 1]));
                brush.Freeze();
                palette[Colours[row, 0]] = brush;
            }
        }

        /// <summary>The shared style of an empty list's glyph, which EmptyMascot recognises and
        /// replaces with its scene.</summary>
        private static Style EmptyGlyph()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets")));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 34.0));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("HintBrush")));
            style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 8)));
            return style;
        }

        /// <summary>Windows' app theme: AppsUseLightTheme = 0 means dark; light when unset.</summary>
        private static bool ReadDark()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    }
}
