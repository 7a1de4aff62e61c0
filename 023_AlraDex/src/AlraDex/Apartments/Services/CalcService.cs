/*
 * Turns a set of Revit rooms into apartment figures and writes them back to room parameters. Build
 * groups rooms by an apartment-key parameter and measures each one with Measure: it matches a
 * matrix row, deducts finish, then rounds and applies the factor. It then drops outside rooms and
 * lets Summarize fill problems, sums per apartment and per level, room numbers, name indexes, the
 * apartment type and the label room. Type rules are parsed once in Build and passed down to
 * MatchType. Nothing changes in the model until Write, which runs Apply and the optional
 * typical-floor copy in one transaction. WriteAreasOnly is a separate path that measures rooms and
 * writes only their areas and kind in its own transaction.
 */
namespace AlraDex.Apartments.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Globalization;

    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;

    using AlraDex.Apartments.Models;
    using AlraDex.Core;

    /// <summary>
    /// Расчёт квартир: обход помещений и разбивка по квартирам, подсчёт площадей,
    /// апартаментов и жилых комнат, нумерация квартир и помещений в секции, запись подсчитанного
    /// обратно в параметры помещений.
    /// </summary>
    public static class CalcService
    {
        /// <summary>Имя транзакции записи.</summary>
        public const string TransactionName = "AlraDex: расчёт квартир";

        /// <summary>
        /// Имя транзакции записи площадей помещений.
        /// </summary>
        public const string AreasTransactionName = "AlraDex: площади помещений";

        /// <summary>
        /// Считает площади помещений, группирует помещения по квартирам, вычисляет суммы квартиры и
        /// нумерацию. Возвращает квартиры в порядке отчёта. В модель ничего не пишет.
        /// </summary>
        public static List<ApartmentEntry> Build(
            Document doc,
            IList<Room> rooms,
            ApartmentsSettings settings,
            SourceSet source)
        {
            // Callers always get a list, possibly empty, never null; null doc, null or empty rooms
            // or null settings end here with nothing built.
            var result = new List<ApartmentEntry>();
            if (doc == null || rooms == null || rooms.Count == 0 || settings == null)
            {
                return result;
            }

            // Parameter names are resolved from settings once, by logical key, and reused for
            // every room in the loop below.
            var idParam = settings.ParamName("id");
            var lockedParam = settings.ParamName("locked");
            var mezzParam = settings.ParamName("mezzanine");
            var numberParam = settings.ParamName("apartmentNumber");
            var building = settings.BuildingParameter;
            var section = settings.SectionParameter;
            // Rules are parsed once so every Summarize call reuses them instead of reparsing the
            // type sheet per apartment; with no source the type check falls back to the Total
            // area.
            var rules = ParseTypes(source);
            var typeArea = source != null ? source.TypeArea : AreaPickKind.Total;

            // Помещения без ключа квартиры в расчёт не попадают.
            var byKey = new Dictionary<string, ApartmentEntry>(StringComparer.CurrentCulture);
            // Tracking ElementIds drops a room passed twice, so its area is not counted twice in
            // the same apartment.
            var seen = new HashSet<ElementId>();
            foreach (var room in rooms)
            {
                if (room == null || !seen.Add(room.Id))
                {
                    continue;
                }

                // The key is trimmed, so values that differ only by surrounding spaces fall into
                // one apartment; the dictionary compares keys with the current culture.
                var key = (ParamService.GetText(room, idParam) ?? string.Empty).Trim();
                if (key.Length == 0)
                {
                    continue;
                }

                ApartmentEntry apartment;
                // Building, section and apartment number come from the first room met with this
                // key; later rooms with other values do not change them.
                if (!byKey.TryGetValue(key, out apartment))
                {
                    apartment = new ApartmentEntry
                    {
                        Key = key,
                        Building = ReadOptional(room, building),
                        Section = ReadOptional(room, section),
                        Number = ParamService.GetText(room, numberParam)
                    };
                    byKey[key] = apartment;
                }

                // Блокировка любого помещения блокирует квартиру целиком.
                if (AssemblyService.IsLocked(room, lockedParam))
                {
                    // Locked is only ever raised here, never cleared, so one locked room is
                    // enough.
                    apartment.Locked = true;
                }

                // Every keyed room is measured, outside rooms included; they are removed only
                // after grouping, once all rooms are collected.
                var entry = Measure(doc, room, settings, source);
                // The mezzanine flag is kept per room; Sum uses it to skip such rooms in the
                // living-room count and MatchType checks it against the row's mezzanine condition.
                entry.Mezzanine = ParamService.IsYes(room, mezzParam);
                apartment.Rooms.Add(entry);
            }

            foreach (var apartment in byKey.Values)
            {
                // Наружные помещения в квартиру не входят.
                apartment.Rooms.RemoveAll(r => r.Kind == RoomKind.Outside);
                // An apartment made only of outside rooms is left out of the result entirely, so
                // it is neither summed nor written.
                if (apartment.Rooms.Count == 0)
                {
                    continue;
                }

                // Summarize returns the room that carries the apartment label; when it returns
                // null, MarkRoom stays null and Apply writes "0" to the mark of every room.
                var label = Summarize(apartment, settings, rules, typeArea);
                apartment.MarkRoom = label != null ? label.Id : (ElementId)null;
                result.Add(apartment);
            }

            // Dictionary enumeration order carries no meaning, so the list is re-sorted into
            // report order before returning.
            return Order(result);
        }

        /// <summary>
        /// Порядок квартир в сводке и в файле: номер квартиры (или ключ, если номера нет) в
        /// естественном порядке (1, 2, … 10 вместо 1, 10, … 2), затем ключ квартиры.
        /// </summary>
        public static List<ApartmentEntry> Order(IEnumerable<ApartmentEntry> apartments)
        {
            // Null input yields an empty list and null entries are dropped; the sort key is
            // Number, or Key when Number is blank, and equal sort keys are ordered by Key
            // ordinally so the output order is stable between runs.
            return (apartments ?? Enumerable.Empty<ApartmentEntry>())
                .Where(a => a != null)
                .OrderBy(a => string.IsNullOrWhiteSpace(a.Number) ? a.Key : a.Number, new NaturalOrder())
                .ThenBy(a => a.Key ?? string.Empty, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Читает необязательный параметр группировки: при пустом имени параметра или
        /// отсутствующем значении возвращает пустую строку.
        /// </summary>
        private static string ReadOptional(Room room, string parameter)
        {
            // Whether the parameter name is blank or the value is missing, the result is an empty
            // string, so Building and Section are never null.
            return string.IsNullOrWhiteSpace(parameter) ? string.Empty : ParamService.GetText(room, parameter) ?? string.Empty;
        }

        /// <summary>
        /// Считает площади помещения по строке матрицы: площадь за вычетом отделки, округлённую
        /// площадь и площадь с коэффициентом.
        /// </summary>
        public static RoomEntry Measure(Document doc, Room room, ApartmentsSettings settings, SourceSet source)
        {
            // The room name feeds both the matrix match and the entry, where CollectProblems,
            // AssignNameIndexes and Number use it later.
            var name = RoomGeometry.NameOf(room);
            // Строка матрицы подбирается по назначению помещения и по имени.
            var purpose = ParamService.GetText(room, settings.ParamName("purpose"));
            // The substring fallback flag from settings decides how loosely the name may match
            // when purpose and name give no direct hit.
            var row = MatchRoom(source, purpose, name, settings.MatrixSubstringFallback);

            // Unmatched rooms get factor 1, no finish and priority 1000, which puts them after
            // matrix rows with smaller priorities when Number orders rooms; Area of 100 square
            // feet gives RawArea 9.290304.
            var entry = new RoomEntry
            {
                Id = room.Id,
                Name = name,
                Number = room.Number ?? string.Empty,
                Purpose = purpose,
                LevelName = ApartmentScope.LevelName(doc, room),
                LevelElevation = ApartmentScope.LevelElevation(doc, room),
                Point = RoomGeometry.Point(room),
                // Помещение не из матрицы считается подсобным и отмечается как угаданное.
                Kind = row != null ? row.Kind : RoomKind.Service,
                Factor = row != null ? row.Factor : 1,
                FinishMm = row != null ? row.FinishMm : 0,
                Priority = row != null ? row.Priority : 1000,
                Guessed = row == null,
                RawArea = room.Area * 0.09290304 // кв. футы в кв. метры
            };

            // Only matched rows are validated; a guessed room has no row and so never carries a
            // MatrixError.
            if (row != null)
            {
                entry.MatrixError = MatrixRowError(row);
                // NoKind catches a Kind holding a value outside the enum, for example an integer
                // cast from a sheet cell; CollectProblems turns it into a problem.
                entry.NoKind = !Enum.IsDefined(typeof(RoomKind), row.Kind);
                // При ошибочной строке матрицы отделка не вычитается.
                if (entry.MatrixError != null)
                {
                    // Only the finish is reset, so AreaSqM measures the full area; the row's
                    // factor still applies below. Apartments with any problem are skipped by
                    // Apply, and WriteAreasOnly skips rooms with a MatrixError, so such figures
                    // are not written.
                    entry.FinishMm = 0;
                }
            }

            // Ручной коэффициент помещения переживает пересчёт.
            if (settings.KeepManualFactor && ParamService.IsYes(room, settings.ParamName("factorManual")))
            {
                // The matrix factor is replaced only when the setting is on, the room's flag
                // parameter says yes and the factor parameter reads as a number; otherwise the
                // matrix factor stays.
                double manual;
                if (ParamService.TryGetNumber(room, settings.ParamName("factor"), false, out manual))
                {
                    entry.Factor = manual;
                    entry.ManualFactor = true;
                }
            }

            bool approx;
            // The exact area is first cut to 5 decimals away from zero to drop floating noise from
            // the geometry, before the second rounding to the configured digits; approx reports
            // that AreaSqM could not measure exactly.
            entry.ExactArea = Math.Round(RoomGeometry.AreaSqM(room, entry.FinishMm, out approx), 5, MidpointRounding.AwayFromZero);
            entry.ApproxArea = approx;

            var digits = settings.RoundDigits;
            // For example, 12.345 with 2 digits becomes 12.35 when rounding away from zero and
            // 12.34 when rounding half down.
            entry.Area = Round(entry.ExactArea, digits, settings.RoundHalfDown);
            // The factor can apply to the rounded or the exact area, and the results can differ:
            // exact 3.44, 1 digit, factor 2 gives 3.4 × 2 = 6.8 on the rounded basis but 6.88 →
            // 6.9 on the exact one.
            var basis = settings.FactorOnRounded ? entry.Area : entry.ExactArea;
            entry.FactoredArea = Round(basis * entry.Factor, digits, settings.RoundHalfDown);
            return entry;
        }

        /// <summary>
        /// Проверяет строку матрицы: коэффициент от 0 до 10, толщина отделки от 0 до 200 миллиметров.
        /// Возвращает текст ошибки или <c>null</c>.
        /// </summary>
        public static string MatrixRowError(MatrixRow row)
        {
            // A missing row is not an error here; Measure treats it as a guessed room instead.
            if (row == null)
            {
                return null;
            }

            var name = string.IsNullOrWhiteSpace(row.Name) ? string.Empty : row.Name.Trim();

            // NaN and infinity fail explicitly because range comparisons alone would let NaN
            // through; both bounds are inclusive, so 0 and 10 pass and 10.5 fails.
            if (double.IsNaN(row.Factor) || double.IsInfinity(row.Factor) || row.Factor < 0 || row.Factor > 10)
            {
                return "строка матрицы «" + name + "»: коэффициент " + Num(row.Factor) + " вне диапазона от 0 до 10";
            }

            // The same inclusive check for finish: 0 and 200 mm pass, 200.5 fails.
            if (double.IsNaN(row.FinishMm) || double.IsInfinity(row.FinishMm) || row.FinishMm < 0 || row.FinishMm > 200)
            {
                return "строка матрицы «" + name + "»: толщина отделки " + Num(row.FinishMm) + " мм вне диапазона от 0 до 200";
            }

            return null;
        }

        private static string Num(double value)
        {
            // Up to four decimals with trailing zeros dropped, using the current culture's
            // separator, so 12.5 prints as 12,5 under a comma culture.
            return value.ToString("0.####", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Подбирает строку матрицы по имени помещения, без учёта назначения.
        /// </summary>
        /// <remarks>
        /// Сначала ищется точное совпадение имени без учёта регистра, затем строка, чьё имя
        /// содержится в имени помещения; из таких побеждает самое длинное имя.
        /// </remarks>
        public static MatrixRow MatchRoom(SourceSet source, string roomName)
        {
            // No source or a blank name means no row, which Measure treats as a guessed service
            // room.
            if (source == null || string.IsNullOrWhiteSpace(roomName))
            {
                return null;
            }

            var name = roomName.Trim();

            // The first exact hit in matrix order wins if the matrix holds duplicate names; both
            // sides are trimmed and compared with the current culture, ignoring case.
            var exact = source.Matrix.FirstOrDefault(m =>
                !string.IsNullOrWhiteSpace(m.Name) && string.Equals(m.Name.Trim(), name, StringComparison.CurrentCultureIgnoreCase));
            if (exact != null)
            {
                return exact;
            }

            // Имя строки матрицы внутри имени помещения: длиннейшее имя побеждает.
            var lower = name.ToLowerInvariant();

            // Room "Kitchen-living room" matches rows "Kitchen" and "Kitchen-living"; the longer
            // one wins. OrderByDescending is stable, so rows of equal length keep matrix order and
            // the first one wins.
            return source.Matrix
                .Where(m => !string.IsNullOrWhiteSpace(m.Name) && lower.IndexOf(m.Name.Trim().ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                .OrderByDescending(m => m.Name.Trim().Length)
                .FirstOrDefault();
        }

        /// <summary>
        /// Подбирает строку матрицы по назначению и имени помещения.
        /// </summary>
        /// <remarks>
        /// Подбор выполняет <see cref="MatrixMatch.Find(SourceSet,string,string,bool)"/>.
        /// </remarks>
        public static MatrixRow MatchRoom(SourceSet source, string purpose, string roomName, bool substringFallback)
        {
            // Measure calls this overload with the settings' substring fallback; the name-only
            // overload above does not look at purpose at all.
            return MatrixMatch.Find(source, purpose, roomName, substringFallback);
        }

        /// <summary>
        /// Округляет до заданного числа знаков. При <paramref name="halfDown"/> ровно половина
        /// шага округления уходит вниз (по модулю), иначе — от нуля. Расчёт идёт в decimal,
        /// чтобы не мешала погрешность double.
        /// </summary>
        public static double Round(double value, int digits, bool halfDown)
        {
            // NaN and infinity are returned unchanged, since neither decimal nor rounding can
            // represent them.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return value;
            }

            // Digits are clamped to 0..10, so a negative setting means whole numbers and large
            // values stay within the ranges both Math.Round overloads accept.
            if (digits < 0)
            {
                digits = 0;
            }

            if (digits > 10)
            {
                digits = 10;
            }

            decimal d;
            try
            {
                // The cast to decimal keeps about 15 significant digits, which removes binary
                // noise: 2.675 is stored as 2.67499999…, becomes 2.675 in decimal and rounds to
                // 2.68, where rounding the double directly would give 2.67. Values beyond decimal
                // range throw and fall to the catch.
                d = (decimal)value;
            }
            catch (OverflowException)
            {
                // Вне диапазона decimal считает обычный округлитель с той же точностью разрядов.
                return Math.Round(value, digits, MidpointRounding.AwayFromZero);
            }

            if (!halfDown)
            {
                // Ties go away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
                return (double)Math.Round(d, digits, MidpointRounding.AwayFromZero);
            }

            // Половина шага отсекается вниз, всё, что больше, округляется вверх.
            decimal powDigits = 1m;
            // powDigits is 10 to the power of digits, for example 100 for 2 digits, built in
            // decimal so it stays exact.
            for (int i = 0; i < digits; i++)
            {
                powDigits *= 10m;
            }

            // Working on the absolute value makes negative numbers round the same way as positive
            // ones; the sign is put back at the end.
            decimal scaled = Math.Abs(d) * powDigits;
            decimal floor = decimal.Floor(scaled);
            // Only a fraction strictly above one half rounds up: 2.345 at 2 digits scales to
            // 234.5, stays 234 and gives 2.34, while 2.3451 scales to 234.51 and gives 2.35;
            // -2.345 gives -2.34.
            if ((scaled - floor) > 0.5m)
            {
                floor += decimal.One;
            }

            decimal result = floor / powDigits;
            return (double)(d < 0m ? -result : result);
        }

        /// <summary>
        /// Считает проблемы, суммы квартиры, нумерацию помещений, индексы имён и тип квартиры,
        /// без записи. Возвращает помещение-носитель метки квартиры.
        /// </summary>
        public static RoomEntry Summarize(ApartmentEntry apartment, ApartmentsSettings settings, IList<TypeRule> rules, AreaPickKind typeArea)
        {
            // Nothing is computed without both inputs, and the caller gets no label room.
            if (apartment == null || settings == null)
            {
                return null;
            }

            // The order matters: MatchType reads LivingRooms and the area sums that ComputeSums
            // fills, so typing must come after the sums; problems are gathered first from the
            // measured room flags.
            CollectProblems(apartment);
            ComputeSums(apartment, settings);
            Number(apartment, settings);
            AssignNameIndexes(apartment.Rooms, settings.IndexByAreaDescending);
            apartment.TypeName = MatchType(apartment, rules, typeArea);

            // The label room is chosen by area among the room kind set in settings; Build stores
            // its Id as MarkRoom.
            return PickLabelRoom(apartment.Rooms, settings.LabelRoomKind);
        }

        /// <summary>
        /// Перечисляет проблемы помещений квартиры в порядке помещений: помещение не найдено в
        /// матрице, ошибка строки матрицы или не задан тип помещения. Повторы не добавляются.
        /// </summary>
        public static void CollectProblems(ApartmentEntry apartment)
        {
            // A null apartment is ignored so callers can pass entries unchecked.
            if (apartment == null)
            {
                return;
            }

            // Clearing first lets the same apartment be summarized again without its problems
            // piling up.
            apartment.Problems.Clear();
            foreach (var room in apartment.Rooms)
            {
                string problem = null;
                // Each room yields at most one problem, in this precedence: not in the matrix,
                // then a faulty matrix row, then an undefined kind.
                if (room.Guessed)
                {
                    problem = "помещение " + RoomLabel(room) + " нет в матрице";
                }
                else if (!string.IsNullOrEmpty(room.MatrixError))
                {
                    problem = room.MatrixError;
                }
                else if (room.NoKind)
                {
                    problem = "у помещения " + RoomLabel(room) + " не задан тип помещения";
                }

                // Rooms sharing one faulty matrix row produce the same text, which is listed only
                // once.
                if (problem != null && !apartment.Problems.Contains(problem))
                {
                    apartment.Problems.Add(problem);
                }
            }
        }

        /// <summary>
        /// Подпись помещения в проблеме: «Кухня-гостиная», если помещение названо, иначе
        /// «без имени, номер 312», а у помещения без номера просто «без имени».
        /// </summary>
        private static string RoomLabel(RoomEntry room)
        {
            // Name, then number, then a bare placeholder: a room with a blank name and number 312
            // is shown by its number.
            var name = (room.Name ?? string.Empty).Trim();
            if (name.Length > 0)
            {
                return "«" + name + "»";
            }

            var number = (room.Number ?? string.Empty).Trim();
            return number.Length > 0 ? "без имени, номер " + number : "без имени";
        }

        /// <summary>
        /// Заполняет суммы квартиры в целом, список её этажей по отметке и суммы по каждому этажу.
        /// </summary>
        public static void ComputeSums(ApartmentEntry apartment, ApartmentsSettings settings)
        {
            // With no apartment or settings the figures are left as they were.
            if (apartment == null || settings == null)
            {
                return;
            }

            // The whole-apartment sums come from one Sum over all rooms, rounded once at the end.
            var whole = Sum(apartment.Rooms, settings);
            apartment.Living = whole.Living;
            apartment.Inner = whole.Inner;
            apartment.Total = whole.Total;
            apartment.TotalNoFactor = whole.TotalNoFactor;
            apartment.Unheated = whole.Unheated;
            apartment.UnheatedNoFactor = whole.UnheatedNoFactor;
            apartment.LivingRooms = whole.LivingRooms;

            // Rooms with blank level names are left out; sorting by elevation before Distinct
            // keeps each name at its first, lowest occurrence, so Levels runs from the lowest
            // level up.
            apartment.Levels.Clear();
            foreach (var level in apartment.Rooms
                .Where(r => !string.IsNullOrWhiteSpace(r.LevelName))
                .OrderBy(r => r.LevelElevation).Select(r => r.LevelName).Distinct())
            {
                apartment.Levels.Add(level);
            }

            // Per-level sums group by level name, with all blank names collapsed into one
            // empty-named group, and groups ordered by the lowest elevation among their rooms.
            apartment.PerLevel.Clear();
            var byLevel = apartment.Rooms
                .GroupBy(r => r.LevelName ?? string.Empty)
                .OrderBy(g => g.Min(r => r.LevelElevation))
                .ToList();
            // With one level the whole-apartment sums are copied rather than summed again, so the
            // level and whole figures match exactly; with no rooms the copy gets an empty name and
            // elevation 0.
            if (byLevel.Count <= 1)
            {
                var only = byLevel.Count == 1 ? byLevel[0] : null;
                apartment.PerLevel.Add(whole.Copy(only != null ? only.Key : string.Empty, only != null ? only.Min(r => r.LevelElevation) : 0));
            }
            else
            {
                // Each level is rounded on its own, so level sums need not add up to the whole:
                // two levels of 10.005 m² living at 2 digits give 10.01 each, 20.02 together,
                // while the whole is 20.01.
                foreach (var group in byLevel)
                {
                    var bucket = Sum(group.ToList(), settings);
                    bucket.Level = group.Key;
                    bucket.Elevation = group.Min(r => r.LevelElevation);
                    apartment.PerLevel.Add(bucket);
                }
            }
        }

        private static LevelSums Sum(IList<RoomEntry> rooms, ApartmentsSettings settings)
        {
            // Accumulators stay unrounded until the end, so each sum is rounded only once.
            double living = 0, inner = 0, total = 0, totalNoFactor = 0, unheated = 0, unheatedNoFactor = 0;
            int livingRooms = 0;
            // Площадь без коэффициента складывается из округлённых площадей всех помещений.
            double sourceTotalNoFactor = 0;
            foreach (var r in rooms)
            {
                // TotalNoFactor takes every room's rounded area whatever its kind, including kinds
                // the switch below ignores.
                sourceTotalNoFactor += r.Area;
                // Kinds other than these three add nothing here; outside rooms were already
                // removed in Build.
                switch (r.Kind)
                {
                    case RoomKind.Living:
                        // A living room counts toward both living and inner area, each with its
                        // own choice of rounded or factored area.
                        living += Pick(r, settings.LivingPick);
                        inner += Pick(r, settings.InnerPick);
                        // Антресоли не считаются отдельными жилыми комнатами.
                        if (!r.Mezzanine)
                        {
                            livingRooms++;
                        }

                        break;
                    case RoomKind.Service:
                        // Service rooms count only toward inner area.
                        inner += Pick(r, settings.InnerPick);
                        break;
                    case RoomKind.Unheated:
                        // Unheated area is always factored and its no-factor twin always rounded,
                        // whatever the pick settings say; only the total uses the configured pick.
                        unheated += r.FactoredArea;
                        unheatedNoFactor += r.Area;
                        total += Pick(r, settings.TotalPick);
                        break;
                }
            }

            int digits = settings.RoundDigits;
            bool half = settings.RoundHalfDown;

            // Total is inner plus the unheated part. For example, living 20, service 10 and an
            // unheated 5 m² room with factor 0.3, with the inner pick on the rounded area and the
            // total pick on the factored one, give Inner 30, Total 31.5, TotalNoFactor 35,
            // Unheated 1.5 and UnheatedNoFactor 5.
            return new LevelSums
            {
                Living = Round(living, digits, half),
                Inner = Round(inner, digits, half),
                Total = Round(inner + total, digits, half),
                TotalNoFactor = Round(sourceTotalNoFactor, digits, half),
                Unheated = Round(unheated, digits, half),
                UnheatedNoFactor = Round(unheatedNoFactor, digits, half),
                LivingRooms = livingRooms
            };
        }

        private static double Pick(RoomEntry room, AreaPick pick)
        {
            // Any pick other than Factored falls back to the rounded area.
            return pick == AreaPick.Factored ? room.FactoredArea : room.Area;
        }

        /// <summary>
        /// Суммы квартиры, приходящиеся на этаж. Если этаж у квартиры один, возвращаются его суммы
        /// при любом имени этажа; <c>null</c>, если сумм нет или этаж не найден.
        /// </summary>
        public static LevelSums LevelSumsOf(ApartmentEntry apartment, string level)
        {
            // No sums means nothing to hand out; Apply then falls back to the whole-apartment
            // sums.
            if (apartment == null || apartment.PerLevel.Count == 0)
            {
                return null;
            }

            // A single entry is returned whatever level is asked for; for a single-level apartment
            // it is the copy of the whole sums made in ComputeSums.
            if (apartment.PerLevel.Count == 1)
            {
                return apartment.PerLevel[0];
            }

            var key = level ?? string.Empty;
            // Level names match ordinally, case included; a null level looks for the empty-named
            // group and an unknown one gives null.
            return apartment.PerLevel.FirstOrDefault(s => string.Equals(s.Level, key, StringComparison.Ordinal));
        }

        /// <summary>
        /// Нумерует помещения с одинаковым именем по площади: по убыванию или по возрастанию.
        /// </summary>
        public static void AssignNameIndexes(IList<RoomEntry> rooms, bool descending)
        {
            // A null list is left alone.
            if (rooms == null)
            {
                return;
            }

            // Names are trimmed and compared ignoring case, so "Bedroom" and "bedroom " share one
            // sequence; descending areas 16, 14, 12 get indexes 1, 2, 3.
            foreach (var group in rooms.GroupBy(r => (r.Name ?? string.Empty).Trim(), StringComparer.CurrentCultureIgnoreCase))
            {
                // The cast gives both branches one type; the sorts are stable, so rooms of equal
                // area keep their list order.
                var ordered = descending
                    ? group.OrderByDescending(r => r.Area) as System.Collections.Generic.IEnumerable<RoomEntry>
                    : group.OrderBy(r => r.Area);

                int i = 1;
                foreach (var r in ordered)
                {
                    r.NameIndex = i++;
                }
            }
        }

        /// <summary>
        /// Помещение для метки квартиры: самое большое среди помещений предпочитаемого вида,
        /// а если таких нет — среди всех помещений квартиры.
        /// </summary>
        public static RoomEntry PickLabelRoom(IList<RoomEntry> rooms, LabelKind kind)
        {
            // With no rooms there is no label room, and Build then leaves MarkRoom null.
            if (rooms == null || rooms.Count == 0)
            {
                return null;
            }

            IList<RoomEntry> pool = rooms;
            // NonLiving maps to service rooms, Living to living rooms, and any other value besides
            // Any to unheated rooms.
            if (kind != LabelKind.Any)
            {
                RoomKind wanted;
                switch (kind)
                {
                    case LabelKind.NonLiving:
                        wanted = RoomKind.Service;
                        break;
                    case LabelKind.Living:
                        wanted = RoomKind.Living;
                        break;
                    default:
                        wanted = RoomKind.Unheated;
                        break;
                }

                var matched = rooms.Where(r => r.Kind == wanted).ToList();
                // If the apartment has no room of the wanted kind, the search falls back to all
                // rooms rather than giving no label.
                if (matched.Count > 0)
                {
                    pool = matched;
                }
            }

            RoomEntry best = null;
            foreach (var r in pool)
            {
                // The strict comparison keeps the first of several rooms with the same largest
                // area.
                if (best == null || r.Area > best.Area)
                {
                    best = r;
                }
            }

            return best;
        }

        /// <summary>
        /// Номера помещений в квартире: по приоритету, затем по имени, затем по убыванию площади;
        /// по каждому этажу отдельно или сквозной нумерацией по квартире.
        /// </summary>
        private static void Number(ApartmentEntry apartment, ApartmentsSettings settings)
        {
            // Per-level numbering groups by level name in ascending elevation; otherwise all rooms
            // go into one group, and First() there needs at least one room, which Build ensures.
            var groups = settings.RoomNumberPerLevel
                ? apartment.Rooms.GroupBy(r => r.LevelName ?? string.Empty).OrderBy(g => g.Min(r => r.LevelElevation)).ToList()
                : new List<System.Linq.IGrouping<string, RoomEntry>> { apartment.Rooms.GroupBy(_ => string.Empty).First() };

            foreach (var group in groups)
            {
                // Numbering restarts at 1 for each group, so with per-level numbering every level
                // starts again from 1.
                int index = 1;
                // Hall with priority 1 and two bedrooms with priority 2, of 16 and 12 m², get 1, 2
                // and 3 in that order; equal priorities sort by name in the current culture, then
                // larger area first.
                foreach (var r in group.OrderBy(x => x.Priority).ThenBy(x => x.Name, StringComparer.CurrentCulture).ThenByDescending(x => x.Area))
                {
                    r.IndexNumber = Format(index, settings.RoomNumberFormat);
                    index++;
                }
            }
        }

        /// <summary>
        /// Zero1 pads to two digits (7 → "07") and Zero2 to three ("007"); wider numbers are not
        /// cut, so 123 stays "123". Invariant culture keeps digits plain.
        /// </summary>
        private static string Format(int value, NumberFormat format)
        {
            switch (format)
            {
                case NumberFormat.Zero1:
                    return value.ToString("00", CultureInfo.InvariantCulture);
                case NumberFormat.Zero2:
                    return value.ToString("000", CultureInfo.InvariantCulture);
                default:
                    return value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Разбирает строки листа типов квартир один раз за расчёт. Ошибку разбора условий
        /// запоминает, чтобы сообщить о ней; такая строка тип не присваивает.
        /// </summary>
        public static List<TypeRule> ParseTypes(SourceSet source)
        {
            // Without a source or a type sheet there are no rules, and MatchType assigns no type.
            var result = new List<TypeRule>();
            if (source == null || source.Types == null)
            {
                return result;
            }

            foreach (var row in source.Types)
            {
                // Rows without a name are skipped entirely: they give neither a rule nor an error.
                if (row == null || string.IsNullOrWhiteSpace(row.Name))
                {
                    continue;
                }

                List<RoomCondition> contains, notContains;
                string containsError, notContainsError;
                // Both conditions are parsed even when the first fails; any null output is
                // replaced below by an empty list, so a rule's lists are never null.
                bool containsOk = RoomConditions.TryParse(row.Contains, out contains, out containsError);
                bool notOk = RoomConditions.TryParse(row.NotContains, out notContains, out notContainsError);

                var rule = new TypeRule
                {
                    Row = row,
                    Contains = contains ?? new List<RoomCondition>(),
                    NotContains = notContains ?? new List<RoomCondition>()
                };

                // Only one error is kept per rule, and a Contains error takes precedence over a
                // NotContains one.
                if (!containsOk)
                {
                    rule.Error = "«содержит помещения»: " + (containsError ?? "условие не разобрано");
                }
                else if (!notOk)
                {
                    rule.Error = "«не содержит помещения»: " + (notContainsError ?? "условие не разобрано");
                }

                // Rules with errors stay in the list so TypeErrors can report them; MatchType
                // skips them by their Error.
                result.Add(rule);
            }

            return result;
        }

        /// <summary>Сообщения о неразобранных условиях типов квартир.</summary>
        public static List<string> TypeErrors(SourceSet source)
        {
            // Parses the sheet afresh and reports only rows with errors, each saying that the type
            // is not assigned.
            return ParseTypes(source)
                .Where(r => !string.IsNullOrEmpty(r.Error))
                .Select(r => "Тип квартиры «" + r.Row.Name.Trim() + "», " + r.Error + ". Этот тип не присваивается.")
                .ToList();
        }

        /// <summary>
        /// Тип квартиры по порядку строк листа типов: побеждает последняя подошедшая строка.
        /// </summary>
        public static string MatchType(ApartmentEntry apartment, SourceSet source)
        {
            // An empty sheet gives no type without parsing anything.
            if (source == null || source.Types.Count == 0)
            {
                return string.Empty;
            }

            // Parses the sheet for a single apartment; Build avoids this by parsing once and
            // calling the overload below.
            return MatchType(apartment, ParseTypes(source), source.TypeArea);
        }

        /// <summary>Перегрузка с уже разобранными строками и выбранной площадью.</summary>
        public static string MatchType(ApartmentEntry apartment, IList<TypeRule> rules, AreaPickKind typeArea)
        {
            // No rules means no type, returned as an empty string rather than null.
            if (apartment == null || rules == null || rules.Count == 0)
            {
                return string.Empty;
            }

            // Квартире без отапливаемых помещений тип не присваивается.
            if (!HasHeatedRooms(apartment))
            {
                return string.Empty;
            }

            // The area for the limit checks is picked once per apartment from the sums ComputeSums
            // filled.
            double area = TypeArea(apartment, typeArea);

            // Строки проверяются сверху вниз: последняя подошедшая строка побеждает.
            // Строки с ошибкой разбора пропускаются.
            string type = string.Empty;
            foreach (var rule in rules)
            {
                if (rule == null || rule.Row == null || !string.IsNullOrEmpty(rule.Error))
                {
                    continue;
                }

                var row = rule.Row;
                // A negative LivingRooms on the row means any count; otherwise the count must
                // match exactly.
                if (row.LivingRooms >= 0 && apartment.LivingRooms != row.LivingRooms)
                {
                    continue;
                }

                // A zero or negative limit means no bound; both bounds are inclusive, so an area
                // equal to MinArea or MaxArea passes.
                if (row.MinArea > 0 && area < row.MinArea)
                {
                    continue;
                }

                if (row.MaxArea > 0 && area > row.MaxArea)
                {
                    continue;
                }

                // Every Contains condition must hold and no NotContains condition may.
                if (!RoomConditions.ContainsAll(apartment.Rooms, rule.Contains)
                    || !RoomConditions.NoneOf(apartment.Rooms, rule.NotContains))
                {
                    continue;
                }

                // A null Mezzanine sets no condition; true needs at least one mezzanine room,
                // false needs none.
                if (row.Mezzanine.HasValue && apartment.Rooms.Any(r => r.Mezzanine) != row.Mezzanine.Value)
                {
                    continue;
                }

                // Later matches overwrite earlier ones: with "1-room" and then "1-room large"
                // (MinArea 40), a one-room apartment of 45 m² gets the second name and one of 35
                // m² the first.
                type = row.Name;
            }

            return type;
        }

        /// <summary>Площадь квартиры, по которой проверяются пределы типа квартиры.</summary>
        public static double TypeArea(ApartmentEntry apartment, AreaPickKind kind)
        {
            // The Total case and any value not listed fall to the default and use the total area.
            switch (kind)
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
        /// Отапливаемое помещение: жилое или подсобное.
        /// </summary>
        public static bool IsHeated(RoomKind kind)
        {
            // Unheated and any other kind count as not heated here.
            return kind == RoomKind.Living || kind == RoomKind.Service;
        }

        /// <summary>
        /// Есть ли в квартире хотя бы одно отапливаемое помещение.
        /// </summary>
        public static bool HasHeatedRooms(ApartmentEntry apartment)
        {
            // A null apartment has no heated rooms; MatchType and TypeNote both rely on this
            // check.
            return apartment != null && apartment.Rooms.Any(r => IsHeated(r.Kind));
        }

        /// <summary>
        /// Подсказка о квартире без отапливаемых помещений, которой тип не присваивается.
        /// <c>null</c>, если помещений нет совсем или отапливаемые помещения в квартире есть.
        /// </summary>
        public static string TypeNote(ApartmentEntry apartment)
        {
            // No note for a missing or empty apartment, or for one that has heated rooms and so
            // can be typed.
            if (apartment == null || apartment.Rooms.Count == 0 || HasHeatedRooms(apartment))
            {
                return null;
            }

            // Names are listed once each, ignoring case, in order of first appearance, with
            // unnamed rooms shown by a placeholder.
            var names = apartment.Rooms
                .Select(r => (r.Name ?? string.Empty).Trim())
                .Select(n => n.Length > 0 ? "«" + n + "»" : "без имени")
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // At most three names are shown; five distinct names give three plus a count of 2
            // more.
            var preview = string.Join(", ", names.Take(3));
            if (names.Count > 3)
            {
                preview += " и ещё " + (names.Count - 3);
            }

            return "тип не присвоен: в квартире нет отапливаемых помещений, только " + preview;
        }

        /// <summary>
        /// Записывает подсчитанное в параметры помещений квартир.
        /// </summary>
        public static OperationResult Write(Document doc, IList<ApartmentEntry> apartments, ApartmentsSettings settings)
        {
            // The short form writes apartments only, with no typical-floor copy.
            return Write(doc, apartments, settings, null, null);
        }

        /// <summary>
        /// Записывает квартиры и типовые этажи в одной транзакции.
        /// </summary>
        /// <remarks>
        /// Если Revit откатывает транзакцию, частичной записи не остаётся, а результат отмечается
        /// как откат.
        /// </remarks>
        public static OperationResult Write(Document doc, IList<ApartmentEntry> apartments, ApartmentsSettings settings, SourceSet source, IList<Room> typicalTargets)
        {
            // A fresh result with zero counts is returned when there is nothing to do.
            var result = new OperationResult();
            if (doc == null || settings == null)
            {
                return result;
            }

            // Typical floors are copied only when both a source and target rooms are given.
            bool hasApartments = apartments != null && apartments.Count > 0;
            bool hasTyped = source != null && typicalTargets != null && typicalTargets.Count > 0;

            // With nothing to write, no transaction is opened at all.
            if (!hasApartments && !hasTyped)
            {
                return result;
            }

            // Apartment writes and the typical-floor copy share one transaction, so a rollback
            // undoes both together.
            using (var tx = ApiContext.Begin(doc, TransactionName))
            {
                if (hasApartments)
                {
                    Apply(doc, apartments, settings, result);
                }

                if (hasTyped)
                {
                    // The typical copy adds to the same result, so its counts and failures sit
                    // next to those from Apply.
                    result.TypicalRooms += TypicalFloorService.CopyFromTypical(doc, typicalTargets, settings, source, result);
                }

                string rollback;
                // On a failed commit the collected counts are dropped and replaced by a result
                // holding only the rollback message, since nothing was written.
                if (!ApiContext.Commit(tx, out rollback))
                {
                    return new OperationResult { RolledBack = true, Failures = { ApiContext.RolledBack("Revit отменил запись, модель не изменена.", rollback) } };
                }
            }

            return result;
        }

        /// <summary>
        /// Записывает подсчитанное в параметры помещения. Вызывается внутри транзакции.
        /// </summary>
        public static void Apply(Document doc, IList<ApartmentEntry> apartments, ApartmentsSettings settings, OperationResult result)
        {
            // The result is required because all counts and failures go into it; this check comes
            // before any other.
            if (result == null)
            {
                throw new System.ArgumentNullException(nameof(result));
            }

            if (doc == null || apartments == null || apartments.Count == 0 || settings == null)
            {
                return;
            }

            // All parameter names are resolved once for the whole batch rather than per room.
            var roomKindParam = settings.ParamName("roomKind");
            var finishParam = settings.ParamName("finish");
            var factorParam = settings.ParamName("factor");
            var roundedParam = settings.ParamName("areaRounded");
            var factoredParam = settings.ParamName("areaFactored");
            var livingParam = settings.ParamName("areaLiving");
            var innerParam = settings.ParamName("areaInner");
            var totalParam = settings.ParamName("areaTotal");
            var totalNoFactorParam = settings.ParamName("areaTotalNoFactor");
            var unheatedParam = settings.ParamName("areaUnheated");
            var unheatedNoFactorParam = settings.ParamName("areaUnheatedNoFactor");
            var indexParam = settings.ParamName("roomIndex");
            var markParam = settings.ParamName("mark");
            var typeParam = settings.ParamName("apartmentType");
            var livingRoomsParam = settings.ParamName("livingRooms");
            var levelCountParam = settings.ParamName("levelCount");
            // With system numbering the number goes into Room.Number, so no number parameter name
            // is resolved.
            var roomNumberParam = settings.UseSystemNumber ? null : settings.ParamName("roomNumber");

            // Суммы этажа пишутся в отдельные параметры, если они заведены в модели.
            var levelParams = new[]
            {
                new LevelParam(settings.ParamName("levelAreaLiving"), true, s => s.Living),
                new LevelParam(settings.ParamName("levelAreaInner"), true, s => s.Inner),
                new LevelParam(settings.ParamName("levelAreaTotal"), true, s => s.Total),
                new LevelParam(settings.ParamName("levelAreaTotalNoFactor"), true, s => s.TotalNoFactor),
                new LevelParam(settings.ParamName("levelAreaUnheated"), true, s => s.Unheated),
                new LevelParam(settings.ParamName("levelAreaUnheatedNoFactor"), true, s => s.UnheatedNoFactor),
                new LevelParam(settings.ParamName("levelLivingRooms"), false, s => s.LivingRooms)
            };

            foreach (var apartment in apartments)
            {
                if (apartment == null)
                {
                    continue;
                }

                // Locked apartments are counted as skipped unless settings allow calculating them;
                // apartments with any problem are counted as not calculated. Neither kind is added
                // to the Apartments count.
                if (apartment.Locked && !settings.CalcLocked)
                {
                    result.Skipped++;
                    continue;
                }

                if (apartment.Problems.Count > 0)
                {
                    result.NotCalculated++;
                    continue;
                }

                // Суммы квартиры целиком, если сумм этажа помещения не нашлось.
                var whole = new LevelSums
                {
                    Living = apartment.Living,
                    Inner = apartment.Inner,
                    Total = apartment.Total,
                    TotalNoFactor = apartment.TotalNoFactor,
                    Unheated = apartment.Unheated,
                    UnheatedNoFactor = apartment.UnheatedNoFactor,
                    LivingRooms = apartment.LivingRooms
                };

                foreach (var info in apartment.Rooms)
                {
                    // Rooms that no longer resolve to a Room in the document are passed over
                    // without a failure entry.
                    var room = doc.GetElement(info.Id) as Room;
                    if (room == null)
                    {
                        continue;
                    }

                    // Approximate areas and manual factors are counted per room whether or not any
                    // value below changes.
                    if (info.ApproxArea)
                    {
                        result.ApproxAreaRooms++;
                    }

                    if (info.ManualFactor)
                    {
                        result.ManualFactorRooms++;
                    }

                    // The compound OR is used instead of short-circuiting so every setter runs;
                    // the room counts as changed if any setter reports a change.
                    bool room_changed = false;
                    room_changed |= ParamService.Set(room, roomKindParam, RoomKinds.Title(info.Kind), result);
                    room_changed |= ParamService.SetNumber(room, finishParam, info.FinishMm, false, result);
                    room_changed |= ParamService.SetNumber(room, factorParam, info.Factor, false, result);
                    room_changed |= ParamService.SetNumber(room, roundedParam, info.Area, true, result);
                    room_changed |= ParamService.SetNumber(room, factoredParam, info.FactoredArea, true, result);
                    room_changed |= ParamService.SetNumber(room, livingParam, apartment.Living, true, result);
                    room_changed |= ParamService.SetNumber(room, innerParam, apartment.Inner, true, result);
                    room_changed |= ParamService.SetNumber(room, totalParam, apartment.Total, true, result);
                    room_changed |= ParamService.SetNumber(room, totalNoFactorParam, apartment.TotalNoFactor, true, result);
                    room_changed |= ParamService.SetNumber(room, unheatedParam, apartment.Unheated, true, result);
                    // Этот параметр есть не во всех моделях: пишется, только если он заведён.
                    room_changed |= SetIfPresent(room, unheatedNoFactorParam, apartment.UnheatedNoFactor, true, result);
                    room_changed |= ParamService.SetNumber(room, livingRoomsParam, apartment.LivingRooms, false, result);
                    room_changed |= ParamService.SetNumber(room, levelCountParam, apartment.LevelCount, false, result);

                    // Суммы этажа помещения, а при их отсутствии — суммы квартиры целиком.
                    var bucket = LevelSumsOf(apartment, info.LevelName) ?? whole;
                    foreach (var slot in levelParams)
                    {
                        room_changed |= SetIfPresent(room, slot.Name, slot.Value(bucket), slot.IsArea, result);
                    }

                    // The type is written unless typing is off; with KeepTypes only rooms whose
                    // type parameter is blank receive it. Without KeepTypes an empty type name
                    // also overwrites an existing one.
                    if (!settings.SkipTyping
                        && (!settings.KeepTypes || string.IsNullOrWhiteSpace(ParamService.GetText(room, typeParam))))
                    {
                        room_changed |= ParamService.Set(room, typeParam, apartment.TypeName, result);
                    }

                    // Exactly the label room gets "1" and every other room "0", so a label that
                    // moves to another room clears the old mark.
                    room_changed |= ParamService.Set(room, markParam, apartment.MarkRoom != null && room.Id == apartment.MarkRoom ? "1" : "0", result);

                    // The full number is prefix, index and suffix; a literal prefix "K-" with
                    // index "03" gives "K-03", while a Parameter source reads the room parameter
                    // named by the prefix setting.
                    var number = Affix(room, settings.RoomPrefixSource, settings.RoomPrefix) + (info.IndexNumber ?? string.Empty)
                               + Affix(room, settings.RoomSuffixSource, settings.RoomSuffix);
                    if (settings.UseSystemNumber)
                    {
                        try
                        {
                            // Number is assigned only when it differs, so an unchanged room is not
                            // counted as changed.
                            if (!string.Equals(room.Number, number, StringComparison.Ordinal))
                            {
                                room.Number = number;
                                room_changed = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception on one room is caught so the rest of the batch
                            // continues; failures are listed up to 20 entries.
                            if (result.Failures.Count < 20)
                            {
                                result.Failures.Add(RevitErrors.Line("Номер помещения «" + info.Name + "»", ex));
                            }
                        }
                    }
                    else
                    {
                        // Without system numbering the composed number goes into the number
                        // parameter instead.
                        room_changed |= ParamService.Set(room, roomNumberParam, number, result);
                    }

                    // The name index is written as a plain number, not as an area.
                    room_changed |= ParamService.SetNumber(room, indexParam, info.NameIndex, false, result);

                    if (room_changed)
                    {
                        // Rooms counts only rooms where some value changed, while Apartments
                        // counts every processed apartment even if none of its rooms changed.
                        result.Rooms++;
                    }
                }

                result.Apartments++;
            }
        }

        /// <summary>Пишет числовой параметр, только если он есть у помещения.</summary>
        private static bool SetIfPresent(Element room, string name, double value, bool isArea, OperationResult result)
        {
            // Returns false without calling SetNumber when the name is blank or the room has no
            // such parameter, so optional parameters can be missing from a model.
            if (room == null || string.IsNullOrWhiteSpace(name) || room.LookupParameter(name) == null)
            {
                return false;
            }

            return ParamService.SetNumber(room, name, value, isArea, result);
        }

        private static string Affix(Room room, AffixSource source, string value)
        {
            // A blank setting gives no affix, even when the source is a parameter.
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // With a Parameter source the setting holds a parameter name and the room's value is
            // used, empty if the room has none; otherwise the setting is the literal text.
            return source == AffixSource.Parameter ? ParamService.GetText(room, value) ?? string.Empty : value;
        }

        /// <summary>
        /// Записывает площади и тип помещения во все выбранные помещения вне зависимости от квартир.
        /// </summary>
        public static OperationResult WriteAreasOnly(Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet source, bool skipApartments)
        {
            // The short form does not collect measured entries.
            return WriteAreasOnly(doc, rooms, settings, source, skipApartments, null);
        }

        /// <summary>
        /// Вычисляет и записывает площади и тип помещения во все выбранные помещения вне
        /// зависимости от квартир. Подсчитанные помещения добавляются в <paramref name="measured"/>,
        /// если он задан.
        /// </summary>
        public static OperationResult WriteAreasOnly(Document doc, IList<Room> rooms, ApartmentsSettings settings, SourceSet source, bool skipApartments, List<RoomEntry> measured)
        {
            // Null doc, null or empty rooms or null settings return a result with zero counts and
            // open no transaction.
            var result = new OperationResult();
            if (doc == null || rooms == null || rooms.Count == 0 || settings == null)
            {
                return result;
            }

            var roundedParam = settings.ParamName("areaRounded");
            var factoredParam = settings.ParamName("areaFactored");
            var roomKind = settings.ParamName("roomKind");
            // Entries are gathered even for rooms that were not written, so the caller can still
            // show their figures.
            var computed = new List<RoomEntry>();

            // A separate transaction name keeps this area-only write apart from the full apartment
            // write in the undo history.
            using (var tx = ApiContext.Begin(doc, AreasTransactionName))
            {
                foreach (var room in rooms)
                {
                    // With skipApartments, rooms that ApartmentScope counts as apartment rooms are
                    // left out and counted as skipped.
                    if (skipApartments && ApartmentScope.IsApartment(room, settings))
                    {
                        result.Skipped++;
                        continue;
                    }

                    var entry = Measure(doc, room, settings, source);
                    computed.Add(entry);
                    // A room with a faulty matrix row gets nothing written; its message joins the
                    // failures, listed up to 20, but its entry stays in computed.
                    if (!string.IsNullOrEmpty(entry.MatrixError))
                    {
                        if (result.Failures.Count < 20)
                        {
                            result.Failures.Add("Помещение " + RoomLabel(entry) + ": " + entry.MatrixError + ". Площадь не записана.");
                        }

                        continue;
                    }

                    if (entry.ApproxArea)
                    {
                        result.ApproxAreaRooms++;
                    }

                    if (entry.ManualFactor)
                    {
                        result.ManualFactorRooms++;
                    }

                    // Only the rounded area, the factored area and the kind title are written;
                    // apartment sums and numbering are not touched here.
                    bool room_changed = ParamService.SetNumber(room, roundedParam, entry.Area, true, result);
                    room_changed |= ParamService.SetNumber(room, factoredParam, entry.FactoredArea, true, result);
                    room_changed |= ParamService.Set(room, roomKind, RoomKinds.Title(entry.Kind), result);
                    if (room_changed)
                    {
                        result.Rooms++;
                    }
                }

                string rollback;
                // On rollback the measured entries are still handed to the caller along with the
                // rollback message, though the model keeps its old values.
                if (!ApiContext.Commit(tx, out rollback))
                {
                    var rolled = new OperationResult { RolledBack = true };
                    rolled.Failures.Add(ApiContext.RolledBack("Revit отменил запись, модель не изменена.", rollback));
                    if (measured != null)
                    {
                        measured.AddRange(computed);
                    }

                    return rolled;
                }
            }

            // After a successful commit the caller receives every measured entry, including rooms
            // skipped for matrix errors.
            if (measured != null)
            {
                measured.AddRange(computed);
            }

            return result;
        }

        /// <summary>Правило типа квартиры с разобранными условиями.</summary>
        public sealed class TypeRule
        {
            /// <summary>
            /// The sheet row behind the rule; MatchType reads its limits, mezzanine condition and
            /// name from it.
            /// </summary>
            public ApartmentTypeRow Row { get; set; }

            /// <summary>
            /// Conditions the apartment's rooms must all satisfy; ParseTypes replaces a null parse
            /// result with an empty list, and an empty list sets no requirement.
            /// </summary>
            public List<RoomCondition> Contains { get; set; } = new List<RoomCondition>();

            /// <summary>
            /// Conditions none of the rooms may satisfy.
            /// </summary>
            public List<RoomCondition> NotContains { get; set; } = new List<RoomCondition>();

            /// <summary>
            /// Почему строку нельзя применять: текст условия не распознался.
            /// </summary>
            public string Error { get; set; }
        }

        /// <summary>Параметр суммы этажа: имя параметра, признак площади и величина из сумм этажа.</summary>
        private sealed class LevelParam
        {
            /// <summary>
            /// Apply builds one instance per level-sum parameter and writes each through
            /// SetIfPresent.
            /// </summary>
            public LevelParam(string name, bool isArea, Func<LevelSums, double> value)
            {
                Name = name;
                IsArea = isArea;
                Value = value;
            }

            /// <summary>
            /// The name can be blank when settings define no such parameter; SetIfPresent then
            /// writes nothing.
            /// </summary>
            public string Name { get; }

            public bool IsArea { get; }

            /// <summary>
            /// Picks the figure to write from a LevelSums, either the room's own level or the
            /// whole-apartment fallback.
            /// </summary>
            public Func<LevelSums, double> Value { get; }
        }
    }
}
