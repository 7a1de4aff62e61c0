/*
 * Classifies apartments against condition tables and writes the outcome into room parameters.
 * CheckTables and CheckTable validate the enabled tables. Classify runs each enabled table that
 * has a target parameter over each eligible apartment: GetMatchingValue and ConditionHolds pick
 * the last enabled row whose conditions all hold, GetRoomValue reads the current value, and
 * KeepWinners collapses the rows per apartment and parameter. Nothing touches the model until
 * Apply, which drops results that ApartmentNamer rejects and writes the rest in one transaction,
 * returning a ChangeReport. The Format helpers build the quoted table-name texts used in issues.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ApartmentImport;
using ApartmentRooms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;

namespace ApartmentCalc
{
    /// <summary>
    /// Классификация квартир по таблицам условий: проверка заполнения таблиц, расчёт результата
    /// для каждой квартиры и запись его в параметры комнат квартиры.
    /// </summary>
    public static class ApartmentClassifier
    {
        /// <summary>Строка в списке, если ни одной таблицы нет.</summary>
        public const string NoTablesText = "Нет ни одной таблицы условий, участвующей в классификации.";

        /// <summary>
        /// Wraps a table name in guillemets, so "A" gives «A» and a null name gives «».
        /// </summary>
        public static string FormatMessage(string name)
        {
            return "«" + name + "»";
        }

        /// <summary>
        /// Appends the 1-based row number in the current culture, so ("A", 3) gives «A»: 3.
        /// </summary>
        public static string FormatIndexedMessage(string name, int index)
        {
            return "«" + name + "»: " + index.ToString(CultureInfo.CurrentCulture);
        }

        public static string FormatConditionMessage(string name, int index, string kind, string value)
        {
            // A null value becomes empty and the value is trimmed, so ("A", 2, kind, " 5,5 ")
            // gives «A»: 2 (kind: 5,5).
            return "«" + name + "»: " + index.ToString(CultureInfo.CurrentCulture) + " (" + kind + ": " + (value ?? string.Empty).Trim() + ")";
        }

        /// <summary>Результат классификации одной квартиры по одной таблице.</summary>
        public class ClassificationResult
        {
            /// <summary>Квартира.</summary>
            public Apartment Apartment { get; set; }

            /// <summary>Имя таблицы, по которой посчитана строка.</summary>
            public string Table { get; set; }

            /// <summary>Имя параметра, куда пишется результат таблицы.</summary>
            public string Parameter { get; set; }

            /// <summary>Было в параметре.</summary>
            public string Was { get; set; }

            /// <summary>Стало — результат подошедшей строки таблицы или пусто, если ни одна не подошла.</summary>
            public string Now { get; set; }

            /// <summary>Подошла ли какая-нибудь строка таблицы.</summary>
            public bool Matched { get; set; }

            /// <summary>Меняется ли значение.</summary>
            public bool Changed
            {
                // Ordinal comparison, so a difference only in letter case counts as a change, and
                // so does a null Was against an empty Now.
                get { return !string.Equals(Was, Now, StringComparison.Ordinal); }
            }

            public string Display
            {
                get
                {
                    if (Apartment == null)
                    {
                        return string.Empty;
                    }

                    return Apartment.Display;
                }
            }

            public string Detail
            {
                // A blank side is shown as a dash, e.g. "P = — → X" when the parameter was empty.
                get { return Parameter + " = " + (string.IsNullOrWhiteSpace(Was) ? "—" : Was) + " → " + (string.IsNullOrWhiteSpace(Now) ? "—" : Now); }
            }

            public override string ToString()
            {
                return Display;
            }
        }

        /// <summary>
        /// Ошибки заполнения включённых таблиц условий: нет параметра для записи или условие,
        /// значение которого не разбирается.
        /// </summary>
        public static List<TableIssue> CheckTables(IEnumerable<ConditionTable> tables)
        {
            // A null sequence is treated as empty, and null or disabled tables are dropped before
            // any check.
            List<ConditionTable> enabled = (tables ?? Enumerable.Empty<ConditionTable>()).Where((ConditionTable t) => t != null && t.Enabled).ToList();
            // With no enabled table the caller gets a single NoTables issue rather than an empty
            // list, so there is always something to show.
            if (enabled.Count == 0)
            {
                return new List<TableIssue>
                {
                    new TableIssue(TableIssueKind.NoTables, NoTablesText, null, 0, null, null)
                };
            }

            List<TableIssue> result = new List<TableIssue>();
            foreach (ConditionTable table in enabled)
            {
                result.AddRange(CheckTable(table));
            }

            return result;
        }

        private static List<TableIssue> CheckTable(ConditionTable table)
        {
            List<TableIssue> issues = new List<TableIssue>();
            // Without a target parameter the rows are not inspected at all; one NoTarget issue
            // with row 0 is reported instead.
            if (!HasTargetParameter(table))
            {
                issues.Add(new TableIssue(TableIssueKind.NoTarget, FormatMessage(table.Name), table, 0, null, null));
                return issues;
            }

            // The counter advances for every row, including null ones, so the reported number
            // matches the row's 1-based position in the table.
            int rowNumber = 0;
            foreach (ClassificationRowModel row in (table.Rows ?? new List<ClassificationRowModel>()))
            {
                rowNumber++;
                List<ConditionModel> conditions = row?.Conditions ?? new List<ConditionModel>();
                foreach (ConditionModel condition in conditions)
                {
                    // Blank values are skipped here because ConditionHolds treats them as
                    // satisfied.
                    if (condition != null && !string.IsNullOrWhiteSpace(condition.Value))
                    {
                        // Numeric kinds are checked by IsValidCondition, purpose and subfilter
                        // kinds by ConditionParser; conditions of any other kind never produce an
                        // issue.
                        if (IsNumericKind(condition.Kind))
                        {
                            if (!IsValidCondition(condition.Kind, condition.Value))
                            {
                                issues.Add(new TableIssue(TableIssueKind.BadCondition, FormatConditionMessage(table.Name, rowNumber, condition.Kind, condition.Value), table, rowNumber, null, condition));
                            }
                        }
                        else if ((condition.Kind == L.kind_Назначение || condition.Kind == L.kind_Подфильтр) && !ConditionParser.TryParse(condition.Value, out List<ConditionIssue> _, out string _))
                        {
                            // Parse failures of these two kinds use the shorter message, without
                            // the kind and the value.
                            issues.Add(new TableIssue(TableIssueKind.BadCondition, FormatIndexedMessage(table.Name, rowNumber), table, rowNumber, null, condition));
                        }
                    }
                }
            }

            return issues;
        }

        private static bool HasTargetParameter(ConditionTable table)
        {
            return table != null && !string.IsNullOrWhiteSpace(table.TargetParameter);
        }

        /// <summary>
        /// Добавляет ошибки в список, если он передан.
        /// </summary>
        private static void AddIssues(IList<TableIssue> readErrors, IEnumerable<TableIssue> issues)
        {
            // A null list means the caller does not collect issues, so they are dropped.
            if (readErrors == null)
            {
                return;
            }

            foreach (TableIssue issue in issues)
            {
                readErrors.Add(issue);
            }
        }

        /// <summary>
        /// Вычисляет результат каждой включённой таблицы для каждой квартиры, ничего в модель не
        /// записывая. Заблокированные квартиры пропускаются, если их не разрешено обрабатывать;
        /// при ограничении по назначениям берутся только квартиры с комнатой нужного назначения.
        /// Ошибки заполнения таблиц попадают в readErrors, если он передан.
        /// </summary>
        public static List<ClassificationResult> Classify(Document doc, IList<Apartment> apartments, SourceSet source, ApartmentsSettings settings, bool enabled, IList<TableIssue> readErrors)
        {
            List<ClassificationResult> results = new List<ClassificationResult>();
            if (doc == null || apartments == null || source == null || settings == null)
            {
                return results;
            }

            // Table order is kept because KeepWinners prefers results from later tables.
            List<ConditionTable> tables = source.Tables.Where((ConditionTable t) => t.Enabled).ToList();
            if (tables.Count == 0)
            {
                // The list is empty here, so CheckTables yields its single NoTables issue.
                AddIssues(readErrors, CheckTables(tables));
                return results;
            }

            HashSet<string> purposes = null;
            // Without the any-purpose option, only apartments with a room whose purpose is in the
            // settings are classified; names are compared ignoring case in the current culture. A
            // null set means no filter.
            if (!settings.ClassifyAnyPurpose)
            {
                purposes = new HashSet<string>(settings.Purposes, StringComparer.CurrentCultureIgnoreCase);
            }

            foreach (ConditionTable table in tables)
            {
                // Fill-in issues are reported, but the table still runs; only a missing target
                // parameter excludes it.
                AddIssues(readErrors, CheckTable(table));
                if (!HasTargetParameter(table))
                {
                    continue;
                }

                foreach (Apartment apartment in apartments)
                {
                    // A locked apartment is processed only when enabled is true.
                    if (apartment == null || (apartment.Locked && !enabled))
                    {
                        continue;
                    }

                    if (purposes != null && !HasPurpose(apartment, purposes))
                    {
                        continue;
                    }

                    // Null means no row matched: Now becomes empty text and Matched is false.
                    string matchingValue = GetMatchingValue(table, apartment, source, doc);
                    results.Add(new ClassificationResult
                    {
                        Apartment = apartment,
                        Table = table.Name,
                        Parameter = table.TargetParameter,
                        Was = GetRoomValue(doc, apartment, table.TargetParameter),
                        Now = matchingValue ?? string.Empty,
                        Matched = matchingValue != null
                    });
                }
            }

            // Several tables may write the same parameter, so only one result per apartment and
            // parameter is kept.
            return KeepWinners(results);
        }

        /// <summary>
        /// Схлопывает строки: у одной квартиры и одного параметра остаётся одна строка — последняя,
        /// где таблица подошла, а если не подошла ни одна — последняя из всех. Порядок строк
        /// сохраняется по первому появлению.
        /// </summary>
        private static List<ClassificationResult> KeepWinners(List<ClassificationResult> results)
        {
            Dictionary<string, ClassificationResult> winners = new Dictionary<string, ClassificationResult>(StringComparer.CurrentCulture);
            List<string> keys = new List<string>();
            foreach (ClassificationResult result in results)
            {
                // The NUL separator keeps pairs such as key "A1" with parameter "B" and key "A"
                // with parameter "1B" apart; a null apartment uses an empty key.
                string key = (result.Apartment != null ? result.Apartment.Key : string.Empty) + "\0" + result.Parameter;
                // The first result for a key fixes its position in the output.
                if (!winners.TryGetValue(key, out var kept))
                {
                    winners[key] = result;
                    keys.Add(key);
                }
                else if (result.Matched || !kept.Matched)
                {
                    // A later result replaces the kept one if it matched or the kept one did not.
                    // If table 1 matched "X" and table 2 did not, "X" stays; if table 2 matched
                    // "Y", "Y" replaces it.
                    winners[key] = result;
                }
            }

            // Output follows the order in which each key first appeared, but each entry is the
            // winning result.
            return keys.Select((string k) => winners[k]).ToList();
        }

        /// <summary>Входит ли хотя бы одна комната квартиры в список назначений, отмеченных к расчёту.</summary>
        private static bool HasPurpose(Apartment apartment, ISet<string> purposes)
        {
            // Room purposes are trimmed before the lookup; case is ignored through the set's
            // comparer.
            return apartment.Rooms.Any((Room2 t) => !string.IsNullOrWhiteSpace(t.Purpose) && purposes.Contains(t.Purpose.Trim()));
        }

        /// <summary>
        /// Текущее значение параметра у первой найденной в документе комнаты квартиры.
        /// </summary>
        public static string GetRoomValue(Document doc, Apartment apartment, string paramName)
        {
            // An apartment without rooms reads as empty.
            if (apartment == null || apartment.Rooms.Count == 0)
            {
                return string.Empty;
            }

            foreach (Room2 room in apartment.Rooms)
            {
                // Rooms that do not resolve to a Room in the document are skipped. The first one
                // found decides the value, even if it lacks the parameter.
                if (!(doc.GetElement(room.Id) is Room instance))
                {
                    continue;
                }

                return RoomParameterUtils.GetParameterText(instance, paramName) ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Результат последней включённой строки таблицы, все условия которой выполнены, либо null.
        /// </summary>
        public static string GetMatchingValue(ConditionTable table, Apartment apartment, SourceSet source, Document doc)
        {
            string result = null;
            // Null and disabled rows are ignored; the rest are evaluated in table order.
            IEnumerable<ClassificationRowModel> rows = table.Rows.Where((ClassificationRowModel t) => t != null && t.Enabled);
            foreach (ClassificationRowModel row in rows)
            {
                // A row with no conditions matches every apartment, since All over an empty list
                // is true. Later matches overwrite earlier ones: if rows 1 and 3 match, row 3's
                // Result is returned.
                if ((row.Conditions ?? new List<ConditionModel>()).All((ConditionModel t) => ConditionHolds(t, apartment, source, doc)))
                {
                    // A null Result here cannot be told apart from no match.
                    result = row.Result;
                }
            }

            return result;
        }

        /// <summary>
        /// Выполняется ли одно условие для квартиры. Пустое условие и условие неизвестного вида
        /// считаются выполненными.
        /// </summary>
        private static bool ConditionHolds(ConditionModel condition, Apartment apartment, SourceSet source, Document doc)
        {
            // Matches CheckTable, which also skips blank values.
            if (condition == null || string.IsNullOrWhiteSpace(condition.Value))
            {
                return true;
            }

            // Trimmed once for every kind below.
            string text = condition.Value.Trim();
            switch (condition.Kind)
            {
                case L.kind_Площадь:
                    {
                        // Unparsable text fails the condition instead of being ignored; CheckTable
                        // reports such values.
                        if (!TryParseInt(text, out int livingRooms))
                        {
                            return false;
                        }

                        // Requires exact equality with apartment.LivingRooms.
                        return livingRooms == apartment.LivingRooms;
                    }
                case L.kind_КоличествоУровней:
                    {
                        if (!TryParseInt(text, out int levelCount))
                        {
                            return false;
                        }

                        // Requires exact equality with the apartment's level count.
                        return levelCount == apartment.LevelCount;
                    }
                case L.kind_ПлощадьНе_менее:
                    {
                        if (!TryParseDouble(text, out double minArea))
                        {
                            return false;
                        }

                        // The bound is inclusive: a minimum of 40 passes an area of exactly 40.0.
                        return GetConditionArea(condition, apartment, source, doc) >= minArea;
                    }
                case L.kind_ПлощадьНе_более:
                    {
                        if (!TryParseDouble(text, out double maxArea))
                        {
                            return false;
                        }

                        // Also inclusive: a maximum of 60 passes an area of 60.0.
                        return GetConditionArea(condition, apartment, source, doc) <= maxArea;
                    }
                case L.kind_Назначение:
                    {
                        // A parse failure fails the condition; otherwise the parsed terms are
                        // matched against the apartment's rooms.
                        if (!ConditionParser.TryParse(text, out List<ConditionIssue> terms, out string _))
                        {
                            return false;
                        }

                        return ConditionParser.Matches(apartment.Rooms, terms);
                    }
                case L.kind_Подфильтр:
                    {
                        // Same parsing as above, but the terms go through the subfilter matcher.
                        if (!ConditionParser.TryParse(text, out List<ConditionIssue> terms, out string _))
                        {
                            return false;
                        }

                        return ConditionParser.MatchesSubfilter(apartment.Rooms, terms);
                    }
                case L.kind_Балкон:
                    {
                        // The expected value is true when the text starts with "1", equals "да"
                        // exactly, or equals "true" in any case. Anything else, e.g. "0", requires
                        // that no room has Mezzanine set.
                        bool expected = text.StartsWith("1", StringComparison.CurrentCultureIgnoreCase) || text == "да" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                        return apartment.Rooms.Any((Room2 t) => t.Mezzanine) == expected;
                    }
                case L.kind_Параметр:
                    {
                        // Splits at the first '=' only, so "Name=A=B" gives key "Name" and value
                        // "A=B"; text without '=' fails.
                        string[] parts = text.Split(new char[] { '=' }, 2);
                        if (parts.Length < 2)
                        {
                            return false;
                        }

                        string key = parts[0].Trim();
                        string value = parts[1].Trim();
                        // Every room must match, and an apartment with no rooms fails.
                        return apartment.Rooms.Count > 0 && apartment.Rooms.All((Room2 t) => RoomParameterEquals(doc, t, key, value));
                    }
                default:
                    return true;
            }
        }

        /// <summary>
        /// Равен ли текст параметра комнаты ожидаемому значению без учёта регистра.
        /// </summary>
        private static bool RoomParameterEquals(Document doc, Room2 room, string paramName, string wanted)
        {
            // A missing document, room or element gives an empty actual value, so "Name=" (an
            // empty wanted value) matches such rooms.
            Room instance = (doc != null && room != null) ? (doc.GetElement(room.Id) as Room) : null;
            string actual = (instance != null ? RoomParameterUtils.GetParameterText(instance, paramName) : null) ?? string.Empty;
            return string.Equals(actual.Trim(), wanted, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Площадь квартиры для условий по площади: по известному источнику площади условия, иначе
        /// с параметра комнаты, имя которого указано в условии; без имени или документа — общая площадь.
        /// </summary>
        private static double GetConditionArea(ConditionModel condition, Apartment apartment, SourceSet source, Document doc)
        {
            // Used when the condition names no known source: the SourceSet's TypeArea cast to
            // AreaPickKind, or Living without a SourceSet.
            AreaPickKind fallback = source != null ? (AreaPickKind)source.TypeArea : AreaPickKind.Living;
            AreaPickKind areaKind;
            // If the catalog resolves AreaSource, the apartment's computed area of that kind is
            // used.
            if (AreaSourceCatalog.TryResolve(condition.AreaSource, fallback, out areaKind))
            {
                return ApartmentCalculator.SelectArea(apartment, areaKind);
            }

            // Otherwise AreaSource is taken as a room parameter name.
            string paramName = (condition.AreaSource ?? string.Empty).Trim();
            if (paramName.Length == 0 || doc == null)
            {
                return ApartmentCalculator.SelectArea(apartment, AreaPickKind.Total);
            }

            // The first resolvable room whose parameter yields a number gives the area; values
            // from other rooms are not added.
            foreach (Room2 room in apartment.Rooms)
            {
                if (!(doc.GetElement(room.Id) is Room instance))
                {
                    continue;
                }

                if (RoomParameterUtils.TryGetNumber(instance, paramName, true, out double value))
                {
                    return value;
                }
            }

            // If no room has the number, the area is 0, so "not more than" conditions pass and
            // positive "not less than" conditions fail.
            return 0.0;
        }

        /// <summary>
        /// Виды условий, значение которых должно быть числом.
        /// </summary>
        public static bool IsNumericKind(string kind)
        {
            return kind == L.kind_Площадь
                || kind == L.kind_КоличествоУровней
                || kind == L.kind_ПлощадьНе_менее
                || kind == L.kind_ПлощадьНе_более;
        }

        /// <summary>
        /// Разбирается ли значение условия: целое для счётных видов, дробное для площадей.
        /// Пустое значение и прочие виды считаются допустимыми.
        /// </summary>
        public static bool IsValidCondition(string kind, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            // E.g. "2,5" is rejected for count kinds but may pass for area kinds.
            if (kind == L.kind_Площадь || kind == L.kind_КоличествоУровней)
            {
                return TryParseInt(value, out int _);
            }
            if (kind == L.kind_ПлощадьНе_менее || kind == L.kind_ПлощадьНе_более)
            {
                return TryParseDouble(value, out double _);
            }

            return true;
        }

        public static bool TryParseInt(string text, out int level)
        {
            // Integer style allows a sign and surrounding whitespace, so "3.0" fails.
            return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out level);
        }

        /// <summary>
        /// Дробное число в текущей культуре, а если не вышло — с точкой в InvariantCulture.
        /// </summary>
        public static bool TryParseDouble(string text, out double result)
        {
            string trimmed = (text ?? string.Empty).Trim();
            // Tried first in the current culture, e.g. "45,5" with a comma decimal separator.
            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out result))
            {
                return true;
            }

            // Float style does not allow group separators, so in a culture with a point separator
            // "45,5" fails above, becomes "45.5" here and parses as 45.5.
            return double.TryParse(trimmed.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Записывает результаты в параметры комнат квартир в одной транзакции. Квартиры, запись в
        /// которые невозможна, только попадают в отчёт как пропущенные.
        /// </summary>
        public static ChangeReport Apply(Document doc, IList<ClassificationResult> results)
        {
            ChangeReport report = new ChangeReport();
            // Empty input returns an empty report without opening a transaction.
            if (doc == null || results == null || results.Count == 0)
            {
                return report;
            }

            // The namer decides for each result whether it may be written; rejected results are
            // reported and skipped.
            ApartmentNamer namer = new ApartmentNamer(doc, L.mip_tabl_предв_размещен);
            List<KeyValuePair<ClassificationResult, List<Room>>> pending = new List<KeyValuePair<ClassificationResult, List<Room>>>();
            foreach (ClassificationResult result in results)
            {
                if (result == null || result.Apartment == null)
                {
                    continue;
                }

                // Rooms that no longer resolve to Room elements are dropped, so the list may be
                // empty.
                List<Room> rooms = (from t in result.Apartment.Rooms.Where((Room2 t) => t != null)
                                    select doc.GetElement(t.Id) as Room into t
                                    where t != null
                                    select t).ToList();
                // A non-null reason is reported with the apartment description and parameter as a
                // prefix.
                string skipReason = namer.GetSkipReason(rooms, result.Parameter, result.Now);
                if (skipReason != null)
                {
                    namer.Report(report, ApartmentNamer.Describe(result.Apartment) + " → " + result.Parameter + ": ", skipReason);
                    report.Skipped++;
                }
                else
                {
                    pending.Add(new KeyValuePair<ClassificationResult, List<Room>>(result, rooms));
                }
            }

            // If every result was skipped, no transaction is started.
            if (pending.Count == 0)
            {
                return report;
            }

            // All writes share one transaction, so a failed commit keeps none of them.
            using (Transaction trans = TransactionHelper.Start(doc, "Расчёт назначений квартир"))
            {
                foreach (KeyValuePair<ClassificationResult, List<Room>> entry in pending)
                {
                    ClassificationResult result = entry.Key;
                    bool written = false;
                    foreach (Room room in entry.Value)
                    {
                        // Rooms counts each successful room write. Apartments counts results with
                        // at least one write, so an apartment with two parameters counts twice.
                        if (RoomParameterUtils.TrySetText(room, result.Parameter, result.Now, report))
                        {
                            report.Rooms++;
                            written = true;
                        }
                    }

                    if (written)
                    {
                        report.Apartments++;
                    }
                }

                // On a failed commit the collected report, with its skips and counts, is replaced
                // by a new one marked RolledBack that holds only the error message.
                if (!TransactionHelper.TryCommit(trans, out var error))
                {
                    return new ChangeReport
                    {
                        RolledBack = true,
                        Failures = { TransactionHelper.Format(L.mip_ошибка_неопределен, error) }
                    };
                }
            }

            return report;
        }
    }

    /// <summary>
    /// Итог применения результатов.
    /// </summary>
    public class ApplyResult
    {
        public bool Done { get; set; }

        public string Message { get; set; }

        public int Apartments { get; set; }

        public bool Applied { get; set; }

        /// <summary>
        /// Created with the object and get-only, so callers add failures instead of replacing the
        /// list.
        /// </summary>
        public List<string> Failures { get; } = new List<string>();
    }
}
