/*
 * Wraps one RvtLinkInfo snapshot as a bindable list row. Display properties read straight from
 * Info, Update swaps in a new snapshot only when it differs, and IsChecked is the only state kept
 * here.
 */
using System.ComponentModel;
using AlraDex.LinkManager.Models;

namespace AlraDex.LinkManager.ViewModels
{
    public class RvtLinkItemViewModel : INotifyPropertyChanged
    {
        private bool _isChecked;

        /// <summary>
        /// A null name shows as empty text.
        /// </summary>
        public override string ToString() => Name ?? string.Empty;

        public RvtLinkInfo Info { get; private set; }

        public RvtLinkItemViewModel(RvtLinkInfo info)
        {
            Info = info;
        }

        /// <summary>
        /// Обновляет данные и говорит, менялась ли связь в модели.
        /// </summary>
        public bool Update(RvtLinkInfo info)
        {
            // A null snapshot, or one equal per SameAs, keeps the old Info and returns false. An
            // empty property name tells WPF bindings that every property changed, so all columns
            // refresh from the new Info.
            if (info == null || Info.SameAs(info))
                return false;
            Info = info;
            OnChanged(string.Empty);
            return true;
        }

        public string Name => Info.Name;
        public string TypeText => "RVT";
        public string StatusLabel => Info.ShownLabel;
        public string TypeWorksetName => Info.TypeWorksetName;
        public string InstanceWorksetName => Info.InstanceWorksetName;
        public string Path => Info.Path;
        public int PlacementCount => Info.PlacementCount;
        public bool CanUnload => Info.CanUnload;
        public bool CanReload => Info.CanReload;
        public bool CanRepath => Info.CanRepath;
        public bool CanOpenFolder => Info.CanOpenFolder;
        public bool CanLocate => Info.CanLocate;

        /// <summary>Категория статуса связи.</summary>
        public string StatusCategory => Models.LinkFiles.Category(Info.File, RevitCategory(Info.Status));

        /// <summary>
        /// Unloaded and LocallyUnloaded both map to unloaded. Any status other than Loaded,
        /// Unloaded, LocallyUnloaded or NotFound becomes other.
        /// </summary>
        private static string RevitCategory(Autodesk.Revit.DB.LinkedFileStatus status)
        {
            switch (status)
            {
                case Autodesk.Revit.DB.LinkedFileStatus.Loaded:
                    return "loaded";
                case Autodesk.Revit.DB.LinkedFileStatus.Unloaded:
                case Autodesk.Revit.DB.LinkedFileStatus.LocallyUnloaded:
                    return "unloaded";
                case Autodesk.Revit.DB.LinkedFileStatus.NotFound:
                    return "notfound";
                default:
                    return "other";
            }
        }

        /// <summary>
        /// Joins the fields with single spaces for text search. A null field adds nothing, but its
        /// spaces remain.
        /// </summary>
        public string SearchBlob =>
            Info.Name + " " + Info.ShownLabel + " " + Info.TypeWorksetName + " " +
            Info.InstanceWorksetName + " " + Info.TypeIdText;

        public bool IsChecked
        {
            get => _isChecked;
            set => Set(ref _isChecked, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Equal values raise no event and return false. CallerMemberName fills name with the
        /// calling property, for example IsChecked.
        /// </summary>
        private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnChanged(name);
            return true;
        }
    }
}
