using System;
using System.Collections.Generic;
using System.Linq;

using AlraDex.ClashManager.Models;
using ClashItem = ClashReporting.ClashResult;
using ClashState = ClashReporting.ClashState;
using ClashGrouping = ClashReporting.ReportColumn;
using ClashSort = ClashReporting.SortField;
using ClashFilterSet = ClashReporting.ClashFilter;
using ClashFilterContext = ClashReporting.ClashKeySet;

namespace AlraDex.ClashManager.ViewModels
{
    /// <summary>
    /// Поиск по коллизиям: построение списка, секции, закладки и порядок строк.
    /// Живёт рядом с VM, но без WPF и без Revit API.
    /// </summary>
    public static class ClashFilter
    {
        /// <summary>Группа этажа, когда коллизию не привели к отметке.</summary>
        public const string NoFloor = "Без этажа";
        /// <summary>Пара моделей, если хотя бы одна сторона осталась без файла.</summary>
        public const string NoFile = "без файла";

        /// <summary>Имя группы, если для коллизии не определён ответственный.</summary>
        public const string NoAssignee = "Без ответственного";

        /// <summary>
        /// Группа по осям для коллизий, не привязанных к сетке.
        ///
        /// <para>Навис привязывает коллизию к ячейке осей (<c>GridLocation</c>) и в XML
        /// пишет её как <c>"D-E : 12-13"</c>: первая часть — горизонтальные оси (буквы),
        /// вторая — вертикальные (номера). Для группировки берём первую: это и есть место
        /// коллизии на плане. Когда сетки нет — значение вроде <c>":"</c>, и речь об
        /// элементе вне ячейки; такие собираем в одну группу, чтобы они не потерялись.</para>
        /// </summary>
        public const string NoGrid = "Без осей";

        // ------------------------------------------------------------
        //  Критерии
        // ------------------------------------------------------------

        /// <summary>
        /// Подходит ли строка под текущие критерии. Пустой набор пропускает всё.
        /// </summary>
        public static bool Passes(
            ClashItemViewModel row, ClashFilterSet f, ClashFilterContext ctx)
        {
            // Null rows never pass, so callers can feed sparse lists without a guard.
            if (row == null) return false;
            // A null set behaves like an empty one and lets every row through.
            if (f == null) return true;

            ClashItem item = row.Item;

            // Панель «Фильтры»
            if (!string.IsNullOrEmpty(f.Test) && row.TestName != f.Test) return false;
            if (!string.IsNullOrEmpty(f.State) && row.State != ClashItemViewModel.ParseState(f.State))
                return false;
            // Either side on the chosen floor is enough, since a clash can span two floors.
            if (!string.IsNullOrEmpty(f.Floor) && !(Same(item.FirstParticipant.Layer, f.Floor) || Same(item.SecondParticipant.Layer, f.Floor)))
                return false;
            if (!string.IsNullOrEmpty(f.Pair) && !string.Equals(PairOf(item), f.Pair, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrEmpty(f.SourceStatus) && !string.Equals(Norm(item.SourceStatus), f.SourceStatus, StringComparison.OrdinalIgnoreCase))
                return false;

            // An empty-string assignee is a real criterion matching rows with no assignee; only
            // null switches it off.
            if (f.Assignee != null && !string.Equals(Norm(row.Assignee), f.Assignee.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            // Strict comparison: a clash exactly at the threshold depth is excluded, e.g. minimum
            // 50 drops a 50 mm clash and keeps 50.1 mm.
            if (f.MinDepthMm > 0 && Depth(item) <= f.MinDepthMm) return false;
            if (f.OnlyGone && !row.HasGone) return false;

            // «Только новые» (п. 1 ТЗ 6) — новизна считается относительно снимка прошлой
            // проверки; без снимка сравнивать нечего, и критерий остаётся молчащим.
            if (f.OnlyNew && (ctx == null || ctx.NewKeys == null || !ctx.NewKeys.Contains(row.Key)))
                return false;

            if (f.FoundAfterDate.HasValue)
            {
                // Без даты обнаружения порог сравнивать не с чем.
                if (!item.CreatedAt.HasValue) return false;
                // Only the calendar day counts, so a clash found at 15:00 on the threshold day
                // still passes.
                if (item.CreatedAt.Value.Date < f.FoundAfterDate.Value) return false;
            }

            // Чужие файлы под галочку и в отчёт Navisworks не входят — там и спрашивать нечего.
            if (f.OnlyThisModel && ctx != null && !string.IsNullOrEmpty(ctx.ThisModel))
            {
                // A clash qualifies when either side comes from this model, so A and B are both
                // checked.
                if (!SameFile(item.FirstParticipant.SourceFile, ctx.ThisModel) && !SameFile(item.SecondParticipant.SourceFile, ctx.ThisModel))
                    return false;
            }

            // «Только где я» (ТЗ 3.4) — коллизии, назначенные на текущего пользователя;
            // совпадение регистронезависимое.
            if (f.OnlyMine)
            {
                string me = ctx != null ? Norm(ctx.Me) : string.Empty;
                // With no current user every row fails, so "only mine" shows an empty list rather
                // than all rows.
                if (me.Length == 0) return false;
                if (!string.Equals(Norm(row.Assignee), me, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // Search text is trimmed, so surrounding spaces never make a match fail.
            if (!string.IsNullOrWhiteSpace(f.Search)
                && row.SearchBlob.IndexOf(f.Search.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            return true;
        }

        /// <summary>Сколько панелей набора не пусты: так счётчик «Фильтры (3)» совпадает с чипами.</summary>
        public static int PanelCount(ClashFilterSet f)
        {
            // Counts only panel criteria; OnlyMine, OnlyThisModel and Search are shown elsewhere
            // and are added separately in Narrows.
            if (f == null) return 0;
            int n = 0;
            if (!string.IsNullOrEmpty(f.Test)) n++;
            if (!string.IsNullOrEmpty(f.Floor)) n++;
            if (!string.IsNullOrEmpty(f.Pair)) n++;
            if (!string.IsNullOrEmpty(f.State)) n++;
            if (!string.IsNullOrEmpty(f.SourceStatus)) n++;
            if (f.Assignee != null) n++;
            if (f.MinDepthMm > 0) n++;
            if (f.OnlyNew) n++;
            if (f.FoundAfterDate.HasValue) n++;
            if (f.OnlyGone) n++;
            return n;
        }

        /// <summary>Есть ли хоть один сработавший критерий — управляет кнопкой «Сброс».</summary>
        public static bool Narrows(ClashFilterSet f)
        {
            return f != null && (PanelCount(f) > 0 || f.OnlyMine || f.OnlyThisModel || !string.IsNullOrWhiteSpace(f.Search));
        }

        /// <summary>Сброс всех критериев одной кнопкой.</summary>
        public static void Reset(ClashFilterSet f)
        {
            if (f == null) return;
            f.Search = string.Empty;
            f.OnlyThisModel = false;
            f.OnlyMine = false;
            f.Test = null;
            f.Floor = null;
            f.Pair = null;
            f.State = null;
            f.SourceStatus = null;
            f.Assignee = null;
            f.MinDepthMm = 0;
            f.OnlyNew = false;
            f.FoundAfter = null;
            f.OnlyGone = false;
        }

        /// <summary>
        /// Глубина пересечения в мм, по модулю.
        /// Знак здесь не важен: решает только то, что сработал критерий.
        /// </summary>
        public static double Depth(ClashItem item)
        {
            // A missing distance counts as 0, so such clashes never pass a positive depth
            // threshold and sort last by depth.
            return item == null || !item.DistanceMm.HasValue ? 0 : Math.Abs(item.DistanceMm.Value);
        }

        /// <summary>Неупорядоченная пара «прав1 × прав2»; файл без имени — заглушкой.</summary>
        public static string PairOf(ClashItem item)
        {
            if (item == null) return NoFile + " × " + NoFile;
            string a = FileName(item.FirstParticipant.SourceFile);
            string b = FileName(item.SecondParticipant.SourceFile);
            // Names are ordered so "B × A" and "A × B" yield one pair, e.g. "AR × KR" whichever
            // side is A.
            if (string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase) > 0)
            {
                string t = a;
                a = b;
                b = t;
            }
            return a + " × " + b;
        }

        /// <summary>Отметка этажа коллизии: первая заданная стороны, иначе <see cref="NoFloor"/>.</summary>
        public static string FloorOf(ClashItem item)
        {
            if (item == null) return NoFloor;
            string value = Norm(item.FirstParticipant.Layer);
            if (value.Length > 0) return value;
            value = Norm(item.SecondParticipant.Layer);
            return value.Length > 0 ? value : NoFloor;
        }

        /// <summary>
        /// Горизонтальная ось коллизии или <see cref="NoGrid"/>.
        ///
        /// <para><c>GridLocation</c> хранится как <c>"горизонтальные : вертикальные"</c>
        /// (буквы : номера). Берём первую часть: она отвечает на основной вопрос — на какой
        /// оси вести работы; вертикальная уточняет координату, а группы под каждую пару
        /// буква-номер распылили бы список.</para>
        /// </summary>
        public static string GridOf(ClashItem item)
        {
            string axis = item != null ? Norm(item.GridLocation) : string.Empty;
            // The first ":" is the separator; an empty letter part, as in a bare ":", means the
            // clash has no grid cell.
            int cut = axis.IndexOf(':');
            if (cut >= 0) axis = axis.Substring(0, cut).Trim();
            return axis.Length > 0 ? axis : NoGrid;
        }

        /// <summary>Имя группы ответственного или <see cref="NoAssignee"/>.</summary>
        public static string AssigneeOf(ClashItemViewModel row)
        {
            string assignee = row != null ? Norm(row.Assignee) : string.Empty;
            return assignee.Length > 0 ? assignee : NoAssignee;
        }

        // ------------------------------------------------------------
        //  Группировка
        // ------------------------------------------------------------

        /// <summary>Число уровней секций: у дерева «По проверкам» их два, у прочих — один.</summary>
        public static int Levels(ClashGrouping grouping)
        {
            // Only grouping TestAndGroup is the two-level test tree; every other grouping has one level.
            return grouping != ClashGrouping.TestAndGroup ? 1 : 2;
        }

        /// <summary>
        /// Имя секции для коллизии по выбранному признаку на заданном уровне.
        /// </summary>
        public static string GroupName(ClashItemViewModel row, ClashGrouping grouping, int level)
        {
            if (row == null) return string.Empty;

            switch (grouping)
            {
                case ClashGrouping.Floor: return FloorOf(row.Item);
                case ClashGrouping.ModelPair: return PairOf(row.Item);
                case ClashGrouping.Assignee: return AssigneeOf(row);
                case ClashGrouping.State: return ClashItemViewModel.StateText(row.State);
                case ClashGrouping.Grid: return GridOf(row.Item);

                default:
                    // Дерево «По проверкам»: первый уровень — проверка, второй — сама коллизия.
                    return level == 0 ? row.TestName : row.GroupLabel;
            }
        }

        /// <summary>
        /// Ранг каждой секции уровня — порядок, в котором секции идут на экране.
        /// </summary>
        public static Dictionary<string, int> Ranks(
            IList<ClashItemViewModel> rows, ClashGrouping grouping, int level)
        {
            var ranks = new Dictionary<string, int>(StringComparer.Ordinal);

            if (grouping == ClashGrouping.TestAndGroup)
            {
                // Секции дерева «По проверкам» идут в том порядке, что в источнике.
                foreach (var row in rows.OrderBy(r => r.Order))
                {
                    string name = GroupName(row, grouping, level);
                    // First appearance in source order fixes the rank, so ranks run 0, 1, 2 by
                    // earliest row.
                    if (!ranks.ContainsKey(name)) ranks[name] = ranks.Count;
                }
                return ranks;
            }

            if (grouping == ClashGrouping.State)
            {
                // Порядок статусов — с Active, как его понимает BIM-координатор (ТЗ 2.3).
                foreach (ClashState state in Enum.GetValues(typeof(ClashState)))
                {
                    // Rank is the enum value itself, so sections follow ClashState declaration
                    // order even when a state has no rows.
                    ranks[ClashItemViewModel.StateText(state)] = (int)state;
                }
                return ranks;
            }

            List<string> names = rows
                .Select(r => GroupName(r, grouping, level))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // Natural order puts "Floor 2" before "Floor 10".
            names.Sort((x, y) => NaturalCompare(x, y));

            // «Без этажа», «Без ответственного» и «Без осей» — не значения признака,
            // поэтому идут в конец. «без файла» ищем по подстроке: в имени пары
            // заглушка стоит лишь с одной стороны.
            var tail = new List<string>();
            foreach (string name in names)
            {
                // Placeholder groups keep their natural order among themselves but always follow
                // every real value.
                if (IsNone(name)) tail.Add(name);
                else ranks[name] = ranks.Count;
            }
            foreach (string name in tail)
            {
                ranks[name] = ranks.Count;
            }
            return ranks;
        }

        // ------------------------------------------------------------
        //  Сравнение и порядок строк
        // ------------------------------------------------------------

        /// <summary>
        /// Сравнение строк с числом внутри: "11" идёт за "9", а не до него.
        /// Обычный CompareTo рвёт этажи в неверном порядке (1, 11, 2).
        /// Цифры сравниваются целиком, без разбора на промежутки — поэтому порядок устойчив.
        /// </summary>
        public static int NaturalCompare(string x, string y)
        {
            x = x ?? string.Empty;
            y = y ?? string.Empty;

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int a = i;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    int b = j;
                    while (j < y.Length && char.IsDigit(y[j])) j++;

                    // Leading zeros are dropped so "007" and "7" compare equal and scanning
                    // continues past them.
                    string n1 = x.Substring(a, i - a).TrimStart('0');
                    string n2 = y.Substring(b, j - b).TrimStart('0');

                    // Без ведущих нулей: сначала длина числа, при равной — сами цифры.
                    int byValue = n1.Length != n2.Length
                        ? n1.Length.CompareTo(n2.Length)
                        : string.CompareOrdinal(n1, n2);
                    // Longer digit run is the larger number, e.g. "12" > "9"; equal lengths
                    // compare digit by digit, so no numeric overflow on long runs.
                    if (byValue != 0) return byValue;
                }
                else
                {
                    // Non-digit characters compare one at a time, culture-aware and ignoring case.
                    int c = string.Compare(
                        x[i].ToString(), y[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                    if (c != 0) return c;
                    i++;
                    j++;
                }
            }
            // When one string is a prefix of the other, the shorter one sorts first.
            return (x.Length - i).CompareTo(y.Length - j);
        }

        // ------------------------------------------------------------
        //  Перечни для списков критериев
        // ------------------------------------------------------------

        /// <summary>Отметки этажей без повторов, в естественном порядке.</summary>
        public static List<string> Floors(IEnumerable<ClashItemViewModel> rows)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();

            foreach (var row in rows)
            {
                // Both sides contribute floors, matching Passes, which accepts a floor on either
                // side.
                foreach (string v in new[] { row.Item.FirstParticipant.Layer, row.Item.SecondParticipant.Layer })
                {
                    string layer = Norm(v);
                    if (layer.Length > 0 && seen.Add(layer)) list.Add(layer);
                }
            }

            list.Sort((x, y) => NaturalCompare(x, y));
            return list;
        }

        /// <summary>Пары моделей и сколько коллизий на каждую — по убыванию числа коллизий, затем по алфавиту.</summary>
        public static List<KeyValuePair<string, int>> Pairs(IEnumerable<ClashItemViewModel> rows)
        {
            return rows
                .GroupBy(r => PairOf(r.Item), StringComparer.OrdinalIgnoreCase)
                .Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))
                .OrderByDescending(p => p.Value)
                .ThenBy(p => p.Key, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>Фамилии назначенных, по алфавиту. Пустые в набор не попадают.</summary>
        public static List<string> Assignees(IEnumerable<ClashItemViewModel> rows)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            foreach (var row in rows)
            {
                string name = Norm(row.Assignee);
                if (name.Length > 0 && seen.Add(name)) list.Add(name);
            }
            list.Sort(StringComparer.CurrentCultureIgnoreCase);
            return list;
        }

        /// <summary>
        /// Статусы Navisworks среди позиций, по порядку жизни в <see cref="SourceStatuses"/>.
        /// Незнакомые — в конец по алфавиту: их словарь у разных версий Navisworks и БД разный.
        /// </summary>
        public static List<string> SourceStatusesIn(IEnumerable<ClashItemViewModel> rows)
        {
            // Statuses are lower-cased so they match the lower-case SourceStatuses table.
            var present = new HashSet<string>(
                rows.Select(r => Norm(r.Item.SourceStatus).ToLowerInvariant()));

            var list = SourceStatuses.Where(present.Contains).ToList();
            // Empty statuses are not listed; unknown ones go after the known lifecycle.
            list.AddRange(present.Where(s => s.Length > 0 && Array.IndexOf(SourceStatuses, s) < 0)
                                 .OrderBy(s => s));
            return list;
        }

        // ------------------------------------------------------------
        //  Пресеты
        // ------------------------------------------------------------

        /// <summary>Сохраняет текущие критерии под именем; то же имя перезаписывает набор.</summary>
        public static ClashFilterSet SavePreset(
            List<ClashFilterSet> presets, string name, ClashFilterSet current)
        {
            name = Norm(name);
            if (presets == null || current == null || name.Length == 0) return null;

            // A clone is stored so later edits to the live criteria do not change the saved
            // preset.
            ClashFilterSet snapshot = current.Clone();
            snapshot.Name = name;

            // Names match trimmed and case-insensitive, so "Мои " overwrites "мои".
            int i = presets.FindIndex(p => p != null
                && string.Equals(Norm(p.Name), name, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) presets[i] = snapshot;
            else presets.Add(snapshot);

            return snapshot;
        }

        /// <summary>Удаляет набор по имени; нет такого — false.</summary>
        public static bool RemovePreset(List<ClashFilterSet> presets, string name)
        {
            name = Norm(name);
            if (presets == null || name.Length == 0) return false;
            // Removes every preset with that name, covering duplicates left in the list.
            return presets.RemoveAll(p => p != null
                && string.Equals(Norm(p.Name), name, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        /// <summary>
        /// Критерии из набора для применения к списку: копия без имени.
        /// </summary>
        public static ClashFilterSet Apply(ClashFilterSet preset)
        {
            if (preset == null) return new ClashFilterSet();
            ClashFilterSet copy = preset.Clone();
            // The copy loses its name so applying it and editing does not look like the saved
            // preset.
            copy.Name = null;
            return copy;
        }

        private static string Norm(string value) { return (value ?? string.Empty).Trim(); }

        private static bool Same(string a, string b)
        {
            return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
        }

        private static string FileName(string sourceFile)
        {
            string name = Norm(sourceFile);
            if (name.Length == 0) return NoFile;
            // Path parsing can throw on invalid characters; the trimmed raw text is kept then.
            try { name = System.IO.Path.GetFileNameWithoutExtension(name); } catch { /* оставляем как есть */ }
            return name.Length > 0 ? name : NoFile;
        }

        /// <summary>Файл коллизии — та же модель, что в проекте. Без учёта регистра: Windows так и делает.</summary>
        public static bool SameFile(string sourceFile, string modelName)
        {
            if (string.IsNullOrEmpty(sourceFile) || string.IsNullOrEmpty(modelName)) return false;
            // The model name is compared to the file name without extension and folder, so the
            // caller must pass it in the same form.
            return string.Equals(FileName(sourceFile), modelName, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNone(string name)
        {
            // NoFile is matched by substring because in a pair name it can appear on only one
            // side, e.g. "AR × без файла".
            return name == NoFloor || name == NoAssignee || name == NoGrid
                   || name.IndexOf(NoFile, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Жизненный цикл статуса источника — порядок для сортировки «по статусу»
        /// после состояния коллизии.
        /// </summary>
        public static readonly string[] SourceStatuses =
            { "new", "active", "reviewed", "approved", "resolved" };

        private static int SourceRank(string raw)
        {
            int i = Array.IndexOf(SourceStatuses, Norm(raw).ToLowerInvariant());
            // Unknown statuses share the rank after "resolved", so they sort after every known
            // one.
            return i >= 0 ? i : SourceStatuses.Length; // неизвестное — в конец
        }

        /// <summary>
        /// Порядок двух строк в пределах одной секции по выбранной сортировке;
        /// ноль, если сортировка их не различает.
        /// </summary>
        public static int Within(ClashItemViewModel x, ClashItemViewModel y, ClashSort sort)
        {
            switch (sort)
            {
                case ClashSort.Depth:
                    // По убыванию: начинаем с самых глубоких, их проверяют первыми.
                    return Depth(y.Item).CompareTo(Depth(x.Item));

                case ClashSort.Date:
                    // Сначала свежие. Коллизия без даты — в конец, а не в начало:
                    // DateTime.MinValue у неё выглядел бы как «найдена первой», и в отчёт
                    // попадали бы именно те коллизии, о которых не сказано ничего.
                    DateTime? dx = x.Item.CreatedAt;
                    DateTime? dy = y.Item.CreatedAt;
                    // Dated clashes come before undated ones; two undated clashes tie.
                    if (dx.HasValue != dy.HasValue) return dx.HasValue ? -1 : 1;
                    return !dx.HasValue ? 0 : dy.Value.CompareTo(dx.Value);

                case ClashSort.Status:
                    int byState = ((int)x.State).CompareTo((int)y.State);
                    // Ties on ClashState are broken by the source lifecycle rank.
                    return byState != 0 ? byState : SourceRank(x.Item.SourceStatus).CompareTo(SourceRank(y.Item.SourceStatus));

                case ClashSort.Floor:
                    // Тот же естественный порядок, что у секций; без этажа — в конец.
                    string fx = FloorOf(x.Item);
                    string fy = FloorOf(y.Item);
                    // NoFloor is pushed last explicitly, since natural order would place it among
                    // real floor names.
                    if ((fx == NoFloor) != (fy == NoFloor))
                        return fx == NoFloor ? 1 : -1;
                    return NaturalCompare(fx, fy);

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Порядок строк за всеми уровнями сразу: сначала ранг секции каждого уровня,
        /// начиная с верхнего, затем сортировка внутри секции, затем исходный порядок.
        /// Имена групп считаются один раз на строку.
        /// </summary>
        public sealed class Order : System.Collections.Generic.IComparer<ClashItemViewModel>,
                                   System.Collections.IComparer
        {
            private readonly ClashGrouping _grouping;
            private readonly ClashSort _sort;
            private readonly Dictionary<string, int>[] _ranks;
            private readonly Dictionary<ClashItemViewModel, string[]> _names =
                new Dictionary<ClashItemViewModel, string[]>();

            public Order(System.Collections.Generic.IEnumerable<ClashItemViewModel> rows,
                         ClashGrouping grouping, ClashSort sort)
            {
                _grouping = grouping;
                _sort = sort;

                int levels = Levels(grouping);
                _ranks = new Dictionary<string, int>[levels];

                var list = rows != null ? rows.ToList() : new List<ClashItemViewModel>();
                foreach (ClashItemViewModel row in list)
                {
                    // Duplicate rows are named once; null rows are skipped and later rank last
                    // through the null checks in Compare.
                    if (row == null || _names.ContainsKey(row)) continue;
                    var names = new string[levels];
                    for (int level = 0; level < levels; level++)
                        names[level] = GroupName(row, grouping, level);
                    _names[row] = names;
                }
                for (int level = 0; level < levels; level++)
                    _ranks[level] = Ranks(list, grouping, level);
            }

            // Необобщённый вариант того же сравнения.
            public int Compare(object x, object y) { return Compare(x as ClashItemViewModel, y as ClashItemViewModel); }

            public int Compare(ClashItemViewModel x, ClashItemViewModel y)
            {
                if (ReferenceEquals(x, y)) return 0;
                // Nulls sort after all rows.
                if (x == null) return 1;
                if (y == null) return -1;

                for (int level = 0; level < _ranks.Length; level++)
                {
                    string a = NameOf(x, level);
                    string b = NameOf(y, level);
                    int byRank = Rank(level, a).CompareTo(Rank(level, b));
                    // Names missing from the rank table both get int.MaxValue; they are then
                    // ordered by name so distinct groups never interleave.
                    if (byRank == 0 && !string.Equals(a, b, StringComparison.Ordinal))
                        byRank = string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
                    if (byRank != 0) return byRank;
                }

                int within = ClashFilter.Within(x, y, _sort);
                // Source order breaks the final tie, keeping the sort deterministic for unstable
                // sort algorithms.
                return within != 0 ? within : x.Order.CompareTo(y.Order);
            }

            private string NameOf(ClashItemViewModel row, int level)
            {
                string[] names;
                // Rows not seen in the constructor get their names computed on each call.
                return _names.TryGetValue(row, out names) ? names[level] : GroupName(row, _grouping, level);
            }

            private int Rank(int level, string name)
            {
                int rank;
                return _ranks[level].TryGetValue(name, out rank) ? rank : int.MaxValue;
            }
        }
    }
}
