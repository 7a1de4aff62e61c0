using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using AlraDex.Core.Queue;
using AlraDex.Core.Watch;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// Host of the add-in's tool windows: opens one window per command over Revit's main window,
    /// puts it on the model watch, reports it to telemetry, and closes it with its document.
    /// </summary>
    public static class TelretiaWindow
    {
        private sealed class Opened
        {
            public Type Command;
            public string Module;
            public string Id;
            public DateTime Since;
            public Document Document;
            public string Title;
        }

        private static readonly Dictionary<Window, Opened> Windows = new Dictionary<Window, Opened>();
        private static Window _current;
        private static Autodesk.Revit.ApplicationServices.Application _followed;

        /// <summary>The tool window last in front, or null when none is open.</summary>
        public static Window Current
        {
            get { return _current; }
        }

        /// <summary>Opens the command's window on the active document; it is watched while open.</summary>
        public static void Show<T>(Type command, UIApplication app, Func<T> create, Action<T> closed) where T : Window
        {
            Open(command, app, create, closed, true);
        }

        /// <summary>Opens the command's window whether or not a document is open.</summary>
        public static void ShowWithoutDocument<T>(Type command, UIApplication app, Func<T> create, Action<T> closed) where T : Window
        {
            Open(command, app, create, closed, false);
        }

        private static void Open<T>(Type command, UIApplication app, Func<T> create, Action<T> closed, bool needsDocument) where T : Window
        {
            if (create == null) throw new ArgumentNullException("create");
            // A command whose window is open brings that window forward instead of a second one.
            Window open = Windows.Where(p => p.Value.Command == command && command != null).Select(p => p.Key).FirstOrDefault();
            if (open != null)
            {
                if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
                open.Activate();
                return;
            }

            Document document = null;
            try { document = app == null || app.ActiveUIDocument == null ? null : app.ActiveUIDocument.Document; }
            catch { }
            if (needsDocument && document == null) throw new InvalidOperationException("Откройте модель.");

            T window = create();
            if (window == null) return;
            try { if (app != null) new WindowInteropHelper(window).Owner = app.MainWindowHandle; }
            catch { }

            var opened = new Opened
            {
                Command = command,
                Module = ModuleOf(command ?? window.GetType()),
                Id = window.GetType().Name,
                Since = DateTime.UtcNow,
                Document = document,
                Title = window.Title
            };
            Windows[window] = opened;
            window.Activated += (s, e) => _current = window;
            // A window that is ready again takes what the watch held back for it.
            window.IsEnabledChanged += (s, e) => ModelWatch.Wake(window);
            window.StateChanged += (s, e) => ModelWatch.Wake(window);
            window.Closed += (s, e) => Closed(window, opened, closed);

            if (document != null)
            {
                Follow(app);
                ModelWatch.Attach(window, document);
            }
            try { Telemetry.Telemetry.ToolOpened(opened.Module, opened.Id); } catch { }
            _current = window;
            window.Show();
        }

        private static void Closed<T>(T window, Opened opened, Action<T> closed) where T : Window
        {
            Windows.Remove(window);
            if (_current == window) _current = Windows.Keys.LastOrDefault();
            ModelWatch.Detach(window);
            try { Telemetry.Telemetry.ToolClosed(opened.Module, opened.Id, (long)(DateTime.UtcNow - opened.Since).TotalMilliseconds); } catch { }
            if (closed != null) closed(window);
        }

        /// <summary>Closes the windows of a document that is closing, marked as closed with it.</summary>
        private static void Follow(UIApplication app)
        {
            if (_followed != null) return;
            try
            {
                app.Application.DocumentClosing += OnDocumentClosing;
                _followed = app.Application;
            }
            catch { }
        }

        private static void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            Document document = e == null ? null : e.Document;
            if (document == null) return;
            foreach (var pair in Windows.Where(p => p.Value.Document != null && p.Value.Document.Equals(document)).ToList())
            {
                try { WindowClosing.WithDocument(pair.Key); } catch { }
            }
        }

        /// <summary>Whether the window was closed because its document closed.</summary>
        public static bool ClosedWithDocument(Window window)
        {
            return WindowClosing.IsWithDocument(window);
        }

        /// <summary>Shows the model watch's note in the window's title; null takes it away.</summary>
        public static void ShowWatchNote(Window window, string note)
        {
            Opened opened;
            if (window == null || !Windows.TryGetValue(window, out opened)) return;
            try { window.Title = string.IsNullOrEmpty(note) ? opened.Title : opened.Title + " — " + note; }
            catch { }
        }

        /// <summary>The module a window belongs to, for telemetry: AlraDex.&lt;Module&gt; of its command or type.</summary>
        public static string ModuleOf(Window window)
        {
            if (window == null) return string.Empty;
            Opened opened;
            return Windows.TryGetValue(window, out opened) ? opened.Module : ModuleOf(window.GetType());
        }

        private static string ModuleOf(Type type)
        {
            string name = type.Namespace ?? string.Empty;
            if (name.StartsWith("AlraDex.", StringComparison.Ordinal)) name = name.Substring("AlraDex.".Length);
            int dot = name.IndexOf('.');
            return dot < 0 ? name : name.Substring(0, dot);
        }

        /// <summary>Whether the window is one the add-in opened or defines.</summary>
        public static bool IsOurs(Window window)
        {
            return window != null && (Windows.ContainsKey(window) || window.GetType().Assembly == typeof(TelretiaWindow).Assembly);
        }

        /// <summary>Whether the user has the window in front.</summary>
        public static bool InFront(Window window)
        {
            try { return window != null && window.IsActive; }
            catch { return false; }
        }

        /// <summary>Whether the window can take an update now: shown, enabled and not minimised.</summary>
        public static bool TakesBackground(Window window)
        {
            try { return window != null && window.IsLoaded && window.IsEnabled && window.WindowState != WindowState.Minimized; }
            catch { return false; }
        }
    }
}
