using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ApplicationHandoff = AlraDex.Core.Queue.IQueueSignal;

namespace App.Store
{
    // Runs work against a target on the owner thread: on the spot when a target resolves, else
    // queued FIFO until the owner drains the queue after the signal is raised.
    public sealed class WorkQueue<TTarget> where TTarget : class
    {
        /// <summary>
        /// Most items one Drain runs; the rest wait for the next raise. With 250 waiting the passes
        /// run 100, 100, then 50.
        /// </summary>
        public const int PassLimit = 100;

        private readonly ApplicationHandoff _signal;
        private readonly Func<TTarget?>? _outer;
        private readonly int _owner;

        // Fields below are touched under _gate; _current/_depth are owner-confined.
        private int _depth;
        private TTarget? _current;
        private bool _needsRaise;

        // True while the owner drains the queue.
        private bool _draining;

        private readonly object _gate = new();
        private readonly Queue<QueuedWork> _pending = new();

        // Quiet work keeps only the most recent failure per action, so a failure that repeats on
        // every drain is reported once.
        private readonly Dictionary<string, string> _quietFailures = new(StringComparer.Ordinal);

        public WorkQueue(ApplicationHandoff signal, Func<TTarget?>? outermost = null)
        {
            _signal = signal ?? throw new ArgumentNullException(nameof(signal));
            _outer = outermost;
            _owner = Thread.CurrentThread.ManagedThreadId;
        }

        // action, then the exception.
        public Action<string, Exception>? Failed { get; set; }

        // Deduplicated failures of quiet work. Falls back to Failed.
        public Action<string, Exception>? QuietFailed { get; set; }

        // What: the queued action's label. Quiet: whether the item is quiet. Raised after the
        // item is queued, outside the lock.
        public event Action<string, bool>? Queued;

        public bool InWork
        {
            // False off the owner thread even during a drain, since _depth belongs to the owner.
            get { return _depth > 0 && IsOwnerThread; }
        }

        public bool IsOwnerThread
        {
            get { return Thread.CurrentThread.ManagedThreadId == _owner; }
        }

        public int Count
        {
            get { lock (_gate) return _pending.Count; }
        }

        // When the oldest non-quiet item was queued; null while a drain runs or none waits.
        public DateTime? WaitingSince
        {
            get
            {
                lock (_gate)
                {
                    // Waiting items are being worked off, so none counts as waiting. Queued times
                    // are UTC.
                    if (_draining) return null;

                    foreach (var item in _pending)
                    {
                        if (!item.Quiet) return item.Queued;
                    }

                    return null;
                }
            }
        }

        public bool NeedsRaise
        {
            // True only when the last raise did not land and work still waits.
            get { lock (_gate) return _needsRaise && _pending.Count > 0; }
        }

        public Task RunAsync(Action<TTarget> action, string what)
        {
            if (action is null) throw new ArgumentNullException(nameof(action));

            // Exceptions reach the caller through the returned task; Failed is not called.
            return RunAsync<object?>(t => { action(t); return null; }, what);
        }

        public Task<T> RunAsync<T>(Func<TTarget, T> func, string what)
        {
            return RunAsync(func, what, false);
        }

        public Task<T> RunAsync<T>(Func<TTarget, T> func, string what, bool quiet)
        {
            if (func is null) throw new ArgumentNullException(nameof(func));

            return QueueAsync(func, what, quiet, false, null);
        }

        public void Post(Action<TTarget> action, string what)
        {
            Dispatch(action, what, false);
        }

        public void Dispatch(Action<TTarget> action, string what, bool quiet)
        {
            if (action is null) throw new ArgumentNullException(nameof(action));

            // Exceptions go to Failed or QuietFailed, and the discarded task never faults.
            QueueAsync(OnThread(action, what, quiet), what, quiet, false, null);
        }

        public void PostDetached(Action<TTarget> action, string what)
        {
            PostDetachedQuiet(action, what, false);
        }

        // Detached work never runs on the spot: it always waits for the next drain.
        public void PostDetachedQuiet(Action<TTarget> action, string what, bool quiet)
        {
            if (action is null) throw new ArgumentNullException(nameof(action));

            QueueAsync(OnThread(action, what, quiet), what, quiet, true, null);
        }

        // Holds the counter busy until the action has run or was dropped from the queue.
        public void DispatchGated(BusyCounter? gate, Action<TTarget> action, string what)
        {
            if (action is null) throw new ArgumentNullException(nameof(action));

            if (gate is null)
            {
                Post(action, what);
                return;
            }

            gate.Acquire();
            // 0/1 flag. Run, drop and a throwing enqueue may each call Release, but the exchange
            // lets only the first release the counter.
            var released = 0;

            void Release()
            {
                if (Interlocked.Exchange(ref released, 1) == 0) gate.Release();
            }

            try
            {
                // Release is also the dropped callback, so ClearPending frees the counter too.
                QueueAsync<object?>(t =>
                {
                    Exception? fault = null;

                    try
                    {
                        action(t);
                    }
                    catch (Exception ex)
                    {
                        fault = ex;
                    }
                    finally
                    {
                        // Released before reporting, so a failing action never leaves the counter
                        // busy.
                        Release();
                    }

                    if (fault != null) Fail(what, fault);
                    return null;
                }, what, false, false, Release);
            }
            catch
            {
                // When the action already ran on the spot it released the counter, and this call
                // does nothing.
                Release();
                throw;
            }
        }

        // Runs the queue against the target until it drains or hits the pass limit, then raises
        // if anything is still waiting. Returns the number of items run.
        public int Drain(TTarget? target)
        {
            if (!IsOwnerThread) return 0;

            var ran = 0;
            var limited = false;
            lock (_gate)
            {
                // This drain answers any outstanding raise; a later failed raise sets the flag
                // again.
                _needsRaise = false;
                _draining = true;
            }

            var restore = _current;
            _current = target;
            _depth++;

            try
            {
                while (true)
                {
                    QueuedWork item;
                    lock (_gate)
                    {
                        if (_pending.Count == 0) break;
                        // Checked before dequeuing, so no item is taken and then left unrun.
                        if (ran >= PassLimit) { limited = true; break; }
                        // Dequeued under the lock but run outside it, so other threads can queue
                        // during a pass. Those items are picked up in the same pass.
                        item = _pending.Dequeue();
                    }

                    item.Execute(target);
                    ran++;
                }
            }
            finally
            {
                _depth--;
                _current = restore;
                // A nested Drain leaves _draining set for the outer pass.
                lock (_gate) _draining = _depth > 0;
            }

            if (limited) RequestWork();
            return ran;
        }

        public bool EnsureRaised()
        {
            return NeedsRaise ? RequestWork() : true;
        }

        public bool TrySignal()
        {
            lock (_gate)
            {
                // A running drain will reach the waiting items, so no raise is needed.
                if (_draining || _pending.Count == 0) return true;
            }

            return RequestWork();
        }

        public int ClearPending()
        {
            List<QueuedWork> dropped;
            lock (_gate)
            {
                // Snapshot taken under the lock; cancellation and dropped callbacks run outside
                // it.
                dropped = new List<QueuedWork>(_pending);
                _pending.Clear();
                _needsRaise = false;
            }

            foreach (var item in dropped) item.Abandon();
            return dropped.Count;
        }

        private Task<T> QueueAsync<T>(Func<TTarget, T> func, string what, bool quiet, bool volatileTarget, Action? release)
        {
            // Detached work skips resolution and always queues.
            TTarget? target = volatileTarget ? default : ResolveTarget();
            if (target != null) return RunOnThread(func, target); // a volatile request has no
                                                                  // resolvable target by design

            var pending = new QueuedFunction<T>(func, what, DateTime.UtcNow, quiet, release);
            Enqueue(pending);
            return pending.Source.Task;
        }

        private Func<TTarget, object?> OnThread(Action<TTarget> action, string what, bool quiet)
        {
            return t =>
            {
                try
                {
                    action(t);
                }
                catch (Exception ex)
                {
                    if (quiet) FailQuietly(what, ex);
                    else Fail(what, ex);
                    return null;
                }

                if (quiet) CleanFailure(what);

                return null;
            };
        }

        private TTarget? ResolveTarget()
        {
            if (!IsOwnerThread) return null;

            // Re-entrant on-thread work resolves to the running pass's target.
            if (_depth > 0) return _current;
            if (_outer != null)
            {
                try
                {
                    // A throwing resolver counts as no target, so the work queues instead.
                    return _outer.Invoke();
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Saves and restores _current, so nested on-the-spot work sees its own target and the
        /// outer one is back afterwards. A throw faults the returned task instead of escaping.
        /// </summary>
        private Task<T> RunOnThread<T>(Func<TTarget, T> func, TTarget target)
        {
            var restore = _current;
            _current = target;
            _depth++;
            try
            {
                return Task.FromResult(func(target));
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
            finally
            {
                _depth--;
                _current = restore;
            }
        }

        private void Enqueue(QueuedWork pending)
        {
            lock (_gate)
            {
                _pending.Enqueue(pending);
            }

            try
            {
                // Raised after the lock is released, so subscribers can read Count or
                // WaitingSince.
                Queued?.Invoke(pending.What, pending.Quiet);
            }
            catch
            {
                // No subscriber may abandon a queued item.
            }

            RequestWork();
        }

        // Records whether the raise landed, so EnsureRaised can retry when it did not.
        private bool RequestWork()
        {
            bool needsWork;
            try
            {
                // A throwing Raise counts as not landed.
                needsWork = _signal.Raise();
            }
            catch
            {
                needsWork = false;
            }

            lock (_gate)
            {
                _needsRaise = !needsWork;
            }

            return needsWork;
        }

        private void Fail(string? what, Exception ex)
        {
            var handler = Failed;
            if (handler is null) return;

            try
            {
                handler(what!, ex);
            }
            catch
            {
                // A reporting failure must not take the queue down with it.
            }
        }

        private void CleanFailure(string? what)
        {
            lock (_gate)
            {
                // Success clears the recorded failure, so the same failure occurring later is
                // reported again.
                if (_quietFailures.Count > 0) _quietFailures.Remove(what ?? string.Empty);
            }
        }

        // Reports a quiet failure once per action until its type or message changes.
        private void FailQuietly(string? what, Exception ex)
        {
            var key = what ?? string.Empty;

            string signature;
            try
            {
                signature = ex.GetType().FullName + ": " + ex.Message;
            }
            catch
            {
                // Message itself can throw; the type name alone is then the signature.
                signature = ex.GetType().FullName!;
            }

            lock (_gate)
            {
                // Example: an action failing on three drains with the same type and message is
                // reported once. A different message is reported again.
                if (_quietFailures.TryGetValue(key, out var previous) && string.Equals(previous, signature, StringComparison.Ordinal)) return;
                _quietFailures[key] = signature;
            }

            var handler = QuietFailed ?? Failed;
            if (handler is null) return;

            try
            {
                handler(what!, ex);
            }
            catch
            {
                // A reporting failure must not take the queue down with it.
            }
        }

        // Base so items of any result type share one queue; Execute and Abandon are the only two
        // exits.
        private abstract class QueuedWork
        {
            private readonly Action? _dropped;

            protected QueuedWork(string what, DateTime queued, bool quiet, Action? dropped)
            {
                What = what ?? string.Empty;
                Queued = queued;
                Quiet = quiet;
                _dropped = dropped;
            }

            public string What { get; }
            public DateTime Queued { get; }
            public bool Quiet { get; }

            public abstract void Execute(TTarget? target);
            protected abstract void Cancel();

            public void Abandon()
            {
                // Cancel runs first, so the caller's task is cancelled before the dropped
                // callback. Callback exceptions are swallowed.
                Cancel();

                if (_dropped == null) return;

                try
                {
                    _dropped();
                }
                catch
                {
                }
            }
        }

        private sealed class QueuedFunction<T> : QueuedWork
        {
            private readonly Func<TTarget, T> _func;

            public QueuedFunction(Func<TTarget, T> func, string what, DateTime queued, bool quiet, Action? dropped)
                : base(what, queued, quiet, dropped)
            {
                _func = func;
            }

            /// <summary>
            /// Continuations don't run inline, so awaiting code never resumes inside Execute or
            /// Abandon and cannot re-enter the drain loop from there.
            /// </summary>
            public TaskCompletionSource<T> Source { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public override void Execute(TTarget? target)
            {
                T result;
                try
                {
                    result = _func(target!);
                }
                catch (Exception ex)
                {
                    // TrySet* is used so a task that Cancel already completed does not throw here.
                    Source.TrySetException(ex);
                    return;
                }

                Source.TrySetResult(result);
            }

            protected override void Cancel()
            {
                Source.TrySetCanceled();
            }
        }
    }
}
