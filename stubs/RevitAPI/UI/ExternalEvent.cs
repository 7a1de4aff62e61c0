// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host side: Raise() only marks the event as pending. The host runs the pending handlers, in the
// order they were raised, with `ExternalEvent.RunPending(uiApplication)` — what Revit does when
// it is next idle. A handler that throws does not stop the others; RunPending returns how many ran.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest
    {
        Accepted,
        Pending,
        Denied,
        TimedOut,
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    public class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler)
        {
            _handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(handler));
            }

            return new ExternalEvent(handler);
        }

        public ExternalEventRequest Raise()
        {
            lock (Raised)
            {
                if (_disposed)
                {
                    return ExternalEventRequest.Denied;
                }

                if (Raised.Contains(this))
                {
                    return ExternalEventRequest.Pending;
                }

                Raised.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose()
        {
            lock (Raised)
            {
                _disposed = true;
                Raised.Remove(this);
            }
        }

        /// <summary>Host-side: runs the handlers of every raised event once, oldest first.</summary>
        public static int RunPending(UIApplication application)
        {
            List<ExternalEvent> due;
            lock (Raised)
            {
                due = new List<ExternalEvent>(Raised);
                Raised.Clear();
            }

            foreach (ExternalEvent raised in due)
            {
                try
                {
                    raised._handler.Execute(application);
                }
                catch (Exception)
                {
                    // Revit reports the exception and goes on with the next handler.
                }
            }

            return due.Count;
        }
    }
}
