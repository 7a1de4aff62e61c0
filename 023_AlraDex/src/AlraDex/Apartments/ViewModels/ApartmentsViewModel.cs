/*
 * Assembles rooms into apartments from a panel and keeps the list of assembly remarks in step with
 * the model. Three threshold boxes are checked as text first, and only values that pass are
 * written to Settings. Assembly then reads those Settings. Assemble syncs the active source,
 * collects rooms, runs AssemblyService and replaces Problems through SetProblems, which also
 * empties _problemsDropped. When the model changes, AssemblyModelChanged brings back dropped rows
 * whose rooms are alive again, drops rows for deleted elements and marks the list stale. The
 * adding, detaching and colouring actions each write through a service, then report the result and
 * call Reload.
 */
using Apartments.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using AlraDex.Apartments.Services;
using AlraDex.Apartments.Models;
using AlraDex.Core.Telemetry;
using AlraDex.Core.Watch;
using AlraDex.Core.Views;
using DataGrid = System.Windows.Controls.DataGrid;
using Binding = System.Windows.Data.Binding;
using MessageBox = System.Windows.MessageBox;
using XForms = System.Windows.Controls;

namespace AlraDex.Apartments.ViewModels
{
	/// <summary>
	/// Состояние панели «Квартирография»: сбор помещений в квартиры, замечания
	/// к сбору и раскраска плана.</summary>
	public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
	{
		/// <summary>
		/// Raw text of the three threshold boxes. Each is null until its getter first fills it from
		/// Settings, and after that it keeps whatever the user typed, even when that text is
		/// invalid.
		/// </summary>
		private string _sillText;
		private string _headText;
		private string _levelGapText;
		/// <summary>
		/// Validation messages, one per box. Null means the matching text parsed and its value was
		/// written to Settings.
		/// </summary>
		private string _sillError;
		private string _headError;
		private string _levelGapError;
		/// <summary>
		/// _assembled becomes true once an assembly gets as far as replacing the problem list.
		/// _assemblyStale is set by model changes and cleared by that same step, and AssemblyStale
		/// shows only when both are true.
		/// </summary>
		private bool _assembled;
		private bool _assemblyStale;
		private const string CalcTitle = "AlraDex: Квартирография";
		private const string CalcNothingToCalculate = "Квартир для расчёта нет. Проверьте функциональное назначение и имена помещений и соберите квартиры в разделе «Сбор квартир».";
		private const string CalcConflictReason = "ID у двух квартир одинаковый.";
		private const string KeepTypesProperty = "KeepTypes";
		private CalcSortKind _calcSort;
		private bool _calcSortDescending;
		private CalcRowViewModel _selectedCalcRow;
		private CalcStale _calcStale;
		private int _calcUndoDepth;
		private bool _areaStale;
		private int _areaUndoDepth;
		private CalcRowViewModel _calcSelectAfter;
		private bool _calcTypical;
		private string _cardNote;
		private string _cardNoteFor;
		private const string CheckTitle = "AlraDex: Квартирография";
		private bool _checked;
		private ScopeArea _checkArea;
		private string _checkSignature;
		private bool _checkStale;
		private ClassifyPlanRow _selectedClassifyPlan;
		private ClassificationRowViewModel _selectedClassifyRow;
		private ClassificationTable _selectedTable;
		private bool _classifying;
		private bool _classifyStale;
		private readonly UIDocument _uidoc;
		private readonly Document _doc;
		private readonly DispatcherTimer _statusTimer;
		private readonly DispatcherTimer _scopeNoteTimer;
		private readonly Func<ApartmentsSettings> _filterSource;
		private const int CheckTab = 3;
		private const int ParamsTab = 1;
		private const int SourcesTab = 2;
		private int _selectedTab;
		private readonly ObservableCollection<SourceSet> _sources;
		private SourceSet _activeSource;
		private bool _statusVisible;
		private bool _toastVisible;
		private const string EditorCaption = "AlraDex: Квартирография";
		private string _selectedIdentity;
		private ApartmentRowViewModel _roomsFor;
		private ApartmentEntry _roomsModel;
		private string _roomsIdentity;
		private WorkScope? _scopeSeen;
		private int _visibleRows;
		private int _checkedVisible;
		private int _checkedHidden;
		private bool _bulk;
		private ApartmentRowViewModel _selectedApartment;
		private bool _onlyLocked;
		private object _conflictsFor;
		private DispatcherTimer _selectionTimer;
		private DispatcherTimer _scopeTimer;
		private string _lastSelection;
		private string _roomsOwner;
		private ICommand _restoreHintsCommand;
		private const int EditorTab = 6;
		private StartCorner _lastConcreteCorner;
		private const string StartPickedHint = "выбрано: ";
		private const string StartGoneHint = "выбранного помещения нет в модели, будет угол по умолчанию";
		private NumberingRow _selectedNumberRow;
		private Curve _path;
		private bool _pathDropped;
		private bool _planning;
		private bool _numberingStale;
		private const string ParamsTitle = "AlraDex: Квартирография";
		private const string PresetKey = "apartments";
		private ParamSurvey _paramSurvey;
		private const int MappingSavesLimit = 20;
		private int _mappingSavesApplied;
		private RemarkStage? _remarkFilter;
		private DispatcherTimer _remarksTimer;
		private SourceSet _pullSource;
		private bool _loadToNewSource;
		private const int MaxSourceNameLength = 28;
		private bool _stagePanelsReady;
		private CalcTarget _calcTarget;
		private ICommand _calcRunCommand;
		private const string RunAllTitle = "AlraDex: Квартирография";
		private bool _runningAll;
		private OperationResult _chainCalc;
		private bool _tableShown;
		private string _cardAreasFor;
		private RoomBook _book;
		private ScopeArea _bookArea;
		private string _bookIdParameter;
		private ElementId _bookOption;
		private bool _deferredWatch;

		public ICommand AssembleCommand { get; private set; }

		public ICommand ShowProblemCommand { get; private set; }

		public ICommand AddSelectionCommand { get; private set; }

		public ICommand DetachCommand { get; private set; }

		public ICommand AddToApartmentCommand { get; private set; }

		public ICommand ColorSchemeCommand { get; private set; }

		public ICommand AssemblyAddRowCommand { get; private set; }

		private void InitAssemblyCommands()
		{
			// A null second argument gives no CanExecute predicate for that command. Only the add
			// commands below are gated.
			AssembleCommand = new RelayCommand(_ => Assemble(), null);
			ShowProblemCommand = new RelayCommand(p => Show((p as AssemblyProblemRow)?.Id), null);
			AddSelectionCommand = new RelayCommand(_ => AddSelection(), null);
			DetachCommand = new RelayCommand(_ => DetachSelection(), null);
			// Enabled only while at least one remark row is checked, so the dialog for an empty
			// selection is reached only by calling AddToApartment directly.
			AddToApartmentCommand = new RelayCommand(_ => AddToApartment(),
				_ => Problems.Any(p => p.IsChecked));
			ColorSchemeCommand = new RelayCommand(_ => ColorScheme(), null);
			// A parameter that is not an AssemblyProblemRow yields null, and the ?? turns that
			// into a disabled command.
			AssemblyAddRowCommand = new RelayCommand(p => AddRowToApartment(p as AssemblyProblemRow),
				p => (p as AssemblyProblemRow)?.AddButton ?? false);
		}

		public PreCleanMode PreClean
		{
			get { return Settings.PreClean; }
			set
			{
				// Written straight to Settings with no validation, unlike the millimetre boxes
				// below.
				Settings.PreClean = value;
				Notify("PreClean");
			}
		}

		public string DoorWindowSillText
		{
			// Formats the stored value only on first read. Later reads return the user's text, so
			// an invalid entry stays visible instead of snapping back.
			get { return _sillText ?? (_sillText = MmText(Settings.DoorWindowSillMm)); }
			set
			{
				// Null becomes an empty string, which fails TryMm and shows the error rather than
				// throwing.
				_sillText = value ?? string.Empty;
				int mm;
				// Example: "650" against a maximum of 500 sets the error and leaves
				// DoorWindowSillMm at its previous value. "450" clears the error and stores 450.
				_sillError = TryMm(_sillText, 500, out mm) ? null
					: "Низ окна: целое число миллиметров от 0 до " + 500 + ".";
				if (_sillError == null) Settings.DoorWindowSillMm = mm;
				Notify("DoorWindowSillText");
				// Each setter refreshes the combined error, because ThresholdError joins the
				// messages of all three boxes.
				NotifyThresholdError();
			}
		}

		public string DoorWindowHeadText
		{
			// Same pattern as the sill box, with an upper bound of 6000 mm.
			get { return _headText ?? (_headText = MmText(Settings.DoorWindowHeadMm)); }
			set
			{
				_headText = value ?? string.Empty;
				int mm;
				_headError = TryMm(_headText, 6000, out mm) ? null
					: "Верх окна: целое число миллиметров от 0 до " + 6000 + ".";
				if (_headError == null) Settings.DoorWindowHeadMm = mm;
				Notify("DoorWindowHeadText");
				NotifyThresholdError();
			}
		}

		public string LevelGapText
		{
			// Same pattern again, with an upper bound of 6000 mm.
			get { return _levelGapText ?? (_levelGapText = MmText(Settings.LevelGapMm)); }
			set
			{
				_levelGapText = value ?? string.Empty;
				int mm;
				_levelGapError = TryMm(_levelGapText, 6000, out mm) ? null
					: "Разница уровней: целое число миллиметров от 0 до " + 6000 + ".";
				if (_levelGapError == null) Settings.LevelGapMm = mm;
				Notify("LevelGapText");
				NotifyThresholdError();
			}
		}

		/// <summary>Негодное значение не пишется в Settings: сбор, автонумерация и
		/// цветовая схема не получают «0 взамен ошибки» и продолжают работать на прежнем.</summary>
		public string ThresholdError
		{
			get
			{
				// The messages keep a fixed order (sill, head, level gap) and are joined with
				// single spaces. With no errors the result is null rather than an empty string,
				// and HasThresholdError relies on that.
				var errors = new[] { _sillError, _headError, _levelGapError }
					.Where(e => e != null).ToList();
				return errors.Count == 0 ? null : string.Join(" ", errors);
			}
		}

		public bool HasThresholdError { get { return ThresholdError != null; } }

		private void NotifyThresholdError()
		{
			Notify("ThresholdError");
			Notify("HasThresholdError");
		}

		private static string MmText(int mm)
		{
			// Uses the same culture as TryMm, so the displayed number parses back to the same
			// value.
			return mm.ToString(CultureInfo.CurrentCulture);
		}

		private static bool TryMm(string text, int max, out int mm)
		{
			// Leading and trailing spaces are trimmed, and NumberStyles.Integer allows only an
			// optional sign and digits. " 300 " gives 300. "12.5", "1 000" and "-1" are rejected,
			// the last by the lower bound, and the range 0..max is inclusive.
			return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer,
				       CultureInfo.CurrentCulture, out mm)
			       && mm >= 0 && mm <= max;
		}

		public bool HasProblems { get { return Problems.Count > 0; } }

		public bool NoProblems { get { return Problems.Count == 0; } }

		/// <summary>Заглушка списка помещений: до сбора это «пока нет данных, соберите», после — «замечаний нет».</summary>
		public string ProblemsEmptyText
		{
			get
			{
				return _assembled ? "Замечаний к помещениям нет."
					: "Здесь появятся помещения, к которым есть вопросы после сбора.";
			}
		}

		/// <summary>
		/// The glyph follows the same before/after-assembly switch as ProblemsEmptyText.
		/// </summary>
		public string ProblemsEmptyGlyph { get { return _assembled ? "\uE73E" : "\uE946"; } }

		private void SetProblems(IEnumerable<AssemblyProblem> problems)
		{
			// Null remarks are filtered out before merging. Existing rows are matched by their
			// Model object, and only remarks with no row get a new AssemblyProblemRow, so matched
			// rows keep their state such as IsChecked.
			var rows = RowSync.Merge(Problems, problems.Where(p => p != null), r => r.Model, p => p,
				p => new AssemblyProblemRow(p), null);
			RowSync.Apply(Problems, rows);
			// Свежий сбор заменил список целиком; снятое ранее за эту сессию
			// неактуально и возвращаться не должно.
			_problemsDropped.Clear();
			NotifyProblems();
		}

		/// <summary>ID помещений и квартир из видимых и снятых замечаний; пустые ID отбрасываются.</summary>
		private IEnumerable<ElementId> ProblemIds()
		{
			// Each row contributes both RoomId and Id with no de-duplication. A row whose Id
			// equals its RoomId therefore yields that id twice.
			return Problems.Concat(_problemsDropped.Rows).SelectMany(p => new[] { p.RoomId, p.Id })
				.Where(id => id != null);
		}

		private void NotifyProblems()
		{
			Notify("HasProblems");
			Notify("NoProblems");
			Notify("ProblemsEmptyText");
			Notify("ProblemsEmptyGlyph");
			// AssemblyStale is raised here as well because it also depends on _assembled, which
			// changes on each assembly.
			Notify("AssemblyStale");
		}

		public bool AssemblyStale { get { return _assemblyStale && _assembled; } }

		public string AssemblyStaleText
		{
			get
			{
				return "Список мог устареть: модель изменилась после сбора. "
					+ "Нажмите «Собрать квартиры», чтобы обновить его.";
			}
		}

		/// <summary>Список замечаний сбора устарел после правки модели. Замечания,
		/// чьи помещения вернулись в модель, возвращаются в список; замечания по
		/// удалённым помещениям и квартирам из него убираются.</summary>
		private bool AssemblyMatter(WatchScan scan) => Problems.Count > 0
			&& (scan.RoomsTouched || scan.DeletedAny(Problems.Select(p => p.RoomId)));

		/// <summary>
		/// The list is touched only when it is not empty and the scan touched rooms or deleted a
		/// listed room. If the visible list is empty, dropped rows are not restored even when their
		/// rooms return.
		/// </summary>
		private void AssemblyModelChanged(WatchScan scan)
		{
			if (!AssemblyMatter(scan)) return;
			// Restores first and drops second. A row that is restored and whose element is deleted
			// again in the same scan is therefore removed again at once.
			var restored = _problemsDropped.Restore(Problems, r => ProblemRestored(r, scan));
			var note = ReturnNotes.AssemblyRows(
				restored.Select(p => p.Display).ToList(),
				restored.Count(p => p.IsChecked));
			if (note != null) scan.Notes.Add(note);
			// Исчезнувшие позиции в модели уходят из списка: замечание по
			// удалённому помещению в нём не нужно.
			var dropped = _problemsDropped.Drop(Problems, r => scan.IsDeleted(r.RoomId)
				|| r.Id != null && r.Id != r.RoomId && scan.IsDeleted(r.Id));
			// One removed row is named by its Display text. Several are only counted, for example
			// "...убраны удалённые в модели: 3".
			if (dropped.Count > 0) scan.Notes.Add(dropped.Count == 1
				? "Из замечаний сбора убрано удалённое в модели: " + dropped[0].Display
				: "Из замечаний сбора убраны удалённые в модели: " + dropped.Count.ToString(
					CultureInfo.CurrentCulture));
			// The list is marked stale even when no row moved, because rooms were touched.
			_assemblyStale = true;
			// The full notification set runs only when rows actually moved, since that changes
			// HasProblems and NoProblems.
			if (restored.Count > 0 || dropped.Count > 0) NotifyProblems();
			else Notify("AssemblyStale");
		}

		private static bool ProblemRestored(AssemblyProblemRow row, WatchScan scan)
		{
			// book means the row also refers to an apartment element distinct from its room. A
			// return of either element counts, but every referenced element must be alive. For
			// example, with Id equal to RoomId only the room is checked.
			bool book = row.Id != null && row.Id != row.RoomId;
			return (scan.Restored(row.RoomId) || book && scan.Restored(row.Id))
				&& scan.Alive(row.RoomId) && (!book || scan.Alive(row.Id));
		}

		private void Assemble()
		{
			string text;
			// The panel button always runs outside the chain, and the text result is discarded.
			Assemble(false, out text);
		}

		/// <summary>Собирает квартиры и сообщает итог. chain — «Сделать всё по порядку»:
		/// проверка перед сбором не запрашивается, итог не показывается в окнах.</summary>
		private bool Assemble(bool chain, out string text)
		{
			text = null;
			if (_doc == null) return false;
			using (var action = Telemetry.Act("Apartments", "apartments.assemble"))
			{
				// Confirmation is asked before any model work, and the chain skips it.
				if (!chain && !ConfirmCheckBeforeRun("собирать квартиры")) return false;
				// The source is synced before rooms are collected, so Rooms and AssemblyService
				// see the current active source.
				SyncSource();
				var apartments = Rooms();
				var notEnclosed = AssemblyService.NotEnclosed(_uidoc, Scope, Settings);
				var result = AssemblyService.Assemble(_doc, apartments, notEnclosed, Settings, _activeSource);
				// Anything other than a write or one of the three recognised empty outcomes counts
				// as a failure. In that case the problem list and _assembled are left untouched
				// and telemetry records zero apartments.
				if (!(result.Written || result.NoRooms || result.NoCandidates || result.AllLocked))
				{
					text = AssemblyText(result);
					if (!chain) ReportAssembly(result);
					action.Partial(0);
					return false;
				}
				_assembled = true;
				_assemblyStale = false;
				// The problem list is replaced even for the empty outcomes below, so remarks from
				// an assembly that found nothing still appear.
				SetProblems(result.Problems);
				// The checks run in a fixed order: NoRooms, then NoCandidates, then AllLocked.
				// Only the first matching message is shown, and each returns false without Reload.
				if (result.NoRooms)
				{
					text = Scope == WorkScope.Selection
						? "Помещения не выбраны. Выберите их кнопкой «Выбрать в модели»."
						: "В области нет размещённых помещений.";
					if (!chain) TelretiaDialog.Message(OwnerWindow, text, "AlraDex: Квартирография");
					return false;
				}
				if (result.NoCandidates)
				{
					text = "Не собрано ни одной квартиры. Проверьте функциональное назначение и имена помещений.";
					if (!chain) TelretiaDialog.Message(OwnerWindow, text, "AlraDex: Квартирография");
					return false;
				}
				if (result.AllLocked)
				{
					text = "Все помещения квартир в области относятся к заблокированным квартирам, собирать нечего. "
						+ "Блокировку снимают в разделе «Редактор».";
					if (!chain) TelretiaDialog.Message(OwnerWindow, text, "AlraDex: Квартирография");
					return false;
				}
				text = AssemblyText(result);
				if (chain) Say(result.Report()); else ReportAssembly(result);
				Reload();
				// Remarks alone are enough to log the run as partial, even with no write failures.
				if (result.Failures.Count > 0 || result.Problems.Count > 0)
					action.Partial(result.Apartments);
				else
					action.Ok(result.Apartments);
				return true;
			}
		}

		private static string AssemblyText(AssemblyResult result)
		{
			string report = result.Report();
			// At most ten failures are appended. Example: with 25 failures the text holds the
			// report plus the first 10, one per line.
			return result.Failures.Count == 0 ? report
				: report + Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(10));
		}

		private void ReportAssembly(AssemblyResult result)
		{
			string report = result.Report();
			// A dialog appears only when there are failures. The status line and the toast are
			// shown in every case.
			if (result.Failures.Count > 0)
				TelretiaDialog.Message(OwnerWindow, report + Environment.NewLine + Environment.NewLine
					+ string.Join(Environment.NewLine, result.Failures.Take(10)), "AlraDex: Квартирография");
			Say(report);
			Toast("Собрано квартир: " + result.Apartments);
		}

		/// <summary>Помещения, выбранные в модели, добавляются к области, и область
		/// переходит в режим «Выделение». Собрать по выделению нужно кнопкой
		/// «Собрать квартиры».</summary>
		private void AddSelection()
		{
			var result = ModelPicker.Pick(OwnerWindow, _uidoc, "Выберите помещения",
				new ModelPicker.CategoryFilter(BuiltInCategory.OST_Rooms));
			// A picker error is shown and the scope is left as it was. An unchanged pick does
			// nothing.
			if (!string.IsNullOrEmpty(result.Error))
			{
				TelretiaDialog.Message(OwnerWindow, result.Error, "AlraDex: Квартирография");
				return;
			}
			if (!result.Changed) return;
			Scope = WorkScope.Selection;
			Say(result.Summary);
			Reload();
		}

		/// <summary>Убирает выбранные в модели помещения из их квартир; расчётные
		/// параметры убранных помещений очищаются, оставшиеся квартиры
		/// пересчитываются.</summary>
		private void DetachSelection()
		{
			if (_uidoc == null) return;
			var rooms = new List<Autodesk.Revit.DB.Architecture.Room>();
			// Non-room elements in the selection are skipped without notice, and only rooms are
			// counted in the confirmation.
			foreach (var id in _uidoc.Selection.GetElementIds())
			{
				Autodesk.Revit.DB.Architecture.Room room = _doc.GetElement(id) as Autodesk.Revit.DB.Architecture.Room;
				if (room != null) rooms.Add(room);
			}
			if (rooms.Count == 0)
			{
				TelretiaDialog.Message(OwnerWindow, "Выберите помещения кнопкой «Выбрать в модели».", "AlraDex: Квартирография");
				return;
			}
			if (!TelretiaDialog.Confirm(OwnerWindow, "Убрать из квартир помещений: " + rooms.Count + "?"
				+ Environment.NewLine
				+ "Расчётные параметры этих помещений очистятся, оставшиеся квартиры пересчитаются.", "AlraDex: Квартирография"))
				return;
			SyncSource();
			var result = ApartmentEdits.Detach(_doc, rooms, Settings, _activeSource);
			Report(result, "Убрано");
			Reload();
		}

		/// <summary>Кнопка строки отмечает свою строку и добавляет отмеченные
		/// помещения в квартиру.</summary>
		private void AddRowToApartment(AssemblyProblemRow row)
		{
			// AddButton is checked again because Execute can be called without CanExecute having
			// been consulted.
			if (row == null || !row.AddButton) return;
			row.IsChecked = true;
			AddToApartment();
		}

		/// <summary>Отмеченные в списке помещения с площадью добавляются в квартиру
		/// помещения, указанного затем в модели. Помещения на другом уровне
		/// добавляются только после подтверждения.</summary>
		private void AddToApartment()
		{
			if (_doc == null || _uidoc == null) return;
			var marked = Problems.Where(p => p.IsChecked).ToList();
			if (marked.Count == 0)
			{
				TelretiaDialog.Message(OwnerWindow, "Отметьте в списке помещения, которые нужно добавить в квартиру.", "AlraDex: Квартирография");
				return;
			}
			var rooms = new List<Autodesk.Revit.DB.Architecture.Room>();
			var seenRows = new HashSet<ElementId>();
			// Rows without a RoomId, whose room no longer exists, whose area is zero, or which
			// repeat an already collected room are skipped. seenRows also keeps these rooms from
			// being picked as the host.
			foreach (var row in marked)
			{
				var room = row.RoomId != null
					? _doc.GetElement(row.RoomId) as Autodesk.Revit.DB.Architecture.Room
					: null;
				if (room != null && room.Area > 0 && seenRows.Add(room.Id)) rooms.Add(room);
			}
			if (rooms.Count == 0)
			{
				TelretiaDialog.Message(OwnerWindow, "В квартиру добавляются только помещения с площадью. "
					+ "Замкните границы отмеченных помещений и повторите.", "AlraDex: Квартирография");
				return;
			}
			using (var action = Telemetry.Act("Apartments", "apartments.assemble.add", rooms.Count))
			{
				var result = ModelPicker.PickReferences(OwnerWindow, _uidoc, ObjectType.Element,
					"Укажите помещение квартиры, в которую добавить отмеченные помещения, "
					+ "и завершите выбор кнопкой «Готово» на панели параметров Revit",
					new ModelPicker.CategoryFilter(BuiltInCategory.OST_Rooms));
				if (!string.IsNullOrEmpty(result.Error))
				{
					TelretiaDialog.Message(OwnerWindow, result.Error, "AlraDex: Квартирография");
					return;
				}
				if (result.Cancelled || result.References.Count == 0) return;
				// Of the picked references, the first room that is not itself being added becomes
				// the host. Picking only marked rooms therefore counts as no host.
				var host = result.References.Select(r => _doc.GetElement(r.ElementId) as Autodesk.Revit.DB.Architecture.Room)
					.FirstOrDefault(r => r != null && !seenRows.Contains(r.Id));
				if (host == null)
				{
					TelretiaDialog.Message(OwnerWindow, "Укажите помещение той квартиры, в которую нужно добавить отмеченные помещения.", "AlraDex: Квартирография");
					return;
				}
				var plan = AssemblyService.PlanAdd(_doc, rooms, host, Settings);
				if (!string.IsNullOrEmpty(plan.Refusal))
				{
					TelretiaDialog.Message(OwnerWindow, plan.Refusal, "AlraDex: Квартирография");
					return;
				}
				// An empty plan without a refusal means every marked room already belongs to the
				// host's apartment.
				if (plan.Rooms.Count == 0)
				{
					TelretiaDialog.Message(OwnerWindow, "Отмеченные помещения уже в этой квартире.", "AlraDex: Квартирография");
					return;
				}
				if (plan.OtherLevel.Count > 0
					&& !TelretiaDialog.Confirm(OwnerWindow, "Помещения и квартира на разных уровнях: "
						+ AssemblyService.Listing(_doc, plan.OtherLevel, null) + "." + Environment.NewLine + Environment.NewLine
						+ "Всё равно добавить помещения в квартиру?", "AlraDex: Квартирография"))
					return;
				var write = AssemblyService.Add(_doc, plan, Settings);
				Report(write, "Добавлено в квартиру");
				if (write.Failures.Count == 0)
				{
					var added = new HashSet<ElementId>(plan.Rooms.Select(r => r.Id));
					// After a clean write, a row is kept unless its room was added and its issue
					// is SingleRoom, NoOpenings or NoTypicalPair. Example: added rooms A
					// (SingleRoom) and B (another issue) leave B in the list, and the next line
					// unchecks it.
					var rest = Problems.Where(p => !added.Contains(p.RoomId)
						|| (p.Issue != AssemblyIssue.SingleRoom
							&& p.Issue != AssemblyIssue.NoOpenings
							&& p.Issue != AssemblyIssue.NoTypicalPair)).ToList();
					foreach (var row in rest.Where(p => added.Contains(p.RoomId))) row.IsChecked = false;
					// SetProblems also clears the dropped rows, so remarks removed earlier in the
					// session cannot come back after an add.
					SetProblems(rest.Select(p => p.Model).ToList());
					action.Ok(write.Rooms);
				}
				else action.Partial(write.Rooms);
				Reload();
			}
		}

		/// <summary>Раскраска доступна всегда, в том числе на листе.</summary>
		public bool CanColorScheme { get { return true; } }

		private void ColorScheme()
		{
			if (_doc == null || _uidoc == null) return;
			using (var action = Telemetry.Act("Apartments", "apartments.colorscheme"))
			{
				var result = ColorSchemeService.Apply(_doc, _uidoc.ActiveView, Settings);
				// Without Done the message is shown and the method returns before the status line,
				// the toast and any telemetry outcome.
				if (!result.Done)
				{
					TelretiaDialog.Message(OwnerWindow, result.Message, "AlraDex: Квартирография");
					return;
				}
				// A run that was not applied or had failures still reaches the status line and the
				// toast after its dialog, logged as partial.
				if (!result.Applied || result.Failures.Count > 0)
				{
					string text = result.Message;
					if (result.Failures.Count > 0)
						text = text + Environment.NewLine + Environment.NewLine
							+ string.Join(Environment.NewLine, result.Failures.Take(10));
					TelretiaDialog.Message(OwnerWindow, text, "AlraDex: Квартирография");
					action.Partial(result.Apartments);
				}
				else action.Ok(result.Apartments);
				Say(result.Message);
				Toast("Раскрашено квартир: " + result.Apartments);
			}
		}

		public ICommand CalculateCommand { get; private set; }

		public ICommand AreasOnlyCommand { get; private set; }
	}
}
