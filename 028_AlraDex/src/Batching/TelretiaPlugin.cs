/*
 * Runs a background thread that, every 400 ms, enumerates top-level windows and picks visible,
 * enabled standard dialogs (class #32770) belonging to this process. It presses a button on each
 * by posting BM_CLICK. The first button whose text does not start with a Forbidden entry is
 * pressed. If every button is forbidden, the first button is pressed only when the title contains
 * a KnownBadTitles entry; otherwise the dialog is logged and tried again on the next pass. Clicked
 * dialog handles go into _handled so they are not clicked twice, and are pruned once the window is
 * gone. OperationStep is the immutable step record that ChangeTracker stores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using SyncOp = Common.UndoState;

namespace Batching
{
    public sealed class DialogCloser : IDisposable
    {
        private const string DialogClass = "#32770";
        private const uint   BM_CLICK    = 0x00F5;

        private static readonly string[] Forbidden =
        {
            "Only One Instance of Revit is Allowed",
            "Только один экземпляр Revit разрешается запустить",
            "Multiple Instances of Revit are  Not Allowed",
            "Несколько экземпляров Revit запрещены",
            "Revit Session Reminder",
            "Окно напоминания о сеансе Revit",
            "Sentinel",
            "Сторож",
            "About the Operational Data Reports",
        };

        /// Titles on which the first button is pressed when no other button qualifies.
        private static readonly string[] KnownBadTitles =
        {
            "Send Usage Information",
            "Отправить сведения об использовании",
        };

        private readonly Action<string> _log;
        private readonly int            _processId;
        /// <summary>
        /// Filled and pruned on the worker thread; Stop clears it after waiting for that thread.
        /// </summary>
        private readonly HashSet<IntPtr> _handled = new HashSet<IntPtr>();
        private Thread                  _thread;
        /// <summary>
        /// Volatile so the worker loop and the enumeration callback see Stop without delay.
        /// </summary>
        private volatile bool           _running;

        private delegate bool WindowEnumProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(WindowEnumProc callback, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "FindWindowEx", SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowTitle);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "IsWindowEnabled")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder text, int maxCount);

        [DllImport("user32.dll", EntryPoint = "GetWindowTextLength", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder className, int maxCount);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int processId);

        [DllImport("user32.dll", EntryPoint = "PostMessage", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        public DialogCloser(Action<string> log)
        {
            _log       = log;
            _processId = Process.GetCurrentProcess().Id;
        }

        public void Start()
        {
            // A second Start while running does nothing; after Stop a new thread is created.
            if (_running) return;
            _running = true;
            _thread  = new Thread(Run) { IsBackground = true, Name = "AlraDex help popup closer" };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            // Waits at most 1200 ms. The loop ends at its next _running check, and OnWindow
            // returns false to cut an ongoing enumeration short.
            try { _thread?.Join(1200); } catch { }
            _thread = null;
            _handled.Clear();
        }

        public void Dispose() { Stop(); }

        private void Run()
        {
            while (_running)
            {
                // Exceptions are swallowed so that one failed scan does not end the thread.
                try { Scan(); } catch { }
                Thread.Sleep(400);
            }
        }

        private void Scan()
        {
            EnumWindows(OnWindow, IntPtr.Zero);
            // Handles of destroyed windows are removed, because Windows can reuse a handle value
            // and a new dialog with that handle would otherwise be skipped.
            if (_handled.Count > 0)
            {
                var dead = new List<IntPtr>();
                foreach (IntPtr h in _handled) if (!IsWindow(h)) dead.Add(h);
                foreach (IntPtr h in dead) _handled.Remove(h);
            }
        }

        private bool OnWindow(IntPtr hWnd, IntPtr lParam)
        {
            // Returning false stops EnumWindows; every other path returns true to continue.
            if (!_running) return false;
            try
            {
                if (!IsWindowVisible(hWnd) || !IsWindowEnabled(hWnd)) return true;
                int pid; GetWindowThreadProcessId(hWnd, out pid);
                if (pid != _processId) return true;

                var cls = new System.Text.StringBuilder(64);
                GetClassName(hWnd, cls, cls.Capacity);
                if (cls.ToString() != DialogClass) return true;
                if (_handled.Contains(hWnd)) return true;

                string title = WindowTitle(hWnd);
                // A handle is recorded only when a button was pressed. A dialog that was left
                // alone is examined, and logged, again on every pass.
                if (Close(hWnd, title, KnownText(title))) _handled.Add(hWnd);
            }
            catch { }
            return true;
        }

        /// True when a button was pressed on this attempt; false when the window is left to be looked at again.
        private bool Close(IntPtr dialog, string title, bool known)
        {
            var candidates = new List<KeyValuePair<IntPtr, string>>();
            IntPtr child = IntPtr.Zero;
            // Walks the dialog's direct Button children in order, each call continuing after the
            // previous child.
            while ((child = FindWindowEx(dialog, child, "Button", null)) != IntPtr.Zero)
            {
                if (!IsWindowVisible(child) || !IsWindowEnabled(child)) continue;
                // Removes the & mnemonic markers, so "&OK" is compared and logged as "OK".
                string text = WindowTitle(child).Replace("&", string.Empty).Trim();
                if (text.Length > 0) candidates.Add(new KeyValuePair<IntPtr, string>(child, text));
            }
            if (candidates.Count == 0) return false;

            foreach (var c in candidates)
            {
                if (IsForbidden(c.Value)) continue;
                PostMessage(c.Key, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                _log?.Invoke("WorkSets viewer: closed Autodesk dialog \"" + Trunc(title) + "\" by button \"" + c.Value + "\".");
                return true;
            }

            // Only once the title was recognised as one of the known ones.
            if (known)
            {
                // candidates[0] is pressed here even though it matched Forbidden, because every
                // candidate did.
                var second = candidates[0];
                PostMessage(second.Key, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                _log?.Invoke("WorkSets viewer: closed Autodesk dialog \"" + Trunc(title) + "\" by second button \"" + second.Value + "\".");
                return true;
            }

            var names = new List<string>();
            foreach (var c in candidates) names.Add(c.Value);
            _log?.Invoke("WorkSets viewer: left unknown Autodesk dialog \"" + Trunc(title) + "\" with buttons [" + string.Join(", ", names) + "].");
            return false;
        }

        private static bool KnownText(string title)
        {
            if (string.IsNullOrEmpty(title)) return false;
            foreach (string bad in KnownBadTitles)
                if (title.IndexOf(bad, StringComparison.CurrentCultureIgnoreCase) >= 0) return true;
            return false;
        }

        private static bool IsForbidden(string buttonText)
        {
            string lower = buttonText.ToLowerInvariant();
            foreach (string f in Forbidden)
                if (lower.StartsWith(f.ToLowerInvariant()) || lower == f.ToLowerInvariant()) return true;
            return false;
        }

        private static string Trunc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "?";
            // Example: a 75-character title becomes its first 60 characters followed by an
            // ellipsis.
            return s.Length <= 60 ? s : s.Substring(0, 60) + "…";
        }

        private static string WindowTitle(IntPtr h)
        {
            int len = GetWindowTextLength(h);
            if (len <= 0) return string.Empty;
            // The extra slot is for the terminating null, which GetWindowText counts within
            // maxCount.
            var sb = new System.Text.StringBuilder(len + 1);
            GetWindowText(h, sb, sb.Capacity);
            return sb.ToString();
        }
    }

    public sealed class OperationStep
    {
        /// <summary>
        /// The list is stored as given; ChangeTracker passes a fresh copy per step.
        /// </summary>
        internal OperationStep(SyncOp op, IReadOnlyList<string> names) { Op = op; Names = names; }
        public SyncOp Op { get; }
        public IReadOnlyList<string> Names { get; }
    }
}
