/*
 * Between Start and Stop, every Revit dialog shown is answered automatically and every failure
 * batch is processed automatically. A dialog's id picks a button chain, and the first button Revit
 * accepts is logged. Failures are settled by committing or rolling back the transaction. Stop,
 * called directly or through Dispose, unsubscribes both handlers, so wrapping only the model write
 * in a using block keeps suppression limited to that stretch. The log callback may be null; every
 * log call goes through ?.Invoke.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace AlraDex.Core.Dialogs
{
    /// <summary>
    /// Заглушает диалоги и ошибки Revit на время записи модели.
    ///
    /// Диалоги из списка получают заранее выбранный ответ, остальные - первый подошедший из общего порядка; каждый
    /// ответ пишется в журнал. Ошибки с готовым решением разрешаются, без решения - транзакция откатывается;
    /// предупреждения удаляются.
    /// </summary>
    public sealed class DialogSuppression : IDisposable
    {
        /// <summary>
        /// Result codes handed to OverrideResult; CancelResult also triggers the warning that the
        /// operation may not have run.
        /// </summary>
        private const int IdOk = 1;
        private const int CancelResult = 2;
        private const int IdClose = 8;

        private readonly UIApplication _uiapp;
        private readonly Application _app;
        private readonly Action<string> _log;
        /// <summary>
        /// Delegates are created once in the constructor so the same instances are added in Start
        /// and removed in Stop.
        /// </summary>
        private readonly EventHandler<DialogBoxShowingEventArgs> _dialogHandler;
        private readonly EventHandler<FailuresProcessingEventArgs> _failureHandler;
        /// <summary>
        /// Makes Start and Stop idempotent: a second Start cannot subscribe twice, and one Stop
        /// removes the single subscription.
        /// </summary>
        private bool _active;

        public DialogSuppression(UIApplication uiapp, Action<string> log)
        {
            _uiapp = uiapp;
            _app = uiapp.Application;
            _log = log;
            _dialogHandler = OnDialog;
            _failureHandler = OnFailures;
        }

        /// <summary>Поставить глушилки.</summary>
        public void Start()
        {
            if (_active)
            {
                return;
            }

            _active = true;
            _uiapp.DialogBoxShowing += _dialogHandler;
            _app.FailuresProcessing += _failureHandler;
        }

        /// <summary>Снять, не дожидаясь конца: важен лишь отрезок самой записи.</summary>
        public void Stop()
        {
            if (!_active)
            {
                return;
            }

            // Cleared before unsubscribing, so the object counts as inactive even if a removal
            // below throws.
            _active = false;
            try
            {
                _uiapp.DialogBoxShowing -= _dialogHandler;
            }
            catch
            {
                // событие уже некуда отдавать: такое бывает при закрытой модели
            }

            // A separate try, so a failed removal of the dialog handler does not skip removing the
            // failure handler.
            try
            {
                _app.FailuresProcessing -= _failureHandler;
            }
            catch
            {
                // то же
            }
        }

        /// <summary>Снять глушилки.</summary>
        public void Dispose()
        {
            // Lets a using block remove the handlers even when the write inside it throws.
            Stop();
        }

        private void OnDialog(object sender, DialogBoxShowingEventArgs e)
        {
            try
            {
                var id = string.Empty;
                try
                {
                    // Without a readable id the lookup below falls to DefaultChain.
                    id = e.DialogId ?? string.Empty;
                }
                catch
                {
                    // id диалога недоступен
                }

                // The message text is read only for the log line.
                var text = string.Empty;
                int[] chain;
                try
                {
                    if (e is TaskDialogShowingEventArgs task)
                    {
                        text = Trim(task.Message);
                    }
                    else if (e is MessageBoxShowingEventArgs box)
                    {
                        text = Trim(box.Message);
                    }
                }
                catch
                {
                    // текст диалога нам не нужен ради него самого
                }

                // Policy uses OrdinalIgnoreCase, so "taskdialog_unresolved_references" still gets
                // { 1002, IdOk }: 1002 is tried first, and IdOk only if Revit rejects it.
                if (!Policy.TryGetValue(id, out chain))
                {
                    chain = DefaultChain;
                }

                foreach (var button in chain)
                {
                    // OverrideResult returning false means the button does not apply to this
                    // dialog, so the next code in the chain is tried; the first accepted one ends
                    // the handler.
                    if (e.OverrideResult(button))
                    {
                        var warning = button == CancelResult ? " (отмена, операция могла не выполниться)" : string.Empty;
                        _log?.Invoke("  ⓘ диалог «" + id + "» → ответ " + button + warning + (text.Length > 0 ? "; " + text : string.Empty));
                        return;
                    }
                }

                // Reached only when no code in the chain was accepted.
                _log?.Invoke("  ⚠ не удалось подавить диалог «" + id + "»" + (text.Length > 0 ? "; " + text : string.Empty) + ". Сообщите нам название диалога");
            }
            catch
            {
                // обработчик диалога не должен ронять Revit
            }
        }

        /// <summary>
        /// Warnings are skipped in the loop and deleted together afterwards. Errors are resolved
        /// one by one, and a single unresolved error rolls back the whole transaction. Example:
        /// three warnings and one resolvable error give ProceedWithCommit; add one error without
        /// resolutions and the result becomes ProceedWithRollBack.
        /// </summary>
        private void OnFailures(object sender, FailuresProcessingEventArgs e)
        {
            try
            {
                var accessor = e.GetFailuresAccessor();
                var failures = accessor.GetFailureMessages();
                // An empty batch needs no decision, so Revit simply continues.
                if (failures.Count == 0)
                {
                    e.SetProcessingResult(FailureProcessingResult.Continue);
                    return;
                }

                var unresolved = 0;
                foreach (var failure in failures)
                {
                    if (failure.GetSeverity() == FailureSeverity.Warning)
                    {
                        // предупреждения удаляются ниже все разом
                        continue;
                    }

                    if (!failure.HasResolutions())
                    {
                        unresolved++;
                        _log?.Invoke("  ⚠ ошибка без готового решения: " + Trim(failure.GetDescriptionText()));
                        continue;
                    }

                    try
                    {
                        accessor.ResolveFailure(failure);
                    }
                    catch (Exception resolveError)
                    {
                        // A resolution that throws counts the same as having none.
                        unresolved++;
                        _log?.Invoke("  ⚠ ошибка не разрешилась (" + RevitErrors.Explain(resolveError) + "): " + Trim(failure.GetDescriptionText()));
                    }
                }

                try
                {
                    accessor.DeleteAllWarnings();
                }
                catch
                {
                    // удалить предупреждения не вышло - не страшно
                }

                e.SetProcessingResult(unresolved > 0 ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.ProceedWithCommit);
            }
            catch
            {
                // не должно убивать запись, какой бы она ни была
            }
        }

        /// <summary>
        /// Flattens text for single-line log entries: null or empty gives an empty string, CR and
        /// LF become spaces, and anything over 200 characters is cut to 200 plus "…", so 250
        /// characters become 201.
        /// </summary>
        private static string Trim(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length > 200 ? s.Substring(0, 200) + "…" : s;
        }

        /// <summary>Ответы для известных диалогов: сначала кнопка самого диалога, затем «ОК».</summary>
        private static readonly Dictionary<string, int[]> Policy = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["TaskDialog_Missing_Third_Party_Updater"] = new[] { 1001, IdOk },
            ["TaskDialog_Missing_Third_Party_Updaters"] = new[] { 1001, IdOk },
            ["TaskDialog_Unresolved_References"] = new[] { 1002, IdOk },
            ["TaskDialog_Really_Print_Or_Export_Temp_View_Modes"] = new[] { 1001, IdOk }
        };

        /// <summary>Для остальных диалогов: «ОК», «Закрыть», первая и вторая командные кнопки, «Отмена».</summary>
        private static readonly int[] DefaultChain = { IdOk, IdClose, 1001, 1002, CancelResult };
    }
}
