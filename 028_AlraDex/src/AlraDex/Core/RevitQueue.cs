using System;
using System.Windows;
using AlraDex.Core.Queue;
using AlraDex.Core.Watch;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace AlraDex.Core
{
    /// <summary>
    /// The add-in's one queue of work that needs the Revit API. Windows post their work here;
    /// it runs at once when a Revit call is already on the stack, otherwise in the turn Revit
    /// gives through an external event, whose handler drains the queue.
    /// </summary>
    public static class RevitQueue
    {
        private static WorkQueue<UIApplication> _queue;
        private static ExternalEvent _event;
        private static UIControlledApplication _host;

        /// <summary>The application of the last turn, reused for work that runs at once.</summary>
        private static UIApplication _application;

        // Held as an object, so the queue itself never needs WPF loaded.
        private static object _workWindow;

        /// <summary>
        /// Creates the external event and the queue; must run where the Revit API is allowed
        /// (the add-in's start). With the application, a refused request is asked again while
        /// Revit idles.
        /// </summary>
        public static void Start(UIControlledApplication app = null)
        {
            if (_queue != null) return;
            var handler = new Handler();
            _event = ExternalEvent.Create(handler);
            _queue = new WorkQueue<UIApplication>(handler, () => RevitCallStack.Inside() ? _application : null);
            _queue.Failed = (what, ex) => Diagnostics.Line("очередь Revit: «" + what + "» сорвалось: " + ex.GetType().Name + ": " + ex.Message);
            _queue.Queued += (what, quiet) => Waiting();
            if (app == null) return;
            _host = app;
            app.Idling += OnIdling;
        }

        /// <summary>Cancels what is pending and lets the external event go.</summary>
        public static void Stop()
        {
            if (_host != null)
            {
                try { _host.Idling -= OnIdling; } catch { }
                _host = null;
            }
            var queue = _queue;
            _queue = null;
            if (queue != null) queue.CancelAll();
            try { if (_event != null) _event.Dispose(); } catch { }
            _event = null;
            _application = null;
            QueueState.SetWaiting(false);
        }

        /// <summary>The window whose work is running now, or null.</summary>
        public static Window WorkWindow
        {
            get { return InWork ? _workWindow as Window : null; }
        }

        /// <summary>True while the queued work of a window runs.</summary>
        internal static bool WindowAtWork
        {
            get { return InWork && _workWindow != null; }
        }

        /// <summary>True while queued work runs on the Revit thread.</summary>
        public static bool InWork
        {
            get { var queue = _queue; return queue != null && queue.InWork; }
        }

        public static void Post(Action<UIApplication> action, string what)
        {
            Queue().Post(Owned(null, action), what);
        }

        public static void Post(Window owner, Action<UIApplication> action, string what)
        {
            Queue().Post(Owned(owner, action), what);
        }

        /// <summary>Posts with the gate held (its element disabled) until the work has run or been dropped.</summary>
        public static void Post(Window owner, WorkGate gate, Action<UIApplication> action, string what)
        {
            Queue().Post(gate, Owned(owner, action), what);
        }

        /// <summary>A read of the model for a window: queued like any work, but not counted as waiting.</summary>
        public static void Poll(Window owner, Action<UIApplication> action, string what)
        {
            Queue().Post(Owned(owner, action), what, true);
        }

        /// <summary>
        /// Queues a delivery for a later turn, never at once. False when there is no queue to take
        /// it; dropped runs when the queue discards it unrun.
        /// </summary>
        public static bool Deliver(Window window, Action<UIApplication> action, Action dropped, string what)
        {
            var queue = _queue;
            if (queue == null || action == null) return false;
            queue.Defer(Owned(window, action), what, true, dropped);
            return true;
        }

        private static WorkQueue<UIApplication> Queue()
        {
            var queue = _queue;
            if (queue == null) throw new InvalidOperationException("Очередь работы с Revit не запущена.");
            return queue;
        }

        private static Action<UIApplication> Owned(object owner, Action<UIApplication> action)
        {
            if (action == null) throw new ArgumentNullException("action");
            return delegate (UIApplication app)
            {
                // Nested work hands the outer window back when it ends.
                var outer = _workWindow;
                _workWindow = owner;
                try { action(app); }
                finally { _workWindow = outer; }
            };
        }

        private static void Waiting()
        {
            var queue = _queue;
            QueueState.SetWaiting(queue != null && queue.WaitingSince != null);
        }

        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            var queue = _queue;
            if (queue == null) return;
            queue.RaiseAgain();
            Waiting();
        }

        private sealed class Handler : IExternalEventHandler, IQueueSignal
        {
            public void Execute(UIApplication app)
            {
                var queue = _queue;
                if (queue == null) return;
                _application = app;
                queue.Drain(app);
                Waiting();
                // Work that just ran may have freed windows whose deliveries were held back.
                try { Wake(); } catch { }
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static void Wake()
            {
                ModelWatch.WakeAll();
            }

            public string GetName()
            {
                return "AlraDex";
            }

            public bool Raise()
            {
                var raised = _event;
                if (raised == null) return false;
                ExternalEventRequest request = raised.Raise();
                return request == ExternalEventRequest.Accepted || request == ExternalEventRequest.Pending;
            }
        }
    }
}
