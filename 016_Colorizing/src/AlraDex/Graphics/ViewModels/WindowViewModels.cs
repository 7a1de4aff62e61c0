/*
 * Provides small view-model pieces for the Graphics windows. RelayCommand forwards execute and
 * canExecute to RevitCommand unchanged. Option<T> pairs a value with its label, and its ToString
 * returns that label so plain list controls show it. LegendRow wraps a ColorGroup as one legend
 * line: it builds its colour swatch once and counts how many of the group's elements have been
 * deleted in the model. Changing that count raises notifications for every property derived from
 * it.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Graphics.Services;

namespace AlraDex.Graphics.ViewModels
{
    /// <summary>
    /// Команда окон модуля «Графика».
    /// </summary>
    public class RelayCommand : RevitCommand
    {
        /// <summary>
        /// canExecute may be null; RevitCommand receives it as is.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }

    /// <summary>
    /// Пункт списка, у которого отдельно значение и его подпись.
    /// </summary>
    public class Option<T>
    {
        public T Value { get; set; }

        public string Display { get; set; }

        public Option(T value, string display)
        {
            Value = value;
            Display = display;
        }

        /// <summary>
        /// Without an item template, WPF list controls show the result of ToString, so the label
        /// appears instead of the type name.
        /// </summary>
        public override string ToString()
        {
            return Display;
        }
    }

    /// <summary>
    /// Строка легенды: квадрат в цвете группы, название, подробности и признак, можно ли выделить её
    /// элементы в модели.
    /// </summary>
    public class LegendRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts at 0; changed only through Gone, which raises the change notifications.
        /// </summary>
        private int _gone;

        public override string ToString()
        {
            return Display ?? string.Empty;
        }

        public LegendRow(ColorGroup group)
        {
            Group = group;
            Swatch = SwatchOf(group);
        }

        /// <summary>Цвет этой группы, замороженная кисть.</summary>
        public static Brush SwatchOf(ColorGroup group)
        {
            // The colour is built from the group's R, G and B bytes with full opacity.
            SolidColorBrush wake = new SolidColorBrush(Color.FromRgb(group.R, group.G, group.B));
            // A frozen brush is immutable, so one instance can be shared by every binding and used
            // from any thread.
            wake.Freeze();
            return wake;
        }

        public ColorGroup Group { get; }

        public Brush Swatch { get; }

        public string Display { get { return Group.Display; } }

        public string Detail
        {
            // With _gone at 3, the text becomes Group.Detail followed by ", удалено в модели: 3".
            // At 0, Group.Detail is returned unchanged.
            get { return _gone > 0 ? Group.Detail + ", удалено в модели: " + _gone : Group.Detail; }
        }

        /// <summary>
        /// Сколько элементов группы удалено в модели.
        /// </summary>
        public int Gone
        {
            get { return _gone; }
            set
            {
                // Setting the same value again raises nothing, so bindings are not refreshed
                // needlessly.
                if (_gone == value)
                    return;
                _gone = value;
                Notify("Gone");
                Notify("Detail");
                Notify("CanSelect");
            }
        }

        /// <summary>
        /// Selection stays possible while at least one id is not counted as deleted; for example, 5
        /// ids with Gone at 5 gives false.
        /// </summary>
        public bool CanSelect { get { return Group.Ids.Count > _gone; } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify(string name)
        {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot produce a null call.
            PropertyChangedEventHandler wake = PropertyChanged;
            if (wake != null)
                wake(this, new PropertyChangedEventArgs(name));
        }
    }
}
