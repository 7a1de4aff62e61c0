using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace App.Store
{
    /// <summary>
    /// Counts overlapping busy spans. Changed fires only when the count goes 0→1 or 1→0, so nested
    /// Acquire/Release pairs raise nothing in between.
    /// </summary>
    public sealed class BusyCounter
    {
        private readonly object _lock = new object();

        private int _count;

        // Subscribers run OUTSIDE the lock, so a handler that calls Busy or another counter
        // method can't deadlock.
        public event Action? Changed;

        public bool Busy
        {
            get { lock (_lock) return _count > 0; }
        }

        public void Acquire()
        {
            bool raise;

            lock (_lock)
            {
                raise = ++_count == 1;
            }

            // The handler may run after the count has moved on again, so subscribers should
            // re-read Busy rather than trust the transition.
            if (raise) OnChanged();
        }

        public void Release()
        {
            bool raise;

            lock (_lock)
            {
                // An unmatched Release is ignored, so the count never drops below zero.
                if (_count == 0) return;
                raise = --_count == 0;
            }

            if (raise) OnChanged();
        }

        private void OnChanged()
        {
            var handler = Changed;
            if (handler is null) return;

            try { handler(); }
            catch { /* a subscriber must not take the counter down with it */ }
        }

        private static readonly ConditionalWeakTable<UIElement, BusyCounter> Elements = new();

        // One counter per element; the counter lives as long as its element.
        public static BusyCounter ForElement(UIElement element)
        {
            if (element is null) throw new ArgumentNullException(nameof(element));

            // Locked so two callers can't both create a counter for one element;
            // ConditionalWeakTable.Add throws on a duplicate key.
            lock (Elements)
            {
                if (Elements.TryGetValue(element, out var gate))
                    return gate;

                gate = new BusyCounter();
                var enabler = new ElementEnabler(element, gate);
                // The counter's Changed delegate is what keeps the enabler alive.
                gate.Changed += enabler.Apply;
                Elements.Add(element, gate);
                return gate;
            }
        }

        // Disables the element while the counter is busy and restores the element's own local
        // value afterwards. Off the element's thread the update is posted to its dispatcher.
        private sealed class ElementEnabler
        {
            private readonly UIElement _element;
            private readonly BusyCounter _gate;
            private bool _held;
            private object? _saved;

            public ElementEnabler(UIElement element, BusyCounter gate)
            {
                _element = element;
                _gate = gate;
            }

            public void Apply()
            {
                if (!_element.CheckAccess())
                {
                    // If posting throws, this update is dropped.
                    try { _element.Dispatcher.BeginInvoke(new Action(Apply)); }
                    catch { }
                    return;
                }

                var busy = _gate.Busy;
                // Stale or repeated notifications land here and change nothing.
                if (busy == _held) return;

                if (busy)
                {
                    // UnsetValue means no local value. On release that is cleared rather than set,
                    // so styles and inheritance take over again.
                    var local = _element.ReadLocalValue(UIElement.IsEnabledProperty);
                    if (local is System.Windows.Expression) return; // data-bound: not ours to take
                    _saved = local;
                    _element.IsEnabled = false;
                    _held = true;
                }
                else
                {
                    _held = false;
                    if (_saved == DependencyProperty.UnsetValue)
                        _element.ClearValue(UIElement.IsEnabledProperty);
                    else
                        _element.SetValue(UIElement.IsEnabledProperty, _saved);
                    _saved = null;
                }
            }
        }
    }
}
