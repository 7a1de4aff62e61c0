/*
 * A report-file entry shown with a checkbox in the load dialog, with its caption read from Row, or
 * empty when Row is unset. Checking or unchecking raises PropertyChanged and then Toggled, so the
 * owner can recount the selection.
 */
using System;
using System.ComponentModel;
using AlraDex.ClashManager.Models;
using TelretiaTestRow = ClashReporting.TestSummary;

namespace AlraDex.ClashManager.ViewModels
{
    /// <summary>
    /// Одна запись файла с отчётом, которую можно отметить в диалоге загрузки.
    /// </summary>
    public class TelretiaTestItem : INotifyPropertyChanged
    {
        public TelretiaTestRow Row;

        public override string ToString() => Display ?? string.Empty;

        public string Display => Row == null ? string.Empty : Row.Display;
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Setting the same value raises neither event.
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                Toggled?.Invoke();
            }
        }

        /// <summary>Галку поставили или сняли — включённое пересчитать заново.</summary>
        public event Action Toggled;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Entries start checked, so every new entry is included until the user unchecks it.
        /// </summary>
        private bool _isChecked = true;
    }
}
