/*
 * Binds one FinishRule to an editable row of the rule grid. Each setter writes straight into the
 * shared rule object and raises PropertyChanged for the edited property. The type lists are the
 * caller-supplied choices for the row's drop-downs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using AlraDex.RoomFinish.Models;

namespace AlraDex.RoomFinish.ViewModels
{
    /// <summary>
    /// Строка таблицы правил отделки. Ключ строки по умолчанию не редактируется
    /// и показывается как "по умолчанию".
    /// </summary>
    public class RuleRow : INotifyPropertyChanged
    {
        public RuleRow(FinishRule rule, IList<string> walls, IList<string> floors, IList<string> ceilings)
        {
            Rule = rule;
            WallTypes = walls;
            FloorTypes = floors;
            CeilingTypes = ceilings;
        }

        public FinishRule Rule { get; }

        public IList<string> WallTypes { get; }

        public IList<string> FloorTypes { get; }

        public IList<string> CeilingTypes { get; }

        public bool IsDefault => Rule.IsDefault;

        public bool KeyEditable => !Rule.IsDefault;

        public string Key
        {
            get => Rule.IsDefault ? "по умолчанию" : Rule.Key;
            set
            {
                // The default rule's key cannot be changed: writes are dropped and the getter
                // always shows the fixed label.
                if (Rule.IsDefault) return;
                // Null is stored as an empty string, the same as in the type setters below.
                Rule.Key = value ?? string.Empty;
                Changed();
            }
        }

        public string WallType
        {
            get => Rule.WallType;
            set { Rule.WallType = value ?? string.Empty; Changed(); }
        }

        public string FloorType
        {
            get => Rule.FloorType;
            set { Rule.FloorType = value ?? string.Empty; Changed(); }
        }

        public string CeilingType
        {
            get => Rule.CeilingType;
            set { Rule.CeilingType = value ?? string.Empty; Changed(); }
        }

        public string BaseType
        {
            get => Rule.BaseType;
            set { Rule.BaseType = value ?? string.Empty; Changed(); }
        }

        public string BaseHeight
        {
            // Shown with no decimals in the current culture, so 100.6 displays as "101".
            get => Rule.BaseHeightMm.ToString("0", CultureInfo.CurrentCulture);
            set
            {
                // Text that does not parse, is empty, or gives zero or a negative value such as
                // "0" or "-5" leaves BaseHeightMm unchanged.
                if (double.TryParse((value ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var v)
                    && v > 0) Rule.BaseHeightMm = v;
                // The change is raised even on rejected input, so the bound cell reads the getter
                // again and shows the stored value.
                Changed();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the name of the calling property, such as WallType.
        /// </summary>
        private void Changed([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
