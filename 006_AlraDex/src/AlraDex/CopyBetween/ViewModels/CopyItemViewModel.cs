using System.ComponentModel;
using Autodesk.Revit.DB;

namespace AlraDex.CopyBetween.ViewModels
{
    /// <summary>One row of the source's items: its name, a short description and its checks.</summary>
    public class CopyItemViewModel : INotifyPropertyChanged
    {
        private string _name;
        private string _description;
        private bool _isChecked;
        private bool _existsInTarget;

        public CopyItemViewModel(ElementId id, string name, string description)
        {
            Id = id;
            _name = name;
            _description = description;
        }

        public ElementId Id { get; }
        public string Name { get { return _name; } }
        public string Description { get { return _description; } }

        /// <summary>Whether the item is to be copied; rows start unchecked.</summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set { if (_isChecked != value) { _isChecked = value; OnChanged("IsChecked"); } }
        }

        /// <summary>A checked target already holds an item of this name.</summary>
        public bool ExistsInTarget
        {
            get { return _existsInTarget; }
            set { if (_existsInTarget != value) { _existsInTarget = value; OnChanged("ExistsInTarget"); } }
        }

        /// <summary>Name and description together, for the search box.</summary>
        public string SearchBlob { get { return (_name ?? string.Empty) + " " + (_description ?? string.Empty); } }

        /// <summary>Takes the name and description read again from the model; true when either changed.</summary>
        public bool Update(string name, string description)
        {
            if (_name == name && _description == description) return false;
            if (_name != name) { _name = name; OnChanged("Name"); }
            if (_description != description) { _description = description; OnChanged("Description"); }
            OnChanged("SearchBlob");
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
