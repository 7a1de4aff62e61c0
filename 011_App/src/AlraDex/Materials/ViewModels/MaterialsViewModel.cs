/*
 * Backs the materials panel. It keeps the full, name-sorted list of project materials with their
 * use counts, and from it builds the visible list (search plus the unused filter) and the
 * replacement candidates (search only). Load and full recounts rebuild the use map from the model.
 * ModelChanged recounts only the touched elements, unless a whole-model change or many edited
 * types force a full pass. Each path ends in MergeRows, which merges rows by element number,
 * refreshes counts and restores held choices, then in ApplyFilter, which rebuilds the bound
 * collections.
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
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Materials.Services;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace AlraDex.Materials.ViewModels
{
    /// <summary>Команда для биндингов панели. Исполняется в контексте Revit.</summary>
    public class RelayCommand : Core.Views.RevitCommand
    {
        /// <summary>
        /// Adds nothing to RevitCommand, and a null canExecute is passed through unchanged.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }

    /// <summary>Обзор материалов: поиск, замена одного другим, удаление неиспользованных.</summary>
    public class MaterialsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance
    {
        private const string Title_ = "AlraDex: Материалы";

        private readonly UIDocument _uidoc;
        private readonly Document _doc;

        /// <summary>Идёт перестройка списков; сбросы текущей строки в это время выбор не меняют.</summary>
        private bool _syncing;

        /// <summary>
        /// MergeRows sets these backing fields directly, bypassing the setters, and ApplyFilter
        /// then pushes them back through the setters.
        /// </summary>
        private MaterialRow _selected;
        private MaterialRow _target;

        /// <summary>Окно модуля, владелец диалогов.</summary>
        public Window OwnerWindow { get; set; }

        /// <summary>Строки списка после поиска и фильтра неиспользуемых.</summary>
        public ObservableCollection<MaterialRow> Items { get; private set; }

        /// <summary>Материалы, подходящие под поиск, для выбора материала, на который меняем.</summary>
        public ObservableCollection<MaterialRow> Targets { get; private set; }

        /// <summary>Полный список материалов проекта, упорядоченный по имени.</summary>
        private List<MaterialRow> _all = new List<MaterialRow>();

        /// <summary>Карта использований материалов по модели.</summary>
        private MaterialUsage _usage = new MaterialUsage();

        /// <summary>
        /// Удерживают выбранный материал и материал для замены по номеру, чтобы выбор пережил
        /// перестройку списка.
        /// </summary>
        private readonly ChoiceKeeper<long> _selectedChoice = new ChoiceKeeper<long>();
        /// <summary>
        /// A separate keeper for Target, so the selection and the replacement target are held and
        /// restored independently.
        /// </summary>
        private readonly ChoiceKeeper<long> _targetChoice = new ChoiceKeeper<long>();

        public ICommand ScanCommand { get; private set; }
        public ICommand RenameCommand { get; private set; }
        public ICommand DuplicateCommand { get; private set; }
        public ICommand ReplaceCommand { get; private set; }
        public ICommand ShowCommand { get; private set; }
        public ICommand DeleteUnusedCommand { get; private set; }

        public MaterialRow Selected
        {
            get { return _selected; }

            set
            {
                // Пока список перестраивается, текущая строка сбрасывается; такой сброс выбор не меняет.
                if (_syncing && value == null)
                {
                    return;
                }

                // Новый выбор пользователя отменяет удержание прежнего.
                if (!_syncing && value != null && value != _selected)
                {
                    _selectedChoice.Forget();
                }

                // A null set outside a rebuild does not call Forget, so the keeper still holds the
                // earlier choice.
                _selected = value;
                Notify();
                // CanReplace, the summary line and SchemeUses all read Selected, so each of them
                // is raised again here.
                Notify("CanReplace");
                Notify("SelectedText");
                Notify("SchemeUses");
            }
        }

        public MaterialRow Target
        {
            get { return _target; }

            set
            {
                // Same rules as Selected: a null that arrives during a rebuild is ignored, and
                // only a different non-null row picked by the user drops the held target.
                if (_syncing && value == null)
                {
                    return;
                }

                if (!_syncing && value != null && value != _target)
                {
                    _targetChoice.Forget();
                }

                _target = value;
                Notify();
                Notify("CanReplace");
            }
        }

        private string _search = string.Empty;

        public string Search
        {
            get { return _search; }
            // Null is stored as empty, and every edit refilters at once.
            set { _search = value ?? string.Empty; Notify(); ApplyFilter(); }
        }

        /// <summary>Скрыть материалы, на которые не ссылается ничего.</summary>
        private bool _onlyUnused;

        public bool OnlyUnused
        {
            get { return _onlyUnused; }
            set { _onlyUnused = value; Notify(); ApplyFilter(); }
        }

        private string _status = string.Empty;

        /// <summary>Сообщение под панелью: что удалось, чего Revit не дал, и каков счёт после.</summary>
        public string StatusText
        {
            get { return _status; }
            set { _status = value; Notify(); }
        }

        public bool CanReplace
        {
            // Replacing a material with itself is blocked by comparing Ids rather than row
            // instances.
            get { return Selected != null && Target != null && Selected.Id != Target.Id; }
        }

        public string SelectedText
        {
            get
            {
                // Example: a material "Бетон" with 12 uses gives "Бетон  ·  использований: 12".
                return Selected == null
                    ? "Материал не выбран."
                    : Selected.Name + "  ·  использований: " + Selected.Uses;
            }
        }

        public int UnusedCount
        {
            // Counted over the whole project list, not the filtered Items, so the delete command
            // stays enabled even when the search hides every unused row.
            get { return _all.Count(m => m.Uses == 0); }
        }

        public int SchemeUses
        {
            // -1 means nothing is selected, which sets it apart from a selected material with zero
            // uses.
            get { return Selected == null ? -1 : Selected.Uses; }
        }

        public string UnusedText
        {
            get
            {
                // Example: 40 materials with 3 unused give "Всего материалов: 40, без
                // использования: 3". With none unused the suffix is dropped.
                return "Всего материалов: " + _all.Count + (UnusedCount > 0 ? ", без использования: " + UnusedCount : string.Empty);
            }
        }

        /// <summary>
        /// Список без строк бывает и там, где материалы есть, и там, где их нет совсем, и это разные
        /// сообщения.
        /// </summary>
        public bool IsEmpty
        {
            get { return Items.Count == 0; }
        }

        public string EmptyText
        {
            get
            {
                // Targets holds every row that matches the search. With the unused filter on and
                // at least one match, an empty list means every match is in use; otherwise the
                // search itself matched nothing.
                return _all.Count == 0
                    ? "В проекте нет материалов"
                    : (!OnlyUnused || Targets.Count <= 0 ? "Материалов с таким именем нет" : "Неиспользуемых материалов нет");
            }
        }

        public MaterialsViewModel(UIDocument uidoc)
        {
            Items = new ObservableCollection<MaterialRow>();
            Targets = new ObservableCollection<MaterialRow>();
            _uidoc = uidoc;
            // A null UIDocument leaves _doc null, and Load and ModelChanged then return without
            // touching the model.
            _doc = uidoc == null ? null : uidoc.Document;

            // The predicates are evaluated again after ApplyFilter calls
            // InvalidateRequerySuggested. Show needs at least one counted use, and DeleteUnused
            // needs at least one zero-count material in the whole list.
            ScanCommand = new RelayCommand(_ => Load());
            RenameCommand = new RelayCommand(_ => Rename(), _ => Selected != null);
            DuplicateCommand = new RelayCommand(_ => Duplicate(), _ => Selected != null);
            ReplaceCommand = new RelayCommand(_ => Replace(), _ => CanReplace);
            ShowCommand = new RelayCommand(_ => Show(), _ => Selected != null && Selected.Uses > 0);
            DeleteUnusedCommand = new RelayCommand(_ => DeleteUnused(), _ => UnusedCount > 0);
        }

        /// <summary>Пересчитывает счёт по модели заново и заливает в список всё проектное.</summary>
        public void Load()
        {
            if (_doc == null)
            {
                return;
            }

            // The use map is replaced before the merge, because MergeRows reads every row's count
            // from it.
            _usage = MaterialCatalog.Usage(_doc);
            // With tell set to true, a lost or returned choice comes back as text, and that text
            // is placed ahead of the recount note in the status.
            string refused = MergeRows(MaterialCatalog.Rows(_doc, _usage), null, true);
            ModelWatch.Reloaded(OwnerWindow);
            StatusText = Glue.Sentences(refused, "Пересчитано по модели.");
        }

        #region Наблюдение за моделью

        public WatchMode WatchMode
        {
            get { return WatchMode.OnReturn; }
        }

        /// <summary>Свои правки модуль сводит в список сам.</summary>
        public bool WatchOwnEdits
        {
            get { return false; }
        }

        public bool Matters(ModelChange change)
        {
            if (change == null)
            {
                return false;
            }

            // Any added or modified element may carry a material, so these always count as
            // relevant.
            if (change.Whole || change.Added.Count > 0 || change.Modified.Count > 0)
            {
                return true;
            }

            // Удалён элемент, который числился в карте использований, или материал из списка.
            if (change.Deleted.Any(id => _usage.Knows(id.Number())))
            {
                return true;
            }

            // The last case is that a material row itself was deleted.
            return change.DeletedAny(_all.Select(m => m.Id));
        }

        public void ModelChanged(ModelChange change)
        {
            if (_doc == null || !Matters(change))
            {
                return;
            }

            if (change.Whole)
            {
                RecountAll();
                return;
            }

            // Deleted ids are kept apart from the touched list and passed to Recount separately.
            var touched = change.Added.Concat(change.Modified).ToList();
            IReadOnlyList<ElementId> gone = change.Deleted;

            // Материал задают и типы. Если изменённых типов немного, пересчитываются их экземпляры;
            // иначе быстрее пересчитать всю модель.
            var types = change.ChangedOf(typeof(ElementType)).Where(change.IsModified).Select(id => _doc.GetElement(id) as ElementType).Where(t => t != null).ToList();
            // Example: 5 edited types have their instances collected, while 21 or more give null
            // and a full recount.
            List<ElementId> users = types.Count > 20 ? null : MaterialCatalog.InstancesOf(_doc, types);

            if (users == null)
            {
                RecountAll();
                return;
            }

            // ready holds the numbers already in touched, so an instance that was itself edited is
            // not added a second time.
            var ready = new HashSet<long>(touched.Select(e => e.Number()));
            foreach (ElementId inst in users)
            {
                if (ready.Add(inst.Number()))
                {
                    touched.Add(inst);
                }
            }

            MaterialCatalog.Recount(_doc, _usage, touched, gone);

            // Only changed materials are rebuilt as rows. Together with the deleted material ids
            // they form the scope passed to MergeRows.
            List<MaterialRow> fresh = MaterialCatalog.RowsOf(change.ChangedOf(typeof(Material)).Select(id => _doc.GetElement(id) as Material), _usage);
            var ids = new HashSet<long>(fresh.Select(r => r.Id.Number()));
            ids.UnionWith(change.DeletedOf(_all.Select(m => m.Id)).Select(e => e.Number()));

            MergeRows(fresh, ids, true);
        }

        /// <summary>
        /// Пересчитывает счёт по всей модели заново и сводит ряды. Возвращает сообщение об ушедшем
        /// или вернувшемся выборе, если оно было.
        /// </summary>
        private string RecountAll()
        {
            // Unlike Load, this sets no recount note and does not call ModelWatch.Reloaded;
            // DeleteUnused makes that call itself.
            _usage = MaterialCatalog.Usage(_doc);
            return MergeRows(MaterialCatalog.Rows(_doc, _usage), null, true);
        }

        /// <summary>
        /// Сводит свежие строки со списком, обновляет счёт и восстанавливает удержанный выбор.
        /// </summary>
        private string MergeRows(List<MaterialRow> fresh, ICollection<long> scope, bool tell)
        {
            // Карта использований обновляется до этой сверки и уже пересчитана по модели.
            MergeResult<MaterialRow> merged = RowSync.Merge(_all, fresh,
                scope,
                r => r.Id.Number(), r => r.Id.Number(), r => r,
                (row, update) => row.Update(update), null);

            // Counts are refreshed on every merged row, not only those in scope, so counts shifted
            // by a partial recount also appear on untouched materials.
            foreach (MaterialRow row in merged.Rows)
            {
                row.Uses = _usage.Count(row.Id.Number());
            }

            // Sorting with the current culture after the merge puts new or renamed rows in name
            // order.
            _all = merged.Rows.OrderBy(m => m.Name, StringComparer.CurrentCulture).ToList();

            var lost = new List<string>();
            var back = new List<string>();
            MaterialRow nextSelected = Follow(_selectedChoice, _selected,
                "Материал «{0}» удалён в модели.",
                "Материал «{0}» снова в модели и выбран.",
                tell ? lost : null, back);
            // The target's loss message is suppressed when it is the same row as the selection, so
            // one deleted material is reported once.
            MaterialRow nextTarget = Follow(_targetChoice, _target,
                _target == _selected ? null : "Материал для замены «{0}» удалён в модели.",
                "Материал для замены «{0}» снова в модели.",
                tell ? lost : null, back);
            // The fields are assigned directly so the keepers are not reset by the setters;
            // ApplyFilter then restores them only if visible.
            _selected = nextSelected;
            _target = nextTarget;
            ApplyFilter();
            Notify("SelectedText");

            // The status line is overwritten only when Said returns text.
            string said = ReturnNotes.Said(lost, back);
            if (said != null)
            {
                StatusText = said;
            }

            return said;
        }

        private MaterialRow Follow(ChoiceKeeper<long> keeper, MaterialRow current, string gone, string returned, List<string> lost, List<string> back)
        {
            long key;
            // The keeper is given whether a row is current, that row's number (0 when there is
            // none) and the numbers still in the rebuilt list.
            switch (keeper.Next(current != null, current == null ? 0 : current.Id.Number(), _all.Select(m => m.Id.Number()), out key))
            {
                case ChoiceStep.Kept:
                    // The fresh row instance for the same number is returned, because the previous
                    // instance may no longer be in _all.
                    return _all.First(m => m.Id.Number() == key);
                case ChoiceStep.Returned:
                    MaterialRow revived = _all.First(m => m.Id.Number() == key);
                    back.Add(string.Format(returned, revived.Name));
                    return revived;
                // A loss note is added only when notes are wanted and a template was given; either
                // way the choice becomes null.
                case ChoiceStep.Replaced:
                    if (lost != null && gone != null)
                    {
                        lost.Add(string.Format(gone, current.Name));
                    }
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Раскладывает полный список по поиску и фильтру неиспользуемых; выбор остаётся, если его
        /// строка видна.
        /// </summary>
        private void ApplyFilter()
        {
            // The needle is trimmed, and an empty needle matches everything. A match is a
            // case-insensitive substring of Display under the current culture.
            string needle = Search.Trim();
            List<MaterialRow> matching = _all
                .Where(material => needle.Length == 0 || material.Display.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0)
                .ToList();
            // Targets take every match, while Items also apply the unused filter, so a material in
            // use can still be chosen as the replacement.
            List<MaterialRow> shown = matching.Where(material => !OnlyUnused || material.Uses == 0).ToList();

            // The current choices are saved first, because while the collections change the bound
            // controls may set Selected or Target to null.
            MaterialRow keptSelected = _selected;
            MaterialRow keptTarget = _target;
            _syncing = true;
            try
            {
                RowSync.Apply(Items, shown);
                RowSync.Apply(Targets, matching);
            }
            finally
            {
                _syncing = false;
            }

            // A choice is restored only if its row is still visible; otherwise it becomes null,
            // which outside syncing does not clear the keeper.
            Selected = keptSelected != null && Items.Contains(keptSelected) ? keptSelected : null;
            Target = keptTarget != null && Targets.Contains(keptTarget) ? keptTarget : null;
            Notify("UnusedCount");
            Notify("UnusedText");
            Notify("IsEmpty");
            Notify("EmptyText");
            // Refreshes command enablement, since the counts and the selection may have changed.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>Перечитывает материалы проекта с текущей картой использований, без сообщений.</summary>
        private void SyncMaterials()
        {
            // With tell set to false no loss notes are made after the module's own edits, though
            // return notes can still change the status.
            MergeRows(MaterialCatalog.Rows(_doc, _usage), null, false);
        }

        #endregion

        #region Действия строки

        /// <summary>Переименовать материал в проекте.</summary>
        private void Rename()
        {
            string updated = NameInput.Ask(OwnerWindow, "Новое имя материала", Selected.Name, "AlraDex");
            // Blank input or an unchanged name leaves the model untouched.
            if (string.IsNullOrWhiteSpace(updated) || updated == Selected.Name)
            {
                return;
            }

            // The module's own edits are not watched, so the list is resynced here with the
            // current use map.
            Report(MaterialCatalog.Rename(_doc, Selected.Id, updated), "Переименовано");
            SyncMaterials();
        }

        /// <summary>Копия выбранного материала под новым именем.</summary>
        private void Duplicate()
        {
            string copy = NameInput.Ask(OwnerWindow, "Имя копии", Selected.Name + " (копия)", "AlraDex");
            // A blank name creates no copy.
            if (string.IsNullOrWhiteSpace(copy))
            {
                return;
            }

            Report(MaterialCatalog.Duplicate(_doc, Selected.Id, copy), "Создано копий");
            SyncMaterials();
        }

        /// <summary>
        /// Свод дубля: источник заменяется отовсюду, счёт пересчитывается точечно. Опасное действие,
        /// без подтверждения не обходится.
        /// </summary>
        private void Replace()
        {
            // Nothing is changed unless the user confirms the dialog.
            if (!TelretiaDialog.Confirm(OwnerWindow, "Везде, где стоит «" + Selected.Name + "», поставить «" + Target.Name + "»?\n\n" +
                    "Правятся параметры элементов и типов и слои в составе конструкций. Покраска граней " +
                    "не трогается, её пришлось бы снимать и наносить заново.",
                Title_))
            {
                return;
            }

            MaterialOpResult result = MaterialCatalog.Replace(_doc, Selected.Id, Target.Id);
            Report(result, "Изменено элементов");
            // Only the elements the replacement touched are recounted before the resync.
            MaterialCatalog.Recount(_doc, _usage, result.Affected, null);
            SyncMaterials();
        }

        private void Show()
        {
            // Users returns instances, so a material used only through types gives an empty list
            // even though Uses is positive.
            List<ElementId> users = MaterialCatalog.Users(_doc, Selected.Id);
            if (users.Count == 0)
            {
                TelretiaDialog.Message(OwnerWindow, "Экземпляров с этим материалом в модели нет: он задан только на уровне типов.", Title_);
                return;
            }

            try
            {
                // Selecting the elements and then showing them in the view can throw, and the
                // error text is then shown in a dialog.
                _uidoc.Selection.SetElementIds(users);
                _uidoc.ShowElements(users);
                StatusText = "Показано элементов: " + users.Count;
            }
            catch (Exception ex)
            {
                TelretiaDialog.Message(OwnerWindow, RevitErrors.Explain(ex), Title_);
            }
        }

        /// <summary>
        /// Удаляет материалы без счётчика, предварительно пересчитав его по модели: счётчик не видит
        /// материалов внутри вложенных семейств, и такие Revit отказывается удалять, сообщая об этом.
        /// </summary>
        private void DeleteUnused()
        {
            // A full recount comes first, so the unused list matches the model as it is now; its
            // message joins the status or the confirmation prompt.
            string refreshed = RecountAll();
            ModelWatch.Reloaded(OwnerWindow);

            List<ElementId> unused = _all.Where(m => m.Uses == 0).Select(m => m.Id).ToList();
            if (unused.Count == 0)
            {
                StatusText = Glue.Sentences(refreshed, "Материалов без использования нет: счёт пересчитан по модели.");
                return;
            }

            if (!TelretiaDialog.Confirm(OwnerWindow, (refreshed == null ? string.Empty : refreshed + "\n") + 
                    "Удалить материалы без использования: " + unused.Count + " шт.?\n\n" +
                    "Счётчик не видит материалов внутри вложенных семейств, на такие Revit откажет, и они останутся.",
                Title_))
            {
                return;
            }

            // Materials Revit refuses to delete come back as failures and are shown in a dialog by
            // Report.
            Report(MaterialCatalog.DeleteUnused(_doc, unused), "Удалено");
            SyncMaterials();
        }

        /// <summary>Пишет итог операции в строку состояния, отказы показывает диалогом.</summary>
        private void Report(MaterialOpResult result, string what)
        {
            // Example: Done 3 and Skipped 1 give "Удалено: 3, пропущено: 1".
            string line = what + ": " + result.Done;
            if (result.Skipped > 0)
            {
                line += ", пропущено: " + result.Skipped;
            }
            if (result.NotChanged > 0)
            {
                line += ", не заменено: " + result.NotChanged;
            }

            StatusText = line;
            if (result.Failures.Count == 0)
            {
                return;
            }

            // At most 14 failure lines are listed in the dialog, below the summary line.
            TelretiaDialog.Message(OwnerWindow, line + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(14)), Title_);
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify([CallerMemberName] string name = null)
        {
            // The handler is copied to a local, so it cannot become null between the check and the
            // call.
            PropertyChangedEventHandler changed = PropertyChanged;
            if (changed != null)
            {
                changed(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
