/*
 * Holds the small view-model types for the rebar window. RelayCommand only passes its delegates to
 * the RevitCommand base. Option pairs a value with the text shown for it in a list. HostRow wraps
 * a selected host element and its HostItem, and takes Display, Detail and CanBuild from that item.
 * Update swaps in new data, raises change events, and moves the checkbox to follow any change in
 * suitability, which in turn fires Toggled.
 */
using System;
using System.ComponentModel;
using Autodesk.Revit.DB;
using AlraDex.Core.Views;
using AlraDex.Reinforcement.Models;

namespace AlraDex.Reinforcement.ViewModels
{
    public class RelayCommand : RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute) { }
    }

    /// <summary>Значение и его подпись в списке.</summary>
    public class Option<T>
    {
        public Option(T value, string display) { Value = value; Display = display; }
        public T Value { get; set; }
        public string Display { get; set; }
        /// <summary>
        /// List controls that render the object itself show this text.
        /// </summary>
        public override string ToString() { return Display; }
    }

    /// <summary>Строка выбранного хозяина с чекбоксом «армировать».</summary>
    public class HostRow : INotifyPropertyChanged
    {
        public override string ToString() { return Display ?? string.Empty; }
        public ElementId Id { get; set; }
        public Element Element { get; set; }
        public HostItem Item { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Обновление строки новыми данными элемента.</summary>
        public void Update(Element element, HostItem item)
        {
            // Suitability is read before the item is swapped, so it can be compared with the new
            // value below.
            bool was = CanBuild;
            Element = element;
            Item = item;
            RaisePropertyChanged("Display");
            RaisePropertyChanged("Detail");
            RaisePropertyChanged("CanBuild");
            // при смене пригодности отметка следует за ней
            if (was != CanBuild)
            {
                IsChecked = CanBuild;
            }
        }

        /// <summary>
        /// Rows start checked.
        /// </summary>
        private bool _isChecked = true;

        /// <summary>Срабатывает при смене отметки.</summary>
        public event Action Toggled;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Setting the same value returns early, so neither PropertyChanged nor Toggled
                // fires without a real change.
                if (_isChecked == value) { return; }
                _isChecked = value;
                RaisePropertyChanged("IsChecked");
                // Toggled fires after PropertyChanged and only on an actual change, including
                // changes made from Update.
                if (Toggled != null)
                {
                    Toggled();
                }
            }
        }

        public string Display
        {
            get { return Item == null ? string.Empty : Item.Display; }
        }
        public string Detail
        {
            get { return Item == null ? string.Empty : Item.Detail; }
        }
        /// <summary>Элемент пригоден для армирования.</summary>
        public bool CanBuild
        {
            // A row with no item is never buildable.
            get { return Item != null && Item.CanBuild; }
        }

        private void RaisePropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }
    }
}
