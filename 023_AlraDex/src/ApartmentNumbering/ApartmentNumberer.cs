/*
 * Works out new apartment numbers for groups of Revit rooms, checks them for clashes and writes
 * them into the model. BuildApartmentEntries maps a door point per apartment key once and shares
 * that map with the sorting step and the record-building step. Sorting runs along a picked curve,
 * around the centre of each building/section block, or by level, row and X. CreateApartmentEntries
 * then groups and prefixes the sorted apartments and lets UnitNumbering assign the labels.
 * BuildMissingEntries compares the changed numbers with numbers held by rooms outside the list,
 * and ApplyNumbering writes the numbers in a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Apartments.Core;
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using RoomGrouping;
using Room = Autodesk.Revit.DB.Architecture.Room;

namespace ApartmentNumbering
{
	public static class ApartmentNumberer
	{
		/// <summary>
		/// Y coordinates are cut into horizontal bands of this width for the default order; for
		/// example Y=7.0 gives band floor(7.0/3.28)=2, so points whose Y differs only slightly
		/// share a row and are then ordered by X.
		/// </summary>
		private const double BandFt = 3.28;

		public static List<ApartmentRecord> BuildApartmentEntries(Document doc, IList<RoomGroup> apartments, ApartmentsSettings settings, Curve path)
		{
			IList<RoomGroup> source = apartments ?? new List<RoomGroup>();
			Dictionary<string, RoomConnections.RoomPoint> doors = RoomConnections.MapRoomPoints(doc, source);
			// A non-null path turns on curveMode, which puts every apartment into one group so
			// numbering runs as a single sequence along the curve.
			return CreateApartmentEntries(SortApartments(doc, source, settings, path, doors), settings, doc, doors, path != null);
		}

		/// <summary>
		/// Labels and entries are appended in the same order, so index i in both lists is the same
		/// apartment; the copy-back loop after AssignLabels depends on this.
		/// </summary>
		public static List<ApartmentRecord> CreateApartmentEntries(IList<RoomGroup> apartments, ApartmentsSettings settings, Document doc, IDictionary<string, RoomConnections.RoomPoint> doors, bool curveMode)
		{
			List<ApartmentRecord> entries = new List<ApartmentRecord>();
			if (apartments == null || apartments.Count == 0 || settings == null)
			{
				return entries;
			}

			List<UnitLabel> labels = new List<UnitLabel>();
			foreach (KeyValuePair<string, List<RoomGroup>> group in GroupApartments(apartments, settings, curveMode))
			{
				foreach (RoomGroup apartment in group.Value)
				{
					bool held = IsApartmentLocked(apartment, settings);
					string prefixRemark = null;
					// Held apartments get no prefix and keep their current number through the held
					// flag on the label, so prefixRemark stays null for them.
					string prefix = held ? string.Empty : BuildPrefix(apartment, settings, doc, out prefixRemark);
					RoomConnections.RoomPoint door;
					// DoorMissing is also true when the map has no entry for the key; a fallback
					// room point used later for sorting does not count as a door.
					bool doorFound = doors != null && apartment.Key != null && doors.TryGetValue(apartment.Key, out door) && door.Found;
					string was = apartment.Number ?? string.Empty;
					labels.Add(new UnitLabel(group.Key, GetLowestElevation(apartment), prefix, was, held));
					entries.Add(new ApartmentRecord
					{
						Apartment = apartment,
						Was = was,
						DoorMissing = !doorFound,
						PrefixRemark = prefixRemark,
						Held = held
					});
				}
			}

			// AssignLabels fills in Now on each label; it runs once over all groups so it can see
			// every label together.
			UnitNumbering.AssignLabels(labels, settings);
			for (int i = 0; i < entries.Count; i++)
			{
				entries[i].Now = labels[i].Now;
			}
			return entries;
		}

		/// <summary>
		/// A locked apartment is held unless the settings ask for locked ones to be recalculated;
		/// null settings count as not recalculating.
		/// </summary>
		public static bool IsApartmentLocked(RoomGroup apartment, ApartmentsSettings settings)
		{
			return apartment != null && apartment.Locked && (settings == null || !settings.CalcLocked);
		}

		/// <summary>
		/// Joins the trimmed building, section and parameter value in that order, with the
		/// separator after every part; for example building "A" and section "2" with separator "-"
		/// give "A-2-". Returns empty when no part applies.
		/// </summary>
		private static string BuildPrefix(RoomGroup apartment, ApartmentsSettings settings, Document doc, out string remark)
		{
			remark = null;
			List<string> parts = new List<string>();
			if (settings.AddBuildingToNumber && !string.IsNullOrWhiteSpace(apartment.Building))
			{
				parts.Add(apartment.Building.Trim());
			}
			if (settings.AddSectionToNumber && !string.IsNullOrWhiteSpace(apartment.Section))
			{
				parts.Add(apartment.Section.Trim());
			}
			if (settings.AddParameterToNumber)
			{
				string value;
				// With no parameter name, the first non-blank room Purpose is used; with a name,
				// all rooms must agree on the value.
				if (string.IsNullOrWhiteSpace(settings.NumberPrefixParameter))
				{
					value = apartment.Rooms.Select(room => room.Purpose).FirstOrDefault(purpose => !string.IsNullOrWhiteSpace(purpose));
				}
				else
				{
					value = GetCommonValue(apartment.Rooms.Select(room => GetRoomParameterText(doc, room, settings.NumberPrefixParameter)));
					// A null value means the rooms disagree, so a remark is stored for the Detail
					// text and no parameter part is added.
					if (value == null)
					{
						remark = StringTable.PrefixParameterNotUniqueStart() + settings.NumberPrefixParameter + StringTable.PrefixParameterNotUniqueEnd();
					}
				}
				if (!string.IsNullOrWhiteSpace(value))
				{
					parts.Add(value.Trim());
				}
			}
			if (parts.Count == 0)
			{
				return string.Empty;
			}

			// The fallback applies only to a null separator; an empty separator is kept and joins
			// the parts directly.
			string separator = settings.Separator ?? StringTable.CachedString1085();
			return string.Join(separator, parts) + separator;
		}

		/// <summary>
		/// Returns null when the id does not resolve to a Revit room.
		/// </summary>
		private static string GetRoomParameterText(Document doc, GroupRoom room, string parameterName)
		{
			if (doc == null || room == null || room.Id == null)
			{
				return null;
			}
			Room revitRoom = doc.GetElement(room.Id) as Room;
			if (revitRoom == null)
			{
				return null;
			}
			return ParameterMapper.GetParameterText(revitRoom, parameterName);
		}

		/// <summary>
		/// Null entries count as empty and every value is trimmed before comparing; for example {"
		/// A","A "} gives "A", {"A", null} gives null, and an empty sequence gives empty.
		/// </summary>
		public static string GetCommonValue(IEnumerable<string> values)
		{
			string common = null;
			bool any = false;
			foreach (string value in values ?? Enumerable.Empty<string>())
			{
				string trimmed = (value ?? string.Empty).Trim();
				if (!any)
				{
					common = trimmed;
					any = true;
				}
				else if (!string.Equals(common, trimmed, StringComparison.CurrentCulture))
				{
					return null;
				}
			}
			if (!any)
			{
				return string.Empty;
			}
			return common;
		}

		/// <summary>
		/// Groups are ordered by natural comparison of their keys, and NumberingDescending also
		/// reverses the order of the groups.
		/// </summary>
		private static List<KeyValuePair<string, List<RoomGroup>>> GroupApartments(IList<RoomGroup> apartments, ApartmentsSettings settings, bool curveMode)
		{
			IEnumerable<IGrouping<string, RoomGroup>> groups = apartments.GroupBy(apartment => BuildGroupKey(apartment.Building, apartment.Section, settings, curveMode));
			IOrderedEnumerable<IGrouping<string, RoomGroup>> ordered = settings.NumberingDescending
				? groups.OrderByDescending(group => group.Key, new NaturalOrderComparer())
				: groups.OrderBy(group => group.Key, new NaturalOrderComparer());
			return ordered
				.Select(group => new KeyValuePair<string, List<RoomGroup>>(group.Key, group.ToList()))
				.ToList();
		}

		/// <summary>
		/// When neither grouping flag is set the key is empty, so all apartments fall into one
		/// group, just as in curve mode.
		/// </summary>
		private static string BuildGroupKey(string building, string section, ApartmentsSettings settings, bool curveMode)
		{
			if (curveMode)
			{
				return string.Empty;
			}
			List<string> parts = new List<string>();
			if (settings.GroupByBuilding)
			{
				parts.Add(building ?? string.Empty);
			}
			if (settings.GroupBySection)
			{
				parts.Add(section ?? string.Empty);
			}
			return string.Join(StringTable.GetString278(), parts);
		}

		/// <summary>
		/// Returns conflicts between new numbers and numbers already on rooms that belong to none
		/// of the given entries; knownKeys holds the apartment keys that are being renumbered.
		/// </summary>
		public static List<string> BuildMissingEntries(Document doc, IList<ApartmentRecord> entries, ApartmentsSettings settings, bool curveMode)
		{
			List<string> conflicts = new List<string>();
			if (doc == null || entries == null || settings == null)
			{
				return conflicts;
			}

			List<UnitLabel> pending = new List<UnitLabel>();
			HashSet<string> knownKeys = new HashSet<string>(StringComparer.CurrentCulture);
			foreach (ApartmentRecord entry in entries)
			{
				if (entry == null || entry.Apartment?.Key == null)
				{
					continue;
				}
				knownKeys.Add(entry.Apartment.Key);
				// Only entries that are not held and whose number changes can clash; each is
				// passed with an empty prefix and its new number.
				if (!entry.Held && entry.Changed)
				{
					pending.Add(new UnitLabel(BuildGroupKey(entry.Apartment.Building, entry.Apartment.Section, settings, curveMode), GetLowestElevation(entry.Apartment), string.Empty, entry.Now, false));
				}
			}
			if (pending.Count == 0)
			{
				return conflicts;
			}

			string keyParameter = settings.ParamName(StringTable.GetString201());
			string numberParameter = settings.ParamName(StringTable.TextAt624());
			Dictionary<string, RoomSummary> others = new Dictionary<string, RoomSummary>(StringComparer.CurrentCulture);
			// Rooms whose area throws on read or is not positive are skipped before any parameter
			// lookup.
			foreach (Room room in RoomGeometry.GetRoomsInDocument(doc))
			{
				double area;
				try
				{
					area = room.Area;
				}
				catch
				{
					continue;
				}
				if (area <= 0d)
				{
					continue;
				}

				// Rooms are gathered by the value of the apartment key parameter; blank keys and
				// keys already present in the entries are ignored.
				string key = (ParameterMapper.GetParameterText(room, keyParameter) ?? string.Empty).Trim();
				if (key.Length == 0 || knownKeys.Contains(key))
				{
					continue;
				}

				double level = RoomFilters.GetLevelElevation(doc, room);
				RoomSummary summary;
				// The first room of a key supplies building and section; later rooms can only
				// lower the level or fill in a missing number.
				if (!others.TryGetValue(key, out summary))
				{
					others[key] = new RoomSummary
					{
						Building = ReadRoomText(room, settings.BuildingParameter),
						Section = ReadRoomText(room, settings.SectionParameter),
						Number = ParameterMapper.GetParameterText(room, numberParameter),
						Level = level
					};
				}
				else
				{
					if (level < summary.Level)
					{
						summary.Level = level;
					}
					if (string.IsNullOrWhiteSpace(summary.Number))
					{
						summary.Number = ParameterMapper.GetParameterText(room, numberParameter);
					}
				}
			}

			// Summaries with no number cannot clash with anything, so they are dropped before the
			// comparison.
			List<UnitLabel> existing = others.Values
				.Where(summary => !string.IsNullOrWhiteSpace(summary.Number))
				.Select(summary => new UnitLabel(BuildGroupKey(summary.Building, summary.Section, settings, curveMode), summary.Level, string.Empty, summary.Number, false))
				.ToList();
			return UnitNumbering.FindConflictingLabels(pending, existing, settings);
		}

		/// <summary>
		/// Returns empty when the parameter name is blank or the parameter text is null, so the
		/// result is never null.
		/// </summary>
		private static string ReadRoomText(Room room, string parameterName)
		{
			string value;
			if (!string.IsNullOrWhiteSpace(parameterName))
			{
				value = ParameterMapper.GetParameterText(room, parameterName);
				if (value == null)
				{
					return string.Empty;
				}
			}
			else
			{
				value = string.Empty;
			}
			return value;
		}

		/// <summary>
		/// Gives the block key for angular sorting; FindStartPoint matches this same key against
		/// NumberingStartRoom.GroupKey.
		/// </summary>
		public static string BuildBuildingSectionKey(RoomGroup apartment)
		{
			return (apartment?.Building ?? string.Empty) + StringTable.BuildingSectionSeparator() + (apartment?.Section ?? string.Empty);
		}

		public static List<RoomGroup> SortApartments(Document doc, IList<RoomGroup> apartments, ApartmentsSettings settings, Curve path, IDictionary<string, RoomConnections.RoomPoint> doors)
		{
			if (apartments == null)
			{
				return new List<RoomGroup>();
			}
			doors = doors ?? new Dictionary<string, RoomConnections.RoomPoint>();
			bool descending = settings != null && settings.NumberingDescending;
			// A path takes priority over NumberingOrder; with null settings the enum's default
			// value picks the branch.
			if (path != null)
			{
				return SortAlongPath(apartments, path, doors, descending);
			}

			switch (settings != null ? settings.NumberingOrder : default(NumberingOrderKind))
			{
				case NumberingOrderKind.Clockwise:
					return SortAroundCenter(doc, apartments, settings, doors, true);
				case NumberingOrderKind.CounterClockwise:
					return SortAroundCenter(doc, apartments, settings, doors, false);
				default:
					return SortByDoors(apartments, doors, descending);
			}
		}

		/// <summary>
		/// Orders by lowest level, then by band with higher Y first, then by X, then by key;
		/// apartments with no point get band 0 and X 0.
		/// </summary>
		private static List<RoomGroup> SortByDoors(IList<RoomGroup> apartments, IDictionary<string, RoomConnections.RoomPoint> doors, bool descending)
		{
			IOrderedEnumerable<RoomGroup> byLevel = descending
				? apartments.OrderByDescending(apartment => GetLowestElevation(apartment))
				: apartments.OrderBy(apartment => GetLowestElevation(apartment));
			return byLevel
				.ThenByDescending(apartment => GetBand(GetApartmentPoint(apartment, doors)))
				.ThenBy(apartment =>
				{
					XYZ point = GetApartmentPoint(apartment, doors);
					return point == null ? 0d : point.X;
				})
				.ThenBy(apartment => apartment.Key ?? string.Empty, StringComparer.CurrentCulture)
				.ToList();
		}

		/// <summary>
		/// Within a level, apartments are ordered by the curve parameter of their point projected
		/// onto the path; points that have none or fail to project use parameter 0.
		/// </summary>
		private static List<RoomGroup> SortAlongPath(IList<RoomGroup> apartments, Curve path, IDictionary<string, RoomConnections.RoomPoint> doors, bool descending)
		{
			IOrderedEnumerable<RoomGroup> byLevel = descending
				? apartments.OrderByDescending(apartment => GetLowestElevation(apartment))
				: apartments.OrderBy(apartment => GetLowestElevation(apartment));
			return byLevel
				.ThenBy(apartment => GetCurveParameter(path, GetApartmentPoint(apartment, doors)))
				.ThenBy(apartment => apartment.Key ?? string.Empty, StringComparer.CurrentCulture)
				.ToList();
		}

		/// <summary>
		/// Splits apartments into building/section blocks, then into floors keyed by the exact
		/// lowest elevation, then sorts each floor by angle; the start point is found once per
		/// block and reused on every floor.
		/// </summary>
		private static List<RoomGroup> SortAroundCenter(Document doc, IList<RoomGroup> apartments, ApartmentsSettings settings, IDictionary<string, RoomConnections.RoomPoint> doors, bool clockwise)
		{
			List<RoomGroup> sorted = new List<RoomGroup>();
			bool descending = settings != null && settings.NumberingDescending;
			StartCorner corner = settings != null ? settings.NumberingCorner : default(StartCorner);
			bool picked = corner == StartCorner.Picked;

			IEnumerable<IGrouping<string, RoomGroup>> blocks = apartments.GroupBy(BuildBuildingSectionKey);
			IOrderedEnumerable<IGrouping<string, RoomGroup>> orderedBlocks = descending
				? blocks.OrderByDescending(block => block.Key, new NaturalOrderComparer())
				: blocks.OrderBy(block => block.Key, new NaturalOrderComparer());
			foreach (IGrouping<string, RoomGroup> block in orderedBlocks)
			{
				RoomGroup startApartment = null;
				// Only the Picked corner looks up a start room; other corners use a corner of each
				// floor's bounding box.
				XYZ start = picked ? FindStartPoint(doc, block.Key, settings, block, doors, out startApartment) : null;

				IEnumerable<IGrouping<double, RoomGroup>> floors = block.GroupBy(apartment => GetLowestElevation(apartment));
				IOrderedEnumerable<IGrouping<double, RoomGroup>> orderedFloors = descending
					? floors.OrderByDescending(floor => floor.Key)
					: floors.OrderBy(floor => floor.Key);
				foreach (IGrouping<double, RoomGroup> floor in orderedFloors)
				{
					sorted.AddRange(SortGroupByAngle(floor.ToList(), doors, corner, start, clockwise, startApartment));
				}
			}
			return sorted;
		}

		/// <summary>
		/// Apartments without a point go after the placed ones, sorted by key; if none has a point,
		/// only that list is returned.
		/// </summary>
		private static List<RoomGroup> SortGroupByAngle(IList<RoomGroup> apartments, IDictionary<string, RoomConnections.RoomPoint> doors, StartCorner corner, XYZ start, bool clockwise, RoomGroup startApartment)
		{
			List<RoomGroup> placed = new List<RoomGroup>();
			List<Point2D> points = new List<Point2D>();
			List<RoomGroup> unplaced = new List<RoomGroup>();
			foreach (RoomGroup apartment in apartments)
			{
				XYZ point = GetApartmentPoint(apartment, doors);
				if (point == null)
				{
					unplaced.Add(apartment);
				}
				else
				{
					placed.Add(apartment);
					points.Add(new Point2D(point.X, point.Y));
				}
			}

			unplaced = unplaced.OrderBy(apartment => apartment.Key ?? string.Empty, StringComparer.CurrentCulture).ToList();
			if (points.Count == 0)
			{
				return unplaced;
			}

			double minX = points.Min(point => point.X);
			double maxX = points.Max(point => point.X);
			double minY = points.Min(point => point.Y);
			double maxY = points.Max(point => point.Y);
			// The centre is the middle of the bounding box, not the mean of the points; for
			// example (0,0), (10,0) and (10,4) give centre (5,2).
			Point2D center = new Point2D((minX + maxX) / 2d, (minY + maxY) / 2d);
			Point2D origin = start != null
				? new Point2D(start.X, start.Y)
				: GetCornerPoint(minX, maxX, minY, maxY, corner);

			List<int> order = SortByAngle(points, center, origin, clockwise);
			List<RoomGroup> result = new List<RoomGroup>(placed.Count + unplaced.Count);
			foreach (int index in order)
			{
				result.Add(placed[index]);
			}
			result.AddRange(unplaced);
			// The start apartment is put first on its floor, whatever its angle; on other floors
			// it is not in the list and nothing moves.
			return MoveToFront(result, startApartment);
		}

		/// <summary>
		/// Changes the given list in place; a first item that is missing or already at index 0
		/// leaves it as it is.
		/// </summary>
		private static List<RoomGroup> MoveToFront(List<RoomGroup> apartments, RoomGroup first)
		{
			if (first == null)
			{
				return apartments;
			}
			int index = apartments.IndexOf(first);
			if (index <= 0)
			{
				return apartments;
			}
			apartments.RemoveAt(index);
			apartments.Insert(0, first);
			return apartments;
		}

		/// <summary>
		/// The default branch covers the top-left corner and also Picked when no start point was
		/// found, giving (minX, maxY).
		/// </summary>
		private static Point2D GetCornerPoint(double minX, double maxX, double minY, double maxY, StartCorner corner)
		{
			switch (corner)
			{
				case StartCorner.TopRight:
					return new Point2D(maxX, maxY);
				case StartCorner.BottomRight:
					return new Point2D(maxX, minY);
				case StartCorner.BottomLeft:
					return new Point2D(minX, minY);
				default:
					return new Point2D(minX, maxY);
			}
		}

		/// <summary>
		/// Finds the settings entry for this block, resolves its room by unique id and looks for
		/// the apartment in the block that contains that room. Returns that apartment's point, or
		/// the room's own point, or null when the entry or room cannot be resolved.
		/// </summary>
		private static XYZ FindStartPoint(Document doc, string groupKey, ApartmentsSettings settings, IEnumerable<RoomGroup> apartments, IDictionary<string, RoomConnections.RoomPoint> doors, out RoomGroup startApartment)
		{
			startApartment = null;
			if (doc == null || settings?.NumberingStartRooms == null)
			{
				return null;
			}

			NumberingStartRoom startRoom = settings.NumberingStartRooms.FirstOrDefault(candidate => candidate.GroupKey == groupKey);
			if (startRoom == null || string.IsNullOrWhiteSpace(startRoom.RoomUniqueId))
			{
				return null;
			}

			Room room = doc.GetElement(startRoom.RoomUniqueId) as Room;
			if (room == null)
			{
				return null;
			}

			ElementId roomId = room.Id;
			startApartment = apartments != null
				? apartments.FirstOrDefault(apartment => apartment != null && apartment.Rooms.Any(member => member != null && member.Id == roomId))
				: null;
			XYZ point = startApartment != null ? GetApartmentPoint(startApartment, doors) : null;
			if (point == null)
			{
				point = RoomGeometry.GetRoomPoint(room);
			}
			return point;
		}

		/// <summary>
		/// Lowest level elevation of the apartment's rooms, or 0 when it has none; it is used as
		/// the floor key in every sort and label.
		/// </summary>
		private static double GetLowestElevation(RoomGroup apartment)
		{
			if (apartment.Rooms.Count != 0)
			{
				return apartment.Rooms.Min(room => room.LevelElevation);
			}
			return 0d;
		}

		/// <summary>
		/// Prefers a found door point; otherwise takes the point of the largest-area room that has
		/// one; returns null when no room has a point.
		/// </summary>
		private static XYZ GetApartmentPoint(RoomGroup apartment, IDictionary<string, RoomConnections.RoomPoint> doors)
		{
			RoomConnections.RoomPoint door;
			if (apartment?.Key != null && doors != null && doors.TryGetValue(apartment.Key, out door) && door.Found && door.Point != null)
			{
				return door.Point;
			}

			GroupRoom largest = apartment == null
				? null
				: apartment.Rooms
					.Where(room => room.Point != null)
					.OrderByDescending(room => room.Area)
					.FirstOrDefault();
			if (largest == null)
			{
				return null;
			}
			return largest.Point;
		}

		private static double GetBand(XYZ point)
		{
			if (point != null)
			{
				return Math.Floor(point.Y / BandFt);
			}
			return 0d;
		}

		/// <summary>
		/// Projects the point onto the path at the Z of the path's start point; a null point, a
		/// null projection or an exception gives 0.
		/// </summary>
		private static double GetCurveParameter(Curve path, XYZ point)
		{
			if (point == null)
			{
				return 0d;
			}
			try
			{
				IntersectionResult projection = path.Project(new XYZ(point.X, point.Y, path.GetEndPoint(0).Z));
				return projection != null ? projection.Parameter : 0d;
			}
			catch
			{
				return 0d;
			}
		}

		/// <summary>
		/// For example " 12 " gives 12, while "0", "-3" and "x" all give 1.
		/// </summary>
		internal static int ParsePositiveOrOne(string text)
		{
			int value;
			if (!int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value <= 0)
			{
				return 1;
			}
			return value;
		}

		/// <summary>
		/// For example "007" gives 3, "12a" and "" give 1, and a 12-digit string gives 9.
		/// </summary>
		internal static int GetDigitCount(string text)
		{
			string trimmed = (text ?? string.Empty).Trim();
			if (trimmed.Length <= 0 || !trimmed.All(ch => ch >= '0' && ch <= '9'))
			{
				return 1;
			}
			return Math.Min(trimmed.Length, 9);
		}

		/// <summary>
		/// A first pass outside any transaction skips locked apartments and those the lock check
		/// rejects; a second pass writes Now to every remaining room in one transaction.
		/// Apartment.Number is updated only after a successful commit, so after a rollback the
		/// stored numbers still match the model.
		/// </summary>
		public static AllocationResult ApplyNumbering(Document doc, IList<ApartmentRecord> entries, ApartmentsSettings settings)
		{
			AllocationResult result = new AllocationResult();
			if (doc == null || entries == null || entries.Count == 0)
			{
				return result;
			}

			string numberParameter = settings.ParamName(StringTable.TextAt624());
			ParameterLocks locks = new ParameterLocks(doc, StringTable.LockScopeName());
			List<KeyValuePair<ApartmentRecord, List<Room>>> pending = new List<KeyValuePair<ApartmentRecord, List<Room>>>();
			foreach (ApartmentRecord entry in entries)
			{
				if (entry == null || entry.Apartment == null)
				{
					continue;
				}
				if (IsApartmentLocked(entry.Apartment, settings))
				{
					result.Skipped++;
					continue;
				}

				// Rooms that no longer resolve to a Revit room are dropped from the write.
				List<Room> rooms = entry.Apartment.Rooms
					.Where(room => room != null)
					.Select(room => doc.GetElement(room.Id) as Room)
					.Where(room => room != null)
					.ToList();
				string lockReason = locks.GetLockReason(rooms, numberParameter, entry.Now);
				if (lockReason != null)
				{
					locks.RecordLocked(result, ParameterLocks.Describe(entry.Apartment), lockReason);
					result.Skipped++;
				}
				else
				{
					pending.Add(new KeyValuePair<ApartmentRecord, List<Room>>(entry, rooms));
				}
			}
			if (pending.Count == 0)
			{
				return result;
			}

			using (Transaction transaction = LevelElevation.StartTransaction(doc, StringTable.NumberingTransactionName()))
			{
				foreach (KeyValuePair<ApartmentRecord, List<Room>> item in pending)
				{
					bool changed = false;
					foreach (Room room in item.Value)
					{
						// Each room that is set counts once, and an apartment counts once if at
						// least one of its rooms was set.
						if (ParameterMapper.TrySetText(room, numberParameter, item.Key.Now, result))
						{
							result.Rooms++;
							changed = true;
						}
					}
					if (changed)
					{
						result.Apartments++;
					}
				}

				string error;
				if (!LevelElevation.TryCommit(transaction, out error))
				{
					// On a failed commit a fresh result replaces the counts gathered so far and
					// reports only the rollback and its error.
					return new AllocationResult
					{
						RolledBack = true,
						Failures = { LevelElevation.FormatError(StringTable.NumberingFailedText(), error) }
					};
				}
			}

			foreach (KeyValuePair<ApartmentRecord, List<Room>> item in pending)
			{
				item.Key.Apartment.Number = item.Key.Now;
			}
			return result;
		}

		/// <summary>
		/// Returns null for an invalid id, a non-curve element, or when reading the geometry curve
		/// throws.
		/// </summary>
		public static Curve GetCurveById(Document doc, ElementId id)
		{
			if (doc == null || id == null || id == ElementId.InvalidElementId)
			{
				return null;
			}
			CurveElement curveElement = doc.GetElement(id) as CurveElement;
			if (curveElement == null)
			{
				return null;
			}
			try
			{
				return curveElement.GeometryCurve;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Returns point indices ordered by sweep angle from the origin's direction around the
		/// centre, then by distance, then by index. For example, with centre (0,0) and origin
		/// (-1,1) at 135°, a point at (1,1) at 45° sweeps 90° clockwise and 270° counterclockwise;
		/// a point in the origin's direction sweeps 0 and comes first.
		/// </summary>
		public static List<int> SortByAngle(IList<Point2D> points, Point2D center, Point2D origin, bool clockwise)
		{
			List<int> order = new List<int>();
			if (points == null || points.Count == 0)
			{
				return order;
			}

			double startAngle = Math.Atan2(origin.Y - center.Y, origin.X - center.X);
			List<PolarPoint> polar = new List<PolarPoint>(points.Count);
			for (int i = 0; i < points.Count; i++)
			{
				Point2D point = points[i];
				double angle = Math.Atan2(point.Y - center.Y, point.X - center.X);
				double sweep = NormalizeAngle(clockwise ? startAngle - angle : angle - startAngle);
				double dx = point.X - center.X;
				double dy = point.Y - center.Y;
				polar.Add(new PolarPoint
				{
					Index = i,
					Angle = sweep,
					Radius = Math.Sqrt(dx * dx + dy * dy)
				});
			}

			return polar
				.OrderBy(item => item.Angle)
				.ThenBy(item => item.Radius)
				.ThenBy(item => item.Index)
				.Select(item => item.Index)
				.ToList();
		}

		/// <summary>
		/// Brings the angle into [0, 2π); C# % keeps the sign of the dividend, so -π/2 comes out as
		/// 3π/2.
		/// </summary>
		private static double NormalizeAngle(double angle)
		{
			double fullTurn = Math.PI * 2d;
			double result = angle % fullTurn;
			if (!(result < 0d))
			{
				return result;
			}
			return result + fullTurn;
		}

		/// <summary>
		/// One proposed numbering row, pairing an apartment with its old and new numbers and the
		/// notes shown beside it.
		/// </summary>
		public class ApartmentRecord
		{
			public RoomGroup Apartment { get; set; }

			public string Was { get; set; }

			public string Now { get; set; }

			public bool DoorMissing { get; set; }

			public string PrefixRemark { get; set; }

			public bool Held { get; set; }

			/// <summary>
			/// Compared ordinally, so a change in letter case alone counts as a change.
			/// </summary>
			public bool Changed
			{
				get { return !string.Equals(Was, Now, StringComparison.Ordinal); }
			}

			public string Display
			{
				get
				{
					if (Apartment == null)
					{
						return string.Empty;
					}
					return Apartment.Key;
				}
			}

			/// <summary>
			/// Held rows show the old number or a placeholder; other rows show old and new numbers.
			/// Building, section, the missing-door marker (added without a separator) and the
			/// prefix remark follow in that order.
			/// </summary>
			public string Detail
			{
				get
				{
					string text = Held
						? (string.IsNullOrWhiteSpace(Was) ? StringTable.GetString35() : Was)
						: (string.IsNullOrWhiteSpace(Was) ? StringTable.GetString3410() + Now : Was + StringTable.ChangeArrowText() + Now);
					if (!string.IsNullOrWhiteSpace(Apartment?.Building))
					{
						text = text + StringTable.DetailSeparatorText() + Apartment.Building;
					}
					if (!string.IsNullOrWhiteSpace(Apartment?.Section))
					{
						text = text + StringTable.DetailSeparatorText() + Apartment.Section;
					}
					if (DoorMissing)
					{
						text += StringTable.GetString364();
					}
					if (!string.IsNullOrWhiteSpace(PrefixRemark))
					{
						text = text + StringTable.DetailSeparatorText() + PrefixRemark;
					}
					return text;
				}
			}

			public override string ToString()
			{
				return Display;
			}
		}

		/// <summary>
		/// Built from rooms outside the entries, one per apartment key; Level holds the lowest
		/// level seen for that key.
		/// </summary>
		private sealed class RoomSummary
		{
			public string Building;
			public string Section;
			public string Number;
			public double Level;
		}

		public readonly struct Point2D
		{
			public readonly double X;
			public readonly double Y;

			public Point2D(double x, double y)
			{
				X = x;
				Y = y;
			}
		}

		/// <summary>
		/// Angle holds the sweep from the start direction, not the raw atan2 value.
		/// </summary>
		private class PolarPoint
		{
			public int Index;
			public double Angle;
			public double Radius;
		}
	}
}
