/*
 * Backs the outer-walls dimensioning window on a Revit plan, holding a wall selection, a list of
 * saved profiles, two numeric thresholds typed as text and a dimension type. The constructor loads
 * saved settings, restores the last profile and type by name, and reads the walls already selected
 * in the model. Profile edits and Build write everything back through Persist. Build drops walls
 * that no longer exist, re-checks the dimension type and passes all of this to
 * OuterDimService.Build. ModelChanged keeps the held walls and type list in step with model edits,
 * with _told collecting notices that end up in StatusText.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Elements;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Dimensions.Services;
using App.GridDimensioning;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace AlraDex.Dimensions.Views
{
    /// <summary>Модель представления «Наружные размеры на плане».</summary>
    public class OuterDimsViewModel : INotifyPropertyChanged, IWatchesModel
    {
        private const string DialogTitle = "AlraDex: Наружные размеры на плане";

        private readonly UIDocument _uidoc;
        private readonly OuterDimSettings _settings;
        private OuterDimConfig _selected;
        private string _minThickness;
        private string _mergeDistance;

        private readonly HeldElements<Wall> _walls = new HeldElements<Wall>();
        private readonly ChoiceKeeper<long> _typeChoice = new ChoiceKeeper<long>();
        private bool _syncingTypes;
        private readonly GoneNotice<long> _told = HeldNotes.Notice("Стен");
        private TypeOption _selectedType;

        // Текст области выбора и строка состояния
        private string _scopeText = string.Empty;
        private string _statusText = string.Empty;

        public OuterDimsViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _settings = OuterDimSettingsStore.Load();
            Configs = new ObservableCollection<OuterDimConfig>(_settings.Configs);
            // Settings must hold at least one profile: when none matches LastConfig by name, First
            // is taken, and it throws on an empty list.
            _selected = Configs.FirstOrDefault(c => c.Name == _settings.LastConfig) ?? Configs.First();
            // Written with the current culture so Number can parse it back with the same decimal
            // separator, for example 12.5 or 50.
            _minThickness = _settings.MinWallThicknessMm.ToString("0.#", CultureInfo.CurrentCulture);
            _mergeDistance = _settings.MergeCloserThanMm.ToString("0.#", CultureInfo.CurrentCulture);
            Types = TypeOption.Load(uidoc?.Document);
            // Relies on Types having at least one entry. Persist stores an empty title when no
            // real type is chosen, and that usually lands here on Types[0].
            _selectedType = Types.FirstOrDefault(t => t.Title == _settings.DimensionType) ?? Types[0];

            AddSelectionCommand = new RelayCommand(_ => AddSelection(), null);
            BuildCommand = new RelayCommand(_ => Build(),
                _ => _walls.Count > 0 && Selected != null);
            EditCommand = new UiCommand(_ => Edit(), _ => Selected != null);
            AddCommand = new UiCommand(_ => AddConfig(), (Predicate<object>)null);
            DeleteCommand = new UiCommand(_ => Delete(),
                _ => Selected != null && Configs.Count > 1);
            // Walls already selected before the window opened become the initial scope.
            Reload();
        }

        /// <summary>Окно владельца для диалогов и выбора в модели.</summary>
        public Window OwnerWindow { get; set; }
        public string PickButtonText => "Выбрать в модели";

        public ICommand AddSelectionCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand DeleteCommand { get; }

        public ICommand BuildCommand { get; }
        public ObservableCollection<OuterDimConfig> Configs { get; }
        public OuterDimConfig Selected
        {
            get => _selected;
            // SchemeNote is computed from Selected, so it is re-announced on every real change.
            set { if (Set(ref _selected, value)) OnChanged(nameof(SchemeNote)); }
        }

        /// <summary>Описание схемы выбранного профиля.</summary>
        public string SchemeNote => OuterDimScheme.Describe(Selected);

        private void Edit()
        {
            if (Selected == null)
            {
                return;
            }
            OuterDimConfigWindow window = new OuterDimConfigWindow(Selected) { Owner = OwnerWindow };
            if (window.ShowDialog() == true && window.Edited != null)
            {
                // The edited copy replaces the old object at the same position, keeping the list
                // order, and is then made current so the selection points at the new instance.
                int index = Configs.IndexOf(Selected);
                Configs[index] = window.Edited;
                Selected = window.Edited;
                Persist();
            }
        }

        private void AddConfig()
        {
            OuterDimConfigWindow window = new OuterDimConfigWindow(
                OuterDimConfig.Default("Профиль " + (Configs.Count + 1))) { Owner = OwnerWindow };
            if (window.ShowDialog() == true && window.Edited != null)
            {
                Configs.Add(window.Edited);
                Selected = window.Edited;
                Persist();
            }
        }

        private void Delete()
        {
            // At least one profile is always kept, which the constructor's fallback to First
            // depends on.
            if (Selected == null || Configs.Count <= 1)
            {
                return;
            }
            if (!TelretiaDialog.Confirm(OwnerWindow, "Удалить профиль «" + Selected.Name + "»?", DialogTitle))
            {
                return;
            }
            int index = Configs.IndexOf(Selected);
            Configs.Remove(Selected);
            // Selects the item now at the removed index, clamped to the end: removing index 2 of 3
            // leaves 2 items and selects index 1.
            Selected = Configs[Math.Min(index, Configs.Count - 1)];
            Persist();
        }

        public string MinThickness { get => _minThickness; set => Set(ref _minThickness, value); }
        public string MergeDistance { get => _mergeDistance; set => Set(ref _mergeDistance, value); }
        public ObservableCollection<TypeOption> Types { get; }

        /// <summary>Во время синхронизации списка типов выбор из списка не принимается.</summary>
        public TypeOption SelectedType
        {
            get => _selectedType;
            set
            {
                // While SyncTypes rebuilds Types, the bound list can push values into this setter;
                // they are ignored so a list rebuild is not taken as a user pick.
                if (_syncingTypes) return;
                if (!Set(ref _selectedType, value)) return;

                // Only a real user pick reaches here. It clears what _typeChoice held and marks
                // the type notice as settled.
                _typeChoice.Forget();
                _told.Settled("тип размера");
            }
        }

        public string ScopeText { get => _scopeText; private set => Set(ref _scopeText, value); }
        public bool NoWalls { get => _walls.Count == 0; }
        public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

        private void Reload()
        {
            // Replaces the held walls with the current model selection and drops per-row notices
            // about the previous set.
            _walls.Set(WallDimensioner2.GetSelectedWalls(_uidoc));
            _told.ForgetRows();
            Describe();
        }

        private void Describe()
        {
            ScopeText = _walls.Count == 0
                ? "Стены не выделены. Нажмите «Выбрать в модели» и укажите наружные стены этажа: " +
                  "по ним считаются стороны здания."
                : "Выделено стен: " + _walls.Count + ".";
            OnChanged(nameof(NoWalls));
            CommandManager.InvalidateRequerySuggested();
        }

        public WatchMode WatchMode { get { return WatchMode.OnReturn; } }

        public bool WatchOwnEdits { get { return false; } }

        /// <summary>
        /// Reacts to model edits: held walls are synced first and deleted or restored ones are
        /// reported. The type list is resynced only when the change touched types. StatusText is
        /// overwritten only when one of the two steps produced a message.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            Document doc = _uidoc?.Document;
            if (doc == null || change == null)
            {
                return;
            }

            string forgottenType = null;
            HeldChange cut = _walls.Sync(change);
            if (cut.Any)
            {
                _told.Gone(string.Empty, cut.Deleted);
                _told.Back(cut.Restored);
                Describe();
                forgottenType = HeldNotes.Text("Стен", cut.Deleted.Count, cut.Restored.Count, _walls.Count,
                    "Выбранных стен больше нет в модели. Выберите стены заново.");
            }

            string forgottenChoice = null;
            if (TypeOption.Touched(change, Types, doc))
            {
                ChoiceStep step;
                forgottenChoice = SyncTypes(doc, out step);
            }

            string line = HeldNotes.Line(forgottenType, forgottenChoice);
            if (line != null)
            {
                StatusText = line;
            }
        }

        /// <summary>
        /// Rebuilds Types from the document and picks the type to show; returns the text of a
        /// choice that could not be kept. The flag is cleared in finally so an exception cannot
        /// leave the SelectedType setter blocked. The result is written to the field, not through
        /// the setter, so the user-pick handling there does not run; the change is raised by hand
        /// afterwards.
        /// </summary>
        private string SyncTypes(Document doc, out ChoiceStep step)
        {
            TypeOption before = _selectedType;

            _syncingTypes = true;
            try
            {
                TypeOption.Sync(Types, doc);
            }
            finally
            {
                _syncingTypes = false;
            }

            _selectedType = TypeOption.Settle(Types, before, _typeChoice, out var lost, out step);
            if (step == ChoiceStep.Replaced)
                _told.Replaced("тип размера", lost);
            else if (step == ChoiceStep.Returned)
                _told.Settled("тип размера");

            OnChanged(nameof(SelectedType));
            return lost;
        }

        private void AddSelection()
        {
            if (OwnerWindow == null || _uidoc == null)
            {
                return;
            }

            ModelPicker.PickResult result = ModelPicker.Pick(OwnerWindow, _uidoc,
                "Выберите наружные стены этажа. Esc: закончить.", new ModelPicker.CategoryFilter(BuiltInCategory.OST_Walls));
            if (!string.IsNullOrEmpty(result.Error))
            {
                TelretiaDialog.Message(OwnerWindow, "Не удалось начать выбор." + Environment.NewLine
                    + Environment.NewLine + result.Error, DialogTitle);
                return;
            }
            // A cancelled pick, or one that left the selection as it was, keeps the walls and
            // status untouched.
            if (!result.Changed)
            {
                return;
            }

            Reload();
            StatusText = result.Summary;
        }

        private void Build()
        {
            if (_uidoc == null || _uidoc.Document == null || Selected == null)
            {
                return;
            }

            // Конфигурация сохраняется и когда стен нет.
            Persist();

            // Ids are captured before DropDead so the removed ones can be found by difference and
            // reported.
            List<long> before = _walls.Ids.Select(ElementIds.Number).ToList();
            if (_walls.DropDead() > 0)
            {
                _told.Gone(string.Empty, before.Except(_walls.Ids.Select(ElementIds.Number)));
                Describe();
            }
            if (_walls.Count == 0)
            {
                _told.TakeUntold();
                StatusText = "Выбранных стен больше нет в модели. Выберите стены заново.";
                return;
            }

            Document doc = _uidoc.Document;
            string forgottenChoice = null;
            // The type list is rebuilt only when the chosen type element itself is no longer
            // alive. The lost choice is carried into the status only when the step is Returned.
            if (SelectedType != null && SelectedType.Type != null && !DimensionTools.Alive(SelectedType.Type))
            {
                ChoiceStep step;
                string lost = SyncTypes(doc, out step);
                if (step == ChoiceStep.Returned)
                {
                    forgottenChoice = lost;
                }
            }

            // Resolves the type against the document just before building; any note about a lost
            // choice is appended to the summary.
            DimensionType requested = TypeOption.Fresh(doc, SelectedType, out string lostChoice);

            OuterDimService.Result result = OuterDimService.Build(doc, _uidoc.ActiveView, _walls.Items, Selected,
                Number(_minThickness, 50.0), Number(_mergeDistance, 0.0), requested);

            StatusText = _told.Tell(forgottenChoice, result.Summary + lostChoice);
            if (result.Failures.Count != 0)
            {
                // The dialog lists at most the first 10 failures under the status text.
                TelretiaDialog.Message(OwnerWindow, StatusText + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, result.Failures.Take(10)), DialogTitle);
            }
        }

        private void Persist()
        {
            _settings.Configs = Configs.ToList();
            _settings.LastConfig = Selected != null ? Selected.Name : string.Empty;
            _settings.MinWallThicknessMm = Number(_minThickness, 50.0);
            _settings.MergeCloserThanMm = Number(_mergeDistance, 0.0);
            // An entry without a real type is stored as an empty title.
            _settings.DimensionType = SelectedType != null && SelectedType.Type != null ? SelectedType.Title : string.Empty;
            OuterDimSettingsStore.Save(_settings);
        }

        /// <summary>
        /// Trims and parses with the current culture. Null, empty, unparsable or negative text
        /// gives the fallback: in ru-RU " 12,5 " gives 12.5, "-3" gives the fallback, and "1 000"
        /// fails because NumberStyles.Float allows no group separators.
        /// </summary>
        private static double Number(string text, double fallback)
        {
            double value;
            return double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                && value >= 0.0 ? value : fallback;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
        /// <summary>
        /// Returns false and raises nothing when the value is equal by the default comparer;
        /// CallerMemberName supplies the property name for the event.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) { return false; }
            field = value; OnChanged(name); return true;
        }
    }
}
