/*
 * Wraps an ApartmentViewTarget as a bindable table row. Snapshot copies the view's validity, name
 * and id into fields at construction and on every Update or Refresh, so bindings for those values
 * read plain fields instead of calling the Revit API. Other columns read straight from Target.
 * Refresh announces every property as changed, and toggling IsChecked raises both PropertyChanged
 * and CheckedChanged.
 */
using AlraDex.Apartments.Models;
using Autodesk.Revit.DB;
using AlraDex.Apartments.Services;
using System;
using System.Linq;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace AlraDex.Apartments.ViewModels
{
    // Строка таблицы видов. Снимок имени и id вида — не Revit API в привязке.
    public class ApartmentViewRow : INotifyPropertyChanged
    {
        bool _hasView;
        ElementId _viewId;
        bool _isChecked;
        string _viewName = string.Empty;

        public ApartmentViewRow(ApartmentViewTarget target)
        {
            Target = target;
            Snapshot();
        }

        public ApartmentViewTarget Target { get; private set; }

        internal void Update(ApartmentViewTarget target)
        {
            // A null target keeps the previous one, but the row still re-snapshots, so a view
            // deleted or recreated in the model shows up.
            if (target != null)
                Target = target;
            Refresh();
        }

        void Snapshot()
        {
            // Any exception while reading the view leaves the row looking as if it has no view,
            // instead of failing the binding.
            try
            {
                var view = Target == null ? null : Target.View;
                _hasView = view != null && view.IsValidObject;
                _viewName = _hasView ? view.Name ?? string.Empty : string.Empty;
                _viewId = _hasView ? view.Id : null;
            }
            catch
            {
                _hasView = false;
                _viewName = string.Empty;
                _viewId = null;
            }
        }

        internal ElementId ViewId { get { return _viewId; } }
        internal string ViewNameShown { get { return _viewName; } }

        public string Key { get { return Target.Key; } }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Setting the same value returns early, so neither event fires.
                if (_isChecked == value)
                    return;
                _isChecked = value;
                Notify();
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler CheckedChanged;

        public string Value { get { return Target.Value; } }
        public string LevelName { get { return Target.LevelName; } }
        public string ViewName
        {
            // A blank target name is shown as a placeholder instead of an empty cell.
            get { return string.IsNullOrWhiteSpace(Target.ViewName) ? "(имя пустое)" : Target.ViewName; }
        }
        public string RoomsText { get { return Target.Rooms.Count.ToString(CultureInfo.CurrentCulture); } }
        public string AreaText
        {
            get
            {
                // A row without rooms shows no area. Otherwise the area has two decimals in the
                // current culture, e.g. 45.678 becomes "45.68" or "45,68".
                return Target.Rooms.Count == 0
                    ? string.Empty
                    : Target.AreaSqM.ToString("0.00", CultureInfo.CurrentCulture);
            }
        }

        // Вид есть в модели, но не создан и не обновлён последним запуском — «есть»
        ViewState State
        {
            get
            {
                // Without a live view in the snapshot the state is None, whatever Target.State
                // says. Only Created and Updated pass through, and any other target state becomes
                // Exists. Example: target Created but view deleted gives "нет".
                if (!HasView)
                    return ViewState.None;
                return Target.State == ViewState.Created || Target.State == ViewState.Updated
                    ? Target.State : ViewState.Exists;
            }
        }

        public string StateText
        {
            get
            {
                switch (State)
                {
                    case ViewState.Created: return "создан";
                    case ViewState.Updated: return "обновлён";
                    case ViewState.Exists: return "есть";
                    default: return "нет";
                }
            }
        }

        /// <summary>
        /// The state enum's name as text, e.g. "Exists".
        /// </summary>
        public string StateKind { get { return State.ToString(); } }

        // Всплывающее пояснение к состоянию вида
        public string StateTip
        {
            get
            {
                switch (State)
                {
                    case ViewState.Created: return "Вид создан последним запуском";
                    case ViewState.Updated: return "Подрезка, имя и шаблон вида обновлены последним запуском";
                    case ViewState.Exists:
                        // Adopt separates a same-named view that the run will take over from the
                        // apartment's own existing view.
                        return Target.Adopt
                            ? "Вид с этим именем уже есть: при запуске он станет видом квартиры и обновится"
                            : "Вид квартиры есть в модели";
                    default: return "Вида нет: запуск создаст его";
                }
            }
        }

        public bool HasView { get { return _hasView; } }
        public bool HasRooms { get { return Target.Rooms.Count > 0; } }
        /// <summary>
        /// Errors and notes are joined with single spaces. HasError and HasNote are true when at
        /// least one item exists.
        /// </summary>
        public string ErrorText { get { return string.Join(" ", Target.AllErrors); } }
        public bool HasError { get { return Target.AllErrors.Any(); } }
        public string NoteText { get { return string.Join(" ", Target.AllNotes); } }
        public bool HasNote { get { return Target.AllNotes.Any(); } }
        public string OpenTip
        {
            // Uses the snapshotted name, not Target.ViewName, so the tip names the view as it
            // currently is in the model.
            get { return HasView ? "Открыть вид «" + _viewName + "»" : "Открыть вид: вида ещё нет"; }
        }

        // Пересчитывается каждый раз — для учёта пересоздания вида между обновлениями окна
        public void Refresh()
        {
            Snapshot();
            // An empty property name tells WPF bindings that every property changed, so all
            // columns re-read after a re-snapshot.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void Notify([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
