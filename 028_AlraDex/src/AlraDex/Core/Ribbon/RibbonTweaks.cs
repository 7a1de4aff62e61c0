/*
 * Holds ribbon adjustments that may fail because the target items do not exist yet: icon-only
 * buttons, kept sizes, panel styles, unwrapped titles, and highlighting the current section in a
 * list. Callers register requests through IconOnly, KeepSize, PanelRule and MarkCurrent. Arm
 * applies them once. If any remain, Arm subscribes to Revit's Idling event, and the handler
 * retries at most every 500 ms until nothing is pending or 60 seconds have passed since Arm. A
 * request that succeeds is removed from its collection, and Pending checks all of them. If the
 * current-section request is still unresolved when retrying stops, GaveUp fires at most once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Batching;

namespace AlraDex.Core.Ribbon
{
    /// <summary>
    /// Поправки к ленте, которые в обычной настройке сделать нельзя.
    /// </summary>
    public static class RibbonTweaks
    {
        /// <summary>
        /// Retry deadline, counted from the call to Arm.
        /// </summary>
        static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Minimum gap between two Idling retries.
        /// </summary>
        static readonly TimeSpan Throttle = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Button names still waiting for ShowText = false. Duplicates are allowed, and each copy
        /// is removed when its own pass finds the button.
        /// </summary>
        static readonly List<string> Queue = new List<string>();
        /// <summary>
        /// Maps item name to minimum width. A repeated KeepSize for the same name overwrites the
        /// width.
        /// </summary>
        static readonly Dictionary<string, double> Fixed = new Dictionary<string, double>();
        /// <summary>
        /// Panel style rules that failed and wait for a retry, keyed by panel name.
        /// </summary>
        static readonly Dictionary<string, PanelFlags> Panels = new Dictionary<string, PanelFlags>();
        static UIControlledApplication _app;
        /// <summary>
        /// Moment after which Idling stops retrying, even if requests remain.
        /// </summary>
        static DateTime _until;
        /// <summary>
        /// Earliest time for the next Idling pass. It starts at DateTime.MinValue, so the first
        /// Idling pass always runs.
        /// </summary>
        static DateTime _next;
        static string _currentList;
        static string _currentItem;
        /// <summary>
        /// Set by every call to Arm, even when it returns early. MarkCurrent uses it to tell
        /// whether the retry window has already been set up.
        /// </summary>
        static bool _armed;
        /// <summary>
        /// True only while OnIdling is attached to Idling.
        /// </summary>
        static bool _listening;
        /// <summary>
        /// Stays false until UnwrapTitles reports at least one title. Until then, Pending stays
        /// true.
        /// </summary>
        static bool _titlesDone;

        /// <summary>Кнопка рисуется только иконкой.</summary>
        public static void IconOnly(string buttonName)
        {
            // Кнопки ещё может не быть на ленте — очередь применяется из Idling.
            if (!string.IsNullOrEmpty(buttonName))
                Queue.Add(buttonName);
        }

        /// <summary>Запоминает элемент, размер которого надо удержать; применяется, как только элемент найдётся.</summary>
        public static void KeepSize(string itemName, double minWidth = 0)
        {
            // The default minWidth of 0 is stored as given and passed on to AdRibbon.KeepSize.
            if (!string.IsNullOrEmpty(itemName))
                Fixed[itemName] = minWidth;
        }

        /// <summary>
        /// Стиль панели: пробует сразу, не вышло — откладывает до Idling.
        /// </summary>
        public static void PanelRule(string panelName, string[] add, string[] remove)
        {
            // An empty panel name is ignored and nothing is stored.
            if (string.IsNullOrEmpty(panelName))
                return;

            var flags = new PanelFlags { Add = add, Remove = remove };
            bool applied;
            // Any exception, including one from FindPanel, counts as not applied, so the rule is
            // deferred.
            try { applied = AdRibbon.PanelStyle(AdRibbon.FindPanel("AlraDex", panelName), add, remove); }
            catch { applied = false; }

            // A success also drops any older deferred rule for this panel. A failure replaces it,
            // so only the latest add/remove pair is retried.
            if (applied)
                Panels.Remove(panelName);
            else
                Panels[panelName] = flags;
        }

        /// <summary>
        /// Выделить текущий раздел в списке не удалось.
        /// </summary>
        public static event Action GaveUp;

        /// <summary>Отказ по текущему разделу.</summary>
        public static bool CurrentGaveUp { get; private set; }

        /// <summary>Выделение текущего раздела хоть раз удалось.</summary>
        public static bool CurrentWorks { get; private set; }

        /// <summary>
        /// Отмечает текущий раздел и пробует выделить его сразу; не вышло — повтор из Idling.
        /// </summary>
        public static bool MarkCurrent(string listName, string itemName)
        {
            // A new mark replaces any earlier unresolved one, so only the last requested section
            // is retried.
            _currentList = listName;
            _currentItem = itemName;

            if (TryCurrent())
                return true;

            // Gives up at once only if Arm has run and no Idling handler is attached, because then
            // no retry will come. Before Arm, the request waits for Arm.
            if (_armed && !_listening && !CurrentGaveUp)
                GiveUpCurrent(); // Arm уже кончился — ждать больше некого

            return false;
        }

        static bool TryCurrent()
        {
            // No request counts as success, so Apply and MarkCurrent treat it as done.
            if (_currentList == null)
                return true;

            bool ok;
            try { ok = AdRibbon.SetCurrent("AlraDex", _currentList, _currentItem); }
            catch { ok = false; }
            if (!ok)
                return false;

            // A success clears the request and sets CurrentWorks for good. Later failures then
            // never raise GaveUp.
            _currentList = null;
            _currentItem = null;
            CurrentWorks = true;
            return true;
        }

        static void GiveUpCurrent()
        {
            _currentList = null;
            _currentItem = null;

            // The request is always dropped. The event fires only if highlighting never worked and
            // has not been given up before. Exceptions thrown by subscribers are swallowed.
            if (CurrentWorks || CurrentGaveUp)
                return;

            CurrentGaveUp = true;
            Diagnostics.Line("лента: выделить открытый раздел в списке не вышло, отмечаю галочкой на иконке");
            try { GaveUp?.Invoke(); }
            catch { }
        }

        static bool Pending
        {
            get
            {
                // True while any request of any kind is outstanding. This decides both whether Arm
                // subscribes and whether OnIdling keeps listening.
                return Queue.Count > 0
                    || Fixed.Count > 0
                    || Panels.Count > 0
                    || _currentList != null
                    || !_titlesDone;
            }
        }

        /// <summary>Минута с запуска Revit, чтобы не крутиться вечно.</summary>
        public static void Arm(UIControlledApplication app)
        {
            // Set before the early return, so MarkCurrent calls after this give up instead of
            // waiting.
            _armed = true;

            // With a null app nothing is scheduled, and registered requests simply stay in their
            // collections.
            if (!Pending || app == null)
                return;

            _app = app;
            _until = DateTime.UtcNow + Window;
            _next = DateTime.MinValue;

            // One immediate pass. If everything succeeds, no Idling subscription is made.
            try { Apply(); }
            catch { }

            if (!Pending)
                return;

            try
            {
                // If subscribing throws, no retry can happen, so an open current-section request
                // is given up now. The other requests are left as they are.
                app.Idling += OnIdling;
                _listening = true;
            }
            catch
            {
                if (_currentList != null) GiveUpCurrent();
            }
        }

        static void OnIdling(object sender, IdlingEventArgs e)
        {
            DateTime now = DateTime.UtcNow;

            // Throttle. After a pass at t = 0 s, Idling events before t = 0.5 s return at once.
            if (now < _next)
                return;
            _next = now + Throttle;

            try { Apply(); }
            catch { }

            // Keeps listening while something is pending and the deadline has not passed.
            // Otherwise it detaches, even if requests other than the current section remain
            // unapplied.
            if (Pending && now <= _until)
                return;

            try { _app.Idling -= OnIdling; }
            catch { }
            _listening = false;
            if (_currentList != null)
                GiveUpCurrent();
        }

        static void Apply()
        {
            // Button hiding runs only when the ribbon root exposes a Tabs collection. If it
            // doesn't, the queue waits for the next pass.
            if (Queue.Count > 0)
            {
                var tabs = AdRibbon.Prop(AdRibbon.Root(), "Tabs") as IEnumerable;
                if (tabs != null)
                {
                    // Iterates backwards so RemoveAt does not shift the indices still to be
                    // visited.
                    for (int i = Queue.Count - 1; i >= 0; i--)
                        if (Hide(tabs, Queue[i]))
                            Queue.RemoveAt(i);
                }
            }

            // Iterates over a copy of the keys so entries can be removed inside the loop. An
            // exception here skips the rest of Apply for this pass, because both callers catch it.
            foreach (var name in new List<string>(Fixed.Keys))
            {
                if (AdRibbon.KeepSize(AdRibbon.FindItem("AlraDex", null, name), Fixed[name]))
                    Fixed.Remove(name);
            }

            foreach (var panelName in new List<string>(Panels.Keys))
            {
                var f = Panels[panelName];
                if (AdRibbon.PanelStyle(AdRibbon.FindPanel("AlraDex", panelName), f.Add, f.Remove))
                    Panels.Remove(panelName);
            }

            // Titles count as done once UnwrapTitles returns a positive count. Zero means try
            // again later.
            if (!_titlesDone && AdRibbon.UnwrapTitles("AlraDex") > 0)
                _titlesDone = true;

            // Runs last, after the other ribbon changes of this pass.
            TryCurrent();
        }

        /// <summary>Прячет кнопку в ленте; true — кнопка нашлась сейчас.</summary>
        static bool Hide(IEnumerable tabs, string name)
        {
            // Walks tabs, then panels, then each panel's Source.Items. It stops at the first
            // button that matches, so each call changes at most one button.
            foreach (var tab in tabs)
            {
                var panels = AdRibbon.Prop(tab, "Panels") as IEnumerable;
                if (panels == null)
                    continue;

                foreach (var panel in panels)
                {
                    var src = AdRibbon.Prop(panel, "Source");
                    var items = src != null ? AdRibbon.Prop(src, "Items") as IEnumerable : null;
                    if (items != null && HideIn(items, name))
                        return true;
                }
            }

            return false;
        }

        static bool HideIn(IEnumerable items, string name)
        {
            foreach (var item in items)
            {
                if (item == null)
                    continue;

                // Id элемента кончается на «%» и имя кнопки.
                string id = AdRibbon.IdOf(item);
                // Ordinal suffix match. Name "Foo" matches any id ending in "%Foo", but not one
                // ending in "%foo".
                if (!string.IsNullOrEmpty(id) && id.EndsWith("%" + name, StringComparison.Ordinal))
                {
                    // Свойство ищется отражением; нет его или оно только для чтения —
                    // кнопка не трогается.
                    try
                    {
                        // Returning false leaves the name in the queue, so the next pass tries
                        // again.
                        var prop = item.GetType().GetProperty("ShowText");
                        if (prop == null || !prop.CanWrite)
                            return false;
                        prop.SetValue(item, false, null);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }

                // Nested Items collections are searched depth-first, so buttons inside compound
                // items are found too.
                var sub = AdRibbon.Prop(item, "Items") as IEnumerable;
                if (sub != null && HideIn(sub, name))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The add and remove lists of a deferred PanelRule, reused unchanged on each retry.
        /// </summary>
        sealed class PanelFlags
        {
            public string[] Add;
            public string[] Remove;
        }
    }
}
