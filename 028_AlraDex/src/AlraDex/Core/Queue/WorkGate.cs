using System;
using System.Runtime.CompilerServices;
using System.Windows;

namespace AlraDex.Core.Queue
{
    // Counts work in flight for one UI element. While any is pending the element is
    // disabled; when the last piece leaves, the element gets back what it had.
    public sealed class WorkGate
    {
        private readonly object _lock = new object();
        private int _count;

        public bool Busy
        {
            get { lock (_lock) { return _count > 0; } }
        }

        // Raised when the gate closes (first Enter) or opens (last Leave).
        // Fired outside the lock, after the count has changed.
        public event Action Changed;

        public void Enter()
        {
            bool opened;
            lock (_lock)
            {
                _count++;
                // Only the 0-to-1 transition reports a change, so two overlapping Enters disable
                // the element once and one later Leave does not reopen it.
                opened = _count == 1;
            }
            if (opened) Raise();
        }

        // Extra Leaves are ignored - the gate only ever counts its own Enters and
        // cannot go negative, so a mis-paired release cannot open the window early.
        public void Leave()
        {
            bool closed;
            lock (_lock)
            {
                // Returning inside the lock also skips Raise, so an unmatched Leave fires no
                // Changed.
                if (_count == 0) return;
                _count--;
                closed = _count == 0;
            }
            if (closed) Raise();
        }

        private void Raise()
        {
            // Copied to a local so a handler removed on another thread between the null test and
            // the call cannot null it out.
            var changed = Changed;
            if (changed == null) return;
            // A throwing handler must not escape Enter or Leave, or the caller's count would be
            // left unpaired with its release.
            try { changed(); } catch { }
        }

        // Weakly keyed, so the gate lives exactly as long as its element.
        private static readonly ConditionalWeakTable<UIElement, WorkGate> Elements = new ConditionalWeakTable<UIElement, WorkGate>();

        public static WorkGate Of(UIElement element)
        {
            if (element == null) throw new ArgumentNullException("element");
            lock (Elements)
            {
                WorkGate gate;
                if (Elements.TryGetValue(element, out gate)) return gate;
                gate = new WorkGate();
                // The hold is kept alive only by the gate's Changed delegate, and the gate only by
                // the weak table entry for the element.
                var hold = new EnabledHold(element, gate);
                gate.Changed += hold.Sync;
                Elements.Add(element, gate);
                return gate;
            }
        }

        // Disables the element while its gate is busy and restores the local IsEnabled
        // value it had before (or clears it when there was none).
        private sealed class EnabledHold
        {
            private readonly UIElement _element;
            private readonly WorkGate _gate;
            private bool _held;
            private object _saved;

            public EnabledHold(UIElement element, WorkGate gate)
            {
                _element = element;
                _gate = gate;
            }

            public void Sync()
            {
                // Carried to the element's own thread. The turn re-reads the count
                // rather than remembering what it was asked.
                if (!_element.CheckAccess())
                {
                    try { _element.Dispatcher.BeginInvoke(new Action(Sync)); } catch { }
                    return;
                }
                // Reads the live state, so several queued Syncs from rapid Enter/Leave pairs
                // settle on the current count and the later ones return at the _held check.
                bool wanted = _gate.Busy;
                if (wanted == _held) return;
                if (wanted)
                {
                    var local = _element.ReadLocalValue(UIElement.IsEnabledProperty);
                    // A bound IsEnabled is left alone.
                    if (local is System.Windows.Expression) return;
                    _saved = local;
                    _element.IsEnabled = false;
                    _held = true;
                }
                else
                {
                    // Cleared before restoring so a reentrant Sync raised by the property change
                    // sees the settled state.
                    _held = false;
                    // UnsetValue means no local value existed; clearing rather than setting lets
                    // styles and inheritance decide IsEnabled again.
                    if (_saved == DependencyProperty.UnsetValue) _element.ClearValue(UIElement.IsEnabledProperty);
                    else _element.SetValue(UIElement.IsEnabledProperty, _saved);
                    _saved = null;
                }
            }
        }
    }
}
