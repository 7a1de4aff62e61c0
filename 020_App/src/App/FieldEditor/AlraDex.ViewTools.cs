/*
 * Provides helpers for the view and sheet tools of a Revit add-in: ordered sheet queries and
 * number series, parsing of a millimetre offset, tallies of title-block parameters shared across a
 * selection, and text for apply reports. Plain records carry sheet, parameter, title-block, scope
 * and report data between these helpers. Two per-user stores load defensively. One is a flag file
 * of sign-prefixed keys and the other is an XML list of favourite views per document. Both write a
 * temporary file that then replaces or becomes the target, and a ReadFailed flag set during load
 * makes later saves do nothing. Static metadata describes each view tool, and an abstract external
 * command opens the tool window for the active document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.FieldEditor;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using AlraDex.ViewTools.Models;
using AlraDex.ViewTools.Views;
using TextData;

namespace App.FieldEditor
{
    // Листы проекта без шаблонов видов, в порядке номеров.
    public static class SheetQueries
    {
        /// <summary>
        /// A null document, or any exception while collecting, gives an empty list, so callers
        /// never get null; template sheets are dropped and the rest are sorted by SheetNumber with
        /// the NameHelpers.Order comparer.
        /// </summary>
        public static List<ViewSheet> SheetsInOrder(Document document)
        {
            if (document == null) { return new List<ViewSheet>(); }
            try
            {
                return new FilteredElementCollector(document).OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>().Where(e => !e.IsTemplate)
                    .OrderBy(e => e.SheetNumber, NameHelpers.Order).ToList();
            }
            catch { return new List<ViewSheet>(); }
        }

        /// <summary>
        /// Builds count numbers from start in steps of step, each zero-padded to at least digits
        /// places. For example, count 3, prefix "A-", start 8, step 2 and digits 2 give "A-08",
        /// "A-10", "A-12". Null prefix or suffix adds nothing, and a count of zero or less gives an
        /// empty list.
        /// </summary>
        public static List<string> SheetNumberSeries(int count, string prefix, string suffix, int start, int step, int digits)
        {
            List<string> numbers = new List<string>();
            // A digits value below 1 still gives the one-character format "0", so every number
            // prints at least one digit.
            string format = new string('0', Math.Max(1, digits));
            int current = start;
            for (int index = 0; index < count; index++) {
                numbers.Add((prefix ?? string.Empty) + current.ToString(format, CultureInfo.InvariantCulture) + (suffix ?? string.Empty));
                current += step;
            }
            return numbers;
        }

        /// <summary>
        /// A null or empty row list returns a fixed table text. Otherwise only each row's NewNumber
        /// is passed, together with the other sheets, to NameHelpers.DescribeNameConflicts.
        /// </summary>
        public static string ChangeSummary(IList<AlraDex.ViewTools.Services.SheetRow> entries, IEnumerable<(string number, string name)> others)
        {
            if (entries == null || entries.Count == 0) { return StringTable.Text228(); }
            return NameHelpers.DescribeNameConflicts(entries.Select(p => p.NewNumber).ToList(), others);
        }
    }
    /// <summary>
    /// Success always sets Pictured and can set Notify. Failure leaves both false, and
    /// PicturedFailure sets only Pictured.
    /// </summary>
    public class OperationResult
    {
        public bool Ok;
        public string Message;
        public bool Notify;
        public bool Pictured;

        public static OperationResult Failure(string message) { return new OperationResult() { Ok = false, Message = message }; }
        public static OperationResult PicturedFailure(string message) { return new OperationResult() { Ok = false, Message = message, Pictured = true }; }

        public static OperationResult Success(string message, bool notify = false) { return new OperationResult() { Ok = true, Message = message, Notify = notify, Pictured = true }; }
    }
    public static class ViewLookup
    {
        private const string SectionViewName = "AlraDex — 3D подрезка";

        /// <summary>
        /// Returns the first non-template 3D view whose name equals a table string, ignoring case,
        /// or null when there is none.
        /// </summary>
        private static View3D FindSectionView(Document document)
        {
            return new FilteredElementCollector(document).OfClass(typeof(View3D))
                .Cast<View3D>().FirstOrDefault(e => !e.IsTemplate &&
                string.Equals(e.Name, StringTable.Text267(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the first view family type of the three-dimensional family, or null when the
        /// document has none.
        /// </summary>
        private static ViewFamilyType FindThreeDViewType(Document document)
        {
            return new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(e => e.ViewFamily == ViewFamily.ThreeDimensional);
        }
    }

    // Отступ подрезки 3D-вида от модели (мм).
    public static partial class MillimetreInput
    {
        public const double DefaultMm = 500;
        public const double MinMm = 0;
        public const double MaxMm = 10000;

        /// <summary>
        /// A missing file, a read error, or text that ParseMillimetres rejects all fall back to
        /// DefaultMm, so the caller always gets a value within range.
        /// </summary>
        public static double LoadSavedMillimetres()
        {
            try
            {
                string path = FilePath;
                if (!File.Exists(path))
                {
                    return DefaultMm;
                }
                return ParseMillimetres(File.ReadAllText(path)) ?? DefaultMm;
            }
            catch { return DefaultMm; }
        }

        // Строка → мм. null — плохая строка: пусто, не число, NaN или вне диапазона.
        public static double? ParseMillimetres(string text)
        {
            // Commas become points, so "12,5" and "12.5" both parse as 12.5 under the invariant
            // culture; only a leading sign and a decimal point are allowed, so "1 000" fails.
            string normalized = (text ?? string.Empty).Trim().Replace(',', '.');
            if (normalized.Length == 0) { return null; }
            if (!double.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double value)) { return null; }
            // Bounds are inclusive: 0 and 10000 pass, while 10000.1 and -1 return null.
            if (double.IsNaN(value) || value < MinMm || value > MaxMm) { return null; }
            return value;
        }

        public static string FormatMillimetres(double value)
        {
            // Rounds to one decimal and turns the point back into a comma, matching the comma form
            // that ParseMillimetres accepts.
            return Math.Round(value, 1).ToString(StringTable.Text280(), CultureInfo.InvariantCulture).Replace('.', ',');
        }

        // Ошибка строки отступа; null — строка годна.
        public static string ValidateMillimetres(string text)
        {
            // The error text puts in the bounds through FormatMillimetres, so they appear in the
            // same form as displayed values.
            if (ParseMillimetres(text) == null) { return StringTable.Text281() + FormatMillimetres(MinMm) + StringTable.Text282() + FormatMillimetres(MaxMm) + StringTable.Text053(); }
            return null;
        }
    }
    public sealed class SheetRecord
    {
        public long Key { get; set; }
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
    public sealed class ParameterRecord
    {
        public FieldKind Kind { get; set; }
        public bool ReadOnly { get; set; }
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Spec { get; set; } = string.Empty;
        public string Display { get; set; } = string.Empty;
        public string Raw { get; set; } = string.Empty;
    }
    public sealed class TitleBlockRecord
    {
        public long Key { get; set; }
        public long SheetKey { get; set; }
        public bool IsTitleBlock { get; set; }
        /// <summary>
        /// Derived on every read from IsTitleBlock and FamilyName, so a title block and another
        /// family with the same name get different keys.
        /// </summary>
        public string FamilyKey { get { return ParameterReports.PrefixedKey(IsTitleBlock, FamilyName); } }
        public string FamilyName { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public List<ParameterRecord> Params { get; set; } = new List<ParameterRecord>();
    }
    public sealed class ScopeSelection
    {
        public bool Whole { get; set; }
        public bool BlocksWhole { get; set; }
        /// <summary>
        /// True only when neither whole flag is set and both scope sets are empty; the Sheets,
        /// Blocks and DeletedSheets collections do not affect it.
        /// </summary>
        public bool Empty { get { return !Whole && !BlocksWhole && SheetScope.Count == 0 && BlockScope.Count == 0; } }
        public List<SheetRecord> Sheets { get; set; } = new List<SheetRecord>();
        public HashSet<long> SheetScope { get; set; } = new HashSet<long>();
        public HashSet<long> DeletedSheets { get; set; } = new HashSet<long>();
        public List<TitleBlockRecord> Blocks { get; set; } = new List<TitleBlockRecord>();
        public HashSet<long> BlockScope { get; set; } = new HashSet<long>();
    }
    public sealed class ParameterValue
    {
        public FieldKind Kind { get; set; }
        public bool Flag { get; set; }
        public int Integer { get; set; }
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Spec { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
    }
    public sealed class ApplyReport
    {
        public int Frames { get; set; }
        public int Changed { get; set; }
        public string Error { get; set; }
        public List<string> Failures { get; } = new List<string>();
        public ScopeSelection Fresh { get; set; }
        /// <summary>
        /// Both keyed collections compare ordinally, so keys that differ only in case stay
        /// separate.
        /// </summary>
        public Dictionary<string, string> InputErrors { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public HashSet<string> Written { get; } = new HashSet<string>(StringComparer.Ordinal);
    }
    public sealed class SharedParameterRow
    {
        public FieldKind Kind { get; set; }
        public bool Mixed { get; set; }
        /// <summary>
        /// Number of blocks in which the parameter is read-only; Mixed means the blocks hold more
        /// than one distinct raw value.
        /// </summary>
        public int ReadOnlyIn { get; set; }
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Spec { get; set; } = string.Empty;
        public string Display { get; set; } = string.Empty;
        public string Raw { get; set; } = string.Empty;
    }
    public static class ParameterReports
    {
        /// <summary>
        /// A null family name gives just the prefix. HasTitleMarker checks the title-block prefix
        /// ordinally, so a null key counts as unmarked.
        /// </summary>
        public static string PrefixedKey(bool titleBlock, string familyName) { return (titleBlock ? StringTable.Text284() : StringTable.Text283()) + (familyName ?? string.Empty); }
        public static bool HasTitleMarker(string key) { return (key ?? string.Empty).StartsWith(StringTable.Text284(), StringComparison.Ordinal); }

        // Параметры, которые есть у всех блоков и не у всех только для чтения.
        // Разные значения — строка «смешанная», без значения.
        public static List<SharedParameterRow> SharedParameterRows(IEnumerable<TitleBlockRecord> blocks)
        {
            // Null blocks are dropped first, so present.Count is the number a parameter must reach
            // to count as shared.
            List<TitleBlockRecord> present = (blocks ?? Enumerable.Empty<TitleBlockRecord>()).Where(e => e != null).ToList();
            List<SharedParameterRow> rows = new List<SharedParameterRow>();
            if (present.Count == 0) { return rows; }
            Dictionary<string, ParameterTally> tallies = new Dictionary<string, ParameterTally>(StringComparer.Ordinal);
            List<string> order = new List<string>();
            // Повтор ключа внутри одного блока учитывается один раз: первый.
            foreach (TitleBlockRecord block in present) {
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (ParameterRecord parameter in block.Params ?? new List<ParameterRecord>()) {
                    // Skips null parameters, empty keys and any repeat of a key within the same
                    // block, so one block adds at most one to a key's count.
                    if (parameter == null || string.IsNullOrEmpty(parameter.Key) || !seen.Add(parameter.Key)) { continue; }
                    if (!tallies.TryGetValue(parameter.Key, out ParameterTally tally)) {
                        // The first record seen for a key supplies the row's name, kind, spec and
                        // display, and order keeps keys in first-seen order until the final sort.
                        tallies[parameter.Key] = tally = new ParameterTally(parameter);
                        order.Add(parameter.Key);
                    }
                    tally.Count++;
                    if (parameter.ReadOnly) { tally.ReadOnly++; }
                    // Raw values go into an ordinal set, with null taken as empty, so "A" and "a"
                    // count as two values.
                    tally.Raws.Add(parameter.Raw ?? string.Empty);
                }
            }
            foreach (string key in order) {
                ParameterTally tally = tallies[key];
                // Example with three blocks: a key found in two is dropped; a key read-only in all
                // three is dropped; a key read-only in one is kept with ReadOnlyIn 1.
                if (tally.Count != present.Count || tally.ReadOnly == tally.Count) { continue; }
                // Raws "A", "A", "B" collapse to {A, B}, so the row is mixed and its Display and
                // Raw stay blank.
                bool mixed = tally.Raws.Count > 1;
                rows.Add(new SharedParameterRow {
                    Key = key, Name = tally.First.Name ?? string.Empty, Kind = tally.First.Kind,
                    Spec = tally.First.Spec ?? string.Empty, Mixed = mixed,
                    Display = mixed ? string.Empty : (tally.First.Display ?? string.Empty),
                    Raw = mixed ? string.Empty : (tally.First.Raw ?? string.Empty),
                    ReadOnlyIn = tally.ReadOnly,
                });
            }
            // Sorted by name with the current culture, ignoring case; OrderBy is stable, so rows
            // with equal names keep first-seen order.
            return rows.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Per-key counter: blocks holding the key, how many of them mark it read-only, the
        /// distinct raw values, and the first record seen.
        /// </summary>
        private sealed class ParameterTally
        {
            public int Count;
            public int ReadOnly;
            public readonly HashSet<string> Raws = new HashSet<string>(StringComparer.Ordinal);

            public ParameterTally(ParameterRecord first) { First = first; }
            public ParameterRecord First { get; }
        }

        public static bool TryParseDigits(string text, out int value)
        {
            // Removes every whitespace and no-break space before parsing, so "1 234" gives 1234; a
            // leading sign is allowed, but decimals fail, and empty text returns false.
            return int.TryParse(new string((text ?? string.Empty).Where(e => !char.IsWhiteSpace(e) && e != '\u00A0').ToArray()),
                NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Returns every index from anchor to index inclusive, in ascending order. Anchor 5, index
        /// 2 and count 10 give 2, 3, 4, 5. An index outside 0..count-1 gives an empty list, and an
        /// anchor outside that range gives only the index.
        /// </summary>
        public static List<int> RangeBetween(int anchor, int index, int count)
        {
            List<int> range = new List<int>();
            if (index < 0 || index >= count) { return range; }
            if (anchor < 0 || anchor >= count) { range.Add(index); return range; }
            int low = Math.Min(anchor, index);
            int high = Math.Max(anchor, index);
            for (int current = low; current <= high; current++) { range.Add(current); }
            return range;
        }

        public static string RangeText(int first, int second, int total)
        {
            string text = StringTable.Text174() + first.ToString() + StringTable.Text285() + second.ToString();
            // The total part is added only when total is positive.
            return total > 0 ? text + StringTable.Text286() + total.ToString() : text;
        }

        public static string FormatCount(int count)
        {
            // A count of zero or less gives an empty string, so no count text appears.
            return count > 0 ? StringTable.Text287() + count.ToString() + StringTable.Text288() : string.Empty;
        }

        /// <summary>
        /// Checks in this order: null report, then Error, then input errors joined by a separator,
        /// and only then the changed and frame counts with a suffix that depends on the failures.
        /// </summary>
        public static string ReportSummary(ApplyReport report)
        {
            if (report == null) { return StringTable.Text289(); }
            if (!string.IsNullOrEmpty(report.Error)) { return report.Error; }
            if (report.InputErrors.Count > 0) { return StringTable.Text290() + string.Join(StringTable.Text291(), report.InputErrors.Values) + StringTable.Text039(); }
            string text = StringTable.Text292() + report.Changed.ToString() + StringTable.Text175() + report.Frames.ToString() + StringTable.Text039();
            return report.Failures.Count == 0 ? text + StringTable.Text293() : text + StringTable.Text294() + report.Failures.Count.ToString() + StringTable.Text295();
        }

        public static string FailureDetails(ApplyReport report)
        {
            if (report == null || report.Failures.Count == 0) { return string.Empty; }
            // Lists at most 15 failures; with 20 failures, 15 lines are shown plus one line for
            // the remaining 5.
            List<string> lines = report.Failures.Take(15).ToList();
            if (report.Failures.Count > lines.Count) { lines.Add(StringTable.Text296() + (report.Failures.Count - lines.Count).ToString() + StringTable.Text039()); }
            return StringTable.Text292() + report.Changed.ToString() + StringTable.Text175() + report.Frames.ToString() + StringTable.Text297() + string.Join(StringTable.Text197(), lines);
        }

        // Пустой список — null.
        public static string SheetNameList(IList<string> names)
        {
            // The prefix text is singular for one name and plural otherwise, and the names are
            // joined by TextJoiner.JoinWithOverflow with a limit argument of 3.
            return names == null || names.Count == 0 ? null : (names.Count == 1 ? StringTable.Text299() : StringTable.Text298()) + Batching.TextJoiner.JoinWithOverflow(names, 3, null) + StringTable.Text039();
        }

        // Пустой список — null.
        public static string ParameterNameList(IList<string> names)
        {
            return names == null || names.Count == 0 ? null : (names.Count == 1 ? StringTable.Text301() : StringTable.Text300()) + Batching.TextJoiner.JoinWithOverflow(names, 3, null) + StringTable.Text039();
        }
    }
    // Флаги пользователя: строка файла — «+ключ» или «-ключ».
    public sealed partial class UserSettings
    {
        public bool ReadFailed { get; private set; }

        /// <summary>
        /// Only keys that appear in the file or were set with SetFlag are present; GetFlag falls
        /// back for all others.
        /// </summary>
        private readonly Dictionary<string, bool> _set = new Dictionary<string, bool>(StringComparer.Ordinal);

        public static UserSettings Load()
        {
            UserSettings settings = new UserSettings();
            string path = SettingsPath;
            try
            {
                if (!File.Exists(path)) { return settings; }
                foreach (string line in File.ReadAllLines(path))
                {
                    // Lines shorter than two characters or without a leading '+' or '-' are
                    // ignored. The key is the untrimmed rest of the line, and a later line for the
                    // same key overrides an earlier one.
                    if (line.Length >= 2 && (line[0] == '+' || line[0] == '-'))
                    {
                        settings._set[line.Substring(1)] = line[0] == '+';
                    }
                }
            }
            catch { settings.ReadFailed = true; }
            return settings;
        }

        // Без записи — по умолчанию включены ключи рамок.
        public bool GetFlag(string key)
        {
            // A key with no entry returns whether it carries the title-block marker, and a null
            // key is looked up as an empty string.
            if (!_set.TryGetValue(key ?? string.Empty, out bool value)) { return ParameterReports.HasTitleMarker(key); }
            return value;
        }

        public bool SetFlag(string key, bool value)
        {
            // The value changes in memory even when saving fails; the return value reports only
            // whether Save succeeded.
            _set[key ?? string.Empty] = value;
            return Save();
        }

        // Запись через временный файл и замену.
        private bool Save()
        {
            if (ReadFailed) { return false; }

            string path = SettingsPath;
            string tmp = path + StringTable.Text303();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Entries are sorted ordinally, so the same flags always produce the same file.
                // Each line is a table prefix chosen by the value, followed by the key.
                File.WriteAllLines(tmp, _set.OrderBy(e => e.Key, StringComparer.Ordinal)
                    .Select(e => (e.Value ? StringTable.Text380() : StringTable.Text379()) + e.Key));
                // File.Replace needs an existing destination, so the first save moves the
                // temporary file into place instead.
                if (File.Exists(path)) { File.Replace(tmp, path, null); }
                else { File.Move(tmp, path); }
                return true;
            }
            catch
            {
                // Removes the temporary file on failure and ignores any error, so a failed save
                // only returns false.
                try { if (File.Exists(tmp)) { File.Delete(tmp); } } catch { }
                return false;
            }
        }
    }
}
namespace AlraDex.ViewTools.Models
{
    public class ViewToolInfo
    {
        public ViewTool Tool;
        public string ButtonText;
        public string Title;
        public string ToolTip;
        public string LongDescription;
        public bool HasWindow;

        /// <summary>
        /// SectionBoxSettings has its own entry outside All, and a tool found nowhere else falls
        /// back to All[0], the sheet numbering entry.
        /// </summary>
        public static ViewToolInfo Get(ViewTool tool)
        {
            if (tool == ViewTool.SectionBoxSettings)
            {
                return SectionBoxSettingsInfo;
            }
            foreach (ViewToolInfo info in All)
            {
                if (info.Tool == tool) { return info; }
            }
            return All[0];
        }

        /// <summary>
        /// Six tools. CropByBox and SectionBox are marked without a window, and the other four open
        /// one.
        /// </summary>
        public static readonly ViewToolInfo[] All = new ViewToolInfo[]
        {
            new ViewToolInfo
            {
                Tool = ViewTool.SheetNumbering, ButtonText = StringTable.Text304(), Title = StringTable.Text305(),
                HasWindow = true, ToolTip = StringTable.Text306(), LongDescription = StringTable.Text307(),
            },
            new ViewToolInfo
            {
                Tool = ViewTool.TitleBlocks, ButtonText = StringTable.Text308(), Title = StringTable.Text309(),
                HasWindow = true, ToolTip = StringTable.Text310(), LongDescription = StringTable.Text311(),
            },
            new ViewToolInfo
            {
                Tool = ViewTool.Favorites, ButtonText = StringTable.Text312(), Title = StringTable.Text313(),
                HasWindow = true, ToolTip = StringTable.Text314(), LongDescription = StringTable.Text315(),
            },
            new ViewToolInfo
            {
                Tool = ViewTool.CropByBox, ButtonText = StringTable.Text316(), Title = StringTable.Text317(),
                HasWindow = false, ToolTip = StringTable.Text318(), LongDescription = StringTable.Text319(),
            },
            new ViewToolInfo
            {
                Tool = ViewTool.SectionBox, ButtonText = StringTable.Text320(), Title = StringTable.Text321(),
                HasWindow = false, ToolTip = StringTable.Text322(), LongDescription = StringTable.Text323(),
            },
            new ViewToolInfo
            {
                Tool = ViewTool.Datum, ButtonText = StringTable.Text324(), Title = StringTable.Text325(),
                HasWindow = true, ToolTip = StringTable.Text326(), LongDescription = StringTable.Text327(),
            },
        };

        /// <summary>
        /// Uses the same table text for the button and the title.
        /// </summary>
        public static readonly ViewToolInfo SectionBoxSettingsInfo = new ViewToolInfo
        {
            Tool = ViewTool.SectionBoxSettings, ButtonText = StringTable.Text328(), Title = StringTable.Text328(),
            HasWindow = true, ToolTip = StringTable.Text329(), LongDescription = StringTable.Text330(),
        };
    }
}
namespace AlraDex.ViewTools.Models
{
    public class DocumentFavorites
    {
        // Ключ — путь центральной модели, иначе полный локальный путь или заголовок документа.
        [System.Xml.Serialization.XmlAttribute]
        public string Document = string.Empty;

        /// <summary>
        /// View ids are kept as strings and are serialized as child elements of the document entry.
        /// </summary>
        public List<string> ViewIds = new List<string>();
    }

    public partial class FavoriteViews
    {
        // Файл был и не читается: Save такой склад не перезаписывает.
        [System.Xml.Serialization.XmlIgnore]
        public bool ReadFailed { get; private set; }

        public List<DocumentFavorites> Documents = new List<DocumentFavorites>();

        /// <summary>
        /// A single serializer is kept for the type and reused by every Load and Save call.
        /// </summary>
        private static readonly System.Xml.Serialization.XmlSerializer Serializer =
            new System.Xml.Serialization.XmlSerializer(typeof(FavoriteViews));

        public static FavoriteViews Load()
        {
            string path = SettingsPath;
            // With no file there is nothing to protect, so an empty store is returned and later
            // saves are allowed.
            if (!System.IO.File.Exists(path)) { return new FavoriteViews(); }

            try
            {
                using (var stream = new System.IO.FileStream(path,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    try
                    {
                        // DTDs are rejected and no resolver is set, so the reader fetches no
                        // external resources.
                        using (var reader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings
                        {
                            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                            XmlResolver = null,
                        }))
                        {
                            // A null or wrong-typed result becomes an empty store.
                            return Serializer.Deserialize(reader) as FavoriteViews ?? new FavoriteViews();
                        }
                    }
                    catch (System.InvalidOperationException) { /* дальше — бэкап */ }
                }
            }
            catch { return new FavoriteViews { ReadFailed = true }; }

            // Unparsable XML is copied to a backup path, overwriting any earlier backup. If the
            // copy fails the store is ReadFailed; otherwise an empty, writable store is returned.
            try { System.IO.File.Copy(path, path + StringTable.Text332(), true); } catch { return new FavoriteViews { ReadFailed = true }; }
            return new FavoriteViews();
        }

        // XML — через временный файл и замену.
        public bool Save()
        {
            if (ReadFailed) { return false; }

            string path = SettingsPath;
            string tmp = path + StringTable.Text303();
            try
            {
                // File.Create truncates any leftover temporary file before the serializer writes
                // the whole store.
                using (var stream = System.IO.File.Create(tmp)) { Serializer.Serialize(stream, this); }
                if (System.IO.File.Exists(path)) { System.IO.File.Replace(tmp, path, null); }
                else { System.IO.File.Move(tmp, path); }
                return true;
            }
            catch
            {
                try { if (System.IO.File.Exists(tmp)) { System.IO.File.Delete(tmp); } } catch { }
                return false;
            }
        }

        // Список видов документа; нет записи — ищется по прежним ключам
        // (запись переводится на новый ключ), иначе создается новая.
        public List<string> For(string key, params string[] legacyKeys)
        {
            // A null key is stored as an empty string.
            key = key ?? string.Empty;
            DocumentFavorites doc = Find(key);
            if (doc == null && legacyKeys != null)
            {
                foreach (string legacy in legacyKeys)
                {
                    // Skips empty legacy keys and any legacy key equal to the current key,
                    // ignoring case.
                    if (string.IsNullOrEmpty(legacy) || string.Equals(legacy, key, StringComparison.OrdinalIgnoreCase)) { continue; }
                    doc = Find(legacy);
                    // The entry found is renamed to the new key in memory only; the change
                    // persists after a later Save.
                    if (doc != null) { doc.Document = key; break; }
                }
            }
            // When nothing matches, a new empty entry is added, so the returned list is always
            // live and changes to it appear in Documents.
            if (doc == null) { Documents.Add(doc = new DocumentFavorites { Document = key }); }
            return doc.ViewIds;
        }

        private DocumentFavorites Find(string key)
        {
            // Compares ignoring case and returns the first match.
            return Documents.FirstOrDefault(d => string.Equals(d.Document, key, StringComparison.OrdinalIgnoreCase));
        }

        // Ключ — путь центральной модели; без центральной — полный локальный путь или заголовок.
        public static string KeyOf(Document doc)
        {
            if (doc == null) { return string.Empty; }
            string central = CentralPath(doc);
            if (!string.IsNullOrEmpty(central)) { return central; }
            // A workshared model with a central path gets that path; a saved local file gets
            // PathName; an unsaved document gets its Title.
            return string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
        }

        // Прежние ключи — только для миграции (см. For).
        public static string[] LegacyKeysOf(Document doc)
        {
            // Returns PathName, then Title; empty values may be included, and For skips them.
            return doc == null ? new string[0] : new[] { doc.PathName, doc.Title };
        }

        // Только для модели совместной работы; путь в видимом пользователю виде.
        private static string CentralPath(Document doc)
        {
            try
            {
                // Non-workshared models, and any exception, give null so KeyOf falls back to the
                // local path or title.
                if (!doc.IsWorkshared) { return null; }
                ModelPath path = doc.GetWorksharingCentralModelPath();
                // A null or empty model path gives null; otherwise the path is converted to the
                // form shown to users.
                return path == null || path.Empty ? null : ModelPathUtils.ConvertModelPathToUserVisiblePath(path);
            }
            catch { return null; }
        }
    }
}
namespace AlraDex.ViewTools.Commands
{
    public abstract class ViewToolsWindowCommandBase : IExternalCommand
    {
        /// <summary>
        /// Each subclass names the tool whose window Execute opens.
        /// </summary>
        protected abstract ViewTool Tool { get; }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                // Without an active document the command fails with a message instead of opening a
                // window.
                if (uidoc == null || uidoc.Document == null)
                {
                    message = "Откройте модель.";
                    return Result.Failed;
                }
                // Passes the concrete command type and a factory that builds the window for the
                // active UI document and this command's Tool.
                TelretiaWindow.Show(GetType(), commandData.Application,
                    () => new ViewToolsWindow(uidoc, Tool), null);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception becomes an explained message and a Failed result rather than
                // escaping to Revit.
                message = AlraDex.Core.RevitErrors.Explain(ex);
                return Result.Failed;
            }
        }
    }
}
