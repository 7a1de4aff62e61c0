/*
 * Keeps a dialog's sheet list, title block families, frames and editable fields in step with
 * snapshots from the host, and sends field writes and frame selection back to it. Every snapshot
 * goes through ApplyModelChange, whether it comes from RefreshWithPreselection, ModelChanged or a
 * write outcome. That method merges the sheet rows and the stored title block records, then
 * RebuildFamilies works down a chain: checked sheets give families, checked families give frames,
 * and frames give fields. Sheet and family check boxes call RebuildFamilies again, while bulk
 * changes hold it back until they finish. Writes and selection run through the host with the
 * shared WorkGate, whose changes refresh the busy state and the buttons.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Input;
using AlraDex.Core.Queue;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using TextData;

namespace App.FieldEditor
{
	/// <summary>
	/// View model of the dialog that edits the title block fields of the checked sheets.
	/// </summary>
	public sealed class FieldEditorViewModel : INotifyPropertyChanged, IWatchesModel
	{
		/// <summary>
		/// Supplies every snapshot and carries out writes, selection and descriptions; the
		/// constructor rejects null.
		/// </summary>
		private readonly IValueSource _host;
		/// <summary>
		/// Holds the saved check flag of each family; when null is passed, a fresh UserSettings
		/// takes its place.
		/// </summary>
		private readonly UserSettings _choice;

		/// <summary>
		/// Last sheet clicked without the range flag, used as one end of a range toggle; SyncSheets
		/// clears it when that row is removed.
		/// </summary>
		private SheetRow _anchor;
		/// <summary>
		/// True only while RunBulk runs its action, so that OnSheetToggled skips the rebuild for
		/// each row and one rebuild follows at the end.
		/// </summary>
		private bool _bulk;

		private readonly WorkGate _gate = new WorkGate();
		/// <summary>
		/// Title block records of all known sheets, keyed by record key; RebuildFamilies keeps only
		/// those on checked sheets.
		/// </summary>
		private readonly Dictionary<long, TitleBlockRecord> _blocks = new Dictionary<long, TitleBlockRecord>();
		/// <summary>
		/// Handed to every sheet and field merge; rows the merge reports as restored need their
		/// event handlers attached again, just like created rows.
		/// </summary>
		private readonly RowReserve<long, SheetRow> _sheetReserve = new RowReserve<long, SheetRow>();
		private readonly RowReserve<string, SheetField> _fieldReserve = new RowReserve<string, SheetField>();
		/// <summary>
		/// Remembers checked sheets that vanished (Gone), reports the ones that come back (Back)
		/// and adds its notes to the write summary (Tell).
		/// </summary>
		private readonly GoneNotice<long> _told = new GoneNotice<long>();

		/// <summary>
		/// Holds keys only while RefreshWithPreselection runs, so only rows created during that
		/// call start out checked.
		/// </summary>
		private HashSet<long> _preselected = new HashSet<long>();
		/// <summary>
		/// Keys of the records in checked families on checked sheets, sorted ascending; each
		/// rebuild replaces the list instead of changing it, and callers that run work later copy
		/// it first.
		/// </summary>
		private List<long> _frames = new List<long>();

		private string _sheetSearch = string.Empty;
		private string _fieldSearch = string.Empty;
		private string _status = string.Empty;

		public FieldEditorViewModel(IValueSource s, UserSettings t)
		{
			if (s == null)
				throw new ArgumentNullException(StringTable.Text085());
			_host = s;
			_choice = t ?? new UserSettings();

			// The filters read _sheetSearch and _fieldSearch, so the search setters must call
			// Refresh after changing them.
			SheetsView = CollectionViewSource.GetDefaultView(Sheets);
			SheetsView.Filter = FilterSheet;
			FieldsView = CollectionViewSource.GetDefaultView(Fields);
			FieldsView.Filter = FilterField;

			_gate.Changed += OnGateChanged;

			CheckAllCommand = new UiCommand(OnCheckAll, CanCheckAll);
			CheckNoneCommand = new UiCommand(OnCheckNone, CanCheckNone);
			InvertCommand = new UiCommand(OnInvert, CanInvert);
			RevertCommand = new UiCommand(OnRevert, CanRevert);
			WriteCommand = new UiCommand(OnWrite, CanExecuteWrite);
			SelectCommand = new UiCommand(OnSelect, CanExecuteSelect);
			ClearSheetSearchCommand = new UiCommand(OnClearSheetSearch);
			ClearFieldSearchCommand = new UiCommand(OnClearFieldSearch);

			// A failed settings read is reported once here, and OnFamilyToggled stays silent about
			// failed saves while ReadFailed is set.
			if (_choice.ReadFailed)
				_status = StringTable.Text086();
		}

		#region Bindings

		public ObservableCollection<SheetRow> Sheets { get; } = new ObservableCollection<SheetRow>();

		public ObservableCollection<SheetItem> Families { get; } = new ObservableCollection<SheetItem>();

		public ObservableCollection<SheetField> Fields { get; } = new ObservableCollection<SheetField>();

		public ICollectionView SheetsView { get; }

		public ICollectionView FieldsView { get; }

		public ICommand CheckAllCommand { get; }

		public ICommand CheckNoneCommand { get; }

		public ICommand InvertCommand { get; }

		public ICommand RevertCommand { get; }

		public ICommand WriteCommand { get; }

		public ICommand SelectCommand { get; }

		public ICommand ClearSheetSearchCommand { get; }

		public ICommand ClearFieldSearchCommand { get; }

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Asks the host to close the dialog after the frames were selected successfully.
		/// </summary>
		public event Action CloseRequested;

		public bool IsBusy => _gate.Busy;

		public WorkGate Gate => _gate;

		public IReadOnlyList<long> Frames => _frames;

		public string SheetSearch
		{
			get => _sheetSearch;
			set
			{
				// Null counts as an empty search, and an unchanged value returns early so the view
				// is not refreshed for nothing.
				string s = value ?? string.Empty;
				if (_sheetSearch == s)
					return;
				_sheetSearch = s;
				Fire(StringTable.Text087());
				SheetsView.Refresh();
				// HiddenChecked, IsSheetsNoMatch and CountText depend on the search text, so the
				// derived values are raised again after the refresh.
				NotifyAll();
			}
		}

		public string FieldSearch
		{
			get => _fieldSearch;
			set
			{
				string s = value ?? string.Empty;
				if (_fieldSearch == s)
					return;
				_fieldSearch = s;
				Fire(StringTable.Text088());
				FieldsView.Refresh();
				NotifyFields();
			}
		}

		/// <summary>
		/// The most recent outcome or error message.
		/// </summary>
		public string Status
		{
			get => _status;
			private set
			{
				string s = value ?? string.Empty;
				if (_status == s)
					return;
				_status = s;
				Fire(StringTable.Text089());
				Fire(StringTable.Text090());
			}
		}

		public bool HasStatus => _status.Length > 0;

		/// <summary>How many sheets are checked, no matter which of them the current filters show.</summary>
		public int CheckedSheets => Sheets.Count(s => s.IsChecked);

		/// <summary>
		/// How many checked sheets the current filters hide.
		/// </summary>
		public int HiddenChecked => NameHelpers.CountMatching(Sheets, s => s.IsChecked, IsSheetVisible);

		/// <summary>
		/// Frames are title block records, not sheets, so this count can be larger than
		/// CheckedSheets.
		/// </summary>
		public int FrameCount => _frames.Count;

		public int ChangedCount => Fields.Count(f => f.IsChanged);

		public string CountText => ParameterReports.RangeText(CheckedSheets, FrameCount, HiddenChecked);

		public string ChangedText => ParameterReports.FormatCount(ChangedCount);

		public bool HasChanges => ChangedCount > 0;

		/// <summary>
		/// For example, with 3 frames and 1 changed field this is true unless the gate is busy;
		/// with 0 frames it is false whatever has been edited.
		/// </summary>
		public bool CanWrite => !IsBusy && FrameCount > 0 && ChangedCount > 0;

		public bool CanSelect => !IsBusy && FrameCount > 0;

		public bool IsNoSheets => Sheets.Count == 0;

		public bool IsSheetsNoMatch => Sheets.Count > 0 && !Sheets.Any(IsSheetVisible);

		public bool IsNothingChecked => Sheets.Count > 0 && CheckedSheets == 0;

		public bool IsNoBlocks => CheckedSheets > 0 && Families.Count == 0;

		/// <summary>
		/// The right pane is empty when there are no sheets, none are checked, or the checked
		/// sheets carry no title block families.
		/// </summary>
		public bool IsRightEmpty => IsNothingChecked || IsNoBlocks || IsNoSheets;

		public bool IsRightShown => !IsRightEmpty;

		public bool IsNoFrames => Families.Count > 0 && FrameCount == 0;

		public bool IsNoFields => FrameCount > 0 && Fields.Count == 0;

		public bool IsFieldsNoMatch => Fields.Count > 0 && !Fields.Any(IsFieldVisible);

		#endregion

		#region External entry point

		/// <summary>
		/// Reads the whole population again and checks the given sheets while their rows are created.
		/// </summary>
		public void RefreshWithPreselection(IEnumerable<long> s)
		{
			// The finally block clears the preselection even if the snapshot throws, so rows that
			// ModelChanged creates later start out unchecked.
			_preselected = new HashSet<long>(s ?? Enumerable.Empty<long>());
			try
			{
				ApplyModelChange(_host.GetSnapshot());
			}
			finally
			{
				_preselected.Clear();
			}
		}

		#endregion

		#region IWatchesModel

		public WatchMode WatchMode => WatchMode.Immediately;

		public bool WatchOwnEdits => false;

		public void ModelChanged(ModelChange s)
		{
			// The current sheet and block keys are passed so the host can build a snapshot that
			// covers only what changed.
			ApplyModelChange(_host.BuildSnapshot(s, Sheets.Select(r => r.Key).ToList(), _blocks.Keys.ToList()));
		}

		/// <summary>
		/// Replaces the sheet and the title block population in place: only the rows that really changed
		/// are removed, restored or added. A checked sheet that disappears is remembered and reported.
		/// </summary>
		public void ApplyModelChange(ScopeSelection s)
		{
			if (s == null)
				return;
			// A snapshot that is empty and not whole changes nothing, so it is skipped; an empty
			// whole snapshot still clears everything.
			if (s.Empty && !s.Whole)
				return;

			string t = null;
			string u = null;
			// Sheets are merged only when the snapshot is whole or names sheets in scope;
			// otherwise t and u stay null for the sentence join.
			if (s.Whole || s.SheetScope.Count > 0)
				SyncSheets(s, out t, out u);

			string v;
			// A whole or block-whole snapshot drops every record; otherwise only the keys in
			// BlockScope are dropped, so a scoped key missing from Blocks ends up deleted.
			if (s.Whole || s.BlocksWhole)
				_blocks.Clear();
			else
			{
				foreach (long i in s.BlockScope)
					_blocks.Remove(i);
			}
			foreach (TitleBlockRecord j in s.Blocks)
			{
				if (j != null)
					_blocks[j.Key] = j;
			}

			// Runs even when only blocks changed, because frames and fields come from _blocks.
			RebuildFamilies();

			v = Batching.TextJoiner.JoinSentences(t, u);
			// The status is replaced only when there is something to say, so an earlier message
			// stays otherwise.
			if (!string.IsNullOrEmpty(v))
				Status = v;
		}

		private void SyncSheets(ScopeSelection s, out string t, out string u)
		{
			// A null scope makes the merge treat the whole sheet list as in scope.
			HashSet<long> v = s.Whole ? null : s.SheetScope;
			MergeResult<SheetRow> w = RowSync.Merge(Sheets, s.Sheets, v, r => r.Key, n => n.Key, CreateRow, (r, n) => r.Refresh(n), _sheetReserve);
			List<string> x = new List<string>();
			List<string> y;
			List<SheetRow> z;
			// Removed rows lose their handler so they no longer trigger rebuilds; checked ones are
			// recorded for the status message.
			foreach (SheetRow i in w.Removed)
			{
				i.Toggled -= OnSheetToggled;
				if (ReferenceEquals(i, _anchor))
					_anchor = null;
				if (i.IsChecked)
				{
					_told.Gone(i.Key, i.Label);
					x.Add(i.Label);
				}
			}
			foreach (SheetRow i in w.Created)
				i.Toggled += OnSheetToggled;
			foreach (SheetRow i in w.Restored)
				i.Toggled += OnSheetToggled;
			y = _told.Back(w.Restored.Select(r => new KeyValuePair<long, string>(r.Key, r.Label)));
			// Rows are sorted by Number using NameHelpers.Order, with name ties broken
			// case-insensitively, before they are applied to Sheets.
			z = w.Rows.OrderBy(r => r.Number, NameHelpers.Order).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
			RowSync.Apply(Sheets, z);
			t = ParameterReports.SheetNameList(x);
			u = ParameterReports.ParameterNameList(y);
		}

		/// <summary>
		/// Recomputes the title block families, the frames and the fields from the checked sheets,
		/// keeping the user's family selections and edits across the rebuild.
		/// </summary>
		private void RebuildFamilies()
		{
			var checkedSheets = new HashSet<long>(Sheets.Where(r => r.IsChecked).Select(r => r.Key));
			List<TitleBlockRecord> blocks = _blocks.Values.Where(s => checkedSheets.Contains(s.SheetKey)).ToList();
			// Groups records by family key with ordinal comparison and keeps the first record as
			// the sample plus a count; title block families come first, then the rest by family
			// name.
			List<Triple<string, TitleBlockRecord, int>> types = blocks.GroupBy(s => s.FamilyKey, StringComparer.Ordinal).Select(grp => new Triple<string, TitleBlockRecord, int>(grp.Key, grp.First(), grp.Count())).OrderBy(s => s.First.IsTitleBlock ? 0 : 1).ThenBy(s => s.First.FamilyName, StringComparer.CurrentCultureIgnoreCase).ToList();
			// Existing family rows are kept and only their Count is updated, so their check state
			// survives the rebuild.
			var families = new List<SheetItem>(RowSync.Merge(Families, types, r => r.Key, s => s.Key, CreateFamily, (r, s) => r.Count = s.Count));
			// Families that will leave the list lose their handler before Apply removes them.
			foreach (SheetItem i in Families.Where(f => !families.Contains(f)).ToList())
				i.Toggled -= OnFamilyToggled;
			RowSync.Apply(Families, families);

			// New families start with the flag saved in _choice (see CreateFamily), so frames
			// depend on both the current clicks and the saved choices.
			var kept = new HashSet<string>(Families.Where(r => r.IsChecked).Select(r => r.Key), StringComparer.Ordinal);
			List<TitleBlockRecord> picked = blocks.Where(s => kept.Contains(s.FamilyKey)).OrderBy(s => s.Key).ToList();
			_frames = picked.Select(s => s.Key).ToList();

			// Fields are merged against the full list with no scope; rows that stay are updated
			// through Refresh rather than created again.
			MergeResult<SheetField> g = RowSync.Merge(Fields, ParameterReports.SharedParameterRows(picked), null, r => r.Key, q => q.Key, q => new SheetField(q), (r, q) => r.Refresh(q), _fieldReserve);
			foreach (SheetField i in g.Removed)
				i.EditChanged -= OnFieldEdited;
			foreach (SheetField i in g.Created)
				i.EditChanged += OnFieldEdited;
			foreach (SheetField i in g.Restored)
				i.EditChanged += OnFieldEdited;
			RowSync.Apply(Fields, g.Rows.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList());

			// Both groups are raised because a rebuild changes the sheet-level and the field-level
			// derived values.
			NotifyAll();
			NotifyFields();
		}

		private SheetItem CreateFamily(Triple<string, TitleBlockRecord, int> s)
		{
			SheetItem t = new SheetItem(s.Key, s.First.FamilyName, s.First.IsTitleBlock, s.Count, _choice.GetFlag(s.Key));
			t.Toggled += OnFamilyToggled;
			return t;
		}

		#endregion

		#region Commands

		private void OnSheetToggled()
		{
			// Skipped during RunBulk so that one bulk change causes a single rebuild.
			if (_bulk)
				return;
			RebuildFamilies();
		}

		/// <summary>
		/// Handles a click on a sheet's check box. With the range flag set, every visible sheet between
		/// the last clicked sheet and this one takes over this sheet's check mark.
		/// </summary>
		public void ToggleSheetWithRange(SheetRow s, bool t)
		{
			if (s == null)
				return;
			// Range mode needs an anchor; without one, the clicked sheet simply becomes the
			// anchor.
			if (t && _anchor != null)
			{
				var v = Sheets.Where(IsSheetVisible).ToList();
				// Indices are taken from the visible rows only, and IndexOf gives -1 when the
				// anchor is filtered out.
				List<int> u = ParameterReports.RangeBetween(v.IndexOf(_anchor), v.IndexOf(s), v.Count);
				// Every sheet in the range takes the clicked sheet's current mark, not a toggled
				// one.
				RunBulk(() => { foreach (int i in u) v[i].IsChecked = s.IsChecked; });

				// When the anchor is visible it stays in place, so further range clicks keep
				// extending from the same sheet.
				if (v.Contains(_anchor))
					return;
			}
			_anchor = s;
		}

		/// <summary>
		/// Checks, unchecks or inverts the sheets the current filters show; the hidden ones are left alone.
		/// </summary>
		public void ApplyCheckMode(CheckMode s)
		{
			RunBulk(() =>
			{
				foreach (var i in Sheets.Where(IsSheetVisible).ToList())
					i.IsChecked = s == CheckMode.All || s == CheckMode.Invert && !i.IsChecked;
			});
		}

		private void RunBulk(Action s)
		{
			_bulk = true;
			try
			{
				s.Invoke();
			}
			finally
			{
				// The finally block resets the flag even if the action throws, but the rebuild
				// then does not run.
				_bulk = false;
			}
			RebuildFamilies();
		}

		private bool IsSheetVisible(SheetRow s)
		{
			return NameHelpers.ContainsText(s.SearchBlob, _sheetSearch);
		}

		private void OnFamilyToggled(SheetItem s)
		{
			// A failed save is reported only if the settings read worked; the rebuild runs either
			// way.
			if (!_choice.SetFlag(s.Key, s.IsChecked) && !_choice.ReadFailed)
				Status = StringTable.Text091();
			RebuildFamilies();
		}

		private void OnFieldEdited(SheetField s)
		{
			NotifyFields();
		}

		private void RevertEdits()
		{
			// Fields that only show an error are reverted too, which clears leftover validation
			// states.
			foreach (SheetField i in Fields.Where(f => f.IsChanged || f.HasError).ToList())
				i.Revert();
		}

		private void WriteEdits()
		{
			List<SheetField> s = Fields.Where(f => f.IsChanged).ToList();
			if (s.Count == 0 || _frames.Count == 0)
				return;

			int t = 0;
			foreach (SheetField i in s)
			{
				int w;
				// Only integer fields are checked here, and any bad value stops the whole write
				// before the host is called.
				if (i.Kind == FieldKind.Integer && !ParameterReports.TryParseDigits(i.Edit, out w))
				{
					i.Error = StringTable.Text092();
					t++;
				}
			}
			if (t > 0)
			{
				// The first text is used for exactly one bad field, the second for several.
				Status = t == 1 ? StringTable.Text094() : StringTable.Text093();
				return;
			}

			List<ParameterValue> v = s.Select(f => f.ToValue()).ToList();
			// Values and frame keys are copied now, so rebuilds that happen before the callback
			// runs cannot change what gets written.
			List<long> u = _frames.ToList();
			_host.OpenWithCallback(StringTable.Text095(), _gate, () => ApplyWriteOutcome(_host.MatchItems(u, v)));
		}

		/// <summary>
		/// Shows the outcome of a write: marks the rejected inputs, reverts the written fields, applies
		/// the fresh population and reports what happened.
		/// </summary>
		public void ApplyWriteOutcome(ApplyReport s)
		{
			if (s == null)
				return;
			foreach (var i in s.InputErrors)
			{
				// Errors whose key matches no current field are ignored.
				var v = Fields.FirstOrDefault(f => f.Key == i.Key);
				if (v != null)
					v.Error = i.Value;
			}

			// Written fields are reverted before the fresh snapshot is applied, so the rebuild
			// refreshes rows that no longer show pending edits.
			foreach (SheetField i in Fields.Where(f => s.Written.Contains(f.Key)).ToList())
				i.Revert();
			if (s.Fresh != null)
				ApplyModelChange(s.Fresh);

			Status = _told.Tell(ParameterReports.ReportSummary(s));

			NotifyFields();

			// Failure details go to the host only when at least one failure occurred.
			if (s.Failures.Count > 0)
				_host.SelectByName(ParameterReports.FailureDetails(s));
		}

		private void SelectFrames()
		{
			List<long> s = _frames.ToList();
			if (s.Count == 0)
				return;
			_host.OpenWithCallback(StringTable.Text096(), _gate, () =>
			{
				string k = _host.DescribeIds(s);
				// A non-empty description is shown as the status and the dialog stays open; an
				// empty one asks the host to close it.
				if (!string.IsNullOrEmpty(k))
					Status = k;
				else
					CloseRequested?.Invoke();
			});
		}

		#endregion

		#region Notifications

		/// <summary>
		/// Refreshes every derived value and the button states after an observable change of the sheet
		/// or field selection.
		/// </summary>
		private void NotifyAll()
		{
			Fire(StringTable.Text097());
			Fire(StringTable.Text098());
			Fire(StringTable.Text099());
			Fire(StringTable.Text100());
			Fire(StringTable.Text101());
			Fire(StringTable.Text102());
			Fire(StringTable.Text103());
			Fire(StringTable.Text104());
			Fire(StringTable.Text105());
			Fire(StringTable.Text106());
			Fire(StringTable.Text107());
			Fire(StringTable.Text108());
			Fire(StringTable.Text109());
			// Makes WPF query every command's CanExecute again, because the command objects have
			// no change event of their own.
			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Refreshes the field grid counters and the button states after a field changed.
		/// </summary>
		private void NotifyFields()
		{
			Fire(StringTable.Text110());
			Fire(StringTable.Text111());
			Fire(StringTable.Text112());
			Fire(StringTable.Text113());
			Fire(StringTable.Text114());
			Fire(StringTable.Text109());
			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Every call passes an explicit name, so the caller-name default is never used here.
		/// </summary>
		private void Fire([CallerMemberName] string s = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(s));
		}

		private bool FilterSheet(object s)
		{
			// Uses the same test as IsSheetVisible, so the counts match what the view shows.
			return s is SheetRow t && NameHelpers.ContainsText(t.SearchBlob, _sheetSearch);
		}

		private bool FilterField(object s)
		{
			return s is SheetField t && NameHelpers.ContainsText(t.Name, _fieldSearch);
		}

		/// <summary>
		/// Refreshes the busy state and the button states when the edit gate changes.
		/// </summary>
		private void OnGateChanged()
		{
			Fire(StringTable.Text115());
			Fire(StringTable.Text109());
			Fire(StringTable.Text108());
			CommandManager.InvalidateRequerySuggested();
		}

		private void OnCheckAll(object s)
		{
			ApplyCheckMode(CheckMode.All);
		}

		private bool CanCheckAll(object s)
		{
			// Enabled whenever any sheet exists, even if the filter hides them all, in which case
			// the bulk action changes nothing.
			return Sheets.Count > 0;
		}

		private void OnCheckNone(object s)
		{
			ApplyCheckMode(CheckMode.None);
		}

		private bool CanCheckNone(object s)
		{
			return Sheets.Count > 0;
		}

		private void OnInvert(object s)
		{
			ApplyCheckMode(CheckMode.Invert);
		}

		private bool CanInvert(object s)
		{
			return Sheets.Count > 0;
		}

		private void OnRevert(object s)
		{
			RevertEdits();
		}

		private bool CanRevert(object s)
		{
			return ChangedCount > 0;
		}

		private void OnWrite(object s)
		{
			WriteEdits();
		}

		private bool CanExecuteWrite(object s)
		{
			return CanWrite;
		}

		private void OnSelect(object s)
		{
			SelectFrames();
		}

		private bool CanExecuteSelect(object s)
		{
			return CanSelect;
		}

		private void OnClearSheetSearch(object s)
		{
			SheetSearch = string.Empty;
		}

		private void OnClearFieldSearch(object s)
		{
			FieldSearch = string.Empty;
		}

		#endregion

		/// <summary>
		/// One sheet as the view renders it.
		/// </summary>
		private SheetRow CreateRow(SheetRecord s)
		{
			// A row starts checked only when its key is in the preselection.
			return new SheetRow(s, _preselected.Contains(s.Key));
		}

		private bool IsFieldVisible(SheetField s)
		{
			return NameHelpers.ContainsText(s.Name, _fieldSearch);
		}

		/// <summary>
		/// How a bulk change treats the check mark of each sheet the current filters show.
		/// </summary>
		public enum CheckMode
		{
			All,
			None,
			Invert
		}
	}
}
