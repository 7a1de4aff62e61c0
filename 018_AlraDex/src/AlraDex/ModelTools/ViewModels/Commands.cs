/*
 * Small view-model pieces: a command built from a closure with an optional availability check, a
 * value paired with its display text, and a cleanup-list row around a CleanupTarget with a check
 * mark. A row reads all its texts from its current target and, on Update, announces those texts as
 * changed. Toggled fires only when the check actually flips, so the list owner can react to each
 * real change.
 */
using System;
using System.ComponentModel;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.Core.Views;
using AlraDex.ModelTools.Services;
using CleanupKind = App.Ribbon.BrowserSection;

namespace AlraDex.ModelTools.ViewModels
{
    /// <summary>Команда: замыкание и необязательная проверка доступности.</summary>
    public class RelayCommand : RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object>? canExecute = null)
            : base(execute, canExecute)
        {
        }
    }

    /// <summary>Пара «что внутри» и «что показать».</summary>
    public class Option<T>
    {
        public Option(T value, string display)
        {
            Value = value;
            Display = display;
        }

        public T Value { get; set; }
        public string Display { get; set; }

        /// <summary>
        /// Returning Display lets a list without an item template show the caption.
        /// </summary>
        public override string ToString()
        {
            return Display;
        }
    }

    /// <summary>Строка списка очистки: одна группа того, что можно удалить, и отметка к удалению.</summary>
    public class CleanupRow : INotifyPropertyChanged
    {
        public CleanupTarget Target;
        private bool _isChecked;

        public override string ToString()
        {
            return Display ?? string.Empty;
        }

        public string Display => Target == null ? string.Empty : Target.Display;

        public string Hint => Target == null ? string.Empty : Target.Hint;

        public bool HasAny => Target != null && Target.Count > 0;

        /// <summary>
        /// With no target yet, Kind falls back to CleanupKind.Cad.
        /// </summary>
        public CleanupKind Kind => Target == null ? CleanupKind.Cad : Target.Kind;

        public string SchemeTip
        {
            get
            {
                if (Target == null)
                    return string.Empty;
                if (!HasAny)
                    return Target.Name + ": удалять нечего.";
                return Target.Name + ": " + Target.Count + ". Щёлкните, чтобы отметить к удалению или снять.";
            }
        }

        public void Update(CleanupTarget target)
        {
            // A null target is ignored and the previous one stays in place.
            if (target == null)
                return;

            Target = target;
            OnPropertyChanged(nameof(Display));
            OnPropertyChanged(nameof(Hint));
            OnPropertyChanged(nameof(HasAny));
            OnPropertyChanged(nameof(SchemeTip));
            // A target with Count 0 unchecks the row, which also fires Toggled, so an empty group
            // never stays marked for deletion.
            if (!HasAny)
                IsChecked = false;
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Assigning the current value returns early, so neither PropertyChanged nor
                // Toggled fires.
                if (_isChecked == value)
                    return;
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
                Toggled?.Invoke();
            }
        }

        public event Action Toggled;
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
