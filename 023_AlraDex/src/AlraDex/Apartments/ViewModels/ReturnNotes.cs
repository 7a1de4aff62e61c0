/*
 * Builds user-facing messages that report deleted elements coming back: apartments, rooms, views,
 * templates, levels, rows and the path line. Most builders return null for null or empty input,
 * name a single item and give only a count for several, with numbers in the current culture.
 * Apartments decides through BackOf where each apartment reappears and groups checked apartments
 * by that place.
 */
using AlraDex.Core.Watch;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ApartmentBack = AlraDex.Apartments.ViewModels.ReturnNotes.ApartmentBack;

namespace AlraDex.Apartments.ViewModels
{
    // Заметки об элементах, вернувшихся в модель
    public static class ReturnNotes
    {
        public const string PathGone = "Линия обхода удалена в модели: номера считаются без неё";
        public const string PathBack = "Линия обхода снова в модели: номера считаются вдоль неё";
        public const string PathLine = "линия обхода";

        static string Count(int count) { return count.ToString(CultureInfo.CurrentCulture); }

        // Заметка об удалённой и вернувшейся линии обхода
        public static GoneNotice<long> PathNotice() { return new GoneNotice<long>(null, Glue.Dotted, null); }

        // Где снова видна вернувшаяся квартира
        public enum ApartmentBack { Model, List, Option }

        // Общая квартира — снова в списке; при сменённом варианте — снова при нынешнем варианте; иначе — снова в модели
        public static ApartmentBack BackOf(bool optionSwitched, bool wasShared)
        {
            // Shared takes priority over a switched option: wasShared with optionSwitched gives
            // List, and only optionSwitched gives Option.
            return wasShared ? ApartmentBack.List : optionSwitched ? ApartmentBack.Option : ApartmentBack.Model;
        }

        static string Where(ApartmentBack back)
        {
            switch (back)
            {
                // Each phrase starts with a space so it appends directly after an apartment name.
                case ApartmentBack.List: return " снова в списке";
                case ApartmentBack.Option: return " снова есть при нынешнем варианте конструкций";
                default: return " снова в модели";
            }
        }

        // Строка списка квартир для заметок
        public sealed class EditorRow
        {
            public EditorRow(string identity, string key, string name, bool isChecked)
            {
                Identity = identity;
                Key = key;
                Name = name ?? string.Empty;
                IsChecked = isChecked;
            }

            public string Identity { get; }
            public string Key { get; }
            public string Name { get; }
            public bool IsChecked { get; }
        }

        // Заметки о квартирах: удерживаемая и отмеченные, которых не было в модели
        public static List<string> Apartments(ICollection<string> present, ICollection<string> shared,
            string held, IEnumerable<EditorRow> rows, string selected, bool optionSwitched)
        {
            var lines = new List<string>();
            // A null sequence is treated as empty, and null rows or rows without Identity are
            // dropped.
            var list = (rows ?? Enumerable.Empty<EditorRow>()).Where(r => r != null && r.Identity != null).ToList();
            string back = null;
            // The held apartment is reported only when it was absent from present. Its identity
            // goes into back so the checked-rows loop does not report it a second time.
            if (held != null && !Was(present, held))
            {
                var row = list.FirstOrDefault(r => string.Equals(r.Identity, held, System.StringComparison.CurrentCulture));
                if (row != null)
                {
                    back = row.Identity;
                    var chosen = string.Equals(selected, row.Identity, System.StringComparison.CurrentCulture);
                    // Example: held row "12" with a key in shared and selected equal to its
                    // identity gives "Квартира 12 снова в списке и снова выбрана".
                    lines.Add("Квартира " + row.Name + Where(BackOf(optionSwitched, Was(shared, row.Key)))
                        + (chosen ? " и снова выбрана" : string.Empty));
                }
            }

            // Отмеченные квартиры, которых не было в модели, — группами по месту возврата
            foreach (var group in list.Where(r => r.IsChecked && !Was(present, r.Identity) && !string.Equals(r.Identity, back, System.StringComparison.CurrentCulture))
                .GroupBy(r => BackOf(optionSwitched, Was(shared, r.Key))).OrderBy(g => g.Key))
            {
                var names = group.Select(r => r.Name).ToList();
                lines.Add(names.Count == 1
                    ? "Отмеченная квартира " + names[0] + Where(group.Key) + " и снова отмечена"
                    : "Отмеченные квартиры" + Where(group.Key) + " и снова отмечены: " + Count(names.Count));
            }

            return lines;
        }
        /// <summary>
        /// A null set or key counts as absent, so with present null every held or checked apartment
        /// is treated as not present before.
        /// </summary>
        static bool Was(ICollection<string> set, string key) { return set != null && key != null && set.Contains(key); }

        // Удалённые помещения: одно — по имени, несколько — перечислением
        public static string RoomsGone(string one, string many, IList<string> names)
        {
            // one and many are phrases supplied by the caller. A single name is quoted, and
            // several are listed after many through Glue.Names.
            if (names == null || names.Count == 0)
                return null;
            return names.Count == 1
                ? "Помещение «" + names[0] + "» " + one
                : "Помещения " + many + ": " + Glue.Names(names, 5, null);
        }

        // Помещения: отдельно — вернувшиеся в модель и вернувшиеся в квартиру
        public static List<string> Rooms(IList<string> restored, IList<string> returned, string apartment)
        {
            // Restored and returned rooms get separate lines. The result is an empty list, not
            // null, when both are empty.
            var lines = new List<string>();
            if (restored != null && restored.Count > 0)
                lines.Add(restored.Count == 1
                    ? "Помещение «" + restored[0] + "» снова в модели и снова выбрано"
                    : "Помещения снова в модели и снова выбраны: " + Count(restored.Count));
            if (returned != null && returned.Count > 0)
                lines.Add(returned.Count == 1
                    ? "Помещение «" + returned[0] + "» снова в квартире " + apartment + " и снова выбрано"
                    : "Помещения снова в квартире " + apartment + " и снова выбраны: " + Count(returned.Count));
            return lines;
        }

        // Проверка: помещения снова в модели
        public static string IssueRooms(IList<string> names, int picked)
        {
            if (names == null || names.Count == 0)
                return null;
            // picked only adds the reselection part. Example: three names with picked 2 gives
            // "Помещений снова в модели: 3, снова выбрано: 2".
            return names.Count == 1
                ? (picked > 0 ? "Помещение снова в модели и снова выбрано: " : "Помещение снова в модели: ") + names[0]
                : "Помещений снова в модели: " + Count(names.Count) + (picked > 0 ? ", снова выбрано: " + Count(picked) : string.Empty);
        }

        // Сбор квартир: строки замечаний снова в модели
        public static string AssemblyRows(IList<string> names, int marked)
        {
            if (names == null || names.Count == 0)
                return null;
            // Same shape as IssueRooms, with marked counting rows re-marked in the assembly
            // issues.
            return names.Count == 1
                ? (marked > 0 ? "Снова в модели и снова отмечено в замечаниях сбора: " : "Снова в модели и в замечаниях сбора: ") + names[0]
                : "Снова в модели и в замечаниях сбора: " + Count(names.Count) + (marked > 0 ? ", снова отмечено: " + Count(marked) : string.Empty);
        }

        // Расчёт площадей: квартиры снова в модели
        public static string CalcApartments(IList<string> titles, string picked)
        {
            if (titles == null || titles.Count == 0)
                return null;
            // picked is the selected title itself. Null means nothing was reselected, and for
            // several titles a non-null picked is appended by name.
            return titles.Count == 1
                ? "Квартира " + titles[0] + " снова в модели" + (picked != null ? " и снова выбрана" : string.Empty)
                : "Квартиры снова в модели: " + Count(titles.Count) + (picked != null ? ", снова выбрана " + picked : string.Empty);
        }

        // План нумерации: квартира снова в плане
        public static string PlanApartment(string key, bool picked)
        {
            // The key is inserted as given, so a null key yields empty quotes.
            return "Квартира с ID «" + key + "» снова в плане нумерации" + (picked ? " и снова выбрана" : string.Empty);
        }

        // Начало нумерации группы снова в модели
        public static string StartRoom(string group, string room)
        {
            return "Начало нумерации группы «" + group + "»: " + room + " снова в модели и снова выбрано";
        }

        // Классификация: квартира снова в итоге
        public static string ClassifyApartment(string key)
        {
            return "Квартира с ID «" + key + "» снова в итоге классификации и снова выбрана";
        }

        // Шаблон нумерации снова в модели
        public static string Template(string name)
        {
            return "Шаблон «" + name + "» снова в модели и снова выбран";
        }

        // Уровень снова в списке фильтра
        public static string Level(string name)
        {
            return "Уровень «" + name + "» снова в списке и снова выбран в фильтре";
        }

        // Отмеченные строки снова в списке
        public static string CheckedRows(IList<string> names)
        {
            if (names == null || names.Count == 0)
                return null;
            // One row is quoted by name; several give only a count.
            return names.Count == 1
                ? "Отмеченная строка «" + names[0] + "» снова в списке и снова отмечена"
                : "Отмеченные строки снова в списке и снова отмечены: " + Count(names.Count);
        }

        // Виды: один — по имени, несколько — числом
        public static string Views(IList<string> names)
        {
            if (names == null || names.Count == 0)
                return null;
            // One view is quoted by name; several give only a count.
            return names.Count == 1
                ? "Вид «" + names[0] + "» снова в модели"
                : "Видов снова в модели: " + Count(names.Count);
        }
    }
}
