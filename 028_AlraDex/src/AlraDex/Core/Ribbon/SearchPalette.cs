/*
 * Model behind the search drop-down. SearchList runs CommandMatch.Find on a query and keeps at
 * most 30 SearchRow wrappers. It also tracks the selected row and the total match count, and
 * raises change notifications for binding. SearchRow exposes a command's title, hint, themed icon,
 * place on the ribbon, and a note when the button is hidden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using AlraDex.Core.Themes;

namespace AlraDex.Core.Ribbon
{
    /// <summary>Строка результата поиска.</summary>
    public sealed class SearchRow
    {
        public SearchRow(CommandEntry entry, bool hidden)
        {
            Entry = entry;
            // The flag is fixed when the row is built. It does not follow later changes to the
            // hidden set.
            HiddenNote = hidden ? "убрана с ленты" : null;
        }

        public CommandEntry Entry { get; }
        public string Title { get { return Entry.Title; } }
        public string Hint { get { return Entry.Hint; } }

        /// <summary>Крупная иконка, если она есть, иначе малая.</summary>
        public ImageSource Icon
        {
            // Computed on every read with the current theme, so a rebind after a theme change
            // picks up the new icon.
            get { return RibbonIcons.OnWindow(Entry.LargeImage ?? Entry.Image, ThemeManager.IsDark); }
        }

        /// <summary>Где кнопка сидит на ленте: раздел и панель.</summary>
        public string Place { get { return PlaceOf(Entry); } }

        /// <summary>Почему не видно в ленте, — или null, когда кнопка на месте.</summary>
        public string HiddenNote { get; }

        public static string PlaceOf(CommandEntry entry)
        {
            if (entry == null)
                return string.Empty;

            var section = SectionInfo.Get(entry.Section);
            string sectionName = section != null ? section.Title : string.Empty;

            // Section "X" with panel "P" gives "X · P". With no section title the result is just
            // the panel. A null panel with a title gives "X · ".
            return string.IsNullOrEmpty(sectionName)
                ? entry.Panel ?? string.Empty
                : sectionName + " · " + entry.Panel;
        }

        public override string ToString() { return Title ?? string.Empty; }
    }

    /// <summary>
    /// То, что видно в выпадающем списке.
    /// </summary>
    public sealed class SearchList : INotifyPropertyChanged
    {
        public const int MaxRows = 30;

        /// <summary>Скрыта ли кнопка с ленты.</summary>
        public Func<CommandEntry, bool> HiddenOf { get; set; } = entry => entry.Hidden;

        string _query = string.Empty;
        SearchRow _selected;
        int _found;

        public System.Collections.ObjectModel.ObservableCollection<SearchRow> Rows { get; } =
            new System.Collections.ObjectModel.ObservableCollection<SearchRow>();

        public SearchRow Selected
        {
            get { return _selected; }
            set
            {
                // SearchRow does not override Equals, so this compares references. Assigning the
                // same row again raises no notification.
                if (Equals(_selected, value))
                    return;
                _selected = value;
                Changed();
            }
        }

        /// <summary>
        /// True only when a non-blank query found nothing, so an empty box never shows a "nothing
        /// found" state.
        /// </summary>
        public bool Empty { get { return Rows.Count == 0 && !string.IsNullOrWhiteSpace(_query); } }
        public bool HasRows { get { return Rows.Count > 0; } }

        /// <summary>«Найдено: 34» и «Показано 30 из 34» — чтобы было видно, что список усечён.</summary>
        public string Summary
        {
            get
            {
                if (_found == 0)
                    return string.Empty;

                // For example, 12 matches gives "Найдено: 12", and 34 matches with 30 rows shown
                // gives "Показано 30 из 34".
                if (_found <= Rows.Count)
                    return "Найдено: " + _found;

                return "Показано " + Rows.Count + " из " + _found;
            }
        }

        public void Update(IEnumerable<CommandEntry> entries, string query)
        {
            _query = query ?? string.Empty;
            // A blank or whitespace query skips matching and clears the list.
            var found = string.IsNullOrWhiteSpace(_query)
                ? new List<CommandEntry>()
                : CommandMatch.Find(entries, _query);
            _found = found.Count;

            Rows.Clear();
            foreach (var entry in found.Take(MaxRows))
                Rows.Add(new SearchRow(entry, HiddenOf(entry)));

            // Selects the first row, or null when there are none. The setter raises its own
            // notification.
            Selected = Rows.FirstOrDefault();

            // These three are computed properties, so they must be announced explicitly after Rows
            // changes.
            Changed(nameof(Empty));
            Changed(nameof(HasRows));
            Changed(nameof(Summary));
        }

        public void Move(int delta)
        {
            if (Rows.Count == 0)
                return;

            // With no selection the index starts at -1, so Move(1) picks row 0. The result is
            // clamped, for example 5 rows at index 3 with Move(10) gives index 4.
            int index = Selected == null ? -1 : Rows.IndexOf(Selected);
            index += delta;

            if (index < 0) index = 0;
            if (index > Rows.Count - 1) index = Rows.Count - 1;

            Selected = Rows[index];
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When called with no argument from a property setter, the name is that property's, for
        /// example "Selected".
        /// </summary>
        void Changed([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
