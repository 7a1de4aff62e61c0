/*
 * Backs a window that lists parameter records as checkable rows, a searchable category list, and
 * an edit form for kind (instance or type), group, varies and categories. Checking rows calls
 * ResetForm, which summarises the checked records into the form fields. Each form edit calls
 * UpdatePlan, which builds a ChangePlan and sets Warning, Problem and CanApply from it. Apply and
 * Delete act on the document, then reload the rows, reset the form and raise ProjectChanged.
 * ReloadRows and SyncRows rebuild Rows from a fresh record list, matching existing rows by record
 * key. The _resetting flag keeps UpdatePlan from running while ResetForm is overwriting fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using App.Strings;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core.Views;
namespace App.Markers
{
	public class ParameterSettingsViewModel : INotifyPropertyChanged
	{
		private const string DialogTitle = "AlraDex: Параметры в проект";
		private readonly UIApplication _uiapp;
		private readonly Document _doc;
		/// <summary>
		/// Passed to ChangePlan.A with every plan; it is an empty set when there is no document.
		/// </summary>
		private readonly HashSet<long> _noTypes;
		/// <summary>
		/// True only while ResetForm copies summary values into the form, so any UpdatePlan call
		/// reached during that copy returns early.
		/// </summary>
		private bool _resetting;
		private string _error;
		/// <summary>
		/// Null is shown as mixed when any row is checked; true backs EditInstance and false backs
		/// EditType.
		/// </summary>
		private bool? _kind;
		/// <summary>
		/// Null is shown as mixed when rows are checked; ResetForm otherwise picks the matching
		/// Groups entry or adds one.
		/// </summary>
		private LabeledKey _group;
		private bool? _varies;
		private string _warning;
		private string _problem;
		private bool _canApply;
		private string _search = string.Empty;
		private string _categorySearch = string.Empty;
		private string _status = string.Empty;
		public ParameterSettingsViewModel(UIApplication uiapp, Document doc, IEnumerable<KeyValuePair<long, string>> cats)
		{
			_uiapp = uiapp;
			_doc = doc;
			Rows = new ObservableCollection<EntryViewModel>();
			RowsView = CollectionViewSource.GetDefaultView(Rows);
			RowsView.Filter = FilterRow;
			Categories = new ObservableCollection<CategoryItem>();
			CategoriesView = CollectionViewSource.GetDefaultView(Categories);
			CategoriesView.Filter = FilterCategory;
			// A null cats sequence gives an empty category list; each item's Toggled hook calls
			// UpdatePlan, so category edits update Warning and CanApply at once.
			foreach (KeyValuePair<long, string> kvp in cats ?? Enumerable.Empty<KeyValuePair<long, string>>())
			{
				CategoryItem item = new CategoryItem
				{
					Id = kvp.Key,
					Display = kvp.Value
				};
				item.Toggled += UpdatePlan;
				Categories.Add(item);
			}
			_noTypes = ((_doc != null) ? ParameterHelpers.GetElementIdSet() : new HashSet<long>());
			List<LabeledKey> list;
			if (_doc != null)
			{
				list = ParameterHelpers.GetParameterGroups();
			}
			else
			{
				list = new List<LabeledKey>();
				list.Add(new LabeledKey(string.Empty, StringTable.GetText32()));
			}
			Groups = new ObservableCollection<LabeledKey>(list);
			// Apply and Delete get can-execute checks that RaiseCommandState requeries;
			// CheckCommand has none.
			ApplyCommand = new ActionCommand(ExecuteApply, CanExecuteApply);
			DeleteCommand = new ActionCommand(ExecuteDelete, CanExecuteDelete);
			CheckCommand = new UiCommand(ExecuteCheck, null);
		}
		public Window OwnerWindow { get; set; }
		public ObservableCollection<EntryViewModel> Rows { get; }
		public ICollectionView RowsView { get; }
		public ObservableCollection<CategoryItem> Categories { get; }
		public ICollectionView CategoriesView { get; }
		public ObservableCollection<LabeledKey> Groups { get; }
		public ICommand ApplyCommand { get; }
		public ICommand DeleteCommand { get; }
		public ICommand CheckCommand { get; }
		public event Action ProjectChanged;
		public void ReloadRows()
		{
			// Always rebuilds the rows and stores the error text in _error, which EmptyText shows
			// first.
			List<ParameterRecord> list = ParameterHelpers.A(_doc, out _error);
			ApplyRows(list);
		}
		public bool IsOutOfDate()
		{
			string text;
			// The error text goes into a local, so this staleness check leaves _error and
			// EmptyText untouched.
			List<ParameterRecord> list = ParameterHelpers.A(_doc, out text);
			return !MatchesRows(list);
		}
		public void SyncRows()
		{
			// Unlike ReloadRows, the rows are only rebuilt when MatchesRows reports a difference,
			// although _error is always refreshed.
			List<ParameterRecord> list = ParameterHelpers.A(_doc, out _error);
			if (!MatchesRows(list))
			{
				ApplyRows(list);
			}
		}
		/// <summary>
		/// Compares position by position on Signature, so the same records in another order, or a
		/// row without Info, count as a mismatch; with 3 rows and 4 fresh records it returns false
		/// at the count check.
		/// </summary>
		private bool MatchesRows(List<ParameterRecord> fresh)
		{
			if (fresh.Count != Rows.Count)
			{
				return false;
			}
			for (int i = 0; i < fresh.Count; i++)
			{
				if (Rows[i].Info == null || Rows[i].Info.Signature != fresh[i].Signature)
				{
					return false;
				}
			}
			return true;
		}
		private void ApplyRows(List<ParameterRecord> fresh)
		{
			// Checked signatures are captured before and after the sync, so the form is reset only
			// if the checked set changed; for example, if a checked record's Signature changes,
			// the two lists differ and ResetForm runs.
			List<string> list = (from q in CheckedInfos()
				select q.Signature).ToList();
			// Passes Info.Key and record Key as matching keys, CreateRow for records with no row,
			// and SetInfo for rows that match.
			List<EntryViewModel> list2 = ModuleVersionAttribute.CollectionSync.A(Rows, fresh, (EntryViewModel r) => (r.Info != null) ? r.Info.Key : null, (ParameterRecord q) => q.Key, CreateRow, (EntryViewModel r, ParameterRecord q) => r.SetInfo(q));
			ModuleVersionAttribute.CollectionSync.A(Rows, list2);
			// The view is refreshed only while a search is active, so rows whose SearchBlob
			// changed are filtered again; without a search every row passes anyway.
			if (!string.IsNullOrWhiteSpace(_search))
			{
				RowsView.Refresh();
			}
			List<string> list3 = (from q in CheckedInfos()
				select q.Signature).ToList();
			if (!list.SequenceEqual(list3))
			{
				ResetForm();
			}
			OnPropertyChanged(StringTable.GetText33());
			OnPropertyChanged(StringTable.GetText34());
			OnPropertyChanged(StringTable.GetText35());
			RaiseCommandState();
		}
		public string Search
		{
			get
			{
				return _search;
			}
			set
			{
				// Null is stored as an empty string, so MatchesSearch sees no search and every row
				// shows.
				if (SetField(ref _search, value ?? string.Empty, StringTable.GetText36()))
				{
					RowsView.Refresh();
					OnPropertyChanged(StringTable.GetText33());
					OnPropertyChanged(StringTable.GetText34());
				}
			}
		}
		public string CategorySearch
		{
			get
			{
				return _categorySearch;
			}
			set
			{
				if (SetField(ref _categorySearch, value ?? string.Empty, StringTable.GetText37()))
				{
					CategoriesView.Refresh();
				}
			}
		}
		private bool MatchesSearch(EntryViewModel row)
		{
			if (row == null)
			{
				return false;
			}
			if (string.IsNullOrWhiteSpace(_search))
			{
				return true;
			}
			// This is a case-insensitive substring match in the current culture, so a search of
			// "len" matches a blob containing "Length".
			return row.SearchBlob.IndexOf(_search, StringComparison.CurrentCultureIgnoreCase) >= 0;
		}
		/// <summary>
		/// Reads the filtered view, so it is true when the search hides every row even if Rows is
		/// not empty.
		/// </summary>
		public bool Empty => RowsView.IsEmpty;
		public string EmptyText
		{
			get
			{
				// Error text from the last load takes priority; otherwise one text is used when
				// there are no rows at all, and another when rows exist but the filter hides them.
				string result = _error;
				if (result == null)
				{
					if (Rows.Count == 0)
					{
						return StringTable.GetText39();
					}
					result = StringTable.GetText38();
				}
				return result;
			}
		}
		private List<ParameterRecord> CheckedInfos()
		{
			return (from q in Rows
				where q.IsChecked && q.Info != null
				select q.Info).ToList();
		}
		public bool HasChecked => Rows.Any((EntryViewModel r) => r.IsChecked);
		public string CountText
		{
			get
			{
				int count = Rows.Count((EntryViewModel r) => r.IsChecked);
				// Counts all rows, not only filtered ones; 12 rows with 3 checked gives the first
				// text, 12, the second text, then 3.
				return StringTable.GetText40() + Rows.Count + StringTable.GetText41() + count;
			}
		}
		private void OnRowToggled()
		{
			ResetForm();
			OnPropertyChanged(StringTable.GetText35());
			RaiseCommandState();
		}
		private void ResetForm()
		{
			// Summarises the checked records against every category id; a null Group leaves _group
			// null (mixed), and a group key not in Groups is added so the form can show it.
			StateSummary form = StateSummary.A(CheckedInfos(), Categories.Select((CategoryItem q) => q.Id));
			_resetting = true;
			try
			{
				_kind = form.Instance;
				_group = ((form.Group != null) ? (Groups.FirstOrDefault((LabeledKey q) => q.Key == form.Group) ?? AddGroup(form.Group)) : null);
				_varies = form.Varies;
				foreach (CategoryItem c in Categories)
				{
					// Categories absent from the summary are set to null, shown as indeterminate;
					// those present get the summary's bool.
					c.A((!form.Categories.TryGetValue(c.Id, out var value)) ? ((bool?)null) : new bool?(value));
				}
			}
			finally
			{
				_resetting = false;
			}
			OnPropertyChanged(StringTable.GetText42());
			OnPropertyChanged(StringTable.GetText43());
			OnPropertyChanged(StringTable.GetText44());
			OnPropertyChanged(StringTable.GetText45());
			OnPropertyChanged(StringTable.GetText46());
			OnPropertyChanged(StringTable.GetText47());
			OnPropertyChanged(StringTable.GetText48());
			// Runs after _resetting is cleared, so the plan is built once from the completed form.
			UpdatePlan();
		}
		private LabeledKey AddGroup(string key)
		{
			LabeledKey val = new LabeledKey(key, ParameterHelpers.GetGroupLabel(key));
			Groups.Add(val);
			return val;
		}
		public bool EditInstance
		{
			get
			{
				return _kind == true;
			}
			set
			{
				// Assigning false is ignored, so the instance/type pair acts like radio buttons
				// and the UI cannot set kind back to mixed.
				if (value && _kind != true)
				{
					_kind = true;
					OnKindChanged();
				}
			}
		}
		public bool EditType
		{
			get
			{
				return _kind == false;
			}
			set
			{
				if (value && _kind != false)
				{
					_kind = false;
					OnKindChanged();
				}
			}
		}
		public bool KindMixed => !_kind.HasValue && HasChecked;
		private void OnKindChanged()
		{
			OnPropertyChanged(StringTable.GetText42());
			OnPropertyChanged(StringTable.GetText43());
			OnPropertyChanged(StringTable.GetText44());
			OnPropertyChanged(StringTable.GetText48());
			UpdatePlan();
		}
		public LabeledKey EditGroup
		{
			get
			{
				return _group;
			}
			set
			{
				// Null is rejected, so a selector that clears its selection cannot turn a chosen
				// group back into mixed.
				if (value != null && _group != value)
				{
					_group = value;
					OnPropertyChanged(StringTable.GetText45());
					OnPropertyChanged(StringTable.GetText46());
					UpdatePlan();
				}
			}
		}
		public bool GroupMixed => _group == null && HasChecked;
		public bool? EditVaries
		{
			get
			{
				return _varies;
			}
			set
			{
				bool? varies = _varies;
				bool? num = value;
				// Null and false count as different values: going from null to false changes
				// HasValue, so the new value is stored and the plan is rebuilt.
				if (!(varies.GetValueOrDefault() == num.GetValueOrDefault() && varies.HasValue == num.HasValue))
				{
					_varies = value;
					OnPropertyChanged(StringTable.GetText47());
					UpdatePlan();
				}
			}
		}
		public bool VariesEnabled
		{
			get
			{
				if (HasChecked)
				{
					// Enabled when rows are checked unless kind is type; a mixed (null) kind still
					// enables it.
					return _kind != false;
				}
				return false;
			}
		}
		public StateSummary BuildFormSettings()
		{
			StateSummary val = new StateSummary
			{
				Instance = _kind,
				Group = ((_group != null) ? _group.Key : null),
				Varies = _varies
			};
			// Indeterminate categories are left out of the dictionary, so only categories set one
			// way or the other reach the plan.
			foreach (CategoryItem category in Categories)
			{
				if (category.IsChecked.HasValue)
				{
					val.Categories[category.Id] = category.IsChecked.Value;
				}
			}
			return val;
		}
		private ChangePlan BuildPlan()
		{
			return ChangePlan.A(CheckedInfos(), BuildFormSettings(), _noTypes);
		}
		private void UpdatePlan()
		{
			if (_resetting)
			{
				return;
			}
			ChangePlan intent = BuildPlan();
			Warning = intent.Summarize();
			Problem = intent.ProblemMessages();
			// Apply is allowed only when the plan would change at least one item.
			CanApply = intent.Changing > 0;
			RaiseCommandState();
		}
		public string Warning
		{
			get
			{
				return _warning;
			}
			private set
			{
				// The second notice is raised only when the warning text itself changed.
				if (SetField(ref _warning, value, StringTable.GetText49()))
				{
					OnPropertyChanged(StringTable.GetText50());
				}
			}
		}
		public bool HasWarning => !string.IsNullOrEmpty(_warning);
		public string Problem
		{
			get
			{
				return _problem;
			}
			private set
			{
				if (SetField(ref _problem, value, StringTable.GetText51()))
				{
					OnPropertyChanged(StringTable.GetText52());
				}
			}
		}
		public bool HasProblem => !string.IsNullOrEmpty(_problem);
		public bool CanApply
		{
			get
			{
				return _canApply;
			}
			private set
			{
				SetField(ref _canApply, value, StringTable.GetText53());
			}
		}
		public string Status
		{
			get
			{
				return _status;
			}
			set
			{
				SetField(ref _status, value ?? string.Empty, StringTable.GetText54());
			}
		}
		private void Apply()
		{
			ChangePlan intent = BuildPlan();
			// A plan with nothing to change shows its problem messages as the status, or a
			// fallback text if there are none, and leaves the document alone.
			if (intent.Changing == 0)
			{
				Status = intent.ProblemMessages() ?? StringTable.GetText55();
				return;
			}
			string text = intent.Summarize();
			// Confirmation is asked only when Summarize returns text; a null summary applies
			// without a prompt.
			if (text != null && !TelretiaDialog.Confirm(OwnerWindow, StringTable.GetText56() + intent.Changing + StringTable.GetText57() + Environment.NewLine + Environment.NewLine + text + Environment.NewLine + Environment.NewLine + StringTable.GetText58(), StringTable.GetText59()))
			{
				return;
			}
			SyncSummary i = ParameterHelpers.A((_uiapp != null) ? _uiapp.Application : null, _doc, intent);
			// Rows are reloaded before the form is reset, so the form summarises the updated
			// records before listeners hear ProjectChanged.
			ReloadRows();
			ResetForm();
			this.ProjectChanged?.Invoke();
			Status = i.Headline(false);
			if (i.NeedsDetails)
			{
				TelretiaDialog.Message(OwnerWindow, i.DetailedText(false, 10), StringTable.GetText59());
			}
		}
		private void Delete()
		{
			List<ParameterRecord> list = CheckedInfos();
			// Nothing happens when no rows are checked or the user declines the confirmation.
			if (list.Count != 0 && TelretiaDialog.Confirm(OwnerWindow, Plural.DescribeItems(list), StringTable.GetText59()))
			{
				SyncSummary i = ParameterHelpers.A(_doc, list);
				ReloadRows();
				ResetForm();
				this.ProjectChanged?.Invoke();
				Status = i.Headline(true);
				if (i.NeedsDetails)
				{
					TelretiaDialog.Message(OwnerWindow, i.DetailedText(true, 10), StringTable.GetText59());
				}
			}
		}
		private void RaiseCommandState()
		{
			OnPropertyChanged(StringTable.GetText60());
			OnPropertyChanged(StringTable.GetText44());
			OnPropertyChanged(StringTable.GetText46());
			OnPropertyChanged(StringTable.GetText48());
			// Makes WPF query CanExecuteApply and CanExecuteDelete again, so the buttons follow
			// CanApply and HasChecked.
			CommandManager.InvalidateRequerySuggested();
		}
		public event PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyChanged(string name)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
		/// <summary>
		/// Uses the default equality comparer, so strings compare by value; callers here pass
		/// explicit names, which override CallerMemberName.
		/// </summary>
		private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
			{
				return false;
			}
			field = value;
			OnPropertyChanged(name);
			return true;
		}
		private bool FilterRow(object item)
		{
			return MatchesSearch(item as EntryViewModel);
		}
		private bool FilterCategory(object item)
		{
			if (!(item is CategoryItem c))
			{
				return false;
			}
			if (!string.IsNullOrWhiteSpace(_categorySearch))
			{
				return (c.Display ?? string.Empty).IndexOf(_categorySearch, StringComparison.CurrentCultureIgnoreCase) >= 0;
			}
			return true;
		}
		private void ExecuteApply(object param)
		{
			Apply();
		}
		private bool CanExecuteApply(object param)
		{
			return CanApply;
		}
		private void ExecuteDelete(object param)
		{
			Delete();
		}
		private bool CanExecuteDelete(object param)
		{
			return HasChecked;
		}
		private void ExecuteCheck(object param)
		{
			// Rows are checked only when the parameter's text equals a StringTable value; any
			// other value, including null, unchecks them.
			bool check = param != null && param.ToString() == StringTable.GetText61();
			// Only rows visible through the current filter change, and they are copied to a list
			// first, so each toggle can run OnRowToggled while the loop works on a fixed snapshot.
			foreach (EntryViewModel row in RowsView.Cast<EntryViewModel>().ToList())
			{
				row.IsChecked = check;
			}
		}
		private EntryViewModel CreateRow(ParameterRecord info)
		{
			EntryViewModel row = new EntryViewModel(info);
			// Rows made here get the hook, so toggling any of them resets the form from the new
			// checked set.
			row.Toggled += OnRowToggled;
			return row;
		}
	}
}
