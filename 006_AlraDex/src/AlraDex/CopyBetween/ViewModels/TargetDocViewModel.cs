using System.ComponentModel;
using Autodesk.Revit.DB;

namespace AlraDex.CopyBetween.ViewModels
{
    /// <summary>An open model, listed as a source or as a target that can be checked.</summary>
    public class TargetDocViewModel : INotifyPropertyChanged
    {
        private bool _isChecked;

        public TargetDocViewModel(Document doc, string title, string path, bool readOnly)
        {
            Doc = doc;
            Title = title;
            Path = path;
            IsReadOnly = readOnly;
        }

        public Document Doc { get; }
        public string Title { get; }
        public string Path { get; }
        public bool IsReadOnly { get; }

        /// <summary>A read-only model takes no copies, so it cannot be checked as a target.</summary>
        public bool CanCheck { get { return !IsReadOnly; } }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                value = value && CanCheck;
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsChecked"));
            }
        }

        public bool Is(Document doc)
        {
            return doc != null && ReferenceEquals(Doc, doc);
        }

        /// <summary>The model is still open: a closed document's object is no longer valid.</summary>
        public bool IsOpen()
        {
            try { return Doc != null && Doc.IsValidObject; }
            catch { return false; }
        }

        public override string ToString() { return Title; }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
