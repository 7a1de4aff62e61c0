/*
 * Drives one window that serves either splitting by level or writing the floor and section into
 * parameters, fixed by the tool value given to the constructor. The set of elements a run works on
 * is the held selection, or, for filling over the whole model, every non-type element whose
 * category has material quantities. Collect rebuilds that set and Describe turns it into ScopeText
 * and change notices. ModelChanged and RevitChanged keep the set current: ModelChanged updates it
 * in place where it can, and RevitChanged recollects after a return when the selection differs.
 * Run acts on the current set and then reports deleted elements through _gone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Elements;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.LevelTools.Services;
using App.Cells;
using LevelTool = App.Cells.CellFillMode;

using Element = Autodesk.Revit.DB.Element;

namespace AlraDex.LevelTools.ViewModels
{
    /// <summary>
    /// Only forwards both delegates to RevitCommand; with no canExecute given, the base receives
    /// null.
    /// </summary>
    public class RelayCommand : RevitCommand
    {
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute) { }
    }

    /// <summary>
    /// Два инструмента в одном окне: «Разделить по уровням» работает на выделении,
    /// «Этаж и секция в параметр» на всей модели или только на выделенном.
    /// </summary>
    public class LevelToolsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>
        /// Caption used for every dialog this view model opens.
        /// </summary>
        private const string Title_ = "AlraDex: Этажи";

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly LevelTool _tool;

        /// <summary>
        /// Elements in the set while FollowsSelection is true; emptied in whole-model mode.
        /// </summary>
        private readonly HeldElements<Element> _held = new HeldElements<Element>();

        /// <summary>
        /// Elements found by the last whole-model Collect; Run uses this list as its targets in
        /// that mode.
        /// </summary>
        private List<Element> _all = new List<Element>();

        /// <summary>
        /// Numeric ids of the whole-model set; CountedChanged edits them on each model change
        /// without rebuilding _all, so the count can change between collections, and Run recollects
        /// before using _all.
        /// </summary>
        private readonly HashSet<long> _allNumbers = new HashSet<long>();

        /// <summary>
        /// Ids of the section elements, kept so that deleting one of them can be noticed and the
        /// section data reread.
        /// </summary>
        private HashSet<long> _sectionNumbers = new HashSet<long>();
        /// <summary>
        /// Selection ids seen at the last Collect in selection mode; null in whole-model mode,
        /// which forces a recollect on the next ReadSelection.
        /// </summary>
        private HashSet<long> _selectionSeen;
        /// <summary>
        /// Tells whether a newly added element joins the whole-model count; null in selection mode,
        /// and then Counted is false for every id.
        /// </summary>
        private ElementFilter _counted;

        /// <summary>
        /// Remembers ids that were removed as deleted, so later messages can mention them; Collect
        /// clears it.
        /// </summary>
        private readonly GoneNotice<long> _gone = ReturnNotes.Notice();

        public WatchMode WatchMode
        {
            // Split reacts at once to model changes, while filling waits until the user returns to
            // the window.
            get => _tool == LevelTool.Split ? WatchMode.Immediately : WatchMode.OnReturn;
        }

        public bool WatchOwnEdits => false;

        /// <summary>
        /// Split always follows the selection; filling follows it only when WholeModel is off.
        /// </summary>
        public bool FollowsSelection => _tool == LevelTool.Split || !WholeModel;

        /// <param name="selected">Что выделено сейчас.</param>
        private void ReadSelection(ICollection<ElementId> selected)
        {
            // In whole-model mode the selection has no effect on the set, so nothing is read.
            if (_doc == null || !FollowsSelection)
            {
                return;
            }

            // Deleted held elements are dropped before the comparison, so their loss is counted
            // even when the selection itself did not change.
            int dropped = DropDead();

            // The ids are compared as sets, so order does not matter and a null selection counts
            // as empty; a different selection rebuilds everything, while a same one with drops
            // only redraws the text.
            HashSet<long> numbers = new HashSet<long>((selected ?? new List<ElementId>()).Select(ElementIds.Number));
            if (_selectionSeen == null || !numbers.SetEquals(_selectionSeen))
            {
                Collect();
            }
            else if (dropped > 0)
            {
                Describe();
            }

            if (dropped > 0)
            {
                // The deletion note is set in both branches, after Collect or Describe has already
                // run.
                StatusText = ReturnNotes.Deleted(dropped);
            }
        }

        private HashSet<long> SelectionNumbers()
        {
            // If the selection cannot be read, an empty set is returned, which later reads as a
            // change.
            try { return new HashSet<long>(_uidoc.Selection.GetElementIds().Select(ElementIds.Number)); }
            catch { return new HashSet<long>(); }
        }

        public ICommand ScanCommand { get; }
        public ICommand PickCommand { get; }
        public ICommand RunCommand { get; }

        /// <summary>
        /// Filling starts with the whole model.
        /// </summary>
        private bool _wholeModel = true;

        public bool IsSplit => _tool == LevelTool.Split;
        public bool IsFill => _tool == LevelTool.Fill;
        public string Title => IsSplit ? "Разделить по уровням" : "Этаж и секция в параметр";

        public string Hint => IsSplit
            ? "Режет выделенные стены и колонны по границам уровней: каждый кусок получает свои низ и верх. Тип, параметры экземпляра, рабочий набор и стадия сохраняются. Стены с проёмами пропускаются: окна и двери принадлежат стене и были бы удалены вместе с ней."
            : "Записывает этаж и секцию в текстовый параметр экземпляра. Этаж определяется по привязке к уровню, а при её отсутствии, по ближайшему уровню снизу. Секция берётся из областей видимости. Пустое поле: не записывать.";

        /// <summary>Куда писать этаж. Пустое поле: этаж не писать.</summary>
        private string _levelParameter;
        public string LevelParameter
        {
            get => _levelParameter;
            set
            {
                _levelParameter = value;
                Notify(nameof(LevelParameter));
                // CanRun and the scheme flags change with the field, because an empty name means
                // that value is not written.
                Notify(nameof(CanRun));
                NotifyScheme();
            }
        }

        /// <summary>Куда писать секцию. Пустое поле: секцию не писать.</summary>
        private string _sectionParameter;
        public string SectionParameter
        {
            get => _sectionParameter;
            set
            {
                _sectionParameter = value;
                Notify(nameof(SectionParameter));
                Notify(nameof(CanRun));
                NotifyScheme();
            }
        }

        /// <summary>Обрабатывать всю модель или только выделенное. По умолчанию: вся модель.</summary>
        public bool WholeModel
        {
            get => _wholeModel;
            set
            {
                // Without this guard, setting the same value would queue a needless reload.
                if (_wholeModel == value)
                {
                    return;
                }
                _wholeModel = value;
                Notify(nameof(WholeModel));
                Notify(nameof(SelectionOnly));
                // Load is not called here; it is posted to RevitQueue with the window and a label,
                // and the set is rebuilt for the new mode when that work runs.
                AlraDex.Core.RevitQueue.Post(OwnerWindow, _ => Load(), "состав для записи этажа");
            }
        }

        public bool SelectionOnly
        {
            get => !_wholeModel;
            // Setting false does nothing; only true switches off WholeModel, and the way back is
            // through WholeModel itself.
            set { if (value) WholeModel = false; }
        }

        public bool HasSections { get; private set; }

        public bool WritesLevel => !string.IsNullOrWhiteSpace(LevelParameter);

        /// <summary>
        /// Section writing needs both a name and sections in the model; a typed name alone is not
        /// enough.
        /// </summary>
        public bool WritesSection => HasSections && !string.IsNullOrWhiteSpace(SectionParameter);

        public bool HasComposition => CompositionCount > 0;

        private void NotifyScheme()
        {
            Notify(nameof(WritesLevel));
            Notify(nameof(WritesSection));
            Notify(nameof(HasComposition));
        }

        public string SectionsHint => HasSections
            ? "Области видимости в модели есть, секция берётся из них."
            : "Областей видимости в модели нет, писать секцию не из чего.";

        private string _status = string.Empty;
        public string StatusText
        {
            get => _status;
            set { _status = value; Notify(nameof(StatusText)); }
        }

        public string ScopeText { get; private set; } = string.Empty;

        public Window OwnerWindow { get; set; }

        /// <summary>
        /// True only when filling from the selection and nothing is held.
        /// </summary>
        public bool NothingPicked => IsFill && !WholeModel && _held.Count == 0;

        /// <summary>Сколько элементов попадёт при запуске.</summary>
        private int CompositionCount => FollowsSelection ? _held.Count : _allNumbers.Count;

        /// <summary>
        /// Split needs only a non-empty set; filling also needs at least one parameter name.
        /// Example: filling 12 elements with both fields blank gives false.
        /// </summary>
        public bool CanRun => CompositionCount > 0
            && (IsSplit || !string.IsNullOrWhiteSpace(LevelParameter) || !string.IsNullOrWhiteSpace(SectionParameter));

        public LevelToolsViewModel(UIDocument uidoc, LevelTool tool)
        {
            _uidoc = uidoc;
            _doc = uidoc?.Document;
            _tool = tool;
            // Only RunCommand has a condition, and it reuses CanRun.
            ScanCommand = new RelayCommand(_ => Load());
            PickCommand = new RelayCommand(_ => Pick());
            RunCommand = new RelayCommand(_ => Run(), _ => CanRun);
        }

        public void Load()
        {
            if (_doc == null)
            {
                return;
            }
            // The parameter list and section data are refreshed before Collect, so the Describe at
            // the end sees the current HasSections.
            if (IsFill)
            {
                SyncNames();
                ReadSections();
            }
            Collect();
        }

        private void ReadSections()
        {
            HasSections = LevelParamService.HasSections(_doc);
            _sectionNumbers = new HashSet<long>(LevelParamService.SectionIds(_doc).Select(ElementIds.Number));
            Notify(nameof(HasSections));
            Notify(nameof(SectionsHint));
            NotifyScheme();
        }

        public bool Matters(ModelChange change)
        {
            // Order of checks: null never matters, a whole-model change always does, then what the
            // set depends on in the current mode, and for filling also parameter elements and
            // sections.
            if (change == null)
            {
                return false;
            }
            if (change.Whole)
            {
                return true;
            }

            if (FollowsSelection ? HeldTouched(change) : CountedTouched(change))
            {
                return true;
            }

            return IsFill && (ParametersTouched(change) || SectionsTouched(change));
        }

        public void ModelChanged(ModelChange change)
        {
            if (_doc == null || !Matters(change))
            {
                return;
            }

            // Parameter names and section data are updated before the set, whatever mode is
            // active.
            if (IsFill)
            {
                ListsChanged(change);
            }

            if (FollowsSelection)
            {
                // Sync compares the change with the held elements and reports which were deleted
                // and which came back through undo.
                HeldChange heldChange = _held.Sync(change);
                // Deleted ids are also taken out of _selectionSeen; otherwise the next
                // ReadSelection would see a smaller Revit selection as a new one and run a full
                // Collect, which would clear _gone.
                Forget(heldChange.Deleted);
                if (!heldChange.Any)
                {
                    return;
                }

                Describe();
                _gone.Gone(string.Empty, heldChange.Deleted);
                _gone.Back(heldChange.Restored);
                string note = Glue.Sentences(ReturnNotes.Deleted(heldChange.Deleted.Count), ReturnNotes.Returned(heldChange.Restored.Count));
                // StatusText is replaced only when Glue.Sentences returns text; Deleted and
                // Returned give null for zero.
                if (note != null)
                {
                    StatusText = note;
                }
                return;
            }

            // In whole-model mode a whole change is recollected, and otherwise only the ids are
            // edited; ScopeText is redrawn only when the id set really changed.
            if (change.Whole)
            {
                Collect();
            }
            else if (CountedChanged(change))
            {
                Describe();
            }
        }

        public void RevitChanged(RevitChange change)
        {
            // Only a return to the window is handled; other Revit events leave the set alone.
            if (change == null || !change.Returned)
            {
                return;
            }
            ReadSelection(change.SelectedIds());
        }

        private bool HeldTouched(ModelChange change)
        {
            return _held.Touches(change, IsSplit);
        }

        private bool CountedTouched(ModelChange change)
        {
            // A deleted id matters only if it was counted; an added one matters only if it passes
            // the counted filter.
            if (change.Deleted.Any(id => _allNumbers.Contains(ElementIds.Number(id))))
            {
                return true;
            }
            return change.Added.Any(Counted);
        }

        private bool CountedChanged(ModelChange change)
        {
            bool changed = false;
            foreach (ElementId id in change.Deleted)
            {
                // The |= keeps the loops going over every id; an id that was not in the set
                // returns false and leaves changed as it was.
                changed |= _allNumbers.Remove(ElementIds.Number(id));
            }
            foreach (ElementId id in change.Added.Where(Counted))
            {
                changed |= _allNumbers.Add(ElementIds.Number(id));
            }
            return changed;
        }

        private bool Counted(ElementId id)
        {
            try
            {
                // Any exception from the filter, for example for an id that no longer resolves,
                // counts as not counted.
                return _counted != null && _counted.PassesFilter(_doc, id);
            }
            catch { return false; }
        }

        /// <summary>
        /// A change with empty Added, Modified and Deleted lists also counts, so the parameter list
        /// is refreshed rather than left stale.
        /// </summary>
        private static bool ParametersTouched(ModelChange change)
        {
            return change.Touches(typeof(ParameterElement))
                || change.Added.Count == 0 && change.Modified.Count == 0 && change.Deleted.Count == 0;
        }

        private bool SectionsTouched(ModelChange change)
        {
            // A deleted section is found through the saved ids.
            return change.Touches(BuiltInCategory.OST_VolumeOfInterest)
                || change.Deleted.Any(id => _sectionNumbers.Contains(ElementIds.Number(id)));
        }

        private void Forget(ICollection<long> deleted)
        {
            if (deleted == null || deleted.Count == 0)
            {
                return;
            }
            if (_selectionSeen != null)
            {
                _selectionSeen.ExceptWith(deleted);
            }
        }

        private int DropDead()
        {
            // A snapshot from before DropDead is needed to find which ids went. Example: held 1,
            // 2, 3 and 1, 3 left gives deleted [2].
            List<long> held = _held.Ids.Select(ElementIds.Number).ToList();
            int dropped = _held.DropDead();
            if (dropped == 0)
            {
                return 0;
            }

            HashSet<long> left = new HashSet<long>(_held.Ids.Select(ElementIds.Number));
            List<long> deleted = held.Where(number => !left.Contains(number)).ToList();
            Forget(deleted);
            _gone.Gone(string.Empty, deleted);
            return dropped;
        }

        private void ListsChanged(ModelChange change)
        {
            if (change.Whole || ParametersTouched(change))
            {
                // Rebuilding the offered names can change the bound text, so the rebuild runs
                // inside KeepTyped.
                KeepTyped(() => NameList.Add(Parameters, LevelParamService.TextParameters(_doc)));
            }
            if (change.Whole || SectionsTouched(change))
            {
                ReadSections();
            }
        }

        /// <summary>После пересборки списка набранный текст остаётся на месте.</summary>
        private void KeepTyped(Action change)
        {
            // The typed values are saved before the change and put back through the setters only
            // if the change altered them, so the bindings and CanRun are notified.
            string level = _levelParameter;
            string section = _sectionParameter;
            change();
            if (_levelParameter != level)
            {
                LevelParameter = level;
            }
            if (_sectionParameter != section)
            {
                SectionParameter = section;
            }
        }

        private void SyncNames()
        {
            // The list starts from the model's text parameters, compared by current culture; a
            // typed name is kept only when it is already in Parameters, and the result is sorted
            // by the same comparison.
            HashSet<string> wanted = new HashSet<string>(LevelParamService.TextParameters(_doc), StringComparer.CurrentCulture);
            foreach (string typed in new[] { _levelParameter, _sectionParameter })
            {
                if (!string.IsNullOrWhiteSpace(typed) && Parameters.Contains(typed))
                {
                    wanted.Add(typed);
                }
            }

            List<string> list = wanted.OrderBy(n => n, StringComparer.CurrentCulture).ToList();
            KeepTyped(() => NameList.Sync(Parameters, list));
        }

        /// <summary>Собирает то, что войдёт в запуск: выделение или всю модель.</summary>
        private void Collect()
        {
            // Deleted-element notes belong to the old set, so they are cleared before the new one
            // is built.
            _gone.Clear();
            if (FollowsSelection)
            {
                _held.Set(DependencyAnalyzer.GetSelectedElements(_uidoc));
                _selectionSeen = SelectionNumbers();
                // Selection mode resets all whole-model state so Counted and CompositionCount
                // cannot use stale data.
                _all = new List<Element>();
                _allNumbers.Clear();
                _counted = null;
                Describe();
                return;
            }

            HashSet<long> seen = new HashSet<long>();
            _all = new List<Element>();
            // Types are left out, and an element without a category or without material quantities
            // is skipped; the category ids of the kept elements are collected for the filter.
            FilteredElementCollector collector = new FilteredElementCollector(_doc).WhereElementIsNotElementType();
            foreach (Element element in collector)
            {
                Category category = element.Category;
                if (category == null || !category.HasMaterialQuantities)
                {
                    continue;
                }
                _all.Add(element);
                seen.Add(ElementIds.Number(category.Id));
            }
            _allNumbers.Clear();
            _allNumbers.UnionWith(_all.Select(e => ElementIds.Number(e.Id)));
            _counted = CountedFilter(_doc, seen);
            // Whole-model mode empties the held set and _selectionSeen, so a later switch to
            // selection always starts anew.
            _held.Set(null);
            _selectionSeen = null;
            Describe();
        }

        private static ElementFilter CountedFilter(Document doc, HashSet<long> seen)
        {
            // Categories found in the model are merged with those in the document settings that
            // have material quantities; if reading the settings fails, the found categories are
            // still used.
            HashSet<long> categories = new HashSet<long>(seen);
            try
            {
                foreach (Category category in doc.Settings.Categories)
                {
                    if (category != null && category.HasMaterialQuantities)
                    {
                        categories.Add(ElementIds.Number(category.Id));
                    }
                }
            }
            catch { }

            List<ElementId> ids = categories.Select(ElementIds.From).Where(id => id != null).ToList();
            // With no category ids there is no filter, and Counted then rejects every added
            // element.
            if (ids.Count == 0)
            {
                return null;
            }

            // ElementIsElementTypeFilter with true inverts the test, so like the collector it
            // keeps only non-type elements.
            return new LogicalAndFilter(
                new ElementMulticategoryFilter(ids),
                new ElementIsElementTypeFilter(true));
        }

        private void Describe()
        {
            if (IsSplit)
            {
                ReadOnlyCollection<Element> chosen = _held.Items;
                // A null from GetBlockingReason means the element can be split; any text is the reason it
                // cannot.
                int suitable = chosen.Count(e => DependencyAnalyzer.GetBlockingReason(e) == null);
                // Example: 5 selected, 3 without a blocking reason gives "Выделено: 5, подходит:
                // 3".
                ScopeText = chosen.Count == 0
                    ? "Ничего не выделено. Нажмите «Выбрать в модели» и укажите стены или колонны."
                    : "Выделено: " + chosen.Count + ", подходит: " + suitable;
            }
            else if (WholeModel)
            {
                ScopeText = "Вся модель: элементов " + _allNumbers.Count;
            }
            else
            {
                ScopeText = _held.Count == 0
                    ? "Ничего не выделено. Нажмите «Выбрать в модели» и укажите элементы."
                    : "Выделено элементов: " + _held.Count;
            }
            // Every flag that depends on the set is notified here, so each caller of Describe
            // keeps the window current.
            Notify(nameof(ScopeText));
            Notify(nameof(NothingPicked));
            Notify(nameof(CanRun));
            NotifyScheme();
        }

        /// <summary>Пополняет выделение, а не подменяет его.</summary>
        private void Pick()
        {
            var result = ModelPicker.Pick(OwnerWindow, _uidoc,
                IsSplit
                    ? "Выберите стены и колонны, они добавятся к уже выбранным. Esc: закончить."
                    : "Выберите элементы, они добавятся к уже выбранным. Esc: закончить.", null);
            // On a picking error a message is shown and the set stays as it was.
            if (!string.IsNullOrEmpty(result.Error))
            {
                TelretiaDialog.Message(OwnerWindow, result.Error, Title_);
                return;
            }
            if (!result.Changed)
            {
                return;
            }
            if (IsFill)
            {
                // Picking while filling switches to selection mode; if this changes WholeModel,
                // its setter also posts a Load, and Collect below already rebuilds the set now.
                WholeModel = false;
            }
            Collect();
            StatusText = result.Summary;
        }

        private void Run()
        {
            List<Element> targets;
            if (FollowsSelection)
            {
                // Elements deleted since the last check are dropped before the targets are taken,
                // and the user is told how many.
                int dropped = DropDead();
                if (dropped > 0)
                {
                    Describe();
                    StatusText = ReturnNotes.Deleted(dropped);
                }

                targets = _held.Items.ToList();
            }
            else
            {
                // The whole-model list is collected again so that the run works on the model as it
                // is now.
                Collect();
                targets = _all;
            }

            if (targets.Count == 0)
            {
                return;
            }

            if (IsSplit)
            {
                // Suitability is checked again at run time, because the model may have changed
                // since Describe.
                List<Element> suitable = targets.Where(e => DependencyAnalyzer.GetBlockingReason(e) == null).ToList();
                if (suitable.Count == 0)
                {
                    TelretiaDialog.Message(OwnerWindow, _gone.Tell("Среди выделенного нет ни одной подходящей стены или колонны."), Title_);
                    return;
                }
                // Tell with no argument gives the note about deleted elements, or null, and it is
                // placed in front of the confirmation.
                string lead = _gone.Tell();
                if (!TelretiaDialog.Confirm(OwnerWindow, (lead != null ? lead + "\n" : string.Empty)
                    + "Разделить по уровням: " + suitable.Count + " шт.?\n\nКаждый исходный элемент будет заменён набором кусков по этажам.", Title_))
                {
                    return;
                }
                PieceReport result = DependencyAnalyzer.Split(_doc, suitable);
                StatusText = result.Summary;
                Show(result.Failures, result.Summary);

                // The originals are replaced by pieces, so the set is rebuilt after the split.
                Collect();
                return;
            }

            // A blank parameter name passes through unchanged; per the hint, a blank field means
            // that value is not written.
            ParamFillResult fill = LevelParamService.Fill(_doc, targets, LevelParameter, SectionParameter);
            StatusText = _gone.Tell(fill.Summary);
            Show(fill.Failures, fill.Summary);
        }

        private void Show(System.Collections.Generic.List<string> failures, string summary)
        {
            // A dialog appears only when something failed, and it lists at most the first 10
            // failure texts under the summary.
            if (failures.Count == 0)
            {
                return;
            }
            TelretiaDialog.Message(OwnerWindow, summary + System.Environment.NewLine + System.Environment.NewLine
                + string.Join(System.Environment.NewLine, failures.Take(10)), Title_);
        }

        /// <summary>
        /// The names offered for both fields; NameList rebuilds it from the model's text
        /// parameters.
        /// </summary>
        public ObservableCollection<string> Parameters { get; } = new ObservableCollection<string>();

        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify([CallerMemberName] string name = null)
        {
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot cause a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// Что сказать человеку о выбранных элементах, удалённых в модели или возвращённых отменой.
    /// </summary>
    public static class ReturnNotes
    {
        /// <summary>
        /// Zero or a negative count gives null, so callers can skip the note; one element gets its
        /// own wording.
        /// </summary>
        public static string Deleted(int count) => count <= 0 ? null
            : count == 1
                ? "Один из выбранных элементов удалён в модели и убран из состава."
                : "Удалено в модели выбранных элементов: "
                    + count.ToString(CultureInfo.CurrentCulture) + ", они убраны из состава.";

        public static string Returned(int count) => count > 0
            ? "Отмена вернула в состав выбранных элементов: "
                + count.ToString(CultureInfo.CurrentCulture) + "."
            : null;

        /// <summary>
        /// The kind argument from GoneNotice is ignored; only the count chooses the deletion text,
        /// and Glue.Sentences joins the parts.
        /// </summary>
        public static GoneNotice<long> Notice() => new GoneNotice<long>(
            (kind, count) => Deleted(count), Glue.Sentences);
    }
}
