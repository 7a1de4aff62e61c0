using System;
using System.Collections.Generic;
using System.IO;

namespace AlraDex.Core
{
    // Tells people WHAT happened instead of leaving <see cref="Exception.Message"/> as the
    // whole answer. Recognises the messages Revit is actually able to produce and translates
    // them. Anything not recognised passes through unchanged, so nothing that was already
    // understandable gets worse.
    public static class RevitErrors
    {
        // The first needle found in the message wins.
        private static readonly List<KeyValuePair<string, string>> Known =
            new List<KeyValuePair<string, string>>
        {
            P("cannot be deleted",
              "Revit не даёт удалить этот элемент. Обычно причина одна из трёх: элемент закреплён (снимите булавку), от него зависят другие элементы (сначала удалите их), или он лежит в закрытом рабочем наборе либо в связанном файле."),
            P("last remaining",
              "Это последний элемент такого рода, Revit не разрешает удалить его совсем."),
            P("owned by another user",
              "Элемент занят другим пользователем. Попросите его освободить (Синхронизация с отказом от всех прав) и повторите."),
            P("is not editable",
              "Элемент не редактируется: он принадлежит другому пользователю или закрытому рабочему набору."),
            P("workset is not open",
              "Рабочий набор закрыт, и Revit не отдаёт его элементы. Откройте набор и повторите."),
            P("read-only",
              "Значение только для чтения: Revit считает его сам или оно приходит из типа. Записать его нельзя."),
            P("is read only",
              "Значение только для чтения: Revit считает его сам или оно приходит из типа. Записать его нельзя."),
            P("The document is linked",
              "Это элемент связанного файла. Менять его можно только в самом файле связи."),
            P("name is already in use",
              "Такое имя уже занято. Имена в Revit уникальны, выберите другое."),
            P("already exists",
              "Объект с таким именем или номером уже есть."),
            P("prohibited characters",
              "В имени есть символы, запрещённые Revit. Нельзя использовать: \\ : { } [ ] | ; < > ? ` ~"),
            P("name cannot be empty",
              "Имя не может быть пустым."),
            P("Starting a new transaction is not permitted",
              "Revit сейчас занят другой операцией, начать правку нельзя. Закройте открытые диалоги Revit и повторите."),
            P("cannot be modified outside of a transaction",
              "Внутренняя ошибка: программа попыталась изменить модель в неподходящий момент. Сообщите нам об этом, это наша недоработка."),
            P("Attempt to modify the model outside of transaction",
              "Внутренняя ошибка: программа попыталась изменить модель в неподходящий момент. Сообщите нам об этом, это наша недоработка."),
            P("The document is currently modifiable",
              "Другая операция ещё не завершена. Закройте открытые диалоги Revit и повторите."),
            P("regeneration",
              "Revit не смог пересчитать модель после изменения, правка отменена."),
            P("is not valid because it has been deleted",
              "Элемента больше нет в модели: его удалили, пока окно было открыто. Нажмите «Обновить»."),
            P("has an invalid ElementId",
              "Элемент не найден в этой модели. Список устарел, нажмите «Обновить»."),
            P("not valid for this operation",
              "Элемент не подходит для этой операции."),
            P("does not exist in the document",
              "Элемента нет в этом документе. Список устарел, нажмите «Обновить»."),
            P("view is not a plan view",
              "Это действие работает только на планах."),
            P("controlled by view template",
              "Свойство задаёт шаблон вида, а не сам вид. Правьте шаблон или отвяжите вид от него."),
            P("cannot be printed",
              "Вид нельзя вывести на печать: он пустой или не размещён на листе."),
            P("A managed exception was thrown",
              "Revit остановил операцию внутренней ошибкой. Обычно это разовый сбой: повторите. Если на этой модели повторяется, откройте её в Revit вручную с проверкой и сохраните."),
            P("being used by another process",
              "Файл открыт в другой программе. Закройте его и повторите."),
            P("Access to the path",
              "Нет доступа к папке или файлу. Проверьте права на папку или выберите другую."),
            P("Could not find a part of the path",
              "Папки по указанному пути нет. Проверьте путь."),
            P("There is not enough space on the disk",
              "На диске не хватает места."),
            P("The network path was not found",
              "Сетевой путь недоступен. Проверьте подключение к сети или диск."),
            P("Unable to connect to any of the specified MySQL hosts",
              "Сервер базы данных не отвечает. Проверьте адрес, порт и доступность сервера из сети."),
            P("Access denied for user",
              "База данных не приняла логин или пароль."),
            P("Unknown database",
              "Базы с таким именем на сервере нет. Проверьте имя базы или дайте плагину её создать."),
            P("command execution timeout",
              "База данных не ответила вовремя. Попробуйте ещё раз или уменьшите период выборки."),
        };

        private static KeyValuePair<string, string> P(string needle, string text)
        {
            return new KeyValuePair<string, string>(needle, text);
        }

        /// <summary>
        /// Turns an exception into explanation that tells the user what to do. Looks at the
        /// exception's own message first, and then at the inner exception, because Revit quite
        /// often leaves the useful text one level down.
        /// </summary>
        public static string Explain(Exception ex)
        {
            // A null exception gives an empty string rather than a message, so callers can join
            // the result without a null check.
            if (ex == null) return string.Empty;

            // Checked before the needle table, because a locked file would otherwise match "being
            // used by another process" and get the generic text without the Excel hint.
            string busy = Busy(ex);
            if (busy != null) return busy;

            string explained = Explain(ex.Message);
            // The inner message is tried only when the outer one matched nothing, and used only
            // when it matched; otherwise the cleaned outer text stays.
            if (!IsTranslated(ex.Message, explained) && ex.InnerException != null)
            {
                string inner = Explain(ex.InnerException.Message);
                if (IsTranslated(ex.InnerException.Message, inner)) return inner;
            }
            return explained;
        }

        /// <summary>
        /// A file being open somewhere else, most often in Excel, gets its own explanation.
        /// The error codes are Windows own (32 file in use, 33 the locked part of the file is
        /// in use), so they are not a guess about any program.
        /// </summary>
        private static string Busy(Exception ex)
        {
            // Walks the whole inner chain, so a sharing violation wrapped by Revit or another
            // layer still gets the busy text ahead of any translated message.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                var io = e as System.IO.IOException;
                if (io == null) continue;

                // HResult packs the Windows error code in its low 16 bits, so masking leaves the
                // bare code: 0x80070020 & 0xFFFF gives 32.
                int code = io.HResult & 0xFFFF;
                if (code == 32 || code == 33)
                    return "Файл открыт в другой программе, скорее всего в Excel. Закройте его и повторите выгрузку; имя файла можно и поменять, тогда прежний останется как был.";
            }
            return null;
        }

        public static string Explain(string message)
        {
            // Null, empty or whitespace-only messages return an empty string and never reach the
            // table.
            if (string.IsNullOrWhiteSpace(message)) return string.Empty;

            foreach (var item in Known)
            {
                // Order in Known decides ties: a message holding both "already exists" and "name
                // is already in use" gets the earlier entry, so more specific needles must stay
                // above broader ones.
                if (message.IndexOf(item.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    return item.Value;
            }

            // Unrecognised text passes through with only the .NET tails removed, so an unknown
            // message is never replaced by a wrong guess.
            return Clean(message);
        }

        /// <summary>
        /// True when the message matched something we recognised, so the explanation and the
        /// original differ. Lets the caller decide whether to show the translation or keep the
        /// original wording.
        /// </summary>
        public static bool IsKnown(Exception ex)
        {
            if (ex == null) return false;
            // Compares against the cleaned outer message, so a hit on the inner exception or the
            // busy-file text also counts as known.
            return Explain(ex) != Clean(ex.Message);
        }

        private static bool IsTranslated(string original, string result)
        {
            // A match is detected only by the result differing from the cleaned original; a Known
            // text equal to the raw message would read as untranslated.
            return result != Clean(original);
        }

        /// <summary>
        /// Whether the failure looks like Revit coming unwrapped rather than one the user can
        /// act on: an InternalException anywhere in the chain, or a message that says a managed
        /// exception was thrown.
        /// </summary>
        public static bool IsInternalFailure(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                // Compared by simple type name so the check needs no reference to the type itself;
                // any class named InternalException in any namespace counts.
                if (e.GetType().Name == "InternalException") return true;

                string m = e.Message;
                // Empty messages are skipped before IndexOf; the needle is the same one Known
                // uses, so such failures also get the matching translation.
                if (!string.IsNullOrEmpty(m)
                    && m.IndexOf("A managed exception was thrown", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Exception type, message and the top of its stack, for the log only: what a tester can send
        /// and a developer can actually find.
        /// </summary>
        public static string Detail(Exception ex)
        {
            if (ex == null) return string.Empty;

            var parts = new List<string>();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                // Line breaks are flattened to spaces so each exception in the chain stays on one
                // log line; HResult is printed as eight hex digits, e.g. 0x80070020.
                parts.Add(e.GetType().FullName + " (0x" + e.HResult.ToString("X8") + "): "
                    + (e.Message ?? string.Empty).Replace("\r", " ").Replace("\n", " "));
            }

            // Only the outermost exception's stack is used; inner stacks are left out to keep the
            // line short.
            string[] lines = (ex.StackTrace ?? string.Empty).Split('\n');
            var frames = new List<string>();
            // At most four non-blank frames are kept; Trim also removes the '\r' left by splitting
            // "\r\n" on '\n'.
            for (int i = 0; i < lines.Length && frames.Count < 4; i++)
            {
                string l = lines[i].Trim();
                if (l.Length > 0) frames.Add(l);
            }

            // Inner exceptions are joined with " <- " in order from outer to inner, and the stack
            // part is added only when at least one frame exists.
            return string.Join(" <- ", parts) + (frames.Count > 0 ? " | стек: " + string.Join(" / ", frames) : string.Empty);
        }

        /// <summary>
        /// Takes what .NET appends to error text off the end of a message: the
        /// "Parameter name:" tail naming the argument, and an embedded stack trace starting at
        /// "   at ". Only the tail after such a marker is dropped, when something stands before it.
        /// </summary>
        private static string Clean(string message)
        {
            string text = (message ?? string.Empty).Trim();

            int cut = text.IndexOf("Parameter name:", StringComparison.OrdinalIgnoreCase);
            // cut > 0 keeps a message that starts with the marker intact instead of cutting it to
            // an empty string.
            if (cut > 0) text = text.Substring(0, cut).TrimEnd();

            // Ordinal with three leading spaces matches the indentation .NET puts before stack
            // frames, not an ordinary word "at" inside the message.
            cut = text.IndexOf("   at ", StringComparison.Ordinal);
            if (cut > 0) text = text.Substring(0, cut).TrimEnd();

            return text;
        }

        /// <summary>
        /// A diagnostic line in the form the user sees: what was being done, then what went wrong.
        /// </summary>
        public static string Line(string what, Exception ex)
        {
            return Line(what, Explain(ex));
        }

        public static string Line(string what, string explained)
        {
            // A blank label gives the explanation alone, without a leading ": ".
            if (string.IsNullOrWhiteSpace(what)) return explained;
            return what + ": " + explained;
        }

        /// <summary>
        /// The same for a file: prefixing with the file name rather than the whole path keeps
        /// the line readable.
        /// </summary>
        public static string ExplainFile(string path, Exception ex)
        {
            string name = string.Empty;
            // GetFileName can throw on invalid path characters under .NET Framework 4.8; the label
            // then falls back to the full path rather than losing the error.
            try { name = Path.GetFileName(path); } catch { }
            // A null or empty path leaves the label empty, and Line then returns just the
            // explanation.
            return Line(string.IsNullOrEmpty(name) ? path : name, ex);
        }
    }
}
