/*
 * Copies room data from rooms on typical floors onto the matching rooms of floors that a source
 * set declares as repeats of them. CopyFromTypical and Transfer follow the same path: build a
 * FloorMap and a PairFinder over the typical levels, collect the keys of locked apartments, then
 * for each repeating room find its link and pair and copy values across. CopyFromTypical opens no
 * transaction of its own and works on a given room list. It copies every apartment parameter and
 * the room number, and it reports rooms left without a pair. Transfer picks placed rooms in the
 * current design option itself, copies three parameters and commits its own transaction. The level
 * helpers list project levels by elevation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using AlraDex.Core;
using AlraDex.Core.Elements;

namespace AlraDex.Apartments.Services
{
	/// <summary>
	/// Перенос значений с помещений типового этажа на помещения повторяющихся этажей.
	/// Пара для помещения ищется через <see cref="PairFinder"/> в том же месте плана на типовом уровне.
	/// </summary>
	public static class TypicalFloorService
	{
		/// <summary>Стоит ли помещение на уровне, для которого в источнике задан другой типовой этаж.</summary>
		public static bool IsRepeatingFloor(Document doc, Room room, SourceSet source)
		{
			// A room is repeating only if some row's Level matches its level while that row's
			// Typical does not, so a level listed as its own typical floor is never repeating.
			if (doc == null || room == null || source == null || source.Floors.Count == 0)
				return false;

			Level level;
			// A failed lookup is treated the same as a room with no level.
			try { level = doc.GetElement(room.LevelId) as Level; }
			catch { level = null; }
			if (level == null)
				return false;

			string name = level.Name;
			// Revit stores elevations in feet, and 304.8 mm is one foot, so 3.0 ft becomes 914.4
			// mm.
			double mm = level.Elevation * 304.8;
			return source.Floors.Any(pair => pair != null && !string.IsNullOrWhiteSpace(pair.Level) && !string.IsNullOrWhiteSpace(pair.Typical)
				&& FloorRef.Matches(pair.Level, name, mm) && !FloorRef.Matches(pair.Typical, name, mm));
		}

		/// <summary>Переносит параметры и номер с пары на типовом этаже; возвращает число изменённых помещений.</summary>
		public static int CopyFromTypical(Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet source, OperationResult result)
		{
			if (doc == null || rooms == null || rooms.Count == 0 || settings == null || source == null || source.Floors.Count == 0)
				return 0;

			if (result == null)
				result = new OperationResult();

			var seen = new HashSet<ElementId>();
			// seen.Add runs before IsRepeatingFloor, so a room passed twice is queued once and
			// checked once.
			var queue = rooms.Where(r => r != null && seen.Add(r.Id) && IsRepeatingFloor(doc, r, source)).ToList();
			if (queue.Count == 0)
				return 0;

			// The map and the finder are built only after at least one repeating room is known.
			FloorMap map = FloorMap.Build(doc, source);
			PairFinder finder = PairFinder.Build(doc, map.TypicalLevels);
			string idName = settings.ParamName("id");
			string lockedName = settings.ParamName("locked");
			string levelName = settings.ParamName("levelCount");
			string numberName = settings.ParamName("roomNumber");
			List<string> toCopy = CopiedParameters(settings);

			/* ключи заблокированных квартир: остальные помещения той же квартиры тоже не трогаем */
			var ownedKeys = new HashSet<string>(StringComparer.CurrentCulture);
			// This first full pass gathers the keys of locked rooms before any copying, so
			// unlocked rooms of a locked apartment are skipped too, whatever their order in the
			// queue.
			foreach (Room room in queue)
				if (AssemblyService.IsLocked(room, lockedName))
				{
					string owned = KeyOf(room, idName);
					if (owned.Length > 0)
						ownedKeys.Add(owned);
				}

			var idleKeys = new HashSet<string>(StringComparer.CurrentCulture);
			var unmatched = new List<Tuple<Room, string>>();
			int changed = 0;

			foreach (Room room in queue)
			{
				string key = KeyOf(room, idName);

				/* заблокированная квартира пропускается, если её расчёт не разрешён */
				if (!settings.CalcLocked && (AssemblyService.IsLocked(room, lockedName) || key.Length > 0 && ownedKeys.Contains(key)))
				{
					// The set counts skipped apartments, not rooms; a room without a key is
					// counted alone under "#" plus its id.
					idleKeys.Add(key.Length > 0 ? key : "#" + ElementIds.Text(room.Id));
					continue;
				}

				FloorMap.Link link = map.LinkOf(room);
				if (link == null)
				{
					/* типовой этаж из источника не найден среди уровней проекта */
					unmatched.Add(Tuple.Create(room, "типовой этаж «" + TypicalText(doc, room, source) + "» не найден среди уровней проекта"));
					continue;
				}

				Room pair = finder.Find(room, link.Typical);
				if (pair == null)
				{
					unmatched.Add(Tuple.Create(room, NoPairReason(link.Text)));
					continue;
				}

				// The |= forms keep every parameter, the number and the level count written even
				// after an earlier write has already changed the room.
				bool writes = false;
				foreach (string name in toCopy)
					writes |= CopyValue(pair, room, name, result);

				// Setting the level count to 1 also counts as a change when it differs.
				writes |= CopyNumber(pair, room, settings, numberName, result);

				/* число уровней квартиры на повторяющемся этаже — один */
				writes |= ParamService.SetNumber(room, levelName, 1, false, result);

				if (writes)
					changed++;
			}

			result.Skipped += idleKeys.Count;

			// An AssemblyResult receives every unmatched room as a problem without a cap. Any
			// other result gets text lines only while it holds fewer than 20 failures, counting
			// failures added earlier. A total line is appended once that cap is reached.
			var resume = result as AssemblyResult;
			foreach (Tuple<Room, string> miss in unmatched)
			{
				if (resume != null)
					resume.Problems.Add(new AssemblyProblem
					{
						Id = miss.Item1.Id,
						RoomId = miss.Item1.Id,
						Issue = AssemblyIssue.NoTypicalPair,
						Name = AssemblyService.Describe(doc, miss.Item1),
						Reason = miss.Item2,
						CanAdd = false
					});
				else if (result.Failures.Count < 20)
					result.Failures.Add(AssemblyService.Describe(doc, miss.Item1) + ": " + miss.Item2 + ".");
			}

			if (resume == null && unmatched.Count > 0 && result.Failures.Count >= 20)
				result.Failures.Add("Без пары на типовом этаже всего помещений: " + unmatched.Count.ToString(CultureInfo.InvariantCulture) + ".");

			return changed;
		}

		/* Причина отсутствия пары на типовом этаже. */
		public static string NoPairReason(string typical)
		{
			return "на типовом этаже «" + (typical ?? string.Empty) + "» нет помещения в этом месте плана";
		}

		/* Переносятся все параметры квартирографии, кроме тех, что программа заполняет сама:
		   ключ, номер квартиры, замок, число уровней и номер помещения. */
		static List<string> CopiedParameters(ApartmentsSettings settings)
		{
			// These keys are written by the program, so they are never copied from the pair.
			var writtenApart = new HashSet<string> { "id", "apartmentNumber", "locked", "levelCount", "roomNumber" };

			var names = new List<string>();
			var uniq = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
			foreach (ParamDef def in ApartmentParams.All)
				if (!writtenApart.Contains(def.Key))
				{
					// uniq drops repeated names case-insensitively when two keys map to the same
					// parameter.
					string name = settings.ParamName(def.Key);
					if (!string.IsNullOrWhiteSpace(name) && uniq.Add(name))
						names.Add(name);
				}

			/* Параметр, совпадающий по имени с заполняемым программой, тоже не переносится. */
			foreach (string key in writtenApart)
			{
				// If, say, "purpose" is configured with the same name as "roomNumber", that name
				// is removed here.
				string name = settings.ParamName(key);
				names.RemoveAll(n => string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase));
			}
			return names;
		}

		static bool CopyValue(Room from, Room to, string name, OperationResult result)
		{
			// A parameter missing on the pair writes nothing and reports no change.
			Parameter source = from.LookupParameter(name);
			if (source == null)
				return false;

			try
			{
				switch (source.StorageType)
				{
					case StorageType.String:
						return ParamService.Set(to, name, source.AsString() ?? string.Empty, result);
					case StorageType.Double:
						return ParamService.SetNumber(to, name, source.AsDouble(), false, result);
					case StorageType.Integer:
						return ParamService.SetNumber(to, name, source.AsInteger(), false, result);
					// ElementId and None storage types are not copied.
					default:
						return false;
				}
			}
			catch (Exception ex)
			{
				if (result != null && result.Failures.Count < 20)
					result.Failures.Add(RevitErrors.Line("Параметр «" + name + "»", ex));
				return false;
			}
		}

		/* Номер берётся с пары: префикс и суффикс, рассчитанные для пары, снимаются,
		   а для помещения ставятся свои. */
		static bool CopyNumber(Room from, Room to, ApartmentsSettings settings, string numberParam, OperationResult result)
		{
			// The number comes either from Revit's own room number or from the configured
			// parameter.
			string source = settings.UseSystemNumber ? from.Number : ParamService.GetText(from, numberParam);
			if (source == null)
				return false;

			/* пустой системный номер не переносим */
			if (settings.UseSystemNumber && source.Length == 0)
				return false;

			string prefix = Affix(from, settings.RoomPrefixSource, settings.RoomPrefix);
			string suffix = Affix(from, settings.RoomSuffixSource, settings.RoomSuffix);

			// With a parameter-sourced prefix, a pair value "3-" and a room value "5-", the number
			// "3-12" becomes core "12" and then "5-12". A prefix or suffix is stripped only when
			// it is actually present.
			string core = source;
			if (prefix.Length > 0 && core.StartsWith(prefix, StringComparison.Ordinal))
				core = core.Substring(prefix.Length);
			if (suffix.Length > 0 && core.EndsWith(suffix, StringComparison.Ordinal))
				core = core.Substring(0, core.Length - suffix.Length);

			string fitted = Affix(to, settings.RoomPrefixSource, settings.RoomPrefix) + core + Affix(to, settings.RoomSuffixSource, settings.RoomSuffix);

			if (!settings.UseSystemNumber)
				return ParamService.Set(to, numberParam, fitted, result);

			try
			{
				// An unchanged number is not written, so it does not count as a change.
				if (string.Equals(to.Number, fitted, StringComparison.Ordinal))
					return false;

				to.Number = fitted;
				return true;
			}
			catch (Exception ex)
			{
				if (result != null && result.Failures.Count < 20)
					result.Failures.Add(RevitErrors.Line("Номер помещения «" + RoomGeometry.NameOf(to) + "»", ex));
				return false;
			}
		}

		static string Affix(Room room, AffixSource source, string value)
		{
			// A blank affix setting yields no affix in either mode.
			if (string.IsNullOrWhiteSpace(value))
				return string.Empty;

			/* фиксированный текст — как есть; иначе значение берётся из параметра с этим именем */
			if (source != AffixSource.Parameter)
				return value;

			// A missing parameter gives an empty affix.
			return ParamService.GetText(room, value) ?? string.Empty;
		}

		static string KeyOf(Room room, string idParam)
		{
			// A room with no key parameter gets an empty key, which the callers treat as "no
			// apartment".
			return (ParamService.GetText(room, idParam) ?? string.Empty).Trim();
		}

		/* Имя типового этажа помещения — для строки отчёта. */
		static string TypicalText(Document doc, Room room, SourceSet source)
		{
			Level level;
			try { level = doc.GetElement(room.LevelId) as Level; }
			catch { level = null; }
			if (level == null)
				return string.Empty;

			double mm = level.Elevation * 304.8;
			// This repeats the IsRepeatingFloor test, now to take the typical floor name for the
			// report line.
			TypicalFloorRow pair = source.Floors.FirstOrDefault(p => p != null && !string.IsNullOrWhiteSpace(p.Typical) && FloorRef.Matches(p.Level, level.Name, mm) && !FloorRef.Matches(p.Typical, level.Name, mm));
			if (pair == null)
				return string.Empty;

			return pair.Typical.Trim();
		}

		/* Переносит назначение, антресоль и тип квартиры с пар на типовых этажах на помещения
		   повторяющихся этажей в текущем варианте. Заблокированные квартиры пропускаются,
		   если их расчёт не разрешён. */
		public static TransferResult Transfer(Document doc, ApartmentsSettings settings, SourceSet source)
		{
			var status = new TransferResult();
			if (doc == null || settings == null || source == null || source.Floors.Count == 0)
				return status;

			FloorMap map = FloorMap.Build(doc, source);
			PairFinder finder = PairFinder.Build(doc, map.TypicalLevels);

			// Rooms come from the model itself, limited to repeating floors and the current design
			// option, so no deduplication is needed.
			List<Room> rooms = RoomGeometry.Placed(doc).Where(r => map.IsRepeating(r) && OpeningGraph.InCurrentOption(r)).ToList();
			string idName = settings.ParamName("id");
			string lockedName = settings.ParamName("locked");
			string typeName = settings.ParamName("purpose");
			string mezzName = settings.ParamName("mezzanine");
			string outerName = settings.ParamName("apartmentType");
			string key;

			var ownedKeys = new HashSet<string>(StringComparer.CurrentCulture);
			foreach (Room room in rooms)
				if (AssemblyService.IsLocked(room, lockedName))
				{
					key = KeyOf(room, idName);
					if (key.Length > 0)
						ownedKeys.Add(key);
				}

			using (Transaction tx = ApiContext.Begin(doc, "AlraDex: перенос с типовых этажей"))
			{
				foreach (Room room in rooms)
				{
					// Unlike CopyFromTypical, Locked counts rooms here, not apartments.
					key = KeyOf(room, idName);

					if (!settings.CalcLocked && (AssemblyService.IsLocked(room, lockedName) || key.Length > 0 && ownedKeys.Contains(key)))
					{
						status.Locked++;
						continue;
					}

					FloorMap.Link link = map.LinkOf(room);
					// A missing link and a missing pair are counted alike as NoMatch.
					Room pair = link != null ? finder.Find(room, link.Typical) : null;
					if (pair == null)
					{
						status.NoMatch++;
						continue;
					}

					status.Matched++;

					// Single | forms make all three values get copied; Rooms counts a room once if
					// any of them changed.
					if (CopyValue(pair, room, typeName, status) |
						CopyValue(pair, room, mezzName, status) |
						CopyValue(pair, room, outerName, status))
						status.Rooms++;
				}

				string reason;
				// If the commit fails, the counts gathered so far are dropped and a fresh result
				// carries only the rollback message.
				if (!ApiContext.Commit(tx, out reason))
				{
					return new TransferResult { Failures = { ApiContext.RolledBack("Revit отменил перенос, модель не изменена.", reason) } };
				}
			}
			return status;
		}

		/// <summary>Уровни проекта по отметке — для выбора в редакторе источников.</summary>
		public static List<string> Levels(Document doc)
		{
			return OrderedLevels(doc).Select(l => l.Name).ToList();
		}

		public static List<Level> OrderedLevels(Document doc)
		{
			if (doc == null)
				return new List<Level>();

			// Levels are sorted by ascending elevation; Levels returns just their names in that
			// order.
			return new FilteredElementCollector(doc)
				.OfClass(typeof(Level))
				.Cast<Level>()
				.OrderBy(l => l.Elevation)
				.ToList();
		}

		/// <summary>Итог переноса: перенесено, найдено пар, сколько не удалось сопоставить.</summary>
		public class TransferResult : OperationResult
		{
			/// <summary>
			/// Matched counts rooms with a pair found, while the inherited Rooms counts only those
			/// where a value actually changed.
			/// </summary>
			public int Matched { get; set; }
			public int NoMatch { get; set; }
			public int Locked { get; set; }

			public string Report
			{
				get
				{
					// The no-pair and locked parts appear only when nonzero, e.g. "Перенесено:
					// помещений 4, найдено соответствий 6".
					return "Перенесено: помещений " + Rooms.ToString(CultureInfo.CurrentCulture)
						+ ", найдено соответствий " + Matched.ToString(CultureInfo.CurrentCulture)
						+ (NoMatch > 0 ? ", без пары " + NoMatch.ToString(CultureInfo.CurrentCulture) : string.Empty)
						+ (Locked > 0 ? ", заблокированных не тронуто " + Locked.ToString(CultureInfo.CurrentCulture) : string.Empty);
				}
			}
		}
	}
}
