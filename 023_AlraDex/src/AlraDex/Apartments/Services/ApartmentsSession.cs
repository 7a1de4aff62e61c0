/*
 * Connects the apartments package to a Revit session. Start registers two updaters on room
 * elements and orders the new-ID updater before the auto-calc updater. It then subscribes to
 * document events. Stop undoes all of this and resets the ApartmentUpdaters state. Each step that
 * fails is recorded in Problem and logged; a partial start keeps whichever updater did register. A
 * window counter decides which committed transactions mark a document as touched.
 * Sync-with-central and reload-latest events bracket an exchange, and document closing forgets the
 * document's accumulated state.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using static AlraDex.Apartments.Services.ApartmentUpdaters;
using AlraDex.Core;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Подписки пакета «Квартирография» в сессии Revit: updater'ы пересчёта и события документа.
    /// </summary>
    public static class ApartmentsSession
    {
        /// <summary>Сколько окон квартир открыто.</summary>
        private static int _windows;

        /// <summary>Приложение, к которому подключены подписки.</summary>
        private static Autodesk.Revit.ApplicationServices.ControlledApplication _app;
        /// <summary>
        /// Stays null when registration fails and after Stop; Running requires both updaters.
        /// </summary>
        private static NewIdUpdater _newId;
        private static AutoCalcUpdater _autoCalc;

        private const string AutoCalcOff = "Автоматический пересчёт квартир выключен: ";
        private const string BothOff = "Автоматический пересчёт квартир и новый ID у скопированных помещений выключены: ";

        public static bool WindowOpen => _windows > 0;

        /// <summary>
        /// Открыто ли окно и идёт ли сейчас работа из очереди.
        /// </summary>
        public static bool WindowEditing => _windows > 0 && RevitQueue.InWork;

        /// <summary>Подписки действуют, если живут обе.</summary>
        public static bool Running => _newId != null && _autoCalc != null;

        /// <summary>
        /// Что не удалось подключить при старте. Пустая строка — подключено всё.
        /// </summary>
        public static string Problem { get; private set; } = string.Empty;

        /// <summary>
        /// Регистрирует updater'ы пересчёта и подписывается на события документа.
        /// </summary>
        public static void Start(UIControlledApplication app)
        {
            // A non-null _app marks the session as started, so a second Start does nothing.
            // Failure paths clear _app, which lets Start be retried.
            if (app == null || _app != null) return;
            AddInId addin;
            try
            {
                _app = app.ControlledApplication;
                addin = app.ActiveAddInId;
            }
            catch (Exception ex)
            {
                _app = null;
                Fail(BothOff + RevitErrors.Explain(ex), ex);
                return;
            }

            // Подписка только на помещения.
            ElementCategoryFilter rooms = new ElementCategoryFilter(BuiltInCategory.OST_Rooms);

            try
            {
                // The field is assigned only after registration succeeds, so a failed registration
                // leaves it null.
                NewIdUpdater emptied = new NewIdUpdater(addin);
                Register(emptied, rooms, Element.GetChangeTypeElementAddition());
                _newId = emptied;
            }
            catch (Exception ex)
            {
                Fail("Новый ID у скопированных помещений выключен: " + RevitErrors.Explain(ex), ex);
            }

            try
            {
                AutoCalcUpdater calc = new AutoCalcUpdater(addin);
                // Auto-calc reacts to geometry changes, changes to the room area parameter,
                // deletions and additions.
                Register(calc, rooms,
                    Element.GetChangeTypeGeometry(),
                    Element.GetChangeTypeParameter(new ElementId(BuiltInParameter.ROOM_AREA)),
                    Element.GetChangeTypeElementDeletion(),
                    Element.GetChangeTypeElementAddition());
                _autoCalc = calc;
            }
            catch (Exception ex)
            {
                Fail(AutoCalcOff + RevitErrors.Explain(ex), ex);
            }

            // Сначала новый ID, потом пересчёт; если порядок задать не вышло, пересчёт выключается.
            if (_newId != null && _autoCalc != null)
            {
                // If the order cannot be set, only auto-calc is dropped; the new-ID updater stays
                // registered.
                try { UpdaterRegistry.SetExecutionOrder(_newId.GetUpdaterId(), _autoCalc.GetUpdaterId()); }
                catch (Exception ex)
                {
                    Unregister(_autoCalc); _autoCalc = null;
                    Fail(AutoCalcOff + RevitErrors.Explain(ex), ex);
                }
            }

            // When both updaters failed, no events are subscribed, and Problem keeps the last
            // failure message.
            if (_newId == null && _autoCalc == null) { _app = null; return; }

            try
            {
                // A failure while subscribing tears everything down through Stop before recording
                // the problem.
                _app.DocumentSynchronizingWithCentral += OnSynchronizing;
                _app.DocumentSynchronizedWithCentral += OnSynchronized;
                _app.DocumentReloadingLatest += OnReloading;
                _app.DocumentReloadedLatest += OnReloaded;
                _app.DocumentChanged += OnChanged;
                _app.DocumentClosing += OnClosing;
            }
            catch (Exception ex) { Stop(); Fail(BothOff + RevitErrors.Explain(ex), ex); }
        }

        /// <summary>Снимает подписки на события и регистрацию updater'ов.</summary>
        public static void Stop()
        {
            if (_app != null)
            {
                // Unsubscribe errors are swallowed so that updater unregistration below still
                // runs.
                try
                {
                    _app.DocumentSynchronizingWithCentral -= OnSynchronizing;
                    _app.DocumentSynchronizedWithCentral -= OnSynchronized;
                    _app.DocumentReloadingLatest -= OnReloading;
                    _app.DocumentReloadedLatest -= OnReloaded;
                    _app.DocumentChanged -= OnChanged;
                    _app.DocumentClosing -= OnClosing;
                }
                catch { }
            }
            // Unregisters in the reverse order of registration, then clears every field so that
            // Running is false and Start can run again.
            Unregister(_autoCalc);
            Unregister(_newId);
            _autoCalc = null;
            _newId = null;
            _app = null;
            ApartmentUpdaters.Reset();
        }

        /// <summary>Окно квартир открывается и закрывается любым из путей, поэтому у них общий счётчик.</summary>
        public static void WindowOpened()
        {
            _windows++;
        }

        /// <summary>
        /// Окно закрыли: счётчик уменьшается, накопленное updater'ами сбрасывается.
        /// </summary>
        public static void WindowClosed()
        {
            // Never drops below zero on an unmatched close; the updaters' accumulated state is
            // invalidated even then.
            if (_windows > 0) _windows--;
            ApartmentUpdaters.Invalidate();
        }

        /// <summary>
        /// Запоминает проблему, если она не пуста.
        /// </summary>
        internal static void Report(string problem)
        {
            // A null or empty value never clears an already recorded problem.
            if (!string.IsNullOrEmpty(problem)) Problem = problem;
        }

        // --- Подписки ---

        private static void Register(IUpdater updater, ElementFilter filter,
            params ChangeType[] changes)
        {
            UpdaterId id = updater.GetUpdaterId();
            // An id that is already registered throws here, so the caller's catch records the
            // message about two loaded copies.
            if (UpdaterRegistry.IsUpdaterRegistered(id))
                throw new InvalidOperationException("в Revit загружены две копии AlraDex");
            // The second argument registers the updater as optional.
            UpdaterRegistry.RegisterUpdater(updater, true);
            try
            {
                foreach (ChangeType change in changes)
                    UpdaterRegistry.AddTrigger(id, filter, change);
            }
            catch
            {
                // If adding any trigger fails, the registration is undone and the original
                // exception is rethrown with its stack intact.
                try { UpdaterRegistry.UnregisterUpdater(id); }
                catch { }
                throw;
            }
        }

        private static void Unregister(IUpdater updater)
        {
            if (updater == null) return;
            try
            {
                UpdaterId id = updater.GetUpdaterId();
                if (UpdaterRegistry.IsUpdaterRegistered(id))
                    UpdaterRegistry.UnregisterUpdater(id);
            }
            catch { }
        }

        /// <summary>Запоминает проблему старта и пишет её в журнал.</summary>
        private static void Fail(string problem, Exception ex)
        {
            // Trims the message, strips trailing periods and adds a restart hint. For example, "X:
            // failed." becomes "X: failed. Перезапустите Revit." The log receives the raw message
            // plus the exception's type and text.
            Problem = (problem ?? string.Empty).Trim().TrimEnd('.') + ". Перезапустите Revit.";
            ApartmentUpdaters.Log("Квартирография: " + problem
                + (ex != null ? " (" + ex.GetType().Name + ": " + ex.Message + ")" : string.Empty));
        }

        private static void OnSynchronizing(object sender, DocumentSynchronizingWithCentralEventArgs e)
        {
            // Exceptions are swallowed so that an event handler never throws back into Revit.
            try { ApartmentUpdaters.BeginExchange(e.Document); } catch { }
        }

        private static void OnSynchronized(object sender, DocumentSynchronizedWithCentralEventArgs e)
        {
            try { ApartmentUpdaters.EndExchange(e.Document); } catch { }
        }

        private static void OnReloading(object sender, DocumentReloadingLatestEventArgs e)
        {
            try { ApartmentUpdaters.BeginExchange(e.Document); } catch { }
        }

        private static void OnReloaded(object sender, DocumentReloadedLatestEventArgs e)
        {
            try { ApartmentUpdaters.EndExchange(e.Document); } catch { }
        }

        private static void OnChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                // Зафиксированная транзакция учитывается только при открытом окне и только своя;
                // отмена и повтор — всегда.
                if (e.Operation == UndoOperation.TransactionCommitted) { if (_windows > 0 && (RevitQueue.InWork || FromSuite(e))) ApartmentUpdaters.Touch(e.GetDocument()); return; }
                ApartmentUpdaters.Touch(e.GetDocument());
            }
            catch { }
        }

        /// <summary>
        /// Своя транзакция узнаётся по имени, начинающемуся с «AlraDex».
        /// </summary>
        private static bool FromSuite(DocumentChangedEventArgs e)
        {
            // The prefix check is ordinal and case-sensitive; a null name list counts as not our
            // own.
            IList<string> names = e.GetTransactionNames();
            if (names != null)
                foreach (string name in names)
                    if (name != null && name.StartsWith("AlraDex", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Документ закрывается: накопленное по нему забывается.
        /// </summary>
        private static void OnClosing(object sender, DocumentClosingEventArgs e)
        {
            try { ApartmentUpdaters.Forget(e.Document); } catch { }
        }
    }
}
