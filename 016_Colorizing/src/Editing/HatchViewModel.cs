using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using AlraDex.Core.Watch;
using AlraDex.Core.Revit;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Core.Views;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using AlraDex.Core;

namespace Editing
{
	/// <summary>
	/// Модель окна для работы со штриховками помещений.
	/// </summary>
	public class HatchViewModel : INotifyPropertyChanged, IWatchesModel
	{
		/// <summary>
		/// Документ.
		/// </summary>
		private readonly UIDocument _uidoc;

		/// <summary>
		/// Документ.
		/// </summary>
		private readonly Document _doc;

		/// <summary>
		/// Идентификатор выбранного типа штриховки.
		/// </summary>
		private ElementId _selectedTypeId;

		/// <summary>
		/// Идет ли сейчас пересборка списка типов: изменения выбора при этом не учитываются.
		/// </summary>
		private bool _syncing;

		/// <summary>
		/// Выбранные на экране помещения.
		/// </summary>
		private readonly RoomSet<Autodesk.Revit.DB.Architecture.Room> _rooms = new RoomSet<Autodesk.Revit.DB.Architecture.Room>();

		/// <summary>
		/// Имя выбранного типа штриховки.
		/// </summary>
		private string _selectedType;

		/// <summary>
		/// Штриховать все помещения в области вида, а не только выбранные на экране.
		/// </summary>
		private bool _allRooms;

		/// <summary>
		/// Сколько помещений сейчас выбрано на экране.
		/// </summary>
		private int _selectedRooms;

		/// <summary>
		/// Типы штриховки, прочитанные из модели последним.
		/// </summary>
		private List<HatchService.TypeEntry> _types = new List<HatchService.TypeEntry>();

		/// <summary>
		/// Типы штриховки документа.
		/// </summary>
		public ObservableCollection<string> Types { get; } = new ObservableCollection<string>();

		/// <summary>
		/// Учет выбранного пользователем типа штриховки.
		/// </summary>
		private readonly ChoiceMatcher<long> _typeChoice = new ChoiceMatcher<long>();

		/// <summary>
		/// Сообщения о событиях модели, ожидающие показа.
		/// </summary>
		private readonly KeyLog<long> _untold = Messages.Narrator();

		/// <summary>
		/// Окно, из которого открыто.
		/// </summary>
		public Window Owner { get; set; }

		/// <summary>
		/// Текст подсказки под списком типов.
		/// </summary>
		private string _scopeText = string.Empty;

		/// <summary>
		/// Перечитать типы штриховки и выбор.
		/// </summary>
		public ICommand ReloadCommand { get; }

		/// <summary>
		/// Выбрать помещения на экране.
		/// </summary>
		public ICommand AddSelectionCommand { get; }

		/// <summary>
		/// Выведенная пользователю строка состояния окна.
		/// </summary>
		private string _statusText = string.Empty;

		/// <summary>
		/// Выполнить штриховку.
		/// </summary>
		public ICommand ApplyCommand { get; }

		/// <summary>
		/// Подсказка над списком.
		/// </summary>
		public string Hint => Resources.StringTable.Text55();

		/// <summary>
		/// Выбранный тип штриховки.
		/// </summary>
		public string SelectedType
		{
			// Reads the name field only; the selected type id is kept separately in
			// _selectedTypeId.
			get => _selectedType;
			set
			{
				// LoadTypes sets _syncing while it rebuilds Types. The bound list may push a
				// selection during that rebuild, and it is ignored here. LoadTypes then sets the
				// selection itself.
				if (_syncing)
				{
					return;
				}
				if (!SetProperty(ref _selectedType, value, Resources.StringTable.Text56()))
				{
					return;
				}
				// A pick made by the user replaces the remembered choice, so the tracked choice
				// and the pending messages kept under the type key are cleared first.
				_typeChoice.Reset();
				_untold.Reset(Resources.StringTable.Text57());
				// Matches by name and takes the first entry with that name. If no entry matches,
				// _selectedTypeId keeps its previous value.
				var item = _types.FirstOrDefault(l => l.Name == value);
				if (item != null)
				{
					_selectedTypeId = item.Id;
				}
				RefreshPattern();
				ReportCommand();
			}
		}

		/// <summary>
		/// Рисунок для выбранного типа.
		/// </summary>
		private HatchPattern _patternLook = HatchPattern.Default;

		/// <summary>
		/// Что будет сделано при нажатии «Применить».
		/// </summary>
		public string ScopeText
		{
			get => _scopeText;
			private set => SetProperty(ref _scopeText, value, Resources.StringTable.Text58());
		}

		/// <summary>
		/// Текст в нижней части окна: сделано, нечего сделать, что пошло не так.
		/// </summary>
		public string StatusText
		{
			get => _statusText;
			private set => SetProperty(ref _statusText, value, Resources.StringTable.Text59());
		}

		/// <summary>
		/// Можно ли что-либо выполнить.
		/// </summary>
		public bool CanApply => Types.Count > 0 && (_allRooms || _rooms.Count > 0);

		/// <summary>
		/// Штриховать все помещения в области вида, а не только выбранные на экране.
		/// </summary>
		public bool AllRooms
		{
			get => _allRooms;
			set
			{
				if (!SetProperty(ref _allRooms, value, Resources.StringTable.Text60()))
				{
					return;
				}
				// Raises a second change notice for a value that derives from _allRooms.
				OnPropertyChanged(Resources.StringTable.Text61());
				// The mode is saved on every change, and the constructor reads it back.
				RoomPreferences.Save(value);
				UpdateScope();
			}
		}

		/// <summary>
		/// Штриховать только выбранные помещения.
		/// </summary>
		public bool SelectedOnly
		{
			get => !_allRooms;
			set
			{
				// Setting false does nothing. Leaving this mode happens only through AllRooms =
				// true.
				if (value)
				{
					AllRooms = false;
				}
			}
		}

		/// <summary>
		/// Показывать ли подсказку о том, что делать.
		/// </summary>
		public bool ShowEmptyMascot => !_allRooms && _selectedRooms == 0;

		/// <summary>
		/// Сколько помещений сейчас выбрано на экране.
		/// </summary>
		public int SelectedRooms
		{
			get => _selectedRooms;
			private set
			{
				if (SetProperty(ref _selectedRooms, value, Resources.StringTable.Text62()))
				{
					OnPropertyChanged(Resources.StringTable.Text63());
				}
			}
		}

		/// <summary>
		/// Рисунок для выбранного типа.
		/// </summary>
		public HatchPattern PatternLook
		{
			get => _patternLook;
			private set => SetProperty(ref _patternLook, value, Resources.StringTable.Text64());
		}

		/// <summary>
		/// Есть ли в документе типы штриховки.
		/// </summary>
		private bool _hasTypes = true;

		/// <summary>
		/// Есть ли в документе типы штриховки.
		/// </summary>
		public bool HasTypes
		{
			get => _hasTypes;
			private set => SetProperty(ref _hasTypes, value, Resources.StringTable.Text53());
		}

		/// <summary>
		/// Создает экземпляр класса.
		/// </summary>
		/// <param name="uidoc">Документ.</param>
		public HatchViewModel(UIDocument uidoc)
		{
			_uidoc = uidoc;
			_doc = uidoc?.Document;
			ReloadCommand = new RelayCommand(OnReload, null);
			AddSelectionCommand = new RelayCommand(OnAddSelection, null);
			ApplyCommand = new RelayCommand(OnApply, OnCanApply);
			// Assigned to the field rather than the property, so startup neither saves the
			// preference nor updates the scope early.
			_allRooms = RoomPreferences.Last();
			// Types must be loaded before RefreshSelection, because UpdateScope and CanApply
			// depend on Types.Count.
			LoadTypes(false);
			StatusText = RefreshSelection();
		}

		/// <summary>
		/// Обновляет признак наличия типов и рисунок выбранного типа.
		/// </summary>
		private void RefreshPattern()
		{
			HasTypes = _types.Count > 0;
			// Selected reads _selectedTypeId, so it is only used once an id is set.
			var item = _selectedTypeId == null ? null : _types.FirstOrDefault(Selected);
			PatternLook = item == null ? HatchPattern.Default : item.Look;
		}

		/// <summary>
		/// Вид наблюдения за моделью.
		/// </summary>
		public WatchKind WatchMode => WatchKind.None;

		/// <summary>
		/// Учитывать ли операции, выполненные этим же окном.
		/// </summary>
		public bool WatchOwnEdits => false;

		/// <summary>
		/// Модель изменилась.
		/// </summary>
		public void ModelChanged(ModelChange e)
		{
			if (e == null || _doc == null)
			{
				return;
			}
			var notes = new List<string>();
			var typesChanged = false;
			// The types are reread on a whole-model change, on any touched FilledRegionType or
			// FillPatternElement, or when a listed type id is among the changes.
			if (e.Whole || e.HasAny(new[] { typeof(FilledRegionType), typeof(FillPatternElement) }) || e.HasAny(_types.Select(l => l.Id)))
			{
				var typeNote = LoadTypes(true);
				if (typeNote != null)
				{
					notes.Add(typeNote);
				}
				typesChanged = true;
			}
			var update = _rooms.Update(
				e,
				room => room != null && HasLocation(room));
			// This snapshot is taken after Update but before Collect. The difference from
			// SavedIds() is then exactly the rooms dropped for having no location.
			var before = SavedIds();
			// Rooms are checked for a location only when the update reports a modification.
			// Otherwise the count is 0.
			var andTheirType = update.Modified
				? _rooms.Collect(NoLocation, true)
				: 0;
			var deleted = update.Deleted.Count;
			var undone = update.Restored.Count;
			// The events are remembered before the notes are built, so they are kept even when no
			// status text follows.
			_untold.Remember(Resources.StringTable.Text65(), update.Deleted);
			if (andTheirType > 0)
			{
				_untold.Remember(Resources.StringTable.Text66(), before.Except(SavedIds()));
			}
			_untold.Remember(update.Restored);
			if (deleted > 0)
			{
				notes.Add(Messages.Amount(Resources.StringTable.Text65(), deleted));
			}
			if (andTheirType > 0)
			{
				notes.Add(Messages.Amount(Resources.StringTable.Text66(), andTheirType));
			}
			if (undone > 0)
			{
				notes.Add(Messages.Amount(undone));
			}
			// If nothing relevant changed, the scope and the current status text are left as they
			// are.
			if (!typesChanged && deleted == 0 && andTheirType == 0 && undone == 0)
			{
				return;
			}
			UpdateScope();
			// A change to the types alone can produce no note. The scope is still updated, and the
			// status text stays as it was.
			if (notes.Count > 0)
			{
				StatusText = string.Join(Resources.StringTable.Text67(), notes);
			}
		}

		/// <summary>
		/// Есть ли у помещения действительное местоположение на плане.
		/// </summary>
		private static bool HasLocation(Autodesk.Revit.DB.Architecture.Room room)
		{
			// Any exception while reading the location counts as no location.
			try
			{
				return room != null && room.Location != null;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Нет ли у помещения действительного местоположения на плане.
		/// </summary>
		private static bool NoLocation(Autodesk.Revit.DB.Architecture.Room room)
		{
			return !HasLocation(room);
		}

		/// <summary>
		/// Перечитывает типы штриховки из модели и заменяет ими список.
		/// </summary>
		/// <param name="says">Оставить ли сообщение о потере выбранного типа для показа.</param>
		/// <returns>
		/// Сообщение о смене выбранного типа или <c>null</c>.
		/// </returns>
		private string LoadTypes(bool says)
		{
			var loaded = HatchService.List(_doc);
			// The previous id and name are captured before _types is replaced, so the choice can
			// be reconciled and the loss reported by its old name.
			var identity = _selectedTypeId;
			var name = _selectedType;
			_types = loaded;
			_syncing = true;
			// The finally block clears _syncing even if the sync throws. Otherwise every later
			// selection change would be ignored.
			try
			{
				CollectionSync.Update(Types, loaded.Select(l => l.Name).ToList());
			}
			finally
			{
				_syncing = false;
			}
			// When no type was selected, the key 0 is passed together with false.
			var choice = _typeChoice.Reconcile(
				identity != null,
				identity == null ? 0 : identity.Key(),
				loaded.Select(l => l.Id.Key()),
				out var chosenKey);
			HatchService.TypeEntry selectedType;
			switch (choice)
			{
				case RevitChoice.Same:
				case RevitChoice.Moved:
					selectedType = loaded.FirstOrDefault(l => l.Id.Key() == chosenKey);
					break;
				// Any result other than Same or Moved falls back to the first entry. On an empty
				// list this gives an empty name and a null id.
				default:
					selectedType = loaded.FirstOrDefault();
					break;
			}
			var best = selectedType;
			// The fields are set directly so that the SelectedType setter does not reset the
			// choice tracking. The change notice is raised by hand below.
			_selectedType = best == null ? string.Empty : best.Name;
			_selectedTypeId = best == null ? null : best.Id;
			OnPropertyChanged(Resources.StringTable.Text56());
			RefreshPattern();
			ReportCommand();
			// A moved choice always returns a note, whatever the value of says.
			if (choice == RevitChoice.Moved && best != null)
			{
				_untold.Reset(Resources.StringTable.Text57());
				return Resources.StringTable.Text68() + best.Name + Resources.StringTable.Text69();
			}
			// A choice that was not lost yields no note. A lost choice with no previous name
			// yields none either.
			if (choice != RevitChoice.Gone || string.IsNullOrEmpty(name))
			{
				return null;
			}
			var lost = Resources.StringTable.Text68() + name + Resources.StringTable.Text70() + (best == null ? Resources.StringTable.Text71() : Resources.StringTable.Text72() + best.Name + Resources.StringTable.Text73());
			// The loss note is kept for later showing only when says is set, but it is returned in
			// both cases.
			if (says)
			{
				_untold.Reset(Resources.StringTable.Text57(), lost);
			}
			else
			{
				_untold.Reset(Resources.StringTable.Text57());
			}
			return lost;
		}

		/// <summary>
		/// Ключи выбранных помещений.
		/// </summary>
		private List<long> SavedIds()
		{
			// Returns a new list, so the snapshot is not affected when _rooms changes later.
			return _rooms.Ids.Select(id => id.Key()).ToList();
		}

		/// <summary>
		/// Добавляет помещения, выбранные в программе.
		/// </summary>
		private void AddSelection()
		{
			if (Owner == null || _uidoc == null)
			{
				return;
			}
			var result = ModelPicker.Pick(
				Owner,
				_uidoc,
				Resources.StringTable.Text74(),
				new ModelPicker.CategoryFilter(new[] { BuiltInCategory.OST_Rooms }));
			// An error is shown in a dialog and leaves the selection and the status text
			// unchanged.
			if (!string.IsNullOrEmpty(result.Error))
			{
				TelretiaDialog.Message(Owner, Resources.StringTable.Text75() + Environment.NewLine + Environment.NewLine + result.Error, Resources.StringTable.Text76());
				return;
			}
			if (!result.Changed)
			{
				return;
			}
			var note = RefreshSelection();
			StatusText = string.IsNullOrEmpty(note) ? result.Summary : result.Summary + Resources.StringTable.Text67() + note;
		}

		/// <summary>
		/// Кнопка «Перезагрузить» перечитывает штриховку и выбор из модели.
		/// </summary>
		private void Reload()
		{
			var note = LoadTypes(false);
			var selection = RefreshSelection();
			// Null or empty parts are skipped. If both are empty, the status text is cleared.
			StatusText = string.Join(Resources.StringTable.Text67(), new[] { note, selection }.Where(s => !string.IsNullOrEmpty(s)));
			WindowHelper.Refresh(Owner);
		}

		/// <summary>
		/// Перечитывает выбранные на экране помещения.
		/// </summary>
		/// <returns>Сообщение об отброшенных помещениях или пустая строка.</returns>
		private string RefreshSelection()
		{
			_rooms.Replace(HatchService.Rooms(_uidoc));
			// Called after Replace, once the selection has been reread from the screen.
			_untold.Retract();
			var off = _rooms.Collect(
				NoLocation,
				true);
			UpdateScope();
			if (off != 0)
			{
				return Resources.StringTable.Text77() + off + Resources.StringTable.Text71();
			}
			return string.Empty;
		}

		/// <summary>
		/// Что будет сделано при нажатии «Применить».
		/// </summary>
		private void UpdateScope()
		{
			// Order of precedence: no types, then all rooms, then an empty selection, then the
			// count of selected rooms.
			ScopeText = Types.Count == 0
				? Resources.StringTable.Text81()
				: _allRooms
					? Resources.StringTable.Text80()
					: _rooms.Count == 0
						? Resources.StringTable.Text79()
						: Resources.StringTable.Text78() + _rooms.Count + Resources.StringTable.Text71();
			SelectedRooms = _rooms.Count;
			// Raised even when the count is unchanged, because the SelectedRooms setter raises it
			// only when the count changes.
			OnPropertyChanged(Resources.StringTable.Text63());
			ReportCommand();
		}

		/// <summary>
		/// Сообщает об изменении доступности команды «Применить».
		/// </summary>
		private void ReportCommand()
		{
			OnPropertyChanged(Resources.StringTable.Text82());
			// Asks WPF to query command availability again, so the Apply button follows CanApply.
			System.Windows.Input.CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Выбранные помещения, годные для штриховки.
		/// </summary>
		/// <param name="died">Сколько помещений отброшено первым отбором.</param>
		/// <param name="relocated">Сколько помещений отброшено без местоположения.</param>
		private List<Autodesk.Revit.DB.Architecture.Room> Targets(out int died, out int relocated)
		{
			// Two passes: the first counts the rooms dropped by Collect without a filter, and the
			// second counts those dropped for having no location.
			died = _rooms.Collect();
			relocated = _rooms.Collect(
				NoLocation,
				true);
			if (died > 0 || relocated > 0)
			{
				UpdateScope();
			}
			// Returns a copy, so later changes to _rooms do not affect the running apply.
			return _rooms.Items.ToList();
		}

		/// <summary>
		/// Штрихует помещения.
		/// </summary>
		private void ExecuteApply()
		{
			if (_uidoc == null || _doc == null || _uidoc.ActiveView == null)
			{
				return;
			}
			var died = 0;
			var moved = 0;
			List<Autodesk.Revit.DB.Architecture.Room> rooms;
			if (_allRooms)
			{
				rooms = HatchService.AllRooms(_uidoc.ActiveView);
				// An empty result with no API fault means there is nothing to hatch. An empty
				// result with a fault falls through and is reported as an error below.
				if (rooms.Count == 0 && HatchService.ApiFault(_uidoc.ActiveView) == null)
				{
					StatusText = _untold.Keep(Resources.StringTable.Text83());
					return;
				}
			}
			else
			{
				rooms = Targets(out died, out moved);
			}
			// With an empty selection, a message is shown only if rooms were just dropped.
			// Otherwise nothing is reported.
			if (rooms.Count == 0 && !_allRooms)
			{
				if (died > 0 || moved > 0)
				{
					StatusText = _untold.Keep(Resources.StringTable.Text84());
				}
				return;
			}
			HatchService.HatchResult result;
			if (_allRooms && rooms.Count == 0)
			{
				result = new HatchService.HatchResult { Error = HatchService.ApiFault(_uidoc.ActiveView) };
			}
			else
			{
				result = HatchService.Apply(_doc, _uidoc.ActiveView, rooms, _selectedTypeId, _selectedType);
			}
			if (!string.IsNullOrEmpty(result.Error))
			{
				StatusText = _untold.Keep(result.Error);
				TelretiaDialog.Message(Owner, result.Error, Resources.StringTable.Text76());
				return;
			}
			// The created count is always included. The other parts appear only when they are
			// above zero. died and moved can be nonzero only in selected-rooms mode.
			var text = Resources.StringTable.Text85()
				+ result.Created;
			if (result.Already > 0)
			{
				text += Resources.StringTable.Text86()
					+ result.Already;
			}
			if (result.OtherLevel > 0)
			{
				text += Resources.StringTable.Text87()
					+ result.OtherLevel
					+ (string.IsNullOrEmpty(result.ViewLevel) ? string.Empty : Resources.StringTable.Text88() + result.ViewLevel + Resources.StringTable.Text89());
			}
			if (result.Skipped > 0)
			{
				text += Resources.StringTable.Text90()
					+ result.Skipped;
			}
			if (died > 0)
			{
				text += Resources.StringTable.Text91()
					+ died;
			}
			if (moved > 0)
			{
				text += Resources.StringTable.Text92()
					+ moved;
			}
			StatusText = _untold.Keep(text);
			// A dialog opens only when there are failures. It shows the full count but lists at
			// most 10 of them.
			if (result.Failures.Count == 0)
			{
				return;
			}
			TelretiaDialog.Message(Owner, text + Environment.NewLine + Environment.NewLine
				+ Resources.StringTable.Text93() + result.Failures.Count + Environment.NewLine
				+ string.Join(Environment.NewLine, result.Failures.Take(10)), Resources.StringTable.Text76());
		}

		/// <summary>
		/// Сообщает об изменении свойств.
		/// </summary>
		public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>
		/// Сообщает об изменении свойства.
		/// </summary>
		/// <param name="name">Имя свойства.</param>
		private void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// Присваивает значение полю и сообщает об изменении свойства.
		/// </summary>
		/// <returns>Изменилось ли значение.</returns>
		private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
		{
			// An equal value raises no notice and returns false. The setters rely on this to skip
			// their side effects.
			if (EqualityComparer<T>.Default.Equals(field, value))
			{
				return false;
			}
			field = value;
			OnPropertyChanged(name);
			return true;
		}

		/// <summary>
		/// Нажата кнопка «Перезагрузить».
		/// </summary>
		/// <param name="parameter">Параметр команды.</param>
		private void OnReload(object parameter)
		{
			Reload();
		}

		/// <summary>
		/// Нажата кнопка выбора помещений.
		/// </summary>
		/// <param name="parameter">Параметр команды.</param>
		private void OnAddSelection(object parameter)
		{
			AddSelection();
		}

		/// <summary>
		/// Нажата кнопка «Применить».
		/// </summary>
		/// <param name="parameter">Параметр команды.</param>
		private void OnApply(object parameter)
		{
			ExecuteApply();
		}

		/// <summary>
		/// Доступна ли кнопка «Применить».
		/// </summary>
		/// <param name="parameter">Параметр команды.</param>
		/// <returns>Можно ли выполнить штриховку.</returns>
		private bool OnCanApply(object parameter)
		{
			return CanApply;
		}

		/// <summary>
		/// Является ли тип штриховки выбранным.
		/// </summary>
		private bool Selected(HatchService.TypeEntry item)
		{
			// Compares by Key rather than by ElementId instance.
			return item.Id.Key() == _selectedTypeId.Key();
		}
	}

	/// <summary>
	/// Команда окна на основе <see cref="RevitCommand"/>.
	/// </summary>
	public class RelayCommand : RevitCommand
	{
		/// <summary>
		/// Создает экземпляр класса.
		/// </summary>
		public RelayCommand(System.Action<object> o, System.Predicate<object>? p = null)
			: base(o, p)
		{
		}
	}

	/// <summary>
	/// Значение с текстовым представлением для списков выбора.
	/// </summary>
	public class ChoiceItem<T>
	{
		/// <summary>
		/// Любое значение, обычно то, что затем приходит обратно в обработчике выбора.
		/// </summary>
		public T Value { get; set; }

		/// <summary>
		/// Текст, который показывается пользователю.
		/// </summary>
		public string Display { get; set; }

		/// <summary>
		/// Создает экземпляр класса.
		/// </summary>
		public ChoiceItem(T value, string display) { Value = value; Display = display; }

		/// <summary>
		/// Текст, который показывается пользователю.
		/// </summary>
		public override string ToString() => Display;
	}

	/// <summary>
	/// Пункт списка групп помещений.
	/// </summary>
	public class GroupItem : INotifyPropertyChanged
	{
		/// <summary>
		/// Сколько помещений из группы уже нет в модели.
		/// </summary>
		private int _gone;

		/// <summary>
		/// Текст пункта.
		/// </summary>
		public override string ToString() => Display ?? string.Empty;

		/// <summary>
		/// Создает экземпляр класса.
		/// </summary>
		public GroupItem(RoomGroup group)
		{
			Group = group;
			Swatch = CreateSwatch(group);
		}

		/// <summary>
		/// Создает кисть цвета группы.
		/// </summary>
		/// <param name="group">Группа помещений.</param>
		/// <returns>Замороженная сплошная кисть.</returns>
		public static Brush CreateSwatch(RoomGroup group)
		{
			var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(group.R, group.G, group.B));
			// A frozen brush cannot be changed, and WPF can share it between threads.
			brush.Freeze();
			return brush;
		}

		/// <summary>
		/// Все, что программа знает о них.
		/// </summary>
		public RoomGroup Group { get; }

		/// <summary>
		/// Цвет группы.
		/// </summary>
		public Brush Swatch { get; }

		/// <summary>
		/// Название группы.
		/// </summary>
		public string Display => Group.Display;

		/// <summary>
		/// Описание группы с числом пропавших помещений.
		/// </summary>
		public string Detail => _gone <= 0 ? Group.Detail : Group.Detail + Resources.StringTable.Text91() + _gone;

		/// <summary>
		/// Сколько помещений из группы уже нет в модели.
		/// </summary>
		public int Gone {
			get => _gone;
			set {
				if (_gone == value)
				{
					return;
				}
				_gone = value;
				// Three notices are raised for the values that derive from _gone.
				OnPropertyChanged(Resources.StringTable.Text94());
				OnPropertyChanged(Resources.StringTable.Text95());
				OnPropertyChanged(Resources.StringTable.Text96());
			}
		}

		/// <summary>
		/// Остались ли в группе помещения, которые можно выбрать.
		/// </summary>
		public bool CanSelect => Group.Ids.Count > _gone;

		/// <summary>
		/// Сообщает об изменениях этого пункта списка.
		/// </summary>
		public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>
		/// Сообщает об изменении свойства.
		/// </summary>
		/// <param name="name">Имя свойства.</param>
		private void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}
}
