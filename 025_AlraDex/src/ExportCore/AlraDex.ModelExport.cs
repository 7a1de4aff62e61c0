using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ExportCore
{
    /// <summary>
    /// Copies public readable and writable properties by reflection. Values are assigned as they
    /// are, so reference-type properties end up shared between source and copy.
    /// </summary>
    internal static class PropertyCopier
    {
        public static T CreateCopy<T>(T from) where T : new()
        {
            var clone = new T();
            CopyProperties(from, clone);
            return clone;
        }

        public static void CopyProperties<T>(T from, T to)
        {
            // Reads properties of the static type T, so properties that exist only on a more
            // derived runtime type are not copied.
            var props = typeof(T).GetProperties();
            var filteredProps = props.Where(p => p.CanRead && p.CanWrite);

            foreach (var prop in filteredProps)
            {
                prop.SetValue(to, prop.GetValue(from));
            }
        }
    }

    /// <summary>Schedule row DataContext.</summary>
    public class PathItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Row state for one path in the schedule list. Every settable property raises
        /// PropertyChanged so bound cells refresh.
        /// </summary>
        private string _statusTip;

        public PathItem(string path)
        {
            Path = path;
        }

        public override string ToString()
        {
            return Path ?? string.Empty;
        }

        /// <summary>Primary key: file or folder.</summary>
        public string Path
        {
            // Get-only and set once in the constructor. ToString turns a null path into an empty
            // string.
            get; 
        }

        /// <summary>
        /// New rows start included in the next run.
        /// </summary>
        private bool _isChecked = true;
        /// <summary>Included in the next run.</summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set { SetField(ref _isChecked, value); }
        }

        private string _status = "Ожидает";
        /// <summary>Running, success, error.</summary>
        public string Status
        {
            get { return _status; }
            set { SetField(ref _status, value); }
        }

        /// <summary>Fuller status text exposed through rich status cell tooltips.</summary>
        public string StatusTip
        {
            get { return _statusTip; }
            set { SetField(ref _statusTip, value); }
        }

        private string _statusCategory = "Ожидает";
        /// <summary>Machine-readable state used by status colors and sorting.</summary>
        public string StatusCategory
        {
            get { return _statusCategory; }
            set { SetField(ref _statusCategory, value); }
        }

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>Sets a backing field and raises PropertyChanged when the value actually changes.</summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            //  если значение уже равно, то и обновлять нечего
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            //  иначе сохраняем и рейзим событие
            field = value;
            // The event is raised after the field is stored, so handlers read the new value. The
            // name comes from CallerMemberName, which is the calling property.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }
}
