using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using AlraDex.Core.Telemetry;
using AlraDex.Core.Views;

namespace AlraDex.Core.Watch
{
    /// <summary>
    /// Follows the Revit model for the windows that stay open while it changes.
    ///
    /// The watch subscribes to the Revit application once, for every open window, and
    /// unsubscribes when the assembly is unloaded. A change is recorded inside Revit's change
    /// event and handed to a window later, through the Revit queue, when the window's plan
    /// says it is due.
    /// </summary>
    public static class ModelWatch
    {
        const string DeliveryWhat = "обновление окна после правки модели";
        const string CheckWhat = "проверка, касается ли правка окна";
        const string FollowWhat = "сверка окна с Revit";
        const int FollowReturned = 1;
        const int FollowView = 2;
        const string ReturnNote = "Модель изменилась. Окно обновится, когда вы к нему вернётесь";
        const string LostExchange = "обмен с центральной моделью";
        const string FailNote = "Окно не смогло обновиться после изменения модели. Закройте его и откройте снова";

        /// <summary>Above this many changed elements the ids of a change are not gathered.</summary>
        const int MaxIds = 5000;

        /// <summary>
        /// How long one change event may take before what it costs is written down.
        /// </summary>
        public static readonly TimeSpan SlowEvent = TimeSpan.FromMilliseconds(15);

        static readonly TimeSpan TickEvery = TimeSpan.FromMilliseconds(100);
        static readonly TimeSpan NoteEvery = TimeSpan.FromSeconds(10);

        /// <summary>The watched windows; documents are compared with SameDocument.</summary>
        static readonly Watchers<object> Registry = new Watchers<object>(SameDocument);
        static readonly OwnEdits Own = new OwnEdits();
        static readonly SlowNotes SlowEvents = new SlowNotes(NoteEvery);
        static readonly SlowNotes SlowDeliveries = new SlowNotes(NoteEvery);
        static readonly SlowNotes SlowFollows = new SlowNotes(NoteEvery);
        static readonly long[] NoNumbers = new long[0];

        /// <summary>
        /// Windows that could not be started yet, with the document they were attached with.
        /// </summary>
        static readonly Dictionary<Window, object> Waiting = new Dictionary<Window, object>();

        /// <summary>The windows that follow Revit itself, with the document each one follows.</summary>
        static readonly Dictionary<Window, object> Followers = new Dictionary<Window, object>();

        /// <summary>Why each of those windows is to be reconciled, to fold repeated reasons into one.</summary>
        static readonly Dictionary<Window, int> FollowReasons = new Dictionary<Window, int>();

        static readonly HashSet<Window> Hooked = new HashSet<Window>();
        static readonly HashSet<string> Noted = new HashSet<string>();

        static ControlledApplication _app;
        static Dispatcher _dispatcher;
        static DispatcherTimer _timer;
        static Autodesk.Revit.ApplicationServices.Application _application;

        /// <summary>
        /// Subscribes to the model changes once for the application.
        /// </summary>
        public static void Install(UIControlledApplication app)
        {
            // A second Install, or one without an application, leaves the first subscription as it
            // is.
            if (app == null || _app != null) return;
            // The timer is later built on this dispatcher, the thread Install runs on.
            _dispatcher = Dispatcher.CurrentDispatcher;

            ControlledApplication controlled = null;
            try
            {
                controlled = app.ControlledApplication;
                controlled.DocumentChanged += OnDocumentChanged;
                controlled.DocumentSynchronizingWithCentral += OnSynchronizing;
                controlled.DocumentSynchronizedWithCentral += OnSynchronized;
                controlled.DocumentReloadingLatest += OnReloading;
                controlled.DocumentReloadedLatest += OnReloaded;
                controlled.LinkedResourceOpened += OnLinkOpened;
                // The worksharing event belongs to the application object, which is taken
                // once the application is initialised.
                controlled.ApplicationInitialized += OnInitialized;
                // _app is set only after every subscription succeeded; on failure the partial
                // subscriptions are removed and _app stays null, so Follow and Uninstall do
                // nothing.
                _app = controlled;
            }
            catch (Exception ex)
            {
                // A window opened without the watch still works, so losing the watch is only
                // noted.
                Unsubscribe(controlled);
                Diagnostics.Line("слежение за моделью не поставилось: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Unsubscribes on the unload of the assembly, so Revit does not call into what was
        /// already unloaded.
        /// </summary>
        public static void Uninstall()
        {
            // The timer is stopped first so no tick runs once the handlers are gone.
            try { if (_timer != null) _timer.Stop(); }
            catch { }
            Unsubscribe(_app);
            _app = null;
            try
            {
                if (_application != null) _application.DocumentWorksharingEnabled -= OnWorksharingEnabled;
            }
            catch { }
            _application = null;
        }

        static void Unsubscribe(ControlledApplication controlled)
        {
            if (controlled == null) return;
            try
            {
                controlled.DocumentChanged -= OnDocumentChanged;
                controlled.DocumentSynchronizingWithCentral -= OnSynchronizing;
                controlled.DocumentSynchronizedWithCentral -= OnSynchronized;
                controlled.DocumentReloadingLatest -= OnReloading;
                controlled.DocumentReloadedLatest -= OnReloaded;
                controlled.LinkedResourceOpened -= OnLinkOpened;
                controlled.ApplicationInitialized -= OnInitialized;
            }
            catch { }
        }

        static void OnInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            // Attaching a window is the other way the application can reach here.
            Follow(sender as Autodesk.Revit.ApplicationServices.Application);
        }

        /// <summary>Subscribes to the worksharing event of the application, once.</summary>
        static void Follow(Autodesk.Revit.ApplicationServices.Application application)
        {
            // The worksharing event is subscribed only while the watch is installed, and only
            // once, whichever of OnInitialized or Attach reaches here first.
            if (application == null || _application != null || _app == null) return;
            try
            {
                application.DocumentWorksharingEnabled += OnWorksharingEnabled;
                _application = application;
            }
            catch (Exception ex)
            {
                Note("worksharing", "слежение за моделью: включение совместной работы не отслеживается: " + ex.Message);
            }
        }

        /// <summary>
        /// Tells the watch that the window has reloaded itself, and clears its note.
        /// </summary>
        public static void Reloaded(Window window)
        {
            Watcher<object> watcher = Registry.Of(window);
            if (watcher == null) return;
            watcher.Reloaded();
            TelretiaWindow.ShowWatchNote(window, null);
        }

        /// <summary>
        /// Whether this window is watched for model changes.
        /// </summary>
        public static bool Watching(Window window)
        {
            return Registry.Of(window) != null;
        }

        #region Attaching windows

        internal static void Attach(Window window, Document document)
        {
            if (window == null || document == null) return;
            try
            {
                if (_application == null)
                {
                    Autodesk.Revit.ApplicationServices.Application application = null;
                    try { application = document.Application; }
                    catch { }
                    Follow(application);
                }

                // Both are tried every time, so a window that only watches or only follows is
                // still started for the part it supports.
                bool started = Start(window, document);
                bool following = StartFollowing(window, document);
                if (started && following) return;
                // The window's data may not be there yet: starting is tried again when it
                // changes.
                Waiting[window] = document;
                window.DataContextChanged += OnDataContextChanged;
            }
            catch (Exception ex)
            {
                Note("attach-" + ex.GetType().Name,
                    "слежение за моделью: окно " + NameOf(window) + " не поставлено на слежение: " + ex.Message);
            }
        }

        internal static void Detach(Window window)
        {
            if (window == null) return;
            try
            {
                // Only a window that was waiting has the handler, so the two are removed together.
                if (Waiting.Remove(window)) window.DataContextChanged -= OnDataContextChanged;
                Own.Forget(window);

                Followers.Remove(window);
                FollowReasons.Remove(window);
                if (Hooked.Remove(window))
                {
                    window.Activated -= OnActivated;
                    window.MouseEnter -= OnMouseEnter;
                    window.PreviewMouseDown -= OnMouseDown;
                }

                Watcher<object> watcher = Registry.Remove(window);
                // The summary is written once, when the window leaves the registry.
                if (watcher != null) Summary(watcher, window);
            }
            catch { }
        }

        /// <summary>
        /// Called when a window returns: only the timer is woken, when something is pending
        /// for the window.
        /// </summary>
        internal static void Wake(Window window)
        {
            Watcher<object> watcher = Registry.Of(window);
            if (watcher != null && watcher.Plan.Pending) StartTimer();
        }

        /// <summary>The timer is woken when any window has something pending.</summary>
        internal static void WakeAll()
        {
            foreach (Watcher<object> watcher in Registry.All)
            {
                if (watcher.Plan.Pending) { StartTimer(); return; }
            }
        }

        /// <summary>
        /// Called when a command of this assembly starts: when the working window is watched,
        /// the command is noted as that window's own edit.
        /// </summary>
        internal static void Starting(string name)
        {
            // Returns before reading the work window while no window is watched.
            if (!Registry.Any) return;
            Window window = RevitQueue.WorkWindow;
            if (window == null || Registry.Of(window) == null) return;
            Own.Started(window, name, DateTime.UtcNow);
        }

        static bool Start(Window window, Document document)
        {
            // Already watched windows are not added twice, so a retry from DataContextChanged does
            // nothing for them.
            if (Registry.Of(window) != null) return true;
            // Only a window, or its data, that watches the model is followed.
            IWatchesModel target = Target(window);
            if (target == null) return false;

            WatchMode mode = WatchMode.OnReturn;
            bool own = false;
            // A target whose mode or own-edit flag throws is watched on return and without its own
            // edits.
            try { mode = target.WatchMode; own = target.WatchOwnEdits; }
            catch { }
            Watcher<object> watcher = Registry.Add(window, document, mode, own);
            // Only windows whose target answers relevance are planned with a check before
            // delivery.
            watcher.Plan.Checks = target is IWatchRelevance;
            Hook(window);
            return true;
        }

        static bool StartFollowing(Window window, Document document)
        {
            if (Followers.ContainsKey(window)) return true;
            if (Follower(window) == null) return false;

            Followers[window] = document;
            Hook(window);
            return true;
        }

        static void Hook(Window window)
        {
            // HashSet.Add returns false for a window already hooked, so the handlers are added
            // once even when both the watch and the following call Hook.
            if (!Hooked.Add(window)) return;
            window.Activated += OnActivated;
            window.MouseEnter += OnMouseEnter;
            window.PreviewMouseDown += OnMouseDown;
        }

        static void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Window window = sender as Window;
            object document;
            if (window == null || !Waiting.TryGetValue(window, out document)) return;

            try
            {
                // The window stays waiting until both the watch and the following have started.
                bool watching = Start(window, document as Document);
                bool following = StartFollowing(window, document as Document);
                // A part that could not start yet keeps the window waiting for the next change of
                // its data.
                if (!watching || !following) return;

                Waiting.Remove(window);
                window.DataContextChanged -= OnDataContextChanged;
            }
            catch { }
        }

        #endregion

        #region Seeing the window change

        static void OnActivated(object sender, EventArgs e)
        {
            // The user is back at the window: what is pending is handled, and the window is
            // reconciled with Revit.
            Window window = sender as Window;
            Returned(window);
            FollowUp(window, FollowReturned);
        }

        static void OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Window window = sender as Window;
            Returned(window);
            FollowUp(window, FollowReturned);
        }

        static void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A press on the window also counts as coming back to it.
            Returned(sender as Window);
        }

        static void Returned(Window window)
        {
            Watcher<object> watcher = Registry.Of(window);
            // A window with nothing pending skips the immediate tick.
            if (watcher == null || !watcher.Plan.Pending) return;

            // The plan is told the user is back, and what is due is handled at once.
            watcher.Plan.Returned();
            // Tick runs over every window, not only this one.
            Tick();
            // Work the plan still holds after this tick is left to the timer.
            if (watcher.Plan.Pending) StartTimer();
        }

        static void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            if (!Registry.Any || e == null) return;

            Stopwatch took = Stopwatch.StartNew();
            try
            {
                Document document = e.GetDocument();
                List<Watcher<object>> watchers = Registry.For(document);
                if (watchers == null) return;

                ChangeOps op = OpOf(e.Operation);
                IList<string> names = e.GetTransactionNames();
                ICollection<ElementId> added = e.GetAddedElementIds();
                ICollection<ElementId> modified = e.GetModifiedElementIds();
                ICollection<ElementId> deleted = e.GetDeletedElementIds();
                // How much changed is measured even when the ids behind it are too many to
                // be gathered.
                int total = Total(added) + Total(modified) + Total(deleted);
                long[] addedNumbers = null;
                long[] modifiedNumbers = null;
                long[] deletedNumbers = null;
                // The numbers are taken here, inside the change event.
                if (total <= MaxIds)
                {
                    addedNumbers = Numbers(added);
                    modifiedNumbers = Numbers(modified);
                    deletedNumbers = Numbers(deleted);
                }

                DateTime now = DateTime.UtcNow;
                object owner = OwnerOf(op, names, now);

                // Recorded for every window on the document, not only for those due now.
                int recorded = Registry.Record(watchers, owner, op, names, total, addedNumbers, modifiedNumbers, deletedNumbers, now);

                took.Stop();
                // Every window on the document is charged the whole event time, which the summary
                // shows as its longest change.
                foreach (Watcher<object> watcher in watchers) watcher.EventTook(took.Elapsed);
                // Slow events are written at most as SlowEvents allows, every NoteEvery, so a run
                // of slow changes does not flood the log.
                if (took.Elapsed >= SlowEvent) NoteSlowEvent(took.Elapsed, total, names, watchers.Count, now);

                if (recorded > 0) StartTimer();
            }
            catch (Exception ex)
            {
                Note("changed-" + ex.GetType().Name,
                    "слежение за моделью: правка не разобрана: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>A synchronisation with the central model starts.</summary>
        static void OnSynchronizing(object sender, DocumentSynchronizingWithCentralEventArgs e)
        {
            if (!Registry.Any) return;
            try { Exchanging(e == null ? null : e.Document); } catch { }
        }

        static void OnSynchronized(object sender, DocumentSynchronizedWithCentralEventArgs e)
        {
            if (!Registry.Any) return;
            try { Exchanged(e == null ? null : e.Document, "синхронизация с центральной моделью"); } catch { }
        }

        static void OnReloading(object sender, DocumentReloadingLatestEventArgs e)
        {
            if (!Registry.Any) return;
            try { Exchanging(e == null ? null : e.Document); } catch { }
        }

        static void OnReloaded(object sender, DocumentReloadedLatestEventArgs e)
        {
            if (!Registry.Any) return;
            try { Exchanged(e == null ? null : e.Document, "обновление до последней версии из центральной модели"); } catch { }
        }

        /// <summary>Worksharing switched on: the whole model is marked changed for the windows on it.</summary>
        static void OnWorksharingEnabled(object sender, DocumentWorksharingEnabledEventArgs e)
        {
            if (!Registry.Any || e == null) return;
            try
            {
                Document document = e.GetDocument();
                // The timer is started only when a window on the document was marked.
                if (document != null && Registry.MarkWhole(document, "в модели включена совместная работа", DateTime.UtcNow) > 0) StartTimer();
            }
            catch { }
        }

        static void OnLinkOpened(object sender, LinkedResourceOpenedEventArgs e)
        {
            if (!Registry.Any || e == null) return;
            try
            {
                string path = null;
                try { path = e.LinkedResourcePathName; } catch { }
                string what = "перезагружена связь" + (string.IsNullOrEmpty(path) ? string.Empty : " " + Path.GetFileName(path));
                // The work window is passed so marking the links can tell which window was working
                // when the link reopened.
                if (Registry.MarkLinks(e.Document, RevitQueue.WorkWindow, what, path, DateTime.UtcNow) > 0) StartTimer();
            }
            catch { }
        }

        /// <summary>An exchange has begun: the model is not trusted until it has settled.</summary>
        static void Exchanging(Document document)
        {
            if (document == null) return;
            // The document is held busy from the start of the exchange until its end, or until
            // ExpireBusy gives up on it.
            Registry.SetBusy(document, true, DateTime.UtcNow);
            StartTimer();
        }

        /// <summary>
        /// The exchange is over: the document is no longer busy, and the whole model is marked
        /// changed for the windows on it.
        /// </summary>
        static void Exchanged(Document document, string reason)
        {
            if (document == null) return;
            Registry.SetBusy(document, false, DateTime.UtcNow);
            // Busy is cleared before the whole model is marked, so the plans can deliver right
            // after.
            if (Registry.MarkWhole(document, reason, DateTime.UtcNow) > 0) StartTimer();
        }

        /// <summary>
        /// Whose change this is: the window whose work is running, or else, for a committed or
        /// rolled-back transaction, the window whose own edit matches its names.
        /// </summary>
        static object OwnerOf(ChangeOps op, IList<string> names, DateTime now)
        {
            object working = RevitQueue.WorkWindow;
            object recorded;
            switch (op)
            {
                case ChangeOps.Done: recorded = Own.Match(names, now); break;
                case ChangeOps.RolledBack: recorded = Own.Match(names, now); break;
                default: recorded = null; break;
            }
            // The window whose work is running wins over a matched own edit, and undo and redo are
            // never matched, so an undo counts as the owner's only while its work is running.
            return working ?? recorded;
        }

        static ChangeOps OpOf(UndoOperation operation)
        {
            switch (operation)
            {
                case UndoOperation.TransactionCommitted: return ChangeOps.Done;
                case UndoOperation.TransactionUndone: return ChangeOps.Undone;
                case UndoOperation.TransactionRedone: return ChangeOps.Redone;
                default: return ChangeOps.RolledBack;
            }
        }

        /// <summary>The count of a collection, zero when there is none.</summary>
        static int Total(ICollection<ElementId> ids)
        {
            return ids == null ? 0 : ids.Count;
        }

        /// <summary>The numbers of the ids, leaving out those that are null.</summary>
        static long[] Numbers(ICollection<ElementId> ids)
        {
            // The shared empty array is returned for none, so an empty change allocates nothing.
            if (ids == null || ids.Count == 0) return NoNumbers;
            long[] numbers = new long[ids.Count];
            int count = 0;
            foreach (ElementId id in ids)
            {
                // The count check keeps the array from overflowing if the collection yields more
                // ids than its Count said; null ids are skipped and the array is trimmed
                // afterwards.
                if (id == null || count >= numbers.Length) continue;
                numbers[count++] = ModelChange.Number(id);
            }
            if (count == numbers.Length) return numbers;
            Array.Resize(ref numbers, count);
            return numbers;
        }

        #endregion

        #region Doing the work later

        static void StartTimer()
        {
            try
            {
                // The dispatcher is normally taken in Install; it is taken here only when Install
                // never ran on this thread.
                Dispatcher dispatcher = _dispatcher ?? (_dispatcher = Dispatcher.CurrentDispatcher);
                if (_timer == null)
                {
                    // Background priority lets the ticks yield to input and rendering in the Revit
                    // UI thread.
                    _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TickEvery };
                    _timer.Tick += delegate(object sender, EventArgs args) { Tick(); };
                }
                // Starting an enabled timer is skipped, so repeated wake-ups only keep one timer
                // running.
                if (!_timer.IsEnabled) _timer.Start();
            }
            catch { }
        }

        static void Tick()
        {
            DateTime now = DateTime.UtcNow;
            bool waiting = false;

            // Exchanges that never reported their end are expired.
            try { Registry.ExpireBusy(LostExchange, now); } catch { }
            foreach (Watcher<object> watcher in Registry.All)
            {
                Window window = watcher.Window as Window;

                // The plan is asked what is due now, with whether the window takes work in the
                // background and whether it is in front.
                DeliveryStep step;
                // A plan that throws skips its window for this tick, and that window counts as not
                // waiting.
                try { step = watcher.Plan.Next(now, TelretiaWindow.TakesBackground(window), TelretiaWindow.InFront(window)); }
                catch { continue; }
                // One window failing must not stop the others or leave the timer undecided.
                try
                {
                    switch (step)
                    {
                        case DeliveryStep.Wait:
                            waiting = true;
                            break;

                        case DeliveryStep.Deliver:
                            Post(watcher, window);
                            break;

                        // The window is told it will update when the user comes back to it.
                        case DeliveryStep.Return:
                            TelretiaWindow.ShowWatchNote(window, ReturnNote);
                            break;

                        case DeliveryStep.Check:
                            PostCheck(watcher, window);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Note("tick-" + ex.GetType().Name,
                        "слежение за моделью: доставка не поставилась: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            // The timer runs on while a window waits or a document is busy.
            if (!waiting && Registry.AnyBusy) waiting = true;
            // The timer stops only when no window waits and no document is busy; a later change,
            // exchange, link or return starts it again through StartTimer.
            if (!waiting && _timer != null) _timer.Stop();
        }

        /// <summary>
        /// Posts the delivery to the Revit queue; the plan is marked posted when the queue took it.
        /// </summary>
        static void Post(Watcher<object> watcher, Window window)
        {
            if (window == null) return;
            // The plan is marked posted only when the queue accepted the work; if the queue later
            // discards it, the drop callback releases the plan.
            if (RevitQueue.Deliver(window,
                app => Deliver(watcher, window),
                () => watcher.Plan.Dropped(),
                DeliveryWhat)) watcher.Plan.MarkPosted();
        }

        /// <summary>
        /// What is owed is read when the turn comes, not when the timer fired.
        /// </summary>
        static void Deliver(Watcher<object> watcher, Window window)
        {
            try { DeliverNow(watcher, window); }
            catch (Exception ex)
            {
                // The turn has to be released even when the work behind it fails, or this
                // window would wait for it forever.
                watcher.Plan.Dropped();
                Note("deliver-" + ex.GetType().Name,
                    "слежение за моделью: доставка окну " + NameOf(window) + " сорвалась: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        static void DeliverNow(Watcher<object> watcher, Window window)
        {
            DateTime now = DateTime.UtcNow;

            // What was wanted is asked again, now: the window may have been put away, or the
            // user may have come back to it, since the delivery was decided.
            if (Registry.Of(window) != watcher || !watcher.Plan.Due(now))
            {
                // Dropped releases the posted turn so the plan can decide again; without it the
                // window would stay marked posted and never be delivered to.
                watcher.Plan.Dropped();
                if (watcher.Plan.Pending) StartTimer();
                return;
            }

            IWatchesModel target = Target(window);
            // Take empties what was recorded, so a change arriving after this line waits for the
            // next delivery instead of being lost or shown twice.
            ChangeSet set = watcher.Take();
            // The note is cleared once what was recorded has been taken.
            TelretiaWindow.ShowWatchNote(window, null);

            Document document = watcher.Document as Document;
            // A closed or invalid document, an empty set or a window that no longer watches still
            // releases the plan, with zero time so the plan is not slowed.
            if (target == null || set.IsEmpty || !Alive(document))
            {
                // Nothing to deliver: the plan is released with no time spent.
                watcher.Plan.Delivered(TimeSpan.Zero);
                return;
            }

            ModelChange change = new ModelChange(document, set);
            Stopwatch took = Stopwatch.StartNew();
            // A failure thrown from inside the window is kept until the guard is left and
            // reported afterwards.
            Exception failure = null;
            using (DeliveryGuard.Enter(NameOf(window)))
            {
                try { target.ModelChanged(change); }
                catch (Exception ex) { failure = ex; }
            }
            took.Stop();
            // The statistics are recorded before the plan is told the time, and before any failure
            // is reported, so a failing delivery still counts as a delivery with its cost.
            watcher.Delivered(took.Elapsed, set);

            // When the plan decides the delivery was too slow, the window updates from then on
            // when the user comes back to it.
            if (watcher.Plan.Delivered(took.Elapsed))
                Diagnostics.Line("слежение за моделью: окно " + NameOf(window) + " обновлялось " + SlowNotes.Ms(took.Elapsed) +
                    " мс, дольше " + SlowNotes.Ms(DeliveryPlan.SlowLimit) + " мс: дальше оно обновляется, когда к нему возвращаются (" +
                    Describe(set) + ")");
            else if (took.Elapsed >= DeliveryPlan.SlowLimit) NoteSlowDelivery(window, took.Elapsed, set, now);

            // The failure is reported only after the guard is left and the timing is recorded, so
            // reporting it never counts towards the window's update time.
            if (failure != null) Fail(watcher, window, failure);

            // The change that arrived while this one was being shown waits for the timer.
            if (watcher.Plan.Pending) StartTimer();
        }

        static void Fail(Watcher<object> watcher, Window window, Exception ex)
        {
            watcher.Failed();
            TelretiaWindow.ShowWatchNote(window, FailNote);
            try { Telemetry.Telemetry.AppError(TelretiaWindow.ModuleOf(window), ex.GetType().Name); } catch { }
            // Only the first failure of a window is written out; the rest are counted for the
            // summary.
            if (watcher.Failures > 1) return;
            Diagnostics.Line("слежение за моделью: окно " + NameOf(window) + " не обновилось после правки модели: " +
                ex.GetType().Name + ": " + ex.Message + Where(ex) +
                ". Следующие ошибки этого окна считаются в строке при его закрытии");
        }

        /// <summary>
        /// Posts the question whether the pending changes matter to the window, to run where
        /// the Revit API is allowed.
        /// </summary>
        static void PostCheck(Watcher<object> watcher, Window window)
        {
            if (window == null) return;
            if (RevitQueue.Deliver(window,
                app => Check(watcher, window),
                () => watcher.Plan.Dropped(),
                CheckWhat)) watcher.Plan.MarkChecking();
        }

        static void Check(Watcher<object> watcher, Window window)
        {
            try { CheckNow(watcher, window); }
            catch (Exception ex)
            {
                // The changes are treated as mattering, so that this window is not held back
                // for ever: the changes that follow are looked at on the next tick.
                watcher.Plan.Checked(true);
                StartTimer();
                Note("check-" + ex.GetType().Name,
                    "слежение за моделью: проверка правки для окна " + NameOf(window) + " сорвалась: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the window whether the pending changes matter to it; those that do not are
        /// taken away without being delivered.
        /// </summary>
        static void CheckNow(Watcher<object> watcher, Window window)
        {
            DateTime now = DateTime.UtcNow;
            if (Registry.Of(window) != watcher || !watcher.Plan.Due(now))
            {
                watcher.Plan.Dropped();
                if (watcher.Plan.Pending) StartTimer();
                return;
            }

            IWatchRelevance relevance = Target(window) as IWatchRelevance;
            Document document = watcher.Document as Document;
            bool matters = true;

            // With no relevance answer, nothing pending or a dead document, matters stays true and
            // the changes go on to be delivered.
            if (relevance != null && !watcher.Pending.IsEmpty && Alive(document))
            {
                ModelChange change = new ModelChange(document, watcher.Pending);
                Stopwatch took = Stopwatch.StartNew();
                Exception failure = null;
                // The answer is asked with the guard raised.
                using (DeliveryGuard.Enter(NameOf(window)))
                {
                    try { matters = relevance.Matters(change); }
                    catch (Exception ex)
                    {
                        // A failing answer is no reason to leave the changes behind: they
                        // count as mattering.
                        matters = true;
                        failure = ex;
                    }
                }
                took.Stop();
                // The time and answer are kept for the summary written when the window is
                // detached.
                watcher.CheckTook(took.Elapsed, matters);
                if (took.Elapsed >= DeliveryPlan.SlowLimit) NoteSlowCheck(window, took.Elapsed, watcher.Pending, now);
                if (failure != null) Note("matters-" + NameOf(window),
                    "слежение за моделью: окно " + NameOf(window) + " не ответило, важна ли ему правка: " +
                    failure.GetType().Name + ": " + failure.Message + Where(failure) + ". Правка считается важной");
            }

            watcher.Plan.Checked(matters);
            // Changes that do not matter are taken away undelivered, so they never reach
            // ModelChanged.
            if (!matters) watcher.Take();
            if (watcher.Plan.Pending) StartTimer();
        }

        #endregion

        #region Reconciling with Revit itself

        /// <summary>
        /// A view of the document has just become active: the windows following that document
        /// are reconciled with it.
        /// </summary>
        internal static void ViewActivated(Document document)
        {
            if (Followers.Count == 0 || document == null) return;
            // The followers are copied first, so FollowUp or a detach during the loop cannot
            // change the dictionary being walked.
            foreach (KeyValuePair<Window, object> follower in new List<KeyValuePair<Window, object>>(Followers))
            {
                if (SameDocument(follower.Value, document)) FollowUp(follower.Key, FollowView);
            }
        }

        static void FollowUp(Window window, int reason)
        {
            if (window == null || !Followers.ContainsKey(window)) return;
            try
            {
                // Reconciled through the Revit queue, where the API is allowed.
                int pending;
                FollowReasons.TryGetValue(window, out pending);
                // Reasons are OR-ed as bits, FollowReturned 1 and FollowView 2, so a return and a
                // view change before the queue runs give 3 and one reconciliation with both flags
                // set.
                FollowReasons[window] = pending | reason;
                // Each call posts to the queue, but the first Reconcile to run takes all folded
                // reasons and resets them to 0, so later posts for the same reasons do nothing.
                RevitQueue.Poll(window, app => Reconcile(window, app), FollowWhat);
            }
            catch (Exception ex)
            {
                Note("follow-post-" + ex.GetType().Name,
                    "слежение за моделью: сверка окна " + NameOf(window) + " с Revit не поставилась: " + ex.Message);
            }
        }

        static void Reconcile(Window window, UIApplication app)
        {
            int reason;
            // A zero reason means an earlier queued reconciliation already handled this request.
            if (!FollowReasons.TryGetValue(window, out reason) || reason == 0) return;
            // The reasons are cleared before the window is called, so a request made during
            // RevitChanged is kept for the next reconciliation.
            FollowReasons[window] = 0;

            IFollowsRevit target = Follower(window);
            object document;
            if (target == null || !Followers.TryGetValue(window, out document)) return;

            RevitChange change = new RevitChange(app, document as Document, (reason & FollowReturned) != 0, (reason & FollowView) != 0, TelretiaWindow.InFront(window));
            Stopwatch took = Stopwatch.StartNew();
            using (DeliveryGuard.Enter(NameOf(window)))
            {
                try { target.RevitChanged(change); }
                catch (Exception ex)
                {
                    try { Telemetry.Telemetry.AppError(TelretiaWindow.ModuleOf(window), ex.GetType().Name); } catch { }
                    // The next reconciliation tries again: one failure is not allowed to leave
                    // a window disconnected from the project for the rest of the session.
                    Note("follow-" + NameOf(window), "слежение за моделью: окно " + NameOf(window) + " не сверилось с Revit: " +
                        ex.GetType().Name + ": " + ex.Message + Where(ex));
                }
            }
            took.Stop();
            string also;
            if (took.Elapsed >= DeliveryPlan.SlowLimit && SlowFollows.Note(took.Elapsed, DateTime.UtcNow, out also))
                Diagnostics.Line("слежение за моделью: окно " + NameOf(window) + " сверялось с Revit " + SlowNotes.Ms(took.Elapsed) + " мс" + also);
        }

        #endregion

        #region Noting what these cost

        static void NoteSlowEvent(TimeSpan took, int total, IList<string> names, int windows, DateTime now)
        {
            string also;
            // SlowNotes decides whether this note is written now; also carries what it held back
            // since the last one.
            if (!SlowEvents.Note(took, now, out also)) return;
            Diagnostics.Line("слежение за моделью: правка «" + Join(names) + "» разобрана за " + SlowNotes.Ms(took) +
                " мс (элементов в правке: " + total + ", окон: " + windows + ")" + also);
        }

        static void NoteSlowCheck(Window window, TimeSpan took, ChangeSet set, DateTime now)
        {
            string also;
            // Checks share the slow-delivery limit with deliveries, so notes of either kind hold
            // each other back.
            if (!SlowDeliveries.Note(took, now, out also)) return;
            Diagnostics.Line("слежение за моделью: окно " + NameOf(window) + " решало, важна ли ему правка, " +
                SlowNotes.Ms(took) + " мс (" + Describe(set) + "): проверка обязана быть дешёвой" + also);
        }

        static void NoteSlowDelivery(Window window, TimeSpan took, ChangeSet set, DateTime now)
        {
            string also;
            if (!SlowDeliveries.Note(took, now, out also)) return;
            Diagnostics.Line("слежение за моделью: окно " + NameOf(window) + " обновлялось " + SlowNotes.Ms(took) + " мс (" + Describe(set) + ")" + also);
        }

        static void Summary(Watcher<object> watcher, Window window)
        {
            // A window that saw no change, skip, delivery or check leaves no summary line.
            if (watcher.Events == 0 && watcher.OwnSkipped == 0 && watcher.Deliveries == 0 && watcher.Checks == 0) return;
            DeliveryPlan plan = watcher.Plan;
            Diagnostics.Line("слежение за моделью, окно " + NameOf(window) + ": правок пришло " + watcher.Events +
                (watcher.OwnSkipped > 0 ? " (своих пропущено " + watcher.OwnSkipped + ")" : string.Empty) +
                ", обновлений " + watcher.Deliveries + (watcher.Wholes > 0 ? " (целиком " + watcher.Wholes + ")" : string.Empty) +
                (watcher.Checks > 0 ? ", проверок важности " + watcher.Checks + " (не касались окна " + watcher.Irrelevant +
                    ", самая долгая " + SlowNotes.Ms(watcher.LongestCheck) + " мс)" : string.Empty) +
                ", самое долгое обновление " + SlowNotes.Ms(watcher.Longest) + " мс, всего " + SlowNotes.Ms(watcher.Total) +
                " мс, самая долгая правка " + SlowNotes.Ms(watcher.LongestEvent) + " мс, режим " +
                (plan.Chosen == WatchMode.Immediately ? "«сразу»" : "«когда перед глазами»") +
                (plan.Slowed ? ", переведено в «когда перед глазами» из-за медленного обновления" : string.Empty) +
                (watcher.Failures > 0 ? ", ошибок обновления " + watcher.Failures : string.Empty));
        }

        static string Describe(ChangeSet set)
        {
            if (set == null) return string.Empty;
            return "правок " + set.Events + ", элементов " + set.Count + (set.Whole ? ", целиком: " + string.Join("; ", set.Reasons) : string.Empty);
        }

        static string Join(IList<string> names)
        {
            return names == null || names.Count == 0 ? string.Empty : string.Join(", ", names);
        }

        /// <summary>Where an exception was thrown, when that is known.</summary>
        static string Where(Exception ex)
        {
            try
            {
                MethodBase site = ex.TargetSite;
                return site == null || site.DeclaringType == null ? string.Empty : " (" + site.DeclaringType.FullName + "." + site.Name + ")";
            }
            catch { return string.Empty; }
        }

        static void Note(string key, string text)
        {
            // Each key is written once per session; the lock keeps two callers from both writing
            // it.
            lock (Noted) { if (!Noted.Add(key)) return; }
            Diagnostics.Line(text);
        }

        #endregion

        static IWatchesModel Target(Window window)
        {
            if (window == null) return null;
            // A window can watch itself or through its data; the window is asked first.
            try { return window as IWatchesModel ?? window.DataContext as IWatchesModel; }
            catch { return null; }
        }

        static IFollowsRevit Follower(Window window)
        {
            if (window == null) return null;
            try { return window as IFollowsRevit ?? window.DataContext as IFollowsRevit; }
            catch { return null; }
        }

        static bool Alive(Document document)
        {
            // A document that throws on the check counts as gone.
            try { return document != null && document.IsValidObject; }
            catch { return false; }
        }

        /// <summary>Two documents are the same when the first is a document equal to the second.</summary>
        static bool SameDocument(object first, object second)
        {
            try
            {
                Document known = first as Document;
                // The order matters: the first argument has to be the Document, and a null or
                // non-document first never matches.
                return known != null && known.Equals(second);
            }
            catch { return false; }
        }

        static string NameOf(Window window)
        {
            try { return window == null ? string.Empty : window.GetType().Name; }
            catch { return string.Empty; }
        }
    }
}
