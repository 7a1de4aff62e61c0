using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace Batching;

/// <summary>
/// Answers for the whole list at once when the screen's work can be measured per item
/// and paid for on a background thread and handed back on the UI one.
/// </summary>
public sealed class BatchRunner<TItem, TAnswer>
{
    private readonly Func<IEnumerable<TItem>> _items;

    private readonly Func<TItem, TAnswer> _probe;

    private readonly TAnswer _failed;

    private readonly Action<IList<TItem>, IList<TAnswer>> _answered;

    private readonly TimeSpan _every;

    private readonly Dispatcher _dispatcher;

    private readonly Func<DateTime> _clock;

    /// <summary>
    /// It does not queue up behind itself; one more request made while busy is enough,
    /// because it is run once the current one has been answered.
    /// </summary>
    private bool _busy;
    private bool _again;

    private readonly List<Action> _after = new List<Action>();

    private bool _closed;

    private DateTime _startedAt = DateTime.MinValue;

    public BatchRunner(Func<IEnumerable<TItem>> items, Func<TItem, TAnswer> probe, TAnswer failed,
             Action<IList<TItem>, IList<TAnswer>> answered, TimeSpan every, Dispatcher dispatcher = null,
             Func<DateTime> clock = null)
    {
        _items        = items    ?? throw new ArgumentNullException("items");
        _probe        = probe    ?? throw new ArgumentNullException("probe");
        _failed       = failed;
        _answered     = answered;
        _every        = every;
        _dispatcher   = dispatcher ?? Dispatcher.CurrentDispatcher;
        _clock        = clock    ?? (() => DateTime.UtcNow);
    }

    public bool Busy
    {
        get { return _busy; }
    }

    public void Request(bool force = false, Action after = null)
    {
        if (_closed)
        {
            return;
        }
        if (after != null)
        {
            _after.Add(after);
            force = true;
        }

        DateTime now = _clock();
        // Unforced requests within _every of the last start are dropped. For example, with every
        // at 500 ms, a request 300 ms after a start does nothing. _startedAt begins at MinValue,
        // so the first request always passes.
        if (!force && now - _startedAt < _every)
        {
            return;
        }
        if (_busy)
        {
            // While busy, only forced requests are remembered, and any number of them collapse
            // into one rerun.
            if (force) _again = true;
            return;
        }
        // The items are copied here on the calling thread, so the background probe never walks the
        // source list. A null list counts as empty.
        List<TItem> items = new List<TItem>(_items() ?? new TItem[0]);
        _startedAt = now;
        // With no items there is no probe and no answered callback. Only pending after actions
        // run.
        if (items.Count == 0)
        {
            this.RunAfter();
            return;
        }

        _busy = true;
        global::System.Threading.Tasks.Task.Run(() => this.ProbeAll(items));
    }

    public void Close()
    {
        _closed = true;
        _after.Clear();
    }

    /// <summary>
    /// One probe per item; an item whose probe throws gets the failed answer.
    /// </summary>
    private void ProbeAll(List<TItem> items)
    {
        // One answer per item, in item order, so the callback can pair the two lists by index.
        List<TAnswer> answers = new List<TAnswer>(items.Count);
        foreach (TItem item in items)
        {
            TAnswer answer;
            try { answer = _probe(item); }
            catch { answer = _failed; }
            answers.Add(answer);
        }

        try { _dispatcher.BeginInvoke(new Action(() => this.Answer(items, answers))); }
        catch { }
    }

    private void Answer(List<TItem> items, List<TAnswer> answers)
    {
        // Cleared before the closed check, so Busy reads false even after Close.
        _busy = false;

        if (_closed)
        {
            return;
        }
        try
        {
            _answered?.Invoke(items, answers);
        }
        catch (Exception error)
        {
            BatchRunner<TItem, TAnswer>.Log("the screen could not be answered", error);
        }
        finally
        {
            // A pending rerun goes first. After actions then wait for the rerun's answer, so they
            // see the latest state.
            if (_again)
            {
                _again = false;
                this.Request(true);
            }
            else
            {
                this.RunAfter();
            }
        }
    }

    /// <summary>
    /// Run on the UI thread, after the screen has been answered.
    /// </summary>
    private void RunAfter()
    {
        if (_after.Count == 0)
        {
            return;
        }
        // The list is copied and emptied before running. An action that calls Request with another
        // after action therefore starts a new round instead of changing this loop.
        Action[] actions = _after.ToArray();
        _after.Clear();
        if (_closed)
        {
            return;
        }
        foreach (Action action in actions)
        {
            try { action(); }
            catch (Exception error) { Log("the page could not be pressed", error); }
        }
    }

    private static void Log(string what, Exception error)
    {
        try { AlraDex.Core.Diagnostics.Line("the transport " + what + ": " + AlraDex.Core.RevitErrors.Detail(error)); }
        catch { }
    }
}
