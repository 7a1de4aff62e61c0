/*
 * Holds the bindable state of one model row: a path fixed at construction, a check flag that
 * starts true, and status text, tooltip and category that raise PropertyChanged on change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AlraDex.ModelExport.ViewModels
{
    public class ModelItemViewModel : INotifyPropertyChanged
    {
        public override string ToString() => Path ?? string.Empty;

        public string Path { get; }

        private bool _isChecked = true;
        public bool IsChecked
        {
            get => _isChecked;
            set => Set(ref _isChecked, value);
        }

        private string _status = "";
        public string Status
        {
            get => _status;
            set => Set(ref _status, value);
        }

        private string? _statusTip;
        public string? StatusTip
        {
            get => _statusTip;
            set => Set(ref _statusTip, value);
        }

        /// <summary>
        /// Every row starts in the "pending" category until a status is assigned.
        /// </summary>
        private string _statusCategory = "pending";
        public string StatusCategory
        {
            get => _statusCategory;
            set => Set(ref _statusCategory, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public ModelItemViewModel(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Equal values return false and raise no event; otherwise the field is stored and the
        /// caller's property name, filled in by the compiler, is reported.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }
}
