/*
 * Keeps open windows in step with the Revit model. HookApplication subscribes once to Revit's
 * document change, sync, reload, link and startup events. Each edit is fanned out through a
 * WindowRegistry to the watcher sessions for that document, and a 100 ms background
 * DispatcherTimer is armed. TrackWindow registers a window as a watcher if it exposes
 * IWatchesModel and as a follower if it exposes IFollowsRevit. A window whose DataContext does not
 * yet expose these waits for DataContextChanged. Event handlers only record changes; OnTick asks
 * each session's plan for its next step and passes deliveries and relevance checks to
 * DeliverWhenIdle and CheckWhenIdle. Shutdown detaches everything HookApplication and Learn
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Batching;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace App.Store
{
    /// <summary>
    /// Keeps the open windows in step with the model: windows that watch the model are
    /// handed its changes, windows that follow Revit are told when Revit moved.
    /// </summary>
    public static partial class ModelWatcher
    {
        private const string DeliveryWhat = "обновление окна после правки модели";
        private const string CheckWhat = "проверка, касается ли правка окна";
        private const string FollowWhat = "сверка окна с Revit";
        /// <summary>
        /// Bit flags that are OR-ed into FollowReasons: a window queued both for coming forward and
        /// for a view change holds 3, and FollowRevit tests each bit separately.
        /// </summary>
        private const int FollowReturned = 1;
        private const int FollowView = 2;
        private const string ReturnNote = "Модель изменилась. Окно обновится, когда вы к нему вернётесь";
        private const string LostExchange = "обмен с центральной моделью";
        private const string FailNote = "Окно не смогло обновиться после изменения модели. Закройте его и откройте снова";

        /// <summary>
        /// Assigned only after every subscription succeeds; HookApplication treats it as the
        /// "already hooked" guard, and Learn refuses to attach while it is null.
        /// </summary>
        static ControlledApplication _app;
        /// <summary>
        /// Captured at hook time so the timer that EnsureArmed creates belongs to the hooking
        /// thread's dispatcher rather than to whichever thread arms it first.
        /// </summary>
        static Dispatcher _dispatcher;
        static DispatcherTimer _timer;
        static Autodesk.Revit.ApplicationServices.Application _application;

        /// <summary>
        /// DocumentChanged handling that takes 15 ms or more is passed to LogSlowHandler, which
        /// writes only when the SlowEvents throttle allows.
        /// </summary>
        public static readonly TimeSpan SlowEvent = TimeSpan.FromMilliseconds(15);
        static readonly TimeSpan TickEvery = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Ten-second span given to each of the three throttles below; a slow-call log line is
        /// written only when the throttle's Tick returns true.
        /// </summary>
        static readonly TimeSpan NoteEvery = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Sessions are matched to documents with SameDocument, so a stored document must be a
        /// Document for which Document.Equals holds with the queried one.
        /// </summary>
        static readonly WindowRegistry<object> Registry = new WindowRegistry<object>(SameDocument);
        /// <summary>
        /// Holds edits that a watched window started itself (RecordOwnEdit), so OwnerOf can
        /// attribute a later committed or rolled-back transaction to that window by name.
        /// </summary>
        static readonly RecentWindows Own = new RecentWindows();
        static readonly EventThrottle SlowEvents = new EventThrottle(NoteEvery);
        static readonly EventThrottle SlowDeliveries = new EventThrottle(NoteEvery);
        static readonly EventThrottle SlowFollows = new EventThrottle(NoteEvery);
        /// <summary>
        /// Shared empty array that IdNumbers returns for a null or empty id set, so no array is
        /// allocated per event in that case.
        /// </summary>
        static readonly long[] NoNumbers = new long[0];
        /// <summary>
        /// Windows that are not yet both kept and followed, mapped to the document they were
        /// tracked with. An entry is removed once TryKeep and TryFollow both succeed, or by
        /// UntrackWindow.
        /// </summary>
        static readonly Dictionary<System.Windows.Window, object> Waiting = new Dictionary<System.Windows.Window, object>();
        static readonly Dictionary<System.Windows.Window, object> Followers = new Dictionary<System.Windows.Window, object>();
        /// <summary>
        /// Pending follow-reason mask per follower; FollowRevit resets it to 0 when it runs.
        /// </summary>
        static readonly Dictionary<System.Windows.Window, int> FollowReasons = new Dictionary<System.Windows.Window, int>();
        /// <summary>
        /// Windows that already carry the activation, hover and press handlers, so KeepWindow
        /// attaches them only once even when a window is both a watcher and a follower.
        /// </summary>
        static readonly HashSet<System.Windows.Window> Hooked = new HashSet<System.Windows.Window>();
        /// <summary>
        /// Keys that Trace has already written; a text is logged once per distinct key and later
        /// calls with the same key are dropped.
        /// </summary>
        static readonly HashSet<string> Noted = new HashSet<string>();

        #region Wires

        public static void HookApplication(UIControlledApplication Application)
        {
            // A null argument, or a second call while already hooked, does nothing.
            if (Application == null || _app != null)
                return;

            _dispatcher = Dispatcher.CurrentDispatcher;
            ControlledApplication Controlled = null;
            try
            {
                Controlled = Application.ControlledApplication;
                Controlled.DocumentChanged += OnDocumentChanged;
                Controlled.DocumentSynchronizingWithCentral += OnDocumentSynchronizing;
                Controlled.DocumentSynchronizedWithCentral += OnDocumentSynchronized;
                Controlled.DocumentReloadingLatest += OnDocumentReloading;
                Controlled.DocumentReloadedLatest += OnDocumentReloaded;
                Controlled.LinkedResourceOpened += OnLinkedResourceOpened;
                Controlled.ApplicationInitialized += OnApplicationInitialized;
                // Set last, so if a subscription throws, _app stays null and a later
                // HookApplication call can try again.
                _app = Controlled;
            }
            catch (Exception e)
            {
                // Removes the handlers that were attached before the throw, then logs the error
                // type and message.
                Unhook(Controlled);
                DiagnosticLog.Write(string.Concat(Messages.HookFailed(), e.GetType().Name, Messages.ErrorSeparator(), e.Message));
            }
        }

        /// <summary>
        /// Stops the timer and detaches from both Revit objects. Each step has its own guard so a
        /// failure in one does not skip the rest. Because _app is cleared, HookApplication can run
        /// again afterwards.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                if (_timer != null)
                    _timer.Stop();
            }
            catch { }

            Unhook(_app);
            _app = null;

            try
            {
                if (_application != null)
                    _application.DocumentWorksharingEnabled -= OnWorksharingEnabled;
            }
            catch { }
            _application = null;
        }

        /// <summary>
        /// Detaches the seven handlers that HookApplication attaches; any error is swallowed.
        /// </summary>
        static void Unhook(ControlledApplication Controlled)
        {
            if (Controlled == null)
                return;

            try
            {
                Controlled.DocumentChanged -= OnDocumentChanged;
                Controlled.DocumentSynchronizingWithCentral -= OnDocumentSynchronizing;
                Controlled.DocumentSynchronizedWithCentral -= OnDocumentSynchronized;
                Controlled.DocumentReloadingLatest -= OnDocumentReloading;
                Controlled.DocumentReloadedLatest -= OnDocumentReloaded;
                Controlled.LinkedResourceOpened -= OnLinkedResourceOpened;
                Controlled.ApplicationInitialized -= OnApplicationInitialized;
            }
            catch { }
        }

        /// <summary>
        /// First point at which the Application object is available; it, not ControlledApplication,
        /// raises DocumentWorksharingEnabled.
        /// </summary>
        static void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs Args)
        {
            Learn(sender as Autodesk.Revit.ApplicationServices.Application);
        }

        /// <summary>
        /// Attaches the worksharing handler at most once, and only between HookApplication and
        /// Shutdown. On failure the error is traced and _application stays null, so a later
        /// TrackWindow call retries through the document's Application.
        /// </summary>
        static void Learn(Autodesk.Revit.ApplicationServices.Application Application)
        {
            if (Application == null || _application != null || _app == null)
                return;

            try
            {
                Application.DocumentWorksharingEnabled += OnWorksharingEnabled;
                _application = Application;
            }
            catch (Exception e)
            {
                Trace(Messages.WorksharingHookKey(), Messages.WorksharingHookFailed() + e.Message);
            }
        }

        /// <summary>
        /// Clears the window's pending changes and hides its note. A window with no watcher session
        /// is ignored.
        /// </summary>
        public static void RefreshWatchWindow(System.Windows.Window Window)
        {
            var Watcher = Registry.Find(Window);
            if (Watcher == null)
                return;

            Watcher.ResetPending();
            TelretiaWindow.ShowWatchNote(Window, null);
        }

        public static bool IsWatched(System.Windows.Window Window) => Registry.Find(Window) != null;

        /// <summary>
        /// Both roles are tried. If either fails, for example because the DataContext is not set
        /// yet, the window is parked in Waiting and retried on each DataContextChanged. A window
        /// that is neither a watcher nor a follower therefore stays parked until UntrackWindow.
        /// </summary>
        internal static void TrackWindow(System.Windows.Window Window, Document Document)
        {
            if (Window == null || Document == null)
                return;

            try
            {
                if (_application == null)
                {
                    Autodesk.Revit.ApplicationServices.Application Application = null;
                    try { Application = Document.Application; }
                    catch { Application = null; }
                    Learn(Application);
                }

                // These are separate statements, so TryFollow runs even when TryKeep fails.
                bool Kept = TryKeep(Window, Document);
                bool Followed = TryFollow(Window, Document);
                if (Kept && Followed)
                    return;

                Waiting[Window] = Document;
                Window.DataContextChanged += OnDataContextChanged;
            }
            catch (Exception e)
            {
                Trace(Messages.TrackFailedKey() + e.GetType().Name,
                    Messages.WindowPrefix() + TypeOf(Window) + Messages.TrackFailedDetail() + e.Message);
            }
        }

        /// <summary>
        /// Reverses every registration TrackWindow and KeepWindow may have made, tolerating a
        /// window that was never tracked. A summary line is written only for a window that had a
        /// watcher session.
        /// </summary>
        internal static void UntrackWindow(System.Windows.Window Window)
        {
            if (Window == null)
                return;

            try
            {
                if (Waiting.Remove(Window))
                    Window.DataContextChanged -= OnDataContextChanged;

                Own.Remove(Window);

                Followers.Remove(Window);
                FollowReasons.Remove(Window);

                if (Hooked.Remove(Window))
                {
                    Window.Activated -= OnWindowActivated;
                    Window.MouseEnter -= OnWindowHovered;
                    Window.PreviewMouseDown -= OnWindowPressed;
                }

                var Watcher = Registry.Unregister(Window);
                if (Watcher != null)
                    Summarize(Watcher, Window);
            }
            catch { }
        }

        #endregion
        #region Learning the model

        /// <summary>
        /// Only arms the timer; OnTick decides whether and when delivery actually happens.
        /// </summary>
        internal static void DeliverIfPending(System.Windows.Window Window)
        {
            var Watcher = Registry.Find(Window);
            if (Watcher != null && Watcher.Plan.Pending)
                EnsureArmed();
        }

        internal static void DeliverAllPending()
        {
            // One pending session is enough to start the shared timer, so the loop stops at the
            // first one.
            foreach (var Watcher in Registry.All)
                if (Watcher.Plan.Pending) { EnsureArmed(); return; }
        }

        /// <summary>
        /// Recorded only when RevitDispatcher.WorkWindow is a registered watcher. The name and time
        /// are stored so OwnerOf can later match the transaction by name.
        /// </summary>
        internal static void RecordOwnEdit(string Your)
        {
            if (!Registry.Any)
                return;

            var Who = RevitDispatcher.WorkWindow;
            if (Who == null || Registry.Find(Who) == null)
                return;

            Own.Add(Who, Your, DateTime.UtcNow);
        }

        /// <summary>
        /// Registers a window whose own type or DataContext implements IWatchesModel. If reading
        /// WatchMode or WatchOwnEdits throws, the session uses OnReturn and does not watch its own
        /// edits. Plan.Checks is set when the watcher also implements IChecksModelChanges, which is
        /// what lets OnTick choose the Check step.
        /// </summary>
        static bool TryKeep(System.Windows.Window Window, Document Document)
        {
            if (Registry.Find(Window) != null)
                return true;

            var Watches = AsWatcher(Window);
            if (Watches == null)
                return false;

            var Mode = Batching.WatchMode.OnReturn;
            bool OwnEdits = false;
            // Both values are read in one try, so if the second getter throws, the first value is
            // kept.
            try { Mode = Watches.WatchMode; OwnEdits = Watches.WatchOwnEdits; }
            catch { }

            var Watcher = Registry.Register(Window, Document, Mode, OwnEdits);
            Watcher.Plan.Checks = Watches is IChecksModelChanges;
            KeepWindow(Window);
            return true;
        }

        /// <summary>
        /// Records the document for a window that implements IFollowsRevit itself or through its
        /// DataContext. Returns true if the window was already a follower.
        /// </summary>
        static bool TryFollow(System.Windows.Window Window, Document Document)
        {
            if (Followers.ContainsKey(Window))
                return true;

            if (AsFollower(Window) == null)
                return false;

            Followers[Window] = Document;
            KeepWindow(Window);
            return true;
        }

        static void KeepWindow(System.Windows.Window Window)
        {
            if (!Hooked.Add(Window))
                return;

            Window.Activated += OnWindowActivated;
            Window.MouseEnter += OnWindowHovered;
            Window.PreviewMouseDown += OnWindowPressed;
        }

        /// <summary>
        /// Retries both roles with the stored document and keeps the handler attached until both
        /// succeed.
        /// </summary>
        static void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs Args)
        {
            var Window = sender as System.Windows.Window;
            object Document;
            if (Window == null || !Waiting.TryGetValue(Window, out Document))
                return;

            try
            {
                bool Kept = TryKeep(Window, Document as Document);
                bool Followed = TryFollow(Window, Document as Document);
                if (!Kept || !Followed)
                    return;

                Waiting.Remove(Window);
                Window.DataContextChanged -= OnDataContextChanged;
            }
            catch { }
        }

        /// <summary>
        /// A watching window gets its pending change handled before a following window is told it
        /// came forward.
        /// </summary>
        static void OnWindowActivated(object sender, EventArgs Args)
        {
            var Window = sender as System.Windows.Window;
            OnWindowReturned(Window);

            // A window that follows Revit has its turn at the same moment it comes forward.
            Follow(Window, FollowReturned);
        }

        static void OnWindowHovered(object sender, MouseEventArgs Args)
        {
            var Window = sender as System.Windows.Window;
            OnWindowReturned(Window);
            Follow(Window, FollowReturned);
        }

        /// <summary>
        /// A press counts as a return for delivery, but unlike activation and hover it does not
        /// queue a follow.
        /// </summary>
        static void OnWindowPressed(object sender, MouseButtonEventArgs Args)
        {
            OnWindowReturned(sender as System.Windows.Window);
        }

        /// <summary>
        /// MarkReturned is applied, and then a tick runs at once so an OnReturn delivery is posted
        /// without waiting up to 100 ms for the timer. The timer is re-armed if the plan is still
        /// pending after that tick.
        /// </summary>
        static void OnWindowReturned(System.Windows.Window Window)
        {
            var Watcher = Registry.Find(Window);
            if (Watcher == null || !Watcher.Plan.Pending)
                return;

            Watcher.Plan.MarkReturned();
            OnTick();
            if (Watcher.Plan.Pending)
                EnsureArmed();
        }

        #endregion
        #region Change

        /// <summary>
        /// Runs for every model edit, so it returns early when no windows are registered or none
        /// watch this document. The measured time covers reading the ids and PushEdits. The count
        /// of sessions that PushEdits returns decides whether the timer is armed.
        /// </summary>
        static void OnDocumentChanged(object sender, DocumentChangedEventArgs Args)
        {
            if (!Registry.Any || Args == null)
                return;

            var Elapsed = Stopwatch.StartNew();

            try
            {
                var Document = Args.GetDocument();
                var Watchers = Registry.FindByDocument(Document);
                if (Watchers == null)
                    return;

                var Operation = OperationOf(Args.Operation);
                var Names = Args.GetTransactionNames();

                var Added = Args.GetAddedElementIds();
                var Changed = Args.GetModifiedElementIds();
                var Removed = Args.GetDeletedElementIds();
                // Total number of element ids touched, counting a null collection as 0.
                var Size = Count(Added) + Count(Changed) + Count(Removed);

                long[] AddedNumbers = null, ChangedNumbers = null, RemovedNumbers = null;
                // Large edits are passed only by size: for example, 3000 added plus 2500 modified
                // gives 5500, which is more than 5000, so all three number arrays stay null.
                if (Size <= 5000)
                {
                    AddedNumbers = IdNumbers(Added);
                    ChangedNumbers = IdNumbers(Changed);
                    RemovedNumbers = IdNumbers(Removed);
                }

                var Now = DateTime.UtcNow;
                // Must run before PushEdits, which needs the owner to tell the window's own edits
                // from others.
                var Your = OwnerOf(Operation, Names, Now);

                int Asked = Registry.PushEdits(Watchers, Your, Operation, Names, Size,
                    AddedNumbers, ChangedNumbers, RemovedNumbers, Now);
                Elapsed.Stop();

                // Every matched session is charged the same whole-event duration.
                foreach (var Watcher in Watchers)
                    Watcher.NoteEventDuration(Elapsed.Elapsed);

                if (Elapsed.Elapsed >= SlowEvent)
                    LogSlowHandler(Elapsed.Elapsed, Size, Names, Watchers.Count, Now);

                if (Asked > 0)
                    EnsureArmed();
            }
            catch (Exception e)
            {
                Trace(Messages.EventFailedKey() + e.GetType().Name,
                    Messages.EventFailed() + e.GetType().Name + Messages.ErrorSeparator() + e.Message);
            }
        }

        /// <summary>
        /// At the start of a sync, UpdatePlan is passed true for the document's sessions and the
        /// timer is armed. Asked passes false when the sync ends.
        /// </summary>
        static void OnDocumentSynchronizing(object sender, DocumentSynchronizingWithCentralEventArgs Args)
        {
            if (!Registry.Any)
                return;

            try { Asking(Args == null ? null : Args.Document); }
            catch { }
        }

        /// <summary>
        /// When a sync ends, the plan flag is cleared and a document-wide change is recorded with
        /// the sync reason.
        /// </summary>
        static void OnDocumentSynchronized(object sender, DocumentSynchronizedWithCentralEventArgs Args)
        {
            if (!Registry.Any)
                return;

            try { Asked(Args == null ? null : Args.Document, Messages.SynchronizedReason()); }
            catch { }
        }

        static void OnDocumentReloading(object sender, DocumentReloadingLatestEventArgs Args)
        {
            if (!Registry.Any)
                return;

            try { Asking(Args == null ? null : Args.Document); }
            catch { }
        }

        static void OnDocumentReloaded(object sender, DocumentReloadedLatestEventArgs Args)
        {
            if (!Registry.Any)
                return;

            try { Asked(Args == null ? null : Args.Document, Messages.ReloadedReason()); }
            catch { }
        }

        /// <summary>
        /// Shared by the start of a sync and the start of a reload; a null document is ignored.
        /// </summary>
        static void Asking(Document Document)
        {
            if (Document == null)
                return;

            Registry.UpdatePlan(Document, true, DateTime.UtcNow);
            EnsureArmed();
        }

        /// <summary>
        /// Shared by the end of a sync and the end of a reload. The timer is armed only if
        /// NoteDocumentChange reports at least one affected session.
        /// </summary>
        static void Asked(Document Document, string Reason)
        {
            if (Document == null)
                return;

            Registry.UpdatePlan(Document, false, DateTime.UtcNow);

            if (Registry.NoteDocumentChange(Document, Reason, DateTime.UtcNow) > 0)
                EnsureArmed();
        }

        /// <summary>
        /// Turning on worksharing is recorded as a document-wide change with its own reason.
        /// </summary>
        static void OnWorksharingEnabled(object sender, DocumentWorksharingEnabledEventArgs Args)
        {
            if (!Registry.Any || Args == null)
                return;

            try
            {
                var Document = Args.GetDocument();
                if (Document == null)
                    return;

                if (Registry.NoteDocumentChange(Document, Messages.WorksharingReason(), DateTime.UtcNow) > 0)
                    EnsureArmed();
            }
            catch { }
        }

        /// <summary>
        /// The reason text gets the file name only, not the full path; the full path is passed
        /// separately to PushChange along with the current work window.
        /// </summary>
        static void OnLinkedResourceOpened(object sender, LinkedResourceOpenedEventArgs Args)
        {
            if (!Registry.Any || Args == null)
                return;

            try
            {
                string Path = null;
                try { Path = Args.LinkedResourcePathName; }
                catch { }

                string Who = Messages.LinkOpenedReason() + (string.IsNullOrEmpty(Path)
                    ? string.Empty : Messages.FileSeparator() + System.IO.Path.GetFileName(Path));

                if (Registry.PushChange(Args.Document, RevitDispatcher.WorkWindow, Who, Path, DateTime.UtcNow) > 0)
                    EnsureArmed();
            }
            catch { }
        }

        /// <summary>
        /// RevitDispatcher.WorkWindow is preferred. For committed or rolled-back operations,
        /// Own.TakeFirst is still called even when a work window exists, so a matching recorded
        /// entry is used up either way. Undo and redo never match a recorded name.
        /// </summary>
        static object OwnerOf(OperationKind Operation, IList<string> Names, DateTime Now)
        {
            object Window = RevitDispatcher.WorkWindow;
            object Named = Operation == OperationKind.Done || Operation == OperationKind.RolledBack
                ? Own.TakeFirst(Names, Now)
                : null;
            if (Window == null)
                Window = Named;
            return Window;
        }

        /// <summary>
        /// Any value other than committed, undone or redone is reported as RolledBack.
        /// </summary>
        static OperationKind OperationOf(UndoOperation Operation)
        {
            switch (Operation)
            {
                case UndoOperation.TransactionCommitted:
                    return OperationKind.Done;
                case UndoOperation.TransactionUndone:
                    return OperationKind.Undone;
                case UndoOperation.TransactionRedone:
                    return OperationKind.Redone;
                default:
                    return OperationKind.RolledBack;
            }
        }

        static int Count(ICollection<ElementId> Ids)
        {
            return Ids != null ? Ids.Count : 0;
        }

        /// <summary>
        /// Null ids are skipped and the array is trimmed to the ids actually taken. For example, 4
        /// ids with one null give a 3-element array.
        /// </summary>
        static long[] IdNumbers(ICollection<ElementId> Ids)
        {
            if (Ids == null || Ids.Count == 0)
                return NoNumbers;

            var Numbers = new long[Ids.Count];
            int Taken = 0;
            foreach (var Id in Ids)
            {
                if (Id != null && Taken < Numbers.Length)
                    Numbers[Taken++] = ChangeSet2.ToLongId(Id);
            }

            if (Taken == Numbers.Length)
                return Numbers;

            Array.Resize(ref Numbers, Taken);
            return Numbers;
        }

        /// <summary>
        /// Creates the timer on first use, at Background priority and on the captured dispatcher
        /// (or the current one if nothing was hooked). It only starts a stopped timer, and swallows
        /// any failure.
        /// </summary>
        static void EnsureArmed()
        {
            try
            {
                var Owner = _dispatcher ?? (_dispatcher = Dispatcher.CurrentDispatcher);
                if (_timer == null)
                {
                    _timer = new DispatcherTimer(DispatcherPriority.Background, Owner) { Interval = TickEvery };
                    _timer.Tick += (sender, Args) => OnTick();
                }

                if (!_timer.IsEnabled)
                    _timer.Start();
            }
            catch { }
        }

        /// <summary>
        /// ScheduleDue runs before the loop so that due work can be picked up in the same pass. The
        /// timer stops only when no plan returned Wait and the registry reports nothing busy; later
        /// events re-arm it through EnsureArmed.
        /// </summary>
        static void OnTick()
        {
            DateTime Now = DateTime.UtcNow;
            bool Waits = false;
            try { Registry.ScheduleDue(Messages.DueReason(), Now); }
            catch { }

            foreach (var Watcher in Registry.All)
            {
                var Window = Watcher.Window as System.Windows.Window;
                WatchStep Step;
                try
                {
                    // The plan chooses from the current time and from whether the window takes
                    // background updates and is in front.
                    Step = Watcher.Plan.NextAction(Now, TelretiaWindow.TakesBackground(Window), TelretiaWindow.InFront(Window));
                }
                catch
                {
                    // A session whose plan throws is skipped for this tick, and the failure is not
                    // logged.
                    continue;
                }

                try
                {
                    switch (Step)
                    {
                        case WatchStep.Wait:
                            Waits = true;
                            break;
                        case WatchStep.Deliver:
                            DeliverWhenIdle(Watcher, Window);
                            break;
                        case WatchStep.Return:
                            // For Return, only the note is shown; the change stays pending until
                            // the window is returned to.
                            TelretiaWindow.ShowWatchNote(Window, Messages.ReturnNote());
                            break;
                        case WatchStep.Check:
                            CheckWhenIdle(Watcher, Window);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Trace(Messages.TickFailedKey() + e.GetType().Name,
                        Messages.TickFailed() + e.GetType().Name + Messages.ErrorSeparator() + e.Message);
                }
            }

            if (!Waits && Registry.AnyBusy)
                Waits = true;

            if (!Waits && _timer != null)
                _timer.Stop();
        }

        #endregion
    }
}
