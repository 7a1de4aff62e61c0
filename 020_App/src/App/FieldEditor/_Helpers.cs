/*
 * Bindable rows for the field editor. SheetItem is a checkable sheet or title block entry.
 * SheetField tracks one parameter's pending edit against the value read from a SharedParameterRow,
 * including the case where the source is marked mixed. Each edit, revert or refresh raises
 * EditChanged so a listener can recompute its state, and ToValue turns the pending edit into a
 * ParameterValue.
 */
using System;
using System.ComponentModel;
using AlraDex.ViewTools.Models;
using TextData;

namespace App.FieldEditor
{
    public sealed class SheetItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        private int _count;

        public string Key { get; }

        public string Name { get; }

        public bool IsTitleBlock { get; }

        public string KindText
        {
            get
            {
                if (!IsTitleBlock)
                {
                    return StringTable.Text065();
                }
                return StringTable.Text066();
            }
        }

        public int Count
        {
            get
            {
                return _count;
            }
            set
            {
                // Notifies only on a real change, so assigning the same count raises nothing.
                if (_count != value)
                {
                    _count = value;
                    OnPropertyChanged(StringTable.Text067());
                }
            }
        }

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                // PropertyChanged is raised before Toggled, and neither fires when the value is
                // unchanged.
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged(StringTable.Text060());
                    this.Toggled?.Invoke(this);
                }
            }
        }

        public event Action<SheetItem> Toggled;

        public event PropertyChangedEventHandler PropertyChanged;

        public SheetItem(string key, string name, bool isTitleBlock, int count, bool isChecked)
        {
            Key = key;
            Name = name ?? string.Empty;
            IsTitleBlock = isTitleBlock;
            _count = count;
            // Fields are set directly, so construction raises neither PropertyChanged nor Toggled.
            _isChecked = isChecked;
        }

        public override string ToString()
        {
            return Name;
        }

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public sealed class SheetField : INotifyPropertyChanged
    {
        /// <summary>
        /// Null means no yes/no value is chosen, which is the starting state when the source is
        /// mixed.
        /// </summary>
        private bool? _flag;

        private string _error;

        private string _edit = string.Empty;

        public string Key { get; }

        public string Name { get; }

        public FieldKind Kind { get; }

        public string Spec { get; }

        public bool IsFlag => Kind == FieldKind.YesNo;

        public bool IsBox => !IsFlag;

        public string KindText
        {
            get
            {
                switch (Kind)
                {
                    case FieldKind.Integer:
                        return StringTable.Text068();
                    case FieldKind.Number:
                        return StringTable.Text069();
                    case FieldKind.YesNo:
                        return StringTable.Text070();
                    default:
                        return StringTable.Text071();
                }
            }
        }

        public bool Mixed { get; private set; }

        public string Original { get; private set; } = string.Empty;

        public bool? OriginalFlag { get; private set; }

        public int ReadOnlyIn { get; private set; }

        public string ReadOnlyNote
        {
            get
            {
                if (ReadOnlyIn <= 0)
                {
                    return string.Empty;
                }
                // With ReadOnlyIn of 3, this returns the table text followed by "3".
                return StringTable.Text072() + ReadOnlyIn;
            }
        }

        public bool HasReadOnlyNote => ReadOnlyIn > 0;

        public string Edit
        {
            get
            {
                return _edit;
            }
            set
            {
                // Null is stored as empty text; Error is cleared only when the text really
                // changes.
                var text = value ?? string.Empty;
                if (!(_edit == text))
                {
                    _edit = text;
                    Error = null;
                    OnPropertyChanged(StringTable.Text073());
                    NotifyEditState();
                }
            }
        }

        public bool? Flag
        {
            get
            {
                return _flag;
            }
            set
            {
                if (!(_flag == value))
                {
                    _flag = value;
                    Error = null;
                    OnPropertyChanged(StringTable.Text074());
                    NotifyEditState();
                }
            }
        }

        public bool IsChanged
        {
            get
            {
                // For yes/no fields a null flag counts as unchanged, so an untouched mixed field
                // never reports a change.
                if (IsFlag)
                {
                    if (_flag.HasValue)
                    {
                        var value = _flag;
                        var original = OriginalFlag;
                        return !(value == original);
                    }
                    return false;
                }
                // A mixed text field has an empty Original, so any non-empty text is a change.
                // Otherwise the text is compared with Original, so "A1" against "A1" is unchanged.
                if (Mixed)
                {
                    return _edit.Length > 0;
                }
                return _edit != Original;
            }
        }

        public bool ShowMixedHint
        {
            get
            {
                if (Mixed && IsBox)
                {
                    // Shown only for a mixed text field whose edit is still empty.
                    return _edit.Length == 0;
                }
                return false;
            }
        }

        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                if (!(_error == value))
                {
                    _error = value;
                    OnPropertyChanged(StringTable.Text075());
                    // Raises two notifications, because HasError is derived from the same field.
                    OnPropertyChanged(StringTable.Text076());
                }
            }
        }

        public bool HasError => !string.IsNullOrEmpty(_error);

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action<SheetField> EditChanged;

        public SheetField(SharedParameterRow source)
        {
            Key = source.Key;
            Name = source.Name ?? string.Empty;
            Kind = source.Kind;
            Spec = source.Spec ?? string.Empty;
            ReadSource(source);
            _edit = Original;
            // Edit and flag start equal to the originals, so IsChanged starts false for every
            // kind.
            _flag = OriginalFlag;
        }

        public void Revert()
        {
            // The backing fields are written directly, bypassing the setters, so the notifications
            // and EditChanged are raised by hand below.
            _edit = Original;
            _flag = OriginalFlag;
            Error = null;
            OnPropertyChanged(StringTable.Text073());
            OnPropertyChanged(StringTable.Text074());
            NotifyEditState();
        }

        public void Refresh(SharedParameterRow source)
        {
            // Captured before ReadSource, because IsChanged compares against Original, which
            // ReadSource replaces.
            var wasChanged = IsChanged;
            ReadSource(source);
            // An unedited field follows the new source value. A field with a pending edit keeps
            // the user's text and flag.
            if (!wasChanged)
            {
                _edit = Original;
                _flag = OriginalFlag;
            }
            // Every property that ReadSource can affect is re-announced, since its values were
            // assigned without notifications.
            OnPropertyChanged(StringTable.Text077());
            OnPropertyChanged(StringTable.Text078());
            OnPropertyChanged(StringTable.Text079());
            OnPropertyChanged(StringTable.Text080());
            OnPropertyChanged(StringTable.Text081());
            OnPropertyChanged(StringTable.Text082());
            OnPropertyChanged(StringTable.Text073());
            OnPropertyChanged(StringTable.Text074());
            NotifyEditState();
        }

        public ParameterValue ToValue()
        {
            // The parse result flag is ignored, and Integer takes whatever the out value holds.
            ParameterReports.TryParseDigits(_edit, out var result);
            return new ParameterValue
            {
                Key = Key,
                Name = Name,
                Kind = Kind,
                Spec = Spec,
                Text = _edit,
                Flag = (_flag == true),
                Integer = result
            };
        }

        private void ReadSource(SharedParameterRow source)
        {
            Mixed = source.Mixed;
            // When the source is mixed, both originals are blanked: text becomes empty and the
            // flag becomes null.
            Original = (source.Mixed ? string.Empty : (source.Display ?? string.Empty));
            // The flag is true only when Raw equals this table string exactly; any other non-mixed
            // value is false.
            OriginalFlag = (source.Mixed ? ((bool?)null) : new bool?(source.Raw == StringTable.Text014()));
            ReadOnlyIn = source.ReadOnlyIn;
        }

        private void NotifyEditState()
        {
            // Recomputed state is announced first, then EditChanged fires so listeners read
            // up-to-date values.
            OnPropertyChanged(StringTable.Text083());
            OnPropertyChanged(StringTable.Text084());
            this.EditChanged?.Invoke(this);
        }

        public override string ToString()
        {
            return Name;
        }

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
