/*
 * Drives a panel that gathers grid and level datum planes from the active view or from a picked
 * selection, and switches their extents in that view between 2D and 3D. Refresh reads the active
 * view, its template and a selection hash, collects the planes through DatumExtentService, and
 * caches their count and ids. The count gates the apply command and feeds the scope text. The
 * model and Revit change callbacks compare against these cached values and call Refresh only when
 * the scope may differ. Apply collects the planes again, applies the change, reports the counts
 * and failures, then refreshes.
 */
namespace App.FieldEditor
{
    /// <summary>
    /// View model of the grid/level panel. It collects datum planes from the
    /// active view or the selection and updates them in the active view in 2D
    /// or 3D mode. It watches the model and Revit so that the scope count stays
    /// current.
    /// </summary>
    public partial class AxisPanelViewModel : System.ComponentModel.INotifyPropertyChanged, AlraDex.Core.Watch.IWatchesModel, AlraDex.Core.Watch.IFollowsRevit
    {
        private const string DialogTitle = "AlraDex: Оси 2D/3D";

        private readonly Autodesk.Revit.UI.UIDocument _uidoc;

        // The scope is keyed on the active view, its template and the selection.
        private Autodesk.Revit.DB.ElementId _viewId;
        private Autodesk.Revit.DB.ElementId _templateId;
        /// <summary>
        /// Hash of the selection from SelectionKey, compared in RevitChanged to skip needless
        /// refreshes.
        /// </summary>
        private long _selectionKey;
        /// <summary>
        /// Number of planes found by the last Refresh; zero disables Apply through CanApply and
        /// CannotApply.
        /// </summary>
        private int _count;

        // Keys of the datum planes the current scope holds.
        private System.Collections.Generic.HashSet<long> _datumKeys = new System.Collections.Generic.HashSet<long>();

        private bool _isThreeD = true;
        private bool _useGrids = true;
        private bool _useLevels = true;

        private string _scopeText = string.Empty;
        private string _statusText = string.Empty;

        public AxisPanelViewModel(Autodesk.Revit.UI.UIDocument uidoc)
        {
            _uidoc = uidoc;
            // Apply can run only while CanApply holds; AddSelection can always run and checks
            // Owner itself.
            ApplyCommand = new DelegateRevitCommand(OnApply, CanExecuteApply);
            AddSelectionCommand = new DelegateRevitCommand(OnAddSelection, null);
            // Fills the scope at once, so the count and text are valid before the panel is shown.
            Refresh();
        }

        // Owning window for the picker and the messages.
        public System.Windows.Window Owner { get; set; }

        public System.Windows.Input.ICommand ApplyCommand { get; }
        public System.Windows.Input.ICommand AddSelectionCommand { get; }

        public string Hint
        {
            get { return TextData.StringTable.Text022(); }
        }

        public bool IsThreeD
        {
            get { return _isThreeD; }
            set
            {
                // Only a real change raises the extra notification and the apply state.
                if (this.SetField(ref _isThreeD, value, TextData.StringTable.Text023()))
                {
                    this.OnPropertyChanged(TextData.StringTable.Text024());
                    this.RaiseApplyState();
                }
            }
        }

        public bool IsTwoD
        {
            get { return !_isThreeD; }
            set
            {
                // Forwards to IsThreeD only on a real change, so that setter raises every
                // notification and IsTwoD keeps no field of its own.
                if (value != !_isThreeD)
                {
                    IsThreeD = !value;
                }
            }
        }

        public bool UseGrids
        {
            get { return _useGrids; }
            set
            {
                // Switching a datum kind changes what Collect returns, so the scope is rebuilt.
                if (this.SetField(ref _useGrids, value, TextData.StringTable.Text025()))
                {
                    this.RaiseApplyState();
                    this.OnDatumKindsChanged();
                }
            }
        }

        public bool UseLevels
        {
            get { return _useLevels; }
            set
            {
                if (this.SetField(ref _useLevels, value, TextData.StringTable.Text026()))
                {
                    this.RaiseApplyState();
                    this.OnDatumKindsChanged();
                }
            }
        }

        public bool NoneChosen
        {
            get { return !_useGrids && !_useLevels; }
        }

        public string SchemeCaption
        {
            get
            {
                // There are three captions: one for 3D, one for 2D, and a third when neither grids
                // nor levels are chosen, whatever the mode.
                if (!NoneChosen)
                {
                    return _isThreeD ? TextData.StringTable.Text028() : TextData.StringTable.Text027();
                }
                return TextData.StringTable.Text029();
            }
        }

        public bool CannotApply
        {
            get { return _count == 0; }
        }

        private void RaiseApplyState()
        {
            this.OnPropertyChanged(TextData.StringTable.Text030());
            this.OnPropertyChanged(TextData.StringTable.Text031());
        }

        public string ScopeText
        {
            get { return _scopeText; }
            private set { this.SetField(ref _scopeText, value, TextData.StringTable.Text033()); }
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { this.SetField(ref _statusText, value, TextData.StringTable.Text034()); }
        }

        /// <summary>False when there is nothing to process.</summary>
        public bool CanApply
        {
            get { return _count > 0; }
        }

        private void AddSelection()
        {
            // The picker needs an owning window, so nothing happens until Owner is set.
            if (Owner == null || _uidoc == null)
            {
                return;
            }

            var picked = AlraDex.Core.Views.ModelPicker.Pick(Owner, _uidoc,
                TextData.StringTable.Text035(),
                new AlraDex.Core.Views.ModelPicker.CategoryFilter(new[]
                {
                    Autodesk.Revit.DB.BuiltInCategory.OST_Grids,
                    Autodesk.Revit.DB.BuiltInCategory.OST_Levels
                }));
            // A picker error is shown to the user and the scope is left as it was.
            if (!string.IsNullOrEmpty(picked.Error))
            {
                AlraDex.Core.Views.TelretiaDialog.Message(Owner,
                    TextData.StringTable.Text036() + System.Environment.NewLine
                    + System.Environment.NewLine + picked.Error,
                    TextData.StringTable.Text037());
                return;
            }

            // An unchanged pick skips Refresh, which would only collect the same planes again.
            if (!picked.Changed)
            {
                return;
            }

            Refresh();
        }

        public AlraDex.Core.Watch.WatchMode WatchMode
        {
            get { return AlraDex.Core.Watch.WatchMode.Immediately; }
        }

        public bool WatchOwnEdits
        {
            get { return false; }
        }

        /// <summary>
        /// Refreshes when the change is whole, touches grids or levels, deletes a plane in the
        /// current scope, or affects the active view or its template; a null change is ignored.
        /// </summary>
        public void ModelChanged(AlraDex.Core.Watch.ModelChange change)
        {
            if (change == null)
            {
                return;
            }

            bool changed;
            if (change.Whole
                || change.Touches(new[]
                {
                    Autodesk.Revit.DB.BuiltInCategory.OST_Grids,
                    Autodesk.Revit.DB.BuiltInCategory.OST_Levels
                })
                || System.Linq.Enumerable.Any(change.Deleted, IsTrackedDatum)
                || (_viewId != null && change.Affects(_viewId)))
            {
                changed = true;
            }
            else
            {
                // The template is checked last, and only when the view has one.
                changed = _templateId != null && change.Affects(_templateId);
            }

            if (changed)
            {
                Refresh();
            }
        }

        public void RevitChanged(AlraDex.Core.Watch.RevitChange change)
        {
            if (_uidoc == null || change == null)
            {
                return;
            }

            Autodesk.Revit.DB.ElementId av;
            try
            {
                // Reading the active view can throw; the change is then ignored instead of
                // triggering a refresh.
                av = change.ActiveView?.Id;
            }
            catch
            {
                return;
            }

            // The same view id and the same selection hash mean the scope is unchanged, so Refresh
            // is skipped.
            if (AlraDex.Core.Elements.ElementIds.Number(av) == AlraDex.Core.Elements.ElementIds.Number(_viewId)
                && SelectionKey(change.SelectedIds()) == _selectionKey)
            {
                return;
            }

            Refresh();
        }

        /// <summary>
        /// Order-sensitive hash that starts from the count and folds in each id as key*31+id; for
        /// ids 5 then 7 it gives 2, then 67, then 2084. A null collection and an empty one both
        /// give 0.
        /// </summary>
        static long SelectionKey(System.Collections.Generic.ICollection<Autodesk.Revit.DB.ElementId> ids)
        {
            if (ids == null)
            {
                return 0;
            }

            long key = ids.Count;
            foreach (var id in ids)
            {
                key = key * 31 + AlraDex.Core.Elements.ElementIds.Number(id);
            }

            return key;
        }

        private long CurrentSelectionKey()
        {
            try
            {
                // Any failure reading the selection yields 0, the same key as no selection.
                return SelectionKey(_uidoc.Selection.GetElementIds());
            }
            catch
            {
                return 0;
            }
        }

        private void Refresh()
        {
            try
            {
                // A failure reading the view clears both ids, so later change checks have nothing
                // to match.
                var view  = _uidoc != null ? _uidoc.ActiveView : null;
                _viewId = view?.Id;
                var vt = view?.ViewTemplateId;
                // InvalidElementId means the view has no template; it is stored as null so that
                // change checks skip it.
                _templateId = (vt != null && vt != Autodesk.Revit.DB.ElementId.InvalidElementId)
                    ? vt
                    : null;
            }
            catch
            {
                _viewId = null;
                _templateId = null;
            }

            _selectionKey = _uidoc != null ? this.CurrentSelectionKey() : 0;

            // wholeView picks between the two count wordings below; _datumKeys keeps the plane ids
            // for IsTrackedDatum.
            var planes = AlraDex.ViewTools.Services.DatumExtentService.Collect(_uidoc, _useGrids, _useLevels, out var wholeView);
            _count = planes.Count;
            _datumKeys = new System.Collections.Generic.HashSet<long>(
                System.Linq.Enumerable.Select(planes, plane => AlraDex.Core.Elements.ElementIds.Number(plane.Id)));

            // No planes gives a fixed text; otherwise the count sits between a prefix chosen by
            // wholeView and a shared suffix, so 12 planes gives prefix + 12 + suffix.
            ScopeText = _count == 0
                ? TextData.StringTable.Text041()
                : !wholeView
                    ? TextData.StringTable.Text040() + _count + TextData.StringTable.Text039()
                    : TextData.StringTable.Text038() + _count + TextData.StringTable.Text039();

            this.OnPropertyChanged(TextData.StringTable.Text042());
            this.OnPropertyChanged(TextData.StringTable.Text043());
            // Makes WPF query CanExecute again so the apply button follows the new count.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        private void Apply()
        {
            if (_uidoc == null || _uidoc.Document == null)
            {
                return;
            }

            var view = _uidoc.ActiveView;
            if (view == null)
            {
                return;
            }

            // Planes are collected again here instead of reusing the cached scope, so the view and
            // selection at click time are used.
            var planes = AlraDex.ViewTools.Services.DatumExtentService.Collect(_uidoc, _useGrids, _useLevels, out _);
            if (planes.Count == 0)
            {
                return;
            }

            // The status shows the changed count and adds the skipped count only when it is above
            // zero.
            AlraDex.ViewTools.Services.DatumExtentService.Result result = AlraDex.ViewTools.Services.DatumExtentService.Apply(_uidoc.Document, view, planes, _isThreeD);
            var message = TextData.StringTable.Text044() + result.Changed;

            if (result.Skipped > 0)
            {
                message += TextData.StringTable.Text045() + result.Skipped;
            }

            StatusText = message;
            // Refreshes after the edit so the scope reflects the changed planes.
            Refresh();

            // Name the failing datum planes so the user can fix the model. Capped.
            if (result.Failures.Count == 0)
            {
                return;
            }

            // The dialog shows the status, the total number of failures and at most the first 10
            // failure entries.
            AlraDex.Core.Views.TelretiaDialog.Message(Owner,
                message + System.Environment.NewLine + System.Environment.NewLine
                + TextData.StringTable.Text046() + result.Failures.Count + System.Environment.NewLine
                + string.Join(System.Environment.NewLine, System.Linq.Enumerable.Take(result.Failures, 10)),
                TextData.StringTable.Text037());
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns true only when the value differs, so callers can chain extra notifications; the
        /// callers here pass the name explicitly instead of relying on CallerMemberName.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            this.OnPropertyChanged(name);
            return true;
        }

        private void OnApply(object param)
        {
            this.Apply();
        }

        private bool CanExecuteApply(object param)
        {
            return CanApply;
        }

        private void OnAddSelection(object param)
        {
            this.AddSelection();
        }

        private void RefreshFromApplication(Autodesk.Revit.UI.UIApplication app)
        {
            Refresh();
        }

        private bool IsTrackedDatum(Autodesk.Revit.DB.ElementId id)
        {
            // Compares by numeric id, because _datumKeys holds numbers and not ElementId objects.
            return _datumKeys.Contains(AlraDex.Core.Elements.ElementIds.Number(id));
        }
    }
}
namespace App.FieldEditor
{
    public partial class AxisPanelViewModel
    {
        // The datum kinds decide what the scope holds: the caption and the count are read again.
        private void OnDatumKindsChanged()
        {
            OnPropertyChanged(nameof(NoneChosen));
            OnPropertyChanged(nameof(SchemeCaption));
            Refresh();
        }
    }
}
