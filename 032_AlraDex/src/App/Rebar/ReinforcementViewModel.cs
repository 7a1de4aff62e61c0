/*
 * Provides row models for the reinforcement dialog's lists. ChoiceItem pairs a value with the text
 * a ComboBox shows through ToString. SelectionItem wraps an element and its PlacementCheck, and
 * reads its display text, detail and buildability from that check. Its check state raises
 * PropertyChanged and then Toggled when it changes.
 */
using System;
using System.ComponentModel;
using Autodesk.Revit.DB;
using Resources;

namespace App.Rebar
{
    /// <summary>Named value for ComboBox item</summary>
    public class ChoiceItem<T>
    {
        public T Value { get; set; }
        public string Display { get; set; }

        public ChoiceItem(T value, string display)
        {
            Value = value;
            Display = display;
        }

        public override string ToString() { return Display; }
    }

    /// <summary>Model of one row of the element list</summary>
    public class SelectionItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Rows start checked until SetSource or the user changes them.
        /// </summary>
        private bool _isChecked = true;

        public Autodesk.Revit.DB.ElementId Id { get; set; }
        public Element Element { get; set; }
        public PlacementCheck Item { get; set; }

        public override string ToString() { return Display ?? string.Empty; }

        public event Action Toggled;

        /// <summary>Refresh this row to show a new classification, keeping its check state only where still valid.</summary>
        public void SetSource(Element e, PlacementCheck c)
        {
            // Buildability is read before the swap so that a change between the old and new
            // PlacementCheck can be detected below.
            bool wasBuildable = CanBuild;

            Element = e;
            Item = c;

            // Display, Detail and CanBuild are get-only views of Item, so bindings only learn of
            // the new check through these three notifications.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(StringTable.Text18()));
                PropertyChanged(this, new PropertyChangedEventArgs(StringTable.Text19()));
                PropertyChanged(this, new PropertyChangedEventArgs(StringTable.Text20()));
            }

            // A change in buildability resets the check state to match.
            if (wasBuildable != CanBuild)
                IsChecked = CanBuild;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties

        public bool IsChecked { get => _isChecked; set
            {
                // The equality guard means Toggled fires only on a real change, so assigning the
                // current value from SetSource raises nothing.
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.Text21()));

                Toggled?.Invoke();
            }
        }

        public string Display { get => Item == null ? string.Empty : Item.Display; }

        public string Detail { get => Item == null ? string.Empty : Item.Detail; }

        /// <summary>
        /// A row with no PlacementCheck counts as not buildable.
        /// </summary>
        public bool CanBuild { get => Item?.CanBuild ?? false; }

        #endregion
    }
}
