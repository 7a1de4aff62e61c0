/*
 * Drives the room hatching window. It holds the rooms the user picked, the filled region types
 * with the current choice, the pattern preview values and the status texts the view binds to. The
 * constructor reads the types with SyncTypes and the current selection with Reload; ReloadAll and
 * AddSelection run these again. Apply passes the live, placed rooms, the active view and the
 * chosen type to HatchService.ByRooms and reports the counts. As an IWatchesModel it gets
 * ModelChanged straight after edits made outside the window: it re-reads the types when they are
 * touched and drops deleted or unplaced rooms, while _untold keeps track of what has been
 * reported.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Core.Elements;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.Graphics.Services;
using AlraDex.Graphics.ViewModels;
using HatchService = AlraDex.Graphics.Services.HatchService;

namespace AlraDex.Graphics.Views
{
    /// <summary>
    /// Модель окна штриховки помещений: выделенные помещения, тип заполненной области и отклик на
    /// изменения модели.
    /// </summary>
    public class HatchViewModel : INotifyPropertyChanged, IWatchesModel
    {
        private const string DialogTitle = "AlraDex: Штриховка";

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Its Sync, DropDead and DropWhere report which rooms were deleted, restored or removed.
        /// </summary>
        private readonly HeldElements<Room> _rooms = new HeldElements<Room>();

        /// <summary>
        /// Kept in step with Types by name; _selectedTypeId, not the name, is what Apply uses to
        /// find the type.
        /// </summary>
        private List<HatchService.HatchType> _types = new List<HatchService.HatchType>();
        private ElementId _selectedTypeId;
        /// <summary>
        /// True only while SyncTypes rewrites Types. Rewriting the collection can make the combo
        /// box push a selection back into SelectedType, and that write must be ignored.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// Remembers the chosen type's id number, so SyncTypes can tell whether the choice was
        /// kept, replaced or came back.
        /// </summary>
        private readonly ChoiceKeeper<long> _typeChoice = new ChoiceKeeper<long>();
        private readonly GoneNotice<long> _untold = GraphicsNotes.HatchNotice();

        /// <summary>Ключ уведомления о пропавшем выбранном типе.</summary>
        private const string TypeWhat = "тип";

        public ObservableCollection<string> Types { get; } = new ObservableCollection<string>();

        private string _selectedType;
        public string SelectedType
        {
            get { return _selectedType; }
            set
            {
                if (_syncing)
                    return;
                // Picking the already selected name returns here, so the tracked choice is not
                // forgotten.
                if (!Set(ref _selectedType, value))
                    return;
                // Выбор поправили руками: прежний выбор больше не отслеживается.
                _typeChoice.Forget();
                _untold.Settled(TypeWhat);
                // Names are matched, so with duplicate names the first one wins. If no name
                // matches, _selectedTypeId keeps its previous value.
                var type = _types.FirstOrDefault(t => t.Name == value);
                if (type != null)
                    _selectedTypeId = type.Id;

                // Показываем рисунок выбранного типа.
                ShowPattern();
                Requery();
            }
        }

        private string _scopeText = string.Empty;
        public string ScopeText
        {
            get { return _scopeText; }
            private set { Set(ref _scopeText, value); }
        }

        private string _statusText = string.Empty;
        public string StatusText
        {
            get { return _statusText; }
            private set { Set(ref _statusText, value); }
        }

        public bool CanApply
        {
            // Read by the Apply command's canExecute; it needs at least one room and one type.
            get { return _rooms.Count > 0 && Types.Count > 0; }
        }

        private int _selectedRooms;
        /// <summary>Сколько помещений выделено.</summary>
        public int SelectedRooms
        {
            get { return _selectedRooms; }
            private set { Set(ref _selectedRooms, value); }
        }

        /// <summary>
        /// The preview shows the default look until ShowPattern runs for an actual type.
        /// </summary>
        private HatchPattern _patternKind = HatchLook.Default.Pattern;
        /// <summary>Рисунок выбранного типа.</summary>
        public HatchPattern PatternKind
        {
            get { return _patternKind; }
            private set { Set(ref _patternKind, value); }
        }

        private double _patternAngle = HatchLook.Default.Angle;
        public double PatternAngle
        {
            get { return _patternAngle; }
            private set { Set(ref _patternAngle, value); }
        }

        private double _patternAngle2 = HatchLook.Default.Angle2;
        public double PatternAngle2
        {
            get { return _patternAngle2; }
            private set { Set(ref _patternAngle2, value); }
        }

        private bool _hasTypes = true;
        /// <summary>Есть ли в проекте типы заполненной области.</summary>
        public bool HasTypes
        {
            get { return _hasTypes; }
            private set { Set(ref _hasTypes, value); }
        }

        /// <summary>
        /// Подтягивает рисунок к выбранному типу. Без типа берётся рисунок по умолчанию.
        /// </summary>
        private void ShowPattern()
        {
            HasTypes = _types.Count > 0;
            // Ids are compared as numbers, so a type re-read as a new ElementId object still
            // matches.
            var type = _selectedTypeId == null ? null
                : _types.FirstOrDefault(t => ElementIds.Number(t.Id) == ElementIds.Number(_selectedTypeId));
            var look = type != null ? type.Look : HatchLook.Default;
            PatternKind = look.Pattern;
            PatternAngle = look.Angle;
            PatternAngle2 = look.Angle2;
        }

        public Window Owner { get; set; }

        public string Hint
        {
            get
            {
                return "Создаёт заполненную область по контуру каждого выделенного помещения. Это аннотация вида: " +
                    "живёт только на текущем плане и ничего не меняет в модели. Контур берётся по внутренней грани стен.";
            }
        }

        public ICommand ReloadCommand { get; }
        public ICommand AddSelectionCommand { get; }
        public ICommand ApplyCommand { get; }

        public HatchViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc == null ? null : uidoc.Document;

            ReloadCommand = new RelayCommand(_ => ReloadAll());
            AddSelectionCommand = new RelayCommand(_ => AddSelection());
            // Apply is enabled only while CanApply holds; Requery makes WPF check this again.
            ApplyCommand = new RelayCommand(_ => Apply(), _ => CanApply);

            // With watch false, a replaced-type note is marked settled rather than kept as
            // pending. Its text is dropped here, because StatusText takes Reload's result.
            SyncTypes(false);
            StatusText = Reload();
        }

        public WatchMode WatchMode
        {
            get { return WatchMode.Immediately; }
        }

        /// <summary>Собственные правки окна в <see cref="ModelChanged"/> не приходят.</summary>
        public bool WatchOwnEdits
        {
            get { return false; }
        }

        /// <summary>
        /// Отклик на изменение модели: при затронутых типах перечитывает их, затем сверяет выделенные
        /// помещения и пишет в строку состояния, что удалено, снято с плана или вернулось.
        /// </summary>
        public void ModelChanged(ModelChange change)
        {
            // Without a document there are no rooms or types to check.
            if (change == null || _doc == null)
                return;

            var notes = new List<string>();
            bool typesChanged = false;
            // A change to fill patterns is included because it alters a type's look. Deleting any
            // listed type also triggers a re-read.
            if (change.Whole || change.Touches(typeof(FilledRegionType), typeof(FillPatternElement))
                || change.DeletedAny(_types.Select(t => t.Id)))
            {
                string typesNote = SyncTypes(true);
                if (typesNote != null)
                    notes.Add(typesNote);
                typesChanged = true;
            }

            // IsPlaced decides which rooms count as restored or present.
            HeldChange held = _rooms.Sync(change, IsPlaced);
            // Taken after Sync, so the Except below yields only the rooms that DropWhere removes
            // for being unplaced.
            var before = Numbers();
            int forgotten = held.Modified ? _rooms.DropWhere(IsUnplaced, true) : 0;

            int gone = held.Deleted.Count;
            int restored = held.Restored.Count;
            _untold.Gone("удалено", held.Deleted);
            if (forgotten > 0)
                _untold.Gone("снято", before.Except(Numbers()));
            _untold.Back(held.Restored);

            if (gone > 0) notes.Add(GraphicsNotes.RoomsGone("удалено", gone));
            if (forgotten > 0) notes.Add(GraphicsNotes.RoomsGone("снято", forgotten));
            if (restored > 0) notes.Add(GraphicsNotes.RoomsBack(restored));

            // When nothing reportable happened, the status text and scope text stay untouched.
            if (!typesChanged && gone == 0 && forgotten == 0 && restored == 0)
                return;
            // Runs even without notes, for example after a type re-read that produced none, so
            // that the scope text and CanApply stay current.
            Describe();
            if (notes.Count > 0)
                StatusText = string.Join(" ", notes);
        }

        /// <summary>
        /// Размещено ли помещение: у неразмещённого нет <c>Location</c>.
        /// </summary>
        private static bool IsPlaced(Room room)
        {
            // Any exception while reading Location counts as unplaced.
            try { return room != null && room.Location != null; }
            catch { return false; }
        }

        private static bool IsUnplaced(Room room)
        {
            return !IsPlaced(room);
        }

        /// <summary>
        /// Перечитывает типы заполненной области. Выбранный тип остаётся выбранным, пока он есть в модели;
        /// иначе выбирается первый. Возвращает сообщение для строки состояния или null.
        /// </summary>
        private string SyncTypes(bool watch)
        {
            long chosenKey;
            var now = HatchService.Types(_doc);
            ElementId was = _selectedTypeId;
            string wasName = _selectedType;
            _types = now;

            // The finally block clears the flag even if the sync throws, so SelectedType does not
            // stay locked.
            _syncing = true;
            try { NameList.Sync(Types, now.Select(t => t.Name).ToList()); } finally { _syncing = false; }

            // Passes whether a previous choice existed, its number (0 when there was none) and the
            // current numbers. It gets back the step, plus the key to select when the step is Kept
            // or Returned.
            ChoiceStep step = _typeChoice.Next(was != null,
                was != null ? ElementIds.Number(was) : 0L,
                now.Select(t => ElementIds.Number(t.Id)), out chosenKey);

            HatchService.HatchType chosen;
            switch (step)
            {
                case ChoiceStep.Kept:
                case ChoiceStep.Returned:
                    chosen = now.FirstOrDefault(t => ElementIds.Number(t.Id) == chosenKey);
                    break;
                // Any other step picks the first type, or none when the project has no types.
                default:
                    chosen = now.FirstOrDefault();
                    break;
            }
            // The backing fields are written directly so the setter does not call
            // _typeChoice.Forget; the change is then announced by hand.
            _selectedType = chosen != null ? chosen.Name : string.Empty;
            _selectedTypeId = chosen != null ? chosen.Id : null;
            OnChanged("SelectedType");
            ShowPattern();
            Requery();

            if (step == ChoiceStep.Returned && chosen != null)
            {
                _untold.Settled(TypeWhat);
                return "Тип «" + chosen.Name + "» снова в модели и снова выбран.";
            }
            // Only a replacement of a previously named type produces a note.
            if (step != ChoiceStep.Replaced || string.IsNullOrEmpty(wasName))
                return null;
            string note = "Тип «" + wasName + "» удалён в модели" + (chosen != null ? ", выбран «" + chosen.Name + "»." : ".");
            // From ModelChanged the note stays pending with _untold; from startup or reload it is
            // marked settled at once.
            if (watch)
                _untold.Replaced(TypeWhat, note);
            else
                _untold.Settled(TypeWhat);
            return note;
        }

        /// <summary>Номера выделенных помещений.</summary>
        private List<long> Numbers()
        {
            return _rooms.Ids.Select(ElementIds.Number).ToList();
        }

        private void AddSelection()
        {
            if (Owner == null || _uidoc == null)
                return;
            // Only rooms can be picked; the window is passed as Owner.
            var picked = ModelPicker.Pick(Owner, _uidoc, "Выберите помещения, их и заштрихую. Esc: закончить.",
                new ModelPicker.CategoryFilter(BuiltInCategory.OST_Rooms));

            if (!string.IsNullOrEmpty(picked.Error))
            {
                TelretiaDialog.Message(Owner, "Не удалось начать выбор." + Environment.NewLine + Environment.NewLine + picked.Error, DialogTitle);
                return;
            }
            // If the pick was cancelled or left unchanged, the current rooms and status are kept.
            if (!picked.Changed)
                return;
            string note = Reload();
            StatusText = string.IsNullOrEmpty(note) ? picked.Summary : picked.Summary + " " + note;
        }

        private void ReloadAll()
        {
            string typesNote = SyncTypes(false);
            string reloaded = Reload();
            // Empty notes are skipped, so two empty results leave an empty status line.
            StatusText = string.Join(" ", new[] { typesNote, reloaded }.Where(text => !string.IsNullOrEmpty(text)));

            ModelWatch.Reloaded(Owner);
        }

        private string Reload()
        {
            // This replaces the previous set with the rooms currently selected in Revit.
            _rooms.Set(AlraDex.Graphics.Services.HatchService.Rooms(_uidoc));
            // Notices about rows of the previous set are dropped, so they are not repeated for the
            // new selection.
            _untold.ForgetRows();
            int unplaced = _rooms.DropWhere(IsUnplaced, true);
            Describe();
            // For example, with 5 rooms selected and 2 of them unplaced, the count is 3 and the
            // note ends in "2.".
            return unplaced == 0 ? string.Empty : "Не размещены на плане, в счёт не взяты: " + unplaced + ".";
        }

        private void Describe()
        {
            // The missing-types message takes priority over the room count.
            ScopeText = Types.Count == 0
                ? "В проекте нет ни одного типа заполненной области, создайте его или загрузите из шаблона."
                : _rooms.Count == 0
                    ? "Помещения не выделены. Нажмите «Выбрать в модели», окно спрячется, и можно будет указать их на плане."
                    : "Выделено помещений: " + _rooms.Count + ".";
            SelectedRooms = _rooms.Count;
            Requery();
        }

        private void Requery()
        {
            OnChanged("CanApply");
            // WPF re-asks every command's CanExecute only on such a request, so without it the
            // Apply button would keep its old state.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Выделенные помещения без удалённых в модели и снятых с плана.
        /// </summary>
        private List<Room> LiveRooms(out int gone, out int unplaced)
        {
            // Deleted rooms are removed first, then unplaced ones. The texts are refreshed only if
            // something was removed.
            gone = _rooms.DropDead();
            unplaced = _rooms.DropWhere(IsUnplaced, true);
            if (gone > 0 || unplaced > 0)
                Describe();
            return _rooms.Items.ToList();
        }

        private void Apply()
        {
            // Hatching needs an active view to place the regions on.
            if (_uidoc == null || _doc == null || _uidoc.ActiveView == null)
                return;

            int gone, unplaced;
            var rooms = LiveRooms(out gone, out unplaced);
            // An empty pick with no losses ends quietly; a status message appears only when rooms
            // were lost.
            if (rooms.Count == 0)
            {
                if (gone > 0 || unplaced > 0)
                    StatusText = _untold.Tell("Выбранные помещения удалены в модели или сняты с плана. Выберите помещения заново.");
                return;
            }

            // Both the id and the name go to the service; its Note is added to the report only
            // when something was created.
            var result = HatchService.ByRooms(_doc, _uidoc.ActiveView, rooms, _selectedTypeId, _selectedType);

            string report = "Создано штриховок: " + result.Created;
            if (result.Skipped > 0)
                report += ", пропущено (не читается контур): " + result.Skipped;
            if (gone > 0) report += ", удалено в модели: " + gone;
            if (unplaced > 0) report += ", снято с плана: " + unplaced;
            if (result.Created > 0 && !string.IsNullOrEmpty(result.Note))
                report += ". " + result.Note;
            StatusText = _untold.Tell(report);

            // At most the first 10 failures are listed, while the count shows the total.
            if (result.Failures.Count > 0)
                TelretiaDialog.Message(Owner, report + Environment.NewLine + Environment.NewLine +
                    "Не удалось: " + result.Failures.Count + Environment.NewLine +
                    string.Join(Environment.NewLine, result.Failures.Take(10)), DialogTitle);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }

        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Equal values raise no notification, and the false result lets callers such as
            // SelectedType stop early.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnChanged(name);
            return true;
        }
    }
}
