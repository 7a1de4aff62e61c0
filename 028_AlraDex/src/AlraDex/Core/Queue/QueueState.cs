using System;

namespace AlraDex.Core.Queue
{
    /// <summary>
    /// Состояние сеанса выгрузки в очередь: стоит ли он под ожиданием.
    /// </summary>
    public static class QueueState
    {
        static bool _waiting;

        /// <summary>
        /// Сеанс выгрузки поставлен в ожидание.
        /// </summary>
        public static bool Waiting => _waiting;

        internal static void SetWaiting(bool value)
        {
            if (_waiting == value) return;
            _waiting = value;
            // A subscriber exception is swallowed so changing the state never fails the caller.
            try { WaitingChanged?.Invoke(); }
            catch { }
        }

        /// <summary>
        /// Изменилось значение <see cref="Waiting"/>. Может подниматься из любого потока —
        /// подписчики сами переходят в свой поток.
        /// </summary>
        public static event Action WaitingChanged;
    }

    /// <summary>
    /// Гасит повторы одного и того же отказа: уведомление об отказе отдаётся только при
    /// первой встрече или при смене причины, пока операция снова не пройдёт.
    /// </summary>
    public sealed class RefusalNotes
    {
        // Привязка к владельцу, не к фиксированному ключу: отказы разных владельцев
        // не глушат друг друга.
        readonly System.Runtime.CompilerServices.ConditionalWeakTable<object,
            System.Collections.Generic.Dictionary<string, string>> _last =
            new System.Runtime.CompilerServices.ConditionalWeakTable<object,
                System.Collections.Generic.Dictionary<string, string>>();

        /// <summary>
        /// Отдать ли уведомление сейчас. Истина — на первую встречу указанного отказа
        /// у этого владельца (или с новой причиной); повтор той же причины до вызова
        /// <see cref="Worked"/> — ложь.
        /// </summary>
        public bool Refused(object owner, string what, string reason)
        {
            // Без владельца повторы не отслеживаются: уведомление отдаётся всегда.
            if (owner == null) return true;
            // Null what and reason are treated as empty strings, so null and "" count as the same
            // refusal.
            what = what ?? string.Empty;
            reason = reason ?? string.Empty;
            // One lock guards both the weak table and the per-owner dictionaries, which are not
            // thread-safe themselves.
            lock (_last)
            {
                // The owner is held weakly; once it is collected its refusal history disappears
                // with it.
                var slot = _last.GetValue(owner, key =>
                    new System.Collections.Generic.Dictionary<string, string>
                        (System.StringComparer.Ordinal));
                if (slot.TryGetValue(what, out var prev)
                    && string.Equals(prev, reason, StringComparison.Ordinal))
                    return false;
                // A new or changed reason is stored, so the next identical refusal is suppressed.
                slot[what] = reason;
                return true;
            }
        }

        /// <summary>
        /// Операция прошла: последний отказ забывается, и следующий отказ с тем же
        /// описанием снова будет показан.
        /// </summary>
        public void Worked(object owner, string what)
        {
            if (owner == null) return;
            lock (_last)
            {
                // An owner with no recorded refusals is left untouched.
                if (_last.TryGetValue(owner, out var slot))
                    slot.Remove(what ?? string.Empty);
            }
        }
    }

    /// <summary>
    /// Узнаёт, что текущий поток сейчас стоит внутри вызова Revit: по стеку вызовов ищет
    /// обработчик события Revit (параметр-наследник <see cref="EventArgs"/> из
    /// <b>Autodesk.Revit.*</b>) или реализацию входного интерфейса Revit.
    /// </summary>
    public static class RevitCallStack
    {
        // Входные интерфейсы Revit, через которые надстройки получают управление
        static readonly string[] EntryInterfaces =
        {
            "Autodesk.Revit.UI.IExternalCommand",
            "Autodesk.Revit.UI.IExternalEventHandler",
            "Autodesk.Revit.UI.IExternalApplication",
            "Autodesk.Revit.DB.IExternalDBApplication",
            "Autodesk.Revit.DB.IUpdater",
        };

        // Кэш ответов по дескриптору метода
        static readonly object Gate = new object();
        /// <summary>
        /// Cached by method handle so each stack walk reflects over a given method only once.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<RuntimeMethodHandle, bool> Known =
            new System.Collections.Generic.Dictionary<RuntimeMethodHandle, bool>();

        const string RevitNamespace = "Autodesk.Revit.";

        public static bool Inside() => Find() != null;

        /// <summary>
        /// Полное имя входного метода Revit, через который сейчас идёт работа, или <c>null</c>.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string Find()
        {
            System.Diagnostics.StackFrame[] frames;
            // Line info is skipped; only method identity is needed. Any failure reads as "not
            // inside Revit".
            try { frames = new System.Diagnostics.StackTrace(false).GetFrames(); }
            catch { return null; }
            if (frames == null) return null;

            // Frames run innermost first, so the nearest Revit entry point on the stack is
            // returned.
            foreach (var frame in frames)
            {
                System.Reflection.MethodBase method;
                try { method = frame?.GetMethod(); } catch { continue; }
                if (method != null && IsEntry(method))
                    return Describe(method);
            }
            return null;
        }

        public static bool IsEntry(System.Reflection.MethodBase method)
        {
            if (method == null) return false;

            RuntimeMethodHandle handle;
            try { handle = method.MethodHandle; }
            catch { return Check(method); } // Без дескриптора — без кэширования

            // The check runs outside the lock; two threads may compute the same answer, and the
            // second write just overwrites it.
            lock (Gate)
            {
                if (Known.TryGetValue(handle, out bool answer)) return answer;
            }

            bool result = Check(method);
            lock (Gate) { Known[handle] = result; }
            return result;
        }

        public static string Describe(System.Reflection.MethodBase method)
        {
            if (method == null) return string.Empty;
            try
            {
                var type = method.DeclaringType;
                return (type == null ? string.Empty : type.FullName + ".") + method.Name;
            }
            catch { return method.Name; }
        }

        static bool Check(System.Reflection.MethodBase method)
        {
            try
            {
                // Обработчик события Revit: параметр — аргументы события из пространства
                // имён Autodesk.Revit.
                foreach (var p in method.GetParameters())
                {
                    var type = p.ParameterType;
                    // Only parameters deriving from EventArgs count, so plain Revit-typed
                    // parameters do not mark a method as a handler.
                    if (type == null || !typeof(EventArgs).IsAssignableFrom(type)) continue;
                    if ((type.Namespace ?? string.Empty).StartsWith(
                            RevitNamespace, StringComparison.Ordinal))
                        return true;
                }

                var instance = method as System.Reflection.MethodInfo;
                var declaring = method.DeclaringType;
                // Only instance methods of concrete types can implement an interface method, so
                // anything else is rejected before building the map.
                if (instance == null || declaring == null || method.IsStatic || declaring.IsInterface)
                    return false;

                // Карта интерфейсов: метод — вход, если он реализует метод одного из
                // входных интерфейсов Revit
                foreach (var iface in declaring.GetInterfaces())
                {
                    if (System.Array.IndexOf(EntryInterfaces, iface.FullName) < 0) continue;
                    var map = declaring.GetInterfaceMap(iface);
                    foreach (var target in map.TargetMethods)
                        if (target != null && target.MethodHandle == instance.MethodHandle)
                            return true;
                }
            }
            catch { /* повреждённое описание — это не вход */ }
            return false;
        }
    }

    /// <summary>
    /// Закрытие окна с пометкой: обработчик Closing окна может узнать через
    /// <see cref="IsWithDocument"/>, что закрытие начато <see cref="WithDocument"/>.
    /// </summary>
    public static class WindowClosing
    {
        // Слабые ссылки: метка не удерживает окно
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Window, object> Marked =
            new System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Window, object>();

        static readonly object Mark = new object();

        /// <summary>Закрывает окно, предварительно пометив его.</summary>
        /// <param name="window">Закрываемое окно.</param>
        /// <remarks>Если окно отменяет закрытие, метка снимается.</remarks>
        public static void WithDocument(System.Windows.Window window)
        {
            if (window == null) return;

            lock (Marked)
            {
                // Remove then Add because Add throws when the window is already in the table.
                Marked.Remove(window);
                Marked.Add(window, Mark);
            }

            var cancelled = false;
            // Records the final Cancel value seen; if any Closing handler cancels, the mark is
            // removed afterwards.
            System.ComponentModel.CancelEventHandler closing = (sender, args) => cancelled = args.Cancel;
            window.Closing += closing;
            try { window.Close(); }
            finally
            {
                // Unsubscribed in finally so the handler never outlives this call, even if Close
                // throws.
                window.Closing -= closing;
                if (cancelled)
                    lock (Marked) { Marked.Remove(window); }
            }
        }

        /// <summary>
        /// Начато ли закрытие <paramref name="window"/> через <see cref="WithDocument"/>.
        /// </summary>
        /// <param name="window">Проверяемое окно.</param>
        /// <returns><c>true</c>, если окно задано и помечено; иначе <c>false</c>.</returns>
        public static bool IsWithDocument(System.Windows.Window window)
        {
            if (window == null) return false;
            // The mark stays after a completed close; with weak keys it goes away once the window
            // is collected.
            lock (Marked) return Marked.TryGetValue(window, out _);
        }
    }
}
