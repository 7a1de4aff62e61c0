/*
 * Keeps a Revit tool's working set of elements, counts and run state current in one of two modes,
 * Split or Fill, chosen by the RegionAction given to the constructor. The set comes from the Revit
 * selection whenever FollowsSelection is true. Otherwise it holds every non-type element whose
 * category has material quantities. ModelChanged and RevitChanged take outside change events and
 * either patch the active set in place or call Reload, and each path ends in UpdateScope to
 * refresh the bound text and run state. Run acts on the set: Split confirms and processes the
 * elements for which ElementTools.A returns null, and Fill passes them with the chosen parameter
 * names to LevelHelper.A. StatusMessages builds the count-based texts used for status and for the
 * _gone tracker.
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
using App.Strings;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;

namespace App.Regions
{
	public partial class LevelViewModel : INotifyPropertyChanged, IWatchesModel, ILevelView, IFollowsRevit
	{
		private readonly UIDocument _uidoc;

		private readonly Document _doc;

		private readonly RegionAction _tool;

		/// <summary>
		/// Numbers of the Revit selection as read by the last selection-mode Reload. It is null in
		/// whole-model mode, so the next selection event always forces a Reload.
		/// </summary>
		private HashSet<long> _selectionSeen;

		/// <summary>
		/// Filter that decides whether an added element joins _allNumbers. It is null in selection
		/// mode, and then IsCounted is false for every id.
		/// </summary>
		private ElementFilter _counted;

		private string _levelParameter;

		private string _sectionParameter;

		public Window OwnerWindow { get; set; }

		/// <summary>
		/// Element set used whenever FollowsSelection is true.
		/// </summary>
		private readonly ElementSelection<Element> _held = new ElementSelection<Element>();

		private List<Element> _all = new List<Element>();

		/// <summary>
		/// Id numbers of _all, patched by UpdateAllNumbers between reloads. Its count can therefore
		/// drift from _all, which is why Run reloads before using _all.
		/// </summary>
		private readonly HashSet<long> _allNumbers = new HashSet<long>();

		/// <summary>
		/// Numbers from LevelHelper.B, kept so that IsSection can spot deletions of them.
		/// </summary>
		private HashSet<long> _sectionNumbers = new HashSet<long>();

		/// <summary>
		/// ModelChanged and PruneHeld feed it the numbers of dropped or restored elements, Run
		/// merges its text into messages, and Reload calls its B first.
		/// </summary>
		private readonly DeltaTracker<long> _gone = StatusMessages.CreateGoneTracker();

		public ObservableCollection<string> Parameters { get; } = new ObservableCollection<string>();

		/// <summary>
		/// Only matters in Fill mode, since Split always follows the selection.
		/// </summary>
		private bool _wholeModel = true;

		private string _status = string.Empty;

		public string ScopeText { get; private set; } = string.Empty;

		/// <summary>
		/// A null uidoc leaves _doc null, and ScanModel, ModelChanged and OnSelectionChanged then
		/// return at once. Scan and Pick have no can-execute check, while Run goes through CanRun.
		/// </summary>
		public LevelViewModel(UIDocument uidoc, RegionAction tool)
		{
			_uidoc = uidoc;
			_doc = uidoc?.Document;
			_tool = tool;
			ScanCommand = new RelayCommand(OnScan, null);
			PickCommand = new RelayCommand(OnPick, null);
			RunCommand = new RelayCommand(OnRun, CanRunCommand);
		}

		public ICommand ScanCommand { get; }

		public ICommand PickCommand { get; }

		public ICommand RunCommand { get; }

		public bool IsSplit
		{
			get
			{
				return _tool == RegionAction.Split;
			}
		}

		public bool IsFill
		{
			get
			{
				return _tool == RegionAction.Fill;
			}
		}

		public string Title
		{
			get
			{
				if (!IsSplit)
				{
					return StringTable.GetText26();
				}
				return StringTable.GetText27();
			}
		}

		public string Hint
		{
			get
			{
				if (!IsSplit)
				{
					return StringTable.GetText28();
				}
				return StringTable.GetText29();
			}
		}

		/// <summary>
		/// Besides its own name, it raises a second shared name and the run-state names, because
		/// WritesLevel and CanRun read this value.
		/// </summary>
		public string LevelParameter
		{
			get
			{
				return _levelParameter;
			}
			set
			{
				_levelParameter = value;
				OnPropertyChanged(StringTable.GetText30());
				OnPropertyChanged(StringTable.GetText31());
				NotifyRunState();
			}
		}

		public string SectionParameter
		{
			get
			{
				return _sectionParameter;
			}
			set
			{
				_sectionParameter = value;
				OnPropertyChanged(StringTable.GetText32());
				OnPropertyChanged(StringTable.GetText31());
				NotifyRunState();
			}
		}

		public bool WholeModel
		{
			get
			{
				return _wholeModel;
			}
			set
			{
				_wholeModel = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Setting false does nothing here; leaving selection scope happens only by setting
		/// WholeModel to true.
		/// </summary>
		public bool SelectionOnly
		{
			get
			{
				return !_wholeModel;
			}
			set
			{
				if (value)
				{
					WholeModel = false;
				}
			}
		}

		public bool HasSections
		{
			get;
			private set;
		}

		public bool WritesLevel
		{
			get
			{
				return !string.IsNullOrWhiteSpace(LevelParameter);
			}
		}

		/// <summary>
		/// Needs both a section source in the document and a non-blank name.
		/// </summary>
		public bool WritesSection
		{
			get
			{
				return HasSections && !string.IsNullOrWhiteSpace(SectionParameter);
			}
		}

		public bool HasComposition
		{
			get
			{
				return CompositionCount > 0;
			}
		}

		/// <summary>
		/// Called after anything that changes CompositionCount or the chosen names, so run-related
		/// bindings re-read their values.
		/// </summary>
		private void NotifyRunState()
		{
			OnPropertyChanged(StringTable.GetText22());
			OnPropertyChanged(StringTable.GetText23());
			OnPropertyChanged(StringTable.GetText21());
		}

		public string SectionsHint
		{
			get
			{
				if (!HasSections)
				{
					return StringTable.GetText35();
				}
				return StringTable.GetText36();
			}
		}

		public string StatusText
		{
			get
			{
				return _status;
			}
			set
			{
				_status = value;
				OnPropertyChanged(StringTable.GetText37());
			}
		}

		/// <summary>
		/// True only in Fill mode with selection scope and an empty held set.
		/// </summary>
		public bool NothingPicked
		{
			get
			{
				return IsFill && !WholeModel && _held.Count == 0;
			}
		}

		/// <summary>
		/// Counts whichever set is active. For example, Fill with WholeModel on and 120 known
		/// numbers gives 120, even if 3 elements are held.
		/// </summary>
		private int CompositionCount
		{
			get
			{
				if (!FollowsSelection)
				{
					return _allNumbers.Count;
				}
				return _held.Count;
			}
		}

		/// <summary>
		/// Split needs only a non-empty set; Fill also needs at least one non-blank parameter name.
		/// For example, Fill with 5 held elements and both names blank gives false.
		/// </summary>
		public bool CanRun
		{
			get { return CompositionCount > 0 && (IsSplit || !string.IsNullOrWhiteSpace(LevelParameter) || !string.IsNullOrWhiteSpace(SectionParameter)); }
		}

		/// <summary>
		/// Fill refreshes the parameter list and section data before Reload, so the choices and
		/// HasSections are current when the scope text is rebuilt.
		/// </summary>
		public void ScanModel()
		{
			if (_doc == null)
			{
				return;
			}
			if (IsFill)
			{
				RefreshParameters();
				RefreshSections();
			}
			Reload();
		}

		/// <summary>
		/// Raises its notifications after both HasSections and _sectionNumbers are replaced.
		/// </summary>
		private void RefreshSections()
		{
			HasSections = LevelHelper.a(_doc);
			_sectionNumbers = new HashSet<long>(LevelHelper.B(_doc).Select(id => ElementIdConverter.A(id)));
			OnPropertyChanged(StringTable.GetText24());
			OnPropertyChanged(StringTable.GetText38());
			NotifyRunState();
		}

		/// <summary>
		/// Split watches the selection and Fill watches the model; WatchOwnEdits below is always
		/// false.
		/// </summary>
		public WatchKind WatchMode
		{
			get
			{
				if (!IsSplit)
				{
					return WatchKind.Model;
				}
				return WatchKind.Selection;
			}
		}

		public bool WatchOwnEdits
		{
			get { return false; }
		}

		/// <summary>
		/// Checked in this order: null is ignored, a whole-model change always counts, then the
		/// change is tested against the active set, and finally, in Fill mode only, against
		/// parameter or section changes.
		/// </summary>
		public bool AffectsView(ModelChange change)
		{
			if (change == null)
			{
				return false;
			}
			if (change.Whole)
			{
				return true;
			}
			if (FollowsSelection ? TouchesSelection(change) : TouchesCounted(change))
			{
				return true;
			}
			return IsFill && (ParametersChanged(change) || SectionsChanged(change));
		}

		/// <summary>
		/// Fill lists are refreshed first, so the UpdateScope calls below see the new section
		/// state. In selection mode the method returns early when the summary reports nothing, and
		/// status is only replaced when the joined message is non-null. In whole-model mode a whole
		/// change reloads everything; any other change patches _allNumbers and updates scope only
		/// if a number was actually added or removed.
		/// </summary>
		public void ModelChanged(ModelChange change)
		{
			if (_doc == null || !AffectsView(change))
			{
				return;
			}
			if (IsFill)
			{
				RefreshLists(change);
			}
			if (FollowsSelection)
			{
				ChangeSummary summary = _held.A(change);
				ForgetSelected(summary.Deleted);
				if (!summary.Any)
				{
					return;
				}
				UpdateScope();
				_gone.A(string.Empty, summary.Deleted);
				_gone.A(summary.Restored);
				string message = TextJoiner.a(new string[]
				{
					StatusMessages.BuildSummary(summary.Deleted.Count),
					StatusMessages.BuildDetail(summary.Restored.Count)
				});
				if (message != null)
				{
					StatusText = message;
				}
				return;
			}
			if (change.Whole)
			{
				Reload();
				return;
			}
			if (UpdateAllNumbers(change))
			{
				UpdateScope();
			}
		}

		/// <summary>
		/// Events without Returned set are ignored.
		/// </summary>
		public void RevitChanged(RevitEvent revitEvent)
		{
			if (revitEvent == null || !revitEvent.Returned)
			{
				return;
			}
			OnSelectionChanged(revitEvent.A());
		}

		private bool TouchesSelection(ModelChange change)
		{
			return _held.A(change, IsSplit);
		}

		/// <summary>
		/// Deletions are matched against the known numbers, while additions must go through the
		/// filter because their ids are not known yet.
		/// </summary>
		private bool TouchesCounted(ModelChange change)
		{
			if (change.Deleted.Any(IsKnown))
			{
				return true;
			}
			return change.Added.Any(IsCounted);
		}

		/// <summary>
		/// The |= keeps the result true once any step succeeds. Remove and Add return false for
		/// absent or duplicate numbers, so deleting an unknown id and re-adding a known one gives
		/// false.
		/// </summary>
		private bool UpdateAllNumbers(ModelChange change)
		{
			bool changed = false;
			foreach (ElementId id in change.Deleted)
			{
				changed |= _allNumbers.Remove(ElementIdConverter.A(id));
			}
			foreach (ElementId id in change.Added.Where(IsCounted))
			{
				changed |= _allNumbers.Add(ElementIdConverter.A(id));
			}
			return changed;
		}

		/// <summary>
		/// Any exception from PassesFilter counts as not counted.
		/// </summary>
		private bool IsCounted(ElementId id)
		{
			try
			{
				return _counted != null && _counted.PassesFilter(_doc, id);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// A change with no added, modified or deleted ids is also treated as a parameter change,
		/// so it refreshes the list.
		/// </summary>
		private static bool ParametersChanged(ModelChange change)
		{
			return change.A(new[] { typeof(ParameterElement) }) || (change.Added.Count == 0 && change.Modified.Count == 0 && change.Deleted.Count == 0);
		}

		/// <summary>
		/// Also checks deleted ids against the stored section numbers.
		/// </summary>
		private bool SectionsChanged(ModelChange change)
		{
			return change.A(new[] { BuiltInCategory.OST_Parts }) || change.Deleted.Any(IsSection);
		}

		/// <summary>
		/// Removing deleted numbers keeps _selectionSeen equal to a selection that no longer lists
		/// them, so OnSelectionChanged does not reload for that alone.
		/// </summary>
		private void ForgetSelected(ICollection<long> numbers)
		{
			if (numbers == null || numbers.Count == 0)
			{
				return;
			}
			if (_selectionSeen != null)
			{
				_selectionSeen.ExceptWith(numbers);
			}
		}

		/// <summary>
		/// Snapshots the numbers before _held.A() and diffs them afterwards to find the dropped
		/// ones. For example, {10,11,12} before and {10,12} after gives [11]. It returns the count
		/// from _held.A().
		/// </summary>
		private int PruneHeld()
		{
			List<long> before = _held.Ids.Select(id => ElementIdConverter.A(id)).ToList();
			int removed = _held.A();
			if (removed == 0)
			{
				return 0;
			}
			HashSet<long> left = new HashSet<long>(_held.Ids.Select(id => ElementIdConverter.A(id)));
			List<long> gone = before.Where(number => !left.Contains(number)).ToList();
			ForgetSelected(gone);
			_gone.A(string.Empty, gone);
			return removed;
		}

		/// <summary>
		/// Both refreshes run on a whole change. KeepChoices wraps the parameter reload so that the
		/// chosen names survive it.
		/// </summary>
		private void RefreshLists(ModelChange change)
		{
			if (change.Whole || ParametersChanged(change))
			{
				KeepChoices(LoadParameters);
			}
			if (change.Whole || SectionsChanged(change))
			{
				RefreshSections();
			}
		}

		/// <summary>
		/// Names are compared and sorted by the current culture. A chosen name is kept only if
		/// Parameters already lists it, so a choice missing from the document stays selectable.
		/// </summary>
		private void RefreshParameters()
		{
			HashSet<string> names = new HashSet<string>(LevelHelper.A(_doc), StringComparer.CurrentCulture);
			foreach (string chosen in new string[] { _levelParameter, _sectionParameter })
			{
				if (!string.IsNullOrWhiteSpace(chosen) && Parameters.Contains(chosen))
				{
					names.Add(chosen);
				}
			}
			List<string> wanted = names.OrderBy(parameter => parameter, StringComparer.CurrentCulture).ToList();
			KeepChoices(() => LevelWriter.A(Parameters, wanted));
		}

		/// <summary>
		/// Saves both names, runs update, then puts back any that changed through the property
		/// setters, so their notifications and run state fire again.
		/// </summary>
		private void KeepChoices(Action update)
		{
			string level = _levelParameter;
			string section = _sectionParameter;
			update();
			if (_levelParameter != level)
			{
				LevelParameter = level;
			}
			if (_sectionParameter != section)
			{
				SectionParameter = section;
			}
		}

		/// <summary>
		/// Split always follows the selection; Fill follows it only when WholeModel is off.
		/// </summary>
		public bool FollowsSelection => IsSplit || !WholeModel;

		/// <summary>
		/// Prunes before comparing. It reloads when no selection was recorded or the number sets
		/// differ; set comparison ignores order, so {1,2} and {2,1} cause no reload. If the sets
		/// match, only pruning can change the scope.
		/// </summary>
		private void OnSelectionChanged(ICollection<ElementId> ids)
		{
			if (_doc == null || !FollowsSelection)
			{
				return;
			}
			int removed = PruneHeld();
			HashSet<long> current = new HashSet<long>((ids ?? new List<ElementId>()).Select(id => ElementIdConverter.A(id)));
			if (_selectionSeen == null || !current.SetEquals(_selectionSeen))
			{
				Reload();
			}
			else if (removed > 0)
			{
				UpdateScope();
			}
			if (removed > 0)
			{
				StatusText = StatusMessages.BuildSummary(removed);
			}
		}

		/// <summary>
		/// Any exception yields an empty set, which then compares unequal to a non-empty recorded
		/// selection.
		/// </summary>
		private HashSet<long> ReadSelection()
		{
			try
			{
				return new HashSet<long>(_uidoc.Selection.GetElementIds().Select(id => ElementIdConverter.A(id)));
			}
			catch
			{
				return new HashSet<long>();
			}
		}

		/// <summary>
		/// The selection branch clears all whole-model state, so IsCounted is false until the next
		/// whole-model reload. The whole-model branch gathers the categories it meets to seed
		/// BuildCountedFilter, and sets _selectionSeen to null so that a later switch to selection
		/// mode reloads.
		/// </summary>
		private void Reload()
		{
			_gone.B();
			if (FollowsSelection)
			{
				_held.A(ElementTools.A(_uidoc));
				_selectionSeen = ReadSelection();
				_all = new List<Element>();
				_allNumbers.Clear();
				_counted = null;
			}
			else
			{
				HashSet<long> categories = new HashSet<long>();
				_all = new List<Element>();
				foreach (Element element in new FilteredElementCollector(_doc).WhereElementIsNotElementType())
				{
					Category category = element.Category;
					if (category != null && category.HasMaterialQuantities)
					{
						_all.Add(element);
						categories.Add(ElementIdConverter.A(category.Id));
					}
				}
				_allNumbers.Clear();
				_allNumbers.UnionWith(_all.Select(element => ElementIdConverter.A(element.Id)));
				_counted = BuildCountedFilter(_doc, categories);
				_held.A((IEnumerable<Element>)null);
				_selectionSeen = null;
			}
			UpdateScope();
		}

		/// <summary>
		/// Adds every document category with material quantities to those found. If reading the
		/// settings throws, only the found ones are used. Null ids are dropped, and if none remain
		/// it returns null. The inverted type filter passes only non-type elements.
		/// </summary>
		private static ElementFilter BuildCountedFilter(Document document, HashSet<long> categoryNumbers)
		{
			HashSet<long> numbers = new HashSet<long>(categoryNumbers);
			try
			{
				foreach (Category category in document.Settings.Categories)
				{
					if (category != null && category.HasMaterialQuantities)
					{
						numbers.Add(ElementIdConverter.A(category.Id));
					}
				}
			}
			catch
			{
			}
			List<ElementId> ids = numbers.Select(number => ElementIdConverter.A(number)).Where(id => id != null).ToList();
			if (ids.Count == 0)
			{
				return null;
			}
			return new LogicalAndFilter(new ElementMulticategoryFilter(ids), new ElementIsElementTypeFilter(true));
		}

		/// <summary>
		/// Split shows the held count and how many of them ElementTools.A returns null for. The
		/// other two branches show the whole-model count or the held count, each with its own empty
		/// text.
		/// </summary>
		private void UpdateScope()
		{
			if (IsSplit)
			{
				ReadOnlyCollection<Element> items = _held.Items;
				int unassigned = items.Count(element => ElementTools.A(element) == null);
				ScopeText = items.Count == 0 ? StringTable.GetText41() : StringTable.GetText39() + items.Count.ToString() + StringTable.GetText40() + unassigned.ToString();
			}
			else if (WholeModel)
			{
				ScopeText = StringTable.GetText42() + _allNumbers.Count.ToString();
			}
			else
			{
				ScopeText = _held.Count == 0 ? StringTable.GetText44() : StringTable.GetText43() + _held.Count.ToString();
			}
			OnPropertyChanged(StringTable.GetText45());
			OnPropertyChanged(StringTable.GetText46());
			OnPropertyChanged(StringTable.GetText31());
			NotifyRunState();
		}

		/// <summary>
		/// On error a dialog is shown and nothing changes. An unchanged result skips Reload. In
		/// Fill mode, picking switches to selection scope first, so Reload takes the selection
		/// branch.
		/// </summary>
		private void Pick()
		{
			ModelPicker.PickResult result = ModelPicker.Pick(OwnerWindow, _uidoc, IsSplit ? StringTable.GetText48() : StringTable.GetText47(), null);
			if (!string.IsNullOrEmpty(result.Error))
			{
				TelretiaDialog.Message(OwnerWindow, result.Error, StringTable.GetText49());
				return;
			}
			if (!result.Changed)
			{
				return;
			}
			if (IsFill)
			{
				WholeModel = false;
			}
			Reload();
			StatusText = result.Summary;
		}

		/// <summary>
		/// Selection mode prunes first so that dropped elements are not processed. Whole-model mode
		/// reloads so that _all matches the current model. An empty set ends the run silently.
		/// </summary>
		private void Run()
		{
			List<Element> elements;
			if (FollowsSelection)
			{
				int removed = PruneHeld();
				if (removed > 0)
				{
					UpdateScope();
					StatusText = StatusMessages.BuildSummary(removed);
				}
				elements = _held.Items.ToList();
			}
			else
			{
				Reload();
				elements = _all;
			}
			if (elements.Count == 0)
			{
				return;
			}
			if (IsSplit)
			{
				// Only elements for which ElementTools.A returns null are processed. If there are
				// none, a message including the _gone text is shown instead.
				List<Element> unassigned = elements.Where(element => ElementTools.A(element) == null).ToList();
				if (unassigned.Count == 0)
				{
					TelretiaDialog.Message(OwnerWindow, _gone.A(new string[] { StringTable.GetText50() }), StringTable.GetText49());
					return;
				}
				string gone = _gone.A(Array.Empty<string>());
				if (!TelretiaDialog.Confirm(OwnerWindow, (gone != null ? gone + StringTable.GetText51() : string.Empty) + StringTable.GetText52() + unassigned.Count.ToString() + StringTable.GetText53(), StringTable.GetText49()))
				{
					return;
				}
				ElementTools.DimensionCheck check = ElementTools.A(_doc, unassigned);
				bool keepDimensions = false;
				// The dimensions question is asked only when the check found some; otherwise
				// keepDimensions stays false.
				if (check.Dimensions > 0)
				{
					bool remember;
					keepDimensions = TelretiaDialog.ConfirmRemember(OwnerWindow, ConfirmMessages.A(check.Dimensions, check.Elements), null, out remember, StringTable.GetText49(), StringTable.GetText54(), StringTable.GetText55());
				}
				ProcessResult result = ElementTools.A(_doc, unassigned, keepDimensions);
				StatusText = result.Summary;
				ShowNotes(result.Notes.Concat(result.Failures).ToList(), result.Summary);
				// Reloads after processing because the held elements may have changed.
				Reload();
				return;
			}
			LineFormatter written = LevelHelper.A(_doc, elements, LevelParameter, SectionParameter);
			StatusText = _gone.A(new string[] { written.Summary });
			ShowNotes(written.Failures, written.Summary);
		}

		/// <summary>
		/// An empty list shows nothing. Otherwise the dialog shows the summary, a blank line, then
		/// the formatted notes one per line.
		/// </summary>
		private void ShowNotes(List<string> notes, string summary)
		{
			if (notes.Count == 0)
			{
				return;
			}
			TelretiaDialog.Message(OwnerWindow, summary + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, TextFormatter.A(notes)), StringTable.GetText49());
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// With no argument, CallerMemberName supplies the calling property's name. The handler is
		/// copied to a local before the null check and call.
		/// </summary>
		private void OnPropertyChanged([CallerMemberName] string name = null)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		private void OnScan(object parameter)
		{
			ScanModel();
		}

		private void OnPick(object parameter)
		{
			Pick();
		}

		private void OnRun(object parameter)
		{
			Run();
		}

		private bool CanRunCommand(object parameter)
		{
			return CanRun;
		}

		private bool IsKnown(ElementId id)
		{
			return _allNumbers.Contains(ElementIdConverter.A(id));
		}

		private bool IsSection(ElementId id)
		{
			return _sectionNumbers.Contains(ElementIdConverter.A(id));
		}

		private void LoadParameters()
		{
			LevelWriter.a(Parameters, LevelHelper.A(_doc));
		}
	}

	public static class StatusMessages
	{
		/// <summary>
		/// Returns null for zero or negative counts, a fixed single-item text for 1, and otherwise
		/// the count in the current culture between two table texts.
		/// </summary>
		public static string BuildSummary(int count)
		{
			if (count <= 0)
			{
				return null;
			}
			if (count != 1)
			{
				return StringTable.GetText56() + count.ToString(CultureInfo.CurrentCulture) + StringTable.GetText57();
			}
			return StringTable.GetText58();
		}

		public static string BuildDetail(int count)
		{
			if (count > 0)
			{
				return StringTable.GetText59() + count.ToString(CultureInfo.CurrentCulture) + StringTable.GetText60();
			}
			return null;
		}

		/// <summary>
		/// The tracker's label argument is ignored; only the count is turned into a summary, and
		/// lines are joined with TextJoiner.a.
		/// </summary>
		public static DeltaTracker<long> CreateGoneTracker()
		{
			return new DeltaTracker<long>((label, count) => BuildSummary(count), lines => TextJoiner.a(lines), null);
		}
	}
}
