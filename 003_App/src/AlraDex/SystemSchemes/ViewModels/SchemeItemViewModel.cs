/*
 * Provides the list row for one system, a command type and the sentences about checked rows that
 * left the model or came back. A row holds its SchemeTarget and a check flag. Update swaps in a
 * freshly read target and raises notices for each displayed value while keeping the check.
 * IsChecked calls the owner's callback on each real change, while SetQuietly only notifies
 * bindings, so a bulk change can recount once afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.SystemSchemes.Models;

namespace AlraDex.SystemSchemes.ViewModels
{
    /// <summary>
    /// Adds no behaviour of its own: the execute and optional canExecute delegates go straight to
    /// RevitCommand.
    /// </summary>
    public class RelayCommand : RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }

    public static class ReturnNotes
    {
        /// <summary>
        /// Returns null for a null or empty list, so a caller can pass the result straight to
        /// Glue.Sentences. One name gets the singular sentence; two or more are joined by
        /// Glue.Names with 3 as its second argument.
        /// </summary>
        public static string Lost(IList<string> names)
        {
            if (names == null || names.Count == 0) return null;
            if (names.Count == 1)
                return "Отметка снята: «" + names[0] + "» в модели больше нет.";
            return "Отметки сняты: в модели больше нет " + Glue.Names(names, 3, null) + ".";
        }

        public static string Back(IList<string> names)
        {
            if (names == null || names.Count == 0) return null;
            return "Снова в модели и снова отмечено: " + Glue.Names(names, 3, null) + ".";
        }
    }

    public class SchemeItemViewModel : INotifyPropertyChanged
    {
        private readonly Action _checkedChanged;
        private SchemeTarget _target;

        private bool _isChecked;

        public SchemeItemViewModel(SchemeTarget target, Action checkedChanged)
        {
            _target = target;
            _checkedChanged = checkedChanged;
        }

        public SchemeTarget Target { get { return _target; } }

        /// <summary>Обновить читавшие модель цифры, не трогая то, что отметил пользователь.</summary>
        public void Update(SchemeTarget target)
        {
            if (target == null) return;

            _target = target;
            // Name, Detail, HasDetail and CountText all read Target, so each needs its own notice
            // or bindings keep showing the old values.
            OnChanged("Target");
            OnChanged("Name");
            OnChanged("Detail");
            OnChanged("HasDetail");
            OnChanged("CountText");
        }

        public string Name { get { return Target.Name; } }
        /// <summary>
        /// A null detail becomes empty, so Matches can call IndexOf on it without a null check.
        /// </summary>
        public string Detail { get { return Target.Detail ?? string.Empty; } }
        public bool HasDetail { get { return !string.IsNullOrEmpty(Target.Detail); } }
        public string CountText { get { return Target.Count.ToString(); } }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Setting the current value returns early, so it neither notifies nor calls the
                // owner's callback.
                if (_isChecked == value) return;
                _isChecked = value;
                OnChanged();
                _checkedChanged?.Invoke();
            }
        }

        /// <summary>Поменять отметку, не вызывая обработчик изменения отметки.</summary>
        public void SetQuietly(bool value)
        {
            // Same early return as IsChecked, but without the callback; CheckShown uses this and
            // recounts once at the end.
            if (_isChecked == value) return;
            _isChecked = value;
            OnChanged("IsChecked");
        }

        public bool Matches(string search)
        {
            if (string.IsNullOrWhiteSpace(search)) return true;

            // A search of " ven " is trimmed to "ven" and matches a name or detail containing
            // "Ven" in any case.
            string s = search.Trim();
            return Name.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0
                || Detail.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged([CallerMemberName] string name = null)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
