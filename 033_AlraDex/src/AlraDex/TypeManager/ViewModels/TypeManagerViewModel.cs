/*
 * Lists the element types of one chosen category of the open Revit document with their instance
 * counts, and lets the user rename or duplicate a type, move all instances of one type to another,
 * show a type's instances, and delete types that have no instances. SyncCategories rebuilds the
 * category list. LoadTypes reads the category's types and counts instances into _index. MergeTypes
 * folds fresh rows into _all, re-resolves Selected and Target through their ChoiceKeeper objects,
 * and ApplyFilter copies the rows that match the search into the bound Types. Model changes reach
 * Matters and ModelChanged, which patch only the touched rows, while edits made from this window
 * refresh rows through SyncTypes or AfterOwnTypes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.TypeManager.Services;
using TypeCatalog = App.Sync.FamilyPurger;
using TypeOpResult = App.Sync.PurgeSummary;
using TypeRow = App.Sync.FamilyItem;

namespace AlraDex.TypeManager.ViewModels
{
    public class TypeManagerViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance
    {
        private const string Title_ = "AlraDex: Типоразмеры";

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// While true, the Category setter ignores every value and the Selected and Target setters
        /// ignore null, so rewriting a bound collection cannot clear the user's choice or start a
        /// reload.
        /// </summary>
        private bool _syncing;

        private CategoryRow _category;
        private TypeRow _selected;
        private TypeRow _target;
        public Window OwnerWindow { get; set; }

        public ObservableCollection<CategoryRow> Categories { get; } = new ObservableCollection<CategoryRow>();
        public ObservableCollection<TypeRow> Types { get; } = new ObservableCollection<TypeRow>();

        /// <summary>
        /// Every row of the loaded category, sorted, before the search filter; Types holds only the
        /// matching subset.
        /// </summary>
        private List<TypeRow> _all = new List<TypeRow>();
        private InstanceIndex _index = new InstanceIndex(null);
        /// <summary>
        /// Type ids gathered by the last CollectCategories call; a type change outside this set, or
        /// a deletion inside it, can change which categories appear.
        /// </summary>
        private HashSet<long> _typeIds = new HashSet<long>();

        /// <summary>
        /// Forget is called on a keeper whenever the user makes a new choice by hand; reloads ask
        /// the keeper through Next which row to show.
        /// </summary>
        private readonly ChoiceKeeper<long> _categoryChoice = new ChoiceKeeper<long>();
        private readonly ChoiceKeeper<long> _selectedChoice = new ChoiceKeeper<long>();
        private readonly ChoiceKeeper<long> _targetChoice = new ChoiceKeeper<long>();

        /// <summary>
        /// Key of the category whose types are in _all; long.MinValue means none. It differs from
        /// CategoryKey(Category) between a category switch and the posted LoadTypes, which is how
        /// Matters and ModelChanged detect stale rows.
        /// </summary>
        private long _rowsCategory = long.MinValue;
        private string _search = string.Empty;
        private string _status = string.Empty;

        public TypeManagerViewModel(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc != null ? uidoc.Document : null;
            ScanCommand = new RelayCommand(_ => Load(), null);
            RenameCommand = new RelayCommand(_ => Rename(), _ => Selected != null);
            DuplicateCommand = new RelayCommand(_ => Duplicate(), _ => Selected != null);
            ReplaceCommand = new RelayCommand(_ => Replace(), _ => CanReplace);
            ShowCommand = new RelayCommand(_ => Show(), _ => Selected != null && Selected.Instances > 0);
            DeleteUnusedCommand = new RelayCommand(_ => DeleteUnused(), _ => UnusedCount > 0);
        }

        public ICommand ScanCommand { get; }
        public ICommand RenameCommand { get; }
        public ICommand DuplicateCommand { get; }
        public ICommand ReplaceCommand { get; }
        public ICommand ShowCommand { get; }
        public ICommand DeleteUnusedCommand { get; }

        public CategoryRow Category
        {
            get { return _category; }
            set
            {
                // Setting the same row again is ignored. A real switch defers loading through
                // RevitQueue instead of reading the document inside the setter.
                if (_syncing || ReferenceEquals(value, _category)) return;
                if (value != null) _categoryChoice.Forget();
                _category = value;
                Notify();
                RevitQueue.Post(OwnerWindow, app => LoadTypes(fromHuman: true), "типоразмеры категории");
            }
        }

        public TypeRow Selected
        {
            get { return _selected; }
            set
            {
                // During a sync, nulls coming from the list control are dropped so the chosen row
                // survives; a different non-null row set by the user forgets both the remembered
                // type and the remembered category.
                if (_syncing && value == null) return;
                if (!_syncing && value != null && !ReferenceEquals(value, _selected))
                {
                    _selectedChoice.Forget();
                    _categoryChoice.Forget();
                }
                _selected = value;
                Notify();
                Notify("CanReplace");
                Notify("SelectedText");
                Notify("SchemeInstances");
            }
        }

        public TypeRow Target
        {
            get { return _target; }
            set
            {
                if (_syncing && value == null) return;
                if (!_syncing && value != null && !ReferenceEquals(value, _target))
                {
                    _targetChoice.Forget();
                    _categoryChoice.Forget();
                }
                _target = value;
                Notify();
                Notify("CanReplace");
            }
        }

        public string Search
        {
            get { return _search; }
            set
            {
                _search = value ?? string.Empty;
                Notify();
                ApplyFilter();
            }
        }

        public string StatusText
        {
            get { return _status; }
            set { _status = value; Notify(); }
        }

        public bool CanReplace
        {
            // Moving instances needs two distinct types and at least one instance on the source.
            get { return Selected != null && Target != null && Selected.Id != Target.Id && Selected.Instances > 0; }
        }

        public string SelectedText
        {
            get
            {
                return Selected == null
                    ? "Типоразмер не выбран."
                    : Selected.Display + "  ·  экземпляров: " + Selected.Instances.ToString();
            }
        }

        public int UnusedCount
        {
            // Counted over _all, not the filtered Types, so hidden rows count too, matching what
            // DeleteUnused deletes.
            get { return _all.Count(t => t.Instances == 0); }
        }

        public int SchemeInstances
        {
            // Returns -1 when nothing is selected, so "no type" can be told apart from a type with
            // zero instances.
            get { return Selected == null ? -1 : Selected.Instances; }
        }

        public string UnusedText
        {
            get { return UnusedCount == 0 ? "Неиспользуемых нет." : "Без экземпляров: " + UnusedCount.ToString(); }
        }

        public bool IsEmpty { get { return Types.Count == 0; } }

        public string EmptyText
        {
            get
            {
                if (Category == null) return "В проекте нет категорий с типоразмерами";
                return Search.Trim().Length == 0 ? "В этой категории нет типоразмеров" : "Типоразмеров с таким именем нет";
            }
        }

        public void Load()
        {
            // Without a document nothing loads. The category is compared before and after the
            // sync, so CategoryNote is used only when the shown category changed.
            if (_doc == null) return;
            CategoryRow was = _category;
            ChoiceStep step = SyncCategories();
            List<string> notes = LoadTypes(tell: true);
            string text = ReferenceEquals(_category, was) ? Glue.Sentences(notes.ToArray()) : CategoryNote(step, was, notes);
            ModelWatch.Reloaded(OwnerWindow);
            StatusText = Glue.Sentences(new[] { text, "Категорий с типоразмерами: " + Categories.Count.ToString() });
        }

        private ChoiceStep SyncCategories()
        {
            HashSet<long> typeIds = new HashSet<long>();
            List<CategoryRow> fresh = TypeCatalog.CollectCategories(_doc, typeIds);
            _typeIds = typeIds;

            CategoryRow remembered = _category;
            // Rows are matched by name; a matched row keeps its object and only takes the new
            // Types value.
            List<CategoryRow> merged = RowSync.Merge(
                Categories, fresh,
                row => row.Name, c => c.Name,
                c => c,
                (row, c) => row.Types = c.Types);
            _syncing = true;
            try { RowSync.Apply(Categories, merged); }
            finally { _syncing = false; }

            long keep;
            // For Kept or Returned the row with the kept key is shown; otherwise the first
            // category, or null when the list is empty.
            ChoiceStep step = _categoryChoice.Next(remembered != null, CategoryKey(remembered),
                Categories.Select(CategoryKey), out keep);
            _category = step == ChoiceStep.Kept || step == ChoiceStep.Returned
                ? Categories.First(c => CategoryKey(c) == keep) : Categories.FirstOrDefault();
            Notify("Category");
            return step;
        }

        private List<string> LoadTypes(bool tell = false, bool fromHuman = false)
        {
            // A hand-made category switch drops and forgets the old selection and target, since
            // they belong to the previous category.
            if (fromHuman)
            {
                _selectedChoice.Forget();
                _targetChoice.Forget();
                _selected = null;
                _target = null;
            }

            // With no category the list is empty, so the index and _all become empty too.
            List<ElementType> holders = Category == null
                ? new List<ElementType>()
                : TypeCatalog.FindTypesOfCategory(_doc, Category.Id);
            _index = TypeCatalog.CountInstancesByType(_doc, holders);
            _rowsCategory = CategoryKey(Category);
            // A null scope asks for a merge over all rows rather than over a subset of ids.
            return MergeTypes(holders.Select(t => TypeCatalog.BuildFamilyItem(t, _index)).ToList(), null, tell);
        }

        private void Reread()
        {
            CategoryRow was = _category;
            ChoiceStep step = SyncCategories();
            List<string> notes = LoadTypes(tell: true);
            // Unlike Load, the status is written only when the category changed; otherwise
            // MergeTypes has already posted any type notes.
            if (!ReferenceEquals(_category, was)) StatusText = CategoryNote(step, was, notes);
        }

        private string CategoryNote(ChoiceStep step, CategoryRow was, List<string> notes)
        {
            List<string> parts = new List<string>();
            // Example: if the shown category lost all its types and another category is now first,
            // the text says the old category's types are gone and names the new one, then appends
            // the type notes.
            if (step == ChoiceStep.Returned && _category != null)
                parts.Add("Категория «" + _category.Name + "» снова в модели и показана.");
            else if (was != null)
                parts.Add("Типоразмеров категории «" + was.Name + "» в модели больше нет"
                    + (_category != null ? ", показана «" + _category.Name + "»." : "."));
            parts.AddRange(notes);
            return string.Join(" ", parts);
        }

        private static long CategoryKey(CategoryRow category)
        {
            // long.MinValue serves as the "no category" key, the same value _rowsCategory starts
            // with.
            return category == null || category.Id == null ? long.MinValue : ElementIds.Number(category.Id);
        }

        private List<string> MergeTypes(List<TypeRow> fresh, ICollection<long> scope, bool tell)
        {
            // Rows are matched by numeric id, and existing rows are updated in place with
            // CopyFrom, so the objects held by Selected, Target and Types stay the same
            // references.
            MergeResult<TypeRow> result = RowSync.Merge(
                _all, fresh, scope,
                r => ElementIds.Number(r.Id), r => ElementIds.Number(r.Id),
                r => r,
                (row, update) => row.CopyFrom(update), null);
            // Counts are recomputed from _index for every merged row, not only for the fresh ones.
            foreach (TypeRow row in result.Rows) row.Instances = _index.Count(ElementIds.Number(row.Id));
            _all = TypeCatalog.SortFamilyItems(result.Rows);

            List<string> lost = new List<string>();
            List<string> back = new List<string>();
            TypeRow selected = Follow(_selectedChoice, _selected, "Типоразмер «{0}» удалён в модели.", "Типоразмер «{0}» снова в модели и выбран.",
                tell ? lost : null, back);
            // When the target is the same row as the selection, its gone text is null, so one lost
            // type is not reported twice.
            TypeRow target = Follow(_targetChoice, _target,
                ReferenceEquals(_target, _selected) ? null : "Типоразмер для замены «{0}» удалён в модели.",
                "Типоразмер для замены «{0}» снова в модели.",
                tell ? lost : null, back);

            // Writing the fields first means the setter calls in ApplyFilter see the same
            // reference and do not forget the keepers.
            _selected = selected;
            _target = target;
            ApplyFilter();
            Notify("SelectedText");
            // Lost-type notes were collected only when tell is true; returned-type notes always
            // are.
            List<string> notes = ReturnNotes.Said(lost, back);
            if (notes.Count > 0) StatusText = Glue.Sentences(notes.ToArray());
            return notes;
        }

        private TypeRow Follow(ChoiceKeeper<long> keeper, TypeRow current, string gone, string returned,
            List<string> lost, List<string> back)
        {
            long key;
            // With nothing chosen, 0 is passed as the key along with false for "has a choice".
            ChoiceStep step = keeper.Next(current != null, current != null ? ElementIds.Number(current.Id) : 0L,
                _all.Select(t => ElementIds.Number(t.Id)), out key);
            // Kept returns the row silently, Returned returns it and adds a note, and Replaced
            // yields null with a note only when both a lost list and a gone text were given.
            switch (step)
            {
                case ChoiceStep.Kept: return _all.First(t => ElementIds.Number(t.Id) == key);
                case ChoiceStep.Returned:
                    TypeRow back_ = _all.First(t => ElementIds.Number(t.Id) == key);
                    back.Add(string.Format(returned, back_.Display));
                    return back_;
                case ChoiceStep.Replaced:
                    if (lost != null && gone != null) lost.Add(string.Format(gone, current.Display));
                    return null;
                default: return null;
            }
        }

        private void ApplyFilter()
        {
            // Matching is a case-insensitive substring search under the current culture; a blank
            // search shows all rows, and " door" after trimming matches "Door 900".
            string needle = Search.Trim();
            List<TypeRow> view = _all.Where(type => needle.Length == 0
                || type.Display.IndexOf(needle, System.StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            TypeRow selected = _selected;
            TypeRow target = _target;
            _syncing = true;
            try { RowSync.Apply(Types, view); }
            finally { _syncing = false; }
            // A choice hidden by the filter becomes null; setting null never calls Forget, so the
            // keepers still hold it.
            Selected = selected != null && Types.Contains(selected) ? selected : null;
            Target = target != null && Types.Contains(target) ? target : null;
            Notify("UnusedCount");
            Notify("UnusedText");
            Notify("IsEmpty");
            Notify("EmptyText");
            // Makes WPF ask every command's CanExecute again, since counts and choices may have
            // changed.
            CommandManager.InvalidateRequerySuggested();
        }

        public WatchMode WatchMode { get { return WatchMode.Immediately; } }
        public bool WatchOwnEdits { get { return false; } }

        /// <summary>
        /// Decides cheaply whether a change needs work. A whole-model change always matters, and
        /// null never does.
        /// </summary>
        public bool Matters(ModelChange change)
        {
            if (change == null) return false;
            if (change.Whole) return true;

            HashSet<long> listed = new HashSet<long>(_all.Select(t => ElementIds.Number(t.Id)));
            foreach (ElementId id in change.ChangedOf(typeof(ElementType)))
            {
                long k = ElementIds.Number(id);
                // An unknown changed type may belong to a category not yet listed, and a listed
                // one needs its row refreshed.
                if (!_typeIds.Contains(k) || listed.Contains(k)) return true;
            }
            foreach (ElementId id in change.Deleted)
            {
                long k = ElementIds.Number(id);
                // A deleted element matters if it was a known type, a listed row, or an element
                // the instance index tracks.
                if (_typeIds.Contains(k) || listed.Contains(k) || _index.Knows(k)) return true;
            }
            // While rows are stale, instance edits are ignored because the posted LoadTypes will
            // count again.
            if (Category == null || _rowsCategory != CategoryKey(Category)) return false;

            ElementId category = Category.Id;
            foreach (ElementId id in change.ChangedOf(new ElementCategoryFilter(category)))
                if (_index.Changes(ElementIds.Number(id), TypeCatalog.GetTypeIdValue(_doc, id))) return true;
            return false;
        }

        public void ModelChanged(ModelChange change)
        {
            if (_doc == null || !Matters(change)) return;
            // A whole-model change gets a full reread.
            if (change.Whole) { Reread(); return; }

            List<ElementType> changed = change.ChangedOf(typeof(ElementType)).Select(id => _doc.GetElement(id) as ElementType)
                .Where(t => t != null).ToList();
            // A changed type outside _typeIds or a deleted one inside it can add or remove a
            // category.
            bool revived = changed.Any(t => !_typeIds.Contains(ElementIds.Number(t.Id)));
            bool removed = change.Deleted.Any(id => _typeIds.Contains(ElementIds.Number(id)));

            // With stale rows, only the category list is refreshed; the pending LoadTypes will
            // read the types.
            if (_rowsCategory != CategoryKey(Category))
            {
                if (revived || removed) SyncCategories();
                return;
            }

            if (revived || removed)
            {
                CategoryRow was = _category;
                ChoiceStep step = SyncCategories();
                // If the shown category vanished, the replacement category is loaded and reported,
                // and the incremental path stops.
                if (!ReferenceEquals(_category, was)) { StatusText = CategoryNote(step, was, LoadTypes(tell: true)); return; }
            }
            if (Category == null) return;

            // The index is patched before merging so BuildFamilyItem and the count pass read
            // current instance counts.
            List<ElementType> inCategory = changed.Where(t => TypeCatalog.IsOfCategory(t, Category.Id)).ToList();
            foreach (ElementType t in inCategory) _index.AddType(ElementIds.Number(t.Id));
            List<ElementId> goneTypes = change.DeletedOf(_all.Select(t => t.Id)).ToList();
            foreach (ElementId id in goneTypes) _index.RemoveType(ElementIds.Number(id));
            TypeCatalog.ApplyInstanceChanges(_doc, _index, change.Added.Concat(change.Modified), change.Deleted);

            HashSet<long> scope = new HashSet<long>(inCategory.Select(t => ElementIds.Number(t.Id)));
            scope.UnionWith(goneTypes.Select(ElementIds.Number));
            // The scope also holds deleted types and changed types now outside the category, which
            // get no fresh row.
            scope.UnionWith(changed.Where(t => !TypeCatalog.IsOfCategory(t, Category.Id)).Select(t => ElementIds.Number(t.Id)));
            MergeTypes(inCategory.Select(t => TypeCatalog.BuildFamilyItem(t, _index)).ToList(), scope, true);
        }

        // The visit's own type edits carry no document change, so the rows are fixed here.
        private void SyncTypes()
        {
            // Rereads every type of the category and merges silently, since the user already sees
            // Report's status.
            if (Category == null) return;
            List<ElementType> holders = TypeCatalog.FindTypesOfCategory(_doc, Category.Id);
            foreach (ElementType t in holders) _index.AddType(ElementIds.Number(t.Id));
            MergeTypes(holders.Select(t => TypeCatalog.BuildFamilyItem(t, _index)).ToList(), null, false);
        }

        private void AfterOwnTypes()
        {
            // Duplicating or deleting can change the category list; if the category stayed, a type
            // refresh is enough, otherwise the note is appended to Report's status.
            CategoryRow was = _category;
            ChoiceStep step = SyncCategories();
            if (ReferenceEquals(_category, was)) { SyncTypes(); return; }
            string note = CategoryNote(step, was, LoadTypes());
            StatusText = string.IsNullOrEmpty(StatusText) ? note : StatusText + " " + note;
        }

        private void Rename()
        {
            string name = NameInput.Ask(OwnerWindow, "Новое имя типоразмера", Selected.Name, "AlraDex");
            // A blank or unchanged name cancels without touching the document.
            if (string.IsNullOrWhiteSpace(name) || name == Selected.Name) return;
            Report(TypeCatalog.Rename(_doc, Selected.Id, name), "Переименовано");
            SyncTypes();
        }

        private void Duplicate()
        {
            // The suggested name is the selected name followed by " (копия)".
            string name = NameInput.Ask(OwnerWindow, "Имя копии", Selected.Name + " (копия)", "AlraDex");
            if (string.IsNullOrWhiteSpace(name)) return;
            Report(TypeCatalog.Duplicate(_doc, Selected.Id, name), "Создано копий");
            AfterOwnTypes();
        }

        private void Replace()
        {
            if (!TelretiaDialog.Confirm(OwnerWindow,
                "Перевести все экземпляры «" + Selected.Display + "» (" + Selected.Instances.ToString()
                + " шт.) на «" + Target.Display + "»?", Title_)) return;
            TypeOpResult result = TypeCatalog.Replace(_doc, Selected.Id, Target.Id);
            Report(result, "Переведено экземпляров");
            // The moved instances are registered in the index under their new type so the counts
            // are right before SyncTypes rebuilds the rows.
            TypeCatalog.ApplyInstanceChanges(_doc, _index, result.Affected, null);
            SyncTypes();
        }

        private void Show()
        {
            List<ElementId> ids = TypeCatalog.FindInstanceIds(_doc, Selected.Id);
            // With no instances nothing is selected or shown.
            if (ids.Count == 0) return;
            try
            {
                _uidoc.Selection.SetElementIds(ids);
                _uidoc.ShowElements(ids);
                StatusText = "Показано элементов: " + ids.Count.ToString();
            }
            catch (System.Exception ex) { TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), Title_); }
        }

        private void DeleteUnused()
        {
            if (Category == null) return;
            // Reloading first makes the zero counts come from the model; notes about types that
            // disappeared lead the status or the confirmation text.
            string gone = Glue.Sentences(LoadTypes(tell: true).ToArray());

            // Taken from _all, so types hidden by the search are deleted too.
            List<ElementId> unused = _all.Where(t => t.Instances == 0).Select(t => t.Id).ToList();
            if (unused.Count == 0)
            {
                StatusText = Glue.Sentences(new[] { gone, "Типоразмеров без экземпляров нет: счёт пересчитан по модели." });
                return;
            }
            if (!TelretiaDialog.Confirm(OwnerWindow,
                (gone != null ? gone + "\n" : string.Empty)
                + "Удалить типоразмеры без экземпляров в категории «" + Category.Name + "»: " + unused.Count.ToString()
                + " шт.?\n\nЧасть Revit может не отдать: последний тип семейства или тип, на который ссылается шаблон вида. Такие останутся.",
                Title_)) return;
            Report(TypeCatalog.DeleteUnused(_doc, unused), "Удалено");
            AfterOwnTypes();
        }

        private void Report(TypeOpResult result, string what)
        {
            // Example: Done 3 and Skipped 1 gives "Удалено: 3, пропущено: 1"; the failure dialog
            // lists at most the first 10 messages.
            string line = what + ": " + result.Done.ToString();
            if (result.Skipped > 0) line += ", пропущено: " + result.Skipped.ToString();
            StatusText = line;
            if (result.Failures.Count == 0) return;
            TelretiaDialog.Message(OwnerWindow,
                line + System.Environment.NewLine + System.Environment.NewLine + string.Join(System.Environment.NewLine, result.Failures.Take(10)),
                Title_);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify([CallerMemberName] string name = null)
        {
            // Copying the handler to a local keeps an unsubscribe between the check and the call
            // from leaving a null delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
