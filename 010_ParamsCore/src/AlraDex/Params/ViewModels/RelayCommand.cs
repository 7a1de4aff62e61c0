/*
 * RelayCommand hands its delegates unchanged to the RevitCommand base. Option<T> pairs a value
 * with display text and returns that text from ToString, so lists that fall back to ToString show
 * it.
 */
using System;
using System.Collections.Generic;
using AlraDex.Core.Views;

namespace AlraDex.Params.ViewModels
{
    public class RelayCommand : RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute) { }
    }

    /// <summary>Choice list item: value and text. List shows text, and data — value.</summary>
    public class Option<T>
    {
        public T Value { get; set; }
        public string Display { get; set; }

        public Option(T value, string display)
        {
            Value = value;
            Display = display;
        }

        public override string ToString() { return Display; }
    }
}
