/*
 * Carries out the steps OnTick chooses, as work posted through RevitDispatcher. Deliver passes a
 * ChangeSet2 of the pending edits to the window's ModelChanged. Check asks IChecksModelChanges
 * whether the pending edits matter and discards them if they do not. Follow queues FollowRevit,
 * which passes a UiContext to IFollowsRevit windows. Each posted call first confirms that the
 * window still maps to the same session and that the plan is ready, and it ends by closing the
 * post on the plan and re-arming the timer if work remains. Slow calls and failures go to
 * DiagnosticLog through the throttles or once-per-key Trace, and Summarize writes one line per
 * window when it is untracked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Batching;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace App.Store
{
    /// <summary>
    /// Runs on Revit's idle turn: deliveries, relevance checks and follows.
    /// </summary>
    public static partial class ModelWatcher
    {
        /// <summary>
        /// BeginPost is marked only if Post accepts the work; if the posted work is later dropped,
        /// OnPostDropped finishes the post.
        /// </summary>
        static void DeliverWhenIdle(WindowSession<object> Watcher, System.Windows.Window Who)
        {
            if (Who == null)
                return;

            if (RevitDispatcher.Post(Who, app => Deliver(Watcher, Who), () => OnPostDropped(Watcher), Messages.DeliveryWhat()))
                Watcher.Plan.BeginPost();
        }

        /// <summary>
        /// If DeliverNow throws outside the guarded window call, EndPost is still called, so the
        /// plan is not left waiting on a post that will never finish.
        /// </summary>
        static void Deliver(WindowSession<object> Watcher, System.Windows.Window Window)
        {
            try { DeliverNow(Watcher, Window); }
            catch (Exception e)
            {
                Watcher.Plan.EndPost();
                Trace(Messages.DeliverFailedKey() + e.GetType().Name,
                    Messages.DeliverFailed() + TypeOf(Window) + Messages.FailedWith() + e.GetType().Name
                    + Messages.ErrorSeparator() + e.Message);
            }
        }

        /// <summary>
        /// The post is discarded if the window was untracked or re-registered with a new session,
        /// or if the plan is no longer ready. TakePending consumes the edits before the window is
        /// called, so a throw in ModelChanged is reported rather than causing the same edits to be
        /// delivered again.
        /// </summary>
        static void DeliverNow(WindowSession<object> Watcher, System.Windows.Window Window)
        {
            DateTime Now = DateTime.UtcNow;
            if (!ReferenceEquals(Registry.Find(Window), Watcher) || !Watcher.Plan.IsReadyToDeliver(Now))
            {
                Watcher.Plan.EndPost();
                if (Watcher.Plan.Pending) EnsureArmed();
                return;
            }

            var Shown = AsWatcher(Window);
            var Edit = Watcher.TakePending();
            TelretiaWindow.ShowWatchNote(Window, null);
            var Document = Watcher.Document as Document;

            // With no watcher, no edits or an invalid document, the edits already taken are not
            // delivered, and the plan is given a zero duration.
            if (Shown == null || Edit.IsEmpty || !HasModel(Document))
            {
                Watcher.Plan.SwitchToOnReturnIfSlow(TimeSpan.Zero);
                return;
            }

            var Changes = new ChangeSet2(Document, Edit);
            var Elapsed = Stopwatch.StartNew();
            Exception Fault = null;

            using (WindowScope.Enter(TypeOf(Window)))
            {
                try { Shown.ModelChanged(Changes); }
                catch (Exception e) { Fault = e; }
            }

            Elapsed.Stop();
            Watcher.RecordDelivery(Elapsed.Elapsed, Edit);

            // A delivery slow enough to switch the plan to OnReturn is always logged. Other slow
            // deliveries are logged only when the SlowDeliveries throttle allows.
            if (Watcher.Plan.SwitchToOnReturnIfSlow(Elapsed.Elapsed))
                DiagnosticLog.Write(Messages.WindowPrefix() + TypeOf(Window) + Messages.TookLabel()
                    + EventThrottle.FormatMilliseconds(Elapsed.Elapsed) + Messages.LimitLabel()
                    + EventThrottle.FormatMilliseconds(DeliveryState.SlowLimit) + Messages.SwitchedToOnReturn()
                    + Describe(Edit) + Messages.End());
            else if (Elapsed.Elapsed >= DeliveryState.SlowLimit)
                LogSlowDelivery(Window, Elapsed.Elapsed, Edit, Now);

            if (Fault != null)
                ReportFailure(Watcher, Window, Fault);

            if (Watcher.Plan.Pending)
                EnsureArmed();
        }

        /// <summary>
        /// The failure note and the usage error are recorded on every failure, but the full
        /// diagnostic line with the throwing member is written only for the window's first failure.
        /// </summary>
        static void ReportFailure(WindowSession<object> Watcher, System.Windows.Window Window, Exception Fault)
        {
            Watcher.RecordFailure();
            TelretiaWindow.ShowWatchNote(Window, Messages.FailNote());

            try { UsageLog.LogError(TelretiaWindow.ModuleOf(Window), Fault.GetType().Name); }
            catch { }

            if (Watcher.Failures > 1)
                return;

            DiagnosticLog.Write(Messages.WindowPrefix() + TypeOf(Window) + Messages.DeliveryThrew()
                + Fault.GetType().Name + Messages.ErrorSeparator() + Fault.Message + Throwing(Fault)
                + Messages.DeliveryThrewEnd());
        }

        static void CheckWhenIdle(WindowSession<object> Watcher, System.Windows.Window Who)
        {
            if (Who == null)
                return;

            // MarkPosted is used here, where a delivery uses BeginPost; both go through
            // OnPostDropped if the posted work is dropped.
            if (RevitDispatcher.Post(Who, app => Check(Watcher, Who), () => OnPostDropped(Watcher), Messages.CheckWhat()))
                Watcher.Plan.MarkPosted();
        }

        static void OnPostDropped(WindowSession<object> Watcher)
        {
            if (Watcher.Plan.FinishPost())
                EnsureArmed();
        }

        /// <summary>
        /// If the check itself throws, CompletePost(true) treats the edits as relevant, so they
        /// stay pending and can still be delivered.
        /// </summary>
        static void Check(WindowSession<object> Watcher, System.Windows.Window Window)
        {
            try { CheckRemains(Watcher, Window); }
            catch (Exception e)
            {
                Watcher.Plan.CompletePost(true);
                EnsureArmed();
                Trace(Messages.CheckFailedKey() + e.GetType().Name,
                    Messages.CheckFailed() + TypeOf(Window) + Messages.FailedWith() + e.GetType().Name
                    + Messages.ErrorSeparator() + e.Message);
            }
        }

        /// <summary>
        /// Changed starts as true, so with no checker, no pending edits or an invalid document, the
        /// edits are treated as relevant. The checker reads Watcher.Pending without consuming it;
        /// only an answer of false takes and discards the edits. A throw in IsAffectedBy also
        /// counts as relevant and is traced once per window type.
        /// </summary>
        static void CheckRemains(WindowSession<object> Watcher, System.Windows.Window Window)
        {
            DateTime Now = DateTime.UtcNow;
            if (!ReferenceEquals(Registry.Find(Window), Watcher) || !Watcher.Plan.IsReadyToDeliver(Now))
            {
                Watcher.Plan.EndPost();
                if (Watcher.Plan.Pending) EnsureArmed();
                return;
            }

            var Checker = AsWatcher(Window) as IChecksModelChanges;
            var Document = Watcher.Document as Document;

            bool Changed = true;
            if (Checker != null && !Watcher.Pending.IsEmpty && HasModel(Document))
            {
                var Changes = new ChangeSet2(Document, Watcher.Pending);
                var Elapsed = Stopwatch.StartNew();
                Exception Fault = null;

                using (WindowScope.Enter(TypeOf(Window)))
                {
                    try { Changed = Checker.IsAffectedBy(Changes); }
                    catch (Exception e) { Changed = true; Fault = e; }
                }

                Elapsed.Stop();
                Watcher.RecordCheck(Elapsed.Elapsed, Changed);

                if (Elapsed.Elapsed >= DeliveryState.SlowLimit)
                    LogSlowCheck(Window, Elapsed.Elapsed, Watcher.Pending, Now);

                if (Fault != null)
                    Trace(Messages.CheckThrewKey() + TypeOf(Window),
                        Messages.WindowPrefix() + TypeOf(Window) + Messages.CheckThrew() + Fault.GetType().Name
                        + Messages.ErrorSeparator() + Fault.Message + Throwing(Fault) + Messages.CheckThrewEnd());
            }

            Watcher.Plan.CompletePost(Changed);
            if (!Changed)
                Watcher.TakePending();

            if (Watcher.Plan.Pending)
                EnsureArmed();
        }

        #region Following Revit

        /// <summary>
        /// Iterates over a snapshot, so changes to Followers during a follow cannot break the
        /// enumeration. Only followers whose stored document equals the given one are told.
        /// </summary>
        internal static void NotifyFollowersOfDocument(Document Document)
        {
            if (Followers.Count == 0 || Document == null)
                return;

            foreach (var Window in new List<KeyValuePair<System.Windows.Window, object>>(Followers))
            {
                if (!SameDocument(Window.Value, Document))
                    continue;

                Follow(Window.Key, FollowView);
            }
        }

        /// <summary>
        /// Reasons are OR-ed into the queued mask before Run. Requests that arrive before the run
        /// therefore merge into one call: activation (1) then a view change (2) gives 3.
        /// </summary>
        static void Follow(System.Windows.Window Window, int Why)
        {
            if (Window == null || !Followers.ContainsKey(Window))
                return;

            try
            {
                FollowReasons[Window] = QueuedFollowReasons(Window) | Why;

                RevitDispatcher.Run(Window, app => FollowRevit(Window, app), Messages.FollowWhat());
            }
            catch (Exception e)
            {
                Trace(Messages.FollowFailedKey() + e.GetType().Name,
                    Messages.FollowFailed() + TypeOf(Window) + Messages.FollowFailedDetail() + e.Message);
            }
        }

        static int QueuedFollowReasons(System.Windows.Window Window)
        {
            int Why;
            return FollowReasons.TryGetValue(Window, out Why) ? Why : 0;
        }

        /// <summary>
        /// The mask is reset to 0 before the window is called, so a second queued run for the same
        /// requests finds 0 and returns.
        /// </summary>
        static void FollowRevit(System.Windows.Window Window, UIApplication App)
        {
            int Why;
            if (!FollowReasons.TryGetValue(Window, out Why) || Why == 0)
                return;
            FollowReasons[Window] = 0;

            IFollowsRevit Model = AsFollower(Window);
            object Document;
            if (Model == null || !Followers.TryGetValue(Window, out Document))
                return;

            // The two flags are decoded from the mask, and the context also records whether the
            // window is in front.
            var Told = new UiContext(App, Document as Document,
                (Why & FollowReturned) != 0, (Why & FollowView) != 0,
                TelretiaWindow.InFront(Window));

            var Elapsed = Stopwatch.StartNew();
            using (WindowScope.Enter(TypeOf(Window)))
            {
                try { Model.RevitChanged(Told); }
                catch (Exception e)
                {
                    try { UsageLog.LogError(TelretiaWindow.ModuleOf(Window), e.GetType().Name); }
                    catch { }
                    Trace(Messages.FollowThrewKey() + TypeOf(Window),
                        Messages.WindowPrefix() + TypeOf(Window) + Messages.FollowThrew()
                          + e.GetType().Name + Messages.ErrorSeparator() + e.Message + Throwing(e));
                }
            }
            Elapsed.Stop();

            string SlowName;
            // Follow calls at or above the slow limit are logged only when the SlowFollows
            // throttle allows.
            if (Elapsed.Elapsed >= DeliveryState.SlowLimit && SlowFollows.Tick(Elapsed.Elapsed, DateTime.UtcNow, out SlowName))
                DiagnosticLog.Write(Messages.WindowPrefix() + TypeOf(Window) + Messages.FollowTook()
                    + EventThrottle.FormatMilliseconds(Elapsed.Elapsed) + Messages.FollowTookEnd() + SlowName);
        }

        /// <summary>
        /// The throttle receives the event time, passed here as Who.
        /// </summary>
        static void LogSlowHandler(TimeSpan Took, int Objects, IList<string> Names, int Watchers, DateTime Who)
        {
            string Which;
            if (!SlowEvents.Tick(Took, Who, out Which))
                return;

            DiagnosticLog.Write(Messages.SlowEventPrefix() + JoinNames(Names) + Messages.SlowEventTook()
                + EventThrottle.FormatMilliseconds(Took) + Messages.SlowEventChanges() + Objects.ToString()
                + Messages.SlowEventWindows() + Watchers.ToString() + Messages.End() + Which);
        }

        /// <summary>
        /// Checks and deliveries share the SlowDeliveries throttle, so a burst of either kind
        /// limits log lines for both.
        /// </summary>
        static void LogSlowCheck(System.Windows.Window Window, TimeSpan Took, ChangeTracker Edit, DateTime Who)
        {
            string Which;
            if (!SlowDeliveries.Tick(Took, Who, out Which))
                return;

            DiagnosticLog.Write(Messages.WindowPrefix() + TypeOf(Window) + Messages.CheckTook()
                + EventThrottle.FormatMilliseconds(Took) + Messages.EditLabel() + Describe(Edit)
                + Messages.CheckTookEnd() + Which);
        }

        static void LogSlowDelivery(System.Windows.Window Window, TimeSpan Took, ChangeTracker Edit, DateTime Who)
        {
            string Which;
            if (!SlowDeliveries.Tick(Took, Who, out Which))
                return;

            DiagnosticLog.Write(Messages.WindowPrefix() + TypeOf(Window) + Messages.TookLabel()
                + EventThrottle.FormatMilliseconds(Took) + Messages.EditLabel() + Describe(Edit)
                + Messages.End() + Which);
        }

        /// <summary>
        /// What one window did about the model, in one line: how often it was shown a
        /// change, how often it was checked, and what its answers cost.
        /// </summary>
        static void Summarize(WindowSession<object> Watcher, System.Windows.Window Window)
        {
            // No line is written for a window that saw no events, skipped no own edits, and had no
            // deliveries or checks.
            if (Watcher.Events == 0 && Watcher.OwnSkipped == 0
                && Watcher.Deliveries == 0 && Watcher.Checks == 0)
                return;

            DeliveryState Plan = Watcher.Plan;
            DiagnosticLog.Write(Messages.SummaryPrefix() + TypeOf(Window)
                + Messages.SummaryEvents() + Watcher.Events.ToString()
                + (Watcher.OwnSkipped > 0 ? Messages.SummaryOwnSkipped() + Watcher.OwnSkipped.ToString() + Messages.End() : string.Empty)
                + Messages.SummaryDeliveries() + Watcher.Deliveries.ToString()
                + (Watcher.Wholes > 0 ? Messages.SummaryWholes() + Watcher.Wholes.ToString() + Messages.End() : string.Empty)
                + (Watcher.Checks > 0
                    ? Messages.SummaryChecks() + Watcher.Checks.ToString() + Messages.SummaryIrrelevant() + Watcher.Irrelevant.ToString()
                      + Messages.SummaryLongestCheck() + EventThrottle.FormatMilliseconds(Watcher.LongestCheck) + Messages.SummaryLongestCheckEnd()
                    : string.Empty)
                + Messages.SummaryLongest() + EventThrottle.FormatMilliseconds(Watcher.Longest)
                + Messages.SummaryTotal() + EventThrottle.FormatMilliseconds(Watcher.Total)
                + Messages.SummaryLongestEvent() + EventThrottle.FormatMilliseconds(Watcher.LongestEvent)
                + Messages.SummaryChosen() + (Plan.Chosen == default ? Messages.ChosenDefault() : Messages.ChosenOther())
                + (Plan.Slowed ? Messages.SummarySlowed() : string.Empty)
                + (Watcher.Failures > 0 ? Messages.SummaryFailures() + Watcher.Failures.ToString() : string.Empty));
        }

        /// <summary>
        /// Reasons are listed only for an edit marked Whole; a null edit gives an empty string.
        /// </summary>
        static string Describe(ChangeTracker Edit)
        {
            if (Edit == null)
                return string.Empty;

            return Messages.EditEvents() + Edit.Events.ToString() + Messages.EditCount() + Edit.Count.ToString()
                + (Edit.Whole ? Messages.EditWhole() + string.Join(Messages.ReasonSeparator(), Edit.Reasons) : string.Empty);
        }

        static string JoinNames(IList<string> Names)
        {
            if (Names == null || Names.Count == 0)
                return string.Empty;

            return string.Join(Messages.NameSeparator(), Names);
        }

        /// <summary>
        /// Adds the declaring type and member from TargetSite when available; otherwise, or if
        /// reading it throws, adds nothing.
        /// </summary>
        static string Throwing(Exception Error)
        {
            try
            {
                MethodBase Site = Error.TargetSite;
                if (Site == null || Site.DeclaringType == null)
                    return string.Empty;

                return Messages.ThrownAt() + Site.DeclaringType.FullName + Messages.MemberSeparator() + Site.Name + Messages.End();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// The key check is made under a lock on Noted, and the log is written outside the lock.
        /// </summary>
        static void Trace(string Key, string Text)
        {
            lock (Noted)
            {
                if (!Noted.Add(Key))
                    return;
            }

            DiagnosticLog.Write(Text);
        }

        #endregion
        #region Runs on Revit's thread.

        /// <summary>
        /// The window's own type is tried before its DataContext, so a view model set later is
        /// found only on a later call.
        /// </summary>
        static IWatchesModel AsWatcher(System.Windows.Window Window)
        {
            if (Window == null)
                return null;

            try { return Window as IWatchesModel ?? Window.DataContext as IWatchesModel; }
            catch { return null; }
        }

        static IFollowsRevit AsFollower(System.Windows.Window Window)
        {
            if (Window == null)
                return null;

            try { return Window as IFollowsRevit ?? Window.DataContext as IFollowsRevit; }
            catch { return null; }
        }

        static bool HasModel(Document Document)
        {
            try { return Document != null && Document.IsValidObject; }
            catch { return false; }
        }

        /// <summary>
        /// True only when A is a Document and A.Equals(B) holds. Any other A, or a throw, gives
        /// false.
        /// </summary>
        static bool SameDocument(object A, object B)
        {
            try
            {
                var Special = A as Document;
                return Special != null && Special.Equals(B);
            }
            catch { return false; }
        }

        /// <summary>
        /// Used for log text and WindowScope; a null window or a failure gives an empty string.
        /// </summary>
        static string TypeOf(System.Windows.Window Window)
        {
            try { return Window == null ? string.Empty : Window.GetType().Name; }
            catch { return string.Empty; }
        }
        #endregion
    }
}
