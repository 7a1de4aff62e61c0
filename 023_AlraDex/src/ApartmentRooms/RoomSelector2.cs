using System;
using System.Collections.Generic;
using System.Linq;
using ApartmentCalc;
using ApartmentImport;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Models;

namespace ApartmentRooms
{
	/// <summary>
	/// Источник помещений для пересчёта квартир.
	/// </summary>
	public static class RoomSelector2
	{
		/// <summary>Подсказка на не-плане: нечего выбрать, чтобы сослаться на этаж.</summary>
		public const string NoLevelNote = "На текущем виде нет уровня. Откройте план или выберите «Во всём проекте».";

		/// <summary>
		/// Подсказка, когда фильтр не оставил ни одного помещения.
		/// </summary>
		public const string FilterEmptyNote = "Фильтр не оставил ни одного помещения. Измените условия или выключите фильтр.";

		/// <summary>
		/// Источник настроек фильтра, по которому отбираются помещения.
		/// Не задано — фильтр не применяется.
		/// </summary>
		public static Func<ApartmentsSettings> FilterSource { get; set; }

		/// <summary>
		/// Выборка по месту вида: план — его помещения, выбор — отмеченные,
		/// вид без уровня — ничего.
		/// Фильтр из <see cref="FilterSource"/>, если он задан.
		/// </summary>
		public static List<Room> CollectRooms(UIDocument uiDoc, X scope)
		{
			// The property is read once into a local, so the null check and the call use the same
			// delegate.
			Func<ApartmentsSettings> source = FilterSource;
			ApartmentsSettings filter = null;
			if (source != null)
			{
				// A settings source that throws means no filter; collection still goes ahead.
				try { filter = source(); }
				catch { filter = null; }
			}
			// The selection info is discarded here. Callers that need the no-level flag or the
			// counts use CollectRoomsWithSettings.
			return CollectRoomsWithSettings(uiDoc, scope, filter, out _);
		}

		/// <summary>
		/// Та же выборка со сведениями о ней (<see cref="SelectionInfo"/>).
		/// <paramref name="filter"/> — условие явно; null — без фильтра, а не «взять из настроек».
		/// </summary>
		public static List<Room> CollectRoomsWithSettings(UIDocument uiDoc, X scope, ApartmentsSettings filter, out SelectionInfo note)
		{
			return CollectRoomsForQuery(uiDoc, BuildQuery(uiDoc, scope, filter), out note);
		}

		/// <summary>
		/// Разбор выборки: место, фильтр из настроек и поля, на которые он смотрит;
		/// для плана — его уровень, для выбора — отмеченные элементы.
		/// </summary>
		public static RoomFilter BuildQuery(UIDocument uiDoc, X scope, ApartmentsSettings filter)
		{
			RoomFilter selection = new RoomFilter { Scope = scope, Filter = FilterBuilder.B(filter) };
			// Parameter names are gathered only when a filter exists. They are trimmed, blanks are
			// dropped and duplicates are merged ignoring case, so " Area" and "area" give one
			// entry.
			if (selection.Filter != null)
			{
				// Список полей, на которые это условие вообще может смотреть.
				selection.FilterParameters = FilterBuilder.A(filter.RoomFilter).Select(rule => (rule.ParameterName ?? string.Empty).Trim()).Where(name => name.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
			}
			// Without a UI document only the scope and filter are set. Level and seeds stay empty.
			if (uiDoc == null)
				return selection;

			// Other scopes need neither a level nor seeds.
			switch (scope)
			{
				case X.ActiveView:
				{
					View active;
					// A failing ActiveView read is treated as a view without a level.
					try { active = uiDoc.ActiveView; }
					catch { active = null; }

					Level level = GetViewLevel(active);
					selection.Level = level?.Id;
					break;
				}

				case X.Selection:
				{
					// If reading the selection throws, ids added before the failure stay as seeds.
					try
					{
						foreach (ElementId id in uiDoc.Selection.GetElementIds())
							selection.AddSeed(id);
					}
					catch { }
					break;
				}
			}

			return selection;
		}

		/// <summary>Помещения по уже разобранной выборке; сведения о ней — в <paramref name="note"/>.</summary>
		public static List<Room> CollectRoomsForQuery(UIDocument uiDoc, RoomFilter selection, out SelectionInfo note)
		{
			note = new SelectionInfo();
			Document doc = uiDoc != null ? uiDoc.Document : null;
			// With no document or no query, the result is an empty list and a default note.
			if (doc == null || selection == null)
				return new List<Room>();

			// A new filter is built on every call, so its per-option cache lasts only for this
			// collection and reflects the active option at call time.
			DesignOptionFilter designOptions = new DesignOptionFilter(doc);
			List<Room> rooms;
			switch (selection.Scope)
			{
				case X.ActiveView:
					// This returns before Total is set, so the note carries only NoLevel.
					if (selection.NoLevel)
					{
						note.NoLevel = true;
						return new List<Room>();
					}
					rooms = EnumerateRooms(doc, designOptions).Where(selection.MatchesScope).ToList();
					break;

				case X.Selection:
					rooms = CollectSelectedRooms(doc, selection, designOptions);
					break;

				default:
					// Any other scope takes every room outside inactive design options.
					rooms = EnumerateRooms(doc, designOptions).ToList();
					break;
			}

			// Total counts rooms before the filter and Count after it. For example, 40 rooms of
			// which the filter keeps 12 give Total 40, Count 12 and Filtered true.
			note.Total = rooms.Count;
			if (selection.Filter != null)
			{
				rooms = rooms.Where(selection.Filter).ToList();
				note.Filtered = true;
			}
			note.Count = rooms.Count;
			return rooms;
		}

		/// <summary>
		/// Лежит ли элемент в активном варианте проекта или вне вариантов.
		/// </summary>
		public static bool IsInActiveDesignOption(Element element)
		{
			// A null element never counts as active. An element whose document cannot be read
			// always does.
			if (element == null)
				return false;
			Document doc;
			try { doc = element.Document; }
			catch { return true; }
			return doc == null || new DesignOptionFilter(doc).IsElementVisibleInDesignOption(element);
		}

		/// <summary>
		/// Условие «в активном варианте» для элементов документа; без документа пропускает всё.
		/// </summary>
		public static Func<Element, bool> CreateDesignOptionPredicate(Document doc)
		{
			if (doc == null)
				return element => true;
			return new DesignOptionFilter(doc).IsElementVisibleInDesignOption;
		}

		/// <summary>
		/// Идентификатор активного варианта проекта; null, если он не выбран или недоступен.
		/// </summary>
		public static ElementId GetActiveDesignOptionId(Document doc)
		{
			if (doc == null)
				return null;
			try
			{
				ElementId id = DesignOption.GetActiveDesignOptionId(doc);
				// InvalidElementId becomes null, so callers test one value for "no active option".
				return id != null && id != ElementId.InvalidElementId ? id : null;
			}
			catch { return null; }
		}

		/// <summary>Все помещения модели, кроме лежащих в неактивных вариантах.</summary>
		public static IEnumerable<Room> GetAllRooms(Document doc)
		{
			return doc != null ? EnumerateRooms(doc, new DesignOptionFilter(doc)) : Enumerable.Empty<Room>();
		}

		/// <summary>Есть ли у вида свой уровень.</summary>
		public static bool HasLevel(View view)
		{
			return GetViewLevel(view) != null;
		}

		private static IEnumerable<Room> EnumerateRooms(Document doc, DesignOptionFilter designOptions)
		{
			return RoomCollector.a(doc).Where(designOptions.IsElementVisibleInDesignOption);
		}

		/// <summary>Уровень плана; у прочих видов — null.</summary>
		public static Level GetViewLevel(View view)
		{
			if (!(view is ViewPlan plan))
				return null;
			try { return plan.GenLevel; }
			catch { return null; }
		}

		/// <summary>
		/// Выбранные помещения с положением и площадью, лежащие в активном варианте.
		/// </summary>
		private static List<Room> CollectSelectedRooms(Document doc, RoomFilter selection, DesignOptionFilter designOptions)
		{
			List<Room> rooms = new List<Room>();
			// Seeds keep their order; ids that are not rooms are dropped without notice.
			foreach (ElementId id in selection.Seeds)
			{
				if (!(doc.GetElement(id) is Room room) || room.Location == null || room.Area <= 0)
					continue; // не помещение, без положения в модели или не ограничено стенами
				if (!designOptions.IsElementVisibleInDesignOption(room))
					continue;

				rooms.Add(room);
			}

			return rooms;
		}

		/// <summary>
		/// Помещения, подходящие по назначению из настроек.
		/// Пустой список назначений — без отбора.
		/// </summary>
		public static List<Room> FilterByPurpose(IEnumerable<Room> rooms, ApartmentsSettings settings)
		{
			if (settings.Purposes.Count == 0)
				return rooms.ToList();
			return rooms.Where(room => MatchesPurpose(room, settings)).ToList();
		}

		/// <summary>
		/// Подходит ли помещение по назначению: условий нет — подходит любое, иначе значение
		/// параметра назначения должно совпасть с одним из списка без учёта регистра.
		/// </summary>
		public static bool MatchesPurpose(Room room, ApartmentsSettings settings)
		{
			List<string> purposes = settings.Purposes;
			if (purposes.Count == 0)
				return true; // условий нет — берём всё

			// Only the room's value is trimmed; list entries are compared as stored.
			string value = RoomParameterUtils.GetParameterText(room, settings.ParamName(LocalizedText.Messages.cj()));
			// An empty or whitespace value fails whenever any purpose is listed.
			if (string.IsNullOrWhiteSpace(value))
				return false;
			return purposes.Any(v => string.Equals(v, value.Trim(), StringComparison.CurrentCultureIgnoreCase));
		}

		/// <summary>Уровень помещения; <see cref="ElementId.InvalidElementId"/>, если его нет.</summary>
		public static ElementId GetRoomLevelId(Room room)
		{
			if (room == null)
				return ElementId.InvalidElementId;

			try { return room.LevelId ?? ElementId.InvalidElementId; }
			catch { return ElementId.InvalidElementId; }
		}

		private static Level GetRoomLevel(Document doc, Room room)
		{
			try { return doc.GetElement(room.LevelId) as Level; }
			catch { return null; }
		}

		/// <summary>Имя уровня помещения или подпись для помещения без уровня.</summary>
		public static string GetRoomLevelName(Document doc, Room room)
		{
			Level level = GetRoomLevel(doc, room);
			return level != null ? level.Name : LocalizedText.Messages.lU();
		}

		/// <summary>
		/// Отметка уровня помещения; без уровня — <see cref="double.NegativeInfinity"/>.
		/// </summary>
		public static double GetRoomLevelElevation(Document doc, Room room)
		{
			Level level = GetRoomLevel(doc, room);
			// NegativeInfinity sorts rooms without a level before every real elevation.
			return level != null ? level.Elevation : double.NegativeInfinity;
		}

		/// <summary>
		/// Decides design-option visibility, with one cached answer per option id. An instance must
		/// not outlive a change of the active option.
		/// </summary>
		private sealed class DesignOptionFilter
		{
			private readonly ElementId _active = ElementId.InvalidElementId;
			private readonly ElementId _activeSet = ElementId.InvalidElementId;
			private readonly Dictionary<ElementId, bool> _cache = new Dictionary<ElementId, bool>();

			public DesignOptionFilter(Document doc)
			{
				try
				{
					// Any failure leaves both ids invalid; then only primary options pass.
					ElementId id = DesignOption.GetActiveDesignOptionId(doc);
					if (id != null && id != ElementId.InvalidElementId)
					{
						_active = id;
						_activeSet = GetOptionSetId(doc.GetElement(id) as DesignOption);
					}
				}
				catch { }
			}

			public bool IsElementVisibleInDesignOption(Element element)
			{
				DesignOption option;
				// Elements whose option cannot be read pass, as do elements outside any option.
				try { option = element.DesignOption; }
				catch { return true; }
				if (option == null)
					return true;

				if (_cache.TryGetValue(option.Id, out bool visible))
					return visible;

				visible = IsVisible(option);
				_cache[option.Id] = visible;
				return visible;
			}

			private bool IsVisible(DesignOption option)
			{
				// For example, if set A has primary A1 and active A2, then A2 passes and A1 is
				// hidden; in any other set only the primary passes.
				if (_active != ElementId.InvalidElementId && option.Id == _active)
					return true;
				// This check must come before IsPrimary. Otherwise the primary of the active set
				// would pass alongside the active option.
				if (_activeSet != ElementId.InvalidElementId && GetOptionSetId(option) == _activeSet)
					return false;
				// An option whose primary flag cannot be read counts as visible.
				try { return option.IsPrimary; }
				catch { return true; }
			}

			private static ElementId GetOptionSetId(DesignOption option)
			{
				if (option == null)
					return ElementId.InvalidElementId;
				try
				{
					Parameter parameter = option.get_Parameter(BuiltInParameter.OPTION_SET_ID);
					ElementId id = parameter != null ? parameter.AsElementId() : null;
					// A missing parameter or value yields InvalidElementId, so that option is
					// judged by IsPrimary alone.
					return id ?? ElementId.InvalidElementId;
				}
				catch { return ElementId.InvalidElementId; }
			}
		}
	}
}
