/*
 * Builds apartment groups from Revit rooms, works out their areas, numbers and types, and writes
 * the results back into room parameters. BuildApartments groups rooms by a key parameter and
 * converts each room with BuildRoom. FinishRoomGroup then runs CollectProblems, ApplyAreaTotals,
 * AssignRoomNumbers, NumberRoomsByName, type matching and label-room choice, in that order, on
 * each group. CommitCalculation syncs ownership first, then writes the finished apartments, and
 * optionally typical rooms, inside one transaction. CalculateRooms instead writes per-room areas
 * and kinds with no apartment grouping. The only shared state is the Mixed table, which attaches a
 * mixed-value label to each apartment built here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using ApartmentImport;
using ApartmentRooms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using LocalizedText;
using AlraDex.Apartments.Models;

namespace ApartmentCalc
{
    /// <summary>
    /// Static entry point; apart from Mixed, every method works only on the arguments it is given
    /// and on the Revit document passed in.
    /// </summary>
    public static class ApartmentCalculator
    {
        public const string TransactionName = "AlraDex: расчёт квартир";

        public const string AreasTransactionName = "AlraDex: площади помещений";

        /// <summary>
        /// Attaches a label to each Apartment that BuildApartments built from rooms with differing
        /// building, section or number values. The weak table keys on the object instance, so an
        /// entry lives only as long as its apartment and does not keep it alive. Add is called at
        /// most once per apartment, because every apartment here is newly created.
        /// </summary>
        private static readonly ConditionalWeakTable<Apartment, string> Mixed = new ConditionalWeakTable<Apartment, string>();

        /// <summary>
        /// Groups rooms into apartments by the key parameter, converts each room, finishes every
        /// group and returns them sorted by OrderRoomGroups. Rooms with a blank key are ignored,
        /// and apartments left with no rooms after Outside rooms are removed are dropped from the
        /// result.
        /// </summary>
        public static List<Apartment> BuildApartments(Document document, IList<Room> rooms, ApartmentsSettings settings, SourceSet source)
        {
            List<Apartment> apartments = new List<Apartment>();
            // Any missing input gives an empty list rather than an exception.
            if (document == null || rooms == null || rooms.Count == 0 || settings == null)
            {
                return apartments;
            }

            string keyName = settings.ParamName(Messages.bw());
            string lockedName = settings.ParamName(Messages.LY());
            string mezzanineName = settings.ParamName(Messages.Ly());
            string numberName = settings.ParamName(Messages.GA());
            string buildingParameter = settings.BuildingParameter;
            string sectionParameter = settings.SectionParameter;

            // Type rows are parsed once per call and shared by every apartment; typePick falls
            // back to Total when there is no source.
            List<ApartmentType> types = BuildTypeRows(source);
            AreaPickKind typePick = source != null ? source.TypeArea : AreaPickKind.Total;

            // Keys are compared with the current culture's ordinal-insensitive rules but case
            // still matters, so "A1" and "a1" form two apartments.
            Dictionary<string, Apartment> byKey = new Dictionary<string, Apartment>(StringComparer.CurrentCulture);
            Dictionary<Apartment, RoomLabelBuilder> labels = new Dictionary<Apartment, RoomLabelBuilder>();
            // The same room passed twice is counted once, so its area is not summed twice.
            HashSet<ElementId> seen = new HashSet<ElementId>();

            foreach (Room room in rooms)
            {
                if (room == null || !seen.Add(room.Id))
                {
                    continue;
                }

                // The key is trimmed, so " 12 " and "12" join the same apartment; rooms whose key
                // is empty or whitespace belong to no apartment.
                string key = (RoomParameterUtils.GetParameterText(room, keyName) ?? string.Empty).Trim();
                if (key.Length == 0)
                {
                    continue;
                }

                string building = ReadOptionalText(room, buildingParameter);
                string section = ReadOptionalText(room, sectionParameter);
                string number = RoomParameterUtils.GetParameterText(room, numberName);

                Apartment apartment;
                // The first room seen for a key fixes the apartment's Building, Section and
                // Number; later rooms only feed the label builder below.
                if (!byKey.TryGetValue(key, out apartment))
                {
                    apartment = new Apartment
                    {
                        Key = key,
                        Building = building,
                        Section = section,
                        Number = number
                    };
                    byKey[key] = apartment;
                    labels[apartment] = new RoomLabelBuilder();
                }

                // Every room, including the first, adds its values, so the builder can tell when
                // rooms of one apartment disagree.
                labels[apartment].AddValues(building, section, number);

                // One locked room is enough to lock the whole apartment; the flag is never cleared
                // here.
                if (ApartmentBuilder.RoomHasKey(room, lockedName))
                {
                    apartment.Locked = true;
                }

                // Mezzanine is read separately because BuildRoom does not set it; it later affects
                // living-room counts and type matching.
                Room2 item = BuildRoom(document, room, settings, source);
                item.Mezzanine = RoomParameterUtils.GetParameterFlag(room, mezzanineName);
                apartment.Rooms.Add(item);
            }

            foreach (Apartment apartment in byKey.Values)
            {
                // Outside rooms are removed only after all rooms are gathered, so they still
                // influence Locked and the label builder but never the areas.
                apartment.Rooms.RemoveAll(room => room.Kind == j.Outside);
                if (apartment.Rooms.Count == 0)
                {
                    continue;
                }

                // MarkRoom holds the Id of the room chosen to carry the label, or null when none
                // is picked.
                Room2 labelRoom = FinishRoomGroup(apartment, settings, types, typePick);
                apartment.MarkRoom = labelRoom != null ? labelRoom.Id : null;

                RoomLabelBuilder builder;
                // A null label means building, section and number each had at most one distinct
                // value across the apartment's rooms.
                string label = labels.TryGetValue(apartment, out builder) ? builder.BuildLabel() : null;
                if (label != null)
                {
                    Mixed.Add(apartment, label);
                }

                apartments.Add(apartment);
            }

            // The result is sorted, so the order of the input rooms does not affect the order of
            // apartments.
            return OrderRoomGroups(apartments);
        }

        /// <summary>
        /// Returns the mixed-value label recorded by BuildApartments, or null for null, for
        /// apartments built elsewhere, and for apartments whose rooms agreed on every value.
        /// </summary>
        public static string GetRoomGroupLabel(Apartment apartment)
        {
            string label;
            if (apartment == null || !Mixed.TryGetValue(apartment, out label))
            {
                return null;
            }

            return label;
        }

        /// <summary>
        /// Sorts by Number using the NaturalStringComparer, falling back to Key when Number is
        /// blank, then by Key ordinally so that equal numbers still get a fixed order. Null entries
        /// are dropped and a null sequence gives an empty list.
        /// </summary>
        public static List<Apartment> OrderRoomGroups(IEnumerable<Apartment> apartments)
        {
            return (apartments ?? Enumerable.Empty<Apartment>())
                .Where(apartment => apartment != null)
                .OrderBy(apartment => string.IsNullOrWhiteSpace(apartment.Number) ? apartment.Key : apartment.Number, new NaturalStringComparer())
                .ThenBy(apartment => apartment.Key ?? string.Empty, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// An unset parameter name yields an empty string without reading the room, and so does a
        /// missing value, so the caller never sees null.
        /// </summary>
        private static string ReadOptionalText(Room room, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(parameterName))
            {
                return string.Empty;
            }

            return RoomParameterUtils.GetParameterText(room, parameterName) ?? string.Empty;
        }

        /// <summary>
        /// Turns one Revit room into a Room2: looks up its matrix row by purpose and name, takes
        /// kind, factor, finish and priority from it, applies any manual factor, and computes
        /// exact, rounded and factored areas. It is used both by BuildApartments and
        /// CalculateRoomsCore.
        /// </summary>
        public static Room2 BuildRoom(Document document, Room room, ApartmentsSettings settings, SourceSet source)
        {
            string name = RoomCollector.A(room);
            string purpose = RoomParameterUtils.GetParameterText(room, settings.ParamName(Messages.cj()));
            // The matrix lookup goes through this wrapper, with the settings' substring-fallback
            // switch, rather than through FindMatrixRow.
            MatrixRow row = LookupMatrixRow(source, purpose, name, settings.MatrixSubstringFallback);

            // With no matching row the room gets Kind Service, factor 1, zero finish, priority
            // 1000 and Guessed = true, which CollectProblems later reports. RawArea multiplies
            // Revit's internal square-foot area by 0.09290304, the square-foot to square-metre
            // factor.
            Room2 item = new Room2
            {
                Id = room.Id,
                Name = name,
                Number = room.Number ?? string.Empty,
                Purpose = purpose,
                LevelName = RoomSelector2.GetRoomLevelName(document, room),
                LevelElevation = RoomSelector2.GetRoomLevelElevation(document, room),
                Point = RoomCollector.a(room),
                Kind = row != null ? (j)row.Kind : j.Service,
                Factor = row != null ? row.Factor : 1d,
                FinishMm = row != null ? row.FinishMm : 0d,
                Priority = row != null ? row.Priority : 1000,
                Guessed = row == null,
                RawArea = room.Area * 0.09290304
            };

            // NoKind is set when the row's numeric Kind is not a defined member of j, so a casted
            // but undefined value is caught here.
            if (row != null)
            {
                item.MatrixError = DescribeMatrixError(row);
                item.NoKind = !Enum.IsDefined(typeof(j), row.Kind);
                if (item.MatrixError != null)
                {
                    // An invalid row has its finish zeroed so that it cannot distort the area
                    // calculation; the out-of-range factor itself is kept on the item.
                    item.FinishMm = 0d;
                }
            }

            // A manual factor replaces the matrix factor only when the setting allows it, the
            // room's flag is set and the factor parameter reads as a number; otherwise the matrix
            // factor stays and ManualFactor remains false.
            if (settings.KeepManualFactor && RoomParameterUtils.GetParameterFlag(room, settings.ParamName(Messages.fq())))
            {
                string factorName = settings.ParamName(Messages.CE());
                double manualFactor;
                if (RoomParameterUtils.TryGetNumber(room, factorName, false, out manualFactor))
                {
                    item.Factor = manualFactor;
                    item.ManualFactor = true;
                }
            }

            bool approximate;
            // RoundPrecise trims floating-point noise to nine decimals before the user-facing
            // rounding, so the later rounding step works on a cleaned value.
            item.ExactArea = RoundPrecise(RoomCollector.A(room, item.FinishMm, out approximate));
            item.ApproxArea = approximate;

            int digits = settings.RoundDigits;
            // Example with 2 digits: ExactArea 5.126 and factor 0.5. Area is 5.13. With
            // FactorOnRounded the factored base is 5.13, giving 2.565, which rounds to 2.57, or to
            // 2.56 with RoundHalfDown. Without it the base is 5.126, giving 2.563, which rounds to
            // 2.56.
            item.Area = RoundArea(item.ExactArea, digits, settings.RoundHalfDown);
            double baseArea = settings.FactorOnRounded ? item.Area : item.ExactArea;
            item.FactoredArea = RoundArea(baseArea * item.Factor, digits, settings.RoundHalfDown);
            return item;
        }

        /// <summary>
        /// Returns one message for the first invalid value in the row, checking the factor before
        /// the finish, or null when both are usable. A null row is not an error here.
        /// </summary>
        public static string DescribeMatrixError(MatrixRow row)
        {
            if (row == null)
            {
                return null;
            }

            string name = string.IsNullOrWhiteSpace(row.Name) ? string.Empty : row.Name.Trim();
            // The factor must be finite and within 0 to 10 inclusive; for example, 10 passes and
            // 10.5 fails.
            if (double.IsNaN(row.Factor) || double.IsInfinity(row.Factor) || row.Factor < 0d || row.Factor > 10d)
            {
                return Messages.mW() + name + Messages.mw() + FormatNumber(row.Factor) + Messages.mX();
            }

            // The finish must be finite and within 0 to 200 inclusive.
            if (double.IsNaN(row.FinishMm) || double.IsInfinity(row.FinishMm) || row.FinishMm < 0d || row.FinishMm > 200d)
            {
                return Messages.mW() + name + Messages.mx() + FormatNumber(row.FinishMm) + Messages.mY();
            }

            return null;
        }

        /// <summary>
        /// The format string comes from Messages and the number uses the current culture's decimal
        /// separator.
        /// </summary>
        private static string FormatNumber(double value)
        {
            return value.ToString(Messages.Lx(), CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Finds the matrix row for a room name: a trimmed, case-insensitive exact match first,
        /// then the row whose name is contained in the room name. Null source or blank name gives
        /// null.
        /// </summary>
        public static MatrixRow FindMatrixRow(SourceSet source, string name)
        {
            if (source == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            string trimmed = name.Trim();
            // The first exact match in matrix order wins, so duplicate row names resolve to the
            // earlier row.
            MatrixRow exact = source.Matrix.FirstOrDefault(row => !string.IsNullOrWhiteSpace(row.Name) && string.Equals(row.Name.Trim(), trimmed, StringComparison.CurrentCultureIgnoreCase));
            if (exact != null)
            {
                return exact;
            }

            // In the substring pass the row name must occur inside the room name, not the other
            // way round, and the longest such row name wins. For example, the room "Living room 2"
            // picks the row "Living room" (11 characters) over "Room" (4). Equal lengths keep
            // matrix order, because OrderByDescending is stable.
            string lower = trimmed.ToLowerInvariant();
            return source.Matrix
                .Where(row => !string.IsNullOrWhiteSpace(row.Name) && lower.IndexOf(row.Name.Trim().ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                .OrderByDescending(row => row.Name.Trim().Length)
                .FirstOrDefault();
        }

        /// <summary>
        /// BuildRoom uses this entry point, so changing the lookup rules here changes every room
        /// conversion.
        /// </summary>
        public static MatrixRow LookupMatrixRow(SourceSet source, string purpose, string name, bool substringFallback)
        {
            return Q.A(source, purpose, name, substringFallback);
        }

        /// <summary>
        /// Rounds to nine decimals, away from zero, to strip floating-point noise. NaN and infinity
        /// pass through unchanged.
        /// </summary>
        public static double RoundPrecise(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return value;
            }

            return Math.Round(value, 9, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Rounds an area to the configured number of digits through decimal arithmetic, either
        /// half away from zero or, with halfDown, with exact halves rounded toward zero. NaN and
        /// infinity are returned unchanged.
        /// </summary>
        public static double RoundArea(double value, int digits, bool halfDown)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return value;
            }

            // Digits are clamped to 0 through 10, so a negative setting rounds to whole numbers
            // and a large one never exceeds the decimal rounding range.
            if (digits < 0)
            {
                digits = 0;
            }

            if (digits > 10)
            {
                digits = 10;
            }

            decimal exact;
            // Converting to decimal keeps about 15 significant digits, so a double stored just
            // below a half, such as 2.67499999…, is treated as 2.675 before rounding.
            try
            {
                exact = (decimal)value;
            }
            catch (OverflowException)
            {
                // Values outside the decimal range cannot be converted, so they fall back to
                // double rounding away from zero.
                return Math.Round(value, digits, MidpointRounding.AwayFromZero);
            }

            if (!halfDown)
            {
                return (double)Math.Round(exact, digits, MidpointRounding.AwayFromZero);
            }

            // Half-down rounding is done by hand: scale by 10^digits, floor the magnitude, and
            // step up only when the remainder is strictly greater than one half.
            decimal scale = 1m;
            for (int i = 0; i < digits; i++)
            {
                scale *= 10m;
            }

            decimal scaled = Math.Abs(exact) * scale;
            decimal rounded = decimal.Floor(scaled);
            // Example with 2 digits: 12.345 scales to 1234.5, the floor is 1234 and the remainder
            // is exactly 0.5, so the result is 12.34. Away-from-zero rounding would give 12.35,
            // and 12.3451 gives 12.35 either way.
            if (scaled - rounded > 0.5m)
            {
                rounded += 1m;
            }

            decimal result = rounded / scale;
            // The magnitude was rounded, so the sign is restored here; -12.345 becomes -12.34.
            return (double)(exact < 0m ? -result : result);
        }

        /// <summary>
        /// The order matters: problems first, then totals (which the type match needs), then
        /// numbering, name indexes, the type name, and finally the label room. It returns the label
        /// room or null, and only this call writes TypeName.
        /// </summary>
        public static Room2 FinishRoomGroup(Apartment apartment, ApartmentsSettings settings, IList<ApartmentType> types, AreaPickKind typePick)
        {
            if (apartment == null || settings == null)
            {
                return null;
            }

            CollectProblems(apartment);
            ApplyAreaTotals(apartment, settings);
            AssignRoomNumbers(apartment, settings);
            NumberRoomsByName(apartment.Rooms, settings.IndexByAreaDescending);
            apartment.TypeName = MatchApartmentTypeName(apartment, types, typePick);
            return PickLabelRoom(apartment.Rooms, settings.LabelRoomKind);
        }

        /// <summary>
        /// Rebuilds the apartment's problem list from its rooms. Any problem later stops the
        /// apartment from being written and excludes it from the ownership check.
        /// </summary>
        public static void CollectProblems(Apartment apartment)
        {
            if (apartment == null)
            {
                return;
            }

            // Clearing first makes repeated calls idempotent instead of accumulating messages.
            apartment.Problems.Clear();
            foreach (Room2 room in apartment.Rooms)
            {
                string problem = null;
                // Each room contributes at most one problem, in this precedence: no matrix row,
                // then an invalid row, then an undefined kind.
                if (room.Guessed)
                {
                    problem = Messages.my() + DescribeRoom(room) + Messages.mZ();
                }
                else if (!string.IsNullOrEmpty(room.MatrixError))
                {
                    problem = room.MatrixError;
                }
                else if (room.NoKind)
                {
                    problem = Messages.mz() + DescribeRoom(room) + Messages.NA();
                }

                // Identical messages are kept once, so two rooms sharing one bad matrix row
                // produce a single entry.
                if (problem != null && !apartment.Problems.Contains(problem))
                {
                    apartment.Problems.Add(problem);
                }
            }
        }

        /// <summary>
        /// Describes a room for messages by its trimmed name, or by its number when the name is
        /// blank, or with a fixed Messages text when both are blank.
        /// </summary>
        private static string DescribeRoom(Room2 room)
        {
            string name = (room.Name ?? string.Empty).Trim();
            if (name.Length > 0)
            {
                return Messages.Na() + name + Messages.FX();
            }

            string number = (room.Number ?? string.Empty).Trim();
            if (number.Length <= 0)
            {
                return Messages.NB();
            }

            return Messages.Nb() + number;
        }

        /// <summary>
        /// Copies summed areas onto the apartment and rebuilds Levels and PerLevel from the rooms'
        /// level names. Existing Levels and PerLevel content is replaced, not merged.
        /// </summary>
        public static void ApplyAreaTotals(Apartment apartment, ApartmentsSettings settings)
        {
            if (apartment == null || settings == null)
            {
                return;
            }

            N totals = SumAreas(apartment.Rooms, settings);
            apartment.Living = totals.Living;
            apartment.Inner = totals.Inner;
            apartment.Total = totals.Total;
            apartment.TotalNoFactor = totals.TotalNoFactor;
            apartment.Unheated = totals.Unheated;
            apartment.UnheatedNoFactor = totals.UnheatedNoFactor;
            apartment.LivingRooms = totals.LivingRooms;

            apartment.Levels.Clear();
            // Rooms are sorted by elevation before Distinct, so each level name appears at the
            // position of its lowest room; rooms with a blank level name are left out of Levels.
            foreach (string level in apartment.Rooms
                .Where(room => !string.IsNullOrWhiteSpace(room.LevelName))
                .OrderBy(room => room.LevelElevation)
                .Select(room => room.LevelName)
                .Distinct())
            {
                apartment.Levels.Add(level);
            }

            apartment.PerLevel.Clear();
            // Unlike Levels, this grouping keeps rooms with no level name, under the empty key,
            // and orders groups by their lowest room elevation.
            List<IGrouping<string, Room2>> levels = apartment.Rooms
                .GroupBy(room => room.LevelName ?? string.Empty)
                .OrderBy(group => group.Min(room => room.LevelElevation))
                .ToList();

            // With zero or one level group, PerLevel gets a single entry built by totals.A from
            // the apartment totals, with that level's key and lowest elevation, or an empty key
            // and 0 when there are no rooms.
            if (levels.Count <= 1)
            {
                IGrouping<string, Room2> single = levels.Count == 1 ? levels[0] : null;
                apartment.PerLevel.Add(totals.A(single != null ? single.Key : string.Empty, single != null ? single.Min(room => room.LevelElevation) : 0d));
                return;
            }

            // Each level is summed and rounded on its own, so per-level values need not add up to
            // the apartment totals. For example, two levels of 10.004 living area each round to
            // 10.00, while the apartment total is 20.008, which rounds to 20.01.
            foreach (IGrouping<string, Room2> level in levels)
            {
                N levelTotals = SumAreas(level.ToList(), settings);
                levelTotals.Level = level.Key;
                levelTotals.Elevation = level.Min(room => room.LevelElevation);
                apartment.PerLevel.Add(levelTotals);
            }
        }

        /// <summary>
        /// Sums room areas by kind into a new N, with each total rounded with the apartment's
        /// settings. Inputs are already-rounded room areas, so the result is a sum of rounded
        /// values rounded once more.
        /// </summary>
        private static N SumAreas(IList<Room2> rooms, ApartmentsSettings settings)
        {
            double living = 0d;
            double inner = 0d;
            double unheatedTotal = 0d;
            double unheated = 0d;
            double unheatedNoFactor = 0d;
            double totalNoFactor = 0d;
            int livingRooms = 0;

            foreach (Room2 room in rooms)
            {
                // TotalNoFactor adds every room's rounded area whatever its kind, including kinds
                // not listed in the switch.
                totalNoFactor += room.Area;
                switch (room.Kind)
                {
                    // Living rooms count toward both living and inner area, each with its own pick
                    // setting, and add to LivingRooms unless they are mezzanines.
                    case j.Living:
                        living += PickArea(room, settings.LivingPick);
                        inner += PickArea(room, settings.InnerPick);
                        if (!room.Mezzanine)
                        {
                            livingRooms++;
                        }
                        break;
                    // Service rooms add only to inner area.
                    case j.Service:
                        inner += PickArea(room, settings.InnerPick);
                        break;
                    // Unheated rooms always add their factored area to Unheated and their plain
                    // area to UnheatedNoFactor; only their Total share follows TotalPick.
                    case j.Unheated:
                        unheated += room.FactoredArea;
                        unheatedNoFactor += room.Area;
                        unheatedTotal += PickArea(room, settings.TotalPick);
                        break;
                }
            }

            int digits = settings.RoundDigits;
            bool halfDown = settings.RoundHalfDown;
            // Total is inner plus the unheated share, so the inner part follows InnerPick, not
            // TotalPick. Example: a living room with Area 15.00 and an unheated room with Area
            // 4.00 and factor 0.3 (factored 1.20), with TotalPick Factored, gives Total 16.20,
            // TotalNoFactor 19.00, Unheated 1.20 and UnheatedNoFactor 4.00.
            return new N
            {
                Living = RoundArea(living, digits, halfDown),
                Inner = RoundArea(inner, digits, halfDown),
                Total = RoundArea(inner + unheatedTotal, digits, halfDown),
                TotalNoFactor = RoundArea(totalNoFactor, digits, halfDown),
                Unheated = RoundArea(unheated, digits, halfDown),
                UnheatedNoFactor = RoundArea(unheatedNoFactor, digits, halfDown),
                LivingRooms = livingRooms
            };
        }

        /// <summary>
        /// Any pick value other than K.Factored uses the plain rounded area.
        /// </summary>
        private static double PickArea(Room2 room, K pick)
        {
            if (pick != K.Factored)
            {
                return room.Area;
            }

            return room.FactoredArea;
        }

        /// <summary>
        /// Finds the per-level totals for a room's level. A single entry is returned whatever the
        /// name, and no match gives null, in which case the writer falls back to the apartment
        /// totals.
        /// </summary>
        public static N FindLevelTotals(Apartment apartment, string levelName)
        {
            if (apartment == null || apartment.PerLevel.Count == 0)
            {
                return null;
            }

            if (apartment.PerLevel.Count == 1)
            {
                return apartment.PerLevel[0];
            }

            string key = levelName ?? string.Empty;
            return apartment.PerLevel.FirstOrDefault(level => string.Equals(level.Level, key, StringComparison.Ordinal));
        }

        /// <summary>
        /// Gives each room a 1-based index among rooms of the same trimmed name, compared
        /// case-insensitively in the current culture. For example, two rooms named "Bedroom" with
        /// areas 12 and 14 get 1 and 2 in ascending order, or 2 and 1 when sorted descending; equal
        /// areas keep input order.
        /// </summary>
        public static void NumberRoomsByName(IList<Room2> rooms, bool byAreaDescending)
        {
            if (rooms == null)
            {
                return;
            }

            foreach (IGrouping<string, Room2> group in rooms.GroupBy(room => (room.Name ?? string.Empty).Trim(), StringComparer.CurrentCultureIgnoreCase))
            {
                IOrderedEnumerable<Room2> ordered;
                if (!byAreaDescending)
                {
                    ordered = group.OrderBy(room => room.Area);
                }
                else
                {
                    ordered = group.OrderByDescending(room => room.Area);
                }

                int index = 1;
                foreach (Room2 room in ordered)
                {
                    room.NameIndex = index++;
                }
            }
        }

        /// <summary>
        /// Chooses the room that carries the apartment label: the largest room of the kind the
        /// setting asks for, or the largest room overall when the setting is the default or no room
        /// has that kind. Empty or null input gives null.
        /// </summary>
        public static Room2 PickLabelRoom(IList<Room2> rooms, LabelKind labelKind)
        {
            if (rooms == null || rooms.Count == 0)
            {
                return null;
            }

            IList<Room2> candidates = rooms;
            // NonLiving maps to Service and Living to Living; every other non-default value maps
            // to Unheated.
            if (labelKind != default(LabelKind))
            {
                j wanted;
                switch (labelKind)
                {
                    case LabelKind.NonLiving:
                        wanted = j.Service;
                        break;
                    case LabelKind.Living:
                        wanted = j.Living;
                        break;
                    default:
                        wanted = j.Unheated;
                        break;
                }

                List<Room2> matching = rooms.Where(room => room.Kind == wanted).ToList();
                // When no room has the wanted kind, the setting is ignored rather than leaving the
                // apartment without a label room.
                if (matching.Count > 0)
                {
                    candidates = matching;
                }
            }

            // A strictly larger area is required to replace the current pick, so the first of
            // several equally large rooms wins.
            Room2 largest = null;
            foreach (Room2 room in candidates)
            {
                if (largest == null || room.Area > largest.Area)
                {
                    largest = room;
                }
            }

            return largest;
        }

        /// <summary>
        /// Numbers the rooms 1, 2, 3… and stores the formatted text in IndexNumber, either across
        /// the whole apartment or restarting on each level.
        /// </summary>
        private static void AssignRoomNumbers(Apartment apartment, ApartmentsSettings settings)
        {
            List<IGrouping<string, Room2>> groups;
            // The single-group path needs at least one room; BuildApartments only gets here after
            // checking that the apartment still has rooms.
            if (!settings.RoomNumberPerLevel)
            {
                groups = new List<IGrouping<string, Room2>>
                {
                    apartment.Rooms.GroupBy(room => string.Empty).First()
                };
            }
            else
            {
                groups = apartment.Rooms
                    .GroupBy(room => room.LevelName ?? string.Empty)
                    .OrderBy(group => group.Min(room => room.LevelElevation))
                    .ToList();
            }

            foreach (IGrouping<string, Room2> group in groups)
            {
                int ordinal = 1;
                // The order is by matrix priority, then by name in the current culture, then by
                // larger area first; so with equal priority and name, the bigger room gets the
                // lower number.
                foreach (Room2 room in group
                    .OrderBy(room => room.Priority)
                    .ThenBy(room => room.Name, StringComparer.CurrentCulture)
                    .ThenByDescending(room => room.Area))
                {
                    room.IndexNumber = FormatRoomNumber(ordinal, settings.RoomNumberFormat);
                    ordinal++;
                }
            }
        }

        /// <summary>
        /// The Zero1 and Zero2 formats take their numeric format strings from Messages; any other
        /// value gives the plain invariant number.
        /// </summary>
        private static string FormatRoomNumber(int number, k format)
        {
            switch (format)
            {
                case k.Zero1:
                    return number.ToString(Messages.NC(), CultureInfo.InvariantCulture);
                case k.Zero2:
                    return number.ToString(Messages.Nc(), CultureInfo.InvariantCulture);
                default:
                    return number.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Turns the source's type rows into ApartmentType objects with parsed Contains and
        /// NotContains conditions. Rows with a blank name are skipped. A row whose conditions do
        /// not parse is still returned, with Error set.
        /// </summary>
        public static List<ApartmentType> BuildTypeRows(SourceSet source)
        {
            List<ApartmentType> types = new List<ApartmentType>();
            if (source == null || source.Types == null)
            {
                return types;
            }

            foreach (ApartmentTypeRow row in source.Types)
            {
                if (row == null || string.IsNullOrWhiteSpace(row.Name))
                {
                    continue;
                }

                List<ConditionIssue> contains;
                List<ConditionIssue> notContains;
                string containsError;
                string notContainsError;
                // Both condition texts are always parsed, even when the first fails; a null list
                // from the parser is replaced by an empty one below.
                bool containsOk = ConditionParser.A(row.Contains, out contains, out containsError);
                bool notContainsOk = ConditionParser.A(row.NotContains, out notContains, out notContainsError);

                ApartmentType type = new ApartmentType
                {
                    Row = row,
                    Contains = contains ?? new List<ConditionIssue>(),
                    NotContains = notContains ?? new List<ConditionIssue>()
                };

                // Only the first failing condition is reported; when the parser gives no message,
                // a fixed text from Messages is used.
                if (!containsOk)
                {
                    type.Error = Messages.ND() + (containsError ?? Messages.Nd());
                }
                else if (!notContainsOk)
                {
                    type.Error = Messages.NE() + (notContainsError ?? Messages.Nd());
                }

                // Rows with errors stay in the list so that ListTypeErrors can report them;
                // MatchApartmentTypeName skips them.
                types.Add(type);
            }

            return types;
        }

        /// <summary>
        /// Re-parses the source and returns one formatted message per type row whose conditions
        /// failed to parse; an empty list means every row is usable.
        /// </summary>
        public static List<string> ListTypeErrors(SourceSet source)
        {
            return BuildTypeRows(source)
                .Where(type => !string.IsNullOrEmpty(type.Error))
                .Select(type => Messages.Vm() + type.Row.Name.Trim() + Messages.jN() + type.Error + Messages.VN())
                .ToList();
        }

        /// <summary>
        /// Convenience form that parses the type rows on each call; callers matching many
        /// apartments can use BuildTypeRows once and MatchApartmentTypeName instead.
        /// </summary>
        public static string MatchApartmentType(Apartment apartment, SourceSet source)
        {
            if (source == null || source.Types.Count == 0)
            {
                return string.Empty;
            }

            return MatchApartmentTypeName(apartment, BuildTypeRows(source), source.TypeArea);
        }

        /// <summary>
        /// Returns the name of the type row that fits the apartment, or an empty string. A row must
        /// match the living-room count, the area range, both condition lists and the mezzanine
        /// flag. Every row is tested and the last match wins, so when two rows fit, the one later
        /// in the source decides.
        /// </summary>
        public static string MatchApartmentTypeName(Apartment apartment, IList<ApartmentType> types, AreaPickKind areaPick)
        {
            if (apartment == null || types == null || types.Count == 0)
            {
                return string.Empty;
            }

            // Apartments with no Living or Service room never get a type.
            if (!HasLivingUnit(apartment))
            {
                return string.Empty;
            }

            double area = SelectArea(apartment, areaPick);
            string typeName = string.Empty;
            foreach (ApartmentType type in types)
            {
                // Rows whose conditions failed to parse are never matched.
                if (type == null || type.Row == null || !string.IsNullOrEmpty(type.Error))
                {
                    continue;
                }

                ApartmentTypeRow row = type.Row;
                // A negative LivingRooms value on the row means any count is accepted.
                if (row.LivingRooms >= 0 && apartment.LivingRooms != row.LivingRooms)
                {
                    continue;
                }

                // Zero or a negative value disables a bound; the bounds are inclusive, so with
                // MinArea 40 an area of exactly 40 passes.
                if (row.MinArea > 0d && area < row.MinArea)
                {
                    continue;
                }

                if (row.MaxArea > 0d && area > row.MaxArea)
                {
                    continue;
                }

                // A row is rejected when either ConditionParser call over the apartment's rooms
                // returns false.
                if (!ConditionParser.A(apartment.Rooms, type.Contains) || !ConditionParser.a(apartment.Rooms, type.NotContains))
                {
                    continue;
                }

                // A null Mezzanine on the row accepts any apartment; otherwise the row requires
                // the presence or absence of a mezzanine room, matching its value.
                if (row.Mezzanine.HasValue && apartment.Rooms.Any(room => room.Mezzanine) != row.Mezzanine.Value)
                {
                    continue;
                }

                // No break follows, so later matching rows overwrite earlier ones.
                typeName = row.Name;
            }

            return typeName;
        }

        /// <summary>
        /// Picks the apartment area used for type ranges; Total and any unlisted value fall to the
        /// default branch.
        /// </summary>
        public static double SelectArea(Apartment apartment, AreaPickKind areaPick)
        {
            switch (areaPick)
            {
                case AreaPickKind.Living:
                    return apartment.Living;
                case AreaPickKind.Inner:
                    return apartment.Inner;
                case AreaPickKind.TotalNoFactor:
                    return apartment.TotalNoFactor;
                default:
                    return apartment.Total;
            }
        }

        /// <summary>
        /// Only Living and Service rooms make a group count as a dwelling for typing and for
        /// DescribeRoomNames.
        /// </summary>
        public static bool IsAreaCounted(j kind)
        {
            return kind == j.Living || kind == j.Service;
        }

        /// <summary>
        /// A null apartment is treated as having no dwelling rooms.
        /// </summary>
        public static bool HasLivingUnit(Apartment apartment)
        {
            if (apartment != null)
            {
                return apartment.Rooms.Any(room => IsAreaCounted(room.Kind));
            }

            return false;
        }

        /// <summary>
        /// Explains why a group has no dwelling rooms by listing its distinct room names. It
        /// returns null for null or empty apartments and for apartments that do have a Living or
        /// Service room.
        /// </summary>
        public static string DescribeRoomNames(Apartment apartment)
        {
            if (apartment == null || apartment.Rooms.Count == 0 || HasLivingUnit(apartment))
            {
                return null;
            }

            List<string> names = apartment.Rooms
                .Select(room => (room.Name ?? string.Empty).Trim())
                .Select(name => name.Length <= 0 ? Messages.NB() : Messages.Na() + name + Messages.FX())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // At most three names are shown; the rest are given as a count, so five distinct names
            // show three and then Messages.CQ() followed by 2.
            string text = string.Join(Messages.Cp(), names.Take(3));
            if (names.Count > 3)
            {
                text = text + Messages.CQ() + (names.Count - 3).ToString();
            }

            return Messages.Ne() + text;
        }

        /// <summary>
        /// Writes apartments only, with no typical rooms and no blocked-key collection.
        /// </summary>
        public static ChangeReport CommitApartments(Document document, IList<Apartment> apartments, ApartmentsSettings settings)
        {
            return CommitApartmentsAndRooms(document, apartments, settings, null, null);
        }

        public static ChangeReport CommitApartmentsAndRooms(Document document, IList<Apartment> apartments, ApartmentsSettings settings, SourceSet source, IList<Room> typicalRooms)
        {
            return CommitCalculation(document, apartments, settings, source, typicalRooms, null);
        }

        /// <summary>
        /// Syncs ownership, then writes the writable apartments and any typical rooms in one
        /// transaction, and returns the change counts. If committing fails, the returned report
        /// carries only the rollback failure.
        /// </summary>
        public static ChangeReport CommitCalculation(Document document, IList<Apartment> apartments, ApartmentsSettings settings, SourceSet source, IList<Room> typicalRooms, ICollection<string> blockedKeys)
        {
            ChangeReport report = new ChangeReport();
            if (document == null || settings == null)
            {
                return report;
            }

            // Typical rooms need both a source and a non-empty list; with nothing to do, no
            // transaction is opened.
            bool hasApartments = apartments != null && apartments.Count > 0;
            bool hasTypicalRooms = source != null && typicalRooms != null && typicalRooms.Count > 0;
            if (!hasApartments && !hasTypicalRooms)
            {
                return report;
            }

            // The ownership check runs before the transaction opens. Apartments it blocks are
            // reported and their keys are added to blockedKeys when that collection is given.
            List<Apartment> writable = hasApartments ? SyncApartmentRooms(document, apartments, settings, report, blockedKeys) : null;
            using (Transaction transaction = ApartmentRooms.A.A(document, Messages.ja()))
            {
                if (hasApartments)
                {
                    // checkOwnership is false because the sync has already filtered the list.
                    WriteApartmentsCore(document, writable, settings, report, false);
                }

                if (hasTypicalRooms)
                {
                    // The count returned by H.A is added to TypicalRooms; the same report collects
                    // its messages.
                    report.TypicalRooms += H.A(document, typicalRooms, settings, source, report);
                }

                string error;
                // When ApartmentRooms.A.A returns false, the accumulated report is discarded and a
                // new one with RolledBack set and a single failure is returned.
                if (!ApartmentRooms.A.A(transaction, out error))
                {
                    return new ChangeReport
                    {
                        RolledBack = true,
                        Failures = { ApartmentRooms.A.A(Messages.li(), error) }
                    };
                }
            }

            return report;
        }

        /// <summary>
        /// Writes apartments with its own ownership sync but opens no transaction, so the caller
        /// must already have one open on the document.
        /// </summary>
        public static void WriteApartments(Document document, IList<Apartment> apartments, ApartmentsSettings settings, ChangeReport report)
        {
            WriteApartmentsCore(document, apartments, settings, report, true);
        }

        /// <summary>
        /// Splits apartments into those that may be written and those that checker.A blocks, adding
        /// a report entry and the blocked key for each blocked one. Without worksharing every
        /// apartment passes unchecked, including null entries, which the writer skips.
        /// </summary>
        public static List<Apartment> SyncApartmentRooms(Document document, IList<Apartment> apartments, ApartmentsSettings settings, ChangeReport report, ICollection<string> blockedKeys = null)
        {
            List<Apartment> writable = new List<Apartment>();
            if (apartments == null)
            {
                return writable;
            }

            if (document == null || settings == null || !document.IsWorkshared)
            {
                writable.AddRange(apartments);
                return writable;
            }

            ApartmentNamer checker = new ApartmentNamer(document, Messages.NF());
            foreach (Apartment apartment in apartments)
            {
                if (apartment == null)
                {
                    continue;
                }

                // Only apartments that would actually be written are checked; locked (unless
                // CalcLocked) and problem apartments pass straight through, so the writer still
                // counts them as skipped or not calculated.
                string blocker = (!apartment.Locked || settings.CalcLocked) && apartment.Problems.Count == 0
                    ? checker.A(apartment.Rooms.Select(room => document.GetElement(room.Id) as Room))
                    : null;

                // A non-null result from checker.A holds the apartment back from writing.
                if (blocker != null)
                {
                    checker.A(report, ApartmentLabel(apartment), blocker);
                    if (blockedKeys != null)
                    {
                        blockedKeys.Add(apartment.Key);
                    }
                }
                else
                {
                    writable.Add(apartment);
                }
            }

            return writable;
        }

        /// <summary>
        /// Names an apartment in messages by its trimmed Number, else by its key wrapped in
        /// Messages text, else an empty string.
        /// </summary>
        private static string ApartmentLabel(Apartment apartment)
        {
            string number = (apartment.Number ?? string.Empty).Trim();
            if (number.Length > 0)
            {
                return number;
            }

            string key = (apartment.Key ?? string.Empty).Trim();
            if (key.Length <= 0)
            {
                return string.Empty;
            }

            return Messages.Nf() + key + Messages.FX();
        }

        /// <summary>
        /// Writes room-level and apartment-level values into every room of each writable apartment
        /// and counts the results in the report. Locked apartments (unless CalcLocked) and
        /// apartments with problems are counted and skipped.
        /// </summary>
        private static void WriteApartmentsCore(Document document, IList<Apartment> apartments, ApartmentsSettings settings, ChangeReport report, bool checkOwnership)
        {
            // The report is required even when there is nothing to write, so a null report fails
            // before the empty-input check.
            if (report == null)
            {
                throw new ArgumentNullException(Messages.NG());
            }

            if (document == null || apartments == null || apartments.Count == 0 || settings == null)
            {
                return;
            }

            if (checkOwnership)
            {
                apartments = SyncApartmentRooms(document, apartments, settings, report, null);
            }

            string kindParam = settings.ParamName(Messages.CD());
            string finishParam = settings.ParamName(Messages.Cd());
            string factorParam = settings.ParamName(Messages.CE());
            string areaParam = settings.ParamName(Messages.Ce());
            string factoredAreaParam = settings.ParamName(Messages.CF());
            string livingParam = settings.ParamName(Messages.bt());
            string innerParam = settings.ParamName(Messages.bT());
            string totalParam = settings.ParamName(Messages.bs());
            string totalNoFactorParam = settings.ParamName(Messages.Cf());
            string unheatedParam = settings.ParamName(Messages.CG());
            string unheatedNoFactorParam = settings.ParamName(Messages.Cg());
            string nameIndexParam = settings.ParamName(Messages.CH());
            string labelParam = settings.ParamName(Messages.Ch());
            string typeParam = settings.ParamName(Messages.CI());
            string livingRoomsParam = settings.ParamName(Messages.Ci());
            string levelCountParam = settings.ParamName(Messages.CJ());
            // With UseSystemNumber the room's built-in Number is written instead, so no parameter
            // name is needed.
            string numberParam = settings.UseSystemNumber ? null : settings.ParamName(Messages.Cj());

            // Per-level columns are written only where the room already has the parameter;
            // LivingRooms is passed with isArea false.
            ColumnSpec[] columns = new ColumnSpec[]
            {
                new ColumnSpec(settings.ParamName(Messages.CK()), true, totals => totals.Living),
                new ColumnSpec(settings.ParamName(Messages.Ck()), true, totals => totals.Inner),
                new ColumnSpec(settings.ParamName(Messages.CL()), true, totals => totals.Total),
                new ColumnSpec(settings.ParamName(Messages.Cl()), true, totals => totals.TotalNoFactor),
                new ColumnSpec(settings.ParamName(Messages.CM()), true, totals => totals.Unheated),
                new ColumnSpec(settings.ParamName(Messages.Cm()), true, totals => totals.UnheatedNoFactor),
                new ColumnSpec(settings.ParamName(Messages.CN()), false, totals => totals.LivingRooms)
            };

            foreach (Apartment apartment in apartments)
            {
                if (apartment == null)
                {
                    continue;
                }

                // Locked apartments are skipped unless CalcLocked is set; they count as Skipped,
                // not NotCalculated.
                if (apartment.Locked && !settings.CalcLocked)
                {
                    report.Skipped++;
                    continue;
                }

                // Apartments with problems are never written, so a room with a bad matrix row
                // keeps every room of its apartment unchanged.
                if (apartment.Problems.Count > 0)
                {
                    report.NotCalculated++;
                    continue;
                }

                // This snapshot serves as the per-level values when FindLevelTotals finds no entry
                // for the room's level.
                N apartmentTotals = new N
                {
                    Living = apartment.Living,
                    Inner = apartment.Inner,
                    Total = apartment.Total,
                    TotalNoFactor = apartment.TotalNoFactor,
                    Unheated = apartment.Unheated,
                    UnheatedNoFactor = apartment.UnheatedNoFactor,
                    LivingRooms = apartment.LivingRooms
                };

                foreach (Room2 item in apartment.Rooms)
                {
                    // Rooms that no longer resolve to a Room element are skipped without a report
                    // entry.
                    Room room = document.GetElement(item.Id) as Room;
                    if (room == null)
                    {
                        continue;
                    }

                    // These counters grow for every resolved room, whether or not any value
                    // changes.
                    if (item.ApproxArea)
                    {
                        report.ApproxAreaRooms++;
                    }

                    if (item.ManualFactor)
                    {
                        report.ManualFactorRooms++;
                    }

                    // Compound |= evaluates every write even after one has changed something, so
                    // no parameter is skipped.
                    bool changed = false;
                    changed |= RoomParameterUtils.TrySetText(room, kindParam, l.A(item.Kind), report);
                    changed |= RoomParameterUtils.TrySetNumber(room, finishParam, item.FinishMm, false, report);
                    changed |= RoomParameterUtils.TrySetNumber(room, factorParam, item.Factor, false, report);
                    changed |= RoomParameterUtils.TrySetNumber(room, areaParam, item.Area, true, report);
                    changed |= RoomParameterUtils.TrySetNumber(room, factoredAreaParam, item.FactoredArea, true, report);
                    changed |= RoomParameterUtils.TrySetNumber(room, livingParam, apartment.Living, true, report);
                    changed |= RoomParameterUtils.TrySetNumber(room, innerParam, apartment.Inner, true, report);
                    changed |= RoomParameterUtils.TrySetNumber(room, totalParam, apartment.Total, true, report);
                    changed |= RoomParameterUtils.TrySetNumber(room, totalNoFactorParam, apartment.TotalNoFactor, true, report);
                    changed |= RoomParameterUtils.TrySetNumber(room, unheatedParam, apartment.Unheated, true, report);
                    // UnheatedNoFactor goes through TrySetExistingNumber, so rooms without that
                    // parameter are passed over here.
                    changed |= TrySetExistingNumber(room, unheatedNoFactorParam, apartment.UnheatedNoFactor, true, report);
                    changed |= RoomParameterUtils.TrySetNumber(room, livingRoomsParam, apartment.LivingRooms, false, report);
                    changed |= RoomParameterUtils.TrySetNumber(room, levelCountParam, apartment.LevelCount, false, report);

                    // For a single-level apartment this is the one PerLevel entry; for a room
                    // whose level has no entry, it is the apartment snapshot.
                    N levelTotals = FindLevelTotals(apartment, item.LevelName) ?? apartmentTotals;
                    foreach (ColumnSpec column in columns)
                    {
                        changed |= TrySetExistingNumber(room, column.Name, column.Value(levelTotals), column.IsArea, report);
                    }

                    // With KeepTypes an existing non-blank type is left alone; only blank ones are
                    // filled, and with SkipTyping nothing is written.
                    if (!settings.SkipTyping)
                    {
                        if (!settings.KeepTypes || string.IsNullOrWhiteSpace(RoomParameterUtils.GetParameterText(room, typeParam)))
                        {
                            changed |= RoomParameterUtils.TrySetText(room, typeParam, apartment.TypeName, report);
                        }
                    }

                    // Exactly one room per apartment receives the label-room marker; every other
                    // room gets the alternative text, so a stale marker is overwritten.
                    bool isLabelRoom = apartment.MarkRoom != null && room.Id == apartment.MarkRoom;
                    changed |= RoomParameterUtils.TrySetText(room, labelParam, isLabelRoom ? Messages.NH() : Messages.Ng(), report);

                    // The number is prefix, index and suffix; for example a literal prefix "K-"
                    // with index "3" and no suffix gives "K-3".
                    string number = GetAffix(room, settings.RoomPrefixSource, settings.RoomPrefix) + (item.IndexNumber ?? string.Empty) + GetAffix(room, settings.RoomSuffixSource, settings.RoomSuffix);
                    if (settings.UseSystemNumber)
                    {
                        // Setting the built-in number can throw; the failure is recorded and the
                        // loop continues with the remaining writes for the room.
                        try
                        {
                            if (!string.Equals(room.Number, number, StringComparison.Ordinal))
                            {
                                room.Number = number;
                                changed = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failure messages are capped at 20 entries so that one repeated error
                            // does not flood the report.
                            if (report.Failures.Count < 20)
                            {
                                report.Failures.Add(ExceptionFormatter.A(Messages.Nh() + item.Name + Messages.FX(), ex));
                            }
                        }
                    }
                    else
                    {
                        changed |= RoomParameterUtils.TrySetText(room, numberParam, number, report);
                    }

                    changed |= RoomParameterUtils.TrySetNumber(room, nameIndexParam, item.NameIndex, false, report);

                    // Rooms counts only rooms where at least one write reported a change.
                    if (changed)
                    {
                        report.Rooms++;
                    }
                }

                // Every apartment that reaches the room loop is counted, even when none of its
                // rooms changed.
                report.Apartments++;
            }
        }

        /// <summary>
        /// Writes a number only when the element already has the named parameter, returning false
        /// without a message otherwise.
        /// </summary>
        private static bool TrySetExistingNumber(Element element, string parameterName, double value, bool isArea, ChangeReport report)
        {
            if (element == null || string.IsNullOrWhiteSpace(parameterName) || element.LookupParameter(parameterName) == null)
            {
                return false;
            }

            return RoomParameterUtils.TrySetNumber(element, parameterName, value, isArea, report);
        }

        /// <summary>
        /// Builds a number prefix or suffix. A blank value gives nothing, a literal source gives
        /// the value itself, and the Parameter source treats the value as a parameter name read
        /// from the room, giving an empty string when unset.
        /// </summary>
        private static string GetAffix(Room room, L source, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            if (source != L.Parameter)
            {
                return value;
            }

            return RoomParameterUtils.GetParameterText(room, value) ?? string.Empty;
        }

        /// <summary>
        /// Per-room calculation without reporting the built rooms back to the caller.
        /// </summary>
        public static ChangeReport CalculateRooms(Document document, IList<Room> rooms, ApartmentsSettings settings, SourceSet source, bool skipMatching)
        {
            return CalculateRoomsCore(document, rooms, settings, source, skipMatching, null);
        }

        /// <summary>
        /// Computes and writes area, factored area and kind for each room on its own, without
        /// apartment grouping, in one transaction. Rooms with matrix problems are reported, not
        /// written. When builtRooms is given, it receives every converted room, including problem
        /// rooms, even after a failed commit.
        /// </summary>
        public static ChangeReport CalculateRoomsCore(Document document, IList<Room> rooms, ApartmentsSettings settings, SourceSet source, bool skipMatching, List<Room2> builtRooms)
        {
            ChangeReport report = new ChangeReport();
            if (document == null || rooms == null || rooms.Count == 0 || settings == null)
            {
                return report;
            }

            string areaParam = settings.ParamName(Messages.Ce());
            string factoredAreaParam = settings.ParamName(Messages.CF());
            string kindParam = settings.ParamName(Messages.CD());

            List<Room2> built = new List<Room2>();
            List<string> guessed = new List<string>();
            List<string> withoutKind = new List<string>();

            // All writes share one transaction, so a commit failure drops them together.
            using (Transaction transaction = ApartmentRooms.A.A(document, Messages.jb()))
            {
                foreach (Room room in rooms)
                {
                    // With skipMatching, rooms for which RoomSelector2.MatchesPurpose returns true
                    // are left untouched and counted as skipped, and they are not added to
                    // builtRooms.
                    if (skipMatching && RoomSelector2.MatchesPurpose(room, settings))
                    {
                        report.Skipped++;
                        continue;
                    }

                    Room2 item = BuildRoom(document, room, settings, source);
                    built.Add(item);

                    // Precedence matches CollectProblems: guessed first, then an invalid row, then
                    // an undefined kind; only rooms with none of these are written.
                    if (item.Guessed)
                    {
                        guessed.Add(DescribeRoom(item));
                    }
                    else if (!string.IsNullOrEmpty(item.MatrixError))
                    {
                        // Matrix errors get one failure each, with at most 20 entries added here.
                        if (report.Failures.Count < 20)
                        {
                            report.Failures.Add(Messages.NI() + DescribeRoom(item) + Messages.ek() + item.MatrixError + Messages.Ni());
                        }
                    }
                    else if (item.NoKind)
                    {
                        withoutKind.Add(DescribeRoom(item));
                    }
                    else
                    {
                        if (item.ApproxArea)
                        {
                            report.ApproxAreaRooms++;
                        }

                        if (item.ManualFactor)
                        {
                            report.ManualFactorRooms++;
                        }

                        // The single | runs all three writes; a logical || would skip the rest
                        // after the first change.
                        if (RoomParameterUtils.TrySetNumber(room, areaParam, item.Area, true, report)
                            | RoomParameterUtils.TrySetNumber(room, factoredAreaParam, item.FactoredArea, true, report)
                            | RoomParameterUtils.TrySetText(room, kindParam, l.A(item.Kind), report))
                        {
                            report.Rooms++;
                        }
                    }
                }

                string error;
                // On failure the collected names and counts are dropped, but builtRooms still
                // receives the converted rooms.
                if (!ApartmentRooms.A.A(transaction, out error))
                {
                    ChangeReport failed = new ChangeReport();
                    failed.RolledBack = true;
                    failed.Failures.Add(ApartmentRooms.A.A(Messages.li(), error));
                    builtRooms?.AddRange(built);
                    return failed;
                }
            }

            // Guessed and no-kind rooms are summarised after a successful commit as one message
            // each, with a count and up to three names.
            if (guessed.Count > 0)
            {
                report.Failures.Add(Messages.NJ() + guessed.Count.ToString() + Messages.IF() + JoinNames(guessed) + Messages.Nj());
            }

            if (withoutKind.Count > 0)
            {
                report.Failures.Add(Messages.NK() + withoutKind.Count.ToString() + Messages.IF() + JoinNames(withoutKind) + Messages.Nk());
            }

            // builtRooms is appended to, not cleared, so a reused list keeps its earlier content.
            builtRooms?.AddRange(built);
            return report;
        }

        /// <summary>
        /// Joins up to three distinct names, compared case-insensitively, and appends the number
        /// left out. For example, "Hall", "hall", "Bath", "WC" and "Loggia" give four distinct
        /// names, so three are shown and then Messages.CQ() followed by 1.
        /// </summary>
        private static string JoinNames(IList<string> names)
        {
            List<string> distinct = names.Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
            string text = string.Join(Messages.Cp(), distinct.Take(3));
            if (distinct.Count <= 3)
            {
                return text;
            }

            return text + Messages.CQ() + (distinct.Count - 3).ToString();
        }

        /// <summary>
        /// A parsed type row used by MatchApartmentTypeName; Row keeps the raw limits and name.
        /// </summary>
        public sealed class ApartmentType
        {
            public ApartmentTypeRow Row
            {
                get;
                set;
            }

            /// <summary>
            /// Null or empty when both condition lists parsed; otherwise the row is never matched.
            /// </summary>
            public string Error
            {
                get;
                set;
            }

            public List<ConditionIssue> Contains
            {
                get;
                set;
            } = new List<ConditionIssue>();

            public List<ConditionIssue> NotContains
            {
                get;
                set;
            } = new List<ConditionIssue>();
        }

        /// <summary>
        /// Collects the distinct building, section and number values seen across one apartment's
        /// rooms, to flag apartments whose rooms disagree.
        /// </summary>
        public sealed class RoomLabelBuilder
        {
            private readonly List<string> _buildings = new List<string>();
            private readonly List<string> _sections = new List<string>();
            private readonly List<string> _numbers = new List<string>();

            public void AddValues(string building, string section, string number)
            {
                AddDistinct(_buildings, building);
                AddDistinct(_sections, section);
                AddDistinct(_numbers, number);
            }

            /// <summary>
            /// Only fields with more than one distinct value appear in the label; for example,
            /// sections "1" and "2" with one building and one number give just the section part,
            /// and agreement everywhere gives null.
            /// </summary>
            public string BuildLabel()
            {
                List<string> parts = new List<string>();
                if (_buildings.Count > 1)
                {
                    parts.Add(Messages.Vk() + JoinValues(_buildings));
                }

                if (_sections.Count > 1)
                {
                    parts.Add(Messages.VL() + JoinValues(_sections));
                }

                if (_numbers.Count > 1)
                {
                    parts.Add(Messages.Vl() + JoinValues(_numbers));
                }

                if (parts.Count <= 0)
                {
                    return null;
                }

                return Messages.VM() + string.Join(Messages.mv(), parts);
            }

            /// <summary>
            /// Values are trimmed before the comparison and null counts as an empty string, so a
            /// blank value counts as distinct from a filled one.
            /// </summary>
            private static void AddDistinct(List<string> values, string value)
            {
                string trimmed = (value ?? string.Empty).Trim();
                if (!values.Contains(trimmed, StringComparer.CurrentCulture))
                {
                    values.Add(trimmed);
                }
            }

            /// <summary>
            /// Shows up to three values, with empty ones replaced by Messages.QQ() text, followed
            /// by the count of any values left out.
            /// </summary>
            private static string JoinValues(List<string> values)
            {
                return string.Join(Messages.Cp(), values.Take(3).Select(value => value.Length <= 0 ? Messages.QQ() : Messages.Na() + value + Messages.FX()))
                    + (values.Count > 3 ? Messages.CQ() + (values.Count - 3).ToString() : string.Empty);
            }
        }

        /// <summary>
        /// One optional per-level column: the parameter name, whether the value is written as an
        /// area, and the selector that takes the value from an N.
        /// </summary>
        private sealed class ColumnSpec
        {
            public ColumnSpec(string name, bool isArea, Func<N, double> value)
            {
                Name = name;
                IsArea = isArea;
                Value = value;
            }

            public string Name
            {
                get;
            }

            public bool IsArea
            {
                get;
            }

            public Func<N, double> Value
            {
                get;
            }
        }
    }
}
