using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Store;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace AlraDex.Core.Ribbon
{
    // Puts the brand image on the add-in's own ribbon tab. A tab's image cannot be set from the public API, so the
    // image goes into the tab header, in the panel that holds the tab's label. The ribbon rebuilds its tabs, so the
    // image is applied from the idle loop, waiting for the label to exist.
    public static class TabIcon
    {
        /// <summary>
        /// The idle watcher stops once this long has passed since the last Arm. Every unload of the
        /// image calls Arm again, so each rebuild gets a fresh 60 seconds.
        /// </summary>
        private static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
        /// <summary>
        /// A full search of the ribbon's visual tree runs at most once per 500 ms, not on every
        /// idle tick.
        /// </summary>
        private static readonly TimeSpan Throttle = TimeSpan.FromMilliseconds(500);
        private static UIControlledApplication _app;
        private static string _tabName;
        private static DateTime _until;
        private static DateTime _next;
        private static bool _listening;
        private static bool _hooked;
        /// <summary>
        /// Has looks for this name to tell our image from any other Image in the panel.
        /// </summary>
        private const string Marker = "AlraDexTabIcon";

        public static void Install(UIControlledApplication app, string tabName)
        {
            if (app == null || string.IsNullOrEmpty(tabName))
                return;
            _app = app;
            _tabName = tabName;
            HookTabButtons();
            Arm();
        }

        // Revit builds its ribbon tabs well after extensions load, and may tear them down and rebuild them later;
        // a handler that watches every newly loaded tab button catches the very first instant one of ours appears.
        private static void HookTabButtons()
        {
            // The class handler is registered per type and cannot be removed, so registering it
            // twice would attach two images' worth of work to every tab button.
            if (_hooked)
                return;
            try
            {
                // The type is looked up by name at run time. It is null when that assembly or type
                // is not loaded, and then only the idle pass remains.
                var buttonType = Type.GetType("Autodesk.Private.Windows.RibbonTabButton, AdWindows");
                if (buttonType == null || !typeof(FrameworkElement).IsAssignableFrom(buttonType))
                    return;
                EventManager.RegisterClassHandler(buttonType, FrameworkElement.LoadedEvent,
                    new RoutedEventHandler(OnTabButtonLoaded), true);
                _hooked = true;
            }
            catch
            {
                // Best effort: without the class handler the idle pass still applies the image.
            }
        }

        private static void OnTabButtonLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(sender is DependencyObject button))
                    return;
                var label = FindLabel(button, _tabName);
                if (label != null)
                    Attach(label);
            }
            catch
            {
                // best effort, never disturb the ribbon
            }
        }

        private static void Arm()
        {
            // Each call pushes the deadline forward. Setting _next to MinValue makes the very next
            // idle tick scan without waiting for the throttle.
            _until = DateTime.UtcNow + Window;
            _next = DateTime.MinValue;
            // The _listening flag keeps repeated Arm calls from subscribing OnIdling more than
            // once.
            if (_listening || _app == null)
                return;
            try
            {
                _app.Idling += OnIdling;
                _listening = true;
            }
            catch
            {
                // best effort, never break startup
            }
        }

        private static void Disarm()
        {
            if (!_listening)
                return;
            try
            {
                _app.Idling -= OnIdling;
            }
            catch
            {
                // best effort
            }
            _listening = false;
        }

        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            var now = DateTime.UtcNow;
            if (now < _next)
                return;
            // _next is set before Apply runs, so an Apply that throws still waits out the
            // throttle.
            _next = now + Throttle;

            bool done;
            try
            {
                done = Apply();
            }
            catch
            {
                done = false;
            }
            // The deadline is compared with the time taken before Apply. The last tick past the
            // deadline therefore still gets one attempt before the watcher stops.
            if (done || now > _until)
                Disarm();
        }

        private static DependencyObject Ribbon()
        {
            try
            {
                var managerType = Type.GetType("Autodesk.Windows.ComponentManager, AdWindows");
                if (managerType == null)
                    return null;
                // The ribbon comes from a public static property found by reflection. Any failure
                // returns null, and Apply reports not done so the next tick retries.
                var property = managerType.GetProperty("Ribbon", BindingFlags.Public | BindingFlags.Static);
                return property != null ? property.GetValue(null, null) as DependencyObject : null;
            }
            catch
            {
                return null;
            }
        }

        private static bool Apply()
        {
            var ribbon = Ribbon();
            if (ribbon == null)
                return false;
            var label = FindLabel(ribbon, _tabName);
            return label != null && Attach(label);
        }

        // Inserts the image immediately before the label inside its panel. Either part missing is retried on the
        // next idle; an Image already present is left alone, so a rebuild leaves no duplicates.
        private static bool Attach(TextBlock label)
        {
            var panel = Parent(label);
            if (panel == null)
                return false;
            // The image already being present counts as success, so the idle watcher stops.
            if (Has(panel))
                return true;

            var image = new Image
            {
                Name = Marker,
                Source = BrandIconLoader.GetBrandIcon(16),
                Width = 14,
                Height = 14,
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                SnapsToDevicePixels = true
            };
            // When the image unloads, put the watcher back so the rebuilt label is caught too.
            image.Unloaded += (s, e) => Arm();

            // IndexOf returns -1 when the label is not a direct child, because Parent may climb
            // several levels. The image is then appended at the end of the panel.
            var at = panel.Children.IndexOf(label);
            if (at < 0)
                panel.Children.Add(image);
            else
                panel.Children.Insert(at, image);
            return true;
        }

        private static bool Has(Panel panel)
        {
            foreach (var child in panel.Children)
            {
                if (child is Image image && image.Name == Marker)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// This is a breadth-first search, so the match closest to the root wins. A node whose
        /// children cannot be read is skipped without aborting the search.
        /// </summary>
        private static TextBlock FindLabel(DependencyObject root, string text)
        {
            var queue = new System.Collections.Generic.Queue<DependencyObject>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                // The comparison is ordinal, so a label that differs only in case or culture does
                // not match.
                if (node is TextBlock tb && string.Equals(tb.Text, text, StringComparison.Ordinal))
                    return tb;
                int n;
                try
                {
                    n = VisualTreeHelper.GetChildrenCount(node);
                }
                catch
                {
                    continue;
                }
                for (var i = 0; i < n; i++)
                {
                    DependencyObject child;
                    try
                    {
                        child = VisualTreeHelper.GetChild(node, i);
                    }
                    catch
                    {
                        continue;
                    }
                    if (child != null)
                        queue.Enqueue(child);
                }
            }
            return null;
        }

        // Walks up to four levels from the label to the first stack, wrap or dock panel; null when none is found.
        private static Panel Parent(DependencyObject element)
        {
            var current = element;
            for (var i = 0; i < 4 && current != null; i++)
            {
                DependencyObject parent;
                try
                {
                    parent = VisualTreeHelper.GetParent(current);
                }
                catch
                {
                    return null;
                }
                if (parent == null)
                    return null;
                // Only these three panel types qualify. A Grid or Canvas parent is climbed past
                // and uses up one of the four levels.
                if (parent is Panel panel && (panel is StackPanel || panel is WrapPanel || panel is DockPanel))
                    return panel;
                current = parent;
            }
            return null;
        }
    }
}
