/*
 * Wraps one category bucket for a checkable list. Name, Count and CountText read straight through
 * to the bucket, and only the checked flag is stored here; it raises PropertyChanged only when its
 * value actually changes.
 */
using System.ComponentModel;
using AlraDex.Worksets.Services;

namespace AlraDex.Worksets.ViewModels
{
    /// <summary>Одна отметка набора категорий: выбранные в списке переносятся по всей модели.</summary>
    public class CategoryItemViewModel : INotifyPropertyChanged
    {
        private bool _isChecked;

        /// <summary>
        /// Falls back to an empty string when the bucket name is null.
        /// </summary>
        public override string ToString() { return Name ?? string.Empty; }

        public CategoryItemViewModel(CategoryBucket bucket)
        {
            Bucket = bucket;
        }

        public CategoryBucket Bucket { get; }
        
        public string Name { get { return Bucket.Name; } }
        
        public int Count { get { return Bucket.Count; } }

        public string CountText { get { return "элементов: " + Bucket.Count; } }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Equal assignments are skipped, so bindings that set the same value again get no
                // change notice.
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnChanged("IsChecked");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        private void OnChanged(string name)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }
}
