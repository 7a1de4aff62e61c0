/*
 * Runs a background thread that, every 400 ms, walks the top-level windows and keeps only the
 * visible, enabled windows of the dialog class that belong to this process. For each such dialog
 * it posts a click to the first button whose caption does not begin with a refusal word. Dialogs
 * whose titles match the known export window get their first button clicked even when no such
 * button exists. Clicked dialogs are remembered in _handled so they are not clicked twice, and are
 * forgotten once their window no longer exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace AlraDex.Core.Win32
{
    /// <summary>
    /// Сторож всплывающих диалогов (например, экспорта NWC) в собственном процессе.
    /// Раз в 400 мс перебирает видимые диалоги процесса и нажимает первую кнопку,
    /// которая не отменяет действие; кнопку жмём сообщением Win32.
    /// Известное окно экспорта NWC закрывается любой кнопкой.
    /// </summary>
    public sealed class PopupWatcher : IDisposable
    {
        /// <summary>
        /// Compared exactly with the class name returned by GetClassName.
        /// </summary>
        private const string DialogClass = "#32770";
        private const uint BM_CLICK = 0x00F5;
        /// <summary>
        /// A caption counts as refusing if, after lower-casing, it starts with any entry. For
        /// example, "Нет, спасибо" and "Cancel all" are both skipped.
        /// </summary>
        private static readonly string[] Forbidden =
        {
            "отмена", "cancel", "нет", "no", "прервать", "abort", "закрыть без",
            "не сохранять", "don't save",
        };
        /// <summary>
        /// Matched as substrings of the title, ignoring case under the current culture.
        /// </summary>
        private static readonly string[] KnownBadTitles =
        {
            "Модуль экспорта Navisworks NWC", "Navisworks NWC Export",
        };

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "FindWindowEx", SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string cls, string title);
        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "IsWindowEnabled")]
        private static extern bool IsWindowEnabled(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        private static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hwnd, StringBuilder sb, int max);
        [DllImport("user32.dll", EntryPoint = "GetWindowTextLength", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder sb, int max);
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int pid);
        [DllImport("user32.dll", EntryPoint = "PostMessage", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);
        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        private readonly Action<string> _log;
        private readonly int _processId;
        private readonly HashSet<IntPtr> _handled = new HashSet<IntPtr>();
        private Thread _thread;
        /// <summary>
        /// Volatile so that the loop thread sees Stop clearing it.
        /// </summary>
        private volatile bool _running;

        public PopupWatcher(Action<string> log)
        {
            _log = log;
            _processId = Process.GetCurrentProcess().Id;
        }

        public void Start()
        {
            // A second Start while the thread is running does nothing.
            if (_running) return;
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "AlraDex.PopupWatcher" };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            // Waits up to 1.2 s, which is longer than one 400 ms sleep. If the thread has not
            // exited by then, the reference is dropped anyway.
            try { _thread?.Join(1200); } catch { }
            _thread = null;
            _handled.Clear();
        }

        public void Dispose() { Stop(); }

        private void Loop()
        {
            while (_running)
            {
                // A failed sweep is swallowed so that the loop keeps polling.
                try { Sweep(); } catch { }
                Thread.Sleep(400);
            }
        }

        private void Sweep()
        {
            EnumWindows((hwnd, _) =>
            {
                // Returning false ends EnumWindows early once Stop has been called.
                if (!_running) return false;
                try
                {
                    if (!IsWindowVisible(hwnd) || !IsWindowEnabled(hwnd)) return true;
                    // Windows owned by other processes are ignored.
                    int pid; GetWindowThreadProcessId(hwnd, out pid); if (pid != _processId) return true;
                    var cls = new StringBuilder(64); GetClassName(hwnd, cls, cls.Capacity);
                    if (cls.ToString() != DialogClass) return true;
                    if (_handled.Contains(hwnd)) return true;

                    string title = GetText(hwnd);
                    bool known = IsKnownBad(title);
                    // Only a dialog that was actually clicked is remembered. A dialog with no
                    // acceptable button is examined again, and its warning logged again, on every
                    // pass.
                    if (ClickFirstAffirmative(hwnd, title, known))
                        _handled.Add(hwnd);
                }
                catch { }
                return true;
            }, IntPtr.Zero);

            // Drops handles whose windows are gone, so a handle value reused for a new dialog is
            // not skipped.
            if (_handled.Count > 0)
            {
                var gone = new List<IntPtr>();
                foreach (var h in _handled) if (!IsWindow(h)) gone.Add(h);
                foreach (var h in gone) _handled.Remove(h);
            }
        }

        private bool ClickFirstAffirmative(IntPtr dialog, string title, bool known_bad)
        {
            var buttons = new List<KeyValuePair<IntPtr, string>>();
            IntPtr prev = IntPtr.Zero;
            // Walks the dialog's direct child windows of class Button in order, resuming after
            // prev each time. Check boxes and radio buttons share this class, so they are
            // candidates too.
            while ((prev = FindWindowEx(dialog, prev, "Button", null)) != IntPtr.Zero)
            {
                if (!IsWindowVisible(prev) || !IsWindowEnabled(prev)) continue;
                // Removes the mnemonic ampersands, so "&Да" is compared as "Да".
                string caption = GetText(prev).Replace("&", String.Empty).Trim();
                if (caption.Length == 0) continue;
                buttons.Add(new KeyValuePair<IntPtr, string>(prev, caption));
            }
            if (buttons.Count == 0) return false;

            foreach (var b in buttons)
            {
                if (IsForbidden(b.Value)) continue;
                // PostMessage only queues the click and its result is not checked, so the log line
                // records a posted click.
                PostMessage(b.Key, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                _log?.Invoke("  ⓘ окно «" + Short(title) + "»: нажато «" + b.Value + "» (перехват Win32)");
                return true;
            }
            // With no other choice, the first listed button is used, even if it is a refusing one.
            if (known_bad)
            {
                // Известное окно экспорта NWC лучше закрыть любой кнопкой, чем оставить висеть.
                var b = buttons[0];
                PostMessage(b.Key, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                _log?.Invoke("  ⓘ окно «" + Short(title) + "»: закрыто кнопкой «" + b.Value + "» (известная помеха)");
                return true;
            }

            var captions = new List<string>();
            foreach (var b in buttons) captions.Add(b.Value);
            _log?.Invoke("  ⚠ окно «" + Short(title) + "»: утвердительной кнопки нет (есть: "
                + String.Join(", ", captions) + ")");
            return false;
        }

        private static bool IsKnownBad(string title)
        {
            if (String.IsNullOrEmpty(title)) return false;
            foreach (string k in KnownBadTitles)
                if (title.IndexOf(k, StringComparison.CurrentCultureIgnoreCase) >= 0) return true;
            return false;
        }

        private static bool IsForbidden(string caption)
        {
            string c = caption.ToLowerInvariant();
            foreach (string f in Forbidden)
                if (c.StartsWith(f) || c == f) return true;
            return false;
        }

        private static string Short(string s)
        {
            if (String.IsNullOrEmpty(s)) return "без заголовка";
            // A 75-character title is logged as its first 60 characters followed by an ellipsis.
            return s.Length <= 60 ? s : s.Substring(0, 60) + "…";
        }

        private static string GetText(IntPtr hwnd)
        {
            int len = GetWindowTextLength(hwnd);
            if (len <= 0) return String.Empty;
            // One extra character of room for the terminating null that GetWindowText writes.
            var sb = new StringBuilder(len + 1);
            GetWindowText(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }
    }
}
