/*
 * Writes user-given text into room parameters (a named parameter, the purpose parameter or the
 * built-in room name), gives conflicting room groups new apartment keys, and can recalculate
 * apartments, each inside one Revit transaction. The text writers clean the value with
 * QuickFixRules.Clean, visit each room once through Distinct, skip rooms flagged by the lock
 * parameter where they check it, and tally successes, skips and failures in the result they
 * return. When Revit refuses the commit, the tallies are thrown away and a fresh rolled-back
 * result carrying the reason is returned instead. RoomsWithKey(s) find placed rooms of the current
 * option by their cleaned id value, and Plan builds a split plan without writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using AlraDex.Core;
using AlraDex.Core.Elements;

namespace AlraDex.Apartments.Services
{
    public static class QuickFix
    {
        /// <summary>
        /// Transaction title used by WritePurposeAndCalc.
        /// </summary>
        public const string PurposeAndCalcTransaction = "AlraDex: назначение и расчёт квартиры";

        public static OperationResult WritePurpose(
            Document doc,
            IList<Room> rooms,
            string purpose,
            ApartmentsSettings settings)
        {
            // Checked here because settings.ParamName on the next line would otherwise dereference
            // null before Write's own check is reached.
            if (settings == null)
                return new OperationResult();

            // The purpose parameter's name comes from the settings entry "purpose".
            return Write(doc, rooms, settings.ParamName("purpose"), purpose, settings, "AlraDex: функциональное назначение");
        }

        public static OperationResult WriteParameter(
            Document doc,
            IList<Room> rooms,
            string parameter,
            string value,
            ApartmentsSettings settings)
        {
            return Write(doc, rooms, parameter, value, settings, "AlraDex: значение параметра");
        }

        /// <summary>
        /// True only when the room has a writable parameter of that name (trimmed) stored as String
        /// or Integer, or stored as Double with the currency spec; a blank name, a null room or any
        /// exception gives false.
        /// </summary>
        public static bool TakesText(Room room, string parameter)
        {
            if (room == null || string.IsNullOrWhiteSpace(parameter))
                return false;

            try
            {
                Parameter parsed = room.LookupParameter(parameter.Trim());
                if (parsed == null || parsed.IsReadOnly)
                    return false;

                switch (parsed.StorageType)
                {
                    case StorageType.String:
                    case StorageType.Integer:
                        return true;

                    case StorageType.Double:
                        // Other Double specs, such as lengths or areas, are refused; DataType may
                        // give null, which also refuses.
                        ForgeTypeId dataType = ParamTypes.DataType(parsed.Definition);
                        return dataType != null && dataType == SpecTypeId.Currency;

                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        private static OperationResult Write(
            Document doc,
            IList<Room> rooms,
            string parameter,
            string value,
            ApartmentsSettings settings,
            string title)
        {
            // An empty result is returned untouched when any input is missing or the cleaned text
            // is empty, so no transaction is opened.
            OperationResult result = new OperationResult();
            string text = QuickFixRules.Clean(value);

            if (doc == null || settings == null || rooms == null || rooms.Count == 0 || text.Length == 0
                || string.IsNullOrWhiteSpace(parameter))
                return result;

            string lockParam = settings.ParamName("locked");

            using (Transaction tx = ApiContext.Begin(doc, title))
            {
                foreach (Room room in Distinct(rooms))
                {
                    // Rooms whose lock parameter reads yes are counted in Skipped and never
                    // written.
                    if (ParamService.IsYes(room, lockParam))
                    {
                        result.Skipped++;
                        continue;
                    }

                    // ParamService.Set records its own failures in result; Rooms counts only the
                    // writes it reports as done.
                    if (ParamService.Set(room, parameter, text, result))
                        result.Rooms++;
                }

                string reason;
                // On a refused commit the counts gathered above are discarded and Refused builds a
                // new rolled-back result.
                return ApiContext.Commit(tx, out reason) ? result : Refused(reason);
            }
        }

        /// <summary>
        /// Follows the same shape as Write, but each room goes through SetName instead of a
        /// parameter looked up by name.
        /// </summary>
        public static OperationResult WriteName(
            Document doc,
            IList<Room> rooms,
            string name,
            ApartmentsSettings settings)
        {
            OperationResult result = new OperationResult();
            string text = QuickFixRules.Clean(name);

            if (doc == null || settings == null || rooms == null || rooms.Count == 0 || text.Length == 0)
                return result;

            string lockParam = settings.ParamName("locked");

            using (Transaction tx = ApiContext.Begin(doc, "AlraDex: имя помещения"))
            {
                foreach (Room room in Distinct(rooms))
                {
                    if (ParamService.IsYes(room, lockParam))
                    {
                        result.Skipped++;
                        continue;
                    }

                    if (SetName(room, text, result))
                        result.Rooms++;
                }

                string reason;
                return ApiContext.Commit(tx, out reason) ? result : Refused(reason);
            }
        }

        /// <summary>
        /// Finds the built-in ROOM_NAME parameter, then looks its definition name up again; only
        /// when that name lookup lands on the built-in parameter is the write done by name through
        /// ParamService.Set, otherwise the built-in parameter is set directly. Returns false when
        /// the value already matches, the parameter is read-only or missing, or Set throws.
        /// </summary>
        private static bool SetName(Room room, string value, OperationResult result)
        {
            Parameter byBuiltIn;
            try
            {
                byBuiltIn = room.get_Parameter(BuiltInParameter.ROOM_NAME);
            }
            catch
            {
                byBuiltIn = null;
            }

            if (byBuiltIn == null)
            {
                result.Failures.Add(
                    "У помещения " + ElementIds.Text(room.Id) + " нет параметра «Имя».");
                return false;
            }

            string key = null;
            try
            {
                key = byBuiltIn.Definition != null ? byBuiltIn.Definition.Name : null;
            }
            catch
            {
                key = null;
            }

            Parameter byKey;
            try
            {
                byKey = string.IsNullOrWhiteSpace(key) ? null : room.LookupParameter(key);
            }
            catch
            {
                byKey = null;
            }

            // LookupParameter returns the first parameter with that name, which may be a different
            // parameter sharing it; IsRoomName makes sure writing by name hits the room name
            // itself.
            if (IsRoomName(byKey))
                return ParamService.Set(room, key, value, result);

            try
            {
                // An unchanged name returns false without a failure, so Rooms isn't incremented
                // for a no-op.
                if (string.Equals(byBuiltIn.AsString() ?? string.Empty, value, StringComparison.Ordinal))
                    return false;

                if (byBuiltIn.IsReadOnly)
                {
                    result.Failures.Add(
                        "Имя помещения " + ElementIds.Text(room.Id) + " только для чтения.");
                    return false;
                }

                return byBuiltIn.Set(value);
            }
            catch (Exception ex)
            {
                result.Failures.Add(RevitErrors.Line("Помещение " + ElementIds.Text(room.Id), ex));
                return false;
            }
        }

        /// <summary>
        /// True only for an internal definition bound to ROOM_NAME; a null parameter, another
        /// definition kind or an exception gives false.
        /// </summary>
        private static bool IsRoomName(Parameter parameter)
        {
            try
            {
                InternalDefinition def = parameter != null ? parameter.Definition as InternalDefinition : null;
                return def != null && (long)def.BuiltInParameter == (long)BuiltInParameter.ROOM_NAME;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the purpose to every distinct room (no lock check here), then recalculates in the
        /// same transaction, so a refused commit discards both the writes and the calculation.
        /// </summary>
        public static FixResult WritePurposeAndCalc(
            Document doc,
            IList<Room> rooms,
            string purpose,
            ApartmentsSettings settings,
            SourceSet source)
        {
            FixResult result = new FixResult();
            string text = QuickFixRules.Clean(purpose);

            if (doc == null || settings == null || rooms == null || rooms.Count == 0 || text.Length == 0)
                return result;

            string purposeParam = settings.ParamName("purpose");

            // Materialised because the lazy Distinct sequence is walked twice: by the write loop
            // and by Calculate.
            List<Room> actual = Distinct(rooms).ToList();

            using (Transaction tx = ApiContext.Begin(doc, PurposeAndCalcTransaction))
            {
                foreach (Room room in actual)
                {
                    if (ParamService.Set(room, purposeParam, text, result))
                        result.Rooms++;
                }

                // Fills result.Entries and result.Conflicts and applies the calculation, after the
                // purpose writes.
                Calculate(doc, actual, settings, source, result.Entries, result.Conflicts, result);

                string reason;
                return ApiContext.Commit(tx, out reason) ? result : Refused<FixResult>(reason);
            }
        }

        /// <summary>
        /// Compares each placed room's cleaned id value with the cleaned key using current-culture
        /// rules; a blank key gives an empty list without scanning the model.
        /// </summary>
        public static List<Room> RoomsWithKey(Document doc, string key, ApartmentsSettings settings)
        {
            List<Room> rooms = new List<Room>();
            string wanted = QuickFixRules.Clean(key);

            if (doc == null || settings == null || wanted.Length == 0)
                return rooms;

            string idParam = settings.ParamName("id");

            foreach (Room room in ApartmentScope.PlacedInCurrentOption(doc))
            {
                if (string.Equals(QuickFixRules.Clean(ParamService.GetText(room, idParam)), wanted, StringComparison.CurrentCulture))
                    rooms.Add(room);
            }

            return rooms;
        }

        /// <summary>
        /// Finds the placed rooms of the current option for each of the keys.</summary>
        public static Dictionary<string, List<Room>> RoomsWithKeys(
            Document doc,
            IEnumerable<string> keys,
            ApartmentsSettings settings)
        {
            // Uses the same current-culture comparison as RoomsWithKey, so both methods match keys
            // alike.
            var result = new Dictionary<string, List<Room>>(StringComparer.CurrentCulture);

            if (doc == null || settings == null || keys == null)
                return result;

            // Keys are cleaned and blanks dropped; keys that become equal after cleaning share one
            // bucket, and every asked key gets a bucket even if no room matches.
            foreach (string key in keys.Select(QuickFixRules.Clean).Where(k => k.Length > 0))
            {
                if (!result.ContainsKey(key))
                    result[key] = new List<Room>();
            }

            // With no usable key the model isn't scanned at all.
            if (result.Count == 0)
                return result;

            string idParam = settings.ParamName("id");

            foreach (Room room in ApartmentScope.PlacedInCurrentOption(doc))
            {
                string key = QuickFixRules.Clean(ParamService.GetText(room, idParam));

                List<Room> bucket;
                // One pass over the rooms serves all keys; rooms with a blank id or an id nobody
                // asked for are ignored.
                if (key.Length > 0 && result.TryGetValue(key, out bucket))
                    bucket.Add(room);
            }

            return result;
        }

        /// <summary>True when any of the rooms is locked.</summary>
        public static bool AnyLocked(IEnumerable<Room> rooms, ApartmentsSettings settings)
        {
            if (rooms == null || settings == null)
                return false;

            string lockParam = settings.ParamName("locked");
            // Null entries are ignored; one locked room is enough to return true.
            return rooms.Any(r => r != null && ParamService.IsYes(r, lockParam));
        }

        /// <summary>Plans how the rooms divide into apartments. No write.</summary>
        public static List<SplitPart> Plan(IList<Room> rooms, ApartmentsSettings settings)
        {
            if (rooms == null || rooms.Count == 0 || settings == null)
                return new List<SplitPart>();

            string levelsParam = settings.ParamName("levelCount");

            // Room order is kept, so the indices in each SplitPart's Rooms point back into this
            // same rooms list; the level limit is read from the levelCount parameter.
            var items = rooms.Select(r => new SplitRoom(
                ElementIds.Number(r.Id),
                ElementIds.Number(ApartmentScope.LevelIdOf(r)),
                ApartmentIndex.Box(r),
                ApartmentIndex.LevelLimitOf(r, levelsParam))).ToList();

            return SplitPlanner.Plan(items);
        }

        public static bool LevelsOnly(IList<Room> rooms, ApartmentsSettings settings)
        {
            return SplitPlanner.LevelsOnly(Plan(rooms, settings));
        }

        /// <summary>Gives each part that isn't kept a new apartment key, writes its level count, and recalculates when a source is given.</summary>
        public static SplitResult Split(
            Document doc,
            IList<Room> rooms,
            ApartmentsSettings settings,
            SourceSet calcSource)
        {
            SplitResult result = new SplitResult();
            if (doc == null || settings == null || rooms == null || rooms.Count == 0)
                return result;

            // The plan is rebuilt from the rooms passed in, and its indices are used against that
            // list at the room lookup below.
            List<SplitPart> plan = Plan(rooms, settings);

            // Without a conflict nothing is written and no transaction is opened; only NoConflict
            // is set.
            if (!SplitPlanner.HasConflict(plan))
            {
                result.NoConflict = true; 
                return result;
            }

            string idParam = settings.ParamName("id");
            string levelsParam = settings.ParamName("levelCount");

            using (Transaction tx = ApiContext.Begin(doc, "AlraDex: развести квартиры"))
            {
                // Parts marked Keeps retain their key; every other part gets one fresh key shared
                // by all its rooms.
                foreach (SplitPart part in plan.Where(p => !p.Keeps))
                {
                    string key = AssemblyService.NewKey();
                    int levels = SplitPlanner.LevelsToWrite(part);

                    foreach (int i in part.Rooms)
                    {
                        Room room = rooms[i];
                        if (ParamService.Set(room, idParam, key, result))
                            result.Rooms++;
                        // The level count is written only when LevelsToWrite gives a positive
                        // number.
                        if (levels > 0)
                            ParamService.SetNumber(room, levelsParam, levels, false, result);
                    }

                    result.NewKeys.Add(key);
                    result.Apartments++;
                }

                // Any failure from the id or level writes rolls the whole split back, so no part
                // is left half-keyed; the returned result holds a summary line followed by each
                // failure, with no counts or keys.
                if (result.Failures.Count > 0)
                {
                    // An exception from RollBack is ignored so the rolled-back result is still
                    // returned.
                    try { tx.RollBack(); } catch { }

                    SplitResult rolled = new SplitResult
                    {
                        RolledBack = true,
                        Failures = { "Квартиры не разведены, модель не изменена: ID не записать части помещений." }
                    };

                    rolled.Failures.AddRange(result.Failures);
                    return rolled;
                }

                // Recalculation runs only when a source is given, after all writes succeeded,
                // inside the same transaction.
                if (calcSource != null)
                    Calculate(doc, rooms, settings, calcSource, result.Entries, result.Conflicts, result);

                string reason;
                return ApiContext.Commit(tx, out reason) ? result : Refused<SplitResult>(reason);
            }
        }

        /// <summary>
        /// Builds apartments from the rooms (SourceSet.Default() when source is null), appends them
        /// to entries, merges the conflicting keys the build reported, and applies the calculated
        /// values through CalcService.
        /// </summary>
        private static void Calculate(
            Document doc,
            IList<Room> rooms,
            ApartmentsSettings settings,
            SourceSet source,
            List<ApartmentEntry> entries,
            HashSet<string> conflicts,
            OperationResult result)
        {
            ISet<string> build;
            var apartments = ApartmentIndex.BuildApartments(
                doc, rooms, settings, source ?? SourceSet.Default(), out build);

            entries.AddRange(apartments);

            // BuildApartments may leave the conflict set null.
            if (build != null)
                conflicts.UnionWith(build);

            CalcService.Apply(doc, apartments, settings, result);
        }

        /// <summary>Each room once; null removed.</summary>
        private static IEnumerable<Room> Distinct(IEnumerable<Room> rooms)
        {
            // Deduplicates by ElementId and yields lazily in first-seen order; a null list is
            // treated as empty.
            HashSet<ElementId> seen = new HashSet<ElementId>();

            foreach (Room room in rooms ?? Enumerable.Empty<Room>())
            {
                if (room != null && seen.Add(room.Id))
                    yield return room;
            }
        }

        private static OperationResult Refused(string reason)
        {
            return Refused<OperationResult>(reason);
        }

        /// <summary>
        /// Creates a new result of the caller's type with RolledBack set and one failure line
        /// combining the fixed message and Revit's reason.
        /// </summary>
        private static T Refused<T>(string reason) where T : OperationResult, new()
        {
            T result = new T { RolledBack = true };
            result.Failures.Add(
                ApiContext.RolledBack("Revit отменил правку, модель не изменена.", reason));
            return result;
        }
    }
}
