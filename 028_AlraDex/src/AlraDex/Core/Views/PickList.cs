/*
 * Holds the rows the dropdown shows and the selected row, and raises PropertyChanged for bound
 * properties. Update fills it from PickMatch.Find and ShowAll from all non-empty items; both go
 * through Fill, which caps the rows and chooses a selection. Move steps the selection for arrow
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// Строки найденного для выпадающего списка и выбранная в нём строка.
    /// </summary>
    public sealed class PickList : INotifyPropertyChanged
    {
        /// <summary>
        /// Rows beyond this cap are counted but not shown; Summary reports the gap.
        /// </summary>
        public const int MaxRows = 60;

        private string _selected;
        private int _found;
        private string _query = string.Empty;

        public ObservableCollection<string> Rows { get; } = new ObservableCollection<string>();

        /// <summary>Выбрано клавишами: Enter возьмёт именно его.</summary>
        public string Selected
        {
            get { return _selected; }
            set { if (_selected != value) { _selected = value; OnChanged(); } }
        }

        /// <summary>
        /// True only when a query was typed and nothing matched. After ShowAll the query is empty,
        /// so an empty item set does not count as Empty.
        /// </summary>
        public bool Empty { get { return Rows.Count == 0 && !string.IsNullOrWhiteSpace(_query); } }
        public bool HasRows { get { return Rows.Count > 0; } }

        /// <summary>Сколько всего и сколько показано - срез это не «все».</summary>
        public string Summary
        {
            get
            {
                if (_found == 0) return string.Empty;
                // With 75 found, Summary reads "Показано 60 из 75". With 12 found, it reads
                // "Найдено: 12".
                return _found <= Rows.Count ? "Найдено: " + _found : "Показано " + Rows.Count + " из " + _found;
            }
        }

        public void Update(IEnumerable<string> items, string query)
        {
            _query = query ?? string.Empty;
            Fill(PickMatch.Find(items, _query), prefer: null);
        }

        /// <summary>Все непустые строки; выбранной остаётся текущая, если она есть в списке.</summary>
        public void ShowAll(IEnumerable<string> items, string current)
        {
            _query = string.Empty;
            Fill((items ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList(),
                prefer: current);
        }

        private void Fill(List<string> found, string prefer)
        {
            // Counts every match before truncation to MaxRows.
            _found = found.Count;

            Rows.Clear();
            foreach (var name in found.Take(MaxRows)) Rows.Add(name);

            string keep = null;
            // The preferred row is kept only if it is among the shown rows. Otherwise the first
            // row is selected, or null when there are no rows.
            if (!string.IsNullOrEmpty(prefer)) keep = Rows.FirstOrDefault(r => r == prefer);
            Selected = keep ?? Rows.FirstOrDefault();

            // Rows notifies on its own, but these derived properties need explicit notifications.
            OnChanged("Empty");
            OnChanged("HasRows");
            OnChanged("Summary");
        }

        public void Move(int delta)
        {
            if (Rows.Count == 0) return;

            // With rows a, b, c and b selected, Move(1) gives c, and a further Move(1) stays on c
            // because the index is clamped. With nothing selected, either direction lands on the
            // first row.
            int i = Selected == null ? -1 : Rows.IndexOf(Selected);
            i += delta;
            if (i < 0) i = 0;
            if (i >= Rows.Count) i = Rows.Count - 1;
            Selected = Rows[i];
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
