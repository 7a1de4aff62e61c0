/*
 * Runs a probe over a snapshot of items on a thread-pool task and delivers the answers on the
 * dispatcher's thread. Request throttles starts to one per interval, unless forced. A forced
 * request made while a run is going queues exactly one repeat. Callbacks passed through then are
 * held in _after until a run finishes with no repeat pending. _busy, _again and _after are plain
 * fields, written by Request and by Done, which runs through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace AlraDex.Core.Watch
{
    /// <summary>
    /// Проверка известных файлов в фоне: каждый элемент проверяется вне потока интерфейса,
    /// ответы возвращаются через диспетчер. Без принуждения проверка идёт не чаще раза в заданный
    /// промежуток; одновременно идёт не больше одной проверки.
    /// </summary>
    public sealed class DiskCheck<TItem, TAnswer>
    {
        private readonly Func<IEnumerable<TItem>> _items;
        private readonly Func<TItem, TAnswer> _probe;
        /// <summary>
        /// Stands in for the answer of any item whose probe throws, so the answers stay
        /// index-aligned with the items.
        /// </summary>
        private readonly TAnswer _failed;
        private readonly Action<IList<TItem>, IList<TAnswer>> _answered;
        private readonly TimeSpan _every;
        private readonly Dispatcher _dispatcher;
        private readonly Func<DateTime> _clock;

        private bool _busy;
        private bool _again;
        private bool _closed;
        private readonly List<Action> _after = new List<Action>();
        /// <summary>
        /// MinValue lets the first unforced request pass the throttle.
        /// </summary>
        private DateTime _startedAt = DateTime.MinValue;

        public DiskCheck(Func<IEnumerable<TItem>> items, Func<TItem, TAnswer> probe, TAnswer failed,
            Action<IList<TItem>, IList<TAnswer>> answered, TimeSpan every,
            Dispatcher dispatcher = null, Func<DateTime> clock = null)
        {
            if (items == null) throw new ArgumentNullException("items");
            if (probe == null) throw new ArgumentNullException("probe");
            _items = items;
            _probe = probe;
            _failed = failed;
            _answered = answered;
            _every = every;
            // When none is given, answers come back to the dispatcher of the thread that
            // constructed the object.
            _dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        public bool Busy { get { return _busy; } }

        /// <summary>
        /// Запросить проверку. Без force — не чаще раза в заданный промежуток; с force во время
        /// идущей проверки — повторить её после. then вызывается по окончании и делает запрос
        /// принудительным.
        /// </summary>
        public void Request(bool force = false, Action then = null)
        {
            if (_closed) return;
            if (then != null) { _after.Add(then); force = true; }
            var now = _clock();
            // For example, with a five-second interval, an unforced request three seconds after
            // the last start is dropped.
            if (!force && now - _startedAt < _every) return;
            // An unforced request during a run is lost, while a forced one is remembered as a
            // single repeat.
            if (_busy) { if (force) _again = true; return; }
            var items = new List<TItem>(_items() ?? new TItem[0]);
            _startedAt = now;
            // With no items, no probe runs and _answered is not called, but pending callbacks
            // still fire.
            if (items.Count == 0) { Finished(); return; }
            _busy = true;
            System.Threading.Tasks.Task.Run(() => Probe(items));
        }

        /// <summary>После закрытия ответы не передаются, ожидающие вызовы снимаются.</summary>
        public void Close()
        {
            _closed = true;
            _after.Clear();
        }

        private void Probe(List<TItem> items)
        {
            var answers = new List<TAnswer>(items.Count);
            foreach (var item in items)
            {
                TAnswer answer;
                try { answer = _probe(item); }
                catch { answer = _failed; }
                answers.Add(answer);
            }
            // If BeginInvoke throws, the failure is swallowed, Done never runs and _busy stays
            // true.
            try { _dispatcher.BeginInvoke(new Action(() => Done(items, answers))); } catch { }
        }

        private void Done(List<TItem> items, List<TAnswer> answers)
        {
            // Busy is cleared before the closed check, so a closed instance still ends up idle.
            _busy = false;
            if (_closed) return;
            try { if (_answered != null) _answered(items, answers); }
            finally
            {
                // A repeat keeps the callbacks waiting until the repeat itself finishes.
                // Request(true) also resets the throttle start.
                if (_again) { _again = false; Request(true); }
                else Finished();
            }
        }

        private void Finished()
        {
            if (_after.Count == 0) return;
            // The callbacks are copied and cleared first, so a callback can queue a new request
            // without being called twice.
            var callbacks = _after.ToArray();
            _after.Clear();
            if (_closed) return;
            foreach (var callback in callbacks) callback();
        }
    }
}
