/*
 * Registers two Revit updaters for rooms, runs them in a fixed order, and subscribes static
 * handlers to application document events. Each failed step writes its text into the shared
 * Problems log, which Problem exposes, and queues the same text to the calculator log.
 * UnregisterAll undoes the subscriptions and registrations and resets calculator state. Sync and
 * reload events wrap an exchange in the calculator with Begin and End calls, and closing a
 * document removes it there. A separate counter tracks open windows, and each close marks the
 * settings stale.
 */
using System;
using System.Reflection;
using System.Windows;
using ApartmentImport;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace ApartmentRooms
{
    /// <summary>
    /// Регистрация обновляторов квартир, подписка на события документов и учёт открытых окон.
    /// </summary>
    public static partial class UpdaterHost
    {
        // Число открытых окон.
        private static int _windows;
        /// <summary>
        /// Also works as the "already registered" flag. RegisterUpdaters returns early while it is
        /// non-null, and it is cleared when nothing registers or on UnregisterAll, so registration
        /// can run again.
        /// </summary>
        private static ControlledApplication _app;
        /// <summary>
        /// Set only after its registration fully succeeds, and cleared on rollback. Running needs
        /// this and _autoCalc to both be non-null.
        /// </summary>
        private static ApartmentCalculator.NewIdUpdater _newId;
        private static ApartmentCalculator.AutoCalcUpdater _autoCalc;
        private const string AutoCalcOff = "Автоматический пересчёт квартир выключен: ";
        private const string BothOff = "Автоматический пересчёт квартир и новый ID у скопированных помещений выключены: ";

        /// <summary>Есть ли открытое окно.</summary>
        public static bool WindowOpen => _windows > 0;

        /// <summary>Принадлежит ли окно или один из его владельцев этой сборке.</summary>
        private static bool IsOwnWindow(Window window)
        {
            // Walks the Owner chain for at most 8 windows. For example, a dialog owned by a dialog
            // owned by one of this assembly's windows matches at n = 2. If reading Owner throws,
            // the result is false.
            Assembly own = typeof(UpdaterHost).Assembly;
            for (int n = 0; window != null && n < 8; n++)
            {
                if (window.GetType().Assembly == own)
                    return true;
                try { window = window.Owner; }
                catch { return false; }
            }
            return false;
        }

        /// <summary>
        /// Включены ли оба обновлятора.
        /// </summary>
        public static bool Running => _newId != null && _autoCalc != null;

        /// <summary>
        /// Текст о том, почему обновляторы не включены.
        /// </summary>
        public static string Problem => Problems.Text;

        /// <summary>
        /// Регистрация обоих обновляторов и подписка на события документов; сбой каждого описывается в <see cref="Problem"/>.
        /// </summary>
        public static void RegisterUpdaters(UIControlledApplication app)
        {
            if (app == null || _app != null)
                return;

            AddInId id;
            try
            {
                // If either read throws, _app goes back to null, so a later call is not blocked by
                // the early return.
                _app = app.ControlledApplication;
                id = app.ActiveAddInId;
            }
            catch (Exception x)
            {
                _app = null;
                ReportError(LocalizedText.Messages.lu() + ExceptionFormatter.A(x), x);
                return;
            }

            // Both updaters share this filter, so only elements in the Rooms category trigger
            // them.
            ElementCategoryFilter categoryRooms = new ElementCategoryFilter(BuiltInCategory.OST_Rooms);

            // Новый ID у добавленных помещений.
            try
            {
                ApartmentCalculator.NewIdUpdater master = new ApartmentCalculator.NewIdUpdater(id);
                // Register throws on any failure, so the field stays null and the other updater is
                // still attempted.
                Register(master, categoryRooms, Element.GetChangeTypeElementAddition());
                _newId = master;
            }
            catch (Exception x)
            {
                ReportError(LocalizedText.Messages.lV() + ExceptionFormatter.A(x), x);
            }

            // Пересчёт следит за геометрией, площадью, добавлением и удалением помещений.
            try
            {
                ApartmentCalculator.AutoCalcUpdater auto = new ApartmentCalculator.AutoCalcUpdater(id);
                // The area trigger is limited to the built-in ROOM_AREA parameter. Changes to
                // other room parameters do not start a recalculation.
                Register(auto, categoryRooms,
                    Element.GetChangeTypeGeometry(),
                    Element.GetChangeTypeParameter(new ElementId(BuiltInParameter.ROOM_AREA)),
                    Element.GetChangeTypeElementDeletion(),
                    Element.GetChangeTypeElementAddition());
                _autoCalc = auto;
            }
            catch (Exception x)
            {
                ReportError(LocalizedText.Messages.lv() + ExceptionFormatter.A(x), x);
            }

            // The order is set only when both exist. With one updater there is nothing to order.
            if (_newId != null && _autoCalc != null)
            {
                try
                {
                    // Сначала новый ID, потом пересчёт.
                    UpdaterRegistry.SetExecutionOrder(_newId.GetUpdaterId(), _autoCalc.GetUpdaterId());
                }
                catch (Exception x)
                {
                    // Only the recalculation updater is dropped, and _newId stays registered.
                    // Running then reports false, and Problem holds the reason.
                    Unregister(_autoCalc);   // без верного порядка пересчёт не держим
                    _autoCalc = null;
                    ReportError(LocalizedText.Messages.lv() + ExceptionFormatter.A(x), x);
                }
            }

            // With nothing registered, no event handlers are attached and _app is cleared so the
            // call can be retried.
            if (_newId == null && _autoCalc == null)
            {
                _app = null;
                return;
            }

            try
            {
                _app.DocumentSynchronizingWithCentral += OnSynchronizing;
                _app.DocumentSynchronizedWithCentral += OnSynchronized;
                _app.DocumentReloadingLatest += OnReloading;
                _app.DocumentReloadedLatest += OnReloaded;
                _app.DocumentChanged += A;
                _app.DocumentClosing += OnClosing;
            }
            catch (Exception x)
            {
                // Rolls back everything. Removing a handler that was never attached does nothing,
                // so a partial subscription is undone too.
                UnregisterAll();
                ReportError(LocalizedText.Messages.lu() + ExceptionFormatter.A(x), x);
            }
        }

        /// <summary>Снятие подписок и обновляторов.</summary>
        public static void UnregisterAll()
        {
            if (_app != null)
            {
                try
                {
                    _app.DocumentSynchronizingWithCentral -= OnSynchronizing;
                    _app.DocumentSynchronizedWithCentral -= OnSynchronized;
                    _app.DocumentReloadingLatest -= OnReloading;
                    _app.DocumentReloadedLatest -= OnReloaded;
                    _app.DocumentChanged -= A;
                    _app.DocumentClosing -= OnClosing;
                }
                catch { }
            }

            Unregister(_autoCalc);
            Unregister(_newId);
            _autoCalc = null;
            _newId = null;
            _app = null;
            // Runs after the updaters are gone, so no trigger can act on the state being reset.
            ApartmentCalculator.ResetAll();
        }

        /// <summary>Отмечает открытое окно.</summary>
        public static void BeginWindow()
        {
            // Each BeginWindow is expected to be matched by one EndWindow. WindowOpen stays true
            // while any count remains.
            _windows++;
        }

        /// <summary>Отмечает закрытие окна.</summary>
        public static void EndWindow()
        {
            // The count never drops below zero. For example, at 0 an extra EndWindow leaves 0, and
            // the next BeginWindow gives 1.
            if (_windows > 0)
                _windows--;

            // Runs on every call, even when the counter was already zero.
            ApartmentCalculator.MarkSettingsStale();
        }

        /// <summary>Добавляет запись о сбое с подробностями.</summary>
        internal static void ReportProblem(string message, string exception)
        {
            Problems.AddRun(message, exception);
        }

        internal static void ReportMessage(string message)
        {
            // Drops the runs stored under this message from the problem log, so a message reported
            // later clears earlier entries for it.
            Problems.RemoveRuns(message);
        }

        private static void Register(IUpdater updater, ElementFilter filter, params ChangeType[] changes)
        {
            UpdaterId id = updater.GetUpdaterId();
            // A duplicate id throws here. RegisterUpdaters catches this and reports it like any
            // other failure.
            if (UpdaterRegistry.IsUpdaterRegistered(id))
                throw new InvalidOperationException(LocalizedText.Messages.lW());

            // Registered as optional, before any trigger is added.
            UpdaterRegistry.RegisterUpdater(updater, true);
            try
            {
                foreach (ChangeType change in changes)
                    UpdaterRegistry.AddTrigger(id, filter, change);
            }
            catch
            {
                // If any trigger fails, the updater is removed so it is not left without triggers,
                // then the original exception is rethrown.
                try { UpdaterRegistry.UnregisterUpdater(id); }
                catch { }
                throw;
            }
        }

        /// <summary>Сняться может только зарегистрированный, а незарегистрированный — без сбоя пуст.</summary>
        private static void Unregister(IUpdater updater)
        {
            if (updater == null)
                return;

            try
            {
                UpdaterId id = updater.GetUpdaterId();
                // Checking first lets this run on an updater that was never registered or is
                // already removed.
                if (UpdaterRegistry.IsUpdaterRegistered(id))
                    UpdaterRegistry.UnregisterUpdater(id);
            }
            catch { /* уже снят или ушёл вместе с Revit */ }
        }

        private static void ReportError(string message, Exception x)
        {
            // The message is trimmed and its trailing dots are removed before the suffix is added.
            // For example, "Failed. " becomes "Failed" followed by the suffix.
            Problems.AppendText((message ?? string.Empty).Trim().TrimEnd('.') + LocalizedText.Messages.lw());
            // The log line gets the exception type name and message only when an exception is
            // passed.
            ApartmentCalculator.QueueLog(LocalizedText.Messages.lX() + message + (x != null ? LocalizedText.Messages.IF() + x.GetType().Name + LocalizedText.Messages.ek() + x.Message + LocalizedText.Messages.gk() : string.Empty));
        }

        private static void OnSynchronizing(object sender, DocumentSynchronizingWithCentralEventArgs e)
        {
            // Exceptions are swallowed so a calculator fault cannot interrupt synchronisation. The
            // matching EndExchange comes from OnSynchronized.
            try { ApartmentCalculator.BeginExchange(e.Document); } catch { }
        }

        private static void OnSynchronized(object sender, DocumentSynchronizedWithCentralEventArgs e)
        {
            try { ApartmentCalculator.EndExchange(e.Document); } catch { }
        }

        private static void OnReloading(object sender, DocumentReloadingLatestEventArgs e)
        {
            // Reload uses the same Begin and End bracket as synchronisation.
            try { ApartmentCalculator.BeginExchange(e.Document); } catch { }
        }

        private static void OnReloaded(object sender, DocumentReloadedLatestEventArgs e)
        {
            try { ApartmentCalculator.EndExchange(e.Document); } catch { }
        }

        // Была ли среди транзакций изменения своя — по общему префиксу имени.
        private static bool IsOwnTransaction(DocumentChangedEventArgs ea)
        {
            // Matching is an ordinal prefix test on each name, and null names are skipped. A null
            // list counts as not own.
            System.Collections.Generic.IList<string> names = ea.GetTransactionNames();
            if (names == null)
                return false;

            foreach (string name in names)
            {
                if (name != null && name.StartsWith(LocalizedText.Messages.Dn(), StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        private static void OnClosing(object sender, DocumentClosingEventArgs e)
        {
            // Drops the calculator's per-document state before the document goes away.
            try { ApartmentCalculator.RemoveDocument(e.Document); } catch { }
        }

        /// <summary>
        /// Shared by ReportError, ReportProblem, ReportMessage and the Problem property.
        /// </summary>
        private static readonly MessageLog Problems = new MessageLog();
    }
}
