/*
 * Backs a window with three modes selected by Tool: model cleanup, setting the phase on the
 * selection, and joining geometry. Load fills state for the current mode. In cleanup mode it
 * rescans through ModelToolsService and merges rows by target name; in phase and join modes it
 * fills the phase list once and recounts the selection. Matters and ModelChanged react to model
 * edits, and RevitChanged reacts to returning to Revit; each refreshes only what a change touches.
 * Commands call the service and pass the OpResult to Report, which shows a toast on full success
 * or a dialog listing failures.
 */
using System;
using System.Collections.Generic;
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
using AlraDex.ModelTools.Services;
using ModelTool = App.Ribbon.WorkStage;

namespace AlraDex.ModelTools.ViewModels;

public class ModelToolsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
{
	private const string DialogTitle = "AlraDex: Модель";
	private readonly UIDocument _uidoc;
	private readonly global::Autodesk.Revit.DB.Document _doc;
	private readonly System.Windows.Threading.DispatcherTimer _toastTimer;
	private ModelTool _tool;
	private int _selectionCount;
	private ElementId _phaseId;
	private string _toastMessage;
	private bool _toastVisible;
	/// <summary>
	/// Numeric ids of every element of the cleanup classes as of the last sync; CleanupTouched uses
	/// them to recognise deletions that concern cleanup.
	/// </summary>
	private HashSet<long> _cleanupNumbers = new HashSet<long>();
	/// <summary>
	/// SyncPhases feeds it whether a phase was chosen, that phase's number, and the current phase
	/// numbers; the step it returns decides what happens to the choice. A user pick in PhaseId
	/// calls Forget.
	/// </summary>
	private readonly ChoiceKeeper<long> _phaseChoice = new ChoiceKeeper<long>();
	private readonly ListChoice<Autodesk.Revit.DB.ElementId> _phaseList = new ListChoice<Autodesk.Revit.DB.ElementId>();
	private readonly GoneNotice<long> _phaseNotice = ReturnNotes.Notice();
	private string _statusText = string.Empty;

	public Window OwnerWindow { get; set; }

	public ICommand AddSelectionCommand { get; private set; }
	/// <summary>
	/// uidoc may be null, and then _doc is null and Load only reports that no model is open.
	/// </summary>
	public ModelToolsViewModel(UIDocument uidoc, ModelTool tool)
	{
		_uidoc = uidoc;
		_doc = uidoc?.Document;
		_tool = tool;
		Cleanup = new System.Collections.ObjectModel.ObservableCollection<CleanupRow>();
		Phases = new System.Collections.ObjectModel.ObservableCollection<Option<ElementId>>();
		ToolOptions = new List<Option<ModelTool>>
		{
			new Option<ModelTool>(ModelTool.Cleanup, "Очистка модели"),
			new Option<ModelTool>(ModelTool.Phase, "Стадия по выделению"),
			new Option<ModelTool>(ModelTool.Join, "Соединение элементов")
		};

		ScanCommand = new RelayCommand(_ => Load());
		AddSelectionCommand = new RelayCommand(_ => AddSelection());
		CleanCommand = new RelayCommand(_ => Clean(), _ => Cleanup.Any(c => c.IsChecked));
		// The phase command needs a chosen phase and at least one selected element; the join
		// command needs two.
		PhaseCommand = new RelayCommand(_ => ApplyPhase(), _ => _phaseId != null && SelectionCount > 0);
		// A command parameter of "1" means join; anything else, including null, means unjoin.
		JoinCommand = new RelayCommand(o => ApplyJoin(o != null && o.ToString() == "1"), _ => SelectionCount > 1);

		// A one-shot timer: its Tick stops it and hides the toast 2.5 seconds after the last Toast
		// call.
		_toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
		_toastTimer.Tick += delegate(object s, EventArgs e)
                            {
                                var t = s as System.Windows.Threading.DispatcherTimer;
                                if (t != null) t.Stop();
                                ToastVisible = false;
                            };
	}

	/// <summary>
	/// Does nothing without an owner window or document. A picker error is shown in a dialog, and
	/// the data reloads only when the pick actually changed the selection.
	/// </summary>
	private void AddSelection()
	{
		if (OwnerWindow == null || _uidoc == null) return;
		AlraDex.Core.Views.ModelPicker.PickResult picked = ModelPicker.Pick(OwnerWindow, _uidoc,
			"Выберите элементы, они добавятся к уже выбранным. Esc завершает выбор.",
			null);
		if (!string.IsNullOrEmpty(picked.Error))
		{
			TelretiaDialog.Message(OwnerWindow, "Не удалось начать выбор." + Environment.NewLine + Environment.NewLine + picked.Error, DialogTitle);
			return;
		}
		if (!picked.Changed) return;
		Load();
	}
	public System.Collections.ObjectModel.ObservableCollection<CleanupRow> Cleanup { get; }
	public System.Collections.ObjectModel.ObservableCollection<Option<ElementId>> Phases { get; }
	public List<Option<ModelTool>> ToolOptions { get; }
	public ICommand ScanCommand { get; }
	public ICommand CleanCommand { get; }
	public ICommand PhaseCommand { get; }
	public ICommand JoinCommand { get; }

	public ModelTool Tool
	{
		get { return _tool; }
		set
		{
			// Set returns false for the same mode, so reselecting the current tool triggers no
			// notifications and no reload.
			if (!Set(ref _tool, value, "Tool")) return;
			foreach (string n in new[] {"IsCleanup", "IsPhase", "IsJoin", "Hint"}) OnChanged(n);
			RevitQueue.Post(OwnerWindow, app => Load(), "состав инструмента");
		}
	}
	public bool IsCleanup { get { return _tool == ModelTool.Cleanup; } }
	public bool IsPhase { get { return _tool == ModelTool.Phase; } }
	public bool IsJoin { get { return _tool == ModelTool.Join; } }

	public string Title
	{
		get
		{
			return IsCleanup ? "Очистка модели" : IsPhase ? "Стадия по выделению" : "Соединение элементов";
		}
	}
	public string Hint
	{
		get
		{
			switch (_tool)
			{
				case ModelTool.Phase:
					return "Проставляет стадию создания выделенным элементам. У части категорий стадии нет, такие элементы пропускаются: это не ошибка.";
				case ModelTool.Join:
					return "Соединяет или разъединяет геометрию выделенных элементов попарно. Соединяются только те, что касаются друг друга; разъединяются только уже соединённые.";
				default:
					return "Показывает, что накопилось в модели: вставки CAD, виды не на листах, неиспользуемые фильтры и шаблоны, группы без экземпляров. Удаляется только отмеченное, каждая группа отдельно: неудача одной не отменяет остальные.";
			}
		}
	}

	/// <summary>
	/// Gathers the ids of all open UI views plus the active view; a repeated id is harmless because
	/// callers turn the list into sets. An error returns what was gathered so far.
	/// </summary>
	private List<ElementId> OpenViewIds()
	{
		List<ElementId> ids = new List<ElementId>();
		try
		{
			if (_uidoc == null) return ids;
			foreach (UIView v in _uidoc.GetOpenUIViews()) ids.Add(v.ViewId);
			if (_uidoc.ActiveView != null) ids.Add(_uidoc.ActiveView.Id);
		}
		catch { }
		return ids;
	}

	public void Load()
	{
		if (_doc == null)
		{
			StatusText = "Нет открытой модели.";
			return;
		}
		// Cleanup mode returns early, so the phase list and the selection count are not touched
		// there.
		if (IsCleanup)
		{
			SyncCleanup();
			StatusText = "Найдено к удалению: " + Cleanup.Sum(c => c.Target.Count) + " (отметьте, что удалять)";
			ModelWatch.Reloaded(OwnerWindow);
			return;
		}
		// The phase list is filled only when empty, and the last phase in document order becomes
		// the default choice.
		if (IsPhase && Phases.Count == 0)
		{
			foreach (Phase p in ModelToolsService.Phases(_doc)) Phases.Add(new Option<ElementId>(p.Id, p.Name));
			_phaseId = Phases.Count > 0 ? Phases[Phases.Count - 1].Value : null;
			OnChanged("PhaseId");
		}

		CountSelection();
		OnChanged("SelectionText");
		StatusText = _phaseNotice.Lead(new[] {SelectionStatus()});
	}

	private void SyncCleanup()
	{
		// Known cleanup numbers are refreshed before the scan, so the next CleanupTouched check
		// compares against this sync.
		_cleanupNumbers = new HashSet<long>(ModelToolsService.CleanupIds(_doc).Select(ElementIds.Number));
		List<CleanupTarget> found = ModelToolsService.Scan(_doc, OpenViewIds());
		// Rows are matched to targets by Name. Existing rows are updated in place, and only new
		// rows get the Toggled handler that refreshes CleanupText.
		List<CleanupRow> rows = RowSync.Merge(Cleanup, found,
			row => row.Target == null ? null : row.Target.Name,
			target => target.Name,
			target =>
			{
				CleanupRow row = new CleanupRow { Target = target };
				row.Toggled += () => OnChanged("CleanupText");
				return row;
			},
			(row, target) => row.Update(target));
		RowSync.Apply(Cleanup, rows);
		OnChanged("CleanupText");
		OnChanged("NothingToClean");
		// Asks WPF to re-evaluate command states, so CleanCommand reflects the new rows.
		CommandManager.InvalidateRequerySuggested();
	}

	public WatchMode WatchMode { get { return IsCleanup ? WatchMode.OnReturn : WatchMode.Immediately; } }

	public bool WatchOwnEdits { get { return false; } }

	/// <summary>
	/// A null change never matters; cleanup mode looks only at cleanup data, while the other modes
	/// look at phases or the selection.
	/// </summary>
	public bool Matters(ModelChange change)
	{
		if (change == null) return false;
		if (IsCleanup) return CleanupTouched(change);
		return PhasesTouched(change) || SelectionTouched(change);
	}

	public void ModelChanged(ModelChange change)
	{
		if (_doc == null || !Matters(change)) return;
		if (IsCleanup)
		{
			SyncCleanup();
			StatusText = "Найдено к удалению: " + Cleanup.Sum(c => c.Target.Count) + " (отметьте, что удалять)";
			return;
		}

		// A phase notice takes priority and is joined with the selection status. The status
		// changes only when the selection count actually changed, although SyncPhases may already
		// have set it to the notice.
		string onGone = PhasesTouched(change) ? SyncPhases() : null;
		if (SelectionTouched(change) && CountSelection())
			StatusText = onGone != null ? Glue.Sentences(onGone, SelectionStatus()) : _phaseNotice.Lead(SelectionStatus());
	}

	public void RevitChanged(RevitChange change)
	{
		// Acts only on a return to Revit, in the phase or join mode, using the ids carried by the
		// change instead of querying the selection.
		if (change == null || !change.Returned || !FollowsSelection || _doc == null) return;
		if (CountSelection(change.SelectedIds().Count)) StatusText = _phaseNotice.Lead(SelectionStatus());
	}

	/// <summary>
	/// True for a whole-model change, a change to any cleanup class, or the deletion of an element
	/// seen in the last sync.
	/// </summary>
	bool CleanupTouched(ModelChange change)
	{
		return change.Whole || change.Touches(ModelToolsService.CleanupClasses) ||
			change.Deleted.Any(id => _cleanupNumbers.Contains(ElementIds.Number(id)));
	}

	bool PhasesTouched(ModelChange change)
	{
		// Phases are watched only in phase mode, where the list is shown.
		if (!IsPhase) return false;
		return change.Whole || change.Touches(BuiltInCategory.OST_Phases) ||
			change.DeletedAny(Phases.Select(p => p.Value));
	}

	static bool SelectionTouched(ModelChange change)
	{
		// Any deletion or addition may change what is selected, so both lead to a recount.
		return change.Whole || change.HasDeleted || change.Added.Count > 0;
	}

	private string SyncPhases()
	{
		long key;
		List<Phase> found = ModelToolsService.Phases(_doc);
		List<Option<ElementId>> options = new List<Option<ElementId>>();
		foreach (Phase phase in found)
		{
			// An existing option is reused when its phase number and name still match, so bound
			// items stay the same objects; a renamed phase gets a new option.
			Option<ElementId> old = Phases.FirstOrDefault(p => ElementIds.Number(p.Value) == ElementIds.Number(phase.Id));
			if (old == null || old.Display != phase.Name) old = new Option<ElementId>(phase.Id, phase.Name);
			options.Add(old);
		}
		ElementId hadChoice = _phaseId;
		using (_phaseList.Rebuild(_phaseId)) RowSync.Apply(Phases, options);

		// The fallback is the last phase, matching the default chosen in Load.
		Option<ElementId> last = options.Count > 0 ? options[options.Count - 1] : null;
		string notice = null;
		// Kept keeps the choice, Returned restores a previously chosen phase that came back, Replaced
		// falls back to the last phase and reports it; any other step selects the last phase
		// silently.
		switch (_phaseChoice.Next(hadChoice != null, hadChoice != null ? ElementIds.Number(hadChoice) : 0, options.Select(p => ElementIds.Number(p.Value)), out key))
		{
			case ChoiceStep.Kept:
				_phaseId = hadChoice;
				break;
			case ChoiceStep.Returned:
				Option<ElementId> back = options.First(p => ElementIds.Number(p.Value) == key);
				_phaseId = back.Value;
				_phaseNotice.Settled(ReturnNotes.Phase);
				notice = ReturnNotes.PhaseBack(back.Display);
				break;
			case ChoiceStep.Replaced:
				_phaseId = last != null ? last.Value : null;
				notice = ReturnNotes.PhaseGone(last != null ? last.Display : null);
				_phaseNotice.Replaced(ReturnNotes.Phase, notice);
				break;
			default:
				_phaseId = last != null ? last.Value : null;
				break;
		}
		if (notice != null) StatusText = notice;
		OnChanged("PhaseId");
		CommandManager.InvalidateRequerySuggested();
		return notice;
	}

	private string SelectionStatus()
	{
		return SelectionCount > 0 ? null :
			"Элементы не выделены. Нажмите «Выбрать в модели»: окно спрячется, и можно будет указать их в модели.";
	}
	public int SelectionCount { get { return _selectionCount; } }

	/// <summary>
	/// A failure to read the selection counts as zero.
	/// </summary>
	private bool CountSelection()
	{
		int count;
		try { count = _uidoc != null ? _uidoc.Selection.GetElementIds().Count : 0; }
		catch { count = 0; }
		return CountSelection(count);
	}

	private bool CountSelection(int count)
	{
		// Returns true only when the count changed, which lets callers skip redundant status
		// updates.
		if (count == _selectionCount) return false;
		_selectionCount = count;
		OnChanged("SelectionCount");
		OnChanged("SelectionText");
		OnChanged("SelectionEmpty");
		return true;
	}

	public bool FollowsSelection { get { return IsPhase || IsJoin; } }
	public string SelectionText { get { return "Выделено элементов: " + SelectionCount; } }

	/// <summary>
	/// Join mode needs two elements, so a single selected element still counts as empty there,
	/// while phase mode needs one.
	/// </summary>
	public bool SelectionEmpty { get { return IsJoin ? SelectionCount < 2 : SelectionCount == 0; } }

	/// <summary>
	/// False before the first scan, when there are no rows; true only when every row has nothing to
	/// remove.
	/// </summary>
	public bool NothingToClean { get { return Cleanup.Count > 0 && Cleanup.All(c => !c.HasAny); } }
	public string CleanupText
	{
		get { return "Отмечено к удалению: " + Cleanup.Where(c => c.IsChecked).Sum(c => c.Target.Count); }
	}

	public ElementId PhaseId
	{
		get { return _phaseList.Shown(_phaseId); }
		set
		{
			// A value that _phaseList refuses through Offer is dropped entirely.
			if (!_phaseList.Offer(value)) return;
			// A different, non-null pick clears the remembered choice and settles the phase notice
			// before it is stored.
			if (value != null && !Equals(value, _phaseId))
			{
				_phaseChoice.Forget();
				_phaseNotice.Settled(ReturnNotes.Phase);
			}
			Set(ref _phaseId, value, "PhaseId");
		}
	}

	private void Clean()
	{
		// Open views are read again at click time, because views opened after the scan must not be
		// deleted.
		HashSet<long> open = new HashSet<long>(OpenViewIds().Select(ElementIds.Number));

		List<CleanupTarget> marked = Cleanup.Where(c => c.IsChecked).Select(c => WithoutOpen(c.Target, open)).ToList();
		int total = marked.Sum(t => t.Count);
		// Nothing is asked or deleted when no checked row has ids left.
		if (total == 0) return;
		if (!TelretiaDialog.Confirm(OwnerWindow,
			"Удалить объектов: " + total + "?\n\n" + string.Join("\n", marked.Select(t => "· " + t.Name + ": " + t.Count)) + "\n\nДействие можно отменить в Revit (Ctrl+Z), но лучше сначала сохранить модель.",
			DialogTitle)) return;

		OpResult result = ModelToolsService.Clean(_doc, marked);
		// The model is rescanned before the report, so the rows already show what remains.
		Load();
		Report(result, "Удалено объектов: " + result.Done);
	}

	/// <summary>
	/// Builds a filtered copy, so the row's own target is left unchanged; ids are compared by their
	/// numbers.
	/// </summary>
	private static CleanupTarget WithoutOpen(CleanupTarget target, HashSet<long> open)
	{
		CleanupTarget kept = new CleanupTarget { Kind = target.Kind, Name = target.Name, Hint = target.Hint };
		kept.Ids.AddRange(target.Ids.Where(id => !open.Contains(ElementIds.Number(id))));
		return kept;
	}
	private void ApplyPhase()
	{
		ICollection<ElementId> ids;
		// Reading the selection again means the phase goes to what is selected now, not to what
		// was counted earlier.
		try { ids = _uidoc.Selection.GetElementIds(); }
		catch { return; }
		if (ids.Count == 0) return;

		OpResult result = ModelToolsService.SetPhase(_doc, ids, _phaseId);
		Report(result, _phaseNotice.Tell("Стадия проставлена элементам: " + result.Done));
	}
	private void ApplyJoin(bool join)
	{
		List<ElementId> ids;
		try { ids = _uidoc.Selection.GetElementIds().ToList(); }
		catch { return; }
		// The command's own check uses a stored count, which may lag behind the live selection, so
		// the live count is checked again here.
		if (ids.Count < 2)
		{
			StatusText = "Выделите хотя бы два элемента.";
			return;
		}

		OpResult result = ModelToolsService.Join(_doc, ids, join);
		Report(result, (join ? "Соединено пар: " : "Разъединено пар: ") + result.Done);
	}
	/// <summary>
	/// Full success sets the status and shows a toast. Otherwise, for example with 3 failures, the
	/// status ends with "· с ошибками: 3" and a dialog lists at most the first 10 messages.
	/// </summary>
	private void Report(OpResult result, string success)
	{
		if (result.Failures.Count == 0)
		{
			StatusText = success;
			Toast(success);
			return;
		}
		string text = success + "\nНе удалось: " + result.Failures.Count + "\n\n" + string.Join("\n", result.Failures.Take(10));
		StatusText = success + " · с ошибками: " + result.Failures.Count;
		TelretiaDialog.Message(OwnerWindow, text, DialogTitle);
	}

	public string StatusText
	{
		get { return _statusText; }
		private set { Set(ref _statusText, value, "StatusText"); }
	}

	public string ToastMessage
	{
		get { return _toastMessage; }
		private set { Set(ref _toastMessage, value, "ToastMessage"); }
	}
	public bool ToastVisible
	{
		get { return _toastVisible; }
		private set { Set(ref _toastVisible, value, "ToastVisible"); }
	}
	private void Toast(string message)
	{
		ToastMessage = message;
		ToastVisible = true;
		// Stopping before starting restarts the 2.5-second interval, so each new message stays
		// visible for the full time.
		_toastTimer.Stop();
		_toastTimer.Start();
	}

	public void OnWindowClosed()
	{
		// Stops the timer so it cannot tick after the window closes.
		_toastTimer.Stop();
	}

	public event PropertyChangedEventHandler PropertyChanged;
	private void OnChanged(string name)
	{
		if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
	}
	/// <summary>
	/// When the value is equal, nothing is stored or notified and false is returned; the Tool
	/// setter relies on this.
	/// </summary>
	private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value)) return false;
		field = value;
		OnChanged(name);
		return true;
	}
}
