/*
 * Tracks which Revit documents are in the middle of a sync with central or a reload of latest, so
 * a geometry-change updater can ignore edits caused by that exchange. Subscribe registers a
 * ChangeUpdater on generic-model geometry changes and then hooks five application events. The
 * "starting" events add the document's key to a shared locked set, and the "finished" and closing
 * events remove it; IsExchanging reads that set. Unsubscribe reverses every registration and
 * empties the set, and Subscribe also calls it when any step fails. All logging goes through
 * Write, and LogOnce suppresses a message that repeats the one just logged.
 */
using App.Relations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Strings;
using System;
using System.Collections.Generic;

namespace App.Model
{
    public static partial class ExchangeGuard
    {
        private static Autodesk.Revit.ApplicationServices.ControlledApplication _app;
        private static ChangeUpdater _updater;
        /// <summary>
        /// Keys come from GetKey, and every read and write locks on this set itself.
        /// </summary>
        private static readonly HashSet<int> Exchanging = new HashSet<int>();
        private static string _lastNote;

        /// <summary>Files being exchanged right now; the updater must not feed on our own sync.</summary>
        internal static bool IsExchanging(Document doc)
        {
            // A null document counts as exchanging, so callers skip it rather than act on it.
            if (doc == null) return true;
            lock (Exchanging) return Exchanging.Contains(GetKey(doc));
        }

        private static int GetKey(Document doc)
        {
            // Marking, unmarking and lookup all use this key, so any change here must keep the
            // three consistent.
            return doc.GetHashCode();
        }

        public static void Subscribe(UIControlledApplication app)
        {
            // Repeat calls are ignored while a subscription is live, because _app is non-null only
            // then.
            if (app == null || _app != null) return;
            try
            {
                _app = app.ControlledApplication;
                var updater = new ChangeUpdater(app.ActiveAddInId);
                UpdaterId id = updater.GetUpdaterId();
                // If an updater with this id is already registered, _app is reset so a later call
                // can retry, and no events are hooked.
                if (UpdaterRegistry.IsUpdaterRegistered(id))
                {
                    _app = null;
                    Write(StringTable.GetCachedString771());
                    return;
                }

                // The true flag registers the updater as optional in the Revit API.
                UpdaterRegistry.RegisterUpdater(updater, true);
                try
                {
                    UpdaterRegistry.AddTrigger(id,
                        new ElementCategoryFilter(BuiltInCategory.OST_GenericModel),
                        Element.GetChangeTypeGeometry());
                }
                catch
                {
                    // The updater is removed before the rethrow, so the outer catch's Unsubscribe
                    // and log see no half-registered state.
                    try { UpdaterRegistry.UnregisterUpdater(id); } catch { /* best-effort */ }
                    throw;
                }
                // _updater is only stored once the trigger is in place, so Unsubscribe never
                // unregisters a failed setup twice.
                _updater = updater;
                // The setting defaults to on when the flag is absent.
                ChangeUpdater.Enabled = AppSettings.GetFlag(StringTable.GetString492(), true);

                _app.DocumentSynchronizingWithCentral += OnSynchronizing;
                _app.DocumentSynchronizedWithCentral += OnSynchronized;
                _app.DocumentReloadingLatest += OnReloading;
                _app.DocumentReloadedLatest += OnReloaded;
                _app.DocumentClosing += OnClosing;
            }
            catch (Exception ex)
            {
                Unsubscribe();
                Write(StringTable.GetCachedString772() + DescribeError(ex));
            }
        }

        /// <summary>
        /// This can be called repeatedly or after a partial Subscribe. Each stage swallows its own
        /// errors, so one failure does not stop the later cleanup.
        /// </summary>
        public static void Unsubscribe()
        {
            if (_app != null)
            {
                try
                {
                    _app.DocumentSynchronizingWithCentral -= OnSynchronizing;
                    _app.DocumentSynchronizedWithCentral -= OnSynchronized;
                    _app.DocumentReloadingLatest -= OnReloading;
                    _app.DocumentReloadedLatest -= OnReloaded;
                    _app.DocumentClosing -= OnClosing;
                }
                catch { /* best-effort */ }
            }

            try
            {
                if (_updater != null)
                {
                    UpdaterId id = _updater.GetUpdaterId();
                    if (UpdaterRegistry.IsUpdaterRegistered(id))
                        UpdaterRegistry.UnregisterUpdater(id);
                }
            }
            catch { /* best-effort */ }

            _updater = null;
            _app = null;
            lock (Exchanging) Exchanging.Clear();
        }

        internal static void LogException(Exception error)
        {
            Write(StringTable.GetCachedString773() + DescribeError(error));
        }

        internal static void LogOnce(string message)
        {
            // Only the immediately previous message is compared, so messages that alternate A, B,
            // A are each written.
            if (message == _lastNote) return;
            _lastNote = message;
            Write(message);
        }

        internal static void ResetLastNote()
        {
            // Clearing the note lets the next LogOnce write even the same text again.
            _lastNote = null;
        }

        private static void Write(string text)
        {
            // Logging failures are swallowed so that event handlers never throw into Revit.
            try { ProblemNumber.Log(StringTable.GetCachedString775() + text); } catch { /* best-effort */ }
        }

        private static void MarkExchanging(Document doc)
        {
            if (doc == null) return;
            lock (Exchanging) Exchanging.Add(GetKey(doc));
        }

        private static void UnmarkExchanging(Document doc)
        {
            if (doc == null) return;
            lock (Exchanging) Exchanging.Remove(GetKey(doc));
        }

        private static void OnSynchronizing(object sender, DocumentSynchronizingWithCentralEventArgs e)
        {
            try { MarkExchanging(e.Document); } catch { /* best-effort */ }
        }

        private static void OnSynchronized(object sender, DocumentSynchronizedWithCentralEventArgs e)
        {
            try { UnmarkExchanging(e.Document); } catch { /* best-effort */ }
        }

        private static void OnReloading(object sender, DocumentReloadingLatestEventArgs e)
        {
            try { MarkExchanging(e.Document); } catch { /* best-effort */ }
        }

        private static void OnReloaded(object sender, DocumentReloadedLatestEventArgs e)
        {
            try { UnmarkExchanging(e.Document); } catch { /* best-effort */ }
        }

        private static void OnClosing(object sender, DocumentClosingEventArgs e)
        {
            // Closing also unmarks, so a document closed mid-exchange leaves no stale key behind.
            try { UnmarkExchanging(e.Document); } catch { /* best-effort */ }
        }
    }
}
