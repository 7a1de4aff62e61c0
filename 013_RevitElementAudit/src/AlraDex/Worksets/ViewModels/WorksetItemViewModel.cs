/*
 * Holds one workset row for the list. State loaded from a WorksetInfo sits behind private setters,
 * which also raise notices for the display properties derived from it. An editable name is kept
 * apart from the model name. Update refreshes the row from newer info while keeping a pending
 * rename and, when asked, a pending visibility edit. The element count is taken only when the info
 * says it was counted.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;
using AlraDex.Worksets.Services;

namespace AlraDex.Worksets.ViewModels
{
    /// <summary>Одна строка рабочего набора. Имя можно редактировать прямо в списке.</summary>
    public class WorksetItemViewModel : IWorksetRow, INotifyPropertyChanged
    {
        private string _name;
        private bool _isOpen;
        private bool _isActive;
        private int _elementCount;
        private string _owner;
        private string _editName;
        private bool _visibleInNewViews;
        private bool _isChecked;

        public WorksetId Id { get; }
        
        public string Name
        {
            get { return _name; }
            private set
            {
                // Each setter returns early on an equal value, so Update can assign every field
                // without raising notices for unchanged ones.
                if (_name == value) return;
                _name = value;
                OnChanged("Name");
                // SearchBlob and IsRenamed derive from Name, so they are raised with it.
                OnChanged("SearchBlob");
                OnChanged("IsRenamed");
            }
        }
        
        public bool IsOpen
        {
            get { return _isOpen; }
            private set
            {
                if (_isOpen == value) return;
                _isOpen = value;
                OnChanged("IsOpen");
                // Opening or closing a workset changes StateText and CountText as well.
                OnState();
                OnChanged("CountText");
            }
        }
        
        public bool IsActive
        {
            get { return _isActive; }
            private set
            {
                if (_isActive == value) return;
                _isActive = value;
                OnChanged("IsActive");
                OnState();
            }
        }
        
        public int ElementCount
        {
            get { return _elementCount; }
            private set
            {
                if (_elementCount == value) return;
                _elementCount = value;
                OnChanged("ElementCount");
                OnChanged("CountText");
            }
        }
        
        public string Owner
        {
            get { return _owner; }
            private set
            {
                if (_owner == value) return;
                _owner = value;
                OnChanged("Owner");
                OnChanged("HasOwner");
                OnChanged("OwnerText");
            }
        }

        /// <summary>
        /// Fields are written directly, so no notices fire during construction. EditName starts
        /// equal to Name, so IsRenamed starts false unless the name is empty or blank.
        /// </summary>
        public WorksetItemViewModel(WorksetInfo info)
        {
            Id = info.Id;
            _name = info.Name;
            _editName = info.Name;
            _isOpen = info.IsOpen;
            _isActive = info.IsActive;
            _visibleInNewViews = info.VisibleInNewViews;
            _elementCount = info.ElementCount;
            _owner = info.Owner;
            IsEditable = info.IsEditable;
            HeldByOther = info.HeldByOther;
        }

        /// <summary>Набор можно править: он взят текущим пользователем.</summary>
        public bool IsEditable { get; private set; }

        /// <summary>Набор занят другим пользователем.</summary>
        public bool HeldByOther { get; private set; }

        /// <summary>Подтягивает состояние набора, не трогая имени, которое вводится в списке.</summary>
        public void Update(WorksetInfo info, bool keepVisibility)
        {
            if (info == null) return;
            // Введенное, но не примененное имя не затирается.
            bool wasRenamed = IsRenamed;
            Name = info.Name;
            if (!wasRenamed) EditName = info.Name;
            IsOpen = info.IsOpen;
            IsActive = info.IsActive;
            Owner = info.Owner;
            // IsEditable and HeldByOther use plain auto setters, so they change without notices.
            IsEditable = info.IsEditable;
            HeldByOther = info.HeldByOther;
            // When Counted is false, the previous count stays in place.
            if (info.Counted) ElementCount = info.ElementCount;
            // keepVisibility preserves a checkbox change that has not yet been applied to the
            // model.
            if (!keepVisibility) VisibleInNewViews = info.VisibleInNewViews;
        }
        
        /// <summary>Задает посчитанное число элементов.</summary>
        public void SetCount(int count)
        {
            ElementCount = count;
        }

        private void OnState()
        {
            OnChanged("StateText");
            OnChanged("HasState");
        }

        public string EditName
        {
            get { return _editName; }
            set
            {
                if (_editName == value) return;
                _editName = value;
                OnChanged("EditName");
                OnChanged("IsRenamed");
            }
        }
        
        /// <summary>
        /// Empty or blank input is never a rename, and surrounding spaces are ignored, so "  A "
        /// against Name "A" is not a rename.
        /// </summary>
        public bool IsRenamed { get { return !string.IsNullOrWhiteSpace(_editName) && _editName.Trim() != Name; } }
        
        /// <summary>Видимость набора на видах, где нет своей настройки.</summary>
        public bool VisibleInNewViews
        {
            get { return _visibleInNewViews; }
            set
            {
                if (_visibleInNewViews == value) return;
                _visibleInNewViews = value;
                OnChanged("VisibleInNewViews");
            }
        }

        /// <summary>Отметка набора для пакетной операции.</summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnChanged("IsChecked");
                }
            }
        }

        public string CountText
        {
            // A negative count shows the failed-count text. A closed workset shows no number at
            // all, whatever ElementCount holds.
            get { return IsOpen ? (ElementCount >= 0 ? "элементов: " + ElementCount : "элементов: не удалось посчитать") : "набор закрыт, элементы не загружены"; }
        }

        /// <summary>
        /// Active takes priority over closed; an open workset that is not active has no state text,
        /// so HasState is false.
        /// </summary>
        public string StateText { get { return IsActive ? "активный" : !IsOpen ? "закрыт" : null; } }
        
        public bool HasState { get { return StateText != null; } }
        
        public bool HasOwner { get { return !string.IsNullOrEmpty(Owner); } }
        
        public string OwnerText { get { return "занят: " + Owner; } }

        public string SearchBlob { get { return Name ?? string.Empty; } }
        
        public override string ToString() { return Name; }

        public event PropertyChangedEventHandler PropertyChanged;
        
        private void OnChanged(string name)
        {
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }
}
