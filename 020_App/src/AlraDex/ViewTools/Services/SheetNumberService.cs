using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;

namespace AlraDex.ViewTools.Services
{
    // Как строки показывает диалог нумерации: старый номер, чтобы пользователь видел, что
    // меняется, id листа, чтобы применение не зависело от порядка в списке, и само имя.
    public class SheetRow
    {
        public ElementId Id;
        public string Name;
        public string OldNumber;
        public string NewNumber;
        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "a1" to "A1" counts as a change and is
        /// renumbered, while Validate compares ignoring case.
        /// </summary>
        public bool Unchanged { get { return string.Equals(OldNumber, NewNumber, StringComparison.Ordinal); } }
    }

    public class NumberResult
    {
        public int Changed;
        public List<string> Failures = new List<string>();
    }

    // Нумерация листов по списку. Сначала проверяем, что новые номера уникальны, и только потом
    // меняем одной транзакцией, иначе на полпути Revit не даст присвоить номер и половина листов
    // останется со старым, а вторая с новым.
    public static class SheetNumberService
    {
        public static List<ViewSheet> Sheets(Document doc)
        {
            if (doc == null) return new List<ViewSheet>();
            try
            {
                // Sorting is by culture string order, not by number, so "10" comes before "9".
                return new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(s => !s.IsTemplate)
                    .OrderBy(s => s.SheetNumber, StringComparer.CurrentCulture)
                    .ToList();
            }
            catch { return new List<ViewSheet>(); }
        }

        // Номера по порядку строк: префикс, число с нулями, суффикс. От 101 по 1 это «101, 102, 103».
        public static List<string> Numbers(int count, string prefix, string suffix, int start, int step, int digits)
        {
            var result = new List<string>();
            // digits below 1 are treated as 1. With digits 3, start 7 and step 5 this gives "007",
            // "012", "017"; a negative value keeps its minus sign before the zeros.
            var width = new string('0', Math.Max(1, digits));
            var value = start;
            for (var i = 0; i < count; i++)
            {
                result.Add((prefix ?? string.Empty) + value.ToString(width, CultureInfo.InvariantCulture) + (suffix ?? string.Empty));
                // There is no overflow check: a large start or step can wrap int past its maximum
                // into negative numbers.
                value += step;
            }
            return result;
        }

        // Что не так с результатом; null, если номера можно присваивать.
        public static string Validate(IList<SheetRow> rows, IEnumerable<string> others)
        {
            if (rows == null || rows.Count == 0) return "Нечего нумеровать: не отмечен ни один лист.";

            // Два новых номера внутри списка совпали.
            var dupes = rows.GroupBy(r => r.NewNumber, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key).Take(3).ToList();
            if (dupes.Count > 0)
                return "Номера повторяются: " + string.Join(", ", dupes) + ". Проверьте шаг и разрядность: номер листа в проекте уникален.";

            // Номер уже занят листом, который в список не попал и не переносится.
            var taken = new HashSet<string>(others ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var clash = rows.Where(r => taken.Contains(r.NewNumber ?? string.Empty)).Select(r => r.NewNumber).Take(3).ToList();
            if (clash.Count > 0)
                return "Номера уже заняты листами, которые не отмечены: " + string.Join(", ", clash)
                     + ". Отметьте и эти листы или выберите другое начало нумерации.";
            return null;
        }

        public static NumberResult Apply(Document doc, IList<SheetRow> rows)
        {
            var result = new NumberResult();
            if (doc == null || rows == null || rows.Count == 0) return result;

            // Rows whose number stays the same are dropped here, so their sheets take part in the
            // check as untouched numbers that others may not reuse.
            var changes = rows.Where(r => !r.Unchanged).ToList();
            if (changes.Count == 0) return result;

            // Листы, которые мы перенумеруем: занятые ими номера в проверку не входят.
            var moving = new HashSet<ElementId>(changes.Select(r => r.Id));
            var untouched = Sheets(doc).Where(s => !moving.Contains(s.Id))
                .Select(s => s.SheetNumber);
            var refusal = Validate(changes, untouched);
            if (refusal != null)
            {
                result.Failures.Add(refusal);
                return result;
            }

            using (var tx = ApiContext.Begin(doc, "AlraDex: нумерация листов"))
            {
                // Сначала все переносимые листы получают временные номера, а уже потом — итоговые.
                // Иначе новый номер одного листа может совпасть со старым номером другого листа из
                // того же списка, и Revit откажет в присвоении.
                var temp = "RX" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture).Substring(10);
                for (var i = 0; i < changes.Count; i++)
                {
                    var sheet = doc.GetElement(changes[i].Id) as ViewSheet;
                    if (sheet == null) { result.Failures.Add(changes[i].OldNumber + ": лист не найден, возможно, он удалён."); continue; }
                    try { sheet.SheetNumber = temp + i.ToString(CultureInfo.InvariantCulture); }
                    catch (Exception ex) { result.Failures.Add(changes[i].OldNumber + ": " + RevitErrors.Explain(ex)); }
                }
                // The final numbers are assigned only if every sheet took its temporary number;
                // otherwise the rollback below undoes the temporary ones as well.
                if (result.Failures.Count == 0)
                    foreach (var row in changes)
                    {
                        var sheet = doc.GetElement(row.Id) as ViewSheet;
                        if (sheet == null) continue;
                        try { sheet.SheetNumber = row.NewNumber; result.Changed++; }
                        catch (Exception ex) { result.Failures.Add(row.OldNumber + " → " + row.NewNumber + ": " + RevitErrors.Explain(ex)); }
                    }

                // Присвоение идёт по одному, и если какое-то не выйдет, оставлять остальные с новыми
                // номерами опасно: пользователь получит вперемешку старые и новые, а сверить не с чем.
                // Лучше отменить всё и сказать об этом прямо.
                if (result.Failures.Count > 0)
                {
                    // The rollback is attempted even though the using block would end the
                    // transaction anyway; its failure is ignored so the message is still returned.
                    try { tx.RollBack(); } catch { }
                    result.Changed = 0;
                    result.Failures.Add("Нумерация отменена целиком, номера листов остались прежними.");
                    return result;
                }

                string reason;
                if (!ApiContext.Commit(tx, out reason))
                {
                    result.Changed = 0;
                    result.Failures.Add(ApiContext.RolledBack("Revit отменил перенумерацию, номера листов остались прежними.", reason));
                }
            }
            return result;
        }
    }
}
