using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlraDex.Core.Queue
{
    // A one-worker executor for work that must run on the owner thread under a host
    // context. Work runs at once when a context is available here; otherwise it is
    // queued and the signal is raised so a later Drain runs it.
    public sealed class WorkQueue<TContext> where TContext : class
    {
        // One drain's budget. A pass cut short by it signals again for the rest.
        public const int PassLimit = 100;

        private readonly object _gate = new object();
        private readonly Queue<Work> _pending = new Queue<Work>();
        private readonly IQueueSignal _signal;

        // Asks what context, if any, may be used right now. Only asked on the owner thread.
        private readonly Func<TContext> _outer;

        // Nested immediate runs reuse the ambient context instead of asking for another.
        private readonly int _owner;
        private int _depth;
        private TContext _current;

        private bool _needsRaise;

        // True between a Drain's start and the outermost Drain's finally.
        private bool _draining;

        public WorkQueue(IQueueSignal signal, Func<TContext> outer = null)
        {
            if (signal == null) throw new ArgumentNullException("signal");
            _signal = signal;
            _outer = outer;
            _owner = Thread.CurrentThread.ManagedThreadId;
        }

        // Receives the exceptions of posted and deferred work, which has no caller to see them.
        public Action<string, Exception> Failed { get; set; }

        // Raised after each enqueue with the work's description and whether it is quiet.
        public event Action<string, bool> Queued;

        // True while work is running on the owner thread.
        public bool InWork
        {
            get
            {
                // _depth is touched only on the owner thread, so the thread check keeps other
                // threads from reading it as their own.
                return _depth > 0 && IsOwnerThread;
            }
        }

        public bool IsOwnerThread
        {
            get { return Thread.CurrentThread.ManagedThreadId == _owner; }
        }

        public int Count
        {
            get
            {
                lock (_gate)
                {
                    return _pending.Count;
                }
            }
        }

        // The arrival time of the oldest pending work that is not quiet; null while a
        // pass is draining or nothing such is waiting.
        public DateTime? WaitingSince
        {
            get
            {
                lock (_gate)
                {
                    if (_draining) return null;
                    foreach (var work in _pending) if (!work.Quiet) return work.Queued;
                    return null;
                }
            }
        }

        // True when the last wakeup request was refused (the signal returned false or threw)
        // and work is still pending.
        public bool NeedsRaise
        {
            get { lock (_gate) { return _needsRaise && _pending.Count > 0; } }
        }

        public Task Run(Action<TContext> action, string what)
        {
            if (action == null) throw new ArgumentNullException("action");
            // Wrapped into the object-typed overload so plain actions share one code path; the
            // task completes with a null result.
            return Run<object>(context => { action(context); return null; }, what);
        }

        public Task<T> Run<T>(Func<TContext, T> func, string what)
        {
            return Run(func, what, false);
        }

        // Quiet work is enqueued like any other, but WaitingSince does not count it.
        public Task<T> Run<T>(Func<TContext, T> func, string what, bool quiet)
        {
            if (func == null) throw new ArgumentNullException("func");
            return Put(func, what, quiet, false, null);
        }

        // Queued like any other work, but with no caller to own an exception: a work
        // function that throws is reported through Failed and the pass goes on.
        public void Post(Action<TContext> action, string what)
        {
            Post(action, what, false);
        }

        public void Post(Action<TContext> action, string what, bool quiet)
        {
            if (action == null) throw new ArgumentNullException("action");
            // Put may run the work at once here, in which case Reported swallows the exception and
            // the returned task is discarded.
            Put(Reported(action, what), what, quiet, false, null);
        }

        // Always queued, never run at once, even when a context is available here.
        public void Defer(Action<TContext> action, string what)
        {
            Defer(action, what, false);
        }

        public void Defer(Action<TContext> action, string what, bool quiet)
        {
            if (action == null) throw new ArgumentNullException("action");
            Put(Reported(action, what), what, quiet, true, null);
        }

        // As Defer, and dropped runs when the work is cancelled instead of run.
        public void Defer(Action<TContext> action, string what, bool quiet, Action dropped)
        {
            if (action == null) throw new ArgumentNullException("action");
            Put(Reported(action, what), what, quiet, true, dropped);
        }

        // Holds the gate from posting until the work has run or been cancelled.
        public void Post(WorkGate gate, Action<TContext> action, string what)
        {
            if (action == null) throw new ArgumentNullException("action");
            if (gate == null) { Post(action, what); return; }
            gate.Enter();
            // Both the run and a cancel can call release; the exchange lets only the first one
            // call Leave, so the gate is entered and left exactly once.
            var released = 0;
            Action release = delegate { if (Interlocked.Exchange(ref released, 1) == 0) gate.Leave(); };
            try
            {
                Put<object>(delegate (TContext context)
                {
                    Exception error = null;
                    try { action(context); }
                    catch (Exception ex) { error = ex; }
                    finally { release(); }
                    if (error != null) Report(what, error);
                    return null;
                }, what, false, false, release);
            }
            catch { release(); throw; }
        }

        public int Drain(TContext context)
        {
            // Owner thread only.
            if (!IsOwnerThread) return 0;
            var drained = 0;
            var stopped = false;
            TContext outer;
            lock (_gate)
            {
                _needsRaise = false;
                // Work enqueued while this drain runs joins this pass.
                _draining = true;
            }
            // Saving and restoring _current lets a Drain called from inside running work nest and
            // then hand back the outer context.
            outer = _current;
            _current = context;
            _depth++;
            try
            {
                for (;;)
                {
                    Work work;
                    lock (_gate)
                    {
                        if (_pending.Count == 0) break;
                        // The limit is checked before dequeuing, so a pass runs at most 100 items;
                        // with 250 pending, three drains are needed.
                        if (drained >= PassLimit) { stopped = true; break; }
                        work = _pending.Dequeue();
                    }
                    // Executed outside the lock so work can enqueue more work without deadlocking;
                    // that new work is picked up in this same loop.
                    work.Execute(context);
                    drained++;
                }
            }
            finally
            {
                _depth--;
                _current = outer;
                // Settles once the outermost drain is done.
                lock (_gate) { _draining = _depth > 0; }
            }
            // A pass cut short by its budget left work behind; ask for another turn.
            if (stopped) Signal();
            return drained;
        }

        // Signals again only when the last signal was refused and work is pending.
        public bool RaiseAgain()
        {
            // Returns true when no retry is needed, so a false result always means a signal was
            // tried and refused.
            if (!NeedsRaise) return true;
            return Signal();
        }

        // Signals only when work is pending and no drain is running.
        public bool Remind()
        {
            lock (_gate)
            {
                if (_draining || _pending.Count == 0) return true;
            }
            return Signal();
        }

        // Removes pending work only; work already running is not interrupted. Every
        // removed item is cancelled.
        public int CancelAll()
        {
            List<Work> dropped;
            lock (_gate)
            {
                dropped = new List<Work>(_pending);
                _pending.Clear();
                _needsRaise = false;
            }
            // Cancelled outside the lock, since cancel actions such as a gate's Leave can run
            // handlers.
            foreach (var work in dropped) work.Cancel();
            return dropped.Count;
        }

        private Task<T> Put<T>(Func<TContext, T> func, string what, bool quiet, bool defer, Action dropped)
        {
            // Deferred work skips the ambient context check so it never runs inside the caller's
            // current stack.
            var ambient = defer ? (TContext)null : ContextHere();
            if (ambient != null) return RunNow(func, ambient);
            var work = new Work<T>(func, what, DateTime.UtcNow, quiet, dropped);
            Enqueue(work);
            return work.Source.Task;
        }

        private Func<TContext, object> Reported(Action<TContext> action, string what)
        {
            return delegate (TContext context)
            {
                try { action(context); }
                catch (Exception ex) { Report(what, ex); }
                return null;
            };
        }

        private TContext ContextHere()
        {
            if (!IsOwnerThread) return null;
            // Inside running work the ambient context is reused even if _outer would now return
            // null.
            if (_depth > 0) return _current;
            if (_outer == null) return null;
            // The test itself must never break an enqueue.
            try { return _outer(); }
            catch { return null; }
        }

        private Task<T> RunNow<T>(Func<TContext, T> func, TContext context)
        {
            var outer = _current;
            _current = context;
            _depth++;
            try { return Task.FromResult(func(context)); }
            catch (Exception ex) { return Task.FromException<T>(ex); }
            finally { _depth--; _current = outer; }
        }

        private void Enqueue(Work work)
        {
            lock (_gate)
            {
                _pending.Enqueue(work);
            }
            try { var queued = Queued; if (queued != null) queued(work.What, work.Quiet); } catch { }
            // Each enqueue signals again even if a signal is already outstanding; Drain picks up
            // everything pending, whatever the number of signals.
            Signal();
        }

        private bool Signal()
        {
            bool requested;
            try { requested = _signal.Raise(); }
            catch { requested = false; }
            // A refused or failed request is remembered, so RaiseAgain can retry it.
            lock (_gate) { _needsRaise = !requested; }
            return requested;
        }

        private void Report(string what, Exception ex)
        {
            var failed = Failed;
            if (failed == null) return;
            try { failed(what, ex); } catch { }
        }

        private abstract class Work
        {
            private readonly Action _dropped;

            public abstract void Execute(TContext context);

            // Called by Cancel so the accounting is queue-side and can never depend on
            // the caller's catch supplying it.
            protected abstract void Abandon();

            protected Work(string what, DateTime queued, bool quiet, Action dropped)
            {
                What = what ?? string.Empty;
                Queued = queued;
                Quiet = quiet;
                _dropped = dropped;
            }

            public string What { get; private set; }
            public DateTime Queued { get; private set; }

            // Enqueued like any other work, but not counted by WaitingSince.
            public bool Quiet { get; private set; }

            public void Cancel()
            {
                Abandon();
                if (_dropped == null) return;
                try { _dropped(); } catch { }
            }
        }

        private sealed class Work<T> : Work
        {
            private readonly Func<TContext, T> _func;

            /// <summary>
            /// Continuations run asynchronously so an awaiter's code does not run inside the drain
            /// loop and stall the pass.
            /// </summary>
            public TaskCompletionSource<T> Source { get; } = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

            public Work(Func<TContext, T> func, string what, DateTime queued, bool quiet, Action dropped)
                : base(what, queued, quiet, dropped)
            {
                _func = func;
            }

            // A function is allowed to throw, and what it throws is the caller's to see -
            // rethrowing into the worker would stop the rest of the pass.
            public override void Execute(TContext context)
            {
                T result;
                try { result = _func(context); }
                catch (Exception ex) { Source.TrySetException(ex); return; }
                // TrySet rather than Set, so a result after a cancel (or the reverse) is ignored
                // instead of throwing.
                Source.TrySetResult(result);
            }

            protected override void Abandon()
            {
                Source.TrySetCanceled();
            }
        }
    }
}
